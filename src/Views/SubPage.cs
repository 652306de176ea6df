/*
 * Base for pages that sit behind a back button. The constructor builds a header row with back,
 * support and titles, places the subclass's Body under it, and wraps both in a styled
 * ScrollViewer.
 */
using System.Windows.Controls;
using Calralio.I18n;

namespace Calralio.Views
{
    /// <summary>带返回按钮的子页：顶栏返回 + 标题 + 联系客服，下方为页内容。</summary>
    public abstract class SubPage : UserControl, IPage
    {
        protected readonly MainWindow Shell;
        /// <summary>
        /// Subclasses add their page content here, below the header.
        /// </summary>
        protected readonly StackPanel Body = new();

        private readonly DockPanel header = new() { Margin = new System.Windows.Thickness(0, 0, 0, 16) };

        protected SubPage(MainWindow shell, string title, string subtitle = null)
        {
            Shell = shell;
            var back = new Button
            {
                Style = (System.Windows.Style)FindResource("IconButton"),
                ToolTip = L.T("返回"), Content = Ui.Icon("IconChevronLeft", 16, "Text"),
                Margin = new System.Windows.Thickness(0, 0, 14, 0),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
            };
            back.Click += (_, _) => shell.Back();
            DockPanel.SetDock(back, Dock.Left);
            header.Children.Add(back);
            var sp = Ui.SupportButton(shell);
            DockPanel.SetDock(sp, Dock.Right);
            header.Children.Add(sp);
            var titles = Ui.Stack(new TextBlock { Text = title, Style = (System.Windows.Style)FindResource("H1") });
            if (!string.IsNullOrEmpty(subtitle)) titles.Children.Add(Ui.Muted(subtitle));
            titles.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            // The titles are added last, so the DockPanel gives them whatever width the docked
            // buttons leave.
            header.Children.Add(titles);
            var stack = new StackPanel { Margin = new System.Windows.Thickness(24, 16, 24, 24) };
            stack.Children.Add(header);
            stack.Children.Add(Body);
            Content = new ScrollViewer { Style = (System.Windows.Style)FindResource("PageScroll"), Content = stack };
        }

        /// <summary>
        /// Inserting at index 1 puts the element after the back button and before the support
        /// button in dock order. It therefore takes the rightmost slot and pushes the support
        /// button left, and each later call lands further right still.
        /// </summary>
        protected void HeaderRight(System.Windows.UIElement e)
        {
            DockPanel.SetDock(e, Dock.Right);
            header.Children.Insert(1, e);
        }

        /// <summary>
        /// No-op defaults for IPage; subclasses override only the hooks they need.
        /// </summary>
        public virtual void Refresh() { }
        public virtual void Shown() { }
    }
}
