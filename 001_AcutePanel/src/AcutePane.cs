/*
 * Builds a docked panel with a search box above a tree of toolbox commands, and sends the clicked
 * or first-matching command to the active drawing. The tree is rebuilt from Content.Build() on
 * every keystroke, filtered by Matches, and painted by OnDrawNode. Colours live in shared fields
 * that ApplyTheme, SyncHostColor and OnDrawNode each overwrite, so whichever runs last wins;
 * OnDrawNode recomputes them from the parent chain for every node it paints. Icons depend on
 * _dark, so after a theme change the code clears _icons, then calls LoadIcons and then BuildTree,
 * since BuildTree only attaches icons that are already loaded.
 */
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;

namespace Acute.Panel
{
    // The WinForms toolbox panel: a searchable tree of the toolbox commands,
    // themed to match the host window it sits in.
    internal sealed class AcutePane : UserControl
    {
        // Called with true when the search box gains focus and false when it loses
        // it, so the host can stop itself from closing while the user is typing in it.
        public Action<bool> KeepFocusHook;

        /// <summary>
        /// Palette shared by ApplyTheme, SyncHostColor and OnDrawNode; _dark also picks which icon
        /// files LoadIcons reads and whether the search box is lightened.
        /// </summary>
        private Color _bg, _fg, _groupBg, _groupFg, _hot; bool _dark;
        public bool IsDark { get { return _dark; } }
        /// <summary>
        /// The colour most recently taken as the host surface, set by SyncHostColor and by
        /// OnDrawNode for every node it paints.
        /// </summary>
        public Color LastSampled { get; private set; }

        readonly TreeView _tree = new TreeView();
        readonly ImageList _icons = new ImageList();
        readonly System.Windows.Forms.Panel _searchBar = new System.Windows.Forms.Panel();
        readonly TextBox _search = new TextBox();
        /// <summary>
        /// Trimmed search text; an empty string means BuildTree shows every item.
        /// </summary>
        string _filter = "";
        // The surface colour assigned by the host, cached once it has been read.
        Color _hostAssigned = Color.Empty;

        public AcutePane()
        {
            // Parent is still null here, so unless BackColor is already set the sampled colour is
            // empty and the fixed light or dark defaults apply.
            ApplyTheme();   // defaults to AutoCAD's scheme; SyncHostColor refines later

            _icons.ImageSize = new Size(16, 16);
            _icons.ColorDepth = ColorDepth.Depth32Bit;

            _tree.Dock = DockStyle.Fill;
            _tree.BorderStyle = BorderStyle.None;
            _tree.ShowLines = false;
            _tree.ShowRootLines = false;
            _tree.ShowPlusMinus = false;
            _tree.HideSelection = true;
            // Rows are 24 px tall, so OnDrawNode places 16 px icons (24 - 16) / 2 = 4 px below the
            // row top.
            _tree.ItemHeight = 24;
            _tree.Indent = 16;
            _tree.Font = new Font("Microsoft YaHei UI", 9.0f);
            _tree.ImageList = _icons;
            // The built-in lines and plus/minus glyphs are turned off above because OnDrawNode
            // fills the whole row and draws its own arrow for groups.
            _tree.DrawMode = TreeViewDrawMode.OwnerDrawText;
            _tree.DrawNode += OnDrawNode;
            _tree.NodeMouseClick += OnNodeClick;

            // Search box: filters the tree as you type.
            _search.BorderStyle = BorderStyle.FixedSingle;
            _search.Font = _tree.Font;
            _search.Dock = DockStyle.Fill;
            // Every keystroke rebuilds the whole tree; trimming means leading or trailing spaces
            // never change the result.
            _search.TextChanged += (s, e) => { _filter = _search.Text.Trim(); BuildTree(); };
            _search.KeyDown += OnSearchKey;
            // Keep the host from closing the panel for as long as the search box has focus.
            _search.GotFocus += (s, e) => SetKeepFocus(true);
            _search.LostFocus += (s, e) => SetKeepFocus(false);
            // The hint text needs a window handle, so it is set when the handle is created, and
            // again if the handle is ever recreated.
            _search.HandleCreated += (s, e) => SetCue();
            _searchBar.Dock = DockStyle.Top;
            _searchBar.Padding = new Padding(6, 5, 6, 5);
            // The bar is the text box's height plus the 5 px top and bottom padding set above.
            _searchBar.Height = _search.PreferredHeight + 10;
            _searchBar.Controls.Add(_search);

            // Icons must load before BuildTree, which gives an ImageKey only to nodes whose icon
            // is already in _icons.
            LoadIcons();
            BuildTree();

            Controls.Add(_tree);
            Controls.Add(_searchBar);
            // WinForms docks controls from the back of the z-order forward, so bringing the tree
            // to the front lets the Top bar claim its strip first and the Fill tree take what
            // remains below it.
            _tree.BringToFront();
            Dock = DockStyle.Fill;
        }

