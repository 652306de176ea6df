/*
 * Renders the connection page entirely from state held on the main window shell and sends every
 * user action back to it through shell methods. Refresh is the one entry point: it raises the
 * applying flag while RefreshStatus, RefreshPlan and RefreshNodes rewrite the controls, so that
 * checking the mode radio buttons from code does not echo back into ApplyChoiceAsync. RefreshNodes
 * shows either an empty-state panel or a two-column grid of node buttons, and rebuilds the grid
 * only when a signature string changes. Beyond that signature, the view keeps only the dismissed
 * banner values and the usage meter ratio.
 */
using Calralio.Controls;
using Calralio.I18n;
using Calralio.Core;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Calralio.Views;

/// <summary>连接页：电源按钮、模式、实时上下行速率、套餐用量、节点表格。</summary>
public partial class ConnectView : UserControl, IPage
{
    private const string Auto = ""; // 与 SelectedNode 对齐

    /// <summary>
    /// Owner of all state read here and the target of every action; the view never changes
    /// connection or account state itself.
    /// </summary>
    private readonly MainWindow shell;
    /// <summary>
    /// True only while Refresh runs; Mode_Checked reads it to tell code-driven checks from user
    /// clicks.
    /// </summary>
    private bool applying;
    /// <summary>
    /// Signature of the node grid as last built; an empty value forces the next non-empty refresh
    /// to rebuild.
    /// </summary>
    private string shownNodes = "";

    public ConnectView(MainWindow shell)
    {
        InitializeComponent();
        this.shell = shell;
    }

    public void Refresh()
    {
        // Set before any control is written; the finally block clears it even if a step throws,
        // otherwise later mode clicks would be ignored.
        applying = true;
        try
        {
            RefreshStatus();
            RefreshPlan();
            RefreshNodes();
        }
        finally
        {
            applying = false;
        }
    }

    /// <summary>
    /// A missing account counts as "ok", so no plan warnings appear while the account is still
    /// loading or has failed to load.
    /// </summary>
    private string AccountState => shell.Account?.State ?? "ok";

