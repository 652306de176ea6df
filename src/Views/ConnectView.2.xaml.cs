using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Calralio.Core;
using Calralio.I18n;

namespace Calralio.Views
{
    public partial class ConnectView : UserControl, IPage
    {
        // The auto row is not a node; its tag is empty.
        private const string Auto = "";
        private readonly MainWindow shell;
        private bool applying;
        private double meterRatio;
        private string shownNodes = "";

        public ConnectView(MainWindow shell)
        {
            InitializeComponent();
            this.shell = shell;
        }

        public void Refresh()
        {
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

        private string AccountState => shell.Account?.State ?? "ok";

        private void RefreshStatus()
        {
            bool on = shell.Connected;

            UnreadDot.Visibility = shell.UnreadNotices > 0 ? Visibility.Visible : Visibility.Collapsed;

            PowerButton.IsEnabled = !shell.Busy && (on || HasNodes);
            PowerButton.Tag = on ? "on" : null;
            PowerButton.SetResourceReference(
                BackgroundProperty, on ? "Accent" : "Bg");
            PowerButton.SetResourceReference(
                BorderBrushProperty, on ? "Accent" : "Border");
            PowerButton.SetResourceReference(
                ForegroundProperty, on ? "OnAccent" : "Muted");

            StatusDot.SetResourceReference(Shape.FillProperty, on ? "Online" : "Faint");
            StateText.Text = shell.Busy
                ? (on ? L.T("正在切换…") : L.T("正在连接…"))
                : (on ? L.T("已连接") : L.T("未连接"));
            StatusLine.Text = on ? L.T("连接正常")
                : AccountState == "none" ? L.T("尚未开通套餐")
                : AccountState == "expired" ? L.T("套餐已到期")
                : AccountState == "exhausted" ? L.T("流量已用尽")
                : L.T("准备就绪");
            StatusLine.SetResourceReference(
                ForegroundProperty, on ? "Good" : "Muted");

            var selected = shell.SelectedNode;
            NodeMeta current = shell.Nodes?.Nodes?.FirstOrDefault(n => n.Tag == selected);
            SubFlag.Content = null;
            if (!on && AccountState != "ok")
            {
                SubText.Text = AccountState == "none"
                    ? L.T("开通有效套餐并同步节点后即可连接")
                    : L.T("续费或重置流量后即可恢复连接");
            }
            else if (current != null)
            {
                SubText.Text = Flags.DisplayName(current.Tag);
                SubFlag.Content = Flags.Tile(current.Region, 18, 13);
            }
            else
            {
                NodeMeta picked = on
                    ? shell.Nodes?.Nodes?.FirstOrDefault(n => n.Tag == shell.Nodes.AutoPick)
                      ?? shell.Nodes?.Nodes?.FirstOrDefault(n => n.Tag == shell.Nodes.AutoNow)
                    : null;
                SubText.Text = picked != null
                    ? L.T("自动选择") + " · " + Flags.DisplayName(picked.Tag)
                    : L.T("自动选择 · 优先使用低延迟节点");
                if (picked != null)
                    SubFlag.Content = Flags.Tile(picked.Region, 18, 13);
            }

            var (d, dUnit) = Format.Rate(on ? shell.DownRate : 0);
            var (u, uUnit) = Format.Rate(on ? shell.UpRate : 0);
            DownRate.Text = d;
            DownUnit.Text = L.T("%s 下载", dUnit);
            UpRate.Text = u;
            UpUnit.Text = L.T("%s 上传", uUnit);

            InboundText.Text = shell.Settings.Tun ? L.T("虚拟网卡") : L.T("系统代理");

            RuleMode.IsChecked = shell.Mode != "global";
            GlobalMode.IsChecked = shell.Mode == "global";
        }

        private void RefreshPlan()
        {
            Account account = shell.Account;
            Order order = shell.PendingOrder;

            PendingBanner.Visibility =
                order != null ? Visibility.Visible : Visibility.Collapsed;
            if (order != null)
                Html.EmojiText(
                    PendingText,
                    L.T("有一笔待支付订单 · %s", Html.Plain(order.Title)) + " · " + Format.Money(order.Total));

            if (account == null)
            {
                PlanName.Text = shell.AccountError != null
                    ? L.T("套餐信息暂不可用")
                    : L.T("正在获取套餐…");
                PlanDates.Text = shell.AccountError ?? "";
                UsageRow.Visibility = Meter.Visibility = PlanState.Visibility = Visibility.Collapsed;
                return;
            }

            ResetButton.Visibility = Visibility.Collapsed;

            if (account.State == "none")
            {
                PlanName.Text = L.T("尚未开通套餐");
                PlanDates.Text = L.T("选购后即可连接全部节点");
                RenewButton.Content = L.T("选购套餐");
                UsageRow.Visibility = Meter.Visibility = PlanState.Visibility = Visibility.Collapsed;
                return;
            }

            RenewButton.Content = account.NoRenew ? L.T("更换套餐") : L.T("续费套餐");
            Html.Inline(PlanName, string.IsNullOrEmpty(account.PlanName) ? L.T("我的套餐") : account.PlanName);

            string expire = account.ExpiredAt > 0
                ? L.T("到期  %s", Format.Date(account.ExpiredAt))
                : L.T("长期有效");
            string reset = account.ResetDay >= 0
                ? "    " + L.T("重置  %s",
                    account.ResetDay == 0 ? L.T("今天") : L.T("%d 天后", account.ResetDay))
                : "";
            PlanDates.Text = expire + reset;

            UsageRow.Visibility = Meter.Visibility = Visibility.Visible;
            PlanUsed.Text = Format.Gb(account.Used);
            PlanUsedUnit.Text = " GB";
            PlanTotal.Text = L.T("共 %s GB", Format.Gb(account.Total));
            double ratio = account.Total > 0
                ? Math.Min(1, (double)account.Used / account.Total) : 0;
            MeterFill.Width = double.NaN;
            Meter.SizeChanged -= Meter_SizeChanged;
            Meter.SizeChanged += Meter_SizeChanged;
            meterRatio = ratio;
            MeterFill.Width = Meter.ActualWidth * ratio;
            MeterFill.SetResourceReference(
                BackgroundProperty,
                Ui.MeterBrush(account.Total > 0 ? (double)account.Used / account.Total : 0));

            ResetButton.Visibility = shell.CanResetTraffic ? Visibility.Visible : Visibility.Collapsed;

            PlanState.Visibility = account.State == "ok"
                ? Visibility.Collapsed : Visibility.Visible;
            PlanState.Text = account.State == "expired"
                ? L.T("已过期")
                : account.State == "exhausted"
                    ? L.T("本周期流量已用尽") : "";
        }

        private void Meter_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            MeterFill.Width = Meter.ActualWidth * meterRatio;
        }