        /// <summary>
        /// Win32 edit-control message that sets the grey hint text shown while the box is empty.
        /// </summary>
        const int EM_SETCUEBANNER = 0x1501;

        [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "SendMessage")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, string lParam);
        [DllImport("user32.dll", EntryPoint = "GetDC")]
        private static extern IntPtr GetDC(IntPtr hWnd);
        [DllImport("user32.dll", EntryPoint = "ReleaseDC")]
        private static extern int ReleaseDC(IntPtr hWnd, IntPtr hDC);
        [DllImport("gdi32.dll", EntryPoint = "GetPixel")]
        private static extern uint GetPixel(IntPtr hDC, int x, int y);

        private void SetCue()
        {
            // A wParam of 1 keeps the hint visible even while the box has focus; any failure just
            // leaves the box without a hint.
            try { SendMessage(_search.Handle, EM_SETCUEBANNER, (IntPtr)1, L.T("搜索功能…")); }
            catch { }
        }

        void SetKeepFocus(bool on)
        {
            // With no hook set, focus changes are ignored; exceptions thrown by the hook are
            // swallowed so they cannot break the text box's focus events.
            if (KeepFocusHook == null) return;
            try { KeepFocusHook(on); } catch { }
        }

        private void OnSearchKey(object sender, KeyEventArgs e)
        {
            // Enter runs the first command in tree order; because BuildTree adds only matching
            // items, that is the first match of the current filter, or the first item of all when
            // the filter is empty.
            if (e.KeyCode == Keys.Enter)
            {
                // First match: run it, as launchers do.
                e.SuppressKeyPress = true;
                // Only second-level nodes are checked: groups and the no-match row are top-level
                // and never carry a command.
                foreach (TreeNode g in _tree.Nodes)
                    foreach (TreeNode n in g.Nodes)
                    {
                        string cmd = n.Tag as string;
                        if (!string.IsNullOrEmpty(cmd)) { Run(cmd); return; }
                    }
            }
            else if (e.KeyCode == Keys.Escape)
            {
                // Clearing the text fires TextChanged, which empties the filter and rebuilds the
                // full tree.
                e.SuppressKeyPress = true;
                _search.Text = "";
            }
        }

        private void ThemeSearch(Color bg)
        {
            _searchBar.BackColor = bg;
            // In dark mode the box is 14 levels lighter than the bar, e.g. a bar of (51,51,51)
            // gives a box of (65,65,65).
            _search.BackColor = _dark ? Lighten(bg, 14) : Color.White;
            _search.ForeColor = _fg;
        }

