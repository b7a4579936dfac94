// Jobs of the host table's callbacks for entities, layers, view, variables, blocks, groups and fonts: each called through
// the function pointer that Host2008.Vtbl() puts in the table, with unmanaged buffers, the way the core calls it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Xunit;
using App = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using DbGroup = Autodesk.AutoCAD.DatabaseServices.Group;

namespace Acute.Panel.Tests
{
    /// <summary>
    /// Each test reads the callback table from Host2008.Vtbl, turns a slot into a typed delegate
    /// and calls it with unmanaged buffers from Mem. Results are then checked against the drawing.
    /// </summary>
    public class TableTests
    {
        /// <summary>
        /// V rereads the AcHostVtbl structure from the pointer that Host2008.Vtbl returns, on every
        /// access.
        /// </summary>
        static AcHostVtbl V { get { return (AcHostVtbl)Marshal.PtrToStructure(Host2008.Vtbl(), typeof(AcHostVtbl)); } }
        /// <summary>
        /// Fn wraps a raw function pointer in delegate type T. The detour through object is needed
        /// because the generic T cannot be cast directly from Delegate.
        /// </summary>
        static T Fn<T>(IntPtr p) { return (T)(object)Marshal.GetDelegateForFunctionPointer(p, typeof(T)); }
        /// <summary>
        /// Handles travel as the text Handle.ToString gives. Handles that the callbacks write back
        /// are parsed with base 16.
        /// </summary>
        static string H(ObjectId id) { return id.Handle.ToString(); }
        static AcPt P(double x, double y) { return new AcPt { x = x, y = y }; }

        /// <summary>Zeroed unmanaged memory for the calls of one test, freed at its end.</summary>
        sealed class Mem : IDisposable
        {
            /// <summary>
            /// Every pointer handed out is kept here, so Dispose can free them all together when
            /// the test ends.
            /// </summary>
            readonly List<IntPtr> _all = new List<IntPtr>();
            /// <summary>
            /// Raw zero-fills the memory, because AllocHGlobal leaves it as it was. Unset struct
            /// fields and trailing extra bytes therefore read as 0, and output buffers read as
            /// empty strings until a callback writes them.
            /// </summary>
            public IntPtr Raw(int bytes)
            {
                IntPtr p = Marshal.AllocHGlobal(bytes); _all.Add(p);
                for (int i = 0; i < bytes; i++) Marshal.WriteByte(p, i, 0);
                return p;
            }
            /// <summary>
            /// The string is stored as UTF-16 to match the PtrToStringUni reads used on outputs.
            /// </summary>
            public IntPtr S(string s) { IntPtr p = Marshal.StringToHGlobalUni(s); _all.Add(p); return p; }
            /// <summary>
            /// Builds an array of string pointers. At least one slot is allocated, so a call with
            /// zero strings still receives a valid, zeroed array.
            /// </summary>
            public IntPtr Strs(params string[] ss)
            {
                IntPtr a = Raw(IntPtr.Size * Math.Max(1, ss.Length));
                for (int i = 0; i < ss.Length; i++) Marshal.WriteIntPtr(a, i * IntPtr.Size, S(ss[i]));
                return a;
            }
            /// <summary>
            /// Copies a struct into fresh memory. The extra bytes come after the struct and stay
            /// zero unless written by offset, as the FixFonts test does.
            /// </summary>
            public IntPtr Of<T>(T v, int extra = 0) { IntPtr p = Raw(Marshal.SizeOf(typeof(T)) + extra); Marshal.StructureToPtr(v, p, false); return p; }
            public IntPtr Segs(params double[] xy)   // x0,y0,x1,y1,bulge per segment
            {
                // Each segment takes five doubles, so 10 values give 2 segments. Any remainder of
                // fewer than five values is dropped by the integer division.
                int sz = Marshal.SizeOf(typeof(AcChainSeg)); IntPtr p = Raw(sz * xy.Length / 5);
                for (int i = 0; i < xy.Length / 5; i++)
                    Marshal.StructureToPtr(new AcChainSeg { a = P(xy[5 * i], xy[5 * i + 1]), b = P(xy[5 * i + 2], xy[5 * i + 3]), bulge = xy[5 * i + 4] },
                                           new IntPtr(p.ToInt64() + i * sz), false);
                return p;
            }
            public void Dispose() { foreach (IntPtr p in _all) Marshal.FreeHGlobal(p); }
        }

