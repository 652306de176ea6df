/*
 * Shows the store page: it loads the provider's plans through the shell's Fetch under the key
 * "plans" with a ten-minute span, and draws them as cards in a responsive grid. Refresh starts a
 * load at most once per page show. Load passes Fetch a callback that stores each list it gets and
 * redraws. Render rebuilds the whole body from the plans and error fields. Each card shows the
 * price of the plan's first buyable period, a few facts and a buy button that pushes a
 * CheckoutView, and a details link opens the plan's HTML content in a dialog.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Calralio.Controls;
using Calralio.Core;
using Calralio.I18n;

namespace Calralio.Views
{
    /// <summary>商店：服务商上架的套餐，点选后进入下单。</summary>
    public class StoreView : UserControl, IPage
    {
        private readonly MainWindow shell;
        private readonly StackPanel body = new StackPanel();
        /// <summary>
        /// Null until a list arrives. Render reads null as still loading when error is null, and as
        /// failed otherwise.
        /// </summary>
        private StorePlan[] plans;
        private string error;
        private int shownAt = -1;

        public StoreView(MainWindow shell)
        {
            this.shell = shell;
            var header = new DockPanel { Margin = new Thickness(0, 0, 0, 16) };
            var support = Ui.SupportButton(shell);
            DockPanel.SetDock(support, Dock.Right);
            header.Children.Add(support);
            header.Children.Add(Ui.Stack(new TextBlock { Text = L.T("商店"), Style = (Style)FindResource("H1") },
                Ui.Muted(L.T("选一个适合你的套餐，即可开始连接。"))));
            var stack = Ui.Stack(header, body);
            stack.Margin = new Thickness(24, 16, 24, 24);
            Content = new ScrollViewer { Style = (Style)FindResource("PageScroll"), Content = stack };
        }

        /// <summary>套餐标价所用的周期（下单页默认选中它）；重置流量不算，没有可买的周期时为 null。</summary>
        public static PlanPeriod FromPrice(StorePlan plan)
            => plan?.Periods?.FirstOrDefault(p => p != null && p.Key != "reset_price");

        public void Refresh()
        {
            // shownAt starts at -1, so the first call always loads. Later calls reload only after
            // the shell's PageShows count has changed.
            if (shownAt == shell.PageShows) return;
            shownAt = shell.PageShows;
            Load();
        }

        private async void Load(bool force = false)
        {
            try
            {
                await shell.Fetch("plans", TimeSpan.FromMinutes(10), shell.Core.CachedPlansAsync,
                    async () => await shell.Core.PlansAsync() ?? new StorePlan[0],
                    v => { plans = v; Render(); }, force);
                // Cleared only on success. When a failure comes after a list is already shown,
                // error stays null, so the old cards stay on screen instead of the failure panel.
                error = null;
            }
            catch (CoreException e) when (e.Kind == "auth") { shell.ShowAuth(); return; }
            catch (Exception e) { if (plans == null) error = e.Message; }
            // An auth failure returns above without redrawing, because the sign-in page takes
            // over.
            Render();
        }

        private void Render()
        {
            body.Children.Clear();
            if (plans == null)
            {
                body.Children.Add(error == null
                    ? Ui.Empty("IconGrid", L.T("正在加载套餐…"), L.T("请稍候。"))
                    : Ui.Empty("IconAlert", L.T("套餐加载失败"), error, L.T("重试"), () => Load(true)));
                return;
            }
            // Hidden plans are dropped unless they are the account's current plan, so a user on a
            // hidden plan still sees its card.
            var shown = plans.Where(p => p != null && (!p.Hidden || p.Current)).ToList();
            if (shown.Count == 0)
            {
                body.Children.Add(Ui.Empty("IconGrid", L.T("暂无可购买的套餐"), L.T("服务商还没有上架套餐。")));
                return;
            }
            var grid = new ResponsiveGrid { MinItemWidth = 260 };
            foreach (var p in shown) grid.Children.Add(Tile(p));
            body.Children.Add(grid);
            var account = shell.Account;
            // A null account makes both tests false, because the lifted comparison null > 0 is
            // false. The note then ends up empty.
            var note = Ui.Muted(account?.HasPlan == true ? L.T("旧套餐剩余价值是否折抵由服务商在下单时计算。")
                : account?.Balance > 0 ? L.T("余额会在下单时自动抵扣") : "", 12, true);
            note.Margin = new Thickness(2, 0, 0, 0);
            // An empty note is left out, so no blank line is added under the grid.
            if (note.Text.Length > 0) body.Children.Add(note);
        }

        private FrameworkElement Tile(StorePlan p)
        {
            // With no buyable period the card shows a dash with no period label, and the button
            // stays disabled.
            var price = FromPrice(p);
            var head = new DockPanel();
            if (p.Current)
            {
                var chip = Ui.Chip(L.T("当前套餐"));
                DockPanel.SetDock(chip, Dock.Right);
                head.Children.Add(chip);
            }
            var name = Ui.Text("", 16, "Text", FontWeights.SemiBold);
            Html.Inline(name, p.Name);
            head.Children.Add(name);

            var amount = Ui.Row(Ui.Text(price == null ? "—" : Format.Price(price.Amount), 24, "Text", FontWeights.SemiBold),
                price == null ? null : Ui.Muted(" / " + L.T(price.Label), 12, false));
            amount.Margin = new Thickness(0, 10, 0, 10);

            var facts = Ui.Stack();
            if (p.TrafficGb > 0) facts.Children.Add(Ui.Muted(L.T("流量 %s GB", p.TrafficGb), 12, false));
            if (p.Devices > 0) facts.Children.Add(Ui.Muted(L.T("同时在线 %d 台设备", p.Devices), 12, false));
            // At most four features are listed, which keeps the cards of similar height; any
            // further features appear only in the details dialog.
            foreach (var f in (p.Features ?? new string[0]).Take(4)) facts.Children.Add(Ui.Muted(f, 12, false));
            foreach (FrameworkElement f in facts.Children) f.Margin = new Thickness(0, 0, 0, 6);

            // A card can be bought only when it is not sold out, has a price, and is either not
            // current or renewable. For example, a current plan with Renew false gets the
            // not-renewable label and a disabled button. The click handler can therefore only fire
            // when open is true.
            var open = !p.SoldOut && price != null && (!p.Current || p.Renew);
            var buy = Ui.Primary(p.SoldOut ? L.T("已售罄") : price == null ? L.T("暂不可购买")
                : !p.Current ? (shell.Account?.HasPlan == true ? L.T("更换套餐") : L.T("选购套餐"))
                : p.Renew ? L.T("续费") : L.T("不可续费"), (s, e) => shell.Push(new CheckoutView(shell, p)));
            buy.IsEnabled = open;
            buy.Margin = new Thickness(0, 10, 0, 0);
            var card = Ui.Stack(head, amount, facts, buy);
            if (!string.IsNullOrWhiteSpace(p.Content))
            {
                var more = Ui.Link(L.T("查看套餐详情"), (s, e) => Details(p));
                more.HorizontalAlignment = HorizontalAlignment.Left;
                more.Margin = new Thickness(0, 8, 0, 0);
                card.Children.Add(more);
            }
            var tile = Ui.Card(card);
            tile.Margin = new Thickness(0, 0, 14, 14);
            return tile;
        }

        private void Details(StorePlan p)
        {
            var close = new Button { Style = (Style)FindResource("IconButton"), Content = Ui.Icon("IconClose", 14, "Muted"), ToolTip = L.T("关闭") };
            close.Click += (s, e) => shell.CloseDialog();
            var top = new DockPanel { Margin = new Thickness(0, 0, 0, 12) };
            DockPanel.SetDock(close, Dock.Right);
            top.Children.Add(close);
            var title = DialogParts.Title("");
            title.Margin = new Thickness(0);
            // A plan without a name still gets a title, namely the generic details label.
            Html.Inline(title, string.IsNullOrEmpty(p.Name) ? L.T("套餐详情") : p.Name);
            top.Children.Add(title);
            var text = new ScrollViewer { Style = (Style)FindResource("PageScroll"), MaxHeight = 420, Content = Html.Block(p.Content, 13) };
            shell.ShowDialog(Ui.Stack(top, text), 480);
        }
    }
}
