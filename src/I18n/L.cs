using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Markup;

namespace Calralio.I18n
{
    /// <summary>
    /// 界面语言。核心返回的错误原文是中文，由 Core 按模板翻译。
    /// </summary>
    public static class L
    {
        public static Lang Current { get; private set; } = Lang.Zh;

        public static readonly (string Pref, string Name)[] Choices =
        {
            ("system", null),
            ("zh", "简体中文"),
            ("zh-Hant", "繁體中文"),
            ("en", "English"),
            ("ja", "日本語"),
        };

        /// <summary>给面板用的语言标签。</summary>
        public static string Panel => Current == Lang.ZhHant ? "zh-TW" : Current == Lang.En ? "en-US"
                                     : Current == Lang.Ja ? "ja-JP" : "zh-CN";

        public static void Apply(string pref)
        {
            Current = pref switch
            {
                "zh" => Lang.Zh,
                "zh-Hant" => Lang.ZhHant,
                "en" => Lang.En,
                "ja" => Lang.Ja,
                _ => FromCulture(CultureInfo.CurrentUICulture),
            };
            hant.Clear();
        }

        static Lang FromCulture(CultureInfo c)
        {
            var n = c.Name;
            if (n.StartsWith("zh"))
                return n.Contains("Hant") || n.EndsWith("TW") || n.EndsWith("HK") || n.EndsWith("MO")
                    ? Lang.ZhHant : Lang.Zh;
            return n.StartsWith("ja") ? Lang.Ja : Lang.En;
        }

        public static string T(string zh) => string.IsNullOrEmpty(zh) ? zh : Current switch
        {
            Lang.ZhHant => ToHant(zh),
            Lang.En => Tables.En(zh) ?? zh,
            Lang.Ja => Tables.Ja(zh) ?? zh,
            _ => zh,
        };

        /// <summary>核心返回的文案：先查词表，查不到再按模板匹配，把捕获组代入译文。</summary>
        public static string Core(string zh)
        {
            if (string.IsNullOrEmpty(zh) || Current == Lang.Zh || Current == Lang.ZhHant)
                return T(zh);
            if ((Current == Lang.En ? Tables.En(zh) : Tables.Ja(zh)) != null)
                return T(zh);
            foreach (var t in Tables.Templates)
            {
                var m = t.Value.Match(zh);
                if (m.Success)
                    return T(t.Key, m.Groups.Cast<Group>().Skip(1).Select(g => (object)g.Value).ToArray());
            }
            return zh;
        }

        // %s/%d/%.2f。f 不写位数时按 6 位。
        static readonly Regex Spec = new Regex(@"%(0?\d+)?(\.\d+)?([sdf%])");

        public static string T(string zh, params object[] args)
        {
            int i = 0;
            return Spec.Replace(T(zh), m =>
            {
                if (m.Groups[3].Value == "%") return "%";
                var a = i < args.Length ? args[i++] : "";
                switch (m.Groups[3].Value)
                {
                    case "d":
                    {
                        var w = m.Groups[1].Value;
                        if (w.StartsWith("0"))
                            return Convert.ToInt64(a).ToString("D" + w.Substring(1));
                        break;
                    }
                    case "f":
                    {
                        var digits = m.Groups[2].Success ? m.Groups[2].Value.Substring(1) : "6";
                        return Convert.ToDouble(a).ToString("F" + digits, CultureInfo.InvariantCulture);
                    }
                }
                return Convert.ToString(a, CultureInfo.InvariantCulture);
            });
        }

        static readonly Dictionary<string, string> hant = new Dictionary<string, string>();

        static string ToHant(string zh)
        {
            if (hant.TryGetValue(zh, out var h)) return h;
            var s = zh;
            foreach (var p in Tables.HantPhrases)
                s = s.Replace(p[0], p[1]);
            s = LcMap(s);
            hant[zh] = h = s;
            return h;
        }

        // 调不了就维持简体，不要把异常抛进调用链。
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern int LCMapStringEx(string locale, uint flags, string src, int srcLen,
                                        StringBuilder dest, int destLen, IntPtr ver,
                                        IntPtr reserved, IntPtr sortHandle);

        const uint LCMAP_TRADITIONAL_CHINESE = 0x04000000;

        static string LcMap(string s)
        {
            try
            {
                var sb = new StringBuilder(s.Length + 8);
                int n = LCMapStringEx("zh-CN", LCMAP_TRADITIONAL_CHINESE,
                                      s, s.Length, sb, sb.Capacity, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
                return n > 0 ? sb.ToString(0, n) : s;
            }
            catch (Exception) { return s; }
        }
    }

    /// <summary>XAML 里的文案，ProvideValue 时按当前语言翻译。</summary>
    [MarkupExtensionReturnType(typeof(string))]
    public class TExtension : MarkupExtension
    {
        [ConstructorArgument("text")]
        public string Text { get; set; }
        public TExtension() { }
        public TExtension(string text) { Text = text; }
        public override object ProvideValue(IServiceProvider serviceProvider) => L.T(Text);
    }
}
