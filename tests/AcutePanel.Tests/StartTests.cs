// Jobs of the start, the palette commands, the palette itself and the menu.
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.StandIn;
using Xunit;

namespace Acute.Panel.Tests
{
    public class StartTests
    {
        /// <summary>
        /// Writes acute.ini with a [UI] section whose Lang is the given code, then sets L's private
        /// static _first back to true through Host.Set. The Theory below relies on this pairing:
        /// after Lang(lang), L.T is expected to return text in that language. Returning lang lets
        /// the call be passed straight into the Host constructor.
        /// </summary>
        static string Lang(string lang)
        {
            Host.Ini("C:\\Acute\\CAD\\ini\\acute.ini", "[UI]\nLang=" + lang + "\n");
            Host.Set(typeof(L), "_first", true);
            return lang;
        }

        [Fact]
        public void Start_BannerMenuAndPalette_ThenPanelCommands()
        {
            // Host.Fresh runs before the Host is built. The first DumpColor depends on that,
            // because it must print the message that the panel is not built yet.
            Host.Fresh();
            using (var h = new Host())
            {
                PanelCommands.DumpColor();
                Assert.Contains("面板还没建, 先敲 ACUTEPANEL。", h.Output);
                // Initialize is expected to print the loaded banner and the host's ACADVER line.
                new AcuteStartup2008().Initialize();
                Assert.Contains("Acute 锐角CAD插件 已加载（托管薄壳）。命令: ACUTEPANEL", h.Output);
                Assert.Contains("宿主 ACADVER 19.", h.Output);
                // The menu-attached message is checked only after Session.RunPending. The menu
                // step therefore has to show up as pending work rather than inside Initialize.
                Session.RunPending();
                Assert.Contains("Acute 菜单已挂到菜单栏上: C:\\Acute\\CAD\\ui\\legacy", h.Output);
                // The palette set and the pane are private statics of PanelCommands, read by
                // reflection through Host.Get. The tree must start with one top-level node per
                // group that Content.Build returns.
                Form palette = ((Autodesk.AutoCAD.Windows.PaletteSet)Host.Get(typeof(PanelCommands), "_ps")).Window;
                Assert.True(palette.Visible);
                var tree = (TreeView)Host.Get(typeof(AcutePane), "_tree", Host.Get(typeof(PanelCommands), "_pane"));
                Assert.Equal(Content.Build().Count, tree.Nodes.Count);

                // ShowPanel works as a toggle: the first call hides the visible palette and the
                // second shows it again. ShowPanelOnly then leaves it visible.
                PanelCommands.ShowPanel();
                Assert.False(palette.Visible);
                PanelCommands.ShowPanel();
                Assert.True(palette.Visible);
                PanelCommands.ShowPanelOnly();
                Assert.True(palette.Visible);
                PanelCommands.DumpColor();
                Assert.Contains("面板 = 老的文字树", h.Output);
                Assert.Contains("本次加载的 DLL = ", h.Output);
                // After the palette has been shown, acute_ui.ini is expected to hold Placed=1 in
                // its [Panel] section.
                Assert.Equal("1", Ini.Get("C:\\Acute\\CAD\\ini\\acute_ui.ini", "Panel", "Placed", ""));
                palette.BackColor = System.Drawing.Color.FromArgb(250, 160, 0);   // the host's colour reaches the rows as it is
                // The tree is redrawn before the next DumpColor, so the report can show the light
                // theme and the sampled colour RGB(250,160,0) exactly as it was set.
                tree.Refresh();
                PanelCommands.DumpColor();
                Assert.Contains("主题=浅色\n采样到的宿主色 = RGB(250,160,0)\n", h.Output);

                // While the menu is already attached, Menu only says so. Once the language is
                // switched to en, it loads AcuteMenu_en.cuix from the legacy ui folder.
                MenuCommands.Menu();
                Assert.Contains("菜单栏上的【Acute】已经挂着了。", h.Output);
                Lang("en");
                MenuCommands.Menu();
                Assert.Contains("Acute 菜单已换成当前界面语言: C:\\Acute\\CAD\\ui\\legacy/AcuteMenu_en.cuix", h.Output);
                // Puts the ini back to zh before the Host is disposed.
                Lang("zh");
            }
        }

        [Fact]
        public void Palette_FilterHintEnterClickFold()
        {
            Host.Fresh();
            using (var h = new Host())
            {
                PanelCommands.ShowPanelOnly();
                object pane = Host.Get(typeof(PanelCommands), "_pane");
                var tree = (TreeView)Host.Get(typeof(AcutePane), "_tree", pane);
                var search = (TextBox)Host.Get(typeof(AcutePane), "_search", pane);

                // Setting Text filters the tree straight away. With this term, the second-level
                // tool nodes that remain must be some, but fewer than all, of the items in every
                // group.
                search.Text = "标注";
                var shown = tree.Nodes.Cast<TreeNode>().SelectMany(g => g.Nodes.Cast<TreeNode>()).ToList();
                Assert.NotEmpty(shown);
                Assert.True(shown.Count < Content.Build().Sum(g => g.Items.Count));
                // Pressing Return in the search box queues the command held in the Tag of the
                // first tool still shown. h.Queued returns what was queued.
                Host.Call(pane, "OnSearchKey", search, new KeyEventArgs(Keys.Return));
                Assert.Equal((string)shown[0].Tag, h.Queued());

                TreeNode tool = shown[1];
                // A left click on a tool node queues that node's Tag in the same way.
                Host.Call(pane, "OnNodeClick", tree, new TreeNodeMouseClickEventArgs(tool, MouseButtons.Left, 1, 0, 0));
                Assert.Equal((string)tool.Tag, h.Queued());

                // A filter that matches nothing leaves exactly one top-level node, named none.
                search.Text = "没有这种功能zz";
                Assert.Equal("none", tree.Nodes.Cast<TreeNode>().Single().Name);

                // Clearing the filter brings the groups back. A click on a group node must flip
                // its expanded state.
                search.Text = "";
                TreeNode group = tree.Nodes[0];
                bool open = group.IsExpanded;
                Host.Call(pane, "OnNodeClick", tree, new TreeNodeMouseClickEventArgs(group, MouseButtons.Left, 1, 0, 0));
                Assert.NotEqual(open, group.IsExpanded);
            }
        }

        [Theory]
        [InlineData("en", "Tools", "dim")]
        [InlineData("ja", "機能", "寸法")]
        [InlineData("ko", "기능", "치수")]
        public void Lang_SwitchesPaletteTexts(string lang, string tools, string filter)
        {
            Host.Fresh();
            // Lang(lang) runs before the Host is built, so the Host starts with that language
            // already in acute.ini.
            using (var h = new Host(Lang(lang)))
            {
                Assert.Equal(tools, L.T("功能"));
                PanelCommands.ShowPanelOnly();
                object pane = Host.Get(typeof(PanelCommands), "_pane");
                var tree = (TreeView)Host.Get(typeof(AcutePane), "_tree", pane);
                ((TextBox)Host.Get(typeof(AcutePane), "_search", pane)).Text = filter;
                // A filter term written in that language must still match tools, so the first node
                // cannot be the none placeholder.
                Assert.NotEqual("none", tree.Nodes[0].Name);
                Lang("zh");
            }
        }
    }
}
