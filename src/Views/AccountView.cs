/*
 * Builds the account page: a header with a support button, a summary card, and two bordered groups
 * of row buttons that push sub-pages, open dialogs, or run the reset and logout actions. The
 * constructor lays out only the static parts. The summary card stays empty until Refresh reads
 * shell.Account, shell.AccountError and shell.PendingOrder. Reset and logout run inside confirm
 * dialogs, and their core calls pass through Guard, which sends an expired login to the login
 * page.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Calralio.I18n;

namespace Calralio.Views
{
    /// <summary>我的账户：账户概要，以及余额、订单、工单、邀请、流量、礼品卡、密码、订阅与退出的入口。</summary>
    public class AccountView : UserControl, IPage
    {
        private readonly MainWindow shell;
        private readonly Border summary;
        /// <summary>
        /// Kept as a field because it is the only row hint that Refresh rewrites; the other hints
        /// are fixed at construction.
        /// </summary>
        private readonly TextBlock ordersHint = Ui.Muted("", 12, false);

        public AccountView(MainWindow shell)
        {
            this.shell = shell;
            var header = new DockPanel { Margin = new Thickness(0, 0, 0, 16) };
            var support = Ui.SupportButton(shell);
            // The support button is docked right and added before the title, because a DockPanel
            // lets its last child fill the remaining space.
            DockPanel.SetDock(support, Dock.Right);
            header.Children.Add(support);
            header.Children.Add(new TextBlock { Text = L.T("我的账户"), Style = (Style)FindResource("H1") });
            summary = Ui.Card(null);

            var stack = Ui.Stack(header, summary,
                Heading(L.T("订单与支付")),
                Group(Row("IconWallet", L.T("账户余额"), Ui.Muted(L.T("购买套餐时自动抵扣"), 12, false), () => shell.Push(new BalanceView(shell))),
                      Row("IconFile", L.T("我的订单"), ordersHint, () => shell.Push(new OrdersView(shell))),
                      Row("IconCheck", L.T("礼品卡兑换"), Ui.Muted(L.T("兑换套餐、流量、余额等权益"), 12, false), () => GiftCardView.Open(shell))),
                Heading(L.T("账号与服务")),
                Group(Row("IconActivity", L.T("流量用量"), Ui.Muted(L.T("随时查看用量，提前安排续费"), 12, false), () => shell.Push(new TrafficView(shell))),
                      Row("IconUser", L.T("邀请奖励"), Ui.Muted(L.T("邀请好友，查看奖励明细"), 12, false), () => shell.Push(new InviteView(shell))),
                      Row("IconHeadset", L.T("我的工单"), Ui.Muted(L.T("问题与进度，都在这里跟进"), 12, false), () => shell.Push(new TicketsView(shell))),
                      Row("IconShield", L.T("修改密码"), Ui.Muted(L.T("定期更新密码，保护账户安全"), 12, false), () => shell.ShowDialog(new ChangePasswordDialog(shell))),
                      Row("IconRefresh", L.T("重置订阅链接"), null, ResetSubscription),
                      Row("IconClose", L.T("退出登录"), Ui.Muted(L.T("断开当前连接并返回登录页面"), 12, false), Logout)));
            stack.Margin = new Thickness(24, 16, 24, 24);
            Content = new ScrollViewer { Style = (Style)FindResource("PageScroll"), Content = stack };
        }

        public void Refresh()
        {
            ordersHint.Text = shell.PendingOrder != null ? L.T("有 1 笔待支付") : L.T("查看购买记录，或继续完成未支付订单");
            // This is a resource reference rather than a fixed brush, so the colour follows the
            // Danger and Muted brushes when the theme is applied again.
            ordersHint.SetResourceReference(TextBlock.ForegroundProperty, shell.PendingOrder != null ? "Danger" : "Muted");
            var a = shell.Account;
            // With no account yet, the card shows a loading text while AccountError is null, or
            // the error with a retry link that calls LoadAccount(true).
            if (a == null)
            {
                summary.Child = shell.AccountError == null ? Ui.Muted(L.T("正在加载…"))
                    : (UIElement)Ui.Stack(Ui.Text(L.T("加载失败"), 15, "Text", FontWeights.SemiBold), Ui.Muted(shell.AccountError),
                        Ui.Link(L.T("重试"), (s, e) => shell.LoadAccount(true)));
                return;
            }
            var plan = Ui.Text("", 13, "Muted");
            if (a.HasPlan) Html.Inline(plan, a.PlanName);
            else plan.Text = L.T("尚未开通套餐");
            var lines = Ui.Stack(Ui.Text(a.Email ?? "", 16, "Text", FontWeights.SemiBold), plan);
            plan.Margin = new Thickness(0, 6, 0, 0);
            // Expiry appears only with a plan; an ExpiredAt of zero or less shows the long-term
            // text instead of a date.
            if (a.HasPlan) lines.Children.Add(Ui.Muted(L.T("到期时间") + "  " + (a.ExpiredAt > 0 ? Format.Date(a.ExpiredAt) : L.T("长期有效")), 12, false));
            var balance = Ui.Stack(Ui.Muted(L.T("可用余额"), 12, false), Ui.Text(Format.Money(a.Balance), 18, "Text", FontWeights.SemiBold));
            balance.HorizontalAlignment = HorizontalAlignment.Right;
            var row = new DockPanel();
            DockPanel.SetDock(balance, Dock.Right);
            row.Children.Add(balance);
            row.Children.Add(lines);
            summary.Child = row;
        }

        private static TextBlock Heading(string text)
            => new TextBlock { Text = text, Style = (Style)Application.Current.FindResource("SectionHeading"), Margin = new Thickness(2, 22, 0, 10) };

        private static Border Group(params UIElement[] rows)
        {
            var box = new StackPanel();
            foreach (var r in rows)
            {
                // A divider goes before every row but the first, so three rows become row,
                // divider, row, divider, row.
                if (box.Children.Count > 0) box.Children.Add(Ui.Divider(0, 0));
                box.Children.Add(r);
            }
            var b = new Border { CornerRadius = new CornerRadius(12), BorderThickness = new Thickness(1), Child = box, ClipToBounds = true };
            b.SetResourceReference(Border.BorderBrushProperty, "Border");
            b.SetResourceReference(Border.BackgroundProperty, "Surface");
            return b;
        }

        private static Button Row(string icon, string title, TextBlock hint, Action click)
        {
            // The chevron is docked right and the icon left before the title stack is added, which
            // leaves the text to fill the middle; hint may be null, as for the reset row.
            var line = new DockPanel();
            var chevron = Ui.Icon("IconChevronRight", 14, "Faint");
            DockPanel.SetDock(chevron, Dock.Right);
            line.Children.Add(chevron);
            var ic = Ui.Icon(icon, 18, "Text");
            ic.Margin = new Thickness(0, 0, 14, 0);
            ic.VerticalAlignment = VerticalAlignment.Center;
            DockPanel.SetDock(ic, Dock.Left);
            line.Children.Add(ic);
            line.Children.Add(Ui.Stack(Ui.Text(title, 14, "Text", FontWeights.Medium), hint));
            var b = new Button { Style = (Style)Application.Current.FindResource("RowButton"), Content = line,
                Padding = new Thickness(18, 12, 18, 12), MinHeight = 50 };
            b.Click += (s, e) => click();
            return b;
        }

        private void ResetSubscription()
        {
            // Only a loaded account without a plan stops here with a toast; while the account is
            // still null, the confirm dialog opens anyway.
            if (shell.Account != null && !shell.Account.HasPlan) { shell.ShowToast(L.T("尚未开通套餐，无需重置订阅链接")); return; }
            shell.ShowDialog(new ConfirmDialog(shell, L.T("重置订阅链接？"),
                L.T("重置后旧的订阅链接立即失效，其他设备上的客户端需要重新导入。本机会自动获取新节点。"), L.T("确认重置"), async () =>
                {
                    // If the reset throws, the exception leaves Guard and the node update is
                    // skipped; the success toast also needs UpdateNodesAsync to return true.
                    await Guard(shell.Core.ResetSubscriptionAsync);
                    if (await shell.UpdateNodesAsync()) shell.ShowToast(L.T("订阅链接已重置，节点已更新"));
                }));
        }

        private void Logout()
        {
            shell.ShowDialog(new ConfirmDialog(shell, L.T("退出登录？"), L.T("将断开当前连接并清除本机的节点信息。"), L.T("退出登录"), async () =>
            {
                // Disconnects first, and only when connected, then logs out; the login page and
                // toast come only after LogoutAsync returns without throwing.
                if (shell.Connected) await shell.Core.DisconnectAsync();
                await Guard(shell.Core.LogoutAsync);
                shell.ShowAuth(expired: false);
                shell.ShowToast(L.T("已退出登录"));
            }));
        }

        /// <summary>登录已失效时转去登录页，其余错误留给确认框显示。</summary>
        private async Task Guard(Func<Task> call)
        {
            // An auth failure opens the login page and is still rethrown, so the caller's
            // remaining steps do not run; every other exception passes through untouched.
            try { await call(); }
            catch (Core.CoreException e) when (e.Kind == "auth") { shell.ShowAuth(); throw; }
        }
    }
}
