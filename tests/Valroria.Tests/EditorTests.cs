/*
 * The annotation editor as the tray app opens it (TrayApp.OpenEditor on a capture, OpenBlankEditor
 * for the empty one): tools are picked, the canvas gets simulated mouse events, prompts and file
 * dialogs are answered from a timer, and the result is read back from the image the editor
 * renders for copy and save (Flatten), from the clipboard, or from the saved file.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;
using static Valroria.Tests.TestKit;

namespace Valroria.Tests
{
    /// <summary>
    /// Shares one tray app from AppFixture across these tests; Clean runs after each test through
    /// Dispose.
    /// </summary>
    public class EditorTests : IClassFixture<AppFixture>, IDisposable
    {
        /// <summary>
        /// Static so the static helpers can reach it; each test's constructor sets it again from
        /// the same fixture.
        /// </summary>
        static TrayApp app;

        public EditorTests(AppFixture f) { app = f.App; }
        public void Dispose() { Clean(); }

        /// <summary>A 320 × 200 capture of thin grey stripes, so pixelating and magnifying show, at
        /// 96 dpi as ScreenCapture sets it (libgdiplus leaves new bitmaps at 0).</summary>
        static Bitmap Capture()
        {
            var b = new Bitmap(320, 200);
            b.SetResolution(96, 96);
            using (var g = Graphics.FromImage(b))
            {
                g.Clear(Color.White);
                // Grey one-pixel lines at every even x make even columns grey and odd ones white.
                // Column 131 is white, which the spotlight check relies on.
                for (int x = 0; x < 320; x += 2) g.DrawLine(Pens.Gray, x, 0, x, 200);
            }
            return b;
        }

        static EditorForm Open(Bitmap img)
        {
            // A capture opens through OpenEditor with two nulls; a null image opens the empty
            // editor instead.
            if (img != null) app.OpenEditor(img, null, null); else app.OpenBlankEditor();
            // The newest EditorForm is taken as the one just opened. DoEvents lets its pending
            // messages run before the test drives it.
            var ed = Application.OpenForms.OfType<EditorForm>().Last();
            Application.DoEvents();
            return ed;
        }

        /// <summary>
        /// Both helpers reach private members of the editor by reflection: the live shape list and
        /// the flattened render.
        /// </summary>
        static List<Shape> Shapes(EditorForm ed) { return (List<Shape>)Get(ed, "shapes"); }
        static Bitmap Flat(EditorForm ed) { return (Bitmap)Call(ed, "Flatten"); }

        static void Mouse(EditorForm ed, string what, float x, float y)
        {
            var canvas = (Control)Get(ed, "canvas");
            float z = (float)Get(ed, "zoom");
            // Image coordinates are scaled by the editor's zoom and rounded to canvas pixels; at
            // zoom 1.5, for example, (60, 50) becomes (90, 75). The canvas's protected
            // OnMouseDown, OnMouseMove or OnMouseUp is then called directly.
            Call(canvas, "OnMouse" + what, M((int)Math.Round(x * z), (int)Math.Round(y * z)));
        }

        /// <summary>Presses at a, moves to b in ten steps and releases there (image coordinates).</summary>
        static void Drag(EditorForm ed, float ax, float ay, float bx, float by)
        {
            Mouse(ed, "Down", ax, ay);
            // Step i lands at i/10 of the way, so the tenth move reaches b exactly; from x 60 to
            // 200 each step is 14.
            for (int i = 1; i <= 10; i++) Mouse(ed, "Move", ax + (bx - ax) * i / 10, ay + (by - ay) * i / 10);
            Mouse(ed, "Up", bx, by);
            Application.DoEvents();
        }

        /// <summary>Answers the next modal dialogs in turn: types the text and accepts, or cancels on null.</summary>
        static void Answer(params string[] texts)
        {
            TestKit.Answer<Form>(f =>
            {
                // The remaining texts are queued before this dialog is handled, so a second prompt
                // that opens after this one closes is answered too.
                if (texts.Length > 1) Answer(texts.Skip(1).ToArray());
                if (texts[0] == null) { f.DialogResult = DialogResult.Cancel; return; }
                var all = All(f).ToList();
                // An editable combo box is preferred over the first TextBox; a DropDownList takes
                // no typed text, so it is passed over.
                var box = (Control)all.OfType<ComboBox>().FirstOrDefault(c => c.DropDownStyle != ComboBoxStyle.DropDownList)
                          ?? all.OfType<TextBox>().First();
                box.Text = texts[0];
                // Mono's file dialog deadlocks when it closes while its thumbnail thread waits on the
                // UI thread (under the lock the closing takes); so stop it first and let it finish.
                var thumbs = all.Where(c => c.GetType().Name == "MWFFileView").Select(c => Get(c, "thumbCreator")).FirstOrDefault(t => t != null);
                if (thumbs != null) { thumbs.GetType().GetField("stopped", Any).SetValue(thumbs, true); Pump(() => false, 300); }
                (f.AcceptButton ?? all.OfType<Button>().First(b => b.Text == "Save" || b.Text == "Open")).PerformClick();
            });
        }

        /// <summary>
        /// Counts pixels whose ARGB values differ, walking a's size, so b must be at least as large
        /// as a.
        /// </summary>
        static int Changed(Bitmap a, Bitmap b)
        {
            int n = 0;
            for (int y = 0; y < a.Height; y++)
                for (int x = 0; x < a.Width; x++)
                    if (a.GetPixel(x, y).ToArgb() != b.GetPixel(x, y).ToArgb()) n++;
            return n;
        }

        /// <summary>
        /// The tests find drawn shapes with this check, since shapes drawn without a chosen colour
        /// come out red.
        /// </summary>
        static bool Reddish(Color c) { return c.R > 180 && c.G < 90 && c.B < 110; }

        [Theory]
        [InlineData("Arrow")] [InlineData("Rect")] [InlineData("Ellipse")] [InlineData("Line")] [InlineData("Pen")]
        [InlineData("Marker")] [InlineData("Pixelate")] [InlineData("Redact")] [InlineData("Spotlight")] [InlineData("Callout")]
        [InlineData("Loupe")] [InlineData("Stamp")] [InlineData("Sticker")] [InlineData("Text")] [InlineData("Step")]
        public void EachToolDrawsItsShape(string name)
        {
            var tool = (Tool)Enum.Parse(typeof(Tool), name);
            var ed = Open(Capture());
            try
            {
                Call(ed, "SetTool", tool);
                // Text and Callout ask for their text, so the answer is queued before the drag
                // that opens the prompt.
                if (tool == Tool.Text || tool == Tool.Callout) Answer("Hi there");
                Drag(ed, 60, 50, 200, 150);
                // Every tool must add exactly one shape from the drag (60, 50) to (200, 150).
                Assert.Single(Shapes(ed));
                using (var before = Capture())
                using (var flat = Flat(ed))
                {
                    int changed = Changed(before, flat);
                    // More than 150 pixels must differ from a fresh capture of the same stripes.
                    Assert.True(changed > 150, tool + " changed " + changed + " pixels");
                    // (130, 100) is the drag's midpoint, (60 + 200) / 2 and (50 + 150) / 2. It
                    // lies inside a redaction and on a straight line or arrow.
                    if (tool == Tool.Redact) Assert.True(Reddish(flat.GetPixel(130, 100)));
                    // (20, 20) lies outside the spotlit box and must be dimmed. (131, 100) is
                    // inside it on a white odd column and must stay bright.
                    if (tool == Tool.Spotlight) Assert.True(flat.GetPixel(20, 20).GetBrightness() < 0.6 && flat.GetPixel(131, 100).GetBrightness() > 0.9);
                    if (tool == Tool.Line || tool == Tool.Arrow) Assert.True(Reddish(flat.GetPixel(130, 100)));
                }
            }
            finally { ed.Dispose(); }
        }

        [Fact]
        public void SelectMoveAndResizeByHandles()
        {
            var ed = Open(Capture());
            try
            {
                Call(ed, "SetTool", Tool.Rect);
                Drag(ed, 40, 40, 100, 100);
                Call(ed, "SetTool", Tool.Select);
                // A click on empty space at (250, 180) selects nothing.
                Mouse(ed, "Down", 250, 180); Mouse(ed, "Up", 250, 180);
                Assert.Null(Get(ed, "selected"));
                Drag(ed, 40, 70, 80, 90);                 // grab the left edge: selects and moves
                var r = (RectShape)Shapes(ed)[0];
                Assert.Same(r, Get(ed, "selected"));
                // The rectangle drawn from (40, 40) to (100, 100) moved by (+40, +20) with the
                // drag, from X 40 to 80 and Y 40 to 60, and kept its 60 × 60 size.
                Assert.Equal(new RectangleF(80, 60, 60, 60), r.Box);
                Drag(ed, 140, 120, 200, 150);             // the bottom-right handle
                // The bottom-right corner sat at (140, 120); dragging it to (200, 150) gives width
                // 200 − 80 = 120 and height 150 − 60 = 90.
                Assert.Equal(new RectangleF(80, 60, 120, 90), r.Box);
                // The right edge now runs along x 200, and the old left edge at (40, 70) is clear.
                using (var flat = Flat(ed)) Assert.True(Reddish(flat.GetPixel(200, 100)) && !Reddish(flat.GetPixel(40, 70)));
                // Escape in mid-move ends the move where it is and drops the selection.
                Mouse(ed, "Down", 80, 80); Mouse(ed, "Move", 90, 80);
                Call(ed, "ProcessCmdKey", new Message(), Keys.Escape);
                Mouse(ed, "Move", 110, 80); Mouse(ed, "Up", 110, 80);
                Assert.Null(Get(ed, "selected"));
                // Only the 10-pixel move before Escape took effect, so X is 90; the later move to
                // 110 is ignored.
                Assert.Equal(new RectangleF(90, 60, 120, 90), r.Box);
            }
            finally { ed.Dispose(); }
        }

        [Fact]
        public void RecolourRestrokeAndResizeTextOfTheSelection()
        {
            var ed = Open(Capture());
            try
            {
                Call(ed, "SetTool", Tool.Step);
                Mouse(ed, "Down", 100, 100); Mouse(ed, "Up", 100, 100);
                var step = (StepShape)Shapes(ed)[0];
                // The asserts below show these three calls change the step placed just above.
                Call(ed, "SetColor", Color.FromArgb(40, 120, 255), true);
                Call(ed, "SetStroke", 12);
                Call(ed, "SetTextSize", 64);
                Assert.Equal(Color.FromArgb(40, 120, 255).ToArgb(), step.Color.ToArgb());
                Assert.Equal(12f, step.Width);
                Assert.Equal(64f, step.Size);
                // The test expects one undo entry for placing the step and one for each of the
                // three changes.
                Assert.Equal(4, ((System.Collections.ICollection)Get(ed, "undo")).Count);
                // (70, 100) is 30 pixels left of the step's centre and must show the new colour.
                using (var flat = Flat(ed)) Assert.Equal(Color.FromArgb(40, 120, 255).ToArgb(), flat.GetPixel(100 - 30, 100).ToArgb());
            }
            finally { ed.Dispose(); }
        }

        [Fact]
        public void UndoAndRedo()
        {
            var ed = Open(Capture());
            try
            {
                Call(ed, "SetTool", Tool.Pen);
                // A horizontal stroke runs along y 100 and a vertical one along x 150; they cross
                // at (150, 100).
                Drag(ed, 50, 100, 250, 100);
                Drag(ed, 150, 20, 150, 180);
                Call(ed, "Undo");
                // One undo removes only the vertical stroke: (100, 100) on the horizontal stroke
                // is still red, while (150, 40) on the vertical one is not.
                using (var flat = Flat(ed)) Assert.True(Reddish(flat.GetPixel(100, 100)) && !Reddish(flat.GetPixel(150, 40)));
                Call(ed, "Undo");
                using (var flat = Flat(ed)) Assert.False(Reddish(flat.GetPixel(100, 100)));
                Call(ed, "Redo"); Call(ed, "Redo");
                // Two redos bring both strokes back.
                using (var flat = Flat(ed)) Assert.True(Reddish(flat.GetPixel(100, 100)) && Reddish(flat.GetPixel(150, 40)));
                // The history holds independent copies: moving the stroke in place leaves them alone.
                Shapes(ed)[0].Move(0, 50);
                Call(ed, "Undo");
                // The undo restored the stroke with its first point at y 100, not at the moved
                // 150.
                Assert.Equal(100f, ((FreeShape)Shapes(ed)[0]).Points[0].Y);
            }
            finally { ed.Dispose(); }
        }

        [Fact]
        public void CropKeepsTheDraggedAreaWithItsAnnotations()
        {
            var ed = Open(Capture());
            try
            {
                Call(ed, "SetTool", Tool.Redact);
                // A red redaction covering 100–140 × 60–90.
                Drag(ed, 100, 60, 140, 90);
                Call(ed, "SetTool", Tool.Crop);
                // The drag runs from bottom-right to top-left, and the crop is still 80–180 ×
                // 40–140, which is 100 × 100.
                Drag(ed, 180, 140, 80, 40);
                // The crop leaves no shapes, yet the redaction still shows below, so it became
                // part of the image.
                Assert.Empty(Shapes(ed));
                using (var flat = Flat(ed))
                {
                    Assert.Equal(new Size(100, 100), flat.Size);
                    // (40, 30) maps back to (120, 70), inside the redaction; (80, 80) maps to
                    // (160, 120), outside it.
                    Assert.True(Reddish(flat.GetPixel(40, 30)) && !Reddish(flat.GetPixel(80, 80)));
                }
            }
            finally { ed.Dispose(); }
        }

        [Fact]
        public void TextAndMemeCaption()
        {
            var ed = Open(Capture());
            try
            {
                Call(ed, "SetTool", Tool.Text);
                // Queued before the click that prompts for it.
                Answer("Look");
                Mouse(ed, "Down", 30, 80); Mouse(ed, "Up", 30, 80);
                Answer(new string[] { null });            // a cancelled prompt adds nothing
                Mouse(ed, "Down", 200, 80); Mouse(ed, "Up", 200, 80);
                Assert.Equal("Look", ((TextShape)Shapes(ed).Single()).Text);
                Answer("top line", "bottom line");
                Call(ed, "AddMemeCaption");
                // The meme captions are the TextShapes with Style "Meme"; the earlier "Look" text
                // is not one of them.
                var meme = Shapes(ed).OfType<TextShape>().Where(t => t.Style == "Meme").ToList();
                Assert.Equal(new[] { "top line", "bottom line" }, meme.Select(t => t.Text));
                // The first caption sits near the top and the second near the bottom of the
                // 200-pixel-high image, inside its 320-pixel width.
                Assert.True(meme[0].Bounds.Top < 40 && meme[1].Bounds.Bottom > 160 && meme[1].Bounds.Right <= 320);
                Call(ed, "Undo");                         // both captions are one step
                Assert.Single(Shapes(ed));
            }
            finally { ed.Dispose(); }
        }

        [Fact]
        public void CalloutTailIsItsOwnHandle()
        {
            var ed = Open(Capture());
            try
            {
                Call(ed, "SetTool", Tool.Callout);
                Answer("Here");
                Drag(ed, 20, 20, 30, 25);                 // a tiny drag grows to a usable bubble
                var c = (CalloutShape)Shapes(ed).Single();
                Assert.Equal("Here", c.Text);
                // The width check allows one pixel under 252.
                Assert.True(c.Box.Width >= 252 - 1 && c.Box.Height >= 72);
                Drag(ed, c.Tail.X, c.Tail.Y, 300, 190);
                // The tail follows its own handle and ends exactly at the drop point.
                Assert.Equal(new PointF(300, 190), c.Tail);
                using (var flat = Flat(ed)) Assert.True(Reddish(flat.GetPixel(223, 123)));   // half way along the tail
            }
            finally { ed.Dispose(); }
        }

        [Fact]
        public void ClicksDropNumberedStepsStampsAndStickers()
        {
            var ed = Open(Capture());
            try
            {
                Call(ed, "SetTool", Tool.Step);
                foreach (int x in new[] { 40, 90 }) { Mouse(ed, "Down", x, 40); Mouse(ed, "Up", x, 40); }
                Call(ed, "SetTool", Tool.Stamp);
                Mouse(ed, "Down", 100, 120); Mouse(ed, "Up", 100, 120);
                Call(ed, "SetTool", Tool.Sticker);
                Mouse(ed, "Down", 220, 120); Mouse(ed, "Up", 220, 120);
                var s = Shapes(ed);
                // Steps are numbered 1 and 2 in click order.
                Assert.Equal(new[] { 1, 2 }, s.OfType<StepShape>().Select(p => p.N));
                // The stamp's width should be 28 × 1.7 = 47.6 and the sticker's height 28 × 2.6 =
                // 72.8, each to one decimal place.
                Assert.Equal(28 * 1.7f, ((StampShape)s[2]).Box.Width, 1);
                Assert.Equal(28 * 2.6f, ((StickerShape)s[3]).Box.Height, 1);
                using (var before = Capture())
                using (var flat = Flat(ed))
                {
                    // The four click shapes together must change over 1500 pixels, while (300, 10)
                    // lies clear of all of them.
                    Assert.True(Changed(before, flat) > 1500);
                    Assert.Equal(before.GetPixel(300, 10), flat.GetPixel(300, 10));   // away from them all
                }
            }
            finally { ed.Dispose(); }
        }

        /// <summary>
        /// Shared setup for the copy, save and pin tests: an editor with a red redaction over
        /// 100–140 × 60–90, so (120, 75) sits inside it.
        /// </summary>
        static EditorForm Drawn()
        {
            var ed = Open(Capture());
            Call(ed, "SetTool", Tool.Redact);
            Drag(ed, 100, 60, 140, 90);
            return ed;
        }

        [Fact]
        public void CopyPutsTheImageOnTheClipboard()
        {
            var ed = Drawn();
            try
            {
                // Text is placed on the clipboard first; if no text remains afterwards, the copy
                // replaced it.
                Clipboard.SetText("before");
                ((ToolStripItem)Get(ed, "btnCopy")).PerformClick();
                // Mono's X11 clipboard reports an image but hands none back in-process, so only
                // its presence and the editor's own report are checked.
                Assert.True(Clipboard.ContainsImage() && !Clipboard.ContainsText());
                Assert.Equal("Copied to clipboard", ((ToolStripItem)Get(ed, "lblInfo")).Text);
            }
            finally { ed.Dispose(); }
        }

        [Fact]
        public void SaveWritesTheAnnotatedImage()
        {
            var ed = Drawn();
            try
            {
                // QuickSave stores where it wrote in savedPath, and that file is read back to
                // check the redaction and the full 320 width.
                Call(ed, "QuickSave");
                var path = (string)Get(ed, "savedPath");
                using (var img = new Bitmap(path)) Assert.True(Reddish(img.GetPixel(120, 75)) && img.Width == 320);
            }
            finally { ed.Dispose(); }
        }

        [Fact]
        public void SaveAsWritesTheChosenFile()
        {
            var ed = Drawn();
            try
            {
                // A unique temp name keeps runs from colliding.
                string path = Path.Combine(Path.GetTempPath(), "valroria-saveas-" + Guid.NewGuid().ToString("N") + ".png");
                // Queued before SaveAs opens its file dialog.
                Answer(path);
                Call(ed, "SaveAs");
                Assert.Equal(path, Get(ed, "savedPath"));
                using (var img = new Bitmap(path)) Assert.True(Reddish(img.GetPixel(120, 75)));
                File.Delete(path);
            }
            finally { ed.Dispose(); }
        }

        [Fact]
        public void PinShowsTheAnnotatedImageOnTop()
        {
            var ed = Drawn();
            try
            {
                int before = Application.OpenForms.OfType<PinForm>().Count();
                // Ctrl+P through the key handler must add exactly one pin window.
                Call(ed, "ProcessCmdKey", new Message(), Keys.Control | Keys.P);
                var pin = Application.OpenForms.OfType<PinForm>().ToList();
                Assert.Equal(before + 1, pin.Count);
                pin.Last().Close();
            }
            finally { ed.Dispose(); }
        }

        static void StartButton(EditorForm ed, string text)
        {
            // The empty editor holds an EditorStart panel inside its host; its buttons are found
            // by caption.
            var start = ((Control)Get(ed, "host")).Controls.OfType<EditorStart>().Single();
            start.Controls.OfType<FluentButton>().Single(b => b.Text == text).PerformClick();
            Application.DoEvents();
        }

        [Fact(Skip = "Mono's X11 clipboard gives no image back in-process (GetImage is null, FileDrop comes back as a StringCollection)")]
        public void PasteAnImageIntoTheEmptyEditor()
        {
            var ed = Open(null);
            try
            {
                // The empty editor keeps the canvas hidden until an image arrives.
                Assert.False(((Control)Get(ed, "canvas")).Visible);
                using (var img = Capture()) Clipboard.SetImage(img);
                StartButton(ed, "Paste");
                Assert.True(((Control)Get(ed, "canvas")).Visible);
                Assert.Equal(new Size(320, 200), ((Bitmap)Get(ed, "baseImg")).Size);
            }
            finally { ed.Dispose(); }
        }

        [Fact]
        public void OpenAnImageFileIntoTheEmptyEditor()
        {
            var ed = Open(null);
            string path = Path.Combine(Path.GetTempPath(), "valroria-open-" + Guid.NewGuid().ToString("N") + ".png");
            try
            {
                // A blank 123 × 45 PNG to open; its size shows which image was loaded.
                using (var img = new Bitmap(123, 45)) img.Save(path);
                Answer(path);
                StartButton(ed, "Open image");
                Assert.Equal(new Size(123, 45), ((Bitmap)Get(ed, "baseImg")).Size);
                // Opening the image clears the start field.
                Assert.Null(Get(ed, "start"));
            }
            finally { ed.Dispose(); File.Delete(path); }
        }
    }
}
