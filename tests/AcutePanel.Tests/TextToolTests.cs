// Jobs of the text and line tools (tool numbers 401-406, 501-522): each through its command, with
// typed answers, against the stand-in core beside AcutePanel.dll, checking the drawing afterwards.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.StandIn;
using Xunit;
using DbGroup = Autodesk.AutoCAD.DatabaseServices.Group;

namespace Acute.Panel.Tests
{
    /// <summary>
    /// Each test queues typed answers through Session.Type and runs one DimCommands command. It
    /// then checks the printed summary and what the drawing holds afterwards.
    /// </summary>
    public class TextToolTests
    {
        static string H(ObjectId id) { return id.Handle.ToString(); }
        /// <summary>
        /// Comma-joined handles serve both as typed selection answers and inside expected messages.
        /// </summary>
        static string Hs(params ObjectId[] ids) { return String.Join(",", ids.Select(H)); }
        static Point3d P(double x, double y, double z = 0) { return new Point3d(x, y, z); }

        /// <summary>Runs the command with the typed answers; what it printed.</summary>
        static string Run(Host h, Action cmd, params string[] answers)
        {
            // Only output printed after this point is returned. The answers are queued before the
            // command starts reading them.
            int from = h.Output.Length;
            Session.Type(answers);
            cmd();
            return h.Output.Substring(from);
        }

        /// <summary>The entities of model space of one kind, in drawing order.</summary>
        static List<T> All<T>(Host h) where T : Entity
        {
            // The entities are listed in current-space order and opened for reading. They are used
            // after the transaction ends.
            using (var tr = h.Db.TransactionManager.StartTransaction())
                return ((BlockTableRecord)tr.GetObject(h.Db.CurrentSpaceId, OpenMode.ForRead)).Cast<ObjectId>()
                    .Select(id => tr.GetObject(id, OpenMode.ForRead)).OfType<T>().ToList();
        }

        /// <summary>
        /// Rounds to 3 decimals and formats with the invariant culture, so expected strings do not
        /// depend on locale. For example, 11.12698 gives "11.127".
        /// </summary>
        static string F(double v) { return Math.Round(v, 3).ToString(CultureInfo.InvariantCulture); }
        static string Pt(Point3d p) { return F(p.X) + "," + F(p.Y); }
        static string Ln(Line l) { return Pt(l.StartPoint) + ">" + Pt(l.EndPoint); }
        /// <summary>A polyline's vertices ("x,y" or "x,y(bulge)"), with c for closed.</summary>
        static string Pl(Polyline p)
        {
            var s = new List<string>();
            // A bulge is printed after the vertex it starts from. "18,0(0.414)" means the segment
            // after (18,0) bulges 0.414.
            for (int i = 0; i < p.NumberOfVertices; i++) s.Add(Pt(p.GetPoint3dAt(i)) + (p.GetBulgeAt(i) != 0 ? "(" + F(p.GetBulgeAt(i)) + ")" : ""));
            return String.Join(" ", s) + (p.Closed ? " c" : "");
        }
        static Polyline Poly(bool closed, params double[] xy)
        {
            var p = new Polyline { Closed = closed };
            // Takes x,y pairs, with zero widths and zero bulges.
            for (int i = 0; i < xy.Length / 2; i++) p.AddVertexAt(i, new Point2d(xy[2 * i], xy[2 * i + 1]), 0, 0, 0);
            return p;
        }

        [Fact]
        public void TxtLine_401_EachTextAndMTextLineBecomesItsBox_TextsErased()
        {
            using (var h = new Host())
            {
                // The expected boxes match 0.8 × height per character: "AB" at height 5 is 8 wide,
                // "X" at 2 is 1.6, and "YZ" is 3.2. The two MText lines sit 3.2 apart.
                ObjectId t = h.Add(new DBText { Position = P(0, 0), Height = 5, TextString = "AB" }, "NOTES");
                ObjectId m = h.Add(new MText { Location = P(0, -10), TextHeight = 2, Contents = "X\\PYZ" });
                // Two texts give three polylines, because the MText's \P splits it into two lines.
                Assert.Contains("\n炸字成线：2 个文字变成 3 条多段线。\n", Run(h, DimCommands.AcuteTxtLine, Hs(t, m)));
                Assert.Empty(All<DBText>(h)); Assert.Empty(All<MText>(h));
                Assert.Equal(new[] { "0,0 8,0 8,5 0,5 c", "0,-12 1.6,-12 1.6,-10 0,-10 c", "0,-15.2 3.2,-15.2 3.2,-13.2 0,-13.2 c" },
                             All<Polyline>(h).Select(Pl));
                // Each box keeps the layer of the text it came from.
                Assert.Equal("NOTES", All<Polyline>(h)[0].Layer);
            }
        }

