/*
 * Shows the provider's notices as cards with unread markers and opens one in a dialog. Load asks
 * Shell.Fetch under the key "notices" with a five-minute span, a cached source and a fresh one;
 * each delivered array is stored and drawn by Render. Render picks one state from notices and
 * error: loading, failed with retry, empty, or a summary plus one row per notice. Opening a notice
 * records it as read, saves, and redraws.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Calralio.Core;
using Calralio.I18n;

namespace Calralio.Views
{
    /// <summary>服务商公告：列表标出未读，点开看正文并记为已读。</summary>
    public class NoticesView : SubPage
    {
        private Notice[] notices;
        private string error;

        public NoticesView(MainWindow shell) : base(shell, L.T("公告"))
        {
            Load();
        }

        private async void Load(bool force = false)
        {
            try
            {
                // A null result from NoticesAsync becomes an empty array, so the page shows the
                // empty state instead of staying on loading.
                await Shell.Fetch("notices", TimeSpan.FromMinutes(5), Shell.Core.CachedNoticesAsync,
                    async () => await Shell.Core.NoticesAsync() ?? new Notice[0],
                    v => { notices = v; Render(); }, force);
                // A success clears any earlier error. On failure, an auth error goes to the login
                // page without redrawing. Any other error is kept only while nothing has loaded,
                // so notices already on screen stay and the message is dropped.
                error = null;
            }
            catch (CoreException e) when (e.Kind == "auth") { Shell.ShowAuth(); return; }
            catch (Exception e) { if (notices == null) error = e.Message; }
            Render();
        }

        /// <summary>
        /// Every time the page is shown, it loads again without force.
        /// </summary>
        public override void Shown() => Load();

        private void Render()
        {
            Body.Children.Clear();
            if (notices == null)
            {
                Body.Children.Add(error == null
                    ? Ui.Empty("IconFile", L.T("正在加载公告…"), L.T("请稍候。"))
                    : Ui.Empty("IconAlert", L.T("公告加载失败"), error, L.T("重试"), () => Load(true)));
                return;
            }
            if (notices.Length == 0)
            {
                Body.Children.Add(Ui.Empty("IconFile", L.T("暂无公告"), L.T("服务商发布公告后会显示在这里。")));
                return;
            }
            // Read state lives in Shell.Settings keyed by ReadKey, so this count and the per-row
            // chips agree.
            var unread = notices.Count(n => !Shell.Settings.IsNoticeRead(n.ReadKey));
            var summary = Ui.Muted(unread > 0 ? L.T("%d 条公告 · %d 条未读", notices.Length, unread)
                : L.T("%d 条公告 · 全部已读", notices.Length), 12, true);
            summary.Margin = new Thickness(2, 0, 0, 12);
            Body.Children.Add(summary);
            foreach (var n in notices) Body.Children.Add(Row(n));
        }

        private FrameworkElement Row(Notice n)
        {
            var head = new DockPanel();
            // The list shows UpdatedAt when it is positive and falls back to CreatedAt; the dialog
            // always shows CreatedAt.
            var time = Ui.Muted(Format.Short(n.UpdatedAt > 0 ? n.UpdatedAt : n.CreatedAt), 12, false);
            DockPanel.SetDock(time, Dock.Right);
            head.Children.Add(time);
            if (!Shell.Settings.IsNoticeRead(n.ReadKey))
            {
                var chip = Ui.Chip(L.T("未读"), "Danger");
                chip.Margin = new Thickness(0, 0, 8, 0);
                DockPanel.SetDock(chip, Dock.Left);
                head.Children.Add(chip);
            }
            var title = Ui.Text("", 15, "Text", FontWeights.SemiBold);
            Html.Inline(title, n.Title);
            head.Children.Add(title);
            // The preview is the first non-blank entry of Lines; a null Lines, or one with only
            // blank entries, falls back to the plain text of Content.
            var preview = Ui.Muted(n.Lines?.FirstOrDefault(l => !string.IsNullOrWhiteSpace(l)) ?? Html.Plain(n.Content ?? ""), 12, false);
            preview.Margin = new Thickness(0, 8, 0, 0);
            var row = new Button { Style = (Style)FindResource("RowButton"), Content = Ui.Stack(head, preview),
                Padding = new Thickness(20, 16, 20, 16) };
            row.Click += (s, e) => Open(n);
            return new Border { Style = (Style)FindResource("Card"), Child = row, Margin = new Thickness(0, 0, 0, 12), ClipToBounds = true };
        }

        private void Open(Notice n)
        {
            // Marking and saving come before Render, so the redrawn list already drops this
            // notice's chip and counts one fewer unread.
            Shell.Settings.MarkNoticeRead(n.ReadKey);
            Shell.Settings.Save(Shell.TenantId);
            Render();
            var close = new Button { Style = (Style)FindResource("IconButton"), Content = Ui.Icon("IconClose", 14, "Muted"),
                ToolTip = L.T("关闭"), VerticalAlignment = VerticalAlignment.Top };
            close.Click += (s, e) => Shell.CloseDialog();
            var top = new DockPanel { Margin = new Thickness(0, 0, 0, 4) };
            DockPanel.SetDock(close, Dock.Right);
            top.Children.Add(close);
            var title = DialogParts.Title("");
            title.Margin = new Thickness(0);
            title.TextWrapping = TextWrapping.Wrap;
            Html.Inline(title, string.IsNullOrEmpty(n.Title) ? L.T("公告详情") : n.Title);
            top.Children.Add(title);
            var time = Ui.Muted(Format.DateTime(n.CreatedAt), 12, false);
            time.Margin = new Thickness(0, 0, 0, 14);
            var text = new ScrollViewer { Style = (Style)FindResource("PageScroll"), MaxHeight = 420, Content = Html.Block(n.Content ?? "", 13) };
            Shell.ShowDialog(Ui.Stack(top, time, text), 520);
        }
    }
}
