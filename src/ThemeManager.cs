/*
 * Writes the theme brushes into the application's resources under fixed keys. The styles and icon
 * geometries in Theme.xaml refer to them with DynamicResource, and views with SetResourceReference,
 * so calling Apply again recolours the open windows.
 */
using Microsoft.Win32;
using System;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media;

namespace Calralio
{
    public static class ThemeManager
    {
        private const string Personalize = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";
        private const uint BuiltInAccent = 0x2563EB;

        private static readonly string[] Keys =
            { "Text", "Muted", "Faint", "Bg", "Surface", "Border", "MarkBorder", "Good", "Warn", "Danger", "Online" };
        private static readonly uint[] Light =
            { 0x1F2328, 0x6B7280, 0xA3A9B3, 0xF4F5F7, 0xFFFFFF, 0xE4E7EB, 0xC4C9D1, 0x16A34A, 0xD97706, 0xDC2626, 0x22C55E };
        private static readonly uint[] Dark =
            { 0xE7E9EC, 0x9AA1AB, 0x5E656F, 0x16181B, 0x212429, 0x33373E, 0x4A5059, 0x4ADE80, 0xFBBF24, 0xF87171, 0x4ADE80 };

        /// <summary>theme: "light", "dark", else follows Windows; brandColor: "#RRGGBB" or null for the built-in accent.</summary>
        public static void Apply(string theme, string brandColor)
        {
            var dark = theme == "dark" || (theme != "light" && SystemIsDark());
            var r = Application.Current.Resources;
            var colors = dark ? Dark : Light;
            for (var i = 0; i < Keys.Length; i++) r[Keys[i]] = Brush(Rgb(colors[i]));

            var accent = Rgb(brandColor != null && Regex.IsMatch(brandColor, "^#[0-9A-Fa-f]{6}$")
                ? Convert.ToUInt32(brandColor.Substring(1), 16) : BuiltInAccent);
            r["Accent"] = Brush(accent);
            r["Meter"] = Brush(accent);
            r["AccentSoft"] = Brush(Color.FromArgb((byte)(dark ? 0x38 : 0x1C), accent.R, accent.G, accent.B));
            // On dark backgrounds links take a lighter shade of the accent.
            r["Link"] = Brush(dark ? Color.FromRgb(Lift(accent.R), Lift(accent.G), Lift(accent.B)) : accent);
            r["OnAccent"] = Brush(0.299 * accent.R + 0.587 * accent.G + 0.114 * accent.B > 170
                ? Rgb(0x111111) : Colors.White);
        }

        /// <summary>Windows 10 and later: AppsUseLightTheme = 0 means dark; a missing value means light.</summary>
        private static bool SystemIsDark() => Registry.GetValue(Personalize, "AppsUseLightTheme", 1) is int v && v == 0;

        private static Color Rgb(uint v) => Color.FromRgb((byte)(v >> 16), (byte)(v >> 8), (byte)v);

        private static byte Lift(byte c) => (byte)(c + (255 - c) * 0.35);

        private static SolidColorBrush Brush(Color c)
        {
            var b = new SolidColorBrush(c);
            b.Freeze();
            return b;
        }
    }
}
