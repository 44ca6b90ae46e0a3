/*
 * Produces square emoji bitmaps for GDI+ drawing. Get clamps the size and returns a cached bitmap
 * if one exists. Otherwise it tries RenderColor, which draws the text with Direct2D and
 * DirectWrite into a GDI DIB and copies the pixels out, and it falls back to RenderMono, a flat
 * accent-coloured outline fill. Init creates the Direct2D and DirectWrite factories once and keeps
 * them in static fields; a failure is remembered and turns off colour rendering for good. Draw
 * rounds the target size up to a step so that nearby sizes share cache entries.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Valroria
{
    /// <summary>Renders emoji as colour bitmaps: Direct2D on a DIB with the Segoe UI Emoji face,
    /// with a flat accent-coloured glyph outline as fallback.</summary>
    internal static class EmojiRenderer
    {
        /// <summary>
        /// The cache is keyed by emoji and clamped size, and each returned bitmap is shared by
        /// every caller that asks for the same key.
        /// </summary>
        static readonly Dictionary<string, Bitmap> cache = new Dictionary<string, Bitmap>();

        [StructLayout(LayoutKind.Sequential)]
        struct BITMAPINFOHEADER
        {
            public int biSize, biWidth, biHeight;
            public short biPlanes, biBitCount;
            public int biCompression, biSizeImage, biXPelsPerMeter, biYPelsPerMeter, biClrUsed, biClrImportant;
        }
        [StructLayout(LayoutKind.Sequential)] struct RECT { public int left, top, right, bottom; }
        [StructLayout(LayoutKind.Sequential)]
        struct RT_PROPS
        {
            public int type, format, alphaMode; public float dpiX, dpiY; public int usage, minLevel;
        }
        [DllImport("d2d1.dll")]
        static extern int D2D1CreateFactory(int type, ref Guid riid, IntPtr options, out ID2D1Factory factory);
        [DllImport("dwrite.dll")]
        static extern int DWriteCreateFactory(int type, ref Guid riid, out IDWriteFactory factory);
        [DllImport("gdi32.dll")] static extern IntPtr CreateCompatibleDC(IntPtr hdc);
        [DllImport("gdi32.dll")] static extern bool DeleteDC(IntPtr hdc);
        [DllImport("gdi32.dll")] static extern IntPtr SelectObject(IntPtr hdc, IntPtr obj);
        [DllImport("gdi32.dll")] static extern bool DeleteObject(IntPtr obj);
        [DllImport("gdi32.dll")]
        static extern IntPtr CreateDIBSection(IntPtr hdc, ref BITMAPINFOHEADER bmi, int usage, out IntPtr bits, IntPtr section, int offset);

        /// <summary>
        /// The placeholder methods exist because interop maps methods to vtable slots in
        /// declaration order. Each placeholder keeps a later, called method on its right slot, so
        /// removing or reordering any of them sends those calls to the wrong function.
        /// </summary>
        [ComImport, Guid("06152247-6f50-465a-9245-118bfd3b6007"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        interface ID2D1Factory
        {
            void ReloadSystemMetrics(); void GetDesktopDpi();
            void CreateRectangleGeometry(); void CreateRoundedRectangleGeometry(); void CreateEllipseGeometry();
            void CreateGeometryGroup(); void CreateTransformedGeometry(); void CreatePathGeometry();
            void CreateStrokeStyle(); void CreateDrawingStateBlock(); void CreateWicBitmapRenderTarget();
            void CreateHwndRenderTarget(); void CreateDxgiSurfaceRenderTarget();
            [PreserveSig]
            int CreateDCRenderTarget(ref RT_PROPS props, out ID2D1DCRenderTarget target);
        }
        [ComImport, Guid("b859ee5a-d838-4b5b-a2e8-1adc7d93db48"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        interface IDWriteFactory
        {
            void GetSystemFontCollection(); void CreateCustomFontCollection(); void RegisterFontCollectionLoader();
            void UnregisterFontCollectionLoader(); void CreateFontFileReference(); void CreateCustomFontFileReference();
            void CreateFontFace(); void CreateRenderingParams(); void CreateMonitorRenderingParams();
            void CreateCustomRenderingParams(); void RegisterFontFileLoader(); void UnregisterFontFileLoader();
            [PreserveSig]
            int CreateTextFormat([MarshalAs(UnmanagedType.LPWStr)] string family, IntPtr collection, int weight,
                int style, int stretch, float size, [MarshalAs(UnmanagedType.LPWStr)] string locale,
                out IDWriteTextFormat format);
        }
        [ComImport, Guid("9c906818-31d7-4fd3-a151-7c5e225db55a"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        interface IDWriteTextFormat
        {
            [PreserveSig] int SetTextAlignment(int a);
            [PreserveSig] int SetParagraphAlignment(int a);
            [PreserveSig] int SetWordWrapping(int w);
        }
        [ComImport, Guid("1c51bc64-de61-46fd-9899-63a5d8f03950"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        interface ID2D1DCRenderTarget
        {
            void GetFactory(); void CreateBitmap(); void CreateBitmapFromWicBitmap(); void CreateSharedBitmap();
            void CreateBitmapBrush();
            [PreserveSig]
            int CreateSolidColorBrush(ref D2D_COLOR color, IntPtr props, out IntPtr brush);
            void CreateGradientStopCollection(); void CreateLinearGradientBrush(); void CreateRadialGradientBrush();
            void CreateCompatibleRenderTarget(); void CreateLayer(); void CreateMesh(); void DrawLine(); void DrawRectangle();
            void FillRectangle(); void DrawRoundedRectangle(); void FillRoundedRectangle(); void DrawEllipse();
            void FillEllipse(); void DrawGeometry(); void FillGeometry(); void FillMesh(); void FillOpacityMask();
            void DrawBitmap();
            [PreserveSig]
            void DrawText([MarshalAs(UnmanagedType.LPWStr)] string text, int length, IDWriteTextFormat format,
                ref D2D_RECT rect, IntPtr brush, int options, int measuringMode);
            void DrawTextLayout(); void DrawGlyphRun(); void SetTransform(); void GetTransform();
            void SetAntialiasMode(); void GetAntialiasMode();
            [PreserveSig]
            void SetTextAntialiasMode(int mode);
            void GetTextAntialiasMode(); void SetTextRenderingParams(); void GetTextRenderingParams();
            void SetTags(); void GetTags(); void PushLayer(); void PopLayer(); void Flush();
            void SaveDrawingState(); void RestoreDrawingState(); void PushAxisAlignedClip(); void PopAxisAlignedClip();
            [PreserveSig]
            void Clear(ref D2D_COLOR color);
            [PreserveSig]
            void BeginDraw();
            [PreserveSig]
            int EndDraw(out long tag1, out long tag2);
            void GetPixelFormat(); void SetDpi(); void GetDpi(); void GetSize(); void GetPixelSize();
            void GetMaximumBitmapSize(); void IsSupported();
            [PreserveSig]
            int BindDC(IntPtr hdc, ref RECT rect);
        }
        [StructLayout(LayoutKind.Sequential)] struct D2D_COLOR { public float r, g, b, a; }
        [StructLayout(LayoutKind.Sequential)] struct D2D_RECT { public float left, top, right, bottom; }

        /// <summary>
        /// This is set once a factory creation fails or throws; after that Init returns false at
        /// once and never retries.
        /// </summary>
        static bool failed;
        public static bool ColorAvailable { get { return Init(); } }

        static bool Init()
        {
            // failed is checked before d2d because d2d may already be assigned when it is the
            // DirectWrite call that failed.
            if (failed) return false;
            if (d2d != null) return true;
            try
            {
                Guid d = typeof(ID2D1Factory).GUID, w = typeof(IDWriteFactory).GUID;
                if (D2D1CreateFactory(0, ref d, IntPtr.Zero, out d2d) != 0
                    || DWriteCreateFactory(0, ref w, out dwrite) != 0)
                { failed = true; return false; }
                return true;
            }
            catch { failed = true; return false; }
        }

        static ID2D1Factory d2d;
        static IDWriteFactory dwrite;

        /// <summary>Colour emoji bitmap of the given size (cached).</summary>
        public static Bitmap Get(string emoji, int size)
        {
            // The size is clamped to 8..1024 before the key is built, so out-of-range requests
            // share the bitmap of the nearest bound.
            size = Math.Max(8, Math.Min(1024, size));
            string key = emoji + "|" + size;
            Bitmap cached;
            if (cache.TryGetValue(key, out cached)) return cached;
            Bitmap map = null;
            // Any exception on the native path counts as a colour failure and falls through to the
            // monochrome path, so Get always returns a bitmap.
            try { map = RenderColor(emoji, size); } catch { map = null; }
            if (map == null) map = RenderMono(emoji, size);
            // Once more than 400 entries exist, the whole cache is emptied before the next insert
            // rather than losing single entries.
            if (cache.Count > 400) cache.Clear();
            cache[key] = map;
            return map;
        }

        public static void Draw(Graphics g, string emoji, RectangleF r)
        {
            float m = Math.Max(r.Width, r.Height);
            // Sizes round up in steps of 8 up to 64 and in steps of 32 above that. For example, 20
            // becomes 24 and 100 becomes 128, so the bitmap is usually drawn downscaled into r.
            int size = m <= 64 ? (int)Math.Ceiling(m / 8f) * 8 : (int)Math.Ceiling(m / 32f) * 32;
            var map = Get(emoji, size);
            var prev = g.InterpolationMode;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.DrawImage(map, r);
            g.InterpolationMode = prev;
        }

        static Bitmap RenderColor(string emoji, int size)
        {
            if (!Init()) return null;
            // Every handle and COM object below is released in the finally block, including on the
            // early null returns.
            IntPtr dc = CreateCompatibleDC(IntPtr.Zero);
            IntPtr bits = IntPtr.Zero, dib = IntPtr.Zero, prev = IntPtr.Zero, brush = IntPtr.Zero;
            ID2D1DCRenderTarget target = null;
            IDWriteTextFormat fmt = null;
            try
            {
                // The negative height makes the DIB top-down, so its rows are in the same order as
                // the Bitmap rows. At 32 bits per pixel each row is exactly size*4 bytes with no
                // padding, which the copy below relies on.
                BITMAPINFOHEADER bmi = new BITMAPINFOHEADER { biSize = 40, biWidth = size, biHeight = -size, biPlanes = 1, biBitCount = 32 };
                dib = CreateDIBSection(dc, ref bmi, 0, out bits, IntPtr.Zero, 0);
                if (dib == IntPtr.Zero) return null;
                prev = SelectObject(dc, dib);
                RT_PROPS props = new RT_PROPS { type = 0, format = 87 /*B8G8R8A8*/, alphaMode = 1 /*premultiplied*/, dpiX = 96, dpiY = 96 };
                if (d2d.CreateDCRenderTarget(ref props, out target) != 0) return null;
                RECT rc = new RECT { left = 0, top = 0, right = size, bottom = size };
                if (target.BindDC(dc, ref rc) != 0) return null;
                // The font size is 0.78 of the bitmap side, the same factor RenderMono uses, which
                // leaves a margin around the glyph.
                if (dwrite.CreateTextFormat("Segoe UI Emoji", IntPtr.Zero, 400, 0, 5, size * 0.78f, "en-us", out fmt) != 0)
                    return null;
                fmt.SetTextAlignment(2);
                fmt.SetParagraphAlignment(2);
                fmt.SetWordWrapping(1);
                D2D_COLOR black = new D2D_COLOR { a = 1 };
                target.CreateSolidColorBrush(ref black, IntPtr.Zero, out brush);

                target.BeginDraw();
                // A zeroed colour clears every pixel to alpha 0, which the transparency check
                // after the copy relies on.
                D2D_COLOR clear = new D2D_COLOR();
                target.Clear(ref clear);
                target.SetTextAntialiasMode(2 /*grayscale*/);
                D2D_RECT rect = new D2D_RECT { left = 0, top = 0, right = size, bottom = size };
                // The length is counted in UTF-16 units, so surrogate pairs in the string are
                // passed whole.
                target.DrawText(emoji, emoji.Length, fmt, ref rect, brush, 4 /*COLOR_FONT*/, 0);
                long t1, t2;
                // If EndDraw fails, the render is discarded and Get falls back to the monochrome
                // path.
                if (target.EndDraw(out t1, out t2) != 0) return null;

                Bitmap map = new Bitmap(size, size, PixelFormat.Format32bppPArgb);
                BitmapData bd = map.LockBits(new Rectangle(0, 0, size, size), ImageLockMode.WriteOnly, PixelFormat.Format32bppPArgb);
                // The DIB is read into a managed buffer and then copied row by row, because the
                // locked Bitmap's Stride need not equal size*4.
                byte[] tmp = new byte[size * size * 4];
                Marshal.Copy(bits, tmp, 0, tmp.Length);
                for (int y = 0; y < size; y++)
                    Marshal.Copy(tmp, y * size * 4, bd.Scan0 + y * bd.Stride, size * 4);
                map.UnlockBits(bd);
                // A fully transparent result returns null, so Get uses the monochrome path instead
                // of caching an empty bitmap.
                bool anyAlpha = false;
                for (int i = 3; i < tmp.Length; i += 4)
                    if (tmp[i] != 0) { anyAlpha = true; break; }
                if (!anyAlpha) { map.Dispose(); return null; }
                return map;
            }
            finally
            {
                if (brush != IntPtr.Zero) Marshal.Release(brush);
                if (fmt != null) Marshal.ReleaseComObject(fmt);
                if (target != null) Marshal.ReleaseComObject(target);
                // The previous object is selected back before the DIB is deleted, because GDI will
                // not delete a bitmap that is still selected into a DC.
                if (prev != IntPtr.Zero) SelectObject(dc, prev);
                if (dib != IntPtr.Zero) DeleteObject(dib);
                DeleteDC(dc);
            }
        }

        static Bitmap RenderMono(string emoji, int size)
        {
            var map = new Bitmap(size, size, PixelFormat.Format32bppPArgb);
            using (var g = Graphics.FromImage(map))
            using (var path = new GraphicsPath())
            using (var fam = new FontFamily("Segoe UI Emoji"))
            using (var fmt = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                // The glyph outline is added as a path and filled with Theme.Accent, so every
                // emoji comes out as one flat accent-coloured shape whatever its own colours.
                path.AddString(emoji, fam, 0, size * 0.78f, new RectangleF(0, 0, size, size), fmt);
                using (var b = new SolidBrush(Theme.Accent)) g.FillPath(b, path);
            }
            return map;
        }
    }
}
