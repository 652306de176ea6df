/*
 * Tests that UpdateVerifier.Check refuses installers, returning the localized reason as a string.
 * Path placement is checked first, then the sha256 flag, then the digital signature. The
 * constructor switches L to Chinese so the expected messages match.
 */
using System;
using System.IO;
using Calralio.Core;
using Calralio.I18n;
using Xunit;

namespace Calralio.Tests
{
    /// <summary>
    /// The "L" collection keeps these tests from running in parallel with others that change the
    /// global language.
    /// </summary>
    [Collection("L")]
    public class UpdateVerifierTests
    {
        public UpdateVerifierTests() { L.Apply("zh"); }

        [Fact]
        public void An_installer_outside_the_data_folder_is_refused()
        {
            Assert.Equal("安装包位置不对", UpdateVerifier.Check(Path.Combine(Path.GetTempPath(), "setup.exe"), true));
            // ".." cannot climb out of the folder, and a relative path is never accepted.
            Assert.Equal("安装包位置不对", UpdateVerifier.Check(Path.Combine(UpdateVerifier.Folder, "..", "setup.exe"), true));
            Assert.Equal("安装包位置不对", UpdateVerifier.Check(Path.Combine("Calralio", "setup.exe"), true));
            // A sibling folder whose name starts with the same text is refused, so the check is
            // not a plain string prefix.
            Assert.Equal("安装包位置不对", UpdateVerifier.Check(UpdateVerifier.Folder + "-evil" + Path.DirectorySeparatorChar + "setup.exe", true));
        }

        [Fact]
        public void An_installer_without_the_sha256_check_is_refused()
        {
            // A false sha256 flag is refused even for a path inside the folder, and the file
            // doesn't have to exist.
            Assert.Equal("安装包没有通过 sha256 校验", UpdateVerifier.Check(Path.Combine(UpdateVerifier.Folder, "update", "setup.exe"), false));
        }

        [Fact]
        public void An_unsigned_installer_is_refused()
        {
            var path = Path.Combine(UpdateVerifier.Folder, "update-test-" + Guid.NewGuid().ToString("N") + ".exe");
            Directory.CreateDirectory(UpdateVerifier.Folder);
            // A tiny stub with an MZ header passes the path and hash checks but carries no
            // signature.
            File.WriteAllBytes(path, new byte[] { (byte)'M', (byte)'Z', 0, 1, 2, 3 });
            try
            {
                Assert.Equal("无法验证安装包的数字签名，请到官网下载新版本", UpdateVerifier.Check(path, true));
            }
            finally { File.Delete(path); }
        }
    }
}
