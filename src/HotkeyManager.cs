/*
 * Owns the app's system-wide hotkeys. Each chord is registered with RegisterHotKey on a hidden
 * window under its own id; when the system posts WM_HOTKEY to that window, the action stored for
 * the id runs on the thread that owns the window.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace Valroria
{
    /// <summary>Registers global hotkeys and runs their actions on WM_HOTKEY.</summary>
    internal class HotkeyManager : IDisposable
    {
        private const int WM_HOTKEY = 0x0312;
        private readonly Sink sink = new Sink();

        /// <summary>
        /// Registers def system-wide. False when the system refuses it (taken by another app, or no
        /// hotkey support); an empty chord registers nothing and counts as done. Never throws.
        /// </summary>
        public bool Register(HotkeyDef def, Action action)
        {
            if (def.IsEmpty) return true;
            // UnregisterAll clears every id, so ids restart at 1 and stay inside the app range.
            int id = sink.Actions.Count + 1;
            try
            {
                if (!Native.RegisterHotKey(sink.Handle, id, (uint)def.Modifiers, (uint)def.Key)) return false;
            }
            catch { return false; }
            sink.Actions[id] = action;
            return true;
        }

        /// <summary>Releases every registered chord.</summary>
        public void UnregisterAll()
        {
            foreach (int id in sink.Actions.Keys)
            {
                try { Native.UnregisterHotKey(sink.Handle, id); } catch { }
            }
            sink.Actions.Clear();
        }

        /// <summary>Releases the chords and destroys the hidden window.</summary>
        public void Dispose()
        {
            UnregisterAll();
            sink.Dispose();
        }

        /// <summary>
        /// The hidden window that receives WM_HOTKEY; wParam is the registration id. A never-shown
        /// control like TrayApp's invoker, its handle forced at construction.
        /// </summary>
        private class Sink : Control
        {
            public readonly Dictionary<int, Action> Actions = new Dictionary<int, Action>();

            public Sink() { var _ = Handle; }

            protected override void WndProc(ref Message m)
            {
                Action a;
                if (m.Msg == WM_HOTKEY && Actions.TryGetValue(m.WParam.ToInt32(), out a)) a();
                else base.WndProc(ref m);
            }
        }
    }
}
