// Jobs of the parts, drawings, pipe heater, custom nesting and quotation tools (tool numbers
// 1101-1114, 1201-1204, 1301-1303, 1401) against the stand-in core, answered at the prompts: the
// drawing, or the files written, checked afterwards.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.StandIn;
using Xunit;
using Docs = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using static Acute.Panel.Tests.NestTests;

namespace Acute.Panel.Tests
{
    /// <summary>
    /// Each test draws parts in a fresh Host, gives the prompt answers first, runs a command and
    /// checks h.Output, the entities or the files left behind.
    /// </summary>
    public class PartToolTests
    {
        /// <summary>
        /// Text 8 high on PARTS; in the custom nest test an x3 beside a part sets its quantity.
        /// </summary>
        static ObjectId Text(Host h, double x, double y, string s) { return h.Add(new DBText { Position = new Point3d(x, y, 0), Height = 8, TextString = s }, "PARTS"); }
        /// <summary>A plate with a round hole in its middle.</summary>
        static ObjectId[] Part(Host h, double x, double y, double w, double ht, double r) { return new[] { Rect(h, x, y, w, ht), Circle(h, x + w / 2, y + ht / 2, r) }; }

        /// <summary>Model space now, from the index-th entity on.</summary>
        static List<Entity> Ents(Host h, int from = 0)
        {
            // Append order, so from skips what was drawn before a command.
            using (var tr = h.Db.TransactionManager.StartTransaction())
                return ((BlockTableRecord)tr.GetObject(h.Db.CurrentSpaceId)).Cast<ObjectId>().Skip(from).Select(id => (Entity)tr.GetObject(id, OpenMode.ForRead)).ToList();
        }
        /// <summary>
        /// Single throws unless exactly one reference of that block exists in model space.
        /// </summary>
        static BlockReference Ref(Host h, string block) { return Ents(h).OfType<BlockReference>().Single(b => b.Name == block); }
        /// <summary>
        /// Tag to text of each attribute; a duplicate tag would make ToDictionary throw.
        /// </summary>
        static Dictionary<string, string> Atts(Host h, BlockReference br)
        {
            using (var tr = h.Db.TransactionManager.StartTransaction())
                return br.AttributeCollection.Cast<ObjectId>().Select(a => (AttributeReference)tr.GetObject(a, OpenMode.ForRead)).ToDictionary(a => a.Tag, a => a.TextString);
        }
        /// <summary>
        /// Containment with slack tol on every side.
        /// </summary>
        static bool Within(Extents3d a, Extents3d b, double tol = 1e-6)
        {
            return a.MinPoint.X >= b.MinPoint.X - tol && a.MinPoint.Y >= b.MinPoint.Y - tol && a.MaxPoint.X <= b.MaxPoint.X + tol && a.MaxPoint.Y <= b.MaxPoint.Y + tol;
        }
        /// <summary>
        /// Apart when the boxes are separated along x or y; touching at an edge counts as apart.
        /// </summary>
        static bool Apart(Extents3d a, Extents3d b)
        {
            return a.MaxPoint.X <= b.MinPoint.X + 1e-6 || b.MaxPoint.X <= a.MinPoint.X + 1e-6 || a.MaxPoint.Y <= b.MinPoint.Y + 1e-6 || b.MaxPoint.Y <= a.MinPoint.Y + 1e-6;
        }

