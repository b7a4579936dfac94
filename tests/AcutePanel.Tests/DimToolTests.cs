// Jobs of the dimension tools (tool numbers 101-116, 201-224, 301-305, 1001-1004) through their
// commands and the stand-in core, on a drawing with a 200×100 rectangle, circles Φ20 and Φ10 and an
// arc (R25, 90°): what each leaves in the drawing, and the "× reason" of an empty selection or ESC.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.StandIn;
using Xunit;
using CadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Acute.Panel.Tests
{
    /// <summary>
    /// Each test builds a fresh Host with the sample drawing and gives a command its answers
    /// through Run. It then reads the drawing back through All, Shown or Notes, or reads the
    /// printed text in h.Output. Table-driven tests open one Host per case, so results never mix.
    /// </summary>
    public class DimToolTests
    {
        /// <summary>The sample drawing; the handles of the rectangle, Φ20, Φ10 and the arc.</summary>
        static string[] Sample(Host h)
        {
            // Pinned to 1.0 so every case starts from the same style scale, because the scale test
            // changes this system variable.
            CadApp.SetSystemVariable("DIMSCALE", 1.0);
            var pl = new Polyline();
            // Appending at NumberOfVertices adds each corner at the end, with bulge and widths 0
            // for straight edges. Closed adds the fourth edge back to 0,0.
            foreach (var p in new[] { new Point2d(0, 0), new Point2d(200, 0), new Point2d(200, 100), new Point2d(0, 100) })
                pl.AddVertexAt(pl.NumberOfVertices, p, 0, 0, 0);
            pl.Closed = true;
            // Handles come back in this order: rectangle, Φ20 (radius 10 at 50,50), Φ10 (radius 5
            // at 150,50), and the arc (radius 25 at 250,50, from 0 to π/2). Tests use s[0] to s[3]
            // by position.
            return new[] { h.Add(pl), h.Add(new Circle(new Point3d(50, 50, 0), Vector3d.ZAxis, 10)),
                           h.Add(new Circle(new Point3d(150, 50, 0), Vector3d.ZAxis, 5)), h.Add(new Arc(new Point3d(250, 50, 0), 25, 0, Math.PI / 2)) }
                .Select(id => id.Handle.ToString()).ToArray();
        }

        /// <summary>
        /// Answers are queued before the command starts, so its prompts take them in order. "" and
        /// "ESC" are passed as typed, to end a list, take a default or cancel.
        /// </summary>
        static void Run(Action command, params string[] typed) { Session.Type(typed); command(); }

        /// <summary>
        /// Entities of type T in the current space, in the order the space record lists them. Tests
        /// index the result (d[0], d[1]) and so rely on that order.
        /// </summary>
        static List<T> All<T>(Host h) where T : Entity
        {
            var l = new List<T>();
            using (Transaction tr = h.Db.TransactionManager.StartTransaction())
                foreach (ObjectId id in (BlockTableRecord)tr.GetObject(h.Db.CurrentSpaceId, OpenMode.ForRead))
                    if (tr.GetObject(id, OpenMode.ForRead) is T e) l.Add(e);
            return l;
        }

        static string Handle(Entity e) { return e.Handle.ToString(); }

        /// <summary>Each dimension as kind name, value (angles in degrees) and text.</summary>
        static string[] Shown(Host h)
        {
            // The kind is the class name without "Dimension", so RotatedDimension gives Rotated.
            // Angular values turn from radians to degrees (π/2 gives 90), and all values are
            // rounded to two places (√50000 = 223.607 gives 223.61). Empty text leaves the
            // trailing space in "Rotated 200 ".
            return All<Dimension>(h).Select(d => d.GetType().Name.Replace("Dimension", "") + " "
                + Math.Round(d is Point3AngularDimension ? d.Measurement * 180 / Math.PI : d.Measurement, 2) + " " + d.DimensionText).ToArray();
        }

        /// <summary>The rectangle's overall width and height (ACUTEDIMOUT), as the dimensions to edit.</summary>
        static List<Dimension> Outline(Host h, string[] s)
        {
            // Answers the selection with the rectangle's handle. Since it returns every dimension,
            // callers use it on a fresh sample, where d[0] is the width and d[1] the height.
            Run(DimCommands.AcuteDimOut, s[0]);
            return All<Dimension>(h);
        }

        /// <summary>A chain of 50, 100 and 50 along the rectangle's bottom edge (ACUTEDIMCHN).</summary>
        static List<Dimension> Chain(Host h)
        {
            // H answers the first prompt. The four points split 0 to 200 into gaps of 50, 100 and
            // 50, and the empty answer ends the point list.
            Run(DimCommands.AcuteDimChn, "H", "0,0", "50,0", "150,0", "200,0", "");
            return All<Dimension>(h);
        }

        [Fact]
        public void PickedPoints_101_102_103_108_OneDimensionOfEachKind()
        {
            using (var h = new Host())
            {
                Sample(h);
                // Horizontal from 0,0 to 200,0 gives 200, and vertical from 200,0 to 200,100 gives
                // 100. Aligned along the diagonal gives √(200²+100²) = 223.61, and the angle at
                // 0,0 between 200,0 and 0,100 gives 90°.
                Run(DimCommands.Ac101, "0,0", "200,0", "100,-20");
                Run(DimCommands.Ac102, "200,0", "200,100", "220,50");
                Run(DimCommands.Ac103, "0,0", "200,100", "90,60");
                Run(DimCommands.Ac108, "0,0", "200,0", "0,100", "10,10");
                Assert.Equal(new[] { "Rotated 200 ", "Rotated 100 ", "Aligned 223.61 ", "Point3Angular 90 " }, Shown(h));
                var d = All<Dimension>(h);
                // Only the two rotated dimensions are checked: 0 for the horizontal and π/2 for
                // the vertical.
                Assert.Equal(new[] { 0, Math.PI / 2 }, d.OfType<RotatedDimension>().Select(r => r.Rotation));
                Assert.Equal(new Point3d(100, -20, 0), ((RotatedDimension)d[0]).DimLinePoint);
                Assert.All(d, x => Assert.Equal("标注", x.Layer));
                Assert.Contains("\n角度标注：建了 1 个，90°。\n", h.Output);
            }
        }

        [Fact]
        public void CirclesAndArcs_104_105_106_113_1002()
        {
            // "ALL" takes everything, so Ac104 also sizes the arc (2 × 25 = 50), and the arc
            // length is 25 × π/2 = 39.27. AcuteRoundDim gives the circles a diameter and the arc a
            // radius. For AcuteDimHole a second Φ10 is added, so the pair shares one dimension
            // marked 2×.
            var cases = new (Action cmd, string[] want)[]
            {
                (DimCommands.Ac104, new[] { "Diametric 20 Φ<>", "Diametric 10 Φ<>", "Diametric 50 Φ<>" }),
                (DimCommands.Ac105, new[] { "Radial 10 R<>", "Radial 5 R<>", "Radial 25 R<>" }),
                (DimCommands.AcuteDimArc, new[] { "Arc 39.27 " }),
                (DimCommands.AcuteRoundDim, new[] { "Diametric 20 Φ<>", "Diametric 10 Φ<>", "Radial 25 R<>" }),
                (DimCommands.AcuteDimHole, new[] { "Diametric 20 Φ<>", "Diametric 10 2×Φ<>" }),
            };
            foreach (var c in cases)
                using (var h = new Host())
                {
                    Sample(h);
                    // Delegates of the same static method compare equal, so only the AcuteDimHole
                    // case gets the extra circle at 170,50.
                    if (c.cmd == DimCommands.AcuteDimHole) h.Add(new Circle(new Point3d(170, 50, 0), Vector3d.ZAxis, 5));
                    Run(c.cmd, "ALL");
                    Assert.Equal(c.want, Shown(h));
                }
        }

        [Fact]
        public void Ordinates_107_PickedPoints_114_HoleCentres()
        {
            using (var h = new Host())
            {
                var s = Sample(h);
                // The first point is the origin: 200,100 and 50,50 each give an X and a Y value,
                // and the empty answer ends the list. AcuteDimXy then measures the two hole
                // centres from 10,0, so 50,50 gives X40 Y50 and 150,50 gives X140 Y50.
                Run(DimCommands.AcuteDimOrd, "0,0", "200,100", "50,50", "");
                Run(DimCommands.AcuteDimXy, s[1] + "," + s[2], "10,0");
                Assert.Equal(new[] { 200.0, 100, 50, 50, 40, 50, 140, 50 }, All<OrdinateDimension>(h).Select(d => d.Measurement));
                Assert.Contains("\n圆孔坐标：建了 4 个，X40、Y50、X140、Y50。\n", h.Output);
            }
        }

        [Fact]
        public void Chain_109_DimensionsBetweenPointsOnOneLine()
        {
            using (var h = new Host())
            {
                Sample(h);
                var d = Chain(h);
                Assert.Equal(new[] { 50.0, 100, 50 }, d.Select(x => x.Measurement));
                // Every chain text sits at y -10, which is 10 below the edge the points lie on.
                Assert.All(d, x => Assert.Equal(-10, x.TextPosition.Y));
                Assert.Contains("\n逐点标注：建了 3 个，50、100、50。\n", h.Output);
            }
        }

        [Fact]
        public void Outline_110_111_112()
        {
            var cases = new (Action cmd, string[] want)[]
            {
                (DimCommands.AcuteDimOut, new[] { "Rotated 200 ", "Rotated 100 " }),
                (DimCommands.AcuteDimOutb, new[] { "Rotated 200 ", "Rotated 100 " }),
                (DimCommands.AcuteDimAll, new[] { "Rotated 275 ", "Rotated 100 ", "Diametric 20 Φ<>", "Diametric 10 Φ<>", "Radial 25 R<>" }),
            };
            // In the AcuteDimAll case the overall width spans from 0 to the arc's right end at 250
            // + 25 = 275. The height stays 100, because the arc reaches only 75 and the circles
            // 60.
            foreach (var c in cases)
                using (var h = new Host())
                {
                    var s = Sample(h);
                    // AcuteDimOut is answered with the rectangle alone, and the others with ALL.
                    Run(c.cmd, c.cmd == DimCommands.AcuteDimOut ? s[0] : "ALL");
                    Assert.Equal(c.want, Shown(h));
                    // The first horizontal dimension line sits at y -10 in all three cases.
                    Assert.Equal(-10, All<RotatedDimension>(h)[0].DimLinePoint.Y);
                }
        }

        [Fact]
        public void Edges_115_AtAskedLine_1001_Outside()
        {
            using (var h = new Host())
            {
                var s = Sample(h);
                Run(DimCommands.AcuteAutoDim, s[0]);
                Assert.Equal(new[] { "Rotated 200 ", "Rotated 100 ", "Rotated 200 ", "Rotated 100 " }, Shown(h));
                Assert.Equal(new[] { "(100,-10,0)", "(210,50,0)", "(100,110,0)", "(-10,50,0)" }, All<RotatedDimension>(h).Select(d => d.DimLinePoint.ToString()));
                // Erasing first makes the count below see only the dimensions from the second
                // command.
                foreach (var d in All<Dimension>(h)) d.Erase();
                Run(DimCommands.AcuteDimLtp, s[0], "100,120");
                // All four dimension lines pass through the point 100,120 given at the prompt.
                Assert.Equal(4, All<RotatedDimension>(h).Count(d => d.DimLinePoint.Equals(new Point3d(100, 120, 0))));
            }
        }

        [Fact]
        public void Angles_1003_EachCorner_Area_1004_OutlineOnly()
        {
            using (var h = new Host())
            {
                var s = Sample(h);
                Run(DimCommands.AcuteAutoAng, s[0]);
                Assert.Equal(Enumerable.Repeat("Point3Angular 90 ", 4), Shown(h));
                // Only the closed rectangle gets an area, 200 × 100 = 20000, placed at its centre
                // 100,50. The circles and the arc taken by ALL add no text.
                Run(DimCommands.AcuteAreaDim, "ALL");
                var t = Assert.Single(All<DBText>(h));
                Assert.Equal(("面积=20000", new Point3d(100, 50, 0), "标注"), (t.TextString, t.Position, t.Layer));
            }
        }

        /// <summary>The notes of the leaders in the drawing.</summary>
        static string[] Notes(Host h)
        {
            // A leader's note is the MText that its Annotation id points to.
            return All<Leader>(h).Select(l => h.Open<MText>(l.Annotation).Contents).ToArray();
        }

        [Fact]
        public void HoleNotes_116_301_302_303_OneLeaderEachSize()
        {
            // The placeholders C and C,D become handle lists below. A second radius-10 circle
            // makes Φ20 a pair, so its note starts with "2-" and the single Φ10 has no count. The
            // typed M6 and M5 appear as the single hole's size.
            var cases = new (Action cmd, string[] typed, string[] want)[]
            {
                (DimCommands.AcuteDimHol, new[] { "ALL" }, new[] { "2-Φ20", "Φ10" }),
                (DimCommands.AcuteDimTap, new[] { "ALL", "", "M6" }, new[] { "2-M20", "M6" }),
                (DimCommands.AcuteDimCsk, new[] { "C", "" }, new[] { "2-Φ20 沉孔Φ40×10" }),
                (DimCommands.AcuteDimNut, new[] { "C,D", "", "M5" }, new[] { "2-螺母 M12", "螺母 M5" }),
            };
            foreach (var c in cases)
                using (var h = new Host())
                {
                    var s = Sample(h);
                    // The handle of the twin circle at 20,20, read by opening the added object.
                    string twin = Handle(h.Open<Circle>(h.Add(new Circle(new Point3d(20, 20, 0), Vector3d.ZAxis, 10))));
                    // C becomes the Φ20 and its twin, and C,D adds the Φ10. Every other answer
                    // passes through unchanged.
                    Run(c.cmd, c.typed.Select(x => x == "C" ? s[1] + "," + twin : x == "C,D" ? s[1] + "," + twin + "," + s[2] : x).ToArray());
                    Assert.Equal(c.want, Notes(h));
                    Assert.All(All<Leader>(h), l => Assert.Equal("标注", l.Layer));
                }
        }

        [Fact]
        public void LineNotes_304_Groove_305_Bend()
        {
            using (var h = new Host())
            {
                var s = Sample(h);
                // With an empty answer the groove note reads 90°, and D with 45 gives the bend.
                // The first leader starts at 100,0, the middle of the first edge from 0,0 to
                // 200,0.
                Run(DimCommands.AcuteDimGrv, s[0], "");
                Run(DimCommands.AcuteDimBnd, s[0], "D", "45");
                Assert.Equal(new[] { "V槽 90°", "下折 45°" }, Notes(h));
                Assert.Equal(new Point3d(100, 0, 0), All<Leader>(h)[0].StartPoint);
            }
        }

        [Fact]
        public void Texts_207_208_209_211_220()
        {
            // Each case edits the width only, and "<>" stands for the measured value. Suffix and
            // prefix cases wrap it, two empty tolerance answers give ±0.1, and two given values
            // give a stacked upper and lower text. The height's text stays empty.
            var cases = new (Action cmd, string[] typed, string want)[]
            {
                (DimCommands.AcuteDimT, new string[0], "<>T"),
                (DimCommands.AcuteDimTt, new string[0], "<>TT"),
                (DimCommands.AcuteDimPhi, new string[0], "Φ<>"),
                (DimCommands.AcuteDimTol, new[] { "", "" }, "<>±0.1"),
                (DimCommands.AcuteDimTol, new[] { "0.2", "-0.05" }, "<>\\S+0.2^-0.05;"),
                (DimCommands.AcuteDimFix, new[] { "2-", "" }, "2-<>"),
            };
            foreach (var c in cases)
                using (var h = new Host())
                {
                    var d = Outline(h, Sample(h));
                    // The width's handle answers the selection, and the case's own answers follow.
                    Run(c.cmd, new[] { Handle(d[0]) }.Concat(c.typed).ToArray());
                    Assert.Equal(new[] { c.want, "" }, All<Dimension>(h).Select(x => x.DimensionText));
                }
        }

        [Fact]
        public void Texts_AffixTwice_AddedOnce_PrefixKeptBeforeIt()
        {
            using (var h = new Host())
            {
                var d = Outline(h, Sample(h));
                // The height already holds Φ, with a 2× prefix before it.
                d[1].DimensionText = "2×Φ<>";
                // Running T twice still leaves one T. Φ under ALL goes in before "<>" on the width
                // and leaves the height as it is, since its Φ already sits behind the 2× prefix.
                // TT then turns the T into TT, giving "Φ<>TT", and the printed report fills in 200
                // and 100 for both.
                Run(DimCommands.AcuteDimT, Handle(d[0]));
                Run(DimCommands.AcuteDimT, Handle(d[0]));
                Run(DimCommands.AcuteDimPhi, "ALL");
                Run(DimCommands.AcuteDimTt, Handle(d[0]));
                Assert.Equal(new[] { "Φ<>TT", "2×Φ<>" }, All<Dimension>(h).Select(x => x.DimensionText));
                Assert.Contains("\n标注后加Φ：2 个标注改成 Φ200T、2×Φ100。\n", h.Output);
            }
        }

        [Fact]
        public void Reset_202_TextOnly_206_TextFactorAndScale()
        {
            using (var h = new Host())
            {
                var d = Outline(h, Sample(h));
                // Both dimensions get fixed text, factor 2 and scale 3. Ac202 on the width clears
                // only the text, while AcuteDimRst on the height also puts the factor and scale
                // back to 1.
                foreach (var x in d) { x.DimensionText = "400"; x.Dimlfac = 2; x.Dimscale = 3; }
                Run(DimCommands.Ac202, Handle(d[0]));
                Run(DimCommands.AcuteDimRst, Handle(d[1]));
                Assert.Equal(new[] { ("", 2.0, 3.0), ("", 1.0, 1.0) }, All<Dimension>(h).Select(x => (x.DimensionText, x.Dimlfac, x.Dimscale)));
            }
        }

        [Fact]
        public void Place_201_AllOnOneLine_210_Text_221_DimensionLine()
        {
            using (var h = new Host())
            {
                var s = Sample(h);
                Chain(h);
                Run(DimCommands.AcuteDimOut, s[0]);
                // The list order is the three chain pieces, then the width, then the height.
                // Placing ALL on 0,-30 moves the four horizontal dimension lines to y -30 and the
                // vertical one to x 0.
                Run(DimCommands.AcuteDimAlgn, "ALL", "0,-30");
                var d = All<RotatedDimension>(h);
                Assert.Equal(new[] { -30.0, -30, -30, -30 }, d.Take(4).Select(x => x.DimLinePoint.Y));
                Assert.Equal(0, d[4].DimLinePoint.X);
                // The first text lands at 25,-40 as given, while the second keeps its default
                // place. AcuteDimAdj moves the third's line to y -50, and its text follows.
                Run(DimCommands.Ac210, Handle(d[0]) + "," + Handle(d[1]), "25,-40", "");
                Run(DimCommands.AcuteDimAdj, Handle(d[2]), "175,-50");
                d = All<RotatedDimension>(h);
                Assert.Equal((new Point3d(25, -40, 0), false), (d[0].TextPosition, d[0].UsingDefaultTextPosition));
                Assert.True(d[1].UsingDefaultTextPosition);
                Assert.Equal((-50.0, -50.0), (d[2].DimLinePoint.Y, d[2].TextPosition.Y));
            }
        }

        [Fact]
        public void MergeSplitJoin_203_204_205_MeasurementsAddUp()
        {
            using (var h = new Host())
            {
                Sample(h);
                var d = Chain(h);
                // Joining the 50 and the 100, which meet at x 50, gives 150. The values are sorted
                // because their list order is not checked.
                Run(DimCommands.AcuteDimJoin, Handle(d[0]) + "," + Handle(d[1]));
                Assert.Equal(new[] { 50.0, 150 }, All<Dimension>(h).Select(x => x.Measurement).OrderBy(x => x));
                // Merging the 50 and the 150 leaves one horizontal 200. The split point at x 120
                // then cuts it into 120 and 80.
                Run(DimCommands.AcuteDimMrg, "ALL");
                var m = Assert.Single(All<RotatedDimension>(h));
                Assert.Equal((200.0, 0.0), (m.Measurement, m.Rotation));
                Run(DimCommands.AcuteDimSpl, "ALL", "120,30");
                Assert.Equal(new[] { 120.0, 80 }, All<Dimension>(h).Select(x => x.Measurement));
                Assert.Contains("\n断开标注：1 个标注断成 2 段，120、80。\n", h.Output);
            }
        }

        [Fact]
        public void MergeJoin_OnlySameDirection_JoinOnlyTouching()
        {
            using (var h = new Host())
            {
                Sample(h);
                // The two horizontal pieces, 0 to 50 and 150 to 200, do not touch, and the
                // vertical one runs the other way, so the join finds nothing. Merge still joins
                // the two horizontal pieces into 200, listed after the untouched vertical 100.
                Run(DimCommands.Ac101, "0,0", "50,0", "0,-10");
                Run(DimCommands.Ac101, "150,0", "200,0", "0,-10");
                Run(DimCommands.Ac102, "200,0", "200,100", "210,0");
                Run(DimCommands.AcuteDimJoin, "ALL");
                Assert.Contains("\n× 连接标注：没有首尾相接的同方向线性标注可连。\n", h.Output);
                Run(DimCommands.AcuteDimMrg, "ALL");
                Assert.Equal(new[] { "Rotated 100 ", "Rotated 200 " }, Shown(h));
            }
        }

        [Fact]
        public void Sum_212_Delete_213()
        {
            using (var h = new Host())
            {
                var s = Sample(h);
                Chain(h);
                // The sum counts only the chain, 50 + 100 + 50 = 200, and leaves out the angle and
                // the diameter. Deleting ALL then leaves just the four sample shapes.
                Run(DimCommands.Ac108, "0,0", "200,0", "0,100", "10,10");
                Run(DimCommands.Ac104, s[1]);
                Run(DimCommands.AcuteDimSum, "ALL");
                Assert.Contains("\n标注求和：3 个标注 50 + 100 + 50 = 200（角度、直径标注不计）。\n", h.Output);
                Run(DimCommands.AcuteDimDel, "ALL");
                Assert.Empty(All<Dimension>(h));
                Assert.Equal(4, All<Entity>(h).Count);
            }
        }

        [Fact]
        public void Scale_214_215_216_219_224()
        {
            // Every dimension starts with scale 3 and factor 2. Scl sets the scale to 2, Scla sets
            // the factor to 0.5, and Size multiplies the scale, 3 × 1.5 = 4.5. Nrm sets the scale
            // to 2, the factor to 1 and DIMSCALE to 2. Frm with A4 gives 200/297 for both the
            // scale and DIMSCALE: the rectangle's width over the 297 of an A4 sheet's long side.
            var cases = new (Action cmd, string typed, double scale, double lfac, double style)[]
            {
                (DimCommands.AcuteDimScl, "2", 2, 2, 1),
                (DimCommands.AcuteDimScla, "0.5", 3, 0.5, 1),
                (DimCommands.AcuteDimSize, "1.5", 4.5, 2, 1),
                (DimCommands.AcuteDimNrm, "2", 2, 1, 2),
                (DimCommands.AcuteDimFrm, "A4", 200 / 297.0, 2, 200 / 297.0),
            };
            foreach (var c in cases)
                using (var h = new Host())
                {
                    var s = Sample(h);
                    foreach (var x in Outline(h, s)) { x.Dimscale = 3; x.Dimlfac = 2; }
                    // AcuteDimFrm takes the frame's handle between the selection and the size.
                    Run(c.cmd, c.cmd == DimCommands.AcuteDimFrm ? new[] { "ALL", s[0], c.typed } : new[] { "ALL", c.typed });
                    // Nine places absorb the rounding of the divided A4 figure.
                    foreach (var x in All<Dimension>(h)) { Assert.Equal(c.scale, x.Dimscale, 9); Assert.Equal(c.lfac, x.Dimlfac); }
                    Assert.Equal(c.style, (double)CadApp.GetSystemVariable("DIMSCALE"), 9);
                }
            // Put back because Nrm and Frm change DIMSCALE.
            CadApp.SetSystemVariable("DIMSCALE", 1.0);
        }

        [Fact]
        public void Scale_ZeroRefused()
        {
            using (var h = new Host())
            {
                Outline(h, Sample(h));
                // A scale of 0 is refused with a message, and every dimension keeps the scale 1 it
                // got from the sample's DIMSCALE.
                Run(DimCommands.AcuteDimScl, "ALL", "0");
                Assert.Contains("\n× 改标注比例：比例要大于 0，没有改。\n", h.Output);
                Assert.All(All<Dimension>(h), x => Assert.Equal(1, x.Dimscale));
            }
        }

        [Fact]
        public void OneToOne_217_Dimensions_218_Geometry()
        {
            using (var h = new Host())
            {
                var d = Outline(h, Sample(h));
                // AcuteDim11 undoes both the factor 2 on the width and the fixed text on the
                // height: it clears the text and sets the factor to 1.
                d[0].Dimlfac = 2;
                d[1].DimensionText = "50";
                Run(DimCommands.AcuteDim11, "ALL");
                Assert.Equal(new[] { ("", 1.0), ("", 1.0) }, All<Dimension>(h).Select(x => (x.DimensionText, x.Dimlfac)));
            }
            using (var h = new Host())
            {
                var s = Sample(h);
                var d = Outline(h, s);
                d[0].Dimlfac = 2;
                // The width's factor 2 makes the geometry scale by 2 about 0,0. The measured sizes
                // double to 400 and 200, the factors return to 1, and the Φ20 centre moves from
                // 50,50 to 100,100.
                Run(DimCommands.AcuteGeom11, "ALL", "ALL", "0,0");
                Assert.Equal(new[] { (400.0, 1.0), (200.0, 1.0) }, All<Dimension>(h).Select(x => (x.Measurement, x.Dimlfac)));
                Assert.Equal(new Point3d(100, 100, 0), All<Circle>(h)[0].Center);
                // Run again, the drawing is already 1:1, so the command stops after the selection
                // with a message.
                Run(DimCommands.AcuteGeom11, "ALL");
                Assert.Contains("\n图形1：1：标注和图形已经是 1:1，没有缩放。\n", h.Output);
            }
        }

        [Fact]
        public void Tidy_222_DuplicatesErased_OnTheLayer_LinedUp()
        {
            using (var h = new Host())
            {
                var s = Sample(h);
                // The 200 from Ac101 and the width from AcuteDimOut measure the same edge, so one
                // of them is erased. The 50 at y -5, moved to layer 0, is lined up to y -20 and
                // put back on the dimension layer, and the height's line point is at y 50.
                Run(DimCommands.Ac101, "0,0", "200,0", "100,-20");
                Run(DimCommands.Ac101, "0,0", "50,0", "0,-5");
                Run(DimCommands.AcuteDimOut, s[0]);
                var d = All<Dimension>(h);
                d[1].Layer = "0";
                Run(DimCommands.AcuteDimTdy, "ALL");
                var r = All<RotatedDimension>(h);
                Assert.Equal(new[] { (200.0, -20.0), (50, -20), (100, 50) }, r.Select(x => (x.Measurement, x.DimLinePoint.Y)));
                Assert.All(r, x => Assert.Equal("标注", x.Layer));
                Assert.Contains("删了 1 个重复，1 个的标注线对齐", h.Output);
            }
        }

        [Fact]
        public void Check_223_OtherValuesSelectedAndListed()
        {
            using (var h = new Host())
            {
                // A 50 with its true text is added beside the outline. The width gets text 400 and
                // the height factor 2, so both show a value other than the measured one, while the
                // 50 does not.
                var d = Outline(h, Sample(h));
                Run(DimCommands.Ac101, "0,0", "50,0", "0,-5");
                d[0].DimensionText = "400";
                d[1].Dimlfac = 2;
                Run(DimCommands.AcuteDimChk, "ALL");
                Assert.Contains("\n检查标注：3 个标注里 2 个显示的不是实测值（已选中）：" + Handle(d[0]) + " 显示 400 实测 200、" + Handle(d[1]) + " 显示 200 实测 100。\n", h.Output);
                // Those two become the implied selection, in drawing order.
                Assert.Equal(new[] { d[0].ObjectId, d[1].ObjectId }, h.Doc.Editor.SelectImplied().Value.GetObjectIds());
            }
        }

        [Fact]
        public void EmptySelectionOrEsc_EachShape_CrossAndReason()
        {
            // Placeholders A, B and C stand for the rectangle, the arc and the Φ20. Each case ends
            // early through a cancel, an empty answer or a selection with nothing to work on.
            var cases = new (Action cmd, string[] typed, string reason)[]
            {
                (DimCommands.Ac101, new[] { "0,0", "ESC" }, "水平标注：取消了，图没有改。"),
                (DimCommands.Ac104, new[] { "" }, "直径标注：没有选到对象（空选或取消了）。"),
                (DimCommands.AcuteDimArc, new[] { "A" }, "弧长标注：选中的对象里没有圆或圆弧。"),
                (DimCommands.AcuteDimOrd, new[] { "0,0", "1,1", "ESC" }, "坐标标注：取消了，图没有改。"),
                (DimCommands.AcuteDimOrd, new[] { "0,0", "" }, "坐标标注：没给点。"),
                (DimCommands.AcuteDimChn, new[] { "H", "0,0", "" }, "逐点标注：至少要两个点。"),
                (DimCommands.AcuteDimOut, new[] { "ESC" }, "外形标注：没有选到对象（空选或取消了）。"),
                (DimCommands.AcuteDimLtp, new[] { "A", "ESC" }, "线型标注：取消了，图没有改。"),
                (DimCommands.AcuteAutoAng, new[] { "" }, "自动角度：没有选到对象（空选或取消了）。"),
                (DimCommands.AcuteAreaDim, new[] { "B" }, "面积标注：没有建成标注（选中的对象里没有能标的）。"),
                (DimCommands.AcuteDimTap, new[] { "C", "ESC" }, "攻牙标注：取消了，图没有改。"),
                (DimCommands.AcuteDimBnd, new[] { "A", "U", "ESC" }, "折弯标注：取消了，图没有改。"),
                (DimCommands.AcuteDimAdj, new[] { "ALL", "ESC" }, "标注调整：取消了，图没有改。"),
                (DimCommands.AcuteDimTdy, new[] { "A" }, "标注整理：选中的对象里没有标注。"),
                (DimCommands.AcuteDimRst, new[] { "ESC" }, "还原标注：没有选到对象（空选或取消了）。"),
                (DimCommands.AcuteDimFix, new[] { "ALL", "", "" }, "标注前后缀：前缀后缀都没给，没有改。"),
                (DimCommands.AcuteDimTol, new[] { "ALL", "ESC" }, "公差标注：取消了，图没有改。"),
                (DimCommands.AcuteDimMrg, new[] { "ALL" }, "合并标注：没有同方向的线性标注可合并。"),
                (DimCommands.AcuteDimSpl, new[] { "ALL", "300,0" }, "断开标注：没有断开（断开点要在线性标注的两条尺寸界线之间）。"),
                (DimCommands.AcuteDimSum, new[] { "" }, "标注求和：没有选到对象（空选或取消了）。"),
                (DimCommands.AcuteDimDel, new[] { "ESC" }, "删除标注：没有选到对象（空选或取消了）。"),
                (DimCommands.AcuteDimFrm, new[] { "ALL", "ESC" }, "匹配图框：没有选到对象（空选或取消了）。"),
                (DimCommands.AcuteDimSize, new[] { "ALL", "ESC" }, "动态调整大小：取消了，图没有改。"),
                (DimCommands.AcuteGeom11, new[] { "ALL", "ALL", "ESC" }, "图形1：1：取消了，图没有改。"),
                (DimCommands.AcuteDimChk, new[] { "" }, "检查标注：没有选到对象（空选或取消了）。"),
            };
            foreach (var c in cases)
                using (var h = new Host())
                {
                    // A base of a horizontal 200 and a diameter on Φ20, with the first dimension's
                    // factor set to 2, gives each refused command something it could have changed.
                    var s = Sample(h);
                    Run(DimCommands.Ac101, "0,0", "200,0", "100,-20");
                    Run(DimCommands.Ac104, s[1]);
                    All<Dimension>(h)[0].Dimlfac = 2;
                    int n = All<Entity>(h).Count;
                    Run(c.cmd, c.typed.Select(x => x == "A" ? s[0] : x == "B" ? s[3] : x == "C" ? s[1] : x).ToArray());
                    Assert.Contains("\n× " + c.reason + "\n", h.Output);
                    // The same entity count and the factor still at 2 show that the refused
                    // command left the drawing as it was.
                    Assert.Equal(n, All<Entity>(h).Count);
                    Assert.Equal(2.0, All<Dimension>(h)[0].Dimlfac);
                }
        }
    }
}
