/*
 * Builds a searchable tool palette that AutoCAD hosts as a WinForms UserControl, and runs the
 * chosen tool's command. Content.Build returns a fresh list of Group objects holding Item entries.
 * AcutePane turns that list into an owner-drawn TreeView: group nodes carry a null Tag, and tool
 * nodes carry their command string in Tag. Typing in the search box rebuilds the tree from the
 * filter, and clicking a tool node or pressing Enter sends its command to the active document.
 * Colours are recomputed from the host's background at several points, last of all on every node
 * paint, and icons are loaded in a dark or light variant according to the mode current at load
 * time.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using CadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Acute.Panel
{
    /// <summary>
    /// 树节点 = 功能图标 + 功能名。
    /// 单击树节点：用文档 SendStringToExecute("<命令> ")。
    /// </summary>
    internal sealed class Item
    {
        public string Text;
        public string Zh;
        public string Cmd;      // 要发的命令串
        public string Icon;      // 图标名
        public bool Vip;         // 高级功能标签
        /// <summary>
        /// Text goes through L.T while Zh keeps the constructor argument unchanged, so search can
        /// match both forms; Vip only changes how the node is drawn.
        /// </summary>
        public Item(string zh, string cmd, string icon, bool vip = false) { Text = L.T(zh); Zh = zh; Cmd = cmd; Icon = icon; Vip = vip; }
    }

    /// <summary>
    /// A category header in the tree; its Items list keeps the order in which tools appear under
    /// it.
    /// </summary>
    internal sealed class Group
    {
        public string Title;
        public string Zh;        // 中文版分组名（搜索用）
        /// <summary>
        /// Open decides whether the group starts expanded when no filter is active; while
        /// searching, every shown group is expanded regardless.
        /// </summary>
        public bool Open = true;
        public List<Item> Items = new List<Item>();
        public Group(string zh, bool open = true) { Title = L.T(zh); Zh = zh; Open = open; }
    }

    internal static class Content
    {
        /// <summary>
        /// Returns a new list of new objects on every call, so callers never share Item instances.
        /// BuildTree and LoadIcons both call it, so L.T runs again for every item on each rebuild.
        /// List order is the display order of groups and items.
        /// </summary>
        public static List<Group> Build()
        {
            var gs = new List<Group>();

            // Only the items in this group are created with the VIP flag; every other item passes
            // false.
            var nest = new Group("排版");
            nest.Items.Add(new Item("锐角智排", "ACUTENEST", "acute_nest", true));
            nest.Items.Add(new Item("修图后锐角智排", "ACUTENESTG", "acute_nest", true));
            nest.Items.Add(new Item("报价", "ACUTEQUOTE", "acute_nest", true));
            gs.Add(nest);

            var sheet = new Group("钣金");
            sheet.Items.Add(new Item("90°展开", "ACUTEBEND", "acute_bend", false));
            sheet.Items.Add(new Item("开角", "ACUTENOTCH", "acute_dimedit", false));
            sheet.Items.Add(new Item("打孔", "ACUTEHOLES", "acute_dimedit", false));
            sheet.Items.Add(new Item("冲孔率", "ACUTEPUNCH", "acute_dimedit", false));
            sheet.Items.Add(new Item("方向标注", "ACUTEGRAIN", "acute_dimedit", false));
            sheet.Items.Add(new Item("喷涂面", "ACUTESPRAY", "acute_dimedit", false));
            sheet.Items.Add(new Item("材料尺寸", "ACUTESIZETXT", "acute_dimedit", false));
            sheet.Items.Add(new Item("批量矩形", "ACUTERECTS", "acute_dimedit", false));
            sheet.Items.Add(new Item("切割打标层", "ACUTECUTMARK", "acute_dimedit", false));
            sheet.Items.Add(new Item("折弯线打标", "ACUTEBENDMARK", "acute_dimedit", false));
            gs.Add(sheet);

            // The second constructor argument false makes this the one group that starts collapsed
            // when the search box is empty.
            var dim = new Group("尺寸标注", false);
            // Many items share one icon name; LoadIcons loads each name once, and BuildTree
            // attaches the same image key to every item that uses it.
            dim.Items.Add(new Item("折弯标注", "ACUTEDIMBND", "acute_dimtech", false));
            dim.Items.Add(new Item("标注对齐", "ACUTEDIMALGN", "acute_dimedit", false));
            dim.Items.Add(new Item("改标注比例", "ACUTEDIMSCL", "acute_dimedit", false));
            dim.Items.Add(new Item("标注后加T", "ACUTEDIMT", "acute_dimedit", false));
            dim.Items.Add(new Item("标注后加TT", "ACUTEDIMTT", "acute_dimedit", false));
            dim.Items.Add(new Item("标注后加Φ", "ACUTEDIMPHI", "acute_dimedit", false));
            dim.Items.Add(new Item("标注前后缀", "ACUTEDIMFIX", "acute_dimedit", false));
            dim.Items.Add(new Item("标注调整", "ACUTEDIMADJ", "acute_dimedit", false));
            dim.Items.Add(new Item("标注整理", "ACUTEDIMTDY", "acute_dimedit", false));
            dim.Items.Add(new Item("删除标注", "ACUTEDIMDEL", "acute_dimedit", false));
            dim.Items.Add(new Item("多圆孔径标注", "ACUTEDIMHOLE", "acute_dim", false));
            dim.Items.Add(new Item("公差标注", "ACUTEDIMTOL", "acute_dimedit", false));
            dim.Items.Add(new Item("外形标注", "ACUTEDIMOUT", "acute_dim", false));
            dim.Items.Add(new Item("批量外形", "ACUTEDIMOUTB", "acute_dim", false));
            dim.Items.Add(new Item("逐点标注", "ACUTEDIMCHN", "acute_dim", false));
            dim.Items.Add(new Item("坐标标注", "ACUTEDIMORD", "acute_dim", false));
            dim.Items.Add(new Item("圆孔坐标", "ACUTEDIMXY", "acute_dim", false));
            dim.Items.Add(new Item("线型标注", "ACUTEDIMLTP", "acute_dim", false));
            dim.Items.Add(new Item("标注所有", "ACUTEDIMALL", "acute_dim", false));
            dim.Items.Add(new Item("刨槽标注", "ACUTEDIMGRV", "acute_dimtech", false));
            dim.Items.Add(new Item("孔标注", "ACUTEDIMHOL", "acute_dim", false));
            dim.Items.Add(new Item("合并标注", "ACUTEDIMMRG", "acute_dimedit", false));
            dim.Items.Add(new Item("断开标注", "ACUTEDIMSPL", "acute_dimedit", false));
            dim.Items.Add(new Item("连接标注", "ACUTEDIMJOIN", "acute_dimedit", false));
            dim.Items.Add(new Item("还原标注", "ACUTEDIMRST", "acute_dimedit", false));
            dim.Items.Add(new Item("标注求和", "ACUTEDIMSUM", "acute_dimedit", false));
            dim.Items.Add(new Item("调标注比", "ACUTEDIMSCLA", "acute_dimedit", false));
            dim.Items.Add(new Item("动态调整大小", "ACUTEDIMSIZE", "acute_dimedit", false));
            dim.Items.Add(new Item("匹配图框", "ACUTEDIMFRM", "acute_dimedit", false));
            dim.Items.Add(new Item("弧长标注", "ACUTEDIMARC", "acute_dim", false));
            dim.Items.Add(new Item("攻牙标注", "ACUTEDIMTAP", "acute_dimtech", false));
            dim.Items.Add(new Item("沉孔标注", "ACUTEDIMCSK", "acute_dimtech", false));
            dim.Items.Add(new Item("螺母标注", "ACUTEDIMNUT", "acute_dimtech", false));
            dim.Items.Add(new Item("标注1：1", "ACUTEDIM11", "acute_dimedit", false));
            dim.Items.Add(new Item("图形1：1", "ACUTEGEOM11", "acute_dimedit", false));
            dim.Items.Add(new Item("检查标注", "ACUTEDIMCHK", "acute_dimedit", false));
            dim.Items.Add(new Item("标注比例归一", "ACUTEDIMNRM", "acute_dimedit", false));
            gs.Add(dim);

            var dimTool = new Group("标注工具");
            dimTool.Items.Add(new Item("自动尺寸", "ACUTEAUTODIM", "acute_dim", false));
            dimTool.Items.Add(new Item("圆弧标注", "ACUTEROUNDDIM", "acute_dim", false));
            dimTool.Items.Add(new Item("自动角度", "ACUTEAUTOANG", "acute_dim", false));
            dimTool.Items.Add(new Item("面积标注", "ACUTEAREADIM", "acute_dim", false));
            gs.Add(dimTool);

            var part = new Group("零件");
            part.Items.Add(new Item("选中建块", "ACUTEMKBLK", "acute_dimedit", false));
            part.Items.Add(new Item("自动成块", "ACUTEAUTOBLK", "acute_dimedit", false));
            part.Items.Add(new Item("零件块", "ACUTEPARTBLK", "acute_dimedit", false));
            part.Items.Add(new Item("零件信息", "ACUTEPARTINFO", "acute_dimedit", false));
            part.Items.Add(new Item("材质库", "ACUTEMATLIB", "acute_dimedit", false));
            part.Items.Add(new Item("零件分类", "ACUTEPARTCLS", "acute_dimedit", false));
            part.Items.Add(new Item("零件导出", "ACUTEPARTEXP", "acute_dimedit", false));
            part.Items.Add(new Item("零件列表", "ACUTEPARTLIST", "acute_dimedit", false));
            part.Items.Add(new Item("零件库", "ACUTEPARTLIB", "acute_dimedit", false));
            part.Items.Add(new Item("区域填充", "ACUTEFILLBLK", "acute_dimedit", false));
            part.Items.Add(new Item("区域编号", "ACUTEREGNO", "acute_dimedit", false));
            part.Items.Add(new Item("批量旋转", "ACUTEBATCHROT", "acute_dimedit", false));
            part.Items.Add(new Item("智能阵列", "ACUTESMARRAY", "acute_dimedit", false));
            part.Items.Add(new Item("只留外轮廓", "ACUTEOUTER", "acute_dimedit", false));
            gs.Add(part);

            var custom = new Group("定制");
            custom.Items.Add(new Item("管道加热器", "ACUTEDUCT", "acute_dimedit", false));
            custom.Items.Add(new Item("定制套料", "ACUTECNEST", "acute_nest", false));
            gs.Add(custom);

            var text = new Group("文字");
            text.Items.Add(new Item("炸字成线", "ACUTETXTLINE", "acute_dimedit", false));
            text.Items.Add(new Item("改字高", "ACUTETXTH", "acute_dimedit", false));
            text.Items.Add(new Item("字体修复", "ACUTEFONTFIX", "acute_dimedit", false));
            text.Items.Add(new Item("文字批改", "ACUTETXTEDIT", "acute_dimedit", false));
            text.Items.Add(new Item("序号", "ACUTENUMBER", "acute_dimedit", false));
            text.Items.Add(new Item("按文字查找", "ACUTETXTFIND", "acute_dimedit", false));
            gs.Add(text);

            var line = new Group("线工具");
            line.Items.Add(new Item("查找重复线", "ACUTELINEDUP", "acute_dimedit", false));
            line.Items.Add(new Item("连接线段", "ACUTEJOIN", "acute_dimedit", false));
            line.Items.Add(new Item("端点微联", "ACUTEMJEND", "acute_dimedit", false));
            line.Items.Add(new Item("中间微联", "ACUTEMJMID", "acute_dimedit", false));
            line.Items.Add(new Item("自动微连", "ACUTEMJAUTO", "acute_dimedit", false));
            line.Items.Add(new Item("样条转多段线", "ACUTESPL2PL", "acute_dimedit", false));
            line.Items.Add(new Item("箭头", "ACUTEARROW", "acute_dimedit", false));
            line.Items.Add(new Item("批量打断", "ACUTEBRKN", "acute_dimedit", false));
            line.Items.Add(new Item("批量偏移", "ACUTEOFFS", "acute_dimedit", false));
            line.Items.Add(new Item("连续倒圆角", "ACUTEFILLET", "acute_dimedit", false));
            line.Items.Add(new Item("检查闭合", "ACUTECHKCLOSE", "acute_dimedit", false));
            line.Items.Add(new Item("Z轴归零", "ACUTEZ0", "acute_dimedit", false));
            line.Items.Add(new Item("强制分解", "ACUTEXPLODE", "acute_dimedit", false));
            line.Items.Add(new Item("长度统计", "ACUTELENSUM", "acute_dimedit", false));
            line.Items.Add(new Item("中心线", "ACUTECENLINE", "acute_dimedit", false));
            line.Items.Add(new Item("摆正", "ACUTESTRAIGHT", "acute_dimedit", false));
            line.Items.Add(new Item("两点旋转", "ACUTEROT2P", "acute_dimedit", false));
            line.Items.Add(new Item("尺寸驱动", "ACUTEDIMDRV", "acute_dimedit", false));
            line.Items.Add(new Item("弧长画弧", "ACUTEARCLEN", "acute_dimedit", false));
            line.Items.Add(new Item("路径擦除", "ACUTEERASEP", "acute_dimedit", false));
            line.Items.Add(new Item("圆工具", "ACUTECIRCLE", "acute_dimedit", false));
            line.Items.Add(new Item("XY缩放", "ACUTEXYSCALE", "acute_dimedit", false));
            line.Items.Add(new Item("延伸到线", "ACUTEEXTEND", "acute_dimedit", false));
            gs.Add(line);

            var lay = new Group("图层颜色");
            lay.Items.Add(new Item("改颜色", "ACUTECOLOR", "acute_dimedit", false));
            lay.Items.Add(new Item("快速建层", "ACUTEMKLAYER", "acute_dimedit", false));
            lay.Items.Add(new Item("改到0层", "ACUTELAYER0", "acute_dimedit", false));
            lay.Items.Add(new Item("图层隔离", "ACUTELAYISO", "acute_dimedit", false));
            lay.Items.Add(new Item("打开全部图层", "ACUTELAYON", "acute_dimedit", false));
            gs.Add(lay);

            var misc = new Group("常用");
            misc.Items.Add(new Item("快速选择", "ACUTEQSEL", "acute_dimedit", false));
            misc.Items.Add(new Item("按类型删除", "ACUTEDELTYPE", "acute_dimedit", false));
            misc.Items.Add(new Item("区域内删除", "ACUTEDELIN", "acute_dimedit", false));
            misc.Items.Add(new Item("捕捉全开", "ACUTEOSNAP", "acute_dimedit", false));
            misc.Items.Add(new Item("打开图纸文件夹", "ACUTEDWGDIR", "acute_dimedit", false));
            misc.Items.Add(new Item("批量打印", "ACUTEBPLOT", "acute_dimedit", false));
            misc.Items.Add(new Item("批量PDF", "ACUTEBPDF", "acute_dimedit", false));
            misc.Items.Add(new Item("合并图纸", "ACUTEMERGEDWG", "acute_dimedit", false));
            gs.Add(misc);

            var sys = new Group("系统");
            sys.Items.Add(new Item("授权", "ACUTEAUTH", "acute_auth", false));
            sys.Items.Add(new Item("诊断", "ACUTEINFO", "acute_info", false));
            gs.Add(sys);

            return gs;
        }
    }

    /// <summary>
    /// Hosts the search bar and the tree. The host may set KeepFocusHook and call
    /// RefreshHostColorLater; everything else is driven by WinForms events.
    /// </summary>
    internal sealed class AcutePane : UserControl
    {
        // 主机给的键盘焦点开关：true=搜索框暂留焦点，false=交回 AutoCAD。
        public Action<bool> KeepFocusHook;

        /// <summary>
        /// Top-level nodes are groups (Tag null), except the single no-match node named none.
        /// Second-level nodes are tools, with the command string in Tag and Name set to vip or
        /// empty.
        /// </summary>
        readonly TreeView _tree = new TreeView();
        readonly ImageList _icons = new ImageList();
        /// <summary>
        /// Palette fields written by ApplyTheme, SyncHostColor and OnDrawNode; the last writer
        /// wins, and OnDrawNode overwrites them on every node it paints.
        /// </summary>
        private Color _bg;
        private Color _fg;
        private Color _groupBg;
        private Color _groupFg;
        private Color _hot;
        private bool _dark;

        // 自备搜索框
        readonly System.Windows.Forms.Panel _searchBar = new System.Windows.Forms.Panel();
        readonly TextBox _search = new TextBox();
        /// <summary>
        /// The trimmed search text; empty means show every group with its default open state.
        /// </summary>
        string _filter = "";

        /// <summary>
        /// Reflects the last palette computed, which after any repaint is the one derived in
        /// OnDrawNode.
        /// </summary>
        public bool IsDark { get { return _dark; } }
        /// <summary>
        /// Holds the colour last chosen by SyncHostColor or OnDrawNode, for callers outside this
        /// class to read.
        /// </summary>
        public Color LastSampled { get; private set; }
        [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, string lParam);
        /// <summary>
        /// Sent with wParam 1 so the cue text stays visible while the box has focus and is still
        /// empty.
        /// </summary>
        private const int EM_SETCUEBANNER = 0x1501;

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        static extern IntPtr GetDC(IntPtr hWnd);
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        static extern int ReleaseDC(IntPtr hWnd, IntPtr hDC);
        [System.Runtime.InteropServices.DllImport("gdi32.dll")]
        static extern uint GetPixel(IntPtr hDC, int x, int y);
        /// <summary>
        /// Once non-empty, SampleHostBackColor returns it immediately on every later call, so a
        /// later BackColor change does not alter what ApplyTheme samples.
        /// </summary>
        private Color _hostAssigned = Color.Empty;    // 首次取到的非默认 BackColor，取到后一直用它

        public AcutePane()
        {
            // Runs before the pane has a parent, so sampling can only look at this control's own
            // BackColor; OnParentChanged repeats it once the pane is placed.
            ApplyTheme();

            _icons.ImageSize = new Size(16, 16);
            _icons.ColorDepth = ColorDepth.Depth32Bit;

            _tree.Dock = DockStyle.Fill;
            _tree.BorderStyle = BorderStyle.None;
            _tree.ShowLines = false;
            _tree.ShowRootLines = false;
            _tree.ShowPlusMinus = false;
            _tree.HideSelection = true;
            _tree.ItemHeight = 24;
            _tree.Indent = 16;
            _tree.Font = new Font("Microsoft YaHei UI", 9f);
            _tree.ImageList = _icons;
            // With OwnerDrawAll, OnDrawNode paints everything including the group arrows, which is
            // why lines and plus/minus glyphs are turned off.
            _tree.DrawMode = TreeViewDrawMode.OwnerDrawAll;
            _tree.DrawNode += OnDrawNode;
            _tree.NodeMouseClick += OnNodeClick;

            _search.BorderStyle = BorderStyle.FixedSingle;
            _search.Font = _tree.Font;
            _search.Dock = DockStyle.Fill;
            // Every change of text rebuilds the whole tree from Content.Build; clearing the text
            // restores the unfiltered view.
            _search.TextChanged += (s, e) => { _filter = _search.Text.Trim(); BuildTree(); };
            _search.KeyDown += OnSearchKey;
            // 进/出搜索框即开/关键盘焦点开关。
            _search.GotFocus += (s, e) => SetKeepFocus(true);
            // Focus changes go through SetKeepFocus, which does nothing when no hook is set.
            _search.LostFocus += (s, e) => SetKeepFocus(false);
            // The cue banner is set by a window message and so needs a handle; hooking
            // HandleCreated also reapplies it if the handle is recreated.
            _search.HandleCreated += (s, e) => SetCue();
            _searchBar.Dock = DockStyle.Top;
            _searchBar.Padding = new Padding(6, 5, 6, 5);
            // The extra 10 pixels match the top and bottom padding of 5 each, so the docked box
            // keeps its natural height.
            _searchBar.Height = _search.PreferredHeight + 10;
            _searchBar.Controls.Add(_search);

            LoadIcons();
            BuildTree();

            // The tree is added first and then brought to the front so that docking lays out the
            // top search bar before the fill tree, leaving the tree the space below the bar rather
            // than underneath it.
            Controls.Add(_tree);
            Controls.Add(_searchBar);
            _tree.BringToFront();
            Dock = DockStyle.Fill;
        }

        void SetCue()
        {
            // Any failure in the interop call is swallowed, leaving the box without a cue.
            try { SendMessage(_search.Handle, EM_SETCUEBANNER, (IntPtr)1, L.T("搜索功能…")); } catch { }
        }
        // 调主机给的焦点开关。开=搜索框暂留焦点；关=放回 AutoCAD
        void SetKeepFocus(bool on)
        {
            if (KeepFocusHook == null) return;
            // The hook is supplied by the host; an exception thrown from it is swallowed, so focus
            // changes never surface errors here.
            try { KeepFocusHook(on); } catch { }
        }
        void OnSearchKey(object sender, KeyEventArgs e)
        {
            // Enter runs the first tool node in tree order, which while filtering is the first
            // match. The no-match node has no children and is skipped, so Enter does nothing when
            // nothing matches.
            if (e.KeyCode == Keys.Return)
            {
                // Keeps the key from reaching the TextBox as a character.
                e.SuppressKeyPress = true;
                foreach (TreeNode g in _tree.Nodes)
                    foreach (TreeNode c in g.Nodes)
                    {
                        var cmd = c.Tag as string;
                        if (!string.IsNullOrEmpty(cmd)) { Run(cmd); return; }
                    }
            }
            else if (e.KeyCode == Keys.Escape)
            {
                e.SuppressKeyPress = true;
                // Clearing the text fires TextChanged, which empties the filter and rebuilds the
                // full tree.
                _search.Text = "";
            }
        }
        /// <summary>
        /// Only OnDrawNode calls this, when the bar colour differs from the row background it has
        /// just computed.
        /// </summary>
        void ThemeSearch(Color bg)
        {
            _searchBar.BackColor = bg;
            // In dark mode the box is 14 levels lighter than the bar, e.g. bar (51,51,51) gives
            // box (65,65,65); in light mode it is plain white.
            _search.BackColor = _dark ? Lighten(bg, 14) : Color.White;
            _search.ForeColor = _fg;
        }

        // ---- 按当前 AutoCAD 明暗挑色板
        private void ApplyTheme()
        {
            bool dark = false;
            // A COLORTHEME value of 0 is taken as dark; any other value, or an exception while
            // reading it, leaves the light palette.
            try { dark = Convert.ToInt32(CadApp.GetSystemVariable("COLORTHEME")) == 0; } catch { }
            _dark = dark;
            // 控件自带的默认灰背景（DefaultBackColor）不算真取样
            var sampled = SampleHostBackColor();
            if (dark)
            {
                // A sampled colour, when found, replaces the fixed background, but the text and
                // highlight colours still follow the COLORTHEME choice.
                _bg = sampled.IsEmpty ? Color.FromArgb(51, 51, 51) : sampled;
                _fg = Color.FromArgb(220, 220, 220);
                _groupBg = Lighten(_bg, 18);
                _groupFg = Color.FromArgb(240, 240, 240);
                _hot = Color.FromArgb(38, 79, 120);
            }
            else
            {
                _bg = sampled.IsEmpty ? Color.FromArgb(240, 240, 240) : sampled;
                _fg = Color.FromArgb(32, 32, 32);
                // Group rows are darker than the background in light mode, e.g. (240,240,240)
                // gives (226,226,226), and 18 levels lighter in dark mode.
                _groupBg = Lighten(_bg, -14);
                _groupFg = Color.FromArgb(48, 48, 48);
                _hot = Color.FromArgb(205, 226, 248);
            }
            _tree.BackColor = _bg;
        }

        protected override void OnBackColorChanged(EventArgs e)
        {
            base.OnBackColorChanged(e);
            // Takes the new BackColor as the palette base, then repaints both the tree and this
            // control.
            SyncHostColor();
            _tree.Invalidate();
            Invalidate();
        }
        public void RefreshHostColorLater()
        {
            // A one-shot WinForms timer, so the tick runs on the UI thread about 200 ms later.
            var t = new System.Windows.Forms.Timer { Interval = 200 };    // 等主机把本 UserControl 重排 / 改好色
            // The timer stops and disposes itself on the first tick. Icons are cleared and
            // reloaded because _dark may have flipped, and LoadIcons picks the bitmap variant from
            // it.
            t.Tick += (s, e) => { t.Stop(); t.Dispose(); SyncHostColor(); _icons.Images.Clear(); LoadIcons(); BuildTree(); _tree.Invalidate(); Invalidate(); };
            t.Start();
        }
        // 换父容器后重新取色、重载图标并重建树
        protected override void OnParentChanged(EventArgs e)
        {
            base.OnParentChanged(e);
            // ApplyTheme may change _dark, so the icons are reloaded in the matching variant
            // before the tree is rebuilt with their image keys.
            ApplyTheme();
            _icons.Images.Clear(); LoadIcons(); BuildTree(); _tree.Invalidate();
        }

        // 多方位取主机背景色：自身 BackColor / GetPixel 父 / InvokePaintBackground 父
        Color SampleHostBackColor()
        {
            // Sampling order is: the cached value, this control's own non-default BackColor
            // (cached as it is), the parent's pixel, and finally
            // the parent's painted background.
            if (!_hostAssigned.IsEmpty) return _hostAssigned;
            // 非默认的 BackColor 记下；默认灰当作无色
            if (this.BackColor.A != 0 && this.BackColor.ToArgb() != Control.DefaultBackColor.ToArgb())
                _hostAssigned = this.BackColor;
            // From here on nothing is cached: the parent is sampled afresh on each call.
            if (!_hostAssigned.IsEmpty) return _hostAssigned;
            // Without a parent, only the control's own BackColor can be sampled.
            if (Parent != null)
            {
                try
                {
                    IntPtr h = Parent.Handle;
                    if (h != IntPtr.Zero)
                    {
                        IntPtr dc = GetDC(h);
                        if (dc != IntPtr.Zero)
                        {
                            // Reads one pixel near the parent's top-left corner and releases the
                            // DC right away, before the value is checked.
                            uint px = GetPixel(dc, 2, 2); ReleaseDC(h, dc);
                            // GetPixel returns 0xFFFFFFFF when the point cannot be read, which
                            // moves on to the next method.
                            if (px != 0xFFFFFFFFu)
                            {
                                // A COLORREF keeps red in the low byte, green in the next and blue
                                // in the third, so e.g. 0x00332211 becomes (17,34,51).
                                var c = Color.FromArgb((int)(px & 0xFF), (int)((px >> 8) & 0xFF), (int)((px >> 16) & 0xFF));
                                if (c.A != 0) return c;
                            }
                        }
                    }
                }
                catch { }
                try
                {
                    // Asks the parent to paint its background into an 8x8 bitmap and reads the
                    // centre pixel; an unpainted bitmap stays transparent, so alpha 0 means no
                    // colour was obtained.
                    using (var bmp = new Bitmap(8, 8))
                    using (Graphics g = Graphics.FromImage(bmp))
                    {
                        InvokePaintBackground(Parent, new PaintEventArgs(g, new Rectangle(0, 0, 8, 8)));
                        Color c = bmp.GetPixel(4, 4);
                        if (c.A != 0) return c;
                    }
                }
                catch { }
            }
            // Empty tells ApplyTheme to use its fixed default background for the chosen mode.
            return Color.Empty;
        }

        private static Color Lighten(Color c, int delta)
        {
            // Clamps each channel to 0..255, so Lighten((250,250,250),18) gives (255,255,255); a
            // negative delta darkens.
            int Clamp(int v) { return v < 0 ? 0 : (v > 255 ? 255 : v); }
            // Alpha is not carried over, so the result is always opaque.
            return Color.FromArgb(Clamp(c.R + delta), Clamp(c.G + delta), Clamp(c.B + delta));
        }

        /// <summary>
        /// Unlike ApplyTheme, this decides dark or light from the colour's brightness rather than
        /// from COLORTHEME, and it uses BackColor directly.
        /// </summary>
        void SyncHostColor()
        {
            var c = BackColor;
            if (c.A == 0) return;                                            // 透明色不算真地色
            _bg = c;
            LastSampled = c;
            // 先按亮度判明暗，再定字色 / 组色 / 高亮色
            _dark = (c.R * 299 + c.G * 587 + c.B * 114) / 1000 < 128;
            _fg = _dark ? Color.FromArgb(220, 220, 220) : Color.FromArgb(32, 32, 32);
            _groupBg = Lighten(_bg, _dark ? 18 : -14);
            _groupFg = _dark ? Color.FromArgb(240, 240, 240) : Color.FromArgb(48, 48, 48);
            // In dark mode the hover colour is derived from the background, e.g. (51,51,51) gives
            // (85,85,85); in light mode it is a fixed light blue.
            _hot = _dark ? Lighten(_bg, 34) : Color.FromArgb(205, 226, 248);
            _tree.BackColor = _bg;
        }

        // 沿 Parent 链取第一个非默认背景色；都没有则用默认深蓝灰
        Color HostBackColor()
        {
            Color c = Color.Empty;
            // The walk starts with this control itself, so a non-default BackColor set on the pane
            // wins over any parent's.
            for (Control p = this; p != null; p = p.Parent)
                if (p.BackColor.A != 0 && p.BackColor.ToArgb() != Control.DefaultBackColor.ToArgb())
                { c = p.BackColor; break; }
            // The found colour is returned as it is. When nothing is found, the fixed (59,68,83)
            // is used; its luma is 67, so it counts as dark.
            return c.IsEmpty ? Color.FromArgb(59, 68, 83) : c;
        }

        void OnDrawNode(object sender, DrawTreeNodeEventArgs e)
        {
            Graphics g = e.Graphics;
            // The row spans the full client width from x 0, so the background fills behind the
            // indentation and the text alike.
            var rect = new Rectangle(0, e.Bounds.Y, _tree.ClientSize.Width, e.Bounds.Height);
            // The node's kind comes from the node itself: Name none marks the no-match hint, a
            // null Tag marks a group, and anything else is a tool.
            bool disabled = e.Node.Name == "none";
            bool group = e.Node.Tag == null && !disabled;
            bool hot = (e.State & TreeNodeStates.Hot) != 0 && !disabled;

            // Because the palette is recomputed here for every row, any colour set by ApplyTheme
            // or SyncHostColor lasts only until the next paint.
            Color bg = HostBackColor();       // 逐节点从 Parent 链取主机色
            LastSampled = bg;
            _dark = (bg.R * 299 + bg.G * 587 + bg.B * 114) / 1000 < 128;    // 亮度估算明暗
            _fg = _dark ? Color.FromArgb(220, 220, 220) : Color.FromArgb(32, 32, 32);
            _groupBg = Lighten(bg, _dark ? 18 : -14);
            _groupFg = _dark ? Color.FromArgb(240, 240, 240) : Color.FromArgb(48, 48, 48);
            _hot = _dark ? Lighten(bg, 34) : Color.FromArgb(205, 226, 248);
            // The comparisons keep the tree and the search bar from being restyled on every row
            // when the colour has not changed.
            if (_tree.BackColor.ToArgb() != bg.ToArgb()) _tree.BackColor = bg;
            if (_searchBar.BackColor.ToArgb() != bg.ToArgb()) ThemeSearch(bg);
            // Group rows always use the group colour, tool rows use the hover colour only while
            // hot, and the hint row uses the plain background.
            using (var b = new SolidBrush(group ? _groupBg : (hot ? _hot : bg)))
                g.FillRectangle(b, rect);
            int x = 6;
            if (disabled)
            {
                // The hint text is grey and starts 20 pixels in, level with the group titles.
                using (var f = new Font(_tree.Font, FontStyle.Regular))
                    g.DrawString(e.Node.Text, f, Brushes.Gray, x + 14, rect.Y + (rect.Height - f.Height) / 2);
                return;
            }
            // Groups draw their own arrow, pointing down when expanded and right when collapsed,
            // and then move the text 14 pixels to the right.
            if (group)
            {
                using (var f = new Font(_tree.Font.FontFamily, 8f))
                using (var b = new SolidBrush(_groupFg))
                    g.DrawString(e.Node.IsExpanded ? "▾" : "▸", f, b, x, rect.Y + 5);
                x += 14;
            }
            else
            {
                x += 14;   // 文字起点与折叠三角对齐
                // Tools whose icon did not load draw no image and keep their text at 20 pixels,
                // lined up with the group titles.
                if (!string.IsNullOrEmpty(e.Node.ImageKey) && _icons.Images.ContainsKey(e.Node.ImageKey))
                {
                    g.DrawImage(_icons.Images[e.Node.ImageKey], x, rect.Y + (rect.Height - 16) / 2, 16, 16);
                    // 16 pixels of icon plus a 6-pixel gap, so tool text with an icon starts at
                    // 42.
                    x += 22;
                }
            }
            // 折叠三角到类名 14、图标到功能名 22；无图功能与类名左齐
            using (var font = group ? new Font(_tree.Font, FontStyle.Bold)
                                    : new Font(_tree.Font, FontStyle.Regular))
            using (var b = new SolidBrush(group ? _groupFg : _fg))
            {
                // Text is centred vertically in the 24-pixel row by the font height.
                g.DrawString(e.Node.Text, font, b, x, rect.Y + (rect.Height - font.Height) / 2);
                if (!group && e.Node.Name == "vip")
                {
                    // The VIP tag is placed 2 pixels after the measured end of the name, in a
                    // smaller bold font moved down 3 pixels.
                    float nameWidth = g.MeasureString(e.Node.Text, font).Width;
                    using (var f = new Font(_tree.Font.FontFamily, 7f, System.Drawing.FontStyle.Bold))
                    using (var vip = new SolidBrush(Color.FromArgb(214, 158, 46)))
                        g.DrawString("VIP", f, vip, x + nameWidth + 2, rect.Y + (rect.Height - font.Height) / 2 + 3);
                }
            }
        }

        // 从本机图标目录载入功能图标
        void LoadIcons()
        {
            // The first existing directory in the list is used; if none exists, no icons load and
            // every tool is drawn without one.
            string dir = null;
            // 依次找本机图标目录
            foreach (var d in new[] { @"C:\Acute\CAD\ui\icons", @"E:\AcuteVS\Acute-RC\hosts\cad\ui\icons" })
                if (System.IO.Directory.Exists(d)) { dir = d; break; }
            if (dir == null) return;
            // Walks the same content BuildTree uses, so every icon name BuildTree can ask for is
            // tried.
            foreach (var grp in Content.Build())
                foreach (var it in grp.Items)
                {
                    // Skips names already in the list, since many items share an icon.
                    if (string.IsNullOrEmpty(it.Icon) || _icons.Images.ContainsKey(it.Icon)) continue;
                    // In dark mode the dark-variant file is tried first, falling back to the plain
                    // file when it is missing.
                    string file = it.Icon + (_dark ? "_16d.bmp" : "_16.bmp");
                    string path = System.IO.Path.Combine(dir, file);
                    if (!System.IO.File.Exists(path))
                        path = System.IO.Path.Combine(dir, it.Icon + "_16.bmp");
                    if (!System.IO.File.Exists(path)) continue;
                    try
                    {
                        // A copy is kept, so the file is released at once.
                        Bitmap bmp;
                        using (var src = new Bitmap(path)) bmp = new Bitmap(src);
                        // The fixed colour for the current mode is treated as the bitmap's
                        // background and made transparent before the image goes into the list.
                        bmp.MakeTransparent(_dark ? Color.FromArgb(45, 45, 45) : Color.FromArgb(240, 240, 240));
                        // The icon name becomes the image key that BuildTree and OnDrawNode look
                        // up; a bitmap that fails to load is skipped without error.
                        _icons.Images.Add(it.Icon, bmp);
                    }
                    catch { }
                }
        }

        void BuildTree()
        {
            // Splits on ASCII and ideographic spaces and drops empty pieces, so a filter with two
            // words and extra spaces gives two keys; an empty filter gives none and turns
            // filtering off.
            var keys = _filter.Length == 0 ? new string[0] : _filter.Split(new[] { ' ', '\u3000' }, StringSplitOptions.RemoveEmptyEntries);
            int hits = 0;
            // BeginUpdate and EndUpdate batch the rebuild into one repaint; the existing nodes and
            // their expand states are discarded.
            _tree.BeginUpdate(); _tree.Nodes.Clear();
            foreach (var grp in Content.Build())
            {
                var gn = new TreeNode(grp.Title) { Tag = null };
                foreach (var it in grp.Items)
                {
                    // Every key must match for an item to stay; with no keys, every item is kept.
                    if (keys.Length != 0 && !Matches(keys, grp, it)) continue;
                    // OnNodeClick and OnSearchKey run the command string stored in Tag; Name vip
                    // drives the label drawn in OnDrawNode.
                    var cn = new TreeNode(it.Text) { Tag = it.Cmd, Name = it.Vip ? "vip" : "" };
                    // An image key is set only when LoadIcons has actually loaded that icon, so
                    // BuildTree must run after LoadIcons for images to show.
                    if (!string.IsNullOrEmpty(it.Icon) && _icons.Images.ContainsKey(it.Icon))
                    {
                        cn.ImageKey = it.Icon;
                        cn.SelectedImageKey = it.Icon;
                    }
                    gn.Nodes.Add(cn);
                }
                if (keys.Length != 0 && gn.Nodes.Count == 0) continue;    // 搜索时无子项不出空组
                hits += gn.Nodes.Count;
                _tree.Nodes.Add(gn);
                // While searching, every shown group is expanded; otherwise each group's Open flag
                // decides.
                if (keys.Length != 0 || grp.Open) gn.Expand(); else gn.Collapse();
            }
            // The hint node is added only when a filter is active and no item matched in any
            // group.
            if (keys.Length != 0 && hits == 0)
                _tree.Nodes.Add(new TreeNode(L.T("没有找到匹配的功能")) { Tag = null, Name = "none" });   // 灰字提示
            _tree.EndUpdate();
        }

        // 搜索：每个词要命中 功能名 / 中文名 / 命令名 / 类名之一（不区分大小写）
        static bool Matches(string[] keys, Group g, Item it)
        {
            // Fields are joined with newlines so that a key cannot match across the boundary of
            // two fields. Because every command string contains ACUTE, a key such as t or cut
            // matches every item through Cmd.
            var hay = it.Text + "\n" + it.Zh + "\n" + it.Cmd + "\n" + g.Title + "\n" + g.Zh;
            foreach (var k in keys)
                if (hay.IndexOf(k, StringComparison.OrdinalIgnoreCase) < 0) return false;
            return true;
        }

        void OnNodeClick(object sender, TreeNodeMouseClickEventArgs e)
        {
            // The hint row does nothing when clicked.
            if (e.Node.Name == "none") return;
            var cmd = e.Node.Tag as string;
            // A null or empty Tag means a group header; a click anywhere on its row toggles it,
            // since no plus/minus glyph is shown.
            if (string.IsNullOrEmpty(cmd))
            {
                // 分组头：单击展开 / 收起
                if (e.Node.IsExpanded) e.Node.Collapse(); else e.Node.Expand();
                return;
            }
            Run(cmd);
        }

        // 发命令：SendStringToExecute 到当前文档
        void Run(string cmd)
        {
            // With no active document, the command is dropped silently.
            var doc = CadApp.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            // The keep-focus hook is turned off before the command is sent.
            SetKeepFocus(false);          // 让键盘回 AutoCAD
            // The trailing space ends the command at the command line. The flags activate the
            // document, do not wrap up an inactive one, and echo the command.
            doc.SendStringToExecute(cmd + " ", true, false, true);
        }
    }
}