        /// <summary>A new folder for files; the drawing saved in it when given.</summary>
        static string Folder(Host h = null)
        {
            // A GUID keeps each call's folder unique, so tests do not read each other's files.
            string dir = Path.Combine(Path.GetTempPath(), "acute-parts-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            // Saving gives the drawing a path; commands that write or look up files use its
            // folder, and the export test fails before this.
            if (h != null) h.Db.SaveAs(Path.Combine(dir, "parts.dxf"), DwgVersion.Current);
            return dir;
        }
        /// <summary>A DXF drawing of the stand-in's subset: circles (x, y, r) on layer PARTS.</summary>
        static void Dxf(string path, params double[] xyr)
        {
            // Only an ENTITIES section: per circle, code 0 type, 8 layer, 10 and 20 centre, 40
            // radius.
            var s = new System.Text.StringBuilder("0\nSECTION\n2\nENTITIES\n");
            for (int i = 0; i < xyr.Length; i += 3) s.Append("0\nCIRCLE\n8\nPARTS\n10\n" + xyr[i] + "\n20\n" + xyr[i + 1] + "\n40\n" + xyr[i + 2] + "\n");
            File.WriteAllText(path, s.Append("0\nENDSEC\n0\nEOF\n").ToString());
        }

        /// <summary>A block of a 40×20 plate, referenced at (x, y) with a MATERIAL attribute unless material is null.</summary>
        static ObjectId PartRef(Host h, string block, string material, double x, double y)
        {
            // The definition is made on the first call for a name only; later calls just add
            // references to it.
            using (var tr = h.Db.TransactionManager.StartTransaction())
            {
                var bt = (BlockTable)tr.GetObject(h.Db.BlockTableId, OpenMode.ForWrite);
                if (!bt.Has(block))
                {
                    var def = new BlockTableRecord { Name = block };
                    bt.Add(def);
                    var pl = new Polyline();
                    // A closed 40×20 outline at the block origin, so a reference's box runs from
                    // (x, y) to (x+40, y+20).
                    foreach (var p in new[] { new Point2d(0, 0), new Point2d(40, 0), new Point2d(40, 20), new Point2d(0, 20) }) pl.AddVertexAt(pl.NumberOfVertices, p, 0, 0, 0);
                    pl.Closed = true;
                    def.AppendEntity(pl);
                }
                var br = new BlockReference(new Point3d(x, y, 0), bt[block]);
                ObjectId id = ((BlockTableRecord)tr.GetObject(h.Db.CurrentSpaceId, OpenMode.ForWrite)).AppendEntity(br);
                tr.AddNewlyCreatedDBObject(br, true);
                // With no material the reference carries no attributes at all.
                if (material == null) { tr.Commit(); return id; }
                // The attribute is appended to the reference alone; the block defines none.
                var ar = new AttributeReference { Tag = "MATERIAL", TextString = material, Position = new Point3d(x, y - 5, 0), Height = 2 };
                br.AttributeCollection.AppendAttribute(ar);
                tr.AddNewlyCreatedDBObject(ar, true);
                tr.Commit();
                return id;
            }
        }

        [Fact]
        public void MakeBlockPartBlockAutoBlocks_BlocksMadeReferencesInPlace()
        {
            using (var h = new Host())
            {
                // Plates: a 100×50 at the origin, b 60×40 at (200,0), c 80×80 at (0,100), each
                // with a centred hole.
                ObjectId[] a = Part(h, 0, 0, 100, 50, 10), b = Part(h, 200, 0, 60, 40, 5), c = Part(h, 0, 100, 80, 80, 20);
                // Selection, block name A and base point (10,20).
                Session.Type(Hs(a), "A", "10,20");
                DimCommands.AcuteMkblk();
                BlockReference ra = Ref(h, "A");
                Assert.Contains("选中建块：2 个对象做成块 A，基点 (10.00, 20.00)，参照 " + ra.Handle + "。", h.Output);
                // Placed at the base point yet with extents from (0,0), so the geometry stays
                // where it was drawn.
                Assert.Equal(new Point3d(10, 20, 0), ra.Position);
                Assert.Equal(new Point3d(0, 0, 0), ra.GeometricExtents.MinPoint);
                Assert.True(a.All(id => id.IsErased));

                Session.Type(Hs(b), "BRACKET", "4");
                DimCommands.Ac1103();
                BlockReference rb = Ref(h, "BRACKET");
                // The reference sits at b's lower-left corner, and the name and quantity answers
                // come back as NAME and QTY attributes.
                Assert.Equal(new Point3d(200, 0, 0), rb.Position);
                Assert.Equal(new Dictionary<string, string> { { "NAME", "BRACKET" }, { "QTY", "4" } }, Atts(h, rb));

                // With prefix P the single part becomes block P1 at its lower-left corner.
                Session.Type(Hs(c), "P");
                DimCommands.AcuteAutoblk2();
                Assert.Contains("自动成块：1 个零件做成了 1 个块：P1（参照 " + Ref(h, "P1").Handle + "）。", h.Output);
                Assert.Equal(new Point3d(0, 100, 0), Ref(h, "P1").Position);
                // Only the three references remain once every original is erased.
                Assert.Equal(3, Ents(h).Count);

                // Cancelled picks on the other two commands print their no-selection messages.
                Session.Type("ESC");
                DimCommands.AcuteMkblk2();
                Assert.EndsWith("\n× 没选中对象。\n", h.Output);
                Session.Type("ESC");
                DimCommands.AcuteAutoblk();
                Assert.EndsWith("\n× 没选中零件。\n", h.Output);
            }
        }

        [Fact]
        public void PartInfoAndMaterials_AttributesSetOnEachPartBlock()
        {
            using (var h = new Host())
            {
                // p already has MATERIAL Q235; q's MATERIAL is empty.
                ObjectId p = PartRef(h, "P", "Q235", 0, 0), q = PartRef(h, "Q", "", 100, 0);
                // ALL, then QTY 3 and THICK 2 for every part block.
                Session.Type("ALL", "3", "2");
                DimCommands.AcutePartinfo();
                Session.Type(Hs(q), "SUS304");
                DimCommands.Ac1105();
                Assert.Contains("\n零件信息：2 个零件块设了 QTY=3、THICK=2。\n", h.Output);
                Assert.Contains("\n材质库：1 个零件块的材质设成 SUS304。\n", h.Output);
                // QTY and THICK are added beside the existing material, which is kept.
                Assert.Equal(new Dictionary<string, string> { { "MATERIAL", "Q235" }, { "QTY", "3" }, { "THICK", "2" } }, Atts(h, h.Open<BlockReference>(p)));
                // The empty material is overwritten.
                Assert.Equal("SUS304", Atts(h, h.Open<BlockReference>(q))["MATERIAL"]);
            }
        }

        [Fact]
        public void SortParts_ARowPerMaterialFromThePoint()
        {
            using (var h = new Host())
            {
                // Two Q235 references and one SUS304, picked as ALL and laid out from (0,0).
                ObjectId a = PartRef(h, "P", "Q235", 0, 0), b = PartRef(h, "Q", "SUS304", 300, 300), c = PartRef(h, "P", "Q235", 500, 100);
                Session.Type("ALL", "0,0");
                DimCommands.AcutePartcls2();
                Assert.Contains("\n零件分类：Q235：2 件、SUS304：1 件，3 个零件块按材质排成 2 行。\n", h.Output);
                Extents3d ea = h.Open<BlockReference>(a).GeometricExtents, eb = h.Open<BlockReference>(b).GeometricExtents, ec = h.Open<BlockReference>(c).GeometricExtents;
                // a and c share the Q235 row, so their tops match.
                Assert.Equal(ea.MaxPoint.Y, ec.MaxPoint.Y, 6);
                // a left of c, the SUS304 row under the Q235 row, and the first row hanging below
                // the point.
                Assert.True(ea.MaxPoint.X < ec.MinPoint.X && eb.MaxPoint.Y < ea.MinPoint.Y && ea.MaxPoint.Y <= 0);
                // One label per row, in row order.
                Assert.Equal(new[] { "Q235：2 件", "SUS304：1 件" }, Ents(h).OfType<DBText>().Select(t => t.TextString));
            }
        }

        [Fact]
        public void ExportParts_ADxfFilePerPartBlock_ReadableBack()
        {
            using (var h = new Host())
            {
                // Two references of P and one of Q: one file per block, not per reference.
                PartRef(h, "P", "Q235", 0, 0); PartRef(h, "P", "Q235", 100, 0); PartRef(h, "Q", "", 200, 0);
                Session.Type("ALL");
                DimCommands.AcutePartexp();
                // Before saving, the drawing has no folder, so nothing is exported.
                Assert.EndsWith("\n× 图纸还没存盘，不知道零件文件放哪个文件夹。\n", h.Output);
                string dir = Folder(h);
                Session.Type("ALL");
                DimCommands.Ac1107();
                // Files named after the blocks go in the drawing's folder.
                Assert.Contains("零件导出：2 种零件块写了 2 个 DXF 文件：" + dir + "/P.dxf、" + dir + "/Q.dxf。", h.Output);
                // Read back into a separate database made without default objects.
                var db = new Database(false, true);
                db.ReadDwgFile(Path.Combine(dir, "P.dxf"), FileShare.Read, true, "");
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var ms = (BlockTableRecord)tr.GetObject(((BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead))[BlockTableRecord.ModelSpace], OpenMode.ForRead);
                    var ents = ms.Cast<ObjectId>().Select(id => (Entity)tr.GetObject(id, OpenMode.ForRead)).ToList();
                    // The outline sits at the file's origin with its 40×20 size; the material
                    // comes back as plain text.
                    Assert.Equal(new Point3d(40, 20, 0), ents.OfType<Polyline>().Single().GeometricExtents.MaxPoint);
                    Assert.Equal("Q235", ents.OfType<DBText>().Single().TextString);
                }
            }
        }