        private bool HasNodes => (shell.Nodes?.Nodes?.Length ?? 0) > 0;

        private void RefreshNodes()
        {
            var list = shell.Nodes ?? new NodeList();
            var nodes = list.Nodes ?? new NodeMeta[0];
            NodeCount.Text = nodes.Length.ToString();
            UpdateButton.IsEnabled = !list.Updating;
            UpdateText.Text = list.Updating ? L.T("正在更新…") : L.T("更新节点");
            LatencyButton.IsEnabled = !list.Testing && nodes.Length > 0;
            LatencyText.Text = list.Testing ? L.T("测速中…") : L.T("延迟测试");

            string title = null, text = null, action = null;
            if (!shell.Connected && AccountState == "none")
            {
                title = L.T("尚未开通套餐");
                text = L.T("购买套餐后即可同步节点，节点会显示在这里。");
                action = L.T("前往购买");
            }
            else if (!shell.Connected && AccountState == "expired")
            {
                title = L.T("套餐已到期");
                text = L.T("续费后即可恢复连接。");
                action = L.T("续费套餐");
            }
            else if (!shell.Connected && AccountState == "exhausted")
            {
                title = L.T("本周期流量已用尽");
                text = L.T("重置流量或升级套餐后即可继续使用。");
                action = L.T("续费套餐");
            }
            else if (nodes.Length == 0 && list.Updating)
            {
                title = L.T("正在同步节点…");
                text = L.T("稍等片刻。");
            }
            else if (nodes.Length == 0)
            {
                title = L.T("节点同步失败");
                text = string.IsNullOrEmpty(list.LastError) ? L.T("还没有节点，请更新节点。") : L.T(list.LastError);
                action = L.T("重新同步");
            }

            if (title != null)
            {
                NodeGrid.Visibility = Visibility.Collapsed;
                EmptyState.Visibility = Visibility.Visible;
                EmptyTitle.Text = title;
                EmptyText.Text = text;
                EmptyButton.Visibility = action == null ? Visibility.Collapsed : Visibility.Visible;
                EmptyButton.Content = action;
                EmptyButton.Tag = action;
                shownNodes = ""; // repaint rows when content returns
                return;
            }

            NodeGrid.Visibility = Visibility.Visible;
            EmptyState.Visibility = Visibility.Collapsed;

            string signature = string.Join("\n", nodes.Select(
                    n => n.Tag + "|" + LatencyLabel(list, n.Tag)))
                + "|" + list.Selected + "|" + list.Testing + "|" + list.AutoPick + "|" + list.AutoTesting;
            if (signature == shownNodes) return;
            shownNodes = signature;

            NodeGrid.Children.Clear();
            string selected = list.Selected ?? Auto;
            if (!nodes.Any(n => n.Tag == selected)) selected = Auto;
            NodeGrid.Children.Add(
                NodeRow(Auto, L.T("自动选择"), AutoSubtitle(list, nodes), null,
                        AutoLatency(list, nodes), selected));
            foreach (var node in nodes)
                NodeGrid.Children.Add(
                    NodeRow(node.Tag, Flags.DisplayName(node.Tag), Format.Protocol(node.Type), node.Region ?? "",
                            LatencyLabel(list, node.Tag), selected));
            // A two-column grid leaves one orphan when the count is odd.
            if (NodeGrid.Children.Count % 2 == 1)
                NodeGrid.Children.Add(new Border()); // filler cell, no border
            for (int i = 0; i < NodeGrid.Children.Count; i += 2)
                if (NodeGrid.Children[i] is Button cell)
                    cell.BorderThickness = new Thickness(0, 0, 1, 1);
        }

