/*
 * Runs Windows' built-in face detector and OCR engine on GDI+ bitmaps and returns the results in
 * the caller's coordinates. Each entry point copies the bitmap, works on a thread-pool thread and
 * posts the result or exception back through the given control's BeginInvoke. Run converts the
 * copy to a Windows Runtime SoftwareBitmap after scaling it to a size the engine handles, polls
 * the asynchronous call to completion and divides every returned box by the same scale.
 * SensitiveWords filters the OCR words afterwards.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Valroria
{
    // One recognised word with the rectangle it was found in — in the coordinates of the
    // bitmap that was passed in.
    class OcrWord
    {
        public string Text;
        public RectangleF Rect;
        /// <summary>
        /// Zero-based position of the word's line in the recognition result.
        /// </summary>
        public int Line;
    }

    // Result of text recognition: the full text, its words and its line boxes.
    internal class OcrOutput
    {
        /// <summary>
        /// Recognised lines joined with Environment.NewLine; stays empty when nothing is read.
        /// </summary>
        public string Text = "";
        public readonly List<OcrWord> Words = new List<OcrWord>();
        public readonly List<RectangleF> Lines = new List<RectangleF>();
    }

    // Face detection with the Windows platform detector.
    internal static class FaceFinder
    {
        public static void Find(Bitmap bmp, Control invoker, Action<List<RectangleF>, Exception> done)
        {
            // The copy lets the caller keep using or disposing its bitmap; the worker disposes the
            // copy whatever happens.
            var copy = ImageUtil.Copy(bmp);
            System.Threading.ThreadPool.QueueUserWorkItem(delegate
            {
                List<RectangleF> rects = null; Exception ex = null;
                try { rects = Run(copy); } catch (Exception e) { ex = e; } finally { copy.Dispose(); }
                // If the control can no longer invoke, the exception is swallowed and the callback
                // is dropped.
                try { invoker.BeginInvoke(new Action(() => done(rects, ex))); } catch { }
            });
        }

        // Blocks until the WinRT operation has finished.
        static T Wait<T>(global::Windows.Foundation.IAsyncOperation<T> op)
        {
            while (op.Status == global::Windows.Foundation.AsyncStatus.Started) System.Threading.Thread.Sleep(10);
            // Any end state other than Completed, such as Canceled or Error, becomes an exception
            // for the callback.
            if (op.Status != global::Windows.Foundation.AsyncStatus.Completed) throw new InvalidOperationException("Face detection failed.");
            return op.GetResults();
        }

        /// <summary>
        /// Keeping Run out of line means a missing Windows Runtime type fails when Run is compiled,
        /// inside the worker's try, rather than while compiling its caller.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        static List<RectangleF> Run(Bitmap src)
        {
            if (!global::Windows.Media.FaceAnalysis.FaceDetector.IsSupported) throw new InvalidOperationException("Face detection isn't available on this PC.");
            const int Max = 1600;
            // Images are only shrunk: a 4000 pixel wide image gets 0.4, a 1200 wide one keeps 1.0.
            double scale = Math.Min(1.0, Max / (double)Math.Max(src.Width, src.Height));
            Bitmap work = src;
            if (scale < 1)
            {
                work = new Bitmap(Math.Max(1, (int)(src.Width * scale)), Math.Max(1, (int)(src.Height * scale)),
                    System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                using (var g = Graphics.FromImage(work))
                {
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBilinear;
                    g.DrawImage(src, new Rectangle(0, 0, work.Width, work.Height));   // scaled to fit
                }
            }
            try
            {
                var data = work.LockBits(new Rectangle(0, 0, work.Width, work.Height),
                    System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                // The buffer holds whole rows including stride, read in one copy before the bits
                // are unlocked.
                byte[] pixels = new byte[data.Stride * work.Height];
                System.Runtime.InteropServices.Marshal.Copy(data.Scan0, pixels, 0, pixels.Length);
                work.UnlockBits(data);
                var writer = new global::Windows.Storage.Streams.DataWriter();
                writer.WriteBytes(pixels);
                // Bgra8 matches the byte order GDI+ keeps Format32bppArgb pixels in.
                var copied = global::Windows.Graphics.Imaging.SoftwareBitmap.CreateCopyFromBuffer(writer.DetachBuffer(),
                    global::Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8, work.Width, work.Height);
                // FaceDetector wants a Gray8 bitmap.
                var software = global::Windows.Graphics.Imaging.SoftwareBitmap.Convert(copied, global::Windows.Graphics.Imaging.BitmapPixelFormat.Gray8);
                var detector = Wait(global::Windows.Media.FaceAnalysis.FaceDetector.CreateAsync());
                var faces = Wait(detector.DetectFacesAsync(software));
                var found = new List<RectangleF>();
                foreach (var face in faces)
                {
                    var b = face.FaceBox;
                    // Dividing by scale restores source coordinates: a box at x 200 found at scale
                    // 0.4 maps to x 500.
                    found.Add(new RectangleF((float)(b.X / scale), (float)(b.Y / scale), (float)(b.Width / scale), (float)(b.Height / scale)));
                }
                return found;
            }
            finally { if (!ReferenceEquals(work, src)) work.Dispose(); }
        }
    }

    // Windows' own OCR engine. No model files ship with the app: the language data belongs
    // to Windows and can be missing on a fresh install until one is added in Settings.
    internal static class TextRecognizer
    {
        public static void Recognize(Bitmap bmp, Control invoker, Action<OcrOutput, Exception> done)
        {
            var copy = ImageUtil.Copy(bmp);
            System.Threading.ThreadPool.QueueUserWorkItem(delegate
            {
                OcrOutput output = null; Exception ex = null;
                try { output = Run(copy); } catch (Exception e) { ex = e; } finally { copy.Dispose(); }
                try { invoker.BeginInvoke(new Action(() => done(output, ex))); } catch { }
            });
        }

        public static string FriendlyError(Exception ex)
        {
            // These exceptions arise when the Windows Runtime types can't be loaded, as on older
            // Windows.
            if (ex is TypeLoadException || ex is System.IO.FileNotFoundException) return "Text recognition isn't available on this version of Windows.";
            return ex.Message;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        static OcrOutput Run(Bitmap src)
        {
            // The engine uses the first of the user's profile languages that Windows can
            // recognise, or none.
            var engine = Windows.Media.Ocr.OcrEngine.TryCreateFromUserProfileLanguages();
            if (engine == null) throw new InvalidOperationException("No text-recognition language is installed. Add one in Windows Settings › Time & language › Language.");

            // The engine accepts at most OcrEngine.MaxImageDimension pixels a side: larger
            // images are scaled down, small ones are scaled up to twice their size so that
            // small text is read more reliably.
            int bound = (int)Windows.Media.Ocr.OcrEngine.MaxImageDimension;
            double scale = 1.0;
            // A side above the engine's limit shrinks the image to fit; otherwise an image under
            // 900 high is doubled when both doubled sides still fit, e.g. 800×600 becomes
            // 1600×1200.
            if (Math.Max(src.Width, src.Height) > bound)
                scale = bound / (double)Math.Max(src.Width, src.Height);
            else if (src.Height < 900 && src.Width * 2 <= bound && src.Height * 2 <= bound)
                scale = 2.0;
            Bitmap work = src;
            // At scale 1.0 the copy is used directly, and finally only disposes work when a scaled
            // bitmap was made.
            if (scale != 1.0)
            {
                work = new Bitmap(Math.Max(1, (int)(src.Width * scale)), Math.Max(1, (int)(src.Height * scale)),
                    System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                using (var g = Graphics.FromImage(work))
                {
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    g.DrawImage(src, new Rectangle(0, 0, work.Width, work.Height));
                }
            }
            try
            {
                var data = work.LockBits(new Rectangle(0, 0, work.Width, work.Height),
                    System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                byte[] pixels = new byte[data.Stride * work.Height];
                System.Runtime.InteropServices.Marshal.Copy(data.Scan0, pixels, 0, pixels.Length);
                work.UnlockBits(data);
                var writer = new global::Windows.Storage.Streams.DataWriter();
                writer.WriteBytes(pixels);
                var bitmap = global::Windows.Graphics.Imaging.SoftwareBitmap.CreateCopyFromBuffer(writer.DetachBuffer(), global::Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8, work.Width, work.Height);
                var op = engine.RecognizeAsync(bitmap);
                while (op.Status == global::Windows.Foundation.AsyncStatus.Started) System.Threading.Thread.Sleep(10);
                if (op.Status != global::Windows.Foundation.AsyncStatus.Completed) throw new InvalidOperationException("Text recognition failed.");
                var result = op.GetResults();

                var output = new OcrOutput();
                var found = new List<string>();
                int lineIndex = 0;
                foreach (var line in result.Lines)
                {
                    found.Add(line.Text);
                    RectangleF lineBox = RectangleF.Empty;
                    foreach (var word in line.Words)
                    {
                        var b = word.BoundingRect;
                        // Word boxes are scaled back exactly like face boxes, so they overlay the
                        // bitmap the caller passed.
                        var rect = new RectangleF((float)(b.X / scale), (float)(b.Y / scale), (float)(b.Width / scale), (float)(b.Height / scale));
                        output.Words.Add(new OcrWord { Text = word.Text, Rect = rect, Line = lineIndex });
                        // The line box grows as the union of its word boxes, starting from the
                        // first word.
                        lineBox = lineBox.IsEmpty ? rect : RectangleF.Union(lineBox, rect);
                    }
                    // A line without words adds no box, though lineIndex still advances.
                    if (!lineBox.IsEmpty) output.Lines.Add(lineBox);
                    lineIndex++;
                }
                output.Text = string.Join(Environment.NewLine, found);
                return output;
            }
            finally { if (!ReferenceEquals(work, src)) work.Dispose(); }
        }

        /// <summary>
        /// Alternatives in order: address-like text with an at sign and dot, http or https links,
        /// www links, phone-like runs of at least seven characters starting and ending with a
        /// digit, and any run of four digits.
        /// </summary>
        static readonly System.Text.RegularExpressions.Regex Sensitive =
            new System.Text.RegularExpressions.Regex(@"[\w.+-]+@[\w-]+\.[\w.-]+|https?://\S+|www\.\S+|\+?\d[\d\s().-]{5,}\d|\d{4,}",
                System.Text.RegularExpressions.RegexOptions.Compiled);

        /// <summary>Rectangles of words that look like e-mail addresses, links, phone
        /// numbers or long numbers.</summary>
        public static IEnumerable<RectangleF> SensitiveWords(OcrOutput o)
        {
            // IsMatch searches anywhere in the word, so a word like ID12345 is marked by its digit
            // run; results are produced lazily as the caller enumerates.
            foreach (var w in o.Words) if (Sensitive.IsMatch(w.Text)) yield return w.Rect;
        }
    }
}