        [Fact]
        public void PartList_ARowPerBlockWithMaterialAndCount()
        {
            using (var h = new Host())
            {
                // Q has no MATERIAL attribute, which the list shows as a dash.
                PartRef(h, "P", "Q235", 0, 0); PartRef(h, "P", "Q235", 100, 0); PartRef(h, "Q", "", 200, 0);
                Session.Type("ALL", "0,-50");
                DimCommands.AcutePartlist();
                Assert.Contains("\n零件列表：2 种零件共 3 件，列在 (0.00, -50.00) 起的 3 行里。\n", h.Output);
                var rows = Ents(h).OfType<DBText>().ToList();
                Assert.Equal(new[] { "序号  名称  材质  数量", "1  P  Q235  2", "2  Q  -  1" }, rows.Select(t => t.TextString));
                // Rows descend one below another, the header already below the given y of -50.
                Assert.True(rows.Zip(rows.Skip(1), (u, v) => u.Position.Y > v.Position.Y).All(x => x) && rows[0].Position.Y < -50);
            }
        }

        [Fact]
        public void PartLibrary_APartInsertedFromAFile()
        {
            using (var h = new Host())
            {
                string dir = Folder(h);
                // washer.dxf holds circles of radius 30 and 12 centred at the origin.
                Dxf(Path.Combine(dir, "washer.dxf"), 0, 0, 30, 0, 0, 12);
                // A bare file name is looked up in the saved drawing's folder.
                Session.Type("washer.dxf", "500,100");
                DimCommands.AcutePartlib2();
                BlockReference r = Ref(h, "washer");
                Assert.Contains("\n零件库：" + dir + "/washer.dxf 插成块 washer，参照 " + r.Handle + " 在 (500.00, 100.00)。\n", h.Output);
                // The outer circle's box starts 30 left of and below the insertion point
                // (500,100).
                Assert.Equal(new Point3d(470, 70, 0), r.GeometricExtents.MinPoint);
                Session.Type("missing.dxf", "0,0");
                DimCommands.Ac1109();
                Assert.EndsWith("\n× 零件文件 " + dir + "/missing.dxf 插不进来（文件不在或读不了）。\n", h.Output);
            }
        }

