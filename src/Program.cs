/*
 * The entry point: it turns on visual styles and runs the tray application until Exit.
 */
using System;
using System.Windows.Forms;

namespace Valroria
{
    /// <summary>Starts the tray application.</summary>
    internal static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.Run(new TrayApp());
        }
    }
}
