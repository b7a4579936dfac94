// Jobs of the 90° unfold (ACUTEBEND, AC002) and the nesting commands (ACUTENEST, AC001, ACUTENESTG,
// ACUTENESTG2) against the stand-in core, answered at the prompts: the drawing is checked afterwards.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.StandIn;
using Xunit;
using DbGroup = Autodesk.AutoCAD.DatabaseServices.Group;

namespace Acute.Panel.Tests
{
    /// <summary>
    /// Each test draws into a fresh Host, gives the prompt answers before calling the command, then
    /// checks h.Output and the entities appended after the ones it drew.
    /// </summary>
    public class NestTests
    {
        /// <summary>
        /// Pairs of xy become vertices with no bulge or width; an odd last value is dropped by the
        /// integer halving. The polyline goes on layer PARTS, the layer CheckSheets treats as part
        /// copies.
        /// </summary>
        internal static ObjectId Poly(Host h, bool closed, params double[] xy)
        {
            var pl = new Polyline();
            for (int i = 0; i < xy.Length / 2; i++) pl.AddVertexAt(i, new Point2d(xy[2 * i], xy[2 * i + 1]), 0, 0, 0);
            pl.Closed = closed;
            return h.Add(pl, "PARTS");
        }
        /// <summary>
        /// Corners run counterclockwise from (x, y), so vertex 0 is the lower left and vertex 2 the
        /// upper right, which the grouped test relies on.
        /// </summary>
        internal static ObjectId Rect(Host h, double x, double y, double w, double ht) { return Poly(h, true, x, y, x + w, y, x + w, y + ht, x, y + ht); }
        internal static ObjectId Circle(Host h, double x, double y, double r) { return h.Add(new Circle(new Point3d(x, y, 0), Vector3d.ZAxis, r), "PARTS"); }
        /// <summary>
        /// Handles joined by commas form the one text answer that selects those objects at a
        /// selection prompt.
        /// </summary>
        internal static string Hs(params ObjectId[] ids) { return string.Join(",", ids.Select(i => i.Handle.ToString())); }

        /// <summary>Every entity of model space that the command added.</summary>
        static List<Entity> Added(Host h, int before)
        {
            // Model space is read in append order, so skipping the count present before a command
            // leaves only what it added; the transaction only reads and is never committed.
            using (var tr = h.Db.TransactionManager.StartTransaction())
                return ((BlockTableRecord)tr.GetObject(h.Db.CurrentSpaceId)).Cast<ObjectId>().Skip(before)
                       .Select(id => (Entity)tr.GetObject(id, OpenMode.ForRead)).ToList();
        }
        static int Count(Host h) { return Added(h, 0).Count; }

        /// <summary>
        /// True when a's box lies within b's, each side allowed 1e-6 of slack.
        /// </summary>
        static bool Inside(Extents3d a, Extents3d b)
        {
            return a.MinPoint.X >= b.MinPoint.X - 1e-6 && a.MinPoint.Y >= b.MinPoint.Y - 1e-6 && a.MaxPoint.X <= b.MaxPoint.X + 1e-6 && a.MaxPoint.Y <= b.MaxPoint.Y + 1e-6;
        }
        /// <summary>
        /// Strict overlap with 1e-6 taken off each side, so boxes that merely touch, as parts
        /// spaced exactly, count as apart.
        /// </summary>
        static bool Overlap(Extents3d a, Extents3d b)
        {
            return a.MinPoint.X < b.MaxPoint.X - 1e-6 && b.MinPoint.X < a.MaxPoint.X - 1e-6 && a.MinPoint.Y < b.MaxPoint.Y - 1e-6 && b.MinPoint.Y < a.MaxPoint.Y - 1e-6;
        }

        /// <summary>The copies, frames and labels a nest added: copies inside one frame each, apart from each other.</summary>
        static List<Entity> CheckSheets(Host h, int before, int sheets, int[] perSheet)
        {
            List<Entity> added = Added(h, before);
            // Frames are told from copies by constant width 1 on layer 0; copies keep the PARTS
            // layer of their originals.
            var frames = added.OfType<Polyline>().Where(p => p.ConstantWidth == 1 && p.Layer == "0").ToList();
            var labels = added.OfType<DBText>().ToList();
            var copies = added.Where(e => e.Layer == "PARTS").ToList();
            Assert.Equal(sheets, frames.Count);
            // One label per sheet, in sheet order, carrying that sheet's piece count.
            Assert.Equal(perSheet.Select((k, i) => "第 " + (i + 1) + " 张板：" + k + " 件"), labels.Select(t => t.TextString));
            // Assert.Single fails if a copy sits in no frame or in two.
            foreach (Entity c in copies) Assert.Single(frames, f => Inside(c.GeometricExtents, f.GeometricExtents));
            // Parts apart from each other; what lies inside a part (its hole) goes with it.
            var outer = copies.Where(c => !copies.Any(o => o != c && Inside(c.GeometricExtents, o.GeometricExtents))).ToList();
            // Each unordered pair is checked once; a hole is left out of outer because its box
            // lies inside its plate's.
            for (int i = 0; i < outer.Count; i++)
                for (int j = i + 1; j < outer.Count; j++) Assert.False(Overlap(outer[i].GeometricExtents, outer[j].GeometricExtents));
            return copies;
        }