        /// <summary>
        /// Opens a symbol table record by name in a short read transaction. The object is used
        /// after the transaction ends, only to read its values or its ObjectId.
        /// </summary>
        static T Rec<T>(Host h, ObjectId table, string name) where T : DBObject
        {
            using (var tr = h.Db.TransactionManager.StartTransaction()) return (T)tr.GetObject(((SymbolTable)tr.GetObject(table))[name]);
        }

        [Fact]
        public void EditEnt_EachMaskBit_InPlaceOrReplaced()
        {
            using (var h = new Host()) using (var m = new Mem())
            {
                var edit = Fn<FnEditEnt>(V.EditEnt);
                // The output buffer receives a new handle when an entity is replaced. Every
                // capacity passed in this file is half the byte size, so capacities count UTF-16
                // characters: 128 bytes for 64.
                IntPtr buf = m.Raw(128);
                ObjectId ln = h.Line(0, 0, 10, 0), up = h.Add(new Line(new Point3d(0, 0, 5), new Point3d(1, 1, 7)));
                ObjectId tx = h.Add(new DBText { TextString = "a" }), mt = h.Add(new MText { Contents = "m" });
                ObjectId pl = h.Add(MakePoly()), lk = h.Line(0, 0, 1, 1, "L3");
                ObjectId dim = h.Add(new RotatedDimension(0, new Point3d(0, 0, 0), new Point3d(10, 0, 0), new Point3d(5, 5, 0), "", ObjectId.Null));
                // Layer L2 exists because a line was just drawn on it. L3 is locked after lk was
                // put on it, so edits to lk must fail.
                h.Line(0, 0, 1, 0, "L2"); h.Lock("L3");
                // run fills in size, handle and mask before calling. A result of 1 means the
                // entity was edited in place, 2 means it was replaced (see the triangle below),
                // and 0 means nothing changed.
                Func<ObjectId, uint, AcEntEdit, int> run = (id, mask, e) =>
                {
                    e.size = (uint)Marshal.SizeOf(typeof(AcEntEdit)); e.handle = m.S(H(id)); e.mask = mask;
                    return edit(IntPtr.Zero, m.Of(e), buf, 64);
                };
                // The colour edit succeeds. A layer that does not exist is not created, so that
                // edit returns 0 and the line stays on L2.
                Assert.Equal(1, run(ln, 1 | 512, new AcEntEdit { color = 3 }));
                Assert.Equal(1, run(ln, 2, new AcEntEdit { layer = m.S("L2") }));
                Assert.Equal(0, run(ln, 2, new AcEntEdit { layer = m.S("NOPE") }));
                Assert.Equal(new object[] { (short)3, "L2" }, new object[] { h.Open<Line>(ln).Color.ColorIndex, h.Open<Line>(ln).Layer });
                Assert.Equal(0, run(ln, 4, new AcEntEdit { height = 5 }));          // no height on a line: nothing edited
                Assert.Equal(0, run(lk, 1, new AcEntEdit { color = 3 }));           // locked layer
                // As used here, mask 4 sets height, 8 sets width factor and 16 sets text. A DBText
                // takes all three, and an MText takes height and contents.
                Assert.Equal(1, run(tx, 4 | 8 | 16, new AcEntEdit { height = 5, widthFactor = 0.7, text = m.S("新") }));
                Assert.Equal(1, run(mt, 4 | 16, new AcEntEdit { height = 4, text = m.S("{\\Lx}") }));
                // With mask 64 and 128 on a dimension, the text colour takes color, while the
                // dimension-line and extension-line colours take color2.
                Assert.Equal(1, run(dim, 16 | 64 | 128, new AcEntEdit { text = m.S("<> mm"), color = 1, color2 = 2 }));
                // Mask 256 alone is expected to leave the start and end Z of the raised line
                // summing to 0.
                Assert.Equal(1, run(up, 256, new AcEntEdit()));
                var t = h.Open<DBText>(tx); var d = h.Open<Dimension>(dim); var u = h.Open<Line>(up);
                Assert.Equal(new object[] { 5.0, 0.7, "新", 4.0, "{\\Lx}" }, new object[] { t.Height, t.WidthFactor, t.TextString, h.Open<MText>(mt).TextHeight, h.Open<MText>(mt).Contents });
                Assert.Equal(new object[] { "<> mm", (short)1, (short)2, (short)2 }, new object[] { d.DimensionText, d.Dimclrt.ColorIndex, d.Dimclrd.ColorIndex, d.Dimclre.ColorIndex });
                Assert.Equal(0.0, u.StartPoint.Z + u.EndPoint.Z);
                // geometry: a line stays a line, a polyline stays a polyline (in place); a line turned into a triangle is replaced
                Assert.Equal(1, run(ln, 32, new AcEntEdit { segs = m.Segs(0, 0, 20, 0, 0), nSegs = 1 }));
                Assert.Equal(20.0, h.Open<Line>(ln).EndPoint.X);
                // Two segments, the second with bulge 1 (a half circle), and closed. The polyline
                // is kept and ends with 2 vertices.
                Assert.Equal(1, run(pl, 32, new AcEntEdit { segs = m.Segs(0, 0, 5, 0, 0, 5, 0, 0, 0, 1), nSegs = 2, closed = 1 }));
                var p2 = h.Open<Polyline>(pl);
                Assert.Equal(new object[] { 2, true, 1.0 }, new object[] { p2.NumberOfVertices, p2.Closed, p2.GetBulgeAt(1) });
                // Three closed segments cannot stay a Line, so the result is 2. A new polyline's
                // handle is written to buf and the line is erased. The polyline keeps layer L2 and
                // takes colour 5, because mask bit 1 is set as well.
                Assert.Equal(2, run(ln, 32 | 1, new AcEntEdit { segs = m.Segs(0, 0, 4, 0, 0, 4, 0, 0, 3, 0, 0, 3, 0, 0, 0), nSegs = 3, closed = 1, color = 5 }));
                ObjectId nid = h.Db.GetObjectId(false, new Handle(Convert.ToInt64(Marshal.PtrToStringUni(buf), 16)), 0);
                var np = h.Open<Polyline>(nid);
                Assert.True(ln.IsErased);
                Assert.Equal(new object[] { 3, true, "L2", (short)5 }, new object[] { np.NumberOfVertices, np.Closed, np.Layer, np.Color.ColorIndex });
            }
        }

