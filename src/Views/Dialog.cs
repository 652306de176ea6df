/*
 * Builds the WPF panels that the main window shows as dialogs: a generic confirm prompt, a
 * single-choice list, a password change form and a switch between system proxy and TUN. The shared
 * builders at the top set the fonts and margins, and they tie colors to named resources through
 * resource references. Every dialog receives the MainWindow shell and calls its CloseDialog to
 * dismiss itself. Async work runs from click handlers. A failure keeps the dialog open and shows
 * the exception message in a hidden error line.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Calralio.I18n;

namespace Calralio.Views
{
    /// <summary>对话框共用的小部件。</summary>
    internal static class DialogParts
    {
        /// <summary>
        /// The foreground is a resource reference to "Text" rather than a fixed brush, so it
        /// follows that resource if it is replaced. The string is passed to Html.EmojiText instead
        /// of being set on Text directly.
        /// </summary>
        public static TextBlock Title(string text)
        {
            TextBlock t = new TextBlock
            {
                FontSize = 17, FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 0, 10),
            };
            t.SetResourceReference(TextBlock.ForegroundProperty, "Text");
            Html.EmojiText(t, text);
            return t;
        }

        public static TextBlock Body(string text)
        {
            TextBlock t = new TextBlock
            {
                FontSize = 13, TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 18), LineHeight = 20,
            };
            t.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
            Html.EmojiText(t, text);
            return t;
        }

        /// <summary>
        /// Starts collapsed and empty. Callers fill Text and make it Visible only after a failure,
        /// so the layout has no gap until then.
        /// </summary>
        public static TextBlock Error()
        {
            TextBlock t = new TextBlock
            {
                FontSize = 12, TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 12), Visibility = Visibility.Collapsed,
            };
            t.SetResourceReference(TextBlock.ForegroundProperty, "Danger");
            return t;
        }

        /// <summary>
        /// Application.Current.FindResource throws if "PrimaryButton" is not defined, so the style
        /// must exist before any dialog is built.
        /// </summary>
        public static Button Primary(string text) => new Button
        {
            Content = text, Style = (Style)Application.Current.FindResource("PrimaryButton"), MinWidth = 96,
        };

        /// <summary>
        /// The 10-unit right margin spaces this button from the one placed after it in Buttons.
        /// </summary>
        public static Button Secondary(string text) => new Button
        {
            Content = text, Style = (Style)Application.Current.FindResource("SecondaryButton"),
            MinWidth = 80, Margin = new Thickness(0, 0, 10, 0),
        };

        /// <summary>
        /// Buttons are added in argument order, so callers pass cancel first to put the primary
        /// button rightmost. With no arguments the panel is empty.
        /// </summary>
        public static StackPanel Buttons(params Button[] buttons)
        {
            StackPanel panel = new StackPanel
            {
                Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
            };
            foreach (Button b in buttons)
            {
                panel.Children.Add(b);
            }
            return panel;
        }

        /// <summary>
        /// top spaces a label from the field above it. ChangePasswordDialog passes 0 for the first
        /// label and 14 for the others.
        /// </summary>
        public static TextBlock Label(string text, double top = 0) => new TextBlock
        {
            Text = text, Style = (Style)Application.Current.FindResource("FieldLabel"),
            Margin = new Thickness(0, top, 0, 8),
        };
    }

    /// <summary>确认操作：标题、说明、取消/执行。</summary>
    public class ConfirmDialog : StackPanel
    {
        /// <summary>
        /// The dialog closes only if action completes. If action throws, the dialog stays open with
        /// the message shown and the user can retry or cancel.
        /// </summary>
        public ConfirmDialog(MainWindow shell, string title, string body, string confirm, Func<Task> action)
        {
            TextBlock error = DialogParts.Error();
            Button ok = DialogParts.Primary(confirm);
            Button cancel = DialogParts.Secondary(L.T("取消"));
            cancel.Click += (s, e) => shell.CloseDialog();
            ok.Click += async (s, e) =>
            {
                // Both buttons are disabled so a second click cannot start action again and cancel
                // cannot close the dialog while action is running.
                ok.IsEnabled = cancel.IsEnabled = false;
                // Hides the error from a previous failed attempt before retrying.
                error.Visibility = Visibility.Collapsed;
                try
                {
                    await action();
                    shell.CloseDialog();
                }
                catch (Exception ex)
                {
                    error.Text = ex.Message;
                    error.Visibility = Visibility.Visible;
                }
                finally
                {
                    // Runs on both paths, so after a failure the user can click again.
                    ok.IsEnabled = cancel.IsEnabled = true;
                }
            };

            Children.Add(DialogParts.Title(title));
            Children.Add(DialogParts.Body(body));
            Children.Add(error);
            Children.Add(DialogParts.Buttons(cancel, ok));
        }
    }

    /// <summary>单选对话框：右上角关闭 + 说明性选项卡。</summary>
    public class ChoiceDialog : StackPanel
    {
        /// <summary>
        /// Each option is a (value, name, text) tuple. The row whose value equals current, by
        /// ordinal string equality, gets the filled mark. chosen receives the value of the clicked
        /// row.
        /// </summary>
        public ChoiceDialog(MainWindow shell, string title, (string value, string name, string text)[] options,
                            string current, Action<string> chosen)
        {
            Button close = new Button
            {
                Style = (Style)Application.Current.FindResource("IconButton"),
                Content = Ui.Icon("IconClose", 14, "Muted"),
                ToolTip = L.T("关闭"),
            };
            close.Click += (s, e) => shell.CloseDialog();

            DockPanel titleRow = new DockPanel { Margin = new Thickness(0, 0, 0, 14) };
            DockPanel.SetDock(close, Dock.Right);
            titleRow.Children.Add(close);
            TextBlock titleText = DialogParts.Title(title);
            titleText.Margin = new Thickness(0);
            titleText.VerticalAlignment = VerticalAlignment.Center;
            titleRow.Children.Add(titleText);
            Children.Add(titleRow);

            // The margins of -24 on each side make the line extend 24 units beyond this panel's
            // width on the left and on the right.
            Border divider = new Border { Height = 1, Margin = new Thickness(-24, 0, -24, 18) };
            divider.SetResourceReference(Border.BackgroundProperty, "Border");
            Children.Add(divider);

            StackPanel box = new StackPanel();
            Border border = new Border
            {
                CornerRadius = new CornerRadius(12), BorderThickness = new Thickness(1),
                Child = box, ClipToBounds = true,
            };
            border.SetResourceReference(Border.BorderBrushProperty, "Border");
            Children.Add(border);

            foreach ((string value, string name, string text) in options)
            {
                // Separators go only between rows: three options give row, separator, row,
                // separator, row.
                if (box.Children.Count > 0)
                {
                    Border sep = new Border { Height = 1 };
                    sep.SetResourceReference(Border.BackgroundProperty, "Border");
                    box.Children.Add(sep);
                }
                Button row = new Button
                {
                    Style = (Style)Application.Current.FindResource("RowButton"),
                    Padding = new Thickness(18, 0, 18, 0), MinHeight = 50,
                };
                DockPanel line = new DockPanel();
                // Selected mark: an 18×18 circle with a 5-unit Accent border, leaving an 8-unit
                // hole, so it reads as a filled radio button. Unselected mark: a 1-unit ring in
                // the MarkBorder resource.
                bool on = value == current;
                Border mark = new Border
                {
                    Width = 18, Height = 18, CornerRadius = new CornerRadius(9),
                    BorderThickness = new Thickness(on ? 5 : 1), Margin = new Thickness(12, 0, 0, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                };
                mark.SetResourceReference(Border.BorderBrushProperty, on ? "Accent" : "MarkBorder");
                // The mark is docked and added before the text stack, so the text, as the last
                // child of the DockPanel, fills the space left of the mark.
                DockPanel.SetDock(mark, Dock.Right);
                line.Children.Add(mark);
                StackPanel items = new StackPanel();
                items.Children.Add(new TextBlock { Text = name, Style = (Style)Application.Current.FindResource("RowTitle") });
                // An empty or null description adds no second line, so the row holds only its
                // title.
                if (!string.IsNullOrEmpty(text))
                {
                    items.Children.Add(new TextBlock
                    {
                        Text = text, Style = (Style)Application.Current.FindResource("MutedText"),
                        Margin = new Thickness(0, 2, 0, 0),
                    });
                }
                line.Children.Add(items);
                row.Content = line;
                // The dialog closes before chosen runs. Clicking the option that is already
                // current still calls chosen with that value.
                row.Click += (s, e) =>
                {
                    shell.CloseDialog();
                    chosen(value);
                };
                box.Children.Add(row);
            }
        }
    }

    /// <summary>修改密码：当前密码 + 两次新密码。</summary>
    public class ChangePasswordDialog : StackPanel
    {
        /// <summary>
        /// The three checks run in order and stop at the first failure without calling Core.
        /// Example: empty current password → the first message; "1234567" as the new password → the
        /// length message.
        /// </summary>
        public ChangePasswordDialog(MainWindow shell)
        {
            Controls.PasswordField old = new Controls.PasswordField();
            Controls.PasswordField pw = new Controls.PasswordField();
            Controls.PasswordField again = new Controls.PasswordField();
            TextBlock error = DialogParts.Error();
            error.Margin = new Thickness(0, 12, 0, 0);
            Button ok = DialogParts.Primary(L.T("修改密码"));
            Button cancel = DialogParts.Secondary(L.T("取消"));
            cancel.Click += (s, e) => shell.CloseDialog();
            ok.Click += async (s, e) =>
            {
                if (old.Password.Length == 0) { Fail(L.T("请输入当前密码")); return; }
                // Length counts UTF-16 chars, so exactly 8 passes and 7 fails.
                if (pw.Password.Length < 8) { Fail(L.T("新密码至少 8 位")); return; }
                if (pw.Password != again.Password) { Fail(L.T("两次输入的新密码不一致")); return; }
                // Only ok is disabled, so cancel can still close the dialog while the request is
                // pending.
                ok.IsEnabled = false;
                error.Visibility = Visibility.Collapsed;
                try
                {
                    // Success closes the dialog and then shows a toast. An exception falls to
                    // Fail, and the form keeps its input.
                    await shell.Core.ChangePasswordAsync(old.Password, pw.Password);
                    shell.CloseDialog();
                    shell.ShowToast(L.T("密码已修改"));
                }
                catch (Exception ex)
                {
                    Fail(ex.Message);
                }
                finally
                {
                    ok.IsEnabled = true;
                }
            };

            Children.Add(DialogParts.Title(L.T("修改密码")));
            Children.Add(DialogParts.Label(L.T("当前密码"), 0));
            Children.Add(old);
            Children.Add(DialogParts.Label(L.T("新密码"), 14));
            Children.Add(pw);
            Children.Add(DialogParts.Label(L.T("确认新密码"), 14));
            Children.Add(again);
            Children.Add(error);
            StackPanel buttons = DialogParts.Buttons(cancel, ok);
            buttons.Margin = new Thickness(0, 20, 0, 0);
            Children.Add(buttons);
            // Focus is set on Loaded because during construction the field is not yet part of a
            // displayed tree.
            Loaded += (s, e) => old.Focus();

            // Local helper shared by the validation checks and the catch block. It shows m in the
            // error line.
            void Fail(string m)
            {
                error.Text = m;
                error.Visibility = Visibility.Visible;
            }
        }
    }

    /// <summary>连接方式：系统代理和 TUN 二选一。</summary>
    public class ConnectionModeDialog : StackPanel
    {
        /// <summary>
        /// tun is read once at construction. It decides which card shows as current and which
        /// switch the single button offers. The cards are not clickable; only the button changes
        /// the mode.
        /// </summary>
        public ConnectionModeDialog(MainWindow shell)
        {
            bool tun = shell.Settings.Tun;
            // Uses this element's FindResource, which searches its own resources and ancestors
            // before the application's.
            Button close = new Button
            {
                Style = (Style)FindResource("IconButton"),
                Content = Ui.Icon("IconClose", 14, "Muted"), ToolTip = L.T("关闭"),
                VerticalAlignment = VerticalAlignment.Top,
            };
            close.Click += (s, e) => shell.CloseDialog();
            DockPanel titleRow = new DockPanel { Margin = new Thickness(0, 0, 0, 16) };
            DockPanel.SetDock(close, Dock.Right);
            titleRow.Children.Add(close);
            TextBlock titleText = DialogParts.Title(L.T("连接方式"));
            titleText.Margin = new Thickness(0);
            titleText.VerticalAlignment = VerticalAlignment.Center;
            titleRow.Children.Add(titleText);
            Children.Add(titleRow);

            Children.Add(Option("IconLink", L.T("系统代理"), L.T("通过 Windows 的代理设置连接，适合浏览器等支持系统代理的应用。"), !tun));
            Children.Add(Option("IconShield", L.T("TUN 模式"), L.T("通过虚拟网卡接管更多应用的流量，适合游戏或不使用系统代理的应用。"), tun));

            StackPanel notes = Ui.Stack(
                Ui.Muted(L.T("两种方式都遵循“规则 / 全局”设置。"), 12, true),
                Ui.Muted(L.T("首次开启 TUN 可能需要 Windows 管理员授权。"), 12, true));
            // The second note gets a 6-unit top margin by casting it back to FrameworkElement.
            notes.Margin = new Thickness(0, 4, 0, 16);
            ((FrameworkElement)notes.Children[1]).Margin = new Thickness(0, 6, 0, 0);
            Children.Add(notes);

            // Order on click: flip Tun, save under TenantId, close, toast the new mode, then await
            // the reconnect and refresh the page. The toast therefore appears before the reconnect
            // finishes. Example: tun false → Tun becomes true and the toast says TUN is on.
            Button apply = Ui.Primary(tun ? L.T("切换到系统代理") : L.T("切换到 TUN 模式"), async (s, e) =>
            {
                shell.Settings.Tun = !tun;
                shell.Settings.Save(shell.TenantId);
                shell.CloseDialog();
                shell.ShowToast(shell.Settings.Tun ? L.T("已切换到 TUN 模式") : L.T("已切换到系统代理"));
                await shell.ReconnectIfConnectedAsync();
                shell.RefreshPage();
            });
            // The button is stretched to the dialog's width.
            apply.Height = 42;
            apply.HorizontalAlignment = HorizontalAlignment.Stretch;
            Children.Add(apply);
        }

        /// <summary>
        /// Builds one card. The current mode gets AccentSoft and Link brushes plus a right-docked
        /// "in use" tag. The other mode gets Surface and Border.
        /// </summary>
        private FrameworkElement Option(string icon, string name, string text, bool current)
        {
            DockPanel head = new DockPanel();
            if (current)
            {
                // Added before the icon row so the docked tag takes the right edge and the icon
                // and name fill the rest.
                TextBlock where = Ui.Muted(L.T("当前使用"), 12, false);
                DockPanel.SetDock(where, Dock.Right);
                head.Children.Add(where);
            }
            Controls.Icon ic = Ui.Icon(icon, 16, "Text");
            ic.Margin = new Thickness(0, 0, 8, 0);
            head.Children.Add(Ui.Row(ic, Ui.Text(name, 14, "Text", FontWeights.SemiBold, false)));
            TextBlock desc = Ui.Muted(text, 13, true);
            desc.Margin = new Thickness(0, 10, 0, 0);
            Border card = new Border
            {
                CornerRadius = new CornerRadius(10), Padding = new Thickness(16, 14, 16, 14),
                BorderThickness = new Thickness(1), Margin = new Thickness(0, 0, 0, 12),
                Child = Ui.Stack(head, desc),
            };
            card.SetResourceReference(Border.BackgroundProperty, current ? "AccentSoft" : "Surface");
            card.SetResourceReference(Border.BorderBrushProperty, current ? "Link" : "Border");
            return card;
        }
    }
}
