/*
 * Turns simplified-Chinese source text into the current interface language, and supports a
 * support-chat widget and checks for competing proxies. L.Apply sets the shared Current language.
 * T looks strings up, converts to traditional Chinese and fills printf-style placeholders. Core
 * adds fallbacks for engine messages, and TExtension exposes T to XAML. Chatwoot parses prefixed
 * widget messages, validates the session token, stores it DPAPI-encrypted in a file keyed by a
 * hash of the widget URL, and builds the bridge and account scripts. Conflicts reads per-user
 * proxy settings and matches tunnel-like adapters against the route table. The remaining classes
 * are JSON data contracts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;
using System.Windows.Markup;
using Microsoft.Win32;

namespace Calralio.I18n
{
    /// <summary>界面语言。</summary>
    public enum Lang { Zh, ZhHant, En, Ja }

    /// <summary>翻译查表入口。</summary>
    public static class L
    {
        /// <summary>
        /// Starts as simplified Chinese, so text comes back untranslated until Apply picks another
        /// language; only Apply changes it.
        /// </summary>
        public static Lang Current { get; private set; } = Lang.Zh;

        /// <summary>System 时跟随系统，这四个以外的系统语言落到英文。</summary>
        public static void Apply(string pref)
        {
            // Tags are exact and case-sensitive; "system", null and any unknown tag fall to
            // default and follow the UI culture, e.g. a ja-JP Windows gives Ja and de-DE gives En.
            switch (pref)
            {
                case "zh": Current = Lang.Zh; break;
                case "zh-Hant": Current = Lang.ZhHant; break;
                case "en": Current = Lang.En; break;
                case "ja": Current = Lang.Ja; break;
                default:
                    Current = FromCulture(CultureInfo.CurrentUICulture);
                    break;
            }
            // The traditional-Chinese cache is emptied on every call, so ToHant recomputes strings
            // after any language change.
            hant.Clear();
        }

        private static Lang FromCulture(CultureInfo c)
        {
            var n = c.Name;
            // Chinese cultures split by script or region: zh-Hant, zh-TW, zh-HK, zh-MO and
            // zh-Hant-HK go traditional; zh-CN, zh-SG, zh-Hans and plain zh go simplified.
            if (n.StartsWith("zh"))
                return n.Contains("Hant") || n.EndsWith("TW") || n.EndsWith("HK") || n.EndsWith("MO")
                    ? Lang.ZhHant : Lang.Zh;
            if (n.StartsWith("ja")) return Lang.Ja;
            return Lang.En;
        }

        /// <summary>
        /// Tag/label pairs for a language picker; each tag is a value Apply accepts, and "system"
        /// has no label here and reaches Apply's default branch.
        /// </summary>
        public static readonly (string Code, string Name)[] Choices =
        {
            ("system", null),
            ("zh", "简体中文"),
            ("zh-Hant", "繁體中文"),
            ("en", "English"),
            ("ja", "日本語"),
        };

        /// <summary>当前界面语言对应的区域名。</summary>
        public static string Locale { get {
            // Simplified Chinese and anything unlisted map to zh-CN, so the result is never null.
            return Current switch
            {
                Lang.ZhHant => "zh-TW",
                Lang.En     => "en-US",
                Lang.Ja     => "ja-JP",
                _           => "zh-CN",
            };
        } }

        // ── 查表 ─────────────────────────────────────────────────

        public static string T(string zh)
        {
            // Simplified Chinese is the source language, so Zh returns the key itself. En and Ja
            // fall back to the Chinese text when their table has no entry, and traditional text is
            // generated rather than looked up.
            if (string.IsNullOrEmpty(zh)) return zh;
            return Current switch
            {
                Lang.ZhHant => ToHant(zh),
                Lang.En => Tables.En(zh) ?? zh,
                Lang.Ja => Tables.Ja(zh) ?? zh,
                _ => zh,
            };
        }

        /// <summary>
        /// core 发来的提示。整句查不到时再多走几步：
        /// 1. 多行消息按行分别翻译
        /// 2. 拆掉 "HOST：" 前缀，单独翻译后面的原因
        /// 3. 按模板匹配，把捕获的部分当参数填进译文
        /// 4. 都对不上就原样返回中文。
        /// </summary>
        public static string Core(string zh)
        {
            // Chinese targets skip the fallback steps, since T converts or returns any text.
            if (string.IsNullOrEmpty(zh) || Current == Lang.Zh || Current == Lang.ZhHant)
                return T(zh);
            var isEn = Current == Lang.En;
            // Whole-message hit: T repeats the lookup and returns that translation.
            if ((isEn ? Tables.En(zh) : Tables.Ja(zh)) != null) return T(zh);
            // 多行消息逐行翻译
            if (zh.IndexOf('\n') >= 0)
                return string.Join("\n", zh.Split('\n').Select(Core));
            // Matches text like node.example:443：<reason> — a dotted host with a letter TLD of two
            // or more characters, an optional port, then a full-width colon. Group 1 is the host,
            // group 2 the reason.
            var mh = HostPrefix.Match(zh);
            if (mh.Success)
            {
                var inner = Core(mh.Groups[2].Value);
                // The host form is rebuilt only when the reason really changed; an untranslatable
                // reason drops through to the template step with the whole line, so a template may
                // still match it.
                if (inner != mh.Groups[2].Value)
                    // En 用冒号+空格，Ja 用全角冒号不加空格（日语惯例）
                    return mh.Groups[1].Value + (isEn ? ": " : "：") + inner;
            }
            // The first matching template wins, in the table's enumeration order. Captures 1..n
            // (group 0 is the whole match) become the arguments for the translated template, so a
            // template with two groups fills the first two placeholders.
            foreach (var kv in Tables.Templates)
            {
                var m = kv.Value.Match(zh);
                if (!m.Success) continue;
                return T(kv.Key, m.Groups.Cast<Group>().Skip(1).Select(g => (object)g.Value).ToArray());
            }
            // Nothing matched: the Chinese original is shown rather than an empty string.
            return zh;
        }

        /// <summary>带参数的文案。占位符 %s %d %.2f，按出现顺序取参数。</summary>
        public static string T(string zh, params object[] args)
        {
            // Counter captured by the replace callback so each placeholder takes the next
            // argument; %% returns before it, so literal percents consume nothing.
            int i = 0;
            // Placeholders are filled in the translated text, so their order there decides which
            // argument each one gets; a translation must keep the placeholder order of the Chinese
            // source.
            return Spec.Replace(T(zh), m =>
            {
                if (m.Groups[3].Value == "%") return "%";
                // Surplus placeholders get an empty string; surplus arguments are ignored.
                var arg = i < args.Length ? args[i++] : "";
                switch (m.Groups[3].Value)
                {
                    case "d":
                        var width = m.Groups[1].Value;
                        // Only a zero-led width pads: %03d with 7 gives 007, while %5d ignores the
                        // width and prints 7.
                        return width.StartsWith("0")
                            ? Convert.ToInt64(arg).ToString("D" + width.Substring(1))
                            : Convert.ToString(arg, CultureInfo.InvariantCulture);
                    case "f":
                        // Precision defaults to six digits as in C printf: %.2f with 3.14159 gives
                        // 3.14, and %f gives 3.141590.
                        var dec = m.Groups[2].Success ? m.Groups[2].Value.Substring(1) : "6";
                        return Convert.ToDouble(arg).ToString("F" + dec, CultureInfo.InvariantCulture);
                    default:
                        // %s and unpadded %d use invariant formatting, so numbers never pick up
                        // the user's locale separators.
                        return Convert.ToString(arg, CultureInfo.InvariantCulture);
                }
            });
        }

        /// <summary>
        /// Groups: 1 is an optional width with an optional leading zero, 2 an optional .precision,
        /// 3 the conversion letter or a second %.
        /// </summary>
        private static readonly Regex Spec = new Regex(@"%(0?\d+)?(\.\d+)?([sdf%])");
        /// <summary>
        /// Singleline lets group 2 run across newlines, though Core splits multi-line text before
        /// it gets here.
        /// </summary>
        private static readonly Regex HostPrefix = new Regex(
            @"^([A-Za-z0-9.-]+\.[A-Za-z]{2,}(?::\d+)?)：(.+)$",
            RegexOptions.Singleline);

        /// <summary>
        /// Keyed by the simplified input and holding only traditional output; it grows until Apply
        /// clears it.
        /// </summary>
        private static readonly Dictionary<string, string> hant = new Dictionary<string, string>();

        /// <summary>
        /// 简转繁。常见短语先按术语表替换，剩下的交给 Windows 的 LCMapStringEx 逐字转换。
        /// 结果按输入缓存，界面重绘不重算。
        /// </summary>
        private static string ToHant(string zh)
        {
            if (hant.TryGetValue(zh, out var cached)) return cached;
            var s = zh;
            // Each pair is applied to the output of the previous ones, so table order matters when
            // phrases overlap.
            foreach (var p in Tables.HantPhrases) s = s.Replace(p[0], p[1]);
            s = LcMap(s);
            hant[zh] = s;
            return s;
        }

        /// <summary>
        /// Documented LCMapStringEx flag requesting simplified-to-traditional Chinese mapping.
        /// </summary>
        private const uint LCMAP_TRADITIONAL_CHINESE = 0x04000000;

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int LCMapStringEx(string locale, uint flags,
            string src, int srcLen, System.Text.StringBuilder dest, int destLen,
            IntPtr ver, IntPtr reserved, IntPtr sortHandle);

        private static string LcMap(string s)
        {
            try
            {
                // 缓冲区留一点余量；转换失败时原样返回
                var sb = new System.Text.StringBuilder(s.Length + 8);
                // srcLen is passed explicitly, so no terminator is counted and n is the number of
                // characters written; 0 means failure, including a buffer too small for the
                // result.
                var n = LCMapStringEx("zh-CN", LCMAP_TRADITIONAL_CHINESE, s, s.Length,
                    sb, sb.Capacity, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
                return n > 0 ? sb.ToString(0, n) : s;
            }
            catch (Exception) { return s; }
        }
    }

    /// <summary>XAML 里写 {i18n:T OK} 或 Text="{i18n:T 复制全部}"。</summary>
    [MarkupExtensionReturnType(typeof(string))]
    public class TExtension : MarkupExtension
    {
        public TExtension() { }
        /// <summary>
        /// Positional form used by {i18n:T 复制全部}; ConstructorArgument on Text lets XAML writers map
        /// the property back to this parameter.
        /// </summary>
        public TExtension(string text) { Text = text; }

        [ConstructorArgument("text")]
        public string Text { get; set; }

        /// <summary>
        /// Evaluated once when the XAML loads, and it returns a plain string rather than a binding,
        /// so elements already built keep the language that was current then.
        /// </summary>
        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return L.T(Text);
        }
    }

}

namespace Calralio.Core
{
    // ── Chatwoot 客服小窗 ───────────────────────────────────────

    public static class Chatwoot
    {
        /// <summary>小窗发来的消息带这个前缀。</summary>
        public const string Prefix = "chatwoot-widget:";
        /// <summary>把小窗的 ReactNativeWebView.postMessage 转给 WebView2。</summary>
        public const string BridgeScript = "window.ReactNativeWebView={postMessage:function(m){try{window.chrome.webview.postMessage(String(m));}catch(e){}}};";
        /// <summary>
        /// Three base64url segments separated by dots, the last of which may be empty; both
        /// incoming and decrypted tokens must pass it.
        /// </summary>
        private static readonly Regex Jwt = new Regex(@"^[A-Za-z0-9_-]+\.[A-Za-z0-9_-]+\.[A-Za-z0-9_-]*$");
        /// <summary>
        /// Extra DPAPI entropy. Protect and Unprotect must use the same bytes, so changing them
        /// makes every saved token unreadable and SavedToken then returns null.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("calralio-chatwoot");

        /// <summary>
        /// Shape of the JSON after the prefix; fields absent from a message stay null.
        /// </summary>
        [DataContract]
        private class Message
        {
            [DataMember(Name = "event")] public string Event;
            [DataMember(Name = "type")] public string Type;
            [DataMember(Name = "config")] public Config Config;
        }

        [DataContract]
        private class Config
        {
            [DataMember(Name = "authToken")] public string AuthToken;
        }

        public static bool IsWidget(string url)
        {
            // Both markers are required and matched case-insensitively; a URL with only one is not
            // treated as the widget.
            return url != null
                && url.IndexOf("/widget?", StringComparison.OrdinalIgnoreCase) >= 0
                && url.IndexOf("website_token=", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>loaded 事件里的 authToken。</summary>
        public static string LoadedToken(string data)
        {
            var m = Parse(data);
            // Any message that fails Parse or is not the loaded event yields null.
            if (m?.Event != "loaded") return null;
            var token = m.Config?.AuthToken;
            // Tokens longer than 4096 characters or not in the three-segment form are rejected
            // with null rather than a partial value.
            return token != null && token.Length <= 4096 && Jwt.IsMatch(token) ? token : null;
        }

        /// <summary>
        /// True only for a prefixed message whose type is close-widget; malformed data gives false.
        /// </summary>
        public static bool IsCloseRequest(string data) { return Parse(data)?.Type == "close-widget"; }

        /// <summary>cw_conversation 是续那次对话的钥匙，缺了 Chatwoot 就当陌生人建新会话。</summary>
        public static string WithConversation(string url, string token)
        {
            // Skips when there is nothing to add or the URL already carries the parameter, so
            // repeated calls never duplicate it.
            if (string.IsNullOrEmpty(token) || url.IndexOf("cw_conversation=", StringComparison.Ordinal) >= 0) return url;
            var hash = url.IndexOf('#');
            var body = hash < 0 ? url : url.Substring(0, hash);
            var rest = hash < 0 ? "" : url.Substring(hash);
            // The parameter is joined with & and placed before any #fragment, so the URL must
            // already have a query: .../widget?website_token=X#f becomes
            // .../widget?website_token=X&cw_conversation=T#f, with T percent-escaped.
            return body + "&cw_conversation=" + Uri.EscapeDataString(token) + rest;
        }

        /// <summary>客服后台的 custom_attributes 显示这几项。</summary>
        public static string[][] AccountRows(Account a)
        {
            if (a == null) return null;
            // Bytes to GiB with two decimals: 1610612736 gives 1.50 GB.
            string Gb(long bytes) { return (bytes / 1073741824.0).ToString("0.00", CultureInfo.InvariantCulture) + " GB"; }
            // Balance is in cents: 1250 gives 12.5 and 1200 gives 12. Expiry is shown only with a
            // plan, as a local date from Unix seconds; zero or negative reads as 长期有效.
            return new[]
            {
                new[] { "Balance", (a.Balance / 100.0).ToString("0.##", CultureInfo.InvariantCulture) },
                new[] { "Plan", a.HasPlan ? (a.PlanName ?? "") : "-" },
                new[] { "ExpireTime", !a.HasPlan ? "-"
                    : a.ExpiredAt > 0 ? DateTimeOffset.FromUnixTimeSeconds(a.ExpiredAt).LocalDateTime.ToString("yyyy-MM-dd")
                    : "长期有效" },
                new[] { "UsedTraffic", Gb(a.Used) },
                new[] { "AllTraffic", Gb(a.Total) },
            };
        }

        /// <summary>
        /// Turns the row labels from AccountRows into custom-attribute keys; a label added there
        /// without a case here maps to null, which Js writes as an empty key.
        /// </summary>
        private static string AttributeKey(string row) {
            switch (row) {
            case "Balance": return "balance";
            case "Plan": return "plan";
            case "ExpireTime": return "expire_time";
            case "UsedTraffic": return "used_traffic";
            case "AllTraffic": return "all_traffic";
            default: return null;
            }
        }

        /// <summary>
        /// 把这个账户接上客服台。客服在会话面板里看见的是 identifier、name 和以上属性。
        /// </summary>
        public static string SetUserScript(Account a)
        {
            var identity = a?.Email?.Trim();
            // Without an email there is no identity and the result is null, so AccountRows is
            // never reached with a null account.
            if (string.IsNullOrEmpty(identity)) return null;
            var attrs = new StringBuilder();
            foreach (var row in AccountRows(a))
            {
                if (attrs.Length > 0) attrs.Append(',');
                // Every key and value goes through Js, so the hand-built JSON stays well-formed
                // whatever the account strings contain.
                attrs.Append(Js(AttributeKey(row[0]))).Append(':').Append(Js(row[1]));
            }
            var data = "{\"event\":\"set-user\",\"identifier\":" + Js(identity)
                     + ",\"user\":{\"email\":" + Js(identity)
                     + ",\"name\":" + Js(identity)
                     + ",\"custom_attributes\":{" + attrs + "}}}";
            // The whole JSON, prefix included, becomes one JS string literal for
            // window.postMessage with target '*', in the same prefixed format Parse reads.
            return "window.postMessage(" + Js(Prefix + data) + ",'*');";
        }

        public static string Js(string v)
        {
            var sb = new StringBuilder("\"");
            foreach (var c in v ?? "")
            {
                if (c == '"' || c == '\\') sb.Append('\\').Append(c);
                else if (c < 0x20 || c == '<' || c == '>' || c == 0x2028 || c == 0x2029) sb.Append("\\u").Append(((int)c).ToString("x4"));
                else sb.Append(c);
            }
            return sb.Append('"').ToString();
        }

        private static Message Parse(string data)
        {
            // Messages without the prefix are ignored without parsing.
            if (data == null || !data.StartsWith(Prefix, StringComparison.Ordinal)) return null;
            try
            {
                // The text after the prefix is read as UTF-8 JSON; malformed input throws and
                // becomes null, so callers only test for null.
                using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(data.Substring(Prefix.Length))))
                    return (Message)new DataContractJsonSerializer(typeof(Message)).ReadObject(ms);
            }
            catch (Exception) { return null; }
        }

        // ── 本机登记（Windows 才有的加密落盘）────────────────────

        private static string FileFor(string profileDir, string url)
        {
            // The key drops the #fragment and everything from &cw_conversation= on, so the URL
            // before and after WithConversation maps to the same file.
            var hash = url.IndexOf('#');
            var body = hash < 0 ? url : url.Substring(0, hash);
            var conversationAt = body.IndexOf("&cw_conversation=", StringComparison.Ordinal);
            if (conversationAt >= 0) body = body.Substring(0, conversationAt);
            using (var sha = SHA256.Create())
            {
                // First 16 hex digits of SHA-256, lowercased, giving chatwoot-<16 hex>.dat;
                // BitConverter writes upper-case pairs with dashes, hence the Replace.
                var digest = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(body))).Replace("-", "").Substring(0, 16).ToLowerInvariant();
                return Path.Combine(profileDir, "chatwoot-" + digest + ".dat");
            }
        }

        public static string SavedToken(string profileDir, string url)
        {
            try
            {
                var p = FileFor(profileDir, url);
                if (!File.Exists(p)) return null;
                // CurrentUser scope: only the same Windows account can decrypt, and a file from
                // another account or a damaged file throws and returns null.
                var token = Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(p), Entropy, DataProtectionScope.CurrentUser));
                // Decrypted text is checked against the token pattern again before use.
                return Jwt.IsMatch(token) ? token : null;
            }
            catch (Exception) { return null; }
        }

        public static void SaveToken(string profileDir, string url, string token)
        {
            try
            {
                // Creates the profile directory if needed; any failure, including a null token, is
                // swallowed and nothing is saved.
                Directory.CreateDirectory(profileDir);
                File.WriteAllBytes(FileFor(profileDir, url), ProtectedData.Protect(Encoding.UTF8.GetBytes(token), Entropy, DataProtectionScope.CurrentUser));
            }
            catch (Exception) { }
        }
    }
}

namespace Calralio.Core
{
    // ── 系统里的另一个代理 ──────────────────────────────────────

    /// <summary>
    /// 找出本机上会和本程序抢连接的其他代理。
    /// </summary>
    public static class Conflicts
    {
        /// <summary>
        /// 系统代理被占着就给地址。PAC 地址直接返回；手动代理只在那个地址还有人监听时才算。
        /// </summary>
        public static string OtherSystemProxy()
        {
            try
            {
                // Only the per-user Internet Settings key is read; a missing key means no proxy.
                using (var k = Registry.CurrentUser.OpenSubKey(
                    @"Software\Microsoft\Windows\CurrentVersion\Internet Settings"))
                {
                    if (k == null) return null;
                    var url = k.GetValue("AutoConfigURL") as string;
                    // A PAC address wins and is returned without probing, even when ProxyEnable is
                    // off.
                    if (!string.IsNullOrWhiteSpace(url)) return url.Trim();
                    // ProxyEnable must be a DWORD (read as int) and nonzero; a missing or
                    // differently typed value means no proxy.
                    if (!(k.GetValue("ProxyEnable") is int on) || on == 0) return null;
                    var server = ((k.GetValue("ProxyServer") as string) ?? "").Trim();
                    // A manual proxy counts only if something accepts a connection there, so an
                    // entry nobody listens on is ignored.
                    return server.Length > 0 && Listening(server) ? server : null;
                }
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Matched as case-insensitive substrings of both the adapter description and the adapter
        /// name.
        /// </summary>
        private static readonly string[] VirtualAdapterWords =
        {
            "wintun", "sing-tun", "meta tunnel", "tap-windows", "tap-win32",
            "wireguard", "openvpn", "clash", "mihomo", "v2ray", "outline",
        };

        /// <summary>
        /// 在用的虚拟网卡里接了整段路由的那些，自己那张除外。路由表读不出来时全列。
        /// </summary>
        public static string[] OtherVpnAdapters(string ownName)
        {
            try
            {
                // Read once per call; null means the route table was unreadable, and then every
                // matching adapter is listed.
                var wide = WideRouteInterfaces();
                // Filters in turn: the adapter is up, its name or description matches a keyword,
                // it is not our own adapter (by case-insensitive name), and it carries a wide
                // route. Labels are Name（Description）, or just the name when both are equal, with
                // duplicates removed.
                return NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => n.OperationalStatus == OperationalStatus.Up)
                    .Where(n => VirtualAdapterWords.Any(w =>
                        n.Description.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0
                        || n.Name.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0))
                    .Where(n => !string.Equals(n.Name, ownName, StringComparison.OrdinalIgnoreCase))
                    .Where(n => wide == null || TakesAll(n, wide))
                    .Select(n => n.Name == n.Description ? n.Name : n.Name + "（" + n.Description + "）")
                    .Distinct().ToArray();
            }
            catch (Exception) { return new string[0]; }
        }

        /// <summary>这张网卡是否接了整段路由。接口索引读不出来时当作接了。</summary>
        private static bool TakesAll(NetworkInterface n, HashSet<int> wide)
        {
            // Interface indexes come from the IPv4 and IPv6 property sets; a failed read leaves
            // that index null.
            int? v4 = null, v6 = null;
            try
            {
                var p = n.GetIPProperties();
                try { v4 = p.GetIPv4Properties()?.Index; } catch (Exception) { }
                try { v6 = p.GetIPv6Properties()?.Index; } catch (Exception) { }
            }
            catch (Exception) { return true; }   // 读不出来别少列
            // With neither index known the adapter is kept, so a read failure errs toward listing
            // it.
            if (!v4.HasValue && !v6.HasValue) return true;
            return (v4.HasValue && wide.Contains(v4.Value)) || (v6.HasValue && wide.Contains(v6.Value));
        }

        [DllImport("iphlpapi.dll")]
        private static extern int GetIpForwardTable2(ushort Family, out IntPtr Table);
        [DllImport("iphlpapi.dll")]
        private static extern void FreeMibTable(IntPtr Memory);

        /// <summary>
        /// MIB_IPFORWARD_TABLE2 手算偏移：表头 8 字节后是行，每行 104 字节；
        /// 行里 InterfaceIndex 在第 8 字节，DestinationPrefix 的地址族在第 12 字节，前缀长度在第 40 字节。
        /// </summary>
        private const int RowsOffset = 8, RowSize = 104, IndexAt = 8, PrefixAt = 12, PrefixLengthAt = 40;
        private const ushort AfInet = 2, AfInet6 = 23;

        /// <summary>
        /// 接了整段路由的接口索引。读不出来返回 null，调用方当没有处理。
        /// </summary>
        internal static HashSet<int> WideRouteInterfaces()
        {
            // Starts at zero so finally frees only a table the call actually allocated.
            IntPtr table = IntPtr.Zero;
            try
            {
                // Family 0 asks for IPv4 and IPv6 routes together; a nonzero status or a null
                // table gives null.
                if (GetIpForwardTable2(0, out table) != 0 || table == IntPtr.Zero) return null;
                var count = Marshal.ReadInt32(table);
                var set = new HashSet<int>();
                for (var i = 0; i < count; i++)
                {
                    var row = table + RowsOffset + i * RowSize;
                    var family = (ushort)Marshal.ReadInt16(row, PrefixAt);
                    byte[] addr;
                    if (family == AfInet)
                    {
                        addr = new byte[4];
                        // sockaddr_in holds a 2-byte family and a 2-byte port, then the 4-byte
                        // address.
                        Marshal.Copy(row + PrefixAt + 4, addr, 0, 4);
                    }
                    else if (family == AfInet6) // sockaddr_in6 里地址偏 8
                    {
                        addr = new byte[16];
                        Marshal.Copy(row + PrefixAt + 8, addr, 0, 16);
                    }
                    else continue;
                    // The prefix length is one byte; a route that counts as wide adds its row's
                    // interface index, and one such route is enough for TakesAll.
                    if (WideRoute(addr, Marshal.ReadByte(row, PrefixLengthAt)))
                        set.Add(Marshal.ReadInt32(row, IndexAt));
                }
                return set;
            }
            catch (Exception) { return null; }
            finally { if (table != IntPtr.Zero) FreeMibTable(table); }
        }

        /// <summary>
        /// Decides whether a destination prefix of /8 or shorter covers public address space.
        /// </summary>
        internal static bool WideRoute(byte[] addr, int prefixLength)
        {
            if (prefixLength > 8) return false;   // 比 /8 细的路由不算整段接管
            // top keeps only the first prefixLength bits of the first byte: the mask is 0x80 for
            // /1 and 0xFF for /8.
            int top = prefixLength == 0 ? 0 : (addr[0] & ((0xFF << (8 - prefixLength)) & 0xFF));
            if (addr.Length == 4)
            {
                if (top < 224 || prefixLength < 3)
                    return prefixLength != 8 || top != 0 && top != 10 && top != 127;
                return false;
            }
            // IPv6: ::/8 and ff00::/8 are excluded, while ::/0 and 2000::/3 count.
            if (prefixLength == 8 && (top == 0 || top == 255)) return false;
            return prefixLength < 7 || (top & 0xFE) != 0xFC;   // fc00::/7 是 ULA
        }

        private static bool Listening(string server)
        {
            // ProxyServer is either host:port or scheme=host:port pairs separated by semicolons.
            var addr = server;
            foreach (var p in server.Split(';'))
            {
                var kv = p.Split(new[] { '=' }, 2);
                // The http pair wins, otherwise the first pair is used: https=a:443;http=b:8080
                // gives b:8080, and a plain host:port stays as it is.
                if (kv.Length == 2 && (kv[0].Trim() == "http" || addr == server)) addr = kv[1].Trim();
            }
            var at = addr.LastIndexOf(':');
            // The port follows the last colon; no colon, a leading colon or a non-numeric port
            // means not listening.
            if (at <= 0 || !int.TryParse(addr.Substring(at + 1), out int port)) return false;
            try
            {
                // Waits at most 500 ms; a timeout, refusal or error returns false, and the client
                // is disposed either way.
                using (var c = new TcpClient())
                    return c.ConnectAsync(addr.Substring(0, at), port).Wait(500) && c.Connected;
            }
            catch (Exception) { return false; }
        }
    }
}

namespace Calralio.Core
{
    // ── 和 core 说话的数据结构 ────────────────────────────────────

    [DataContract]
    public class Hello
    {
        /// <summary>
        /// Each DataMember Name is the JSON key used with the engine; the C# field names can change
        /// freely, but each Name must stay as it is.
        /// </summary>
        [DataMember(Name = "version")] public string Version;
        [DataMember(Name = "tenant_id")] public string TenantId;
        [DataMember(Name = "app_name")] public string AppName;
        [DataMember(Name = "slogan")] public string Slogan;
        [DataMember(Name = "logged_in")] public bool LoggedIn;
        [DataMember(Name = "elevated")] public bool Elevated;
        [DataMember(Name = "tun_name")] public string TunName;
        [DataMember(Name = "cleared_proxy")] public string ClearedProxy;
    }

    [DataContract]
    public class CoreStatus
    {
        [DataMember(Name = "state")] public string State;
        [DataMember(Name = "since")] public long Since;
        [DataMember(Name = "last_error")] public string LastError;
        [DataMember(Name = "port")] public int Port;
        [DataMember(Name = "tun")] public bool Tun;
        /// <summary>
        /// Nullable, so a missing or null logged_in stays distinct from false.
        /// </summary>
        [DataMember(Name = "logged_in")] public bool? LoggedIn;
        [DataMember(Name = "clock_skew")] public long ClockSkew;
        [DataMember(Name = "bypass")] public string Bypass;
        /// <summary>本机防火墙的状态</summary>
        [DataMember(Name = "firewall")] public string Firewall;
    }

    [DataContract]
    public class NodeMeta
    {
        [DataMember(Name = "tag")] public string Tag;
        [DataMember(Name = "type")] public string Type;
        [DataMember(Name = "region")] public string Region;
        [DataMember(Name = "udp_only")] public bool UdpOnly;
    }

    [DataContract]
    public class NodeList
    {
        [DataMember(Name = "nodes")] public NodeMeta[] Nodes;
        [DataMember(Name = "updated_at")] public long UpdatedAt;
        [DataMember(Name = "selected")] public string Selected;
        [DataMember(Name = "mode")] public string Mode;
        [DataMember(Name = "tun")] public bool Tun;
        [DataMember(Name = "updating")] public bool Updating;
        [DataMember(Name = "last_error")] public string LastError;
        [DataMember(Name = "latency")] public Dictionary<string, int> Latency;
        [DataMember(Name = "testing")] public bool Testing;
        [DataMember(Name = "auto_now")] public string AutoNow;
        [DataMember(Name = "auto_pick")] public string AutoPick;
        [DataMember(Name = "auto_testing")] public bool AutoTesting;
        [DataMember(Name = "changed")] public bool Changed;
    }

    [DataContract]
    public class LogLine
    {
        [DataMember(Name = "level")] public int Level;
        [DataMember(Name = "text")] public string Text;
        [DataMember(Name = "source")] public string Source;
        [DataMember(Name = "at")] public long At;
    }

    [DataContract]
    public class LogList
    {
        [DataMember(Name = "lines")] public LogLine[] Lines;
        [DataMember(Name = "verbose")] public bool Verbose;
    }

    [DataContract]
    internal class VerboseRequest
    {
        [DataMember(Name = "on")] public bool On;
    }


    [DataContract]
    public class Account
    {
        [DataMember(Name = "email")] public string Email;
        [DataMember(Name = "plan_name")] public string PlanName;
        [DataMember(Name = "has_plan")] public bool HasPlan;
        /// <summary>
        /// Unix seconds; AccountRows treats zero or less as no expiry.
        /// </summary>
        [DataMember(Name = "expired_at")] public long ExpiredAt;
        [DataMember(Name = "reset_day")] public int ResetDay;
        /// <summary>
        /// AccountRows formats Used and Total as bytes, shown in GiB.
        /// </summary>
        [DataMember(Name = "used")] public long Used;
        [DataMember(Name = "total")] public long Total;
        [DataMember(Name = "state")] public string State;
        [DataMember(Name = "reason")] public string Reason;
        /// <summary>余额，分</summary>
        [DataMember(Name = "balance")] public long Balance;
        /// <summary>推广佣金，分</summary>
        [DataMember(Name = "commission")] public long Commission;
        /// <summary>不自动续费</summary>
        [DataMember(Name = "no_renew")] public bool NoRenew;
        /// <summary>套餐 id</summary>
        [DataMember(Name = "plan_id")] public long PlanId;
        /// <summary>重置流量的价格，分；null 表示未提供</summary>
        [DataMember(Name = "reset_price")] public long? ResetPrice;
        [DataMember(Name = "reset_method")] public long ResetMethod;
        [DataMember(Name = "reset_cycle")] public long ResetCycle;
        [DataMember(Name = "reset_free")] public bool ResetFree;
        [DataMember(Name = "reset_unknown")] public bool ResetUnknown;
        [DataMember(Name = "plan_content")] public string PlanContent;
    }

    [DataContract]
    public class UpdateInfo
    {
        [DataMember(Name = "current_name")] public string CurrentName;
        [DataMember(Name = "current_code")] public int CurrentCode;
        [DataMember(Name = "available")] public bool Available;
        [DataMember(Name = "version_name")] public string VersionName;
        [DataMember(Name = "version_code")] public int VersionCode;
        [DataMember(Name = "force")] public bool Force;
        [DataMember(Name = "note")] public string Note;
        [DataMember(Name = "sha256_checked")] public bool Sha256Checked;
        [DataMember(Name = "state")] public string State;
        [DataMember(Name = "done")] public long Done;
        [DataMember(Name = "total")] public long Total;
        [DataMember(Name = "error")] public string Error;
        [DataMember(Name = "path")] public string Path;
    }
}
