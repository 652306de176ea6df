/*
 * Static factory helpers that build the app's WPF controls in code: text, containers, buttons,
 * icons, inputs, error lines and empty states. Colors are attached as resource references, and
 * styles are looked up by key in the application resources, so every helper needs
 * Application.Current with those keys loaded. Higher helpers compose the lower ones: KeyValue
 * builds on Text and Muted, and Empty on Stack, Icon, Text, Muted, Secondary and Card.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Markup;

namespace Calralio.Views
{
    internal static class Ui
    {
        /// <summary>
        /// FindResource throws when the key is absent, so a missing style name fails at the moment
        /// the control is created.
        /// </summary>
        private static Style S(string key) => (Style)Application.Current.FindResource(key);

        // --- Text ---

        public static TextBlock Text(string text, double size = 13, string brush = "Text",
            FontWeight? weight = null, bool wrap = false)
        {
            // Text is centered vertically for use inside rows; the weight defaults to Normal when
            // none is passed.
            var tb = new TextBlock { FontSize = size, FontWeight = weight ?? FontWeights.Normal,
                                     VerticalAlignment = VerticalAlignment.Center };
            // Wrapping text breaks into lines; non-wrapping text is cut with an ellipsis instead
            // of overflowing.
            if (wrap) tb.TextWrapping = TextWrapping.Wrap;
            else tb.TextTrimming = TextTrimming.CharacterEllipsis;
            // A resource reference rather than a fixed brush, so the color follows a theme change
            // after creation.
            tb.SetResourceReference(TextBlock.ForegroundProperty, brush);
            // The content is set through Html.EmojiText, not through the Text property.
            Html.EmojiText(tb, text);
            return tb;
        }

        /// <summary>
        /// Unlike Text, Muted wraps by default; pass wrap false for single-line labels such as
        /// KeyValue keys.
        /// </summary>
        public static TextBlock Muted(string text, double size = 12, bool wrap = true)
            => Text(text, size, "Muted", null, wrap);

        // --- containers ---

        public static Border Card(UIElement child, double padH = 20, double padV = 18)
            => new Border { Style = S("Card"), Padding = new Thickness(padH, padV, padH, padV),
                            Child = child };

        /// <summary>垂直排列的一组内容。</summary>
        public static StackPanel Stack(params UIElement[] children)
        {
            var s = new StackPanel();
            // Null children are skipped, so callers can pass optional parts inline.
            foreach (var c in children) if (c != null) s.Children.Add(c);
            return s;
        }

        /// <summary>全局：联系客服（IconHeadset），插在子页/弹窗操作栏最右。</summary>
        public static Button SupportButton(MainWindow shell)
        {
            var b = new Button
            {
                Style = S("IconButton"), ToolTip = Calralio.I18n.L.T("联系客服"),
                Content = Icon("IconHeadset", 17, "Text"),
                Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
            };
            b.Click += (_, _) => shell.OpenSupport();
            return b;
        }

        /// <summary>流量/设备已满时当前色取红，否则正常。</summary>
        public static string MeterBrush(double usedRatio) => usedRatio >= 1 ? "Danger" : "Meter";

        /// <summary>按钮需要横向排多个图标+文字，用一个不裁剪的横排容器。</summary>
        public static StackPanel Row(params UIElement[] children)
        {
            var s = new StackPanel { Orientation = Orientation.Horizontal };
            // Skips nulls the same way Stack does, but lays the children out horizontally.
            foreach (var c in children) if (c != null) s.Children.Add(c);
            return s;
        }

        /// <summary>居右 value + 居左 key 的一行，用于「键值对」列表。</summary>
        public static DockPanel KeyValue(string key, string value, string valueBrush = "Text",
            double size = 13, FontWeight? weight = null)
        {
            // Each row has a 10-unit bottom gap, so consecutive rows form a list.
            var dp = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
            var v = Text(value, size, valueBrush, weight ?? FontWeights.Medium);
            // The value is added first and docked right, so the key, added last, fills the
            // remaining width and gets an ellipsis when it is long.
            DockPanel.SetDock(v, Dock.Right);
            dp.Children.Add(v);
            dp.Children.Add(Muted(key, 12, false));
            return dp;
        }

        /// <summary>
        /// A Border 1 unit high, filled with the Border brush, serves as the line; top and bottom
        /// set the spacing around it.
        /// </summary>
        public static Border Divider(double top = 6, double bottom = 14)
            => Brushed(new Border { Height = 1, Margin = new Thickness(0, top, 0, bottom) },
                       Border.BackgroundProperty, "Border");

        // --- buttons ---

        public static T Brushed<T>(T e, System.Windows.DependencyProperty p, string key)
            where T : FrameworkElement { e.SetResourceReference(p, key); return e; }

        /// <summary>
        /// A null handler is allowed and leaves the button without a Click subscriber; Secondary
        /// and Link follow the same rule.
        /// </summary>
        public static Button Primary(string text, RoutedEventHandler click)
        {
            var b = new Button { Content = text, Style = S("PrimaryButton") };
            if (click != null) b.Click += click;
            return b;
        }

        public static Button Secondary(string text, RoutedEventHandler click)
        {
            var b = new Button { Content = text, Style = S("SecondaryButton") };
            if (click != null) b.Click += click;
            return b;
        }

        public static Button Link(string text, RoutedEventHandler click)
        {
            var b = new Button { Content = text, Style = S("TextButton") };
            if (click != null) b.Click += click;
            return b;
        }

        /// <summary>
        /// The geometry comes from the application resources by key; the default brush is Link.
        /// </summary>
        public static Controls.Icon Icon(string key, double size = 16, string brush = "Link")
        {
            var i = new Controls.Icon { Data = (Geometry)Application.Current.FindResource(key), Size = size };
            i.SetResourceReference(Control.ForegroundProperty, brush);
            return i;
        }

        /// <summary>较小的浅色 chip，如「推荐」。</summary>
        public static Border Chip(string text, string brush = "Link")
        {
            var b = new Border { CornerRadius = new CornerRadius(6), Padding = new Thickness(8, 3, 8, 3),
                HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center };
            b.SetResourceReference(Border.BackgroundProperty, "AccentSoft");
            b.Child = Text(text, 11, brush);
            return b;
        }

        /// <summary>卡片式可点选项。</summary>
        public static Button Tile(UIElement content, bool selected, RoutedEventHandler click, double minWidth = 0)
        {
            // Selected tiles get a 2-unit Accent border on AccentSoft; the others get a 1-unit
            // Border outline on Surface.
            var card = new Border { CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(selected ? 2 : 1),
                Padding = new Thickness(12, 10, 12, 10), Child = content, MinWidth = minWidth };
            card.SetResourceReference(Border.BorderBrushProperty, selected ? "Accent" : "Border");
            card.SetResourceReference(Border.BackgroundProperty, selected ? "AccentSoft" : "Surface");
            // The template is parsed from XAML on each call and holds only a ContentPresenter, so
            // the button draws nothing but the card, with no default button chrome.
            var btn = new Button { Content = card, Cursor = Cursors.Hand,
                Margin = new Thickness(0, 0, 10, 10),
                Template = (ControlTemplate)XamlReader.Parse(
                    "<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' " +
                    "TargetType='Button'><ContentPresenter /></ControlTemplate>") };
            btn.Click += click;
            return btn;
        }

        // --- inputs ---

        public static TextBox Input(string hint) => new() { Tag = hint };

        public static TextBlock Error()
        {
            // Starts empty and collapsed, taking no space until ShowError gives it text.
            var t = Muted("", 12);
            t.SetResourceReference(TextBlock.ForegroundProperty, "Danger");
            t.Visibility = Visibility.Collapsed;
            t.Margin = new Thickness(0, 8, 0, 0);
            return t;
        }

        /// <summary>
        /// A null or empty message clears the line and collapses it; any other message shows it.
        /// </summary>
        public static void ShowError(TextBlock t, string message)
        {
            t.Text = message ?? "";
            t.Visibility = string.IsNullOrEmpty(message) ? Visibility.Collapsed : Visibility.Visible;
        }

        // --- states ---

        /// <summary>空态：图标、标题、说明，可带一个操作按钮。</summary>
        public static Border Empty(string icon, string title, string text, string action = null, Action onAction = null)
        {
            // The fixed indexes 0 to 2 below hold because none of these three helpers returns
            // null, so Stack keeps all three children.
            var stack = Stack(
                Icon(icon, 28, "Muted"),
                Text(title, 16, "Text", FontWeights.SemiBold),
                Muted(text));
            ((FrameworkElement)stack.Children[0]).HorizontalAlignment = HorizontalAlignment.Center;
            ((TextBlock)stack.Children[1]).HorizontalAlignment = HorizontalAlignment.Center;
            ((TextBlock)stack.Children[1]).Margin = new Thickness(0, 12, 0, 6);
            ((TextBlock)stack.Children[2]).HorizontalAlignment = HorizontalAlignment.Center;
            ((TextBlock)stack.Children[2]).TextAlignment = TextAlignment.Center;
            // The action button appears only when both the label and the callback are given.
            if (action != null && onAction != null)
            {
                var b = Secondary(action, (_, _) => onAction());
                b.HorizontalAlignment = HorizontalAlignment.Center;
                b.Margin = new Thickness(0, 18, 0, 0);
                stack.Children.Add(b);
            }
            // Wrapped in a Card with 24 units of horizontal and 36 of vertical padding.
            return Card(stack, 24, 36);
        }

        /// <summary>订单状态文案。</summary>
        public static string OrderStatusText(long s) => s switch
        {
            0 => Calralio.I18n.L.T("待支付"), 1 => Calralio.I18n.L.T("开通中"), 2 => Calralio.I18n.L.T("已取消"),
            3 => Calralio.I18n.L.T("已完成"), 4 => Calralio.I18n.L.T("已折抵"), _ => Calralio.I18n.L.T("未知"),
        };
    }
}