        [Fact]
        public void Unfold90_UProfileAndLineArcChain_FlatLengthPrintedAndDrawn()
        {
            using (var h = new Host())
            {
                ObjectId u = Poly(h, false, 100, 50, 100, 0, 0, 0, 0, 0, 0, 50);   // a repeated vertex is no piece
                // Answers: the polyline, a deduction of 2 per bend, and the start point. Segments
                // 50 + 100 + 0 + 50 give 200; two bends at 2 each leave 196.
                Session.Type(Hs(u), "2", "0,-300");
                Core32Commands.Unfold90();
                Assert.Contains("\n2 处 90° 折弯，直边合计 200.00，每处扣 2.00，展开长 196.00。", h.Output);
                // Skipping the polyline leaves the single drawn line, ending 196 along x from
                // (0,-300).
                var l1 = (Line)Added(h, 1).Single();
                Assert.Equal(new Point3d(196, -300, 0), l1.EndPoint);

                // a, arc and b form an L whose corner is rounded by a radius-20 arc from (80,-100)
                // to (100,-80).
                ObjectId a = h.Line(0, -100, 80, -100), arc = h.Add(new Arc(new Point3d(80, -80, 0), 20, 1.5 * Math.PI, 0)), b = h.Line(100, -30, 100, -80);
                // Picked out of chain order; the empty answer takes the default deduction, printed
                // as 0.00. The 170 matches both lines run on to the sharp corner (100,-100): 100 +
                // 70.
                Session.Type(Hs(b, a, arc), "", "0,-400");
                DimCommands.Ac002();
                Assert.Contains("\n1 处 90° 折弯，直边合计 170.00，每处扣 0.00，展开长 170.00。", h.Output);
                // Five entities precede this command: the U polyline, its unfold line, a, arc and
                // b.
                Assert.Equal(170, ((Line)Added(h, 5).Single()).Length, 6);
            }
        }

        [Fact]
        public void Unfold90_NoPickBrokenChainOrOtherAngle_ReasonAndNothingDrawn()
        {
            using (var h = new Host())
            {
                // l1 and l2 meet at a right angle at (100,0); far touches neither, and slant turns
                // 45° off l2's direction.
                ObjectId l1 = h.Line(0, 0, 100, 0), l2 = h.Line(100, 0, 100, 50), far = h.Line(300, 0, 400, 0), slant = h.Line(100, 50, 150, 100);
                // A cancelled pick first, then the broken chain, then the 45° turn; each run
                // prints its own reason.
                Session.Type("ESC");
                Core32Commands.Unfold90();
                Session.Type(Hs(l1, l2, far));
                Core32Commands.Unfold90();
                Session.Type(Hs(l1, l2, slant));
                Core32Commands.Unfold90();
                Assert.Contains("\n已取消。\n", h.Output);
                Assert.Contains("\n选中的 3 段连不成一条：有 1 段和其余的接不上。\n", h.Output);
                Assert.Contains("\n第 2 段和第 3 段之间转了 45.00°，不是 90° 折弯。\n", h.Output);
                // Only the four lines remain, so none of the three runs drew anything.
                Assert.Equal(4, Count(h));
            }
        }

