/*
 * Shows the user's support tickets as cards and opens one ticket as a conversation dialog.
 * TicketsView gets its list through Shell.Fetch, passing a cached reader, a network reader and a
 * setter that stores and renders the list. It reloads every 30 seconds while loaded and allows a
 * new ticket only when none is open. TicketChat loads one ticket by id and polls until the ticket
 * is closed. It calls its onClosed callback when it unloads, which the cards use to reload the
 * list. In both classes an auth-kind CoreException hands control to the shell's sign-in view.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;
using Calralio.I18n;
using Calralio.Controls;

namespace Calralio.Views {
    public class TicketsView : SubPage {
        Core.Ticket[] tickets;
        string error;
        /// <summary>
        /// The timer is started on Loaded and stopped on Unloaded, so a page that has left the
        /// visual tree does not keep fetching.
        /// </summary>
        readonly DispatcherTimer poll = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };

        public TicketsView(MainWindow shell) : base(shell, L.T("我的工单"), L.T("问题与进度，都在这里跟进")) {
            var create = Ui.Primary(L.T("提交工单"), (s, e) => Create());
            create.Height = 36;
            HeaderRight(create);

            poll.Tick += (s, e) => Load(true);
            Loaded += (s, e) => poll.Start();
            Unloaded += (s, e) => poll.Stop();

            // The first load passes force=false; the timer, Shown, the create dialog and closed
            // chats all pass true.
            Load();
        }

        /// <summary>
        /// The network reader turns a null result into an empty array, so the setter stores either
        /// a list or nothing. The one-minute span and the force flag go to Fetch unchanged.
        /// </summary>
        async void Load(bool force = false) {
            try {
                await Shell.Fetch("tickets", TimeSpan.FromMinutes(1),
                    () => Shell.Core.CachedTicketsAsync(),
                    async () => await Shell.Core.TicketsAsync() ?? new Core.Ticket[0],
                    v => { tickets = v; Render(); },
                    force);
                // Cleared only when Fetch returns without throwing.
                error = null;
            } catch (Core.CoreException ex) when (ex.Kind == "auth") {
                Shell.ShowAuth();
                // Returns without rendering, so the page keeps whatever it showed before the
                // sign-in view takes over.
                return;
            } catch (Exception ex) {
                // A failed refresh after a successful load keeps the old list on screen and
                // records no error.
                if (tickets == null) error = ex.Message;
            }
            // Runs after both success and non-auth failure, so the loading placeholder turns into
            // the error state. After success the setter may already have rendered.
            Render();
        }

        /// <summary>
        /// Does nothing while the first load is still pending with no error, which leaves the
        /// placeholder in place.
        /// </summary>
        public override void Refresh() { if (tickets != null || error != null) Render(); }
        public override void Shown() { Load(true); }

        /// <summary>
        /// Rebuilds Body from scratch in one of four states: loading, failed with a retry, empty,
        /// or a summary line above a card grid.
        /// </summary>
        void Render() {
            Body.Children.Clear();
            if (tickets == null) {
                Body.Children.Add(error == null
                    ? Ui.Empty("IconHeadset", L.T("正在加载工单…"), L.T("请稍候。"))
                    : Ui.Empty("IconAlert", L.T("工单加载失败"), error, L.T("重试"), () => Load()));
                return;
            }
            if (tickets.Length == 0) {
                Body.Children.Add(Ui.Empty("IconHeadset", L.T("还没有工单"),
                    L.T("订单、账号或连接问题都可以提交。同一时间可有一张未解决工单。")));
                return;
            }

            // For example, with 4 tickets of which 1 is open, the summary uses the in-progress
            // text with 1. If all 4 are closed, it uses the total-count text with 4.
            var open = tickets.Count(t => !t.Closed);
            var summary = Ui.Muted(open > 0
                ? L.T("%d 个问题处理中", open)
                : L.T("%d 个工单 · 全部已关闭", tickets.Length), 12, true);
            summary.Margin = new Thickness(2, 0, 0, 12);
            Body.Children.Add(summary);

            var grid = new ResponsiveGrid { MinItemWidth = 300 };
            foreach (var t in tickets) grid.Children.Add(Card(t));
            Body.Children.Add(grid);
        }

        /// <summary>
        /// Closed wins over Replied, so a closed ticket always shows the muted chip whatever its
        /// reply state.
        /// </summary>
        public static Border StatusChip(Core.Ticket t) {
            if (t.Closed) return Ui.Chip(L.T("已关闭"), "Muted");
            return t.Replied ? Ui.Chip(L.T("已回复"), "Good") : Ui.Chip(L.T("待回复"), "Warn");
        }

        /// <summary>
        /// Both the card body and the details link open the conversation and pass Load(true) as its
        /// callback, so the list refreshes when the dialog unloads.
        /// </summary>
        FrameworkElement Card(Core.Ticket t) {
            var head = new DockPanel();
            var time = Ui.Muted(Format.Short(t.UpdatedAt));
            DockPanel.SetDock(time, Dock.Right);
            head.Children.Add(time);
            var chip = StatusChip(t);
            chip.HorizontalAlignment = HorizontalAlignment.Left;
            head.Children.Add(chip);

            var title = Ui.Text(t.Subject, 15, "Text", FontWeights.SemiBold);
            title.Margin = new Thickness(0, 12, 0, 6);

            // Full message reads in the conversation view; the list shows one line.
            var preview = Ui.Muted(string.IsNullOrWhiteSpace(t.Preview)
                ? "" : t.Preview.Replace("\r", " ").Replace("\n", " "));
            // A blank preview is collapsed rather than left as an empty line, so the card has no
            // gap.
            if (string.IsNullOrWhiteSpace(t.Preview)) preview.Visibility = Visibility.Collapsed;
            var meta = Ui.Muted(Level(t.Level));

            var content = new Button { Style = (Style)FindResource("RowButton"),
                Content = Ui.Stack(head, title, preview, meta), Padding = new Thickness(20, 18, 20, 12) };
            content.Click += (s, e) => TicketChat.Open(Shell, t.Id, () => Load(true));

            var actions = new DockPanel { Margin = new Thickness(20, 0, 20, 12) };
            var open = Ui.Link(L.T("查看详情") + " ›", (s, e) => TicketChat.Open(Shell, t.Id, () => Load(true)));
            DockPanel.SetDock(open, Dock.Right);
            actions.Children.Add(open);
            if (!t.Closed) {
                // The flag lives in this card's closure and is never reset. A second click on the
                // same card is ignored, and the Load(true) that follows rebuilds the cards with
                // fresh flags.
                var closing = false;
                var closeButton = Ui.Link(L.T("关闭工单"), async (s, e) => {
                    if (closing) return;
                    closing = true;
                    try {
                        await Shell.Core.CloseTicketAsync(t.Id);
                        Shell.ShowToast(L.T("工单已关闭"));
                    } catch (Exception ex) { Shell.ShowToast(ex.Message); }
                    // Reloads after both success and failure, so the card reflects the server's
                    // state either way.
                    Load(true);
                });
                closeButton.HorizontalAlignment = HorizontalAlignment.Left;
                actions.Children.Add(closeButton);
            }

            var body = Ui.Stack(content, Ui.Divider(0, 4), actions);
            ((FrameworkElement)body.Children[1]).Margin = new Thickness(20, 0, 20, 4);
            return new Border { Style = (Style)FindResource("Card"), Child = body,
                Margin = new Thickness(0, 0, 14, 14), ClipToBounds = true };
        }

        /// <summary>
        /// Levels of 2 and above map to high, exactly 1 to medium, and everything else, including 0
        /// and negatives, to low. For example, 5 shows as high.
        /// </summary>
        public static string Level(long level) =>
            level >= 2 ? L.T("高优先级") : (level == 1 ? L.T("中优先级") : L.T("低优先级"));

        /// <summary>
        /// If the list has not loaded yet, it is fetched directly. A failure is swallowed and the
        /// form opens anyway. A null result also leaves tickets null and lets the form open.
        /// </summary>
        async void Create() {
            if (tickets == null) {
                try { tickets = await Shell.Core.TicketsAsync(); } catch (Exception) { }
            }
            // Only one unresolved ticket is allowed at a time, so any open ticket blocks the form.
            if (tickets != null && tickets.Any(t => !t.Closed)) {
                Shell.ShowToast(L.T("存在未关闭的工单，请在原工单中跟进或先关闭它"));
                return;
            }

            var subject = new TextBox { Tag = L.T("一句话描述问题") };
            var level = new ComboBox { Height = 40, FontSize = 13, VerticalContentAlignment = VerticalAlignment.Center };
            foreach (var label in new[] { L.T("低优先级"), L.T("中优先级"), L.T("高优先级") }) level.Items.Add(label);
            // The indexes 0, 1 and 2 line up with the Level mapping above. Medium is the default,
            // and SelectedIndex is sent as the level.
            level.SelectedIndex = 1;
            var message = new TextBox { Height = 120, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap,
                VerticalContentAlignment = VerticalAlignment.Top, Padding = new Thickness(12, 10, 12, 10), Tag = "" };
            var error = Ui.Error();
            var form = Ui.Stack(DialogParts.Title(L.T("提交工单")),
                DialogParts.Label(L.T("主题")), subject,
                DialogParts.Label(L.T("优先级"), 14), level,
                DialogParts.Label(L.T("问题描述"), 14), message, error);

            // busy stops a second submit while one is in flight. finally re-enables the button
            // after both success and failure.
            bool busy = false;
            var ok = DialogParts.Primary(L.T("提交"));
            var cancel = DialogParts.Secondary(L.T("取消"));
            cancel.Click += (s, e) => Shell.CloseDialog();
            ok.Click += async (s, e) => {
                if (busy) return;
                busy = true;
                ok.IsEnabled = false;
                try {
                    // Subject and message go to the core as typed. Any exception message appears
                    // in the form's error line, and the dialog stays open.
                    await Shell.Core.CreateTicketAsync(subject.Text, level.SelectedIndex, message.Text);
                    Shell.CloseDialog();
                    Shell.ShowToast(L.T("工单已提交"));
                    Load(true);
                } catch (Exception ex) { Ui.ShowError(error, ex.Message); } finally { busy = false; ok.IsEnabled = true; }
            };
            var buttons = DialogParts.Buttons(cancel, ok);
            buttons.Margin = new Thickness(0, 18, 0, 0);
            form.Children.Add(buttons);
            // Opened as not closable, so the form closes only through Cancel or a successful
            // submit.
            Shell.ShowDialog(form, 480, closable: false);
        }
    }

    /// <summary>Ticket view: conversation, reply composer, refresh while open,
    /// and closure for unresolved tickets.</summary>
    public class TicketChat : Grid {
        readonly MainWindow shell;
        readonly long id;
        readonly Action onClosed;
        readonly StackPanel messages = new StackPanel();
        readonly ScrollViewer scroll;
        readonly TextBlock title = DialogParts.Title(""), meta;
        readonly TextBox reply;
        readonly Button send, closeTicket;
        readonly StackPanel composer = new StackPanel();
        readonly TextBlock error = Ui.Error();
        readonly DispatcherTimer poll = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        Core.Ticket ticket;
        /// <summary>
        /// Signature of the last rendered message list. Render compares it to decide whether the
        /// bubbles need rebuilding.
        /// </summary>
        string shownKey;
        /// <summary>
        /// True while a reply is in flight. Render reads it to keep the composer disabled.
        /// </summary>
        bool sending;

        /// <summary>
        /// Opened as a 600-wide dialog that is not closable, so it closes only through the header's
        /// close button or an auth failure.
        /// </summary>
        public static void Open(MainWindow shell, long id, Action onClosed) =>
            shell.ShowDialog(new TicketChat(shell, id, onClosed), 600, closable: false);

        TicketChat(MainWindow shell, long id, Action onClosed) {
            this.shell = shell;
            this.id = id;
            this.onClosed = onClosed;

            // The three auto-height rows hold the header, the message log and the composer.
            RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var close = new Button { Style = (Style)FindResource("IconButton"), Content = Ui.Icon("IconClose", 14, "Muted"), ToolTip = L.T("关闭"), VerticalAlignment = VerticalAlignment.Top };
            close.Click += (s, e) => shell.CloseDialog();

            title.Margin = new Thickness(0);
            title.TextTrimming = TextTrimming.CharacterEllipsis;
            meta = Ui.Muted("");
            meta.Margin = new Thickness(0, 6, 0, 0);
            var header = new DockPanel { Margin = new Thickness(0, 0, 0, 14) };
            DockPanel.SetDock(close, Dock.Right);
            header.Children.Add(close);
            header.Children.Add(Ui.Stack(title, meta));
            Children.Add(header);

            // The fixed height makes long conversations scroll inside the log instead of growing
            // the dialog.
            var log = new Border { CornerRadius = new CornerRadius(10), Padding = new Thickness(14, 12, 14, 4), Height = 340 };
            log.SetResourceReference(Border.BackgroundProperty, "Bg");
            scroll = new ScrollViewer { Style = (Style)FindResource("PageScroll"), Content = messages };
            log.Child = scroll;
            Grid.SetRow(log, 1);
            Children.Add(log);

            reply = new TextBox { Height = 76, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap,
                VerticalContentAlignment = VerticalAlignment.Top, Padding = new Thickness(12, 10, 12, 10),
                Tag = L.T("输入补充说明，Ctrl + Enter 发送"), VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            // Only Ctrl+Enter sends. Marking the event handled stops the newline, while a plain
            // Enter still adds a line because AcceptsReturn is set.
            reply.PreviewKeyDown += (s, e) => {
                if (e.Key == Key.Return && (Keyboard.Modifiers & ModifierKeys.Control) != 0) {
                    e.Handled = true;
                    Send();
                }
            };
            send = Ui.Primary(L.T("发送"), (s, e) => Send());
            send.MinWidth = 96;
            closeTicket = Ui.Link(L.T("关闭工单"), (s, e) => CloseTicket());
            var actions = new DockPanel { Margin = new Thickness(0, 10, 0, 0) };
            DockPanel.SetDock(send, Dock.Right);
            actions.Children.Add(send);
            closeTicket.HorizontalAlignment = HorizontalAlignment.Left;
            actions.Children.Add(closeTicket);
            composer.Margin = new Thickness(0, 14, 0, 0);
            composer.Children.Add(reply); composer.Children.Add(error); composer.Children.Add(actions);
            Grid.SetRow(composer, 2);
            Children.Add(composer);

            poll.Tick += (s, e) => Load();
            Loaded += (s, e) => poll.Start();
            // onClosed runs whenever the dialog leaves the tree, whether or not the ticket was
            // actually closed.
            Unloaded += (s, e) => { poll.Stop(); onClosed?.Invoke(); };

            // Render runs before Load so the loading placeholder shows while the first fetch is
            // pending.
            Render();
            Load();
        }

        /// <summary>
        /// Each call fetches the whole ticket again. A success clears the error line. An auth
        /// failure closes the dialog before showing sign-in. Other failures show only when nothing
        /// has loaded yet.
        /// </summary>
        async void Load() {
            try {
                ticket = await shell.Core.TicketAsync(id);
                Ui.ShowError(error, null);
            } catch (Core.CoreException ex) when (ex.Kind == "auth") {
                shell.CloseDialog();
                shell.ShowAuth();
                return;
            } catch (Exception ex) {
                if (ticket == null) Ui.ShowError(error, ex.Message);
            }
            // Once the ticket is closed, polling stops for the rest of this dialog's life.
            if (ticket != null && ticket.Closed) poll.Stop();
            Render();
        }

        void Render() {
            if (ticket == null) {
                title.Text = L.T("工单详情");
                // The placeholder is added only to an empty list, so repeated failed loads do not
                // stack it.
                if (messages.Children.Count == 0) messages.Children.Add(Ui.Muted(L.T("正在加载…"), 12, true));
                composer.Visibility = Visibility.Collapsed;
                return;
            }
            Html.Inline(title, ticket.Subject);
            meta.Text = TicketsView.Level(ticket.Level) + " · " +
                (ticket.Closed ? L.T("已关闭") : (ticket.Replied ? L.T("已回复") : L.T("待回复")));

            var incoming = ticket.Messages ?? new Core.TicketMessage[0];
            // The key joins the message count, the last message's time and text, and the closed
            // flag. For example, three messages on an open ticket give "3|<time><text>|False".
            // Polls that return the same key leave the bubbles, scroll position and text selection
            // untouched.
            var key = incoming.Length + "|" + (incoming.Length > 0
                ? incoming[incoming.Length - 1].CreatedAt + incoming[incoming.Length - 1].Message : "") + "|" + ticket.Closed;
            if (key != shownKey) {
                shownKey = key;
                messages.Children.Clear();
                foreach (var m in incoming) messages.Children.Add(Bubble(m));
                if (ticket.Closed) {
                    var closed = Ui.Muted(L.T("工单已关闭。如有新问题，请提交新的工单。"), 12, true);
                    closed.HorizontalAlignment = HorizontalAlignment.Center;
                    closed.Margin = new Thickness(0, 4, 0, 12);
                    messages.Children.Add(closed);
                }
                // Runs at Background priority so the new bubbles are laid out before scrolling to
                // the end.
                Dispatcher.BeginInvoke(new Action(scroll.ScrollToEnd), System.Windows.Threading.DispatcherPriority.Background);
            }

            composer.Visibility = ticket.Closed ? Visibility.Collapsed : Visibility.Visible;
            // An open ticket with no reply yet counts as waiting. The reply box and send button
            // stay disabled, and any draft is cleared, until support replies.
            var waiting = !ticket.Closed && !ticket.Replied;
            // Also disabled while a send is in flight, so the send guard and the buttons agree.
            reply.IsEnabled = send.IsEnabled = !waiting && !sending;
            reply.Tag = waiting ? L.T("请等待技术支持回复") : L.T("输入补充说明，Ctrl + Enter 发送");
            if (waiting) reply.Clear();
        }

        /// <summary>
        /// The user's messages sit on the left with a sharp top-left corner, and support's sit on
        /// the right. A read-only TextBox keeps the text selectable. Its template is reduced to the
        /// bare content host, so it shows no box or border.
        /// </summary>
        static FrameworkElement Bubble(Core.TicketMessage m) {
            // Selectable text, soft rounded bubbles — the ticket reads as a
            // conversation, not a table of rows.
            var body = new TextBox {
                Text = m.Message ?? "", IsReadOnly = true, TextWrapping = TextWrapping.Wrap,
                BorderThickness = new Thickness(0), Background = Brushes.Transparent,
                Padding = new Thickness(0), FontSize = 13, Height = double.NaN, Cursor = Cursors.IBeam,
            };
            body.Template = (ControlTemplate)XamlReader.Parse(
                "<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' " +
                "xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='TextBox'>" +
                "<ScrollViewer x:Name='PART_ContentHost' /></ControlTemplate>");
            body.SetResourceReference(Control.ForegroundProperty, "Text");
            var bubble = new Border {
                CornerRadius = m.IsMe ? new CornerRadius(4, 12, 12, 12) : new CornerRadius(12, 4, 12, 12),
                Padding = new Thickness(12, 9, 12, 9), MaxWidth = 400, Child = body,
                BorderThickness = new Thickness(1), HorizontalAlignment = m.IsMe ? HorizontalAlignment.Left : HorizontalAlignment.Right,
            };
            bubble.SetResourceReference(Border.BackgroundProperty, m.IsMe ? "AccentSoft" : "Surface");
            bubble.SetResourceReference(Border.BorderBrushProperty, "Border");
            var who = Ui.Muted((m.IsMe ? L.T("我") : L.T("客服")) + " · " + Format.Short(m.CreatedAt), 11);
            who.HorizontalAlignment = bubble.HorizontalAlignment;
            who.Margin = new Thickness(2, 0, 2, 4);
            var stack = Ui.Stack(who, bubble);
            stack.Margin = new Thickness(0, 0, 0, 12);
            return stack;
        }

        async void Send() {
            // Ignores the send while a reply is in flight, before the ticket loads, or when the
            // text is blank.
            if (sending || ticket == null || string.IsNullOrWhiteSpace(reply.Text)) return;
            sending = true;
            send.IsEnabled = false;
            try {
                await shell.Core.ReplyTicketAsync(id, reply.Text);
                reply.Clear();
                // Load is not awaited, so the finally block renders with the old ticket first. The
                // reload renders again when it finishes.
                Load();
            } catch (Exception ex) {
                Ui.ShowError(error, ex.Message);
            } finally {
                sending = false;
                // Render recomputes the enabled state after both success and failure, and the
                // waiting rule may keep the composer disabled.
                Render();
            }
        }

        /// <summary>
        /// After a successful close, Load fetches the closed ticket. Render then hides the composer
        /// and adds the closed notice, and polling stops.
        /// </summary>
        async void CloseTicket() {
            try {
                await shell.Core.CloseTicketAsync(id);
                shell.ShowToast(L.T("工单已关闭"));
                Load();
            } catch (Exception ex) {
                Ui.ShowError(error, ex.Message);
            }
        }
    }

}