    private void RefreshStatus()
    {
        var on = shell.Connected;
        UnreadDot.Visibility = shell.UnreadNotices > 0
            ? Visibility.Visible
            : Visibility.Collapsed;
        // While connected the button stays enabled so the user can disconnect; while disconnected
        // it needs at least one node; it is always disabled while the shell is busy.
        PowerButton.IsEnabled = !shell.Busy && (on || HasNodes);
        PowerButton.Tag = on ? "on" : null;
        // Resource references keep the brushes tied to their keys, so a theme change recolors the
        // button without another refresh.
        PowerButton.SetResourceReference(BackgroundProperty, on ? "Accent" : "Bg");
        PowerButton.SetResourceReference(BorderBrushProperty, on ? "Accent" : "Border");
        PowerButton.SetResourceReference(
            System.Windows.Controls.Control.ForegroundProperty,
            on ? "OnAccent" : "Muted");
        StatusDot.SetResourceReference(Shape.FillProperty, on ? "Online" : "Faint");

        // Busy wording depends on the current state: busy and connected reads as switching, busy
        // and disconnected as connecting.
        StateText.Text = shell.Busy ? (on ? L.T("正在切换…") : L.T("正在连接…"))
            : on ? L.T("已连接") : L.T("未连接");
        // Being connected wins over any account state; otherwise none, expired and exhausted each
        // get their own line, and any other state reads as ready.
        StatusLine.Text = on ? L.T("连接正常")
            : AccountState == "none" ? L.T("尚未开通套餐")
            : AccountState == "expired" ? L.T("套餐已到期")
            : AccountState == "exhausted" ? L.T("流量已用尽")
            : L.T("准备就绪");
        StatusLine.SetResourceReference(
            System.Windows.Controls.TextBlock.ForegroundProperty, on ? "Good" : "Muted");

        // subtitle
        var selected = shell.SelectedNode;
        // Matched by tag; an empty or unknown selection gives null and falls through to the
        // automatic-choice subtitle.
        var node = shell.Nodes?.Nodes?.FirstOrDefault(n => n.Tag == selected);
        // Cleared first so a flag is shown only when a branch below has a node to show.
        SubFlag.Content = null;
        // Plan hints replace the node name only while disconnected; once connected the node is
        // shown even if the plan has lapsed.
        if (!on && AccountState != "ok")
        {
            SubText.Text = AccountState == "none"
                ? L.T("开通有效套餐并同步节点后即可连接")
                : L.T("续费或重置流量后即可恢复连接");
        }
        else if (node != null)
        {
            SubText.Text = Flags.DisplayName(node.Tag);
            SubFlag.Content = Flags.Tile(node.Region, 18, 13);
        }
        else
        {
            var nodes = shell.Nodes?.Nodes;
            // Only while connected does it name the node chosen automatically, trying AutoPick
            // first and AutoNow second; either must match a listed node.
            var auto = on && nodes != null
                ? (nodes.FirstOrDefault(n => n.Tag == shell.Nodes!.AutoPick)
                   ?? nodes.FirstOrDefault(n => n.Tag == shell.Nodes!.AutoNow))
                : null;
            SubText.Text = auto != null
                ? L.T("自动选择") + " · " + Flags.DisplayName(auto.Tag)
                : L.T("自动选择 · 优先使用低延迟节点");
            if (auto != null) SubFlag.Content = Flags.Tile(auto.Region, 18, 13);
        }

        // Disconnected state formats zero, so the last measured speeds disappear at once.
        var (down, downUnit) = Format.Rate(on ? shell.DownRate : 0);
        var (up, upUnit) = Format.Rate(on ? shell.UpRate : 0);
        DownRate.Text = down;
        DownUnit.Text = L.T("%s 下载", downUnit);
        UpRate.Text = up;
        UpUnit.Text = L.T("%s 上传", upUnit);
        InboundText.Text = shell.Settings.Tun ? L.T("虚拟网卡") : L.T("系统代理");

        var bypass = on ? shell.Status?.Bypass : null;
        // The dismissal is forgotten once no bypass is reported, so the same app showing up later
        // brings the banner back; dismissing app A does not hide a later report of app B.
        if (string.IsNullOrEmpty(bypass)) bypassDismissed = null;
        bool showBypass = !string.IsNullOrEmpty(bypass) && bypass != bypassDismissed;
        BypassBanner.Visibility = showBypass ? Visibility.Visible : Visibility.Collapsed;
        if (showBypass) BypassTitle.Text = L.T("%s 没有走代理，所以打不开外网", L.T(bypass));

        var firewall = shell.Status?.Firewall;
        if (string.IsNullOrEmpty(firewall)) firewallDismissed = null;
        // Only known firewall codes produce text; an empty or unknown code shows no banner
        // whatever was dismissed.
        var fwText = FirewallText(firewall);
        bool showFirewall = fwText != null && firewall != firewallDismissed;
        FirewallBanner.Visibility = showFirewall ? Visibility.Visible : Visibility.Collapsed;
        if (showFirewall)
        {
            // Title and body are used as translation keys.
            FirewallTitle.Text = L.T(fwText![0]);
            FirewallBody.Text = L.T(fwText[1]);
        }

        // The injector dismissal is never reset here, so a dismissed name stays hidden while this
        // view exists.
        var injector = shell.InjectorFound;
        bool showInject = injector != null && injector != injectorDismissed;
        InjectBanner.Visibility = showInject ? Visibility.Visible : Visibility.Collapsed;
        if (showInject) InjectTitle.Text = L.T("检测到 %s，可能导致本软件崩溃", injector!);

        // Any mode other than "global", including null, shows as rule mode; the Checked events
        // this raises are dropped because applying is set.
        RuleMode.IsChecked = shell.Mode != "global";
        GlobalMode.IsChecked = shell.Mode == "global";

        RefreshProxyEnv();
    }

