// Jobs of the palette's toolbox path (QtPane over the engine stand-in in engine/, found through
// ACUTECAD_DIR): the pane and its report, clicks, the spec the engine holds, and the default start.
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.StandIn;
using Autodesk.AutoCAD.Windows;
using Xunit;

namespace Acute.Panel.Tests
{
    /// <summary>
    /// Each test runs inside Panel, so the engine search, ACUTECAD_DIR and the palette are reset
    /// both before and after its job.
    /// </summary>
    public class EngineTests
    {
        /// <summary>
        /// The engine folder next to the assembly that holds QtToolbox; tests set ACUTECAD_DIR to
        /// it when the pane should load the engine.
        /// </summary>
        static readonly string EngineDir = Path.Combine(Path.GetDirectoryName(typeof(QtToolbox).Assembly.Location), "engine");

        /// <summary>
        /// The engine export is reached through libdl's dlopen and dlsym, so these tests need a
        /// Linux runtime with libdl.so.2.
        /// </summary>
        [DllImport("libdl.so.2")] static extern IntPtr dlopen(string path, int flags);
        [DllImport("libdl.so.2")] static extern IntPtr dlsym(IntPtr h, string name);
        /// <summary>
        /// The command goes in as UTF-16, the engine writes up to cap bytes of info, and the return
        /// value is what the tests assert as accepted (1) or refused (0).
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        delegate int ClickFn(string cmd, byte[] info, int cap);

        /// <summary>A user's click on cmd in the toolbox, through the engine's click export; info = "WxH\nspec".</summary>
        static int Click(string cmd, out string info)
        {
            // With RTLD_NOLOAD, dlopen returns the library only if it is already loaded, so the
            // click goes to the engine the pane attached and does not load a fresh copy.
            IntPtr h = dlopen(Path.Combine(EngineDir, "AcuteCADEngine.dll"), 2 | 4 /* RTLD_NOW | RTLD_NOLOAD */);
            // 1 << 18 is 262144 bytes, which leaves room for the whole size line and spec.
            var buf = new byte[1 << 18];
            int rc = Marshal.GetDelegateForFunctionPointer<ClickFn>(dlsym(h, "AcuteToolboxClick"))(cmd, buf, buf.Length);
            // The info ends at the first zero byte the engine wrote and is read as UTF-8.
            info = Encoding.UTF8.GetString(buf, 0, Array.IndexOf(buf, (byte)0));
            return rc;
        }

        /// <summary>ACUTEPANEL at a new start with ACUTECAD_DIR = dir; QtToolbox searches again before and after.</summary>
        static void Panel(string dir, Action<Host, PaletteSet> job, string lang = "zh")
        {
            // The search is reset before the variable is set, so QtToolbox looks again with the
            // new folder and does not keep an earlier test's result.
            ResetEngineSearch();
            Environment.SetEnvironmentVariable("ACUTECAD_DIR", dir);
            try
            {
                // Fresh removes any palette, boot flag and menu groups left by an earlier test
                // before the new Host opens its drawing.
                Host.Fresh();
                using (var h = new Host(lang))
                {
                    PanelCommands.ShowPanel();
                    // ShowPanel keeps the palette in PanelCommands' private _ps field, so the test
                    // reads it back by reflection.
                    job(h, (PaletteSet)Host.Get(typeof(PanelCommands), "_ps"));
                }
            }
            finally
            {
                // This cleanup runs even when the job's asserts throw, and resetting _first makes
                // L reread the ini in the next test.
                Host.Fresh();
                Environment.SetEnvironmentVariable("ACUTECAD_DIR", null);
                ResetEngineSearch();
                Host.Set(typeof(L), "_first", true);
            }
        }

        static void ResetEngineSearch()
        {
            // Clearing _tried, the three entry delegates, LoadedFrom and Why makes QtToolbox act
            // as if it had never searched.
            Host.Set(typeof(QtToolbox), "_tried", false);
            foreach (string f in new[] { "_attach", "_detach", "_reload" }) Host.Set(typeof(QtToolbox), f, null);
            Host.Set(typeof(QtToolbox), "LoadedFrom", "");
            Host.Set(typeof(QtToolbox), "Why", "");
        }

        /// <summary>
        /// This is null when the panel fell back to the text tree, as the last test asserts.
        /// </summary>
        static QtPane Pane { get { return (QtPane)Host.Get(typeof(PanelCommands), "_qt"); } }

