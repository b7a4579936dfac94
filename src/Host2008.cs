/*
 * Implements the host callbacks that a native core module reaches through a function table, which
 * Vtbl builds once; every delegate is held in a static list so its function pointer stays valid.
 * Read callbacks open their own read transactions, turn curves into sampled point lists and text
 * into strings with boxes, and pass them to sink structures through function pointers in HGlobal
 * buffers that are freed before return. Write callbacks go through WithTx, which either attaches
 * to the shared transaction opened by BeginEditScope and closed by EndEditScope, or opens and
 * commits one of its own. No exception crosses back to the core: callbacks return 0, and static
 * fields keep the first reason, which EditTrouble turns into one message. GetSelection stores its
 * ids so that a following GetTexts on the same drawing reuses them.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;

namespace Acute.Panel
{
    /// <summary>
    /// 宿主回调：核心模块通过 Vtbl() 给出的函数表调用下面这些实现。
    /// </summary>
    internal static class Host2008
    {
        /// <summary>
        /// Looked up again on every use rather than cached, so it always follows the drawing that
        /// is active at that moment. Read callbacks use it directly, while writes go through
        /// WriteDb so they stay on the drawing that was pinned.
        /// </summary>
        internal static Document Doc { get { return Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument; } }
        /// <summary>
        /// Every prompt and message goes to the editor of whichever drawing is active when the call
        /// is made.
        /// </summary>
        static Editor Ed { get { return Doc.Editor; } }

        // ===== 统一事务 =====
        // BeginEditScope 开一笔事务，其后经 WithTx 的写入都挂在这笔事务上；EndEditScope 提交或回滚。
        static Transaction s_editTr = null;
        /// <summary>
        /// The document the shared transaction was started on. It is set and cleared together with
        /// s_editTr, and WriteDb compares it with the active document before every write.
        /// </summary>
        static Document s_editDoc = null;
        // 写入失败必须留下可读原因，但不 throw：记录第一条原因，由调用方打印一条清楚的话。
        static int s_editFails = 0;                 // 提交/回滚失败的次数（= 图上没有对应的改动）
        static string s_editFirstErr = null;        // 第一条异常原因，报给用户
        /// <summary>
        /// Set by BeginEditScope when there is no active drawing or StartTransaction throws; later
        /// writes then fall back to per-call transactions inside WithTx.
        /// </summary>
        static bool s_editNotOpened = false;        // 一笔改动原本就没开出事务（活动图纸可能已切走）
        /// <summary>
        /// Set by WriteDb when the active document no longer matches s_editDoc; the write that
        /// detected it throws, and the callback that made it returns 0.
        /// </summary>
        static bool s_editDocSwitch = false;        // 落图期间活动图纸被切走、实际写入已中止
        /// <summary>
        /// Counts close attempts on the current shared transaction. It is reset when a transaction
        /// starts and by ResetEditStats, so the first failed attempt on a fresh transaction is
        /// always retried once.
        /// </summary>
        static int s_editCloseTries = 0;            // Commit/Abort 重试；第二次再失败才视作事务泄漏
        /// <summary>
        /// Set through NoteAbiTrouble, for example by CountOk when a count exceeds kMaxCount.
        /// </summary>
        static bool s_abiBad = false;               // 核心侧传来的数据对不上（长度不合理等），写入已跳过
        /// <summary>
        /// First mismatch description only; EditTrouble uses a generic phrase when it is null.
        /// </summary>
        static string s_abiWhy = null;
        // Commit/Abort 失败后事务被放手，或 Dispose 抛异常：之后的写入可能报成功却未落图。
        static bool s_editBroken = false;           // 事务泄漏
        /// <summary>
        /// The first non-null reason recorded for the leak. ResetEditStats clears neither this nor
        /// s_editBroken, so once a leak is recorded it is reported for the rest of the session.
        /// </summary>
        static string s_editBrokenWhy = null;

        /// <summary>
        /// Keeps only the first message since the last ResetEditStats and drops later ones, so the
        /// report names the earliest cause. Reading Message sits inside a try because an exception
        /// type can throw from its own property.
        /// </summary>
        static void NoteErr(Exception ex)
        {
            if (s_editFirstErr != null) return;
            try { s_editFirstErr = (ex == null || ex.Message == null) ? "（没给原因）" : ex.Message; }
            catch { s_editFirstErr = "（取不到原因）"; }
        }
        /// <summary>
        /// Sets the leak flag on every call, but stores a reason only from the first call that has
        /// a non-null exception. AbortStrayEdit passes null, which marks the leak without a reason;
        /// EditTrouble then falls back to s_editFirstErr.
        /// </summary>
        static void NoteBroken(Exception ex)
        {
            s_editBroken = true;
            if (s_editBrokenWhy != null || ex == null) return;
            try { s_editBrokenWhy = ex.Message; } catch { }
            if (s_editBrokenWhy == null) s_editBrokenWhy = "（取不到原因）";
        }
        /// <summary>写入层确认数据对不上（核心侧数组超过上限、指针为空等）。只记第一条原因。</summary>
        internal static void NoteAbiTrouble(string what)
        {
            // The flag stays set and the reason stays first-come until ResetEditStats.
            s_abiBad = true;
            if (s_abiWhy == null) s_abiWhy = what;
        }
        /// <summary>
        /// Upper bound on any element count received from the core module. A larger count makes the
        /// callback return without reading the array, and it is reported as a data mismatch.
        /// </summary>
        internal const int kMaxCount = 1048576;
        /// <summary>核心侧传来的个数是否合理。0 或负数属于“未提供”，照常跳过。</summary>
        internal static bool CountOk(int n, string what)
        {
            // Examples: n = 0 or -3 returns false silently; n = 5 returns true; n = 2000000
            // records "…的个数是 2000000，超过上限 1048576" and returns false.
            if (n > 0 && n <= kMaxCount) return true;
            if (n > kMaxCount) NoteAbiTrouble(what + "的个数是 " + n + "，超过上限 " + kMaxCount);
            return false;
        }
        /// <summary>一笔改动开始前清零，免得上一笔的提交失败信息连环影响。</summary>
        internal static void ResetEditStats()
        {
            // Clears the per-operation state only. The leak flags and any open shared transaction
            // are left alone, because they describe the session rather than one operation.
            s_editFails = 0; s_editFirstErr = null; s_editNotOpened = false; s_editDocSwitch = false;
            s_editCloseTries = 0; s_abiBad = false; s_abiWhy = null;
        }
        /// <summary>汇总本笔的提交问题，供图面打印 ×。没有时返回 null。</summary>
        internal static string EditTrouble() { return EditTrouble(null); }
        /// <summary>what 是本次操作的名称，缺省为“本次改动”。</summary>
        internal static string EditTrouble(string what)
        {
            // Checks run in a fixed order and the first match wins: leak, data mismatch, failed
            // commit, document switch, transaction not opened. For example, a failed commit
            // together with a document switch reports only the commit failure.
            if (string.IsNullOrEmpty(what)) what = "本次改动";
            string why = string.IsNullOrEmpty(s_editFirstErr) ? "（没给原因）" : s_editFirstErr;
            if (s_editBroken)
                return "事务没能正常关闭（" + (string.IsNullOrEmpty(s_editBrokenWhy) ? why : s_editBrokenWhy)
                    + "）。本次的结果可能已经落到图上，但从现在起这次 AutoCAD 会话里的写入都可能报成功却落不到图纸"
                    + " —— 请立刻另存图纸并重启 AutoCAD。";
            if (s_abiBad)
                return what + "已中止：核心模块传来的数据对不上（" + (s_abiWhy ?? "数组长度不合理")
                    + "）。多半是插件与 " + Core32.CoreName + " 版本不配套，请一起更新后重试。";
            if (s_editFails > 0)
                return what + "没能提交到图纸：" + why + "。图上没有任何改动，请重试。";
            if (s_editDocSwitch)
                return what + "期间活动图纸被切走了，写入已中止 —— 图上的结果不完整，请按 U 撤销，把图纸切回来再重试。";
            if (s_editNotOpened)
                return what + "没能开出统一事务（" + why + "）。结果可能已经落到图上，但撤销/取消不一定回滚得干净，请检查图纸。";
            return null;
        }

        /// <summary>活动图纸与开写入事务时是否同一张。托管包装不保证引用相等，按非托管对象地址判断。</summary>
        static bool SameDoc(Document a, Document b)
        {
            // Null on either side counts as different, so WriteDb treats a missing active document
            // as a switch.
            if (a == null || b == null) return false;
            if (object.ReferenceEquals(a, b)) return true;
            try {
                // Two wrappers of one drawing share the same native pointer; a zero pointer never
                // matches, even against itself.
                IntPtr pa = a.UnmanagedObject, pb = b.UnmanagedObject;
                return pa != IntPtr.Zero && pa == pb;
            } catch { return false; }
        }

        /// <summary>写入用的数据库：统一事务期间是开事务时那张图纸，活动图纸换了就中止。</summary>
        internal static Database WriteDb()
        {
            Document cur = null;
            // Read directly instead of through Doc so that a failure here yields null rather than
            // an exception.
            try { cur = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument; } catch { cur = null; }
            // No shared transaction is open, so the write goes to whichever drawing is active now;
            // it throws only when none is open.
            if (s_editTr == null || s_editDoc == null) {
                if (cur == null) throw new InvalidOperationException("没有打开任何图纸。");
                return cur.Database;
            }
            // The active drawing changed after BeginEditScope. The reason is recorded and an
            // exception is thrown, so nothing is written to either drawing; the callback's catch
            // turns this into a 0 return and EditTrouble reports the switch.
            if (!SameDoc(s_editDoc, cur)) {
                s_editDocSwitch = true;
                if (s_editFirstErr == null) s_editFirstErr = "落图期间活动图纸被切换了";
                throw new InvalidOperationException("落图期间活动图纸被切换了，已中止写入。");
            }
            return s_editDoc.Database;
        }

        /// <summary>坐标/缩放要落图：NaN 会让 AutoCAD 报“X 坐标超出范围”，AddVertexAt 更会抛。</summary>
        internal static bool Finite(double v) { return !double.IsNaN(v) && !double.IsInfinity(v); }

        /// <summary>
        /// An explicit generic delegate, so that anonymous-method bodies can hand a typed result
        /// back through WithTx.
        /// </summary>
        internal delegate T TxFn<T>(Transaction tr);

        /// <summary>有统一事务就挂在它上面；无事务就各自开一笔并提交。</summary>
        internal static T WithTx<T>(TxFn<T> body)
        {
            // With a shared transaction the body runs on it and nothing is committed here; the
            // changes become permanent only when EndEditScope commits. WriteDb is called first
            // only for its check, so a switched drawing throws before the body runs.
            Transaction tr = s_editTr;
            if (tr != null) {
                WriteDb();                          // 校验活动图纸没被切走
                return body(tr);
            }
            // Without a shared transaction, a transaction is opened on WriteDb's database and
            // committed only after the body returns. If the body throws, the using block disposes
            // the uncommitted transaction and its changes are dropped.
            using (Transaction t = WriteDb().TransactionManager.StartTransaction()) {
                T r = body(t); t.Commit(); return r;
            }
        }

        /// <summary>
        /// True from a successful BeginEditScope until CloseEdit releases the transaction,
        /// including while a failed close waits for a retry.
        /// </summary>
        internal static bool InEdit { get { return s_editTr != null; } }

        /// <summary>开一笔统一事务：之后的写入都挂在这笔事务上。
        /// 活动图纸拿不到时记成没开出事务。</summary>
        internal static void BeginEditScope()
        {
            // A second call while one is open is a no-op. There is no nesting count, so the first
            // EndEditScope closes the transaction for all callers.
            if (s_editTr != null) return;
            Document doc = null;
            try { doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument; } catch { doc = null; }
            // No drawing: the failure is recorded and the method returns, so WithTx falls back to
            // opening one transaction per write.
            if (doc == null) { s_editNotOpened = true; if (s_editFirstErr == null) s_editFirstErr = "没有打开任何图纸"; return; }
            try {
                s_editTr = doc.Database.TransactionManager.StartTransaction();
                s_editDoc = doc;                    // 开启时被钉住的那张，免得写入途中活动图纸一换就写到别处
                // Each new transaction gets its own retry allowance in CloseEdit.
                s_editCloseTries = 0;
            } catch (Exception ex) {
                // StartTransaction threw: the statics are cleared so InEdit stays false, and the
                // reason is recorded for EditTrouble.
                s_editTr = null; s_editDoc = null; s_editNotOpened = true; NoteErr(ex);
            }
        }

        /// <summary>
        /// Trace: the first Commit throws, so tries = 1 and fails = 1, and the transaction stays in
        /// s_editTr for another EndEditScope or AbortStrayEdit. If the next attempt also throws,
        /// tries = 2 and the transaction is released, disposed and marked as a leak.
        /// </summary>
        static void CloseEdit(bool commit)
        {
            Transaction tr = s_editTr;
            if (tr == null) return;                 // 事务没开出来（无图纸等），那一笔本来就记过了
            // The counter is per transaction, so it decides whether this failure is the first or
            // the second.
            s_editCloseTries++;
            try { if (commit) tr.Commit(); else tr.Abort(); }
            catch (Exception ex) {
                s_editFails++; NoteErr(ex);
                // 第一次失败先留着事务，可以再试一次；第二次再失败才放手并记成事务泄漏。
                if (s_editCloseTries < 2) return;
                s_editTr = null; s_editDoc = null;
                NoteBroken(ex);
                try { tr.Dispose(); } catch { }
                return;
            }
            // The statics are cleared before Dispose, so even if Dispose throws no transaction is
            // left attached; the exception is recorded as a leak because later writes may silently
            // not land.
            s_editTr = null; s_editDoc = null;
            try { tr.Dispose(); } catch (Exception ex) { NoteBroken(ex); }
        }

        /// <summary>结束统一事务：commit 为真提交，否则回滚。</summary>
        internal static void EndEditScope(bool commit) { CloseEdit(commit); }

        /// <summary>上一笔留下的统一事务还挂着时，静默回滚掉，避免连环报错。</summary>
        internal static void AbortStrayEdit()
        {
            // Nothing to roll back when no shared transaction is held.
            if (s_editTr == null) return;
            CloseEdit(false);
            // After CloseEdit returns, s_editTr is non-null only when this was a first close
            // failure that kept the transaction for retry.
            Transaction tr = s_editTr;              // CloseEdit 第一次失败时事务仍挂着；这里强制放手
            if (tr != null) {
                s_editTr = null; s_editDoc = null;
                NoteBroken(null);
                try { tr.Dispose(); } catch { }
            }
        }

        /// <summary>操作进入前排雷：回滚残留的统一事务，提示事务泄漏和图纸上挂着的其它事务。</summary>
        internal static void WarnIfDirty(Editor ed)
        {
            // The whole check is wrapped in a try so that printing warnings can never stop the
            // command that called it.
            try
            {
                // A shared transaction still open at the start of a command was left by an earlier
                // one. It is rolled back before anything new is written.
                if (InEdit) {
                    if (ed != null) ed.WriteMessage("{0}", "\n提示：上一条命令留下了没关掉的编辑事务，本次先把它回滚掉。\n");
                    AbortStrayEdit();
                }
                // s_editBroken survives ResetEditStats, so this warning repeats on every command
                // for the rest of the session once a leak has happened.
                if (s_editBroken && ed != null)
                    ed.WriteMessage("{0}", "\n× " + EditTrouble() + "\n");
                if (ed == null) return;
                Document doc = null;
                try { doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument; } catch { doc = null; }
                if (doc == null) return;
                // The stray shared transaction has already been closed above, so any count left
                // here comes from transactions that this code did not open or no longer holds.
                int active = doc.Database.TransactionManager.NumberOfActiveTransactions;
                if (active > 0)
                    ed.WriteMessage("{0}", "\n提示：当前图纸上还挂着 " + active + " 个没结束的事务（不是本插件开的）。"
                        + "若接下来命令报成功但图上没变化，请另存图纸并重启 AutoCAD。\n");
            }
            catch { }
        }

        /// <summary>
        /// Writes UTF-16 code units, at most cap - 1 of them, and always ends with a zero; cap
        /// counts characters, so the buffer needs cap * 2 bytes. Example: cap = 4 and "ABCDE" write
        /// "ABC" and a terminator at byte offset 6. A null or zero-sized buffer is ignored.
        /// </summary>
        internal static void PutStr(IntPtr buf, int cap, string s)
        {
            if (buf == IntPtr.Zero || cap <= 0) return;
            if (s == null) s = "";
            int n = Math.Min(s.Length, cap - 1);
            for (int i = 0; i < n; i++) Marshal.WriteInt16(buf, i * 2, (short)s[i]);
            Marshal.WriteInt16(buf, n * 2, 0);
        }

        /// <summary>
        /// A null pointer gives an empty string rather than null, so callers can use the result
        /// without checking.
        /// </summary>
        internal static string Str(IntPtr p)
        {
            if (p == IntPtr.Zero) return "";
            string s = Marshal.PtrToStringUni(p);
            return s == null ? "" : s;
        }

        /// <summary>
        /// Reads one AcPt from unmanaged memory; callers check for a null pointer before calling.
        /// </summary>
        static AcPt Pt(IntPtr p) { return (AcPt)Marshal.PtrToStructure(p, typeof(AcPt)); }

        /// <summary>
        /// Opens the drawing's current space, model or paper, of the database chosen by WriteDb, so
        /// writes follow the pinned drawing.
        /// </summary>
        internal static BlockTableRecord Space(Transaction tr, OpenMode mode)
        {
            return (BlockTableRecord)tr.GetObject(WriteDb().CurrentSpaceId, mode);
        }

        /// <summary>
        /// The handle's hex form, the same form IdOf parses back with base 16.
        /// </summary>
        static string HandleOf(DBObject o) { return o.Handle.ToString(); }

        /// <summary>句柄字符串转对象 ID。只查句柄映射表；返回真只说明句柄存在，对象仍可能已被擦除。</summary>
        internal static bool IdOf(string handle, out ObjectId id)
        {
            // Malformed hex or a lookup that throws ends in the catch and returns false. The
            // lookup is asked not to create an id, so an unknown handle gives a null or invalid
            // id.
            id = ObjectId.Null;
            if (string.IsNullOrEmpty(handle)) return false;
            try
            {
                long h = Convert.ToInt64(handle, 16);
                id = WriteDb().GetObjectId(false, new Handle(h), 0);
            }
            catch { return false; }
            return !id.IsNull && id.IsValid;
        }

        /// <summary>
        /// A preselection (pickfirst set) is used first and then cleared. Only when there is none
        /// does allowPrompt decide whether to ask the user.
        /// </summary>
        static ObjectId[] GrabSet(int allowPrompt, string prompt)
        {
            try
            {
                PromptSelectionResult implied = Ed.SelectImplied();
                if (implied.Status == PromptStatus.OK && implied.Value != null && implied.Value.Count > 0)
                {
                    ObjectId[] pre = implied.Value.GetObjectIds();
                    try { Ed.SetImpliedSelection(new ObjectId[0]); } catch { }   // 用过就清掉，免得后面选东西时带进来
                    try { Ed.WriteMessage("{0}", "\n已沿用先选的 " + pre.Length + " 个对象。\n"); } catch { }
                    return pre;
                }
            }
            catch { }
            // With prompting disallowed and no preselection, the caller gets null and treats it as
            // no selection.
            if (allowPrompt == 0) return null;
            PromptSelectionOptions pso = new PromptSelectionOptions();
            pso.MessageForAdding = "\n" + prompt;
            PromptSelectionResult r = Ed.GetSelection(pso);
            // A cancel, an error or an empty selection all become null.
            if (r.Status != PromptStatus.OK || r.Value == null || r.Value.Count == 0) return null;
            return r.Value.GetObjectIds();
        }

        // 折弯轮廓：让用户框选多段线、直线、圆弧，逐段交给核心侧。
        static int PickChain(IntPtr ctx, IntPtr sinkPtr, IntPtr whyBuf, int whyCap)
        {
            try
            {
                // A null sink cannot receive segments; whyBuf is left untouched in that case.
                if (sinkPtr == IntPtr.Zero) return 0;
                AcChainSink sink = (AcChainSink)Marshal.PtrToStructure(sinkPtr, typeof(AcChainSink));
                // The sink carries the core's own context pointer (self) and its addSeg function;
                // each segment is passed back together with self.
                FnAddSeg addSeg = (FnAddSeg)Marshal.GetDelegateForFunctionPointer(sink.addSeg, typeof(FnAddSeg));

                PromptSelectionOptions pso = new PromptSelectionOptions();
                pso.MessageForAdding = "\n选择折弯轮廓（一条多段线，或首尾相连的直线/圆弧）：";
                // This always prompts and ignores any preselection, unlike GrabSet.
                PromptSelectionResult r = Ed.GetSelection(pso);
                if (r.Status != PromptStatus.OK) { PutStr(whyBuf, whyCap, "已取消。"); return 0; }

                // 收集端点链。多段线自带 bulge，直线 bulge=0，圆弧按扫角算 bulge。
                List<AcChainSeg> chainSegs = new List<AcChainSeg>();
                // A read-only transaction on the active drawing; it is separate from the shared
                // edit transaction, so a pending edit is not involved.
                using (Transaction tr = Doc.Database.TransactionManager.StartTransaction())
                {
                    foreach (SelectedObject so in r.Value)
                    {
                        if (so == null) continue;
                        Entity e = tr.GetObject(so.ObjectId, OpenMode.ForRead) as Entity;
                        if (e == null) continue;
                        Polyline pl = e as Polyline;
                        if (pl != null)
                        {
                            int n = pl.NumberOfVertices;
                            // Example: an open polyline with 4 vertices gives 3 segments; closed,
                            // it gives 4, and the last one runs from vertex 3 back to vertex 0
                            // through the modulo below. n = 0 gives 0 segments.
                            int segs = pl.Closed ? n : (n > 0 ? n - 1 : 0);
                            for (int i = 0; i < segs; i++)
                            {
                                Point2d a = pl.GetPoint2dAt(i), b = pl.GetPoint2dAt((i + 1) % n);
                                AcChainSeg s; s.a.x = a.X; s.a.y = a.Y; s.b.x = b.X; s.b.y = b.Y;
                                // Each segment carries the polyline's own bulge for the span from
                                // vertex i to vertex i + 1.
                                s.bulge = pl.GetBulgeAt(i); chainSegs.Add(s);
                            }
                        }
                        else if (e is Line)
                        {
                            Line l = (Line)e;
                            AcChainSeg s; s.a.x = l.StartPoint.X; s.a.y = l.StartPoint.Y;
                            s.b.x = l.EndPoint.X; s.b.y = l.EndPoint.Y; s.bulge = 0;
                            chainSegs.Add(s);
                        }
                        else if (e is Arc)
                        {
                            Arc ar = (Arc)e;
                            // An arc runs counter-clockwise from StartAngle to EndAngle, so a
                            // negative difference is wrapped once. Example: start 350°, end 10°
                            // gives -340°, wrapped to +20°, and bulge = tan(20°/4) ≈ 0.0875. Only
                            // X and Y of the end points are kept.
                            double sweep = ar.EndAngle - ar.StartAngle;
                            while (sweep < 0) sweep += 2 * Math.PI;
                            AcChainSeg s; s.a.x = ar.StartPoint.X; s.a.y = ar.StartPoint.Y;
                            s.b.x = ar.EndPoint.X; s.b.y = ar.EndPoint.Y;
                            s.bulge = Math.Tan(sweep / 4);
                            chainSegs.Add(s);
                        }
                    }
                    // Nothing was modified; the commit just ends the read transaction.
                    tr.Commit();
                }
                // Selected objects that are not polylines, lines or arcs are skipped silently;
                // this message appears only when none were usable.
                if (chainSegs.Count == 0) { PutStr(whyBuf, whyCap, "选中的图形里没有直线/圆弧/多段线，取不出折弯轮廓。"); return 0; }

                // One unmanaged buffer is overwritten for every segment and freed afterwards, so
                // addSeg must copy the segment before it returns.
                IntPtr segBuf = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(AcChainSeg)));
                try
                {
                    foreach (AcChainSeg s in chainSegs) { Marshal.StructureToPtr(s, segBuf, false); addSeg(sink.self, segBuf); }
                }
                finally { Marshal.FreeHGlobal(segBuf); }
                // Segments are passed in selection order, without sorting; any chaining of end
                // points is left to the core.
                return 1;
            }
            catch (Exception ex) { PutStr(whyBuf, whyCap, "取折弯轮廓时出错：" + ex.Message); return 0; }
        }

        // 提示输入一个数：回车沿用默认，取消返回 0。
        static int AskReal(IntPtr ctx, IntPtr prompt, double def, IntPtr outVal)
        {
            try
            {
                // Without an output pointer there is nowhere to write, which counts as failure.
                if (outVal == IntPtr.Zero) return 0;
                // The default is shown with at most two decimals (3.14159 shows as "3.14"), but
                // Enter returns the full stored value.
                PromptDoubleOptions pdo = new PromptDoubleOptions("\n" + Str(prompt) + " <" + def.ToString("0.##") + ">: ");
                // Zero and negative numbers are allowed, so any range check belongs to the caller.
                pdo.AllowNone = true; pdo.AllowNegative = true; pdo.AllowZero = true;
                PromptDoubleResult pr = Ed.GetDouble(pdo);
                if (pr.Status == PromptStatus.None) { Marshal.StructureToPtr(def, outVal, false); return 1; } // 回车沿用默认
                // Cancel or any other status returns 0 and leaves *outVal as it was.
                if (pr.Status != PromptStatus.OK) return 0;
                Marshal.StructureToPtr(pr.Value, outVal, false);
                return 1;
            }
            catch { return 0; }
        }

        // 让用户点一个点。
        static int AskPoint(IntPtr ctx, IntPtr prompt, IntPtr outPt)
        {
            try
            {
                // Without an output pointer there is nowhere to write, which counts as failure.
                if (outPt == IntPtr.Zero) return 0;
                PromptPointOptions ppo = new PromptPointOptions("\n" + Str(prompt) + ": ");
                // Enter is accepted as input, but its None status fails the OK check below, so it
                // returns 0 just like a cancel.
                ppo.AllowNone = true;
                PromptPointResult pr = Ed.GetPoint(ppo);
                if (pr.Status != PromptStatus.OK) return 0;
                // Only X and Y of the point returned by GetPoint are kept; Z is dropped.
                AcPt pt = new AcPt(); pt.x = pr.Value.X; pt.y = pr.Value.Y;
                Marshal.StructureToPtr(pt, outPt, false);
                return 1;
            }
            catch { return 0; }
        }

        /// <summary>图层名不能含这些字符。</summary>
        static readonly char[] kBadLayerChars = new char[] { '<', '>', '/', '\\', '"', ':', ';', '?', '*', '|', ',', '=', '`' };

        /// <summary>
        /// Rejects an empty name, more than 255 characters, or any character in kBadLayerChars.
        /// Example: "A/B" is rejected; "Walls-1" passes.
        /// </summary>
        internal static bool BadLayerName(string name)
        {
            if (string.IsNullOrEmpty(name)) return true;
            if (name.Length > 255) return true;
            return name.IndexOfAny(kBadLayerChars) >= 0;
        }

        // 确保图层存在。
        static int EnsureLayer(IntPtr ctx, IntPtr namePtr, int colorIndex)
        {
            // rec and added are declared outside the delegate so the catch can tell whether a new
            // record still belongs to this method.
            string name;
            LayerTableRecord rec = null;
            bool added = false;
            try
            {
                name = Str(namePtr);
                // Rejected names return 0 before any transaction is touched.
                if (BadLayerName(name)) return 0;
                return WithTx(delegate(Transaction tr) {
                    // The table is opened for read and upgraded only when a layer has to be added,
                    // so an existing layer needs no write access.
                    LayerTable lt = (LayerTable)tr.GetObject(WriteDb().LayerTableId, OpenMode.ForRead);
                    if (!lt.Has(name))
                    {
                        lt.UpgradeOpen();
                        rec = new LayerTableRecord(); rec.Name = name;
                        // colorIndex is cast to short as is; the Color object is disposed once its
                        // value has been assigned to the record.
                        using (Color c = Color.FromColorIndex(ColorMethod.ByAci, (short)colorIndex)) rec.Color = c;
                        lt.Add(rec);
                        // Set right after Add: from here on the table owns the record, so the
                        // catch must no longer dispose it.
                        added = true;
                        tr.AddNewlyCreatedDBObject(rec, true);
                    }
                    // Also returns 1 when the layer already exists; that layer's color is not
                    // changed to colorIndex.
                    return 1;
                });
            }
            catch
            {
                // Only a record that never reached the table is disposed; one already added is
                // cleaned up by the transaction.
                if (rec != null && !added) { try { rec.Dispose(); } catch { } }
                return 0;
            }
        }

        // 折线。
        static int DrawPolyline(IntPtr ctx, IntPtr ptsPtr, IntPtr bulgesPtr, int n, int closed, IntPtr layer, IntPtr handleOut, int cap)
        {
            Polyline pl = null;
            try
            {
                // Fewer than two points cannot form a polyline, and a null point array cannot be
                // read.
                if (ptsPtr == IntPtr.Zero || n < 2) return 0;
                int sz = Marshal.SizeOf(typeof(AcPt));
                pl = new Polyline(n);
                for (int i = 0; i < n; i++)
                {
                    // Points are read at a fixed stride of sizeof(AcPt); the offset is computed in
                    // 64 bits so large offsets don't wrap.
                    AcPt p = Pt(new IntPtr(ptsPtr.ToInt64() + i * sz));
                    double bulge = 0;
                    if (bulgesPtr != IntPtr.Zero)
                    {
                        double[] b = new double[1];
                        // Bulges are an optional parallel array of 8-byte doubles; bulge i shapes
                        // the segment from vertex i to vertex i + 1. Without it every segment is
                        // straight.
                        Marshal.Copy(new IntPtr(bulgesPtr.ToInt64() + i * 8), b, 0, 1);
                        bulge = b[0];
                    }
                    pl.AddVertexAt(i, new Point2d(p.x, p.y), bulge, 0, 0);
                }
                pl.Closed = closed != 0;
                // From here Append owns pl, disposing it if it fails before the entity is added to
                // the drawing; Append never throws, so the catch below disposes only a polyline
                // that did not reach it.
                return Append(pl, layer, handleOut, cap);
            }
            catch { if (pl != null) { try { pl.Dispose(); } catch { } } return 0; }
        }

        // 直线。
        static int DrawSegment(IntPtr ctx, IntPtr aPtr, IntPtr bPtr, IntPtr layer, IntPtr handleOut, int cap)
        {
            try
            {
                // Both end points are required; Z is fixed at 0 on the drawing plane.
                if (aPtr == IntPtr.Zero || bPtr == IntPtr.Zero) return 0;
                AcPt a = Pt(aPtr), b = Pt(bPtr);
                return Append(new Line(new Point3d(a.x, a.y, 0), new Point3d(b.x, b.y, 0)), layer, handleOut, cap);
            }
            catch { return 0; }
        }

        // 单行文字。
        static int DrawTextOn(IntPtr ctx, IntPtr atPtr, double height, IntPtr textPtr, IntPtr layer, IntPtr handleOut, int cap)
        {
            try
            {
                if (atPtr == IntPtr.Zero) return 0;
                AcPt at = Pt(atPtr);
                DBText t = new DBText();
                t.Position = new Point3d(at.x, at.y, 0);
                // The height is passed through as given; null text becomes an empty string through
                // Str.
                t.Height = height;
                t.TextString = Str(textPtr);
                return Append(t, layer, handleOut, cap);
            }
            catch { return 0; }
        }

        /// <summary>往当前空间挂一个实体，并把句柄写回 handleOut。</summary>
        internal static int Append(Entity ent, IntPtr layer, IntPtr handleOut, int cap)
        {
            // A null entity returns 0 before any transaction is touched.
            if (ent == null) return 0;
            // AppendEntity 一返回，实体就归图纸所有；之后任何一步抛异常，再 Dispose 它就是双重释放。
            // owned 只在“还没挂进去”时为真。
            bool owned = true;
            try
            {
                // Read before the transaction so that an empty layer name simply leaves the
                // entity's layer as it is.
                string lay = Str(layer);
                // 没有统一事务就自己开一个事务、追加、提交。
                return WithTx(delegate(Transaction tr) {
                    BlockTableRecord space = Space(tr, OpenMode.ForWrite);
                    // The layer must already exist, normally through EnsureLayer. If setting it
                    // throws, owned is still true, so the catch disposes the entity and returns 0.
                    if (!string.IsNullOrEmpty(lay)) ent.Layer = lay;
                    space.AppendEntity(ent);
                    owned = false;
                    tr.AddNewlyCreatedDBObject(ent, true);
                    // The handle exists once the entity is appended. Under the shared transaction
                    // the object stays on the drawing only if EndEditScope later commits.
                    PutStr(handleOut, cap, HandleOf(ent));
                    return 1;
                });
            }
            catch { if (owned) { try { ent.Dispose(); } catch { } } return 0; }
        }

        // 采样弦高误差（图纸单位）。
        static double Tolerance(IntPtr ctx) { return 0.01; }

        // 在命令行打印一条消息。
        static void Prompt(IntPtr ctx, IntPtr msg)
        {
            // The message goes in as a format argument, so braces inside it are not parsed as
            // format items.
            try { Ed.WriteMessage("{0}", "\n" + Str(msg) + "\n"); }
            catch { }
        }

        // 按弦高误差把一段圆弧采样成点（不含终点）。
        static void ArcTo(List<AcPt> outPts, double cx, double cy, double R, double startAngle, double sweep, double chordTol)
        {
            // The angle per step comes from the sagitta: a chord across angle θ deviates R(1 −
            // cos(θ/2)) from the arc, so θ = 2·acos(1 − tol/R). Example: R = 10, tol = 0.01 gives
            // step ≈ 0.0894 rad, so a quarter arc takes ceil(1.5708/0.0894) = 18 points. With a
            // tiny radius, or tol ≥ R, it stays at 4.
            int n = 4;
            if (R > 1e-9 && chordTol > 0 && chordTol < R)
            {
                // The clamp keeps the acos argument inside [−1, 1] against rounding.
                double step = 2 * Math.Acos(Math.Max(-1, Math.Min(1, 1 - chordTol / R)));
                if (step > 1e-9) n = (int)Math.Ceiling(Math.Abs(sweep) / step);
            }
            // The count is held between 2 and 180 however large the arc or small the tolerance.
            if (n < 2) n = 2;
            if (n > 180) n = 180;
            // Points are taken at i/n of the sweep for i < n, so the end point is never emitted
            // here; callers add it when they need it.
            for (int i = 0; i < n; i++)
            {
                double t = startAngle + sweep * i / n;
                Push(outPts, cx + R * Math.Cos(t), cy + R * Math.Sin(t));
            }
        }

        // 把曲线采样成一串点。
        static bool SampleCurve(Curve c, double chordTol, List<AcPt> outPts, out int closed)
        {
            // closed reports the curve's own Closed flag, read before sampling and defaulting to 0
            // if it throws; the points are appended to outPts, not replacing its contents.
            closed = 0;
            if (c == null) return false;
            try { closed = c.Closed ? 1 : 0; } catch { closed = 0; }

            // 常见类型直接按几何采样，其余按参数等分。
            if (c is Line)
            {
                // A line needs only its two end points, whatever the tolerance.
                Line l = (Line)c;
                Push(outPts, l.StartPoint.X, l.StartPoint.Y);
                Push(outPts, l.EndPoint.X, l.EndPoint.Y);
                return true;
            }
            if (c is Polyline)
            {
                Polyline pl = (Polyline)c;
                int n = pl.NumberOfVertices;
                if (n < 2) return false;
                // Same segment count as in PickChain: n for closed, n - 1 for open.
                int segs = pl.Closed ? n : n - 1;
                for (int i = 0; i < segs; i++)
                {
                    Point2d a = pl.GetPoint2dAt(i), b = pl.GetPoint2dAt((i + 1) % n);
                    double bulge = pl.GetBulgeAt(i);
                    // A straight segment emits only its start point; the next segment or the final
                    // push after the loop supplies its end.
                    if (Math.Abs(bulge) < 1e-12) { Push(outPts, a.X, a.Y); continue; }
                    double dx = b.X - a.X, dy = b.Y - a.Y;
                    double chord = Math.Sqrt(dx * dx + dy * dy);
                    if (chord < 1e-12) { Push(outPts, a.X, a.Y); continue; }
                    // The bulge is tan(sweep/4), so the sign gives the direction, positive meaning
                    // counter-clockwise. Example: a = (0,0), b = (2,0), bulge 1: sweep = π, r =
                    // 2·2/4 = 1, off = 0, center (1,0), start = atan2(0,−1) = π, and the samples
                    // pass through (1,−1).
                    double sweep = 4 * Math.Atan(bulge);
                    double r = chord * (1 + bulge * bulge) / (4 * Math.Abs(bulge));
                    double ux = dx / chord, uy = dy / chord;
                    double off = chord * (1 - bulge * bulge) / (4 * bulge);   // 弦中点到圆心的有符号距离
                    // The center lies off along the left normal (−uy, ux) of the chord, measured
                    // from the chord's midpoint.
                    double cx = (a.X + b.X) * 0.5 - uy * off;
                    double cy = (a.Y + b.Y) * 0.5 + ux * off;
                    double start = Math.Atan2(a.Y - cy, a.X - cx);
                    ArcTo(outPts, cx, cy, r, start, sweep, chordTol);
                }
                // An open polyline adds its last vertex here. A closed one does not repeat the
                // first point, since closed = 1 already tells the core it wraps.
                if (!pl.Closed) { Point2d last = pl.GetPoint2dAt(n - 1); Push(outPts, last.X, last.Y); }
                return outPts.Count >= 2;
            }
            if (c is Arc)
            {
                Arc ar = (Arc)c;
                // The wrap uses <= 0, so an arc whose start and end angles are equal is sampled as
                // a full turn.
                double sweep = ar.EndAngle - ar.StartAngle;
                while (sweep <= 0) sweep += 2 * Math.PI;
                ArcTo(outPts, ar.Center.X, ar.Center.Y, ar.Radius, ar.StartAngle, sweep, chordTol);
                // ArcTo leaves out the end, so the arc's exact end point is added here.
                Push(outPts, ar.EndPoint.X, ar.EndPoint.Y);
                return outPts.Count >= 2;
            }
            if (c is Circle)
            {
                Circle ci = (Circle)c;
                // A full turn starting at angle 0; the start point is not repeated at the end.
                ArcTo(outPts, ci.Center.X, ci.Center.Y, ci.Radius, 0, 2 * Math.PI, chordTol);
                return outPts.Count >= 2;
            }

            // Any other curve type is sampled by parameter. A curve whose parameter range cannot
            // be read is reported as not sampleable.
            double startParam, endParam;
            try { startParam = c.StartParam; endParam = c.EndParam; } catch { return false; }
            double len = 0;
            // The distance at the end parameter is the total length; it stays 0 if that fails,
            // which keeps the default 32 steps.
            try { len = c.GetDistanceAtParameter(endParam); } catch { len = 0; }
            // 步数按 chordTol 估算
            int steps = 32;
            if (len > 0 && chordTol > 0)
            {
                // Example: length 100 and tolerance 0.01 give 100 / sqrt(8·2·0.01) = 250 steps,
                // clamped to 180; length 10 gives 10 / sqrt(0.016) ≈ 79. The result is held
                // between 24 and 180.
                steps = (int)(len / Math.Max(Math.Sqrt(8 * (len / 50.0) * chordTol), 1e-6));
                if (steps < 24) steps = 24;
                if (steps > 180) steps = 180;
            }
            // A closed curve skips the last parameter so its start point is not duplicated; an
            // open one takes steps + 1 points, the end included.
            int total = (closed != 0) ? steps : (steps + 1);
            for (int i = 0; i < total; i++)
            {
                double par = startParam + (endParam - startParam) * i / steps;
                // Points that fail to evaluate are skipped, so the count can come out lower than
                // planned.
                try { Point3d p3 = c.GetPointAtParameter(par); Push(outPts, p3.X, p3.Y); } catch { }
            }
            return outPts.Count >= 2;
        }

        static void Push(List<AcPt> outPts, double x, double y) { AcPt p; p.x = x; p.y = y; outPts.Add(p); }

        static bool EmitBlockRef(BlockReference br, IntPtr hs, IntPtr ls, double tol, AcSelSink sink, FnAddCurve addCurve, IntPtr cbuf, int depth)
        {
            // Nesting deeper than 8 is cut off and counts as nothing emitted at that level.
            if (br == null || depth > 8) return false;
            // 炸出来的图元不进图纸，用完在 finally 里逐个 Dispose。
            DBObjectCollection kids = new DBObjectCollection();
            // Becomes true once at least one curve from this block or its nested blocks reached
            // the sink; GetSelection uses false to fall back to a bounding box.
            bool any = false;
            int sz = Marshal.SizeOf(typeof(AcPt));
            try
            {
                // Explode creates copies that are not in the drawing, so this code must dispose
                // them itself.
                try { br.Explode(kids); }
                catch { return false; }   // 炸不开的块静默跳过
                foreach (object o in kids)
                {
                    Entity kid = o as Entity;
                    if (kid == null) continue;
                    BlockReference subBr = kid as BlockReference;
                    if (subBr != null)
                    {
                        // Nested blocks pass on the outer hs and ls, so every curve is reported
                        // under the top-level block's handle and layer.
                        if (EmitBlockRef(subBr, hs, ls, tol, sink, addCurve, cbuf, depth + 1)) any = true;
                        continue;
                    }
                    Curve c = kid as Curve;
                    if (c == null) continue;
                    List<AcPt> pts = new List<AcPt>();
                    int closed = 0; bool ok = false;
                    try { ok = SampleCurve(c, tol, pts, out closed); }
                    catch { ok = false; }
                    // Children that are not curves, or that sample to fewer than two points, are
                    // skipped without a box.
                    if (!ok || pts.Count < 2) continue;
                    IntPtr pb = IntPtr.Zero;
                    try
                    {
                        // A point buffer for each curve, freed right after addCurve returns, so
                        // the core must copy the points during the call. cbuf is shared and
                        // overwritten for each curve.
                        pb = Marshal.AllocHGlobal(sz * pts.Count);
                        for (int i = 0; i < pts.Count; i++) Marshal.StructureToPtr(pts[i], new IntPtr(pb.ToInt64() + i * sz), false);
                        AcCurveIn ci; ci.handle = hs; ci.layer = ls; ci.pts = pb; ci.nPts = pts.Count; ci.closed = closed;
                        Marshal.StructureToPtr(ci, cbuf, false);
                        addCurve(sink.self, cbuf);
                        any = true;
                    }
                    catch { }
                    finally { if (pb != IntPtr.Zero) Marshal.FreeHGlobal(pb); }
                }
            }
            finally
            {
                // Only this level's copies are disposed here; nested copies are disposed by their
                // own recursive call.
                foreach (DBObject k in kids) { try { k.Dispose(); } catch { } }
            }
            return any;
        }

        static int GetSelection(IntPtr ctx, int allowPrompt, IntPtr sinkPtr)
        {
            try
            {
                // A null sink pointer returns 0 before anything is selected.
                if (sinkPtr == IntPtr.Zero) return 0;
                AcSelSink sink = (AcSelSink)Marshal.PtrToStructure(sinkPtr, typeof(AcSelSink));
                // Both sink functions are required before any selection or sampling starts.
                if (sink.addCurve == IntPtr.Zero || sink.addOther == IntPtr.Zero) return 0;
                FnAddCurve addCurve = (FnAddCurve)Marshal.GetDelegateForFunctionPointer(sink.addCurve, typeof(FnAddCurve));
                FnAddOther addOther = (FnAddOther)Marshal.GetDelegateForFunctionPointer(sink.addOther, typeof(FnAddOther));

                ObjectId[] ids = GrabSet(allowPrompt, "选择要处理的图形（含各图层），回车确认：");
                // An empty result also clears the stored selection, so a following GetTexts cannot
                // reuse an older one.
                if (ids == null || ids.Length == 0) { ClearLastSel(); return 0; }
                s_lastSel = ids; s_lastSelDocKey = DocKey();     // 给 GetTexts 沿用，免得文字和轮廓各弹一次框

                // Always the fixed tolerance from Tolerance (0.01 drawing units); the ctx argument
                // is not used.
                double tol = Tolerance(IntPtr.Zero);
                int sz = Marshal.SizeOf(typeof(AcPt));
                // The two descriptor buffers are reused for every entity and freed only after the
                // whole loop.
                IntPtr cbuf = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(AcCurveIn)));
                IntPtr obuf = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(AcOtherIn)));
                try
                {
                    // Read from the active drawing in its own transaction, separate from any
                    // shared edit transaction.
                    using (Transaction tr = Doc.Database.TransactionManager.StartTransaction())
                    {
                        foreach (ObjectId id in ids)
                        {
                            Entity e = null;
                            // Ids that cannot be opened, for example erased objects, are skipped.
                            try { e = tr.GetObject(id, OpenMode.ForRead) as Entity; } catch { }
                            if (e == null) continue;
                            IntPtr hs = IntPtr.Zero, ls = IntPtr.Zero, pb = IntPtr.Zero;
                            try
                            {
                                // Fresh strings for each entity; the finally below frees them even
                                // when the block branch runs continue.
                                hs = Marshal.StringToHGlobalUni(e.Handle.ToString());
                                ls = Marshal.StringToHGlobalUni(SafeLayer(e));
                                BlockReference br = e as BlockReference;
                                if (br != null)
                                {
                                    // A block that produced at least one curve is done, and its
                                    // own box is not sent.
                                    if (EmitBlockRef(br, hs, ls, tol, sink, addCurve, cbuf, 0)) continue;
                                    // 炸不出曲线：按下面的普通对象处理
                                }
                                List<AcPt> pts = new List<AcPt>();
                                int closed = 0;
                                Curve c = e as Curve;
                                bool ok = false;
                                // Non-curves, and curves that can't be sampled, take the
                                // bounding-box branch instead.
                                try { ok = c != null && SampleCurve(c, tol, pts, out closed); }
                                catch { ok = false; }
                                if (ok)
                                {
                                    // The point buffer is freed in the finally, so addCurve must
                                    // copy the points before it returns.
                                    pb = Marshal.AllocHGlobal(sz * pts.Count);
                                    for (int i = 0; i < pts.Count; i++) Marshal.StructureToPtr(pts[i], new IntPtr(pb.ToInt64() + i * sz), false);
                                    AcCurveIn ci; ci.handle = hs; ci.layer = ls; ci.pts = pb; ci.nPts = pts.Count; ci.closed = closed;
                                    Marshal.StructureToPtr(ci, cbuf, false);
                                    addCurve(sink.self, cbuf);
                                }
                                else
                                {
                                    // 不可采样（文字、图案填充之类）：交包围盒，别因为一个对象挂掉整次采集
                                    AcOtherIn oi = new AcOtherIn(); oi.handle = hs; oi.layer = ls;
                                    try
                                    {
                                        // GeometricExtents can throw for some entities; the object
                                        // is still passed on with valid = 0 instead of being
                                        // dropped.
                                        Extents3d ext = e.GeometricExtents;
                                        oi.box.minx = ext.MinPoint.X; oi.box.miny = ext.MinPoint.Y;
                                        oi.box.maxx = ext.MaxPoint.X; oi.box.maxy = ext.MaxPoint.Y; oi.box.valid = 1;
                                    }
                                    catch { oi.box.valid = 0; }
                                    Marshal.StructureToPtr(oi, obuf, false);
                                    addOther(sink.self, obuf);
                                }
                            }
                            catch { }
                            finally
                            {
                                if (pb != IntPtr.Zero) Marshal.FreeHGlobal(pb);
                                if (hs != IntPtr.Zero) Marshal.FreeHGlobal(hs);
                                if (ls != IntPtr.Zero) Marshal.FreeHGlobal(ls);
                            }
                        }
                        tr.Commit();
                    }
                }
                finally { Marshal.FreeHGlobal(cbuf); Marshal.FreeHGlobal(obuf); }
                // Returns 1 whenever the selection was processed, even if no entity produced
                // output.
                return 1;
            }
            catch { return 0; }   // 不向非托管侧抛异常
        }

        static string DocKey()
        {
            // The active document's Name is the key stored with s_lastSel and compared in
            // GetTexts; null means no usable drawing.
            try { Document d = Doc; return d == null ? null : d.Name; } catch { return null; }
        }

        /// <summary>
        /// Clears the stored selection and its key together, so GetTexts never sees one without the
        /// other.
        /// </summary>
        static void ClearLastSel() { s_lastSel = null; s_lastSelDocKey = null; }

        /// <summary>图层名原样回传；读失败给空串。</summary>
        static string SafeLayer(Entity e)
        {
            // An empty layer string is still sent, so the core always gets a valid string pointer.
            try { string s = e.Layer; return s == null ? "" : s; }
            catch { return ""; }
        }

        /// <summary>
        /// MText yields Contents, which keeps any inline formatting codes; DBText yields
        /// TextString. An empty string still returns true, and EmitText drops it later.
        /// </summary>
        static bool TextOf(Entity e, out string s)
        {
            s = null;
            MText m = e as MText;
            if (m != null) { try { s = m.Contents; } catch { s = null; } return s != null; }
            DBText t = e as DBText;
            if (t != null) { try { s = t.TextString; } catch { s = null; } return s != null; }
            return false;
        }

        /// <summary>MText 按 ActualWidth/ActualHeight、附着点和方向算出的外框。
        /// 取不到尺寸、不在 XY 平面或附着点未知时返回 false。</summary>
        static bool MTextActualBox(MText mt, ref AcBox box)
        {
            // Returns false without touching box, so the caller's fallback box stays in place.
            double w, h;
            try { w = mt.ActualWidth; h = mt.ActualHeight; }
            catch { return false; }
            // The negated tests also reject NaN sizes.
            if (!(w > 0) || !(h > 0)) return false;
            Vector3d n = mt.Normal;
            // The normal must point along Z; any tilt means the 2D box below would be wrong, so
            // the caller falls back to GeometricExtents.
            if (Math.Abs(n.X) > 1e-6 || Math.Abs(n.Y) > 1e-6) return false;   // 非 XY 平面

            double dx, dy;
            // dx and dy move from the insertion point to the lower-left corner in the text's own
            // axes. Example: TopCenter with w = 10 and h = 4 gives dx = −5, dy = −4, so the text
            // spans u from −5 to 5 and v from −4 to 0.
            switch (mt.Attachment)
            {
                case AttachmentPoint.TopLeft: dx = 0; dy = -h; break;
                case AttachmentPoint.TopCenter: dx = -w / 2; dy = -h; break;
                case AttachmentPoint.TopRight: dx = -w; dy = -h; break;
                case AttachmentPoint.MiddleLeft: dx = 0; dy = -h / 2; break;
                case AttachmentPoint.MiddleCenter: dx = -w / 2; dy = -h / 2; break;
                case AttachmentPoint.MiddleRight: dx = -w; dy = -h / 2; break;
                case AttachmentPoint.BottomLeft: dx = 0; dy = 0; break;
                case AttachmentPoint.BottomCenter: dx = -w / 2; dy = 0; break;
                case AttachmentPoint.BottomRight: dx = -w; dy = 0; break;
                // Any other attachment value is not handled here and returns false.
                default: return false;
            }

            double ux = mt.Direction.X, uy = mt.Direction.Y;
            double ul = Math.Sqrt(ux * ux + uy * uy);
            // A zero direction falls back to the X axis.
            if (ul < 1e-12) { ux = 1; uy = 0; } else { ux /= ul; uy /= ul; }
            double vx = -uy, vy = ux;                       // 文字自身 Y 轴（沿“上”方向）

            Point3d loc = mt.Location;
            double minx = double.MaxValue, miny = double.MaxValue, maxx = double.MinValue, maxy = double.MinValue;
            // All four corners are rotated into drawing coordinates, and the box is their
            // axis-aligned hull. Example: location (0,0), BottomLeft, w = 10, h = 4, direction
            // (0,1): the corners are (0,0), (−4,0), (0,10) and (−4,10), giving x −4..0 and y
            // 0..10.
            double[] us = new double[] { dx, dx + w };
            double[] vs = new double[] { dy, dy + h };
            foreach (double u in us)
                foreach (double v in vs)
                {
                    double px = loc.X + ux * u + vx * v, py = loc.Y + uy * u + vy * v;
                    if (px < minx) minx = px;
                    if (py < miny) miny = py;
                    if (px > maxx) maxx = px;
                    if (py > maxy) maxy = py;
                }
            box.minx = minx; box.miny = miny; box.maxx = maxx; box.maxy = maxy; box.valid = 1;
            return true;
        }

        static void EmitText(AcTextSink sink, FnAddText addText, IntPtr tbuf, IntPtr hs, IntPtr ls, string text,
                             Entity boxSrc, AcBox fallback)
        {
            // Empty text is never sent to the core.
            if (string.IsNullOrEmpty(text)) return;
            IntPtr ts = IntPtr.Zero;
            try
            {
                ts = Marshal.StringToHGlobalUni(text);
                AcTextIn ti = new AcTextIn();
                // The box falls back in order: the computed MText box, then the entity's
                // GeometricExtents, then the fallback passed in, which stays if both fail.
                ti.handle = hs; ti.layer = ls; ti.text = ts; ti.box = fallback;
                MText mt = boxSrc as MText;
                AcBox mb = new AcBox();
                if (mt != null && MTextActualBox(mt, ref mb)) ti.box = mb;
                else
                {
                    try
                    {
                        Extents3d ext = boxSrc.GeometricExtents;
                        ti.box.minx = ext.MinPoint.X; ti.box.miny = ext.MinPoint.Y;
                        ti.box.maxx = ext.MaxPoint.X; ti.box.maxy = ext.MaxPoint.Y; ti.box.valid = 1;
                    }
                    catch { }
                }
                // tbuf is shared across calls and the text string is freed in the finally, so
                // addText must copy both during the call.
                Marshal.StructureToPtr(ti, tbuf, false);
                addText(sink.self, tbuf);
            }
            catch { }
            finally { if (ts != IntPtr.Zero) Marshal.FreeHGlobal(ts); }
        }

        /// <summary>块里的文字：块属性，以及炸开后（含嵌套块）的文字。
        /// 属性不在炸开的结果里，要从 AttributeCollection 单独取。</summary>
        static void EmitBlockTexts(BlockReference br, Transaction tr, IntPtr hs, IntPtr ls, AcTextSink sink, FnAddText addText, IntPtr tbuf, int depth)
        {
            // The same nesting limit of 8 as EmitBlockRef.
            if (br == null || depth > 8) return;
            // 块外框给取不到外框的文字当兜底用
            AcBox blockBox = new AcBox();
            // The block's box is used for any text inside it whose own box cannot be read; it
            // stays invalid if the block has no extents.
            try
            {
                Extents3d ext = br.GeometricExtents;
                blockBox.minx = ext.MinPoint.X; blockBox.miny = ext.MinPoint.Y;
                blockBox.maxx = ext.MaxPoint.X; blockBox.maxy = ext.MaxPoint.Y; blockBox.valid = 1;
            }
            catch { blockBox.valid = 0; }

            try
            {
                // Attributes are opened through the calling transaction, because they exist as
                // separate objects in the drawing.
                foreach (ObjectId aid in br.AttributeCollection)
                {
                    AttributeReference ar = null;
                    try { ar = tr.GetObject(aid, OpenMode.ForRead) as AttributeReference; }
                    catch { ar = null; }
                    if (ar == null) continue;
                    string tag = null, val = null;
                    try { tag = ar.Tag; } catch { }
                    // AttributeReference derives from DBText, so its value is read through
                    // TextString; a failure leaves an empty value.
                    try { val = ar.TextString; } catch { }
                    if (val == null) val = "";
                    // Example: tag "QTY" with value "4" gives "QTY：4". A tag with an empty value
                    // is still sent; an empty tag and an empty value give "", which EmitText
                    // drops.
                    string s = string.IsNullOrEmpty(tag) ? val : (tag + "：" + val);
                    EmitText(sink, addText, tbuf, hs, ls, s, ar, blockBox);
                }
            }
            catch { }

            // Exploded copies, disposed in the finally whether or not the loop completes.
            DBObjectCollection kids = new DBObjectCollection();
            try
            {
                try { br.Explode(kids); }
                catch { return; }   // 同上，静默跳过
                foreach (object o in kids)
                {
                    Entity kid = o as Entity;
                    if (kid == null) continue;
                    BlockReference sub = kid as BlockReference;
                    // Nested blocks keep the outer hs and ls, so all their texts are credited to
                    // the top-level block.
                    if (sub != null) { EmitBlockTexts(sub, tr, hs, ls, sink, addText, tbuf, depth + 1); continue; }
                    string s;
                    // Non-text children are ignored; text children use blockBox as their fallback
                    // box.
                    if (TextOf(kid, out s)) EmitText(sink, addText, tbuf, hs, ls, s, kid, blockBox);
                }
            }
            finally { foreach (DBObject k in kids) { try { k.Dispose(); } catch { } } }
        }

        static int GetTexts(IntPtr ctx, int allowPrompt, IntPtr sinkPtr)
        {
            try
            {
                // A null sink pointer returns 0 before anything is read.
                if (sinkPtr == IntPtr.Zero) return 0;
                AcTextSink sink = (AcTextSink)Marshal.PtrToStructure(sinkPtr, typeof(AcTextSink));
                if (sink.addText == IntPtr.Zero) return 0;
                FnAddText addText = (FnAddText)Marshal.GetDelegateForFunctionPointer(sink.addText, typeof(FnAddText));
                string docKey = DocKey();
                // A stored selection from another drawing is cleared, and this call returns 0
                // without prompting, even when allowPrompt is set.
                if (s_lastSel != null && (docKey == null || docKey != s_lastSelDocKey)) { ClearLastSel(); return 0; }   // 切换了图纸，先前集合已失效
                ObjectId[] ids = s_lastSel;             // 沿用刚才弹出的选择集，不再弹一次框
                if (ids == null || ids.Length == 0)
                {
                    if (allowPrompt == 0) return 0;    // 不许弹选择框时直接返回
                    // Prompts only when there is no usable stored selection and prompting is
                    // allowed.
                    ids = GrabSet(allowPrompt, "选择含【数量】说明的文字：");
                    if (ids == null || ids.Length == 0) return 0;
                }
                IntPtr tbuf = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(AcTextIn)));
                try
                {
                    // A read-only transaction on the active drawing, like GetSelection's.
                    using (Transaction tr = Doc.Database.TransactionManager.StartTransaction())
                    {
                        foreach (ObjectId id in ids)
                        {
                            Entity e = null;
                            try { e = tr.GetObject(id, OpenMode.ForRead) as Entity; }
                            catch { }
                            if (e == null) continue;
                            IntPtr hs = IntPtr.Zero, ls = IntPtr.Zero;
                            try
                            {
                                hs = Marshal.StringToHGlobalUni(e.Handle.ToString());
                                ls = Marshal.StringToHGlobalUni(SafeLayer(e));
                                BlockReference br = e as BlockReference;
                                // Blocks send their attributes and exploded texts; continue still
                                // runs the finally that frees hs and ls.
                                if (br != null) { EmitBlockTexts(br, tr, hs, ls, sink, addText, tbuf, 0); continue; }
                                string s;
                                // A top-level text gets an invalid default box as fallback, so the
                                // box stays invalid if its extents can't be read.
                                if (TextOf(e, out s)) EmitText(sink, addText, tbuf, hs, ls, s, e, default(AcBox));
                            }
                            catch { }
                            finally { if (ls != IntPtr.Zero) Marshal.FreeHGlobal(ls); if (hs != IntPtr.Zero) Marshal.FreeHGlobal(hs); }
                        }
                        tr.Commit();
                    }
                }
                finally { Marshal.FreeHGlobal(tbuf); }
                // Returns 1 even when no text was found; an empty result is not an error.
                return 1;
            }
            catch { return 0; }   // 同上：不向非托管侧抛
        }

        /// <summary>删除句柄列表里的实体。n 来自非托管侧，先校上限再读指针。</summary>
        static int Erase(IntPtr ctx, IntPtr handlesPtr, int n)
        {
            try
            {
                // A null handle array returns 0 before any transaction is touched.
                if (handlesPtr == IntPtr.Zero) return 0;
                // A bad count returns 0 before any pointer is read; a count above the limit is
                // also recorded for EditTrouble.
                if (!CountOk(n, "要删除的对象")) return 0;
                // Under a shared transaction the erasures become permanent only if EndEditScope
                // commits.
                return WithTx(delegate(Transaction tr) {
                    int dirty = 0;
                    for (int i = 0; i < n; i++)
                    {
                        ObjectId id;
                        // The array holds n pointers to UTF-16 handle strings, spaced IntPtr.Size
                        // apart; handles that don't resolve are skipped.
                        if (!IdOf(Str(Marshal.ReadIntPtr(handlesPtr, i * IntPtr.Size)), out id)) continue;
                        try
                        {
                            // Opening erased objects too lets GetObject succeed on them, so only
                            // the Erase call below can fail.
                            Entity e = tr.GetObject(id, OpenMode.ForWrite, false, /*openErased*/ true) as Entity;
                            if (e == null) continue;
                            // 已擦除（前一轮残留、或同批句柄重复）再 Erase 会抛，吞掉正常继续
                            e.Erase();
                            // Returns 1 if at least one object was erased, otherwise 0, which
                            // cannot tell empty input apart from all handles failing.
                            dirty = 1;
                        }
                        catch { }
                    }
                    return dirty;
                });
            }
            catch { return 0; }
        }

        /// <summary>高亮：把这批实体设成先选集合。高亮是副作用，失败无所谓；
        /// 一个句柄都认不出来时不动选择集。</summary>
        static void Select(IntPtr ctx, IntPtr handlesPtr, int n)
        {
            try
            {
                // A null handle array is ignored without touching the selection.
                if (handlesPtr == IntPtr.Zero) return;
                // A bad count returns without reading any handle.
                if (!CountOk(n, "要高亮的对象")) return;
                List<ObjectId> ids = new List<ObjectId>();
                for (int i = 0; i < n; i++)
                {
                    ObjectId id;
                    if (IdOf(Str(Marshal.ReadIntPtr(handlesPtr, i * IntPtr.Size)), out id)) ids.Add(id);
                }
                if (ids.Count == 0) return;            // 指向图上没有的东西时什么都不选
                // This replaces the preselection. GrabSet takes a preselection first, so these
                // objects become the set a later GetSelection or GetTexts picks up without
                // prompting.
                Ed.SetImpliedSelection(ids.ToArray());
            }
            catch { }
        }

        /// <summary>函数表只建一次，之后一直复用。</summary>
        static IntPtr s_vtbl = IntPtr.Zero;
        /// <summary>
        /// The delegate form in which Keep is handed to Dim32.Fill and Nest32.Fill.
        /// </summary>
        internal delegate IntPtr KeepFn(Delegate d);

        internal static IntPtr Vtbl()
        {
            // Built once; every later call returns the same unmanaged table.
            if (s_vtbl != IntPtr.Zero) return s_vtbl;
            AcHostVtbl v = new AcHostVtbl();
            // size is the marshalled size of AcHostVtbl, and abiVersion is fixed at 1.
            v.size = (uint)Marshal.SizeOf(typeof(AcHostVtbl)); v.abiVersion = 1;
            v.Tolerance = Keep(new FnTolerance(Tolerance));
            v.Prompt = Keep(new FnPrompt(Prompt));
            v.GetSelection = Keep(new FnGetSelection(GetSelection));
            v.GetTexts = Keep(new FnGetTexts(GetTexts));
            v.Erase = Keep(new FnErase(Erase));
            v.Select = Keep(new FnSelect(Select));
            v.PickChain = Keep(new FnPickChain(PickChain));
            v.AskReal = Keep(new FnAskReal(AskReal));
            v.AskPoint = Keep(new FnAskPoint(AskPoint));
            v.EnsureLayer = Keep(new FnEnsureLayer(EnsureLayer));
            v.DrawPolyline = Keep(new FnDrawPolyline(DrawPolyline));
            v.DrawSegment = Keep(new FnDrawSegment(DrawSegment));
            v.DrawTextOn = Keep(new FnDrawTextOn(DrawTextOn));
            // Dim32.Fill and Nest32.Fill receive the table by ref together with Keep; any
            // delegates they register through Keep are kept alive in the same list.
            Dim32.Fill(ref v, Keep);
            Nest32.Fill(ref v, Keep);
            // The table's memory is never freed, so the pointer stays valid for the life of the
            // process.
            s_vtbl = Marshal.AllocHGlobal((int)v.size);
            Marshal.StructureToPtr(v, s_vtbl, false);
            return s_vtbl;
        }
        /// <summary>
        /// Each call adds a reference to s_keepAlive and returns the delegate's native entry point.
        /// </summary>
        internal static IntPtr Keep(Delegate d)
        {
            s_keepAlive.Add(d);          // 长期持有，免得 GC 回收后留下悬空指针
            return Marshal.GetFunctionPointerForDelegate(d);
        }
        /// <summary>
        /// Only grows; since Vtbl builds the table once, each callback is added once.
        /// </summary>
        static readonly List<object> s_keepAlive = new List<object>();

        /// <summary>最近一次选择集，GetTexts 沿用；换图纸后失效。</summary>
        static ObjectId[] s_lastSel = null;
        /// <summary>
        /// The document Name recorded together with s_lastSel; GetTexts reuses the ids only while
        /// the active document's Name matches.
        /// </summary>
        static string s_lastSelDocKey = null;
    }
}
