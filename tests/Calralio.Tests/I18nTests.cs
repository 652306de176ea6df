/*
 * Tests the static translator L. Apply chooses the language from a tag, or from the UI culture
 * when the tag is null, "system" or unrecognised. T maps a Chinese source string to the chosen
 * language and returns it unchanged when no entry exists. T also fills printf-style placeholders.
 * Core translates core messages line by line and keeps host prefixes. Several tests apply "zh" and
 * restore thread cultures at the end so that later tests see a known state.
 */
using System.Globalization;
using System.Threading;
using Calralio.I18n;
using Xunit;

namespace Calralio.Tests
{
    // L.Current is shared and static: every class that touches L joins this collection.
    [Collection("L")]
    public class I18nTests
    {
        [Fact]
        public void T_looks_up_the_chosen_language_and_falls_back_to_chinese()
        {
            L.Apply("zh");
            Assert.Equal("取消", L.T("取消"));
            L.Apply("en");
            Assert.Equal("Cancel", L.T("取消"));
            Assert.Equal("Payments", L.T("订单与支付"));      // the desktop table wins over the phone one
            // A phrase missing from the table is returned as written, in English and in Japanese
            // alike.
            Assert.Equal("表里没有这一句", L.T("表里没有这一句"));
            L.Apply("ja");
            Assert.Equal("キャンセル", L.T("取消"));
            Assert.Equal("表里没有这一句", L.T("表里没有这一句"));
        }

        [Fact]
        public void Apply_follows_the_ui_culture_for_unknown_tags()
        {
            var saved = Thread.CurrentThread.CurrentUICulture;
            try
            {
                // "EN" counts as unknown, so ja-JP decides and gives Ja. de-DE gives English,
                // zh-TW and zh-HK give traditional, and null behaves like "system".
                foreach (var (culture, tag, lang) in new[] {
                    ("ja-JP", "EN", Lang.Ja), ("de-DE", "system", Lang.En), ("zh-TW", "system", Lang.ZhHant),
                    ("zh-HK", null, Lang.ZhHant), ("zh-CN", "system", Lang.Zh) })
                {
                    Thread.CurrentThread.CurrentUICulture = new CultureInfo(culture);
                    L.Apply(tag);
                    Assert.Equal(lang, L.Current);
                }
            }
            finally { Thread.CurrentThread.CurrentUICulture = saved; L.Apply("zh"); }
        }

        [Fact]
        public void Traditional_applies_phrases_before_single_characters()
        {
            L.Apply("zh-Hant");
            // "系统托盘" must not be caught by the shorter "托盘", and "后台" must not become "後台".
            Assert.Equal("系統匣", L.T("系统托盘"));
            // 后台 maps as a phrase to 背景 before 日志 is converted character by character to 日誌.
            Assert.Equal("背景日誌", L.T("后台日志"));
            Assert.Equal("背景", L.Core("后台"));
            L.Apply("zh");
        }

        [Fact]
        public void Placeholders_take_arguments_in_order()
        {
            var saved = Thread.CurrentThread.CurrentCulture;
            try
            {
                // de-DE writes decimals with a comma, yet 3.14159 must render as "3.1". So numbers
                // are formatted independently of the thread culture.
                Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
                L.Apply("en");
                Assert.Equal("3 notices · 1 unread", L.T("%d 条公告 · %d 条未读", 3, 1));
                Assert.Equal("2024-03 · in GB", L.T("%d年%d月 · 单位 GB", 2024, 3));
                // "%%" yields a literal percent sign.
                Assert.Equal("Downloading 42%", L.T("正在下载 %d%%", 42));
                Assert.Equal("Downloading 3.1 MB", L.T("正在下载 %.1f MB", 3.14159));
                L.Apply("zh");
                // %f gives six decimals, %5d gives "7" with no padding, and %s prints the double
                // 1.5.
                Assert.Equal("比例 0.500000 / 7 / 1.5", L.T("比例 %f / %5d / %s", 0.5, 7, 1.5));
                Assert.Equal("a 到 ", L.T("%s 到 %s", "a"));          // a missing argument leaves nothing
            }
            finally { Thread.CurrentThread.CurrentCulture = saved; }
        }

        [Fact]
        public void Core_splits_lines_host_prefixes_and_templates()
        {
            L.Apply("en");
            Assert.Equal("Connection timed out", L.Core("连接超时"));
            // The full-width colon after the host becomes ": " in English. The unknown reason 磁盘已满
            // is left untranslated on its own line.
            Assert.Equal("node.example.com:443: Connection timed out\nDownload failed: 磁盘已满",
                L.Core("node.example.com:443：连接超时\n下载失败：磁盘已满"));
            Assert.Equal("5 notices · 2 unread", L.Core("5 条公告 · 2 条未读"));
            // When the text after the host is unknown, the whole line, colon included, stays
            // unchanged.
            Assert.Equal("a.example.com：认不出的原因", L.Core("a.example.com：认不出的原因"));
            L.Apply("ja");
            // In Japanese the full-width colon is kept.
            Assert.Equal("node.example.com:443：接続タイムアウト", L.Core("node.example.com:443：连接超时"));
            Assert.Equal("ダウンロードに失敗しました：磁盘已满", L.Core("下载失败：磁盘已满"));
            L.Apply("zh");
            // Under zh, Core returns the text unchanged.
            Assert.Equal("下载失败：磁盘已满", L.Core("下载失败：磁盘已满"));
        }
    }
}
