/*
 * A text box that records a hotkey chord instead of text. While it has focus it is recording: the
 * app's own hotkeys are paused (RecordingChanged), every key goes to the box, and the first
 * non-modifier key pressed with Ctrl, Alt or Shift (or a function key or Print Screen alone)
 * becomes the Value. Backspace clears it. The text always shows Value, so TextChanged means the
 * chord changed.
 */
using System;
using System.Windows.Forms;

namespace Valroria
{
    /// <summary>Text box that records a hotkey chord as it is pressed.</summary>
    internal class HotkeyBox : TextBox
    {
        /// <summary>True when a box starts recording (gets focus), false when it stops.</summary>
        public static event Action<bool> RecordingChanged;

        private HotkeyDef value = HotkeyDef.Parse("");

        public HotkeyBox()
        {
            // No Ctrl+C/V/A: those chords are recorded like any other.
            ShortcutsEnabled = false;
        }

        /// <summary>The recorded chord; setting it shows it and raises TextChanged if it differs.</summary>
        public HotkeyDef Value
        {
            get { return value; }
            set { this.value = value; Text = value.ToString(); SelectionStart = TextLength; }
        }

        protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Raise(true); }
        protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Raise(false); }

        private static void Raise(bool recording)
        {
            var h = RecordingChanged;
            if (h != null) h(recording);
        }

        /// <summary>Tab, arrows, Enter and Alt chords come here instead of moving focus or opening menus.</summary>
        protected override bool IsInputKey(Keys keyData) { return true; }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            e.Handled = e.SuppressKeyPress = true;
            Keys key = e.KeyCode;
            int mods = (e.Control ? HotkeyDef.ModCtrl : 0) | (e.Alt ? HotkeyDef.ModAlt : 0) | (e.Shift ? HotkeyDef.ModShift : 0);
            if (key == Keys.ShiftKey || key == Keys.ControlKey || key == Keys.Menu || key == Keys.LWin || key == Keys.RWin) return;
            if (mods == 0 && (key == Keys.Back || key == Keys.Delete)) { Value = HotkeyDef.Parse(""); return; }
            // A bare letter or digit would swallow that key in every app, so it needs a modifier.
            if (mods == 0 && !(key >= Keys.F1 && key <= Keys.F24) && key != Keys.PrintScreen) return;
            Value = new HotkeyDef(mods, key);
        }

        /// <summary>Windows sends Print Screen only as a key-up.</summary>
        protected override void OnKeyUp(KeyEventArgs e)
        {
            if (e.KeyCode == Keys.PrintScreen) OnKeyDown(e);
            else base.OnKeyUp(e);
        }
    }
}