    /// <summary>
    /// A detected stale setting takes priority over a finished-action message: the first shows
    /// Ignore and Clear, the message alone shows only the OK button.
    /// </summary>
    private void RefreshProxyEnv()
    {
        var found = shell.ProxyEnvFound;
        var done = shell.ProxyEnvDone;
        ProxyEnvBanner.Visibility = (found != null || done != null)
            ? Visibility.Visible : Visibility.Collapsed;
        ProxyEnvIgnore.Visibility = ProxyEnvClear.Visibility =
            found != null ? Visibility.Visible : Visibility.Collapsed;
        ProxyEnvOk.Visibility = found == null && done != null ? Visibility.Visible : Visibility.Collapsed;
        if (found != null)
        {
            ProxyEnvTitle.Text = L.T("终端代理设置已失效");
            // Places are translated and joined with the Chinese enumeration comma; endpoints are
            // joined as they are.
            var body = L.T("%s 里把代理设成了 %s，那里已经没有程序在运行，Codex、终端里的 curl / git 等会连不上网络。",
                string.Join("、", found.Places().Select(p => L.T(p))),
                string.Join("、", found.Endpoints()));
            // The extra advice depends on the inbound mode: virtual adapter mode needs no such
            // setting, system proxy mode needs the switch to route these tools.
            if (found.Clearable)
            {
                body += shell.Settings.Tun
                    ? L.T("虚拟网卡模式接管全部流量，不需要这项设置。")
                    : L.T("清除后它们直接连接；要让它们也走本软件，请改用虚拟网卡模式。");
            }
            // Machine-wide variables are listed by name because they need manual removal with
            // administrator rights.
            if (found.Machine.Count > 0)
            {
                body += L.T("系统环境变量里的 %s 要管理员权限才能修改，请在「系统属性 → 高级 → 环境变量」的「系统变量」里手动删掉。",
                    string.Join("、", found.Machine.Select(v => v.Name)));
            }
            ProxyEnvBody.Text = body;
            // Narrows the visibility set above: Clear hides when nothing can be cleared while
            // Ignore stays, and it is disabled while a clear is in progress.
            ProxyEnvClear.Visibility = found.Clearable ? Visibility.Visible : Visibility.Collapsed;
            ProxyEnvClear.IsEnabled = !shell.ProxyEnvBusy;
            ProxyEnvClear.Margin = new Thickness(14, 0, 0, 0);
        }
        else if (done != null)
        {
            ProxyEnvTitle.Text = L.T("终端代理设置");
            ProxyEnvBody.Text = done;
        }
    }

    private void ProxyEnvIgnore_Click(object sender, RoutedEventArgs e) => shell.IgnoreProxyEnv();
    private void ProxyEnvClear_Click(object sender, RoutedEventArgs e) => shell.ClearProxyEnv();
    private void ProxyEnvOk_Click(object sender, RoutedEventArgs e)
    {
        // Dropping the message and redrawing only this banner hides it without a full page
        // refresh.
        shell.ProxyEnvDone = null;
        RefreshProxyEnv();
    }

    private void RefreshPlan()
    {
        var account = shell.Account;
        var pending = shell.PendingOrder;
        // The pending-order banner is updated before the account checks below, so it shows even
        // when the account is missing.
        PendingBanner.Visibility = pending != null ? Visibility.Visible : Visibility.Collapsed;
        if (pending != null)
            Html.EmojiText(PendingText,
                L.T("有一笔待支付订单 · %s", Html.Plain(pending.Title)) + " · " + Format.Money(pending.Total));

        if (account == null)
        {
            // Without an account, a recorded error means unavailable and no error means still
            // loading; the error text goes on the dates line.
            PlanName.Text = shell.AccountError != null ? L.T("套餐信息暂不可用") : L.T("正在获取套餐…");
            PlanDates.Text = shell.AccountError ?? "";
            UsageRow.Visibility = Meter.Visibility = PlanState.Visibility = Visibility.Collapsed;
            return;
        }

        // Hidden before the early return so the reset button does not linger when the account has
        // no plan.
        ResetButton.Visibility = Visibility.Collapsed;
        if (account.State == "none")
        {
            PlanName.Text = L.T("尚未开通套餐");
            PlanDates.Text = L.T("选购后即可连接全部节点");
            RenewButton.Content = L.T("选购套餐");
            UsageRow.Visibility = Meter.Visibility = PlanState.Visibility = Visibility.Collapsed;
            return;
        }

        // Only the label changes with NoRenew; Renew_Click calls Renew either way.
        RenewButton.Content = account.NoRenew ? L.T("更换套餐") : L.T("续费套餐");
        Html.Inline(PlanName, string.IsNullOrEmpty(account.PlanName) ? L.T("我的套餐") : account.PlanName);
        // ExpiredAt of zero or less reads as long-term; a negative ResetDay omits the reset part,
        // 0 reads today, and 3 reads as reset in 3 days after four spaces.
        var exp = account.ExpiredAt > 0 ? L.T("到期  %s", Format.Date(account.ExpiredAt)) : L.T("长期有效");
        var reset = account.ResetDay >= 0
            ? "    " + L.T("重置  %s", account.ResetDay == 0 ? L.T("今天") : L.T("%d 天后", account.ResetDay))
            : "";
        PlanDates.Text = exp + reset;

        UsageRow.Visibility = Meter.Visibility = Visibility.Visible;
        PlanUsed.Text = Format.Gb(account.Used);
        PlanUsedUnit.Text = " GB";
        PlanTotal.Text = L.T("共 %s GB", Format.Gb(account.Total));

        // Clamped to 1 for the bar width: Used 30 of Total 100 gives 0.3, Used 120 gives 1.0; a
        // zero total gives 0.
        var ratio = account.Total > 0 ? Math.Min(1.0, (double)account.Used / account.Total) : 0.0;
        MeterFill.Width = double.NaN;
        // Removing before adding keeps exactly one handler however many times the plan is
        // refreshed.
        Meter.SizeChanged -= Meter_SizeChanged;
        Meter.SizeChanged += Meter_SizeChanged;
        meterRatio = ratio;
        // ActualWidth is 0 before the first layout; the stored ratio lets Meter_SizeChanged apply
        // the real width once it is known.
        MeterFill.Width = Meter.ActualWidth * ratio;
        // The brush key is chosen from the unclamped ratio, so usage over the total still reaches
        // the key for the highest ratio.
        MeterFill.SetResourceReference(Border.BackgroundProperty,
            Ui.MeterBrush(account.Total > 0 ? (double)account.Used / account.Total : 0));

        ResetButton.Visibility = shell.CanResetTraffic ? Visibility.Visible : Visibility.Collapsed;
        // Any state other than ok shows this line; only expired and exhausted supply text.
        PlanState.Visibility = account.State == "ok" ? Visibility.Collapsed : Visibility.Visible;
        PlanState.Text = account.State == "expired" ? L.T("已过期")
            : account.State == "exhausted" ? L.T("本周期流量已用尽") : "";
    }