        // Read the scheme through the API, not .NET name heuristics.
        private void ApplyTheme()
        {
            bool dark = false;
            // A COLORTHEME of 0 is taken as dark; if the variable cannot be read the panel stays
            // light.
            try { dark = Convert.ToInt32(Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("COLORTHEME")) == 0; }
            catch { }
            _dark = dark;
            // Empty when no host colour could be found, in which case the fixed defaults below are
            // used.
            Color raw = SampleHostBackColor();
            if (dark)
            {
                _bg = raw.IsEmpty ? Color.FromArgb(51, 51, 51) : raw;
                _fg = Color.FromArgb(220, 220, 220);
                // Group rows are offset from the background, e.g. (51,51,51) lightened by 18 gives
                // (69,69,69).
                _groupBg = Lighten(_bg, 18);
                _groupFg = Color.FromArgb(240, 240, 240);
                _hot = Color.FromArgb(38, 79, 120);
            }
            else
            {
                _bg = raw.IsEmpty ? Color.FromArgb(240, 240, 240) : raw;
                _fg = Color.FromArgb(32, 32, 32);
                // In light mode group rows are darker, e.g. (240,240,240) shifted by -14 gives
                // (226,226,226).
                _groupBg = Lighten(_bg, -14);
                _groupFg = Color.FromArgb(48, 48, 48);
                _hot = Color.FromArgb(205, 226, 248);
            }
            _tree.BackColor = _bg;
        }

        protected override void OnBackColorChanged(EventArgs e)
        {
            base.OnBackColorChanged(e);
            // A host-assigned BackColor replaces the scheme-based palette from ApplyTheme, and
            // both the tree and the panel repaint.
            SyncHostColor();
            _tree.Invalidate(); Invalidate();
        }

        // Re-sync later too: the host's BackColor can land after our first draw,
        // and otherwise the tiles never match the window behind them.
        public void RefreshHostColorLater()
        {
            // One-shot timer: the first Tick stops and disposes it, so the re-sync runs once,
            // about 200 ms after the call, on the UI thread.
            var t = new Timer { Interval = 200 };
            t.Tick += (s, e) => {
                t.Stop(); t.Dispose();
                SyncHostColor();
                // Clearing first is required because LoadIcons skips names already in the list, so
                // dark and light variants would otherwise never swap.
                _icons.Images.Clear();
                LoadIcons();
                BuildTree();   // in case the colour flipped the theme
                _tree.Invalidate(); Invalidate();
            };
            t.Start();
        }

        protected override void OnParentChanged(EventArgs e)
        {
            base.OnParentChanged(e);
            // Theme from the scheme first, then refine from the window behind us.
            ApplyTheme();
            // Reparenting can change the sampled colour and so _dark; icons are reloaded for that
            // theme and the tree rebuilt so nodes pick them up.
            _icons.Images.Clear();
            LoadIcons();
            BuildTree();
            _tree.Invalidate();
        }

        // The host's surface colour: an assigned BackColor first, then the parent
        // window's actual pixels.
        private Color SampleHostBackColor()
        {
            Color own;
            // Cached per host: once a real palette color is read, never replace it.
            if (_hostAssigned.IsEmpty)
            {
                own = BackColor;
                // Only a non-transparent colour that differs from the WinForms default counts as
                // assigned; once cached, later BackColor changes do not replace it here.
                if (own.A != 0 && own.ToArgb() != Control.DefaultBackColor.ToArgb())
                    _hostAssigned = Color.FromArgb(own.B, own.G, own.R);
            }
            if (!_hostAssigned.IsEmpty) return _hostAssigned;

            // Without a parent there is no window to sample, so callers fall back to their
            // defaults.
            if (Parent == null) return Color.Empty;
            try
            {
                // Read a pixel straight off the parent window.
                IntPtr a = Parent.Handle;
                if (a != IntPtr.Zero)
                {
                    IntPtr h = GetDC(a);
                    if (h != IntPtr.Zero)
                    {
                        // Reads one pixel just inside the corner of the parent's client area.
                        uint px = GetPixel(h, 2, 2);   // 0xFFFFFFFF == CLR_INVALID
                        // The device context is released right after the single read.
                        ReleaseDC(a, h);
                        if (px != 0xFFFFFFFF)
                        {
                            // GetPixel returns a COLORREF with red in the low byte, then green,
                            // then blue, e.g. 0x00785634 gives (52,86,120).
                            var c = Color.FromArgb((int)(px & 0xFF), (int)((px >> 8) & 0xFF), (int)((px >> 16) & 0xFF));
                            if (c.A != 0) return c;
                        }
                    }
                }
            }
            catch { }
            try
            {
                // Let the parent paint its background into a bitmap; a pixel that
                // is still transparent means nothing was painted.
                using (var bmp = new Bitmap(8, 8))
                {
                    using (var g = Graphics.FromImage(bmp))
                    {
                        // Second attempt: the parent's background painting is replayed into the
                        // 8x8 bitmap and its centre pixel read.
                        InvokePaintBackground(Parent, new PaintEventArgs(g, new Rectangle(0, 0, 8, 8)));
                        Color c = bmp.GetPixel(4, 4);
                        if (c.A != 0)
                            return c;
                    }
                }
            }
            catch { }
            // Every attempt failed; callers treat Empty as using the theme defaults.
            return Color.Empty;
        }

