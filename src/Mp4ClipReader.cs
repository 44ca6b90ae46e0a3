/*
 * Reads the frames of an .mp4 through the Windows Runtime media editing API: the file becomes a
 * MediaClip in a MediaComposition, whose encoding properties give the size and frame rate, and
 * GetThumbnailAsync returns the picture at each frame time as an encoded image stream.
 */
using System;
using System.Drawing;
using System.IO;
using Windows.Media.Editing;
using Windows.Storage;
using Windows.Storage.Streams;

namespace Valroria
{
    /// <summary>ClipReader for .mp4 files, one frame per frame period of the video.</summary>
    internal class Mp4ClipReader : ClipReader
    {
        private readonly MediaComposition composition = new MediaComposition();
        /// <summary>Seconds per frame, from the video's frame rate.</summary>
        private readonly double step;
        private int index;
        /// <summary>The frame returned by Read, replaced on the next one.</summary>
        private Bitmap frame;

        public Mp4ClipReader(string path)
        {
            var file = Wait(StorageFile.GetFileFromPathAsync(Path.GetFullPath(path)));
            var clip = Wait(MediaClip.CreateFromFileAsync(file));
            composition.Clips.Add(clip);
            var video = clip.GetVideoEncodingProperties();
            Size = new Size((int)video.Width, (int)video.Height);
            Duration = clip.OriginalDuration.TotalSeconds;
            step = (double)video.FrameRate.Denominator / video.FrameRate.Numerator;
        }

        /// <summary>Blocks until the operation ends, as TextGrab does; a failure throws.</summary>
        private static T Wait<T>(global::Windows.Foundation.IAsyncOperation<T> op)
        {
            while (op.Status == global::Windows.Foundation.AsyncStatus.Started) System.Threading.Thread.Sleep(5);
            if (op.Status != global::Windows.Foundation.AsyncStatus.Completed) throw new InvalidDataException("The video couldn't be read.");
            return op.GetResults();
        }

        public override Bitmap Read(out double time)
        {
            time = index * step;
            if (time >= Duration) return null;
            byte[] bytes;
            using (var image = Wait(composition.GetThumbnailAsync(TimeSpan.FromSeconds(time), Size.Width, Size.Height, VideoFramePrecision.NearestFrame)))
            using (var data = new DataReader(image))
            {
                bytes = new byte[image.Size];
                Wait(data.LoadAsync((uint)bytes.Length));
                data.ReadBytes(bytes);
            }
            if (frame != null) frame.Dispose();
            using (var ms = new MemoryStream(bytes))
            using (var img = Image.FromStream(ms))
                frame = new Bitmap(img);
            index++;
            return frame;
        }

        public override void Dispose()
        {
            if (frame != null) frame.Dispose();
        }
    }
}
