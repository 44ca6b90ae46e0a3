/*
 * A global hotkey chord: the Win32 modifier flags and one key. It parses the text stored in the
 * settings ("Ctrl+Shift+1") and prints itself in the same form, so a chord read from the settings
 * and written back is unchanged; "" is the empty chord.
 */
using System;
using System.Text;
using System.Windows.Forms;

namespace Valroria
{
    /// <summary>A hotkey chord such as Ctrl+Shift+1; empty when no key is set.</summary>
    internal class HotkeyDef
    {
        /// <summary>RegisterHotKey modifier flags.</summary>
        public const int ModAlt = 1, ModCtrl = 2, ModShift = 4, ModWin = 8;

        /// <summary>Modifier flags (ModAlt | ModCtrl | ModShift | ModWin).</summary>
        public readonly int Modifiers;
        /// <summary>The non-modifier key; Keys.None for the empty chord.</summary>
        public readonly Keys Key;

        public HotkeyDef(int modifiers, Keys key) { Modifiers = modifiers; Key = key; }

        /// <summary>True when no key is set.</summary>
        public bool IsEmpty { get { return Key == Keys.None; } }

        /// <summary>
        /// Reads "Ctrl+Alt+Shift+Win+Key" in any order and case. Never null: text without a known
        /// key gives the empty chord.
        /// </summary>
        public static HotkeyDef Parse(string text)
        {
            int mods = 0;
            Keys key = Keys.None, k;
            foreach (string raw in (text ?? "").Split('+'))
            {
                string t = raw.Trim();
                switch (t.ToLowerInvariant())
                {
                    case "": break;
                    case "ctrl": case "control": mods |= ModCtrl; break;
                    case "alt": mods |= ModAlt; break;
                    case "shift": mods |= ModShift; break;
                    case "win": case "windows": mods |= ModWin; break;
                    default:
                        // A lone digit is the number key; Enum.TryParse would read it as a key code.
                        if (t.Length == 1 && char.IsDigit(t[0])) key = Keys.D0 + (t[0] - '0');
                        else if (!char.IsDigit(t[0]) && Enum.TryParse(t, true, out k)) key = k;
                        break;
                }
            }
            return key == Keys.None ? new HotkeyDef(0, Keys.None) : new HotkeyDef(mods, key);
        }

        /// <summary>"Ctrl+Alt+Shift+Win+Key", the form Parse reads; "" when empty.</summary>
        public override string ToString()
        {
            if (IsEmpty) return "";
            var sb = new StringBuilder();
            if ((Modifiers & ModCtrl) != 0) sb.Append("Ctrl+");
            if ((Modifiers & ModAlt) != 0) sb.Append("Alt+");
            if ((Modifiers & ModShift) != 0) sb.Append("Shift+");
            if ((Modifiers & ModWin) != 0) sb.Append("Win+");
            sb.Append(Key >= Keys.D0 && Key <= Keys.D9 ? ((char)('0' + (Key - Keys.D0))).ToString() : Key.ToString());
            return sb.ToString();
        }
    }
}