        [Fact]
        public void TxtHeight_402_SelectedTextsTakeTheHeight_OthersLeft()
        {
            using (var h = new Host())
            {
                ObjectId t = h.Add(new DBText { Height = 5, TextString = "a" }), m = h.Add(new MText { TextHeight = 3, Contents = "b" });
                ObjectId other = h.Add(new DBText { Height = 5, TextString = "c" }), ln = h.Line(0, 0, 1, 0);
                // The selected line is ignored. The unselected text keeps height 5.
                Assert.Contains("\n改字高：2 个文字里 2 个的字高改成 7。\n", Run(h, DimCommands.AcuteTxtH, Hs(t, m, ln), "7"));
                Assert.Equal(new[] { 7.0, 7.0, 5.0 }, new[] { h.Open<DBText>(t).Height, h.Open<MText>(m).TextHeight, h.Open<DBText>(other).Height });
            }
        }

        [Fact]
        public void FontFix_403_MissingShxFontOfTheStyleReplaced_Reported()
        {
            using (var h = new Host())
            {
                // The second answer, mine.shx, is expected to replace Standard's txt font.
                string o = Run(h, DimCommands.AcuteFontFix, "", "mine.shx", "", "");
                Assert.Contains("\n字体修复：查了 1 张图，改了 1 个字体样式。\n", o);
                Assert.Contains("  Standard：txt → mine.shx\n", o);
                using (var tr = h.Db.TransactionManager.StartTransaction())
                    Assert.Equal("mine.shx", ((TextStyleTableRecord)tr.GetObject(((TextStyleTable)tr.GetObject(h.Db.TextStyleTableId))["Standard"])).FileName);
            }
        }

        [Fact]
        public void TxtEdit_404_EveryOccurrenceReplaced_TextsWithoutItLeft()
        {
            using (var h = new Host())
            {
                ObjectId a = h.Add(new DBText { TextString = "AB-AB" }), b = h.Add(new MText { Contents = "xAB" }), c = h.Add(new DBText { TextString = "CD" });
                // "AB-AB" holds 2 matches and "xAB" holds 1, for a total of 3. "CD" is not counted
                // among the texts changed.
                Assert.Contains("\n文字批改：2 个文字里的“AB”换成“Q”，共 3 处。\n", Run(h, DimCommands.AcuteTxtEdit, Hs(a, b, c), "AB", "Q"));
                Assert.Equal(new[] { "Q-Q", "xQ", "CD" }, new[] { h.Open<DBText>(a).TextString, h.Open<MText>(b).Contents, h.Open<DBText>(c).TextString });
                // When the term is absent from every selected text, the command prints the ×
                // failure line.
                Assert.Contains("\n× 文字批改：选中的 1 个文字里没有“ZZ”。\n", Run(h, DimCommands.AcuteTxtEdit, H(c), "ZZ", "Q"));
            }
        }

        [Fact]
        public void Number_405_NumberedTextsAtThePickedPoints_UntilEnter()
        {
            using (var h = new Host())
            {
                // The answers are prefix N, start 5, an empty answer, then two points; a final
                // empty answer stops placing. Each text is expected to be 2.5 high.
                Assert.Contains("\n序号：放了 2 个序号，N5 到 N6。\n", Run(h, DimCommands.AcuteNumber, "N", "5", "", "0,-60", "20,-60", ""));
                Assert.Equal(new[] { "N5@0,-60", "N6@20,-60" }, All<DBText>(h).Select(t => t.TextString + "@" + Pt(t.Position)));
                Assert.Equal(2.5, All<DBText>(h)[0].Height);
            }
        }

