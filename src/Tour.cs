/*
 * Starts the guided tour: one TourCard at a time, shown without taking focus. Later is the
 * one-shot UI-thread delay that the card and the editor's coach marks use to wait a beat.
 */
using System;
using System.Windows.Forms;

namespace Valroria
{
    /// <summary>Entry point of the guided tour.</summary>
    internal static class Tour
    {
        /// <summary>The open card; Start reveals it instead of opening a second one.</summary>
        static TourCard card;

        /// <summary>Shows the tour card from its first step.</summary>
        public static void Start(TrayApp app)
        {
            if (card != null && !card.IsDisposed) { card.Reveal(); return; }
            card = new TourCard(app);
            card.Show();
        }

        /// <summary>
        /// Runs the action once on the UI thread after ms milliseconds; the timer stops and
        /// disposes itself before the action runs.
        /// </summary>
        public static void Later(int ms, Action a)
        {
            var t = new Timer { Interval = Math.Max(1, ms) };
            t.Tick += (s, e) => { t.Stop(); t.Dispose(); a(); };
            t.Start();
        }
    }
}
