// Jobs of ACUTESWATCH: colour by index or true colour, locked layers, the format hint and the colour dialog.
using System.Windows.Forms;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.StandIn;
using Xunit;

namespace Acute.Panel.Tests
{
    public class PanelTests
    {
        [Fact]
        public void Swatch_RgbOnAciTableGivesIndex_LockedLayerCounted()
        {
            using (var h = new Host())
            {
                // a is on the current layer; b goes on L1, which is locked before the command
                // runs.
                ObjectId a = h.Line(0, 0, 10, 0), b = h.Line(0, 5, 10, 5, "L1");
                h.Lock("L1");
                // 255,0,0 matches colour index 1, so a gets index 1, while b on the locked layer
                // stays ByLayer (256).
                Session.Type("255,0,0", "ALL");
                PanelCommands.Swatch();
                Assert.Equal(1, h.Open<Entity>(a).ColorIndex);
                Assert.Equal(256, h.Open<Entity>(b).ColorIndex);
                Assert.Contains("改颜色：1 个对象改成 red。有 1 个在锁定图层上，没改。", h.Output);
            }
        }

        [Fact]
        public void Swatch_TrueColourOnPickFirst_FormatHint_PickDialog()
        {
            using (var h = new Host())
            {
                ObjectId a = h.Line(0, 0, 10, 0), b = h.Line(0, 5, 10, 5);
                // With a pick-first set the command takes it, so only the colour is answered.
                h.Doc.Editor.SetImpliedSelection(new[] { a });
                Session.Type("10,20,30");
                PanelCommands.Swatch();
                Color c = h.Open<Entity>(a).Color;
                // A true colour is stored with the three channels as typed.
                Assert.Equal(new byte[] { 10, 20, 30 }, new[] { c.Red, c.Green, c.Blue });
                Assert.Equal(256, h.Open<Entity>(b).ColorIndex);

                // Two numbers instead of three draw the format hint.
                Session.Type("1,2");
                PanelCommands.Swatch();
                Assert.Contains("颜色要写成 R,G,B(如 255,0,0)或 pick。", h.Output);

                // The dialog is answered from inside its own modal loop.
                var t = new Timer { Interval = 50 };
                // Polls every 50 ms until the dialog form exists, stops itself, types index 3 and
                // clicks OK.
                t.Tick += (s, e) =>
                {
                    Form f = Autodesk.AutoCAD.Windows.ColorDialog.Open;
                    if (f == null) return;
                    t.Stop(); f.Controls["value"].Text = "3"; ((Button)f.Controls["ok"]).PerformClick();
                };
                t.Start();
                // Clearing pick-first makes the command prompt for objects, answered with b's
                // handle.
                h.Doc.Editor.SetImpliedSelection(new ObjectId[0]);
                Session.Type("pick", b.Handle.ToString());
                PanelCommands.Swatch();
                Assert.Equal(3, h.Open<Entity>(b).ColorIndex);
            }
        }
    }
}
