/*
 * The part of the native callback table that edits entities by a mask, edits layers, zooms, sets
 * an integer system variable, reports the drawing's path, makes blocks from picked entities, sets
 * block attributes and reports the groups of a selection, with the helpers the other parts share:
 * fixing missing fonts in one database, exploding every reference of a wblocked copy, clean and
 * unique block names, new block definitions, and attribute references made from a block's
 * attribute definitions. Every entry point reads its request from unmanaged memory, writes through
 * Host2008.WithTx, hands strings back as UTF-16 with PutStr, and returns 0 on any failure instead
 * of letting an exception cross into native code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using DbGroup = Autodesk.AutoCAD.DatabaseServices.Group;
using FontDescriptor = Autodesk.AutoCAD.GraphicsInterface.FontDescriptor;

namespace Acute.Panel
{
    internal static partial class Dim32
    {
        // ─── 改：按掩码改一个实体（EditEnt 的活）───
        private sealed partial class EditJob
        {
            /// <summary>
            /// Applies edit by its mask to the entity with the given handle. Returns 0 when the
            /// entity is missing, the request is unusable or no bit applied to the entity, 1 when it
            /// was edited in place, and 2 when a geometry edit had to replace it with another kind
            /// of curve; the new handle is then left in replaced.
            /// </summary>
            public int Run(Transaction tr)
            {
                ObjectId id;
                if (!Host2008.IdOf(handle, out id)) return 0;
                // An entity on a locked layer cannot be opened for write; the throw ends in
                // EditEnt's catch as 0.
                Entity e = tr.GetObject(id, OpenMode.ForWrite, false, false) as Entity;
                if (e == null) return 0;
                // Checked before anything changes, so a refused request leaves the entity as it was.
                if ((mask & kEdLayer) != 0)
                {
                    LayerTable lt = (LayerTable)tr.GetObject(Host2008.WriteDb().LayerTableId, OpenMode.ForRead);
                    if (layer.Length == 0 || !lt.Has(layer)) return 0;
                }
                if ((mask & kEdGeom) != 0 && segs.Length == 0) return 0;
                int rc = 1;
                bool any = false;
                if ((mask & kEdGeom) != 0)
                {
                    Entity ne = Reshape(tr, e);
                    if (ne != e) { rc = 2; e = ne; }
                    any = true;
                }
                // 颜色 0..256（0 = 随块，256 = 随层），越界不动
                if ((mask & kEdColor) != 0 && edit.color >= 0 && edit.color <= 256) { e.ColorIndex = edit.color; any = true; }
                if ((mask & kEdLayer) != 0) { e.Layer = layer; any = true; }
                DBText t = e as DBText;
                MText mt = e as MText;
                Dimension d = e as Dimension;
                if ((mask & kEdHeight) != 0 && edit.height > 0)
                {
                    if (t != null) { t.Height = edit.height; any = true; }
                    else if (mt != null) { mt.TextHeight = edit.height; any = true; }
                }
                if ((mask & kEdWidth) != 0 && edit.widthFactor > 0 && t != null) { t.WidthFactor = edit.widthFactor; any = true; }
                if ((mask & kEdText) != 0)
                {
                    if (t != null) { t.TextString = text; any = true; }
                    else if (mt != null) { mt.Contents = text; any = true; }
                    else if (d != null) { d.DimensionText = text; any = true; }
                }
                if (d != null)
                {
                    // 标注文字颜色用 color，尺寸线和尺寸界线颜色用 color2
                    if ((mask & kEdDimTextColor) != 0) { d.Dimclrt = AciColor(edit.color); any = true; }
                    if ((mask & kEdDimLineColor) != 0) { d.Dimclrd = AciColor(edit.color2); d.Dimclre = AciColor(edit.color2); any = true; }
                    if ((mask & (kEdText | kEdDimTextColor | kEdDimLineColor)) != 0) d.RecomputeDimensionBlock(true);
                }
                if ((mask & kEdFlattenZ) != 0 && Flatten(e)) any = true;
                if (rc == 2) replaced = e.Handle.ToString();
                return any ? rc : 0;
            }

            /// <summary>
            /// The curve that segs and edit.closed describe. A line, arc, circle or polyline that
            /// keeps its kind is changed in place and returned; anything else is replaced by a new
            /// curve with its properties in the same owner, and the original is erased.
            /// </summary>
            Entity Reshape(Transaction tr, Entity e)
            {
                Curve nc = MakeCurve(segs, edit.closed != 0, e is Polyline, null, null);
                Polyline pl = e as Polyline, np = nc as Polyline;
                if (pl != null && np != null)
                {
                    // 先追加新顶点再删旧顶点，多段线中途不会变空
                    int old = pl.NumberOfVertices;
                    for (int i = 0; i < np.NumberOfVertices; i++)
                        pl.AddVertexAt(pl.NumberOfVertices, np.GetPoint2dAt(i), np.GetBulgeAt(i), 0, 0);
                    for (int i = 0; i < old; i++) pl.RemoveVertexAt(0);
                    pl.Closed = np.Closed;
                }
                else if (e is Line && nc is Line)
                {
                    ((Line)e).StartPoint = nc.StartPoint; ((Line)e).EndPoint = nc.EndPoint;
                }
                else if (e is Arc && nc is Arc)
                {
                    Arc a = (Arc)e, na = (Arc)nc;
                    a.Center = na.Center; a.Radius = na.Radius; a.StartAngle = na.StartAngle; a.EndAngle = na.EndAngle;
                }
                else if (e is Circle && nc is Circle)
                {
                    ((Circle)e).Center = ((Circle)nc).Center; ((Circle)e).Radius = ((Circle)nc).Radius;
                }
                else
                {
                    // 换了种类：新曲线沿用原对象的属性，放回原来的块，原对象删掉
                    nc.SetPropertiesFrom(e);
                    BlockTableRecord owner = (BlockTableRecord)tr.GetObject(e.OwnerId, OpenMode.ForWrite);
                    owner.AppendEntity(nc);
                    tr.AddNewlyCreatedDBObject(nc, true);
                    e.Erase();
                    return nc;
                }
                nc.Dispose();
                return e;
            }
        }

        /// <summary>
        /// Puts the entity on Z = 0: the ends of a line and the elevation of a polyline are set,
        /// any other entity lying in one level plane is moved down to 0. An entity that is not
        /// level is left as it is and gives false.
        /// </summary>
        static bool Flatten(Entity e)
        {
            Line ln = e as Line;
            if (ln != null)
            {
                ln.StartPoint = new Point3d(ln.StartPoint.X, ln.StartPoint.Y, 0);
                ln.EndPoint = new Point3d(ln.EndPoint.X, ln.EndPoint.Y, 0);
                return true;
            }
            Polyline pl = e as Polyline;
            if (pl != null) { pl.Elevation = 0; return true; }
            Extents3d ext = e.GeometricExtents;
            if (Math.Abs(ext.MaxPoint.Z - ext.MinPoint.Z) > 1e-9) return false;
            if (ext.MinPoint.Z != 0) e.TransformBy(Matrix3d.Displacement(new Vector3d(0, 0, -ext.MinPoint.Z)));
            return true;
        }

        // ─── 图层：新建 / 颜色 / 线型 / 开关 / 解冻 / 置为当前 ───
        // names 是 n 个 UTF-16 层名指针；mask 带 kLyOthers 时改的是名单以外的所有层。
        // 返回改到的层数。
        static int EditLayers(IntPtr ctx, IntPtr namesPtr, int n, IntPtr editPtr)
        {
            try
            {
                if (editPtr == IntPtr.Zero) return 0;
                AcLayerEdit le = (AcLayerEdit)Marshal.PtrToStructure(editPtr, typeof(AcLayerEdit));
                string[] names = ReadHandles(namesPtr, n);
                string ltName = Str(le.linetype);
                uint mask = le.mask;
                bool others = (mask & kLyOthers) != 0;
                return Host2008.WithTx<int>(delegate(Transaction tr)
                {
                    Database db = Host2008.WriteDb();
                    // The linetype is made available first, so a linetype that cannot be loaded
                    // refuses the whole request before any layer is created.
                    ObjectId ltId = ObjectId.Null;
                    if ((mask & kLyLinetype) != 0)
                    {
                        if (ltName.Length == 0 || !EnsureLinetype(tr, db, ltName)) return 0;
                        ltId = ((LinetypeTable)tr.GetObject(db.LinetypeTableId, OpenMode.ForRead))[ltName];
                    }
                    LayerTable lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
                    List<ObjectId> ids = new List<ObjectId>();
                    if (others)
                    {
                        // 名单以外的层（名字不分大小写）
                        HashSet<string> keep = new HashSet<string>(names, StringComparer.OrdinalIgnoreCase);
                        foreach (ObjectId lid in lt)
                        {
                            LayerTableRecord r = (LayerTableRecord)tr.GetObject(lid, OpenMode.ForRead);
                            if (!keep.Contains(r.Name)) ids.Add(lid);
                        }
                    }
                    else
                        foreach (string nm in names)
                        {
                            if (lt.Has(nm)) { if (!ids.Contains(lt[nm])) ids.Add(lt[nm]); continue; }
                            // A missing layer is made only with kLyCreate and only under a legal
                            // name; otherwise the name is skipped.
                            if ((mask & kLyCreate) == 0 || !LayerNameOk(nm)) continue;
                            lt.UpgradeOpen();
                            LayerTableRecord nr = new LayerTableRecord();
                            nr.Name = nm;
                            ids.Add(lt.Add(nr));
                            tr.AddNewlyCreatedDBObject(nr, true);
                        }
                    foreach (ObjectId lid in ids)
                    {
                        LayerTableRecord r = (LayerTableRecord)tr.GetObject(lid, OpenMode.ForWrite);
                        if ((mask & kLyColor) != 0 && le.color >= 1 && le.color <= 255) r.Color = AciColor(le.color);
                        if ((mask & kLyLinetype) != 0) r.LinetypeObjectId = ltId;
                        if ((mask & kLyOn) != 0) r.IsOff = le.on == 0;
                        if ((mask & kLyThaw) != 0) r.IsFrozen = false;
                    }
                    // 当前层只能是名单里的第一个（kLyOthers 时没有“第一个”）
                    if ((mask & kLyCurrent) != 0 && !others && ids.Count > 0) db.Clayer = ids[0];
                    return ids.Count;
                });
            }
            catch { return 0; }
        }

        // ─── 视图：缩放到一个框（世界坐标）───
        static int ZoomTo(IntPtr ctx, IntPtr boxPtr)
        {
            try
            {
                if (boxPtr == IntPtr.Zero) return 0;
                AcBox b = (AcBox)Marshal.PtrToStructure(boxPtr, typeof(AcBox));
                double w = b.maxx - b.minx, h = b.maxy - b.miny;
                if (b.valid == 0 || w < 0 || h < 0 || (w == 0 && h == 0)) return 0;
                using (ViewTableRecord v = Ed.GetCurrentView())
                {
                    // The view keeps its own width-to-height ratio, widened on whichever side the
                    // box needs, so the whole box is shown.
                    double aspect = v.Height > 0 ? v.Width / v.Height : 1.0;
                    if (w < h * aspect) w = h * aspect; else h = w / aspect;
                    v.CenterPoint = new Point2d((b.minx + b.maxx) / 2.0, (b.miny + b.maxy) / 2.0);
                    v.Width = w;
                    v.Height = h;
                    Ed.SetCurrentView(v);
                }
                return 1;
            }
            catch { return 0; }
        }

        // ─── 系统变量：只改整数型的 ───
        static int SetVarInt(IntPtr ctx, IntPtr namePtr, int value)
        {
            try
            {
                string name = Str(namePtr);
                if (name.Length == 0) return 0;
                // The value takes the variable's own integer type; a short variable refuses a
                // value out of its range, and a variable of another type is left alone.
                object cur = Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable(name);
                if (cur is short) Autodesk.AutoCAD.ApplicationServices.Core.Application.SetSystemVariable(name, Convert.ToInt16(value));
                else if (cur is int) Autodesk.AutoCAD.ApplicationServices.Core.Application.SetSystemVariable(name, value);
                else return 0;
                return 1;
            }
            catch { return 0; }
        }

        // ─── 当前图纸的完整路径 ───
        static int GetDocPath(IntPtr ctx, IntPtr outBuf, int cap)
        {
            try
            {
                if (outBuf == IntPtr.Zero || cap <= 0) return 0;
                string p = Doc.Name;
                // A drawing never saved has only a bare name and no folder: nothing is written.
                if (string.IsNullOrEmpty(p) || !Path.IsPathRooted(p)) return 0;
                PutStr(outBuf, cap, p);
                return 1;
            }
            catch { return 0; }
        }

        // ─── 建块：选中的对象做成块定义，原位换成一个块参照，回传参照句柄 ───
        // 块名先清掉非法字符；不带 kAcBmReplace 时重名就另取一个，带时重定义同名块。
        static int MakeBlock(IntPtr ctx, IntPtr reqPtr, IntPtr refOut, int refCap)
        {
            PutStr(refOut, refCap, "");
            try
            {
                if (reqPtr == IntPtr.Zero) return 0;
                AcBlockMake rq = (AcBlockMake)Marshal.PtrToStructure(reqPtr, typeof(AcBlockMake));
                if (rq.size < (uint)Marshal.SizeOf(typeof(AcBlockMake)) || rq.nHandles <= 0) return 0;
                string[] hs = ReadHandles(rq.handles, rq.nHandles);
                string[] tags = ReadHandles(rq.attTags, rq.nAtts), vals = ReadHandles(rq.attValues, rq.nAtts);
                string name = CleanSymbolName(Str(rq.name));
                string layer = Str(rq.layer), attLayer = Str(rq.attLayer);
                bool replace = (rq.flags & kAcBmReplace) != 0;
                if (layer.Length > 0) EnsureLayer(layer, 7);
                if (attLayer.Length > 0) EnsureLayer(attLayer, 7);
                string outRef = null;
                bool ok = Host2008.WithTx<bool>(delegate(Transaction tr)
                {
                    Database db = Host2008.WriteDb();
                    ObjectIdCollection src = new ObjectIdCollection();
                    ObjectId owner = ObjectId.Null;
                    // Handles that do not resolve and entities on locked layers are left out; the
                    // reference goes where the first kept entity was.
                    foreach (string h in hs)
                    {
                        ObjectId id;
                        if (!Host2008.IdOf(h, out id)) continue;
                        Entity en = tr.GetObject(id, OpenMode.ForRead) as Entity;
                        if (en == null || OnLockedLayer(tr, en)) continue;
                        src.Add(id);
                        if (owner.IsNull) owner = en.OwnerId;
                    }
                    if (src.Count == 0) return false;
                    Point3d bp = new Point3d(rq.basePt.x, rq.basePt.y, 0.0);
                    BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                    ObjectId def;
                    if (replace && name.Length > 0 && bt.Has(name))
                    {
                        // 重定义：清空原定义，换基点；已有的参照跟着变
                        def = bt[name];
                        BlockTableRecord old = (BlockTableRecord)tr.GetObject(def, OpenMode.ForWrite);
                        foreach (ObjectId k in old) tr.GetObject(k, OpenMode.ForWrite).Erase();
                        old.Origin = bp;
                    }
                    else def = NewBlockDef(tr, db, replace && name.Length > 0 ? name : UniqueBlockName(tr, db, name), bp);
                    IdMapping map = new IdMapping();
                    db.DeepCloneObjects(src, def, map, false);
                    BlockTableRecord btr = (BlockTableRecord)tr.GetObject(def, OpenMode.ForWrite);
                    // Attribute definitions stack downwards from attAt, one and a half heights
                    // apart; each value is the definition's default.
                    double ah = rq.attHeight > 0 ? rq.attHeight : 2.5;
                    for (int i = 0, row = 0; i < tags.Length; i++)
                    {
                        if (tags[i].Length == 0) continue;
                        AttributeDefinition ad = new AttributeDefinition();
                        ad.SetDatabaseDefaults(db);
                        ad.Position = new Point3d(rq.attAt.x, rq.attAt.y - row++ * ah * 1.5, 0.0);
                        ad.Height = ah;
                        ad.Tag = tags[i];
                        ad.Prompt = tags[i];
                        ad.TextString = vals[i];
                        ad.Invisible = (rq.attFlags & kAcAtInvisible) != 0;
                        if (attLayer.Length > 0) ad.Layer = attLayer;
                        btr.AppendEntity(ad);
                        tr.AddNewlyCreatedDBObject(ad, true);
                    }
                    BlockTableRecord space = (BlockTableRecord)tr.GetObject(owner, OpenMode.ForWrite);
                    BlockReference br = new BlockReference(bp, def);
                    br.SetDatabaseDefaults(db);
                    if (layer.Length > 0) br.Layer = layer;
                    space.AppendEntity(br);
                    tr.AddNewlyCreatedDBObject(br, true);
                    AttachAttribs(tr, br, null, false);
                    // 原对象换成参照
                    foreach (ObjectId id in src) tr.GetObject(id, OpenMode.ForWrite).Erase();
                    outRef = br.Handle.ToString();
                    return true;
                });
                if (!ok) return 0;
                PutStr(refOut, refCap, outRef);
                return 1;
            }
            catch { return 0; }
        }

        // ─── 块属性：按标记改值；带 kAcAtAddMissing 时把缺的补上 ───
        // 返回按请求取到值的标记数（补齐时就是请求的标记数）。
        static int SetAttribs(IntPtr ctx, IntPtr reqPtr)
        {
            try
            {
                if (reqPtr == IntPtr.Zero) return 0;
                AcAttribSet rq = (AcAttribSet)Marshal.PtrToStructure(reqPtr, typeof(AcAttribSet));
                if (rq.size < (uint)Marshal.SizeOf(typeof(AcAttribSet)) || rq.n <= 0) return 0;
                string h = Str(rq.refHandle);
                string[] tags = ReadHandles(rq.tags, rq.n), vals = ReadHandles(rq.values, rq.n);
                // Tags compare without case, as the host keeps them; a later duplicate wins.
                Dictionary<string, string> want = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                for (int i = 0; i < tags.Length; i++) if (tags[i].Length > 0) want[tags[i]] = vals[i];
                if (want.Count == 0) return 0;
                string layer = Str(rq.layer);
                bool add = (rq.flags & kAcAtAddMissing) != 0;
                if (add && layer.Length > 0) EnsureLayer(layer, 7);
                return Host2008.WithTx<int>(delegate(Transaction tr)
                {
                    ObjectId id;
                    if (!Host2008.IdOf(h, out id)) return 0;
                    BlockReference br = tr.GetObject(id, OpenMode.ForWrite) as BlockReference;
                    if (br == null) return 0;
                    Dictionary<string, bool> have = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
                    int done = 0;
                    foreach (ObjectId aid in br.AttributeCollection)
                    {
                        AttributeReference ar = tr.GetObject(aid, OpenMode.ForWrite) as AttributeReference;
                        if (ar == null) continue;
                        string v;
                        if (want.TryGetValue(ar.Tag, out v)) { ar.TextString = v; if (!have.ContainsKey(ar.Tag)) done++; }
                        have[ar.Tag] = true;
                    }
                    if (!add) return done;
                    // 先按块定义里的属性定义补，再把定义里也没有的标记直接挂到参照上
                    AttachAttribs(tr, br, want, true);
                    foreach (ObjectId aid in br.AttributeCollection)
                    {
                        AttributeReference ar = tr.GetObject(aid, OpenMode.ForRead) as AttributeReference;
                        if (ar != null) have[ar.Tag] = true;
                    }
                    double ht = rq.height > 0 ? rq.height : 2.5;
                    int row = 0;
                    foreach (KeyValuePair<string, string> kv in want)
                    {
                        if (have.ContainsKey(kv.Key)) continue;
                        AttributeReference ar = new AttributeReference();
                        ar.SetDatabaseDefaults(Host2008.WriteDb());
                        ar.Position = new Point3d(rq.at.x, rq.at.y - row++ * ht * 1.5, 0.0);
                        ar.Height = ht;
                        ar.Tag = kv.Key;
                        ar.TextString = kv.Value;
                        ar.Invisible = (rq.flags & kAcAtInvisible) != 0;
                        if (layer.Length > 0) ar.Layer = layer;
                        br.AttributeCollection.AppendAttribute(ar);
                        tr.AddNewlyCreatedDBObject(ar, true);
                    }
                    // Every requested tag now has its value on the reference.
                    return want.Count;
                });
            }
            catch { return 0; }
        }

        // ─── 编组：选中对象所在的编组，每个报一次（组名 + 成员句柄）───
        static int GetGroups(IntPtr ctx, int allowPrompt, IntPtr sinkPtr)
        {
            try
            {
                if (sinkPtr == IntPtr.Zero) return 0;
                AcGroupSink sink = (AcGroupSink)Marshal.PtrToStructure(sinkPtr, typeof(AcGroupSink));
                if (sink.addGroup == IntPtr.Zero) return 0;
                FnAddGroup addGroup = (FnAddGroup)Marshal.GetDelegateForFunctionPointer(sink.addGroup, typeof(FnAddGroup));
                ObjectId[] ids = GrabSet(allowPrompt, "选择编组里的对象：");
                if (ids == null || ids.Length == 0) return 0;
                List<string> names = new List<string>();
                List<string[]> members = new List<string[]>();
                using (Transaction tr = Db.TransactionManager.StartTransaction())
                {
                    // 编组从成员的永久反应器里找，同一个编组只报一次
                    List<ObjectId> seen = new List<ObjectId>();
                    foreach (ObjectId id in ids)
                    {
                        try
                        {
                            Entity e = tr.GetObject(id, OpenMode.ForRead) as Entity;
                            ObjectIdCollection rl = e == null ? null : e.GetPersistentReactorIds();
                            if (rl == null) continue;
                            foreach (ObjectId rid in rl)
                            {
                                if (seen.Contains(rid)) continue;
                                DbGroup g = null;
                                try { g = tr.GetObject(rid, OpenMode.ForRead) as DbGroup; } catch { g = null; }
                                if (g == null) continue;
                                seen.Add(rid);
                                ObjectId[] mids = g.GetAllEntityIds();
                                string[] mh = new string[mids.Length];
                                for (int i = 0; i < mids.Length; i++) mh[i] = mids[i].Handle.ToString();
                                names.Add(g.Name);
                                members.Add(mh);
                            }
                        }
                        catch { }
                    }
                    tr.Commit();
                }
                // The name and the handle array live in unmanaged memory only for the call, so the
                // core must copy them.
                for (int k = 0; k < names.Count; k++)
                {
                    string[] mh = members[k];
                    IntPtr np = Marshal.StringToHGlobalUni(names[k]);
                    IntPtr arr = Marshal.AllocHGlobal(IntPtr.Size * Math.Max(1, mh.Length));
                    for (int i = 0; i < mh.Length; i++) Marshal.WriteIntPtr(arr, i * IntPtr.Size, IntPtr.Zero);
                    try
                    {
                        for (int i = 0; i < mh.Length; i++) Marshal.WriteIntPtr(arr, i * IntPtr.Size, Marshal.StringToHGlobalUni(mh[i]));
                        addGroup(sink.self, np, arr, mh.Length);
                    }
                    finally
                    {
                        for (int i = 0; i < mh.Length; i++) { IntPtr p = Marshal.ReadIntPtr(arr, i * IntPtr.Size); if (p != IntPtr.Zero) Marshal.FreeHGlobal(p); }
                        Marshal.FreeHGlobal(arr);
                        Marshal.FreeHGlobal(np);
                    }
                }
                return 1;
            }
            catch { return 0; }
        }

        // ─── 字体：一张图里用了而本机没有的字体换成选定的 ───
        // 返回改了的文字样式数，每改一个往 sb 里记一行。force 时不管装没装都换。
        static int FixDbFonts(Database db, string shx, string big, string tt, StringBuilder sb, bool force)
        {
            int n = 0;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                TextStyleTable tst = (TextStyleTable)tr.GetObject(db.TextStyleTableId, OpenMode.ForRead);
                foreach (ObjectId id in tst)
                {
                    TextStyleTableRecord ts = (TextStyleTableRecord)tr.GetObject(id, OpenMode.ForRead);
                    // Shape files serve complex linetypes, not text.
                    if (ts.IsShapeFile) continue;
                    FontDescriptor fd = ts.Font;
                    if (!string.IsNullOrEmpty(fd.TypeFace))
                    {
                        // TrueType 样式只换成 TrueType 字体，粗斜体和字符集照旧
                        if (tt.Length == 0 || (!force && TrueTypeInstalled(fd.TypeFace))) continue;
                        ts.UpgradeOpen();
                        ts.Font = new FontDescriptor(tt, fd.Bold, fd.Italic, fd.CharacterSet, fd.PitchAndFamily);
                        sb.Append("  " + ts.Name + "：" + fd.TypeFace + " → " + tt + "\n");
                        n++;
                        continue;
                    }
                    string main = ts.FileName ?? "", bigf = ts.BigFontFileName ?? "";
                    // The main font is replaced when it is missing, and the big font only when the
                    // style has one that is missing; force replaces whichever font was chosen.
                    bool fixMain = shx.Length > 0 && (force || !ShxFound(main, db));
                    bool fixBig = big.Length > 0 && (force || (bigf.Length > 0 && !ShxFound(bigf, db)));
                    if (!fixMain && !fixBig) continue;
                    ts.UpgradeOpen();
                    if (fixMain) ts.FileName = shx;
                    if (fixBig) ts.BigFontFileName = big;
                    sb.Append("  " + ts.Name + "：" + main + (bigf.Length > 0 ? "," + bigf : "") + " → "
                        + (fixMain ? shx : main) + ((fixBig ? big : bigf).Length > 0 ? "," + (fixBig ? big : bigf) : "") + "\n");
                    n++;
                }
                tr.Commit();
            }
            return n;
        }

        // ─── 炸开副本里所有的块参照（含嵌套），属性值变成文字 ───
        static int ExplodeAllRefs(Database db)
        {
            int n = 0;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                foreach (ObjectId bid in bt)
                {
                    BlockTableRecord space = (BlockTableRecord)tr.GetObject(bid, OpenMode.ForRead);
                    if (!space.IsLayout) continue;
                    // A growing work list: what an explode appends is visited in the same loop, so
                    // nested references come apart too.
                    List<ObjectId> work = new List<ObjectId>();
                    foreach (ObjectId id in space) work.Add(id);
                    for (int i = 0; i < work.Count; i++)
                    {
                        BlockReference br = tr.GetObject(work[i], OpenMode.ForRead) as BlockReference;
                        if (br == null || br is MInsertBlock) continue;
                        DBObjectCollection parts = new DBObjectCollection();
                        try { br.Explode(parts); } catch { continue; }
                        List<Entity> outs = new List<Entity>();
                        foreach (DBObject o in parts)
                        {
                            Entity pe = o as Entity;
                            if (pe == null || pe is AttributeDefinition) { o.Dispose(); continue; }
                            outs.Add(pe);
                        }
                        AttribsAsText(tr, br, outs);
                        List<ObjectId> made = new List<ObjectId>();
                        AppendAll(tr, bid, outs, null, null, made);
                        work.AddRange(made);
                        br.UpgradeOpen();
                        br.Erase();
                        n++;
                    }
                }
                tr.Commit();
            }
            return n;
        }

        // ─── 块名 ───
        /// <summary>
        /// A name free in the block table: the wanted name itself, or with _1, _2 … appended when
        /// it is taken; "BLOCK" when nothing is wanted.
        /// </summary>
        static string UniqueBlockName(Transaction tr, Database db, string wanted)
        {
            string b = string.IsNullOrEmpty(wanted) ? "BLOCK" : wanted;
            BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            if (!bt.Has(b)) return b;
            for (int i = 1; ; i++)
                if (!bt.Has(b + "_" + i)) return b + "_" + i;
        }

        /// <summary>
        /// Each character that a symbol name may not hold (those of kBadLayerChars and control
        /// characters) becomes '_'; the ends are trimmed and the name is cut to 255 characters.
        /// </summary>
        static string CleanSymbolName(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            StringBuilder sb = new StringBuilder(s.Length);
            foreach (char ch in s) sb.Append(ch < 0x20 || Array.IndexOf(kBadLayerChars, ch) >= 0 ? '_' : ch);
            string r = sb.ToString().Trim();
            return r.Length > 255 ? r.Substring(0, 255) : r;
        }

        /// <summary>
        /// Gives the reference an attribute for each non-constant attribute definition of its
        /// block, placed by the reference's transform, with the value from values when its tag is
        /// there and the definition's default otherwise. With onlyMissing, tags the reference
        /// already has are skipped. Returns the number added.
        /// </summary>
        static int AttachAttribs(Transaction tr, BlockReference br, Dictionary<string, string> values, bool onlyMissing)
        {
            Dictionary<string, bool> have = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            if (onlyMissing)
                foreach (ObjectId aid in br.AttributeCollection)
                {
                    AttributeReference a = tr.GetObject(aid, OpenMode.ForRead) as AttributeReference;
                    if (a != null) have[a.Tag] = true;
                }
            BlockTableRecord def = (BlockTableRecord)tr.GetObject(br.BlockTableRecord, OpenMode.ForRead);
            int n = 0;
            foreach (ObjectId id in def)
            {
                AttributeDefinition ad = tr.GetObject(id, OpenMode.ForRead) as AttributeDefinition;
                if (ad == null || ad.Constant || have.ContainsKey(ad.Tag)) continue;
                AttributeReference ar = new AttributeReference();
                ar.SetAttributeFromBlock(ad, br.BlockTransform);
                string v;
                if (values != null && values.TryGetValue(ad.Tag, out v)) ar.TextString = v;
                br.AttributeCollection.AppendAttribute(ar);
                tr.AddNewlyCreatedDBObject(ar, true);
                have[ad.Tag] = true;
                n++;
            }
            return n;
        }

        /// <summary>A new, empty block definition with its origin at the given point.</summary>
        static ObjectId NewBlockDef(Transaction tr, Database db, string name, Point3d origin)
        {
            BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForWrite);
            BlockTableRecord btr = new BlockTableRecord();
            btr.Name = name;
            btr.Origin = origin;
            ObjectId id = bt.Add(btr);
            tr.AddNewlyCreatedDBObject(btr, true);
            return id;
        }
    }
}
