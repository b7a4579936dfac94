// Jobs of the palette commands: ACUTESWATCH.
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
                ObjectId a = h.Line(0, 0, 10, 0), b = h.Line(0, 5, 10, 5, "L1");
                h.Lock("L1");
                Session.Type("255,0,0", "ALL");
                PanelCommands.Swatch();
                Assert.Equal(1, h.Open<Entity>(a).ColorIndex);
                Assert.Equal(256, h.Open<Entity>(b).ColorIndex);
                Assert.Contains("改颜色：1 个对象改成 red。有 1 个在锁定图层上，没改。", h.Output);
            }
        }
    }
}
