/*
 * Five owner-drawn input controls built on FluentControl: an on/off switch, a framed text box, a
 * drop-down picker, an integer slider and a text label. Each one clears to BackColor in OnPaint
 * and redraws its rounded shapes through Theme helpers, mixing in the hover weight H and the press
 * progress PressT. Value properties clamp or compare the new value first, then store it, retarget
 * any Spring, repaint, and raise their change event only when the value really changed. The text
 * box hosts a borderless TextBox child and paints the frame around it. The label reports a wrapped
 * height through StackHeight.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Valroria
{
	internal class ToggleSwitch : FluentControl
	{
		/// <summary>
		/// The knob spring starts at the resting position for the initial state (1 on, 0 off). Its
		/// callback repaints only while the control is not disposed.
		/// </summary>
		public ToggleSwitch(bool initial)
		{
			// Selectable plus TabStop let the switch take keyboard focus, which the Space key
			// handling and the focus ring both depend on.
			SetStyle(ControlStyles.StandardClick | ControlStyles.Selectable, true);
			TabStop = true;
			on = initial;
			knob = new Spring(initial ? 1 : 0, delegate
			{
				if (!IsDisposed)
				{
					Invalidate();
				}
			}, 0.22f, 0.55f);
			Size = new Size(S(44), S(32));
		}

		public bool Checked
		{
			get
			{
				return on;
			}
			set
			{
				// Assigning the current value returns early, so it neither retargets the spring
				// nor raises CheckedChanged.
				if (on == value)
				{
					return;
				}
				on = value;
				knob.To(on ? 1 : 0);
				Invalidate();
				// The handler is copied to a local before the null check, so an unsubscribe
				// between the check and the call cannot leave a null delegate to invoke.
				EventHandler eventHandler = CheckedChanged;
				if (eventHandler == null)
				{
					return;
				}
				eventHandler(this, EventArgs.Empty);
			}
		}

		public event EventHandler CheckedChanged;

		protected override void OnClick(EventArgs e)
		{
			Focus();
			// Toggling goes through Checked, so a click also animates and raises CheckedChanged.
			Checked = !Checked;
			base.OnClick(e);
		}

		protected override void OnKeyUp(KeyEventArgs e)
		{
			if (e.KeyCode == Keys.Space)
			{
				// Space toggles on key release, so a held key produces one toggle when it is let
				// go.
				Checked = !Checked;
			}
			base.OnKeyUp(e);
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			Graphics graphics = e.Graphics;
			graphics.Clear(BackColor);
			graphics.SmoothingMode = SmoothingMode.AntiAlias;
			int trackW = S(36);
			int trackH = S(20);
			// The track is a trackW×trackH pill aligned to the right edge with an S(2) margin and
			// centred vertically.
			RectangleF track = new RectangleF(Width - trackW - S(2), (Height - trackH) / 2f, trackW, trackH);
			Color offColor = Theme.IsDark ? Color.FromArgb(82, 82, 82) : Color.FromArgb(212, 212, 216);
			// The knob position may overshoot to between -0.08 and 1.08 of its travel. The colour
			// uses Clamp01 of it, so at 1.05 the knob sits 5% past the right end while the fill
			// stays fully accented.
			float pos = Math.Max(-0.08f, Math.Min(1.08f, knob.Value));
			float h = H;
			Color onFill = Down ? Theme.AccentPressed : Theme.Blend(Theme.Accent, Theme.AccentHover, h);
			Color offFill = Theme.Blend(offColor, Theme.Blend(offColor, Theme.Text, 0.12f), h);
			// The fill fades from the off grey to the accent as the knob travels. Pressing takes
			// priority over hover for the accent.
			Color fill = Theme.Blend(offFill, onFill, Anim.Clamp01(pos));
			if (!Enabled)
			{
				fill = Theme.Blend(fill, BackColor, 0.5f);
			}
			Theme.FillRound(graphics, track, trackH / 2f, fill);
			float knobH = trackH - S(4);
			// The knob is S(4) shorter than the track and widens by up to S(5) while pressed. With
			// trackH = 20 it is 16×16 at rest and 21×16 when fully pressed.
			float knobW = knobH + S(5) * Anim.Clamp01(PressT.Value);
			float leftX = track.X + trackH / 2f;
			float rightX = track.Right - trackH / 2f;
			// The knob centre moves between the centres of the track's two rounded ends: at 0 it
			// sits in the left cap, at 1 in the right.
			float knobX = leftX + (rightX - leftX) * pos;
			float knobY = track.Y + trackH / 2f;
			RectangleF knobRect = new RectangleF(knobX - knobW / 2f, knobY - knobH / 2f, knobW, knobH);
			// A slightly larger translucent black shape is drawn under the white knob to act as
			// its outline.
			Theme.FillRound(graphics, RectangleF.Inflate(knobRect, 0.5f, 0.5f), knobH / 2f, Color.FromArgb(40, 0, 0, 0));
			Theme.FillRound(graphics, knobRect, knobH / 2f, Color.White);
			if (Focused && ShowFocusCues)
			{
				// The focus ring is inflated by S(3) and its radius grows by the same amount, so
				// it stays concentric with the pill.
				Theme.DrawRound(graphics, RectangleF.Inflate(track, S(3), S(3)), trackH / 2f + S(3), Theme.Text, 1.5f);
			}
		}

		private bool on;

		private readonly Spring knob;
	}

	internal class FluentTextBox : FluentControl
	{
		public FluentTextBox()
			: this(new TextBox())
		{
		}

		/// <summary>
		/// The child is made borderless so only the painted frame shows. Its focus and mouse events
		/// feed UpdateColors, because a pointer over the child is not reported to this control's
		/// own mouse events.
		/// </summary>
		public FluentTextBox(TextBox inner)
		{
			Box = inner;
			Box.BorderStyle = BorderStyle.None;
			Box.Font = Font;
			Controls.Add(Box);
			Box.GotFocus += delegate(object s, EventArgs e)
			{
				UpdateColors();
			};
			Box.LostFocus += delegate(object s, EventArgs e)
			{
				UpdateColors();
			};
			Box.MouseEnter += delegate(object s, EventArgs e)
			{
				Hovered = true;
				UpdateColors();
			};
			Box.MouseLeave += delegate(object s, EventArgs e)
			{
				// On leaving the child, the pointer may still be over this control's padding, so
				// Hovered is recomputed from the cursor position instead of being cleared.
				Hovered = ClientRectangle.Contains(PointToClient(Cursor.Position));
				UpdateColors();
			};
			Size = new Size(S(220), S(32));
			Cursor = Cursors.IBeam;
			UpdateColors();
		}

		/// <summary>
		/// In the light theme the fill is InputFocused when focused, ControlHover when hovered, and
		/// Control otherwise. In the dark theme it is InputFocused in every state, with a 4% text
		/// tint while hovered and not focused.
		/// </summary>
		private Color Fill
		{
			get
			{
				bool focused = Box != null && Box.Focused;
				if (!Theme.IsDark)
				{
					return focused ? Theme.InputFocused : (Hovered ? Theme.ControlHover : Theme.Control);
				}
				if (!focused)
				{
					return Hovered ? Theme.Blend(Theme.InputFocused, Theme.Text, 0.04f) : Theme.InputFocused;
				}
				return Theme.InputFocused;
			}
		}

		/// <summary>
		/// The child paints its own background, so its BackColor is set to the same Fill that
		/// OnPaint draws around it.
		/// </summary>
		private void UpdateColors()
		{
			if (Box == null)
			{
				return;
			}
			Box.BackColor = Fill;
			Box.ForeColor = Theme.Text;
			Invalidate();
		}

		protected override void OnThemeChanged()
		{
			UpdateColors();
		}

		protected override void OnMouseEnter(EventArgs e)
		{
			base.OnMouseEnter(e);
			UpdateColors();
		}

		protected override void OnMouseLeave(EventArgs e)
		{
			base.OnMouseLeave(e);
			UpdateColors();
		}

		protected override void OnMouseDown(MouseEventArgs e)
		{
			base.OnMouseDown(e);
			// A click on the padding around the child moves focus into the child.
			Box.Focus();
		}

		protected override void OnFontChanged(EventArgs e)
		{
			base.OnFontChanged(e);
			if (Box != null)
			{
				Box.Font = Font;
			}
		}

		/// <summary>
		/// Text reads and writes the child's text. It falls back to the base text only while Box is
		/// unassigned.
		/// </summary>
		public override string Text
		{
			get
			{
				if (Box != null)
				{
					return Box.Text;
				}
				return base.Text;
			}
			set
			{
				if (Box == null)
				{
					base.Text = value;
					return;
				}
				Box.Text = value;
			}
		}

		protected override void OnLayout(LayoutEventArgs e)
		{
			base.OnLayout(e);
			if (Box == null)
			{
				return;
			}
			// The child is inset S(10) on each side. A multiline box fills the height minus S(7)
			// at top and bottom. A single-line box keeps its preferred height and is centred:
			// Height 32 with PreferredHeight 20 gives a top of 6.
			int inset = S(10);
			if (Box.Multiline)
			{
				Box.SetBounds(inset, S(7), Width - inset * 2, Height - S(14));
				return;
			}
			int preferredHeight = Box.PreferredHeight;
			Box.SetBounds(inset, (Height - preferredHeight) / 2, Width - inset * 2, preferredHeight);
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			Graphics graphics = e.Graphics;
			graphics.Clear(BackColor);
			graphics.SmoothingMode = SmoothingMode.AntiAlias;
			// The half-pixel inset keeps the 1-pixel stroke on pixel centres. The border is an
			// accent 1.5 pixels wide when focused, TextTertiary when hovered, and ControlStroke
			// otherwise.
			RectangleF frame = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
			bool focused = Box.Focused;
			using (GraphicsPath graphicsPath = Theme.RoundRect(frame, S(6)))
			{
				using (SolidBrush solidBrush = new SolidBrush(Fill))
				{
					graphics.FillPath(solidBrush, graphicsPath);
				}
				using (Pen pen = new Pen(focused ? Theme.Accent : (Hovered ? Theme.TextTertiary : Theme.ControlStroke), focused ? 1.5f : 1f))
				{
					graphics.DrawPath(pen, graphicsPath);
				}
			}
		}

		public readonly TextBox Box;
	}

	internal class FluentComboBox : FluentControl
	{
		public event EventHandler SelectedIndexChanged;

		public FluentComboBox(int width)
		{
			SetStyle(ControlStyles.StandardClick | ControlStyles.Selectable, true);
			TabStop = true;
			Size = new Size(width, S(32));
		}

		public int SelectedIndex
		{
			get
			{
				return selected;
			}
			set
			{
				// There is no range check here. An out-of-range index is stored as given and drawn
				// as empty text.
				if (value == selected)
				{
					return;
				}
				selected = value;
				Invalidate();
				EventHandler eventHandler = SelectedIndexChanged;
				if (eventHandler == null)
				{
					return;
				}
				eventHandler(this, EventArgs.Empty);
			}
		}

		/// <summary>
		/// This sets the selection and repaints without raising SelectedIndexChanged, so callers
		/// can change the index without triggering its handlers.
		/// </summary>
		public void SetIndexSilently(int i)
		{
			selected = i;
			Invalidate();
		}

		protected override bool IsInputKey(Keys keyData)
		{
			// Returning true for Up and Down makes those arrows reach OnKeyDown instead of being
			// taken as dialog navigation keys.
			return keyData == Keys.Up || keyData == Keys.Down || base.IsInputKey(keyData);
		}

		protected override void OnClick(EventArgs e)
		{
			base.OnClick(e);
			Focus();
			ShowMenu();
		}

		protected override void OnKeyDown(KeyEventArgs e)
		{
			// Down stops at the last item and Up at index 0. From the initial -1, Down selects 0
			// while Up does nothing.
			if (e.KeyCode == Keys.Down && selected < Items.Count - 1)
			{
				SelectedIndex = selected + 1;
			}
			else if (e.KeyCode == Keys.Up && selected > 0)
			{
				SelectedIndex = selected - 1;
			}
			else if (e.KeyCode == Keys.Space || e.KeyCode == Keys.F4)
			{
				ShowMenu();
			}
			base.OnKeyDown(e);
		}

		private void ShowMenu()
		{
			ContextMenuStrip m = Menus.Create(false);
			m.MinimumSize = new Size(Width, 0);
			// The loop variable is declared outside the loop and shared by every closure, so each
			// item captures its own idx copy. Without it, every click would select Items.Count.
			int i;
			for (i = 0; i < Items.Count; i++)
			{
				int idx = i;
				ToolStripMenuItem item = new ToolStripMenuItem(Items[i])
				{
					Checked = (i == selected),
					Padding = new Padding(S(10), S(6), S(10), S(6))
				};
				item.Click += delegate(object s, EventArgs e)
				{
					SelectedIndex = idx;
				};
				m.Items.Add(item);
			}
			Menus.Stretch(m, Width);
			m.Closed += delegate(object s, ToolStripDropDownClosedEventArgs e)
			{
				// Disposal is posted with BeginInvoke instead of run inside Closed, so it happens
				// after the menu finishes its closing work. A new menu is built on every open.
				BeginInvoke(new Action(m.Dispose));
			};
			m.Show(this, new Point(0, Height + S(2)));
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			Graphics graphics = e.Graphics;
			graphics.Clear(BackColor);
			// The frame is scaled through ScaleAbout with PressScale(0.02f). Its fill blends
			// Control toward ControlHover by H, then toward ControlPressed by press progress.
			RectangleF rect = ScaleAbout(new RectangleF(1.5f, 1.5f, Width - 3.5f, Height - 3.5f), PressScale(0.02f));
			Theme.FillRound(graphics, rect, S(6), Theme.Blend(Theme.Blend(Theme.Control, Theme.ControlHover, H), Theme.ControlPressed, Anim.Clamp01(PressT.Value)));
			Theme.DrawRound(graphics, rect, S(6), Theme.ControlStroke, 1f);
			DrawFocus(graphics);
			string text = (selected >= 0 && selected < Items.Count) ? Items[selected] : "";
			// The text box runs from S(11) to Width - S(33), leaving room for the chevron glyph
			// drawn in the S(32) strip at the right.
			TextRenderer.DrawText(graphics, text, Font, new Rectangle(S(11), 0, Width - S(44), Height), Enabled ? Theme.Text : Theme.TextDisabled, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
			Theme.DrawGlyph(graphics, "\uE70D", new RectangleF(Width - S(32), 0f, S(20), Height), Theme.TextSecondary, S(12));
		}

		public readonly List<string> Items = new List<string>();

		private int selected = -1;
	}

	internal class FluentSlider : FluentControl
	{
		public event EventHandler ValueChanged;

		public FluentSlider(int min, int max, int value)
		{
			this.min = min;
			this.max = max;
			// The starting value is clamped into [min, max], and the glide spring starts there.
			this.value = Math.Max(min, Math.Min(max, value));
			SetStyle(ControlStyles.Selectable, true);
			TabStop = true;
			glide = new Spring(this.value, delegate
			{
				if (!IsDisposed)
				{
					Invalidate();
				}
			}, 0.24f, 0.5f);
			Size = new Size(S(200), S(32));
		}

		public string[] Ticks
		{
			get
			{
				return ticks;
			}
			set
			{
				ticks = value;
				// Assigning labels resizes the control: it is S(46) tall with labels and S(32)
				// without them.
				Height = ((value != null) ? S(46) : S(32));
				Invalidate();
			}
		}

		public int Value
		{
			get
			{
				return value;
			}
			set
			{
				// Out-of-range values are clamped first. Decrementing at min therefore leaves the
				// value unchanged and raises no event.
				int clamped = Math.Max(min, Math.Min(max, value));
				if (clamped == this.value)
				{
					return;
				}
				this.value = clamped;
				glide.To(clamped);
				Invalidate();
				EventHandler eventHandler = ValueChanged;
				if (eventHandler == null)
				{
					return;
				}
				eventHandler(this, EventArgs.Empty);
			}
		}

		private float TrackH
		{
			get
			{
				return S(22);
			}
		}

		private float CenterY
		{
			get
			{
				// With labels, the track is pinned near the top to leave room for the text below
				// it. Without labels it is centred.
				if (ticks != null)
				{
					return S(2) + TrackH / 2f;
				}
				return Height / 2f;
			}
		}

		private RectangleF Track
		{
			get
			{
				return new RectangleF(S(2), this.CenterY - this.TrackH / 2f, this.Width - S(4), this.TrackH);
			}
		}

		private float X0
		{
			get
			{
				// The thumb-centre range is inset by half the track height at each end, so the
				// round thumb stays inside the end caps.
				return this.Track.X + this.TrackH / 2f;
			}
		}

		private float X1
		{
			get
			{
				return this.Track.Right - this.TrackH / 2f;
			}
		}

		private float XOf(float v)
		{
			// This maps a value linearly onto X0..X1. Math.Max(1, …) avoids division by zero when
			// min equals max, which puts everything at X0.
			return this.X0 + (v - this.min) / Math.Max(1, this.max - this.min) * (this.X1 - this.X0);
		}

		private void SetFromX(int x)
		{
			// This is the inverse of XOf: the fraction is clamped to 0..1, scaled to the range,
			// and rounded. A fraction of 0.46 on 0–10 gives 4.6, which rounds to 5.
			float frac = Math.Max(0f, Math.Min(1f, (x - this.X0) / Math.Max(1f, this.X1 - this.X0)));
			this.Value = this.min + (int)Math.Round(frac * (this.max - this.min));
		}

		protected override bool IsInputKey(Keys k)
		{
			return k == Keys.Left || k == Keys.Right || k == Keys.Up || k == Keys.Down || base.IsInputKey(k);
		}

		protected override void OnMouseDown(MouseEventArgs e)
		{
			base.OnMouseDown(e);
			if (e.Button != MouseButtons.Left)
			{
				return;
			}
			Focus();
			dragging = true;
			// A left press jumps the value to the click point straight away, then dragging
			// continues it in OnMouseMove.
			SetFromX(e.X);
		}

		protected override void OnMouseMove(MouseEventArgs e)
		{
			if (dragging)
			{
				SetFromX(e.X);
			}
			base.OnMouseMove(e);
		}

		protected override void OnMouseUp(MouseEventArgs e)
		{
			// Releasing any button ends the drag. While dragging, positions past either end clamp
			// to min or max.
			dragging = false;
			base.OnMouseUp(e);
		}

		protected override void OnKeyDown(KeyEventArgs e)
		{
			if (e.KeyCode == Keys.Left || e.KeyCode == Keys.Down)
			{
				Value--;
			}
			else if (e.KeyCode == Keys.Right || e.KeyCode == Keys.Up)
			{
				Value++;
			}
			else if (e.KeyCode == Keys.Next)
			{
				Value -= 10;
			}
			else if (e.KeyCode == Keys.Prior)
			{
				Value += 10;
			}
			base.OnKeyDown(e);
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			Graphics graphics = e.Graphics;
			graphics.Clear(BackColor);
			graphics.SmoothingMode = SmoothingMode.AntiAlias;
			RectangleF track = Track;
			float radius = track.Height / 2f;
			float h = H;
			float press = Anim.Clamp01(PressT.Value);
			// The thumb follows the glide spring but is clamped to X0..X1, so spring overshoot
			// never leaves the track.
			float thumbX = Math.Max(X0, Math.Min(X1, XOf(glide.Value)));
			float centerY = CenterY;
			// The empty track is the background shifted 8% toward white in the dark theme or 7%
			// toward black in the light theme, plus 3% more at full H.
			Color trackColor = Theme.IsDark ? Theme.Blend(BackColor, Color.White, 0.08f + 0.03f * h) : Theme.Blend(BackColor, Color.Black, 0.07f + 0.03f * h);
			Color fillColor = Enabled ? Theme.Accent : Theme.Blend(trackColor, Theme.Text, 0.25f);
			Theme.FillRound(graphics, track, radius, trackColor);
			// When the range spans zero, the accent fill is anchored at zero; otherwise it starts
			// at the track's left edge. For -5..5 at -2, it runs from the thumb to XOf(0). Both
			// ends are extended by the radius so the round caps cover them.
			float fillLeft = (min < 0 && max > 0) ? (XOf(0f) - radius) : track.X;
			float fillRight = thumbX + radius;
			if (min < 0 && max > 0 && thumbX < XOf(0f))
			{
				fillLeft = thumbX - radius;
				fillRight = XOf(0f) + radius;
			}
			Theme.FillRound(graphics, new RectangleF(fillLeft, track.Y, fillRight - fillLeft, track.Height), radius, fillColor);
			float dot = S(5);
			// Dots are drawn when labels exist or there are at most 11 positions. Dots within half
			// the track height of the thumb are skipped. Dots left of the thumb take a lightened
			// accent, and dots to its right a darker grey.
			if (ticks != null || max - min <= 10)
			{
				for (int i = min; i <= max; i++)
				{
					float dotX = XOf(i);
					if (Math.Abs(dotX - thumbX) >= TrackH / 2.0)
					{
						Color c = (dotX < thumbX) ? Theme.Blend(fillColor, Color.White, 0.45f) : Theme.Blend(trackColor, Theme.Text, 0.28f);
						Theme.FillRound(graphics, new RectangleF(dotX - dot / 2f, centerY - dot / 2f, dot, dot), dot / 2f, c);
					}
				}
			}
			float thumbH = TrackH - S(4);
			// The thumb is S(4) shorter than the track and widens by up to S(4) while pressed.
			float thumbW = thumbH + S(4) * press;
			RectangleF rect = new RectangleF(thumbX - thumbW / 2f, centerY - thumbH / 2f, thumbW, thumbH);
			// The shadow's alpha rises from 45 to 80 with H. It is drawn half a pixel lower and a
			// pixel larger than the thumb.
			using (SolidBrush solidBrush = new SolidBrush(Color.FromArgb((int)(45f + 35f * h), 0, 0, 0)))
			{
				using (GraphicsPath graphicsPath = Theme.RoundRect(new RectangleF(rect.X - 0.5f, rect.Y + 0.5f, rect.Width + 1f, rect.Height + 1f), thumbH / 2f + 0.5f))
				{
					graphics.FillPath(solidBrush, graphicsPath);
				}
			}
			Theme.FillRound(graphics, rect, thumbH / 2f, Enabled ? Color.White : Theme.Blend(Color.White, BackColor, 0.4f));
			if (Focused && ShowFocusCues)
			{
				Theme.DrawRound(graphics, RectangleF.Inflate(track, S(2), S(2)), radius + S(2), Theme.Accent, 1.5f);
			}
			if (ticks != null)
			{
				for (int j = min; j <= max; j++)
				{
					int tickIndex = j - min;
					// Label j uses ticks[j - min]. Extra entries are ignored, and missing ones
					// leave their positions unlabelled. The current value's label is semibold and
					// centred in a box S(60) wide.
					if (tickIndex < ticks.Length)
					{
						bool isCurrent = j == value;
						TextRenderer.DrawText(graphics, ticks[tickIndex], isCurrent ? Theme.Semibold(9f) : Theme.UI(9f), new Rectangle((int)XOf(j) - S(30), (int)track.Bottom + S(5), S(60), S(18)), isCurrent ? Theme.Text : Theme.TextSecondary, TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
					}
				}
			}
		}

		private readonly int min;

		private readonly int max;

		private int value;

		private bool dragging;

		private string[] ticks;

		private readonly Spring glide;
	}

	internal class FluentLabel : FluentControl
	{
		private Color Fore
		{
			get
			{
				// A non-empty Tint overrides the role. Secondary and Tertiary map to their theme
				// colours, and every other role uses Text.
				if (!Tint.IsEmpty)
				{
					return Tint;
				}
				if (Role == TextRole.Secondary)
				{
					return Theme.TextSecondary;
				}
				if (Role != TextRole.Tertiary)
				{
					return Theme.Text;
				}
				return Theme.TextTertiary;
			}
		}

		private TextFormatFlags Flags
		{
			get
			{
				// A wrapping label breaks words across lines. A non-wrapping one is a single
				// vertically centred line that ends in an ellipsis.
				return TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding | (Wrap ? TextFormatFlags.WordBreak : (TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter));
			}
		}

		public FluentLabel(string text, Font font, TextRole role = TextRole.Primary, bool wrap = false)
		{
			this.Text = text;
			this.Font = font;
			Role = role;
			Wrap = wrap;
			// The initial height fits one line of the font plus S(4).
			Height = font.Height + S(4);
		}

		public override int StackHeight(int width)
		{
			if (!Wrap)
			{
				return Height;
			}
			// The height of 0 leaves the measurement unbounded vertically, so wrapped text is
			// measured at the given width and then S(4) is added.
			return TextRenderer.MeasureText(Text, Font, new Size(width, 0), Flags).Height + S(4);
		}

		protected override void OnTextChanged(EventArgs e)
		{
			Invalidate();
			base.OnTextChanged(e);
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			e.Graphics.Clear(BackColor);
			TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, Fore, Flags);
		}

		/// <summary>
		/// Role, Tint and Wrap are plain fields, so changing them does not repaint the label by
		/// itself.
		/// </summary>
		public TextRole Role;

		public Color Tint;

		public bool Wrap;
	}
}
