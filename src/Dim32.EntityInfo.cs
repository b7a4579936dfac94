/*
 * Lets an external panel read and edit the drawing through native callbacks. Selected curves are
 * flattened into AcChainSeg arrays and passed one at a time to a sink's addCurve callback. Layer
 * assignment and layer colour changes run inside Host2008.WithTx. The current layer or a picked
 * entity's layer is written into a caller-supplied buffer. For enumeration, EmitEnt packs one
 * entity into an AcEntIn, and EmitBlockDef walks block definitions recursively and feeds their
 * entities to EmitEnt. Every string and array handed to a callback lives in unmanaged memory that
 * is freed as soon as the callback returns. Entry points return 0 on any failure instead of
 * throwing.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Colors;

namespace Acute.Panel
{
    // kind: 0 未知 1 line 2 arc 3 circle 4 polyline 5 polyline2d 6 polyline3d
    //       7 spline 8 ellipse 9 text 10 mtext 11 dimension 12 block 13 point 14 hatch
    internal static partial class Dim32
    {
        // ---------- 1) 取曲线 flatten ----------

        static int GetCurveSegs(IntPtr ctx, int allowPrompt, IntPtr promptPtr, IntPtr sinkPtr)
        {
            // Returns 1 once the selection has been walked, even if every curve was skipped.
            // Returns 0 when there is no sink, no addCurve, an empty selection, or an escaping
            // exception.
            try
            {
                if (sinkPtr == IntPtr.Zero) return 0;

                // 读函数指针表
                AcSegCurveSink sink = (AcSegCurveSink)Marshal.PtrToStructure(sinkPtr, typeof(AcSegCurveSink));
                // addCurve is mandatory. addSkipped is optional; when it is absent, curves that
                // cannot be flattened are dropped silently.
                if (sink.addCurve == IntPtr.Zero) return 0;
                FnAddSegCurve addCurve = (FnAddSegCurve)Marshal.GetDelegateForFunctionPointer(sink.addCurve, typeof(FnAddSegCurve));
                FnAddSkipped addSkipped = sink.addSkipped == IntPtr.Zero ? null
                    : (FnAddSkipped)Marshal.GetDelegateForFunctionPointer(sink.addSkipped, typeof(FnAddSkipped));

                string prompt = Str(promptPtr);
                // An empty prompt string falls back to the built-in selection prompt.
                if (prompt.Length == 0) prompt = "选择要查重复的线，回车确认：";

                // 选择集
                ObjectId[] ids = GrabCurveSet(allowPrompt, prompt);
                // Bails out before any unmanaged memory is allocated.
                if (ids == null || ids.Length == 0) return 0;

                int inSz = Marshal.SizeOf(typeof(AcSegCurveIn));
                int segSz = Marshal.SizeOf(typeof(AcChainSeg));
                // A single AcSegCurveIn buffer is reused for every curve; each iteration
                // overwrites it, and the outer finally releases it.
                IntPtr pIn = Marshal.AllocHGlobal(inSz);
                try
                {
                    using (Transaction tr = Db.TransactionManager.StartTransaction())
                    {
                        List<AcChainSeg> segs = new List<AcChainSeg>();
                        foreach (ObjectId id in ids)
                        {
                            Entity e = null;
                            // Opens without erased objects; a failed open leaves e null, which
                            // routes the id to the skipped path below.
                            try { e = tr.GetObject(id, OpenMode.ForRead, false) as Entity; } catch { }
                            // The list is shared across iterations, so it must be cleared or the
                            // previous curve's segments would be sent again.
                            segs.Clear();
                            int closed = 0;
                            bool ok = false;
                            try { ok = (e != null) && CurveToSegs(e as Curve, segs, out closed, 0); }
                            catch { ok = false; }    // 曲线 flatten 失败（坏/伪/特殊类型）→ 这一条 skipped

                            // A false result, an exception from CurveToSegs, or zero segments all
                            // count as one skipped entity.
                            if (!ok || segs.Count == 0)
                            {
                                if (addSkipped != null) addSkipped(sink.self);
                                continue;
                            }

                            // Each buffer is tracked separately, so the finally frees only what
                            // was actually allocated, even if an allocation part-way through
                            // throws.
                            IntPtr hMem = IntPtr.Zero;
                            IntPtr hLayer = IntPtr.Zero;
                            IntPtr pSegs = IntPtr.Zero;
                            try
                            {
                                string layer = ""; try { layer = e.Layer ?? ""; } catch { }
                                // Handle and layer are passed as UTF-16 strings.
                                hMem = Marshal.StringToHGlobalUni(e.Handle.ToString());
                                hLayer = Marshal.StringToHGlobalUni(layer);
                                // Segments are packed back to back; for example, three segments
                                // sit at offsets 0, segSz and 2·segSz.
                                pSegs = Marshal.AllocHGlobal(segSz * segs.Count);
                                for (int i = 0; i < segs.Count; i++)
                                    Marshal.StructureToPtr(segs[i], new IntPtr(pSegs.ToInt64() + (long)i * segSz), false);
                                AcSegCurveIn inp = new AcSegCurveIn();
                                inp.size = (uint)inSz; inp.handle = hMem; inp.layer = hLayer;
                                inp.segs = pSegs; inp.nSegs = segs.Count; inp.closed = closed;
                                Marshal.StructureToPtr(inp, pIn, false);
                                // The handle, layer and segment buffers are freed right after this
                                // call, so the callback must copy anything it keeps.
                                addCurve(sink.self, pIn);
                            }
                            finally
                            {
                                if (hMem != IntPtr.Zero) Marshal.FreeHGlobal(hMem);
                                if (hLayer != IntPtr.Zero) Marshal.FreeHGlobal(hLayer);
                                if (pSegs != IntPtr.Zero) Marshal.FreeHGlobal(pSegs);
                            }
                        }
                        // Commits even though everything was opened for read.
                        tr.Commit();
                    }
                }
                finally { Marshal.FreeHGlobal(pIn); }
                return 1;
            }
            catch { return 0; }
        }

        // ---------- 2) 改实体图层（数据库事务）----------

        static int SetEntityLayer(IntPtr ctx, IntPtr handlesPtr, int n, IntPtr layerPtr, int colorByLayer)
        {
            // Returns the number of entities actually moved. Returns 0 for a null array, a count
            // rejected by Host2008.CountOk, an empty layer name, or a layer that does not exist.
            try
            {
                if (handlesPtr == IntPtr.Zero) return 0;
                if (!Host2008.CountOk(n, "要改图层的对象")) return 0;
                string lay = Str(layerPtr);
                if (lay.Length == 0) return 0;
                // All handle strings are copied out of the native array before the transaction
                // starts, so the delegate works only on managed data.
                string[] hs = new string[n];
                for (int i = 0; i < n; i++)
                    hs[i] = Str(Marshal.ReadIntPtr(handlesPtr, i * IntPtr.Size));

                return Host2008.WithTx<int>(delegate(Transaction tr)
                {
                    LayerTable lt = (LayerTable)tr.GetObject(Host2008.WriteDb().LayerTableId, OpenMode.ForRead);
                    // The layer is checked once up front; if it is missing, no entity is touched.
                    if (!lt.Has(lay)) return 0;
                    int done = 0;
                    foreach (string h in hs)
                    {
                        try
                        {
                            ObjectId id;
                            // Handles that do not resolve are skipped and are not counted.
                            if (!Host2008.IdOf(h, out id)) continue;
                            // With forceOpenOnLockedLayer set to false, an entity on a locked
                            // layer throws here; the catch skips it, so it keeps its layer and is
                            // not counted.
                            Entity ent = tr.GetObject(id, OpenMode.ForWrite, false, false) as Entity;
                            if (ent == null) continue;
                            ent.Layer = lay;
                            // Only when colorByLayer is nonzero does the entity colour switch to
                            // BYLAYER; otherwise its own colour is kept.
                            if (colorByLayer != 0) ent.ColorIndex = 256;   // BYLAYER
                            done++;
                        }
                        catch { }
                    }
                    return done;
                });
            }
            catch { return 0; }
        }

        /// <summary>
        /// Sets a layer's ACI colour. Returns 1 on success and 0 for an empty name, an index out of
        /// range, or an unknown layer.
        /// </summary>
        static int SetLayerColor(IntPtr ctx, IntPtr namePtr, int colorIndex)
        {
            try
            {
                string name = Str(namePtr);
                // Only indexes 1–255 are accepted, so 0 (BYBLOCK) and 256 (BYLAYER) cannot be
                // assigned to a layer here.
                if (name.Length == 0 || colorIndex < 1 || colorIndex > 255) return 0;
                return Host2008.WithTx<int>(delegate(Transaction tr)
                {
                    LayerTable lt = (LayerTable)tr.GetObject(Host2008.WriteDb().LayerTableId, OpenMode.ForRead);
                    if (!lt.Has(name)) return 0;
                    LayerTableRecord ltr = tr.GetObject(lt[name], OpenMode.ForWrite) as LayerTableRecord;
                    if (ltr == null) return 0;
                    // The Color object is disposed once its value has been assigned to the layer.
                    using (Color col = Color.FromColorIndex(ColorMethod.ByAci, (short)colorIndex))
                        ltr.Color = col;
                    return 1;
                });
            }
            catch { return 0; }
        }

        // ---------- 3) 查询图层 ----------

        /// <summary>当前默认图层（db.Clayer）名，写进 outBuf。</summary>
        static int GetCurrentLayer(IntPtr ctx, IntPtr outBuf, int cap)
        {
            try
            {
                // Without a buffer nothing is read, and 0 is returned.
                if (outBuf == IntPtr.Zero || cap <= 0) return 0;
                string lay = null;
                using (Transaction tr = Db.TransactionManager.StartTransaction())
                {
                    LayerTableRecord ltr = tr.GetObject(Db.Clayer, OpenMode.ForRead) as LayerTableRecord;
                    if (ltr != null) lay = ltr.Name;
                    tr.Commit();
                }
                // A layer record that does not open, or has no name, returns 0 and leaves the
                // buffer untouched.
                if (string.IsNullOrEmpty(lay)) return 0;
                PutStr(outBuf, cap, lay);
                return 1;
            }
            catch { return 0; }
        }

        /// <summary>取对象层：模态 GetEntity（需焦点在 AutoCAD）。</summary>
        static int PickEntityLayer(IntPtr ctx, IntPtr promptPtr, IntPtr outBuf, int cap)
        {
            try
            {
                if (outBuf == IntPtr.Zero || cap <= 0) return 0;
                FocusHost();           // 宿主焦点 → 面板会话需要 AutoCAD 在前台
                string p = Str(promptPtr);
                if (p.Length == 0) p = "点选一个对象";
                // The prompt is wrapped with a leading newline and a full-width colon.
                PromptEntityResult r = Ed.GetEntity(new PromptEntityOptions("\n" + p + "："));
                // Cancel or any other non-OK status returns 0 without opening anything.
                if (r.Status != PromptStatus.OK) return 0;
                string lay = null;
                using (Transaction tr = Db.TransactionManager.StartTransaction())
                {
                    Entity e = tr.GetObject(r.ObjectId, OpenMode.ForRead, false) as Entity;
                    // A picked object that is not an Entity leaves lay null, which returns 0
                    // below.
                    if (e != null) lay = e.Layer;
                    tr.Commit();
                }
                if (string.IsNullOrEmpty(lay)) return 0;
                PutStr(outBuf, cap, lay);
                return 1;
            }
            catch { return 0; }
        }

        // ---------- 4) 枚举实体 ----------

        static bool IsMLeader(DBObject o)
        {
            // Matches by exact runtime type name, so a subclass with a different name is not
            // recognised.
            return o != null && o.GetType().Name == "MLeader";   // ObjectARX 2008 无 MLeader 托管类
        }

        // 反射读/写实数属性（名字不存在或不可写 → def / false）
        static double GetRealProp(object o, string name, double def)
        {
            try
            {
                // A missing property or an ambiguous name match ends in def.
                System.Reflection.PropertyInfo pi = o.GetType().GetProperty(name);
                if (pi == null) return def;
                return Convert.ToDouble(pi.GetValue(o, null));
            }
            catch { return def; }
        }

        static bool SetRealProp(object o, string name, double v)
        {
            try
            {
                // A missing or read-only property returns false without trying to set it.
                System.Reflection.PropertyInfo pi = o.GetType().GetProperty(name);
                if (pi == null || !pi.CanWrite) return false;
                // The boxed double must fit the property's type; a property of another type throws
                // here and the method reports false.
                pi.SetValue(o, v, null);
                return true;
            }
            catch { return false; }
        }

        // 实体类型 → kind 小整数。
        static int KindOf(Entity e)
        {
            // The order of tests matters. AttributeReference and AttributeDefinition derive from
            // DBText, so they must be tested first or they would come back as 9. Beyond 14, the
            // codes are 15 Leader, 16 MLeader, 17 attribute, 18 Ray and 19 Xline.
            if (e == null) return 0;
            if (e is Line) return 1;
            if (e is Arc) return 2;
            if (e is Circle) return 3;
            if (e is Polyline) return 4;
            if (e is Polyline2d) return 5;
            if (e is Polyline3d) return 6;
            if (e is Spline) return 7;
            if (e is Ellipse) return 8;
            if (e is AttributeReference || e is AttributeDefinition) return 17;
            if (e is DBText) return 9;
            if (e is MText) return 10;
            if (e is Dimension) return 11;
            if (e is BlockReference) return 12;
            if (e is DBPoint) return 13;
            if (e is Hatch) return 14;
            if (e is Leader) return 15;
            if (IsMLeader(e)) return 16;
            if (e is Ray) return 18;
            if (e is Xline) return 19;
            return 0;
        }

        // ACI 号 → Color（256=BYLAYER，0=BYBLOCK，越界按 7）
        static Color AciColor(int aci)
        {
            if (aci == 256) return Color.FromColorIndex(ColorMethod.ByLayer, 256);
            if (aci == 0) return Color.FromColorIndex(ColorMethod.ByBlock, 0);
            // Any other out-of-range index, such as 300 or -1, becomes 7.
            if (aci < 1 || aci > 255) aci = 7;
            return Color.FromColorIndex(ColorMethod.ByAci, (short)aci);
        }

        // 块定义名（layout 模型/图纸空间返回 ""：已另行单独枚举）。
        static string BlockNameOf(Autodesk.AutoCAD.DatabaseServices.Transaction tr, ObjectId btrId, out bool isLayout)
        {
            // isLayout is cleared first, so it is defined on every return; a failed open yields ""
            // with isLayout false.
            isLayout = false;
            try
            {
                BlockTableRecord btr = tr.GetObject(btrId, OpenMode.ForRead, false) as BlockTableRecord;
                if (btr == null) return "";
                isLayout = btr.IsLayout;
                return btr.IsLayout ? "" : btr.Name;
            }
            catch { return ""; }
        }

        // 逗号分隔的 glob/通配符模式（?/*）匹配 DXF 类名或图层名。

        static bool WcMatch(string s, string patterns)
        {
            // A null or empty pattern list matches everything.
            if (string.IsNullOrEmpty(patterns)) return true;
            if (s == null) s = "";
            // 多值用逗号分隔
            foreach (string pat in patterns.Split(','))
            {
                string p = pat.Trim();
                // Patterns are trimmed, so "LINE, ARC" works, and comparison is uppercase on both
                // sides. For example, "LWPOLYLINE" fails "LINE" but matches "*POLY*".
                if (Glob(s.ToUpperInvariant(), 0, p.ToUpperInvariant(), 0)) return true;
            }
            return false;
        }

        // 支持 ? 和 *（大小写不敏感，已在入口转大写）
        static bool Glob(string s, int i, string p, int j)
        {
            // Backtracking matcher: i walks the subject and j walks the pattern.
            while (j < p.Length)
            {
                char pc = p[j];
                if (pc == '*')
                {
                    // A star tries every split, from consuming nothing up to consuming the rest (k
                    // == s.Length). For example, "*LINE" against "POLYLINE" succeeds at k = 4.
                    for (int k = i; k <= s.Length; k++)
                        if (Glob(s, k, p, j + 1)) return true;
                    return false;
                }
                // A literal or ? needs one remaining character.
                if (i >= s.Length) return false;
                if (pc != '?' && pc != s[i]) return false;
                i++; j++;
            }
            // The pattern is used up, so the subject must be too; "LINE" against "LINES" fails
            // here.
            return i == s.Length;
        }

        // 过滤：类型（DXF 类名模式，空=全部）和 图层（精确名，不分大小写，空=全部）。
        static bool PassFilter(Entity e, string types, string[] layers)
        {
            if (!string.IsNullOrEmpty(types))
            {
                string cls = "";
                // The DXF name is what types is matched against. If it cannot be read, it is "",
                // which only patterns like "*" accept.
                try { cls = e.GetRXClass().DxfName; } catch { cls = ""; }
                if (!WcMatch(cls, types)) return false;
            }
            // Layer names must match exactly, ignoring case, with no wildcards; a null or empty
            // array skips this test.
            if (layers != null && layers.Length > 0)
            {
                string lay = "";
                try { lay = e.Layer ?? ""; } catch { }
                bool hit = false;
                foreach (string L in layers)
                    if (string.Compare(L, lay, StringComparison.OrdinalIgnoreCase) == 0) { hit = true; break; }
                if (!hit) return false;
            }
            return true;
        }

        // 单个实体 → 一条 AcEntIn。所有字符串、数组统一用 AllocHGlobal 分配，结尾 Free。

        static void EmitEnt(AcEntSink sink, FnAddEnt add, Autodesk.AutoCAD.DatabaseServices.Transaction tr,
                            Entity e, string ownerBlock, string container, bool wantCtrl)
        {
            // Every allocation is recorded in mem and freed in the finally after add returns, so
            // the pointers in AcEntIn are valid only during the callback.
            List<IntPtr> mem = new List<IntPtr>();
            IntPtr pIn = IntPtr.Zero;
            try
            {
                AcEntIn inp = new AcEntIn();
                inp.size = (uint)Marshal.SizeOf(typeof(AcEntIn));
                inp.kind = KindOf(e);
                // widthFactor/scale 默认 1
                inp.widthFactor = 1.0;
                inp.scale = 1.0;

                // ---- 通用 ----
                string layer = "", cn = "", textStr = "", blockName = "";
                try { layer = e.Layer ?? ""; } catch { }
                try { cn = e.GetRXClass().Name ?? ""; } catch { }
                // If the colour index cannot be read, it is reported as BYLAYER.
                try { inp.color = e.ColorIndex; } catch { inp.color = 256; }   // BYLAYER = 256
                try
                {
                    // If GeometricExtents throws, box.valid and zMin/zMax all stay 0.
                    Autodesk.AutoCAD.DatabaseServices.Extents3d gx = e.GeometricExtents;
                    inp.box.minx = gx.MinPoint.X; inp.box.miny = gx.MinPoint.Y;
                    inp.box.maxx = gx.MaxPoint.X; inp.box.maxy = gx.MaxPoint.Y;
                    inp.box.valid = 1;
                    inp.zMin = gx.MinPoint.Z; inp.zMax = gx.MaxPoint.Z;
                }
                catch { }   // 零维/GetGeometric 失败 → valid 留 0

                // ---- Curve 子类：曲线 flatten ----
                Curve c = e as Curve;
                // The branches are exclusive; a Curve never gets text, block or point fields.
                if (c != null)
                {
                    List<AcChainSeg> segs = new List<AcChainSeg>();
                    int closed = 0;
                    bool ok = false;
                    try { ok = CurveToSegs(c, segs, out closed, 0); } catch { ok = false; }
                    // If flattening fails or gives no segments, segs stays null and nSegs stays 0;
                    // the rest of the record is still sent.
                    if (ok && segs.Count > 0)
                    {
                        int segSz = Marshal.SizeOf(typeof(AcChainSeg));
                        IntPtr pSegs = Marshal.AllocHGlobal(segSz * segs.Count);
                        mem.Add(pSegs);
                        for (int i = 0; i < segs.Count; i++)
                            Marshal.StructureToPtr(segs[i], new IntPtr(pSegs.ToInt64() + (long)i * segSz), false);
                        inp.segs = pSegs; inp.nSegs = segs.Count; inp.closed = closed;
                    }
                    if (!(e is Ray) && !(e is Xline))
                    {
                        // The distance at EndParam is the full curve length.
                        try { inp.length = c.GetDistanceAtParameter(c.EndParam); }
                        catch { }    // Ray/Xline（无穷）/ 坐标爆 → length 留 0
                    }

                    // 几何参数（Circle/Arc）
                    Circle cr = e as Circle;
                    Arc ar = e as Arc;
                    // A full circle is reported as the span 0 to 2π; arc angles are passed through
                    // in radians.
                    if (cr != null) { inp.center.x = cr.Center.X; inp.center.y = cr.Center.Y; inp.radius = cr.Radius; inp.startAng = 0; inp.endAng = Math.PI * 2; }
                    else if (ar != null) { inp.center.x = ar.Center.X; inp.center.y = ar.Center.Y; inp.radius = ar.Radius; inp.startAng = ar.StartAngle; inp.endAng = ar.EndAngle; }

                    Spline sp = e as Spline;
                    // Control points are gathered only on request, and their Z values are dropped.
                    if (wantCtrl && sp != null)
                    {
                        int nCtrl = sp.NumControlPoints;
                        if (nCtrl > 0)
                        {
                            int ptSz = Marshal.SizeOf(typeof(AcPt));
                            IntPtr pPt = Marshal.AllocHGlobal(ptSz * nCtrl);
                            mem.Add(pPt);
                            for (int i = 0; i < nCtrl; i++)
                            {
                                Point3d cp = sp.GetControlPointAt(i);
                                AcPt p = new AcPt(); p.x = cp.X; p.y = cp.Y;
                                Marshal.StructureToPtr(p, new IntPtr(pPt.ToInt64() + (long)i * ptSz), false);
                            }
                            inp.ctrlPts = pPt; inp.nCtrl = nCtrl;
                        }
                    }
                }
                // ---- 文本/注释：DBText/MText 字符串 + 字高 + 旋转 + 位置 ----
                else if (e is DBText)
                {
                    DBText dt = (DBText)e;
                    textStr = dt.TextString ?? "";
                    inp.height = dt.Height; inp.widthFactor = dt.WidthFactor; inp.rotation = dt.Rotation;
                    inp.insert.x = dt.Position.X; inp.insert.y = dt.Position.Y;
                }
                else if (e is MText)
                {
                    MText mt = (MText)e;
                    // Contents is the raw MText string, including any inline format codes.
                    textStr = mt.Contents ?? "";
                    inp.height = mt.TextHeight; inp.rotation = mt.Rotation;
                    inp.insert.x = mt.Location.X; inp.insert.y = mt.Location.Y;
                }
                // ---- 尺寸标注：DimensionText + Dimscale + Dimtxt + 测量值等 ----
                else if (e is Dimension)
                {
                    Dimension dim = (Dimension)e;
                    try { textStr = dim.DimensionText ?? ""; } catch { }
                    try { inp.height = dim.Dimtxt; } catch { }
                    try
                    {
                        // A scale of zero or below is reported as 1.
                        double sc = dim.Dimscale;
                        inp.scale = (sc > 0) ? sc : 1.0;
                    }
                    catch { }
                    try { inp.insert.x = dim.TextPosition.X; inp.insert.y = dim.TextPosition.Y; } catch { }

                    RotatedDimension rd = e as RotatedDimension;
                    AlignedDimension ald = e as AlignedDimension;
                    if (rd != null || ald != null)
                    {
                        try
                        {
                            Point3d p1 = rd != null ? rd.XLine1Point : ald.XLine1Point;
                            Point3d p2 = rd != null ? rd.XLine2Point : ald.XLine2Point;
                            // A rotated dimension uses its own angle; an aligned one measures
                            // along p1→p2.
                            double rot = (rd != null) ? rd.Rotation : Math.Atan2(p2.Y - p1.Y, p2.X - p1.X);
                            double lfac = 1.0;
                            try { lfac = dim.Dimlfac; } catch { lfac = 1.0; }
                            // A factor of 0 becomes 1, and a negative factor keeps only its size.
                            lfac = (lfac == 0) ? 1.0 : Math.Abs(lfac);
                            inp.dimP1.x = p1.X; inp.dimP1.y = p1.Y;
                            inp.dimP2.x = p2.X; inp.dimP2.y = p2.Y;
                            inp.dimRotation = rot;
                            // Projects p1→p2 onto the rotation direction and scales by lfac. For
                            // p1 (0,0), p2 (3,4) and lfac 1, rot 0 gives 3, while the aligned
                            // angle atan2(4,3) gives 5.
                            inp.measurement = Math.Abs((p2.X - p1.X) * Math.Cos(rot) + (p2.Y - p1.Y) * Math.Sin(rot)) * lfac;
                        }
                        catch { }
                    }
                }
                // ---- MLeader：按类名判别 ----
                // 需要的属性(TextHeight/Scale)用反射读，名字不存在就退默认值。
                else if (IsMLeader(e))
                {
                    // The properties are read by reflection; a missing TextHeight reports 0, and a
                    // missing or non-positive Scale reports 1.
                    inp.height = GetRealProp(e, "TextHeight", 0);
                    double sc = GetRealProp(e, "Scale", 1.0);
                    inp.scale = (sc > 0) ? sc : 1.0;
                }
                // ---- 块名/位置 ----
                else if (e is BlockReference)
                {
                    BlockReference br = (BlockReference)e;
                    try
                    {
                        // Reports the referenced definition's name; if it cannot be opened,
                        // blockName stays empty.
                        Autodesk.AutoCAD.DatabaseServices.BlockTableRecord btr = tr.GetObject(br.BlockTableRecord, OpenMode.ForRead, false) as Autodesk.AutoCAD.DatabaseServices.BlockTableRecord;
                        if (btr != null) blockName = btr.Name ?? "";
                    }
                    catch { }
                    inp.insert.x = br.Position.X; inp.insert.y = br.Position.Y; inp.rotation = br.Rotation;
                }
                // ---- 点：position ----
                else if (e is DBPoint)
                {
                    DBPoint pt = (DBPoint)e;
                    inp.insert.x = pt.Position.X; inp.insert.y = pt.Position.Y;
                }

                // ---- 线型/线宽 ----
                string linetype = "";
                try { linetype = e.Linetype ?? ""; } catch { }
                // If the line weight cannot be read, it is sent as -1.
                try { inp.lineWeight = (int)e.LineWeight; } catch { inp.lineWeight = -1; }
                inp.linetype = Mem(mem, linetype);

                // ---- 属性（属性参照/定义读 Tag）----
                string att = "";
                try
                {
                    Autodesk.AutoCAD.DatabaseServices.AttributeReference ar = e as Autodesk.AutoCAD.DatabaseServices.AttributeReference;
                    Autodesk.AutoCAD.DatabaseServices.AttributeDefinition ad = e as Autodesk.AutoCAD.DatabaseServices.AttributeDefinition;
                    if (ar != null) att = ar.Tag ?? "";
                    else if (ad != null) att = ad.Tag ?? "";
                }
                catch { }
                inp.attTag = Mem(mem, att);

                // ---- 句柄/图层/对象名/文本/块名组合 ----
                inp.handle = Mem(mem, e.Handle.ToString());
                inp.layer = Mem(mem, layer);
                inp.objectName = Mem(mem, cn);
                inp.text = Mem(mem, textStr);
                inp.blockName = Mem(mem, blockName);
                inp.ownerBlock = Mem(mem, ownerBlock ?? "");
                inp.container = Mem(mem, container ?? "");

                pIn = Marshal.AllocHGlobal((int)inp.size);
                Marshal.StructureToPtr(inp, pIn, false);
                // Struct and strings are freed in the finally as soon as this returns.
                add(sink.self, pIn);
            }
            finally
            {
                if (pIn != IntPtr.Zero) Marshal.FreeHGlobal(pIn);
                foreach (IntPtr p in mem) Marshal.FreeHGlobal(p);
            }
        }

        // 小工具：在 mem 列表里登记一个 AllocHGlobal 以便统一清理。
        static IntPtr Mem(List<IntPtr> mem, string s)
        {
            // The pointer is recorded so the caller's finally releases it; callers never free it
            // themselves.
            IntPtr p = Marshal.StringToHGlobalUni(s ?? "");
            mem.Add(p);
            return p;
        }

        // 递归块定义：同一 BTR 只进一次（done），深度上限 8。

        static void EmitBlockDef(AcEntSink sink, FnAddEnt add, Autodesk.AutoCAD.DatabaseServices.Transaction tr,
                                 ObjectId btrId, string types, bool wantCtrl,
                                 List<ObjectId> done, int depth)
        {
            // Depths 0 to 8 are processed, so definitions nested deeper are dropped. done is
            // shared across the whole walk, so a definition used by many references is emitted
            // only once.
            if (depth > 8 || btrId.IsNull || done.Contains(btrId)) return;
            done.Add(btrId);
            bool isLay; string bn = BlockNameOf(tr, btrId, out isLay);
            // Model and paper space definitions stop the walk here.
            if (isLay) return;                       // 布局空间已单独枚举
            BlockTableRecord btr = tr.GetObject(btrId, OpenMode.ForRead, false) as BlockTableRecord;
            if (btr == null) return;
            foreach (ObjectId eid in btr)
            {
                try
                {
                    Entity e = tr.GetObject(eid, OpenMode.ForRead, false) as Entity;
                    if (e == null) continue;
                    // Only the type pattern applies inside definitions; the layer filter is not
                    // used.
                    if (PassFilter(e, types, null))
                        EmitEnt(sink, add, tr, e, bn, "", wantCtrl);
                    BlockReference br = e as BlockReference;
                    // Recursion follows nested references even when the reference itself fails the
                    // filter.
                    if (br != null) EmitBlockDef(sink, add, tr, br.BlockTableRecord, types, wantCtrl, done, depth + 1);
                }
                catch { }
            }
        }
    }
}
