/*
 * The camera-flash capture effect, the default one: a white, click-through, topmost window over
 * the captured area that starts bright and fades out within a third of a second, then closes.
 * The fade runs on the shared Anim ticker; any failure just ends the flash, because the capture
 * must go on whatever happens to its effect.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Valroria
{
    /// <summary>A brief white flash over a screen area.</summary>
    internal class FlashForm : Form
    {
        FlashForm(Rectangle area)
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            BackColor = Color.White;
            Bounds = area;
            Opacity = 0.8;
        }

        /// <summary>Flashes the area (desktop coordinates). Never throws.</summary>
        public static void Play(Rectangle area)
        {
            try
            {
                var f = new FlashForm(area);
                f.Show();
                Anim.Tween(300, Anim.OutCubic, t => { if (!f.IsDisposed) f.Opacity = 0.8 * (1 - t); }, f.Close);
            }
            catch { }
        }

        protected override bool ShowWithoutActivation { get { return true; } }

        // no activate, tool window, transparent to the mouse, topmost
        protected override CreateParams CreateParams
        { get { var p = base.CreateParams; p.ExStyle |= 0x08000000 | 0x80 | 0x20 | 0x08; return p; } }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            ScreenCapture.ExcludeFromCapture(Handle);
        }
    }
}