        [Fact]
        public void FillRegion_CopiesInsideTheBoundary_ClearOfWhatLiesThere()
        {
            using (var h = new Host())
            {
                // Boundary 100×60; the 10×10 part and the radius-10 hole both lie inside it and
                // must be kept clear of.
                ObjectId edge = Rect(h, 0, 0, 100, 60), part = Circle(h, 10, 10, 5), hole = Circle(h, 70, 40, 10);
                // Boundary, the part to copy, then the gap.
                Session.Type(Hs(edge), Hs(part), "2");
                DimCommands.AcuteFillblk();
                Assert.Contains("\n区域填充：" + edge.Handle + " 围成的区域里放了 22 份副本（每份 1 个对象，10.00×10.00，间距 2.00）。\n", h.Output);
                // Skips the three originals; each copy must stay in the boundary box and off the
                // hole and the original part.
                List<Entity> copies = Ents(h, 3);
                Assert.Equal(22, copies.OfType<Circle>().Count(c => c.Radius == 5));
                foreach (Entity c in copies)
                {
                    Assert.True(Within(c.GeometricExtents, h.Open<Polyline>(edge).GeometricExtents));
                    Assert.True(Apart(c.GeometricExtents, h.Open<Circle>(hole).GeometricExtents) && Apart(c.GeometricExtents, h.Open<Circle>(part).GeometricExtents));
                }
                // A single line encloses nothing.
                ObjectId open = h.Line(0, -10, 50, -10);
                Session.Type(Hs(open));
                DimCommands.Ac1110();
                Assert.EndsWith("\n× " + open.Handle + " 围不成区域。\n", h.Output);
            }
        }

