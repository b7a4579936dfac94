/*
 * Helpers for native callers: they read points and strings from caller pointers through Pt and
 * Str, and change the drawing one transaction per call. Results go back by copying strings into
 * caller buffers with PutStr, or by calling function pointers taken from caller sink structs, one
 * call per text or layer name. Nearly every entry point catches all exceptions and reports failure
 * as 0, or falls back to a default value. The ctx argument is never read. The
 * curve helpers gather objects from the pre-selection or from a prompt, then break each curve into
 * straight and bulged segments.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Acute.Panel
{
    internal static partial class Dim32
    {
        // ---------------- 引线 ----------------

        // 建一条带箭头的引线，多行文字作为注释放在最后一个折点的上方（Z 一律取 0）。
        // handleOut 返回引线的句柄；引线建不成时返回文字的句柄。
        private static int CreateLeader(IntPtr ctx, IntPtr ptsPtr, int nPts,
            IntPtr textPtr, double textHeight, IntPtr layerPtr, IntPtr handleOut, int handleCap)
        {
            // Declared outside the try so the outer catch can dispose objects that were created
            // but never appended; the Added flags record when the database took ownership, after
            // which disposing is no longer this code's job.
            MText mt = null; Leader ld = null;
            bool mtAdded = false, ldAdded = false;
            try
            {
                // Rejects a null array or a count outside 2..256 before any layer or database
                // change is made.
                if (ptsPtr == IntPtr.Zero || nPts < 2 || nPts > kMaxLeaderPts) return 0;
                int sz = Marshal.SizeOf(typeof(AcPt));
                AcPt[] pts = new AcPt[nPts];
                // Point i is read at byte offset i times the marshaled AcPt size, so the caller's
                // array must be packed with exactly that stride.
                for (int i = 0; i < nPts; i++) pts[i] = Pt(new IntPtr(ptsPtr.ToInt64() + (long)i * sz));
                // A zero or negative height falls back to 2.5; the same value later becomes the
                // leader's Dimtxt.
                if (textHeight <= 0) textHeight = 2.5;
                string lay = Str(layerPtr);
                // The layer is ensured before the transaction starts; an empty name leaves both
                // entities on the current layer.
                if (lay.Length > 0) EnsureLayer(lay, 4);

                using (Transaction tr = Db.TransactionManager.StartTransaction())
                {
                    BlockTableRecord space = Space(tr, OpenMode.ForWrite);
                    // MText（引线的文字）。
                    mt = new MText();
                    mt.TextHeight = textHeight;
                    mt.Contents = ToMTextCodes(Str(textPtr));
                    // 文字放在折点（最后一点）的上方：MText 的 Location 是它左下角的点，上移 0.15 个文字高度。
                    mt.Location = new Point3d(pts[nPts - 1].x, pts[nPts - 1].y + textHeight * 0.15, 0);
                    mt.Attachment = AttachmentPoint.BottomLeft;
                    space.AppendEntity(mt);
                    mtAdded = true;
                    // The flag is set straight after AppendEntity, because from then on the outer
                    // catch must not dispose the text.
                    tr.AddNewlyCreatedDBObject(mt, true);
                    if (lay.Length > 0) mt.Layer = lay;
                    // The text handle is taken now so it can still be reported if building the
                    // leader fails below.
                    string mTextHandle = mt.Handle.ToString();

                    // 引线（折线）。
                    bool hasLeader = false;
                    // The leader has its own try, so a leader failure still commits the text and
                    // the call returns 1 with the text handle.
                    try
                    {
                        ld = new Leader();
                        for (int i = 0; i < nPts; i++) ld.AppendVertex(new Point3d(pts[i].x, pts[i].y, 0.0));
                        space.AppendEntity(ld);
                        ldAdded = true;
                        tr.AddNewlyCreatedDBObject(ld, true);
                        if (lay.Length > 0) ld.Layer = lay;
                        ld.HasArrowHead = true;
                        ld.Dimtxt = textHeight;
                        // Attaching the MText as the annotation and then calling EvaluateLeader
                        // lets the leader recompute its geometry against the text.
                        ld.Annotation = mt.ObjectId;
                        ld.EvaluateLeader();
                        hasLeader = true;
                    }
                    catch
                    {
                        // An appended leader is erased inside the transaction, which then commits
                        // it as erased; one never appended is only disposed.
                        if (ldAdded) { try { ld.Erase(); } catch { } }
                        else if (ld != null) { try { ld.Dispose(); } catch { } }
                        ld = null;
                    }
                    // The handle text is written to handleOut, bounded by handleCap through
                    // PutStr.
                    PutStr(handleOut, handleCap, hasLeader ? ld.Handle.ToString() : mTextHandle);
                    tr.Commit();
                }
                return 1;
            }
            catch { if (ld != null && !ldAdded) { try { ld.Dispose(); } catch { } } if (mt != null && !mtAdded) { try { mt.Dispose(); } catch { } } return 0; }
        }

        /// <summary>
        /// True only when a '[' has a ']' after it with at least one character between, and the
        /// first '/' after the '[' comes before that ']'. Example: "Pick [Yes/No]" gives lb=5,
        /// sl=9, rb=12, so true; "Name [x]" has no slash, so false.
        /// </summary>
        private static bool IsOptionPrompt(string prompt)
        {
            if (string.IsNullOrEmpty(prompt)) return false;
            int lb = prompt.IndexOf('[');
            int rb = lb < 0 ? -1 : prompt.IndexOf(']', lb + 1);
            return lb >= 0 && rb > lb + 1 && prompt.IndexOf('/', lb + 1) is int sl && sl >= 0 && sl < rb;
        }

        /// <summary>
        /// Null, empty and whitespace-only strings all count as blank.
        /// </summary>
        private static bool IsBlank(string s)
        {
            if (s == null || s.Length == 0) return true;
            for (int i = 0; i < s.Length; i++) if (!char.IsWhiteSpace(s[i])) return false;
            return true;
        }

        /// <summary>
        /// Shows "\n&lt;prompt&gt; &lt;default&gt;: ", with the angle-bracket part only when a
        /// default exists, and copies the answer into outBuf. Prompts with a bracketed option list
        /// turn off AllowSpaces, so a space ends input the way Enter does.
        /// </summary>
        private static int AskString(IntPtr ctx, IntPtr promptPtr, IntPtr defPtr, IntPtr outBuf, int cap)
        {
            try
            {
                if (outBuf == IntPtr.Zero || cap <= 0) return 0;
                string def = Str(defPtr);
                string tip = "\n" + Str(promptPtr);
                if (def.Length > 0) tip += " <" + def + ">";
                tip += ": ";
                var opts = new PromptStringOptions(tip);
                bool optPrompt = IsOptionPrompt(Str(promptPtr));
                opts.AllowSpaces = !optPrompt;
                var res = Ed.GetString(opts);
                // A bare Enter (status None) or an all-blank answer yields the default and returns
                // 1; with an empty default the caller gets an empty string.
                if (res.Status == PromptStatus.None ||
                    (res.Status == PromptStatus.OK && IsBlank(res.StringResult)))
                { PutStr(outBuf, cap, def); return 1; }
                // Cancel and any other non-OK status return 0 and leave outBuf untouched.
                if (res.Status != PromptStatus.OK) return 0;
                PutStr(outBuf, cap, res.StringResult); return 1;
            }
            catch { return 0; }
        }
        /// <summary>
        /// handlesPtr points to n pointers, each to a handle string. Every entity that resolves is
        /// scaled about the base point with Z forced to 0. Returns 1 if at least one entity was
        /// transformed.
        /// </summary>
        private static int ScaleEntities(IntPtr ctx, IntPtr handlesPtr, int n, IntPtr basePtr, double factor)
        {
            try
            {
                if (handlesPtr == IntPtr.Zero || n <= 0 || basePtr == IntPtr.Zero) return 0;
                // Written as !(factor > 0) so that NaN is rejected together with zero and
                // negatives.
                if (!(factor > 0)) return 0;
                AcPt c = Pt(basePtr);
                var mx = Matrix3d.Scaling(factor, new Point3d(c.x, c.y, 0));
                int ok = 0;
                using (Transaction tr = Db.TransactionManager.StartTransaction())
                {
                    for (int i = 0; i < n; i++)
                    {
                        string h = Str(Marshal.ReadIntPtr(handlesPtr, i * IntPtr.Size));
                        // Handles that do not resolve are skipped without failing the whole call.
                        if (!IdOf(h, out ObjectId id)) continue;
                        try
                        {
                            // The last argument opens entities on locked layers as well; objects
                            // that are not entities are skipped.
                            Entity e = tr.GetObject(id, OpenMode.ForWrite, false, true) as Entity;
                            if (e == null) continue;
                            e.TransformBy(mx);
                            ok = 1;
                        }
                        catch { }
                    }
                    tr.Commit();
                }
                return ok;
            }
            catch { return 0; }
        }

        /// <summary>
        /// Reads DIMSCALE; a stored value of 0 or less, or any read or conversion failure, yields
        /// 1.
        /// </summary>
        private static double DimStyleScale(IntPtr ctx)
        {
            try
            {
                object v = Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("DIMSCALE");
                double d = Convert.ToDouble(v);
                return d > 0 ? d : 1;
            }
            catch { return 1; }
        }

        // 设置系统变量 DIMSCALE（ctx 未用）。scale 须大于 0，成功返回 1。
        private static int SetDimStyleScale(IntPtr ctx, double scale)
        {
            try
            {
                // The negated test also rejects NaN.
                if (!(scale > 0)) return 0;
                Autodesk.AutoCAD.ApplicationServices.Core.Application.SetSystemVariable("DIMSCALE", scale);
                return 1;
            }
            catch { return 0; }
        }

        /// <summary>
        /// Moves the dimension named by the handle string onto the layer, creating the layer first.
        /// Returns 0 for an empty name, or when OpenDimForWrite finds no dimension. In that case
        /// the transaction is disposed without commit, but the layer ensured before it remains.
        /// </summary>
        private static int SetDimLayer(IntPtr ctx, IntPtr handle, IntPtr layerPtr)
        {
            try
            {
                string layer = Str(layerPtr);
                if (layer.Length == 0) return 0;
                EnsureLayer(layer, kDimLayerColor);
                using (Transaction tr = Db.TransactionManager.StartTransaction())
                {
                    Dimension dim = OpenDimForWrite(tr, Str(handle));
                    if (dim == null) return 0;
                    dim.Layer = layer;
                    tr.Commit();
                }
                return 1;
            }
            catch { return 0; }
        }

        /// <summary>
        /// Resolves a font through the host's font search. The name is tried as given, then with
        /// ".shx" appended only when it has no extension; "txt" tries "txt" then "txt.shx". If
        /// nothing is found the input is returned unchanged, and null or empty input comes back as
        /// is.
        /// </summary>
        private static string FindFontFile(string name, Database db)
        {
            if (string.IsNullOrEmpty(name)) return name;
            try
            {
                string a = HostApplicationServices.Current.FindFile(name, db, FindFileHint.FontFile);
                if (!string.IsNullOrEmpty(a)) return a;
            }
            catch { }
            if (!System.IO.Path.HasExtension(name))
            {
                try
                {
                    string a = HostApplicationServices.Current.FindFile(name + ".shx", db, FindFileHint.FontFile);
                    if (!string.IsNullOrEmpty(a)) return a;
                }
                catch { }
            }
            return name;
        }

        // 取文字样式的字体信息（ttf/shx + 粗斜体 + 符号集 + bigfont）。
        private static void FontOf(Transaction tr, ObjectId styleId, Database db,
            out string face, out string bigFont, out int isTtf, out int bold, out int italic, out int charset)
        {
            // Every output is given a default first, so each early return leaves defined values
            // for the caller.
            face = ""; bigFont = ""; isTtf = 0; bold = 0; italic = 0; charset = 0;
            try
            {
                TextStyleTableRecord s = tr.GetObject(styleId, OpenMode.ForRead) as TextStyleTableRecord;
                if (s == null) return;
                try
                {
                    Autodesk.AutoCAD.GraphicsInterface.FontDescriptor fd = s.Font;
                    // A non-empty TrueType typeface wins: the TTF fields are filled and the method
                    // returns, so bigFont stays empty for TrueType styles.
                    if (!string.IsNullOrEmpty(fd.TypeFace))
                    {
                        face = fd.TypeFace;
                        isTtf = 1;
                        bold = fd.Bold ? 1 : 0;
                        italic = fd.Italic ? 1 : 0;
                        charset = fd.CharacterSet;
                        return;
                    }
                }
                catch { }
                // On the SHX path isTtf stays 0, and the main and big font files are each resolved
                // to a path when the search finds them.
                if (!string.IsNullOrEmpty(s.FileName))
                    face = FindFontFile(s.FileName, db);
                try
                {
                    if (!string.IsNullOrEmpty(s.BigFontFileName))
                        bigFont = FindFontFile(s.BigFontFileName, db);
                }
                catch { }
            }
            catch { }
        }

        /// <summary>
        /// Packs one DBText into the caller-supplied buf as AcTextGeomIn and passes it to add. The
        /// five strings live in HGlobal memory only for that call and are freed in finally, so the
        /// callback must copy anything it keeps. Empty text is never reported.
        /// </summary>
        private static void EmitTextGeom(AcTextGeomSink sink, FnAddTextGeom add, IntPtr buf,
            Transaction tr, Database db, DBText tx, string handle, string layer)
        {
            if (tx == null) return;
            string s = null; try { s = tx.TextString; } catch { }
            if (string.IsNullOrEmpty(s)) return;
            IntPtr ph = IntPtr.Zero, pl = IntPtr.Zero, pt = IntPtr.Zero, pf = IntPtr.Zero, pb = IntPtr.Zero;
            try
            {
                FontOf(tr, tx.TextStyleId, db, out string face, out string big, out int isTtf, out int bold, out int italic, out int charset);
                ph = Marshal.StringToHGlobalUni(handle);
                pl = Marshal.StringToHGlobalUni(layer ?? "");
                pt = Marshal.StringToHGlobalUni(s);
                pf = Marshal.StringToHGlobalUni(face ?? "");
                pb = Marshal.StringToHGlobalUni(big ?? "");
                AcTextGeomIn d = new AcTextGeomIn();
                // The size field carries the marshaled struct size.
                d.size = (uint)Marshal.SizeOf(typeof(AcTextGeomIn));
                d.handle = ph; d.layer = pl; d.text = pt; d.font = pf; d.bigFont = pb;
                Point3d p = tx.Position, q = p;
                // If AlignmentPoint cannot be read, the alignment point stays equal to the
                // insertion point.
                try { q = tx.AlignmentPoint; } catch { }
                d.insert.x = p.X; d.insert.y = p.Y;
                d.alignPt.x = q.X; d.alignPt.y = q.Y;
                d.height = tx.Height;
                d.rotationRad = tx.Rotation;
                d.widthFactor = tx.WidthFactor;
                d.obliqueRad = tx.Oblique;
                // The alignment modes are sent as the integer values of the host's enums.
                d.hAlign = (int)tx.HorizontalMode;
                d.vAlign = (int)tx.VerticalMode;
                d.isTrueType = isTtf;
                d.bold = bold;
                d.italic = italic;
                d.charset = charset;
                // fDeleteOld is false, so buf is overwritten on each call without freeing what the
                // previous struct held; those string pointers are freed by this method instead.
                Marshal.StructureToPtr(d, buf, false);
                add(sink.self, buf);
            }
            catch { }
            finally
            {
                if (ph != IntPtr.Zero) Marshal.FreeHGlobal(ph);
                if (pl != IntPtr.Zero) Marshal.FreeHGlobal(pl);
                if (pt != IntPtr.Zero) Marshal.FreeHGlobal(pt);
                if (pf != IntPtr.Zero) Marshal.FreeHGlobal(pf);
                if (pb != IntPtr.Zero) Marshal.FreeHGlobal(pb);
            }
        }

        // 取所选文字的几何明细。
        private static int GetTextGeoms(IntPtr ctx, int allowPrompt, IntPtr sinkPtr)
        {
            try
            {
                // Reads the sink struct and turns its addText pointer into a delegate. A null sink
                // or null callback returns 0 before any selection prompt.
                if (sinkPtr == IntPtr.Zero) return 0;
                AcTextGeomSink sk = (AcTextGeomSink)Marshal.PtrToStructure(sinkPtr, typeof(AcTextGeomSink));
                if (sk.addText == IntPtr.Zero) return 0;
                FnAddTextGeom add = (FnAddTextGeom)Marshal.GetDelegateForFunctionPointer(sk.addText, typeof(FnAddTextGeom));
                // GrabSet picks the objects, possibly prompting depending on allowPrompt; an empty
                // or cancelled selection returns 0.
                ObjectId[] ids = GrabSet(allowPrompt, "选择要转成线的文字：");
                if (ids == null || ids.Length == 0) return 0;
                Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return 0;
                Database db = doc.Database;
                // One buffer sized for AcTextGeomIn is reused for every emitted text and freed in
                // finally.
                IntPtr buf = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(AcTextGeomIn)));
                try
                {
                    using (Transaction tr = db.TransactionManager.StartTransaction())
                    {
                        foreach (ObjectId id in ids)
                        {
                            Entity en = null;
                            try { en = tr.GetObject(id, OpenMode.ForRead) as Entity; } catch { }
                            if (en == null) continue;
                            string handle, layer;
                            // Each reported text carries the handle and layer of the selected
                            // entity, so all pieces of one MText share its handle.
                            try { handle = en.Handle.ToString(); layer = en.Layer; } catch { continue; }
                            try
                            {
                                MText mt = en as MText;
                                if (mt != null)
                                {
                                    DBObjectCollection exploded = new DBObjectCollection();
                                    // MText is exploded into separate DBText pieces, and each one
                                    // is reported. The pieces are not in the database, so they are
                                    // disposed right after.
                                    mt.Explode(exploded);
                                    foreach (DBObject o in exploded)
                                    {
                                        DBText t = o as DBText;
                                        if (t != null) EmitTextGeom(sk, add, buf, tr, db, t, handle, layer);
                                        try { o.Dispose(); } catch { }
                                    }
                                    continue;
                                }
                                if (en is BlockReference) continue; // 块参照不展开
                                DBText dt = en as DBText;
                                // Only DBText and MText produce output; other entity types are
                                // passed over without a message.
                                if (dt != null) EmitTextGeom(sk, add, buf, tr, db, dt, handle, layer);
                            }
                            catch { }
                        }
                        tr.Commit();
                    }
                }
                finally { Marshal.FreeHGlobal(buf); }
                // Returns 1 once the loop ends, even if nothing was emitted.
                return 1;
            }
            catch { return 0; }
        }

        /// <summary>
        /// Calls the sink once per layer name, each as a temporary UTF-16 string freed straight
        /// after the call. Xref-dependent layers and empty names are skipped, and a failure on one
        /// layer does not stop the rest.
        /// </summary>
        private static int GetLayerNames(IntPtr ctx, IntPtr sinkPtr)
        {
            try
            {
                if (sinkPtr == IntPtr.Zero) return 0;
                AcNameSink sk = (AcNameSink)Marshal.PtrToStructure(sinkPtr, typeof(AcNameSink));
                if (sk.addName == IntPtr.Zero) return 0;
                FnAddName add = (FnAddName)Marshal.GetDelegateForFunctionPointer(sk.addName, typeof(FnAddName));
                Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return 0;
                Database db = doc.Database;
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    LayerTable lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
                    foreach (ObjectId id in lt)
                    {
                        IntPtr hp = IntPtr.Zero;
                        try
                        {
                            LayerTableRecord ltr = tr.GetObject(id, OpenMode.ForRead) as LayerTableRecord;
                            if (ltr == null || ltr.IsDependent || string.IsNullOrEmpty(ltr.Name)) continue;
                            hp = Marshal.StringToHGlobalUni(ltr.Name);
                            add(sk.self, hp);
                        }
                        catch { }
                        finally
                        {
                            if (hp != IntPtr.Zero) Marshal.FreeHGlobal(hp);
                        }
                    }
                    tr.Commit();
                }
                return 1;
            }
            catch { return 0; }
        }

        /// <summary>
        /// Uses the host main window handle, falling back to the process main window when that is
        /// unavailable, then brings it to the foreground; all failures are ignored.
        /// </summary>
        private static void FocusHost()
        {
            try
            {
                IntPtr h = IntPtr.Zero;
                try
                {
                    Autodesk.AutoCAD.Windows.Window w = Autodesk.AutoCAD.ApplicationServices.Core.Application.MainWindow;
                    if (w != null) h = w.Handle;
                }
                catch { }
                if (h == IntPtr.Zero)
                {
                    using (System.Diagnostics.Process p = System.Diagnostics.Process.GetCurrentProcess())
                        h = p.MainWindowHandle;
                }
                if (h != IntPtr.Zero) SetForegroundWindow(h);
            }
            catch { }
        }

        /// <summary>
        /// A non-empty pre-selection is used first and then cleared, so a later call will not reuse
        /// it. Without one, allowPrompt 0 returns null; otherwise the host is focused and the user
        /// is prompted. Cancel or an empty pick gives null.
        /// </summary>
        private static ObjectId[] GrabCurveSet(int allowPrompt, string prompt)
        {
            try
            {
                // 先用已有的隐式选择（先选后执行）。
                PromptSelectionResult imp = Ed.SelectImplied();
                if (imp.Status == PromptStatus.OK && imp.Value != null && imp.Value.Count > 0)
                {
                    ObjectId[] ids = imp.Value.GetObjectIds();
                    try { Ed.SetImpliedSelection(new ObjectId[0]); } catch { }
                    try { Ed.WriteMessage("{0}", "\n已沿用先选的 " + ids.Length + " 个对象。\n"); } catch { }
                    return ids;
                }
            }
            catch { }
            if (allowPrompt == 0) return null;
            FocusHost(); // 让主窗口到前台，再提示选择。
            PromptSelectionOptions opts = new PromptSelectionOptions();
            opts.MessageForAdding = "\n" + prompt;
            PromptSelectionResult res = Ed.GetSelection(opts);
            if (res.Status != PromptStatus.OK || res.Value == null || res.Value.Count == 0) return null;
            return res.Value.GetObjectIds();
        }

        // 追加一段（起点与终点重合的不追加）。
        private static void PushSeg(List<AcChainSeg> v, double ax, double ay, double bx, double by, double bulge)
        {
            // A segment whose end points differ by less than 1e-12 on both axes is dropped, so
            // zero-length input adds nothing.
            if (Math.Abs(bx - ax) < 1e-12 && Math.Abs(by - ay) < 1e-12) return;
            AcChainSeg s;
            s.a.x = ax; s.a.y = ay; s.b.x = bx; s.b.y = by; s.bulge = bulge;
            v.Add(s);
        }

        // 把曲线转成折链段（圆弧段用 bulge 表示）。
        private static bool CurveToSegs(Curve c, List<AcChainSeg> segs, out int closed, int depth)
        {
            // closed is reset first; depth above 2 stops the recursion used for exploded
            // polylines.
            closed = 0;
            if (c == null || depth > 2) return false;
            // 射线、构造线、引线不转。
            if (c is Ray || c is Xline || c is Leader) return false;
            int n0 = segs.Count;

            // 直线 → 一段。
            Line ln = c as Line;
            // Returns true only if the segment survived PushSeg, so a zero-length line reports
            // false.
            if (ln != null) { PushSeg(segs, ln.StartPoint.X, ln.StartPoint.Y, ln.EndPoint.X, ln.EndPoint.Y, 0); return segs.Count > n0; }

            // 圆弧 → 一段（bulge = tan(圆心角/4)）；圆 → 两个半圆。
            Arc ar = c as Arc;
            if (ar != null)
            {
                // The sweep is made positive. For example, a start of 350° and an end of 10° gives
                // -340°, then 20°, so the bulge is tan(5°), about 0.0875.
                double sweep = ar.EndAngle - ar.StartAngle;
                while (sweep <= 0) sweep += 2 * Math.PI;
                PushSeg(segs, ar.StartPoint.X, ar.StartPoint.Y, ar.EndPoint.X, ar.EndPoint.Y, Math.Tan(sweep / 4));
                return segs.Count > n0;
            }
            Circle ci = c as Circle;
            if (ci != null)
            {
                double r = ci.Radius;
                if (!(r > 0)) return false;
                Point3d ce = ci.Center;
                // A circle becomes two half-circles with bulge 1 (tan of 180°/4), from the
                // rightmost point to the leftmost and back; success needs both segments.
                PushSeg(segs, ce.X + r, ce.Y, ce.X - r, ce.Y, 1);
                PushSeg(segs, ce.X - r, ce.Y, ce.X + r, ce.Y, 1);
                closed = 1;
                return segs.Count == n0 + 2;
            }
            // 轻量多段线：逐顶点，带各段的 bulge。
            Polyline pl = c as Polyline;
            if (pl != null)
            {
                int nV = pl.NumberOfVertices;
                if (nV < 2) return false;
                bool wrap = pl.Closed;
                // A closed polyline adds one more segment, and the modulo wraps its end to vertex
                // 0. With 4 vertices that gives 4 segments, the last from vertex 3 to 0, each
                // using the bulge stored at its start vertex.
                int nSeg = wrap ? nV : nV - 1;
                for (int i = 0; i < nSeg; i++)
                {
                    Point2d pa = pl.GetPoint2dAt(i), pb = pl.GetPoint2dAt((i + 1) % nV);
                    PushSeg(segs, pa.X, pa.Y, pb.X, pb.Y, pl.GetBulgeAt(i));
                }
                closed = wrap ? 1 : 0;
                return segs.Count > n0;
            }
            // 二维/三维多段线：分解后逐个转换。
            if (c is Polyline2d || c is Polyline3d)
            {
                DBObjectCollection kids = new DBObjectCollection();
                bool ok = true;
                // If Explode throws, the children are still disposed and the result is false,
                // though closed is still set from the curve.
                try { c.Explode(kids); } catch { ok = false; }
                foreach (DBObject ch in kids)
                {
                    if (ok) { try { CurveToSegs(ch as Curve, segs, out int _, depth + 1); } catch { } }
                    try { ch.Dispose(); } catch { }
                }
                closed = c.Closed ? 1 : 0;
                return ok && segs.Count > n0;
            }
            // 其余曲线：按参数均分取点（32..512 段）。
            double p0 = c.StartParam, p1 = c.EndParam;
            if (!(p1 > p0)) return false;
            double len = 0; try { len = c.GetDistanceAtParameter(p1); } catch { len = 0; }
            // The segment count is length/0.5, clamped to 32..512: length 40 gives 80, length 5
            // gives 32, length 1000 gives 512. If the length cannot be read it counts as 0, which
            // gives 32.
            int seg = (int)Math.Ceiling(len / 0.5);
            if (seg < 32) seg = 32;
            if (seg > 512) seg = 512;
            Point3d pp = c.GetPointAtParameter(p0);
            for (int i = 1; i <= seg; i++)
            {
                Point3d pc;
                // Points are spaced evenly in parameter, not in distance. A sample that throws is
                // skipped, so the next segment starts from the last good point.
                try { pc = c.GetPointAtParameter(p0 + (p1 - p0) * i / seg); } catch { continue; }
                PushSeg(segs, pp.X, pp.Y, pc.X, pc.Y, 0);
                pp = pc;
            }
            closed = c.Closed ? 1 : 0;
            return segs.Count > n0;
        }
    }
}
