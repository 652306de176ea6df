/*
 * Settings page for chain rules, where each rule sends a set of subscription node tags through one
 * SOCKS5 or HTTP exit proxy. Load fetches the AdvancedState once, and Render rebuilds the whole
 * Body from state.Settings. Every switch, delete and dialog save changes those settings in place,
 * persists them through AdvancedStore.SaveAsync and then calls Render again. Edit opens a dialog
 * with the exit form and a node picker. The picker only offers tags no other rule holds and lists
 * the other rules' tags as disabled rows. Region and protocol text for each node comes from
 * Shell.Nodes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Calralio.Controls;
using Calralio.Core;
using Calralio.I18n;

namespace Calralio.Views;

public class ChainView : SubPage
{
    /// <summary>
    /// Stays null until Load succeeds. While it is null, Render leaves the body empty.
    /// </summary>
    AdvancedState state;

    public ChainView(MainWindow shell) : base(shell, L.T("链式代理"), L.T("为选定节点指定出口代理"))
    {
        Load();
    }

    /// <summary>
    /// Started from the constructor without awaiting. A load failure only shows a toast, and Render
    /// still runs, so the page stays blank while state is null.
    /// </summary>
    async void Load()
    {
        try { state = await AdvancedStore.LoadAsync(Shell); } catch (Exception ex) { Shell.ShowToast(ex.Message); }
        Render();
    }

    /// <summary>
    /// Errors are only shown as a toast, and the in-memory settings keep the change. Callers
    /// re-render right after, whether or not the save succeeded.
    /// </summary>
    async System.Threading.Tasks.Task SaveAsync()
    {
        try { await AdvancedStore.SaveAsync(Shell, state.Settings); }
        catch (Exception ex) { Shell.ShowToast(ex.Message); }
    }

    /// <summary>
    /// Returns the first node with a matching Tag. Returns null when the shell has no node list or
    /// no node has that tag.
    /// </summary>
    NodeMeta Meta(string tag) => Shell.Nodes?.Nodes?.FirstOrDefault(n => n.Tag == tag);

    /// <summary>
    /// Builds the subtitle for a node. A tag with a region gives "region · protocol", an empty
    /// region uses the localized "other" label, and an unknown tag gives an empty string.
    /// </summary>
    string SubOf(string tag)
    {
        var meta = Meta(tag);
        return meta == null ? "" : (string.IsNullOrEmpty(meta.Region) ? L.T("其他") : Format.Region(meta.Region)) + " · " + Format.Protocol(meta.Type);
    }

    /// <summary>
    /// An empty or missing region is passed to Flags.Tile as null.
    /// </summary>
    FrameworkElement Flag(string tag, double w = 22, double h = 16) => Flags.Tile(Meta(tag)?.Region is "" or null ? null : Meta(tag).Region, w, h);

    /// <summary>
    /// Uses the exit's name if it has one, otherwise "host:port". A rule with no Exit yields just
    /// ":".
    /// </summary>
    static string RuleName(ChainRule c) => !string.IsNullOrEmpty(c.Exit?.Name) ? c.Exit.Name : c.Exit?.Host + ":" + c.Exit?.Port;

    /// <summary>
    /// Any exit type other than "http" is labelled SOCKS5.
    /// </summary>
    static string ExitType(ChainRule c) => (c.Exit?.Type == "http" ? "HTTP" : "SOCKS5") + " " + L.T("出口");

    /// <summary>
    /// Clears and redraws everything, so controls never hold stale state between changes.
    /// </summary>
    void Render()
    {
        Body.Children.Clear();
        if (state == null) return;
        var s = state.Settings;
        // Replaces a null Chains with an empty array in the settings themselves, so the Length
        // checks below and in the handlers can't hit null.
        s.Chains ??= Array.Empty<ChainRule>();

        var sw = new CheckBox
        {
            Style = (Style)FindResource("Switch"), IsChecked = s.ChainEnabled,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0)
        };
        // The master switch can't be turned on with no rules. The click is reverted and the add
        // dialog opens instead; saving a new rule there turns the master switch on.
        sw.Click += async (o, e) =>
        {
            if (sw.IsChecked == true && s.Chains.Length == 0)
            {
                sw.IsChecked = false;
                Edit(null);
                return;
            }
            s.ChainEnabled = sw.IsChecked == true;
            await SaveAsync();
            Render();
        };
        var header = new DockPanel();
        DockPanel.SetDock(sw, Dock.Right);
        header.Children.Add(sw);
        header.Children.Add(Ui.Stack(Ui.Text(L.T("启用链式代理"), 14, "Text", FontWeights.SemiBold),
            Ui.Muted(L.T("只作用于已绑定的订阅节点"), 12, true)));
        Body.Children.Add(Ui.Card(header, 18, 14));

        var rulesHead = new DockPanel { Margin = new Thickness(2, 22, 0, 10) };
        var rulesCount = Ui.Muted(L.T("每个节点仅绑定一条规则"), 12);
        DockPanel.SetDock(rulesCount, Dock.Right);
        rulesHead.Children.Add(rulesCount);
        rulesHead.Children.Add(new TextBlock { Text = L.T("出口规则") + "  " + s.Chains.Length, Style = (Style)FindResource("SectionHeading"), Margin = new Thickness(0) });
        Body.Children.Add(rulesHead);

        // With no rules, an empty placeholder with its own add button is shown. Otherwise the add
        // button goes below the rule cards.
        if (s.Chains.Length == 0)
        {
            Body.Children.Add(Ui.Empty("IconLink", L.T("还没有出口规则"),
                L.T("先配置出口，再选择使用它的节点。"), L.T("添加出口规则"), () => Edit(null)));
        }
        foreach (var rule in s.Chains)
        {
            Body.Children.Add(RuleCard(rule, s.ChainEnabled));
        }
        if (s.Chains.Length != 0)
        {
            var add = Ui.Secondary(L.T("添加出口规则"), (o, e) => Edit(null));
            add.Height = 42;
            add.HorizontalAlignment = HorizontalAlignment.Stretch;
            add.Margin = new Thickness(0, 4, 0, 0);
            Body.Children.Add(add);
        }
        var tip = Ui.Muted(L.T("停用规则后仍保留节点绑定。更换出口时，可直接编辑原规则。链式代理只改变走代理的流量的出口，规则 / 全局分流照常生效。"), 12, true);
        tip.Margin = new Thickness(2, 12, 0, 0);
        Body.Children.Add(tip);
    }

    /// <summary>
    /// master is the global switch. It is used only to mark rules that are enabled but waiting for
    /// it.
    /// </summary>
    Border RuleCard(ChainRule c, bool master)
    {
        // A null Entries is treated as no bound nodes.
        var entries = c.Entries ?? Array.Empty<string>();
        var on = new CheckBox
        {
            Style = (Style)FindResource("Switch"), IsChecked = c.Enabled,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0)
        };
        // Only flips this rule's Enabled flag. Its Entries stay bound, so the nodes remain
        // unavailable to other rules.
        on.Click += async (o, e) =>
        {
            c.Enabled = on.IsChecked == true;
            await SaveAsync();
            Render();
        };
        var icon = Ui.Icon("IconLink", 18, "Muted");
        icon.Margin = new Thickness(0, 0, 12, 0);
        icon.VerticalAlignment = VerticalAlignment.Top;

        var meta = Ui.Row(Ui.Muted(ExitType(c), 12));
        // The chip appears only for an enabled rule while the master switch is off.
        if (c.Enabled && !master)
        {
            var wait = Ui.Chip(L.T("等待总开关开启"), "Muted");
            wait.Margin = new Thickness(8, 0, 0, 0);
            meta.Children.Add(wait);
        }
        meta.Margin = new Thickness(0, 6, 0, 0);
        var head = new DockPanel();
        DockPanel.SetDock(on, Dock.Right);
        head.Children.Add(on);
        DockPanel.SetDock(icon, Dock.Left);
        head.Children.Add(icon);
        head.Children.Add(Ui.Stack(Ui.Text(RuleName(c), 16, "Text", FontWeights.SemiBold), meta));

        var tags = new WrapPanel { Margin = new Thickness(0, 14, 0, 0) };
        // Previews at most three tags. The full list is behind the "all N nodes" link.
        foreach (var tag in entries.Take(3))
        {
            var label = Ui.Text(Flags.DisplayName(tag), 12, "Text");
            label.MaxWidth = 180;
            var flag = Flag(tag, 18, 13);
            flag.Margin = new Thickness(0, 0, 6, 0);
            var chip = new Border
            {
                CornerRadius = new CornerRadius(8), Padding = new Thickness(10, 6, 10, 6),
                Margin = new Thickness(0, 0, 8, 8), BorderThickness = new Thickness(1),
                Child = Ui.Row(flag, label)
            };
            chip.SetResourceReference(Border.BackgroundProperty, "Bg");
            chip.SetResourceReference(Border.BorderBrushProperty, "Border");
            tags.Children.Add(chip);
        }

        var foot = new DockPanel { Margin = new Thickness(0, 6, 0, 0) };
        var remove = Ui.Link(L.T("删除"), async (o, e) =>
        {
            // Removes the rule by Id. If that was the last rule, the master switch is turned off
            // too, which keeps the rule "no rules means disabled" that the header switch enforces.
            state.Settings.Chains = state.Settings.Chains.Where(r => r.Id != c.Id).ToArray();
            if (state.Settings.Chains.Length == 0) state.Settings.ChainEnabled = false;
            await SaveAsync();
            Render();
        });
        remove.SetResourceReference(Control.ForegroundProperty, "Danger");
        var edit = Ui.Link(L.T("编辑"), (o, e) => Edit(c));
        edit.Margin = new Thickness(0, 0, 16, 0);
        DockPanel.SetDock(remove, Dock.Right);
        DockPanel.SetDock(edit, Dock.Right);
        foot.Children.Add(remove);
        foot.Children.Add(edit);
        // The count uses the full entries array, not the three previewed chips.
        var nodes = Ui.Link(L.T("全部 %d 个节点", entries.Length) + " ›", (o, e) => ShowNodes(c));
        nodes.HorizontalAlignment = HorizontalAlignment.Left;
        foot.Children.Add(nodes);

        var card = Ui.Card(Ui.Stack(head, tags, Ui.Divider(4, 8), foot), 20, 16);
        card.Margin = new Thickness(0, 0, 0, 12);
        return card;
    }

    /// <summary>已绑定节点只读查看。</summary>
    void ShowNodes(ChainRule c)
    {
        // Lists every bound tag in stored order with a 1-based index. Rows are read-only.
        var entries = c.Entries ?? Array.Empty<string>();
        var list = new StackPanel();
        for (int i = 0; i < entries.Length; i++)
        {
            if (i > 0) list.Children.Add(Ui.Divider(0, 0));
            var index = Ui.Muted((i + 1).ToString(), 12);
            index.Width = 26;
            var flag = Flag(entries[i], 22, 16);
            flag.Margin = new Thickness(0, 0, 12, 0);
            var node = new DockPanel { Margin = new Thickness(16, 10, 16, 10) };
            DockPanel.SetDock(index, Dock.Left);
            DockPanel.SetDock(flag, Dock.Left);
            node.Children.Add(index);
            node.Children.Add(flag);
            node.Children.Add(Ui.Stack(Ui.Text(Flags.DisplayName(entries[i]), 14, "Text"), Ui.Muted(SubOf(entries[i]), 12)));
            list.Children.Add(node);
        }
        // Height cap is the larger of 220 and the window height minus 260. For example, an
        // 800-pixel-high window gives 540.
        var box = Framed(new ScrollViewer { Style = (Style)FindResource("PageScroll"), Content = list, MaxHeight = Math.Max(220, Shell.ActualHeight - 260) });
        var content = Ui.Stack(DialogHead(L.T("已绑定节点 · %d", entries.Length)),
            Ui.Muted(RuleName(c) + " · " + ExitType(c), 12, true), box);
        box.Margin = new Thickness(0, 14, 0, 0);
        Shell.ShowDialog(content, 480, false);
    }

    /// <summary>
    /// Title row with a close button docked right that closes whatever dialog the shell is showing.
    /// </summary>
    DockPanel DialogHead(string text)
    {
        var close = new Button { Style = (Style)FindResource("IconButton"), Content = Ui.Icon("IconClose", 14, "Muted"), ToolTip = L.T("关闭") };
        close.Click += (o, e) => Shell.CloseDialog();
        var head = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
        DockPanel.SetDock(close, Dock.Right);
        head.Children.Add(close);
        var title = DialogParts.Title(text);
        title.Margin = new Thickness(0);
        title.VerticalAlignment = VerticalAlignment.Center;
        head.Children.Add(title);
        return head;
    }

    /// <summary>
    /// ClipToBounds keeps the rows inside from painting over the rounded border.
    /// </summary>
    static Border Framed(UIElement content)
    {
        var border = new Border
        {
            CornerRadius = new CornerRadius(12), BorderThickness = new Thickness(1),
            Child = content, ClipToBounds = true
        };
        border.SetResourceReference(Border.BorderBrushProperty, "Border");
        return border;
    }

    /// <summary>
    /// A null rule means "add". The new rule gets a fresh Id and is enabled, but it joins Chains
    /// only when Save succeeds, so cancelling leaves the settings untouched.
    /// </summary>
    void Edit(ChainRule rule)
    {
        bool isNew = rule == null;
        rule ??= new ChainRule { Id = Guid.NewGuid().ToString("N"), Entries = Array.Empty<string>(), Exit = new ExitProxy(), Enabled = true };
        // This fallback only fills the form. Save always replaces rule.Exit with a new ExitProxy.
        var exit = rule.Exit ?? new ExitProxy();

        var name = new TextBox { Text = exit.Name, Tag = L.T("例如 家宽出口") };
        var type = new ComboBox { Height = 40, FontSize = 13, VerticalContentAlignment = VerticalAlignment.Center };
        type.Items.Add("SOCKS5");
        type.Items.Add("HTTP");
        // Index 1 is HTTP and 0 is SOCKS5. Save maps the index back to "http" or "socks5".
        type.SelectedIndex = exit.Type == "http" ? 1 : 0;
        var host = new TextBox { Text = exit.Host, Tag = L.T("地址") };
        var port = new TextBox { Text = exit.Port, Tag = L.T("端口"), Width = 100, Margin = new Thickness(8, 0, 0, 0) };
        var row = new DockPanel();
        DockPanel.SetDock(port, Dock.Right);
        row.Children.Add(port);
        row.Children.Add(host);
        var auth = new CheckBox { Style = (Style)FindResource("Check"), Content = L.T("需要用户名和密码"), IsChecked = exit.Auth, Margin = new Thickness(0, 12, 0, 8) };
        var user = new TextBox { Text = exit.Username, Tag = L.T("用户名") };
        var pass = new PasswordField { Password = exit.Password, Margin = new Thickness(0, 8, 0, 0) };
        var tls = new CheckBox { Style = (Style)FindResource("Check"), Content = L.T("HTTPS 代理（TLS）"), IsChecked = exit.Tls, Margin = new Thickness(0, 12, 0, 0) };
        // Shows username and password only when auth is checked. Shows the TLS option only while
        // HTTP is selected.
        void UpdateAuth()
        {
            user.Visibility = pass.Visibility = auth.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            tls.Visibility = type.SelectedIndex == 1 ? Visibility.Visible : Visibility.Collapsed;
        }
        auth.Click += (o, e) => UpdateAuth();
        type.SelectionChanged += (o, e) => UpdateAuth();
        UpdateAuth();

        // 被其他规则绑定的节点呈不可选「已绑定」
        var owner = new Dictionary<string, ChainRule>();
        // Maps every tag held by any other rule to that rule. If two other rules share a tag, the
        // later one in Chains wins.
        foreach (var r in state.Settings.Chains ?? Array.Empty<ChainRule>())
            if (r.Id != rule.Id) foreach (var t in r.Entries ?? Array.Empty<string>()) owner[t] = r;
        // Starts from the rule's own entries but drops tags another rule owns and tags no longer
        // in state.Nodes, so they can't be saved again.
        var picked = new HashSet<string>((rule.Entries ?? Array.Empty<string>()).Where(t => !owner.ContainsKey(t) && state.Nodes.Contains(t)));
        // free and boundTags split state.Nodes in its own order. free holds the selectable rows,
        // and boundTags the disabled ones.
        var free = state.Nodes.Where(t => !owner.ContainsKey(t)).ToList();
        var boundTags = state.Nodes.Where(t => owner.ContainsKey(t)).ToList();

        var count = Ui.Muted("");
        var toggleAll = Ui.Link("", null);
        // 勾选控件只当状态展示：点击穿透到外层整行按钮。
        var boxes = new List<CheckBox>();
        var options = new StackPanel();
        // boxes is filled in the same order as free. toggleAll relies on boxes[i] matching
        // free[i].
        for (int i = 0; i < free.Count; i++)
        {
            var tag = free[i];
            if (i > 0) options.Children.Add(Ui.Divider(0, 0));
            var cb = new CheckBox
            {
                Style = (Style)FindResource("Check"), IsChecked = picked.Contains(tag),
                VerticalAlignment = VerticalAlignment.Center, IsHitTestVisible = false
            };
            boxes.Add(cb);
            var nodeRow = NodeRow(tag, SubOf(tag), cb, false);
            // The whole row is the click target. It toggles the tag in picked and mirrors that on
            // the hit-test-invisible checkbox.
            nodeRow.Click += (o, e) =>
            {
                if (picked.Contains(tag)) picked.Remove(tag); else picked.Add(tag);
                cb.IsChecked = picked.Contains(tag);
                Refresh();
            };
            options.Children.Add(nodeRow);
        }
        // The link reads "deselect all" only when every free node is picked and there is at least
        // one free node.
        void Refresh()
        {
            count.Text = L.T("已选 %d", picked.Count) + "  ·  " + L.T("%d 个可选", free.Count);
            toggleAll.Content = picked.Count == free.Count && free.Count > 0 ? L.T("取消全选") : L.T("全选可用");
        }
        toggleAll.Click += (o, e) =>
        {
            // all is true unless every free node is already picked. With no free nodes it is true
            // but adds nothing, so the count stays at zero.
            bool all = picked.Count != free.Count || free.Count <= 0;
            picked.Clear();
            if (all) foreach (var t in free) picked.Add(t);
            for (int i = 0; i < free.Count; i++) boxes[i].IsChecked = all;
            Refresh();
        };
        Refresh();
        var picker = new DockPanel { Margin = new Thickness(0, 18, 0, 8) };
        DockPanel.SetDock(toggleAll, Dock.Right);
        picker.Children.Add(toggleAll);
        picker.Children.Add(Ui.Row(Ui.Text(L.T("订阅节点"), 14, "Text", FontWeights.SemiBold), count));
        ((TextBlock)((StackPanel)picker.Children[1]).Children[1]).Margin = new Thickness(10, 0, 0, 0);

        var listBox = Framed(options);

        // The section exists only when other rules hold some nodes. Its list starts collapsed.
        Border boundBox = null;
        if (boundTags.Count > 0)
        {
            var boundList = new StackPanel { Visibility = Visibility.Collapsed };
            for (int i = 0; i < boundTags.Count; i++)
            {
                if (i > 0) boundList.Children.Add(Ui.Divider(0, 0));
                var boundRow = NodeRow(boundTags[i], L.T("已绑定：%s", RuleName(owner[boundTags[i]])),
                    new CheckBox { Style = (Style)FindResource("Check"), IsEnabled = false, VerticalAlignment = VerticalAlignment.Center }, true);
                boundRow.IsEnabled = false;
                boundList.Children.Add(boundRow);
            }
            var arrow = Ui.Icon("IconChevronRight", 12, "Muted");
            var toggle = new Button { Style = (Style)FindResource("RowButton"), Padding = new Thickness(16, 12, 16, 12) };
            var head = new DockPanel();
            var meta = Ui.Row(Ui.Muted(boundTags.Count.ToString(), 12), arrow);
            ((FrameworkElement)meta.Children[1]).Margin = new Thickness(6, 0, 0, 0);
            DockPanel.SetDock(meta, Dock.Right);
            head.Children.Add(meta);
            head.Children.Add(Ui.Text(L.T("已绑定其他规则"), 13));
            toggle.Content = head;
            toggle.Click += (o, e) =>
            {
                // Toggles the list and rotates the chevron 90 degrees while it is open.
                bool show = boundList.Visibility != Visibility.Visible;
                boundList.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
                arrow.RenderTransformOrigin = new Point(0.5, 0.5);
                arrow.RenderTransform = new RotateTransform(show ? 90 : 0);
            };
            boundBox = Framed(Ui.Stack(toggle, boundList));
            boundBox.Margin = new Thickness(0, 10, 0, 0);
        }

        var error = Ui.Error();
        // Checks run in order: host, then port, then selection. The first failure shows its
        // message and stops. For example, a port of "0", "70000" or "abc" is rejected.
        async void Save(object o, RoutedEventArgs e)
        {
            if (host.Text.Trim().Length == 0)
            {
                Ui.ShowError(error,L.T("请填写出口代理地址"));
                return;
            }
            if (!int.TryParse(port.Text.Trim(), out int portValue) || portValue < 1 || portValue > 65535)
            {
                Ui.ShowError(error,L.T("端口应为 1–65535"));
                return;
            }
            if (picked.Count == 0)
            {
                Ui.ShowError(error,L.T("请至少选择一个节点"));
                return;
            }
            // Snapshots the four values the save mutates, so a failed write can restore them
            // exactly.
            var before = (rule.Exit, rule.Entries, state.Settings.Chains, state.Settings.ChainEnabled);
            // Trims name and host but keeps username and password as typed. TLS can only be true
            // for HTTP.
            rule.Exit = new ExitProxy
            {
                Name = name.Text.Trim(), Type = type.SelectedIndex == 1 ? "http" : "socks5",
                Host = host.Text.Trim(), Port = portValue.ToString(), Auth = auth.IsChecked == true,
                Username = user.Text, Password = pass.Password, Tls = type.SelectedIndex == 1 && tls.IsChecked == true
            };
            // Entries follow the order of state.Nodes, not the order nodes were clicked.
            rule.Entries = state.Nodes.Where(picked.Contains).ToArray();
            var chains = (state.Settings.Chains ?? Array.Empty<ChainRule>()).ToList();
            // Replaces an existing rule with the same Id in place, otherwise appends the new rule.
            var at = chains.FindIndex(r => r.Id == rule.Id);
            if (at >= 0) chains[at] = rule;
            else chains.Add(rule);
            state.Settings.Chains = chains.ToArray();
            // Adding a rule also turns the master switch on.
            if (isNew) state.Settings.ChainEnabled = true;
            try
            {
                // The dialog closes and the page redraws only after the write succeeds. On failure
                // the snapshot is restored and the dialog stays open with the error.
                await AdvancedStore.SaveAsync(Shell, state.Settings);
                Shell.CloseDialog();
                Render();
            }
            catch (Exception ex)
            {
                (rule.Exit, rule.Entries, state.Settings.Chains, state.Settings.ChainEnabled) = before;
                Ui.ShowError(error, ex.Message);
            }
        }

        var exitHeading = Ui.Text(L.T("出口代理"), 14, "Text", FontWeights.SemiBold);
        exitHeading.Margin = new Thickness(0, 6, 0, 0);
        var stack = Ui.Stack(
            Ui.Muted(L.T("选中的节点通过同一个出口访问网络"), 12, true),
            exitHeading,
            DialogParts.Label(L.T("名称（选填）"), 10), name,
            DialogParts.Label(L.T("类型"), 12), type,
            DialogParts.Label(L.T("出口地址"), 12), row,
            auth, user, pass, tls, picker, listBox);
        if (boundBox != null)
        {
            stack.Children.Add(boundBox);
        }
        var note = Ui.Muted(L.T("已绑定节点需先从原规则移除，停用规则不会解除绑定。连接顺序：设备 → 订阅节点 → 出口代理 → 网站。"), 12, true);
        note.Margin = new Thickness(0, 12, 0, 0);
        stack.Children.Add(note);
        stack.Children.Add(error);

        var save = DialogParts.Primary(L.T("保存设置"));
        var cancel = DialogParts.Secondary(L.T("取消"));
        cancel.Click += (o, e) => Shell.CloseDialog();
        save.Click += Save;
        var buttons = DialogParts.Buttons(cancel, save);
        buttons.Margin = new Thickness(0, 16, 0, 0);

        // The form scrolls with a height cap that is the larger of 260 and the window height minus
        // 230. The buttons stay outside the scroll area.
        var content = Ui.Stack(DialogHead(isNew ? L.T("添加出口规则") : L.T("编辑出口规则")),
            new ScrollViewer { Style = (Style)FindResource("PageScroll"), Content = stack, MaxHeight = Math.Max(260, Shell.ActualHeight - 230), Padding = new Thickness(0, 0, 6, 0) },
            buttons);
        Shell.ShowDialog(content, 600, false);
    }

    /// <summary>
    /// Shared row layout for selectable and bound nodes, with the checkbox docked right. dim lowers
    /// opacity for rows that belong to other rules.
    /// </summary>
    Button NodeRow(string tag, string sub, CheckBox box, bool dim)
    {
        var flag = Flag(tag, 22, 16);
        flag.Margin = new Thickness(0, 0, 12, 0);
        var line = new DockPanel();
        DockPanel.SetDock(box, Dock.Right);
        DockPanel.SetDock(flag, Dock.Left);
        line.Children.Add(box);
        line.Children.Add(flag);
        line.Children.Add(Ui.Stack(Ui.Text(Flags.DisplayName(tag), 14, "Text"), Ui.Muted(sub, 12)));
        var row = new Button { Style = (Style)FindResource("RowButton"), Content = line, Padding = new Thickness(16, 10, 16, 10) };
        if (dim) row.Opacity = 0.55;
        return row;
    }
}
