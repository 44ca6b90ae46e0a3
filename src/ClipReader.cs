/*
 * Defines the shared shape of clip readers: frame size, duration, forward-only frame reads and
 * disposal, plus the extension checks that choose between the .gif and .mp4 readers.
 */
using System;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Media.Editing;
using Windows.Media.Transcoding;
using Windows.Storage;

namespace Valroria
{
    // Reads frames from a .mp4 or .gif on disk so it can be re-edited like a
    // screenshot (blur, stickers, borders, timestamp, save/copy) before saving.
    internal abstract class ClipReader : IDisposable
    {
        public Size Size { get; protected set; }
        public double Duration { get; protected set; }

        // Next (later) frame as an image plus its time, or null at the end of the clip.
        public abstract Bitmap Read(out double time);

        public abstract void Dispose();

        /// <summary>
        /// Case-insensitive; a null path counts as empty and returns false.
        /// </summary>
        public static bool CanOpen(string path)
        {
            string ext = Path.GetExtension(path ?? "").ToLowerInvariant();
            return ext == ".mp4" || ext == ".gif";
        }

        /// <summary>
        /// Anything not ending in .gif goes to Mp4ClipReader, so CanOpen is what turns away other
        /// files.
        /// </summary>
        public static ClipReader Open(string path)
        {
            return Path.GetExtension(path).ToLowerInvariant() == ".gif"
                ? (ClipReader)new GifClipReader(path)
                : new Mp4ClipReader(path);
        }
    }
}
