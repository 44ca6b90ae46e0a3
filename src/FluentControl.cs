/*
 * Supplies the shared base for owner-drawn controls. It turns on double-buffered user painting and
 * gives each control a hover Spring and a press Spring, both handed Redraw. It also keeps font and
 * paint in step with Theme.Changed. Mouse handlers set the Hovered and Down flags and aim the
 * springs at 1 or 0. Derived painters then read H and PressScale, shrink shapes with ScaleAbout
 * and finish with DrawFocus. The theme subscription made in the constructor is dropped again in
 * Dispose.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
namespace Valroria {
  // Base for owner-drawn controls: pointer-only feedback (hover + press springs
  // smoothing 0-1), follows Theme.Changed.
  internal abstract class FluentControl : Control {
    protected FluentControl() {
      // AllPaintingInWmPaint with OptimizedDoubleBuffer sends all drawing through one buffered
      // paint, so the frequent invalidations from the springs don't flicker. ResizeRedraw repaints
      // the whole surface on every resize.
      SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
               ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
      Font = Theme.UI(10f);
      Margin = Padding.Empty;
      Theme.Changed += ThemeChangedHandler;
      HoverT = new Spring(0f, Redraw, 0.30f, 0.55f);
      PressT = new Spring(0f, Redraw, 0.30f, 0.50f);
    }
    /// <summary>
    /// The guard makes a spring callback that arrives before the handle exists, or after disposal,
    /// do nothing.
    /// </summary>
    private void Redraw() { if (!IsDisposed && IsHandleCreated) Invalidate(); }
    protected bool Hovered, Down;
    protected readonly Spring HoverT, PressT;
    // hover amount, clamped to 0-1
    protected float H { get { return Anim.Clamp01(HoverT.Value); } }
    /// <summary>
    /// With depth 0.04 and PressT at 1 this gives 0.96, and at rest (value 0) it gives 1, so depth
    /// is the fraction a fully pressed shape shrinks by.
    /// </summary>
    protected float PressScale(float depth) { return 1f - depth * PressT.Value; }
    /// <summary>
    /// Scales around the centre, for example r=(10,10,100,40) with s=0.96 gives (12,10.8,96,38.4),
    /// whose centre stays at (60,30).
    /// </summary>
    protected static RectangleF ScaleAbout(RectangleF r, float s) {
      float w = r.Width * s, h = r.Height * s;
      return new RectangleF(r.X + (r.Width - w) / 2f, r.Y + (r.Height - h) / 2f, w, h);
    }
    private void ThemeChangedHandler() {
      // Events arriving after disposal are ignored; the font is refreshed before OnThemeChanged so
      // overrides already see the new font.
      if (IsDisposed) return;
      RefreshFont();
      OnThemeChanged();
    }
    // Re-pick the theme's font at the same size, keeping bold or semibold labels
    // semibold.
    private void RefreshFont() {
      Font cur = Font;
      // A label counts as semibold if it is bold or its family name contains "Semi" in any case,
      // so a bold 10pt font becomes Theme.Semibold(10).
      bool semibold = cur.Bold || cur.Name.IndexOf("Semi", StringComparison.OrdinalIgnoreCase) >= 0;
      Font next = semibold ? Theme.Semibold(cur.SizeInPoints) : Theme.UI(cur.SizeInPoints);
      // Font is reassigned only when family or style actually differ, so an unchanged theme causes
      // no font change on the control.
      if (next.Name != cur.Name || next.Style != cur.Style) Font = next;
    }
    /// <summary>
    /// Overrides that skip base must invalidate themselves, or the control keeps the old theme's
    /// look until its next repaint.
    /// </summary>
    protected virtual void OnThemeChanged() { Invalidate(); }
    // Height this control wants when stacked full-width inside a layout
    public virtual int StackHeight(int width) { return Height; }
    protected static int S(int v) { return Dpi.S(v); }
    // Pointer-only feedback: hover springs, press springs, click is the release.
    protected override void OnMouseEnter(EventArgs e) { Hovered = true; HoverT.To(1f); Invalidate(); base.OnMouseEnter(e); }
    /// <summary>
    /// Leaving also clears Down and relaxes the press spring, so a press dragged off the control no
    /// longer shows as pressed.
    /// </summary>
    protected override void OnMouseLeave(EventArgs e) { Hovered = false; Down = false; HoverT.To(0f); PressT.To(0f); Invalidate(); base.OnMouseLeave(e); }
    protected override void OnMouseDown(MouseEventArgs e) {
      // Only the left button starts the pressed look; other buttons go straight to base.
      if (e.Button == MouseButtons.Left) { Down = true; PressT.To(1f); Invalidate(); } base.OnMouseDown(e);
    }
    protected override void OnMouseUp(MouseEventArgs e) {
      // Release runs for any button, and click handling stays with the base Control.
      Down = false; PressT.To(0f); PressT.Kick(-0.06f); Invalidate();
      base.OnMouseUp(e);
    }
    protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }
    protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
    protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }
    // Focus ring, drawn only while focused and focus cues are shown.
    protected void DrawFocus(Graphics g) {
      // The 1px inset and Width-3/Height-3 keep the 1.6px stroke inside the client area.
      if (Focused && ShowFocusCues) Theme.DrawRound(g, new RectangleF(1f, 1f, Width - 3, Height - 3), S(6), Theme.Accent, 1.6f);
    }
    protected override void Dispose(bool disposing) {
      // Unsubscribes only on explicit disposal, the path where the static theme event would
      // otherwise keep calling this instance.
      if (disposing) Theme.Changed -= ThemeChangedHandler;
      base.Dispose(disposing);
    }
  }
}
