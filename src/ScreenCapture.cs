/*
 * Captures screen pixels for the rest of the tool: a rectangle of the virtual desktop through a
 * screen copy, or a single window rendered by PrintWindow and cropped to its visible frame. Both
 * paths can paint the live mouse pointer at its hotspot and stamp the bitmap's resolution with the
 * monitor or window DPI, which later resize steps read back. Helpers resolve the top-level window
 * under a point, read its title and friendly process name, and list visible, uncloaked window
 * bounds in front-to-back order for hit-testing. Every native call that can fail falls back to a
 * default or a null result instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace Valroria
{
    internal static class ScreenCapture
    {
        /// <summary>
        /// Bounding box of all monitors together; its origin can be negative when a monitor sits
        /// left of or above the primary one.
        /// </summary>
        public static Rectangle VirtualScreen
        {
            get { return SystemInformation.VirtualScreen; }
        }

        public static Bitmap CaptureRect(Rectangle r, bool includeCursor)
        {
            // Clipping to the desktop means a rectangle entirely off-screen comes out empty, so
            // callers must handle a null result.
            r = Rectangle.Intersect(r, VirtualScreen);
            if (r.Width <= 0 || r.Height <= 0) return null;

            Bitmap bmp = new Bitmap(r.Width, r.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            try
            {
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    g.CopyFromScreen(r.Left, r.Top, 0, 0, r.Size, CopyPixelOperation.SourceCopy);
                    // The pointer is positioned relative to r.Location, so it lands where it
                    // appeared inside the captured area.
                    if (includeCursor) DrawCursor(g, r.Location);
                }
            }
            // A failed copy leaves no bitmap behind.
            catch { bmp.Dispose(); throw; }
            TagDpi(bmp, r);
            return bmp;
        }

        /// <summary>Monitor DPI at a screen point (fallback 96).</summary>
        public static float DpiAt(System.Drawing.Point p)
        {
            try
            {
                uint dx, dy;
                IntPtr mon = Native.MonitorFromPoint(new Native.POINT { X = p.X, Y = p.Y }, 2);
                // A failing HRESULT, a value under 96 or any exception (for example on systems
                // without this API) all fall back to 96.
                if (Native.GetDpiForMonitor(mon, 0, out dx, out dy) == 0 && dx >= 96)
                    return dx;
            }
            catch { }
            return 96f;
        }

        /// <summary>Tag a captured bitmap with its monitor DPI so downstream sizing (pre-scale) can compensate.</summary>
        public static void TagDpi(Bitmap bmp, Rectangle screenRect)
        {
            if (bmp == null) return;
            // Only the centre point decides: a rectangle at (1920,0) sized 1920x1080 samples
            // (2880,540), so a region spanning two monitors takes the DPI of the monitor holding
            // its centre.
            float dpi = DpiAt(new System.Drawing.Point(screenRect.X + screenRect.Width / 2, screenRect.Y + screenRect.Height / 2));
            bmp.SetResolution(dpi, dpi); // resize ops preserve resolution metadata
        }

        /// <summary>Keep this window out of other windows' screen captures (our overlays, HUDs).</summary>
        public static void ExcludeFromCapture(IntPtr hwnd)
        {
            try { Native.SetWindowDisplayAffinity(hwnd, Native.WDA_EXCLUDEFROMCAPTURE); } catch { }
        }

        public static void DrawCursor(Graphics g, Point origin)
        {
            Native.CURSORINFO ci = new Native.CURSORINFO();
            ci.cbSize = Marshal.SizeOf(typeof(Native.CURSORINFO));
            // Nothing is drawn when the cursor is hidden or its state can't be read; flags must
            // equal CURSOR_SHOWING exactly.
            if (!Native.GetCursorInfo(ref ci) || ci.flags != Native.CURSOR_SHOWING) return;

            int hx = 0, hy = 0;
            Native.ICONINFO ii;
            // GetIconInfo hands back bitmaps the caller must delete; only the hotspot is kept, so
            // the pointer's tip rather than its top-left corner lands on the pointer position.
            if (Native.GetIconInfo(ci.hCursor, out ii))
            {
                hx = ii.xHotspot; hy = ii.yHotspot;
                if (ii.hbmMask != IntPtr.Zero) Native.DeleteObject(ii.hbmMask);
                if (ii.hbmColor != IntPtr.Zero) Native.DeleteObject(ii.hbmColor);
            }
            IntPtr hdc = g.GetHdc();
            try
            {
                // Cursor at screen (500,300), capture origin (400,200) and hotspot (1,1) draw at
                // (99,99) in the bitmap; the HDC is released in finally because the Graphics can't
                // be used while it is held.
                Native.DrawIconEx(hdc,
                    ci.ptScreenPos.X - origin.X - hx,
                    ci.ptScreenPos.Y - origin.Y - hy,
                    ci.hCursor, 0, 0, 0, IntPtr.Zero, Native.DI_NORMAL);
            }
            finally { g.ReleaseHdc(hdc); }
        }

        public static Rectangle GetWindowBounds(IntPtr hwnd)
        {
            Native.RECT r;
            // The DWM frame bounds leave out the invisible resize borders; a nonzero HRESULT falls
            // back to the full window rectangle, borders included.
            if (Native.DwmGetWindowAttribute(hwnd, Native.DWMWA_EXTENDED_FRAME_BOUNDS,
                                             out r, Marshal.SizeOf(typeof(Native.RECT))) != 0)
                Native.GetWindowRect(hwnd, out r);
            return Rectangle.FromLTRB(r.Left, r.Top, r.Right, r.Bottom);
        }

        /// <summary>Capture a window via PrintWindow, so windows that are not the
        /// foreground still yield their own pixels instead of whatever
        /// happens to be on screen on top of them. Returns null if PrintWindow fails
        /// or yields a mostly black image.</summary>
        public static Bitmap CaptureWindowClean(IntPtr hwnd, bool includeCursor)
        {
            // PrintWindow renders the full window INCLUDING the invisible resize borders,
            // so we crop the captured bitmap to the visible extents (the DWM extended frame bounds).
            Native.RECT win;
            if (!Native.GetWindowRect(hwnd, out win)) return null;
            Rectangle full = Rectangle.FromLTRB(win.Left, win.Top, win.Right, win.Bottom);
            Rectangle vis = GetWindowBounds(hwnd);
            // A zero-size full or visible rectangle (such as a window with no extent) yields null
            // before any bitmap is allocated.
            if (full.Width <= 0 || full.Height <= 0 || vis.Width <= 0 || vis.Height <= 0) return null;

            using (Bitmap src = new Bitmap(full.Width, full.Height, PixelFormat.Format32bppArgb))
            {
                bool ok;
                using (Graphics g = Graphics.FromImage(src))
                {
                    IntPtr hdc = g.GetHdc();
                    try { ok = Native.PrintWindow(hwnd, hdc, Native.PW_RENDERFULLCONTENT); }
                    finally { g.ReleaseHdc(hdc); }
                }
                // Some windows (protected/UWP content) PrintWindow as (mostly) black.
                if (!ok || MostlyBlack(src)) return null;

                // The visible rectangle is moved into src coordinates: full (92,92)-(1108,808) and
                // visible (100,100) sized 1000x700 give vs = (8,8,1000,700); the intersect keeps
                // it inside src.
                Rectangle vs = new Rectangle(vis.X - full.X, vis.Y - full.Y, vis.Width, vis.Height);
                vs.Intersect(new Rectangle(0, 0, src.Width, src.Height));
                Bitmap bmp = new Bitmap(vs.Width, vs.Height, PixelFormat.Format32bppArgb);
                using (Graphics gb = Graphics.FromImage(bmp))
                {
                    gb.SmoothingMode = SmoothingMode.AntiAlias;
                    // Nearest-neighbour sampling with half-pixel offset keeps the unscaled 1:1
                    // copy sharp instead of blending neighbouring pixels.
                    gb.InterpolationMode = InterpolationMode.NearestNeighbor;
                    gb.PixelOffsetMode = PixelOffsetMode.Half;
                    // Rounded-rect mask for Windows 11 window corners (not when maximized).
                    bool w11 = Theme.IsWin11 && !Native.IsZoomed(hwnd);
                    float rr = 0;
                    // The 8 px corner radius scales with window DPI, so 144 DPI gives 12; if the
                    // DPI call fails the radius stays 8.
                    if (w11) { try { rr = 8f * Native.GetDpiForWindow(hwnd) / 96f; } catch { rr = 8f; } }
                    if (rr > 0)
                    {
                        // The clamped brush is shifted by -vs so src pixel (vs.X,vs.Y) maps to bmp
                        // (0,0); filling the antialiased rounded path leaves the corners
                        // transparent in the ARGB bitmap.
                        using (TextureBrush tb = new TextureBrush(src, WrapMode.Clamp))
                        using (GraphicsPath path = Theme.RoundRect(new RectangleF(0, 0, bmp.Width, bmp.Height), rr))
                        { tb.TranslateTransform(-vs.X, -vs.Y); gb.FillPath(tb, path); }
                    }
                    else
                    {
                        gb.DrawImage(src, new Rectangle(0, 0, vs.Width, vs.Height), vs, GraphicsUnit.Pixel);
                    }
                    // The bitmap's origin is the visible frame's top-left, so the cursor is offset
                    // by vis.Location, not by the full window rectangle.
                    if (includeCursor) DrawCursor(gb, vis.Location);
                }
                // Resolution is set only for a DPI of 96 or more; otherwise the bitmap keeps its
                // default resolution.
                try { float dpi = Native.GetDpiForWindow(hwnd); if (dpi >= 96) bmp.SetResolution(dpi, dpi); } catch { }
                return bmp;
            }
        }

        /// <summary>
        /// Samples a 9x9 grid at the tenths of width and height (81 pixels, edges skipped); a pixel
        /// counts as dark when R+G+B is under 12, alpha ignored, and the result is true only when
        /// more than 76.95 samples, that is 77 or more, are dark.
        /// </summary>
        private static bool MostlyBlack(Bitmap b)
        {
            int dark = 0, n = 0;
            for (int yi = 1; yi < 10; yi++)
                for (int xi = 1; xi < 10; xi++)
                {
                    Color c = b.GetPixel(b.Width * xi / 10, b.Height * yi / 10);
                    if (c.R + c.G + c.B < 12) dark++;
                    n++;
                }
            return dark > n * 0.95;
        }

        public static void WindowInfo(IntPtr hwnd, out string app, out string title)
        {
            // Both outputs start empty, so any failure below leaves whatever was read up to that
            // point.
            app = ""; title = "";
            try
            {
                StringBuilder sb = new StringBuilder(256);
                // Titles longer than the 256-character buffer come back truncated.
                Native.GetWindowText(hwnd, sb, sb.Capacity);
                title = sb.ToString();
                int pid; Native.GetWindowThreadProcessId(hwnd, out pid);
                using (Process p = Process.GetProcessById(pid))
                {
                    app = p.ProcessName;
                    // Prefer the friendly product/description name over the exe filename
                    // (e.g. "Valroria" instead of "SnapForge", "Chrome" instead of "chrome").
                    try
                    {
                        string desc = p.MainModule.FileVersionInfo.FileDescription;
                        // The file description replaces the process name only when it is non-blank
                        // and at most 40 characters; if reading it fails, the process name stays.
                        if (!string.IsNullOrWhiteSpace(desc) && desc.Length <= 40) app = desc;
                    }
                    catch { }
                }
            }
            catch { }
        }

        public static IntPtr WindowAt(System.Drawing.Point screen)
        {
            IntPtr h = Native.WindowFromPoint(new Native.POINT { X = screen.X, Y = screen.Y });
            // Resolving to the root ancestor makes a point over a child control return its
            // top-level window.
            return h == IntPtr.Zero ? h : Native.GetAncestor(h, Native.GA_ROOT);
        }

        /// <summary>Visible windows, topmost → bottom, so a point always hits the front window.</summary>
        public static List<Rectangle> GetWindowRects()
        {
            List<Rectangle> list = new List<Rectangle>();
            // EnumWindows walks top-level windows from the top of the Z order down; returning true
            // from the callback keeps it going, so every skip below uses true.
            Native.EnumWindows(delegate(IntPtr h, IntPtr l)
            {
                if (!Native.IsWindowVisible(h) || Native.IsIconic(h)) return true;
                int cloaked;
                // Windows that DWM reports as cloaked are visible by flag but not on screen, so
                // they are skipped like minimized ones.
                if (Native.DwmGetWindowAttribute(h, Native.DWMWA_CLOAKED, out cloaked, 4) == 0 && cloaked != 0)
                    return true;
                Rectangle r = GetWindowBounds(h);
                // Windows 30 px or smaller in either direction are left out of the hit-test list.
                if (r.Width > 30 && r.Height > 30) list.Add(r);
                return true;
            }, IntPtr.Zero);
            return list;
        }
    }
}
