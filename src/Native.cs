/*
 * The Win32 calls the capture, scroll, hotkey, sound and recording code makes: windows, cursor,
 * input, hotkeys and DPI from user32, DWM frame bounds and cloaking from dwmapi, monitor DPI from
 * shcore, MCI sound from winmm and a memory copy from kernel32, with the structs and constants
 * they take.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Valroria
{
    /// <summary>P/Invoke declarations with their Win32 signatures and constant values.</summary>
    internal static class Native
    {
        public const int CURSOR_SHOWING = 1;
        /// <summary>
        /// DrawIconEx flag that draws both the mask and the colour image, so the cursor's
        /// transparent parts stay transparent.
        /// </summary>
        public const int DI_NORMAL = 3;
        /// <summary>
        /// PrintWindow flag that asks for the window's full rendered content. Without it, windows
        /// drawn through DirectComposition can come back black.
        /// </summary>
        public const int PW_RENDERFULLCONTENT = 2;
        public const int GA_ROOT = 2;
        public const uint MOUSEEVENTF_WHEEL = 0x800;
        /// <summary>
        /// The visible frame bounds, without the invisible resize borders that GetWindowRect
        /// includes.
        /// </summary>
        public const int DWMWA_EXTENDED_FRAME_BOUNDS = 9;
        /// <summary>
        /// Reads as a nonzero int when DWM hides the window, even if IsWindowVisible reports it as
        /// visible.
        /// </summary>
        public const int DWMWA_CLOAKED = 14;
        /// <summary>
        /// SetWindowDisplayAffinity value that leaves the window out of screen captures.
        /// </summary>
        public const uint WDA_EXCLUDEFROMCAPTURE = 0x11;

        /// <summary>A point in screen pixels.</summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct POINT { public int X, Y; }

        /// <summary>A rectangle by its edges in screen pixels.</summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct RECT { public int Left, Top, Right, Bottom; }

        /// <summary>The pointer's state, handle and screen position.</summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct CURSORINFO
        {
            /// <summary>
            /// This must be set to the struct's marshalled size before GetCursorInfo, or the call
            /// fails.
            /// </summary>
            public int cbSize;
            public int flags;
            public IntPtr hCursor;
            public POINT ptScreenPos;
        }

        /// <summary>An icon's or cursor's hotspot and bitmaps.</summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct ICONINFO
        {
            public bool fIcon;
            public int xHotspot, yHotspot;
            /// <summary>
            /// GetIconInfo creates these bitmaps, and the caller frees them with DeleteObject. For
            /// monochrome cursors hbmColor is zero, and hbmMask holds both masks at double height.
            /// </summary>
            public IntPtr hbmMask, hbmColor;
        }

        /// <summary>Called once per top-level window; returning false stops the walk.</summary>
        public delegate bool EnumWindowsProc(IntPtr hwnd, IntPtr lParam);

        [DllImport("user32.dll")] public static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")] public static extern bool SetForegroundWindow(IntPtr hwnd);
        [DllImport("user32.dll")] public static extern bool EnumWindows(EnumWindowsProc callback, IntPtr lParam);
        [DllImport("user32.dll")] public static extern bool GetWindowRect(IntPtr hwnd, out RECT r);
        /// <summary>
        /// Returns the number of characters copied, without the terminator. It returns 0 for an
        /// untitled window or on failure. maxCount includes the terminator.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] public static extern int GetWindowText(IntPtr hwnd, StringBuilder text, int maxCount);
        [DllImport("user32.dll")] public static extern uint GetWindowThreadProcessId(IntPtr hwnd, out int processId);
        [DllImport("user32.dll")] public static extern bool IsWindowVisible(IntPtr hwnd);
        [DllImport("user32.dll")] public static extern bool IsIconic(IntPtr hwnd);
        [DllImport("user32.dll")] public static extern bool IsZoomed(IntPtr hwnd);
        /// <summary>
        /// This may return a child control, so GetAncestor with GA_ROOT is used to reach the
        /// top-level window.
        /// </summary>
        [DllImport("user32.dll")] public static extern IntPtr WindowFromPoint(POINT pt);
        [DllImport("user32.dll")] public static extern IntPtr GetAncestor(IntPtr hwnd, int flags);
        [DllImport("user32.dll")] public static extern bool PrintWindow(IntPtr hwnd, IntPtr hdc, int flags);
        [DllImport("user32.dll")] public static extern uint GetDpiForWindow(IntPtr hwnd);
        [DllImport("user32.dll")] public static extern IntPtr MonitorFromPoint(POINT pt, uint flags);
        [DllImport("user32.dll")] public static extern bool SetWindowDisplayAffinity(IntPtr hwnd, uint affinity);
        [DllImport("user32.dll")] public static extern bool GetCursorInfo(ref CURSORINFO ci);
        [DllImport("user32.dll")] public static extern bool GetIconInfo(IntPtr icon, out ICONINFO info);
        [DllImport("user32.dll")] public static extern bool DestroyIcon(IntPtr icon);
        [DllImport("user32.dll")]
        public static extern bool DrawIconEx(IntPtr hdc, int x, int y, IntPtr icon, int cx, int cy, int step, IntPtr brush, int flags);
        /// <summary>
        /// With MOUSEEVENTF_WHEEL, data is the wheel delta. One notch is 120, and negative values
        /// scroll toward the user.
        /// </summary>
        [DllImport("user32.dll")] public static extern void mouse_event(uint flags, int dx, int dy, int data, IntPtr extraInfo);
        /// <summary>
        /// The sign bit set (a negative result) means the key is down at the time of the call.
        /// </summary>
        [DllImport("user32.dll")] public static extern short GetAsyncKeyState(int vKey);
        /// <summary>
        /// This fails if another program already holds the combination. Presses arrive as WM_HOTKEY
        /// messages carrying id.
        /// </summary>
        [DllImport("user32.dll")] public static extern bool RegisterHotKey(IntPtr hwnd, int id, uint modifiers, uint vk);
        [DllImport("user32.dll")] public static extern bool UnregisterHotKey(IntPtr hwnd, int id);

        [DllImport("gdi32.dll")] public static extern bool DeleteObject(IntPtr obj);

        /// <summary>
        /// Both overloads reach one entry point, and size must match the out type: 16 bytes for
        /// RECT, 4 for int. A result of 0 is S_OK.
        /// </summary>
        [DllImport("dwmapi.dll")] public static extern int DwmGetWindowAttribute(IntPtr hwnd, int attr, out RECT value, int size);
        [DllImport("dwmapi.dll")] public static extern int DwmGetWindowAttribute(IntPtr hwnd, int attr, out int value, int size);

        /// <summary>
        /// dpiType 0 asks for the effective DPI. 96 is 100%, so 144 means 150% scaling.
        /// </summary>
        [DllImport("shcore.dll")] public static extern int GetDpiForMonitor(IntPtr monitor, int dpiType, out uint dpiX, out uint dpiY);

        /// <summary>
        /// The count is pointer-sized so it matches SIZE_T, and overlapping ranges copy correctly.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "RtlMoveMemory")] public static extern void CopyMemory(IntPtr dest, IntPtr src, IntPtr count);

        /// <summary>
        /// Returns 0 on success, otherwise an MCI error code. Any reply is written into
        /// returnString, up to returnLength characters.
        /// </summary>
        [DllImport("winmm.dll", CharSet = CharSet.Unicode)]
        public static extern int mciSendString(string command, StringBuilder returnString, int returnLength, IntPtr callback);
    }
}
