/*
 * Draws an emoji inside its box, rotated by Rotation degrees about the box centre, through
 * EmojiRenderer.
 */
using System.Drawing;
using System.Drawing.Drawing2D;

namespace Valroria
{
    /// <summary>An emoji placed on the canvas.</summary>
    internal class StickerShape : BoxShape
    {
        public string Emoji = "🔥";
        public float Rotation;

        protected override bool KeepSquare { get { return true; } }

        public override void Draw(Graphics g, Bitmap source)
        {
            RectangleF r = Box;
            // Boxes under 4 px on either side draw nothing.
            if (r.Width < 4 || r.Height < 4) return;
            GraphicsState st = g.Save();
            // Moving the origin to the box centre before rotating makes the rotation pivot there;
            // the emoji is then drawn in a rectangle centred on the origin.
            g.TranslateTransform(r.X + r.Width / 2f, r.Y + r.Height / 2f);
            g.RotateTransform(Rotation);
            EmojiRenderer.Draw(g, Emoji, new RectangleF(-r.Width / 2f, -r.Height / 2f, r.Width, r.Height));
            g.Restore(st);
        }
    }
}