    /// <summary>
    /// Last ratio from RefreshPlan, reused on every resize of the meter.
    /// </summary>
    private double meterRatio;
    private void Meter_SizeChanged(object sender, SizeChangedEventArgs e)
        => MeterFill.Width = Meter.ActualWidth * meterRatio;

    private bool HasNodes => (shell.Nodes?.Nodes?.Length ?? 0) > 0;

    private void RefreshNodes()
    {
        // A null list or node array becomes empty so the counts and checks below need no null
        // tests.
        var list = shell.Nodes ?? new NodeList();
        var nodes = list.Nodes ?? Array.Empty<NodeMeta>();
        NodeCount.Text = nodes.Length.ToString();
        UpdateButton.IsEnabled = !list.Updating;
        UpdateText.Text = list.Updating ? L.T("正在更新…") : L.T("更新节点");
        // Testing needs at least one node and is blocked while a test runs.
        LatencyButton.IsEnabled = !list.Testing && nodes.Length > 0;
        LatencyText.Text = list.Testing ? L.T("测速中…") : L.T("延迟测试");

        // 节点列表为空时不能让用户面对一张空表格；没套餐、套餐到期和同步失败都要有各自的下一步
        string? emptyTitle = null;
        string? emptyText = null;
        string? action = null;
        // Order matters: account problems while disconnected come first, then syncing with no
        // nodes, then a failed or empty sync; being connected skips the account cases.
        if (!shell.Connected && AccountState == "none")
        {
            emptyTitle = L.T("尚未开通套餐");
            emptyText = L.T("购买套餐后即可同步节点，节点会显示在这里。");
            action = L.T("前往购买");
        }
        else if (!shell.Connected && AccountState == "expired")
        {
            emptyTitle = L.T("套餐已到期");
            emptyText = L.T("续费后即可恢复连接。");
            action = L.T("续费套餐");
        }
        else if (!shell.Connected && AccountState == "exhausted")
        {
            emptyTitle = L.T("本周期流量已用尽");
            emptyText = L.T("重置流量或升级套餐后即可继续使用。");
            action = L.T("续费套餐");
        }
        else if (nodes.Length == 0 && list.Updating)
        {
            emptyTitle = L.T("正在同步节点…");
            emptyText = L.T("稍等片刻。");
        }
        else if (nodes.Length == 0)
        {
            emptyTitle = L.T("节点同步失败");
            // The shell's last error is used as a translation key; with none recorded a generic
            // prompt is shown.
            emptyText = string.IsNullOrEmpty(list.LastError) ? L.T("还没有节点，请更新节点。") : L.T(list.LastError);
            action = L.T("重新同步");
        }

        if (emptyTitle != null)
        {
            NodeGrid.Visibility = Visibility.Collapsed;
            EmptyState.Visibility = Visibility.Visible;
            EmptyTitle.Text = emptyTitle;
            EmptyText.Text = emptyText;
            EmptyButton.Visibility = action == null ? Visibility.Collapsed : Visibility.Visible;
            EmptyButton.Content = action;
            // The localized label is stored so EmptyAction_Click can tell which action was
            // offered.
            EmptyButton.Tag = action;
            // Resetting the signature makes the grid rebuild when nodes return, even if they match
            // what was shown before.
            shownNodes = "";
            return;
        }
        NodeGrid.Visibility = Visibility.Visible;
        EmptyState.Visibility = Visibility.Collapsed;

        // 状态没变就不重建，避免 2 秒一次的刷新丢掉滚动位置
        var signature = string.Join("\n", nodes.Select(n => n.Tag + "|" + LatencyLabel(list, n.Tag)))
            + "|" + list.Selected + "|" + list.Testing + "|" + list.AutoPick + "|" + list.AutoTesting;
        if (signature == shownNodes) return;
        shownNodes = signature;

        NodeGrid.Children.Clear();
        // A selection missing from the list falls back to Auto, which marks the automatic row as
        // selected.
        var sel = list.Selected ?? Auto;
        if (!nodes.Any(n => n.Tag == sel)) sel = Auto;
        // The automatic row uses tag Auto and a null region, which NodeRow draws with a bolt badge
        // instead of a flag.
        NodeGrid.Children.Add(NodeRow(Auto, L.T("自动选择"),
            AutoSubtitle(list, nodes), null, AutoLatency(list, nodes), sel));
        foreach (var n in nodes)
        {
            NodeGrid.Children.Add(NodeRow(n.Tag, Flags.DisplayName(n.Tag),
                Format.Protocol(n.Type), n.Region ?? "",
                LatencyLabel(list, n.Tag), sel));
        }
        // 补齐成整行；右列的右边框和底部靠各行自己画
        if (NodeGrid.Children.Count % 2 == 1) NodeGrid.Children.Add(new Border());
        // Even indices are the left column; giving them right and bottom borders draws the
        // dividers, and the right column keeps its style's borders.
        for (var i = 0; i < NodeGrid.Children.Count; i += 2)
        {
            if (NodeGrid.Children[i] is Button b)
                b.BorderThickness = new Thickness(0, 0, 1, 1);
        }
    }

