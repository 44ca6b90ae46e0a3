/*
 * Stand-in for Windows' WinRT API (Windows.Media.Ocr and Windows.Media.FaceAnalysis), which Linux
 * lacks. Text recognition hands the bitmap on to Debian's tesseract and reads its TSV output;
 * face detection hands it on to OpenCV's frontal-face Haar cascade through Debian's python3-opencv.
 * Only the members the app calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Windows.Foundation;
using Windows.Graphics.Imaging;

namespace Windows.Media.Ocr
{
    /// <summary>Recognises printed text in a bitmap.</summary>
    public sealed class OcrEngine
    {
        /// <summary>The largest side a bitmap may have.</summary>
        public static uint MaxImageDimension { get { return 10000; } }

        /// <summary>An engine when a recognition language is installed, else null.</summary>
        public static OcrEngine TryCreateFromUserProfileLanguages()
        {
            try
            {
                var langs = Tool.Run("tesseract", "--list-langs").Split('\n').Skip(1).Select(l => l.Trim());
                return langs.Any(l => l.Length > 0 && l != "osd") ? new OcrEngine() : null;
            }
            catch (Exception) { return null; }
        }

        /// <summary>Reads the bitmap's text on a thread.</summary>
        public IAsyncOperation<OcrResult> RecognizeAsync(SoftwareBitmap bitmap)
        {
            return new Operation<OcrResult>(() =>
            {
                string file = Path.Combine(Path.GetTempPath(), "valroria-ocr-" + Guid.NewGuid().ToString("N") + ".pnm");
                try
                {
                    bitmap.SavePnm(file);
                    return Parse(Tool.Run("tesseract", "\"" + file + "\" stdout tsv"));
                }
                finally { File.Delete(file); }
            });
        }

        // TSV columns: level page block par line word left top width height conf text; level 5 is a word.
        static OcrResult Parse(string tsv)
        {
            var lines = new List<OcrLine>();
            string key = null;
            foreach (var row in tsv.Split('\n').Skip(1))
            {
                var c = row.TrimEnd('\r').Split('\t');
                if (c.Length < 12 || c[0] != "5" || c[11].Trim().Length == 0) continue;
                string k = c[1] + "/" + c[2] + "/" + c[3] + "/" + c[4];
                if (k != key) { lines.Add(new OcrLine()); key = k; }
                Func<int, double> n = i => double.Parse(c[i], CultureInfo.InvariantCulture);
                lines[lines.Count - 1].words.Add(new OcrWord(c[11].Trim(), new Rect(n(6), n(7), n(8), n(9))));
            }
            return new OcrResult(lines);
        }
    }

    /// <summary>The lines found.</summary>
    public sealed class OcrResult
    {
        internal OcrResult(List<OcrLine> lines) { Lines = lines; }
        public IReadOnlyList<OcrLine> Lines { get; }
    }

    /// <summary>One line of words.</summary>
    public sealed class OcrLine
    {
        internal readonly List<OcrWord> words = new List<OcrWord>();
        public string Text { get { return string.Join(" ", words.Select(w => w.Text)); } }
        public IReadOnlyList<OcrWord> Words { get { return words; } }
    }

    /// <summary>One word and where it is.</summary>
    public sealed class OcrWord
    {
        internal OcrWord(string text, Rect box) { Text = text; BoundingRect = box; }
        public string Text { get; }
        public Rect BoundingRect { get; }
    }
}

namespace Windows.Media.FaceAnalysis
{
    /// <summary>Finds faces in a Gray8 bitmap.</summary>
    public sealed class FaceDetector
    {
        const string Python = "/usr/bin/python3";
        const string Cascade = "/usr/share/opencv4/haarcascades/haarcascade_frontalface_default.xml";
        const string Script =
            "import sys, cv2\n" +
            "img = cv2.imread(sys.argv[1], cv2.IMREAD_GRAYSCALE)\n" +
            "for (x, y, w, h) in cv2.CascadeClassifier(sys.argv[2]).detectMultiScale(img, 1.1, 5, minSize=(24, 24)):\n" +
            "    print(x, y, w, h)\n";

        /// <summary>True when OpenCV and its cascade are installed.</summary>
        public static bool IsSupported { get { return File.Exists(Python) && File.Exists(Cascade); } }

        /// <summary>A detector, made on a thread.</summary>
        public static IAsyncOperation<FaceDetector> CreateAsync()
        {
            return new Operation<FaceDetector>(() => new FaceDetector());
        }

        /// <summary>The faces in the bitmap, on a thread.</summary>
        public IAsyncOperation<IList<DetectedFace>> DetectFacesAsync(SoftwareBitmap image)
        {
            return new Operation<IList<DetectedFace>>(() =>
            {
                if (image.Format != BitmapPixelFormat.Gray8) throw new ArgumentException("FaceDetector needs a Gray8 bitmap.");
                string file = Path.Combine(Path.GetTempPath(), "valroria-face-" + Guid.NewGuid().ToString("N") + ".pgm");
                string script = Path.ChangeExtension(file, ".py");
                try
                {
                    image.SavePnm(file);
                    File.WriteAllText(script, Script);
                    var faces = new List<DetectedFace>();
                    foreach (var row in Tool.Run(Python, "\"" + script + "\" \"" + file + "\" \"" + Cascade + "\"").Split('\n'))
                    {
                        var v = row.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(uint.Parse).ToArray();
                        if (v.Length == 4) faces.Add(new DetectedFace { FaceBox = new BitmapBounds { X = v[0], Y = v[1], Width = v[2], Height = v[3] } });
                    }
                    return faces;
                }
                finally { File.Delete(file); File.Delete(script); }
            });
        }
    }

    /// <summary>One face found.</summary>
    public sealed class DetectedFace
    {
        public BitmapBounds FaceBox { get; internal set; }
    }
}