        [Fact]
        public void TxtFind_406_MatchingTextsSelectedAndZoomedTo()
        {
            using (var h = new Host())
            {
                ObjectId a = h.Add(new DBText { Position = P(0, 0), TextString = "PART-01" }), b = h.Add(new MText { Location = P(100, 50), Contents = "PART-02" });
                h.Add(new DBText { TextString = "OTHER" });
                // The texts containing PART are selected, and the view must then cover x 0 to 100.
                // The third Assert argument only labels a failure.
                Assert.Contains("\n按文字查找：“PART”找到 2 个文字（" + Hs(a, b) + "），已选中。\n", Run(h, DimCommands.AcuteTxtFind, "PART"));
                Assert.Equal(new[] { a, b }, h.Doc.PickFirst);
                var v = h.Doc.Editor.GetCurrentView();
                Assert.True(v.CenterPoint.X > 40 && v.CenterPoint.X < 70 && v.Width >= 100, Pt(new Point3d(v.CenterPoint.X, v.CenterPoint.Y, 0)));
            }
        }

        [Fact]
        public void LineDup_501_LineLyingOnAnotherSelected_ErasedOnTheKeyword()
        {
            using (var h = new Host())
            {
                // b is a reversed copy of a, and is still a duplicate. The parallel line c is not.
                // b is the one reported.
                ObjectId a = h.Line(0, 0, 10, 0), b = h.Line(10, 0, 0, 0), c = h.Line(0, 5, 10, 5);
                Assert.Contains("\n查找重复线：3 条线里 1 条重复（" + H(b) + "），已选中。\n", Run(h, DimCommands.AcuteLineDup, "ALL", ""));
                Assert.Equal(new[] { b }, h.Doc.PickFirst);
                h.Doc.PickFirst = new ObjectId[0];
                // The keyword D deletes the duplicate instead of only selecting it.
                Assert.Contains("，已删除。\n", Run(h, DimCommands.AcuteLineDup, "ALL", "D"));
                Assert.Equal(new[] { a, c }, All<Line>(h).Select(l => l.ObjectId));
            }
        }

        [Fact]
        public void Join_502_TouchingLinesBecomeOnePolylineAChain_EitherWayRound()
        {
            using (var h = new Host())
            {
                h.Line(0, 0, 10, 0); h.Line(10, 10, 10, 0);                       // an open chain, the second reversed
                h.Line(20, 0, 30, 0); h.Line(30, 0, 25, 8); h.Line(20, 0, 25, 8);  // a triangle
                ObjectId alone = h.Line(50, 50, 60, 50);
                // The reversed line is turned around to continue the chain, and the triangle
                // closes. The lone line remains a Line.
                Assert.Contains("\n连接线段：5 条线连成 2 条多段线。\n", Run(h, DimCommands.AcuteJoin, "ALL"));
                Assert.Equal(new[] { "0,0 10,0 10,10", "20,0 30,0 25,8 c" }, All<Polyline>(h).Select(Pl));
                Assert.Equal(new[] { alone }, All<Line>(h).Select(l => l.ObjectId));
            }
        }