        /// <summary>
        /// Adds d to each channel and clamps to 0..255, so a negative d darkens, e.g. (250,120,5)
        /// with 18 gives (255,138,23); the result is always opaque.
        /// </summary>
        private static Color Lighten(Color c, int d)
        {
            int R(int v) { return v < 0 ? 0 : (v > 255 ? 255 : v); }
            return Color.FromArgb(R(c.R + d), R(c.G + d), R(c.B + d));
        }

        private void SyncHostColor()
        {
            Color raw = BackColor;
            // A transparent BackColor means nothing was assigned, so the palette from ApplyTheme
            // stays.
            if (raw.A == 0) return;           // nothing assigned: keep theme default
            Color c = raw;                    // assigned = this client's own surface
            _bg = c;
            LastSampled = c;
            // Derive the theme from the color we were handed, so the whole UI
            // keys off that one color.
            _dark = ((c.R * 299 + c.G * 587 + c.B * 114) / 1000) < 128;
            // Integer luma (299 R + 587 G + 114 B) / 1000 below 128 counts as dark: (51,51,51)
            // gives 51, dark; (240,240,240) gives 240, light.
            _fg = _dark ? Color.FromArgb(220, 220, 220) : Color.FromArgb(32, 32, 32);
            _groupBg = Lighten(_bg, _dark ? 18 : -14);
            _groupFg = _dark ? Color.FromArgb(240, 240, 240) : Color.FromArgb(48, 48, 48);
            // In dark mode the hover colour follows the background, 34 levels lighter, instead of
            // a fixed blue.
            _hot = _dark ? Lighten(_bg, 34) : Color.FromArgb(205, 226, 248);
            _tree.BackColor = _bg;
        }

        private Color HostBackColor()
        {
            Color c = Color.Empty;
            // Walks from this control up through its parents and takes the first non-transparent
            // colour that is not the WinForms default.
            for (Control p = this; p != null; p = p.Parent)
                if (p.BackColor.A != 0 && p.BackColor.ToArgb() != Control.DefaultBackColor.ToArgb()) { c = p.BackColor; break; }
            // With nothing assigned anywhere, (59,68,83) is used; its luma is (17641 + 39916 +
            // 9462) / 1000 = 67, so OnDrawNode treats it as dark.
            if (c.IsEmpty) return Color.FromArgb(59, 68, 83);
            return Color.FromArgb(c.B, c.G, c.R);
        }

