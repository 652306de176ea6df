using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Calralio.I18n;

namespace Calralio.Controls
{
    /// <summary>A password box framed like the theme's TextBox, with a toggle that shows the password as text.</summary>
    public class PasswordField : UserControl
    {
        private static readonly Geometry Eye = Geometry.Parse(
            "M2 12 C4.5 7.5 8 5 12 5 C16 5 19.5 7.5 22 12 C19.5 16.5 16 19 12 19 C8 19 4.5 16.5 2 12 Z " +
            "M12 9 A3 3 0 1 0 12 15 A3 3 0 1 0 12 9 Z");

        private readonly PasswordBox box = new()
        {
            BorderThickness = new Thickness(0), Background = Brushes.Transparent, VerticalAlignment = VerticalAlignment.Center,
        };
        private readonly TextBox text = new()
        {
            BorderThickness = new Thickness(0), Background = Brushes.Transparent, Padding = new Thickness(0),
            VerticalAlignment = VerticalAlignment.Center, Visibility = Visibility.Collapsed,
        };
        private readonly Button toggle = new() { Focusable = false, ToolTip = L.T("显示密码") };
        private bool shown;

        public PasswordField()
        {
            FontSize = 13;
            box.SetResourceReference(ForegroundProperty, "Text");
            box.SetResourceReference(PasswordBox.CaretBrushProperty, "Text");
            var eye = new Icon { Data = Eye, Size = 16 };
            eye.SetResourceReference(ForegroundProperty, "Muted");
            toggle.Content = eye;
            toggle.SetResourceReference(StyleProperty, "IconButton");
            toggle.Click += (_, _) => Show(!shown);
            DockPanel.SetDock(toggle, Dock.Right);

            var frame = new Border
            {
                CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(1), MinHeight = 36,
                Padding = new Thickness(10, 0, 4, 0),
                Child = new DockPanel { Children = { toggle, new Grid { Children = { box, text } } } },
            };
            frame.SetResourceReference(Border.BackgroundProperty, "Surface");
            frame.SetResourceReference(Border.BorderBrushProperty, "Border");
            IsKeyboardFocusWithinChanged += (_, _) =>
                frame.SetResourceReference(Border.BorderBrushProperty, IsKeyboardFocusWithin ? "Accent" : "Border");
            Content = frame;
        }

        public string Password
        {
            get => shown ? text.Text : box.Password;
            set { box.Password = value ?? ""; text.Text = value ?? ""; }
        }

        public void Clear() => Password = "";

        public bool FocusInput() => shown ? text.Focus() : box.Focus();

        /// <summary>Focuses the inner box, which the frame itself can't take.</summary>
        public new bool Focus() => FocusInput();

        private void Show(bool on)
        {
            if (on) text.Text = box.Password;
            else box.Password = text.Text;
            shown = on;
            text.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
            box.Visibility = on ? Visibility.Collapsed : Visibility.Visible;
            toggle.ToolTip = on ? L.T("隐藏密码") : L.T("显示密码");
            FocusInput();
        }
    }
}
