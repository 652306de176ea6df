/*
 * Keeps a per-tenant interface log under local app data with network addresses masked, and gathers
 * diagnostics for support. Init sets Dir and builds a run header. Write emits that header once,
 * masks the text and passes it to Append, which moves gui.log to gui.log.1 once it passes 512 KB.
 * All file work and header swaps share one lock. SupportText combines an environment line with the
 * tails of gui.log and core.log, and Injected maps a crash address to a loaded module to name
 * non-Microsoft code.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Calralio.Core
{
    public static class GuiLog
    {
        /// <summary>
        /// Serializes the header handoff, file rotation, appends and Clear across threads.
        /// </summary>
        private static readonly object Gate = new object();
        private const long FileMax = 512 * 1024;
        /// <summary>
        /// header is consumed by the first write after Init or Clear, and runHeader keeps a copy so
        /// that Clear can set it again.
        /// </summary>
        private static string header;
        private static string runHeader;

        public static string Dir { get; private set; }
        private static string FilePath { get { return Path.Combine(Dir, "gui.log"); } }

        public static void Init(string tenantId)
        {
            try
            {
                Dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                   "Calralio", tenantId, "logs");
                Directory.CreateDirectory(Dir);

                // Log files untouched for more than seven days are deleted, so a new run does not
                // append to stale history.
                foreach (string p in new[] { FilePath, FilePath + ".1" })
                    if (File.Exists(p) && DateTime.Now - File.GetLastWriteTime(p) > TimeSpan.FromDays(7))
                        File.Delete(p);

                header = runHeader = "\r\n===== " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + Describe() + " =====\r\n";
            }
            catch (Exception) { }
        }

        public static void Info(string text)  { Write("信息", text); }
        public static void Warn(string text)  { Write("警告", text); }
        public static void Error(string text) { Write("错误", text); }

        private static void Write(string level, string text)
        {
            // Before Init, or if Init never set Dir, nothing is logged; blank text is also
            // dropped.
            if (Dir == null || string.IsNullOrWhiteSpace(text)) return;

            string head;
            // Taking the header and nulling it under the lock means only one writer emits it;
            // every later head is null, which string concatenation treats as empty.
            lock (Gate) { head = header; header = null; }

            // Continuation lines are indented by four spaces, so the text "a\nb" is written as "a"
            // followed by a line reading "    b".
            Append(head + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " [界面·" + level + "] "
                   + Mask(text.Trim()).Replace("\r\n", "\n").Replace("\n", "\r\n    ") + "\r\n");
        }

        /// <summary>
        /// The lookarounds reject dotted numbers that run longer, so a version string such as
        /// 1.2.3.4.5 matches nothing.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex Ipv4 =
            new System.Text.RegularExpressions.Regex(@"(?<![\d.])(\d{1,3})\.(\d{1,3})\.\d{1,3}\.\d{1,3}(?![\d.])");
        /// <summary>
        /// At least two colon groups must follow the first group, so a lone "12:30" stays; the
        /// asterisk in the lookbehind keeps already masked text from matching again.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex Ipv6 =
             new System.Text.RegularExpressions.Regex(@"(?<![\w:.*])[0-9a-fA-F]{1,4}(?::[0-9a-fA-F]{0,4}){2,7}(?![\w:])");
        /// <summary>
        /// Case-sensitive and lowercase only; the last label must start with a letter and be 2 to
        /// 24 characters long.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex Domain =
             new System.Text.RegularExpressions.Regex(@"(?<![\w.-])(?:[a-z0-9](?:[a-z0-9-]{0,61}[a-z0-9])?\.)+[a-z][a-z0-9-]{1,23}(?![\w-])");
        /// <summary>
        /// Runs last, so a port that follows a masked host, as in "***:443" or "[***]:443", is
        /// folded into a single "***".
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex Port =
            new System.Text.RegularExpressions.Regex(@"\[?\*\*\*\]?:\d{1,5}");

        public static string Mask(string s)
        {
            // IPv4 runs first so that the kept private addresses are settled before the other
            // patterns run; their numeric last label cannot satisfy Domain.
            s = Ipv4.Replace(s, delegate(System.Text.RegularExpressions.Match m)
            {
                int a, b; int.TryParse(m.Groups[1].Value, out a); int.TryParse(m.Groups[2].Value, out b);
                bool priv = a == 10 || a == 127 || (a == 192 && b == 168) || (a == 172 && b >= 16 && b <= 31)
                         || (a == 198 && (b == 18 || b == 19)) || (a == 100 && b >= 64 && b <= 127) || a == 0 || a == 28;
                return priv ? m.Value : "***";
            });
            s = Ipv6.Replace(s, "***");
            s = Domain.Replace(s, "***");
            return Port.Replace(s, "***");
        }

        private static void Append(string s)
        {
            lock (Gate)
            {
                try
                {
                    FileInfo fi = new FileInfo(FilePath);
                    // At most two files are kept, and the size check runs before the append, so
                    // the current file can exceed 512 KB by the size of the last entry.
                    if (fi.Exists && fi.Length > FileMax)
                    {
                        File.Delete(FilePath + ".1");
                        File.Move(FilePath, FilePath + ".1");
                    }
                    // UTF-8 without a byte order mark, so repeated appends never insert marks
                    // mid-file.
                    File.AppendAllText(FilePath, s, new UTF8Encoding(false));
                }
                catch (Exception) { }
            }
        }

        public static void Clear()
        {
            lock (Gate)
            {
                try
                {
                    File.Delete(FilePath + ".1");
                    // Truncates rather than deletes, and restores the run header so the next line
                    // starts a fresh block.
                    if (File.Exists(FilePath)) File.WriteAllText(FilePath, "");
                    header = runHeader;
                }
                catch (Exception) { }
            }
        }

        public static string Describe()
        {
            string app = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).ProductVersion;
            var os    = Environment.OSVersion;
            string sp = string.IsNullOrEmpty(os.ServicePack) ? "" : " " + os.ServicePack.Replace("Service Pack ", "SP");
            int rel   = 0;
            try
            {
                // Reads the 64-bit registry view so a 32-bit process still finds the framework
                // release key; a missing key or a non-integer value reports 0.
                using (RegistryKey k = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                                                  .OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full"))
                    rel = (k != null && k.GetValue("Release") is int) ? (int)k.GetValue("Release") : 0;
            }
            catch (Exception) { }
            return "界面 " + app + " · Windows " + os.Version + sp + " · "
                 + (Environment.Is64BitOperatingSystem ? "64" : "32") + " 位 · .NET Release " + rel;
        }

        public static string SupportText(string appName)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(appName).Append(" · ").Append(Describe()).Append("\r\n\r\n");
            // Without Init, only the environment line is returned.
            if (Dir == null) return sb.ToString();

            // Up to 150 interface lines and 300 core lines, each read across the rotated file and
            // the current file.
            sb.Append("【界面日志】\r\n").Append(Tail(FilePath, 150)).Append("\r\n\r\n");
            sb.Append("【核心日志】\r\n").Append(HideEngine(Tail(Path.Combine(Dir, "core.log"), 300))).Append("\r\n");
            return sb.ToString();
        }

        /// <summary>
        /// Removes the engine's version tag, then replaces its name (in any case, joined by a
        /// hyphen, underscore, space or nothing) with the word used for the core.
        /// </summary>
        private static string HideEngine(string s)
        {
            s = System.Text.RegularExpressions.Regex.Replace(s, @"（sing-box [0-9.]+）", "");
            return System.Text.RegularExpressions.Regex.Replace(s, @"sing[-_ ]?box|sagernet", "核心",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        }

        public static string Brief(Exception ex)
        {
            if (ex == null) return "";
            StringBuilder sb = new StringBuilder();
            // First lists the exception chain from outer to inner, then adds up to 12 stack frames
            // that mention this program's namespace, taken from all inner exceptions.
            for (Exception e = ex; e != null; e = e.InnerException)
            {
                if (e != ex) sb.Append("\n← ");
                sb.Append(e.GetType().Name).Append(": ").Append(e.Message);
            }
            int shown = 0;
            for (Exception e = ex; e != null; e = e.InnerException)
                foreach (string f in (e.StackTrace ?? "").Split('\n'))
                {
                    string t = f.Trim();
                    if (t.Length == 0 || t.IndexOf(" Calralio.", StringComparison.Ordinal) < 0) continue;
                    // break leaves only the current trace, but every later frame hits the same
                    // check, so the total never exceeds 12.
                    if (shown >= 12) break;
                    sb.Append('\n').Append(t); shown++;
                }
            return sb.ToString();
        }

        private static string Tail(string path, int n)
        {
            try
            {
                // The rotated file is read first so lines stay in time order; with 100 lines in
                // .1, 80 in the current file and n=150, the last 70 of .1 and all 80 are kept.
                var lines = new[] { path + ".1", path }.Where(File.Exists)
                    .SelectMany(p => File.ReadAllText(p).Replace("\r\n", "\n")
                                         .TrimEnd('\n').Split('\n')).ToList();
                return string.Join("\r\n", lines.Skip(Math.Max(0, lines.Count - n))).Trim();
            }
            catch (Exception) { return ""; }
        }

        public static void OpenFolder()
        {
            try
            {
                if (Dir == null) return;
                Directory.CreateDirectory(Dir);
                // The path is quoted so a folder with spaces is passed as one argument.
                Process.Start("explorer.exe", "\"" + Dir + "\"");
            }
            catch (Exception) { }
        }
    }

    /// <summary>
    /// Names outside code behind an engine crash: CrashPC extracts the faulting address from a
    /// crash dump, ForeignAt maps it to a loaded module, and KnownRunning checks for listed DLLs or
    /// programs.
    /// </summary>
    internal static class Injected
    {
        private static readonly System.Collections.Generic.Dictionary<string, string> KnownDlls =
            new System.Collections.Generic.Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "ASProxy64.dll", "Astrill VPN" }, { "ASProxy.dll", "Astrill VPN" },
            };

        /// <summary>
        /// Matches either a line that starts with PC=0x or the pc field of a bracketed signal
        /// record; in any match only one of the two groups succeeds.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex Pc =
            new System.Text.RegularExpressions.Regex(@"(?m)^PC=0x([0-9a-fA-F]+)|\[signal 0x[0-9a-fA-F]+ code=\S+ addr=\S+ pc=0x([0-9a-fA-F]+)\]");

        /// <summary>
        /// Returns 0 when nothing matches or the hex fails to parse; "PC=0x7ff6a1b2" yields
        /// 0x7ff6a1b2.
        /// </summary>
        internal static ulong CrashPC(string dump)
        {
            if (string.IsNullOrEmpty(dump)) return 0;
            var m = Pc.Match(dump);
            if (!m.Success) return 0;
            ulong pc;
            return ulong.TryParse(m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value,
                System.Globalization.NumberStyles.HexNumber,
                System.Globalization.CultureInfo.InvariantCulture, out pc) ? pc : 0;
        }

        internal static string ForeignAt(ulong addr)
        {
            // 0 is CrashPC's not-found value.
            if (addr == 0) return null;
            try
            {
                using (Process p = Process.GetCurrentProcess())
                    foreach (ProcessModule m in p.Modules)
                    {
                        ulong b = (ulong)m.BaseAddress.ToInt64();
                        // The address must fall in the range from base up to, but not including,
                        // base plus size; Describe can still return null for modules it does not
                        // report.
                        if (addr >= b && addr < b + (ulong)m.ModuleMemorySize) return Describe(m);
                    }
            }
            catch (Exception) { }
            return null;
        }

        private static readonly KeyValuePair<string, string>[] KnownProcesses =
        {
            new KeyValuePair<string, string>("astrill", "Astrill VPN"),
        };

        /// <summary>
        /// Checks this process's modules against the DLL table first, then checks every running
        /// process name by lowercase prefix.
        /// </summary>
        internal static string KnownRunning()
        {
            try
            {
                using (Process p = Process.GetCurrentProcess())
                    foreach (ProcessModule m in p.Modules)
                    {
                        string what;
                        if (KnownDlls.TryGetValue(m.ModuleName ?? "", out what)) return what;
                    }
            }
            catch (Exception) { }

            foreach (Process p in Process.GetProcesses())
                try
                {
                    string n = (p.ProcessName ?? "").ToLowerInvariant();
                    foreach (var k in KnownProcesses)
                        if (n.StartsWith(k.Key, StringComparison.Ordinal)) return k.Value;
                }
                catch (Exception) { }
                finally { p.Dispose(); }
            return null;
        }

        private static string Describe(ProcessModule m)
        {
            string name = m.ModuleName ?? "";
            string known;
            if (KnownDlls.TryGetValue(name, out known)) return name + "（" + known + "）";

            string path = null, maker = null;
            try { path  = m.FileName; } catch (Exception) { }
            try { maker = m.FileVersionInfo.CompanyName == null ? null : m.FileVersionInfo.CompanyName.Trim(); }
            catch (Exception) { }

            // Modules whose company mentions Microsoft, or whose file lies under the install
            // folder, return null so they are not reported.
            if (!string.IsNullOrEmpty(maker) && maker.IndexOf("Microsoft", StringComparison.OrdinalIgnoreCase) >= 0) return null;
            if (path != null && path.StartsWith(CoreProcess.InstallDir.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase)) return null;

            // Otherwise the module name is shown with its company, or alone when none is recorded.
            if (!string.IsNullOrEmpty(maker)) return name + "（" + maker + "）";
            return name;
        }
    }
}
