/*
 * Finds proxy variables that point at a loopback port where nothing listens, in shell, dotenv and
 * PowerShell startup files and in the user and machine environment keys, then can disable the
 * user-side ones. Scan parses each line or variable into name/value pairs and keeps only local
 * endpoints. It probes every distinct endpoint once, in parallel, before deciding which lines and
 * variables are dead. Clear takes those Findings, re-reads each file, comments out the recorded
 * lines and writes a backup first. It also deletes matching HKCU values after saving them to a
 * .reg file, then broadcasts the change.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Globalization;
using Microsoft.Win32;

namespace Calralio.Core
{
    /// <summary>
    /// 这台电脑上残留的死代理（#69）。
    /// </summary>
    public static class ProxyEnv
    {
        /// <summary>
        /// Relative to HKCU; MachineKey is relative to HKLM. ReadEnv and Clear open both keys from
        /// these two paths.
        /// </summary>
        public const string UserKey = "Environment";
        public const string MachineKey = @"SYSTEM\CurrentControlSet\Control\Session Manager\Environment";

        /// <summary>
        /// Variable names whose local value makes a line or variable a candidate; matching is
        /// case-insensitive, so HTTP_PROXY counts too.
        /// </summary>
        private static readonly HashSet<string> Names =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "http_proxy", "https_proxy", "all_proxy", "ftp_proxy", "rsync_proxy"
            };
        /// <summary>
        /// Names that may sit on the same line as a proxy assignment without stopping that line
        /// from being disabled; any other name on the line blocks it.
        /// </summary>
        private static readonly HashSet<string> Neutral =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "no_proxy" };

        /// <summary>文件怎么读。</summary>
        public enum Kind { Shell, Dotenv, PowerShell }

        /// <summary>
        /// One line chosen for disabling: Index is its zero-based position after splitting on '\n',
        /// Text is that piece unchanged (including a trailing '\r' in CRLF files), Endpoint is the
        /// display form of the dead endpoint.
        /// </summary>
        public class Line
        {
            public int Index;
            public string Text;
            public string Endpoint;
        }

        /// <summary>
        /// A scanned file with the encoding and BOM flag found when it was decoded, plus only the
        /// lines found dead.
        /// </summary>
        public class FileHit
        {
            public string Path;
            public Kind Kind;
            public Encoding Encoding;
            public bool Bom;
            public List<Line> Lines;
        }

        /// <summary>
        /// A registry proxy variable; Value is the raw stored string, not expanded, so Clear can
        /// compare it with the current value before deleting.
        /// </summary>
        public class VarHit
        {
            public string Name;
            public string Value;
            public string Endpoint;
        }

        public class Findings
        {
            public List<FileHit> Files = new List<FileHit>();
            public List<VarHit> User = new List<VarHit>();
            public List<VarHit> Machine = new List<VarHit>();

            /// <summary>没找到任何死代理。</summary>
            public bool Empty { get { return Files.Count == 0 && User.Count == 0 && Machine.Count == 0; } }

            /// <summary>能一键清掉的只有用户这一侧：文件和 HKCU；HKLM 要管理员权限。</summary>
            public bool Clearable { get { return Files.Count + User.Count > 0; } }

            /// <summary>给用户看的去处。</summary>
            public List<string> Places()
            {
                // The order shown is user variables, then each file path, then system variables.
                var r = new List<string>();
                if (User.Count > 0) r.Add("用户环境变量");
                r.AddRange(Files.Select(f => f.Path));
                if (Machine.Count > 0) r.Add("系统环境变量");
                return r;
            }

            public List<string> Endpoints()
            {
                var r = new List<string>();
                // Endpoints are kept in first-seen order with duplicates dropped, so a port used
                // by both a file and a variable is listed once.
                foreach (var e in User.Select(v => v.Endpoint).Concat(Files.SelectMany(f => f.Lines.Select(l => l.Endpoint))).Concat(Machine.Select(v => v.Endpoint)))
                    if (!r.Contains(e)) r.Add(e);
                return r;
            }

            /// <summary>内容的指纹：只有内容变了才需要重画界面。</summary>
            public string Fingerprint()
            {
                // Each entry carries its source, so the same text in two places counts twice.
                var parts = new List<string>();
                foreach (var f in Files)
                    foreach (var l in f.Lines) parts.Add(f.Path + "\n" + l.Text);
                foreach (var v in User) parts.Add("user\n" + v.Name + "=" + v.Value);
                foreach (var v in Machine) parts.Add("machine\n" + v.Name + "=" + v.Value);
                // Sorting makes the fingerprint independent of scan order; two scans with the same
                // content give equal strings.
                parts.Sort(StringComparer.Ordinal);
                return string.Join("\n\n", parts);
            }
        }

        public class Result
        {
            /// <summary>
            /// Also counts deleted registry variables, not only file lines.
            /// </summary>
            public int Lines;                      // 实际停用的行数
            public List<string> Backups = new List<string>();  // 写过的备份
            public List<string> Failed = new List<string>();   // 没写成的地方和原因
        }

        // ---- 语法 ----

        /// <summary>ASCII 字母。</summary>
        private static bool Letter(char c)
        {
            return (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z');
        }

        private static bool Digit(char c) { return c >= '0' && c <= '9'; }

        /// <summary>一行是不是一条或几条纯赋值（X=value），是就返回 name→raw 值。
        ///
        /// 双引号里不能带 $、反引号、\：那是展开和续行，脚本不可能只删掉一行而不改
        /// 变量的值，所以这种行直接判不是。单引号没有任何展开。不带引号的值到第一个
        /// 空格为止，注释里的东西不算。一行可以有几条。</summary>
        public static List<KeyValuePair<string, string>> ShellAssignments(string line)
        {
            // Lines come from a split on '\n', so a CRLF file leaves '\r' on each piece.
            string s = line.TrimEnd('\r');
            if (s.Length == 0 || (!Letter(s[0]) && s[0] != '_')) return null;
            // The first-character check above has already passed for "export", which starts with a
            // letter. Stripping its 7 characters leaves the assignments that follow.
            if (s.StartsWith("export ") || s.StartsWith("export\t")) s = s.Substring(7);

            var r = new List<KeyValuePair<string, string>>();
            for (;;)
            {
                s = s.TrimStart(' ', '\t');
                if (s.Length == 0 || s[0] == '#') break;   // 行尾的注释

                // Reads a name made of letters, digits and '_'. A command such as "ls -la" stops
                // at the space, and "ls" runs to the end, so neither is followed by '=' and both
                // return null.
                int n = 0;
                while (n < s.Length && (Letter(s[n]) || Digit(s[n]) || s[n] == '_')) n++;
                if (n == 0 || Digit(s[0]) || n >= s.Length || s[n] != '=') return null;

                string name = s.Substring(0, n);
                s = s.Substring(n + 1);

                string v;
                if (s.Length > 0 && (s[0] == '"' || s[0] == '\''))
                {
                    char q = s[0];
                    int end = s.IndexOf(q, 1);
                    if (end < 0) return null;
                    v = s.Substring(1, end - 1);
                    // Single quotes pass through as they are, because nothing inside them is
                    // expanded.
                    if (q == '"' && v.IndexOfAny(new[] { '$', '`', '\\' }) >= 0) return null;
                    s = s.Substring(end + 1);
                }
                else
                {
                    // An unquoted value ends at the first blank. An empty value, as in "X=", is
                    // allowed.
                    int end = s.IndexOfAny(new[] { ' ', '\t' });
                    if (end < 0) end = s.Length;
                    v = s.Substring(0, end);
                    // Any shell metacharacter in an unquoted value means the line is more than a
                    // plain assignment.
                    if (v.IndexOfAny("$`\\;&|<>()\"'".ToCharArray()) >= 0) return null;
                    s = s.Substring(end);
                }

                // 引号后面只能是空白或行尾：export x="1"y 在 bash 里是 1y
                if (s.Length > 0 && s[0] != ' ' && s[0] != '\t') return null;
                r.Add(new KeyValuePair<string, string>(name, v));
            }
            // A line that is only "export " yields an empty list rather than null, and DeadLine
            // then returns null for it.
            return r;
        }

        /// <summary>同一件事的 PowerShell 写法：$env:NAME = "value"。</summary>
        public static List<KeyValuePair<string, string>> PsAssignments(string line)
        {
            string s = line.TrimEnd('\r');
            // Lines that do not open with $env: (in any case) are not assignments in this grammar.
            if (!s.StartsWith("$env:", StringComparison.OrdinalIgnoreCase)) return null;

            var r = new List<KeyValuePair<string, string>>();
            for (;;)
            {
                s = s.TrimStart(' ', '\t');
                if (s.Length == 0 || s[0] == '#') break;
                // After the first assignment, each further one must follow a ';'. For example,
                // $env:http_proxy='x'; $env:https_proxy='y' gives two pairs.
                if (r.Count > 0)
                {
                    if (s[0] != ';') return null;
                    s = s.Substring(1).TrimStart(' ', '\t');
                    if (s.Length == 0 || s[0] == '#') break;
                }
                if (!s.StartsWith("$env:", StringComparison.OrdinalIgnoreCase)) return null;
                s = s.Substring(5);

                int n = 0;
                while (n < s.Length && (Letter(s[n]) || Digit(s[n]) || s[n] == '_')) n++;
                if (n == 0) return null;
                string name = s.Substring(0, n);
                s = s.Substring(n).TrimStart(' ', '\t');
                if (s.Length == 0 || s[0] != '=') return null;
                s = s.Substring(1).TrimStart(' ', '\t');
                // PowerShell values must be quoted here; a bare value or expression returns null.
                if (s.Length == 0 || (s[0] != '"' && s[0] != '\'')) return null;
                char q = s[0];
                int end = s.IndexOf(q, 1);
                if (end < 0) return null;
                string v = s.Substring(1, end - 1);
                // In double quotes, $ and the backtick expand or escape, so such a line is
                // rejected. Backslash is ordinary text in PowerShell and is allowed.
                if (q == '"' && v.IndexOfAny(new[] { '$', '`' }) >= 0) return null;
                s = s.Substring(end + 1);
                // After the closing quote, only a blank, ';' or end of line may follow.
                if (s.Length > 0 && s[0] != ' ' && s[0] != '\t' && s[0] != ';') return null;
                r.Add(new KeyValuePair<string, string>(name, v));
            }
            // A non-null result always holds at least one pair.
            return r.Count > 0 ? r : null;
        }

        /// <summary>值是不是 127.0.0.1 / localhost / [::1] 上的本地端口（可带 scheme 和用户信息）。
        /// 远端地址不是死代理；不写端口时按 scheme 取默认端口。</summary>
        public static bool LocalEndpoint(string value, out string host, out int port)
        {
            host = null; port = 0;
            // Only the first blank-separated token is examined; anything after it is ignored.
            string[] t = (value ?? "").Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            if (t.Length == 0) return false;
            string u = t[0];
            string scheme = "http";
            int p = u.IndexOf("://", StringComparison.Ordinal);
            // Without a scheme, http is assumed, so a missing port becomes 80.
            if (p >= 0) { scheme = u.Substring(0, p).ToLowerInvariant(); u = u.Substring(p + 3); }
            p = u.LastIndexOf('@');     // 用户:密码@host
            if (p >= 0) u = u.Substring(p + 1);
            p = u.IndexOf('/');
            if (p >= 0) u = u.Substring(0, p);

            string h;
            string ps = null;
            // Bracketed form, such as [::1]:2080, gives host ::1 and port text 2080. Anything
            // after ']' other than ":port" rejects the value.
            if (u.StartsWith("["))
            {
                int close = u.IndexOf(']');
                if (close < 0) return false;
                h = u.Substring(1, close - 1);
                string rest = u.Substring(close + 1);
                if (rest.StartsWith(":")) ps = rest.Substring(1);
                else if (rest.Length > 0) return false;
                else ps = null;
            }
            else if ((p = u.LastIndexOf(':')) >= 0) { h = u.Substring(0, p); ps = u.Substring(p + 1); }
            else h = u;

            // The host is compared after lowercasing, so LOCALHOST matches. Every remote host
            // returns false.
            h = h.ToLowerInvariant();
            if (h != "127.0.0.1" && h != "localhost" && h != "::1") return false;

            int pt;
            if (ps != null)
            {
                if (!int.TryParse(ps, NumberStyles.None, CultureInfo.InvariantCulture, out pt) || pt < 1 || pt > 65535) return false;
                port = pt;
            }
            else port = scheme == "https" ? 443 : (scheme.StartsWith("socks") ? 1080 : 80);
            host = h;
            return true;
        }

        /// <summary>给用户看的形式：localhost:2080、[::1]:2080、127.0.0.1:2080。</summary>
        public static string EndpointText(string host, int port)
        {
            // Brackets are added only for ::1, so the text round-trips through LocalEndpoint.
            return (host == "::1" ? "[::1]" : host) + ":" + port;
        }

        /// <summary>一行要不要停用：三种写法（dotenv 没有自己的语法，归 Shell）。
        ///
        /// 一行里混着续行符（反斜杠）或进程替换之类的东西时 ShellAssignments 会判
        /// null：那行不是纯赋值而是命令的一部分，删不得。</summary>
        public static string DeadLine(string line, Kind kind, Func<string, int, bool> dead)
        {
            // Dotenv files are parsed with the shell grammar.
            var parsed = kind == Kind.PowerShell ? PsAssignments(line) : ShellAssignments(line);
            if (parsed == null) return null;
            string ep = null;
            foreach (var kv in parsed)
            {
                // no_proxy neither blocks the line nor supplies its endpoint.
                if (Neutral.Contains(kv.Key)) continue;
                string host; int port;
                if (!Names.Contains(kv.Key) || !LocalEndpoint(kv.Value, out host, out port) || !dead(host, port))
                    return null;
                // With several dead endpoints on one line, the first one is reported.
                if (ep == null) ep = EndpointText(host, port);
            }
            return ep;
        }

        /// <summary>一份文本里每一行的处置。</summary>
        public static List<Line> DeadLines(string text, Kind kind, Func<string, int, bool> dead)
        {
            var r = new List<Line>();
            // Splitting only on '\n' keeps indexes aligned with the same split in Cleared.
            var lines = text.Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                string ep = DeadLine(lines[i], kind, dead);
                if (ep != null) r.Add(new Line { Index = i, Text = lines[i], Endpoint = ep });
            }
            return r;
        }

        // ---- 端口是不是还有东西在听 ----

        /// <summary>这个本地端口是不是已经没有东西在听（连接被拒绝）。</summary>
        public static bool PortRefused(string host, int port)
        {
            // localhost 的解析次序不一定（::1 可能根本没有监听者）：两个地址族都确认
            if (host == "localhost")
            {
                // A listener or any non-refusal on IPv4 means the port is still in use.
                if (Try(IPAddress.Loopback) != SocketError.ConnectionRefused) return false;
                // IPv6 loopback counts as dead when it refuses or is unreachable or unsupported. A
                // timeout or a successful connect keeps the endpoint alive.
                var v6 = Try(IPAddress.IPv6Loopback);
                return v6 == SocketError.ConnectionRefused || v6 == SocketError.AddressNotAvailable
                    || v6 == SocketError.NetworkUnreachable || v6 == SocketError.AddressFamilyNotSupported
                    || v6 == SocketError.HostUnreachable;
            }
            // After LocalEndpoint the host is one of the three loopback forms, so only ::1 needs
            // the IPv6 address.
            return Try(host == "::1" ? IPAddress.IPv6Loopback : IPAddress.Loopback) == SocketError.ConnectionRefused;

            SocketError Try(IPAddress ip)
            {
                try
                {
                    // A completed connect means something is listening. Leaving the using block
                    // closes the socket, including after a timeout.
                    using (var s = new Socket(ip.AddressFamily, SocketType.Stream, ProtocolType.Tcp))
                    {
                        // 超过 5 秒没有结论就当作超时，不算被拒绝
                        if (!Task.Factory.FromAsync(s.BeginConnect, s.EndConnect, new IPEndPoint(ip, port), null)
                            .Wait(TimeSpan.FromSeconds(5)))
                            return SocketError.TimedOut;
                        // Connect errors reach here wrapped in the AggregateException thrown by
                        // Wait, and the first catch below unwraps the socket error code.
                        return SocketError.Success;
                    }
                }
                catch (AggregateException ae) when (ae.InnerException is SocketException se) { return se.SocketErrorCode; }
                catch (SocketException se) { return se.SocketErrorCode; }
                catch (Exception) { return SocketError.SocketError; }
            }
        }

        // ---- 要看的文件（#72）----

        /// <summary>要扫的文件。PowerShell 的 profile 在两个用户目录下：一个
        /// WindowsPowerShell（Windows 自带的 5.1）、一个 PowerShell。</summary>
        public static List<KeyValuePair<string, Kind>> Files(string home, string documents)
        {
            // Candidate paths, whether or not they exist; Scan skips missing ones. With a
            // documents folder there are 15 entries: one dotenv, eight shell files and six
            // PowerShell profiles.
            var r = new List<KeyValuePair<string, Kind>>
            {
                new KeyValuePair<string, Kind>(Path.Combine(home, ".codex", ".env"), Kind.Dotenv)
            };
            foreach (string rc in new[] { ".bashrc", ".bash_profile", ".bash_login", ".profile", ".zshenv", ".zprofile", ".zshrc", ".zlogin" })
                r.Add(new KeyValuePair<string, Kind>(Path.Combine(home, rc), Kind.Shell));
            // With no documents folder, PowerShell profiles are left out.
            if (!string.IsNullOrEmpty(documents))
                foreach (string folder in new[] { "WindowsPowerShell", "PowerShell" })
                    foreach (string profile in new[] { "profile.ps1", "Microsoft.PowerShell_profile.ps1", "Microsoft.VSCode_profile.ps1" })
                        r.Add(new KeyValuePair<string, Kind>(Path.Combine(documents, folder, profile), Kind.PowerShell));
            return r;
        }

        /// <summary>解码：有 BOM 的 UTF-8 / UTF-16 按 BOM 解；没有 BOM 时先按严格的
        /// UTF-8 解，失败回退系统代码页，且要能原样编回同样的字节。</summary>
        public static bool Decode(byte[] b, out string text, out Encoding enc, out bool bom)
        {
            text = null; enc = null; bom = false;
            // A BOM decides the encoding and is remembered, so Encode can write it back.
            if (b.Length >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF)
            {
                enc = new UTF8Encoding(true); bom = true;
                text = Encoding.UTF8.GetString(b, 3, b.Length - 3);
                return true;
            }
            if (b.Length >= 2 && b[0] == 0xFF && b[1] == 0xFE)
            {
                enc = new UnicodeEncoding(false, true); bom = true;
                text = Encoding.Unicode.GetString(b, 2, b.Length - 2);
                return true;
            }
            if (b.Length >= 2 && b[0] == 0xFE && b[1] == 0xFF)
            {
                enc = new UnicodeEncoding(true, true); bom = true;
                text = Encoding.BigEndianUnicode.GetString(b, 2, b.Length - 2);
                return true;
            }
            try
            {
                // Strict UTF-8 throws on invalid bytes and so reaches the fallback.
                text = new UTF8Encoding(false, true).GetString(b);
                enc = new UTF8Encoding(false);
                return true;
            }
            catch (ArgumentException)
            {
                // Encoding.Default on .NET Framework is the system ANSI code page.
                Encoding ansi = Encoding.Default;
                string d = ansi.GetString(b);
                // If the decoded text does not encode back to identical bytes, rewriting would
                // alter the file, so decoding fails and the file is skipped.
                if (!ansi.GetBytes(d).SequenceEqual(b)) return false;
                text = d; enc = ansi;
                return true;
            }
        }

        public static byte[] Encode(string text, Encoding enc, bool bom)
        {
            byte[] body = enc.GetBytes(text);
            // The preamble is added only when the original had a BOM.
            return bom ? enc.GetPreamble().Concat(body).ToArray() : body;
        }

        /// <summary>扫描。own 里的端口不算死代理；其余本地端点先全部收集，再并行检查一次。</summary>
        public static Findings Scan(IEnumerable<KeyValuePair<string, Kind>> files,
            IDictionary<string, string> user, IDictionary<string, string> machine, ISet<int> own, Func<string, int, bool> dead)
        {
            // Keys take the form "host|port". The set removes duplicates, so each endpoint is
            // probed once even when many lines use it.
            var want = new HashSet<string>();
            // Returning true makes every local proxy line look dead in the first pass, so DeadLine
            // reaches and collects all of its endpoints. Ports in own are never probed.
            Func<string, int, bool> collect = (h, p) => { if (!own.Contains(p)) want.Add(h + "|" + p); return true; };

            var raw = new List<FileHit>();
            foreach (var f in files)
            {
                try
                {
                    var fi = new FileInfo(f.Key);
                    // Missing files and files over 1 MiB are skipped. So are files that fail to
                    // decode or throw while reading.
                    if (!fi.Exists || fi.Length > 1024 * 1024) continue;
                    string text; Encoding enc; bool bom;
                    if (!Decode(File.ReadAllBytes(f.Key), out text, out enc, out bom)) continue;
                    // In this first pass Lines[0] carries the whole decoded text, not a parsed
                    // line.
                    raw.Add(new FileHit { Path = f.Key, Kind = f.Value, Encoding = enc, Bom = bom,
                        Lines = new List<Line> { new Line { Text = text } } });
                }
                catch (Exception) { }
            }
            // The result is discarded; this pass only fills want through collect.
            foreach (var f in raw) DeadLines(f.Lines[0].Text, f.Kind, collect);   // 先收集再判定
            foreach (var d in new[] { user, machine })
                if (d != null) foreach (var kv in d)
                {
                    string h; int p;
                    // Every proxy variable with a local endpoint is collected, from both keys.
                    if (Names.Contains(kv.Key) && LocalEndpoint(kv.Value, out h, out p)) collect(h, p);
                }
            var result = new ConcurrentDictionary<string, bool>();
            // Up to 8 probes run at once. Each can wait up to 5 seconds per address tried.
            Parallel.ForEach(want, new ParallelOptions { MaxDegreeOfParallelism = 8 },
                k => { int i = k.LastIndexOf('|'); result[k] = dead(k.Substring(0, i), int.Parse(k.Substring(i + 1))); });
            // True only for endpoints that were probed and reported dead. Own ports and unprobed
            // endpoints count as alive.
            Func<string, int, bool> lookup = (h, p) =>
            {
                bool isDead;
                return !own.Contains(p) && result.TryGetValue(h + "|" + p, out isDead) && isDead;
            };

            var r = new Findings();
            foreach (var f in raw)
            {
                var dl = DeadLines(f.Lines[0].Text, f.Kind, lookup);
                if (dl.Count == 0) continue;
                r.Files.Add(new FileHit { Path = f.Path, Kind = f.Kind, Encoding = f.Encoding, Bom = f.Bom, Lines = dl });
            }
            Pick(user, r.User); Pick(machine, r.Machine);
            return r;

            void Pick(IDictionary<string, string> d, List<VarHit> into)
            {
                if (d == null) return;
                // Variables are listed in case-insensitive name order.
                foreach (var kv in d.OrderBy(x => x.Key, StringComparer.OrdinalIgnoreCase))
                {
                    string h; int p;
                    if (!Names.Contains(kv.Key) || !LocalEndpoint(kv.Value, out h, out p) || !lookup(h, p)) continue;
                    into.Add(new VarHit { Name = kv.Key, Value = kv.Value, Endpoint = EndpointText(h, p) });
                }
            }
        }

        /// <summary>注册表里的 REG_SZ / REG_EXPAND_SZ 值，直接从注册表读，不看当前进程的环境块。</summary>
        public static Dictionary<string, string> ReadEnv(RegistryKey root, string path)
        {
            var r = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                using (RegistryKey k = root.OpenSubKey(path))
                {
                    if (k == null) return r;
                    foreach (string name in k.GetValueNames())
                    {
                        RegistryValueKind kind = k.GetValueKind(name);
                        // Values of other types, such as binary or multi-string, are not
                        // environment strings and are ignored.
                        if (kind != RegistryValueKind.String && kind != RegistryValueKind.ExpandString) continue;
                        // DoNotExpandEnvironmentNames：取注册表里存的原值，不展开 %VAR%
                        var o = k.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames) as string;
                        // Any failure, such as a missing key or denied access, returns whatever
                        // was read so far, which may be empty.
                        if (o != null) r[name] = o;
                    }
                }
            }
            catch (Exception) { }
            return r;
        }

        public static Findings ScanComputer(ISet<int> own)
        {
            // Home holds the shell and dotenv files, and Personal is the Documents folder that
            // holds the PowerShell profiles.
            string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            string docs = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            return Scan(Files(home, docs), ReadEnv(Registry.CurrentUser, UserKey), ReadEnv(Registry.LocalMachine, MachineKey), own, PortRefused);
        }

        // ---- 清理：把赋值行停用，文件原地修改 ----

        public static string Disabled(string line, string endpoint, Kind kind, bool unicode, string app, string date)
        {
            string reason = unicode
                ? string.Format("{0} {1} 已停用（{2} 没有程序在运行）: ", app, date, endpoint)
                : string.Format("disabled {0} ({1} not running): ", date, endpoint);
            string mark = kind == Kind.Shell ? ": # " : "# ";
            return mark + reason + line;
        }

        public static string Cleared(string text, List<Line> lines, Kind kind, bool unicode, string app, string date, out int changed)
        {
            var arr = text.Split('\n');
            changed = 0;
            foreach (var l in lines)
            {
                int i = l.Index;
                // If the file changed since the scan, the line is looked up again by exact text,
                // and the first match is used. A line that is gone is skipped and not counted.
                if (i >= arr.Length || arr[i] != l.Text) i = Array.IndexOf(arr, l.Text);
                if (i < 0) continue;
                arr[i] = Disabled(arr[i], l.Endpoint, kind, unicode, app, date);
                changed++;
            }
            // Any '\r' stays at the end of each rewritten line, so joining on '\n' keeps the
            // original line endings.
            return string.Join("\n", arr);
        }

        public static Result Clear(Findings f, string app, DateTime now, string backupDir, RegistryKey userRoot = null, bool broadcast = true)
        {
            var r = new Result();
            // One timestamp is shared by every backup and temp file from this call.
            string day = now.ToString("yyyy-MM-dd");
            string stamp = now.ToString("yyyyMMdd-HHmmss");
            foreach (var fh in f.Files)
            {
                try
                {
                    byte[] bytes = File.ReadAllBytes(fh.Path);
                    string text; Encoding enc; bool bom;
                    if (!Decode(bytes, out text, out enc, out bom)) throw new IOException("编码无法识别");
                    // The Chinese reason text is used only for files with a BOM or BOM-less UTF-8
                    // shell and dotenv files. Other files get the ASCII wording.
                    bool unicode = bom || (enc is UTF8Encoding && fh.Kind != Kind.PowerShell);
                    int n;
                    string cleared = Cleared(text, fh.Lines, fh.Kind, unicode, app, day, out n);
                    // The file is re-read rather than trusting scan-time text. When none of the
                    // recorded lines remain, it is left untouched and no backup is made.
                    if (n == 0) continue;
                    // The backup holds the original bytes and is written before the file changes.
                    // If writing it throws, the file is not modified.
                    string backup = fh.Path + ".bak-" + stamp;
                    File.WriteAllBytes(backup, bytes);
                    byte[] outBytes = Encode(cleared, enc, bom);
                    // A reparse point is written through in place, so the link keeps pointing at
                    // its target.
                    if ((File.GetAttributes(fh.Path) & FileAttributes.ReparsePoint) != 0)
                        File.WriteAllBytes(fh.Path, outBytes);
                    else
                    {
                        // Otherwise the new content goes to a sibling temp file, which then
                        // replaces the original.
                        string tmp = fh.Path + ".new-" + stamp;
                        File.WriteAllBytes(tmp, outBytes);
                        // 替换失败时不留下临时文件
                        try { File.Replace(tmp, fh.Path, null); }
                        catch (Exception) { try { File.Delete(tmp); } catch (Exception) { } throw; }
                    }
                    r.Lines += n; r.Backups.Add(backup);
                }
                catch (Exception e) { r.Failed.Add(fh.Path + "：" + (e is UnauthorizedAccessException ? "没有权限" : e.Message)); }
            }
            if (f.User.Count > 0)
            {
                try
                {
                    // 根键可以换成别的键（测试用），默认是 HKCU
                    RegistryKey root = userRoot ?? Registry.CurrentUser;
                    // The .reg header names HKEY_CURRENT_USER by default, or the given root's own
                    // name when one is passed.
                    var reg = new StringBuilder("Windows Registry Editor Version 5.00\r\n\r\n[" + (userRoot == null ? @"HKEY_CURRENT_USER\" : root.Name + @"\") + @"Environment]" + "\r\n");
                    foreach (var v in f.User) reg.Append('"').Append(RegEscape(v.Name)).Append("\"=\"").Append(RegEscape(v.Value)).Append("\"\r\n");
                    Directory.CreateDirectory(backupDir);
                    string backup = Path.Combine(backupDir, "proxy-env-" + stamp + ".reg");
                    // The backup is written as UTF-16 LE with a BOM.
                    File.WriteAllText(backup, reg.ToString(), new UnicodeEncoding(false, true));
                    int removed = 0;
                    // A value is deleted only while its stored, unexpanded string still equals the
                    // scanned one. A value changed since the scan, or a missing key, is left
                    // alone.
                    using (RegistryKey k = root.OpenSubKey(UserKey, true))
                        foreach (var v in f.User)
                            if (k?.GetValue(v.Name, null, RegistryValueOptions.DoNotExpandEnvironmentNames) as string == v.Value)
                            { k.DeleteValue(v.Name, false); removed++; }
                    // The backup is kept only if something was deleted; otherwise it is removed.
                    if (removed > 0) { r.Lines += removed; r.Backups.Add(backup); } else File.Delete(backup);
                    // The broadcast runs only after at least one deletion and only when the caller
                    // allows it.
                    if (removed > 0 && broadcast) Broadcast();
                }
                catch (Exception e) { r.Failed.Add("用户环境变量：" + (e is UnauthorizedAccessException || e is System.Security.SecurityException ? "没有权限" : e.Message)); }
            }
            return r;
        }

        /// <summary>
        /// Escapes backslashes and double quotes for .reg syntax. For example, C:\a"b becomes
        /// C:\\a\"b.
        /// </summary>
        private static string RegEscape(string s) { return s.Replace("\\", "\\\\").Replace("\"", "\\\""); }

        // ---- 广播环境变量变更：让新开的应用读到干净的值（#69）----

        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr SendMessageTimeout(IntPtr hWnd, uint msg, UIntPtr wParam, string lParam, uint flags, uint timeout, out UIntPtr result);

        private static void Broadcast()
        {
            // Each window gets up to 3000 ms to handle the message. The result and any error are
            // ignored.
            try { UIntPtr r; SendMessageTimeout((IntPtr)0xffff, 0x001A, UIntPtr.Zero, "Environment", 0x2, 3000, out r); }
            catch (Exception) { }
        }
    }
}
