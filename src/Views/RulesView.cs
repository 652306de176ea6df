/*
 * A settings page that lists user-defined routing rules and the read-only default rules, and opens
 * a dialog to add, edit or delete a custom rule. Load fetches the stored settings and the core's
 * rule list, then Render rebuilds the whole body from those two fields. Edit changes the shared
 * settings object in place, saves it through AdvancedStore, and on success closes the dialog and
 * calls Load again. On a failed save it restores the previous values so the page stays consistent
 * with what is stored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Calralio.Core;
using Calralio.Controls;
using Calralio.I18n;

namespace Calralio.Views
{
    public class RulesView : SubPage
    {
        /// <summary>
        /// Settings whose CustomRules array is read by Render and replaced by Edit's save and
        /// delete handlers.
        /// </summary>
        private AdvancedState state;
        private RulesInfo rules;
        /// <summary>
        /// Created once and moved into each newly built header, so its click handler is wired only
        /// one time.
        /// </summary>
        private readonly Button add;

        /// <summary>
        /// Load is started without being awaited, so the page first appears empty and fills in when
        /// both loads finish.
        /// </summary>
        public RulesView(MainWindow shell) : base(shell, L.T("路由规则"), L.T("自定义规则优先匹配，仅在规则模式下生效"))
        {
            add = Ui.Primary(L.T("添加规则"), (_, _) => Edit(null));
            add.Height = 36;
            Load();
        }

        /// <summary>
        /// Errors are only shown as a toast. Render still runs, so after a failed reload the fields
        /// keep their earlier values and the previous data is drawn again.
        /// </summary>
        private async void Load()
        {
            try
            {
                state = await AdvancedStore.LoadAsync(Shell);
                rules = await Shell.Core.RulesAsync();
            }
            catch (Exception ex) { Shell.ShowToast(ex.Message); }
            Render();
        }

        private void Render()
        {
            Body.Children.Clear();
            // Stays blank until both loads have succeeded at least once.
            if (state is null || rules is null) return;
            var custom = state.Settings.CustomRules;

            var head = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
            // A WPF element can have only one parent, so the button is detached from the previous
            // render's header before being added to the new one.
            if (add.Parent is Panel pp) pp.Children.Remove(add);
            DockPanel.SetDock(add, Dock.Right);
            add.VerticalAlignment = VerticalAlignment.Center;
            head.Children.Add(add);
            head.Children.Add(new TextBlock { Text = L.T("自定义规则") + "  " + custom.Length, Style = (Style)FindResource("SectionHeading"), Margin = new Thickness(0), VerticalAlignment = VerticalAlignment.Center });
            Body.Children.Add(head);

            if (custom.Length == 0) Body.Children.Add(Ui.Empty("IconGrid", L.T("还没有自定义规则"), L.T("例如让某个网站直连，或屏蔽广告域名。")));
            else
            {
                var rows = new StackPanel();
                for (var i = 0; i < custom.Length; i++)
                {
                    if (i > 0) rows.Children.Add(Ui.Divider());
                    var r = custom[i];
                    // Shown numbers are one-based, so custom[0] is labelled 1.
                    var btn = new Button { Style = (Style)FindResource("RowButton"), Content = Line(i + 1, r.Value, r.Type, AdvancedStore.TargetText(r.Target), true) };
                    // The closure captures this row's rule object, which Edit then changes
                    // directly.
                    btn.Click += (_, _) => Edit(r);
                    rows.Children.Add(btn);
                }
                Body.Children.Add(new Border { Style = (Style)FindResource("Card"), Child = rows, ClipToBounds = true });
            }

            Body.Children.Add(new TextBlock { Text = L.T((rules.Builtin ? L.T("默认规则（国内直连）") : L.T("默认规则"))) + "  " + rules.Default.Length, Style = (Style)FindResource("SectionHeading"), Margin = new Thickness(2, 22, 0, 10) });
            var list = new StackPanel { Margin = new Thickness(16, 6, 16, 6) };
            var n = 0;
            foreach (var line in rules.Default)
            {
                if (++n > 1) list.Children.Add(Ui.Divider());
                // The catch-all MATCH line has no meaningful value, so a generic label is shown in
                // its place.
                var value = line.Type == "MATCH" ? L.T("其他流量") : line.Value;
                // Unsupported default lines show a skip label instead of a target and are dimmed
                // at 76.
                var target = line.Supported ? AdvancedStore.TargetText(line.Target) : L.T("不支持，已跳过");
                var row = Line(n, value, line.Type, target, false);
                row.Margin = new Thickness(0, 8, 0, 8);
                if (!line.Supported) row.Opacity = 0.55;
                list.Children.Add(row);
                // Caps the list at 300 rows. The 300th row is added first, then the note, then the
                // loop stops.
                if (n >= 300) { list.Children.Add(Ui.Muted(L.T("仅显示前 300 条"), 12, true)); break; }
            }
            Body.Children.Add(new Border { Style = (Style)FindResource("Card"), Child = list });
            var note = Ui.Muted(L.T("默认规则只读，未命中自定义规则时按顺序匹配。"), 12, true);
            note.Margin = new Thickness(2, 10, 0, 0);
            Body.Children.Add(note);
        }

        /// <summary>
        /// Builds one row. Right-docked children are added first and stack inward from the right
        /// edge (chevron, target, type), and the value added last fills the remaining width. The
        /// fixed widths keep the columns aligned across rows.
        /// </summary>
        private static DockPanel Line(int index, string value, string type, string target, bool chevron)
        {
            var row = new DockPanel();
            var no = Ui.Muted(index.ToString(), 12);
            no.Width = 30;
            DockPanel.SetDock(no, Dock.Left);
            row.Children.Add(no);
            if (chevron)
            {
                var ch = Ui.Icon("IconChevronRight", 13, "Faint");
                ch.Margin = new Thickness(10, 0, 0, 0);
                DockPanel.SetDock(ch, Dock.Right);
                row.Children.Add(ch);
            }
            // Colour is chosen by comparing the display text with the same localized labels Edit
            // uses for block and direct. Any other target gets the link colour.
            var kind = Ui.Text(target, 12, target == L.T("拒绝访问") ? "Danger" : (target == L.T("直连") ? "Good" : "Link"), null);
            kind.Width = 90;
            kind.TextAlignment = TextAlignment.Right;
            DockPanel.SetDock(kind, Dock.Right);
            row.Children.Add(kind);
            var side = Ui.Muted(type, 11);
            side.Width = 110;
            DockPanel.SetDock(side, Dock.Right);
            row.Children.Add(side);
            row.Children.Add(Ui.Text(value, 13, "Text", null));
            return row;
        }

        // 编辑 / 添加 --------------------------------------------
        private void Edit(CustomRule rule)
        {
            var isNew = rule is null;
            // A null rule means "add". The default is a direct DOMAIN-SUFFIX rule with a
            // 32-hex-digit id (Guid "N" format, no hyphens).
            rule ??= new CustomRule { Id = Guid.NewGuid().ToString("N"), Type = "DOMAIN-SUFFIX", Target = "direct", Value = "" };
            (string Value, string Label)[] types =
            {
                ("DOMAIN-SUFFIX", L.T("域名后缀（含子域名）")),
                ("DOMAIN", L.T("完整域名")),
                ("IP-CIDR", L.T("IP / 网段")),
            };
            (string Value, string Label)[] targets =
            {
                ("direct", L.T("直连")),
                ("proxy", L.T("代理")),
                ("block", L.T("拒绝访问")),
            };
            var type = new ComboBox { Height = 40, FontSize = 13, VerticalContentAlignment = VerticalAlignment.Center };
            foreach (var t in types) type.Items.Add(L.T(t.Label));
            // FindIndex returns -1 for a type not in the list. Math.Max maps that to 0, so the
            // first option is preselected and would be saved if the user saves.
            type.SelectedIndex = Math.Max(0, Array.FindIndex(types, t => t.Value == rule.Type));
            var target = new ComboBox { Height = 40, FontSize = 13, VerticalContentAlignment = VerticalAlignment.Center };
            foreach (var t in targets) target.Items.Add(L.T(t.Label));
            target.SelectedIndex = Math.Max(0, Array.FindIndex(targets, t => t.Value == rule.Target));
            var value = new TextBox { Text = rule.Value, Tag = L.T("例如 example.com 或 192.168.1.0/24") };
            var error = Ui.Error();

            var panel = Ui.Stack(
                DialogParts.Title(isNew ? L.T("添加规则") : L.T("编辑规则")),
                DialogParts.Label(L.T("匹配方式")), type,
                DialogParts.Label(L.T("内容"), 14), value,
                DialogParts.Label(L.T("动作"), 14), target,
                error);
            var save = DialogParts.Primary(L.T("保存"));
            var cancel = DialogParts.Secondary(L.T("取消"));
            cancel.Click += (_, _) => Shell.CloseDialog();
            var actions = DialogParts.Buttons(cancel, save);
            if (!isNew)
            {
                var del = Ui.Link(L.T("删除规则"), async (_, _) =>
                {
                    // Where builds a new array, so kept still holds the old one and can be
                    // restored if the save throws.
                    var kept = state.Settings.CustomRules;
                    state.Settings.CustomRules = state.Settings.CustomRules.Where(r => r.Id != rule.Id).ToArray();
                    // Reloading after a successful save re-renders from the stored settings.
                    try { await AdvancedStore.SaveAsync(Shell, state.Settings); Shell.CloseDialog(); Load(); }
                    catch (Exception ex) { state.Settings.CustomRules = kept; Ui.ShowError(error, ex.Message); }
                });
                del.SetResourceReference(Control.ForegroundProperty, "Danger");
                actions.Children.Insert(0, del);
                del.Margin = new Thickness(0, 0, 16, 0);
            }
            save.Click += async (_, _) =>
            {
                // Whitespace-only input trims to empty and is rejected before anything is changed.
                var v = value.Text.Trim();
                if (v.Length == 0) { Ui.ShowError(error, L.T("规则内容不能为空")); return; }
                // For an existing rule this object is the one held in the array, so its fields and
                // the array reference are snapshotted to undo the in-place edit on failure.
                var before = (rule.Type, rule.Target, rule.Value, state.Settings.CustomRules);
                rule.Type = types[type.SelectedIndex].Value;
                rule.Target = targets[target.SelectedIndex].Value;
                rule.Value = v;
                var list = state.Settings.CustomRules.ToList();
                var i = list.FindIndex(r => r.Id == rule.Id);
                // Matches by id: an existing rule is replaced at its position, and a new one is
                // appended to the end.
                if (i >= 0) list[i] = rule; else list.Add(rule);
                state.Settings.CustomRules = list.ToArray();
                try { await AdvancedStore.SaveAsync(Shell, state.Settings); Shell.CloseDialog(); Load(); }
                catch (Exception ex) { (rule.Type, rule.Target, rule.Value, state.Settings.CustomRules) = before; Ui.ShowError(error, ex.Message); }
            };
            actions.Margin = new Thickness(0, 18, 0, 0);
            panel.Children.Add(actions);
            Shell.ShowDialog(panel, 460);
        }
    }
}
