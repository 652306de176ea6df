using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Calralio.Controls;

namespace Calralio.Views
{
    /// <summary>
    /// The flag tile for a subscription. Flags are shipped as PNG resources keyed by
    /// country code; anything not covered falls back to a globe.
    /// </summary>
    public static class Flags
    {
        static readonly Dictionary<string, ImageSource> Cache
            = new Dictionary<string, ImageSource>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Flag artwork for an ISO 3166-1 alpha-2 code, or null when nothing has been
        /// shipped for it.
        /// </summary>
        public static ImageSource Image(string code)
        {
            if (string.IsNullOrEmpty(code) || code.Length != 2) return null;
            if (Cache.TryGetValue(code, out ImageSource cached)) return cached;

            // Decoded once and cached, misses included.
            try
            {
                var bi = new BitmapImage();
                bi.BeginInit();
                bi.UriSource = new Uri("pack://application:,,,/Flags/"
                    + code.ToLowerInvariant() + ".png");
                bi.CacheOption = BitmapCacheOption.OnLoad;
                bi.EndInit();
                bi.Freeze();
                cached = bi;
            }
            catch (Exception) { cached = null; }   // no artwork for this code
            Cache[code] = cached;
            return cached;
        }

        /// <summary>
        /// A small rounded flag for a list row: the artwork with a hairline edge.
        /// Without artwork it degrades to a globe on the accent tint.
        /// </summary>
        public static FrameworkElement Tile(string code, double width = 24, double height = 18)
        {
            var img = Image(code);
            var border = new Border
            {
                Width = width, Height = height, CornerRadius = new CornerRadius(3),
                VerticalAlignment = VerticalAlignment.Center, ClipToBounds = true,
            };
            if (img != null)
            {
                border.Background = new ImageBrush(img) { Stretch = Stretch.UniformToFill };
                border.BorderThickness = new Thickness(0.5);
                border.BorderBrush = new SolidColorBrush(
                    Color.FromArgb(0x22, 0, 0, 0));
            }
            else
            {
                border.SetResourceReference(Border.BackgroundProperty, "AccentSoft");
                var g = new Icon
                {
                    Data = (Geometry)Application.Current.FindResource("IconGlobe"),
                    Size = height * 0.72,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                };
                g.SetResourceReference(Control.ForegroundProperty, "Muted");
                border.Child = g;
            }
            return border;
        }

        /// <summary>A tag with its flag sequence removed, for labels that already show one.</summary>
        public static string DisplayName(string tag)
        {
            if (string.IsNullOrEmpty(tag)) return tag ?? "";
            var sb = new StringBuilder(tag.Length);
            for (int i = 0; i < tag.Length; i++)
            {
                if (char.IsHighSurrogate(tag[i]) && i + 1 < tag.Length)
                {
                    int cp = char.ConvertToUtf32(tag[i], tag[i + 1]);
                    if (cp >= 0x1F1E6 && cp <= 0x1F1FF) { i++; continue; }
                }
                if (tag[i] == 0xFE0F) continue;
                sb.Append(tag[i]);
            }
            string t = Regex.Replace(sb.ToString(), @"\s{2,}", " ")
                            .Trim(' ', '\t', '-', '_', '|', '·', '｜', ' ');
            return t.Length > 0 ? t : tag;
        }
    }
}