        [Fact]
        public void MicroJoints_503_504_521_GapsOfTheWidthCut()
        {
            using (var h = new Host())
            {
                ObjectId rect = h.Add(Poly(true, 0, 0, 10, 0, 10, 10, 0, 10)), ln = h.Line(0, 20, 10, 20);
                Assert.Contains("\n端点微联：2 条线留出 2 个宽 2 的缺口。\n", Run(h, DimCommands.AcuteMjEnd, Hs(rect, ln), "2"));
                // The closed rectangle opens at its start, so it now begins at (2,0) and is no
                // longer closed. The line is cut short at its end, to 8.
                Assert.Equal(new[] { "2,0 10,0 10,10 0,10 0,0" }, All<Polyline>(h).Select(Pl));
                Assert.Equal(new[] { "0,20>8,20" }, All<Line>(h).Select(Ln));

                ObjectId ci = h.Add(new Circle(P(50, 0), Vector3d.ZAxis, 10));
                Assert.Contains("处留出宽 2 的缺口，剩 1 段", Run(h, DimCommands.AcuteMjMid, H(ci) + " 60,0", "2"));
                Arc arc = All<Arc>(h).Single();
                // A gap of 2 on radius 10 spans 0.2 rad, centred on angle 0 at the pick (60,0).
                // What remains is the arc from 0.1 to 2π − 0.1 = 6.183.
                Assert.Equal(new[] { "0.1", "6.183" }, new[] { F(arc.StartAngle), F(arc.EndAngle) });

                ObjectId row = h.Line(0, 30, 30, 30);
                Assert.Contains("\n自动微连：1 条线留出 3 个宽 1 的缺口。\n", Run(h, DimCommands.AcuteMjAuto, H(row), "1", "3"));
                // Three gaps split a 30-long line every 10, centred at 5, 15 and 25: (4.5 to 5.5),
                // and so on. Skip(1) passes over the earlier line at y=20.
                Assert.Equal(new[] { "0,30>4.5,30", "5.5,30>14.5,30", "15.5,30>24.5,30", "25.5,30>30,30" }, All<Line>(h).Skip(1).Select(Ln));
            }
        }

        [Fact]
        public void Spl2Pl_505_SplineBecomesAPolylineThroughItsFitPoints()
        {
            using (var h = new Host())
            {
                var fit = new Point3dCollection(); fit.Add(P(0, 0)); fit.Add(P(10, 10)); fit.Add(P(20, 0));
                ObjectId sp = h.Add(new Spline(fit, 4, 0), "PARTS");
                string o = Run(h, DimCommands.AcuteSpl2Pl, H(sp), "0.1");
                Assert.Contains("\n样条转多段线：1 条样条变成多段线，共 ", o);
                Assert.Empty(All<Spline>(h));
                Polyline pl = All<Polyline>(h).Single();
                string v = Pl(pl);
                // The result must pass through all three fit points and keep layer PARTS.
                Assert.True(v.StartsWith("0,0 ") && v.Contains(" 10,10 ") && v.EndsWith(" 20,0") && pl.Layer == "PARTS", v);
            }
        }

        [Fact]
        public void Arrow_506_PolylineFromTheFirstPointToTheTip()
        {
            using (var h = new Host())
            {
                Assert.Contains("长 50，箭头长 12.5、宽 5。\n", Run(h, DimCommands.AcuteArrow, "0,0", "50,0", ""));
                // Length 50 gives a head 12.5 long, so the head starts at 50 − 12.5 = 37.5.
                Assert.Equal(new[] { "0,0 37.5,0 50,0" }, All<Polyline>(h).Select(Pl));
            }
        }

        [Fact]
        public void BreakN_507_CurvesCutWhereTheyCross_NotAtTheirEnds()
        {
            using (var h = new Host())
            {
                ObjectId a = h.Line(0, 0, 10, 0), b = h.Line(5, -5, 5, 5), c = h.Add(new Circle(P(5, 0), Vector3d.ZAxis, 2)), d = h.Line(10, 0, 10, 9);
                // a crosses b once and the circle twice, and so does b: 4 pieces each. The circle
                // meets 4 points and becomes 4 arcs, for 12 pieces in all. d touches a only at its
                // end and is not cut.
                Assert.Contains("\n批量打断：3 条线在 6 个交点处打断，成了 12 段。\n", Run(h, DimCommands.AcuteBrkN, Hs(a, b, c, d)));
                Assert.Equal(9, All<Line>(h).Count);   // 4 + 4 pieces and the line met only at its end
                Assert.Equal(4, All<Arc>(h).Count);
            }
        }