        /// <summary>
        /// Builds an open zigzag polyline through (0,0), (1,1), (2,0) and (3,1).
        /// </summary>
        static Polyline MakePoly()
        {
            var p = new Polyline();
            for (int i = 0; i < 4; i++) p.AddVertexAt(i, new Point2d(i, i % 2), 0, 0, 0);
            return p;
        }

        [Fact]
        public void EditLayers_EachBit_NamedOrOthers()
        {
            // Writes acadiso.lin with a DASHED definition into the working directory, so that
            // linetype can be loaded by name.
            File.WriteAllText("acadiso.lin", "*DASHED,Dashed __ __ __\nA,12.7,-6.35\n");
            using (var h = new Host()) using (var m = new Mem())
            {
                var el = Fn<FnEditLayers>(V.EditLayers);
                // Layer names go in as a string array with a count. The return value is the number
                // of layers the call changed.
                Func<uint, AcLayerEdit, string[], int> run = (mask, e, names) =>
                {
                    e.size = (uint)Marshal.SizeOf(typeof(AcLayerEdit)); e.mask = mask;
                    return el(IntPtr.Zero, m.Strs(names), names.Length, m.Of(e));
                };
                // In this call, bit 1 lets missing layers A and B be created, 2 sets the colour, 4
                // the linetype, and 32 makes the first name current.
                Assert.Equal(2, run(1 | 2 | 4 | 32, new AcLayerEdit { color = 3, linetype = m.S("DASHED") }, new[] { "A", "B" }));
                var a = Rec<LayerTableRecord>(h, h.Db.LayerTableId, "A");
                Assert.Equal(new object[] { (short)3, "DASHED", a.ObjectId }, new object[] { a.Color.ColorIndex, h.Open<LinetypeTableRecord>(a.LinetypeObjectId).Name, h.Db.Clayer });
                // An unknown linetype returns 0, and so does a name containing a colon.
                Assert.Equal(0, run(4, new AcLayerEdit { linetype = m.S("NOSUCH") }, new[] { "A" }));
                Assert.Equal(0, run(1, new AcLayerEdit(), new[] { "bad:name" }));
                Assert.Equal(0, run(2, new AcLayerEdit { color = 4 }, new[] { "C" }));      // not made without kLyCreate
                // Layer B is turned off and frozen directly in the database, so the next call can
                // show that bits 8 and 16 turn it on and thaw it.
                using (var tr = h.Db.TransactionManager.StartTransaction())
                {
                    var b = (LayerTableRecord)tr.GetObject(Rec<LayerTableRecord>(h, h.Db.LayerTableId, "B").ObjectId, OpenMode.ForWrite);
                    b.IsOff = true; b.IsFrozen = true; tr.Commit();
                }
                Assert.Equal(1, run(8 | 16, new AcLayerEdit { on = 1 }, new[] { "B" }));
                var b2 = Rec<LayerTableRecord>(h, h.Db.LayerTableId, "B");
                Assert.False(b2.IsOff || b2.IsFrozen);
                Assert.Equal(2, run(64 | 8 | 32, new AcLayerEdit { on = 0 }, new[] { "a" }));   // isolate A: 0 and B off, current stays
                // The lower-case "a" matched A. Bit 64 applied on=0 to the other layers, 0 and B,
                // while A stayed on and current.
                Assert.Equal(new[] { false, true, true, true }, new[] { Rec<LayerTableRecord>(h, h.Db.LayerTableId, "A").IsOff,
                    Rec<LayerTableRecord>(h, h.Db.LayerTableId, "B").IsOff, Rec<LayerTableRecord>(h, h.Db.LayerTableId, "0").IsOff, h.Db.Clayer == a.ObjectId });
            }
        }

