/*
 * Scales layout lengths written for 96 dpi to the screen's dpi. The factor is read once from the
 * screen's device context; with no display to ask (no handle can be had) it stays 1.
 */
using System;
using System.Drawing;

namespace Valroria
{
    /// <summary>
    /// The UI scale: S turns a 96-dpi length into screen pixels, Factor is the scale itself.
    /// </summary>
    internal static class Dpi
    {
        static float factor;

        /// <summary>Screen dpi divided by 96, so 120 dpi gives 1.25.</summary>
        public static float Factor
        {
            get
            {
                if (factor == 0f)
                {
                    try { using (Graphics g = Graphics.FromHwnd(IntPtr.Zero)) factor = g.DpiX / 96f; }
                    catch { factor = 1f; }
                    if (factor <= 0f) factor = 1f;
                }
                return factor;
            }
        }

        /// <summary>Scales a 96-dpi length to the screen, rounded to whole pixels.</summary>
        public static int S(int v) { return (int)Math.Round(v * Factor); }
    }
}