        [Fact]
        public void Offs_508_EachCurveOffsetToThePickedSide()
        {
            using (var h = new Host())
            {
                ObjectId ln = h.Line(0, 0, 10, 0), ci = h.Add(new Circle(P(0, 20), Vector3d.ZAxis, 5)), pl = h.Add(Poly(true, 0, -20, 10, -20, 10, -10, 0, -10));
                var bent = Poly(false, 0, -40, 10, -40, 20, -40); bent.SetBulgeAt(1, 0.5);
                ObjectId bp = h.Add(bent);
                // The pick (5,5) lies above the line and outside the circle. The line moves to
                // y=2, the circle grows to radius 7 and the rectangle grows outward.
                Assert.Contains("\n批量偏移：4 条线偏移 2，得到 4 条新线", Run(h, DimCommands.AcuteOffs, Hs(ln, ci, pl, bp), "2", "5,5"));
                Assert.Equal("0,2>10,2", Ln(All<Line>(h)[1]));
                Assert.Equal(7, All<Circle>(h)[1].Radius, 9);
                Assert.Equal("-2,-22 12,-22 12,-8 -2,-8 c", Pl(All<Polyline>(h)[2]));
                Assert.Equal("0,-38 11.127,-38(0.57) 18.4,-38.8", Pl(All<Polyline>(h)[3]));   // the line runs on to the offset arc
            }
        }

        [Fact]
        public void Fillet_509_CornersBetweenStraightEdgesRounded_ShortEdgesLeft()
        {
            using (var h = new Host())
            {
                ObjectId rect = h.Add(Poly(true, 0, 0, 20, 0, 20, 10, 0, 10)), ell = h.Add(Poly(false, 0, 20, 10, 20, 10, 30, 11, 30));
                // The rectangle's 4 corners are rounded, plus the ell's corner at (10,20). Bulge
                // 0.414 is tan(22.5°) for a 90° arc. The corner next to the 1-long edge is shorter
                // than radius 2 and stays.
                Assert.Contains("\n连续倒圆角：2 条多段线倒了 5 个角，半径 2。\n", Run(h, DimCommands.AcuteFillet, Hs(rect, ell), "2"));
                Assert.Equal("2,0 18,0(0.414) 20,2 20,8(0.414) 18,10 2,10(0.414) 0,8 0,2(0.414) c", Pl(h.Open<Polyline>(rect)));
                Assert.Equal("0,20 8,20(0.414) 10,22 10,30 11,30", Pl(h.Open<Polyline>(ell)));   // the corner at the 1-long edge stays
            }
        }

        [Fact]
        public void ChkClose_510_OpenCurvesSelectedAndCounted()
        {
            using (var h = new Host())
            {
                // The open polyline that returns to (20,0) counts as closed, as do the circle and
                // the closed polyline. Only the line and the arc are open.
                h.Add(Poly(true, 0, 0, 10, 0, 10, 10)); h.Add(Poly(false, 20, 0, 30, 0, 30, 10, 20, 0)); h.Add(new Circle(P(50, 0), Vector3d.ZAxis, 3));
                ObjectId open = h.Line(0, 20, 10, 20), arc = h.Add(new Arc(P(0, 40), 5, 0, 1));
                Assert.Contains("\n检查闭合：5 条线里 2 条不闭合（" + Hs(open, arc) + "），已选中。\n", Run(h, DimCommands.AcuteChkClose, "ALL"));
                Assert.Equal(new[] { open, arc }, h.Doc.PickFirst);
            }
        }

        [Fact]
        public void Z0_511_ObjectsOffZeroPutOnIt()
        {
            using (var h = new Host())
            {
                ObjectId up = h.Add(new Line(P(0, 0, 5), P(10, 0, 5))), flat = h.Line(0, 10, 10, 10);
                var pl = Poly(false, 0, 20, 10, 20); pl.Elevation = 3;
                ObjectId raised = h.Add(pl);
                // The line at Z=5 and the polyline at elevation 3 are off zero; the flat line is
                // not.
                Assert.Contains("\nZ轴归零：3 个对象里 2 个不在 Z=0，2 个已归零。\n", Run(h, DimCommands.AcuteZ0, Hs(up, flat, raised)));
                Assert.Equal(new[] { 0.0, 0.0, 0.0 }, new[] { h.Open<Line>(up).StartPoint.Z, h.Open<Line>(up).EndPoint.Z, h.Open<Polyline>(raised).Elevation });
            }
        }