        [Fact]
        public void ZoomTo_SetVarInt_GetDocPath()
        {
            using (var h = new Host()) using (var m = new Mem())
            {
                var zoom = Fn<FnZoomTo>(V.ZoomTo);
                // The box is 100 wide and 10 high with valid set. The view's centre goes to (50,5)
                // and its width to 100, but its height is expected to be 70.71, not 10.
                Assert.Equal(1, zoom(IntPtr.Zero, m.Of(new AcBox { minx = 0, miny = 0, maxx = 100, maxy = 10, valid = 1 })));
                var v = h.Doc.Editor.GetCurrentView();
                Assert.Equal(new[] { 50.0, 5.0, 100.0, 70.71 }, new[] { v.CenterPoint.X, v.CenterPoint.Y, v.Width, Math.Round(v.Height, 2) });
                // A box with valid left at 0 is refused.
                Assert.Equal(0, zoom(IntPtr.Zero, m.Of(new AcBox { maxx = 1, maxy = 1 })));
                var sv = Fn<FnSetVarInt>(V.SetVarInt);
                // OSMODE is saved here and restored after the checks, so the value does not leak
                // into later tests.
                object os = App.GetSystemVariable("OSMODE");
                Assert.Equal(1, sv(IntPtr.Zero, m.S("OSMODE"), 16383));
                Assert.Equal((short)16383, App.GetSystemVariable("OSMODE"));
                Assert.Equal(0, sv(IntPtr.Zero, m.S("OSMODE"), 70000));                 // out of a short's range
                Assert.Equal(0, sv(IntPtr.Zero, m.S("ACADVER"), 1));                    // not an integer variable
                Assert.Equal(0, sv(IntPtr.Zero, m.S("NOSUCHVAR"), 1));
                App.SetSystemVariable("OSMODE", os);
                IntPtr buf = m.Raw(1024);
                var gp = Fn<FnGetDocPath>(V.GetDocPath);
                // The Unicode path lands in buf, with 512 characters of room.
                Assert.Equal(0, gp(IntPtr.Zero, buf, 512));                               // never saved: no folder
                h.Db.SaveAs("dp.dxf", DwgVersion.Current);
                Assert.Equal(1, gp(IntPtr.Zero, buf, 512));
                Assert.Equal(Path.GetFullPath("dp.dxf"), Marshal.PtrToStringUni(buf));
            }
        }

