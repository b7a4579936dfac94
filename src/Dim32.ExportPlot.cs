/*
 * Copies picked objects out to a new DWG or DXF file, brings a DWG or DXF file in as a block
 * reference, stretches objects by separate X and Y factors about a base point, and prints or sets
 * up sheets. Each entry point reads a request structure from an unmanaged pointer and rejects it
 * when its size field is smaller than the managed layout expects. It turns handle strings into
 * object ids and reports back through caller-supplied text buffers. Every entry point returns 1 on
 * success and 0 on failure, and catches all exceptions so none reach the caller. PickMedia,
 * NextStdScale and Printable serve only PlotJob; CurrentLayoutId serves ListPlotNames too.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.PlottingServices;
using Autodesk.AutoCAD.Runtime;

namespace Acute.Panel
{
    internal static partial class Dim32
    {
        // ---- wblock + 文件插入 ----

        // flags：bit0 写 DXF（否则存 .dwg）；bit1 把副本里的参照炸开。
        private static int ExportFile(IntPtr ctx, IntPtr ePtr, IntPtr why, int whyCap)
        {
            // The reason buffer is cleared first, so a failure path that writes no message still
            // leaves an empty string rather than stale text.
            PutStr(why, whyCap, "");
            try
            {
                if (ePtr == IntPtr.Zero) return 0;
                AcFileExport rq = (AcFileExport)Marshal.PtrToStructure(ePtr, typeof(AcFileExport));
                // A request shorter than this structure is rejected, and so is an empty handle
                // list; both fail without a message.
                if (rq.size < (uint)Marshal.SizeOf(typeof(AcFileExport)) || rq.nHandles <= 0) return 0;
                string path = Str(rq.path);
                if (path.Length == 0) { PutStr(why, whyCap, "参数不对"); return 0; }

                ObjectIdCollection ids = new ObjectIdCollection();
                // Handles that no longer resolve are dropped quietly; the export fails only when
                // none of them resolve.
                foreach (string h in ReadHandles(rq.handles, rq.nHandles))
                {
                    ObjectId id;
                    if (IdOf(h, out id)) ids.Add(id);
                }
                if (ids.Count == 0) { PutStr(why, whyCap, "对象找不到了"); return 0; }
                // Wblock copies just the resolved objects into a new database whose base point is
                // the requested point with Z forced to 0; the using block disposes that copy once
                // it is written.
                using (Database wbDb = Host2008.WriteDb().Wblock(ids, new Point3d(rq.basePt.x, rq.basePt.y, 0.0)))
                {
                    // Exploding happens in the copy only, so references in the current drawing
                    // stay intact, and it runs before writing so the saved file holds the exploded
                    // objects.
                    if ((rq.flags & kAcFeExplode) != 0) ExplodeAllRefs(wbDb);
                    // DXF and DWG output are both written with the same DwgVersion value.
                    if ((rq.flags & kAcFeDxf) != 0) wbDb.DxfOut(path, 16, DwgVersion.AC1027);
                    else wbDb.SaveAs(path, DwgVersion.AC1027);
                }
                return 1;
            }
            catch (System.Exception e) { PutStr(why, whyCap, "写文件失败（" + e.Message + "，多半是文件被占用或没有写权限）"); return 0; }
        }

        // 把 .dwg／.dxf 读成块定义，插一个参照进当前空间；回传块名和参照句柄。
        private static int InsertFile(IntPtr ctx, IntPtr fPtr, IntPtr nameOut, int nameCap, IntPtr refOut, int refCap)
        {
            // Both out buffers are cleared up front, so any failure returns 0 with an empty name
            // and an empty handle.
            PutStr(nameOut, nameCap, "");
            PutStr(refOut, refCap, "");
            try
            {
                if (fPtr == IntPtr.Zero) return 0;
                AcFileInsert rq = (AcFileInsert)Marshal.PtrToStructure(fPtr, typeof(AcFileInsert));
                if (rq.size < (uint)Marshal.SizeOf(typeof(AcFileInsert))) return 0;
                string path = Str(rq.path);
                if (path.Length == 0) return 0;

                string layer = Str(rq.layer);
                // The layer is prepared only when one was requested; otherwise the reference keeps
                // the default layer of a new entity.
                if (layer.Length > 0) EnsureLayer(layer, 7);
                Database db = Host2008.WriteDb();
                string realName;
                ObjectId btrId;
                // The source database is built with no default drawing content and no document,
                // and it is disposed as soon as its contents have been copied in.
                using (Database src = new Database(false, true))
                {
                    // The format is chosen only by a case-insensitive .dxf extension; any other
                    // path is read as DWG, and other processes may still read the file meanwhile.
                    if (path.EndsWith(".dxf", StringComparison.OrdinalIgnoreCase)) src.DxfIn(path, null);
                    else src.ReadDwgFile(path, System.IO.FileShare.Read, true, "");
                    using (Transaction tr = db.TransactionManager.StartTransaction())
                    {
                        // The name is fixed in its own short transaction, committed before Insert
                        // adds the block definition under it; a requested name already in use is
                        // replaced by whatever UniqueBlockName returns.
                        realName = UniqueBlockName(tr, db, CleanSymbolName(Str(rq.name)));
                        tr.Commit();
                    }
                    btrId = db.Insert(realName, src, true);
                }
                // A null id means no block definition was created, so no reference is placed.
                if (btrId.IsNull) return 0;
                string outRef = "";
                bool okRef = Host2008.WithTx<bool>(delegate(Transaction tr)
                {
                    BlockTableRecord space = Space(tr, OpenMode.ForWrite);
                    BlockReference br = new BlockReference(new Point3d(rq.at.x, rq.at.y, 0.0), btrId);
                    br.Rotation = rq.rotation;
                    // A zero or negative scale falls back to 1, and the same factor goes on all
                    // three axes.
                    double s = rq.scale > 0 ? rq.scale : 1.0;
                    br.ScaleFactors = new Scale3d(s, s, s);
                    // A layer that cannot be assigned is ignored rather than failing the insert.
                    if (layer.Length > 0) { try { br.Layer = layer; } catch { } }
                    ObjectId bid = space.AppendEntity(br);
                    tr.AddNewlyCreatedDBObject(br, true);
                    // Attributes are attached only after the reference has been appended to the
                    // space and registered with the transaction.
                    AttachAttribs(tr, br, null, false);
                    // The handle text is captured inside the transaction but copied to the caller
                    // only after WithTx reports success.
                    outRef = bid.Handle.ToString();
                    return true;
                });
                if (!okRef) return 0;
                PutStr(nameOut, nameCap, realName);
                PutStr(refOut, refCap, outRef);
                return 1;
            }
            catch { return 0; }
        }

        // sx, sy = X／Y 缩放系数；basePtr = 基点。返回缩好的条数（0 = 没缩成）。
        private static int ScaleXY(IntPtr ctx, IntPtr handlesPtr, int n, IntPtr basePtr, Double sx, Double sy)
        {
            string[] hs;
            AcPt basePt;
            try
            {
                // Written as !(x > 0) so that NaN factors are rejected along with zero and
                // negative ones.
                if (n <= 0 || !(sx > 0) || !(sy > 0)) return 0;
                hs = ReadHandles(handlesPtr, n);
                basePt = Pt(basePtr);
                return Host2008.WithTx<int>(delegate(Transaction tr)
                {
                    Database db = Host2008.WriteDb();
                    List<ObjectId> ids = new List<ObjectId>();
                    // allBr stays true only while every kept entity is a plain, unrotated block
                    // reference; a multiple-insert or rotated reference counts as another kind of
                    // object and sends the whole set down the explode path.
                    bool allBr = true;
                    foreach (string h in hs)
                    {
                        ObjectId id;
                        if (!IdOf(h, out id)) continue;   // 找不到的跳过，不拦整趟
                        Entity en = tr.GetObject(id, OpenMode.ForRead) as Entity;
                        if (en == null) continue;
                        if (OnLockedLayer(tr, en)) continue;   // 锁定图层上的跳过
                        ids.Add(id);
                        if (!(en is BlockReference) || (en is MInsertBlock) || ((BlockReference)en).Rotation != 0) allBr = false;
                    }
                    // When every handle was skipped, nothing is changed and 0 comes back.
                    if (ids.Count == 0) return 0;

                    int qty = 0;
                    // 全是块参照：直接改各参照的 X/Y 缩放系数，插入点按基点缩放。
                    if (allBr)
                    {
                        foreach (ObjectId id in ids)
                        {
                            BlockReference br = (BlockReference)tr.GetObject(id, OpenMode.ForWrite);
                            Scale3d sc = br.ScaleFactors;
                            // Existing factors are multiplied, not replaced: factors (2, 2, 2)
                            // with sx 1.5 and sy 0.5 become (3, 1, 2), with Z left alone, and the
                            // insertion point moves as x' = bx + (x - bx)·sx, y likewise. A
                            // reference that rejects its new factors stays unchanged and is not
                            // counted.
                            Point3d at = br.Position;
                            try { br.ScaleFactors = new Scale3d(sc.X * sx, sc.Y * sy, sc.Z); br.Position = new Point3d(basePt.x + (at.X - basePt.x) * sx, basePt.y + (at.Y - basePt.y) * sy, at.Z); qty++; } catch { }
                        }
                        return qty;
                    }

                    // 混有别的图元：克隆进临时块定义 → 按 X/Y 缩放插入 → 炸开 → 删掉插入、定义和原图元。
                    Point3d pt = new Point3d(basePt.x, basePt.y, 0.0);
                    // The temporary definition has its origin at the base point, so inserting it
                    // there with factors (sx, sy, 1) scales the copies about the base point.
                    ObjectId def = NewBlockDef(tr, db, UniqueBlockName(tr, db, "__ACUTE_XY_TMP"), pt);
                    ObjectIdCollection src = new ObjectIdCollection();
                    foreach (ObjectId id in ids) src.Add(id);
                    IdMapping map = new IdMapping();
                    // The clones go into the temporary definition, and the originals stay in place
                    // until the explode succeeds.
                    db.DeepCloneObjects(src, def, map, false);

                    BlockTableRecord spc = Space(tr, OpenMode.ForWrite);
                    BlockReference insert = new BlockReference(pt, def);
                    insert.ScaleFactors = new Scale3d(sx, sy, 1.0);
                    spc.AppendEntity(insert);
                    tr.AddNewlyCreatedDBObject(insert, true);

                    DBObjectCollection subs = new DBObjectCollection();
                    bool exploded = false;
                    // If exploding throws, exploded stays false and the code below falls back to
                    // transforming the originals.
                    try { insert.Explode(subs); exploded = true; }
                    catch { }
                    if (exploded)
                    {
                        foreach (DBObject o in subs)
                        {
                            Entity part = o as Entity;
                            // Pieces that are not entities cannot be added to the space, so they
                            // are disposed instead.
                            if (part == null) { o.Dispose(); continue; }
                            spc.AppendEntity(part);
                            tr.AddNewlyCreatedDBObject(part, true);
                        }
                    }
                    // The insert and the temporary definition are erased on both paths, so neither
                    // outlives this call.
                    insert.Erase();
                    tr.GetObject(def, OpenMode.ForWrite).Erase();
                    if (exploded)
                    {
                        // The count is of originals erased, one per kept id, not of exploded
                        // pieces.
                        foreach (ObjectId id in ids) { tr.GetObject(id, OpenMode.ForWrite).Erase(); qty++; }
                        return qty;
                    }

                    // 炸不开：对原图元按基点做 X/Y 缩放变换。
                    Matrix3d T = new Matrix3d(new double[] {
                        sx, 0, 0, pt.X - sx * pt.X,
                        0, sy, 0, pt.Y - sy * pt.Y,
                        0, 0, 1, 0,
                        0, 0, 0, 1 });
                    // The matrix keeps the base point fixed, since x' = sx·x + (px − sx·px). With
                    // a base x of 10 and sx 2, x 10 stays 10 and x 15 becomes 20. Y works the same
                    // way with sy, and Z is untouched.
                    foreach (ObjectId id in ids)
                    {
                        Entity part = (Entity)tr.GetObject(id, OpenMode.ForWrite);
                        // An entity that refuses this non-uniform transform is skipped and not
                        // counted.
                        try { part.TransformBy(T); qty++; } catch { }
                    }
                    return qty;
                });
            }
            catch { return 0; }
        }

        // 纸名匹配：先全名相同；否则找整词包含的，按 FULL BLEED／ISO 加分、EXPAND 减分挑最高的。
        private static string PickMedia(PlotSettingsValidator pv, PlotSettings ps, string hint)
        {
            // PlotJob refreshes the lists after changing the device, so this list belongs to the
            // chosen device.
            System.Collections.Specialized.StringCollection names = pv.GetCanonicalMediaNameList(ps);
            string want = hint.ToUpperInvariant();
            foreach (string nm in names)
            {
                // An exact case-insensitive match wins outright, before any scoring.
                if (nm != null && nm.ToUpperInvariant() == want) return nm;
            }
            string best = "";
            int bestScore = -1000;
            foreach (string nm in names)
            {
                // An empty hint matches nothing in the scoring pass, so the result is an empty
                // string.
                if (nm == null || want.Length == 0) continue;
                string up = nm.ToUpperInvariant();
                bool whole = false;
                int at = up.IndexOf(want);
                // Each occurrence is tried until one is bounded by non-alphanumerics on both
                // sides. Hint A4 matches inside ISO_A4_(...) but not inside ISO_A40_(...), because
                // the following 0 is a digit.
                while (at >= 0 && !whole)
                {
                    bool leftOk = at == 0 || !char.IsLetterOrDigit(up[at - 1]);
                    bool rightOk = at + want.Length >= up.Length || !char.IsLetterOrDigit(up[at + want.Length]);
                    whole = leftOk && rightOk;
                    at = up.IndexOf(want, at + 1);
                }
                if (!whole) continue;
                int score = 0;
                // For hint A4, ISO_FULL_BLEED_A4_(297.00_x_210.00_MM) scores 2 + 1 = 3 and
                // ISO_expand_A4_(...) scores −1 + 1 = 0, so the first name is picked.
                if (up.IndexOf("FULL_BLEED") >= 0 || up.IndexOf("FULL BLEED") >= 0) score += 2;
                if (up.IndexOf("EXPAND") >= 0) score--;
                if (up.IndexOf("ISO") >= 0) score++;
                // The strict comparison keeps the earliest name among equal scores, and the −1000
                // start lets any whole-word match win even with a negative score.
                if (score > bestScore) { bestScore = score; best = nm; }
            }
            return best;
        }

        // 不小于需要的最近一档标准比例；超出表时取整。
        private static double NextStdScale(double need)
        {
            // kStdScales is walked in table order, and the first entry reaching need is returned.
            foreach (double s in kStdScales)
            {
                // The tiny factor absorbs rounding, so a need of 50.00000001 still accepts an
                // entry of 50.
                if (s >= need * 0.999999999) return s;
            }
            // Past the end of the table the need is rounded up, so 1234.2 gives 1235.
            return Math.Ceiling(need);
        }

        // 可打印区域（扣页边距），按旋转方向交换宽高。
        private static void Printable(PlotSettings ps, PlotRotation rot, out double w, out double h)
        {
            Point2d size = ps.PlotPaperSize;
            Extents2d margins = ps.PlotPaperMargins;
            // Paper 297 × 210 with 5 mm margins on every side gives 287 × 200; rotated by 90° the
            // result is w 200 and h 287.
            double pw = size.X - margins.MinPoint.X - margins.MaxPoint.X;
            double ph = size.Y - margins.MinPoint.Y - margins.MaxPoint.Y;
            // Margins that leave nothing printable are ignored, and the full sheet size is used
            // instead.
            if (pw <= 0 || ph <= 0) { pw = size.X; ph = size.Y; }
            if (rot == PlotRotation.Degrees090 || rot == PlotRotation.Degrees270)
            {
                double tmp = pw;
                pw = ph;
                ph = tmp;
            }
            w = pw;
            h = ph;
        }

        /// <summary>
        /// Returns the layout owned by the current space's block table record, so model space
        /// yields the model layout.
        /// </summary>
        private static ObjectId CurrentLayoutId(Transaction tr, Database db)
        {
            return ((BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForRead)).LayoutId;
        }

        // kind：0 按图框出图；1 出命名布局；2 新建布局（成功时 msg 回传布局名）。
        // scaleMode：0 适合图纸；1 自定义；2 标准比例（≥需要的最近一档）。
        private static int PlotJob(IntPtr ctx, IntPtr jPtr, IntPtr msg, int msgCap)
        {
            PutStr(msg, msgCap, "");
            PlotSettings modified = null;   // 用完 Dispose
            string origCur = null;          // 切过布局时，出完切回去
            try
            {
                if (jPtr == IntPtr.Zero) { PutStr(msg, msgCap, "参数不对"); return 0; }
                AcPlotJob rq = (AcPlotJob)Marshal.PtrToStructure(jPtr, typeof(AcPlotJob));
                // Requests shorter than the offset of styleSheet are rejected. Requests that reach
                // that offset but are shorter than the full structure are accepted, and their
                // style sheet and lineweight fields are ignored.
                int styleSheetOff = Marshal.OffsetOf(typeof(AcPlotJob), "styleSheet").ToInt32();
                if (rq.size < (uint)styleSheetOff) { PutStr(msg, msgCap, "参数不对"); return 0; }

                // 老调用方的结构体没有打印样式表和线宽字段。
                bool newer = rq.size >= (uint)Marshal.SizeOf(typeof(AcPlotJob));
                string layout = Str(rq.layout);
                string pageSetup = Str(rq.pageSetup);
                string device = Str(rq.device);
                string paper = Str(rq.paper);
                string toFile = Str(rq.toFile);

                Database db = Host2008.WriteDb();
                PlotSettingsValidator pv = PlotSettingsValidator.Current;
                LayoutManager lm = LayoutManager.Current;
                if (pv == null || lm == null) { PutStr(msg, msgCap, "AutoCAD 的出图组件不可用"); return 0; }

                ObjectId layoutId = ObjectId.Null;
                Double minx, miny, maxx, maxy;
                PlotRotation rot;
                double paperW, paperH;
                PlotInfo pinfo;
                PlotInfoValidator vv;

                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    if (rq.kind == kAcPjLayout)
                    {
                        try { layoutId = lm.GetLayoutId(layout); }
                        catch { layoutId = ObjectId.Null; }
                    }
                    else
                    {
                        // Window and new-layout jobs start from the layout of the current space.
                        layoutId = CurrentLayoutId(tr, db);
                    }
                    if (layoutId.IsNull)
                    {
                        tr.Commit();
                        PutStr(msg, msgCap, rq.kind == kAcPjLayout ? ("找不到布局「" + layout + "」") : "找不到当前空间的布局");
                        return 0;
                    }
                    Layout lay = (Layout)tr.GetObject(layoutId, OpenMode.ForRead);

                    // 基础设置：布局原有设置；命名页面设置覆盖进来。
                    modified = new PlotSettings(lay.ModelType);
                    // Layout settings are copied first and a named page setup is copied over them,
                    // so the page setup wins wherever both set a value.
                    modified.CopyFrom(lay);
                    if (pageSetup.Length > 0)
                    {
                        DBDictionary dict = (DBDictionary)tr.GetObject(db.PlotSettingsDictionaryId, OpenMode.ForRead);
                        // A page setup name missing from the dictionary fails the job rather than
                        // falling back to the layout's own settings.
                        PlotSettings ps = dict.Contains(pageSetup) ? tr.GetObject(dict.GetAt(pageSetup), OpenMode.ForRead) as PlotSettings : null;
                        if (ps == null) { tr.Commit(); PutStr(msg, msgCap, "找不到页面设置「" + pageSetup + "」"); return 0; }
                        modified.CopyFrom(ps);
                    }
                    tr.Commit();   // 只读事务
                }

                // 设备：先带原纸名设，不行再不指定纸名。
                pv.RefreshLists(modified);
                // Lists are refreshed before the device change so the validator works from the
                // current device's options.
                if (device.Length > 0)
                {
                    string canon = modified.CanonicalMediaName;
                    bool done = false;
                    if (!string.IsNullOrEmpty(canon))
                    {
                        try { pv.SetPlotConfigurationName(modified, device, canon); done = true; }
                        catch { }
                    }
                    if (!done)
                    {
                        try { pv.SetPlotConfigurationName(modified, device, null); done = true; }
                        catch { }
                    }
                    if (!done) { PutStr(msg, msgCap, "打印设备「" + device + "」用不了"); return 0; }
                    // Refreshing again after the device change makes PickMedia read the new
                    // device's paper list.
                    pv.RefreshLists(modified);
                }
                // 纸张。
                if (paper.Length > 0)
                {
                    string match = PickMedia(pv, modified, paper);
                    bool done = false;
                    if (match.Length > 0)
                    {
                        try { pv.SetCanonicalMediaName(modified, match); done = true; }
                        catch { }
                    }
                    // A paper hint with no usable match fails the whole job; with no hint, the
                    // paper left by the device setting is kept.
                    if (!done) { PutStr(msg, msgCap, "这台打印设备没有「" + paper + "」纸"); return 0; }
                }
                // Millimetres are set here so that Printable and every scale below work in drawing
                // units per paper millimetre.
                pv.SetPlotPaperUnits(modified, PlotPaperUnit.Millimeters);
                // 打印样式表：没找到 .ctb 就换 .stb；都不行就留原样。
                if (newer)
                {
                    string sheet = Str(rq.styleSheet);
                    if (sheet.Length > 0)
                    {
                        bool setIt = false;
                        try { pv.SetCurrentStyleSheet(modified, sheet); setIt = true; }
                        catch { }
                        // Only a .ctb name gets the .stb retry; any other name that fails leaves
                        // the previous sheet and the style-plotting flag unchanged.
                        if (!setIt && sheet.EndsWith(".ctb", StringComparison.OrdinalIgnoreCase))
                        {
                            try { pv.SetCurrentStyleSheet(modified, sheet.Substring(0, sheet.Length - 4) + ".stb"); setIt = true; }
                            catch { }
                        }
                        if (setIt) { try { modified.PlotPlotStyles = true; } catch { } }
                    }
                    if (rq.lineweights >= 0)
                    {
                        // lineweights has three states: a negative value leaves the setting alone,
                        // 0 turns lineweight printing off, and any other value turns it on.
                        try { modified.PrintLineweights = (rq.lineweights != 0); } catch { }
                    }
                }
                // 框选。
                minx = rq.window.minx; miny = rq.window.miny; maxx = rq.window.maxx; maxy = rq.window.maxy;
                double shotW = maxx - minx, shotH = maxy - miny;
                // Named-layout jobs need no frame, so the size check is skipped for them.
                if (rq.kind != kAcPjLayout)
                {
                    if (!(shotW > 0) || !(shotH > 0)) { PutStr(msg, msgCap, "图框大小不对"); return 0; }
                }

                // 自动方向：纸的长边跟框的长边一致就横出，否则转 90°。
                rot = modified.PlotRotation;
                if (rq.autoRotate != 0 && rq.kind != kAcPjLayout)
                {
                    double lw, lh;
                    Printable(modified, PlotRotation.Degrees000, out lw, out lh);
                    // Matching orientations keep 0°. Printable 287 × 200 with a 100 × 50 frame
                    // gives true == true, so 0°, while a 50 × 100 frame gives true == false, so
                    // 90°. Equal sides count as landscape.
                    rot = (lw >= lh) == (shotW >= shotH) ? PlotRotation.Degrees000 : PlotRotation.Degrees090;
                    pv.SetPlotRotation(modified, rot);
                }

                // The printable size is measured in the final rotation, so paperW pairs with the
                // frame width.
                Printable(modified, rot, out paperW, out paperH);
                if (rq.kind != kAcPjLayout)
                {
                    if (!(paperW > 0) || !(paperH > 0)) { PutStr(msg, msgCap, "纸张大小是 0（打印设备是「无」？先在页面设置里选一台打印设备）"); return 0; }
                }
                double scale = 1.0;
                if (rq.kind != kAcPjLayout)
                {
                    // need is the drawing units per paper millimetre that make the frame fit both
                    // ways: a 5740 × 4200 frame on 287 × 200 gives max(20, 21) = 21.
                    double need = Math.Max(shotW / paperW, shotH / paperH);
                    // Custom mode with a non-positive scale falls through to the fit value.
                    if (rq.scaleMode == kAcPsFixed && rq.scale > 0) scale = rq.scale;
                    else if (rq.scaleMode == kAcPsAutoStd) scale = NextStdScale(need);
                    else scale = need;
                }

                // 新建布局：名字撞了就加 _2、_3……；建好后放一个看向图框的视口。
                if (rq.kind == kAcPjMakeLayout)
                {
                    string baseName = layout.Length > 0 ? layout : "布局";
                    string name = baseName;
                    using (Transaction tr = db.TransactionManager.StartTransaction())
                    {
                        DBDictionary dict = (DBDictionary)tr.GetObject(db.LayoutDictionaryId, OpenMode.ForRead);
                        // Suffixes run from _2 up to below 100000, stopping at the first free
                        // name.
                        for (int k = 2; dict.Contains(name) && k < 100000; k++) name = baseName + "_" + k;
                        tr.Commit();
                    }
                    ObjectId nid;
                    try { nid = lm.CreateLayout(name); }
                    catch { PutStr(msg, msgCap, "布局建不出来（名字不合法？）"); return 0; }

                    // Device, paper and style sheet are carried over by name because modified is
                    // never attached to the new layout.
                    string devName = modified.PlotConfigurationName;
                    string medName = modified.CanonicalMediaName;
                    string curSheet = modified.CurrentStyleSheet;
                    using (Transaction tr = db.TransactionManager.StartTransaction())
                    {
                        Layout newLayout = (Layout)tr.GetObject(nid, OpenMode.ForWrite);
                        try
                        {
                            // Initialize is looked up by reflection and called only when the
                            // running API has a parameterless form; any failure is ignored.
                            System.Reflection.MethodInfo init = typeof(Layout).GetMethod("Initialize", Type.EmptyTypes);
                            if (init != null) init.Invoke(newLayout, null);
                        }
                        catch { }
                        pv.RefreshLists(newLayout);
                        if (!string.IsNullOrEmpty(devName))
                        {
                            try { pv.SetPlotConfigurationName(newLayout, devName, string.IsNullOrEmpty(medName) ? null : medName); }
                            catch { }
                        }
                        if (!string.IsNullOrEmpty(curSheet))
                        {
                            try { pv.SetCurrentStyleSheet(newLayout, curSheet); }
                            catch { }
                        }
                        pv.SetPlotPaperUnits(newLayout, PlotPaperUnit.Millimeters);
                        pv.SetPlotType(newLayout, PlotType.Layout);
                        pv.SetUseStandardScale(newLayout, true);
                        pv.SetStdScaleType(newLayout, StdScaleType.StdScale1To1);
                        pv.SetPlotRotation(newLayout, rot);

                        double P, Q;
                        Printable(newLayout, rot, out P, out Q);
                        // A zero printable size on the new layout falls back to the size measured
                        // on the modified settings.
                        if (!(P > 0) || !(Q > 0)) { P = paperW; Q = paperH; }

                        BlockTableRecord btr = (BlockTableRecord)tr.GetObject(newLayout.BlockTableRecordId, OpenMode.ForWrite);
                        // In fit mode the viewport scale is recomputed against this layout's
                        // printable size; the other modes reuse the scale worked out above.
                        double s = rq.scaleMode == kAcPsFit ? Math.Max(shotW / P, shotH / Q) : scale;
                        Viewport vp = new Viewport();
                        // The viewport fills the printable size, measured from the layout origin.
                        vp.CenterPoint = new Point3d(P / 2, Q / 2, 0);
                        vp.Width = P; vp.Height = Q;
                        btr.AppendEntity(vp);
                        tr.AddNewlyCreatedDBObject(vp, true);
                        // The view centre is the frame centre, and ViewHeight Q × s gives s
                        // drawing units per paper millimetre, so s 21 and Q 200 show 4200 units of
                        // height.
                        vp.ViewCenter = new Point2d((rq.window.minx + rq.window.maxx) / 2, (rq.window.miny + rq.window.maxy) / 2);
                        vp.ViewHeight = Q * s;
                        try { vp.On = true; } catch { }

                        tr.Commit();
                    }
                    // On success msg carries the final layout name, which may include a suffix;
                    // the new layout is not plotted.
                    PutStr(msg, msgCap, name);
                    return 1;
                }

                // 按图框出图：窗口区域 + 比例。
                if (rq.kind == kAcPjWindow)
                {
                    pv.SetPlotWindowArea(modified, new Extents2d(new Point2d(minx, miny), new Point2d(maxx, maxy)));
                    pv.SetPlotType(modified, PlotType.Window);
                    if (rq.scaleMode == kAcPsFit)
                    {
                        pv.SetUseStandardScale(modified, true);
                        pv.SetStdScaleType(modified, StdScaleType.ScaleToFit);
                    }
                    else
                    {
                        pv.SetUseStandardScale(modified, false);
                        // CustomScale(1, scale) maps 1 paper millimetre to scale drawing units,
                        // for example 1 to 21.
                        pv.SetCustomPrintScale(modified, new CustomScale(1.0, scale));
                    }
                    pv.SetPlotCentered(modified, rq.center != 0);
                }

                // This is checked before any layout switch, so a busy plotter leaves the current
                // layout untouched.
                if (Autodesk.AutoCAD.PlottingServices.PlotFactory.ProcessPlotState != ProcessPlotState.NotPlotting)
                {
                    PutStr(msg, msgCap, "AutoCAD 正在出别的图");
                    return 0;
                }
                if (rq.kind == kAcPjLayout)
                {
                    // 出命名布局要先切到它，出完在 finally 里切回去。
                    string cur = lm.CurrentLayout;
                    // The switch is skipped when the name already matches case-insensitively.
                    // origCur is set only after a successful switch, so the outer finally restores
                    // only a layout that was actually changed.
                    if (!string.Equals(cur, layout, StringComparison.OrdinalIgnoreCase))
                    {
                        try { lm.CurrentLayout = layout; origCur = cur; }
                        catch { PutStr(msg, msgCap, "切不到布局「" + layout + "」"); return 0; }
                    }
                }

                pinfo = new PlotInfo();
                pinfo.Layout = layoutId;
                pinfo.OverrideSettings = modified;

                vv = new PlotInfoValidator();
                vv.MediaMatchingPolicy = MatchingPolicy.MatchEnabled;
                // A validation failure stops the job before any plot engine is created.
                try { vv.Validate(pinfo); }
                catch (System.Exception e) { PutStr(msg, msgCap, "打印设置校验不过（设备 / 纸张 / 比例对不上；" + e.Message + "）"); return 0; }

                // 前台出图：临时把 BACKGROUNDPLOT 设成 0，出完恢复原值。
                object prevBgp = null;
                // The previous value is restored in finally only when it could be read; a failed
                // read leaves the forced 0 in place.
                try { prevBgp = Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("BACKGROUNDPLOT"); }
                catch { prevBgp = null; }
                try { Autodesk.AutoCAD.ApplicationServices.Core.Application.SetSystemVariable("BACKGROUNDPLOT", (short)0); } catch { }
                string plotErr = null;
                try
                {
                    // The engine calls nest in strict order (plot, document, page, graphics) and
                    // close in reverse; true in BeginPage marks this as the last page.
                    using (PlotEngine engine = Autodesk.AutoCAD.PlottingServices.PlotFactory.CreatePublishEngine())
                    {
                        string logName = db.Filename;
                        // An unsaved drawing has an empty filename, so a fixed job name is used
                        // instead.
                        if (string.IsNullOrEmpty(logName)) logName = "Acute";
                        PlotPageInfo pageInfo = new PlotPageInfo();
                        engine.BeginPlot(null, null);
                        // A copy count below 1 becomes 1, and a non-empty toFile both turns on
                        // plot-to-file and names the output.
                        engine.BeginDocument(pinfo, logName, null, rq.copies > 0 ? rq.copies : 1, toFile.Length > 0, toFile);
                        engine.BeginPage(pageInfo, pinfo, true, null);
                        engine.BeginGenerateGraphics(null);
                        engine.EndGenerateGraphics(null);
                        engine.EndPage(null);
                        engine.EndDocument(null);
                        engine.EndPlot(null);
                    }
                }
                catch (System.Exception e) { plotErr = e.Message; }
                finally
                {
                    if (prevBgp != null)
                    {
                        try { Autodesk.AutoCAD.ApplicationServices.Core.Application.SetSystemVariable("BACKGROUNDPLOT", prevBgp); }
                        catch { }
                    }
                }
                if (plotErr != null) { PutStr(msg, msgCap, "出图失败（" + plotErr + "，打印机没响应或文件被占用）"); return 0; }
                return 1;
            }
            catch (System.Exception e) { PutStr(msg, msgCap, "出图失败（" + e.Message + "）"); return 0; }
            finally
            {
                // The outer finally runs on every return once the try has started. It disposes the
                // working settings and switches back to the original layout even when the plot
                // failed.
                if (modified != null) modified.Dispose();
                if (origCur != null) { try { LayoutManager.Current.CurrentLayout = origCur; } catch { } }
            }
        }
    }

}
