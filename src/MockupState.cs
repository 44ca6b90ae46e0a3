/*
 * Animates the mockup's camera by blending pose keys. MockupKey holds the integer pose fields and
 * copies them to and from a MockupStyle. MockupTimeline holds the keys in order; each key's
 * Seconds is the length of its block, and its Ease shapes the move toward the next key. StyleAt
 * locates the block at a time, eases the progress through it and blends that key into a copy of
 * the current look. Fit and Resize change durations while holding the total length once the
 * timeline is fitted.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Valroria {
    /// <summary>
    /// The animatable part of a Mockup: the numeric fields that a key can hold.
    /// Animation interpolates these and writes them onto the doubles the renderer
    /// actually reads, so the renderer never knows animation exists.
    /// </summary>
    internal class MockupKey {
        public int TiltX, TiltY, RotZ, Fov = 45, Scale = 100, OffsetX, OffsetY, Blur;
        public int FocusX = 500, FocusY = 500, FocusRange = 25;
        public float Seconds = 1.5f;
        public string Ease = "Smooth";                  // how to leave this block

        public static readonly string[] Eases = { "Smooth", "Linear", "Ease in", "Ease out", "Spring" };

        /// <summary>
        /// A shallow copy is fully independent here, because every field is a value type or an
        /// immutable string.
        /// </summary>
        public MockupKey Clone () { return (MockupKey) MemberwiseClone (); }

        public static MockupKey From (MockupStyle s) { return new MockupKey {
            TiltX = s.TiltX, TiltY = s.TiltY, RotZ = s.RotZ, Fov = s.Fov, Scale = s.Scale,
            OffsetX = s.OffsetX, OffsetY = s.OffsetY, Blur = s.Blur,
            FocusX = s.FocusX, FocusY = s.FocusY, FocusRange = s.FocusRange }; }

        /// <summary>
        /// Only the pose changes; this key's Seconds and Ease are kept.
        /// </summary>
        public void Capture (MockupStyle s) {
            var v = From (s);
            TiltX = v.TiltX; TiltY = v.TiltY; RotZ = v.RotZ; Fov = v.Fov; Scale = v.Scale;
            OffsetX = v.OffsetX; OffsetY = v.OffsetY; Blur = v.Blur;
            FocusX = v.FocusX; FocusY = v.FocusY; FocusRange = v.FocusRange;
        }

        /// <summary>
        /// Writes only the whole-number fields. The fractional A-prefixed fields are set only by
        /// Blend.
        /// </summary>
        public void ApplyTo (MockupStyle s) {
            s.TiltX = TiltX; s.TiltY = TiltY; s.RotZ = RotZ; s.Fov = Fov; s.Scale = Scale;
            s.OffsetX = OffsetX; s.OffsetY = OffsetY; s.Blur = Blur;
            s.FocusX = FocusX; s.FocusY = FocusY; s.FocusRange = FocusRange;
        }

        /// <summary>Everything a key holds, as one comparable string.</summary>
        public string Signature {
            // Leaves out Seconds and Ease, so keys with the same pose but different timing compare
            // equal.
            get { return string.Join (",", TiltX, TiltY, RotZ, Fov, Scale, OffsetX, OffsetY, Blur,
                FocusX, FocusY, FocusRange); }
        }

        /// <summary>
        /// Clamps t, then maps progress to eased progress. At t = 0.5, "Ease in" gives 0.125 and
        /// "Ease out" 0.875. Smooth gives 0.0625 at 0.25 and 0.9375 at 0.75. Any unlisted name,
        /// null included, falls to Smooth.
        /// </summary>
        public static double EaseT (string ease, double t) {
            t = Math.Max (0, Math.Min (1, t));
            switch (ease) {
            case "Linear": return t;
            case "Ease in":  return t * t * t;
            case "Ease out": return 1 - Math.Pow (1 - t, 3);
            case "Spring":   return Anim.OutBack (t);
            default: return t < 0.5 ? 4 * t * t * t : 1 - Math.Pow (-2 * t + 2, 3) / 2;   // Smooth
            }
        }

        /// <summary>
        /// Math.Round rounds halves to even, so blending 0 to 5 at t = 0.5 gives 2.
        /// </summary>
        static int    Lerp (int a, int b, double t) { return (int) Math.Round (a + (b - a) * t); }
        static float LerpF (int a, int b, double t) { return (float) (a + (b - a) * t); }

        /// <summary>Blends two keys into the given style, whole and fractional fields alike.</summary>
        public static void Blend (MockupStyle into, MockupKey a, MockupKey b, double t) {
            into.TiltX = Lerp (a.TiltX, b.TiltX, t); into.TiltY = Lerp (a.TiltY, b.TiltY, t);
            into.RotZ = Lerp (a.RotZ, b.RotZ, t);    into.Fov = Math.Max (10, Lerp (a.Fov, b.Fov, t));
            into.Scale = Math.Max (20, Lerp (a.Scale, b.Scale, t));
            into.OffsetX = Lerp (a.OffsetX, b.OffsetX, t); into.OffsetY = Lerp (a.OffsetY, b.OffsetY, t);
            into.Blur = Math.Max (0, Lerp (a.Blur, b.Blur, t));
            into.FocusX = Lerp (a.FocusX, b.FocusX, t); into.FocusY = Lerp (a.FocusY, b.FocusY, t);
            into.FocusRange = Lerp (a.FocusRange, b.FocusRange, t);
            into.ATiltX = LerpF (a.TiltX, b.TiltX, t);  into.ATiltY = LerpF (a.TiltY, b.TiltY, t);
            into.ARotZ = LerpF (a.RotZ, b.RotZ, t);
            into.AFov = Math.Max (10, LerpF (a.Fov, b.Fov, t));
            into.AScale = Math.Max (20, LerpF (a.Scale, b.Scale, t));
            into.AOffsetX = LerpF (a.OffsetX, b.OffsetX, t); into.AOffsetY = LerpF (a.OffsetY, b.OffsetY, t);
        }
    }

    /// <summary>
    /// The timeline animation drives: an ordered ring of keys, each holding its
    /// exit ease.
    /// </summary>
    internal class MockupTimeline {
        public readonly List<MockupKey> Keys = new List<MockupKey> ();

        /// <summary>
        /// Sum of block lengths; 0 when there are no keys.
        /// </summary>
        public double Duration { get { return Keys.Sum (k => k.Seconds); } }

        /// <summary>
        /// At least this long, however short the keys are. Set when the length was
        /// matched to the background — without it a handful of fast keys is under a
        /// second, which is too little to read and yields two frames per second.
        /// </summary>
        public double MinLength;
        public bool Fitted { get { return MinLength > 0; } }
        public double Length { get { return Math.Max (Duration, MinLength); } }

        /// <summary>Scales the keys so the ring lasts <see cref="MinLength"/>, keeping their pacing.</summary>
        public void Fit () {
            double d = Duration;
            if (!Fitted || Keys.Count == 0 || d <= 0) return;
            double k = MinLength / d;
            double used = 0;
            for (int i = 0; i < Keys.Count - 1; i++) { Keys[i].Seconds = (float) (Keys[i].Seconds * k); used += Keys[i].Seconds; }
            // The last key absorbs the rounding, so the ring ends exactly on time.
            Keys[Keys.Count - 1].Seconds = (float) Math.Max (0.05, MinLength - used);
        }

        /// <summary>
        /// Dragging a key’s right edge. With the length fixed, the next block gives
        /// or takes the difference; at the end there is no next block, so the
        /// previous one does — the change never reaches a key this drag did not touch.
        /// </summary>
        public void Resize (int i, double want) {
            var k = Keys[i];
            if (!Fitted) { k.Seconds = (float) Math.Max (0.3, Math.Min (15, want)); return; }
            int j = i + 1 < Keys.Count ? i + 1 : i - 1;
            if (j < 0) return;
            double pool = k.Seconds + Keys[j].Seconds, dj = Math.Min (0.3, pool / 2);
            double w = Math.Max (dj, Math.Min (pool - dj, want));
            k.Seconds = (float) w; Keys[j].Seconds = (float) (pool - w);
        }

        /// <summary>
        /// Sum of the blocks before i; an i past the end gives the full duration.
        /// </summary>
        public double StartOf (int i) {
            double t = 0;
            for (int k = 0; k < i && k < Keys.Count; k++) t += Keys[k].Seconds;
            return t;
        }

        /// <summary>Which block plays at time t, and how far through it (0..1).</summary>
        public int BlockAt (double t, out double local) {
            local = 0;
            if (Keys.Count == 0) return -1;
            double acc = 0;
            for (int i = 0; i < Keys.Count; i++) {
                if (t < acc + Keys[i].Seconds || i == Keys.Count - 1) {
                    local = Math.Max (0, Math.Min (1, (t - acc) / Math.Max (0.001, (double) Keys[i].Seconds)));
                    return i;
                }
                acc += Keys[i].Seconds;
            }
            return Keys.Count - 1;
        }

        /// <summary>The frame at time t: the look everything but the tilt is taken from.</summary>
        public MockupStyle StyleAt (MockupStyle look, double t) {
            var s = look.Clone ();
            s.Video = true;                                   // cheap resampling, full effects
            double local;
            int i = BlockAt (t, out local);
            // With no keys, the copied look is returned unchanged.
            if (i < 0) return s;
            var a = Keys[i];
            var b = i + 1 < Keys.Count ? Keys[i + 1] : a;     // the last block holds its own pose
            // The ease of the block being left, a, shapes the whole move toward b.
            MockupKey.Blend (s, a, b, MockupKey.EaseT (a.Ease, local));
            return s;
        }
    }
}