        [Fact]
        public void MakeBlock_SetAttribs_ExportExploded()
        {
            using (var h = new Host()) using (var m = new Mem())
            {
                var mb = Fn<FnMakeBlock>(V.MakeBlock); var sa = Fn<FnSetAttribs>(V.SetAttribs);
                IntPtr buf = m.Raw(128);
                ObjectId a = h.Line(0, 0, 10, 0), b = h.Line(0, 0, 0, 10), c = h.Line(20, 0, 30, 0), d = h.Line(40, 0, 50, 0);
                // make passes the handles and expects 1. It then opens the new block reference
                // from the handle written to buf.
                Func<AcBlockMake, ObjectId[], BlockReference> make = (rq, ids) =>
                {
                    var hs = new string[ids.Length]; for (int i = 0; i < ids.Length; i++) hs[i] = H(ids[i]);
                    rq.size = (uint)Marshal.SizeOf(typeof(AcBlockMake)); rq.handles = m.Strs(hs); rq.nHandles = ids.Length;
                    Assert.Equal(1, mb(IntPtr.Zero, m.Of(rq), buf, 64));
                    return h.Open<BlockReference>(h.Db.GetObjectId(false, new Handle(Convert.ToInt64(Marshal.PtrToStringUni(buf), 16)), 0));
                };
                // The name "P:1" comes back as "P_1". The reference sits at base point (5,5),
                // carries the attributes NO and QTY, and the source lines are erased.
                BlockReference r1 = make(new AcBlockMake { name = m.S("P:1"), basePt = P(5, 5), attTags = m.Strs("NO", "QTY"), attValues = m.Strs("A-1", "2"), nAtts = 2, attHeight = 3, attAt = P(0, -5) }, new[] { a, b });
                Assert.Equal(new object[] { "P_1", 5.0, "NO=A-1 QTY=2 ", true }, new object[] { r1.Name, r1.Position.X, Atts(h, r1), a.IsErased });
                Func<BlockReference, int, string[], string[], int> set = (br, flags, tags, vals) => sa(IntPtr.Zero, m.Of(new AcAttribSet
                { size = (uint)Marshal.SizeOf(typeof(AcAttribSet)), refHandle = m.S(H(br.ObjectId)), tags = m.Strs(tags), values = m.Strs(vals), n = tags.Length, flags = flags, height = 2, at = P(0, -20) }));
                // Tag matching ignores case, since "no" finds NO. With flags 0 the missing MAT is
                // skipped, so only 1 is counted.
                Assert.Equal(1, set(r1, 0, new[] { "no", "MAT" }, new[] { "B-2", "Q235" }));          // MAT is missing and not added
                // With flags 2|1, NO is changed and the missing MAT is added. Only the added MAT
                // is shown invisible by Atts.
                Assert.Equal(2, set(r1, 2 | 1, new[] { "NO", "MAT" }, new[] { "B-3", "Q235" }));
                Assert.Equal("NO=B-3 QTY=2 MAT=Q235* ", Atts(h, r1));
                // a reference without attributes takes the missing ones from its block's attribute definitions
                var bare = h.Open<BlockReference>(h.Add(new BlockReference(new Point3d(100, 0, 0), r1.BlockTableRecord)));
                Assert.Equal(1, set(bare, 2, new[] { "QTY" }, new[] { "7" }));
                Assert.Equal("NO=A-1 QTY=7 ", Atts(h, bare));
                // The same name again produces P_1_1. That block has no attribute definitions, so
                // setting NO changes nothing and returns 0.
                BlockReference r2 = make(new AcBlockMake { name = m.S("P:1"), basePt = P(20, 0) }, new[] { c });
                Assert.Equal(new object[] { "P_1_1", "", 0 }, new object[] { r2.Name, Atts(h, r2), set(r2, 0, new[] { "NO" }, new[] { "x" }) });
                // Flags 1 together with the existing name P_1 redefines that block. Afterwards it
                // holds only the single copy of d.
                BlockReference r3 = make(new AcBlockMake { name = m.S("P_1"), flags = 1, basePt = P(40, 0) }, new[] { d });
                Assert.Equal(new object[] { "P_1", 1 }, new object[] { r3.Name, Count(h, r3.BlockTableRecord) });     // redefined: only d's copy
                // A size of 8 is smaller than AcBlockMake, and the call returns 0.
                Assert.Equal(0, mb(IntPtr.Zero, m.Of(new AcBlockMake { size = 8, handles = m.Strs(H(c)), nHandles = 1 }), buf, 64));
                // exported with references exploded: the copy holds the lines, and the visible attribute values as texts
                string path = Path.GetFullPath("mb.dxf");
                var ex = new AcFileExport { size = (uint)Marshal.SizeOf(typeof(AcFileExport)), handles = m.Strs(H(r1.ObjectId)), nHandles = 1, path = m.S(path), flags = 3 };
                Assert.Equal(1, Fn<FnExportFile>(V.ExportFile)(IntPtr.Zero, m.Of(ex), buf, 64));
                string dxf = File.ReadAllText(path);
                Assert.Contains("LINE", dxf);
                Assert.Contains("B-3", dxf);
                Assert.DoesNotContain("Q235", dxf);                                    // invisible attribute
            }
        }

