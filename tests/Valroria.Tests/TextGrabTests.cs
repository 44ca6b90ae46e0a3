/*
 * Text and faces through the program's own paths: the tray's text capture (the selector, then
 * TextResultForm and the clipboard), the editor's "Blur emails, links and numbers" and its face
 * cover. The WinRT stand-in hands the pixels on to tesseract and OpenCV.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Xunit;
using static Valroria.Tests.TestKit;

namespace Valroria.Tests
{
    /// <summary>
    /// Each test builds its own app with NewApp and ends it in the finally block with Exit, so a
    /// failed assertion still shuts the app down.
    /// </summary>
    public class TextGrabTests
    {
        /// <summary>A white form at (100, 100) with two lines of large black text.</summary>
        static Form TextWindow()
        {
            // With no border the form has no frame or title bar, so its Bounds at (100, 100) are
            // exactly the painted white area that the selector later drags over.
            var f = new Form { StartPosition = FormStartPosition.Manual, Location = new Point(100, 100), ClientSize = new Size(640, 130), BackColor = Color.White, FormBorderStyle = FormBorderStyle.None };
            f.Paint += (s, e) =>
            {
                e.Graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                using (var font = new Font("DejaVu Sans", 22))
                {
                    // Only the second line holds an email address, so the blur test expects
                    // exactly one blurred item, and it sits on that line.
                    e.Graphics.DrawString("Invoice for Anna", font, Brushes.Black, 10, 10);
                    e.Graphics.DrawString("mail anna@example.org", font, Brushes.Black, 10, 70);
                }
            };
            f.Show();
            // The condition is never true, so this waits the full 400 ms and gives the form time
            // to show and paint before anything reads it.
            Pump(() => false, 400);
            return f;
        }

        [Fact]
        public void TextCaptureCopiesTheTextAndShowsIt()
        {
            var app = NewApp(s => s.PlaySound = false);
            try
            {
                var window = TextWindow();
                Rectangle r = window.Bounds;
                // The queued answer drags from the window's top-left corner to its bottom-right
                // corner, so the region passed to the recognizer is the whole text window.
                Answer<RegionSelector>(sel => { Call(sel, "OnMouseDown", M(r.Left, r.Top)); Call(sel, "OnMouseMove", M(r.Right, r.Bottom)); Call(sel, "OnMouseUp", M(r.Right, r.Bottom)); });
                // The clipboard is emptied first so that leftover text can't satisfy the clipboard
                // check at the end.
                Clipboard.Clear();
                app.RunAction("text");
                Assert.True(Pump(() => Open<TextResultForm>() != null, 20000), "no text result");
                // The clipboard text joins the two lines with Environment.NewLine, while the
                // result box is checked through its Lines array, which splits on the same break.
                string expected = "Invoice for Anna" + Environment.NewLine + "mail anna@example.org";
                Assert.Equal(new[] { "Invoice for Anna", "mail anna@example.org" }, All(Open<TextResultForm>()).OfType<TextBox>().First().Lines);
                Assert.Equal(expected, Clipboard.GetText());
            }
            finally { Exit(app); }
        }

        [Fact]
        public void EditorBlursOnlyTheSensitiveWords()
        {
            var app = NewApp();
            try
            {
                var window = TextWindow();
                var shot = new Bitmap(window.Width, window.Height);
                shot.SetResolution(96, 96);
                window.DrawToBitmap(shot, new Rectangle(Point.Empty, window.Size));
                app.OpenEditor(shot, null, null);
                var ed = Open<EditorForm>();
                var words = new List<OcrWord>();
                // The callback stores the recognized words and then hands only the sensitive ones
                // to AddBlurs. The wait below ends once the words are set.
                Call(ed, "RunOcr", true, (Action<OcrOutput>)(o =>
                {
                    words = o.Words;
                    Call(ed, "AddBlurs", TextRecognizer.SensitiveWords(o).ToList(), "sensitive item");
                }));
                Assert.True(Pump(() => words.Count > 0, 20000), "no words read");
                // Assert.Single fails if "Invoice for Anna" was also blurred, so this also checks
                // that ordinary words are left alone.
                var blur = Assert.Single(Get<List<Shape>>(ed, "shapes").OfType<PixelateShape>());
                RectangleF email = words.Single(w => w.Text == "anna@example.org").Rect;
                // The blur box is the word's rectangle grown by 3 px on every side. For example, a
                // word at (100, 70, 240, 30) gives (97, 67, 246, 36).
                Assert.Equal(RectangleF.Inflate(email, 3, 3), blur.Box);
            }
            finally { Exit(app); }
        }

        [Fact]
        public void EditorCoversTheFaceInAPhoto()
        {
            var app = NewApp();
            try
            {
                var photo = new Bitmap("/usr/lib/python3/dist-packages/skimage/data/astronaut.png");
                photo.SetResolution(96, 96);
                app.OpenEditor(photo, null, null);
                var ed = Open<EditorForm>();
                Call(ed, "CoverFaces", "😀");
                var shapes = Get<List<Shape>>(ed, "shapes");
                // The list is read only once, so the wait relies on the cover being added to that
                // same list object.
                Assert.True(Pump(() => shapes.Count > 0, 20000), "no face covered");
                var cover = Assert.Single(shapes.OfType<StickerShape>());
                Assert.Equal("😀", cover.Emoji);
                // The astronaut's face is in the upper middle of the 512 × 512 photo.
                Assert.InRange(cover.Box.X + cover.Box.Width / 2, 180, 280);
                Assert.InRange(cover.Box.Y + cover.Box.Height / 2, 60, 180);
                // Pixel (500, 500) lies in the bottom-right corner, away from the face, so the
                // flattened image must match the photo there. This shows the sticker changes only
                // its own area.
                using (var flat = (Bitmap)Call(ed, "Flatten")) Assert.Equal(photo.GetPixel(500, 500), flat.GetPixel(500, 500));
            }
            finally { Exit(app); }
        }
    }
}
