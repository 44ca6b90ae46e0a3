/*
 * Previews a crop by dimming the whole source image outside Box and outlining Box with a dashed
 * white border.
 */
using System.Drawing;
using System.Drawing.Drawing2D;

namespace Valroria
{
    /// <summary>A crop area: dims everything outside it with a live preview border.</summary>
    internal class CropShape : BoxShape
    {
        public override void Draw(Graphics g, Bitmap source)
        {
            RectangleF r = Box;
            using (Region outside = new Region(new RectangleF(0, 0, source.Width, source.Height)))
            using (SolidBrush dim = new SolidBrush(Color.FromArgb(150, 0, 0, 0)))
            {
                outside.Exclude(r);
                g.FillRegion(dim, outside);
            }
            // Dividing by the current horizontal scale keeps the border near 1.5 device pixels at
            // any zoom; the 0.01 floor avoids dividing by zero.
            float zoom;
            using (Matrix m = g.Transform) zoom = System.Math.Max(.01f, m.Elements[0]);
            using (Pen border = new Pen(Color.White, 1.5f / zoom))
            {
                border.DashStyle = DashStyle.Dash;
                g.DrawRectangle(border, r.X, r.Y, r.Width, r.Height);
            }
        }
    }
}