        [Fact]
        public void Xplode_512_BlockReferenceAndGroupGone_TheirPartsLeft()
        {
            using (var h = new Host())
            {
                ObjectId def;
                using (var tr = h.Db.TransactionManager.StartTransaction())
                {
                    var bt = (BlockTable)tr.GetObject(h.Db.BlockTableId, OpenMode.ForWrite);
                    var b = new BlockTableRecord { Name = "B" };
                    def = bt.Add(b); tr.AddNewlyCreatedDBObject(b, true);
                    foreach (var l in new[] { new Line(P(0, 0), P(5, 0)), new Line(P(5, 0), P(5, 5)) }) { b.AppendEntity(l); tr.AddNewlyCreatedDBObject(l, true); }
                    tr.Commit();
                }
                ObjectId br = h.Add(new BlockReference(P(100, 0), def)), g1 = h.Line(0, 50, 10, 50), g2 = h.Line(0, 60, 10, 60);
                ObjectId pl = h.Add(Poly(false, 0, 80, 10, 80, 10, 90));
                using (var tr = h.Db.TransactionManager.StartTransaction())
                {
                    var g = new DbGroup("", true);
                    ((DBDictionary)tr.GetObject(h.Db.GroupDictionaryId, OpenMode.ForWrite)).SetAt("G", g);
                    tr.AddNewlyCreatedDBObject(g, true);
                    g.Append(g1); g.Append(g2);
                    tr.Commit();
                }
                // The group is dissolved and its two lines stay. The block reference and the
                // polyline each explode into 2 lines, giving 4.
                Assert.Contains("\n强制分解：解散 1 个组，分解 2 个对象，得到 4 个。\n", Run(h, DimCommands.AcuteXplode, "ALL"));
                Assert.Empty(All<BlockReference>(h)); Assert.Empty(All<Polyline>(h));
                Assert.Equal(0, h.Open<DBDictionary>(h.Db.GroupDictionaryId).Count);
                Assert.Equal(new[] { "0,50>10,50", "0,60>10,60", "100,0>105,0", "105,0>105,5", "0,80>10,80", "10,80>10,90" }, All<Line>(h).Select(Ln));
            }
        }

        [Fact]
        public void LenSum_513_CountAndTotalLengthOfTheCurves()
        {
            using (var h = new Host())
            {
                h.Line(0, 0, 10, 0); h.Add(new Arc(P(0, 0), 10, 0, Math.PI)); h.Add(new Circle(P(0, 0), Vector3d.ZAxis, 1)); h.Add(new DBText { TextString = "t" });
                // 10 + 10π (half circle) + 2π (unit circle) = 47.699, printed as 47.70. The text
                // is not counted.
                Assert.Contains("\n长度统计：3 条线，总长 47.70。\n", Run(h, DimCommands.AcuteLenSum, "ALL"));
            }
        }

        [Fact]
        public void CenLine_514_TwoCentreLinesAcrossEachCircleOnLayerCenter()
        {
            using (var h = new Host())
            {
                h.Add(new Circle(P(0, 0), Vector3d.ZAxis, 10)); h.Line(50, 50, 60, 50);
                Assert.Contains("\n中心线：1 个圆和圆弧画了 2 条中心线，在图层 CENTER 上。\n", Run(h, DimCommands.AcuteCenLine, "ALL"));
                // Each centre line reaches 12 from the centre, 2 beyond radius 10, on layer
                // CENTER. Skip(1) passes over the unrelated line.
                Assert.Equal(new[] { "-12,0>12,0@CENTER", "0,-12>0,12@CENTER" }, All<Line>(h).Skip(1).Select(l => Ln(l) + "@" + l.Layer));
            }
        }

        [Fact]
        public void Straight_515_Rot2P_516_ObjectsTurnAboutTheBasePoint()
        {
            using (var h = new Host())
            {
                ObjectId a = h.Line(0, 0, 30, 40), b = h.Add(new DBText { Position = P(0, 10), TextString = "t" });
                // The reference (0,0)→(30,40) leans atan(30/40) = 36.87° from vertical. Turning it
                // makes the 50-long line end at (0,50) and moves the text at (0,10) to (−6,8).
                Assert.Contains("\n摆正：2 个对象绕 (0,0) 转了 36.8699°，参考边摆成竖直。\n", Run(h, DimCommands.AcuteStraight, Hs(a, b), "0,0", "30,40"));
                Assert.Equal("0,0>0,50", Ln(h.Open<Line>(a)));
                Assert.Equal("-6,8", Pt(h.Open<DBText>(b).Position));
                // Reference direction (0,10) to target (10,0) is −90°, which swings (0,50) to
                // (50,0).
                Assert.Contains("\n两点旋转：1 个对象绕 (0,0) 转了 -90°。\n", Run(h, DimCommands.AcuteRot2P, H(a), "0,0", "0,10", "10,0"));
                Assert.Equal("0,0>50,0", Ln(h.Open<Line>(a)));
            }
        }

