/*
 * Lets a native caller, through pointers to packed structs and callback tables, collect drawing
 * entities, create new ones, edit them and split curves. GetEnts turns a query struct into one of
 * three ways to gather entities (walking a named block, a single pick, or a selection set) and
 * pushes each match to the caller's addEnt callback. CreateEnt builds geometry from segment
 * arrays, with MakeCurve choosing a line, arc, circle or polyline. BreakCurve splits a curve at
 * two points and reports the handles of the kept pieces. Each entry point catches every exception
 * and returns 0 on failure; the geometry and the database writes run inside one transaction per
 * call.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;

namespace Acute.Panel {
    internal static partial class Dim32 {
        // ─── 搜集 ───
        static int GetEnts(IntPtr ctx, IntPtr qPtr, IntPtr sinkPtr)
        {
            try
            {
                if (qPtr == IntPtr.Zero || sinkPtr == IntPtr.Zero) return 0;
                var q = (AcEntQuery)Marshal.PtrToStructure(qPtr, typeof(AcEntQuery));
                var sink = (AcEntSink)Marshal.PtrToStructure(sinkPtr, typeof(AcEntSink));
                // addEnt is required; setPick is optional and is only called in pick mode.
                if (sink.addEnt == IntPtr.Zero) return 0;
                var addEnt = (FnAddEnt)Marshal.GetDelegateForFunctionPointer(sink.addEnt, typeof(FnAddEnt));
                var setPick = sink.setPick == IntPtr.Zero ? null
                    : (FnSetPick)Marshal.GetDelegateForFunctionPointer(sink.setPick, typeof(FnSetPick));

                int flags = q.flags;
                string typeFilter = Str(q.types);
                // An empty layer list becomes null, which is passed on to PassFilter.
                string[] layers = Str(q.layers).Length == 0 ? null : Str(q.layers).Split(',');
                string prompt = Str(q.prompt); if (prompt.Length == 0) prompt = "选择对象";
                string blockDef = Str(q.blockDef);
                bool ctrl = (flags & kQCtrlPts) != 0;
                // A named block definition is walked directly with no user prompt, and the other
                // flags are ignored. An unknown name gives 0.
                if (blockDef.Length > 0)
                {
                    using (var tr = Db.TransactionManager.StartTransaction())
                    {
                        var bt = (BlockTable)tr.GetObject(Db.BlockTableId, OpenMode.ForRead);
                        if (!bt.Has(blockDef)) { tr.Commit(); return 0; }
                        EmitBlockDef(sink, addEnt, tr, bt[blockDef],
                                     typeFilter, ctrl, new List<ObjectId>(), 0);
                        tr.Commit();
                    }
                    return 1;
                }
                // Bits 4 and 8 both mean a single pick; bit 8 also allows picking an entity nested
                // inside a block.
                if ((flags & (kQPickOne | kQNested)) != 0)
                {
                    FocusHost();
                    ObjectId first; Point3d fp; string containerHandle = "";
                    if ((flags & kQNested) != 0)
                    {
                        var no = new PromptNestedEntityOptions("\n" + prompt + "：");
                        no.AllowNone = true;
                        PromptNestedEntityResult r = Ed.GetNestedEntity(no);
                        if (r.Status != PromptStatus.OK) return 0;
                        first = r.ObjectId; fp = r.PickedPoint;
                        ObjectId[] path = r.GetContainers();
                        // For a nested pick, the handle of the last container in the path is kept,
                        // so the caller can tell which reference the picked entity came through.
                        if (path != null && path.Length > 0)
                            containerHandle = path[path.Length - 1].Handle.ToString();
                    }
                    else
                    {
                        var o = new PromptEntityOptions("\n" + prompt + "：");
                        o.AllowNone = true;
                        PromptEntityResult r = Ed.GetEntity(o);
                        if (r.Status != PromptStatus.OK) return 0;
                        first = r.ObjectId; fp = r.PickedPoint;
                    }
                    if (setPick != null)
                    {
                        // The picked point is written to unmanaged memory only for the length of
                        // the callback and freed right after. The callee has to copy it if it
                        // wants to keep it.
                        IntPtr pm = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(AcPt)));
                        try { Marshal.StructureToPtr(new AcPt { x = fp.X, y = fp.Y }, pm, false); setPick(sink.self, pm); }
                        finally { Marshal.FreeHGlobal(pm); }
                    }
                    using (var tr = Db.TransactionManager.StartTransaction())
                    {
                        var e = tr.GetObject(first, OpenMode.ForRead) as Entity;
                        // A picked entity that fails the type or layer filter is not emitted, but
                        // the call still returns 1.
                        if (e != null && PassFilter(e, typeFilter, layers))
                        {
                            string a = "";
                            // Only nested picks report an owning block name. Plain picks pass an
                            // empty string.
                            if ((flags & kQNested) != 0) { bool p; a = BlockNameOf(tr, e.OwnerId, out p); }
                            EmitEnt(sink, addEnt, tr, e, a, containerHandle, ctrl);
                        }
                        tr.Commit();
                    }
                    return 1;
                }
                // 选集：围区 → 全选 → pickfirst → GetSelection
                ObjectId[] sel = null;
                if ((flags & (kQCrossing | kQFence)) != 0)
                {
                    // Older callers may pass a shorter struct. Points are read only when q.size
                    // reaches past the nPts field; otherwise the empty array makes the call return
                    // 0.
                    int nPtsOff = Marshal.OffsetOf(typeof(AcEntQuery), "nPts").ToInt32();
                    int needA = nPtsOff + 4;
                    AcPt[] pl = q.size >= (uint)needA ? ReadPts(q.pts, q.nPts) : new AcPt[0];
                    if (pl.Length < 2) return 0;
                    PromptSelectionResult r;
                    // Bit 256 makes a crossing window from the first two points. Otherwise, when
                    // bit 512 is set, all the points form a fence line.
                    if ((flags & kQCrossing) != 0)
                        r = Ed.SelectCrossingWindow(new Point3d(pl[0].x, pl[0].y, 0), new Point3d(pl[1].x, pl[1].y, 0));
                    else
                    {
                        var fence = new Point3dCollection();
                        foreach (AcPt p in pl) fence.Add(new Point3d(p.x, p.y, 0));
                        r = Ed.SelectFence(fence);
                    }
                    // An empty or failed fence or window result returns 1 with nothing emitted,
                    // unlike a cancelled pick, which returns 0.
                    if (r.Status != PromptStatus.OK || r.Value == null) return 1;
                    sel = r.Value.GetObjectIds();
                }
                else if ((flags & kQAll) != 0)
                {
                    // The DXF type filter is pushed into SelectAll only when neither attributes
                    // nor block definitions are wanted, because those need block references that a
                    // type filter could exclude. PassFilter still checks each entity afterwards.
                    PromptSelectionResult r = !string.IsNullOrEmpty(typeFilter) && (flags & (kQBlockDefs | kQAttribs)) == 0
                        ? Ed.SelectAll(new SelectionFilter(new[] { new TypedValue((int)DxfCode.Start, typeFilter) }))
                        : Ed.SelectAll();
                    if (r.Status != PromptStatus.OK || r.Value == null) return 1;
                    sel = r.Value.GetObjectIds();
                }
                else if ((flags & kQNoPickfirst) == 0)
                {
                    try
                    {
                        PromptSelectionResult r = Ed.SelectImplied();
                        if (r.Status == PromptStatus.OK && r.Value != null && r.Value.Count > 0)
                        {
                            sel = r.Value.GetObjectIds();
                            // After the pickfirst set is used, it is cleared so the next call does
                            // not reuse it. Failures while clearing or printing are ignored.
                            try { Ed.SetImpliedSelection(new ObjectId[0]); } catch { }
                            try { Ed.WriteMessage("{0}", "\n已沿用先选的 " + sel.Length + " 个对象。\n"); } catch { }
                        }
                    }
                    catch { }
                }
                if (sel == null)
                {
                    // Interactive selection is only a fallback, and only when bit 1 asks for it.
                    // Without bit 1 and with no earlier result, the call returns 0.
                    if ((flags & kQPrompt) == 0) return 0;
                    FocusHost();
                    var so = new PromptSelectionOptions();
                    so.MessageForAdding = "\n" + prompt + "：";
                    PromptSelectionResult r = Ed.GetSelection(so);
                    if (r.Status != PromptStatus.OK || r.Value == null) return 0;
                    sel = r.Value.GetObjectIds();
                }
                bool curSpace = (flags & kQCurSpace) != 0;
                int boxOff = Marshal.OffsetOf(typeof(AcEntQuery), "box").ToInt32();
                int needB = boxOff + Marshal.SizeOf(typeof(AcBox));
                // The bounding-box filter applies only when the caller's struct is long enough to
                // hold box and box.valid is nonzero.
                bool haveBox = q.size >= (uint)needB && q.box.valid != 0;
                using (var tr = Db.TransactionManager.StartTransaction())
                {
                    // visitedDefs is shared by every EmitBlockDef call in this loop, unlike the
                    // block-definition branch above, which passes a fresh list.
                    var visitedDefs = new List<ObjectId>();
                    ObjectId csId = Db.CurrentSpaceId;
                    foreach (ObjectId oid in sel)
                    {
                        try
                        {
                            var ent = tr.GetObject(oid, OpenMode.ForRead) as Entity;
                            if (ent == null) continue;
                            // With kQCurSpace set, entities owned by any other block record, such
                            // as another layout or a block, are skipped.
                            if (curSpace && ent.OwnerId != csId) continue;
                            if (haveBox)
                            {
                                bool separate = false;
                                try
                                {
                                    Extents3d ext = ent.GeometricExtents;
                                    // This is an axis-aligned overlap test: an entity is dropped
                                    // only when its extents lie wholly to one side of the box. For
                                    // example, with box x from 0 to 10, extents x from 12 to 15
                                    // give MinPoint.X 12 > maxx 10, so the entity is skipped.
                                    // Entities without extents throw, leave separate false and are
                                    // kept.
                                    separate = ext.MaxPoint.X < q.box.minx || ext.MinPoint.X > q.box.maxx
                                            || ext.MaxPoint.Y < q.box.miny || ext.MinPoint.Y > q.box.maxy;
                                }
                                catch { }
                                if (separate) continue;
                            }
                            var br = ent as BlockReference;
                            // Attributes are emitted before their reference, with the reference
                            // handle as the chain, and they skip the type and layer filter.
                            if (br != null && (flags & kQAttribs) != 0)
                                foreach (ObjectId attId in br.AttributeCollection)
                                    try
                                    {
                                        var ae = tr.GetObject(attId, OpenMode.ForRead) as Entity;
                                        if (ae != null) EmitEnt(sink, addEnt, tr, ae, "", br.Handle.ToString(), false);
                                    }
                                    catch { }
                            // Block contents are walked after the reference itself is emitted,
                            // whether or not the reference passed the filter. The block-definition
                            // walk runs with an empty type filter.
                            if (PassFilter(ent, typeFilter, layers)) EmitEnt(sink, addEnt, tr, ent, "", "", ctrl);
                            if (br != null && (flags & kQBlockDefs) != 0)
                                EmitBlockDef(sink, addEnt, tr, br.BlockTableRecord, "", ctrl, visitedDefs, 0);
                        }
                        catch { }
                    }
                    tr.Commit();
                }
                return 1;
            }
            catch { return 0; }
        }
        /// <summary>
        /// Copies n consecutive structs from unmanaged memory, stepping by the marshalled struct
        /// size. A null pointer or a count of zero or less gives an empty array.
        /// </summary>
        static AcChainSeg[] ReadSegs(IntPtr p, int n)
        {
            if (p == IntPtr.Zero || n <= 0) return new AcChainSeg[0];
            int stride = Marshal.SizeOf(typeof(AcChainSeg));
            var r = new AcChainSeg[n];
            for (int i = 0; i < n; i++)
                r[i] = (AcChainSeg)Marshal.PtrToStructure(new IntPtr(p.ToInt64() + (long)i * stride), typeof(AcChainSeg));
            return r;
        }
        /// <summary>
        /// Returns null instead of an empty array; MakeCurve reads null as all-zero widths.
        /// </summary>
        static double[] ReadDoubles(IntPtr p, int n)
        {
            if (p == IntPtr.Zero || n <= 0) return null;
            var r = new double[n]; Marshal.Copy(p, r, 0, n); return r;
        }
        /// <summary>
        /// Picks the simplest entity that fits the segments unless forcePoly is set: a line for one
        /// open straight segment, an arc for one open bulged segment, a circle for two closed
        /// half-circle segments, and otherwise a lightweight polyline. Returns null for no
        /// segments.
        /// </summary>
        static Curve MakeCurve(AcChainSeg[] s, bool closed, bool forcePoly, double[] sw, double[] ew)
        {
            int n = s.Length;
            if (n == 0) return null;
            if (!forcePoly && n == 1 && !closed)
            {
                if (Math.Abs(s[0].bulge) < 1e-12)
                    return new Line(new Point3d(s[0].a.x, s[0].a.y, 0), new Point3d(s[0].b.x, s[0].b.y, 0));
                // The bulge is the tangent of a quarter of the included angle, so th is the signed
                // sweep. e is the distance from the chord midpoint to the centre, offset along the
                // chord's left normal. Example: a=(0,0), b=(2,0), bulge 1 gives th=π, e about 0,
                // centre (1,0), radius 1, a0=π and a1=0, so the counter-clockwise arc passes
                // through (1,-1).
                double dx = s[0].b.x - s[0].a.x, dy = s[0].b.y - s[0].a.y;
                double c = Math.Sqrt(dx * dx + dy * dy);
                if (c > 1e-12)
                {
                    double th = 4 * Math.Atan(s[0].bulge);
                    double e = c / 2.0 / Math.Tan(th / 2.0);
                    double cx = (s[0].a.x + s[0].b.x) / 2.0 - dy / c * e;
                    double cy = (s[0].a.y + s[0].b.y) / 2.0 + dx / c * e;
                    double r2 = c / 2.0 / Math.Abs(Math.Sin(th / 2.0));
                    double a0 = Math.Atan2(s[0].a.y - cy, s[0].a.x - cx);
                    double a1 = Math.Atan2(s[0].b.y - cy, s[0].b.x - cx);
                    // Arc always sweeps counter-clockwise from start angle to end angle, so a
                    // negative bulge (clockwise) swaps the two angles.
                    if (th < 0) { double t0 = a0; a0 = a1; a1 = t0; }
                    return new Arc(new Point3d(cx, cy, 0), r2, a0, a1);
                }
            }
            // Two closed segments whose bulges are both +1 or both −1 are treated as a full circle
            // whose diameter is the first segment's chord.
            if (!forcePoly & closed && n == 2 && Math.Abs(Math.Abs(s[0].bulge) - 1.0) < 1e-9
                && Math.Abs(s[0].bulge - s[1].bulge) < 1e-9)
            {
                double cx = (s[0].a.x + s[0].b.x) / 2.0, cy = (s[0].a.y + s[0].b.y) / 2.0;
                double rr = Math.Sqrt((s[0].b.x - s[0].a.x) * (s[0].b.x - s[0].a.x)
                                    + (s[0].b.y - s[0].a.y) * (s[0].b.y - s[0].a.y)) / 2.0;
                if (rr > 1e-12)
                    return new Circle(new Point3d(cx, cy, 0), Vector3d.ZAxis, rr);
            }
            var pl = new Polyline();
            int v = 0;
            // Each segment adds its start vertex, with its bulge and widths taken by segment
            // index. Missing widths are 0.
            for (int i = 0; i < n; i++)
                pl.AddVertexAt(v++, new Point2d(s[i].a.x, s[i].a.y), s[i].bulge,
                               (sw != null && i < sw.Length) ? sw[i] : 0,
                               (ew != null && i < ew.Length) ? ew[i] : 0);
            // An open chain needs one more vertex at the last segment's end. A closed chain wraps
            // back to the first vertex instead.
            if (!closed)
                pl.AddVertexAt(v, new Point2d(s[n - 1].b.x, s[n - 1].b.y), 0, 0, 0);
            pl.Closed = closed;
            return pl;
        }

        // ─── 改：逐实体 ───
        static int EditEnt(IntPtr ctx, IntPtr ePtr, IntPtr newHandle, int cap)
        {
            try
            {
            var job = new EditJob();
            if (ePtr == IntPtr.Zero) return 0;
            job.edit = (AcEntEdit)Marshal.PtrToStructure(ePtr, typeof(AcEntEdit));
            job.handle = Str(job.edit.handle);
            job.layer = Str(job.edit.layer);
            job.text = Str(job.edit.text);
            job.segs = ReadSegs(job.edit.segs, job.edit.nSegs);
            job.mask = job.edit.mask;
            job.replaced = null;
            {
                int rc = Host2008.WithTx<int>(job.Run);
                if (rc == 2) PutStr(newHandle, cap, job.replaced);
                if (rc != 0 && (job.mask & kEdRegen) != 0)
                    try { Ed.Regen(); } catch { }
                return rc;
            }
            }
            catch { return 0; }
        }

        // ─── 建：入当前空间或匹配对象所在的块 ───
        static int CreateEnt(IntPtr ctx, IntPtr nPtr, IntPtr handleOut, int cap)
        {
            Database db = null; string match = null, layer = null; AcEntNew n = new AcEntNew();
            bool hasLt = false; string lt = null;
            Entity ent = null; bool owned = true; AcChainSeg[] segs = null; string txt = null;
            try
            {
                if (nPtr == IntPtr.Zero) return 0;
                n = (AcEntNew)Marshal.PtrToStructure(nPtr, typeof(AcEntNew));
                segs = ReadSegs(n.segs, n.nSegs);
                layer = Str(n.layer);
                match = Str(n.match);
                txt = Str(n.text);
                // Linetype fields exist only in longer structs; hasLt is true only when n.size
                // covers ltscale.
                hasLt = n.size >= (uint)(Marshal.OffsetOf(typeof(AcEntNew), "ltscale").ToInt32() + 8);
                lt = hasLt ? Str(n.linetype) : "";
                db = Host2008.WriteDb();
                switch (n.kind)
                {
                    case 0: case 1:
                        ent = MakeCurve(segs, n.closed != 0, n.kind == 1, ReadDoubles(n.startWidths, segs.Length), ReadDoubles(n.endWidths, segs.Length));
                        break;
                    case 2:
                        var t = new DBText();
                        t.Position = new Point3d(n.at.x, n.at.y, 0);
                        t.TextString = txt;
                        // A height of zero or less falls back to 2.5.
                        t.Height = n.height > 0 ? n.height : 2.5;
                        t.Rotation = n.rotation;
                        // Align 1 sets bottom-centre justification at the insertion point. The
                        // alignment itself is finished by AdjustAlignment after the text is in the
                        // database.
                        if (n.align == 1)
                        {
                            t.HorizontalMode = TextHorizontalMode.TextCenter;
                            t.VerticalMode = TextVerticalMode.TextBottom;
                            t.AlignmentPoint = new Point3d(n.at.x, n.at.y, 0);
                        }
                        ent = t;
                        break;
                    case 3:
                        if (n.radius > 0) ent = new Circle(new Point3d(n.center.x, n.center.y, 0), Vector3d.ZAxis, n.radius);
                        break;
                    case 4:
                        ent = new DBPoint(new Point3d(n.at.x, n.at.y, 0));
                        break;
                }
                if (ent == null) return 0;
                // Defaults come from the target database before the matched entity's properties
                // overwrite them.
                ent.SetDatabaseDefaults(db);
                string outHandle = Host2008.WithTx(delegate(Transaction tr)
                {
                    ObjectId space = db.CurrentSpaceId;
                    ObjectId mid;
                    // When a match handle resolves, its properties are copied. If BlockNameOf sets
                    // its out flag for the match's owner, the new entity goes into that owner
                    // instead of the current space.
                    if (match.Length > 0 && Host2008.IdOf(match, out mid))
                    {
                        var me = tr.GetObject(mid, OpenMode.ForRead) as Entity;
                        if (me != null)
                        {
                            ent.SetPropertiesFrom(me);
                            bool p; BlockNameOf(tr, me.OwnerId, out p);
                            if (p) space = me.OwnerId;
                        }
                    }
                    if (layer.Length > 0) ent.Layer = layer;
                    // Only ACI values 0 to 256 are applied, with 0 meaning ByBlock and 256 meaning
                    // ByLayer. Negative values keep the matched or default colour.
                    if (n.color >= 0 && n.color <= 256) ent.ColorIndex = n.color;
                    if (hasLt)
                    {
                        // The linetype is set only when EnsureLinetype reports success; ltscale is
                        // applied separately whenever it is positive.
                        if (lt.Length > 0 && EnsureLinetype(tr, db, lt)) ent.Linetype = lt;
                        if (n.ltscale > 0) ent.LinetypeScale = n.ltscale;
                    }
                    var owner = (BlockTableRecord)tr.GetObject(space, OpenMode.ForWrite);
                    owner.AppendEntity(ent);
                    // After AppendEntity the database owns the entity, so the catch block must no
                    // longer dispose it.
                    owned = false;
                    tr.AddNewlyCreatedDBObject(ent, true);
                    var te = ent as DBText;
                    if (te != null && n.align == 1) te.AdjustAlignment(db);
                    return ent.Handle.ToString();
                });
                PutStr(handleOut, cap, outHandle);
                return 1;
            }
            catch
            {
                if (owned && ent != null) try { ent.Dispose(); } catch { }
                return 0;
            }
        }

        // ─── 曲线：在交点拆 ───
        static int BreakCurve(IntPtr ctx, IntPtr handlePtr, IntPtr p1Ptr, IntPtr p2Ptr, IntPtr dropPtr, IntPtr outPtr)
        {
            try
            {
                if (p1Ptr == IntPtr.Zero || p2Ptr == IntPtr.Zero) return 0;
                string handle = Str(handlePtr);
                AcPt p1 = Pt(p1Ptr), p2 = Pt(p2Ptr);
                bool hasDrop = dropPtr != IntPtr.Zero;
                AcPt drop = hasDrop ? Pt(dropPtr) : new AcPt();
                FnAddHandle add = null; IntPtr self = IntPtr.Zero;
                if (outPtr != IntPtr.Zero)
                {
                    var s = (AcHandleSink)Marshal.PtrToStructure(outPtr, typeof(AcHandleSink));
                    self = s.self;
                    if (s.addHandle != IntPtr.Zero)
                        add = (FnAddHandle)Marshal.GetDelegateForFunctionPointer(s.addHandle, typeof(FnAddHandle));
                }
                var kept = new List<string>();
                {
                    int rc = Host2008.WithTx(delegate(Transaction tr)
                    {
                        ObjectId oid;
                        if (!Host2008.IdOf(handle, out oid)) return 0;
                        var c = tr.GetObject(oid, OpenMode.ForWrite, false, false) as Curve;
                        if (c == null) return 0;
                        // eps scales with the parameter range. A curve with parameters 0 to 10
                        // gets eps 1.1e-8.
                        double sp = c.StartParam, ep = c.EndParam, eps = 1e-9 * (Math.Abs(ep - sp) + 1);
                        bool closed = c.Closed;
                        double z = c.StartPoint.Z;
                        // The points are projected at the curve's start elevation, so curves lying
                        // off the XY plane still give a closest point.
                        double t1 = c.GetParameterAtPoint(c.GetClosestPointTo(new Point3d(p1.x, p1.y, z), false));
                        double t2 = c.GetParameterAtPoint(c.GetClosestPointTo(new Point3d(p2.x, p2.y, z), false));
                        // Points that land on the same parameter give a single split and disable
                        // dropping, so every piece is kept.
                        bool coincide = Math.Abs(t1 - t2) <= eps;
                        var ts = new List<double>();
                        ts.Add(t1);
                        if (!coincide) ts.Add(t2);
                        // GetSplitCurves needs ascending parameters, hence the sort.
                        ts.Sort();
                        var splitAt = new DoubleCollection();
                        // On an open curve, a split at the start or end parameter would make no
                        // new piece, so it is skipped. A closed curve keeps every parameter.
                        foreach (double t in ts) if (closed || (Math.Abs(t - sp) > eps && Math.Abs(t - ep) > eps)) splitAt.Add(t);
                        if (splitAt.Count == 0) return 0;
                        DBObjectCollection raw = c.GetSplitCurves(splitAt);
                        var pieces = new List<Curve>();
                        foreach (DBObject o in raw)
                        {
                            var pc = o as Curve;
                            if (pc != null) pieces.Add(pc);
                            else o.Dispose();
                        }
                        if (pieces.Count == 0) return 0;
                        int dropIdx = -1;
                        // With a drop point, the piece nearest to it is discarded. Without one,
                        // the shortest piece, measured as the distance at its end parameter, is
                        // discarded. A piece that throws while being measured cannot be chosen.
                        if (!coincide)
                        {
                            double best = double.MaxValue;
                            for (int i = 0; i < pieces.Count; i++)
                                try
                                {
                                    double dist;
                                    if (hasDrop) { var dp3 = new Point3d(drop.x, drop.y, z); dist = pieces[i].GetClosestPointTo(dp3, false).DistanceTo(dp3); }
                                    else dist = pieces[i].GetDistanceAtParameter(pieces[i].EndParam);
                                    if (dist < best) { best = dist; dropIdx = i; }
                                }
                                catch { }
                        }
                        var space = (BlockTableRecord)tr.GetObject(c.OwnerId, OpenMode.ForWrite);
                        for (int i = 0; i < pieces.Count; i++)
                        {
                            Curve pc = pieces[i];
                            // A dropped piece is never added to the database, so it is disposed
                            // here.
                            if (i == dropIdx) { pc.Dispose(); continue; }
                            bool owned = true;
                            try
                            {
                                pc.SetPropertiesFrom(c);
                                space.AppendEntity(pc);
                                owned = false;
                                tr.AddNewlyCreatedDBObject(pc, true);
                                kept.Add(pc.Handle.ToString());
                            }
                            finally { if (owned) pc.Dispose(); }
                        }
                        // The original is erased only after every kept piece has been added.
                        c.Erase();
                        return 1;
                    });
                    // Handles are reported only after the transaction callback returns nonzero.
                    // Each string is given to the callback as UTF-16 memory that is freed right
                    // after the call.
                    if (rc != 0 && add != null)
                        foreach (string kh in kept)
                        {
                            IntPtr hp = Marshal.StringToHGlobalUni(kh);
                            try { add(self, hp); }
                            finally { Marshal.FreeHGlobal(hp); }
                        }
                    return rc;
                }
            }
            catch { return 0; }
        }
    }
}
