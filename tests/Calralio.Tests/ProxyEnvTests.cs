/*
 * Tests ProxyEnv across its three stages. DeadLine reads one line of shell, dotenv or PowerShell
 * text and returns a loopback proxy endpoint only when a probe reports it dead. Scan gathers such
 * lines from profile files and from user and machine variable maps, probes each distinct endpoint
 * once, and skips excluded ports. Clear takes a scan result and re-reads the current files and
 * registry values. It then comments out or deletes only entries that still match, and backs up
 * whatever it touches.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Calralio.Core;
using Microsoft.Win32;
using Xunit;
using Kind = Calralio.Core.ProxyEnv.Kind;

namespace Calralio.Tests
{
    public class ProxyEnvTests
    {
        /// <summary>
        /// The null rows are refused even though the probe says dead. They cover a trailing
        /// assignment other than no_proxy, an expansion, text glued after a quote, a command after
        /// ';', a non-loopback host, a port above 65535 and an unquoted or unseparated PowerShell
        /// value. Ports missing from the line default by scheme: socks5 gives 1080, https gives
        /// 443. Hosts are lowercased, and with two PowerShell assignments the first one's endpoint
        /// is returned.
        /// </summary>
        [Theory]
        [InlineData("export http_proxy=http://127.0.0.1:7890", "Shell", "127.0.0.1:7890")]
        [InlineData("https_proxy='socks5://u:p@LOCALHOST/' # note", "Shell", "localhost:1080")]
        [InlineData("HTTPS_PROXY=https://[::1]\r", "Dotenv", "[::1]:443")]
        [InlineData("http_proxy=127.0.0.1:1 no_proxy=localhost", "Shell", "127.0.0.1:1")]
        [InlineData("http_proxy=127.0.0.1:1 FOO=1", "Shell", null)]
        [InlineData("http_proxy=\"http://127.0.0.1:$P\"", "Shell", null)]
        [InlineData("http_proxy=\"http://127.0.0.1:1\"x", "Shell", null)]
        [InlineData("http_proxy=127.0.0.1:1;curl x", "Shell", null)]
        [InlineData("http_proxy=http://10.0.0.1:8080", "Shell", null)]
        [InlineData("http_proxy=http://127.0.0.1:70000", "Shell", null)]
        [InlineData("ls -la", "Shell", null)]
        [InlineData("$ENV:http_proxy = \"http://127.0.0.1:1\"; $env:HTTPS_PROXY='C:\\x@localhost:2'", "PowerShell", "127.0.0.1:1")]
        [InlineData("$env:http_proxy = http://127.0.0.1:1", "PowerShell", null)]
        [InlineData("$env:http_proxy='http://127.0.0.1:1' $env:https_proxy='http://127.0.0.1:2'", "PowerShell", null)]
        [InlineData("$env:http_proxy=\"http://127.0.0.1:`$p\"", "PowerShell", null)]
        public void Dead_line_accepts_only_plain_local_proxy_assignments(string line, string kindName, string endpoint)
        {
            // Kind goes in by name, so discovery needs nothing from Calralio.dll.
            var kind = (Kind)Enum.Parse(typeof(Kind), kindName);
            // The predicate takes host and port and answers whether the endpoint is dead, so an
            // always-true probe exposes the parse result alone.
            Assert.Equal(endpoint, ProxyEnv.DeadLine(line, kind, (h, p) => true));
            // Any accepted line still yields null once the probe reports the port alive.
            if (endpoint != null) Assert.Null(ProxyEnv.DeadLine(line, kind, (h, p) => false));
        }

        /// <summary>
        /// Asks the OS for a free loopback port, then releases it, so nothing should be listening
        /// there when the test connects.
        /// </summary>
        static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            var port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>
        /// Each test gets its own fresh folder, which the finally blocks delete.
        /// </summary>
        static string Temp()
        {
            var d = Path.Combine(Path.GetTempPath(), "calralio-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        /// <summary>
        /// Three ports are in play: dead has no listener, alive has the running listener, and own
        /// is passed in the excluded set.
        /// </summary>
        [Fact]
        public void Scan_probes_each_endpoint_once_and_keeps_only_dead_ones()
        {
            var home = Temp();
            var live = new TcpListener(IPAddress.Loopback, 0);
            live.Start();
            try
            {
                // Across the files and maps, dead is referenced four times and alive twice; own is
                // referenced twice but is never probed.
                int dead = FreePort(), alive = ((IPEndPoint)live.LocalEndpoint).Port, own = FreePort();
                File.WriteAllText(Path.Combine(home, ".bashrc"), string.Join("\r\n",
                    "# proxies", "export http_proxy=http://127.0.0.1:" + dead, "export https_proxy=http://127.0.0.1:" + alive,
                    "all_proxy=socks5://127.0.0.1:" + own, "HTTP_PROXY=127.0.0.1:" + dead + " no_proxy=localhost"));
                Directory.CreateDirectory(Path.Combine(home, "PowerShell"));
                File.WriteAllText(Path.Combine(home, "PowerShell", "profile.ps1"), "$env:HTTPS_PROXY = 'http://127.0.0.1:" + dead + "'");
                var user = new Dictionary<string, string> { ["https_proxy"] = "127.0.0.1:" + alive, ["HTTP_PROXY"] = "http://127.0.0.1:" + dead, ["Path"] = "C:\\x" };
                var machine = new Dictionary<string, string> { ["all_proxy"] = "127.0.0.1:" + own };
                int probes = 0;
                // The counter wraps the real PortRefused probe, so the probe-count assertion sees
                // how often Scan actually probes.
                var f = ProxyEnv.Scan(ProxyEnv.Files(home, home), user, machine, new HashSet<int> { own },
                    (h, p) => { Interlocked.Increment(ref probes); return ProxyEnv.PortRefused(h, p); });

                // Six references to two distinct probed endpoints give exactly two probes, so
                // results are shared across files and variables.
                Assert.Equal(2, probes);
                Assert.Equal(new[] { Path.Combine(home, ".bashrc"), Path.Combine(home, "PowerShell", "profile.ps1") }, f.Files.Select(x => x.Path));
                Assert.Equal(new[] { 1, 4 }, f.Files[0].Lines.Select(l => l.Index));
                // Line text keeps the '\r' left over from the CRLF split.
                Assert.EndsWith("\r", f.Files[0].Lines[0].Text);
                // https_proxy points at the live port and Path is no proxy variable, so only
                // HTTP_PROXY is kept.
                Assert.Equal(new[] { "HTTP_PROXY" }, f.User.Select(v => v.Name));
                // The machine entry uses the excluded port, so it is dropped without a probe.
                Assert.Empty(f.Machine);
                Assert.Equal(new[] { "127.0.0.1:" + dead }, f.Endpoints());
            }
            finally { live.Stop(); Directory.Delete(home, true); }
        }

        /// <summary>
        /// The registry work happens under a throwaway HKCU subkey passed to Clear as the root, so
        /// the real Environment key is never touched.
        /// </summary>
        [Fact]
        public void Clear_comments_out_dead_lines_and_backs_everything_up()
        {
            var home = Temp();
            var reg = Registry.CurrentUser.CreateSubKey("CalralioTests-" + Guid.NewGuid().ToString("N"));
            try
            {
                string bashrc = Path.Combine(home, ".bashrc"), profile = Path.Combine(home, ".profile"), zshrc = Path.Combine(home, ".zshrc");
                string ps1 = Path.Combine(home, "WindowsPowerShell", "profile.ps1");
                File.WriteAllText(bashrc, "a=1\r\nexport http_proxy=http://127.0.0.1:9\r\n");
                // This profile is written as UTF-16 LE with a byte order mark to check that Clear
                // keeps a file's encoding.
                File.WriteAllText(profile, "https_proxy=localhost:9\n", new UnicodeEncoding(false, true));
                File.WriteAllText(zshrc, "all_proxy=127.0.0.1:9\n");
                Directory.CreateDirectory(Path.GetDirectoryName(ps1));
                File.WriteAllText(ps1, "$env:http_proxy='http://[::1]:9'");
                using (var env = reg.CreateSubKey("Environment"))
                {
                    env.SetValue("HTTP_PROXY", "127.0.0.1:9");
                    env.SetValue("ALL_PROXY", "127.0.0.1:9");
                }
                var user = new Dictionary<string, string> { ["HTTP_PROXY"] = "127.0.0.1:9", ["ALL_PROXY"] = "127.0.0.1:9" };
                // Port 9 is dead for this probe, so all four files and both user variables are
                // found.
                var f = ProxyEnv.Scan(ProxyEnv.Files(home, home), user, null, new HashSet<int>(), (h, p) => p == 9);
                Assert.Equal(4, f.Files.Count);

                // Changed since the scan: a line moved down, a file lost its line, a variable took a new value.
                var bashBytes = Encoding.UTF8.GetBytes("# new\r\na=1\r\nexport http_proxy=http://127.0.0.1:9\r\n");
                File.WriteAllBytes(bashrc, bashBytes);
                File.WriteAllText(zshrc, "echo hi\n");
                reg.OpenSubKey("Environment", true).SetValue("ALL_PROXY", "127.0.0.1:10");

                // The fixed timestamp makes both the comment date and the backup-file suffix
                // predictable.
                var r = ProxyEnv.Clear(f, "App", new DateTime(2024, 1, 2, 3, 4, 5), Path.Combine(home, "bak"), reg, false);

                Assert.Empty(r.Failed);
                // Four matches what was changed: three commented lines plus the one deleted
                // registry value.
                Assert.Equal(4, r.Lines);
                // The moved line is still found at its new position. Shell-style files get a ':'
                // no-op followed by '#', carrying the app name and the endpoint.
                Assert.Equal("# new\r\na=1\r\n: # App 2024-01-02 已停用（127.0.0.1:9 没有程序在运行）: export http_proxy=http://127.0.0.1:9\r\n",
                    File.ReadAllText(bashrc));
                // The backup holds the bytes as they were at Clear time, including the line added
                // after the scan.
                Assert.Equal(bashBytes, File.ReadAllBytes(bashrc + ".bak-20240102-030405"));
                var prof = File.ReadAllBytes(profile);
                Assert.Equal(new byte[] { 0xFF, 0xFE }, prof.Take(2));
                // The BOM and the UTF-16 encoding both survive the rewrite.
                Assert.Equal(": # App 2024-01-02 已停用（localhost:9 没有程序在运行）: https_proxy=localhost:9\n", Encoding.Unicode.GetString(prof, 2, prof.Length - 2));
                // The PowerShell file gets a plain '#' prefix with different wording and no app
                // name.
                Assert.Equal("# disabled 2024-01-02 ([::1]:9 not running): $env:http_proxy='http://[::1]:9'", File.ReadAllText(ps1));
                Assert.Equal("echo hi\n", File.ReadAllText(zshrc));
                // A file whose line disappeared is left alone and gets no backup.
                Assert.False(File.Exists(zshrc + ".bak-20240102-030405"));

                var env2 = reg.OpenSubKey("Environment");
                Assert.Null(env2.GetValue("HTTP_PROXY"));
                // ALL_PROXY changed after the scan, so it is kept; HTTP_PROXY still matched, so it
                // was deleted.
                Assert.Equal("127.0.0.1:10", env2.GetValue("ALL_PROXY"));
                var regBackup = Path.Combine(home, "bak", "proxy-env-20240102-030405.reg");
                // Four backups means three rewritten files plus one .reg export of the removed
                // values.
                Assert.Equal(4, r.Backups.Count);
                Assert.Contains(regBackup, r.Backups);
                Assert.Contains("\"HTTP_PROXY\"=\"127.0.0.1:9\"", File.ReadAllText(regBackup, Encoding.Unicode));
            }
            finally
            {
                // reg.Name starts with the hive name and a backslash; stripping through the first
                // backslash leaves the path relative to CurrentUser.
                Registry.CurrentUser.DeleteSubKeyTree(reg.Name.Substring(reg.Name.IndexOf('\\') + 1), false);
                Directory.Delete(home, true);
            }
        }
    }
}
