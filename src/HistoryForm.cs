/*
 * The history window: every entry of the app's HistoryStore as a thumbnail tile, newest first,
 * narrowed by a search box that matches all typed words against HistoryEntry.Search. It rebuilds
 * whenever the store changes. Double-click or Enter opens an entry (images in the editor, GIF and
 * MP4 recordings in the clip editor); the right-click menu also opens its folder or removes it,
 * and Delete removes it.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace Valroria
{
    /// <summary>Browses, searches, opens and removes history entries.</summary>
    internal class HistoryForm : Form
    {
        private readonly TrayApp app;
        private readonly FluentTextBox search = new FluentTextBox();
        private readonly ListView list = new ListView();
        private readonly ImageList thumbs = new ImageList();

        public HistoryForm(TrayApp app)
        {
            this.app = app;
            Text = "History";
            Icon = app.AppIcon;
            BackColor = Theme.Bg;
            ForeColor = Theme.Text;
            Font = Theme.UI(10);
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(Dpi.S(860), Dpi.S(580));
            MinimumSize = new Size(Dpi.S(420), Dpi.S(320));

            search.Bounds = new Rectangle(Dpi.S(16), Dpi.S(14), ClientSize.Width - Dpi.S(32), Dpi.S(32));
            search.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            search.Box.TextChanged += delegate { Fill(); };

            thumbs.ColorDepth = ColorDepth.Depth32Bit;
            thumbs.ImageSize = new Size(Dpi.S(160), Dpi.S(110));
            list.LargeImageList = thumbs;
            list.View = View.LargeIcon;
            list.MultiSelect = false;
            list.BorderStyle = BorderStyle.None;
            list.BackColor = Theme.Bg;
            list.ForeColor = Theme.Text;
            list.Bounds = new Rectangle(Dpi.S(8), Dpi.S(56), ClientSize.Width - Dpi.S(16), ClientSize.Height - Dpi.S(64));
            list.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            list.ItemActivate += delegate { Open(Selected); };
            list.KeyDown += (s, e) => { if (e.KeyCode == Keys.Delete) Remove(Selected); };

            ContextMenuStrip menu = Menus.Create(true);
            Menus.Item(menu.Items, "Open", "\uE70F", () => Open(Selected));
            Menus.Item(menu.Items, "Show in folder", "\uE838", () => { if (Selected != null) app.OpenFolder(Selected.Path); });
            Menus.Item(menu.Items, "Remove from history", "\uE74D", () => Remove(Selected));
            Menus.RefreshGlyphs(menu.Items);
            // Only an entry under the pointer gets the menu.
            menu.Opening += (s, e) => e.Cancel = Selected == null;
            list.ContextMenuStrip = menu;

            Controls.Add(search);
            Controls.Add(list);
            app.History.Changed += Fill;
            Fill();
        }

        private HistoryEntry Selected
        {
            get { return list.SelectedItems.Count > 0 ? (HistoryEntry)list.SelectedItems[0].Tag : null; }
        }

        /// <summary>Rebuilds the tiles from the store, keeping entries that contain every search word.</summary>
        private void Fill()
        {
            string[] words = search.Box.Text.ToLowerInvariant().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            var shown = app.History.Items.Where(e => words.All(w => e.Search.Contains(w))).ToList();
            list.BeginUpdate();
            list.Items.Clear();
            thumbs.Images.Clear();
            foreach (HistoryEntry e in shown)
            {
                thumbs.Images.Add(Thumb(e));
                string name = e.Title.Length > 0 ? e.Title : Path.GetFileName(e.Path);
                list.Items.Add(new ListViewItem(name + "\n" + e.Time.ToString("d MMM  HH:mm"), thumbs.Images.Count - 1) { Tag = e, ToolTipText = e.Path });
            }
            list.EndUpdate();
            Text = "History (" + shown.Count + ")";
        }

        /// <summary>The stored thumbnail fitted and centred in a tile; an empty tile if it is missing.</summary>
        private Bitmap Thumb(HistoryEntry e)
        {
            Size cell = thumbs.ImageSize;
            var bmp = new Bitmap(cell.Width, cell.Height);
            try
            {
                using (Image t = Image.FromFile(HistoryStore.ThumbPath(e.Id)))
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    float k = Math.Min(cell.Width / (float)t.Width, cell.Height / (float)t.Height);
                    float w = t.Width * k, h = t.Height * k;
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    g.DrawImage(t, (cell.Width - w) / 2, (cell.Height - h) / 2, w, h);
                }
            }
            catch { }
            return bmp;
        }

        /// <summary>Recordings go to the clip editor, images to the editor linked to their entry.</summary>
        private void Open(HistoryEntry e)
        {
            if (e == null) return;
            if (ClipReader.CanOpen(e.Path)) { app.OpenClip(e.Path); return; }
            Bitmap bmp;
            try { using (Image img = Image.FromFile(e.Path)) bmp = new Bitmap(img); }
            catch { MessageBox.Show(this, "That image isn't there any more:\n" + e.Path, "Valroria"); return; }
            // The editor keeps its own copy. A cached copy is not a file the user saved, so the
            // editor gets no path for it.
            using (bmp) app.OpenEditor(bmp, e.Cached ? null : e.Path, e.Id);
        }

        private void Remove(HistoryEntry e)
        {
            if (e != null) app.History.Remove(e);
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            Theme.StyleWindow(this);
        }

        protected override void Dispose(bool disposing)
        {
            // Changed belongs to the app's store, which outlives this window.
            if (disposing) { app.History.Changed -= Fill; thumbs.Dispose(); }
            base.Dispose(disposing);
        }
    }
}