        [Fact]
        public void AcuteCadDir_PanelShowsQtPane_ColorReportsEngine_EngineGetsPaneSize()
        {
            Panel(EngineDir, (h, ps) =>
            {
                Assert.True(ps.Window.Visible);
                Assert.True(Pane.Attached);
                PanelCommands.DumpColor();
                Assert.Contains("\n面板 = Qt 工具箱(已挂上)\n引擎 = " + Path.Combine(EngineDir, "AcuteCADEngine.dll") + "\n", h.Output);

                string first, info;
                // A null command makes the click only fill in the info, which is used here to read
                // the size line.
                Click(null, out first);
                Assert.StartsWith(Pane.ClientSize.Width + "x" + Pane.ClientSize.Height + "\n", first);
                // If the second size line differed only through a resize, the engine must follow
                // the pane rather than keep the size from attach.
                ps.Size = new Size(260, 500);
                Click(null, out info);
                Assert.StartsWith(Pane.ClientSize.Width + "x" + Pane.ClientSize.Height + "\n", info);
                Assert.NotEqual(first, info);
            });
        }

        [Fact]
        public void Click_ToolQueuedFocusReturned_SwatchRecolours_OthersRefused()
        {
            Panel(EngineDir, (h, ps) =>
            {
                ObjectId a = h.Line(0, 0, 10, 0);
                string info;
                // An unknown command is refused with 0 and queues nothing.
                Assert.Equal(0, Click("ACUTENOSUCH", out info));
                Assert.False(Session.HasPending);
                // CheckFocus is invoked directly to act as the pane's timer tick.
                Host.Call(Pane, "CheckFocus");   // the pane's timer: the click left the focus in the toolbox
                Assert.True(ps.KeepFocus);

                // An accepted tool returns 1, gives focus back to the drawing and queues its
                // command text.
                Assert.Equal(1, Click("ACUTEDIMT", out info));
                Assert.False(ps.KeepFocus);
                Assert.Equal("ACUTEDIMT", h.Queued());

                // Swatch 1,2,3 is refused while 255,0,0 is accepted. The recolour waits in Session
                // until RunPending and then applies to the implied selection, giving ColorIndex 1.
                Assert.Equal(0, Click("ACUTESWATCH 1,2,3", out info));
                Assert.Equal(1, Click("ACUTESWATCH 255,0,0", out info));
                h.Doc.Editor.SetImpliedSelection(new[] { a });
                Session.RunPending();
                Assert.Equal(1, h.Open<Entity>(a).ColorIndex);
                Assert.Contains("改颜色：1 个对象改成 red。", h.Output);
            });
        }

        [Fact]
        public void Spec_GroupsAndToolsInLanguage_Swatches_SkinReloadedOnHostColour()
        {
            Panel(EngineDir, (h, ps) =>
            {
                string info;
                Click(null, out info);
                foreach (Group g in Content.Build())
                {
                    // Empty groups are not checked. Every other group's title and each item's cmd
                    // and label must appear as JSON in the spec.
                    if (g.Items.Count == 0) continue;
                    Assert.Contains("{\"title\":\"" + g.Title + "\"", info);
                    foreach (Item it in g.Items) Assert.Contains("{\"cmd\":\"" + it.Cmd + "\",\"label\":\"" + it.Text + "\"", info);
                }
                // With lang "en", the group titles come in English, along with a short title.
                Assert.Contains("{\"title\":\"Dimensions\",\"short\":\"Dims\"", info);
                Assert.Contains("\"swatches\":[\"#ff0000\",\"#ff7f00\",", info);
                // No skin is sent until the host colour is read from a window that has one.
                Assert.DoesNotContain("\"skin\"", info);

                // 40, 50, 60 give the hex "#28323c" (0x28, 0x32, 0x3c), and a background this dark
                // makes the pane dark.
                ps.Window.BackColor = Color.FromArgb(40, 50, 60);
                Click(null, out info);
                Assert.Contains("\"skin\":\"#28323c\"", info);
                Assert.True(Pane.IsDark);
            }, "en");
        }

        [Fact]
        public void NoAcuteCadDir_OldTextTree_EngineNotFound()
        {
            Panel(null, (h, ps) =>
            {
                // Without ACUTECAD_DIR no engine is found, so _qt stays null and the report names
                // the missing dll.
                Assert.Null(Pane);
                PanelCommands.DumpColor();
                Assert.Contains("\n面板 = 老的文字树\n引擎 = (没加载) 找不到 AcuteCADEngine.dll\n", h.Output);
            });
        }
    }
}