        [Fact]
        public void NumberRegions_InReadingOrder_AtTheirCentres()
        {
            using (var h = new Host())
            {
                // Plates 100×50, 60×40 and 80×80 at (0,0), (200,100) and (0,100).
                Part(h, 0, 0, 100, 50, 10); Part(h, 200, 100, 60, 40, 5); Part(h, 0, 100, 80, 80, 20);
                // Numbering starts at 5.
                Session.Type("ALL", "5");
                DimCommands.AcuteRegno2();
                // Top row left to right, then the lower row: 5 is the 80×80, 6 the 60×40, 7 the
                // 100×50. Each area takes off its hole: 6400 − π·400 = 5143.36, 2400 − π·25 =
                // 2321.46, 5000 − π·100 = 4685.84.
                Assert.Contains("\n区域编号：5（面积 5143.36）、6（面积 2321.46）、7（面积 4685.84），共 3 个区域。\n", h.Output);
                // Past the six originals only the numbers remain.
                var nums = Ents(h, 6).Cast<DBText>().ToList();
                Assert.Equal(new[] { "5", "6", "7" }, nums.Select(t => t.TextString));
                // Each number lies inside the box of the region it labels.
                Assert.True(Within(nums[0].GeometricExtents, new Extents3d(new Point3d(0, 100, 0), new Point3d(80, 180, 0))));
                Assert.True(Within(nums[2].GeometricExtents, new Extents3d(new Point3d(0, 0, 0), new Point3d(100, 50, 0))));
            }
        }

        [Fact]
        public void RotateEachAndBatchRotate_EachPartAboutItsOwnCentre()
        {
            using (var h = new Host())
            {
                ObjectId[] a = Part(h, 0, 0, 100, 50, 10), b = Part(h, 200, 0, 60, 40, 5);
                // Both parts turn 90° about their own centres.
                Session.Type("ALL", "90");
                DimCommands.AcuteRoteach();
                // b alone then turns back.
                Session.Type(Hs(b), "-90");
                DimCommands.AcuteBatchRot2();
                Assert.Contains("\n批量旋转：2 个零件各绕自己的中心转了 90.00°。\n", h.Output);
                Assert.Contains("\n批量旋转：1 个零件各绕自己的中心转了 -90.00°。\n", h.Output);
                Extents3d ea = h.Open<Polyline>(a[0]).GeometricExtents, eb = h.Open<Polyline>(b[0]).GeometricExtents;
                // a's centre is (50,25); turned, its 100×50 box becomes 50×100 about that centre:
                // (25,-25) to (75,75). Rounding hides floating error.
                Assert.Equal(new Point3d(25, -25, 0), new Point3d(Math.Round(ea.MinPoint.X, 6), Math.Round(ea.MinPoint.Y, 6), 0));
                Assert.Equal(new Point3d(75, 75, 0), new Point3d(Math.Round(ea.MaxPoint.X, 6), Math.Round(ea.MaxPoint.Y, 6), 0));
                // b, turned twice, is back at (200,0).
                Assert.Equal(new Point3d(200, 0, 0), new Point3d(Math.Round(eb.MinPoint.X, 6), Math.Round(eb.MinPoint.Y, 6), 0));
                // The hole sits at the centre, so it does not move.
                Assert.Equal(new Point3d(50, 25, 0), h.Open<Circle>(a[1]).Center);
            }
        }

        [Fact]
        public void SmartArray_CopiesInRowsAndColumns_SpacedBySizeAndGap()
        {
            using (var h = new Host())
            {
                ObjectId[] a = Part(h, 0, 0, 100, 50, 10);
                // Two rows, three columns, gap 10.
                Session.Type("ALL", "2", "3", "10");
                DimCommands.Ac1113();
                Assert.Contains("\n智能阵列：2 行 × 3 列，按 100.00×50.00 加间距 10.00 排，加了 5 份副本（每份 2 个对象）。\n", h.Output);
                // Rounded centres, sorted by x then y.
                var xs = Ents(h).OfType<Circle>().Select(c => (Math.Round(c.Center.X, 2), Math.Round(c.Center.Y, 2))).OrderBy(p => p).ToList();
                // Pitch is size plus gap: 110 in x, 60 in y, from the original hole at (50,25);
                // six places, one held by the original, so five copies.
                Assert.Equal(new[] { (50.0, 25.0), (50.0, 85.0), (160.0, 25.0), (160.0, 85.0), (270.0, 25.0), (270.0, 85.0) }, xs);
            }
        }