        private void OnDrawNode(object sender, DrawTreeNodeEventArgs e)
        {
            Graphics g = e.Graphics;
            // The tile must cover the whole row: e.Bounds is only the text's
            // width, which left the icon to sit on its own background.
            var full = new Rectangle(0, e.Bounds.Y, _tree.ClientSize.Width, e.Bounds.Height);
            // The no-match row is recognised by its Name and groups by their null Tag; the
            // no-match row never gets hover highlighting.
            bool isNone = e.Node.Name == "none";
            bool isGroup = e.Node.Tag == null && !isNone;
            bool hot = (e.State & TreeNodeStates.Hot) != 0 && !isNone;

            // Refresh, never accumulate: take the tile colors from this draw's
            // host color.
            Color raw = HostBackColor();
            // Every draw overwrites the shared palette and _dark from the parent chain, so values
            // set by ApplyTheme or SyncHostColor last only until the next node is painted.
            LastSampled = raw;
            _dark = ((raw.R * 299 + raw.G * 587 + raw.B * 114) / 1000) < 128;
            _fg = _dark ? Color.FromArgb(220, 220, 220) : Color.FromArgb(32, 32, 32);
            _groupBg = Lighten(raw, _dark ? 18 : -14);
            _groupFg = _dark ? Color.FromArgb(240, 240, 240) : Color.FromArgb(48, 48, 48);
            _hot = _dark ? Lighten(raw, 34) : Color.FromArgb(205, 226, 248);
            // Setting these only when they differ keeps each node draw from invalidating the tree
            // again.
            if (_tree.BackColor.ToArgb() != raw.ToArgb()) _tree.BackColor = raw;
            if (_searchBar.BackColor.ToArgb() != raw.ToArgb()) ThemeSearch(raw);

            // Groups always get the group colour, hovered items the hot colour, and other rows the
            // host colour.
            using (var bg = new SolidBrush(isGroup ? _groupBg : (hot ? _hot : raw)))
                g.FillRectangle(bg, full);

            // Horizontal layout: a 6 px margin, a 14 px column for the group arrow or item indent,
            // then for items a 16 px icon plus a 6 px gap before the text.
            int x = 6;
            if (isNone)
            {
                // The no-match row is drawn in grey at the item text position, without an icon or
                // badge.
                using (var ff = new Font(_tree.Font, FontStyle.Regular))
                    g.DrawString(e.Node.Text, ff, new SolidBrush(Color.Gray), x + 14, full.Y + (full.Height - ff.Height) / 2);
                return;
            }
            if (isGroup)
            {
                using (var ff = new Font(_tree.Font.FontFamily, 8.0f))
                    g.DrawString(e.Node.IsExpanded ? "▾" : "▸", ff, new SolidBrush(_groupFg), x, full.Y + 5);
                x += 14;
            }
            else
            {
                x += 14;
                // An icon is drawn only if its key is still in _icons, so after a reload in which
                // the file was not found the row shows text only.
                if (!string.IsNullOrEmpty(e.Node.ImageKey) && _icons.Images.ContainsKey(e.Node.ImageKey))
                {
                    g.DrawImage(_icons.Images[e.Node.ImageKey], x, full.Y + (full.Height - 16) / 2, 16, 16);
                    x += 22;
                }
            }

            using (Font f = isGroup ? new Font(_tree.Font, FontStyle.Bold) : new Font(_tree.Font, FontStyle.Regular))
            {
                g.DrawString(e.Node.Text, f, new SolidBrush(isGroup ? _groupFg : _fg), x, full.Y + (full.Height - f.Height) / 2);
                // VIP items get a small badge drawn 2 px after the measured width of their text.
                if (!isGroup && e.Node.Name == "vip")
                {
                    float w = g.MeasureString(e.Node.Text, f).Width;
                    using (var sf = new Font(_tree.Font.FontFamily, 7.0f, FontStyle.Bold))
                        g.DrawString("VIP", sf, new SolidBrush(Color.FromArgb(214, 158, 46)), x + w + 2, full.Y + (full.Height - f.Height) / 2 + 3);
                }
            }
        }

        // Icons by icon name (name_16.bmp, or name_16d.bmp when dark), with the
        // background colour keyed out.
        private void LoadIcons()
        {
            string dir = null;
            // The first existing folder in this list is used; if none exists no icons load and
            // every row shows text only.
            foreach (string c in new[] { @"C:\Acute\CAD\ui\icons", @"E:\AcuteVS\Acute-RC\hosts\cad\ui\icons" })
                if (Directory.Exists(c)) { dir = c; break; }
            if (dir == null) return;
            foreach (Group grp in Content.Build())
                foreach (Item it in grp.Items)
                {
                    // Items sharing an icon name load it once; the icon name, not the command, is
                    // the key.
                    if (string.IsNullOrEmpty(it.Icon) || _icons.Images.ContainsKey(it.Icon)) continue;
                    string file = it.Icon + (_dark ? "_16d.bmp" : "_16.bmp");
                    string path = Path.Combine(dir, file);
                    // Falls back to the light file when the dark variant is not on disk.
                    if (!File.Exists(path)) path = Path.Combine(dir, it.Icon + "_16.bmp");
                    if (!File.Exists(path)) continue;
                    try
                    {
                        var bmp = new Bitmap(path);
                        // The key colour depends on _dark at load time, which is another reason
                        // icons are reloaded after a theme change.
                        bmp.MakeTransparent(_dark ? Color.FromArgb(45, 45, 45) : Color.FromArgb(240, 240, 240));
                        _icons.Images.Add(it.Icon, bmp);
                    }
                    catch { }
                }
        }

