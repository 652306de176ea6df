/*
 * Exercises GuiLog's masking, its file-backed log and the support text, and the way it flattens
 * exceptions. Mask replaces public IPv4 and IPv6 addresses and host names, together with any port,
 * by "***". It leaves private, loopback, CGNAT and 198.18 addresses, dotted version strings and
 * clock times alone. The lifecycle test calls Init with a throwaway tenant before any write,
 * because Dir and gui.log depend on that tenant.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using Calralio.Core;
using Xunit;

namespace Calralio.Tests
{
    public class GuiLogTests
    {
        [Theory]
        [InlineData("dns 8.8.8.8 down", "dns *** down")]
        [InlineData("proxy 127.0.0.1:7890, lan 192.168.1.2, 172.16.0.1, cgnat 100.64.0.1, fake 198.18.0.1",
                    "proxy 127.0.0.1:7890, lan 192.168.1.2, 172.16.0.1, cgnat 100.64.0.1, fake 198.18.0.1")]
        [InlineData("172.32.0.1 and 100.128.0.1", "*** and ***")]
        [InlineData("version 1.2.3.4.5", "version 1.2.3.4.5")]
        [InlineData("dial api.example.com:443 failed", "dial *** failed")]
        [InlineData("dial [2001:db8::1]:443 and 2001:db8:0:1::2", "dial *** and ***")]
        [InlineData("at 12:30", "at 12:30")]
        public void Mask_hides_public_addresses_hosts_and_their_ports(string text, string masked)
        {
            Assert.Equal(masked, GuiLog.Mask(text));
        }

        [Fact]
        public void Lines_are_masked_and_gathered_for_support()
        {
            // A fresh tenant per run keeps earlier runs' files out. The finally block deletes the
            // folder even when an assertion fails.
            var tenant = "test-" + Guid.NewGuid().ToString("N");
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Calralio", tenant);
            try
            {
                GuiLog.Init(tenant);
                GuiLog.Info("connect 8.8.8.8:53\nretry");
                // A whitespace-only warning writes no line, which the check for 警告 below confirms.
                GuiLog.Warn("  ");
                GuiLog.Error("second");
                // core.log is placed in the same Dir so that SupportText appends it after the GUI
                // lines.
                File.WriteAllText(Path.Combine(GuiLog.Dir, "core.log"), "sing-box started（sing-box 1.10.0）\nSagerNet ok\n");
                var text = GuiLog.SupportText("App");
                Assert.StartsWith("App · ", text);
                // The lines after the first in a message come back indented by four spaces and
                // joined with CRLF.
                Assert.Contains("[界面·信息] connect ***\r\n    retry\r\n", text);
                Assert.Contains("[界面·错误] second", text);
                Assert.DoesNotContain("警告", text);
                Assert.DoesNotContain("8.8.8.8", text);
                Assert.Equal(2, Regex.Matches(text, "=====").Count);    // one header: "===== … ====="
                Assert.Contains("核心 started\r\n核心 ok", text);

                // After Clear, the next write starts the file with a new CRLF-prefixed header, and
                // earlier lines are gone.
                GuiLog.Clear();
                GuiLog.Info("after");
                var log = File.ReadAllText(Path.Combine(GuiLog.Dir, "gui.log"));
                Assert.StartsWith("\r\n===== ", log);
                Assert.DoesNotContain("second", log);
                Assert.Contains("[界面·信息] after", log);
            }
            finally { if (Directory.Exists(dir)) Directory.Delete(dir, true); }
        }

        [Fact]
        public void Brief_lists_the_exception_chain()
        {
            var ex = new InvalidOperationException("outer", new IOException("inner"));
            // Each inner exception is added as "Type: message" after "\n← ". A null exception
            // gives an empty string.
            Assert.Equal("InvalidOperationException: outer\n← IOException: inner", GuiLog.Brief(ex));
            Assert.Equal("", GuiLog.Brief(null));
        }
    }
}
