/*
 * Synthesises a fixed set of short capture sounds as float sample arrays, normalises each one,
 * encodes it as a 16-bit mono PCM WAV and caches it under the app settings folder in a file named
 * by preset id plus a version tag. Resolve turns the user's sound setting into a playable path. An
 * empty setting or a missing file falls back to the shutter preset, a "builtin:" prefix selects a
 * preset, and any other existing path is returned unchanged. BuiltinPath is the only place files
 * are generated, so the first request for a preset pays the synthesis cost and later calls only
 * check that the file exists. The class also lists the WAV files in the Windows Media folder so
 * they can be offered alongside the presets.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Valroria
{
    /// Built-in sounds are 16-bit mono PCM synthesised once and cached.
    internal static class SoundLibrary
    {
        /// <summary>
        /// Sample rate used both to size every buffer through Len and to write the WAV header; the
        /// generators compute time as i / SR, so their pitches stay in hertz whatever this value
        /// is.
        /// </summary>
        const int SR = 44100;
        /// <summary>
        /// Part of each cached file name, so files written under an older tag are no longer looked
        /// up and the presets are synthesised again.
        /// </summary>
        const string Version = "v2"; // bump to regenerate cached sounds

        /// <summary>
        /// Order matters: Presets[0] is the fallback that BuiltinPath uses for an unknown id. Each
        /// Synth returns raw samples at SR, and their amplitude need not fit any range because
        /// BuiltinPath normalises before encoding.
        /// </summary>
        public static readonly SoundPreset[] Presets = new[]
        {
            new SoundPreset{ Id="shutter", Name="Camera shutter",   Description="Classic two-stage digital camera click", Synth=Shutter },
            new SoundPreset{ Id="slr",     Name="Mechanical SLR",    Description="Mirror slap and curtain of a film camera", Synth=Slr },
            new SoundPreset{ Id="instant", Name="Instant camera",    Description="Click followed by the print motor whirr", Synth=Instant },
            new SoundPreset{ Id="soft",    Name="Soft click",        Description="Short and quiet, good for offices", Synth=Soft },
            new SoundPreset{ Id="pop",     Name="Pop",               Description="Playful bubble pop", Synth=Pop },
            new SoundPreset{ Id="chime",   Name="Chime",             Description="Bright two-note bell", Synth=Chime },
            new SoundPreset{ Id="beep",    Name="Digital beep",      Description="Double electronic beep", Synth=Beep },
            new SoundPreset{ Id="swoosh",  Name="Swoosh",            Description="Airy whoosh, like sending a file", Synth=Swoosh },
            new SoundPreset{ Id="chirp",   Name="Chirp",             Description="Two happy bird-like tweets", Synth=Chirp },
            new SoundPreset{ Id="zap",     Name="Zap",               Description="Retro laser pew", Synth=Zap },
            new SoundPreset{ Id="coin",    Name="Coin",              Description="8-bit coin pickup", Synth=Coin },
            new SoundPreset{ Id="sparkle", Name="Sparkle",           Description="Magical twinkle", Synth=Sparkle },
            new SoundPreset{ Id="boom",    Name="Boom",              Description="Deep cinematic thump", Synth=Boom },
        };

        public static string MediaDir
        {
            // Recomputed on every access; IsWindowsSound compares directory strings against
            // exactly this value.
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Media"); }
        }

        public static string[] WindowsSounds()
        {
            try
            {
                // Sorted by file name without extension and ignoring case; any failure to read the
                // folder yields an empty array instead of an exception.
                return Directory.GetFiles(MediaDir, "*.wav")
                    .OrderBy(f => Path.GetFileNameWithoutExtension(f), StringComparer.OrdinalIgnoreCase)
                    .ToArray();
            }
            catch { return new string[0]; }
        }

        public static bool IsWindowsSound(string path)
        {
            // The "builtin:" check runs before Path.GetDirectoryName sees the value, and only
            // files sitting directly in MediaDir match, because subfolders give a different
            // directory string.
            return !string.IsNullOrEmpty(path) && !path.StartsWith("builtin:")
                && string.Equals(Path.GetDirectoryName(path), MediaDir, StringComparison.OrdinalIgnoreCase);
        }

        public static string BuiltinPath(string id)
        {
            // An unknown or null id falls back to the first preset instead of failing, so an
            // outdated setting still produces a sound.
            var preset = Presets.FirstOrDefault(x => x.Id == id) ?? Presets[0];
            var dir = Path.Combine(AppSettings.Dir, "sounds");
            var path = Path.Combine(dir, preset.Id + "_" + Version + ".wav");
            // Any failure creating the folder or writing the file returns null, which Sound treats
            // as nothing to play.
            try
            {
                // Synthesis runs only when the cache file is absent; after that, calls just return
                // the path.
                if (!File.Exists(path))
                {
                    Directory.CreateDirectory(dir);
                    File.WriteAllBytes(path, ToWav(Normalize(preset.Synth())));
                }
                return path;
            }
            catch { return null; }
        }

        /// Resolve the user's setting to a playable file path.
        public static string Resolve(string setting)
        {
            if (string.IsNullOrEmpty(setting)) return BuiltinPath("shutter");
            if (setting.StartsWith("builtin:")) return BuiltinPath(setting.Substring(8));
            if (!File.Exists(setting)) return BuiltinPath("shutter");
            return setting;
        }

        #region Helpers ----------------------------------------------
        /// <summary>
        /// Scales the buffer in place so the loudest sample reaches 0.9, giving every preset the
        /// same peak. The peak starts at 0.0001 so a silent buffer never divides by zero; for
        /// example, a peak of 0.45 gives k = 2 and doubles every sample.
        /// </summary>
        static float[] Normalize(float[] s)
        {
            float peak = 0.0001f;
            foreach (float v in s) peak = Math.Max(peak, Math.Abs(v));
            float k = 0.9f / peak;
            for (int i = 0; i < s.Length; i++) s[i] *= k;
            return s;
        }

        /// <summary>
        /// Builds a 44-byte RIFF header followed by little-endian 16-bit samples in a single data
        /// chunk.
        /// </summary>
        static byte[] ToWav(float[] s)
        {
            var ms = new MemoryStream();
            var bw = new BinaryWriter(ms);
            // Two bytes per mono sample; for example, Soft's 0.08 s is 3528 samples and 7056 data
            // bytes.
            int dataLen = s.Length * 2;
            // The RIFF size counts everything after its first 8 bytes: 4 for WAVE, 24 for the fmt
            // chunk and 8 for the data chunk header, which totals 36, plus the samples. The char
            // arrays come out one byte per letter because the writer's default UTF-8 encoding
            // stores ASCII as single bytes.
            bw.Write(new[] { 'R', 'I', 'F', 'F' }); bw.Write(36 + dataLen);
            bw.Write(new[] { 'W', 'A', 'V', 'E' });
            bw.Write(new[] { 'f', 'm', 't', ' ' }); bw.Write(16);
            bw.Write((short)1);          // PCM
            bw.Write((short)1);          // mono
            bw.Write(SR);                // sample rate
            // Byte rate is the sample rate times the 2-byte frame size.
            bw.Write(SR * 2);            // byte rate
            bw.Write((short)2);          // block align
            bw.Write((short)16);         // bits
            bw.Write(new[] { 'd', 'a', 't', 'a' }); bw.Write(dataLen);
            foreach (float f in s)
            {
                // Clamps to [-1, 1] and scales by 32000, which stays inside the short range; after
                // Normalize the 0.9 peak becomes 28800.
                bw.Write((short)(Math.Max(-1f, Math.Min(1f, f)) * 32000f));
            }
            bw.Flush();
            return ms.ToArray();
        }

        /// <summary>
        /// Truncates, so a duration becomes a whole number of samples, rounded down.
        /// </summary>
        static int Len(double seconds) { return (int)(SR * seconds); }
        /// <summary>
        /// Zero before start, then an exponential fall from 1; for example, decay 90 reaches 1/e
        /// after about 11 ms.
        /// </summary>
        static double Env(double t, double start, double decay) { return t < start ? 0 : Math.Exp(-(t - start) * decay); }
        /// <summary>
        /// Sine of frequency f at time t in seconds, with zero phase at t = 0.
        /// </summary>
        static double Sin(double f, double t) { return Math.Sin(2 * Math.PI * f * t); }
        #endregion

        #region Sounds -----------------------------------------------
        /// <summary>
        /// Two noise bursts at 0 and 85 ms, each with its own tonal blade ping, over a decaying 140
        /// Hz body. The fixed seed gives identical noise every time the file is regenerated.
        /// </summary>
        static float[] Shutter()
        {
            var o = new float[Len(0.26)];
            var nz = new Random(12345);
            // gentle two-step low-pass on the noise removes the speaker hiss
            double lp1 = 0, lp2 = 0;
            for (int i = 0; i < o.Length; i++)
            {
                double t = (double)i / SR;
                double t2 = t - 0.085;
                double n = nz.NextDouble() * 2 - 1;
                lp1 += (n - lp1) * 0.45;
                lp2 += (lp1 - lp2) * 0.6;
                double blade = Sin(2400, t) * Math.Exp(-t * 400) * .5
                             + (t2 >= 0 ? Sin(1600, t2) * Math.Exp(-t2 * 300) * .4 : 0);
                double body = Sin(140, t) * Math.Exp(-t * 40) * .25;
                // The second burst is scaled by 0.85; Env returns zero before 85 ms, so the burst
                // only adds once t2 turns positive.
                o[i] = (float)(lp2 * (Env(t, 0, 90) + Env(t, 0.085, 70) * .85) * .9 + blade + body);
            }
            return o;
        }

        static float[] Slr()
        {
            var o = new float[Len(0.36)];
            var nz = new Random(77);
            double lp = 0;
            // the mirror slams up with a pronounced bounce, the shutter sweeps twice
            double[] hits = { 0, 0.024, 0.043, 0.060, 0.135, 0.215 };
            // amp and decay are indexed in step with hits, so the three arrays must keep the same
            // length; bodyHz is read only at indices 0 and 5.
            double[] amp = { 1.0, 0.22, 0.18, 0.14, 0.85, 0.55 };
            double[] decay = { 65, 320, 320, 320, 60, 80 };
            double[] bodyHz = { 110, 95, 0, 0, 95, 95 };
            for (int i = 0; i < o.Length; i++)
            {
                double t = (double)i / SR;
                double n = nz.NextDouble() * 2 - 1;
                lp += (n - lp) * 0.5;
                double noise = 0;
                for (int j = 0; j < hits.Length; j++) noise += lp * amp[j] * Env(t, hits[j], decay[j]);
                double body = Sin(bodyHz[0], t) * Math.Exp(-t * 35) * .35
                            + (t >= 0.135 ? Sin(bodyHz[5], t - 0.135) * Env(t, 0.135, 40) * .3 : 0);
                double hf = t >= 0.135 ? Sin(1900, t) * Env(t, 0.135, 350) * .3 : 0;
                o[i] = (float)(noise + body + hf);
            }
            return o;
        }

        /// <summary>
        /// A click, then a motor tone from 80 ms lasting 640 ms. ph, flutter and the noise filter
        /// carry state from one sample to the next, so the loop must run in order.
        /// </summary>
        static float[] Instant()
        {
            var o = new float[Len(0.78)];
            var nz = new Random(5);
            double lp = 0, ph = 0, flutter = 0;
            for (int i = 0; i < o.Length; i++)
            {
                double t = (double)i / SR;
                double n = nz.NextDouble() * 2 - 1;
                lp += (n - lp) * 0.5;
                double click = lp * Env(t, 0, 80) + Sin(2100, t) * Math.Exp(-t * 350) * .4;
                double t3 = t - 0.080;
                double motorT = 0;
                if (t3 > 0 && t3 < 0.64)
                {
                    // 165 Hz square-ish tone with a 7 Hz wobble, smoothed with noise
                    double env = Math.Min(1, t3 / 0.03) * Math.Min(1, (0.64 - t3) / 0.08);
                    // The env above fades in over 30 ms and out over the last 80 ms; for example,
                    // t3 = 0.6 gives (0.64 - 0.6) / 0.08 = 0.5. The frequency swings between 155
                    // and 175 Hz.
                    double f = 165 + 10 * Math.Sin(2 * Math.PI * 7 * t3);
                    ph += f / SR;
                    // ph minus the nearest integer is a ramp in [-0.5, 0.5), doubled here to [-1,
                    // 1).
                    double sq = 2 * (ph - Math.Floor(ph + 0.5));
                    // One-pole smoothing of a 70/30 mix of the ramp and the noise.
                    flutter += (sq * 0.7 + n * 0.3 - flutter) * 0.25;
                    // A 30 Hz amplitude ripple between 0.5 and 1.0.
                    motorT = flutter * env * (0.75 + 0.25 * Math.Sin(2 * Math.PI * 30 * t3));
                }
                o[i] = (float)(click * .9 + motorT * .45);
            }
            return o;
        }

        static float[] Soft()
        {
            var o = new float[Len(0.08)];
            var nz = new Random(9);
            double lp = 0;
            for (int i = 0; i < o.Length; i++)
            {
                double t = (double)i / SR;
                double n = nz.NextDouble() * 2 - 1;
                lp += (n - lp) * 0.3;
                // Linear fade-in over 1.5 ms, because the filtered noise can be non-zero at the
                // first sample.
                double attack = Math.Min(1, t / 0.0015);
                o[i] = (float)((Sin(1250, t) * Math.Exp(-t * 150) * .6 + lp * Math.Exp(-t * 200) * .4) * attack * .6);
            }
            return o;
        }

        static float[] Pop()
        {
            var o = new float[Len(0.16)];
            double ph = 0;
            for (int i = 0; i < o.Length; i++)
            {
                double t = (double)i / SR;
                // Pitch glides from 980 Hz at t = 0 toward 260 Hz; the phase is accumulated, so
                // the glide stays continuous.
                double f = 260 + 720 * Math.Exp(-t * 45);
                ph += 2 * Math.PI * f / SR;
                // A very fast rise, 1 - e^(-900t), multiplied by a slower decay.
                double a = (1 - Math.Exp(-t * 900)) * Math.Exp(-t * 30);
                o[i] = (float)(Math.Sin(ph) * a);
            }
            return o;
        }

        static float[] Chime()
        {
            var o = new float[Len(0.95)];
            // Two notes 90 ms apart, summed into one signal.
            double[] start = { 0, 0.09 };
            double[] f0 = { 1567.98, 2093.00 }; // G6, C7
            for (int i = 0; i < o.Length; i++)
            {
                double t = (double)i / SR;
                double v = 0;
                for (int k = 0; k < 2; k++)
                {
                    double tt = t - start[k];
                    // A note contributes nothing before its own start time.
                    if (tt < 0) continue;
                    // short exponential attack to avoid the speaker knock
                    double env = (1 - Math.Exp(-tt * 500)) * Math.Exp(-tt * 6.5);
                    // inharmonic partial at 3.01 (real bells are slightly detuned)
                    v += env * (Sin(f0[k], tt) + .35 * Sin(f0[k] * 2, tt) * Math.Exp(-tt * 6) + .12 * Sin(f0[k] * 3.01, tt) * Math.Exp(-tt * 10));
                }
                o[i] = (float)(v * .4);
            }
            return o;
        }

        static float[] Beep()
        {
            var o = new float[Len(0.17)];
            for (int i = 0; i < o.Length; i++)
            {
                double t = (double)i / SR;
                double v = 0;
                double[] s = { 0, 0.09 };
                foreach (double t0 in s)
                {
                    double tt = t - t0;
                    // Each beep covers 55 ms, starting at 0 and at 90 ms; outside that window it
                    // adds nothing.
                    if (tt < 0 || tt > 0.055) continue;
                    // Trapezoid envelope with 3 ms ramps at both ends; 4440 Hz is three times 1480
                    // Hz.
                    double env = Math.Min(1, Math.Min(tt / 0.003, (0.055 - tt) / 0.003));
                    v += (Sin(1480, t) + .25 * Sin(4440, t)) * env;
                }
                o[i] = (float)(v * .5);
            }
            return o;
        }

        static float[] Swoosh()
        {
            double dur = 0.34;
            var o = new float[Len(dur)];
            var nz = new Random(3);
            // filtered noise with a rising band-pass plus a shaped amplitude envelope
            double lp = 0, bp = 0;
            for (int i = 0; i < o.Length; i++)
            {
                double t = (double)i / SR;
                double p = t / dur;
                // The filter frequency sweeps exponentially from 300 Hz to 4800 Hz (16×) over the
                // duration.
                double freq = 300 * Math.Pow(16, p);
                // f = 2 sin(π·freq/SR) is the tuning coefficient for the two-integrator filter in
                // the next lines, and it rises as freq rises.
                double f = 2.0 * Math.Sin(Math.PI * freq / SR);
                double n = nz.NextDouble() * 2 - 1;
                lp += f * bp;
                double hp = n - lp - .6 * bp;
                bp += f * hp;
                // The sin² envelope is zero at both ends and peaks halfway, at 170 ms.
                double env = Math.Pow(Math.Sin(Math.PI * p), 2);
                o[i] = (float)(bp * env);
            }
            return o;
        }

        static float[] Chirp()
        {
            double dur = 0.24;
            var o = new float[Len(dur)];
            double start = 0, end = 0.11;
            double ph = 0;
            for (int i = 0; i < o.Length; i++)
            {
                double t = (double)i / SR;
                double v = 0;
                double[] s = { start, end };
                foreach (double t0 in s)
                {
                    double tt = t - t0;
                    // Each tweet lasts 90 ms, starting at 0 and at 110 ms.
                    if (tt < 0 || tt > 0.09) continue;
                    // Rises from 1800 to 3400 Hz across the tweet, with a 40 Hz wobble of ±120 Hz.
                    double f = 1800 + 1600 * (tt / 0.09) + 120 * Math.Sin(2 * Math.PI * 40 * tt);
                    // ph is shared by both tweets, so the second continues from the phase the
                    // first reached.
                    ph += 2 * Math.PI * f / SR;
                    // A half-sine envelope over each tweet's 90 ms.
                    v += Math.Sin(ph) * Math.Sin(Math.PI * tt / 0.09);
                }
                o[i] = (float)(v * .6);
            }
            return o;
        }

        static float[] Zap()
        {
            var o = new float[Len(0.22)];
            double ph = 0;
            for (int i = 0; i < o.Length; i++)
            {
                double t = (double)i / SR;
                // Falls from 2780 Hz at t = 0 toward 180 Hz.
                double f = 2600 * Math.Exp(-t * 14) + 180;
                ph += f / SR;
                // +1 for the first half of each cycle of ph and -1 for the second half.
                double saw = (ph % 1.0) < 0.5 ? 1 : -1;
                o[i] = (float)(saw * Math.Exp(-t * 11) * .35 + Math.Sin(2 * Math.PI * ph) * Math.Exp(-t * 9) * .4);
            }
            return o;
        }

        static float[] Coin()
        {
            var o = new float[Len(0.42)];
            for (int i = 0; i < o.Length; i++)
            {
                double t = (double)i / SR;
                // square wave: B5 -> E6
                double f = t < 0.07 ? 987.77 : 1318.51;
                // t2 restarts at the switch to the second note, so that note's decay starts from
                // 1.
                double t2 = t < 0.07 ? t : t - 0.07;
                double sq = Math.Sin(2 * Math.PI * f * t) >= 0 ? 1 : -1;
                // The first note holds at full level for 70 ms, and only the second decays.
                double env = t < 0.07 ? 1 : Math.Exp(-t2 * 7);
                // A 2 ms fade-in at the very start.
                o[i] = (float)(sq * env * .3 * Math.Min(1, t / .002));
            }
            return o;
        }

        static float[] Sparkle()
        {
            var o = new float[Len(0.9)];
            var r = new Random(21);
            double[] notes = { 2093, 2637, 3136, 3951.1, 4186, 3520, 2793.8 };
            // Nine notes about 55 ms apart, each shifted by up to 20 ms, with a pitch picked from
            // notes and a gain between 0.5 and 1.0; the fixed seed fixes the pattern. Each note
            // adds into o from its start to the end of the buffer, so the notes overlap.
            for (int k = 0; k < 9; k++)
            {
                double start = k * 0.055 + r.NextDouble() * 0.02;
                double f = notes[r.Next(notes.Length)];
                double pw = 0.5 + r.NextDouble() * 0.5;
                for (int i = (int)(start * SR); i < o.Length; i++)
                {
                    double t = (double)i / SR;
                    double tt = t - start;
                    double a = pw * (1 - Math.Exp(-tt * 800)) * Math.Exp(-tt * 9);
                    // The 2.01 partial is a slightly detuned octave above each note.
                    o[i] += (float)(a * (Sin(f, tt) + .3 * Sin(f * 2.01, tt)));
                }
            }
            return o;
        }

        static float[] Boom()
        {
            var o = new float[Len(0.6)];
            var nz = new Random(8);
            double lp = 0, ph = 0;
            for (int i = 0; i < o.Length; i++)
            {
                double t = (double)i / SR;
                double n = nz.NextDouble() * 2 - 1;
                // A coefficient of 0.08 smooths the noise heavily, leaving mostly low rumble.
                lp += (n - lp) * 0.08;
                // sub drop 155 -> 45 Hz
                double f = 45 + 110 * Math.Exp(-t * 18);
                ph += 2 * Math.PI * f / SR;
                // The noise gets the larger gain but decays faster than the tone (9 against 6).
                o[i] = (float)(Math.Sin(ph) * Math.Exp(-t * 6) * .9 + lp * Math.Exp(-t * 9) * 1.6);
            }
            return o;
        }
        #endregion
    }
}