        private void BuildTree()
        {
            // Keywords are split on ASCII spaces and the ideographic space U+3000, so "dim  text"
            // gives two keys; an empty filter gives none and turns filtering off.
            string[] keys = _filter.Length == 0 ? new string[0]
                : _filter.Split(new[] { ' ', '\u3000' }, StringSplitOptions.RemoveEmptyEntries);
            int hits = 0;
            _tree.BeginUpdate();
            _tree.Nodes.Clear();
            foreach (Group g in Content.Build())
            {
                // Group nodes carry a null Tag, which OnDrawNode, OnNodeClick and OnSearchKey use
                // to tell them from commands.
                var grp = new TreeNode(g.Title) { Tag = null };
                foreach (Item it in g.Items)
                {
                    if (keys.Length > 0 && !Matches(keys, g, it)) continue;
                    // Tag holds the command string for Run, and the "vip" Name makes OnDrawNode
                    // add the badge.
                    var n = new TreeNode(it.Text) { Tag = it.Cmd, Name = it.Vip ? "vip" : "" };
                    if (!string.IsNullOrEmpty(it.Icon) && _icons.Images.ContainsKey(it.Icon))
                    { n.ImageKey = it.Icon; n.SelectedImageKey = it.Icon; }
                    grp.Nodes.Add(n);
                }
                // While filtering, groups without a match are dropped; without a filter even an
                // empty group is kept.
                if (keys.Length > 0 && grp.Nodes.Count == 0) continue;
                hits += grp.Nodes.Count;
                _tree.Nodes.Add(grp);
                // While filtering, show every match no matter which group it lives in.
                if (keys.Length > 0 || g.Open) grp.Expand(); else grp.Collapse();
            }
            // A placeholder row named "none" replaces an empty result; clicks and Enter ignore it.
            if (keys.Length > 0 && hits == 0)
                _tree.Nodes.Add(new TreeNode(L.T("没有找到匹配的功能")) { Tag = null, Name = "none" });
            _tree.EndUpdate();
        }

        // Every typed word has to match somewhere; case-insensitive, any language.
        private static bool Matches(string[] keys, Group g, Item it)
        {
            // Fields are joined with newlines so a keyword cannot match across the end of one
            // field and the start of the next.
            string hay = it.Text + "\n" + it.Zh + "\n" + it.Cmd + "\n" + g.Title + "\n" + g.Zh;
            // All keywords must match: "sheet dim" keeps only items whose fields contain both, in
            // any letter case.
            foreach (string k in keys)
                if (hay.IndexOf(k, StringComparison.OrdinalIgnoreCase) < 0) return false;
            return true;
        }

        private void OnNodeClick(object sender, TreeNodeMouseClickEventArgs e)
        {
            if (e.Node.Name == "none") return;                       // the empty-state row
            string cmd = e.Node.Tag as string;
            if (string.IsNullOrEmpty(cmd))
            {
                // Clicking anywhere on a group row toggles it, since the plus/minus glyphs are
                // hidden.
                if (e.Node.IsExpanded) e.Node.Collapse(); else e.Node.Expand();
                return;
            }
            Run(cmd);
        }

        private void Run(string cmd)
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            // With no drawing open, the request is dropped.
            if (doc == null) return;
            // The keep-focus request is withdrawn before sending; the trailing space added below
            // ends the command as Enter would.
            SetKeepFocus(false);
            // Send the command to the active drawing's command line.
            doc.SendStringToExecute(cmd + " ", true, false, true);
        }
    }
}
