/*
 * The edit settings of one recording in the clip editor: trim points, speed, crop, output scale,
 * format, frame rate and the plan's size limit, with the output length and pixel size they give.
 * The editor changes one instance and hands clones to its workers.
 */
using System;
using System.Drawing;

namespace Valroria
{
    /// <summary>Trim, speed, crop, scale and format of a recording being re-edited.</summary>
    internal class ClipEdit
    {
        /// <summary>"MP4" or "GIF".</summary>
        public string Format = "MP4";
        /// <summary>Trim points in source seconds.</summary>
        public double In, Out;
        public double Speed = 1;
        /// <summary>Kept area in source pixels; Empty keeps the whole frame.</summary>
        public Rectangle Crop;
        public float Scale = 1f;
        public int SourceFps = 30;
        /// <summary>Largest output (long side × short side); Empty means no cap.</summary>
        public Size Limit;

        /// <summary>Output duration in seconds: the kept span played at Speed.</summary>
        public double Length { get { return (Out - In) / Speed; } }

        /// <summary>The crop clamped to the frame, or the whole frame when there is none.</summary>
        public Rectangle Area(Size full)
        {
            var whole = new Rectangle(Point.Empty, full);
            var r = Rectangle.Intersect(Crop, whole);
            return Crop.IsEmpty || r.IsEmpty ? whole : r;
        }

        /// <summary>
        /// Area times Scale, shrunk to fit Limit the way Recorder fits its region (long side to
        /// the limit's width, short side to its height). MP4 gets even sides.
        /// </summary>
        public Size OutputSize(Size full)
        {
            var a = Area(full);
            double w = a.Width * Scale, h = a.Height * Scale;
            double sc = Limit.IsEmpty ? 1 : Math.Min(1, Math.Min(Limit.Width / Math.Max(w, h), Limit.Height / Math.Min(w, h)));
            int ow = Math.Max(2, (int)(w * sc)), oh = Math.Max(2, (int)(h * sc));
            if (Format == "MP4") { ow &= ~1; oh &= ~1; }
            return new Size(ow, oh);
        }

        public ClipEdit Clone()
        {
            return (ClipEdit)MemberwiseClone();
        }
    }
}
