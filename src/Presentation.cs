/*
 * Presentation mode: while it is on, captures are silent (no sounds, no capture effects). It is on
 * when the user turned it on (PresentationMode), or when it is automatic (PresentationAuto) and
 * another app's window fills its whole monitor, as a slideshow, video or game does.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace Valroria
{
    /// <summary>Whether captures should stay quiet right now.</summary>
    internal static class Presentation
    {
        /// <summary>The app's settings, set once at startup.</summary>
        public static AppSettings Settings;

        /// <summary>True while sounds and capture effects are muted.</summary>
        public static bool Quiet
        {
            get { return Settings != null && (Settings.PresentationMode || Settings.PresentationAuto && Detected); }
        }

        /// <summary>
        /// True when the foreground window belongs to another app and covers its whole monitor.
        /// Our own full-screen windows (the fan, the region selector) do not count.
        /// </summary>
        public static bool Detected
        {
            get
            {
                try
                {
                    IntPtr hwnd = Native.GetForegroundWindow();
                    int pid;
                    Native.RECT r;
                    if (hwnd == IntPtr.Zero || !Native.GetWindowRect(hwnd, out r)) return false;
                    Native.GetWindowThreadProcessId(hwnd, out pid);
                    if (pid == Process.GetCurrentProcess().Id) return false;
                    Rectangle rect = Rectangle.FromLTRB(r.Left, r.Top, r.Right, r.Bottom);
                    return rect.Contains(Screen.FromRectangle(rect).Bounds);
                }
                catch { return false; }
            }
        }
    }
}