        private static string LatencyLabel(NodeList list, string tag)
        {
            if (list.Latency == null || !list.Latency.TryGetValue(tag, out int ms))
                return list.Testing ? L.T("测试中") : "";
            return ms > 0 ? ms + " ms" : L.T("超时");
        }

        private static string AutoPick(NodeList list, NodeMeta[] nodes)
        {
            if (!nodes.Any(n => n.Tag == list.AutoPick)) return null;
            return list.AutoPick;
        }

        private static string AutoSubtitle(NodeList list, NodeMeta[] nodes)
        {
            var fastest = AutoPick(list, nodes);
            if (fastest != null) return L.T("最低延迟：%s", Flags.DisplayName(fastest));
            return list.AutoTesting ? L.T("测试中") : L.T("自动连接低延迟节点");
        }

        private static string AutoLatency(NodeList list, NodeMeta[] nodes)
        {
            var fastest = AutoPick(list, nodes);
            return fastest != null && list.Latency != null
                && list.Latency.TryGetValue(fastest, out int ms) && ms > 0 ? ms + " ms" : "";
        }

        private Button NodeRow(string tag, string title, string sub, string region,
            string latency, string selected)
        {
            bool mine = tag == selected;
            var cell = new Grid();
            cell.ColumnDefinitions.Add(
                new ColumnDefinition { Width = GridLength.Auto });
            cell.ColumnDefinitions.Add(
                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            cell.ColumnDefinitions.Add(
                new ColumnDefinition { Width = GridLength.Auto });
            cell.ColumnDefinitions.Add(
                new ColumnDefinition { Width = GridLength.Auto });

            FrameworkElement icon;
            if (region == null)
            {
                var badge = new Border
                {
                    Width = 25, Height = 27, CornerRadius = new CornerRadius(8),
                    VerticalAlignment = VerticalAlignment.Center,
                };
                badge.SetResourceReference(BackgroundProperty, "AccentSoft");
                var bolt = new Calralio.Controls.Icon
                {
                    Data = (Geometry)FindResource("IconBolt"), Size = 15,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                };
                bolt.SetResourceReference(ForegroundProperty, "Link");
                badge.Child = bolt;
                icon = badge;
            }
            else
            {
                icon = Flags.Tile(region, 24, 18);
            }
            icon.Margin = new Thickness(0, 0, 12, 0);
            cell.Children.Add(icon);

            if (mine)
            {
                var rail = new Border
                {
                    Width = 2, Height = 24,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Margin = new Thickness(-16, 0, 0, 0),
                };
                rail.SetResourceReference(BackgroundProperty, "Link");
                Grid.SetColumnSpan(rail, 4);
                cell.Children.Add(rail);
            }

            var texts = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
            };
            var titleBlock = new TextBlock
            {
                Text = title, FontSize = 14,
                FontWeight = mine || region == null ? FontWeights.SemiBold : FontWeights.Normal,
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            titleBlock.SetResourceReference(TextBlock.ForegroundProperty, "Text");
            var subBlock = new TextBlock
            {
                Text = sub, FontSize = 12, Margin = new Thickness(0, 2, 0, 0),
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            subBlock.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
            texts.Children.Add(titleBlock);
            texts.Children.Add(subBlock);
            Grid.SetColumn(texts, 1);
            cell.Children.Add(texts);

            var latencyBlock = new TextBlock
            {
                Text = latency, FontSize = 12,
                Margin = new Thickness(8, 0, 12, 0),
                VerticalAlignment = VerticalAlignment.Center,
            };
            latencyBlock.SetResourceReference(
                TextBlock.ForegroundProperty,
                latency == L.T("超时") ? "Danger" : latency == L.T("测试中")
                    ? "Faint" : "Good");
            Grid.SetColumn(latencyBlock, 2);
            cell.Children.Add(latencyBlock);

            var dot = new Border
            {
                Width = 18, Height = 18, CornerRadius = new CornerRadius(9),
                BorderThickness = new Thickness(1),
                VerticalAlignment = VerticalAlignment.Center,
            };
            if (mine)
            {
                dot.SetResourceReference(BackgroundProperty, "Accent");
                dot.SetResourceReference(BorderBrushProperty, "Accent");
                var check = new Calralio.Controls.Icon
                {
                    Data = (Geometry)FindResource("IconCheck"), Size = 12, StrokeWidth = 2.4,
                    HorizontalAlignment = HorizontalAlignment.Center,
                };
                check.SetResourceReference(ForegroundProperty, "OnAccent");
                dot.Child = check;
            }
            else
                dot.SetResourceReference(BorderBrushProperty, "MarkBorder");
            Grid.SetColumn(dot, 3);
            cell.Children.Add(dot);

            var button = new Button
            {
                Style = (Style)FindResource("NodeButton"),
                Content = cell,
                Tag = tag,
                ToolTip = title,
            };
            if (mine) button.SetResourceReference(BackgroundProperty, "AccentSoft");
            button.Click += Node_Click;
            return button;
        }

        private async void Node_Click(object sender, RoutedEventArgs e)
        {
            string tag = (string)((Button)sender).Tag;
            if (tag == shell.SelectedNode) return;
            await shell.ApplyChoiceAsync(tag, shell.Mode);
        }

        private async void Mode_Checked(object sender, RoutedEventArgs e)
        {
            if (applying) return;
            await shell.ApplyChoiceAsync(
                shell.SelectedNode,
                GlobalMode.IsChecked == true ? "global" : "rule");
        }

        private async void Power_Click(object sender, RoutedEventArgs e)
        {
            await shell.ToggleConnectAsync();
        }

        private async void Update_Click(object sender, RoutedEventArgs e)
        {
            await shell.UpdateNodesAsync();
        }

        private async void Latency_Click(object sender, RoutedEventArgs e)
        {
            await shell.TestLatencyAsync();
        }

        private void InboundMode_Click(object sender, RoutedEventArgs e)
        {
            shell.ShowDialog(new ConnectionModeDialog(shell), 460, false);
        }

        private void PlanName_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            Account account = shell.Account;
            if (account == null) return;
            // No plan yet: the title doubles as the purchase entry.
            if (account.State == "none")
            {
                shell.Navigate("store");
                return;
            }
            shell.Push(new TrafficView(shell));
        }

        private void PlanName_Hover(object sender, System.Windows.Input.MouseEventArgs e)
        {
            PlanName.TextDecorations = PlanName.IsMouseOver && shell.Account != null
                ? System.Windows.TextDecorations.Underline : null;
        }

        private void ResetTraffic_Click(object sender, RoutedEventArgs e)
        {
            shell.ResetTraffic();
        }

        private void Renew_Click(object sender, RoutedEventArgs e)
        {
            if (shell.Account?.State == "none")
            {
                shell.Navigate("store");
                return;
            }
            shell.Renew();
        }

        private void Pending_Click(object sender, RoutedEventArgs e)
        {
            if (shell.PendingOrder != null)
                shell.Push(new CashierView(shell, shell.PendingOrder.TradeNo, -1, false));
        }

        private void Support_Click(object sender, RoutedEventArgs e)
        {
            shell.OpenSupport();
        }

        private void Notices_Click(object sender, RoutedEventArgs e)
        {
            shell.Push(new NoticesView(shell));
        }

        private async void EmptyAction_Click(object sender, RoutedEventArgs e)
        {
            string action = (string)EmptyButton.Tag;
            if (action == L.T("重新同步")) await shell.UpdateNodesAsync();
            else if (action == L.T("前往购买")) shell.Navigate("store");
            else shell.Renew();
        }
    }
}
