/*
 * Serves a native caller through a table of host callbacks, and every call here reports failure by
 * returning 0 rather than throwing. Fill puts each managed function into that table. ListPlotNames
 * reads page setups, layouts or plot devices and passes the names to a sink the caller supplies.
 * RegionOutline clones the chosen curves, cuts them where they cross, builds regions, unites them
 * and streams the boundary segments back. OpenDrawing and CloseDrawing share static state (the
 * home document, the opened document, whether this code opened it, and a document lock), so each
 * OpenDrawing must be followed by CloseDrawing, which undoes the switch.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Acute.Panel
{
    internal static partial class Dim32
    {
        /// <summary>
        /// Keys compare ordinally and ignore case, so layer names that differ only in case map to
        /// the same entry.
        /// </summary>
        private static readonly Dictionary<string, bool> s_layerDone = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        private static readonly char[] kBadLayerChars = { '<', '>', '/', '\\', '"', ':', ';', '?', '*', '|', ',', '=', '`' };

        /// <summary>
        /// Selector values are 0 for page setups matching the current tab's kind, 1 for paper-space
        /// layouts in tab order and 2 for plot devices. Any other value yields an empty list. The
        /// names go to the sink and the count is returned, with 0 also meaning that the sink was
        /// missing or an exception occurred.
        /// </summary>
        private static int ListPlotNames(IntPtr ctx, int what, IntPtr sinkPtr)
        {
            IntPtr outSelf; FnAddHandle add;
            try
            {
                // HandleAdder resolves the sink pointer into a callback plus the sink value that
                // ReportHandles later passes back with the names.
                add = HandleAdder(sinkPtr, out outSelf);
                if (add == null) return 0;
                List<string> names = new List<string>();
                if (what == kAcPnDevices)
                {
                    // Device names come from the process-wide validator rather than the drawing,
                    // so this branch opens no transaction. Empty entries are dropped.
                    foreach (string n in PlotSettingsValidator.Current.GetPlotDeviceList())
                        if (!string.IsNullOrEmpty(n)) names.Add(n);
                }
                else
                {
                    Database db = Host2008.WriteDb();
                    using (Transaction tr = db.TransactionManager.StartTransaction())
                    {
                        if (what == kAcPnPageSetups)
                        {
                            // 只留和当前选项卡同一类（模型/布局）的；读不到当前选项卡就两类都给
                            bool wantModel = true;
                            // wantModel starts as true, so if the current layout cannot be read,
                            // the filter keeps model-type setups.
                            try { wantModel = ((Layout)tr.GetObject(CurrentLayoutId(tr, db), OpenMode.ForRead)).ModelType; }
                            catch { }
                            DBDictionary psd = (DBDictionary)tr.GetObject(db.PlotSettingsDictionaryId, OpenMode.ForRead);
                            foreach (DBDictionaryEntry de in psd)
                            {
                                PlotSettings ps = tr.GetObject(de.Value, OpenMode.ForRead) as PlotSettings;
                                if (ps != null && ps.ModelType == wantModel) names.Add(de.Key);
                            }
                        }
                        else if (what == kAcPnLayouts)
                        {
                            DBDictionary ld = (DBDictionary)tr.GetObject(db.LayoutDictionaryId, OpenMode.ForRead);
                            List<KeyValuePair<int, string>> lays = new List<KeyValuePair<int, string>>();
                            foreach (DBDictionaryEntry le in ld)
                            {
                                Layout l = tr.GetObject(le.Value, OpenMode.ForRead) as Layout;
                                // Model space is skipped, and each layout is paired with its tab
                                // order so the names can be sorted by tab order rather than by
                                // dictionary order.
                                if (l != null && !l.ModelType) lays.Add(new KeyValuePair<int, string>(l.TabOrder, le.Key));
                            }
                            // Sorts by tab order, and breaks ties with an ordinal name comparison
                            // so the result is stable. For example, (2,"B"), (1,"Z") and (2,"A")
                            // come out as Z, A, B.
                            lays.Sort(delegate(KeyValuePair<int, string> a, KeyValuePair<int, string> b)
                            {
                                int c = a.Key.CompareTo(b.Key);
                                return c != 0 ? c : string.CompareOrdinal(a.Value, b.Value);
                            });
                            foreach (KeyValuePair<int, string> p2 in lays) names.Add(p2.Value);
                        }
                        // The transaction only reads, and committing it ends it in every branch,
                        // including for selector values that add no names.
                        tr.Commit();
                    }
                }
                ReportHandles(add, outSelf, names);
                return names.Count;
            }
            catch { return 0; }
        }

        private delegate void DocFn(Document d);

        /// <summary>
        /// Makes the drawing recorded before the first OpenDrawing active again and sets it as the
        /// working database. It does nothing if no home drawing was recorded. s_bpdfHome is not
        /// cleared here, so later opens return to the same drawing.
        /// </summary>
        private static void BpdfBackHome()
        {
            if (s_bpdfHome == null) return;
            try
            {
                if (Application.DocumentManager.MdiActiveDocument != s_bpdfHome)
                    Application.DocumentManager.MdiActiveDocument = s_bpdfHome;
                HostApplicationServices.WorkingDatabase = s_bpdfHome.Database;
            }
            catch { /* 原来那张图已经不在了 */ }
        }

        /// <summary>
        /// Returns 1 unless closing the opened drawing, or the surrounding block, threw an
        /// exception. A failure while disposing the lock is swallowed and does not change the
        /// result.
        /// </summary>
        internal static int CloseDrawing(IntPtr ctx)
        {
            int ok = 1;
            try
            {
                // The lock taken in OpenDrawing is released before the document is closed.
                if (s_bpdfLock != null) { try { s_bpdfLock.Dispose(); } catch { } }
                // A drawing is closed only when OpenDrawing opened it itself (s_bpdfOwn). A
                // drawing that was already open before the call is left open, and its unsaved
                // changes are kept.
                if (s_bpdfOpened != null && s_bpdfOwn)
                {
                    try { s_bpdfOpened.CloseAndDiscard(); } catch { ok = 0; }
                }
            }
            catch { ok = 0; }
            // The state is reset even after a failure, so a later OpenDrawing starts clean and
            // never tries to close the same document twice.
            s_bpdfLock = null; s_bpdfOpened = null; s_bpdfOwn = false;
            BpdfBackHome();
            return ok;
        }

        /// <summary>
        /// The values are in ascending order, from 0.1 up to 10000.
        /// </summary>
        private static readonly double[] kStdScales = {
            0.1, 0.2, 0.25, 0.5, 1, 1.5, 2, 2.5, 3, 4, 5, 8,
            10, 15, 20, 25, 30, 40, 50, 75, 100, 150, 200, 250,
            300, 400, 500, 750, 1000, 1500, 2000, 2500, 5000, 10000 };

        /// <summary>
        /// Traces the outer outline of the curves named by n handles and sends each boundary
        /// segment to the sink's addSeg callback. It returns the number of segments sent, or 0 when
        /// the sink, the curves, the regions or the segments are missing.
        /// </summary>
        private static int RegionOutline(IntPtr ctx, IntPtr handlesPtr, int n, IntPtr sinkPtr)
        {
            try
            {
                if (sinkPtr == IntPtr.Zero || n <= 0) return 0;
                // The sink struct is copied from unmanaged memory. Its addSeg field is a function
                // pointer that is wrapped as a delegate, and its self field is passed back on
                // every call.
                AcChainSink sink = (AcChainSink)Marshal.PtrToStructure(sinkPtr, typeof(AcChainSink));
                if (sink.addSeg == IntPtr.Zero) return 0;
                FnAddSeg addSeg = (FnAddSeg)Marshal.GetDelegateForFunctionPointer(sink.addSeg, typeof(FnAddSeg));

                // 1) 克隆一份再改：原图不会被打脏
                List<Curve> cs = new List<Curve>();
                using (Transaction tr = Host2008.WriteDb().TransactionManager.StartTransaction())
                {
                    foreach (string h in ReadHandles(handlesPtr, n))
                    {
                        // Handles that do not resolve, and entities that are not curves, are
                        // skipped silently.
                        ObjectId id; if (!IdOf(h, out id)) continue;
                        Curve cv = tr.GetObject(id, OpenMode.ForRead) as Curve;
                        Curve cl = cv != null ? cv.Clone() as Curve : null;
                        if (cl != null) cs.Add(cl);
                    }
                    tr.Commit();
                }
                if (cs.Count == 0) return 0;

                // 2) 互相打交 + 断开 + 拆成区域 + 合并 + 打边
                DBObjectCollection edges = new DBObjectCollection();
                DBObjectCollection regs = null;
                List<AcChainSeg> r = new List<AcChainSeg>();
                try
                {
                    // Holds every crossing point of curve a with all the other curves, gathered
                    // before any curve is split so that each pair is tested on the original
                    // geometry.
                    List<Point3dCollection> cutsByCurve = new List<Point3dCollection>();
                    for (int a = 0; a < cs.Count; a++)
                    {
                        Point3dCollection ip = new Point3dCollection();
                        for (int b = 0; b < cs.Count; b++)
                        {
                            if (b == a) continue;
                            try { IntersectWith(cs[a], cs[b], ip); }
                            catch { /* 某一对求交不出来就跳过这一对，不影响别的对 */ }
                        }
                        cutsByCurve.Add(ip);
                    }
                    // 拿「这条曲线上的参数值」切，不拿点再反算参数值（重合首尾会算到两个不同参数值，造两段重合的零长边）
                    for (int a = 0; a < cs.Count; a++)
                    {
                        List<double> ps = new List<double>();
                        double t0 = cs[a].StartParam, t1 = cs[a].EndParam;
                        foreach (Point3d pt in cutsByCurve[a])
                        {
                            try
                            {
                                double p = cs[a].GetParameterAtPoint(pt);
                                // Only parameters strictly inside the curve, with a 1e-9 margin,
                                // become cut points, so crossings at an end never produce an empty
                                // piece. Given StartParam 0 and EndParam 10, cuts at 0 and 10 are
                                // dropped and a cut at 4 is kept.
                                if (p > t0 + 1e-9 && p < t1 - 1e-9) ps.Add(p);
                            }
                            catch { }
                        }
                        ps.Sort();
                        DoubleCollection dc = new DoubleCollection();
                        double prev = double.NegativeInfinity;
                        // After sorting, parameters within 1e-9 of the last one kept are treated
                        // as duplicates. For example, 4 and 4.0000000001 collapse to the single
                        // cut 4, which avoids a zero-length piece.
                        foreach (double p in ps) if (p - prev > 1e-9) { dc.Add(p); prev = p; }
                        DBObjectCollection parts = null;
                        if (dc.Count > 0)
                        {
                            try { parts = cs[a].GetSplitCurves(dc); }
                            catch { parts = null; }
                        }
                        // When splitting succeeds, the pieces replace the clone and the clone is
                        // disposed at once. Otherwise the whole clone goes into edges and is
                        // disposed in the finally block.
                        if (parts != null && parts.Count > 0)
                        {
                            foreach (DBObject p in parts) edges.Add(p);
                            cs[a].Dispose();
                        }
                        else edges.Add(cs[a]);
                    }

                    try { regs = Region.CreateFromCurves(edges); }
                    catch { regs = null; }
                    // No closed loop could be formed from the edges, so there is no outline. The
                    // finally block still disposes edges and any regions.
                    if (regs == null || regs.Count == 0) return 0;

                    // Every other region is united into the first one. A union that fails is
                    // skipped, which leaves that region out of the outline.
                    Region acc = (Region)regs[0];
                    for (int q = 1; q < regs.Count; q++)
                    {
                        try { acc.BooleanOperation(BooleanOperationType.BoolUnite, (Region)regs[q]); }
                        catch { }
                    }

                    List<DBObject> pieces = new List<DBObject>();
                    DBObjectCollection kids = new DBObjectCollection();
                    acc.Explode(kids);
                    foreach (DBObject d in kids) pieces.Add(d);
                    // pieces is used as a growing work list. Exploding a region appends its
                    // children to the end, so nested regions are flattened in the same loop, and
                    // each entry is disposed once it has been handled.
                    for (int i = 0; i < pieces.Count; i++)
                    {
                        DBObject d = pieces[i];
                        Region reg = d as Region;
                        if (reg != null)
                        {
                            // This cap stops appending children once the list holds 100000
                            // entries, which bounds the loop.
                            if (pieces.Count < 100000)
                            {
                                DBObjectCollection children = new DBObjectCollection();
                                try { reg.Explode(children); } catch { }
                                foreach (DBObject x in children) pieces.Add(x);
                            }
                        }
                        else
                        {
                            Curve curve = d as Curve;
                            // Curve pieces are turned into segments appended to r. A piece that
                            // fails to convert is dropped, and the others are kept.
                            if (curve != null) { try { int closed; CurveToSegs(curve, r, out closed, 0); } catch { } }
                        }
                        d.Dispose();
                    }
                }
                finally
                {
                    // acc is regs[0], so disposing regs here also disposes the united region,
                    // after the segments have already been copied into r.
                    foreach (DBObject d in edges) { try { d.Dispose(); } catch { } }
                    if (regs != null) foreach (DBObject d in regs) { try { d.Dispose(); } catch { } }
                }
                if (r.Count == 0) return 0;

                // One unmanaged buffer is reused for every segment. The callback sees each segment
                // only during its own call, because the next segment overwrites the same memory.
                IntPtr mem = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(AcChainSeg)));
                try
                {
                    foreach (AcChainSeg s in r)
                    {
                        Marshal.StructureToPtr(s, mem, false);
                        addSeg(sink.self, mem);
                    }
                }
                finally { Marshal.FreeHGlobal(mem); }
                return r.Count;
            }
            catch { return 0; }
        }

        /// <summary>
        /// Each slot in the table is filled with the value that keep returns for a delegate
        /// wrapping the matching static method. Here that includes ListPlotNames, RegionOutline,
        /// OpenDrawing and CloseDrawing.
        /// </summary>
        internal static void Fill(ref AcHostVtbl v, Host2008.KeepFn keep)
        {
            v.GetDims = keep.Invoke(new FnGetDims(GetDims));
            v.GetCircles = keep.Invoke(new FnGetCircles(GetCircles));
            v.SetDimText = keep.Invoke(new FnSetDimText(SetDimText));
            v.SetDimTextPos = keep.Invoke(new FnSetDimTextPos(SetDimTextPos));
            v.SetDimLinePos = keep.Invoke(new FnSetDimLinePos(SetDimLinePos));
            v.SetDimScale = keep.Invoke(new FnSetDimScale(SetDimScale));
            v.SetDimLinearFactor = keep.Invoke(new FnSetDimLinearFactor(SetDimLinearFactor));
            v.CreateDim = keep.Invoke(new FnCreateDim(CreateDim));
            v.CreateLeader = keep.Invoke(new FnCreateLeader(CreateLeader));
            v.AskString = keep.Invoke(new FnAskString(AskString));
            v.ScaleEntities = keep.Invoke(new FnScaleEntities(ScaleEntities));
            v.DimStyleScale = keep.Invoke(new FnDimStyleScale(DimStyleScale));
            v.SetDimStyleScale = keep.Invoke(new FnSetDimStyleScale(SetDimStyleScale));
            v.SetDimLayer = keep.Invoke(new FnSetDimLayer(SetDimLayer));
            v.GetTextGeoms = keep.Invoke(new FnGetTextGeoms(GetTextGeoms));
            v.GetGroups = keep.Invoke(new FnGetGroups(GetGroups));
            v.GetLayerNames = keep.Invoke(new FnGetLayerNames(GetLayerNames));
            v.GetCurveSegs = keep.Invoke(new FnGetCurveSegs(GetCurveSegs));
            v.SetEntityLayer = keep.Invoke(new FnSetEntityLayer(SetEntityLayer));
            v.SetLayerColor = keep.Invoke(new FnSetLayerColor(SetLayerColor));
            v.GetCurrentLayer = keep.Invoke(new FnGetCurrentLayer(GetCurrentLayer));
            v.PickEntityLayer = keep.Invoke(new FnPickEntityLayer(PickEntityLayer));
            v.GetEnts = keep.Invoke(new FnGetEnts(GetEnts));
            v.EditEnt = keep.Invoke(new FnEditEnt(EditEnt));
            v.CreateEnt = keep.Invoke(new FnCreateEnt(CreateEnt));
            v.BreakCurve = keep.Invoke(new FnBreakCurve(BreakCurve));
            v.SampleCurve = keep.Invoke(new FnSampleCurve(SampleCurve));
            v.AskColor = keep.Invoke(new FnAskColor(AskColor));
            v.AskKeyword = keep.Invoke(new FnAskKeyword(AskKeyword));
            v.AskPointFrom = keep.Invoke(new FnAskPointFrom(AskPointFrom));
            v.FixFonts = keep.Invoke(new FnFixFonts(FixFonts));
            v.SplitCurveAt = keep.Invoke(new FnSplitCurveAt(SplitCurveAt));
            v.IntersectPts = keep.Invoke(new FnIntersectPts(IntersectPts));
            v.OffsetCurve = keep.Invoke(new FnOffsetCurve(OffsetCurve));
            v.ExplodeEnt = keep.Invoke(new FnExplodeEnt(ExplodeEnt));
            v.DissolveGroups = keep.Invoke(new FnDissolveGroups(DissolveGroups));
            v.TransformEnts = keep.Invoke(new FnTransformEnts(TransformEnts));
            v.StretchEnts = keep.Invoke(new FnStretchEnts(StretchEnts));
            v.EditLayers = keep.Invoke(new FnEditLayers(EditLayers));
            v.ZoomTo = keep.Invoke(new FnZoomTo(ZoomTo));
            v.SetVarInt = keep.Invoke(new FnSetVarInt(SetVarInt));
            v.GetDocPath = keep.Invoke(new FnGetDocPath(GetDocPath));
            v.MakeBlock = keep.Invoke(new FnMakeBlock(MakeBlock));
            v.SetAttribs = keep.Invoke(new FnSetAttribs(SetAttribs));
            v.ExportFile = keep.Invoke(new FnExportFile(ExportFile));
            v.InsertFile = keep.Invoke(new FnInsertFile(InsertFile));
            v.ScaleXY = keep.Invoke(new FnScaleXY(ScaleXY));
            v.PlotJob = keep.Invoke(new FnPlotJob(PlotJob));
            v.ListPlotNames = keep.Invoke(new FnListPlotNames(ListPlotNames));
            v.RegionOutline = keep.Invoke(new FnRegionOutline(RegionOutline));
            v.OpenDrawing = keep.Invoke(new FnOpenDrawing(OpenDrawing));
            v.CloseDrawing = keep.Invoke(new FnCloseDrawing(CloseDrawing));
        }

        private sealed partial class EditJob
        {
            public string handle; public uint mask; public AcEntEdit edit;
            public string layer, text; public AcChainSeg[] segs;
            public string replaced;
        }

        /// <summary>
        /// Makes the drawing at pathPtr the active drawing and the working database, and returns 1
        /// on success. On failure it returns 0 and writes a reason of up to whyCap into why.
        /// </summary>
        private static int OpenDrawing(IntPtr ctx, IntPtr pathPtr, IntPtr why, int whyCap)
        {
            // why is cleared first, so a successful call leaves an empty reason.
            PutStr(why, whyCap, "");
            try
            {
                string path = Str(pathPtr);
                DocumentCollection dm = Application.DocumentManager;
                if (path.Length == 0) { PutStr(why, whyCap, "参数不对"); return 0; }
                // 路径收成一个写法：
                // /＼ 混写、大小写不同、相对路径，在 GetFullPath 之前都当它不是同一张；
                // GetFullPath 不碰磁盘（文件不在它照样给出一个像样的绝对路径），
                // 路径里有问题（空串、带引号之类）就原样往下走，反正后面会说「文件不在」。
                try { path = System.IO.Path.GetFullPath(path.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar)); } catch { }
                // Without the application context, the active document cannot be switched, so the
                // call fails early with a message that can be shown to the user.
                if (!dm.IsApplicationContext)
                {
                    // 不在应用程序上下文里就开不了别的图，给出讲得清楚的一句
                    PutStr(why, whyCap, "这条命令不是以应用程序方式运行的，打不开别的图纸（薄壳注册有误）");
                    return 0;
                }
                // A drawing still open from an earlier call is closed first. This also makes the
                // home drawing active again before a new one is chosen.
                if (s_bpdfOpened != null) CloseDrawing(ctx);

                // The home drawing is recorded only once. Because CloseDrawing does not clear it,
                // repeated opens all return to the drawing that was active first.
                if (s_bpdfHome == null) s_bpdfHome = dm.MdiActiveDocument;   // 弹窗出来之前手里那张图
                if (!File.Exists(path)) { PutStr(why, whyCap, "文件不在"); return 0; }

                Document opened = null; bool own = false;
                foreach (Document d in dm)
                {
                    if (d == null) continue;
                    // Documents with no name cannot match a path, so they are skipped. Names are
                    // made absolute in the same way as the requested path before the
                    // case-insensitive comparison.
                    string nm = string.IsNullOrEmpty(d.Name) ? "" : d.Name;
                    if (nm.Length == 0) continue;
                    // 已开着的图也收成全路径再比
                    try { nm = System.IO.Path.GetFullPath(nm); } catch { }
                    if (string.Equals(nm, path, StringComparison.OrdinalIgnoreCase)) { opened = d; break; }
                }
                if (opened == null)
                {
                    try { opened = dm.Open(path, true); }                    // true = 只读
                    catch (System.Exception e) { PutStr(why, whyCap, "AutoCAD 打不开（" + e.Message + "；文件坏了、版本太新，或要密码）"); return 0; }
                    if (opened == null) { PutStr(why, whyCap, "AutoCAD 打不开"); return 0; }
                    // own is set only for a document opened here, so CloseDrawing will discard
                    // this drawing but not one the user already had open.
                    own = true;
                }
                s_bpdfOpened = opened; s_bpdfOwn = own;

                if (dm.MdiActiveDocument != opened) dm.MdiActiveDocument = opened;
                HostApplicationServices.WorkingDatabase = opened.Database;
                // The lock is taken only when the target differs from the home drawing. If the
                // caller asked for the home drawing itself, s_bpdfLock stays null.
                if (opened != s_bpdfHome) s_bpdfLock = opened.LockDocument();
                // If the drawing opens on a paper layout (TileMode false), it is switched to model
                // space. A failure to switch is ignored and the open still succeeds.
                try { if (!opened.Database.TileMode) LayoutManager.Current.CurrentLayout = "Model"; }  // 带着布局开进来会让导出只落到那一张纸上
                catch { }
                return 1;
            }
            catch (System.Exception e) { CloseDrawing(ctx); PutStr(why, whyCap, "打不开（" + e.Message + "）"); return 0; }
        }
    }
}
