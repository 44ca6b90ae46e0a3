/*
 * Shows two topmost windows that never take focus around a screen recording, both excluded from
 * capture so they never appear in the frames. RecordFrame is a borderless window inflated past the
 * recorded rectangle. Its magenta interior is keyed transparent, leaving only a red outline.
 * RecordBar sits next to that rectangle and repaints a blinking dot and the elapsed time, read
 * from its Recorder, four times a second. It forwards its two buttons as StopClicked and
 * CancelClicked for the owner to handle.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Valroria;

class RecordFrame : Form
{
    /// <summary>
    /// Border thickness in scaled pixels. The window grows by this on every side, so the outline
    /// lies just outside the captured rectangle rather than over it.
    /// </summary>
    readonly int t = Dpi.S(3);
    public RecordFrame(Rectangle r)
    {
        FormBorderStyle = FormBorderStyle.None; ShowInTaskbar = false; TopMost = true;
        StartPosition = FormStartPosition.Manual;
        BackColor = Color.Magenta; TransparencyKey = Color.Magenta;
        Bounds = Rectangle.Inflate(r, t, t);
    }
    protected override bool ShowWithoutActivation => true;
    protected override CreateParams CreateParams
    { get { var p = base.CreateParams; p.ExStyle |= 0x08000000 | 0x80 | 0x20 | 0x08; return p; } } // no activate, toolwindow, transparent, topmost
    protected override void OnHandleCreated(EventArgs e)
    { base.OnHandleCreated(e); ScreenCapture.ExcludeFromCapture(Handle); }
    /// <summary>
    /// Paints only four strips of width t along the edges. Everything else keeps the magenta
    /// background, which the transparency key makes invisible.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e)
    {
        using var br = new SolidBrush(Color.FromArgb(232, 17, 35));
        var g = e.Graphics;
        g.FillRectangle(br, 0, 0, Width, t); g.FillRectangle(br, 0, Height - t, Width, t);
        g.FillRectangle(br, 0, 0, t, Height); g.FillRectangle(br, Width - t, 0, t, Height);
    }
}

class RecordBar : Form
{
    public event Action? StopClicked, CancelClicked;
    readonly Recorder rec;
    readonly Timer timer = new() { Interval = 250 };
    bool blink;

    public RecordBar(Recorder rec)
    {
        this.rec = rec;
        FormBorderStyle = FormBorderStyle.None; ShowInTaskbar = false; TopMost = true;
        StartPosition = FormStartPosition.Manual;
        BackColor = Theme.Flyout; Font = Theme.UI(10); DoubleBuffered = true;
        ClientSize = new Size(Dpi.S(290), Dpi.S(48));

        var stop = new FluentButton("Stop", "\uE71A", ButtonKind.Accent)
        { Bounds = new Rectangle(Dpi.S(120), Dpi.S(8), Dpi.S(100), Dpi.S(32)) };
        stop.Click += (_, _) => StopClicked?.Invoke();
        var cancel = new FluentButton("", "\uE74D", ButtonKind.Subtle)
        { Bounds = new Rectangle(Dpi.S(228), Dpi.S(8), Dpi.S(52), Dpi.S(32)) };
        new ToolTip().SetToolTip(cancel, "Discard recording");
        cancel.Click += (_, _) => CancelClicked?.Invoke();
        Controls.Add(stop); Controls.Add(cancel);

        // Each tick flips the dot and invalidates only the left strip holding the dot and time.
        // That strip ends before the Stop button at 120 scaled pixels, so the buttons are not
        // repainted.
        timer.Tick += (_, _) => { blink = !blink; Invalidate(new Rectangle(0, 0, Dpi.S(118), Height)); };

        // Docked below the region, else above it, else in the screen's top-right corner.
        var r = rec.Rect;
        var wa = Screen.FromRectangle(r).WorkingArea;
        // Centres the bar horizontally on the region, then clamps it into the working area. For
        // example, a region touching the screen's right edge pushes x to wa.Right - Width.
        int x = Math.Max(wa.Left, Math.Min(wa.Right - Width, r.X + r.Width / 2 - Width / 2));
        var below = new Point(x, r.Bottom + Dpi.S(10));
        var above = new Point(x, r.Top - Height - Dpi.S(10));
        Location = below.Y + Height <= wa.Bottom ? below
                : above.Y >= wa.Top ? above
                : new Point(wa.Right - Width - Dpi.S(12), wa.Top + Dpi.S(12));
    }
    protected override bool ShowWithoutActivation => true;
    protected override CreateParams CreateParams
    { get { var p = base.CreateParams; p.ExStyle |= 0x80 | 0x08; return p; }
      // WS_EX_TOOLWINDOW | WS_EX_TOPMOST
    }
    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        Theme.RoundCorners(Handle, false);
        ScreenCapture.ExcludeFromCapture(Handle);
    }
    /// <summary>
    /// The timer starts only once the bar is visible, and it is disposed with the form.
    /// </summary>
    protected override void OnShown(EventArgs e) { base.OnShown(e); timer.Start(); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(BackColor);
        if (!Theme.IsWin11)
            using (var p = new Pen(Theme.ControlStroke)) g.DrawRectangle(p, 0, 0, Width - 1, Height - 1);
        const int pad = 16;
        float dotSize = Dpi.S(12);
        // Full red when blink is set, otherwise the same red at alpha 120, which gives the pulse.
        Theme.FillRound(g, new RectangleF(Dpi.S(pad), (Height - dotSize) / 2, dotSize, dotSize), dotSize / 2,
            blink ? Color.FromArgb(232, 17, 35) : Color.FromArgb(120, 232, 17, 35));
        var t = rec.Elapsed;
        // Minutes come from TotalMinutes, so past an hour the label keeps counting, for example
        // 75:03, instead of wrapping.
        string label = ((int)t.TotalMinutes).ToString("00") + ":" + t.Seconds.ToString("00");
        TextRenderer.DrawText(g, label, Theme.Semibold(11), new Rectangle(Dpi.S(36), 0, Dpi.S(80), Height), Theme.Text,
            TextFormatFlags.VerticalCenter);
    }
    protected override void Dispose(bool disposing) { if (disposing) timer.Dispose(); base.Dispose(disposing); }
}
