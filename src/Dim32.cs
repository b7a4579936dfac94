/*
 * Bridges a native host and the active drawing: the host passes in callback tables, handle
 * strings, points and order structures through raw pointers, and gets back flat structures or
 * strings. GetDims and GetCircles take the pre-selection, or prompt when the host allows it, then
 * copy each matching entity into one reused unmanaged buffer and hand it to the host's callback.
 * The setter methods resolve a hex handle through IdOf and OpenDimForWrite, change one property,
 * regenerate the dimension block and commit. CreateDim builds a new dimension from an order,
 * ensures its layer exists through the cached EnsureLayer, and writes the new handle back into a
 * caller buffer. Every entry point returns 1 on success and 0 on any failure instead of letting an
 * exception cross into native code.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Acute.Panel
{
    internal static partial class Dim32
    {
        // ===== kinds of dimension CreateDim makes =====
        private const int kAcMakeHoriz = 1, kAcMakeVert = 2, kAcMakeRotated = 3, kAcMakeAligned = 4,
                          kAcMakeDiameter = 5, kAcMakeRadius = 6, kAcMakeArcLen = 7, kAcMakeOrdX = 8,
                          kAcMakeOrdY = 9, kAcMakeAngular = 10;
        /// <summary>
        /// Kind codes that GetDims writes into the record it reports; both angular dimension
        /// classes share kAcDimAngular, so the host cannot tell them apart.
        /// </summary>
        private const int kAcDimUnknown = 0, kAcDimRotated = 1, kAcDimAligned = 2, kAcDimDiametric = 3,
                          kAcDimRadial = 4, kAcDimAngular = 5, kAcDimOrdinate = 6, kAcDimArcLen = 7;
        /// <summary>
        /// Used only when EnsureLayer actually creates a layer for CreateDim or SetDimLayer; a
        /// layer that already exists keeps its own color.
        /// </summary>
        private const int kDimLayerColor = 4; // default ACI for newly created dim layers
        private const int kMaxLeaderPts = 256;

        // selection query flags
        private const int kQPrompt = 1, kQAll = 2, kQPickOne = 4, kQNested = 8, kQBlockDefs = 16,
                          kQAttribs = 32, kQNoPickfirst = 64, kQCtrlPts = 128, kQCrossing = 256,
                          kQFence = 512, kQCurSpace = 1024;

        // entity edit flags
        private const uint kEdColor = 1u, kEdLayer = 2u, kEdHeight = 4u, kEdWidth = 8u, kEdText = 16u,
                           kEdGeom = 32u, kEdDimTextColor = 64u, kEdDimLineColor = 128u,
                           kEdFlattenZ = 256u, kEdRegen = 512u;

        private static MethodInfo s_isect;
        private static bool s_isectLooked;

        // layer flags
        private const uint kLyCreate = 1u, kLyColor = 2u, kLyLinetype = 4u, kLyOn = 8u, kLyThaw = 16u,
                           kLyCurrent = 32u, kLyOthers = 64u;

        private const int kAcBmReplace = 1;
        private const int kAcAtInvisible = 1, kAcAtAddMissing = 2;
        private const int kAcFeDxf = 1, kAcFeExplode = 2;
        private const int kAcPjWindow = 0, kAcPjLayout = 1, kAcPjMakeLayout = 2;
        private const int kAcPsFit = 0, kAcPsFixed = 1, kAcPsAutoStd = 2;
        private const int kAcPnPageSetups = 0, kAcPnLayouts = 1, kAcPnDevices = 2;

        internal static Document s_bpdfHome;
        private static Document s_bpdfOpened;
        private static bool s_bpdfOwn;
        private static DocumentLock s_bpdfLock;

        [DllImport("user32.dll", EntryPoint = "SetForegroundWindow")]
        private static extern bool SetForegroundWindow(nint hWnd);

        /// <summary>
        /// These are re-read on every access, so each call works on whichever document is active at
        /// that moment rather than one captured earlier.
        /// </summary>
        private static Document Doc { get { return Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument; } }
        private static Editor Ed { get { return Doc.Editor; } }
        private static Database Db { get { return Doc.Database; } }

        /// <summary>
        /// Write a UTF-16 string into a caller-owned buffer (cap chars incl NUL).
        /// Over-long strings are truncated to the cap.
        /// </summary>
        private static void PutStr(IntPtr buf, int cap, string s)
        {
            // A null buffer or a capacity of zero or less means nothing can be written, not even
            // the terminator.
            if (buf == IntPtr.Zero || cap <= 0) return;
            if (s == null) s = "";
            // Reserves one slot for the terminator: with cap 4 and "ABCDEF", n is 3, so "ABC" goes
            // to byte offsets 0, 2 and 4 and the zero goes to offset 6.
            int n = Math.Min(s.Length, cap - 1);
            for (int i = 0; i < n; i++)
                Marshal.WriteInt16(buf, i * 2, (short)s[i]);
            Marshal.WriteInt16(buf, n * 2, 0);
        }

        /// <summary>Read a UTF-16 string from a host-allocated pointer.</summary>
        private static string Str(IntPtr p)
        {
            // A null pointer and a failed read both yield an empty string, so callers never have
            // to check for null.
            if (p == IntPtr.Zero) return "";
            string s = Marshal.PtrToStringUni(p);
            return s != null ? s : "";
        }

        /// <summary>Read an AcPt off a host-allocated pointer.</summary>
        private static AcPt Pt(IntPtr p)
        {
            // A null pointer yields a zero-initialised point instead of an error.
            if (p == IntPtr.Zero) return new AcPt();
            return (AcPt)Marshal.PtrToStructure(p, typeof(AcPt));
        }

        private static BlockTableRecord Space(Transaction tr, OpenMode mode)
        {
            // Resolves whichever space is current, model or paper, so new dimensions land where
            // the user is working.
            return (BlockTableRecord)tr.GetObject(Db.CurrentSpaceId, mode);
        }

        // ===== layers =====
        internal static void ResetLayerCache() { s_layerDone.Clear(); }

        private static bool BadLayerName(string name)
        {
            // Rejects empty names, names longer than 255 characters and any name containing one of
            // kBadLayerChars; EnsureLayer then silently does nothing.
            if (string.IsNullOrEmpty(name)) return true;
            if (name.Length > 255) return true;
            return name.IndexOfAny(kBadLayerChars) >= 0;
        }

        /// <summary>
        /// Create the layer with <paramref name="colorIndex"/> if it does not
        /// already exist and cache the fact so the batch loops do not re-enter
        /// the DB for every dim.
        /// </summary>
        private static void EnsureLayer(string name, int colorIndex)
        {
            // An invalid name is not cached, so it is checked again on every call.
            if (BadLayerName(name)) return;
            // A cached name skips the transaction, so within one batch the layer table is opened
            // once per distinct name.
            if (s_layerDone.ContainsKey(name)) return;
            LayerTableRecord created = null;
            bool added = false;
            try
            {
                using (Transaction tr = Db.TransactionManager.StartTransaction())
                {
                    LayerTable lt = (LayerTable)tr.GetObject(Db.LayerTableId, OpenMode.ForRead);
                    // An existing layer is left unchanged; only a missing one receives the
                    // requested color.
                    if (!lt.Has(name))
                    {
                        // The table was opened for read, so it must be upgraded before Add is
                        // allowed.
                        lt.UpgradeOpen();
                        created = new LayerTableRecord();
                        created.Name = name;
                        created.Color = Color.FromColorIndex(ColorMethod.ByAci, (short)colorIndex);
                        lt.Add(created);
                        added = true;
                        tr.AddNewlyCreatedDBObject(created, true);
                    }
                    // Committing even when nothing was added ends the transaction normally rather
                    // than aborting it.
                    tr.Commit();
                }
                // The name is cached only after a successful commit, so a failed attempt is
                // retried on the next call.
                s_layerDone[name] = true;
            }
            catch
            {
                // if it was created but never added to the table, the record is
                // not owned by any database and must be disposed explicitly
                if (created != null && !added)
                {
                    // Once Add has succeeded, the record belongs to the table and the uncommitted
                    // transaction rolls it back, so only the unowned case is disposed here.
                    try { created.Dispose(); } catch { }
                }
            }
        }

        /// <summary>
        /// Hex-decode a DXF handle string from the host and look the object up
        /// in the current database. Returns false when the string is not a hex
        /// handle, or the handle does not resolve.
        /// </summary>
        private static bool IdOf(string handle, out ObjectId id)
        {
            id = ObjectId.Null;
            if (string.IsNullOrEmpty(handle)) return false;
            try
            {
                // Handles arrive as hex text, so "2A" becomes 42; a non-hex string or one too long
                // for a long throws and is reported as false.
                long h = Convert.ToInt64(handle, 16);
                // createIfNotFound is false, so an unknown handle either throws or produces an id
                // that the check below rejects.
                id = Db.GetObjectId(false, new Handle(h), 0);
            }
            catch
            {
                return false; // not a hex handle
            }
            return !id.IsNull && id.IsValid;
        }

        // ===== selection =====
        /// <summary>
        /// Take the pre-selection first (implied) and clear it, then fall back
        /// to an interactive prompt when allowed.
        /// </summary>
        private static ObjectId[] GrabSet(int allowPrompt, string prompt)
        {
            // take the pre-selection only when non-empty
            try
            {
                // An empty or failed pre-selection, or an exception while reading it, falls
                // through to the prompt path.
                PromptSelectionResult pre = Ed.SelectImplied();
                if (pre.Status == PromptStatus.OK
                    && pre.Value != null
                    && pre.Value.Count > 0)
                {
                    ObjectId[] ids = pre.Value.GetObjectIds();
                    // Clearing the pre-selection stops a later call from reusing the same picked
                    // objects; if clearing fails, the ids are still returned.
                    try { Ed.SetImpliedSelection(new ObjectId[0]); } catch { }
                    return ids;
                }
            }
            catch { }
            // With prompting disallowed and nothing pre-selected, the caller receives null, the
            // same value it gets for a cancelled prompt.
            if (allowPrompt == 0) return null;

            PromptSelectionOptions o = new PromptSelectionOptions();
            // The leading newline starts the prompt on a fresh command line.
            o.MessageForAdding = "\n" + prompt;
            PromptSelectionResult r = Ed.GetSelection(o);
            // Cancel, error and an empty pick all collapse to null.
            if (r.Status != PromptStatus.OK || r.Value == null || r.Value.Count == 0)
                return null;
            return r.Value.GetObjectIds();
        }

        /// <summary>Open the dimension with the given handle for write.</summary>
        private static Dimension OpenDimForWrite(Transaction tr, string handle)
        {
            ObjectId id;
            if (!IdOf(handle, out id)) return null;
            // Opening erased objects is disallowed and locked layers are forced open for write; a
            // non-dimension object yields null, which callers treat as failure.
            return tr.GetObject(id, OpenMode.ForWrite, false, true) as Dimension;
        }

        // ===== GETDIMS / GETCIRCLES =====
        private static int GetDims(nint ctx, int allowPrompt, nint sinkPtr)
        {
            try
            {
                // Without a sink or its add callback there is nowhere to send results, so the call
                // fails before touching the selection.
                if (sinkPtr == IntPtr.Zero) return 0;
                AcDimSink raw = (AcDimSink)Marshal.PtrToStructure(sinkPtr, typeof(AcDimSink));
                if (raw.addDim == IntPtr.Zero) return 0;
                // The function pointer from the host is wrapped as a delegate; raw.self is passed
                // back as its first argument so the host can recover its own context.
                FnAddDim cb = (FnAddDim)Marshal.GetDelegateForFunctionPointer(
                    raw.addDim, typeof(FnAddDim));

                ObjectId[] ids = GrabSet(allowPrompt, "选择标注：");
                if (ids == null) return 0;

                // One unmanaged buffer is reused for every reported dimension; the callback must
                // copy what it needs before it returns, because the buffer is overwritten by the
                // next dimension.
                IntPtr pIn = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(AcDimIn)));
                try
                {
                    using (Transaction tr = Db.TransactionManager.StartTransaction())
                    {
                        for (int i = 0; i < ids.Length; i++)
                        {
                            Dimension d = null;
                            // Non-dimension objects in the selection are skipped without an error.
                            try { d = tr.GetObject(ids[i], OpenMode.ForRead) as Dimension; }
                            catch { d = null; }
                            if (d == null) continue;

                            AcDimIn di = new AcDimIn();
                            IntPtr h0 = IntPtr.Zero;
                            IntPtr l0 = IntPtr.Zero;
                            IntPtr t0 = IntPtr.Zero;
                            try
                            {
                                // Handle, layer and text are copied into unmanaged strings that
                                // live only until the finally block below, so the host must copy
                                // them during the callback.
                                h0 = Marshal.StringToHGlobalUni(d.Handle.ToString());
                                l0 = Marshal.StringToHGlobalUni(SafeLayer(d));
                                t0 = Marshal.StringToHGlobalUni(SafeDimText(d));
                                di.handle = h0; di.layer = l0; di.text = t0;

                                try
                                {
                                    // Each property read is guarded on its own, so one failing
                                    // property falls back to a default (position left at zero,
                                    // measurement 0, scale and linear factor 1) instead of
                                    // dropping the whole dimension.
                                    Point3d tp = d.TextPosition;
                                    di.textPos.x = tp.X;
                                    di.textPos.y = tp.Y;
                                }
                                catch { }
                                try { di.measurement = d.Measurement; } catch { di.measurement = 0.0; }
                                try { di.scale = d.Dimscale; } catch { di.scale = 1.0; }
                                try { di.linearFactor = d.Dimlfac; } catch { di.linearFactor = 1.0; }
                                try { di.usingDefaultTextPos = d.UsingDefaultTextPosition ? 1 : 0; }
                                catch { di.usingDefaultTextPos = 0; }

                                // The checks run in a fixed order and the first match sets kind
                                // and the two points; only a rotated dimension also reports a
                                // rotation.
                                RotatedDimension rot = d as RotatedDimension;
                                AlignedDimension al = d as AlignedDimension;
                                DiametricDimension dia = d as DiametricDimension;
                                RadialDimension rad = d as RadialDimension;
                                Point3AngularDimension p3 = d as Point3AngularDimension;
                                LineAngularDimension2 la = d as LineAngularDimension2;
                                OrdinateDimension ord = d as OrdinateDimension;
                                ArcDimension arc = d as ArcDimension;

                                if (rot != null)
                                {
                                    di.kind = kAcDimRotated;
                                    Put(ref di.p1, rot.XLine1Point);
                                    Put(ref di.p2, rot.XLine2Point);
                                    di.rotationRad = rot.Rotation;
                                }
                                else if (al != null)
                                {
                                    di.kind = kAcDimAligned;
                                    Put(ref di.p1, al.XLine1Point);
                                    Put(ref di.p2, al.XLine2Point);
                                }
                                else if (dia != null)
                                {
                                    di.kind = kAcDimDiametric;
                                    Put(ref di.p1, dia.ChordPoint);
                                    Put(ref di.p2, dia.FarChordPoint);
                                }
                                else if (rad != null)
                                {
                                    // For a radial dimension p1 is the center and p2 the chord
                                    // point, the same roles CreateDim expects for kAcMakeRadius.
                                    di.kind = kAcDimRadial;
                                    Put(ref di.p1, rad.Center);
                                    Put(ref di.p2, rad.ChordPoint);
                                }
                                else if (p3 != null)
                                {
                                    di.kind = kAcDimAngular;
                                    Put(ref di.p1, p3.XLine1Point);
                                    Put(ref di.p2, p3.XLine2Point);
                                }
                                else if (la != null)
                                {
                                    di.kind = kAcDimAngular;
                                    Put(ref di.p1, la.XLine1End);
                                    Put(ref di.p2, la.XLine2End);
                                }
                                else if (ord != null)
                                {
                                    // For an ordinate dimension p1 is the defining point and p2
                                    // the leader end; the origin is not reported.
                                    di.kind = kAcDimOrdinate;
                                    Put(ref di.p1, ord.DefiningPoint);
                                    Put(ref di.p2, ord.LeaderEndPoint);
                                }
                                else if (arc != null)
                                {
                                    di.kind = kAcDimArcLen;
                                    Put(ref di.p1, arc.XLine1Point);
                                    Put(ref di.p2, arc.XLine2Point);
                                }
                                else
                                {
                                    // Any other dimension class is still reported, with both
                                    // points left at zero.
                                    di.kind = kAcDimUnknown;
                                }

                                // fDeleteOld is false because the buffer holds the previous
                                // record's copy, whose strings are freed separately in the finally
                                // block.
                                Marshal.StructureToPtr(di, pIn, false);
                                cb(raw.self, pIn);
                            }
                            catch { }
                            finally
                            {
                                if (t0 != IntPtr.Zero) Marshal.FreeHGlobal(t0);
                                if (l0 != IntPtr.Zero) Marshal.FreeHGlobal(l0);
                                if (h0 != IntPtr.Zero) Marshal.FreeHGlobal(h0);
                            }
                        }
                        // The transaction only reads, and committing closes it without rolling
                        // anything back.
                        tr.Commit();
                    }
                }
                finally
                {
                    Marshal.FreeHGlobal(pIn);
                }
                // Success means the selection was walked, even if no dimension in it was reported.
                return 1;
            }
            catch { return 0; }
        }

        /// <summary>
        /// Z is dropped, so the host sees only plan coordinates.
        /// </summary>
        private static void Put(ref AcPt p, Point3d q) { p.x = q.X; p.y = q.Y; }

        private static string SafeLayer(Entity e)
        {
            // A null or unreadable layer is reported as an empty string.
            try { return e.Layer == null ? "" : e.Layer; } catch { return ""; }
        }
        private static string SafeDimText(Dimension d)
        {
            // An empty result is also what a dimension showing only its measured value returns.
            try { return d.DimensionText == null ? "" : d.DimensionText; } catch { return ""; }
        }

        private static int GetCircles(nint ctx, int allowPrompt, nint sinkPtr)
        {
            try
            {
                if (sinkPtr == IntPtr.Zero) return 0;
                AcCircleSink raw = (AcCircleSink)Marshal.PtrToStructure(sinkPtr, typeof(AcCircleSink));
                if (raw.addCircle == IntPtr.Zero) return 0;
                FnAddCircle cb = (FnAddCircle)Marshal.GetDelegateForFunctionPointer(
                    raw.addCircle, typeof(FnAddCircle));

                // The prompt text differs from GetDims, but the pre-selection and cancellation
                // rules are the same.
                ObjectId[] ids = GrabSet(allowPrompt, "选择圆 / 圆弧：");
                if (ids == null) return 0;

                IntPtr pIn = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(AcCircleIn)));
                try
                {
                    using (Transaction tr = Db.TransactionManager.StartTransaction())
                    {
                        for (int i = 0; i < ids.Length; i++)
                        {
                            Entity e = null;
                            try { e = tr.GetObject(ids[i], OpenMode.ForRead) as Entity; }
                            catch { e = null; }
                            if (e == null) continue;

                            // Arc and Circle are tested separately, and anything that is neither
                            // is skipped.
                            Arc arc = e as Arc;
                            Circle cir = e as Circle;
                            if (arc == null && cir == null) continue;

                            AcCircleIn ci = new AcCircleIn();
                            IntPtr h0 = IntPtr.Zero;
                            IntPtr l0 = IntPtr.Zero;
                            try
                            {
                                h0 = Marshal.StringToHGlobalUni(e.Handle.ToString());
                                l0 = Marshal.StringToHGlobalUni(SafeLayer(e));
                                ci.handle = h0; ci.layer = l0;

                                if (arc != null)
                                {
                                    // Arc angles are passed through in radians as stored by the
                                    // drawing.
                                    ci.center.x = arc.Center.X;
                                    ci.center.y = arc.Center.Y;
                                    ci.radius = arc.Radius;
                                    ci.isArc = 1;
                                    ci.startAng = arc.StartAngle;
                                    ci.endAng = arc.EndAngle;
                                }
                                else
                                {
                                    // For a full circle isArc is 0 and the angle fields keep their
                                    // zero defaults.
                                    ci.center.x = cir.Center.X;
                                    ci.center.y = cir.Center.Y;
                                    ci.radius = cir.Radius;
                                    ci.isArc = 0;
                                }

                                // As in GetDims, the buffer and both strings are only valid while
                                // the callback runs.
                                Marshal.StructureToPtr(ci, pIn, false);
                                cb(raw.self, pIn);
                            }
                            catch { }
                            finally
                            {
                                if (l0 != IntPtr.Zero) Marshal.FreeHGlobal(l0);
                                if (h0 != IntPtr.Zero) Marshal.FreeHGlobal(h0);
                            }
                        }
                        tr.Commit();
                    }
                }
                finally
                {
                    Marshal.FreeHGlobal(pIn);
                }
                return 1;
            }
            catch { return 0; }
        }

        /// <summary>Open the dimension by handle and set its DimensionText.</summary>
        private static int SetDimText(nint ctx, nint handle, nint text)
        {
            try
            {
                using (Transaction tr = Db.TransactionManager.StartTransaction())
                {
                    Dimension d = OpenDimForWrite(tr, Str(handle));
                    if (d == null) return 0;
                    // A null text pointer becomes an empty string, which makes the dimension
                    // display its measured value.
                    d.DimensionText = Str(text);
                    // Regenerating the dimension block makes the displayed graphics match the new
                    // text before commit.
                    d.RecomputeDimensionBlock(true);
                    tr.Commit();
                }
                return 1;
            }
            catch { return 0; }
        }

        /// <summary>Place the dim text at the given XY (custom text position).</summary>
        private static int SetDimTextPos(nint ctx, nint handle, nint atPtr)
        {
            try
            {
                // Without a target point, the call fails rather than moving the text to the
                // origin.
                if (atPtr == IntPtr.Zero) return 0;
                AcPt at = Pt(atPtr);
                using (Transaction tr = Db.TransactionManager.StartTransaction())
                {
                    Dimension d = OpenDimForWrite(tr, Str(handle));
                    if (d == null) return 0;
                    // Default placement is switched off first; otherwise the dimension would keep
                    // positioning its text itself.
                    d.UsingDefaultTextPosition = false;
                    // Z comes from the dimension's elevation, so the text stays in the dimension's
                    // own plane.
                    d.TextPosition = new Point3d(at.x, at.y, d.Elevation);
                    d.RecomputeDimensionBlock(true);
                    tr.Commit();
                }
                return 1;
            }
            catch { return 0; }
        }

        /// <summary>Move the dimension line of a rotated or aligned dim.</summary>
        private static int SetDimLinePos(nint ctx, nint handle, nint atPtr)
        {
            try
            {
                if (atPtr == IntPtr.Zero) return 0;
                AcPt at = Pt(atPtr);
                using (Transaction tr = Db.TransactionManager.StartTransaction())
                {
                    Dimension d = OpenDimForWrite(tr, Str(handle));
                    if (d == null) return 0;
                    // The target point takes the dimension's elevation for the same reason as in
                    // SetDimTextPos.
                    Point3d pt = new Point3d(at.x, at.y, d.Elevation);
                    bool moved = false;
                    RotatedDimension rd = d as RotatedDimension;
                    AlignedDimension ad = d as AlignedDimension;
                    if (rd != null) { rd.DimLinePoint = pt; moved = true; }
                    else if (ad != null) { ad.DimLinePoint = pt; moved = true; }
                    // Only rotated and aligned dimensions have a dimension line point, so every
                    // other class returns 0 and the transaction ends uncommitted.
                    if (!moved) return 0;
                    // Text already at a custom position is moved with the line; text at the
                    // default position is placed by the regeneration below.
                    if (!d.UsingDefaultTextPosition) d.TextPosition = pt;
                    d.RecomputeDimensionBlock(true);
                    tr.Commit();
                }
                return 1;
            }
            catch { return 0; }
        }

        /// <summary>Set DIMSCALE and RecomputeDimensionBlock.</summary>
        private static int SetDimScale(nint ctx, nint handle, double scale)
        {
            try
            {
                // Written as a negated comparison so that zero, negative values and NaN are all
                // rejected.
                if (!(scale > 0.0)) return 0;
                using (Transaction tr = Db.TransactionManager.StartTransaction())
                {
                    Dimension d = OpenDimForWrite(tr, Str(handle));
                    if (d == null) return 0;
                    d.Dimscale = scale;
                    d.RecomputeDimensionBlock(true);
                    tr.Commit();
                }
                return 1;
            }
            catch { return 0; }
        }

        /// <summary>Set DIMLFAC and recompute.</summary>
        private static int SetDimLinearFactor(nint ctx, nint handle, double f)
        {
            try
            {
                using (Transaction tr = Db.TransactionManager.StartTransaction())
                {
                    Dimension d = OpenDimForWrite(tr, Str(handle));
                    if (d == null) return 0;
                    d.Dimlfac = f;
                    d.RecomputeDimensionBlock(true);
                    tr.Commit();
                }
                return 1;
            }
            catch { return 0; }
        }

        /// <summary>
        /// Builds one dimension from an AcDimOrder, places it in the current space on the requested
        /// layer, and writes its hex handle to handleOut, with handleCap counting characters
        /// including the terminator.
        /// </summary>
        private static int CreateDim(nint ctx, nint orderPtr, nint handleOut, int handleCap)
        {
            Dimension newDim = null;
            bool added = false;
            try
            {
                if (orderPtr == IntPtr.Zero)
                {
                    return 0;
                }

                AcDimOrder ord = (AcDimOrder)Marshal.PtrToStructure(orderPtr, typeof(AcDimOrder));
                // All points are placed at Z zero, whatever the current elevation.
                Point3d p1 = new Point3d(ord.p1.x, ord.p1.y, 0.0);
                Point3d p2 = new Point3d(ord.p2.x, ord.p2.y, 0.0);
                Point3d p3 = new Point3d(ord.p3.x, ord.p3.y, 0.0);
                Point3d at = new Point3d(ord.at.x, ord.at.y, 0.0);
                string text = Str(ord.text);
                // New dimensions use the drawing's current dimension style.
                ObjectId style = Db.Dimstyle;

                switch (ord.kind)
                {
                    case kAcMakeHoriz:
                        // The horizontal and vertical cases are rotated dimensions fixed at 0 and
                        // π/2 radians; kAcMakeRotated takes angleRad from the order.
                        newDim = new RotatedDimension(0.0, p1, p2, at, text, style);
                        break;
                    case kAcMakeVert:
                        newDim = new RotatedDimension(Math.PI / 2.0, p1, p2, at, text, style);
                        break;
                    case kAcMakeRotated:
                        newDim = new RotatedDimension(ord.angleRad, p1, p2, at, text, style);
                        break;
                    case kAcMakeAligned:
                        newDim = new AlignedDimension(p1, p2, at, text, style);
                        break;
                    case kAcMakeDiameter:
                        // For diameter and radius, aux is passed as the leader length; radius uses
                        // p1 as the center and p2 as the chord point.
                        newDim = new DiametricDimension(p1, p2, ord.aux, text, style);
                        break;
                    case kAcMakeRadius:
                        newDim = new RadialDimension(p1, p2, ord.aux, text, style);
                        break;
                    case kAcMakeArcLen:
                        // For arc length and three-point angular, p1 is the center, p2 and p3 are
                        // the extension points, and at places the arc.
                        newDim = new ArcDimension(p1, p2, p3, at, text, style);
                        break;
                    case kAcMakeAngular:
                        newDim = new Point3AngularDimension(p1, p2, p3, at, text, style);
                        break;
                    case kAcMakeOrdX:
                    case kAcMakeOrdY:
                        // One case serves both ordinate kinds; the boolean picks the X axis for
                        // kAcMakeOrdX, at is the leader end, and p2 becomes the origin.
                        OrdinateDimension ordDim = new OrdinateDimension(ord.kind == kAcMakeOrdX,
                            p1, at, text, style);
                        ordDim.Origin = new Point3d(ord.p2.x, ord.p2.y, 0.0);
                        newDim = ordDim;
                        break;
                    default:
                        // An unknown kind fails before any database work, so no object exists yet
                        // to clean up.
                        return 0;
                }
                if (newDim == null) return 0;
                string layerName = Str(ord.layer);
                // The layer is ensured in its own committed transaction before this one starts, so
                // it already exists when the new dimension is assigned to it below.
                if (layerName.Length > 0) EnsureLayer(layerName, kDimLayerColor);
                using (Transaction tr = Db.TransactionManager.StartTransaction())
                {
                    BlockTableRecord btr = Space(tr, OpenMode.ForWrite);
                    // added is set right after the append: from then on the entity belongs to the
                    // database, and a later failure is undone by the transaction ending
                    // uncommitted rather than by Dispose.
                    btr.AppendEntity(newDim);
                    added = true;
                    tr.AddNewlyCreatedDBObject(newDim, true);
                    if (layerName.Length > 0) newDim.Layer = layerName;
                    // A scale of zero or less keeps the value from the dimension style.
                    if (ord.scale > 0.0) newDim.Dimscale = ord.scale;
                    newDim.RecomputeDimensionBlock(true);
                    // The handle is assigned when the entity is appended, so it can be written out
                    // here; an oversize handle is truncated by PutStr.
                    PutStr(handleOut, handleCap, newDim.Handle.ToString());
                    tr.Commit();
                }
                return 1;
            }
            catch
            {
                // a dim that was never appended belongs to no database and
                // must be disposed explicitly
                if (newDim != null && !added)
                {
                    // Covers failures before the append, such as a constructor or EnsureLayer
                    // exception; disposal errors are ignored so the call still returns 0.
                    try { newDim.Dispose(); } catch { }
                }
                return 0;
            }
        }

        /// <summary>AutoCAD MText escapes: \ { } and the %% symbol codes.</summary>
        private static string ToMTextCodes(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            // Backslashes are doubled first; if braces were escaped first, the backslashes added
            // for them would be doubled again.
            s = s.Replace("\\", "\\\\");
            s = s.Replace("{", "\\{").Replace("}", "\\}");
            // Symbol codes are replaced after escaping so the backslash in each inserted Unicode
            // code is not doubled; only the lowercase and uppercase spellings shown are handled,
            // giving the diameter sign, degree sign and plus-minus sign.
            s = s.Replace("%%c", "\\U+2205").Replace("%%C", "\\U+2205");
            s = s.Replace("%%d", "\\U+00B0").Replace("%%D", "\\U+00B0");
            s = s.Replace("%%p", "\\U+00B1").Replace("%%P", "\\U+00B1");
            return s;
        }
    }
}
