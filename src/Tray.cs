/*
 * The notification-area icon: a WinForms NotifyIcon living beside the WPF windows. Its tooltip
 * tells the connection state, double-click brings the window forward, and the menu opens the
 * window, disconnects while connected, or quits. The icon is drawn from the panel's logo: a logo
 * with transparent corners sits on a white square, an opaque one fills the icon. After a language
 * switch App hands over the new window and the texts are built again.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Forms;
using Calralio.I18n;
using Calralio.Views;

namespace Calralio
{
    public sealed class Tray : IDisposable
    {
        private readonly NotifyIcon icon = new NotifyIcon { Icon = SystemIcons.Application };
        private readonly Action exit;
        private MainWindow window;
        private bool connected;
        /// <summary>Handle of the icon drawn from the logo, destroyed when replaced.</summary>
        private IntPtr drawn;

        [DllImport("user32.dll")]
        private static extern bool DestroyIcon(IntPtr handle);

        public Tray(MainWindow window, Action exit)
        {
            this.exit = exit;
            icon.DoubleClick += (_, _) => ShowWindow();
            SetWindow(window);
            icon.Visible = true;
        }

        public void SetWindow(MainWindow window)
        {
            this.window = window;
            SetConnected(connected);
        }

        /// <summary>Tooltip and menu follow the state; the app name is read again each time.</summary>
        public void SetConnected(bool on)
        {
            connected = on;
            var name = window.Hello?.AppName ?? window.Title;
            var tip = name + " · " + (on ? L.T("已连接") : L.T("未连接"));
            icon.Text = tip.Length > 63 ? tip.Substring(0, 63) : tip;
            var menu = new ContextMenuStrip();
            menu.Items.Add(L.T("打开 %s", name), null, (_, _) => ShowWindow());
            if (on) menu.Items.Add(L.T("断开连接"), null, async (_, _) => await window.ToggleConnectAsync());
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(L.T("退出 %s", name), null, (_, _) => exit());
            var old = icon.ContextMenuStrip;
            icon.ContextMenuStrip = menu;
            old?.Dispose();
        }

        public void SetLogo(byte[] logo)
        {
            try
            {
                using var source = new Bitmap(new MemoryStream(logo));
                using var canvas = new Bitmap(32, 32);
                using (var g = Graphics.FromImage(canvas))
                {
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    if (LogoShape.Opaque(source)) g.DrawImage(source, 0, 0, 32, 32);
                    else
                    {
                        g.FillRectangle(Brushes.White, 0, 0, 32, 32);
                        g.DrawImage(source, 4, 4, 24, 24);
                    }
                }
                var handle = canvas.GetHicon();
                icon.Icon = Icon.FromHandle(handle);
                if (drawn != IntPtr.Zero) DestroyIcon(drawn);
                drawn = handle;
                SetConnected(connected);
            }
            catch (Exception e) { Core.GuiLog.Warn("托盘图标生成失败：" + e.Message); }
        }

        public void ShowWindow()
        {
            window.Show();
            if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
            window.Activate();
        }

        public void Dispose()
        {
            icon.Visible = false;
            icon.ContextMenuStrip?.Dispose();
            icon.Dispose();
            if (drawn != IntPtr.Zero) DestroyIcon(drawn);
        }
    }
}