        [Fact]
        public void DimDrv_517_ObjectsPastTheMiddleStretchedToTheNewValue()
        {
            using (var h = new Host())
            {
                ObjectId bottom = h.Line(0, 0, 100, 0), right = h.Line(100, 0, 100, 50), top = h.Line(100, 50, 0, 50), left = h.Line(0, 50, 0, 0);
                ObjectId dim = h.Add(new RotatedDimension(0, P(0, 0), P(100, 0), P(50, -10), "", ObjectId.Null));
                Assert.Contains("\n尺寸驱动：尺寸 100 改成 120，拉伸了 4 个对象。\n", Run(h, DimCommands.AcuteDimDrv, H(dim), Hs(bottom, right, top, left), "120"));
                // Points at x=100, past the middle of the 0 to 100 dimension, move by 20. Those at
                // x=0 stay, and the dimension then measures 120.
                Assert.Equal(new[] { "0,0>120,0", "120,0>120,50", "120,50>0,50", "0,50>0,0" }, new[] { bottom, right, top, left }.Select(id => Ln(h.Open<Line>(id))));
                Assert.Equal(120, h.Open<RotatedDimension>(dim).Measurement, 9);
            }
        }

        [Fact]
        public void ArcLen_518_ArcOfTheLengthBetweenThePoints()
        {
            using (var h = new Host())
            {
                // Arc length 20 exceeds the 15.7 of a half circle on chord 10, so the central
                // angle is over 180°. The test checks that radius × angle = 20.
                Assert.Contains("弧长 20，弦长 10，半径 5.27567，圆心角 217.208°。\n", Run(h, DimCommands.AcuteArcLen, "0,0", "10,0", "20"));
                Arc a = All<Arc>(h).Single();
                Assert.Equal(20, a.Radius * a.TotalAngle, 6);
                Assert.Equal(new[] { "0,0", "10,0" }, new[] { a.StartPoint, a.EndPoint }.Select(Pt).OrderBy(s => s));
                // An arc length shorter than the chord is refused.
                Assert.Contains("\n× 弧长画弧：弧长要比弦长 10 长。\n", Run(h, DimCommands.AcuteArcLen, "0,0", "10,0", "9"));
            }
        }

        [Fact]
        public void EraseP_519_ObjectsThePathCrossesErased()
        {
            using (var h = new Host())
            {
                ObjectId a = h.Line(-5, 0, 5, 0), b = h.Add(new Circle(P(10, 10), Vector3d.ZAxis, 2)), c = h.Line(20, -5, 20, 5);
                // The path's first leg crosses a, and the second ends at (10,12) on circle b. The
                // line c is not crossed and stays.
                Assert.Contains("\n路径擦除：3 点的路径擦掉 2 个对象（" + Hs(a, b) + "）。\n", Run(h, DimCommands.AcuteEraseP, "0,-5", "0,5", "10,12", ""));
                Assert.Equal(new[] { c }, All<Entity>(h).Select(e => e.ObjectId));
            }
        }

        [Fact]
        public void Circle_520_DiameterChanged_OrConcentricCircleAdded()
        {
            using (var h = new Host())
            {
                ObjectId c = h.Add(new Circle(P(0, 0), Vector3d.ZAxis, 5)), arc = h.Add(new Arc(P(50, 0), 5, 0, 1));
                // D sets the diameter of the selected circles to 30, so the radius becomes 15. The
                // arc is not changed.
                Assert.Contains("\n圆工具：1 个圆的直径改成 30。\n", Run(h, DimCommands.AcuteCircle, Hs(c, arc), "D", "30"));
                Assert.Equal(15, h.Open<Circle>(c).Radius, 9);
                Assert.Equal(5, h.Open<Arc>(arc).Radius);
                // C adds a concentric circle with diameter 40, so radius 20, beside the existing
                // one.
                Assert.Contains("\n圆工具：给 1 个圆加了直径 40 的同心圆。\n", Run(h, DimCommands.AcuteCircle, H(c), "C", "40"));
                Assert.Equal(new[] { "0,0 r15", "0,0 r20" }, All<Circle>(h).Select(x => Pt(x.Center) + " r" + F(x.Radius)));
            }
        }