        /// <summary>
        /// Lists each attribute as TAG=value, adds * when the attribute is invisible, and follows
        /// each with a space. It returns "" when there are none.
        /// </summary>
        static string Atts(Host h, BlockReference br)
        {
            string s = "";
            using (var tr = h.Db.TransactionManager.StartTransaction())
                foreach (ObjectId id in br.AttributeCollection)
                {
                    var ar = (AttributeReference)tr.GetObject(id, OpenMode.ForRead);
                    s += ar.Tag + "=" + ar.TextString + (ar.Invisible ? "*" : "") + " ";
                }
            return s;
        }

        /// <summary>
        /// Counts the entities in the block definition.
        /// </summary>
        static int Count(Host h, ObjectId btr)
        {
            int n = 0;
            using (var tr = h.Db.TransactionManager.StartTransaction()) foreach (ObjectId id in (BlockTableRecord)tr.GetObject(btr)) n++;
            return n;
        }

        [Fact]
        public void GetGroups_ReportsEachOnce_DissolveGroups_ErasesThem()
        {
            using (var h = new Host()) using (var m = new Mem())
            {
                ObjectId a = h.Line(0, 0, 1, 0), b = h.Line(0, 1, 1, 1), c = h.Line(0, 2, 1, 2), e = h.Line(0, 3, 1, 3);
                MakeGroup(h, "G1", a, b); MakeGroup(h, "G2", b, c);
                var got = new List<string>();
                // The callback gets the group name, an array of handle string pointers and a
                // count. It records them as "name:h1,h2,".
                FnAddGroup add = (self, name, hs, n) =>
                {
                    string s = Marshal.PtrToStringUni(name) + ":";
                    for (int i = 0; i < n; i++) s += Marshal.PtrToStringUni(Marshal.ReadIntPtr(hs, i * IntPtr.Size)) + ",";
                    got.Add(s);
                };
                // The sink stores only a function pointer to add. GC.KeepAlive(add) further down
                // keeps the delegate alive until the native calls are over.
                IntPtr sink = m.Of(new AcGroupSink { addGroup = Marshal.GetFunctionPointerForDelegate(add) });
                var gg = Fn<FnGetGroups>(V.GetGroups);
                // Picking a and b reports G1 and G2 once each, even though b belongs to both
                // groups.
                h.Doc.PickFirst = new[] { a, b };
                Assert.Equal(1, gg(IntPtr.Zero, 0, sink));
                Assert.Equal(new[] { "G1:" + H(a) + "," + H(b) + ",", "G2:" + H(b) + "," + H(c) + "," }, got);
                Assert.Equal(0, gg(IntPtr.Zero, 0, sink));                             // pick-first used up, no prompt allowed
                got.Clear();
                // The typed handles answer the prompt that argument 1 allows. Only G2 contains c,
                // and e is in no group.
                Autodesk.AutoCAD.StandIn.Session.Type(H(e) + " " + H(c));
                Assert.Equal(1, gg(IntPtr.Zero, 1, sink));
                Assert.Equal(new[] { "G2:" + H(b) + "," + H(c) + "," }, got);
                GC.KeepAlive(add);
                // Dissolving through b and e erases both groups, because b is in both. Afterwards
                // a belongs to no group, so the last call returns 0.
                Assert.Equal(2, Fn<FnDissolveGroups>(V.DissolveGroups)(IntPtr.Zero, m.Strs(H(b), H(e)), 2));
                Assert.Equal(0, h.Open<DBDictionary>(h.Db.GroupDictionaryId).Count);
                Assert.Equal(0, Fn<FnDissolveGroups>(V.DissolveGroups)(IntPtr.Zero, m.Strs(H(a)), 1));
            }
        }

