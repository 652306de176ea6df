using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Calralio.Core
{
    /// <summary>
    /// 界面这边的小记录，和核心日志搁一处，出问题的时候一起看。
    /// 写不下去就安静地停下，别因为记日志自己先崩了。
    /// </summary>
    public static class GuiLog
    {
        private const long FileMax = 512L << 10;   // 超过 512 KB 就轮转一份

        private static readonly object Gate = new object();
        private static string header;   // 第一次真正落盘时带上的环境行，写过一回就清空
        private static string runHeader;   // 清空以后没有新环境行了的话，给下一回的一段用

        /// <summary>日志目录：本地应用数据下按租户分开。</summary>
        public static string Dir { get; private set; }

        private static string FilePath { get { return Path.Combine(Dir, "gui.log"); } }

        public static void Init(string tenantId)
        {
            try
            {
                Dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Calralio", tenantId, "logs");
                Directory.CreateDirectory(Dir);
                foreach (var p in new[] { FilePath, FilePath + ".1" })
                {
                    // 超过一周没人记了的清掉
                    if (File.Exists(p) && DateTime.Now - File.GetLastWriteTime(p) > TimeSpan.FromDays(7))
                        File.Delete(p);
                }
                // 不在这儿写，真要落盘时才记这台机子：没遇上事儿的那一半不值得
                header = runHeader = "\r\n===== " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + Describe() + " =====\r\n";
            }
            catch (Exception) { }
        }
        public static void Info(string text) { Write("信息", text); }
        public static void Warn(string text) { Write("警告", text); }
        public static void Error(string text) { Write("错误", text); }

        private static void Write(string level, string text)
        {
            if (Dir == null || string.IsNullOrWhiteSpace(text)) return;
            string h;
            lock (Gate) { h = header; header = null; }
            // 正文先打码；多行的话后面几行顶一格进来，读起来分得出哪条是哪次
            var body = (h ?? "") + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
                + " [界面·" + level + "] " + Mask(text.Trim()).Replace("\r\n", "\n").Replace("\n", "\r\n    ") + "\r\n";
            Append(body);
        }

        // 公网 IPv4、IPv6 和域名整个换成 ***，跟在后面的端口一起遮掉
        private static readonly Regex Ipv4 = new Regex(@"(?<![\d.])(\d{1,3})\.(\d{1,3})\.\d{1,3}\.\d{1,3}(?![\d.])");
        private static readonly Regex Ipv6 = new Regex(@"(?<![\w:.*])[0-9a-fA-F]{1,4}(?::[0-9a-fA-F]{0,4}){2,7}(?![\w:])");
        private static readonly Regex Domain = new Regex(@"(?<![\w.-])(?:[a-z0-9](?:[a-z0-9-]{0,61}[a-z0-9])?\.)+[a-z][a-z0-9-]{1,23}(?![\w-])");
        private static readonly Regex Port = new Regex(@"\[?\*\*\*\]?:\d{1,5}");

        /// <summary>
        /// 写日志前先遮一遍：公网地址和域名不留，内网、本机这些留着。
        /// 标准位址才动 —— 算法版本里 "1.13.13.0.3" 这种数串不是地址，敢拦就是把记录撕了。
        /// </summary>
        public static string Mask(string s)
        {
            s = Ipv4.Replace(s, m =>
            {
                int a, b;
                int.TryParse(m.Groups[1].Value, out a);
                int.TryParse(m.Groups[2].Value, out b);
                switch (a)
                {
                    case 10: case 127: case 0:           // 内网、本机、未指定
                    case 28:                              // 内部线路用的是 28 开头的这一段
                    case 192 when b == 168:               // 家里的路由器
                    case 172 when b >= 16 && b <= 31:
                    case 198 when b == 18 || b == 19:
                    case 100 when b >= 64 && b <= 127:    // 运营商那头
                        return m.Value;
                    default: return "***";
                }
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
                    var fi = new FileInfo(FilePath);
                    if (fi.Exists && fi.Length > FileMax)
                    {
                        // 只留两份：这是自己记自己的，不值得轮转一串
                        File.Delete(FilePath + ".1");
                        File.Move(FilePath, FilePath + ".1");
                    }
                    File.AppendAllText(FilePath, s, new UTF8Encoding(false));
                }
                catch (Exception) { }
            }
        }

        /// <summary>清空界面日志，旧的那份一起去掉。</summary>
        public static void Clear()
        {
            lock (Gate)
            {
                try
                {
                    File.Delete(FilePath + ".1");
                    if (File.Exists(FilePath)) File.WriteAllText(FilePath, "");
                    header = runHeader;   // 清了就没有环境行了，下一回落盘时重新带上
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// 这台机子是一副什么样子：界面版本、Windows 版本和位数、.NET Framework 的 Release 号。
        /// </summary>
        public static string Describe()
        {
            var sub = FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location).ProductVersion;
            var os = Environment.OSVersion;
            var sp = string.IsNullOrEmpty(os.ServicePack) ? "" : " " + os.ServicePack.Replace("Service Pack ", "SP");
            int rel = 0;
            try
            {
                using (var k = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64)
                    .OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full"))
                    rel = k != null && k.GetValue("Release") is int r ? (int)r : 0;
            }
            catch (Exception) { }
            return "界面 " + sub + " · Windows " + os.Version + sp + " · " + (Environment.Is64BitOperatingSystem ? "64" : "32") + " 位 · .NET Release " + rel;
        }

        /// <summary>
        /// 反馈用的那段文字：这台机子是一副什么样子，加上界面日志和核心日志的末尾。
        /// </summary>
        public static string SupportText(string appName)
        {
            var s = new StringBuilder();
            s.Append(appName).Append(" · ").Append(Describe()).Append("\r\n\r\n");
            if (Dir == null) return s.ToString();
            s.Append("【界面日志】\r\n").Append(Tail(FilePath, 150)).Append("\r\n\r\n");
            // 核心日志贴出去之前把引擎的名字抹掉
            s.Append("【核心日志】\r\n").Append(HideEngine(Tail(Path.Combine(Dir, "core.log"), 300)))
                .Append("\r\n");
            return s.ToString();
        }

        // 先去掉带版本号的那段括号，再把名字换成「核心」
        private static string HideEngine(string s)
        {
            return Regex.Replace(Regex.Replace(s, "（sing-box [0-9.]+）", ""), "sing[-_ ]?box|sagernet", "核心", RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// 异常链一路到最里头，再加上栈里本程序自己的那几行（最多 12 行）。
        /// </summary>
        public static string Brief(Exception ex)
        {
            if (ex == null) return "";
            var s = new StringBuilder();
            for (var e = ex; e != null; e = e.InnerException)
            {
                if (e != ex) s.Append("\n← ");
                s.Append(e.GetType().Name).Append(": ").Append(e.Message);
            }
            // 栈里带的自己的代码，只取那几行：人敢往外发的话，别把本机的用户名路径一起带过去
            int n = 0;
            for (var e = ex; e != null; e = e.InnerException)
            {
                foreach (var line in (e.StackTrace ?? "").Split('\n'))
                {
                    var t = line.Trim();
                    if (t.Length == 0 || t.IndexOf(" Calralio.", StringComparison.Ordinal) < 0 || n >= 12) continue;
                    s.Append('\n').Append(t);
                    n++;
                }
            }
            return s.ToString();
        }

        private static string Tail(string path, int n)
        {
            try
            {
                var lines = new[] { path + ".1", path }.Where(File.Exists)
                    .SelectMany(p => File.ReadAllText(p).Replace("\r\n", "\n").TrimEnd('\n').Split('\n')).ToList();
                return string.Join("\r\n", lines.Skip(Math.Max(0, lines.Count - n))).Trim();
            }
            catch (Exception) { return ""; }
        }

        /// <summary>打开日志文件夹，要把这些文件发过来的时候最省事。</summary>
        public static void OpenFolder()
        {
            try
            {
                if (Dir == null) return;
                Directory.CreateDirectory(Dir);
                Process.Start("explorer.exe", "\"" + Dir + "\"");
            }
            catch (Exception) { }
        }
    }
}