        [Fact]
        public void XyScale_TheXAndYFactorsApplied()
        {
            using (var h = new Host())
            {
                // The part with its corner at (10,10), scaled about that corner: x by 2, y by 0.5.
                Session.Type(Hs(Part(h, 10, 10, 100, 50, 10)), "2", "0.5", "10,10");
                DimCommands.AcuteXyscale();
                Assert.Contains("\nXY 缩放：2 个对象以 (10.00, 10.00) 为基点，X 向 ×2、Y 向 ×0.5。\n", h.Output);
                Extents3d e = Ents(h).OfType<Polyline>().Single().GeometricExtents;
                // Far corner (110,60) goes to (10 + 2·100, 10 + 0.5·50) = (210,35).
                Assert.Equal(new Point3d(210, 35, 0), e.MaxPoint);
                Assert.Equal(new Point3d(10, 10, 0), e.MinPoint);
                // A circle scaled unequally comes out as an ellipse.
                Ellipse hole = Ents(h).OfType<Ellipse>().Single();
                // Centre (60,35) moves to (110,22.5); radius 10 becomes 20 along x and 5 along y,
                // ratio 0.25.
                Assert.Equal((110.0, 22.5, 20.0, 0.25), (hole.Center.X, hole.Center.Y, hole.MajorAxis.Length, Math.Round(hole.RadiusRatio, 9)));

                // Block references alone: their insertion points move about the base point too.
                ObjectId a = PartRef(h, "XY", null, 110, 60), b = PartRef(h, "XY", null, 20, 30);
                // Block references alone, with the same factors and base point.
                Session.Type(Hs(a, b), "2", "0.5", "10,10");
                DimCommands.AcuteXyscale();
                // Insertion point (110,60) moves to (210,35) like the polyline corner; the factors
                // become the block's scales.
                Assert.Equal((new Point3d(210, 35, 0), 2.0, 0.5), (h.Open<BlockReference>(a).Position, h.Open<BlockReference>(a).ScaleFactors.X, h.Open<BlockReference>(a).ScaleFactors.Y));
                // (20,30) goes to (10 + 2·10, 10 + 0.5·20) = (30,20).
                Assert.Equal(new Point3d(30, 20, 0), h.Open<BlockReference>(b).Position);
            }
        }

        [Fact]
        public void BatchPlot_APlotFilePerTitleBlockFrame()
        {
            using (var h = new Host())
            {
                // Two FRAME references of 40×20; the circle lies inside the first only.
                ObjectId f1 = PartRef(h, "FRAME", null, 0, 0), f2 = PartRef(h, "FRAME", null, 100, 0);
                Circle(h, 20, 10, 5);
                string dir = Folder(h);
                // Picked in reverse; the two empty answers take defaults, which the output shows
                // as DWF6 ePlot.pc3 and an A3 sheet.
                Session.Type(Hs(f2, f1), "", "");
                DimCommands.AcuteBplot();
                // Files are named from the drawing name parts and a running number; parts-1 holds
                // the frame at the origin despite the pick order.
                Assert.Contains("\n批量打印：2 个图框用 DWF6 ePlot.pc3 打了 2 个：" + dir + "/parts-1.plt、" + dir + "/parts-2.plt。\n", h.Output);
                string[] one = File.ReadAllLines(Path.Combine(dir, "parts-1.plt")), two = File.ReadAllLines(Path.Combine(dir, "parts-2.plt"));
                Assert.Contains("device: DWF6 ePlot.pc3", one);
                Assert.Contains("sheet: ISO_full_bleed_A3_(420.00_x_297.00_MM)", one);
                // Each window is its frame's extents, and only entities inside it are written.
                Assert.Contains("window: 0,0 - 40,20", one);
                Assert.Contains("CIRCLE center (20,10) radius 5", one);
                Assert.Contains("window: 100,0 - 140,20", two);
                Assert.DoesNotContain(two, l => l.StartsWith("CIRCLE"));
            }
        }

        [Fact]
        public void MergeDrawings_TheFolderDrawingsSideBySide()
        {
            using (var h = new Host())
            {
                // The current drawing spans x 0 to 200.
                Rect(h, 0, 0, 200, 100);
                string dir = Folder(h), more = Path.Combine(dir, "more");
                Directory.CreateDirectory(more);
                // a.dxf spans (-20,-20) to (20,20); b.dxf spans (20,20) to (80,80).
                Dxf(Path.Combine(more, "a.dxf"), 0, 0, 20);
                Dxf(Path.Combine(more, "b.dxf"), 50, 50, 30, 50, 50, 10);
                Session.Type("more");
                DimCommands.AcuteMergedwg();
                BlockReference a = Ref(h, "a"), b = Ref(h, "b");
                Assert.Contains("\n合并图纸：" + more + " 里 2 张图纸并排插进来 2 张：a.dxf 成块 a（参照 " + a.Handle + "）、b.dxf 成块 b（参照 " + b.Handle + "）。\n", h.Output);
                // Each inserted drawing sits 10 right of the previous one with its bottom at y 0:
                // a from 210 to 250, b from 260.
                Assert.Equal(new Point3d(210, 0, 0), a.GeometricExtents.MinPoint);
                Assert.Equal(new Point3d(260, 0, 0), b.GeometricExtents.MinPoint);
                // Cancelling the folder prompt on the alias prints the cancel message.
                Session.Type("ESC");
                DimCommands.Ac1202();
                Assert.EndsWith("\n× 已取消。\n", h.Output);
            }
        }

