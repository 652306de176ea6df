/*
 * Two sub-pages of the main window: one shows invite commission with transfer and withdrawal
 * dialogs, the other shows plan usage and a daily traffic table. Each page loads its data through
 * Shell into a field and rebuilds its whole Body from that field in Render, so every state change
 * ends with a call to Render. An error of kind "auth" hands off to Shell.ShowAuth and leaves the
 * page as it was. Other errors replace the content with a retry placeholder only while nothing has
 * loaded yet. After a transfer or withdrawal succeeds, the page reloads with force so the new
 * balance shows. The traffic page also switches between a one-column and a two-column layout when
 * the body width crosses 760, and re-renders at that point.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using Calralio.Core;
using Calralio.I18n;

namespace Calralio.Views
{
    /// <summary>Invite rewards.</summary>
    public class InviteView : SubPage
    {
        /// <summary>
        /// Last invite data delivered by Fetch. It is null until the first delivery, and while it
        /// is null Render shows either the loading or the error placeholder.
        /// </summary>
        private InviteInfo info;
        /// <summary>
        /// Message shown in place of the content, and only while info is null. A fetch that
        /// completes without throwing clears it.
        /// </summary>
        private string error;

        public InviteView(MainWindow shell)
            : base(shell, L.T("邀请奖励"), L.T("邀请好友，查看奖励明细"))
        {
            // Load is async void, so the constructor returns before the fetch completes. Load
            // catches its own exceptions.
            Load(false);
        }

        private async void Load(bool force = false)
        {
            try
            {
                // Each value Fetch hands back is stored in info and rendered at once. The force
                // flag is passed through so reloads after an action can ask for fresh data.
                await Shell.Fetch("invite", TimeSpan.FromMinutes(5),
                    () => Shell.Core.CachedInviteAsync(),
                    () => Shell.Core.InviteAsync(),
                    v => { info = v; Render(); }, force);
                error = null;
            }
            catch (CoreException exception) when (exception.Kind == "auth")
            {
                // Returns without rendering, so the body keeps whatever it last showed.
                Shell.ShowAuth();
                return;
            }
            catch (Exception exception)
            {
                // Once some data is on screen, a later failure is dropped silently and the older
                // content stays.
                if (info == null) error = exception.Message;
            }
            // Runs after both success and a non-auth failure, so the error placeholder appears
            // when info is still null.
            Render();
        }

        private void Render()
        {
            // Render always rebuilds from nothing; without the clear, every call would append a
            // second copy of the page.
            Body.Children.Clear();
            if (info == null)
            {
                // With no error this is the loading placeholder. Otherwise it is a failure panel
                // whose retry calls Load with force false.
                Body.Children.Add(error == null
                    ? Ui.Empty("IconUser", L.T("正在加载…"), L.T("请稍候。"))
                    : Ui.Empty("IconAlert", L.T("加载失败"), error, L.T("重试"), () => Load()));
                return;
            }

            // Row of two equal cards: columns 0 and 2 share the width, and column 1 is a 16-pixel
            // gutter. The commission card stays in the default column 0.
            var row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition());
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
            row.ColumnDefinitions.Add(new ColumnDefinition());

            // available commission + metrics
            var metrics = new UniformGrid { Columns = 3, Margin = new Thickness(0, 16, 0, 18) };
            metrics.Children.Add(Ui.Stack(Ui.Text(info.Registered.ToString(), 16, weight: FontWeights.SemiBold), Ui.Muted(L.T("已邀请"), 12, true)));
            metrics.Children.Add(Ui.Stack(Ui.Text(info.Rate + "%", 16, weight: FontWeights.SemiBold), Ui.Muted(L.T("佣金比例"), 12, true)));
            metrics.Children.Add(Ui.Stack(Ui.Text(Format.Money(info.Pending), 16, weight: FontWeights.SemiBold), Ui.Muted(L.T("待确认"), 12, true)));

            // The column count follows WithdrawOpen, so a lone transfer button fills the whole
            // width.
            var actions = new UniformGrid { Columns = info.WithdrawOpen ? 2 : 1 };
            var transfer = Ui.Primary(L.T("转入余额"), (s, e) => Transfer());
            // Both action buttons are disabled when Available is zero or negative.
            transfer.IsEnabled = info.Available > 0;
            actions.Children.Add(transfer);
            if (info.WithdrawOpen)
            {
                var withdraw = Ui.Secondary(L.T("申请提现"), (s, e) => Withdraw());
                withdraw.Margin = new Thickness(10, 0, 0, 0);
                withdraw.IsEnabled = info.Available > 0;
                actions.Children.Add(withdraw);
            }

            // The line after this reaches into the card's StackPanel by index. Index 4 is the
            // trailing note, so reordering the Stack arguments changes which element gets the
            // 12-pixel top margin.
            var commission = Ui.Card(Ui.Stack(
                Ui.Muted(L.T("可用佣金"), 12, true),
                Ui.Text(Format.Money(info.Available), 32, weight: FontWeights.SemiBold),
                metrics, actions,
                Ui.Muted(L.T("好友通过邀请链接注册并付款后，按佣金比例获得奖励；确认后可转入余额或申请提现。"), 12, true)), 22d);
            ((FrameworkElement)((StackPanel)commission.Child).Children[4]).Margin = new Thickness(0, 12, 0, 0);
            row.Children.Add(commission);

            var inviting = Ui.Stack(
                Ui.Text(L.T("邀请好友"), 15, weight: FontWeights.SemiBold),
                Ui.Muted(L.T("好友通过你的链接注册，付款后你即可获得奖励。"), 12, true));
            // With no code yet, the card offers a button that asks the core to create one and then
            // reloads with force so the new code shows.
            if (string.IsNullOrEmpty(info.Code))
            {
                var make = Ui.Primary(L.T("生成邀请码"), async (s, e) =>
                {
                    try { await Shell.Core.CreateInviteCodeAsync(); Load(true); }
                    catch (Exception exception) { Shell.ShowToast(exception.Message); }
                });
                make.Margin = new Thickness(0, 16, 0, 0);
                inviting.Children.Add(make);
            }
            else
            {
                var codePanel = new DockPanel { Margin = new Thickness(0, 16, 0, 12) };
                var copyCode = Ui.Link(L.T("复制"), (s, e) => Copy(info.Code, L.T("邀请码已复制")));
                DockPanel.SetDock(copyCode, Dock.Right);
                codePanel.Children.Add(copyCode);
                codePanel.Children.Add(Ui.Row(Ui.Muted(L.T("邀请码"), 12), Ui.Text("  " + info.Code, 15, weight: FontWeights.SemiBold)));
                var code = new Border { CornerRadius = new CornerRadius(9), Padding = new Thickness(14, 8, 8, 8), BorderThickness = new Thickness(1), Child = codePanel, Margin = new Thickness(0, 16, 0, 12) };
                // The border already carries the 16/12 spacing, so the inner panel's copy is
                // zeroed to avoid applying it twice.
                codePanel.Margin = new Thickness(0);
                // A resource reference keeps the border brush following the "Border" resource when
                // it changes.
                code.SetResourceReference(Border.BorderBrushProperty, "Border");
                inviting.Children.Add(code);
                // The link button and the visible link text are added only when Link is non-empty.
                if (!string.IsNullOrEmpty(info.Link))
                {
                    inviting.Children.Add(Ui.Primary(L.T("复制邀请链接"), (s, e) => Copy(info.Link, L.T("邀请链接已复制"))));
                    var link = Ui.Muted(info.Link, 11);
                    link.Margin = new Thickness(0, 8, 0, 0);
                    inviting.Children.Add(link);
                }
            }
            var invitingCard = Ui.Card(inviting, 22d);
            Grid.SetColumn(invitingCard, 2);
            row.Children.Add(invitingCard);
            Body.Children.Add(row);

            // reward detail
            var detail = Ui.Text(L.T("奖励明细"), 15, weight: FontWeights.SemiBold);
            detail.Margin = new Thickness(2, 22, 0, 10);
            Body.Children.Add(detail);

            // A null log list is treated as empty.
            var logs = info.Logs ?? new CommissionLog[0];
            if (logs.Length == 0)
            {
                Body.Children.Add(Ui.Empty("IconWallet", L.T("暂无奖励"), L.T("好友付款后，奖励会显示在这里。")));
                return;
            }
            var panel = new StackPanel();
            foreach (var log in logs)
            {
                var line = new DockPanel { Margin = new Thickness(0, 0, 0, 12) };
                var amount = Ui.Text("+ " + Format.Money(log.GetAmount), 14, "Good", FontWeights.SemiBold);
                DockPanel.SetDock(amount, Dock.Right);
                line.Children.Add(amount);
                line.Children.Add(Ui.Stack(Ui.Text(L.T("邀请奖励"), 14, weight: FontWeights.Medium),
                    Ui.Muted(Format.DateTime(log.CreatedAt) + " · " + L.T("订单 %s", Format.Money(log.OrderAmount)), 12, true)));
                panel.Children.Add(line);
            }
            Body.Children.Add(Ui.Card(panel, 22d, 18d));
        }

        /// <summary>
        /// Clipboard.SetText can throw when the clipboard is unavailable; the message is then shown
        /// as a toast instead of the confirmation.
        /// </summary>
        private void Copy(string text, string done)
        {
            try { Clipboard.SetText(text); Shell.ShowToast(done); }
            catch (Exception exception) { Shell.ShowToast(exception.Message); }
        }

        private void Transfer()
        {
            // Available is held in hundredths of a yuan, so the box is prefilled in yuan. For
            // example, 12345 shows as "123.45".
            var box = new TextBox { Text = (info.Available / 100.0).ToString("0.00") };
            var error = Ui.Error();
            var panel = Ui.Stack(
                DialogParts.Title(L.T("转入余额")),
                DialogParts.Body(L.T("可用佣金 %s，转入后可用于购买套餐。", Format.Money(info.Available))),
                DialogParts.Label(L.T("转入金额（元）"), 0), box, error);

            // Set while a request is in flight so repeated clicks do not send a second transfer.
            var busy = false;
            var ok = DialogParts.Primary(L.T("确认转入"));
            var cancel = DialogParts.Secondary(L.T("取消"));
            cancel.Click += (s, e) => Shell.CloseDialog();
            ok.Click += async (s, e) =>
            {
                if (busy) return;
                decimal yuan;
                // Parses the trimmed text with the current culture. Non-numeric input, zero and
                // negative amounts are rejected before any request.
                if (!decimal.TryParse(box.Text.Trim(), out yuan) || yuan <= 0)
                {
                    Ui.ShowError(error, L.T("请输入正确的金额"));
                    return;
                }
                // Converts back to hundredths. Math.Round on a decimal rounds halves to even, so
                // 12.345 becomes 1234.5 and then 1234.
                long amount = (long)Math.Round(yuan * 100);
                // Both sides are in hundredths, so an amount above the prefilled maximum is
                // refused locally.
                if (amount > info.Available) { Ui.ShowError(error, L.T("超过可用佣金")); return; }
                busy = true; ok.IsEnabled = false;
                try
                {
                    // On success the dialog closes, a toast shows, and both the account and this
                    // page are reloaded, the latter with force.
                    await Shell.Core.TransferAsync(amount);
                    Shell.CloseDialog();
                    Shell.ShowToast(L.T("佣金已转入余额"));
                    Shell.LoadAccount(true);
                    Load(true);
                }
                catch (Exception exception)
                {
                    // On failure the dialog stays open with the message, and the finally block
                    // re-enables the button for another try.
                    Ui.ShowError(error, exception.Message);
                }
                finally { busy = false; ok.IsEnabled = true; }
            };
            var buttons = DialogParts.Buttons(cancel, ok);
            buttons.Margin = new Thickness(0, 18, 0, 0);
            panel.Children.Add(buttons);
            Shell.ShowDialog(panel, 420);
        }

        private void Withdraw()
        {
            // A null method list becomes empty. SelectedItem is then null, and an empty string is
            // sent as the method.
            var methods = info.WithdrawMethods ?? new string[0];
            var method = new ComboBox { ItemsSource = methods, SelectedIndex = 0, Height = 40, FontSize = 13, VerticalContentAlignment = VerticalAlignment.Center };
            var account = new TextBox { Tag = L.T("收款账号") };
            var error = Ui.Error();
            var panel = Ui.Stack(
                DialogParts.Title(L.T("申请提现")),
                DialogParts.Body(L.T("提交后由服务商人工处理，可在工单中查看进度。")),
                DialogParts.Label(L.T("提现方式"), 0), method,
                DialogParts.Label(L.T("收款账号"), 14), account, error);

            var busy = false;
            var ok = DialogParts.Primary(L.T("提交申请"));
            var cancel = DialogParts.Secondary(L.T("取消"));
            cancel.Click += (s, e) => Shell.CloseDialog();
            ok.Click += async (s, e) =>
            {
                // The account text is not checked here; whatever was typed, even empty, goes to
                // WithdrawAsync, and its error is shown in the dialog.
                if (busy) return;
                busy = true; ok.IsEnabled = false;
                try
                {
                    await Shell.Core.WithdrawAsync(method.SelectedItem as string ?? "", account.Text);
                    Shell.CloseDialog();
                    Shell.ShowToast(L.T("提现申请已提交"));
                    Load(true);
                }
                catch (Exception exception)
                {
                    Ui.ShowError(error, exception.Message);
                }
                finally { busy = false; ok.IsEnabled = true; }
            };
            var buttons = DialogParts.Buttons(cancel, ok);
            buttons.Margin = new Thickness(0, 18, 0, 0);
            panel.Children.Add(buttons);
            Shell.ShowDialog(panel, 420);
        }
    }

    /// <summary>Daily traffic usage, the month total and a reset action.</summary>
    public class TrafficView : SubPage
    {
        /// <summary>
        /// Null means not loaded yet; an empty array means loaded with no records.
        /// </summary>
        private DayTraffic[] days;
        private string error;
        /// <summary>
        /// True while a live fetch runs. It switches the refresh link's label and disables the
        /// link.
        /// </summary>
        private bool refreshing;
        /// <summary>
        /// Width threshold shared by Layout and OnBodySize for choosing the two-column layout.
        /// </summary>
        private const double TwoColumns = 760;

        public TrafficView(MainWindow shell)
            : base(shell, L.T("流量用量"), L.T("随时查看用量，提前安排续费"))
        {
            Load(false);
        }

        /// <summary>
        /// When fresh is false, the shell memo and then the core cache are tried first. If either
        /// yields data, the page renders it and makes no network call.
        /// </summary>
        private async void Load(bool fresh)
        {
            if (!fresh)
            {
                days = Shell.Memo<DayTraffic[]>("traffic");
                if (days == null)
                {
                    // A cache failure is ignored and leaves days null, which falls through to the
                    // live fetch.
                    try { days = await Shell.Core.CachedTrafficLogAsync(); }
                    catch (Exception) { }
                    // Stores whatever the cache gave, null included, under the same key the live
                    // path uses, passing false where that path passes true.
                    Shell.Remember("traffic", days, false);
                }
                if (days != null) { Render(); return; }
            }
            // Rendering before the fetch shows the in-progress link alongside any data already
            // present.
            refreshing = true;
            Render();
            try
            {
                // A null result becomes an empty array, so the page shows "no records" rather than
                // loading forever.
                days = await Shell.Core.TrafficLogAsync() ?? new DayTraffic[0];
                Shell.Remember("traffic", days, true);
                error = null;
                // The toast confirms only refreshes that were asked for.
                if (fresh) Shell.ShowToast(L.T("流量明细已刷新"));
            }
            catch (CoreException exception) when (exception.Kind == "auth")
            {
                Shell.ShowAuth();
                // The finally block still resets refreshing, but the final Render is skipped.
                return;
            }
            catch (Exception exception)
            {
                // With data already shown, the old table stays and the failure becomes a toast.
                if (days == null) error = exception.Message; else Shell.ShowToast(exception.Message);
            }
            finally { refreshing = false; }
            Render();
        }

        /// <summary>
        /// Re-renders from the current fields and Shell.Account without fetching.
        /// </summary>
        public override void Refresh() { Render(); }

        private void Render()
        {
            Body.Children.Clear();
            var left = new StackPanel();

            // usage
            var account = Shell.Account;
            // The usage card is omitted when there is no account or its State is "none".
            if (account != null && account.State != "none")
            {
                var meter = new Grid { Height = 6, Margin = new Thickness(0, 8, 0, 0) };
                meter.Children.Add(Ui.Brushed(new Border { CornerRadius = new CornerRadius(3) }, Border.BackgroundProperty, "Bg"));
                // The ratio is clamped to 0..1. For example, 30 used of 20 total gives 1, and a
                // Total of 0 gives 0.
                var ratio = account.Total > 0 ? Math.Min(1d, account.Used / (double)account.Total) : 0;
                var fill = Ui.Brushed(new Border { CornerRadius = new CornerRadius(3), HorizontalAlignment = HorizontalAlignment.Left }, Border.BackgroundProperty, Ui.MeterBrush(ratio));
                // ActualWidth is 0 until layout, so the fill width is set on each resize. A
                // 300-pixel meter at ratio 0.25 gets a 75-pixel fill.
                meter.SizeChanged += (s, e) => fill.Width = meter.ActualWidth * ratio;
                meter.Children.Add(fill);

                var metrics = new UniformGrid { Columns = 3 };
                metrics.Children.Add(Ui.Stack(Ui.Muted(L.T("已用 %s / %s GB", Format.Gb(account.Used), Format.Gb(account.Total)), 12, true), meter));
                metrics.Children.Add(Ui.Stack(Ui.Muted(L.T("到期时间"), 12, true), Ui.Text(account.ExpiredAt > 0 ? Format.Date(account.ExpiredAt) : L.T("长期有效"), 14)));
                // A negative ResetDay means no reset, 0 means today, and a positive value is shown
                // as that many days ahead.
                metrics.Children.Add(Ui.Stack(Ui.Muted(L.T("下次重置"), 12, true), Ui.Text(account.ResetDay < 0 ? L.T("不重置") : account.ResetDay == 0 ? L.T("今天") : L.T("%d 天后", account.ResetDay), 14)));
                ((FrameworkElement)metrics.Children[1]).Margin = new Thickness(24, 0, 0, 0);
                ((FrameworkElement)metrics.Children[2]).Margin = new Thickness(24, 0, 0, 0);

                var name = Ui.Text("", 18, weight: FontWeights.SemiBold);
                // The plan name is passed through Html.Inline into the text, falling back to a
                // generic label when it is empty.
                Html.Inline(name, string.IsNullOrEmpty(account.PlanName) ? L.T("当前套餐") : account.PlanName);
                var usageBody = Ui.Stack(name, metrics);
                if (Shell.CanResetTraffic)
                {
                    var reset = Ui.Secondary(L.T("重置流量"), (s, e) => Shell.ResetTraffic());
                    reset.Height = 36;
                    reset.HorizontalAlignment = HorizontalAlignment.Left;
                    reset.Margin = new Thickness(0, 16, 0, 0);
                    usageBody.Children.Add(reset);
                }
                // The line after this sets a 14-pixel top margin on child 1 of the card's stack,
                // which is metrics, because name is child 0.
                var usage = Ui.Card(usageBody);
                // This tag lets Layout find the card at left.Children[0] and lift it out in the
                // narrow layout.
                usage.Tag = "plan";
                ((FrameworkElement)((StackPanel)usage.Child).Children[1]).Margin = new Thickness(0, 14, 0, 0);
                usage.Margin = new Thickness(0, 0, 0, 16);
                left.Children.Add(usage);
            }

            // Layout places the left panel into Body now. The detail added to left below still
            // appears because it is the same panel instance.
            Layout(left, account);

            // daily detail
            if (days == null)
            {
                // The retry here calls Load(true), which skips the caches.
                left.Children.Add(error == null
                    ? Ui.Empty("IconActivity", L.T("正在加载流量明细…"), L.T("请稍候。"))
                    : Ui.Empty("IconAlert", L.T("加载失败"), error, L.T("重试"), () => Load(true)));
                return;
            }
            if (days.Length == 0)
            {
                left.Children.Add(Ui.Empty("IconActivity", L.T("暂无流量记录"), L.T("使用后，每日用量会显示在这里。")));
                return;
            }

            var table = new Grid();
            foreach (var width in new double[] { 2, 1, 1, 1 })
                table.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(width, GridUnitType.Star) });
            // Row counter captured by the local Row function and advanced on each call, so the
            // header takes row 0.
            var row = 0;
            Row(new[] { L.T("日期"), L.T("上传 (GB)"), L.T("下载 (GB)"), L.T("用量 (GB)") }, true);
            // Only the first 31 entries are listed, while the month total below sums every
            // matching day.
            foreach (var day in days.Take(31))
                Row(new[] { day.Date.Replace('-', '/'), Gigabytes(day.Up), Gigabytes(day.Down), Gigabytes(day.Up + day.Down) }, false);

            // Days are matched to the current local month by string prefix. This relies on Date
            // beginning with the year and month in this same hyphenated form.
            var month = Format.Now.LocalDateTime.ToString("yyyy-MM");
            long total = days.Where(d => d.Date.StartsWith(month)).Sum(d => d.Up + d.Down);
            // The handler checks refreshing again, so a click during a refresh does nothing.
            var refresh = Ui.Link(refreshing ? L.T("正在刷新…") : L.T("刷新明细"), (s, e) => { if (!refreshing) Load(true); });
            refresh.IsEnabled = !refreshing;
            DockPanel.SetDock(refresh, Dock.Right);
            var title = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
            title.Children.Add(refresh);
            title.Children.Add(Ui.Text(L.T("每日流量明细"), 15, weight: FontWeights.SemiBold));
            var detail = Ui.Stack(title, table, Ui.Divider(8, 12), Ui.KeyValue(L.T("本月合计"), Gigabytes(total) + " GB", "Text", 16d, FontWeights.SemiBold));
            left.Children.Add(Ui.Card(detail));

            // Header rows are 36 high and muted, data rows are 40 high, and column 3, the usage
            // column, is bold.
            void Row(string[] cells, bool header, bool strong = false)
            {
                table.RowDefinitions.Add(new RowDefinition { Height = new GridLength(header ? 36 : 40) });
                for (var i = 0; i < cells.Length; i++)
                {
                    var cell = header
                        ? Ui.Muted(cells[i], 12)
                        : Ui.Text(cells[i], 13, weight: i == 3 || strong ? FontWeights.SemiBold : FontWeights.Normal);
                    // The first column is left-aligned and the numeric columns are right-aligned.
                    cell.HorizontalAlignment = i == 0 ? HorizontalAlignment.Left : HorizontalAlignment.Right;
                    Grid.SetRow(cell, row);
                    Grid.SetColumn(cell, i);
                    table.Children.Add(cell);
                }
                row++;
            }
        }

        /// <summary>A wide window sets the plan details beside usage; narrow stacks them.</summary>
        private void Layout(StackPanel left, Account account)
        {
            // Without plan content, or with State "none", the left panel alone fills the body.
            if (string.IsNullOrWhiteSpace(account == null ? null : account.PlanContent) || account.State == "none")
            {
                Body.Children.Add(left);
                return;
            }
            var title = Ui.Text(L.T("套餐说明"), 15, weight: FontWeights.SemiBold);
            title.Margin = new Thickness(0, 0, 0, 12);
            var detail = Ui.Card(Ui.Stack(title, Html.Block(account.PlanContent, 12, "Muted", 1.6, 0)));
            detail.VerticalAlignment = VerticalAlignment.Top;
            // Removing before adding keeps exactly one handler across repeated renders.
            Body.SizeChanged -= OnBodySize;
            Body.SizeChanged += OnBodySize;
            // Before the first layout, Body.ActualWidth is 0, so the width is estimated from the
            // shell. For example, a 1000-wide shell gives 788, which is at least 760, so two
            // columns are used.
            if ((Body.ActualWidth > 0 ? Body.ActualWidth : Shell.ActualWidth - 212) >= TwoColumns)
            {
                var columns = new Grid();
                columns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                // The plan details take a fixed 340-wide right column, and the left column takes
                // the rest.
                columns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(340) });
                detail.Margin = new Thickness(16, 0, 0, 0);
                Grid.SetColumn(detail, 1);
                columns.Children.Add(left);
                columns.Children.Add(detail);
                Body.Children.Add(columns);
                return;
            }
            // In the narrow layout the tagged usage card moves above the plan details, which are
            // followed by the rest of the left panel.
            if (left.Children.Count > 0 && left.Children[0] is FrameworkElement first && (first.Tag as string) == "plan")
            {
                left.Children.RemoveAt(0);
                Body.Children.Add(first);
            }
            detail.Margin = new Thickness(0, 0, 0, 16);
            Body.Children.Add(detail);
            Body.Children.Add(left);
        }

        private void OnBodySize(object sender, SizeChangedEventArgs e)
        {
            // Re-renders only when the width crosses the threshold. Going from 800 to 780 does
            // nothing; going from 780 to 740 rebuilds.
            if (e.WidthChanged && (e.PreviousSize.Width >= TwoColumns) != (e.NewSize.Width >= TwoColumns)) Render();
        }

        /// <summary>
        /// Divides by 2^30 and keeps two decimals. For example, 1610612736 bytes gives "1.50".
        /// </summary>
        internal static string Gigabytes(long bytes) { return (bytes / 1073741824.0).ToString("0.00"); }
    }
}