        [Fact]
        public void Extend_522_LinesLengthenedAtTheNearerEndToTheBoundary()
        {
            using (var h = new Host())
            {
                ObjectId wall = h.Line(20, -10, 20, 10), a = h.Line(0, 0, 10, 0), b = h.Line(25, 5, 30, 5), miss = h.Line(0, 20, 10, 20);
                // a grows at its end from 10 to 20, adding 10, and b grows at its start from 25 to
                // 20, adding 5: 15 in total. The line at y=20 would pass beyond the wall's end at
                // y=10 and is left alone.
                Assert.Contains("\n延伸到线：2 条直线延伸到边界 " + H(wall) + "，共长出 15。\n", Run(h, DimCommands.AcuteExtend, H(wall), Hs(a, b, miss)));
                Assert.Equal(new[] { "0,0>20,0", "20,5>30,5", "0,20>10,20" }, new[] { a, b, miss }.Select(id => Ln(h.Open<Line>(id))));
                ObjectId ring = h.Add(new Circle(P(50, 0), Vector3d.ZAxis, 5)), c = h.Line(30, 0, 40, 0);
                Run(h, DimCommands.AcuteExtend, H(ring), H(c));
                // Against a circle, the line stops at the near crossing x=45 of the circle
                // spanning 45 to 55.
                Assert.Equal("30,0>45,0", Ln(h.Open<Line>(c)));
            }
        }

        [Fact]
        public void EmptySelectionOrEsc_EachShapeOfTool_ReasonAndDrawingUnchanged()
        {
            using (var h = new Host())
            {
                ObjectId ln = h.Line(0, 0, 10, 0);
                // Each case hits one input helper, named in its comment, with an empty answer,
                // ESC, or a selection holding none of the needed kind. Each must print its ×
                // reason.
                var cases = new (Action cmd, string[] answers, string msg)[]
                {
                    (DimCommands.AcuteTxtH, new[] { "" }, "改字高：没有选中对象。"),                        // GetEnts
                    (DimCommands.AcuteSpl2Pl, new[] { H(ln) }, "样条转多段线：选中的对象里没有样条。"),
                    (DimCommands.AcuteJoin, new[] { "ESC" }, "连接线段：没有选中对象。"),                   // GetCurveSegs
                    (DimCommands.AcuteTxtLine, new[] { "" }, "炸字成线：没有选中对象。"),                   // GetTextGeoms
                    (DimCommands.AcuteCircle, new[] { H(ln) }, "圆工具：选中的对象里没有圆。"),              // GetCircles
                    (DimCommands.AcuteExtend, new[] { "ESC" }, "延伸到线：没有选中对象。"),                 // a pick
                    (DimCommands.AcuteOffs, new[] { H(ln), "ESC" }, "批量偏移：已取消。"),                  // AskReal
                    (DimCommands.AcuteArcLen, new[] { "ESC" }, "弧长画弧：已取消。"),                      // AskPointFrom
                    (DimCommands.AcuteEraseP, new[] { "0,0", "ESC" }, "路径擦除：已取消。"),
                    (DimCommands.AcuteFontFix, new[] { "ESC" }, "字体修复：已取消。"),                     // AskKeyword
                    (DimCommands.AcuteTxtFind, new[] { "ESC" }, "按文字查找：已取消。"),                   // AskString
                };
                foreach (var c in cases) Assert.Contains("\n× " + c.msg + "\n", Run(h, c.cmd, c.answers));
                // After all the cases, the one line is still the only entity and is unchanged.
                Assert.Equal(new[] { ln }, All<Entity>(h).Select(e => e.ObjectId));
                Assert.Equal("0,0>10,0", Ln(h.Open<Line>(ln)));
            }
        }
    }
}