        static void MakeGroup(Host h, string name, params ObjectId[] ids)
        {
            using (var tr = h.Db.TransactionManager.StartTransaction())
            {
                var g = new DbGroup("", true);
                ((DBDictionary)tr.GetObject(h.Db.GroupDictionaryId, OpenMode.ForWrite)).SetAt(name, g);
                tr.AddNewlyCreatedDBObject(g, true);
                foreach (ObjectId id in ids) g.Append(id);
                tr.Commit();
            }
        }

        [Fact]
        public void FixFonts_OpenDrawing_MissingOnly_ThenForced()
        {
            // An empty mine.shx file in the working directory lets style OK's font "mine" count as
            // present, while nobig.shx does not exist.
            File.WriteAllText("mine.shx", "");
            using (var h = new Host()) using (var m = new Mem())
            {
                string sans = System.Drawing.FontFamily.GenericSansSerif.Name;
                using (var tr = h.Db.TransactionManager.StartTransaction())
                {
                    var st = (TextStyleTable)tr.GetObject(h.Db.TextStyleTableId, OpenMode.ForWrite);
                    // Three styles are added: OK has an shx font plus an absent big font, SANS
                    // uses a TrueType face with charset 134, and SHP is a shape file.
                    foreach (var r in new[] {
                        new TextStyleTableRecord { Name = "OK", FileName = "mine", BigFontFileName = "nobig.shx" },
                        new TextStyleTableRecord { Name = "SANS", Font = new FontDescriptor(sans, true, false, 134, 0) },
                        new TextStyleTableRecord { Name = "SHP", FileName = "ltypeshp.shx", IsShapeFile = true } })
                    { st.Add(r); tr.AddNewlyCreatedDBObject(r, true); }
                    tr.Commit();
                }
                var ff = Fn<FnFixFonts>(V.FixFonts);
                Func<int, AcFontFixIo> run = force =>
                {
                    var io = new AcFontFixIo { scope = 0, shxFont = m.S("simplex.shx"), bigFont = m.S("hztxt.shx"), ttFont = m.S("SimSun"), report = m.Raw(2048), reportCap = 1024 };
                    // The force value is written by offset, four bytes after reportCap, and size
                    // is set to cover it. The 8 spare bytes from Of keep that write inside the
                    // allocation.
                    int forceOff = (int)Marshal.OffsetOf(typeof(AcFontFixIo), "reportCap") + 4;
                    io.size = (uint)(forceOff + 4);
                    IntPtr p = m.Of(io, 8);
                    Marshal.WriteInt32(p, forceOff, force);
                    Assert.Equal(1, ff(IntPtr.Zero, p));
                    // Reads the struct back to get the counters and the report pointer the
                    // callback filled in.
                    return (AcFontFixIo)Marshal.PtrToStructure(p, typeof(AcFontFixIo));
                };
                AcFontFixIo o = run(0);
                Func<string, TextStyleTableRecord> S = n => Rec<TextStyleTableRecord>(h, h.Db.TextStyleTableId, n);
                // Without force, only absent fonts are replaced. Standard's txt becomes
                // simplex.shx and OK's big font becomes hztxt.shx, giving 2 styles in 1 drawing.
                // SANS and SHP are left alone.
                Assert.Equal(new object[] { 1, 2, 0 }, new object[] { o.docs, o.styles, o.failed });
                Assert.Equal(new object[] { "simplex.shx", "mine", "hztxt.shx", sans, "ltypeshp.shx" },
                    new object[] { S("Standard").FileName, S("OK").FileName, S("OK").BigFontFileName, S("SANS").Font.TypeFace, S("SHP").FileName });
                string rep = Marshal.PtrToStringUni(o.report);
                Assert.Contains(h.Doc.Name + "\n", rep);
                Assert.Contains("  Standard：txt → simplex.shx\n", rep);
                Assert.Contains("  OK：mine,nobig.shx → mine,hztxt.shx\n", rep);
                // With force, OK's present shx is replaced too, and SANS gets SimSun while keeping
                // bold and charset 134. That makes 3 styles, and the shape-file style is still not
                // among them.
                o = run(1);
                Assert.Equal(3, o.styles);
                Assert.Equal(new object[] { "simplex.shx", "SimSun", true, 134 }, new object[] { S("OK").FileName, S("SANS").Font.TypeFace, S("SANS").Font.Bold, S("SANS").Font.CharacterSet });
            }
        }
    }
}
