/*
 * The catalogue of quick actions the tray's fan and panel can show: one id per TrayApp.RunAction
 * case, with its tile name and glyph at the same index, and the parser for the pinned list stored
 * in Settings.QuickActions.
 */
using System;
using System.Linq;

namespace Valroria
{
    /// <summary>Quick-action ids with their names and glyphs (parallel arrays).</summary>
    internal static class QuickActions
    {
        public static readonly string[] Ids =
            { "region", "window", "monitor", "all", "delayed", "text", "scroll", "record", "repeat", "history", "editlast", "folder", "editor" };
        public static readonly string[] Names =
            { "Region", "Window", "Monitor", "All screens", "Delayed", "Copy text", "Scrolling", "Record", "Repeat region", "History", "Edit last", "Open folder", "Editor" };
        public static readonly string[] Glyphs =
            { "\uE8B3", "\uE8A7", "\uE7F4", "\uE740", "\uE916", "\uE8D2", "\uE70D", "\uE714", "\uE72C", "\uE823", "\uE70F", "\uE838", "\uE70F" };

        /// <summary>The ids of a comma-separated list, in order, without the ones not in Ids.</summary>
        public static string[] Parse(string csv)
        {
            return csv.Split(',').Select(s => s.Trim()).Where(s => Array.IndexOf(Ids, s) >= 0).ToArray();
        }
    }
}