        [Fact]
        public void KeepOuter_OnlyTheOuterContourOfEachPartLeft()
        {
            using (var h = new Host())
            {
                ObjectId[] a = Part(h, 0, 0, 100, 50, 10);
                // u: a base line, two sides and a radius-50 semicircular top meeting at shared
                // ends, plus a hole.
                ObjectId[] u = { h.Line(200, 0, 300, 0), h.Line(300, 0, 300, 50), h.Add(new Arc(new Point3d(250, 50, 0), 50, 0, Math.PI), "PARTS"), h.Line(200, 50, 200, 0), Circle(h, 250, 40, 10) };
                // An open line and a lone rectangle, both left as they are.
                ObjectId stray = h.Line(400, 0, 450, 0), plain = Rect(h, 500, 0, 10, 10);
                Session.Type("ALL");
                DimCommands.AcuteOuter2();
                // Two outlines; seven originals erased, two from the plate and five from u.
                Assert.Contains("\n只留外轮廓：2 条外轮廓重画，删掉 7 个原图元。\n", h.Output);
                Assert.False(stray.IsErased || plain.IsErased);
                // The kept stray and plain come first, so skipping two leaves the new outlines,
                // sorted by x.
                var left = Ents(h, 2).Cast<Polyline>().OrderBy(p => p.GeometricExtents.MinPoint.X).ToList();
                Assert.Equal(2, left.Count);
                // The new outline keeps the PARTS layer.
                Assert.Equal("PARTS", left[0].Layer);
                Assert.Equal(new Point3d(100, 50, 0), left[0].GeometricExtents.MaxPoint);
                // u becomes four vertices with one bulge of magnitude 1 for the semicircle, whose
                // top reaches y 100.
                Assert.Equal(4, left[1].NumberOfVertices);
                Assert.Equal(new Point3d(300, 100, 0), new Point3d(Math.Round(left[1].GeometricExtents.MaxPoint.X, 6), Math.Round(left[1].GeometricExtents.MaxPoint.Y, 6), 0));
                Assert.Single(Enumerable.Range(0, 4), i => Math.Abs(Math.Abs(left[1].GetBulgeAt(i)) - 1) < 1e-9);
            }
        }

        [Fact]
        public void BatchPdf_APdfPerDrawingOfTheFolder_EachClosedAndTheFirstActiveAgain()
        {
            using (var h = new Host())
            {
                // Two DXF drawings in a subfolder of the saved drawing's folder.
                string dir = Folder(h), more = Path.Combine(dir, "more");
                Directory.CreateDirectory(more);
                Dxf(Path.Combine(more, "a.dxf"), 0, 0, 20);
                Dxf(Path.Combine(more, "b.dxf"), 50, 50, 30, 50, 50, 10);
                // Documents open before, to show that every drawing opened for printing is closed
                // again.
                int docs = Docs.DocumentManager.Count;
                Session.Type("more", "A4");
                // Run by command name rather than by calling the method.
                Session.Run("ACUTEBPDF2");
                Assert.Contains("\n批量 PDF：" + more + " 里 2 张图纸用 DWG To PDF.pc3 出了 2 个 PDF（A4）：" + more + "/a.pdf、" + more + "/b.pdf。\n", h.Output);
                // Each PDF is written next to its drawing, under its name.
                string[] b = File.ReadAllLines(Path.Combine(more, "b.pdf"));
                Assert.Contains("document: " + more + "/b.dxf", b);
                Assert.Contains("sheet: ISO_full_bleed_A4_(297.00_x_210.00_MM)", b);
                // The window is the extents of b's circles: centre (50,50), radius 30.
                Assert.Contains("window: 20,20 - 80,80", b);
                Assert.Equal(2, b.Count(l => l.StartsWith("CIRCLE")));
                // No drawing left open, and the starting document active again.
                Assert.Equal(docs, Docs.DocumentManager.Count);
                Assert.Same(h.Doc, Docs.DocumentManager.MdiActiveDocument);
            }
        }

