using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Calralio.Views
{
    /// <summary>Colour emoji rendered to bitmaps through Direct2D and DirectWrite.</summary>
    internal static class Emoji
    {
        static readonly Dictionary<string, ImageSource> Cache
            = new Dictionary<string, ImageSource>();

        // GUID_WICPixelFormat32bppPBGRA
        static Guid Pbgra32 = new Guid("6fddc324-4e03-4bfe-b185-3d77768dc910");
        // ID2D1Factory:   06152247-6f50-465a-9245-118bfd3b6007
        // IDWriteFactory: b859ee5a-d838-4b5b-a2e8-1adc7d93db48
        // IWICImagingFactory: ec5ec8a9-c395-4314-9c77-54d7a935ff70 (CLSID cacaf262-...)
        static Guid IidD2DFactory = new Guid("06152247-6f50-465a-9245-118bfd3b6007");
        static Guid IidDWriteFactory = new Guid("b859ee5a-d838-4b5b-a2e8-1adc7d93db48");
        static Guid ClsidWic = new Guid("cacaf262-9370-4615-a13b-9f5539da4c0a");
        static Guid IidWic = new Guid("ec5ec8a9-c395-4314-9c77-54d7a935ff70");

        static bool? supported;
        static IntPtr d2d, dwrite, wic;   // reused across renders

        /// <summary>An emoji as a bitmap, rendered by Direct2D.</summary>
        public static ImageSource Image(string emoji, double size, Color fg)
        {
            if (supported == null) supported = Windows10(); // Direct2D-based rendering needs it
            if (supported == false) return null;

            // The draw runs at the monitor's scale so the raster lands at native pixels.
            double dpi = 1;
            try
            {
                if (Application.Current?.MainWindow is Window w)
                    dpi = System.Windows.Media.VisualTreeHelper.GetDpi(w).DpiScaleX;
            }
            catch (Exception) { }

            int px = (int)Math.Ceiling(size * dpi);
            string key = emoji + "|" + px + "|" + fg.ToString();
            if (Cache.TryGetValue(key, out ImageSource cached)) return cached;

            try { cached = Draw(emoji, px, fg); }
            catch (Exception) { cached = null; }   // fall back to plain rather than nothing
            // A first render that fails turns the feature off for good.
            if (cached == null && Cache.Count == 0) supported = false;
            Cache[key] = cached;
            return cached;
        }

        // RtlGetVersion reports the real version rather than the manifest-capped one.
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct OsVersion
        {
            public int Size, Major, Minor, Build, Platform;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string Csd;
        }

        [DllImport("ntdll.dll")]
        static extern int RtlGetVersion(ref OsVersion v);

        [DllImport("d2d1.dll")]
        static extern int D2D1CreateFactory(int type, ref Guid iid, IntPtr options, out IntPtr factory);

        [DllImport("dwrite.dll")]
        static extern int DWriteCreateFactory(int type, ref Guid iid, out IntPtr factory);

        [DllImport("ole32.dll")]
        static extern int CoCreateInstance(ref Guid clsid, IntPtr outer, int ctx, ref Guid iid, out IntPtr obj);

        static bool Windows10()
        {
            try
            {
                var v = new OsVersion { Size = Marshal.SizeOf(typeof(OsVersion)) };
                return RtlGetVersion(ref v) == 0 && v.Major >= 10;
            }
            catch (Exception) { return false; }
        }

        // A COM method by its vtable slot.
        static T Fn<T>(IntPtr obj, int slot) where T : class =>
            Marshal.GetDelegateForFunctionPointer(
                Marshal.ReadIntPtr(Marshal.ReadIntPtr(obj), slot * IntPtr.Size), typeof(T)) as T;

        static void Release(IntPtr obj) { if (obj != IntPtr.Zero) Fn<ReleaseFn>(obj, 2)(obj); }

        static ImageSource Draw(string emoji, int px, Color fg)
        {
            if (d2d == IntPtr.Zero)
            {
                Check(D2D1CreateFactory(0, ref IidD2DFactory, IntPtr.Zero, out d2d));
                Check(DWriteCreateFactory(0, ref IidDWriteFactory, out dwrite));
                Check(CoCreateInstance(ref ClsidWic, IntPtr.Zero, 1, ref IidWic, out wic));
            }

            int box = (int)Math.Ceiling(px * 1.25);   // headroom for tall color glyphs

            IntPtr bmp = IntPtr.Zero, rt = IntPtr.Zero, fmt = IntPtr.Zero, brush = IntPtr.Zero;
            try
            {
                Check(Fn<CreateBitmapFn>(wic, 17)(wic, (uint)box, (uint)box, ref Pbgra32, 1, out bmp));

                var props = new RtProps { Type = 0, Format = 87, Alpha = 1, DpiX = 96, DpiY = 96 };
                Check(Fn<CreateWicRtFn>(d2d, 13)(d2d, bmp, ref props, out rt));

                Check(Fn<CreateTextFormatFn>(dwrite, 15)(dwrite,
                    "Segoe UI Emoji", IntPtr.Zero, 400, 0, 5, px, "", out fmt));

                // Center both ways so the glyph's own bearings don't move it.
                Fn<SetIntFn>(fmt, 3)(fmt, 2);   // TEXT_ALIGNMENT_CENTER
                Fn<SetIntFn>(fmt, 4)(fmt, 2);   // PARAGRAPH_ALIGNMENT_CENTER
                Fn<SetIntFn>(fmt, 5)(fmt, 1);   // WORD_WRAPPING_NO_WRAP - one line

                var color = new ColorF
                {
                    R = fg.R / 255f, G = fg.G / 255f, B = fg.B / 255f, A = fg.A / 255f
                };
                Check(Fn<CreateBrushFn>(rt, 8)(rt, ref color, IntPtr.Zero, out brush));

                // Grayscale coverage rather than ClearType, which fringes a bitmap once it is scaled.
                Fn<SetModeFn>(rt, 34)(rt, 2);   // D2D1_TEXT_ANTIALIAS_MODE_GRAYSCALE

                Fn<VoidFn>(rt, 48)(rt);   // BeginDraw
                var clear = new ColorF();
                Fn<ClearFn>(rt, 47)(rt, ref clear);

                var rect = new RectF { L = 0, T = 0, R = box, B = box };
                Fn<DrawTextFn>(rt, 27)(rt, emoji, (uint)emoji.Length, fmt, ref rect, brush, 4, 0);   // ENABLE_COLOR_FONT

                Check(Fn<EndDrawFn>(rt, 49)(rt, out ulong t1, out ulong t2));

                var pixels = new byte[box * box * 4];
                Check(Fn<CopyPixelsFn>(bmp, 7)(bmp, IntPtr.Zero, (uint)(box * 4), (uint)pixels.Length, pixels));

                // Pbgra32 matches the WIC bitmap, so the pixels carry over unconverted.
                var img = BitmapSource.Create(box, box, 96, 96, PixelFormats.Pbgra32, null, pixels, box * 4);
                img.Freeze();
                return img;
            }
            finally
            {
                Release(brush); Release(fmt); Release(rt); Release(bmp);
            }
        }

        static void Check(int hr) { if (hr < 0) Marshal.ThrowExceptionForHR(hr); }

        /// <summary>
        /// The side the caller should lay the image out at, for `size` as the font size:
        /// the drawn box is 1.25 times the size the glyph is rendered at.
        /// </summary>
        public static double BoxSize(double size) => size * 1.25;

        // -- shared helpers --------------------------------------------------------

        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        delegate int CreateTextFormatFn(IntPtr self, string family, IntPtr collection,
            int weight, int style, int stretch, float size, string locale, out IntPtr format);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate int CreateBrushFn(IntPtr self, ref ColorF color, IntPtr props, out IntPtr brush);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate void ClearFn(IntPtr self, ref ColorF color);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate int CreateWicRtFn(IntPtr self, IntPtr bitmap, ref RtProps props, out IntPtr rt);

        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        delegate void DrawTextFn(IntPtr self, string text, uint length, IntPtr format,
            ref RectF rect, IntPtr brush, int options, int measuring);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate int EndDrawFn(IntPtr self, out ulong tag1, out ulong tag2);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate int CopyPixelsFn(IntPtr self, IntPtr rect, uint stride, uint size, byte[] buffer);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate void VoidFn(IntPtr self);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate void SetModeFn(IntPtr self, int mode);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int SetIntFn(IntPtr self, int value);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate uint ReleaseFn(IntPtr self);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate int CreateBitmapFn(IntPtr self, uint w, uint h, ref Guid format, int cache, out IntPtr bitmap);

        [StructLayout(LayoutKind.Sequential)]
        struct ColorF { public float R, G, B, A; }

        [StructLayout(LayoutKind.Sequential)]
        struct RectF { public float L, T, R, B; }

        [StructLayout(LayoutKind.Sequential)]
        struct RtProps
        {
            public int Type, Format, Alpha;
            public float DpiX, DpiY;
            public int Usage, MinLevel;
        }

        /// <summary>
        /// The string cut into runs, each flagged true when it is an emoji sequence
        /// and false when it is plain text.
        /// </summary>
        public static List<KeyValuePair<string, bool>> Split(string s)
        {
            var r = new List<KeyValuePair<string, bool>>();
            var sb = new StringBuilder();
            for (int i = 0; i < s.Length;)
            {
                int len = Match(s, i);
                if (len == 0) { sb.Append(s[i]); i++; continue; }
                if (sb.Length > 0) { r.Add(new KeyValuePair<string, bool>(sb.ToString(), false)); sb.Clear(); }
                r.Add(new KeyValuePair<string, bool>(s.Substring(i, len), true));
                i += len;
            }
            if (sb.Length > 0) r.Add(new KeyValuePair<string, bool>(sb.ToString(), false));
            return r;
        }

        public static bool Has(string s)
        {
            for (int i = 0; i < s.Length; i++)
                if (Match(s, i) > 0) return true;
            return false;
        }

        static int Cp(string s, int i, out int width)
        {
            if (char.IsHighSurrogate(s[i]) && i + 1 < s.Length && char.IsLowSurrogate(s[i + 1]))
            { width = 2; return char.ConvertToUtf32(s[i], s[i + 1]); }
            width = 1; return s[i];
        }

        /// <summary>Length of the emoji sequence starting at `i`, 0 if none.</summary>
        static int Match(string s, int i)
        {
            int c = Cp(s, i, out int w), n = i + w, m = n < s.Length ? Cp(s, n, out _) : 0;

            // Keycaps: a digit, # or * is an emoji only with the keycap mark.
            if ((c >= 48 && c <= 57) || c == 0x23 || c == 0x2a)
            {
                if (m == 0xfe0f && n + 1 < s.Length && s[n + 1] == 0x20e3) return n + 2 - i;
                if (m == 0x20e3) return n + 1 - i;
                return 0;
            }
            if (c >= 0x1f1e6 && c <= 0x1f1ff)
                return m >= 0x1f1e6 && m <= 0x1f1ff ? n + 2 - i : 0;

            bool pictographic = (c >= 0x1f000 && c <= 0x1faff)
                || (c >= 0x2600 && c <= 0x27bf)      // misc symbols + dingbats
                || (c >= 0x2300 && c <= 0x23ff)      // misc technical
                || (c >= 0x2b00 && c <= 0x2bff);     // misc symbols and arrows

            // Text-default symbols count only when a VS16 asks for emoji presentation.
            if (!pictographic && m == 0xfe0f)
                pictographic = c == 0xa9 || c == 0xae   // © ®
                    || (c >= 0x2000 && c <= 0x2bff)
                    || c == 0x3030 || c == 0x303d || c == 0x3297 || c == 0x3299;   // 〰 〽 ㊗ ㊙

            // A VS15 forces text presentation.
            if (!pictographic || m == 0xfe0e) return 0;

            while (n < s.Length)
            {
                int x = Cp(s, n, out int xw);
                // VS16, skin tones, tag characters and the keycap mark belong to the sequence
                if (x == 0xfe0f || (x >= 0x1f3fb && x <= 0x1f3ff) || (x >= 0xe0020 && x <= 0xe007f)
                    || x == 0x20e3)
                { n += xw; continue; }
                // a zero-width joiner takes the codepoint after it along
                if (x == 0x200d && n + 1 < s.Length) { Cp(s, n + 1, out int yw); n += 1 + yw; continue; }
                break;
            }
            return n - i;
        }
    }
}
