/*
 * The animated border effects of the preview popup: their ids, names and descriptions, the colour
 * choices (the accent, named gradients or a list of hex colours), the speed steps, and the painter.
 * Draw works from the seconds it is given, so the same call draws any frame: comets run along the
 * EffectFrame outline, a pulse breathes, a shine sweeps across the picture, a gradient spins and
 * dashes march. The outline is stroked as short segments so each can take its own colour.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;

namespace Valroria
{
    /// <summary>Catalogue and painter of the preview popup's animated effects.</summary>
    internal static class PreviewEffects
    {
        /// <summary>Effect ids as stored in settings; Names and Descriptions are parallel to them.</summary>
        public static readonly string[] Ids = { "Comet", "TwinComets", "Pulse", "Shine", "Spin", "Marching" };
        public static readonly string[] Names = { "Comet", "Twin comets", "Pulse", "Shine", "Spin", "Marching ants" };
        public static readonly string[] Descriptions =
        {
            "A bright comet with a glowing tail runs around the edge",
            "Two comets chase each other around the edge",
            "The border breathes with a soft glow",
            "A glint of light sweeps across the picture",
            "A gradient border that keeps turning",
            "Dashes march around the edge, like a selection",
        };

        static readonly string[] GradientIds = { "candy", "neon", "mint", "aurora", "sunset", "rainbow", "fire", "ocean" };
        static readonly string[][] GradientHex =
        {
            new[] { "#FF6FB5", "#C084FC", "#7DD3FC" }, new[] { "#00E5FF", "#7C4DFF", "#FF2E88" }, new[] { "#A7F3D0", "#34D399", "#059669" },
            new[] { "#22D3EE", "#A78BFA", "#34D399" }, new[] { "#FF7A59", "#FFB347", "#FF4D8D" },
            new[] { "#FF3B30", "#FF9500", "#FFCC00", "#34C759", "#007AFF", "#AF52DE" }, new[] { "#FF2D00", "#FF7A00", "#FFD400" },
            new[] { "#0EA5E9", "#22D3EE", "#2563EB" },
        };
        static readonly string[] SolidHex = { "#FFFFFF", "#FF4D4D", "#FFB020", "#34C759", "#22D3EE", "#7C4DFF" };

        /// <summary>Colour swatches: the accent and solids on the top row, the gradients below.</summary>
        public static List<SwatchItem[]> SwatchRows()
        {
            var top = new List<SwatchItem> { new SwatchItem("accent", "Accent colour", () => ColorsFor("accent")) };
            top.AddRange(SolidHex.Select(h => new SwatchItem(h, h, () => ColorsFor(h))));
            var grads = GradientIds.Select(id => new SwatchItem("g:" + id, char.ToUpper(id[0]) + id.Substring(1), () => ColorsFor("g:" + id)));
            return new List<SwatchItem[]> { top.ToArray(), grads.ToArray() };
        }

        /// <summary>Colours for a key: "accent", "g:name", or a list of hex colours; anything else gives the accent.</summary>
        public static Color[] ColorsFor(string key)
        {
            key = key ?? "";
            if (key.StartsWith("g:"))
            {
                int i = Array.IndexOf(GradientIds, key.Substring(2).ToLowerInvariant());
                if (i >= 0) return GradientHex[i].Select(ColorTranslator.FromHtml).ToArray();
            }
            var list = new List<Color>();
            foreach (string part in key.Split(new[] { ',', ';', ' ', '|' }, StringSplitOptions.RemoveEmptyEntries))
                try { if (part.StartsWith("#")) list.Add(ColorTranslator.FromHtml(part)); } catch { }
            return list.Count > 0 ? list.ToArray() : new[] { Theme.Accent };
        }

        /// <summary>Speed setting 1, 2, 3 (Slow, Normal, Fast) as 0.5×, 1× and 2×.</summary>
        public static float SpeedFactor(int speedSetting)
        {
            return speedSetting <= 1 ? 0.5f : speedSetting == 2 ? 1f : 2f;
        }

        /// <summary>Paints one frame of an effect around frame at the given time. Never throws.</summary>
        public static void Draw(Graphics g, EffectFrame frame, string effect, Color[] colors, double seconds)
        {
            GraphicsState state = null;
            try
            {
                state = g.Save();
                g.SmoothingMode = SmoothingMode.AntiAlias;
                var cs = colors != null && colors.Length > 0 ? colors : new[] { Theme.Accent };
                float w = Math.Max(2.5f, Math.Min(frame.Rect.Width, frame.Rect.Height) / 45f);
                switch (effect)
                {
                    case "TwinComets": Comet(g, frame, cs, seconds * .3, .22, w); Comet(g, frame, cs, seconds * .3 + .5, .22, w); break;
                    case "Pulse":
                        {
                            double p = .5 + .5 * Math.Sin(seconds * Math.PI * 1.6);
                            Outline(g, frame, t => Color.FromArgb((int)(50 * p), Pick(cs, t)), w * (1.5f + 3 * (float)p));
                            Outline(g, frame, t => Color.FromArgb((int)(150 + 105 * p), Pick(cs, t)), w * (0.8f + .6f * (float)p));
                            break;
                        }
                    case "Shine": Shine(g, frame, cs, seconds, w); break;
                    case "Spin":
                        Outline(g, frame, t => Color.FromArgb(60, Pick(cs, t - seconds * .25)), w * 3);
                        Outline(g, frame, t => Pick(cs, t - seconds * .25), w * 1.1f);
                        break;
                    case "Marching":
                        {
                            // Dashes about four strokes long, moving two dash lengths a second.
                            double dash = w * 4 / Math.Max(1, frame.Length);
                            Outline(g, frame, t => Color.FromArgb(120, Color.White), w * .8f);
                            Outline(g, frame, t => ((t / dash + seconds * 2) % 2 + 2) % 2 < 1 ? Pick(cs, t) : Color.Empty, w);
                            break;
                        }
                    default: Comet(g, frame, cs, seconds * .35, .3, w); break;
                }
            }
            catch { }
            finally { try { if (state != null) g.Restore(state); } catch { } }
        }

        /// <summary>A comet whose head sits at fraction head of the outline, with a tail of the given length fading behind it.</summary>
        static void Comet(Graphics g, EffectFrame f, Color[] cs, double head, double tail, float w)
        {
            const int n = 40;
            for (int j = 0; j < n; j++)
            {
                double a = head - tail * (1 - (double)j / n), b = head - tail * (1 - (j + 1.0) / n), k = (j + 1.0) / n;
                using (var pen = new Pen(Color.FromArgb((int)(255 * Math.Pow(k, 1.5)), Pick(cs, k * (cs.Length - 1) / cs.Length)), w * (float)(.4 + .8 * k)) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                    g.DrawLine(pen, f.At(a), f.At(b));
            }
            var h = f.At(head);
            Color c = cs[cs.Length - 1];
            using (var halo = new SolidBrush(Color.FromArgb(70, c))) g.FillEllipse(halo, h.X - w * 3, h.Y - w * 3, w * 6, w * 6);
            using (var core = new SolidBrush(Color.FromArgb(255, Blend(c, Color.White, .5)))) g.FillEllipse(core, h.X - w * 1.2f, h.Y - w * 1.2f, w * 2.4f, w * 2.4f);
        }

        /// <summary>A band of light crossing the picture every 2.4 s, over a steady coloured edge.</summary>
        static void Shine(Graphics g, EffectFrame f, Color[] cs, double seconds, float w)
        {
            Outline(g, f, t => Color.FromArgb(200, Pick(cs, t)), w * .8f);
            double phase = seconds % 2.4 / 1.6;
            if (phase >= 1) return;
            var r = f.Rect;
            float band = Math.Max(20, r.Width * .25f), x = (float)(r.X - band - r.Height + (r.Width + band * 2 + r.Height) * phase);
            Color glint = Blend(Pick(cs, phase), Color.White, .6);
            using (var path = f.Path())
            using (var br = new LinearGradientBrush(new RectangleF(x, r.Y, band, r.Height), Color.Transparent, Color.Transparent, 0f))
            {
                var blend = new ColorBlend(3);
                blend.Colors = new[] { Color.FromArgb(0, glint), Color.FromArgb(120, glint), Color.FromArgb(0, glint) };
                blend.Positions = new[] { 0f, .5f, 1f };
                br.InterpolationColors = blend;
                g.SetClip(path);
                // A parallelogram leaning right, so the glint runs diagonally.
                g.FillPolygon(br, new[] { new PointF(x, r.Bottom), new PointF(x + band, r.Bottom), new PointF(x + band + r.Height * .5f, r.Y), new PointF(x + r.Height * .5f, r.Y) });
                g.ResetClip();
            }
        }

        /// <summary>Strokes the outline as short segments, each coloured by its place t (0–1) round the frame; Color.Empty skips one.</summary>
        static void Outline(Graphics g, EffectFrame f, Func<double, Color> color, float width)
        {
            int n = Math.Max(48, Math.Min(240, (int)(f.Length / 3)));
            for (int i = 0; i < n; i++)
            {
                double t = (double)i / n;
                Color c = color(t + .5 / n);
                if (c.IsEmpty || c.A == 0) continue;
                using (var pen = new Pen(c, width) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                    g.DrawLine(pen, f.At(t), f.At(t + 1.0 / n));
            }
        }

        /// <summary>The colour at t along the palette, wrapping round so moving colours never jump.</summary>
        static Color Pick(Color[] cs, double t)
        {
            if (cs.Length == 1) return cs[0];
            double p = (t % 1 + 1) % 1 * cs.Length;
            int i = (int)p % cs.Length;
            return Blend(cs[i], cs[(i + 1) % cs.Length], p - Math.Floor(p));
        }

        static Color Blend(Color a, Color b, double t)
        {
            return Color.FromArgb((int)(a.A + (b.A - a.A) * t), (int)(a.R + (b.R - a.R) * t), (int)(a.G + (b.G - a.G) * t), (int)(a.B + (b.B - a.B) * t));
        }
    }
}