    /// <summary>
    /// No entry gives the testing label during a test and empty text otherwise; a value of zero or
    /// less is a timeout, and 85 becomes "85 ms".
    /// </summary>
    private static string LatencyLabel(NodeList list, string tag)
    {
        if (list.Latency == null || !list.Latency.TryGetValue(tag, out var v))
            return list.Testing ? L.T("测试中") : "";
        return v <= 0 ? L.T("超时") : v + " ms";
    }

    /// <summary>
    /// Returns the automatic pick only when it names a node in the current list.
    /// </summary>
    private static string? AutoPick(NodeList list, NodeMeta[] nodes)
        => nodes.Any(n => n.Tag == list.AutoPick) ? list.AutoPick : null;

    private static string AutoSubtitle(NodeList list, NodeMeta[] nodes)
    {
        var pick = AutoPick(list, nodes);
        if (pick != null) return L.T("最低延迟：%s", Flags.DisplayName(pick));
        return list.AutoTesting ? L.T("测试中") : L.T("自动连接低延迟节点");
    }

    /// <summary>
    /// Empty unless the pick has a positive measurement, so a timed-out pick shows no latency on
    /// the automatic row.
    /// </summary>
    private static string AutoLatency(NodeList list, NodeMeta[] nodes)
    {
        var pick = AutoPick(list, nodes);
        return pick != null && list.Latency != null
            && list.Latency.TryGetValue(pick, out var v) && v > 0
            ? v + " ms" : "";
    }