        [Fact]
        public void Nest_PartsOfThreeSizes_PlacedInFramesWithoutOverlap_TooLargeNamed()
        {
            using (var h = new Host())
            {
                // Parts: three 300×200, two 250×250, three circles 120 across, a 1200×80 wider
                // than the 1000 sheet, and a 100×700 that only fits turned; eleven entities with
                // the hole.
                for (int i = 0; i < 3; i++) Rect(h, i * 320, -300, 300, 200);
                for (int i = 0; i < 2; i++) Rect(h, i * 270, -600, 250, 250);
                for (int i = 0; i < 3; i++) Circle(h, 100 + i * 150, 200, 60);
                ObjectId big = Rect(h, 0, 350, 1200, 80), tall = Rect(h, 700, 0, 100, 700);
                Circle(h, 750, 650, 20);   // a hole of the tall part: it goes along with it
                Session.Type("ALL", "1000", "500", "5");
                NestCommands.AcuteNest();
                // Nine pieces are every part but big; the four kinds are the three sizes plus the
                // tall one.
                Assert.Contains("\n9 件排进 2 张 1000.00×500.00 的板，间距 5.00。比板大、没排：" + big.Handle + "（1200.00×80.00）。\n（排入 9 件 / 4 种 / 用板 2 张）\n", h.Output);
                // Eleven originals precede the copies; two pieces go on the first sheet and seven
                // on the second.
                List<Entity> copies = CheckSheets(h, 11, 2, new[] { 2, 7 });
                // Nine pieces plus the copy of the hole.
                Assert.Equal(10, copies.Count);
                // Only the tall part, turned lengthwise, is over 699 wide.
                Polyline turned = copies.OfType<Polyline>().Single(p => p.GeometricExtents.MaxPoint.X - p.GeometricExtents.MinPoint.X > 699);
                Assert.Contains(copies.OfType<Circle>(), c => c.Radius == 20 && Inside(c.GeometricExtents, turned.GeometricExtents));

                int before = Count(h);
                // A cancelled pick through the AC001 alias adds nothing to the drawing.
                Session.Type("ESC");
                NestCommands.Ac001();
                Assert.EndsWith("\n× 没选中要排的图形。\n", h.Output);
                Assert.Equal(before, Count(h));
            }
        }

        [Fact]
        public void NestGrouped_EachGroupPlacedAsOnePiece()
        {
            using (var h = new Host())
            {
                // a and b sit 110 apart on one baseline; c's centre is 50 above the middle of d.
                ObjectId a = Rect(h, 0, 0, 100, 50), b = Rect(h, 110, 0, 100, 50), c = Circle(h, 400, 30, 30), d = h.Add(new Line(new Point3d(370, -20, 0), new Point3d(430, -20, 0)), "PARTS");
                Rect(h, 0, 200, 150, 150);
                using (var tr = h.Db.TransactionManager.StartTransaction())
                {
                    var gd = (DBDictionary)tr.GetObject(h.Db.GroupDictionaryId, OpenMode.ForWrite);
                    // Each group is keyed G plus its first member's handle, which keeps the
                    // dictionary keys distinct.
                    foreach (var g in new[] { new[] { a, b }, new[] { c, d } })
                    {
                        var grp = new DbGroup("", true);
                        gd.SetAt("G" + g[0].Handle, grp);
                        foreach (ObjectId id in g) grp.Append(id);
                    }
                    tr.Commit();
                }
                Session.Type("ALL", "1000", "500", "5");
                // Two groups and the free 150 square make three pieces of three kinds on one
                // sheet.
                NestCommands.AcuteNestG2();
                Assert.Contains("（排入 3 件 / 3 种 / 用板 1 张）", h.Output);
                List<Entity> copies = CheckSheets(h, 5, 1, new[] { 3 });
                // Picks the two 50-high rectangles by the heights of vertex 0 and vertex 2, which
                // leaves out the 150 square.
                var rects = copies.OfType<Polyline>().Where(p => p.GetPoint2dAt(0).Y < p.GetPoint2dAt(2).Y - 49 && p.GetPoint2dAt(2).Y - p.GetPoint2dAt(0).Y < 51).ToList();
                // b's copy lies 110 to the right of a's, as drawn.
                Assert.Equal(110, rects[1].GetPoint2dAt(0).X - rects[0].GetPoint2dAt(0).X, 6);
                Assert.Equal(rects[0].GetPoint2dAt(0).Y, rects[1].GetPoint2dAt(0).Y, 6);
                Circle cc = copies.OfType<Circle>().Single();
                Line dd = copies.OfType<Line>().Single();
                // The circle keeps its offset above the line: 30 minus -20 gives 50.
                Assert.Equal(new Vector3d(0, 50, 0), cc.Center - new Point3d((dd.StartPoint.X + dd.EndPoint.X) / 2, dd.StartPoint.Y, 0));

                Session.Type("ESC");
                // Cancelling the other grouped nest prints the no-selection message.
                NestCommands.AcuteNestG();
                Assert.EndsWith("\n× 没选中要排的图形。\n", h.Output);
            }
        }
    }
}
