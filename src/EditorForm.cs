/*
 * Runs a screenshot markup editor that keeps a base bitmap and an ordered list of annotation
 * shapes, renders them into a cached composite bitmap, and shows that on a canvas sized to the
 * zoom level inside a scrolling host. Canvas mouse handlers turn drags into new shapes, moves or
 * handle edits. Every change first pushes a snapshot of the base image and cloned shapes onto the
 * undo stack and clears redo, then calls MarkModified to refresh the toolbars and title. The
 * selected shape is left out of the composite and drawn live on top, so dragging it only repaints,
 * while compositeDirty forces a rebuild. Copy, save, pin, share, mockup and closing all go through
 * Flatten, which renders everything at full resolution into a fresh bitmap. Until an image
 * arrives, an empty window shows a start panel instead of the canvas.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace Valroria {
  class EditorForm : Form {
    /// <summary>
    /// Index-aligned with PaletteNames: BuildToolbars and ShowColorMenu read both arrays with the
    /// same index, so the two must keep the same length and order.
    /// </summary>
    static readonly Color[] Palette = {
      Color.FromArgb(232, 38, 58),   Color.FromArgb(255, 140, 0), Color.FromArgb(255, 214, 0),
      Color.FromArgb(40, 180, 90),   Color.FromArgb(40, 120, 255), Color.FromArgb(150, 80, 230),
      Color.Black, Color.White };
    static readonly string[] PaletteNames = { "Red", "Orange", "Yellow", "Green", "Blue", "Purple", "Black", "White" };

    /// <summary>
    /// Needs an entry for every Tool value, because SetTool and the flash timer index it directly
    /// and a missing key would throw KeyNotFoundException.
    /// </summary>
    static readonly Dictionary<Tool, string> Hints = new Dictionary<Tool, string> {
      { Tool.Select,  "Select — click an annotation to move, resize, recolour or delete it." },
      { Tool.Arrow,   "Arrow — drag to draw. Hold Shift to snap to 45°." },
      { Tool.Rect,    "Rectangle — drag. Hold Shift for a square." },
      { Tool.Ellipse, "Ellipse — drag. Hold Shift for a circle." },
      { Tool.Line,    "Line — drag. Hold Shift to snap to 45°." },
      { Tool.Pen,     "Pen — draw freehand." },
      { Tool.Marker,  "Highlighter — translucent marker." },
      { Tool.Text,    "Text — click where the text should go. Double-click text to edit it." },
      { Tool.Step,    "Numbered step — click to drop 1, 2, 3…" },
      { Tool.Pixelate,"Blur — drag over sensitive information to pixelate it." },
      { Tool.Redact,  "Redact — drag to cover information with a solid box." },
      { Tool.Spotlight,"Spotlight — drag around what matters; everything else is dimmed." },
      { Tool.Callout, "Callout — drag a speech bubble, then drag its tail to point at something." },
      { Tool.Loupe,   "Magnifier — drag a circle to enlarge the detail under it." },
      { Tool.Stamp,    "Stamp — click to place, or drag to size. Pick the stamp in the bar below." },
      { Tool.Sticker,  "Emoji sticker — click to drop it, drag to size it. Pick emoji or text stickers in the bar below." },
      { Tool.Crop,    "Crop — drag the area you want to keep." } };

    /// <summary>
    /// Compared against the lower-cased result of Path.GetExtension, so entries must stay lower
    /// case and include the leading dot.
    /// </summary>
    static readonly string[] ImageExtensions = { ".png", ".jpg", ".jpeg", ".bmp", ".gif", ".tif", ".tiff", ".webp" };

    TrayApp app;
    /// <summary>
    /// Handed back to app.History.Update when the window closes with unsaved or uncopied changes.
    /// </summary>
    string historyId;
    List<Shape> shapes = new List<Shape>();
    /// <summary>
    /// The pixels that annotations are drawn over. Loading, cropping, mockups and undo replace this
    /// reference rather than drawing into it.
    /// </summary>
    Bitmap baseImg;
    /// <summary>
    /// Base image plus every shape except compositeExcluded, at full image resolution. CanvasPaint
    /// rebuilds it only when it is stale.
    /// </summary>
    Bitmap composite;
    Bitmap display;             // scaled composite for smooth zoom-out
    Shape compositeExcluded;    // shape left out of `composite` so it can be drawn live on top
    /// <summary>
    /// Set whenever the base image, the shape list or a spotlight changes, or when the selection
    /// changes, so EnsureComposite knows to re-render.
    /// </summary>
    bool compositeDirty = true;
    string savedPath;
    /// <summary>
    /// dirtySave and dirtyCopy are cleared only by a successful save or copy; OnFormClosing
    /// acts on each separately. empty stays true until a real image is loaded, and until then
    /// baseImg is a blank placeholder.
    /// </summary>
    bool dirtySave, dirtyCopy, empty;
    string docName;
    EditorStart start;

    /// <summary>
    /// Each entry holds the baseImg reference of that moment plus cloned shapes. Any new edit
    /// clears redo, so redo only ever holds states undone since the last edit.
    /// </summary>
    readonly Stack<EditState> undo = new Stack<EditState>();
    readonly Stack<EditState> redo = new Stack<EditState>();

    Tool tool = Tool.Arrow;
    Color color = Palette[0];
    float stroke = 4;
    float textSize = 28;
    string stampKind = "check";
    string stickerEmoji = "\U0001F62D";
    string textStyle = "Classic";
    /// <summary>
    /// Screen pixels per image pixel. fitMode makes host resizes recompute zoom so the whole image
    /// stays visible.
    /// </summary>
    float zoom = 1;
    bool fitMode = true;

    /// <summary>
    /// current is the shape being drawn and is not in shapes until CanvasUp commits it. selected is
    /// always a member of shapes, or null.
    /// </summary>
    Shape current, selected;
    enum Drag { None, Draw, Move, Handle, Pan }
    Drag drag = Drag.None;
    int handleIndex;
    PointF dragStart, lastPt;
    /// <summary>
    /// Snapshot taken at mouse down before a move or handle drag. It is pushed onto undo only if
    /// the mouse actually moved, so a plain click adds no history.
    /// </summary>
    EditState preDrag;
    bool moved;
    /// <summary>
    /// panMouse is the cursor position in screen coordinates and panScroll the scroll offset as
    /// positive numbers, both taken when the pan starts.
    /// </summary>
    Point panMouse;
    Point panScroll;

    // chrome
    CanvasHost host;
    EditorCanvas canvas;
    PillStrip bar, props;
    Dictionary<Tool, FluentToolButton> toolButtons = new Dictionary<Tool, FluentToolButton>();
    List<SwatchToolButton> swatches = new List<SwatchToolButton>();
    SwatchToolButton btnColor, btnCustom;
    FluentToolButton btnUndo, btnRedo, btnStroke, btnText, btnZoom, btnStamp, btnOcr, btnSticker, btnTextStyle, btnFun, btnExport;
    FluentToolButton btnCopy, btnMockup;
    StatusStrip status;
    ToolStripStatusLabel lblInfo, lblPos, lblSize;
    /// <summary>
    /// Restores the tool hint and the title 2.8 seconds after a Flash message.
    /// </summary>
    Timer flashTimer = new Timer { Interval = 2800 };

    public EditorForm(TrayApp app, Bitmap image, string savedPath, string historyId) {
      Anim.Intro(this);
      this.app = app;
      this.savedPath = savedPath;
      this.historyId = historyId;
      // A null image opens the start panel; the 1280 × 720 placeholder keeps the size-based layout
      // and window sizing working until a real image is loaded.
      empty = image == null;
      baseImg = image != null ? ImageUtil.Copy(image) : new Bitmap(1280, 720, System.Drawing.Imaging.PixelFormat.Format32bppArgb);

      Icon = app.AppIcon;
      Font = Theme.UI(10f);
      KeyPreview = true;
      StartPosition = FormStartPosition.Manual;
      MinimumSize = new Size(Dpi.S(760), Dpi.S(480));

      bar = new PillStrip(false);
      props = new PillStrip(true) { CenterItems = true };
      // Must run before the SetColor call below, because SetColor reads btnCustom without a null
      // check.
      BuildToolbars();

      status = new StatusStrip { SizingGrip = false, Renderer = Menus.Renderer, Font = Theme.UI(9f),
        Padding = new Padding(Dpi.S(10), Dpi.S(3), Dpi.S(10), Dpi.S(3)) };
      lblInfo = new ToolStripStatusLabel { Spring = true, TextAlign = ContentAlignment.MiddleLeft };
      lblPos = new ToolStripStatusLabel { AutoSize = false, Width = Dpi.S(110), TextAlign = ContentAlignment.MiddleRight };
      lblSize = new ToolStripStatusLabel { AutoSize = false, Width = Dpi.S(120), TextAlign = ContentAlignment.MiddleRight };
      status.Items.AddRange(new ToolStripItem[] { lblInfo, lblPos, lblSize });
      status.Visible = false;    // status text is shown on the left of the title bar

      host = new CanvasHost { Dock = DockStyle.Fill };
      canvas = new EditorCanvas();
      host.Canvas = canvas;
      host.Controls.Add(canvas);
      // Starts with the canvas hidden and the start panel covering the host. LoadImage removes and
      // disposes the panel on the first load.
      if (empty) {
        canvas.Visible = false;
        start = new EditorStart { Dock = DockStyle.Fill };
        start.OpenClicked += OpenImage;
        start.PasteClicked += PasteImage;
        start.BlankClicked += ShowBlankMenu;
        host.Controls.Add(start);
      }

      // DragEnter calls DroppedImage in probe mode, which only checks the data formats and file
      // extensions, so files are not decoded while the cursor merely hovers.
      foreach (var c in new Control[] { this, host, canvas }) {
        c.AllowDrop = true;
        c.DragEnter += (s, e) => { e.Effect = DroppedImage(e.Data, false) != null ? DragDropEffects.Copy : DragDropEffects.None; };
        c.DragDrop += (s, e) => LoadDropped(e.Data);
      }
      // The start panel gets its own handlers so it can show a highlighted state while an
      // acceptable image is dragged over it.
      if (start != null) {
        start.AllowDrop = true;
        start.DragEnter += (s, e) => { var ok = DroppedImage(e.Data, false) != null;
          e.Effect = ok ? DragDropEffects.Copy : DragDropEffects.None; start.Hot = ok; };
        start.DragLeave += (s, e) => start.Hot = false;
        start.DragDrop += (s, e) => { start.Hot = false; LoadDropped(e.Data); };
      }

      Controls.Add(host);
      Controls.Add(status);    // status first so the bars sit above it
      Controls.Add(props);
      Controls.Add(bar);

      canvas.Paint += CanvasPaint;
      canvas.MouseDown += CanvasDown;
      canvas.MouseMove += CanvasMove;
      canvas.MouseUp += CanvasUp;
      canvas.MouseDoubleClick += CanvasDoubleClick;
      canvas.MouseWheel += CanvasWheel;
      canvas.MouseEnter += (s, e) => { if (ContainsFocus) canvas.Focus(); };
      // In fit mode a resize recomputes the zoom. Otherwise the zoom is kept and the canvas is
      // only re-centred.
      host.Resize += (s, e) => { if (fitMode) ComputeFit(); LayoutCanvas(); };
      // Fires once per Flash: it stops itself and puts back the tool hint and the normal title.
      flashTimer.Tick += (s, e) => { flashTimer.Stop(); lblInfo.Text = Hints[tool]; bar.Title = TitleText(); };

      // Open the window on the screen the cursor is on,
      // within that screen's working area — and centered there.
      var wa = Screen.FromPoint(Cursor.Position).WorkingArea;
      // Estimated height of the toolbars, the status strip and a margin, added to the image height
      // so a small image fits without scrolling.
      int chrome = bar.PreferredSize.Height + props.PreferredSize.Height + status.PreferredSize.Height + Dpi.S(100);
      // Width is the larger of a minimum and the image width plus a margin, but never more than
      // 92% of the working area; a 1920-pixel-wide working area caps it at 1766.
      int w = Math.Min((int)(wa.Width * 0.92), Math.Max(Dpi.S(1180), baseImg.Width + Dpi.S(80)));
      // Height follows the same rule with a 90% cap, e.g. 972 on a 1080-pixel-high working area.
      int h = Math.Min((int)(wa.Height * 0.9), Math.Max(Dpi.S(620), baseImg.Height + chrome));
      Bounds = new Rectangle(wa.X + (wa.Width - w) / 2, wa.Y + (wa.Height - h) / 2, w, h);

      // Theme.Changed is static and outlives this form, so Dispose unsubscribes.
      Theme.Changed += ApplyTheme;
      ApplyTheme();
      SetTool(Tool.Arrow);
      // apply is false, so the initial colour only updates the swatch buttons and edits no shape.
      SetColor(color, false);
      UpdateUi();
    }

    // ---------------- toolbar construction ----------------

    static ToolStrip MakeStrip(int vpad) {
      return new ToolStrip {
        GripStyle = ToolStripGripStyle.Hidden, Renderer = Menus.Renderer, Font = Theme.UI(10f),
        Padding = new Padding(Dpi.S(8), vpad, Dpi.S(8), vpad), AutoSize = true, CanOverflow = true };
    }

    /// <summary>
    /// Creates the button, routes its Click to the action and appends it to the strip. The button
    /// is returned so callers can set accent, chevron or tooltip.
    /// </summary>
    FluentToolButton Btn(ToolStrip ts, string text, string glyph, string icon, bool showText, Action click) {
      var b = new FluentToolButton(text, glyph, icon, showText);
      b.Click += (s, e) => click();
      ts.Items.Add(b);
      return b;
    }

    /// <summary>
    /// Button lambdas read fields such as btnStroke and btnSticker only when clicked, by which
    /// point those fields have been assigned further down.
    /// </summary>
    void BuildToolbars() {
      btnUndo = Btn(bar, "Undo (Ctrl+Z)", "\uE7A7", null, false, Undo);
      btnRedo = Btn(bar, "Redo (Ctrl+Y)", "\uE7A6", null, false, Redo);
      bar.Items.Add(Gap());

      AddTool(Tool.Select,   "Select and move (V)",    "\uE8B0", null);
      AddTool(Tool.Arrow,    "Arrow (A)", null, "arrow");
      AddTool(Tool.Rect,     "Rectangle (R)", null, "rect");
      AddTool(Tool.Ellipse,  "Ellipse (E)", null, "ellipse");
      AddTool(Tool.Line,     "Line (L)", null, "line");
      AddTool(Tool.Pen,      "Pen (P)", "\uE70F", null);
      AddTool(Tool.Marker,   "Highlighter (H)", "\uE7E6", null);
      AddTool(Tool.Text,     "Text (T)", null, "text");
      AddTool(Tool.Callout,  "Callout bubble (Q)", null, "callout");
      AddTool(Tool.Step,     "Numbered step (N)", null, "step");
      AddTool(Tool.Stamp,    "Stamp (K)", null, "stamp");
      AddTool(Tool.Sticker,  "Emoji sticker (S)", null, "emoji:\U0001F60E");
      // AddTool always adds to props; this separator splits the drawing tools from the covering,
      // magnifier and crop tools.
      props.Items.Add(Gap());
      AddTool(Tool.Pixelate, "Blur (B)", null, "blur");
      AddTool(Tool.Redact,   "Redact box (X)", null, "redact");
      AddTool(Tool.Spotlight,"Spotlight (F)", null, "spot");
      AddTool(Tool.Loupe,    "Magnifier (M)", "\uE71E", null);
      AddTool(Tool.Crop,     "Crop (C)", "\uE7A8", null);

      var copy = btnCopy = Btn(bar, "Copy", "\uE8C8", null, true, CopyOut);
      copy.Accent = true;
      copy.ToolTipText = "Copy to clipboard (Ctrl+C)";
      // Right-aligned items are placed from the right edge inward in the order they are added, so
      // Copy sits at the far right and later right-aligned items line up to its left.
      AlignRight(copy);

      btnExport = Btn(bar, ExportLabel(), "\uE896", null, true, ShowExportMenu);
      btnExport.Chevron = true;
      btnExport.ToolTipText = "Export — save as PNG or JPG, and choose the export size";
      AlignRight(btnExport);
      // Declared before it is assigned so the lambda can read share.Bounds when clicked, which
      // only happens after the assignment.
      FluentToolButton share = null;
      share = Tip(Btn(bar, "Share", "\uE72D", null, false,
        () => { if (Ready()) Sharing.ShowMenu(bar, new Point(share.Bounds.Left, share.Bounds.Bottom), app, Flatten); }), "Share to Figma, GitHub, Jira, Slack…");
      AlignRight(share);

      AlignRight(Tip(Btn(bar, "Save", "\uE74E", null, false, QuickSave), "Save (Ctrl+S)"));
      AlignRight(Tip(Btn(bar, "Save as", "\uE792", null, false, SaveAs), "Save as… (Ctrl+Shift+S)"));
      AlignRight(Tip(Btn(bar, "Pin", "\uE718", null, false, () => { if (Ready()) app.Pin(Flatten()); }), "Pin on top of all windows (Ctrl+P)"));

      var sep = Gap();
      bar.Items.Add(sep);
      AlignRight(sep);
      btnOcr = Btn(bar, "Text", null, "ocr", false, ShowOcrMenu);
      btnOcr.ToolTipText = "Copy or blur text in the image";
      AlignRight(btnOcr);
      btnMockup = Tip(Btn(bar, "Mockup", null, "beautify", false, Beautify), "Mockup — backgrounds, browser and window frames, border, shadow, 3D tilt");
      AlignRight(btnMockup);
      btnFun  = Btn(bar, "Fun", null, "emoji:\U0001F389", false, ShowFunMenu);
      btnFun.Chevron = true;
      btnFun.ToolTipText = "Meme caption, emoji face cover";
      AlignRight(btnFun);

      // colour row
      for (int i = 0; i < Palette.Length; i++) {
        var c = Palette[i];
        var sw = new SwatchToolButton(c, PaletteNames[i]);
        // c is a fresh local in each loop pass, so each swatch's closure keeps its own colour.
        sw.Click += (s, e) => SetColor(c, true);
        swatches.Add(sw);
      }
      btnCustom = new SwatchToolButton(Color.Empty, "More colours…") { Rainbow = true };
      // The dialog starts from the current colour. Cancelling it leaves the colour and the
      // selection unchanged.
      btnCustom.Click += (s, e) => {
        using (var dlg = new ColorDialog { Color = color, FullOpen = true })
          if (dlg.ShowDialog(this) == DialogResult.OK) SetColor(dlg.Color, true);
      };

      // properties row
      props.Items.Add(Gap());
      btnColor = new SwatchToolButton(color, "Colour");
      btnColor.Click += (s, e) => ShowColorMenu();
      props.Items.Add(btnColor);
      btnStroke = Btn(props, "4 px", null, "stroke", true,
        () => ShowSizeMenu(btnStroke, new[] { 1, 2, 3, 4, 6, 8, 12, 16, 24 }, (int)stroke, SetStroke));
      btnStroke.Chevron = true;
      btnStroke.ToolTipText = "Line thickness";
      btnText = Btn(props, "28 px", "\uE8E9", null, true,
        () => ShowSizeMenu(btnText, new[] { 14, 18, 22, 28, 36, 48, 64, 96 }, (int)textSize, SetTextSize));
      btnText.Chevron = true;
      btnText.ToolTipText = "Text, callout and step size";
      btnStamp = Btn(props, "Stamp", null, "stamp:check", false, ShowStampMenu);
      btnStamp.Chevron = true;
      btnStamp.ToolTipText = "Choose the stamp";
      btnSticker = Btn(props, "Sticker", null, "emoji:" + stickerEmoji, false, () => ShowStickerPicker(btnSticker));
      btnSticker.Chevron = true;
      btnSticker.ToolTipText = "Emoji and text stickers";
      btnTextStyle  = Btn(props, textStyle, "\uE8D2", null, false, ShowTextStyleMenu);
      btnTextStyle.Chevron = true;
      btnTextStyle.ToolTipText = "Text style (TikTok, neon, meme…)";
      // The zoom buttons step by a factor of 1.25 around the canvas centre; ZoomAt clamps the
      // result.
      Tip(Btn(bar, "Zoom out", "\uE71F", null, false, () => SetZoom(zoom / 1.25f)), "Zoom out (Ctrl+wheel)");
      btnZoom = Btn(bar, "100%", null, null, true, ShowZoomMenu);
      btnZoom.Chevron = true;
      btnZoom.ToolTipText = "Zoom";
      Tip(Btn(bar, "Zoom in", "\uE8A3", null, false, () => SetZoom(zoom * 1.25f)), "Zoom in (Ctrl+wheel)");
      Tip(Btn(bar, "Fit", "\uE9A6", null, false, SetFit), "Fit to window (Ctrl+0)");
    }

    static FluentToolButton Tip(FluentToolButton b, string tip) { b.ToolTipText = tip; return b; }

    static ToolStripSeparator Gap() {
      return new ToolStripSeparator { Margin = new Padding(Dpi.S(6), 0, Dpi.S(6), 0) };
    }
    static void AlignRight(ToolStripItem i) { i.Alignment = ToolStripItemAlignment.Right; }

    /// <summary>Screen rectangle of a group of toolbar items (empty for unknown groups).</summary>
    public Rectangle TourTarget(string id) {
      // Defaults to the properties strip. An unknown id adds no items, so r stays empty and
      // Rectangle.Empty is returned.
      var strip = props;
      var items = new List<ToolStripItem>();
      switch (id) {
        case "tools":
          foreach (var b in toolButtons.Values) items.Add(b);
          break;
        case "style":
          items.AddRange(new ToolStripItem[] { btnColor, btnStroke, btnText, btnStamp, btnSticker, btnTextStyle });
          break;
        case "mockup":
          strip = bar; items.Add(btnMockup);
          break;
        case "copy":
          strip = bar; items.AddRange(new ToolStripItem[] { btnExport, btnCopy });
          break;
      }
      Rectangle r = Rectangle.Empty;
      // Hidden or null items are skipped, and the union covers every visible item in the group.
      foreach (var i in items) {
        if (i == null || !i.Visible) continue;
        r = r.IsEmpty ? i.Bounds : Rectangle.Union(r, i.Bounds);
      }
      // The rectangle is in strip-client coordinates and is converted to screen only when the
      // strip has a window handle; otherwise Empty is returned.
      return r.IsEmpty || !strip.IsHandleCreated ? Rectangle.Empty : strip.RectangleToScreen(r);
    }

    void AddTool(Tool t, string tip, string glyph, string icon) {
      // t is the method parameter, so each button's closure selects its own tool.
      toolButtons[t] = Btn(props, tip, glyph, icon, false, () => SetTool(t));
    }

    // ---------------- menus ----------------

    ContextMenuStrip TempMenu(bool images) {
      // A fresh menu is built on every open. Disposal is deferred through BeginInvoke because
      // Closed is raised before the chosen item's Click handler runs.
      var m = Menus.Create(images);
      m.Closed += (s, e) => BeginInvoke(new Action(m.Dispose));  // dispose after the click has run
      return m;
    }

    void ShowSizeMenu(ToolStripItem anchor, int[] values, int current, Action<int> set) {
      var m = TempMenu(false);
      foreach (int v in values) {
        int val = v;
        var it = new ToolStripMenuItem(v + " px") { Checked = v == current,
          Padding = new Padding(Dpi.S(6), Dpi.S(4), Dpi.S(24), Dpi.S(4)) };
        // val is copied per pass so each item applies its own size; focus returns to the canvas so
        // keyboard shortcuts keep working.
        it.Click += (s, e) => { set(val); canvas.Focus(); };
        m.Items.Add(it);
      }
      ShowMenuAt(m, anchor);
    }

    void ShowStampMenu() {
      var m = TempMenu(true);
      m.ImageScalingSize = new Size(Dpi.S(22), Dpi.S(22));
      // StampShape.Kinds and StampShape.Names are read by the same index and must stay aligned.
      // Each icon is drawn into its own small bitmap at menu-build time.
      for (int i = 0; i < StampShape.Kinds.Length; i++) {
        string kind = StampShape.Kinds[i];
        var img = new Bitmap(Dpi.S(22), Dpi.S(22));
        using (var g = Graphics.FromImage(img))
          Icons.Draw(g, "stamp:" + kind, new RectangleF(1, 1, img.Width - 2, img.Height - 2), Color.Black);
        var it = new ToolStripMenuItem(StampShape.Names[i], img) { Padding = new Padding(Dpi.S(4)) };
        it.Click += (s, e) => SetStamp(kind);
        m.Items.Add(it);
        // A separator is inserted after the seventh stamp kind to split the list into two groups.
        if (i == 6) m.Items.Add(new ToolStripSeparator());
      }
      ShowMenuAt(m, btnStamp);
    }

    /// <summary>Opens the emoji and text sticker picker below the anchor.</summary>
    void ShowStickerPicker(ToolStripItem anchor) {
      // Item bounds are relative to the owning strip, so they are converted to screen coordinates
      // for the picker popup.
      var p = anchor.Owner.PointToScreen(new Point(anchor.Bounds.Left, anchor.Bounds.Bottom));
      StickerPicker.Open(p, SetSticker, AddTextSticker, anchor.Height);
    }

    void SetSticker(string emoji) {
      stickerEmoji = emoji;
      btnSticker.IconName = "emoji:" + emoji;
      props.Invalidate();
      // With a sticker selected, the choice edits that sticker as one undoable step; otherwise it
      // switches to the sticker tool so the next click places one.
      if (selected is StickerShape)
        EditSelected(s => ((StickerShape)s).Emoji = emoji);
      else
        SetTool(Tool.Sticker);
      canvas.Focus();
    }

    void AddTextSticker(string text) {
      // Picks a random colour from the vivid sticker set for each text sticker.
      var c = StickerSets.Vivid[StickerSets.Next(StickerSets.Vivid.Length)];
      var v = VisibleImageRect();
      // Size is at least the current text size and at least one fourteenth of the image height,
      // e.g. 1080 / 14 ≈ 77 on a 1080-pixel-high image.
      var t = new TextShape { Color = c, Width = stroke, Text = text, Size = Math.Max(textSize, baseImg.Height / 14f), Style = "Bubble", Centered = true };
      // Placed at the centre of the visible part of the image, lifted by 0.6 of its size so the
      // text sits roughly centred on that point.
      t.P = new PointF(v.X + v.Width / 2, v.Y + v.Height / 2 - t.Size * 0.6f);
      // Commit pushes undo and selects the sticker, so it can be dragged straight away.
      Commit(t);
      Fun.Record("sticker");
      canvas.Focus();
    }

    RectangleF VisibleImageRect() {   // the part of the image on screen, in image pixels
      // canvas.Left and canvas.Top go negative as the host scrolls, so negating them and dividing
      // by zoom gives the top-left image pixel on screen. At zoom 2 with canvas.Left -400 and a
      // 1000-pixel host, the visible range starts at x 200 and is 500 wide.
      var r = new RectangleF(-canvas.Left / zoom, -canvas.Top / zoom, host.ClientSize.Width / zoom, host.ClientSize.Height / zoom);
      r.Intersect(new RectangleF(0, 0, baseImg.Width, baseImg.Height));
      // Falls back to the whole image when nothing overlaps, for example before layout.
      return r.Width > 0 && r.Height > 0 ? r : new RectangleF(0, 0, baseImg.Width, baseImg.Height);
    }

    void ShowTextStyleMenu() {
      var m = TempMenu(false);
      // Read with the same index as TextShape.Styles, so it needs at least as many entries as
      // there are styles.
      var badge = new[] { "outline", "TikTok", "glow", "label", "rainbow", "Impact" };
      for (int i = 0; i < TextShape.Styles.Length; i++) {
        string st = TextShape.Styles[i];
        var it = Menus.Item(m.Items, st + "  ·  " + badge[i], null, () => SetTextStyle(st));
        it.Checked = st == textStyle;
      }
      ShowMenuAt(m, btnTextStyle);
    }

    void SetTextStyle(string st) {
      textStyle = st;
      btnTextStyle.Text = st;
      props.Invalidate();
      // Restyles a selected text as one undoable edit; otherwise it switches to the text tool so
      // the style applies to the next text.
      if (selected is TextShape) EditSelected(s => ((TextShape)s).Style = st);
      else SetTool(Tool.Text);
      canvas.Focus();
    }

    void ShowFunMenu() {
      if (!Ready()) return;
      var m = TempMenu(true);
      m.ImageScalingSize = new Size(Dpi.S(20), Dpi.S(20));
      EmojiItem(m.Items, "\U0001F438", "Meme caption…", AddMemeCaption);
      var faces = EmojiItem(m.Items, "\U0001F978", "Cover faces with emoji", null);
      Menus.StyleSubmenu(faces);
      EmojiItem(faces.DropDownItems, "\U0001F3B2", "Random mix", () => CoverFaces(null));
      // em is a per-pass copy so each item covers faces with its own emoji.
      foreach (var f in StickerSets.FaceCovers) { var em = f; EmojiItem(faces.DropDownItems, em, em, () => CoverFaces(em)); }
      m.Items.Add(new ToolStripSeparator());
      EmojiItem(m.Items, "\U0001F60E", "Emoji sticker…", () => ShowStickerPicker(btnSticker));
      m.Show(bar, new Point(btnFun.Bounds.Left, btnFun.Bounds.Bottom));
    }

    /// <summary>
    /// Renders the emoji into a small bitmap for the menu image. A null click leaves the item with
    /// no handler, which suits parent items that only open a submenu.
    /// </summary>
    static ToolStripMenuItem EmojiItem(ToolStripItemCollection items, string emoji, string text, Action click) {
      var img = new Bitmap(Dpi.S(20), Dpi.S(20));
      using (var g = Graphics.FromImage(img))
        EmojiRenderer.Draw(g, emoji, new RectangleF(0, 0, img.Width, img.Height));
      var it = new ToolStripMenuItem(text, img) { Padding = new Padding(Dpi.S(4)) };
      if (click != null) it.Click += (s, e) => click();
      items.Add(it);
      return it;
    }

    void AddMemeCaption() {
      string top = TextPrompt.Ask(this, "Meme — top text", "");
      // Cancelling the first prompt aborts. A cancelled second prompt is treated like blank text
      // by the IsNullOrWhiteSpace checks.
      if (top == null) return;
      string bottom = TextPrompt.Ask(this, "Meme — bottom text", "");
      if (string.IsNullOrWhiteSpace(top) && string.IsNullOrWhiteSpace(bottom)) return;

      float w = baseImg.Width, h = baseImg.Height;
      // Starting size is one seventh of the image height, but at least 18; a 700-pixel-high image
      // starts at 100 before FitSize shrinks it to 92% of the width.
      float size = Math.Max(18, h / 7f);
      // A single undo entry covers both captions, so one Undo removes the whole meme.
      undo.Push(Snapshot()); redo.Clear();
      if (!string.IsNullOrWhiteSpace(top)) {
        var t = new TextShape { Color = Color.White, Width = stroke, Text = top.Trim(), Style = "Meme", Centered = true, P = new PointF(w / 2, 0) };
        t.FitSize(w * 0.92f, size);
        // The top line starts 2.5% of the height below the top edge.
        t.P = new PointF(w / 2, h * 0.025f);
        shapes.Add(t);
      }
      if (!string.IsNullOrWhiteSpace(bottom)) {
        var b = new TextShape { Color = Color.White, Width = stroke, Text = bottom.Trim(), Style = "Meme", Centered = true, P = new PointF(w / 2, 0) };
        b.FitSize(w * 0.92f, size);
        var r = b.Bounds;
        // (b.P.Y - r.Y) is the gap between the anchor point and the top of the text bounds.
        // Subtracting the bounds height puts the bottom of the text 2.5% above the bottom edge,
        // then Size/6 lowers it slightly; on a 1000-pixel-high image the bounds bottom lands near
        // 975 before that nudge.
        b.P = new PointF(w / 2, h - h * 0.025f - r.Height + (b.P.Y - r.Y) + b.Size / 6f);
        shapes.Add(b);
      }
      // Nothing is selected afterwards, so both captions stay in the composite rather than one
      // being drawn live.
      Select(null);
      MarkModified();
      Fun.Record("meme");
      Flash("Meme caption added — double-click a line to edit it");
    }

    void CoverFaces(string emoji) {
      Flash("Looking for faces…");
      Cursor = Cursors.WaitCursor;
      // The result arrives through a callback, so the cursor is reset first and undo is pushed
      // only when at least one face was found.
      FaceFinder.Find(baseImg, this, (faces, ex) => {
        Cursor = Cursors.Default;
        if (ex != null) { Flash(TextRecognizer.FriendlyError(ex)); return; }
        if (faces.Count == 0) { Flash("No faces found in this image"); return; }
        undo.Push(Snapshot()); redo.Clear();
        foreach (var f in faces) {
          // Each cover is 1.45 times the face's larger side, centred on the face. A 100 × 80 face
          // at (200, 100) gives a 145-pixel square from (177.5, 67.5) to (322.5, 212.5).
          float size = Math.Max(f.Width, f.Height) * 1.45f;
          float cx = f.X + f.Width / 2, cy = f.Y + f.Height / 2;
          // A null emoji means "random mix": a separate random cover is picked for every face.
          string em = emoji ?? StickerSets.FaceCovers[StickerSets.Next(StickerSets.FaceCovers.Length)];
          shapes.Add(new StickerShape { Emoji = em, Rotation = StickerSets.Tilt(),
            A = new PointF(cx - size / 2, cy - size / 2), B = new PointF(cx + size / 2, cy + size / 2) });
        }
        Select(null);
        MarkModified();
        Fun.Record("faces", faces.Count);
        Flash("Covered " + faces.Count + (faces.Count == 1 ? " face" : " faces") + " — select one to move or swap it");
      });
    }

    void ShowZoomMenu() {
      var m = TempMenu(false);
      Menus.Item(m.Items, "Fit to window", null, SetFit);
      m.Items.Add(new ToolStripSeparator());
      foreach (int pct in new[] { 25, 50, 75, 100, 150, 200, 300, 400 }) {
        int v = pct;
        var it = Menus.Item(m.Items, pct + "%", null, () => SetZoom(v / 100f));
        // Ticks a preset only when the zoom is within half a percent of it, so a zoom of 0.998
        // still ticks 100%.
        it.Checked = Math.Abs(zoom * 100 - pct) < 0.5f;
      }
      ShowMenuAt(m, btnZoom);
    }

    void ShowOcrMenu() {
      if (!Ready()) return;
      var m = TempMenu(true);
      // Copying reads the flattened image, so text typed as annotations is included as well.
      Menus.Item(m.Items, "Copy all text", "\uE8C8", () => RunOcr(false, o => {
        if (o.Text.Trim().Length == 0) { Flash("No text found in this image"); return; }
        try { Clipboard.SetText(o.Text); } catch { Flash("The clipboard is busy — try again"); return; }
        Flash("Copied " + o.Lines.Count + (o.Lines.Count == 1 ? " line" : " lines") + " of text");
      }));
      // Blurring reads only the base image, so existing annotations don't produce blur boxes of
      // their own.
      Menus.Item(m.Items, "Blur all text", "\uE7B3", () => RunOcr(true, o => AddBlurs(o.Lines, "text")));
      Menus.Item(m.Items, "Blur emails, links and numbers", "\uE7B3",
        () => RunOcr(true, o => AddBlurs(TextRecognizer.SensitiveWords(o).ToList(), "sensitive item")));
      Menus.RefreshGlyphs(m.Items);
      m.Show(bar, new Point(btnOcr.Bounds.Left, btnOcr.Bounds.Bottom));
    }

    void ShowMenuAt(ContextMenuStrip m, ToolStripItem anchor) {
      // Menus from the properties strip open upward from the item's top edge; menus from any other
      // strip drop down below the item.
      if (anchor.Owner == props)
        m.Show(props, new Point(anchor.Bounds.Left, anchor.Bounds.Top - Dpi.S(6)), ToolStripDropDownDirection.AboveRight);
      else
        m.Show(anchor.Owner, new Point(anchor.Bounds.Left, anchor.Bounds.Bottom + Dpi.S(6)));
    }

    // ---------------- export sizing ----------------

    static string ExportLabel() {
      // Shows the multiplier only above 1, for example "Export  2×".
      return ImageUtil.ExportScale > 1 ? "Export  " + ImageUtil.ExportScale + "×" : "Export";
    }

    void ShowExportMenu() {
      var m = TempMenu(false);
      Menus.Item(m.Items, "Save as…", null, SaveAs).ShortcutKeyDisplayString = "Ctrl+Shift+S";
      Menus.Item(m.Items, "Quick save to Valroria folder", null, QuickSave).ShortcutKeyDisplayString = "Ctrl+S";
      m.Items.Add(new ToolStripSeparator());
      // Indexed by ExportScale - 1, so the scale must stay between 1 and 4.
      var notes = new[] { "actual pixels", "sharper when enlarged", "sharper still", "sharpest, biggest files" };
      var head = new ToolStripMenuItem("Export size  ·  " + notes[ImageUtil.ExportScale - 1]) {
        Enabled = false, Padding = new Padding(Dpi.S(8), Dpi.S(6), Dpi.S(8), 0) };
      m.Items.Add(head);
      // The slider applies each new value at once and updates the heading text while the menu
      // stays open.
      var slider = SettingsForm.ExportSlider(v => {
        SetExportScale(v);
        head.Text = "Export size  ·  " + notes[v - 1];
      });
      slider.Width = Dpi.S(260);
      slider.BackColor = Theme.Flyout;
      m.Items.Add(new ToolStripControlHost(slider) {
        AutoSize = false, Size = new Size(slider.Width + Dpi.S(8), slider.Height + Dpi.S(6)),
        Margin = new Padding(Dpi.S(4), 0, Dpi.S(4), Dpi.S(4)), BackColor = Theme.Flyout });
      ShowMenuAt(m, btnExport);
    }

    void SetExportScale(int s) {
      ImageUtil.ExportScale = s;
      app.Settings.ExportScale = s;
      // A failed settings save is ignored, so the new scale still applies for this session.
      try { app.Settings.Save(); } catch { }
      btnExport.Text = ExportLabel();
      bar.PerformLayout();
      // The effective scale can be lower than the requested one for large images, and the message
      // then says it was capped.
      int eff = ImageUtil.EffectiveScale(baseImg.Width, baseImg.Height);
      Flash(s == 1 ? "Copies and saves use the actual pixels"
        : "Copies and saves are now " + eff + "× larger, pixel-perfect" + (eff < s ? " (capped for this large image)" : ""));
    }

    void ShowColorMenu() {
      var m = TempMenu(true);
      int d = Dpi.S(18);
      m.ImageScalingSize = new Size(d, d);
      for (int i = 0; i < Palette.Length; i++) {
        var c = Palette[i];
        var img = new Bitmap(d, d);
        using (var g = Graphics.FromImage(img)) {
          g.SmoothingMode = SmoothingMode.AntiAlias;
          using (var br = new SolidBrush(c)) g.FillEllipse(br, 1, 1, d - 3, d - 3);
          using (var p = new Pen(Color.FromArgb(80, 128, 128, 128))) g.DrawEllipse(p, 1, 1, d - 3, d - 3);
        }
        // Colours are compared by ARGB value, so a palette entry matches even when the current
        // colour was built another way, such as from the colour dialog.
        var it = new ToolStripMenuItem(PaletteNames[i], img) { Checked = c.ToArgb() == color.ToArgb(), Padding = new Padding(Dpi.S(4)) };
        it.Click += (s, e) => { SetColor(c, true); canvas.Focus(); };
        m.Items.Add(it);
      }
      m.Items.Add(new ToolStripSeparator());
      Menus.Item(m.Items, "More colours…", null, () => btnCustom.PerformClick());
      ShowMenuAt(m, btnColor);
    }

    // ---------------- loading ----------------

    bool Ready() {
      // Guards every action that needs a real image, so nothing is exported or analysed from the
      // placeholder bitmap.
      if (empty) { Flash("Open, paste or drop an image first"); return false; }
      return true;
    }

    void LoadImage(Bitmap img, string name) {
      // Undo is pushed only when an existing image is replaced, so the placeholder can never be
      // brought back by Undo.
      if (!empty) { undo.Push(Snapshot()); redo.Clear(); }
      baseImg = img;
      shapes = new List<Shape>();
      selected = null;
      compositeDirty = true;
      docName = name;
      // The first load removes and disposes the start panel and leaves both dirty flags false.
      // Replacing an image instead marks it as needing both a save and a copy.
      if (empty) {
        empty = false;
        if (start != null) { start.Visible = false; host.Controls.Remove(start); start.Dispose(); start = null; }
        canvas.Visible = true;
      } else dirtySave = dirtyCopy = true;
      // A new image always returns to fit mode, whatever zoom was in use before.
      ComputeFit();
      LayoutCanvas();
      UpdateUi();
      canvas.Focus();
      Flash("Opened " + img.Width + " × " + img.Height + " — draw, mark up, then Copy or Save");
    }

    /// <summary>A private copy of the file — the bitmap from Image.FromFile would keep the file locked.</summary>
    static Bitmap ReadImageFile(string path) {
      using (var src = System.Drawing.Image.FromFile(path)) return ImageUtil.Copy(src);
    }

    static Bitmap DroppedImage(IDataObject data, bool load) {
      // With load false the method only answers "is there an image": it returns a throwaway 1 × 1
      // bitmap instead of decoding anything.
      if (data == null) return null;
      if (data.GetDataPresent(DataFormats.FileDrop)) {
        var files = data.GetData(DataFormats.FileDrop) as string[];
        // Only the first file with a known image extension is used. Any decoding failure yields
        // null, which the caller reports as not an image.
        string path = files == null ? null : files.FirstOrDefault(p => ImageExtensions.Contains(Path.GetExtension(p).ToLowerInvariant()));
        if (path == null) return null;
        if (!load) return new Bitmap(1, 1);
        try { return ReadImageFile(path); } catch { return null; }
      }
      // Covers bitmaps dragged or pasted directly rather than as files.
      if (data.GetDataPresent(DataFormats.Bitmap)) {
        if (!load) return new Bitmap(1, 1);
        var img = data.GetData(DataFormats.Bitmap) as Image;
        return img != null ? ImageUtil.Copy(img) : null;
      }
      return null;
    }

    void LoadDropped(IDataObject data) {
      var img = DroppedImage(data, true);
      if (img == null) { Flash("That isn't an image Valroria can open"); return; }
      string name = null;
      var files = data.GetDataPresent(DataFormats.FileDrop) ? data.GetData(DataFormats.FileDrop) as string[] : null;
      // The document name comes from the first dropped file, without its extension.
      if (files != null && files.Length > 0) name = Path.GetFileNameWithoutExtension(files[0]);
      // Brings the window forward, since the drop comes from another application.
      Activate();
      LoadImage(img, name);
    }

    void OpenImage() {
      using (var dlg = new OpenFileDialog {
        Title = "Upload an image",
        Filter = "Images|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff;*.webp|All files|*.*" }) {
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        // Read or decode errors are shown in a message box, and the current image stays as it was.
        try { LoadImage(ReadImageFile(dlg.FileName), Path.GetFileNameWithoutExtension(dlg.FileName)); }
        catch (Exception ex) { MessageBox.Show(this, "Could not open the image:\n" + ex.Message, "Valroria", MessageBoxButtons.OK, MessageBoxIcon.Error); }
      }
    }

    void PasteImage() {
      try {
        var data = Clipboard.GetDataObject();
        // File lists and bitmap data on the clipboard are tried first, then Clipboard.GetImage as
        // a fallback.
        Bitmap img = DroppedImage(data, true);
        if (img == null && Clipboard.ContainsImage()) {
          var src = Clipboard.GetImage();
          if (src != null) img = ImageUtil.Copy(src);
        }
        if (img == null) { Flash("Nothing to paste — copy an image or screenshot first"); return; }
        LoadImage(img, "Pasted image");
      } catch { Flash("The clipboard is busy — try again"); }
    }

    void ShowBlankMenu(Control anchor) {
      var m = TempMenu(false);
      var presets = new[] {                       // common design/content frames
        new Size(1920, 1080), new Size(1280, 720), new Size(1080, 1080),
        new Size(1080, 1350), new Size(1080, 1920) };
      foreach (var p in presets) {
        var s = p;
        // The suffix names the orientation: 1080 × 1080 gives "square", 1080 × 1350 gives
        // "portrait", and landscape sizes get none.
        string label = s.Width + " × " + s.Height + (s.Width == s.Height ? "  ·  square" : s.Height > s.Width ? "  ·  portrait" : "");
        Menus.Item(m.Items, label, null, () => {
          var img = new Bitmap(s.Width, s.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
          // Preset canvases are filled white. The transparent option below skips this, so it keeps
          // the fully transparent pixels of a new 32-bit ARGB bitmap.
          using (var g = Graphics.FromImage(img)) g.Clear(Color.White);
          LoadImage(img, "Blank canvas");
        });
      }
      m.Items.Add(new ToolStripSeparator());
      Menus.Item(m.Items, "Transparent 1920 × 1080", null, () =>
        LoadImage(new Bitmap(1920, 1080, System.Drawing.Imaging.PixelFormat.Format32bppArgb), "Blank canvas"));
      m.Show(anchor, new Point(0, anchor.Height + Dpi.S(4)));
    }

    string TitleText() {
      if (empty) return "New image";
      // A saved file's name wins over the document name, which wins over the default.
      string name = savedPath == null ? (docName ?? "Untitled screenshot") : Path.GetFileNameWithoutExtension(savedPath);
      return name + "   ·   " + baseImg.Width + " × " + baseImg.Height + (dirtySave ? "   ·   edited" : "");
    }

    // ---------------- theming ----------------

    void ApplyTheme() {
      BackColor = Theme.Canvas;
      bar.BackColor = Theme.Canvas;
      props.BackColor = Theme.Canvas;
      status.BackColor = Theme.Bg;
      host.BackColor = Theme.Canvas;
      Theme.StyleWindow(this, Theme.Canvas);
      Theme.StyleScrollbars(host);
      Invalidate(true);
    }
    /// <summary>
    /// The window styling is applied again whenever the window handle is created, so it is not lost
    /// if the handle is recreated.
    /// </summary>
    protected override void OnHandleCreated(EventArgs e) { base.OnHandleCreated(e); Theme.StyleWindow(this, Theme.Canvas); }

    // ---------------- tools & styling ----------------

    void SetTool(Tool t) {
      tool = t;
      foreach (var kv in toolButtons) kv.Value.Checked = kv.Key == t;
      lblInfo.Text = Hints[t];
      canvas.Cursor = t == Tool.Select ? Cursors.Default : (t == Tool.Text ? Cursors.IBeam : Cursors.Cross);
      // Switching to a tool of a different kind drops the selection, so later colour and size
      // changes go to new drawings. A matching tool keeps the shape selected.
      if (t != Tool.Select && selected != null && t != ToolFor(selected)) Select(null);
    }

    static Tool ToolFor(Shape s) {
      if (s is LineShape) return ((LineShape)s).Arrow ? Tool.Arrow : Tool.Line;
      // Filled is checked before Ellipse, so a filled rectangle always counts as a redact box.
      if (s is RectShape) return ((RectShape)s).Filled ? Tool.Redact : (((RectShape)s).Ellipse ? Tool.Ellipse : Tool.Rect);
      if (s is FreeShape) return ((FreeShape)s).Marker ? Tool.Marker : Tool.Pen;
      if (s is TextShape) return Tool.Text;
      if (s is StepShape) return Tool.Step;
      if (s is PixelateShape) return Tool.Pixelate;
      if (s is SpotlightShape) return Tool.Spotlight;
      if (s is CalloutShape) return Tool.Callout;
      if (s is LoupeShape) return Tool.Loupe;
      if (s is StampShape) return Tool.Stamp;
      if (s is StickerShape) return Tool.Sticker;
      // Unrecognised shapes map to Select, which never equals a drawing tool, so SetTool deselects
      // them.
      return Tool.Select;
    }

    void EditSelected(Action<Shape> change) {
      if (selected == null) return;
      // Every call is one undo entry holding the state before the change.
      undo.Push(Snapshot()); redo.Clear();
      change(selected);
      // Spotlights are never drawn live, so any change to one has to rebuild the composite.
      if (selected is SpotlightShape) compositeDirty = true;
      MarkModified();
      canvas.Invalidate();
    }

    void SetColor(Color c, bool apply) {
      color = c;
      bool match = false;
      // When no palette swatch matches, the custom button is ticked instead, marking a colour
      // picked from the dialog.
      foreach (var sw in swatches) { sw.Checked = sw.Swatch.ToArgb() == c.ToArgb(); match |= sw.Checked; }
      if (btnColor != null) { btnColor.Swatch = c; btnColor.Invalidate(); }
      btnCustom.Checked = !match;
      props.Invalidate();
      if (apply) EditSelected(s => s.Color = c);
    }

    /// <summary>
    /// Stroke applies to any selected shape, while text size applies only to shapes whose
    /// UsesTextSize is true; each applied change is one undoable edit.
    /// </summary>
    void SetStroke(int v) { stroke = v; UpdateUi(); EditSelected(s => s.Width = v); }
    void SetTextSize(int v) {
      textSize = v; UpdateUi();
      if (selected != null && selected.UsesTextSize) EditSelected(s => s.TextSize = v);
    }
    void SetStamp(string k) {
      stampKind = k;
      btnStamp.IconName = "stamp:" + k;
      props.Invalidate();
      if (selected is StampShape) EditSelected(s => ((StampShape)s).Kind = k);
      else SetTool(Tool.Stamp);
      canvas.Focus();
    }
    /// <summary>
    /// Changing the selection changes which shape is left out of the composite, so the composite
    /// has to be rebuilt to bake the previous shape back in.
    /// </summary>
    void Select(Shape s) { selected = s; compositeDirty = true; canvas.Invalidate(); }

    protected override void OnShown(EventArgs e) {
      base.OnShown(e);
      // Fits again once the window is shown and the host has its real client size.
      ComputeFit();
      LayoutCanvas();
      Activate();
      canvas.Focus();
    }

    // ---------------- zoom ----------------

    void ComputeFit() {
      // A margin is kept on both sides of each axis.
      int availW = host.ClientSize.Width - Dpi.S(48);
      int availH = host.ClientSize.Height - Dpi.S(48);
      // Skips the fit while the host is too small, for example when minimised, leaving the zoom
      // unchanged.
      if (availW <= 0 || availH <= 0) return;
      // Picks the tighter of the two ratios and never enlarges past 1. A 2000 × 1000 image in 1000
      // × 700 of space gets min(0.5, 0.7) = 0.5; a smaller image stays at 1.
      zoom = Math.Min(1f, Math.Min((float)availW / baseImg.Width, (float)availH / baseImg.Height));
      fitMode = true;
    }

    void SetFit() { ComputeFit(); LayoutCanvas(); }
    void SetZoom(float z) { ZoomAt(z, new Point(canvas.Width / 2, canvas.Height / 2)); }

    void ZoomAt(float nz, Point canvasPt) {
      // Zoom is clamped to between 5% and 1600%.
      nz = Math.Max(0.05f, Math.Min(16f, nz));
      var img = new PointF(canvasPt.X / zoom, canvasPt.Y / zoom);       // keep this image pixel under the pointer
      var screen = host.PointToClient(canvas.PointToScreen(canvasPt));
      zoom = nz;
      fitMode = false;
      LayoutCanvas();
      // Scrolls so the same image pixel lands back under the same host point. Going from zoom 1 to
      // 2 with the pointer over canvas (300, 200) at host (350, 250) gives a scroll of (250, 150).
      host.AutoScrollPosition = new Point(
        Math.Max(0, (int)(img.X * zoom) - screen.X),
        Math.Max(0, (int)(img.Y * zoom) - screen.Y));
      LayoutCanvas();   // re-centre/extend the canvas for the new scroll position
    }

    void LayoutCanvas() {
      // Canvas size is the image size times zoom, rounded, with at least one pixel on each side.
      int w = Math.Max(1, (int)Math.Round(baseImg.Width * zoom));
      int h = Math.Max(1, (int)Math.Round(baseImg.Height * zoom));
      if (canvas.Size != new Size(w, h)) canvas.Size = new Size(w, h);
      // Centres the canvas when it is smaller than the host, and otherwise keeps a fixed margin at
      // the left and top.
      int x = Math.Max(Dpi.S(24), (host.ClientSize.Width - w) / 2);
      int y = Math.Max(Dpi.S(24), (host.ClientSize.Height - h) / 2);
      host.AutoScrollMinSize = new Size(w + Dpi.S(48), h + Dpi.S(48));
      // AutoScrollPosition reads back as negative offsets, so adding it moves the canvas with the
      // scroll.
      canvas.Location = new Point(x + host.AutoScrollPosition.X, y + host.AutoScrollPosition.Y);
      canvas.Invalidate();
      host.Invalidate();
      UpdateUi();
    }

    // ---------------- rendering ----------------

    static void Quality(Graphics g) {
      g.SmoothingMode = SmoothingMode.AntiAlias;
      g.InterpolationMode = InterpolationMode.HighQualityBilinear;
      g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
    }

    void Render(Graphics g, Shape exclude) {
      var r = new Rectangle(0, 0, baseImg.Width, baseImg.Height);
      // The base pixels are copied first and everything else is drawn over them.
      ImageUtil.CopyExact(g, baseImg, r, r);
      Quality(g);
      // All spotlight holes dim the image together, including ones that are off-screen.
      SpotlightShape.DrawOverlay(g, baseImg.Size, shapes.OfType<SpotlightShape>());
      // Shapes are drawn in list order, so later shapes cover earlier ones; the excluded shape is
      // drawn live by CanvasPaint instead.
      foreach (var s in shapes) if (s != exclude) s.Draw(g, baseImg);
    }

    /// <summary>
    /// Spotlights are never drawn live, because all holes share one overlay; they stay in the
    /// composite, and every edit to one rebuilds it.
    /// </summary>
    Shape LiveShape { get { return selected != null && !(selected is SpotlightShape) ? selected : null; } }

    void EnsureComposite() {
      var live = LiveShape;
      // The composite is reused only when it is clean, exists, and was built without the same
      // shape that is live now.
      if (!compositeDirty && composite != null && live == compositeExcluded) return;
      if (composite != null) composite.Dispose();
      // display is scaled down from the old composite, so it is thrown away along with it.
      if (display != null) { display.Dispose(); display = null; }
      composite = new Bitmap(baseImg.Width, baseImg.Height, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
      using (var g = Graphics.FromImage(composite)) Render(g, live);
      compositeExcluded = live;
      compositeDirty = false;
    }

    void EnsureDisplay() {
      var size = canvas.ClientSize;
      // Reused until the canvas size changes, which happens on every zoom change, or until
      // EnsureComposite discards it.
      if (display != null && display.Size == size) return;
      if (display != null) display.Dispose();
      display = new Bitmap(Math.Max(1, size.Width), Math.Max(1, size.Height), System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
      using (var g = Graphics.FromImage(display)) {
        g.InterpolationMode = InterpolationMode.HighQualityBicubic;   // downscaling needs it; bilinear aliases badly
        g.PixelOffsetMode = PixelOffsetMode.HighQuality;
        g.DrawImage(composite, new RectangleF(0, 0, size.Width, size.Height),
          new RectangleF(0, 0, composite.Width, composite.Height), GraphicsUnit.Pixel);
      }
    }

    void CanvasPaint(object sender, PaintEventArgs e) {
      EnsureComposite();
      Graphics g = e.Graphics;
      var clip = Rectangle.Intersect(e.ClipRectangle, canvas.ClientRectangle);
      if (clip.Width <= 0 || clip.Height <= 0) return;
      using (var p = new SolidBrush(Theme.Canvas)) g.FillRectangle(p, clip);

      // At 100% the composite pixels are copied one to one for the damaged area.
      if (Math.Abs(zoom - 1f) < 0.0001f) {
        g.DrawImage(composite, clip, clip, GraphicsUnit.Pixel);
      } else if (zoom < 1f) {
        // Zoomed out: scale the composite with a real low-pass filter (drawing it in place would
        // just discard most pixels and produce broken diagonal lines) and serve screen-resolution pixels.
        EnsureDisplay();
        var d = Rectangle.Intersect(clip, new Rectangle(Point.Empty, display.Size));
        g.DrawImage(display, d, d, GraphicsUnit.Pixel);
      } else {
        // Enlarging uses nearest-neighbour so pixels stay sharp squares, and the half-pixel offset
        // keeps them aligned with the grid.
        g.InterpolationMode = InterpolationMode.NearestNeighbor;
        g.PixelOffsetMode = PixelOffsetMode.Half;
        // The damaged screen area divided by zoom is the source area; at zoom 4, clip (100, 40,
        // 200, 80) reads image rect (25, 10, 50, 20).
        var src = new RectangleF(clip.X / zoom, clip.Y / zoom, clip.Width / zoom, clip.Height / zoom);
        g.DrawImage(composite, new RectangleF(clip.X, clip.Y, clip.Width, clip.Height), src, GraphicsUnit.Pixel);
        g.PixelOffsetMode = PixelOffsetMode.Default;
      }

      var live = LiveShape;
      if (live != null || current != null) {            // the shape being dragged, drawn crisp at this zoom
        var gs = g.Save();
        Quality(g);
        // Live and in-progress shapes are drawn in image coordinates through a scale transform, so
        // they stay sharp at any zoom instead of being resampled.
        g.ScaleTransform(zoom, zoom);
        if (live != null) live.Draw(g, baseImg);
        if (current != null) {
          // A spotlight being drawn is shown as an overlay on its own, since it is not yet in the
          // shape list.
          if (current is SpotlightShape) SpotlightShape.DrawOverlay(g, baseImg.Size, new[] { (SpotlightShape)current });
          else current.Draw(g, baseImg);
        }
        g.Restore(gs);
      }

      // The selection frame is drawn last, in screen pixels, so its handles keep the same size at
      // every zoom.
      if (selected != null) DrawSelection(g);
    }

    void DrawSelection(Graphics g) {
      g.SmoothingMode = SmoothingMode.AntiAlias;
      var b = selected.Bounds;
      // Bounds are scaled to screen coordinates, but the handle size hs is not, so handles stay
      // the same size as zoom changes.
      var r = new RectangleF(b.X * zoom, b.Y * zoom, b.Width * zoom, b.Height * zoom);
      using (var pen = new Pen(Theme.Accent, 1.2f) { DashStyle = DashStyle.Dash }) g.DrawRectangle(pen, r.X, r.Y, r.Width, r.Height);
      float hs = Dpi.S(8);
      foreach (var h in selected.Handles()) {
        var rc = new RectangleF(h.X * zoom - hs / 2, h.Y * zoom - hs / 2, hs, hs);
        g.FillEllipse(Brushes.White, rc);
        using (var pen = new Pen(Theme.Accent, 1.6f)) g.DrawEllipse(pen, rc);
      }
    }

    // ---------------- coordinates & input ----------------

    PointF ToImage(Point p) { return new PointF(p.X / zoom, p.Y / zoom); }

    /// <summary>
    /// Takes canvas-client coordinates. Handles are tested from last to first, so a later handle
    /// that overlaps an earlier one wins; distances are compared squared to avoid a square root.
    /// </summary>
    int HandleAt(Point screen) {
      if (selected == null) return -1;
      var hs = selected.Handles();
      float rad = Dpi.S(8);
      for (int i = hs.Length - 1; i >= 0; i--) {            // resize arrows sit on top of the outer corners
        float dx = hs[i].X * zoom - screen.X, dy = hs[i].Y * zoom - screen.Y;
        if (dx * dx + dy * dy <= rad * rad) return i;
      }
      return -1;
    }

    Shape ShapeAt(PointF p) {
      // The hit tolerance is divided by zoom so it stays the same on screen; shapes are searched
      // from topmost to bottom.
      float tol = Dpi.S(5) / zoom;
      for (int i = shapes.Count - 1; i >= 0; i--)
        if (shapes[i].Hit(p, tol)) return shapes[i];
      return null;
    }

    static PointF Constrain(PointF a, PointF b, bool square) {
      // Without square, the end point snaps to a 45° direction. With square, the larger side is
      // used for both axes and the drag direction is kept: a (0,0) to b (-30,10) becomes (-30,30).
      if (!square) return Shape.Snap45(a, b);
      float dx = b.X - a.X, dy = b.Y - a.Y;
      float s = Math.Max(Math.Abs(dx), Math.Abs(dy));
      return new PointF(a.X + (dx < 0 ? -s : s), a.Y + (dy < 0 ? -s : s));
    }

    void CanvasDown(object sender, MouseEventArgs e) {
      canvas.Focus();
      // Middle button or Alt + left starts a pan. The cursor is saved in screen coordinates
      // because the canvas itself moves while scrolling.
      if (e.Button == MouseButtons.Middle || (e.Button == MouseButtons.Left && (ModifierKeys & Keys.Alt) != 0)) {
        drag = Drag.Pan; panMouse = Cursor.Position;
        panScroll = new Point(-host.AutoScrollPosition.X, -host.AutoScrollPosition.Y);
        canvas.Cursor = Cursors.SizeAll; return;
      }
      if (e.Button != MouseButtons.Left) return;
      var p = ToImage(e.Location);
      moved = false;

      // Hit testing order matters: a handle of the selection first, then the selection's body, and
      // only then the active tool. So clicking a selected shape moves it even while a drawing tool
      // is active.
      int h = HandleAt(e.Location);
      if (h >= 0) { preDrag = Snapshot(); drag = Drag.Handle; handleIndex = h; canvas.Capture = true; return; }
      if (selected != null && selected.Hit(p, Dpi.S(5) / zoom)) {
        preDrag = Snapshot(); drag = Drag.Move; lastPt = p; canvas.Capture = true; return;
      }

      if (tool == Tool.Select) {
        var s = ShapeAt(p);
        Select(s);
        if (s != null) { preDrag = Snapshot(); drag = Drag.Move; lastPt = p; canvas.Capture = true; }
        return;
      }

      // Starting any new drawing drops the selection first.
      Select(null);
      switch (tool) {
        case Tool.Text: {
          // Text is placed on the click itself, with no drag; a cancelled or empty prompt adds
          // nothing.
          string txt = TextPrompt.Ask(this, "Add text", "");
          if (string.IsNullOrEmpty(txt)) return;
          Commit(new TextShape { Color = color, Width = stroke, P = p, Text = txt, Size = textSize, Style = textStyle });
          return;
        }
        case Tool.Step: {
          // The new number is the count of step shapes already present plus one.
          int n = shapes.OfType<StepShape>().Count() + 1;
          Commit(new StepShape { Color = color, Width = stroke, P = p, N = n, Size = textSize });
          return;
        }
        case Tool.Pen: case Tool.Marker: {
          var fs = new FreeShape { Color = color, Width = stroke, Marker = tool == Tool.Marker };
          fs.Points.Add(p);
          current = fs;
          break;
        }
        default:
          dragStart = p;
          // Starts as a zero-size shape; CanvasMove replaces it with a new shape on each move.
          current = MakeDragShape(p, p);
          break;
      }
      drag = Drag.Draw;
      // Mouse capture keeps move and up events arriving even when the pointer leaves the canvas.
      canvas.Capture = true;
      canvas.Invalidate();
    }

    /// <summary>
    /// Crop is the default case; Select never gets here because CanvasDown returns early for it.
    /// </summary>
    Shape MakeDragShape(PointF a, PointF b) {
      switch (tool) {
        case Tool.Line:    return new LineShape { Color = color, Width = stroke, A = a, B = b };
        case Tool.Arrow:   return new LineShape { Color = color, Width = stroke, A = a, B = b, Arrow = true };
        case Tool.Rect:    return new RectShape { Color = color, Width = stroke, A = a, B = b };
        case Tool.Ellipse: return new RectShape { Color = color, Width = stroke, A = a, B = b, Ellipse = true };
        case Tool.Redact:  return new RectShape { Color = color, Width = stroke, A = a, B = b, Filled = true };
        case Tool.Pixelate:return new PixelateShape { Color = color, Width = stroke, A = a, B = b };
        case Tool.Spotlight: return new SpotlightShape { Color = color, Width = stroke, A = a, B = b };
        case Tool.Callout:return new CalloutShape { Color = color, Width = stroke, A = a, B = b, Size = textSize };
        case Tool.Loupe:   return new LoupeShape { Color = color, Width = stroke, A = a, B = b };
        case Tool.Stamp:   return new StampShape { Kind = stampKind, A = a, B = b };
        case Tool.Sticker: return new StickerShape { Emoji = stickerEmoji, A = a, B = b };
        default:           return new CropShape { A = a, B = b };
      }
    }

    Cursor CursorForHandle(int i) {
      // Box shapes' first eight handles cycle through the cursors by i % 4: 0 and 4 get NW-SE, 1
      // and 5 N-S, 2 and 6 NE-SW, 3 and 7 W-E. Any other handle, or any non-box shape, gets a
      // hand.
      if (!(selected is BoxShape) || i > 7) return Cursors.Hand;
      switch (i % 4) {
        case 0: return Cursors.SizeNWSE;
        case 1: return Cursors.SizeNS;
        case 2: return Cursors.SizeNESW;
        default: return Cursors.SizeWE;
      }
    }

    void CanvasMove(object sender, MouseEventArgs e) {
      var p = ToImage(e.Location);
      lblPos.Text = (int)p.X + ", " + (int)p.Y + " px";
      bool shift = (ModifierKeys & Keys.Shift) != 0;

      switch (drag) {
        case Drag.Pan: {
          var now = Cursor.Position;
          // Uses the screen cursor delta from the start of the pan; starting at scroll (100, 0)
          // and moving the mouse 30 pixels right scrolls to (70, 0).
          host.AutoScrollPosition = new Point(panScroll.X - (now.X - panMouse.X), panScroll.Y - (now.Y - panMouse.Y));
          host.Invalidate();
          return;
        }
        case Drag.Handle:
          selected.SetHandle(handleIndex, p, shift);
          moved = true;
          if (selected is SpotlightShape) compositeDirty = true;
          canvas.Invalidate();
          return;
        case Drag.Move:
          // Moves by the change since the last event, then makes this point the new reference.
          selected.Move(p.X - lastPt.X, p.Y - lastPt.Y);
          lastPt = p;
          moved = true;
          if (selected is SpotlightShape) compositeDirty = true;
          canvas.Invalidate();
          return;
        case Drag.Draw:
          if (current == null) return;
          {
            var free = current as FreeShape;
            if (free != null) {
              var last = free.Points[free.Points.Count - 1];
              // A point is added only after moving at least one screen pixel (1/zoom image pixels,
              // 0.25 at zoom 4), which keeps the stroke from filling with duplicates.
              if (Math.Abs(last.X - p.X) + Math.Abs(last.Y - p.Y) >= 1f / zoom) free.Points.Add(p);
            } else {
              // Box shapes get the equal-sides constraint and lines the 45° snap. The magnifier is
              // always constrained, so it stays circular even without Shift.
              bool square = tool != Tool.Arrow && tool != Tool.Line;
              bool alwaysConstrained = tool == Tool.Loupe;
              current = MakeDragShape(dragStart, (shift || alwaysConstrained) ? Constrain(dragStart, p, square) : p);
            }
          }
          canvas.Invalidate();
          return;
        default:
          // Idle hover: the cursor shows what a press would do here: resize, move, select or draw.
          int h = HandleAt(e.Location);
          if (h >= 0) { canvas.Cursor = CursorForHandle(h); return; }
          if (selected != null && selected.Hit(p, Dpi.S(5) / zoom)) { canvas.Cursor = Cursors.SizeAll; return; }
          if (tool == Tool.Select) { canvas.Cursor = ShapeAt(p) != null ? Cursors.SizeAll : Cursors.Default; return; }
          canvas.Cursor = tool == Tool.Text ? Cursors.IBeam : Cursors.Cross;
          return;
      }
    }

    void CanvasUp(object sender, MouseEventArgs e) {
      var wasDrag = drag;
      drag = Drag.None;
      canvas.Capture = false;

      // SetTool with the same tool puts back its cursor after the pan cursor.
      if (wasDrag == Drag.Pan) { SetTool(tool); return; }
      if (wasDrag == Drag.Move || wasDrag == Drag.Handle) {
        // preDrag holds the state from mouse down, so undo returns the shape to where it was
        // before the whole drag.
        if (moved) { undo.Push(preDrag); redo.Clear(); MarkModified(); }
        canvas.Invalidate();
        return;
      }
      if (wasDrag != Drag.Draw) return;

      var s = current;
      current = null;
      var box = s as BoxShape;

      if (s is CropShape) {
        // Cropping applies straight away and bakes in all annotations.
        DoCrop(((CropShape)s).Box);
      } else if (s is FreeShape) {
        Commit(s);
      } else if (s is LineShape) {
        var l = (LineShape)s;
        // A line must span more than 2 image pixels on at least one axis; shorter ones are treated
        // as clicks and discarded.
        if (Math.Abs(l.A.X - l.B.X) > 2 || Math.Abs(l.A.Y - l.B.Y) > 2) Commit(s);
      } else if (box != null) {
        // Boxes under 4 × 4 pixels count as clicks. Stamps, stickers and magnifiers get a default
        // size centred on the click; other box shapes are dropped.
        bool tiny = box.Box.Width < 4 && box.Box.Height < 4;
        if (s is StampShape && tiny) {
          // At text size 28 a stamp is 47.6 square; badge stamps are 2.3 times as wide and 0.9
          // times as tall, about 109.5 × 42.8.
          float sz = textSize * 1.7f;
          float w = StampShape.IsBadge(stampKind) ? sz * 2.3f : sz;
          float ht = StampShape.IsBadge(stampKind) ? sz * 0.9f : sz;
          box.A = new PointF(dragStart.X - w / 2, dragStart.Y - ht / 2);
          box.B = new PointF(dragStart.X + w / 2, dragStart.Y + ht / 2);
          tiny = false;
        } else if (s is StickerShape && tiny) {
          // At text size 28 a clicked sticker is about 72.8 pixels square.
          float sz = textSize * 2.6f;
          box.A = new PointF(dragStart.X - sz / 2, dragStart.Y - sz / 2);
          box.B = new PointF(dragStart.X + sz / 2, dragStart.Y + sz / 2);
          ((StickerShape)s).Rotation = StickerSets.Tilt();    // a little tilt, like stickers are
          tiny = false;
        } else if (s is LoupeShape && tiny) {   // a click drops a sensible-sized loupe
          // A clicked magnifier is a 160-pixel square centred on the click.
          float size = 80;
          box.A = new PointF(dragStart.X - size, dragStart.Y - size);
          box.B = new PointF(dragStart.X + size, dragStart.Y + size);
          tiny = false;
        }
        if (!tiny && s is CalloutShape) {
          var c = (CalloutShape)s;
          // A small bubble grows to at least 9 × textSize by 2.6 × textSize, 252 × 72.8 at size
          // 28.
          if (c.Box.Width < 40 || c.Box.Height < 24)    // a tiny drag becomes a comfortably-sized bubble
            c.B = new PointF(c.A.X + Math.Max(c.Box.Width, textSize * 9), c.A.Y + Math.Max(c.Box.Height, textSize * 2.6f));
          // The tail starts 20% across the bubble and 1.8 × textSize below its bottom edge.
          c.Tail = new PointF(c.Box.X + c.Box.Width * 0.2f, c.Box.Bottom + textSize * 1.8f);
          c.Text = TextPrompt.Ask(this, "Callout text", "");
          // Cancelling or leaving the text empty discards the bubble.
          if (string.IsNullOrEmpty(c.Text)) tiny = true;
        }
        if (!tiny) Commit(s);
      }
      canvas.Invalidate();
    }

    void CanvasDoubleClick(object sender, MouseEventArgs e) {
      var t = selected as TextShape;
      var c = selected as CalloutShape;
      // The first click of the double-click has already selected the shape through CanvasDown;
      // only text and callouts respond.
      if (t == null && c == null) return;
      string text = TextPrompt.Ask(this, "Edit text", t != null ? t.Text : c.Text);
      // A cancelled or empty prompt keeps the old text.
      if (string.IsNullOrEmpty(text)) return;
      EditSelected(s => { if (t != null) t.Text = text; else c.Text = text; });
    }

    void CanvasWheel(object sender, MouseEventArgs e) {
      if ((ModifierKeys & Keys.Control) == 0) return;
      var ha = e as HandledMouseEventArgs;
      if (ha != null) ha.Handled = true;          // don't let the panel scroll as well
      // Each wheel notch zooms by 1.2 around the pointer, whatever the size of the delta.
      ZoomAt(zoom * (e.Delta > 0 ? 1.2f : 1 / 1.2f), e.Location);
    }

    void Nudge(float dx, float dy) {
      // Each nudge is its own undo entry.
      EditSelected(s => s.Move(dx, dy));
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData) {
      // keyData includes modifiers, so the Ctrl combinations here and the bare letters below never
      // match each other.
      if (keyData == (Keys.Control | Keys.Z)) { Undo(); return true; }
      if (keyData == (Keys.Control | Keys.Y) || keyData == (Keys.Control | Keys.Shift | Keys.Z)) { Redo(); return true; }
      if (keyData == (Keys.Control | Keys.C)) { CopyOut(); return true; }
      if (keyData == (Keys.Control | Keys.S)) { QuickSave(); return true; }
      if (keyData == (Keys.Control | Keys.Shift | Keys.S)) { SaveAs(); return true; }
      if (keyData == (Keys.Control | Keys.P)) { if (Ready()) app.Pin(Flatten()); return true; }
      if (keyData == (Keys.Control | Keys.V)) { PasteImage(); return true; }
      if (keyData == (Keys.Control | Keys.O)) { OpenImage(); return true; }
      if (keyData == (Keys.Control | Keys.D0) || keyData == (Keys.Control | Keys.NumPad0)) { SetFit(); return true; }
      if (keyData == (Keys.Control | Keys.D1) || keyData == (Keys.Control | Keys.NumPad1)) { SetZoom(1); return true; }
      if (keyData == (Keys.Control | Keys.Add) || keyData == (Keys.Control | Keys.Oemplus)) { SetZoom(zoom * 1.25f); return true; }
      if (keyData == (Keys.Control | Keys.Subtract) || keyData == (Keys.Control | Keys.OemMinus)) { SetZoom(zoom / 1.25f); return true; }

      // Delete and Backspace are consumed only when something is selected; otherwise they fall
      // through to the shortcut checks and the base handler.
      if (keyData == Keys.Delete || keyData == Keys.Back) {
        if (selected != null) {
          var s = selected;
          undo.Push(Snapshot()); redo.Clear();
          shapes.Remove(s);
          Select(null);
          MarkModified();
          return true;
        }
      }
      // Escape works in stages: cancel the shape being drawn, else clear the selection (ending a
      // move or resize of it as the mouse-up would), else close the window.
      if (keyData == Keys.Escape) {
        if (drag == Drag.Draw) {
          drag = Drag.None; current = null; canvas.Capture = false; canvas.Invalidate();
        } else if (selected != null) {
          if (drag == Drag.Move || drag == Drag.Handle) CanvasUp(canvas, null);
          Select(null);
        }
        else Close();
        return true;
      }

      // Arrow keys move the selection 1 image pixel, or 10 with Shift, and only when no drag is in
      // progress.
      if (selected != null && drag == Drag.None) {                    // arrow keys nudge the selection
        float step = (keyData & Keys.Shift) != 0 ? 10 : 1;
        switch (keyData & Keys.KeyCode) {
          case Keys.Left:  Nudge(-step, 0); return true;
          case Keys.Right: Nudge(step, 0); return true;
          case Keys.Up:    Nudge(0, -step); return true;
          case Keys.Down:  Nudge(0, step); return true;
        }
      }

      // tool shortcuts
      switch (keyData) {
        case Keys.V: SetTool(Tool.Select); return true;
        case Keys.A: SetTool(Tool.Arrow); return true;
        case Keys.R: SetTool(Tool.Rect); return true;
        case Keys.E: SetTool(Tool.Ellipse); return true;
        case Keys.L: SetTool(Tool.Line); return true;
        case Keys.P: SetTool(Tool.Pen); return true;
        case Keys.H: SetTool(Tool.Marker); return true;
        case Keys.T: SetTool(Tool.Text); return true;
        case Keys.Q: SetTool(Tool.Callout); return true;
        case Keys.N: SetTool(Tool.Step); return true;
        case Keys.K: SetTool(Tool.Stamp); return true;
        case Keys.S: SetTool(Tool.Sticker); return true;
        case Keys.B: SetTool(Tool.Pixelate); return true;
        case Keys.X: SetTool(Tool.Redact); return true;
        case Keys.F: SetTool(Tool.Spotlight); return true;
        case Keys.M: SetTool(Tool.Loupe); return true;
        case Keys.C: SetTool(Tool.Crop); return true;
      }
      return base.ProcessCmdKey(ref msg, keyData);
    }

    // ---------------- history ----------------

    EditState Snapshot() { return new EditState { Base = baseImg, Shapes = shapes.Select(s => s.Clone()).ToList() }; }

    void Restore(EditState s) {
      // Detects a size change, for example undoing a crop, which needs a new fit and layout.
      bool resized = s.Base.Size != baseImg.Size;
      baseImg = s.Base;
      // Clones again so the stored state can be reused if the user redoes and undoes once more.
      shapes = s.Shapes.Select(x => x.Clone()).ToList();
      selected = null;
      compositeDirty = true;
      MarkModified();
      if (resized) { if (fitMode) ComputeFit(); LayoutCanvas(); }
      canvas.Invalidate();
    }

    void Commit(Shape s) {
      undo.Push(Snapshot()); redo.Clear();
      shapes.Add(s);
      // Selecting the new shape makes it the live shape, so the composite is rebuilt without it
      // and it can be adjusted at once.
      Select(s);
      MarkModified();
      if (s is StickerShape) Fun.Record("sticker");
    }

    void AddBlurs(List<RectangleF> rects, string what) {
      if (rects.Count == 0) { Flash("No " + what + " found to blur"); return; }
      undo.Push(Snapshot()); redo.Clear();
      foreach (var r in rects) {
        // Each box is padded by 3 pixels on every side: (10, 10, 50, 20) becomes (7, 7, 56, 26).
        // All boxes share one undo entry.
        var pad = RectangleF.Inflate(r, 3, 3);
        shapes.Add(new PixelateShape { Color = color, Width = Math.Max(2, stroke), A = pad.Location, B = new PointF(pad.Right, pad.Bottom) });
      }
      Select(null);
      MarkModified();
      Flash("Blurred " + rects.Count + " " + what + (rects.Count == 1 ? "" : "s") + " — select one and press Delete to undo it");
    }

    void RunOcr(bool baseOnly, Action<OcrOutput> then) {
      Flash("Reading text…");
      Cursor = Cursors.WaitCursor;
      // baseOnly reads the raw pixels; otherwise the flattened image, annotations included, is
      // read.
      var img = baseOnly ? ImageUtil.Copy(baseImg) : Flatten();
      try {
        TextRecognizer.Recognize(img, this, (r, ex) => {
          Cursor = Cursors.Default;
          if (ex != null) { Flash(TextRecognizer.FriendlyError(ex)); return; }
          then(r);
        });
      } finally { img.Dispose(); }
    }

    void Beautify() {
      if (!Ready()) return;
      using (var flat = Flatten()) {
        // The mockup is built from the flattened image, and a null result means it was cancelled.
        var result = MockupForm.Run(this, app, flat, savedPath != null ? Path.GetFileNameWithoutExtension(savedPath) : "Valroria");
        if (result == null) return;
        undo.Push(Snapshot()); redo.Clear();
        // The mockup replaces the base image and clears the shapes, since they are already baked
        // in; one undo entry brings back the annotated original.
        baseImg = result;
        shapes = new List<Shape>();
        selected = null;
        compositeDirty = true;
        MarkModified();
        ComputeFit();
        LayoutCanvas();
      }
    }

    void DoCrop(RectangleF rf) {
      // The rounded crop box is clipped to the image, and anything smaller than 3 pixels on either
      // side is ignored.
      var r = Rectangle.Intersect(Rectangle.Round(rf), new Rectangle(0, 0, baseImg.Width, baseImg.Height));
      if (r.Width < 3 || r.Height < 3) return;
      var flat = Flatten();
      undo.Push(Snapshot()); redo.Clear();
      // Crops the flattened image, so the annotations become pixels and the shape list is cleared.
      baseImg = ImageUtil.Crop(flat, r);
      flat.Dispose();
      shapes = new List<Shape>();
      selected = null;
      compositeDirty = true;
      MarkModified();
      ComputeFit();
      LayoutCanvas();
    }

    void Undo() {
      // Ignored during a drag, since the drag still refers to the current selection and to
      // preDrag. The current state goes onto the opposite stack first, so Undo and Redo reverse
      // each other.
      if (drag != Drag.None || undo.Count == 0) return;
      redo.Push(Snapshot());
      Restore(undo.Pop());
    }

    void Redo() {
      if (drag != Drag.None || redo.Count == 0) return;
      undo.Push(Snapshot());
      Restore(redo.Pop());
    }

    void MarkModified() {
      dirtySave = dirtyCopy = true;
      UpdateUi();
    }

    void UpdateUi() {
      btnUndo.Enabled = undo.Count > 0;
      btnRedo.Enabled = redo.Count > 0;
      btnZoom.Text = Math.Round(zoom * 100) + "%";
      btnStroke.Text = (int)stroke + " px";
      btnText.Text = (int)textSize + " px";
      // While a flash message is showing, the title is left for the timer to restore.
      if (!flashTimer.Enabled) bar.Title = TitleText();
      lblSize.Text = baseImg.Width + " × " + baseImg.Height + " px";
      Text = "Valroria Editor" + (dirtySave ? " • edited" : "");
      bar.Invalidate();
      props.Invalidate();
    }

    void Flash(string msg) {
      lblInfo.Text = msg;
      bar.Title = msg;
      // Restarting the timer gives the newest message the full 2.8 seconds.
      flashTimer.Stop();
      flashTimer.Start();
    }

    // ---------------- output ----------------

    Bitmap Flatten() {
      // A new bitmap at full image size that keeps the source resolution; the caller owns it and
      // must dispose it.
      var bmp = new Bitmap(baseImg.Width, baseImg.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
      if (baseImg.HorizontalResolution > 0) bmp.SetResolution(baseImg.HorizontalResolution, baseImg.VerticalResolution);
      using (var g = Graphics.FromImage(bmp)) Render(g, null);
      return bmp;
    }

    void CopyOut() {
      if (!Ready()) return;
      bool copied;
      using (var flat = Flatten()) Flash((copied = ImageUtil.CopyToClipboard(flat)) ? "Copied to clipboard" : "The clipboard is busy — try again");
      // Clearing dirtyCopy after a copy that worked stops the close handler from copying the image
      // again.
      if (copied) dirtyCopy = false;
    }

    void QuickSave() {
      if (!Ready()) return;
      // The first quick save takes a new path from the app; later quick saves overwrite that same
      // file.
      if (savedPath == null) savedPath = app.NextSavePath();
      if (SaveTo(savedPath)) Flash("Saved to " + savedPath);
    }

    void SaveAs() {
      if (!Ready()) return;
      string path = app.AskSavePath(this);
      if (path == null) return;
      // savedPath changes only when the save succeeds.
      if (SaveTo(path)) { savedPath = path; Flash("Saved to " + path); }
    }

    bool SaveTo(string path) {
      try {
        // Saving clears only dirtySave; errors are shown and reported through a false return.
        using (var flat = Flatten()) app.SaveImage(flat, path);
        dirtySave = false;
        UpdateUi();
        return true;
      } catch (Exception ex) {
        MessageBox.Show(this, "Could not save:\n" + ex.Message, "Valroria", MessageBoxButtons.OK, MessageBoxIcon.Error);
        return false;
      }
    }

    protected override void OnFormClosing(FormClosingEventArgs e) {
      // Anything unsaved is still worth keeping — record it as the last capture / history entry.
      if (dirtySave || dirtyCopy) {
        // Closing is never cancelled. Unsaved work is written to an existing path, copied if the
        // setting asks, and always handed to the app's last capture and history.
        var flat = Flatten();
        if (dirtySave && savedPath != null) { try { app.SaveImage(flat, savedPath); } catch { } }
        if (dirtyCopy && app.Settings.CopyToClipboard) ImageUtil.CopyToClipboard(flat);
        app.SetLast(flat, savedPath);
        app.History.Update(historyId, flat, savedPath);
      }
      // Records an edit when any annotations remain or any undo history exists.
      if (shapes.Count > 0 || undo.Count > 0) Fun.Record("edit");
      base.OnFormClosing(e);
    }

    protected override void Dispose(bool disposing) {
      if (disposing) {
        // Unsubscribing from the static event stops it from keeping this form alive and from
        // calling ApplyTheme on disposed controls.
        Theme.Changed -= ApplyTheme;
        flashTimer.Dispose();
        if (composite != null) composite.Dispose();
        if (display != null) display.Dispose();
      }
      base.Dispose(disposing);
    }
  }
}
