/*
 * Converts HTML fragments or plain text into WPF text. Block builds a StackPanel of wrapped
 * TextBlocks, Inline fills the inlines of one TextBlock, Plain strips markup down to a string, and
 * EmojiText swaps emoji for images. Rendering runs through the nested Renderer, which tokenizes
 * markup with a regex and keeps a stack of inherited Style objects: Open pushes to it, Close pops
 * from it, and Text turns text into Runs and Hyperlinks in the current paragraph. Flush ends a
 * paragraph and adds it to the innermost styled container. Relative links resolve against the
 * static LinkBase, which is read on every anchor by every render.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace Calralio.Views
{
    /// <summary>Minimal HTML renderer producing WPF text elements.</summary>
    internal static class Html
    {
        /// <summary>
        /// Each match is one token: a comment or a &lt;!...&gt; or &lt;?...&gt; declaration, a tag,
        /// a run of text, or a lone '&lt;' that starts no tag and is kept as text. In a tag, group
        /// 1 holds the closing slash, group 2 the name and group 3 the raw attribute text, whose
        /// quoted values may contain '&gt;'.
        /// </summary>
        private static readonly Regex Token = new Regex(
            "<!--.*?-->|<[!?][^>]*>|<(/?)([a-zA-Z][a-zA-Z0-9]*)((?:[^>\"']|\"[^\"]*\"|'[^']*')*)>|[^<]+|<",
            RegexOptions.Compiled | RegexOptions.Singleline);
        /// <summary>
        /// Captures name=value pairs, with the value in group 2, 3 or 4 for double-quoted,
        /// single-quoted or bare values. Attributes without '=' are not matched.
        /// </summary>
        private static readonly Regex Attr = new Regex(
            "([a-zA-Z-]+)\\s*=\\s*(?:\"([^\"]*)\"|'([^']*)'|([^\\s>]+))", RegexOptions.Compiled);
        /// <summary>
        /// Collapses any whitespace run, newlines included, to one space.
        /// </summary>
        private static readonly Regex Space = new Regex("\\s+", RegexOptions.Compiled);

        /// <summary>
        /// Opening or closing one of these tags flushes the current paragraph. In block mode a
        /// styled block tag may become a container box instead of a chip.
        /// </summary>
        private static readonly HashSet<string> Blocks = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "p", "div", "h1", "h2", "h3", "h4", "h5", "h6", "li", "ul", "ol", "blockquote",
            "pre", "table", "tr", "section", "article", "header", "footer", "center", "dl", "dt", "dd", "hr",
        };
        /// <summary>
        /// Content between these tags is dropped. Run counts their nesting, so text stays hidden
        /// until every opened one is closed.
        /// </summary>
        private static readonly HashSet<string> Hidden = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "script", "style", "head", "title", "iframe", "object", "svg", "template", "noscript",
            "select", "textarea",
        };
        /// <summary>
        /// Tags with no closing tag, so Open pushes no Style for them. br, img and hr are handled
        /// before this check.
        /// </summary>
        private static readonly HashSet<string> Void = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "br", "img", "hr", "input", "meta", "link", "wbr", "source", "col", "area", "base", "embed", "param", "track",
        };

        /// <summary>Returns true when the string appears to contain HTML markup.</summary>
        public static bool IsHtml(string s) { return s != null && Regex.IsMatch(s, @"<\s*/?\s*[a-zA-Z][^>]*>"); }

        /// <summary>Base address that relative link URLs resolve against.</summary>
        public static string LinkBase;

        /// <summary>Strips markup and collapses whitespace into plain text.</summary>
        public static string Plain(string html)
        {
            // Null and empty input both give an empty string.
            if (string.IsNullOrEmpty(html)) return "";
            // Text without tags is only whitespace-collapsed; entities are not decoded on this
            // path.
            if (!IsHtml(html)) return Space.Replace(html, " ").Trim();
            // Removes these elements together with their content, so script or style source does
            // not show up as text. The backreference pairs each opener with its own closing tag.
            string text = Regex.Replace(html, @"<(script|style|head|title)\b.*?</\1\s*>", " ", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            // Each remaining tag becomes a space, so words on either side stay apart: 'a<br>b'
            // gives 'a b'.
            text = Regex.Replace(text, "<[^>]*>", " ");
            // Decoding runs after tags are stripped, so an encoded '&lt;b&gt;' ends up as literal
            // text and is never taken as a tag.
            return Space.Replace(WebUtility.HtmlDecode(text), " ").Trim();
        }

        /// <summary>Renders HTML (or plain text) as a block of wrapped text nodes.</summary>
        /// <param name="html">HTML or plain text to render.</param>
        /// <param name="size">Base font size.</param>
        /// <param name="brush">Resource key for the default text color.</param>
        /// <param name="lineHeight">Paragraph line-height factor; 0 keeps single line spacing.</param>
        /// <param name="paragraphGap">Bottom margin applied to spaced blocks, in device-independent units.</param>
        /// <returns>A stack of TextBlocks; anchors use <see cref="MainWindow.OpenUrl"/> as their Click handler.</returns>
        public static StackPanel Block(string html, double size = 12, string brush = "Muted",
                                       double lineHeight = 1.6, double paragraphGap = 0)
        {
            // Block mode: each paragraph becomes its own TextBlock in the returned panel. Gap is
            // set after construction because the constructor does not take it.
            Renderer r = new Renderer(size, brush, lineHeight, false) { Gap = paragraphGap };
            // Null input is rendered as empty.
            r.Run(html ?? "");
            return r.Panel;
        }

        /// <summary>Renders a text block with colorful emoji preserved.</summary>
        public static void EmojiText(TextBlock target, string text)
        {
            text = text ?? "";
            // Without emoji the text is assigned directly, which also replaces any existing
            // inlines.
            if (!Emoji.Has(text)) { target.Text = text; return; }
            target.Inlines.Clear();
            // Emoji images are tinted with the block's foreground when it is a solid brush, and
            // gray otherwise.
            Color color = (target.Foreground as SolidColorBrush)?.Color ?? Colors.Gray;
            // CRLF is normalized first so splitting on '\n' leaves no stray '\r'. Each line after
            // the first is preceded by a LineBreak.
            string[] lines = text.Replace("\r\n", "\n").Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                if (i > 0) target.Inlines.Add(new LineBreak());
                // Segments flagged true are emoji; an emoji whose image cannot be made falls back
                // to a plain Run.
                foreach (KeyValuePair<string, bool> part in Emoji.Split(lines[i]))
                    target.Inlines.Add(part.Value ? EmojiImage(part.Key, target.FontSize, color) ?? new Run(part.Key)
                                                  : new Run(part.Key));
            }
        }

        /// <summary>
        /// Returns null when Emoji.Image yields no image, so callers can fall back to a text Run.
        /// </summary>
        private static Inline EmojiImage(string emoji, double size, Color fg)
        {
            ImageSource image = Emoji.Image(emoji, size, fg);
            if (image == null) return null;
            double box = Emoji.BoxSize(size);
            // Negative margins scale with the font size so the image box does not widen the line.
            // At size 12 they are -0.48 left, -2.4 top and bottom, and -0.24 right.
            Image img = new Image
            {
                Source = image, Width = box, Height = box, Stretch = Stretch.Fill,
                Margin = new Thickness(-size * 0.04, -size * 0.2, -size * 0.02, -size * 0.2),
            };
            // The image is stretched to the box, so high-quality scaling keeps it smooth.
            System.Windows.Media.RenderOptions.SetBitmapScalingMode(img, System.Windows.Media.BitmapScalingMode.HighQuality);
            // Centered on the line rather than sitting on the text baseline.
            return new InlineUIContainer(img) { BaselineAlignment = BaselineAlignment.Center };
        }

        /// <summary>Renders HTML (or plain text) into one flow-document TextBlock.</summary>
        public static void Inline(TextBlock target, string html)
        {
            // Clears before either path, so old inlines never remain.
            target.Inlines.Clear();
            // Fast path: with no tags and no emoji the text is assigned as-is.
            if (!IsHtml(html) && !Emoji.Has(html ?? "")) { target.Text = html ?? ""; return; }
            // Inline mode: text, line breaks and block ends all go into the target's inlines. The
            // brush is null, so default colors come from the target's own Foreground.
            new Renderer(target.FontSize, null, 0, true) { Target = target }.Run(html);
        }

        /// <summary>
        /// Returns an absolute http or https URL, or null. On null the anchor text is rendered
        /// without a link.
        /// </summary>
        private static string ResolveUrl(string href)
        {
            if (string.IsNullOrWhiteSpace(href)) return null;
            href = href.Trim();
            if (Regex.IsMatch(href, @"^https?://", RegexOptions.IgnoreCase)) return href;
            // Protocol-relative addresses get the https scheme.
            if (href.StartsWith("//")) return "https:" + href;
            // Any other scheme is rejected, so such anchors become plain text.
            if (Regex.IsMatch(href, @"^[a-zA-Z][a-zA-Z0-9+.-]*:")) return null;   // mailto:, tel:, data: and friends
            // A relative href is resolved only when LinkBase is itself an http or https address.
            if (string.IsNullOrEmpty(LinkBase) || !Regex.IsMatch(LinkBase, @"^https?://", RegexOptions.IgnoreCase)) return null;
            // A trailing slash is forced so the last segment of LinkBase is treated as a folder:
            // base '/docs' plus 'a.html' yields '/docs/a.html' instead of replacing 'docs'.
            // Malformed input makes Uri throw, which gives null.
            try { return new Uri(new Uri(LinkBase.TrimEnd('/') + "/"), href).ToString(); }
            catch (Exception) { return null; }
        }

        private static string AttrValue(string attrs, string name)
        {
            // Returns the decoded value of the first attribute whose name matches
            // case-insensitively, or null if none matches. Null attribute text is treated as
            // empty.
            foreach (Match m in Attr.Matches(attrs ?? ""))
                if (string.Equals(m.Groups[1].Value, name, StringComparison.OrdinalIgnoreCase))
                    return WebUtility.HtmlDecode(m.Groups[2].Success ? m.Groups[2].Value
                         : m.Groups[3].Success ? m.Groups[3].Value : m.Groups[4].Value);
            return null;
        }

        /// <summary>
        /// Accepts rgb() and rgba() forms, plus anything ColorConverter reads, such as named colors
        /// and hex forms. Any parse failure returns null, so callers keep their previous color.
        /// </summary>
        private static Brush ParseColor(string v)
        {
            if (string.IsNullOrWhiteSpace(v)) return null;
            v = v.Trim();
            try
            {
                Match rgb = Regex.Match(v, @"^rgba?\(\s*(\d+)\s*,\s*(\d+)\s*,\s*(\d+)\s*(?:,\s*([\d.]+)\s*)?\)$", RegexOptions.IgnoreCase);
                Color c;
                if (rgb.Success)
                {
                    // Alpha is a 0..1 fraction that is clamped and then scaled: 0.5 gives
                    // (byte)127.5 = 127. Without an alpha value the color is opaque.
                    double a = rgb.Groups[4].Success ? double.Parse(rgb.Groups[4].Value, CultureInfo.InvariantCulture) : 1;
                    c = Color.FromArgb((byte)(Math.Max(0, Math.Min(1, a)) * 255), Clamp(rgb.Groups[1].Value), Clamp(rgb.Groups[2].Value), Clamp(rgb.Groups[3].Value));
                }
                else
                {
                    // Three-digit hex is doubled digit by digit before conversion: '#abc' becomes
                    // '#aabbcc'.
                    if (Regex.IsMatch(v, @"^#[0-9a-fA-F]{3}$"))
                        v = "#" + v[1] + v[1] + v[2] + v[2] + v[3] + v[3];
                    c = (Color)ColorConverter.ConvertFromString(v);
                }
                SolidColorBrush b = new SolidColorBrush(c);
                // Frozen so that one brush can be shared by every Run and Border that uses it.
                b.Freeze();
                return b;
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Limits a parsed channel to 0..255, so '300' gives 255. int.Parse throws on a value too
        /// large for int, and ParseColor's catch turns that into null.
        /// </summary>
        private static byte Clamp(string s) { return (byte)Math.Max(0, Math.Min(255, int.Parse(s, CultureInfo.InvariantCulture))); }

        /// <summary>
        /// Formatting in force inside one open element. Copy passes inherited formatting to a child
        /// but leaves out Box, ChipBox and NoBullet. As a result, only the element that created a
        /// box or badge owns it, and list-style suppression does not reach nested lists. Chip is
        /// copied, so children of a badge write into the same badge, but only the owner of ChipBox
        /// places the badge when it closes.
        /// </summary>
        private sealed class Style
        {
            public string Tag;
            public bool Bold, Italic, Underline, Strike, Mono, Muted;
            public Brush Color;
            /// <summary>
            /// Size is an absolute font size in device-independent units; LineHeight is a factor,
            /// where 0 means the renderer's base factor.
            /// </summary>
            public double Size, LineHeight;
            public string Href;
            public bool NoBullet;
            public StackPanel Box;       // accent border block holder
            public Brush BoxText;        // readable foreground for a colored box
            /// <summary>
            /// Null leaves the TextBlock's default alignment.
            /// </summary>
            public TextAlignment? Align;
            public bool NoUnderline;     // text-decoration:none suppresses the anchor underline
            public TextBlock Chip;       // inline span rendered as a pill badge
            public Border ChipBox;
            public Style Copy(string tag) { return new Style { Tag = tag, Bold = Bold, Italic = Italic, Underline = Underline, Strike = Strike,
                Mono = Mono, Muted = Muted, Color = Color, Size = Size, LineHeight = LineHeight, Href = Href, BoxText = BoxText,
                Align = Align, NoUnderline = NoUnderline, Chip = Chip }; }
        }

        /// <summary>
        /// State of one render pass: the style stack, nesting counters and open paragraph are never
        /// reset, so each call builds a new Renderer and calls Run once.
        /// </summary>
        private sealed class Renderer
        {
            /// <summary>
            /// Output of block mode; in inline mode it stays empty.
            /// </summary>
            public readonly StackPanel Panel = new StackPanel();
            public TextBlock Target;                 // set only for inline mode
            /// <summary>
            /// Minimum bottom margin given to the last element after a spaced block closes; 0
            /// disables it.
            /// </summary>
            public double Gap;
            /// <summary>
            /// The bottom entry is the root style. Close never pops index 0, so Top always exists.
            /// </summary>
            private readonly List<Style> stack = new List<Style> { new Style { Tag = "", Size = 12, LineHeight = 0 } };
            /// <summary>
            /// One entry per open list: -1 for ul, or the next item number for ol.
            /// </summary>
            private readonly List<int> lists = new List<int>();
            /// <summary>
            /// Null between paragraphs. Ensure creates it on demand, and Flush appends it to Holder
            /// and clears it.
            /// </summary>
            private TextBlock cur;                   // current paragraph block
            /// <summary>
            /// Nesting depths: quote drives indentation, pre turns off whitespace collapsing, and
            /// hidden suppresses all content.
            /// </summary>
            private int quote, pre, hidden;
            /// <summary>
            /// List marker waiting to be written before the next non-empty text of an li.
            /// </summary>
            private string prefix;
            private readonly double baseSize, baseLine;
            private readonly string brush;
            private readonly bool inline;
            /// <summary>
            /// CSS pixel reference: px lengths are scaled by baseSize/WebBase, so 14px maps to
            /// exactly baseSize.
            /// </summary>
            private const double WebBase = 14;

            public Renderer(double size, string brush, double lineHeight, bool inline)
            {
                baseSize = size; baseLine = lineHeight; this.brush = brush; this.inline = inline;
                // The root style takes the caller's size and line-height factor.
                stack[0].Size = size; stack[0].LineHeight = lineHeight;
            }

            private Style Top { get { return stack[stack.Count - 1]; } }

            // Block elements inside a styled container are built into that container.
            private StackPanel Holder
            {
                // The innermost open element that owns a box wins; otherwise blocks go into Panel.
                get { for (int i = stack.Count - 1; i >= 0; i--) if (stack[i].Box != null) return stack[i].Box; return Panel; }
            }

            public void Run(string html)
            {
                // Plain text is HTML-encoded so it passes through the tokenizer unchanged, and
                // newlines become br tags: 'a < b' plus a newline plus 'c' becomes 'a &lt;
                // b<br>c'.
                if (!IsHtml(html))
                    html = WebUtility.HtmlEncode(html.Trim()).Replace("\r\n", "\n").Replace("\n", "<br>");
                foreach (Match m in Token.Matches(html))
                {
                    string t = m.Value;
                    // Comments, doctype and processing instructions produce nothing.
                    if (t.StartsWith("<!") || t.StartsWith("<?")) continue;
                    // Text tokens and a bare '<' are entity-decoded and emitted, unless inside a
                    // hidden element.
                    if (!m.Groups[2].Success) { if (hidden == 0) Text(t == "<" ? "<" : WebUtility.HtmlDecode(t)); continue; }
                    string name = m.Groups[2].Value.ToLowerInvariant();
                    bool closing = m.Groups[1].Value == "/";
                    // Hidden elements only move the depth counter and are never pushed on the
                    // style stack. A self-closing form such as '<svg/>' opens nothing.
                    if (Hidden.Contains(name))
                    {
                        // A stray closing tag cannot push the depth below zero.
                        if (closing) { if (hidden > 0) hidden--; }
                        else if (!t.EndsWith("/>")) hidden++;
                        continue;
                    }
                    if (hidden > 0) continue;
                    // '</br>' is treated like '<br>'.
                    if (closing && name == "br") { Open("br", ""); continue; }
                    if (closing) Close(name);
                    else Open(name, m.Groups[3].Value);
                }
                // Emits the last open paragraph; in inline mode it appends a separating space
                // instead.
                Flush();
                // Inline mode then trims the trailing whitespace left by that space or by the
                // source.
                if (inline && Target.Inlines.Count > 0)
                {
                    Run last = Target.Inlines.LastInline as Run;
                    if (last != null) last.Text = last.Text.TrimEnd();
                }
            }

            /// <summary>
            /// Handles an opening tag. br, img and hr emit content directly; any other non-void tag
            /// pushes a copy of the current style, changed by the tag and its style attribute.
            /// </summary>
            private void Open(string name, string attrs)
            {
                if (name == "br")
                {
                    // Inline mode has only one TextBlock, so a break becomes a space. Block mode
                    // adds a LineBreak to the current paragraph, creating the paragraph if needed.
                    if (inline) Text(" ");
                    else { Ensure(); cur.Inlines.Add(new LineBreak()); }
                    return;
                }
                if (name == "img")
                {
                    // Images appear only as their alt text, if any.
                    string alt = AttrValue(attrs, "alt");
                    if (!string.IsNullOrWhiteSpace(alt)) Text(alt);
                    return;
                }
                // hr ends the paragraph and, in block mode, adds a rule line to the current
                // container.
                if (name == "hr") { Flush(); if (!inline) Holder.Children.Add(Rule()); return; }
                // Block tags end the current paragraph before their own content starts.
                if (Blocks.Contains(name)) Flush();
                if (Void.Contains(name)) return;
                Style s = Top.Copy(name);
                switch (name)
                {
                    case "b": case "strong": case "th": s.Bold = true; break;
                    case "i": case "em": case "cite": case "var": s.Italic = true; break;
                    case "u": case "ins": s.Underline = true; break;
                    case "s": case "strike": case "del": s.Strike = true; break;
                    case "code": case "samp": case "kbd": case "tt": s.Mono = true; break;
                    // Scales the inherited size, so nested small tags compound: 12 → 10.2 → 8.67.
                    case "small": s.Size *= 0.85; break;
                    case "big": s.Size *= 1.2; break;
                    // quote and pre are counted down again in Close.
                    case "blockquote": s.Muted = true; quote++; break;
                    case "pre": s.Mono = true; pre++; break;
                    // An unusable href yields null, so the text is not linked.
                    case "a": s.Href = ResolveUrl(AttrValue(attrs, "href")); break;
                    case "font":
                        Brush legacy = ParseColor(AttrValue(attrs, "color"));
                        if (legacy != null) s.Color = legacy;
                        break;
                    case "ul": lists.Add(-1); break;
                    case "ol": lists.Add(1); break;
                    case "li":
                        // Top here is still the parent's style, because s is not pushed yet. An li
                        // in an ol takes the counter and advances it, so two items give '1. ' then
                        // '2. '. In a ul, or with no list open, it gets a bullet unless the parent
                        // set NoBullet.
                        if (lists.Count > 0 && lists[lists.Count - 1] > 0) { prefix = lists[lists.Count - 1] + ". "; lists[lists.Count - 1]++; }
                        else prefix = Top.NoBullet ? null : "• ";
                        break;
                }
                // Headings are bold and sized from the renderer base, not the inherited size. At
                // base 12, h1 gives 1.5 × 12 = 18 and h6 gives 0.95 × 12 = 11.4.
                if (name.Length == 2 && name[0] == 'h' && char.IsDigit(name[1]))
                {
                    s.Bold = true;
                    s.Size = baseSize * new double[] { 1.5, 1.35, 1.2, 1.1, 1.0, .95 }[Math.Min(5, name[1] - '1')];
                }
                // Inline CSS applies after the tag defaults, so 'font-weight:normal' on a b tag
                // clears bold.
                ApplyCss(s, AttrValue(attrs, "style"));
                // A block tag may become a shaded or bordered container and any other tag a pill
                // badge. Both need the matching style rules, and neither is built in inline mode.
                if (!inline && Blocks.Contains(name)) MakeBox(s, AttrValue(attrs, "style"));
                else if (!inline && !Blocks.Contains(name)) MakeChip(s, AttrValue(attrs, "style"));
                // 'list-style:none' on the li itself cancels the marker already queued.
                if (name == "li" && s.NoBullet) prefix = null;
                // Pushed last, so MakeBox above still added its box to the parent's container.
                stack.Add(s);
            }

            private void Close(string name)
            {
                if (Blocks.Contains(name)) Flush();
                // Finds the nearest open element with this name and pops it along with everything
                // above it, so unclosed inner tags end here too. A closing tag with no match pops
                // nothing.
                for (int i = stack.Count - 1; i > 0; i--)
                    if (string.Equals(stack[i].Tag, name, StringComparison.OrdinalIgnoreCase))
                    {
                        Style closed = stack[i];
                        stack.RemoveRange(i, stack.Count - i);
                        // A badge enters the paragraph only when its owning element closes and the
                        // badge has content. MaxHeight stacking lets that line grow to fit it.
                        if (closed.ChipBox != null && closed.Chip.Inlines.Count > 0)
                        {
                            // trim trailing whitespace inside the chip
                            Run last = closed.Chip.Inlines.LastInline as Run;
                            if (last != null) last.Text = last.Text.TrimEnd();
                            Ensure(); cur.LineStackingStrategy = LineStackingStrategy.MaxHeight;
                            cur.Inlines.Add(new InlineUIContainer(closed.ChipBox) { BaselineAlignment = BaselineAlignment.Center });
                        }
                        break;
                    }
                // After a spaced block closes, the last element of the now-current container gets
                // a bottom margin of at least Gap; a larger existing margin is kept.
                if (Gap > 0 && !inline && Spaced(name) && Holder.Children.Count > 0 && Holder.Children[Holder.Children.Count - 1] is FrameworkElement)
                {
                    FrameworkElement last = (FrameworkElement)Holder.Children[Holder.Children.Count - 1];
                    Thickness m = last.Margin;
                    if (m.Bottom < Gap) last.Margin = new Thickness(m.Left, m.Top, m.Right, Gap);
                }
                // These counters never drop below zero on unmatched closing tags.
                if (name == "pre" && pre > 0) pre--;
                if (name == "blockquote" && quote > 0) quote--;
                // A closing list tag discards the innermost list entry and its counter.
                if ((name == "ul" || name == "ol") && lists.Count > 0) lists.RemoveAt(lists.Count - 1);
            }

            private void Text(string text)
            {
                // Outside pre, whitespace runs collapse to single spaces, so a source newline
                // reads as a space.
                if (pre == 0) text = Space.Replace(text, " ");
                if (text.Length == 0) return;
                Style s = Top;
                TextBlock tb = s.Chip ?? (inline ? Target : cur);
                // never start text with leading whitespace the renderer created itself
                bool fresh = tb == null || tb.Inlines.Count == 0 || tb.Inlines.LastInline is LineBreak;
                if (fresh && (prefix == null || s.Chip != null)) text = text.TrimStart();
                if (text.Length == 0) return;
                // Block mode creates the paragraph only here, so elements holding only whitespace
                // produce no TextBlock.
                if (!inline && s.Chip == null) Ensure();
                // Read again because Ensure may just have created cur.
                tb = s.Chip ?? (inline ? Target : cur);
                // The marker uses the item's font size. It is written once, cleared, and takes the
                // place of any leading whitespace.
                if (prefix != null) { tb.Inlines.Add(new Run(prefix) { FontSize = s.Size }); prefix = null; text = text.TrimStart(); if (text.Length == 0) return; }
                // Emoji segments become images when possible; everything else becomes styled Runs.
                foreach (KeyValuePair<string, bool> part in Emoji.Split(text))
                {
                    if (!part.Value)
                    {
                        AddRun(part.Key, s, tb);
                        continue;
                    }
                    Inline emoji = EmojiInline(part.Key, s, tb);
                    if (emoji != null) tb.Inlines.Add(emoji);
                    else AddRun(part.Key, s, tb);
                }
            }

            /// <summary>
            /// Block mode uses absolute sizes. Inline mode keeps the ratio to the base, so a big
            /// tag at base 12 (14.4) on a target of font size 12 gives 14.4.
            /// </summary>
            private double SizeOf(Style s)
            {
                if (!inline) return s.Size;
                return Target.FontSize * (s.Size / baseSize);     // relative sizes follow the target's font size
            }

            private Inline EmojiInline(string emoji, Style s, TextBlock tb)
            {
                return Html.EmojiImage(emoji, SizeOf(s), TextColor(s, tb));
            }

            /// <summary>
            /// Emoji tint follows the same order as text color: explicit CSS color, then the badge
            /// foreground or the box's readable color, then Muted for blockquotes in block mode,
            /// then the target's foreground or the renderer's brush resource ('Text' when none). A
            /// non-solid brush gives gray.
            /// </summary>
            private Color TextColor(Style s, TextBlock tb)
            {
                Brush brush = s.Color ?? (s.Chip == null ? s.BoxText : s.Chip.Foreground) ?? s.BoxText;
                if (brush == null && s.Muted && !inline) brush = Application.Current.TryFindResource("Muted") as Brush;
                if (brush == null) brush = inline ? Target.Foreground : Application.Current.TryFindResource(this.brush ?? "Text") as Brush;
                return (brush as SolidColorBrush)?.Color ?? Colors.Gray;
            }

            private void AddRun(string text, Style s, TextBlock tb)
            {
                Run r = new Run(text);
                // Inline runs keep the target's font size unless the style changed it; block runs
                // always set it.
                if (!inline || Math.Abs(s.Size - baseSize) > 0.01) r.FontSize = SizeOf(s);
                if (s.Bold) r.FontWeight = FontWeights.SemiBold;
                if (s.Italic) r.FontStyle = FontStyles.Italic;
                if (s.Mono) r.FontFamily = new FontFamily("Consolas, Courier New");
                // Underline and strikethrough can combine in one decoration collection.
                if (s.Underline || s.Strike)
                {
                    TextDecorationCollection dec = new TextDecorationCollection();
                    if (s.Underline) dec.Add(TextDecorations.Underline);
                    if (s.Strike) dec.Add(TextDecorations.Strikethrough);
                    r.TextDecorations = dec;
                }
                // An explicit color wins. Otherwise quoted text uses a resource reference, so it
                // follows the Muted resource if that resource is replaced.
                if (s.Color != null) r.Foreground = s.Color;
                else if (s.Muted && !inline) r.SetResourceReference(TextElement.ForegroundProperty, "Muted");
                // Hyperlinks are made only in block mode and outside badges; a linked badge takes
                // clicks on its Border instead.
                if (s.Href != null && !inline && s.Chip == null)
                {
                    Hyperlink link = new Hyperlink(r) { Cursor = System.Windows.Input.Cursors.Hand };
                    // Anchors with no explicit color take the Link resource color.
                    if (s.Color == null) link.SetResourceReference(TextElement.ForegroundProperty, "Link");
                    if (s.NoUnderline) link.TextDecorations = null;
                    string url = s.Href;
                    // The click opens the URL through the main window, and only when that window
                    // is a MainWindow.
                    link.Click += (o, e) => (Application.Current.MainWindow as MainWindow)?.OpenUrl(url);
                    tb.Inlines.Add(link);
                }
                else tb.Inlines.Add(r);
            }

            /// <summary>
            /// Starts a paragraph only if none is open. Alignment, foreground and line height come
            /// from the style on top at that moment, so styles opened later in the same paragraph
            /// do not change them.
            /// </summary>
            private void Ensure()
            {
                if (cur != null) return;
                Style s = Top;
                cur = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = baseSize };
                if (s.Align.HasValue) cur.TextAlignment = s.Align.Value;
                if (s.BoxText != null) cur.Foreground = s.BoxText;
                else cur.SetResourceReference(TextBlock.ForegroundProperty, brush ?? "Text");
                // A style line-height takes priority over the base factor; when both are 0,
                // default spacing is left.
                double lh = s.LineHeight > 0 ? s.LineHeight : baseLine;
                if (lh > 0)
                {
                    // Line height follows the larger of style size and base: base 12 with factor
                    // 1.6 gives 19.2, and an h1 at 18 gives 28.8.
                    cur.LineHeight = Math.Max(s.Size, baseSize) * lh;
                    cur.LineStackingStrategy = LineStackingStrategy.BlockLineHeight;
                }
                // Indent is 14 per list level beyond the first plus 12 per blockquote: a nested
                // list inside one blockquote gets 14 + 12 = 26.
                int left = 14 * Math.Max(0, lists.Count - 1) + (quote * 12);
                cur.Margin = new Thickness(left, 0, 0, 0);
            }

            private void Flush()
            {
                // Inline mode has no paragraphs, so a block boundary becomes one space unless the
                // last Run already ends with one.
                if (inline)
                {
                    if (Target.Inlines.Count > 0)
                    {
                        Run last = Target.Inlines.LastInline as Run;
                        if (last == null || !last.Text.EndsWith(" ")) Target.Inlines.Add(new Run(" "));
                    }
                    return;
                }
                if (cur == null) return;
                while (cur.Inlines.LastInline is LineBreak) cur.Inlines.Remove(cur.Inlines.LastInline);
                // Paragraphs that end up empty are discarded.
                if (cur.Inlines.Count > 0) Holder.Children.Add(cur);
                cur = null;
            }

            /// <summary>
            /// Blocks after whose closing tag the Gap margin is applied: paragraphs, lists, quotes,
            /// pre, tables and headings.
            /// </summary>
            private static bool Spaced(string name)
            {
                if (name == "p" || name == "ul" || name == "ol" || name == "blockquote" || name == "pre" || name == "table") return true;
                return name.Length == 2 && name[0] == 'h' && char.IsDigit(name[1]);
            }

            /// <summary>
            /// Turns an inline element into a rounded badge only when its style sets a parseable
            /// background. The badge TextBlock becomes Style.Chip, so Text writes into it, and
            /// Close later places the Border in the paragraph.
            /// </summary>
            private void MakeChip(Style s, string css)
            {
                if (string.IsNullOrEmpty(css)) return;
                Brush bg = null;
                double radius = 0;
                Thickness? pad = null;
                foreach (string rule in WebUtility.HtmlDecode(css).Split(';'))
                {
                    int c = rule.IndexOf(':');
                    if (c <= 0) continue;
                    string k = rule.Substring(0, c).Trim().ToLowerInvariant();
                    // Keys and values are lowercased and '!important' is removed. A rule with no
                    // ':' or an empty name is skipped.
                    string v = rule.Substring(c + 1).Trim().ToLowerInvariant().Replace("!important", "").Trim();
                    // Only the first word of a background shorthand is tried as a color; an
                    // unparseable value keeps the earlier one.
                    if (k == "background" || k == "background-color") bg = ParseColor(v.Split(' ')[0]) ?? bg;
                    else if (k == "border-radius") radius = Math.Min(24, Length(v.Split(' ')[0], s.Size));
                    else if (k == "padding") pad = Box4(v, s.Size);
                }
                if (bg == null) return;

                TextBlock chip = new TextBlock { FontSize = s.Size, FontWeight = s.Bold ? FontWeights.Bold : FontWeights.Normal,
                    TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center,
                    TextAlignment = TextAlignment.Center, LineHeight = s.Size * 1.3, LineStackingStrategy = LineStackingStrategy.BlockLineHeight };
                // Badge text is white unless the element sets a color.
                chip.Foreground = s.Color ?? new SolidColorBrush(Colors.White);
                // Padding defaults to 6 and 2, and the corner radius is capped at 24.
                Border box = new Border { Background = bg, CornerRadius = new CornerRadius(radius), Padding = pad ?? new Thickness(6, 2, 6, 2),
                    Child = chip, Margin = new Thickness(0, 2, 0, 2) };
                // Badge Runs are never wrapped in Hyperlinks, so a linked badge gets a hand
                // cursor, a tooltip and a click handler on its Border.
                if (s.Href != null)
                {
                    string url = s.Href;
                    box.Cursor = System.Windows.Input.Cursors.Hand;
                    box.ToolTip = url;
                    box.MouseLeftButtonUp += (o, e) => (Application.Current.MainWindow as MainWindow)?.OpenUrl(url);
                }
                s.Chip = chip;
                s.ChipBox = box;
            }

            private void MakeBox(Style s, string css)
            {
                if (string.IsNullOrEmpty(css)) return;
                Brush bg = null, border = null;
                double borderWidth = 0, radius = 0;
                Thickness? pad = null, margin = null;
                foreach (string rule in WebUtility.HtmlDecode(css).Split(';'))
                {
                    int c = rule.IndexOf(':');
                    if (c <= 0) continue;
                    string k = rule.Substring(0, c).Trim().ToLowerInvariant();
                    string v = rule.Substring(c + 1).Trim().ToLowerInvariant().Replace("!important", "").Trim();
                    switch (k)
                    {
                        case "background": case "background-color": bg = ParseColor(v.Split(' ')[0]) ?? bg; break;
                        case "border":
                            // In a border shorthand, a part with a positive length sets the width
                            // (capped at 4), the line-style keywords are skipped, and any other
                            // part is tried as a color.
                            foreach (string part in v.Split(' '))
                            {
                                double w = Length(part, s.Size);
                                if (w > 0) borderWidth = Math.Min(4, w);
                                else if (part != "solid" && part != "dashed" && part != "dotted") border = ParseColor(part) ?? border;
                            }
                            // 'none' or '0' clears both color and width.
                            if (v == "none" || v == "0") { border = null; borderWidth = 0; }
                            break;
                        case "border-radius": radius = Math.Min(24, Length(v.Split(' ')[0], s.Size)); break;
                        case "padding": pad = Box4(v, s.Size); break;
                        case "margin": margin = Box4(v, s.Size); break;
                        case "padding-left": pad = Side(pad, v, s.Size, 0); break;
                        case "margin-top": margin = Side(margin, v, s.Size, 1); break;
                        case "margin-bottom": margin = Side(margin, v, s.Size, 3); break;
                        case "margin-left": margin = Side(margin, v, s.Size, 0); break;
                        // Marks this element's style; its li children read it as Top.NoBullet and
                        // get no bullet.
                        case "list-style": case "list-style-type": if (v.StartsWith("none")) s.NoBullet = true; break;
                    }
                }
                // Without any visual rule no box is made, and children stay in the enclosing
                // container.
                if (bg == null && border == null && pad == null && margin == null) return;
                Border box = new Border { Padding = pad ?? new Thickness(0), Margin = margin ?? new Thickness(0), CornerRadius = new CornerRadius(radius) };
                if (bg != null)
                {
                    box.Background = bg;
                    Color c = ((SolidColorBrush)bg).Color;
                    // Only backgrounds more than half opaque set a text color. A weighted
                    // brightness above 150 picks the darker fixed color, and anything else picks
                    // the lighter one: white scores 255 and gets (55,65,81).
                    if (c.A > 128)
                    {
                        bool dark = 0.299 * c.R + 0.587 * c.G + 0.114 * c.B > 150;
                        SolidColorBrush t = new SolidColorBrush(dark ? Color.FromRgb(55, 65, 81) : Color.FromRgb(243, 244, 246));
                        t.Freeze();
                        s.BoxText = t;
                    }
                }
                if (border != null && borderWidth > 0) { box.BorderBrush = border; box.BorderThickness = new Thickness(borderWidth); }
                // The box enters the current container before its content. Its inner StackPanel
                // then serves as Holder for blocks until the element closes.
                Holder.Children.Add(box);
                s.Box = new StackPanel();
                box.Child = s.Box;
            }

            /// <summary>
            /// CSS shorthand order: one value for all sides, two for vertical then horizontal,
            /// three for top, horizontal and bottom, four for top, right, bottom and left. Values
            /// past the fourth are ignored, and each is clamped to 0..40. At base 12, '4px 8px'
            /// gives 3.43 top and bottom and 6.86 left and right.
            /// </summary>
            private Thickness Box4(string val, double size)
            {
                double[] p = Array.ConvertAll(val.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries),
                    x => Math.Max(0, Math.Min(40, x == "0" || x == "auto" ? 0 : Length(x, size))));
                switch (p.Length)
                {
                    case 0: return new Thickness(0);
                    case 1: return new Thickness(p[0]);
                    case 2: return new Thickness(p[1], p[0], p[1], p[0]);
                    case 3: return new Thickness(p[1], p[0], p[1], p[2]);
                    default: return new Thickness(p[3], p[0], p[1], p[2]);
                }
            }

            /// <summary>
            /// Replaces one side of an existing or zero thickness: 0 is left, 1 is top, and
            /// anything else is bottom. The length uses the same 0..40 clamp.
            /// </summary>
            private Thickness Side(Thickness? t, string val, double size, int side)
            {
                Thickness m = t ?? new Thickness(0);
                double len = Math.Max(0, Math.Min(40, val == "0" || val == "auto" ? 0 : Length(val, size)));
                if (side == 0) m.Left = len; else if (side == 1) m.Top = len; else m.Bottom = len;
                return m;
            }

            /// <summary>
            /// Horizontal line one unit high, colored by the Border resource.
            /// </summary>
            private static Border Rule()
            {
                Border b = new Border { Height = 1, Margin = new Thickness(0, 8, 0, 8) };
                b.SetResourceReference(Border.BackgroundProperty, "Border");
                return b;
            }

            private void ApplyCss(Style s, string css)
            {
                if (string.IsNullOrEmpty(css)) return;
                foreach (string rule in WebUtility.HtmlDecode(css).Split(';'))
                {
                    int c = rule.IndexOf(':');
                    if (c <= 0) continue;
                    string k = rule.Substring(0, c).Trim().ToLowerInvariant();
                    string v = rule.Substring(c + 1).Trim().ToLowerInvariant().Replace("!important", "").Trim();
                    switch (k)
                    {
                        case "color":
                            Brush br = ParseColor(v);
                            if (br != null) s.Color = br;
                            break;
                        case "font-weight":
                            int w;
                            // Bold for 'bold', 'bolder' or a number of 600 or more. Any other
                            // value, including 'lighter' or 400, clears bold inherited from the
                            // parent.
                            s.Bold = v == "bold" || v == "bolder" || (int.TryParse(v, out w) && w >= 600);
                            if (v == "normal") s.Bold = false;
                            break;
                        // Any value other than italic or oblique clears inherited italic.
                        case "font-style": s.Italic = v == "italic" || v == "oblique"; break;
                        case "text-decoration": case "text-decoration-line":
                            // Underline and strike add to inherited ones. 'none' clears both and
                            // sets NoUnderline, which also drops a link's underline.
                            if (v.Contains("underline")) s.Underline = true;
                            if (v.Contains("line-through")) s.Strike = true;
                            if (v == "none") { s.Underline = s.Strike = false; s.NoUnderline = true; }
                            break;
                        case "text-align":
                            if (v == "center") s.Align = TextAlignment.Center;
                            else if (v == "right" || v == "end") s.Align = TextAlignment.Right;
                            else if (v == "justify") s.Align = TextAlignment.Justify;
                            else if (v == "left" || v == "start") s.Align = TextAlignment.Left;
                            break;
                        case "font-size":
                            double len = Length(v, s.Size);
                            // Font size stays between 11 and three times the base: at base 12,
                            // '60px' → 51.4 → 36 and '0.5em' → 6 → 11.
                            if (len > 0) s.Size = Math.Max(11, Math.Min(baseSize * 3, len));
                            break;
                        case "line-height":
                            double n;
                            // A bare number is a factor clamped to 1..3. A length is divided by
                            // the font size: '20px' at size 12 gives 17.14 / 12 ≈ 1.43.
                            if (double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out n))
                                s.LineHeight = Math.Max(1, Math.Min(3, n));
                            else
                            {
                                double height = Length(v, s.Size);
                                if (height > 0) s.LineHeight = Math.Max(1, Math.Min(3, height / s.Size));
                            }
                            break;
                    }
                }
            }

            /// <summary>
            /// Converts a CSS length to device-independent units, relative to parent for em and %,
            /// and to the base size for rem, px and pt. Unknown units and keywords give 0, which
            /// callers treat as unset. At base 12, '1.5em' of 12 gives 18, and '16px' and '12pt'
            /// both give about 13.71.
            /// </summary>
            private double Length(string v, double parent)
            {
                double n = 0;
                // The lambda writes the parsed number into n, which each return below then reads.
                Func<string, bool> num = t => double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out n);
                // The em test excludes rem, so '2rem' falls through to the base-relative branch.
                if (v.EndsWith("em") && !v.EndsWith("rem") && num(v.Substring(0, v.Length - 2))) return parent * n;
                if (v.EndsWith("rem") && num(v.Substring(0, v.Length - 3))) return baseSize * n;
                if (v.EndsWith("px") && num(v.Substring(0, v.Length - 2))) return n * baseSize / WebBase;
                if (v.EndsWith("pt") && num(v.Substring(0, v.Length - 2))) return n * 4 / 3 * baseSize / WebBase;
                if (v.EndsWith("%") && num(v.Substring(0, v.Length - 1))) return parent * n / 100;
                switch (v)
                {
                    case "small": case "smaller": return parent * 0.85;
                    case "large": case "larger": return parent * 1.2;
                    case "x-large": return parent * 1.5;
                    case "xx-large": return parent * 2.0;
                    default: n = 0; return 0;
                }
            }
        }
    }
}