    /// <summary>
    /// Builds one grid cell: badge, name and detail, latency and selection marker in four columns;
    /// the tag on the button tells Node_Click which node to apply.
    /// </summary>
    private Button NodeRow(string tag, string title, string sub, string? region,
                           string latency, string selected)
    {
        var isSel = tag == selected;

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // 旗帜
        FrameworkElement badge;
        // A null region marks the automatic row.
        if (region == null)
        {
            var autoBg = new Border
            {
                Width = 25, Height = 27, CornerRadius = new CornerRadius(8),
                VerticalAlignment = VerticalAlignment.Center,
            };
            autoBg.SetResourceReference(Border.BackgroundProperty, "AccentSoft");
            var auto = new Icon
            {
                Data = (Geometry)FindResource("IconBolt"), Size = 15,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            auto.SetResourceReference(ForegroundProperty, "Link");
            autoBg.Child = auto;
            badge = autoBg;
        }
        else badge = Flags.Tile(region, 24, 18);
        badge.Margin = new Thickness(0, 0, 12, 0);
        grid.Children.Add(badge);

        // 选中行左侧的竖线
        if (isSel)
        {
            // The negative left margin pulls the bar out past the badge, and spanning all four
            // columns anchors it at the grid's left edge.
            var bar = new Border
            {
                Width = 2, Height = 24, HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(-16, 0, 0, 0),
            };
            bar.SetResourceReference(Border.BackgroundProperty, "Accent");
            Grid.SetColumnSpan(bar, 4);
            grid.Children.Add(bar);
        }

        var textStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        var name = new TextBlock
        {
            Text = title, FontSize = 14,
            FontWeight = (isSel || region == null) ? FontWeights.SemiBold : FontWeights.Normal,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        name.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "Text");
        var detail = new TextBlock
        {
            Text = sub, FontSize = 12, Margin = new Thickness(0, 2, 0, 0),
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        detail.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "Muted");
        textStack.Children.Add(name);
        textStack.Children.Add(detail);
        Grid.SetColumn(textStack, 1);
        grid.Children.Add(textStack);

        // 延迟
        var ms = new TextBlock
        {
            Text = latency, FontSize = 12, Margin = new Thickness(8, 0, 12, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        // A label equal to the translated timeout text is colored Danger.
        ms.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty,
            latency == L.T("超时") ? "Danger" : latency == L.T("测试中") ? "Faint" : "Good");
        Grid.SetColumn(ms, 2);
        grid.Children.Add(ms);

        // 右侧的选中标记
        var marker = new Border
        {
            Width = 18, Height = 18, CornerRadius = new CornerRadius(9),
            BorderThickness = new Thickness(1), VerticalAlignment = VerticalAlignment.Center,
        };
        if (isSel)
        {
            marker.SetResourceReference(Border.BackgroundProperty, "Accent");
            marker.SetResourceReference(Border.BorderBrushProperty, "Accent");
            var check = new Icon
            {
                Data = (Geometry)FindResource("IconCheck"), Size = 10, StrokeWidth = 2.2,
                HorizontalAlignment = HorizontalAlignment.Center,
            };
            check.SetResourceReference(ForegroundProperty, "OnAccent");
            marker.Child = check;
        }
        else marker.SetResourceReference(Border.BorderBrushProperty, "MarkBorder");
        Grid.SetColumn(marker, 3);
        grid.Children.Add(marker);

        var button = new Button
        {
            Style = (Style)FindResource("NodeButton"),
            Content = grid,
            Tag = tag,
            ToolTip = title,
        };
        // The selected row also gets the soft accent background, on top of the bar and filled
        // marker.
        if (isSel) button.SetResourceReference(BackgroundProperty, "AccentSoft");
        button.Click += Node_Click;
        return button;
    }

    // —— 事件处理 ——

    private async void Node_Click(object sender, RoutedEventArgs e)
    {
        var tag = (string)((Button)sender).Tag;
        // Clicking the row already selected does nothing; otherwise the current mode is kept.
        if (tag == shell.SelectedNode) return;
        await shell.ApplyChoiceAsync(tag, shell.Mode);
    }

    private async void Mode_Checked(object sender, RoutedEventArgs e)
    {
        // Checked also fires when Refresh writes IsChecked; those are ignored here.
        if (applying) return;
        // Checked fires only on the radio being checked, so GlobalMode alone decides the new mode
        // and the node stays as selected.
        await shell.ApplyChoiceAsync(shell.SelectedNode,
            GlobalMode.IsChecked == true ? "global" : "rule");
    }

    private async void Power_Click(object sender, RoutedEventArgs e)
        => await shell.ToggleConnectAsync();

    private async void Update_Click(object sender, RoutedEventArgs e)
        => await shell.UpdateNodesAsync();

    private async void Latency_Click(object sender, RoutedEventArgs e)
        => await shell.TestLatencyAsync();

    /// <summary>
    /// Each holds the exact value the user hid; the banner returns when the shell reports a
    /// different value.
    /// </summary>
    private string? bypassDismissed;
    private string? firewallDismissed;
    private string? injectorDismissed;
    private void BypassDismiss_Click(object sender, RoutedEventArgs e)
    {
        // Records the value shown now; RefreshStatus compares later reports against it.
        bypassDismissed = shell.Status?.Bypass;
        BypassBanner.Visibility = Visibility.Collapsed;
    }
    private void InjectDismiss_Click(object sender, RoutedEventArgs e)
    {
        injectorDismissed = shell.InjectorFound;
        InjectBanner.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Maps a firewall code to a title and body pair, both later used as translation keys; other
    /// codes give null.
    /// </summary>
    private static string[]? FirewallText(string? problem) => problem switch
    {
        "others" => new[] { "Windows 防火墙禁止了其他程序联网",
            "防火墙被设成默认禁止所有程序联网。本软件已放行，但 QQ、浏览器等会打不开。通常是其他软件或木马改的，建议用安全软件全盘查杀，再把防火墙的出站恢复为允许。" },
        "all" => new[] { "Windows 防火墙禁止了所有程序联网",
            "防火墙被设成默认禁止所有程序联网，本软件也连不上。通常是其他软件或木马改的，建议用安全软件全盘查杀，再把防火墙的出站恢复为允许；重新安装本软件会自动放行本软件。" },
        "rule" => new[] { "Windows 防火墙禁止本软件联网",
            "防火墙的出站规则里有一条阻止本软件的规则，请在防火墙的出站规则里删除它。" },
        _ => null
    };

    private void FirewallDismiss_Click(object sender, RoutedEventArgs e)
    {
        firewallDismissed = shell.Status?.Firewall;
        FirewallBanner.Visibility = Visibility.Collapsed;
    }

    private void FirewallOpen_Click(object sender, RoutedEventArgs e)
    {
        // Opens the firewall console through the shell; a failure is only logged and the banner
        // stays.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("wf.msc") { UseShellExecute = true }); }
        catch (Exception ex) { GuiLog.Warn("打开防火墙失败：" + ex.Message); }
    }

    /// <summary>
    /// Shared by the toolbar button and the bypass banner, both opening the same connection mode
    /// dialog.
    /// </summary>
    private void InboundMode_Click(object sender, RoutedEventArgs e)
        => shell.ShowDialog(new ConnectionModeDialog(shell), 460, false);

    private void PlanName_Click(object sender, MouseButtonEventArgs e)
    {
        var account = shell.Account;
        // Before the account loads the plan name is not clickable; no plan opens the store,
        // otherwise the traffic page.
        if (account == null) return;
        if (account.State == "none") shell.Navigate("store");
        else shell.Push(new TrafficView(shell));
    }

    private void PlanName_Hover(object sender, MouseEventArgs e)
    {
        // Underlined only while the account is loaded, matching when PlanName_Click acts.
        PlanName.TextDecorations = PlanName.IsMouseOver && shell.Account != null
            ? TextDecorations.Underline : null;
    }

    private void ResetTraffic_Click(object sender, RoutedEventArgs e)
        => shell.ResetTraffic();

    private void Renew_Click(object sender, RoutedEventArgs e)
    {
        // Without a plan this opens the store; every other state, including NoRenew plans, goes to
        // Renew.
        if (shell.Account?.State == "none") shell.Navigate("store");
        else shell.Renew();
    }

    private void Pending_Click(object sender, RoutedEventArgs e)
    {
        // Read at click time, so an order cleared since the last refresh opens nothing.
        if (shell.PendingOrder != null)
            shell.Push(new CashierView(shell, shell.PendingOrder.TradeNo, -1, false));
    }

    private void Support_Click(object sender, RoutedEventArgs e) => shell.OpenSupport();
    private void Notices_Click(object sender, RoutedEventArgs e)
        => shell.Push(new NoticesView(shell));

    private async void EmptyAction_Click(object sender, RoutedEventArgs e)
    {
        // Dispatches on the label stored at render: resync and purchase are matched, and anything
        // else, covering both the expired and exhausted labels, renews.
        var action = (string)EmptyButton.Tag;
        if (action == L.T("重新同步")) await shell.UpdateNodesAsync();
        else if (action == L.T("前往购买")) shell.Navigate("store");
        else shell.Renew();
    }
}
