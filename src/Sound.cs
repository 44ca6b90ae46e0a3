/*
 * Plays sounds by sending MCI command strings, using one alias for the capture sound and another
 * for previews so a preview never closes the main sound. Each play closes its alias, opens the
 * file, sets the volume and plays; when open or play fails, a WAV falls back to SoundPlayer and
 * any other file to the system Asterisk sound.
 */
using System;
using System.Media;

namespace Valroria
{
    internal static class Sound
    {
        const string Alias = "valroria_snd";
        /// <summary>
        /// Holds the last fallback player; each fallback replaces it.
        /// </summary>
        static SoundPlayer fallbackPlayer;

        public static void Play(AppSettings s)
        {
            // Nothing plays when sounds are off or Presentation.Quiet is set.
            if (!s.PlaySound || Presentation.Quiet) return;
            PlayFile(SoundLibrary.Resolve(s.SoundFile), s.SoundVolume);
        }

        /// Plays a preset once for preview; never interferes with the main alias.
        public static void PlayPreset(string id, AppSettings s)
        {
            // When s is null, only Presentation.Quiet can suppress the preview.
            if (s != null && !s.PlaySound || Presentation.Quiet) return;
            var file = SoundLibrary.BuiltinPath(id);
            if (file == null) return;
            try
            {
                Native.mciSendString("close valroria_fx", null, 0, IntPtr.Zero);
                if (Native.mciSendString("open \"" + file + "\" type mpegvideo alias valroria_fx", null, 0, IntPtr.Zero) != 0) return;
                // Clamped to 0–100, or 80 without settings, then multiplied by 7, so 80 sends 560.
                int v = s != null ? Math.Max(0, Math.Min(100, s.SoundVolume)) : 80;
                Native.mciSendString("setaudio valroria_fx volume to " + (v * 7), null, 0, IntPtr.Zero);
                Native.mciSendString("play valroria_fx", null, 0, IntPtr.Zero);
            }
            catch { }
        }

        public static void PlayFile(string file, int volume)
        {
            if (file == null) return;
            try
            {
                // Closing first lets a new capture sound cut off one still playing; the result of
                // close is ignored.
                Native.mciSendString("close " + Alias, null, 0, IntPtr.Zero);
                string type = "mpegvideo";
                if (Native.mciSendString("open \"" + file + "\" type " + type + " alias " + Alias, null, 0, IntPtr.Zero) != 0)
                {
                    Fallback(file);
                    return;
                }
                int v = Math.Max(0, Math.Min(100, volume));
                // Clamped volume times 10, so 80 becomes 800.
                Native.mciSendString("setaudio " + Alias + " volume to " + (v * 10), null, 0, IntPtr.Zero);
                if (Native.mciSendString("play " + Alias, null, 0, IntPtr.Zero) != 0) Fallback(file);
            }
            catch { Fallback(file); }
        }

        static void Fallback(string file)
        {
            try
            {
                // Only files ending in .wav go to SoundPlayer.
                if (file.EndsWith(".wav", StringComparison.OrdinalIgnoreCase))
                {
                    fallbackPlayer = new SoundPlayer(file);
                    fallbackPlayer.Play();
                }
                else System.Media.SystemSounds.Asterisk.Play();
            }
            catch { }
        }
    }
}