        [Fact]
        public void PipeHeater_OutlineFromLengthDiameterAndBendRadius_Dimensioned()
        {
            using (var h = new Host())
            {
                // Straight length 500, diameter 10, bend radius 30, placed at (0,0).
                Session.Type("500", "10", "30", "0,0");
                DimCommands.AcuteDuct();
                // Centreline 2·500 + π·30 = 1094.25; width 500 + 30 + 5 = 535 and height 2·30 + 10
                // = 70.
                Assert.Contains("管长（中心线）2×500.00+π×30.00 = 1094.25；外形 535.00×70.00", h.Output);
                var pl = Ents(h).OfType<Polyline>().Single();
                Assert.True(pl.Closed);
                // Eight segments: a bulge of 1 is the outer half circle, −1 the inner one, the
                // rest straight.
                Assert.Equal(new[] { 0.0, 1, 0, 0, 0, -1, 0, 0 }, Enumerable.Range(0, 8).Select(i => pl.GetBulgeAt(i)));
                // A height of 70 topping out at 65 puts the bottom at −5, half the diameter below
                // the start point's y.
                Assert.Equal(new Point3d(535, 65, 0), pl.GeometricExtents.MaxPoint);
                Assert.Equal(new[] { 535.0, 70 }, Ents(h).OfType<Dimension>().Select(d => Math.Round(d.Measurement, 6)));
                Session.Type("500", "10", "5", "0,0");
                DimCommands.AcuteDuct2();
                // A bend radius of 5 is not more than half of 10, so nothing is drawn.
                Assert.EndsWith("\n× 直段长、管径要大于 0，弯曲半径要大于管径的一半。\n", h.Output);
                Session.Type("ESC");
                DimCommands.Ac1301();
                Assert.EndsWith("\n× 已取消。\n", h.Output);
                // Only the first outline and its two dimensions exist.
                Assert.Equal(3, Ents(h).Count);
            }
        }

        [Fact]
        public void CustomNestThenQuotation_QuantitiesWrittenBesideTheParts()
        {
            using (var h = new Host())
            {
                ObjectId[] a = Part(h, 0, 0, 100, 50, 10);
                // Square b with the text x3 beside it.
                ObjectId b = Rect(h, 200, 0, 40, 40), x3 = Text(h, 250, 10, "x3");
                Session.Type("ALL");
                DimCommands.AcuteCnest();
                // a gets quantity 1 and b takes 3 from the text: four pieces in all.
                Assert.Contains("\n定制套料：2 个零件，数量 " + a[0].Handle + "×1、" + b.Handle + "×3，共 4 件。输入 ACUTECNESTDO 排料。\n", h.Output);
                Session.Type("1000", "500", "5");
                // Sheet 1000×500, spacing 5, answered to the follow-up command.
                DimCommands.AcuteCnestDo();
                Assert.Contains("（定制套料：4 件 / 2 种 / 用板 1 张）", h.Output);
                // Past the four originals: three copies of the 40-wide square are placed, and the
                // text is not.
                List<Entity> placed = Ents(h, 4);
                Assert.Equal(3, placed.OfType<Polyline>().Count(p => p.Layer == "PARTS" && Math.Abs(p.GeometricExtents.MaxPoint.X - p.GeometricExtents.MinPoint.X - 40) < 1e-6));
                Assert.DoesNotContain(placed, e => e is DBText && ((DBText)e).TextString == "x3");

                // Both selections joined into one answer; rates 2 per metre cut and 300 per square
                // metre.
                Session.Type(Hs(a) + "," + Hs(b, x3), "2", "300");
                DimCommands.AcuteQuote();
                // Cut: 300 + 2π·10 = 362.83 for a, 160 × 3 = 480 for b, 842.83 mm × 2 = 1.69.
                // Area: 4685.84 for a plus 1600 × 3 = 9485.84 mm², × 300 = 2.85. Sum 4.53.
                Assert.Contains("\n报价：2 种零件共 4 件，切割长 842.83 mm × 2.00 元/米 = 1.69 元，面积 9485.84 mm² × 300.00 元/平方米 = 2.85 元，合计 4.53 元。\n", h.Output);
                // The quoted objects are left as the pick-first set.
                Assert.Equal(new[] { a[0], a[1], b, x3 }, h.Doc.PickFirst.OrderBy(i => i.Handle.Value));
                // Emptied so the alias below prompts for a selection.
                h.Doc.PickFirst = new ObjectId[0];
                Session.Type("ESC");
                DimCommands.Ac1401();
                Assert.EndsWith("\n× 没选中要报价的零件。\n", h.Output);
            }
        }
    }
}
