using Calralio.I18n;
using Xunit;

namespace Calralio.Tests
{
    public class SmokeTests
    {
        [Fact]
        public void Chinese_is_the_source()
        {
            L.Apply("zh");
            Assert.Equal("日志", L.T("日志"));
        }
    }
}
