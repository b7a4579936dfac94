// Jobs of the layer, selection, system and sheet-metal tools (601-605, 701-703, 801-802, 901-909):
// each command against the stand-in core, on a plate 300×200 with holes, a bend line and a text.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.StandIn;
using Xunit;
using App = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Acute.Panel.Tests
{
    public class LayerToolTests
    {
        /// <summary>The plate on OUTLINE, two holes on HOLES, the bend line on BEND, a text on OUTLINE.</summary>
        sealed class Sheet
        {
            /// <summary>
            /// These handles let Added leave the sheet's own entities out.
            /// </summary>
            public ObjectId Plate, Hole1, Hole2, Bend, Text;
            public Sheet(Host h)
            {
                // The corners run (0,0), (300,0), (300,200), (0,200). The notch and hole tests
                // depend on this vertex order.
                var pl = new Polyline { Closed = true };
                foreach (var p in new[] { new Point2d(0, 0), new Point2d(300, 0), new Point2d(300, 200), new Point2d(0, 200) })
                    pl.AddVertexAt(pl.NumberOfVertices, p, 0, 0, 0);
                Plate = h.Add(pl, "OUTLINE");
                // Each hole has radius 10, at (50,50) and (250,50). The bend line runs at x = 100.
                Hole1 = h.Add(new Circle(new Point3d(50, 50, 0), Vector3d.ZAxis, 10), "HOLES");
                Hole2 = h.Add(new Circle(new Point3d(250, 50, 0), Vector3d.ZAxis, 10), "HOLES");
                Bend = h.Line(100, 0, 100, 200, "BEND");
                Text = h.Add(new DBText { Position = new Point3d(20, 170, 0), Height = 10, TextString = "A01" }, "OUTLINE");
            }
        }

        /// <summary>
        /// Handles are joined with commas, the form Session.Type gives to a selection prompt.
        /// </summary>
        static string Hs(params ObjectId[] ids) { return string.Join(",", ids.Select(i => i.Handle.ToString())); }

        /// <summary>Answers the next colour dialog from inside its modal loop (null presses Cancel).</summary>
        static void AnswerColor(string value)
        {
            // The colour dialog is modal, so a 50 ms timer polls for it and answers from inside
            // its loop.
            var t = new Timer { Interval = 50 };
            t.Tick += (s, e) =>
            {
                Form f = Autodesk.AutoCAD.Windows.ColorDialog.Open;
                // Until the dialog is open the timer keeps ticking. Stopping it at the first hit
                // means only one dialog is answered.
                if (f == null) return;
                t.Stop();
                if (value != null) f.Controls["value"].Text = value;
                ((Button)f.Controls[value != null ? "ok" : "cancel"]).PerformClick();
            };
            t.Start();
        }

        static LayerTableRecord Layer(Host h, string name)
        {
            using (var tr = h.Db.TransactionManager.StartTransaction())
            {
                var lt = (LayerTable)tr.GetObject(h.Db.LayerTableId, OpenMode.ForRead);
                // A missing layer gives null, which is how the bad-name case shows that nothing
                // was made.
                return lt.Has(name) ? (LayerTableRecord)tr.GetObject(lt[name], OpenMode.ForRead) : null;
            }
        }

        /// <summary>The entities of model space that the test did not draw itself.</summary>
        static List<Entity> Added(Host h, Sheet s = null)
        {
            // With no sheet nothing is excluded, so every entity in model space counts.
            var mine = s == null ? new ObjectId[0] : new[] { s.Plate, s.Hole1, s.Hole2, s.Bend, s.Text };
            using (var tr = h.Db.TransactionManager.StartTransaction())
                return ((BlockTableRecord)tr.GetObject(h.Db.CurrentSpaceId, OpenMode.ForRead)).Cast<ObjectId>()
                    .Where(id => !mine.Contains(id)).Select(id => (Entity)tr.GetObject(id, OpenMode.ForRead)).ToList();
        }

        [Fact]
        public void Color_601_SelectedTakeTheColour_LockedLayerKept_CancelledDialog()
        {
            using (var h = new Host())
            {
                var s = new Sheet(h);
                // BEND is locked, so the selected Bend keeps colour 256 and the message counts 2
                // changed and 1 skipped. Hole2 was not selected and stays at 256 too.
                h.Lock("BEND");
                AnswerColor("0,250,0");
                Session.Type(Hs(s.Plate, s.Hole1, s.Bend));
                DimCommands.AcuteColor();
                Assert.Equal(new[] { 3, 3, 256, 256 }, new[] { s.Plate, s.Hole1, s.Hole2, s.Bend }.Select(i => (int)h.Open<Entity>(i).ColorIndex));
                Assert.Contains("\n改颜色：2 个对象改成 green。有 1 个在锁定图层上，没改。\n", h.Output);

                // This cancels the dialog and reaches the same command through its numbered name.
                AnswerColor(null);
                DimCommands.Ac601();
                Assert.Contains("\n× 改颜色：没选颜色，已取消。\n", h.Output);
            }
        }

        [Fact]
        public void MakeLayer_602_NewLayerInTheColourMadeCurrent_BadNameRefused()
        {
            using (var h = new Host())
            {
                // The layer name is typed before the dialog is answered because the command asks
                // for the name first.
                Session.Type("CUTS");
                AnswerColor("1");
                DimCommands.AcuteMkLayer();
                LayerTableRecord r = Layer(h, "CUTS");
                Assert.Equal(1, r.Color.ColorIndex);
                Assert.Equal(r.ObjectId, h.Db.Clayer);
                Assert.Contains("\n快速建层：图层「CUTS」颜色 red，当前层是「CUTS」。\n", h.Output);

                // "a/b" is refused, Layer returns null, and the message names the layer.
                Session.Type("a/b");
                AnswerColor("2");
                DimCommands.AcuteMkLayer2();
                Assert.Null(Layer(h, "a/b"));
                Assert.Contains("\n× 快速建层：建不了图层「a/b」", h.Output);
            }
        }

        [Fact]
        public void Layer0_603_CutMark_908_BendMark_909_SelectionToTheirLayers_EmptySelection()
        {
            using (var h = new Host())
            {
                var s = new Sheet(h);
                // Only Hole1 and Bend move to layer 0, and Hole2 stays on HOLES.
                Session.Type(Hs(s.Hole1, s.Bend));
                DimCommands.AcuteLayer0();
                Assert.Equal(new[] { "0", "0", "HOLES" }, new[] { s.Hole1, s.Bend, s.Hole2 }.Select(i => h.Open<Entity>(i).Layer));
                Assert.Contains("\n改到0层：2 个对象改到「0」层，颜色随层。\n", h.Output);

                // The plate and the hole go to 切割 and the text to 打标, and the two layers are made
                // with colours 1 and 2.
                Session.Type(Hs(s.Plate, s.Hole2, s.Text));
                DimCommands.AcuteCutMark();
                Assert.Equal(new[] { "切割", "切割", "打标" }, new[] { s.Plate, s.Hole2, s.Text }.Select(i => h.Open<Entity>(i).Layer));
                Assert.Equal(new[] { 1, 2 }, new[] { "切割", "打标" }.Select(n => (int)Layer(h, n).Color.ColorIndex));

                // After the first step, Bend shares layer 0 with Hole1. Yet with ALL, only Bend
                // moves to 折弯线, so the choice does not rest on the object's layer.
                Session.Type("ALL");
                DimCommands.AcuteBendMark();
                Assert.Equal("折弯线", h.Open<Entity>(s.Bend).Layer);
                Assert.Equal("0", h.Open<Entity>(s.Hole1).Layer);
                Assert.Contains("\n折弯线打标：1 个对象改到「折弯线」层（green），颜色随层。\n", h.Output);

                // An empty answer selects nothing and gives the × message.
                Session.Type("");
                DimCommands.Ac603();
                Assert.Contains("\n× 改到0层：没选到对象。\n", h.Output);
            }
        }

        [Fact]
        public void Isolate_604_OtherLayersOff_AllOn_605_TurnsThemOnAgain()
        {
            using (var h = new Host())
            {
                var s = new Sheet(h);
                // Picking Hole1 isolates HOLES: the other 3 layers are turned off and HOLES
                // becomes current.
                Session.Type(Hs(s.Hole1));
                DimCommands.AcuteLayIso();
                Assert.Equal(new[] { false, true, true, true }, new[] { "HOLES", "0", "OUTLINE", "BEND" }.Select(n => Layer(h, n).IsOff));
                Assert.Equal(Layer(h, "HOLES").ObjectId, h.Db.Clayer);
                Assert.Contains("\n图层隔离：留下「HOLES」，其余 3 个图层已关闭，当前层是「HOLES」。\n", h.Output);

                // LayOn turns all 4 layers back on, counting the 3 that isolation turned off.
                DimCommands.AcuteLayOn();
                Assert.All(new[] { "HOLES", "0", "OUTLINE", "BEND" }, n => Assert.False(Layer(h, n).IsOff));
                Assert.Contains("\n打开全部图层：4 个图层都已打开、解冻。\n", h.Output);
            }
        }

        [Fact]
        public void QuickSelect_701_ObjectsOnThePickedLayerSelected()
        {
            using (var h = new Host())
            {
                var s = new Sheet(h);
                // Picking Hole2 selects every object on its layer, with Hole1 listed first.
                Session.Type(Hs(s.Hole2));
                DimCommands.AcuteQSel();
                Assert.Equal(new[] { s.Hole1, s.Hole2 }, h.Doc.PickFirst);
                Assert.Contains("\n快速选择：图层「HOLES」上选中 2 个对象。\n", h.Output);
            }
        }

        [Fact]
        public void DeleteByType_702_AndInsideWindow_703()
        {
            using (var h = new Host())
            {
                var s = new Sheet(h);
                // With an empty answer both circles are erased and the plate stays.
                Session.Type("");
                DimCommands.AcuteDelType();
                Assert.True(s.Hole1.IsErased && s.Hole2.IsErased && !s.Plate.IsErased);
                Assert.Contains("\n按类型删除：删掉 2 个 CIRCLE。\n", h.Output);

                // The window runs from (90,-10) to (310,210). Bend at x = 100 lies fully inside
                // and is erased. The plate spans 0..300, crosses the frame at x = 90 and is kept.
                // The text at (20,170) lies outside.
                Session.Type("90,-10", "310,210");
                DimCommands.AcuteDelIn();
                Assert.True(s.Bend.IsErased && !s.Plate.IsErased && !s.Text.IsErased);
                Assert.Contains("\n区域内删除：删掉 1 个框内的对象。压在框线上的 1 个没删。\n", h.Output);
            }
        }

        [Fact]
        public void Osnap_801_AllSnapsOn_DwgDir_802_FolderOfTheSavedDrawing()
        {
            using (var h = new Host())
            {
                DimCommands.AcuteOsnap();
                Assert.Equal((short)15359, App.GetSystemVariable("OSMODE"));
                Assert.Contains("\n捕捉全开：OSMODE = 15359，端点、中点、", h.Output);

                // An unsaved drawing has no folder and is refused. After SaveAs, the folder of
                // a.dxf is reported.
                DimCommands.AcuteDwgDir();
                Assert.Contains("\n× 打开图纸文件夹：这张图纸还没存过盘，没有文件夹。\n", h.Output);
                string dir = Path.Combine(Path.GetTempPath(), "acute-dwgdir");
                Directory.CreateDirectory(dir);
                h.Db.SaveAs(Path.Combine(dir, "a.dxf"), DwgVersion.Current);
                DimCommands.AcuteDwgDir2();
                Assert.Contains("\n图纸文件夹：" + dir + "（", h.Output);
            }
        }

        [Fact]
        public void Notch_901_SquareNotchInEveryCorner_CancelledSize()
        {
            using (var h = new Host())
            {
                var s = new Sheet(h);
                // Size 10 cuts a 10×10 square from each corner of the plate, so 4 vertices become
                // 12, and (0,0) becomes (0,10), (10,10), (10,0). Bend is not a closed outline, so
                // the message counts 1 outline.
                Session.Type(Hs(s.Plate, s.Bend), "10");
                DimCommands.AcuteNotch();
                var pl = h.Open<Polyline>(s.Plate);
                Assert.Equal("(0,10) (10,10) (10,0) (290,0) (290,10) (300,10) (300,190) (290,190) (290,200) (10,200) (10,190) (0,190)",
                    string.Join(" ", Enumerable.Range(0, pl.NumberOfVertices).Select(i => "(" + pl.GetPoint2dAt(i).X + "," + pl.GetPoint2dAt(i).Y + ")")));
                Assert.True(pl.Closed);
                Assert.Contains("\n开角：1 个轮廓开了 4 个角，每个 10×10。\n", h.Output);

                // ESC at the size prompt leaves the 12 vertices as they were.
                Session.Type(Hs(s.Plate), "ESC");
                DimCommands.AcuteNotch2();
                Assert.Equal(12, h.Open<Polyline>(s.Plate).NumberOfVertices);
                Assert.Contains("\n× 开角：已取消。\n", h.Output);
            }
        }

        [Fact]
        public void Holes_902_GridAtThePitch_Punch_903_RateOfHoleArea()
        {
            using (var h = new Host())
            {
                var s = new Sheet(h);
                // Moving vertex 1 to (212,0) and inserting (212,82) and (300,82) cuts away the
                // corner x 212..300, y 0..82, where Hole2 sits.
                var pl = h.Open<Polyline>(s.Plate);   // an L: Hole2 in the cut-away corner, two grid holes across its edge
                pl.SetPointAt(1, new Point2d(212, 0));
                pl.AddVertexAt(2, new Point2d(212, 82), 0, 0, 0);
                pl.AddVertexAt(3, new Point2d(300, 82), 0, 0, 0);
                // Diameter 5 at pitch 40 gives radius 2.5 on a grid of x 50..250 by y 40..160, 6 ×
                // 4 = 24 points. The drop of 4 comes from (250,40) and (250,80) in the cut corner
                // and from (210,40) and (210,80), which reach x 212.5 across the edge, leaving 20.
                Session.Type(Hs(s.Plate), "5", "40");
                DimCommands.AcuteHoles();
                var holes = Added(h, s).Cast<Circle>().ToList();
                Assert.Equal(20, holes.Count);
                Assert.All(holes, c => Assert.Equal(2.5, c.Radius));
                Assert.Equal(new[] { 50.0, 90, 130, 170, 210, 250 }, holes.Select(c => c.Center.X).Distinct().OrderBy(x => x));
                Assert.Equal(new[] { 40.0, 80, 120, 160 }, holes.Select(c => c.Center.Y).Distinct().OrderBy(y => y));
                Assert.Contains("\n打孔：1 个轮廓里打了 20 个 Φ5 孔，孔距 40。\n", h.Output);

                // 21 holes are the 20 new ones plus Hole1: 20 × π × 2.5² + π × 10² = 706.86. The
                // plate is 60000 − 88 × 82 = 52784, giving 1.34%.
                Session.Type("ALL");
                DimCommands.AcutePunch();
                Assert.Contains("\n冲孔率：21 个孔共 706.86，板面积 52784.00，冲孔率 1.34%。\n", h.Output);
                // Bulge 1 on the 88-long edge adds a half disc of area π × 44² / 2 = 3041.06,
                // giving 55825.06. Hole2 now counts too: 1021.02 / 55825.06 = 1.83%.
                pl.SetBulgeAt(2, 1);   // the L's inner edge a half-round out round Hole2: now on the plate
                Session.Type("ALL");
                DimCommands.AcutePunch();
                Assert.Contains("\n冲孔率：22 个孔共 1021.02，板面积 55825.06，冲孔率 1.83%。\n", h.Output);
            }
        }

        [Fact]
        public void Grain_904_Spray_905_SizeText_906_NotesOnThePart()
        {
            using (var h = new Host())
            {
                var s = new Sheet(h);
                // The arrow runs from (20,100) to (280,100), and the empty answer closes the
                // prompt. The polyline's middle vertex sits at x 228.
                Session.Type("20,100", "280,100", "");
                DimCommands.AcuteGrain();
                var arrow = Added(h, s).OfType<Polyline>().Single();
                Assert.Equal(new[] { 20.0, 228, 280 }, Enumerable.Range(0, 3).Select(i => arrow.GetPoint2dAt(i).X));
                Assert.Contains(Added(h, s).OfType<DBText>(), t => t.TextString == "纹理方向" && t.Height == 26);

                // Marking the plate adds one MText on layer 喷涂 and one leader.
                Session.Type(Hs(s.Plate), "");
                DimCommands.AcuteSpray();
                var mark = Added(h, s).OfType<MText>().Single();
                Assert.Equal(new object[] { "喷涂面", "喷涂" }, new object[] { mark.Contents, mark.Layer });
                Assert.Single(Added(h, s).OfType<Leader>());

                // With the plate and a hole selected, the size is the plate's 300×200. It is
                // written at x 150, the middle of 0..300, and y −40, below the plate's edge.
                Session.Type(Hs(s.Plate, s.Hole1), "");
                DimCommands.AcuteSizeTxt();
                Assert.Contains(Added(h, s).OfType<DBText>(), t => t.TextString == "300×200" && t.Height == 20);
                Assert.Contains("\n材料尺寸：300×200，写在 (150,-40)。\n", h.Output);
            }
        }

        [Fact]
        public void EscAtAPrompt_NothingDrawn_ReasonPrinted()
        {
            using (var h = new Host())
            {
                var s = new Sheet(h);
                // Each case ends in ESC at a different prompt. All cases share one Host, so
                // nothing may be drawn or left selected across the whole run.
                var cases = new (System.Action run, string[] typed, string why)[]
                {
                    (DimCommands.AcuteQSel, new[] { "ESC" }, "快速选择：没点到对象，已取消。"),
                    (DimCommands.AcuteDelIn, new[] { "0,0", "ESC" }, "区域内删除：没给框，已取消。"),
                    (DimCommands.AcuteGrain, new[] { "0,0", "10,0", "ESC" }, "方向标注：已取消。"),
                    (DimCommands.AcuteSizeTxt, new[] { Hs(s.Plate), "ESC" }, "材料尺寸：已取消。"),
                };
                foreach (var c in cases)
                {
                    Session.Type(c.typed);
                    c.run();
                    Assert.Contains("\n× " + c.why + "\n", h.Output);
                }
                Assert.Empty(Added(h, s));
                Assert.Empty(h.Doc.PickFirst);
            }
        }

        [Fact]
        public void Rects_907_AskedSizesSideBySide_UnreadableSizeRefused()
        {
            using (var h = new Host())
            {
                // Sizes may be split by a full-width comma and written with x or ×. Starting at
                // (0,300), the second rectangle begins at 300 + 10 = 310 and ends at (460,400).
                Session.Type("300x200，150×100", "0,300");
                DimCommands.AcuteRects();
                var rs = Added(h).OfType<Polyline>().ToList();
                Assert.Equal(new[] { "0,300 300,500", "310,300 460,400" },
                    rs.Select(p => p.GetPoint2dAt(0).X + "," + p.GetPoint2dAt(0).Y + " " + p.GetPoint2dAt(2).X + "," + p.GetPoint2dAt(2).Y));
                Assert.Contains("\n批量矩形：从 (0,300) 起向右画了 2 个矩形：300×200、150×100，间隔 10。\n", h.Output);

                // A dash between the numbers cannot be read as a size, so the command prints the
                // expected form and draws nothing.
                Session.Type("300-200");
                DimCommands.Ac907();
                Assert.Contains("\n× 批量矩形：看不懂「300-200」，尺寸要写成 长x宽，如 300x200。\n", h.Output);
            }
        }
    }
}
