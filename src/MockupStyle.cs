/*
 * MockupStyle holds the settings of one screenshot mockup and copies them to and from AppSettings.
 * While a gesture runs, the A-prefixed fields carry live values and the short getters return them
 * in place of the stored integers, falling back when they are NaN. MockupLayout records where the
 * screen was placed on a rendered card. ToSource inverts that placement: it maps a card point back
 * to a 0–1 position in the source image, using a projective map when the card is tilted and plain
 * scaling when it is not, then undoes the content offset and the zoom.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace Valroria
{
    /// <summary>Settings of a screenshot mockup: background, frame, border, shadow and tilt.</summary>
    class MockupStyle
    {
        public string Background = "b:valroria";
        public string Image = "";
        public string Aspect = "auto";
        public string Frame = "none";
        public string BorderColor = "glass";
        public string Shadow = "medium";
        public int Padding = 64, Blur = 0, Radius = 12, Border = 0, TiltX = 0, TiltY = 0;
        public bool FrameDark;
        public int Fov = 45, FocusX = 500, FocusY = 500, FocusRange = 25, Zoom = 100, Scale = 100;
        public bool Balance;
        public int OffsetX, OffsetY;
        public int RotZ;
        // Free values used while a gesture runs.
        public float ATiltX = float.NaN, ATiltY = float.NaN, ARotZ = float.NaN, AFov = float.NaN, AScale = float.NaN, AOffsetX = float.NaN, AOffsetY = float.NaN;
        public bool Video;
        /// <summary>
        /// Each getter prefers its gesture value unless it is NaN, so during a drag TX can read
        /// 12.5 while TiltX stays 12. Setting the A field back to NaN restores the stored value.
        /// </summary>
        public float TX { get { return float.IsNaN(ATiltX) ? TiltX : ATiltX; } }
        public float TY { get { return float.IsNaN(ATiltY) ? TiltY : ATiltY; } }
        public float RZ { get { return float.IsNaN(ARotZ) ? RotZ : ARotZ; } }
        public float FV { get { return float.IsNaN(AFov) ? Fov : AFov; } }
        public float SC { get { return float.IsNaN(AScale) ? Scale : AScale; } }
        public float OX { get { return float.IsNaN(AOffsetX) ? OffsetX : AOffsetX; } }
        public float OY { get { return float.IsNaN(AOffsetY) ? OffsetY : AOffsetY; } }
        /// <summary>
        /// Every field is a value type or a string, so this shallow copy shares nothing that can be
        /// changed with the original.
        /// </summary>
        public MockupStyle Clone() { return (MockupStyle)MemberwiseClone(); }
        /// <summary>
        /// Tilted reads the live values with a tolerance, so a gesture value within 0.001 of zero
        /// counts as flat.
        /// </summary>
        public bool Tilted { get { return Math.Abs(TX) > 0.001f || Math.Abs(TY) > 0.001f || Math.Abs(RZ) > 0.001f; } }

        /// <summary>
        /// Zoom is always reset to 100. Scale is clamped to 40–150 and the offsets to −100–100, so
        /// a stored scale of 200 loads as 150. An empty MockupShadow falls back to the
        /// BeautifyShadow flag, where true gives "medium" and false gives "none".
        /// </summary>
        public static MockupStyle From(AppSettings s)
        {
            MockupStyle m = new MockupStyle();
            m.Background = s.BeautifyBg; m.Image = s.MockupImage; m.Blur = s.MockupBlur;
            m.Padding = s.BeautifyPadding; m.Aspect = s.MockupAspect; m.Frame = s.MockupFrame; m.FrameDark = s.MockupFrameDark;
            m.Radius = s.BeautifyRadius; m.Border = s.MockupBorder; m.BorderColor = s.MockupBorderColor;
            m.Shadow = string.IsNullOrEmpty(s.MockupShadow) ? (s.BeautifyShadow ? "medium" : "none") : s.MockupShadow;
            m.TiltX = s.MockupTiltX; m.TiltY = s.MockupTiltY;
            m.Fov = s.MockupFov; m.FocusX = s.MockupFocusX; m.FocusY = s.MockupFocusY; m.FocusRange = s.MockupFocusRange;
            m.Zoom = 100;
            m.Scale = Math.Max(40, Math.Min(150, s.MockupScale)); m.Balance = s.MockupBalance;
            m.OffsetX = Math.Max(-100, Math.Min(100, s.MockupOffsetX)); m.OffsetY = Math.Max(-100, Math.Min(100, s.MockupOffsetY));
            return m;
        }
        /// <summary>
        /// Writes the stored integers, not the A-prefixed values, so a gesture in progress is not
        /// saved. BeautifyShadow is kept in step with Shadow, and MockupZoom is always written as
        /// 100.
        /// </summary>
        public void SaveTo(AppSettings s)
        {
            s.BeautifyBg = Background;  s.MockupImage = Image; s.MockupBlur = Blur;
            s.BeautifyPadding = Padding; s.MockupAspect = Aspect; s.MockupFrame = Frame; s.MockupFrameDark = FrameDark;
            s.BeautifyRadius = Radius; s.MockupBorder = Border; s.MockupBorderColor = BorderColor;
            s.MockupShadow = Shadow; s.BeautifyShadow = Shadow != "none";
            s.MockupTiltX = TiltX; s.MockupTiltY = TiltY;
            s.MockupFov = Fov; s.MockupFocusX = FocusX; s.MockupFocusY = FocusY; s.MockupFocusRange = FocusRange;
            s.MockupZoom = 100; s.MockupScale = Scale; s.MockupBalance = Balance;
            s.MockupOffsetX = OffsetX; s.MockupOffsetY = OffsetY;
        }
    }

    /// <summary>Where the screen sits on its card.</summary>
    class MockupLayout
    {
        public RectangleF Shape;          // the screen's outline on the card
        public float Scale = 1;
        public bool Tilted;
        public double A, B, C, D, E, F, G, H, I; // card point to screen fraction
        public int CardW, CardH;
        public float ContentX, ContentY, SrcW, SrcH, Zoom, PfX, PfY;
        public PointF Focus;
        /// <summary>A point on the card, as 0–1 of the screen, or null where nothing was drawn.</summary>
        public PointF? ToSource(PointF p)
        {
            // x and y are measured from the shape's top-left corner and divided by Scale, so they
            // are in unscaled card units.
            double x = (p.X - Shape.X) / Scale, y = (p.Y - Shape.Y) / Scale, u, v;
            if (Tilted)
            {
                double w = G * x + H * y + I;
                // A w near zero sends the point to infinity on the tilted plane, so no image point
                // exists there.
                if (Math.Abs(w) < 1e-12) return null;
                u = (A * x + B * y + C) / w; v = (D * x + E * y + F) / w;
            }
            else { u = x / (Shape.Width / Scale); v = y / (Shape.Height / Scale); }
            // u and v are fractions of the card. Scaling them by the card size and subtracting the
            // content offset gives a source pixel, and a point outside the source returns null.
            double srcX = u * CardW - ContentX, srcY = v * CardH - ContentY;
            if (srcX < 0 || srcY < 0 || srcX > SrcW || srcY > SrcH) return null;
            // Undoes the zoom about PfX and PfY: with Zoom 2, PfX 100 and srcX 140, px = 100 + 40
            // / 2 = 120. The result is then divided by the source size to give a 0–1 fraction.
            double px = PfX + (srcX - PfX) / Zoom, py = PfY + (srcY - PfY) / Zoom;
            return new PointF((float)(px / SrcW), (float)(py / SrcH));
        }
    }
}
