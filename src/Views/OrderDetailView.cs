/*
 * Shows the purchase history and the details of a single order. OrdersView gets the list through
 * Shell.Fetch, from the cache unless `fresh` is set, filters it by the selected tab and rebuilds
 * its cards on every change. OrderDetail shows one order, either inside a dialog (when a `closed`
 * callback is given) or full width through OrderDetailView. Both views re-fetch every 10 seconds
 * while an order is pending or in status 1; each tick stops the timer, and the timer starts again
 * only after the load finishes. Both call AfterPlanChange when an unpaid order turns paid and its
 * Period is not "deposit". LogoShape tests whether the pixels near an image's corners are opaque.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using static Calralio.I18n.L;
using Calralio.Controls;
using Calralio.Core;

namespace Calralio.Views
{
    /// <summary>
    /// Samples four points, each inset from a corner by `edge` (width / 50, at least 1), and
    /// reports not opaque if any alpha is below 240. For example, a 200×100 image gives edge 4 and
    /// samples (4,4), (195,4), (4,95) and (195,95). The vertical inset also uses the width.
    /// </summary>
    internal static class LogoShape
    {
        public static bool Opaque(Bitmap bmp)
        {
            // A missing image counts as opaque.
            if (bmp == null) return true;
            var edge = Math.Max(1, bmp.Width / 50);
            foreach (var (x, y) in new[] { (edge, edge), (bmp.Width - 1 - edge, edge), (edge, bmp.Height - 1 - edge), (bmp.Width - 1 - edge, bmp.Height - 1 - edge) })
                if (bmp.GetPixel(x, y).A < 240) return false;
            return true;
        }

        /// <summary>
        /// Performs the same corner test on a WPF image source.
        /// </summary>
        public static bool Opaque(BitmapSource src)
        {
            if (src == null) return true;
            try
            {
                // Converting to Bgra32 fixes the byte order as B, G, R, A, so px[3] is always the
                // alpha whatever the source format was.
                var bgra = new FormatConvertedBitmap(src, PixelFormats.Bgra32, null, 0);
                var w = bgra.PixelWidth;
                var h = bgra.PixelHeight;
                var edge = Math.Max(1, w / 50);
                var px = new byte[4];
                foreach (var (x, y) in new[] { (edge, edge), (w - 1 - edge, edge), (edge, h - 1 - edge), (w - 1 - edge, h - 1 - edge) })
                {
                    // Copies one pixel, so the stride is 4 bytes. Any failure falls through to the
                    // catch and counts as opaque.
                    bgra.CopyPixels(new Int32Rect(x, y, 1, 1), px, 4, 0);
                    if (px[3] < 240) return false;
                }
                return true;
            }
            catch (Exception) { return true; }
        }
    }
    /// <summary>The order history.</summary>
    public class OrdersView : SubPage
    {
        /// <summary>
        /// Runs only while an order is waiting. Its Tick handler and Load take turns, so it is
        /// never left running during a fetch.
        /// </summary>
        private readonly DispatcherTimer poll = new DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
        private Order[] orders;
        private string error;
        /// <summary>
        /// Must match a key built in Render: "all", "pending", "paid" or "closed".
        /// </summary>
        private string tab = "all";
        /// <summary>
        /// Counts poll ticks. Load stops re-arming once this exceeds 180, which is roughly 30
        /// minutes at 10 seconds per tick. Shown resets it to 0.
        /// </summary>
        private int tries;
        /// <summary>
        /// When true, Fetch gets no cached loader, so the first paint waits for the live list.
        /// </summary>
        private readonly bool fresh;

        public OrdersView(MainWindow shell, bool fresh = false)
            : base(shell, T("我的订单"), T("查看购买记录，或继续完成未支付订单"))
        {
            this.fresh = fresh;
            poll.Tick += delegate
            {
                tries++;
                poll.Stop();   // Load starts it again, so a slow reply is not polled twice
                Load(force: true);
            };
            Unloaded += delegate { poll.Stop(); };
            // Paints the loading state at once, before the first fetch returns.
            Render();
            Load();
        }

        /// <summary>
        /// True while any order still needs payment or is in status 1. A null list counts as false.
        /// </summary>
        private bool Waiting => orders?.Any(o => o.Pending || o.Status == 1) == true;

        /// <summary>
        /// The Fetch callback stores the list and repaints. `force` comes only from the poll tick,
        /// which needs a live reply rather than the 5-minute cached entry. A null reply from the
        /// server becomes an empty array, so `orders` reads as loaded rather than as still loading.
        /// </summary>
        private async void Load(bool force = false)
        {
            // Snapshot of the previous list, compared afterwards to detect an order that has just
            // been paid.
            var before = orders;
            try
            {
                await Shell.Fetch("orders", TimeSpan.FromMinutes(5), fresh ? null : new Func<Task<Order[]>>(Shell.Core.CachedOrdersAsync),
                    async () => await Shell.Core.OrdersAsync() ?? new Order[0],
                    v => { orders = v; Render(); }, force);
                // Any success clears an earlier error.
                error = null;
            }
            catch (CoreException e) when (e.Kind == "auth") { Shell.ShowAuth(); return; }
            catch (Exception e) { if (orders == null) error = e.Message; }
            // A pending order just marked paid means the plan activated.
            if (before != null && orders != null && orders.Any(o => o.Paid && o.Period != "deposit"
                && before.Any(b => b.TradeNo == o.TradeNo && !b.Paid)))
                Shell.AfterPlanChange();
            // Polling resumes only while the page is on screen. An auth failure returns before
            // this line, so the timer stays stopped.
            if (Waiting && IsLoaded && tries <= 180) poll.Start(); else poll.Stop();
            Render();
        }

        public override void Refresh()
        {
            // Repaints only; it does not fetch. Before the first result, nothing is redrawn.
            if (orders != null || error != null) Render();
        }

        /// <summary>
        /// Each time the page reappears it gets a new 180-tick polling budget and reloads.
        /// </summary>
        public override void Shown() { tries = 0; Load(); }

        /// <summary>
        /// Rebuilds the whole body every time, tab bar included, so each change of tab or data only
        /// has to call this method.
        /// </summary>
        private void Render()
        {
            Body.Children.Clear();
            var bar = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal,
                Margin = new Thickness(0, 0, 0, 14) };
            // The pending count is shown in that tab's label, for example "· 2". The label is
            // plain when the count is 0.
            var pending = orders?.Count(o => o.Pending) ?? 0;
            foreach (var (key, label) in new[] { ("all", T("全部")),
                ("pending", pending > 0 ? T("待支付 · %d", pending) : T("待支付")),
                ("paid", T("已付款")), ("closed", T("已关闭")) })
            {
                var b = new RadioButton { Style = (Style)FindResource("Segment"), Content = label,
                    IsChecked = tab == key, GroupName = "orders-tab",
                    Width = double.NaN, Padding = new Thickness(14, 0, 14, 0) }; // automatic Width + padding
                // The handler is attached after IsChecked is set, so the already selected tab does
                // not fire it and set off a Render loop.
                b.Checked += delegate { tab = key; Render(); };
                bar.Children.Add(b);
            }
            var host = new Border { Style = (Style)FindResource("SegmentHost"), Child = bar,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                Margin = new Thickness(0, 0, 0, 14) };
            // The host border supplies the bottom spacing, so the bar's own margin is cleared.
            bar.Margin = new Thickness(0);
            Body.Children.Add(host);

            // With no list yet, shows either the loading placeholder or the error with a retry.
            // The error is only set when the first load failed.
            if (orders == null)
            {
                Body.Children.Add(error == null
                    ? Ui.Empty("IconFile", T("正在加载订单…"), T("请稍候。"))
                    : Ui.Empty("IconAlert", T("订单加载失败"), error, T("重试"), () => Load()));
                return;
            }
            // An order can appear under more than one tab. "closed" means Status 2, and the
            // Pending and Paid flags drive their own tabs.
            var shown = orders.Where(o => (tab == "all") || (tab == "pending" && o.Pending)
                || (tab == "paid" && o.Paid) || (tab == "closed" && o.Status == 2)).ToList();
            if (shown.Count == 0)
            {
                Body.Children.Add(Ui.Empty("IconFile", T("暂无订单"), T("购买套餐后，订单会显示在这里。")));
                return;
            }
            var grid = new ResponsiveGrid { MinItemWidth = 300 };
            foreach (var o in shown) grid.Children.Add(Row(o));
            Body.Children.Add(grid);
        }

        /// <summary>
        /// Builds one order card. The upper half opens the detail dialog; the lower half shows the
        /// amount and one action.
        /// </summary>
        private FrameworkElement Row(Order o)
        {
            var head = new DockPanel();
            var time = Ui.Muted(Format.Short(o.CreatedAt));
            DockPanel.SetDock(time, Dock.Right);
            head.Children.Add(time);
            // Colour precedence: a pending order is red, otherwise a paid one is green, otherwise
            // muted.
            var chip = Ui.Chip(Ui.OrderStatusText(o.Status), o.Pending ? "Danger" : o.Paid ? "Good" : "Muted");
            head.Children.Add(chip);

            var title = Ui.Text(Html.Plain(o.Title), 15, "Text", FontWeights.SemiBold);
            title.Margin = new Thickness(0, 12, 0, 4);
            var trade = Ui.Muted(o.TradeNo);

            var content = new Button { Style = (Style)FindResource("RowButton"),
                Content = Ui.Stack(head, title, trade), Padding = new Thickness(20, 18, 20, 10) };
            // The dialog calls this callback when it unloads, so the list reloads after the dialog
            // is closed.
            content.Click += delegate { OrderDetail.Open(Shell, o, () => Load()); };

            var actions = new DockPanel { Margin = new Thickness(20, 4, 20, 14) };
            if (o.Pending)
            {
                // Pending orders go straight to the cashier. All other orders get a details link
                // in that slot.
                var pay = Ui.Primary(T("继续支付"), (s, e) => Shell.Push(new CashierView(Shell, o.TradeNo)));
                pay.Height = 32;
                DockPanel.SetDock(pay, Dock.Right);
                actions.Children.Add(pay);
            }
            else
            {
                var details = Ui.Link(T("详情") + " ›", (s, e) => OrderDetail.Open(Shell, o, () => Load()));
                DockPanel.SetDock(details, Dock.Right);
                actions.Children.Add(details);
            }
            // Adds the balance deduction back onto Total, matching the "order amount" the detail
            // view shows for orders that are not pending.
            var amount = Ui.Text(Format.Money(o.Total + o.Balance), 18, "Text", FontWeights.SemiBold);
            actions.Children.Add(amount);

            var item = new Border { Style = (Style)FindResource("Card"),
                Child = Ui.Stack(content, actions), Margin = new Thickness(0, 0, 14, 14) };
            // Keeps the button's hover background inside the card.
            item.ClipToBounds = true;
            return item;
        }
    }

    /// <summary>An order full-width; a dialog over the shell elsewhere.</summary>
    public class OrderDetailView : SubPage
    {
        /// <summary>
        /// Passes a null callback, so the body runs in page mode: no close button and no dialog
        /// calls.
        /// </summary>
        public OrderDetailView(MainWindow shell, string tradeNo)
            : base(shell, T("订单详情"), null)
        {
            var host = new OrderDetail(shell, tradeNo, null) { MaxWidth = 560,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
            Body.Children.Add(host);
        }
    }

    /// <summary>The order body, shared by the full page and the dialog.</summary>
    public class OrderDetail : System.Windows.Controls.StackPanel
    {
        private readonly MainWindow shell;
        private readonly string tradeNo;
        private readonly Action closed;
        /// <summary>
        /// Set when a `closed` callback exists. It selects dialog chrome and how auth failures and
        /// payment navigate.
        /// </summary>
        private readonly bool dialog;
        private readonly DispatcherTimer poll = new DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
        private Order order;
        private string error;
        private int tries;

        /// <summary>
        /// Opens an order in a dialog. The known order is painted at once; it is only re-fetched
        /// while it is still pending or being activated.
        /// </summary>
        public static void Open(MainWindow shell, Order known, Action closed)
        {
            // A null callback is replaced by a no-op, so a body opened here is always in dialog
            // mode. It is 480 wide.
            shell.ShowDialog(new OrderDetail(shell, known.TradeNo, closed ?? delegate { }, known), 480);
        }

        public OrderDetail(MainWindow shell, string tradeNo, Action closed, Order known = null)
        {
            this.shell = shell;
            this.tradeNo = tradeNo;
            this.closed = closed;
            dialog = closed != null;
            order = known;
            // Follows the same stop-then-load pattern as the list, so a slow reply is not polled
            // twice.
            poll.Tick += delegate { tries++; poll.Stop(); Load(); };
            // Notifies the opener when the dialog goes away. In page mode `closed` is null.
            Unloaded += delegate { poll.Stop(); closed?.Invoke(); };
            // Load cannot start the timer before the control is loaded (IsLoaded is false), so a
            // known waiting order begins polling here instead.
            Loaded += delegate { if (order != null && (order.Pending || order.Status == 1)) poll.Start(); };
            Render();
            // A known order that is paid or closed is shown as given and never fetched.
            if (order == null || order.Pending || order.Status == 1) Load();
        }

        private async void Load()
        {
            var before = order;
            try
            {
                // On failure `order` keeps its previous value, and Render shows the error only
                // when there is no order at all.
                order = await shell.Core.OrderAsync(tradeNo);
                error = null;
            }
            catch (CoreException e) when (e.Kind == "auth")
            {
                // The dialog is closed first so the auth screen is not left underneath it.
                if (dialog) shell.CloseDialog();
                shell.ShowAuth();
                return;
            }
            catch (Exception e) { error = e.Message; }
            // A pending order just marked paid means the plan activated.
            if (before != null && order != null && !before.Paid && order.Paid
                && order.Period != "deposit")
                shell.AfterPlanChange();
            // The list's badges are stale as soon as an order is paid or closed here.
            if (before != null && order != null && before.Status != order.Status)
                shell.Forget("orders");
            // Polling has the same condition and the same 180-tick limit as the list view.
            if (order != null && (order.Pending || order.Status == 1) && IsLoaded && tries <= 180) poll.Start();
            else poll.Stop();
            Render();
        }

        private void Render()
        {
            // Like the list, the whole panel is rebuilt on every render.
            Children.Clear();
            if (dialog)
            {
                var close = new Button { Style = (Style)FindResource("IconButton"),
                    Content = Ui.Icon("IconClose", 14, "Muted"), ToolTip = T("关闭"),
                    VerticalAlignment = System.Windows.VerticalAlignment.Top };
                close.Click += delegate { shell.CloseDialog(); };
                var top = new DockPanel { Margin = new Thickness(0, 0, 0, 12) };
                DockPanel.SetDock(close, Dock.Right);
                top.Children.Add(close);
                var title = DialogParts.Title(T("订单详情")); title.Margin = new Thickness(0);
                title.VerticalAlignment = System.Windows.VerticalAlignment.Center;
                top.Children.Add(title);
                Children.Add(top);
            }
            if (order == null)
            {
                Children.Add(error != null
                    ? Ui.Empty("IconAlert", T("订单加载失败"), error, T("重试"), () => Load())
                    : (UIElement)Ui.Muted(T("正在加载订单…"), 12, true));
                return;
            }
            var o = order;
            var head = new DockPanel { Margin = new Thickness(0, 0, 0, 16) };
            // A pending order shows what is still owed (Total). Any other order shows Total plus
            // the balance deduction.
            var amount = Ui.Stack(Ui.Muted(o.Pending ? T("应付金额") : T("订单金额"), 12, true),
                Ui.Text(Format.Money(o.Pending ? o.Total : o.Total + o.Balance), 28, "Text", FontWeights.SemiBold));
            ((System.Windows.Controls.TextBlock)amount.Children[0]).HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
            DockPanel.SetDock(amount, Dock.Right);
            head.Children.Add(amount);
            var left = Ui.Stack(Ui.Chip(Ui.OrderStatusText(o.Status), o.Pending ? "Danger" : o.Paid ? "Good" : "Muted"),
                Ui.Text(Html.Plain(o.Title), 15, "Text", FontWeights.SemiBold, wrap: true));
            ((FrameworkElement)left.Children[1]).Margin = new Thickness(0, 10, 12, 0);
            // Status 1 gets an extra line saying that payment arrived and the plan is being
            // activated.
            if (o.Status == 1)
                left.Children.Add(Ui.Muted(T("付款已收到，正在开通套餐…"), 12, true));
            head.Children.Add(left);

            var details = Ui.Stack(head, Ui.Divider(0, 14));
            details.Children.Add(Ui.KeyValue(T("订单编号"), o.TradeNo, "Text", 13));
            details.Children.Add(Ui.KeyValue(T("创建时间"), Format.DateTime(o.CreatedAt), "Text", 13));
            if (!string.IsNullOrEmpty(o.PeriodLabel)) details.Children.Add(Ui.KeyValue(T("付款周期"), T(o.PeriodLabel), "Text", 13));
            if (o.Discount > 0) details.Children.Add(Ui.KeyValue(T("优惠抵扣"), "− " + Format.Money(o.Discount), "Good", 13));
            if (o.Balance > 0) details.Children.Add(Ui.KeyValue(T("余额抵扣"), "− " + Format.Money(o.Balance), "Good", 13));
            if (o.Surplus > 0) details.Children.Add(Ui.KeyValue(T("旧套餐折抵"), "− " + Format.Money(o.Surplus), "Good", 13));
            if (o.Handling > 0) details.Children.Add(Ui.KeyValue(T("手续费"), Format.Money(o.Handling), "Text", 13));
            if (o.Refund > 0) details.Children.Add(Ui.KeyValue(T("已退款"), Format.Money(o.Refund), "Text", 13));
            // Closed orders (Status 2) show no paid or owed total.
            if (o.Status != 2) details.Children.Add(Ui.KeyValue(
                o.Pending ? T("待支付") : T("实付"), Format.Money(o.Total), "Text", 14, FontWeights.SemiBold));
            if (o.Pending)
            {
                var row = new DockPanel { Margin = new Thickness(0, 12, 0, 0) };
                var pay = Ui.Primary(T("继续支付"), (s, e) =>
                {
                    var cashier = new CashierView(shell, tradeNo);
                    // A dialog is closed before the cashier is pushed. The full page is replaced,
                    // so going back does not return to a stale pending view.
                    if (dialog) { shell.CloseDialog(); shell.Push(cashier); }
                    else shell.Replace(cashier);
                });
                pay.Height = 42; pay.MinWidth = 140;
                DockPanel.SetDock(pay, Dock.Right);
                row.Children.Add(pay);
                // After a cancel, the cached list is dropped, the account is refreshed and this
                // order reloads. Any failure is only shown as a toast.
                var cancel = Ui.Secondary(T("取消订单"), async (s, e) =>
                {
                    try
                    {
                        await shell.Core.CancelOrderAsync(tradeNo);
                        shell.Forget("orders");
                        shell.ShowToast(T("订单已取消"));
                        shell.LoadAccount(force: true);
                        Load();
                    }
                    catch (Exception ex) { shell.ShowToast(ex.Message); }
                });
                cancel.Height = 42; cancel.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
                row.Children.Add(cancel);
                details.Children.Add(row);
            }
            // A dialog already has its own frame, so the card wrapper is used only on the full
            // page.
            if (dialog) Children.Add(details);
            else Children.Add(Ui.Card(details, 24, 22));
        }
    }
}
