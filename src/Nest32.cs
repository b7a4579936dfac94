/*
 * Supplies the native nesting core with managed callbacks and exposes AutoCAD commands that drive
 * it. Nest32.Fill stores delegates for edit scoping, copy placement, frame and label drawing,
 * alerts, window lookup and message pumping into an AcHostVtbl. The core calls back through that
 * table while a command holds the document lock. NestCommands loads the core through Core32, looks
 * up a named export, passes Host2008.Vtbl() and an unmanaged buffer, then reads counts and
 * messages back at fixed byte offsets. The structs are plain sequential layouts read from and
 * written to native memory, so their field order is the binary contract.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Ed = Autodesk.AutoCAD.EditorInput;
using WF = System.Windows.Forms;
using Color = Autodesk.AutoCAD.Colors.Color;
using Exception = System.Exception;
using Math = System.Math;

namespace Acute.Panel
{
    /// <summary>
    /// Callbacks for the native core's function table. Every entry point catches its own exceptions
    /// so none crosses back into native code; failures come back as 0, IntPtr.Zero or silence.
    /// </summary>
    internal static class Nest32
    {
        /// <summary>
        /// ctx is not used; the call just opens a Host2008 edit scope, and any exception it throws
        /// is swallowed.
        /// </summary>
        private static void BeginEdit(IntPtr ctx)
        {
            try
            {
                Host2008.BeginEditScope();
            }
            catch
            {
            }
        }

        /// <summary>
        /// A nonzero commit closes the scope as a commit and zero closes it without committing;
        /// errors are ignored.
        /// </summary>
        private static void EndEdit(IntPtr ctx, int commit)
        {
            try
            {
                Host2008.EndEditScope(commit != 0);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Builds the transform for one placed part: mirror first, then rotate about the world
        /// origin, then translate by at - srcMin. For example, at=(100,50), srcMin=(10,20), 0°, not
        /// mirrored: point (10,20) moves by (90,30) to (100,50). With 90° the same point first
        /// rotates to (-20,10) and ends at (70,40).
        /// </summary>
        private static Matrix3d FullTransform(AcPlaceOrder o)
        {
            // kMirrorX negates X, so a mirrored part is flipped left to right before it is
            // rotated.
            Matrix3d mirror = o.mirrored != 0 ? kMirrorX : Matrix3d.Identity;
            // rotationDeg is in degrees and converted to radians; positive values turn
            // counterclockwise about the Z axis.
            Matrix3d rotation = Matrix3d.Rotation(o.rotationDeg * Math.PI / 180d, Vector3d.ZAxis, Point3d.Origin);
            return Matrix3d.Displacement(new Vector3d(o.at.x - o.srcMin.x, o.at.y - o.srcMin.y, 0d)) * (rotation * mirror);
        }

        /// <summary>
        /// Returns a matrix that negates X and leaves Y and Z unchanged. Matrix3d.Mirroring is
        /// accepted only if it maps (1,0,0) to about (-1,0,0) and keeps (0,0,1). Otherwise, or if
        /// it throws, the hand-written diagonal matrix is used.
        /// </summary>
        private static Matrix3d MakeMirrorAboutYAxisPlane()
        {
            try
            {
                // A plane through the origin with normal along X is the YZ plane, so reflecting in
                // it flips the sign of X.
                using (Plane plane = new Plane(Point3d.Origin, Vector3d.XAxis))
                {
                    Matrix3d m = Matrix3d.Mirroring(plane);
                    Point3d px = new Point3d(1d, 0d, 0d).TransformBy(m);
                    Point3d pz = new Point3d(0d, 0d, 1d).TransformBy(m);
                    // The tolerances allow for rounding. px.X only has to be below -0.5, while the
                    // other components must be within 1e-09 of zero.
                    if (px.X < -0.5 && Math.Abs(px.Y) < 1e-09 && Math.Abs(px.Z) < 1e-09 && pz.Z > 0.5 && Math.Abs(pz.X) < 1e-09 && Math.Abs(pz.Y) < 1e-09)
                    {
                        return m;
                    }
                }
            }
            catch
            {
            }
            // Diagonal (-1, 1, 1, 1): the same X flip, built directly so the result never depends
            // on the API's mirroring convention.
            return new Matrix3d(new double[] { -1d, 0d, 0d, 0d, 0d, 1d, 0d, 0d, 0d, 0d, 1d, 0d, 0d, 0d, 0d, 1d });
        }

        /// <summary>
        /// Clones every source entity listed in the order into the current space with FullTransform
        /// applied. Returns 1 if at least one copy was appended and 0 if none were or the whole
        /// call failed. Each new handle is reported through the optional sink as it is created.
        /// </summary>
        private static int PlaceCopy(IntPtr ctx, IntPtr orderPtr, IntPtr sinkPtr)
        {
            try
            {
                // A missing order, a missing handle array, a count rejected by CountOk or any
                // non-finite coordinate or angle ends the call with 0 before anything is opened.
                if (orderPtr == IntPtr.Zero)
                {
                    return 0;
                }
                // The order is copied out of native memory once, so later reads use this managed
                // snapshot.
                AcPlaceOrder o = (AcPlaceOrder)Marshal.PtrToStructure(orderPtr, typeof(AcPlaceOrder));
                if (o.handles == IntPtr.Zero)
                {
                    return 0;
                }
                if (!Host2008.CountOk(o.nHandles, "要克隆的源件"))
                {
                    return 0;
                }
                // These checks run before the matrix is built, so NaN or infinity can never reach
                // TransformBy.
                if (!Host2008.Finite(o.at.x) || !Host2008.Finite(o.at.y) || !Host2008.Finite(o.srcMin.x) || !Host2008.Finite(o.srcMin.y) || !Host2008.Finite(o.rotationDeg))
                {
                    return 0;
                }
                // The sink is optional. If sinkPtr or its addHandle is zero, copies are still
                // placed but no handles are reported.
                FnAddHandle add = null;
                IntPtr addSelf = IntPtr.Zero;
                if (sinkPtr != IntPtr.Zero)
                {
                    AcHandleSink sink = (AcHandleSink)Marshal.PtrToStructure(sinkPtr, typeof(AcHandleSink));
                    if (sink.addHandle != IntPtr.Zero)
                    {
                        add = (FnAddHandle)Marshal.GetDelegateForFunctionPointer(sink.addHandle, typeof(FnAddHandle));
                        addSelf = sink.self;
                    }
                }
                // The transform is computed once and reused for every entity in the order.
                Matrix3d full = FullTransform(o);
                // All copies go into a single Host2008 transaction, and its lambda's return value
                // becomes the method result.
                return Host2008.WithTx<int>((Transaction tr) =>
                {
                    BlockTableRecord space = Host2008.Space(tr, OpenMode.ForWrite);
                    int placed = 0;
                    // handles is a native array of nHandles string pointers, read one
                    // pointer-width slot at a time (k * IntPtr.Size).
                    for (int k = 0; k < o.nHandles; k++)
                    {
                        ObjectId id;
                        // Handles that IdOf cannot resolve are skipped without ending the loop.
                        if (!Host2008.IdOf(Host2008.Str(Marshal.ReadIntPtr(o.handles, k * IntPtr.Size)), out id))
                        {
                            continue;
                        }
                        Entity copy = null;
                        // ownsCopy is true only between a successful clone and AppendEntity. While
                        // it is true, the finally disposes the clone because the database does not
                        // hold it yet.
                        bool ownsCopy = false;
                        try
                        {
                            Entity src = tr.GetObject(id, OpenMode.ForRead) as Entity;
                            if (src == null)
                            {
                                continue;
                            }
                            DBObject cloned = src.Clone() as DBObject;
                            copy = cloned as Entity;
                            // A clone that is not an Entity is disposed at once and skipped.
                            if (copy == null)
                            {
                                if (cloned != null)
                                {
                                    try
                                    {
                                        cloned.Dispose();
                                    }
                                    catch
                                    {
                                    }
                                }
                                continue;
                            }
                            ownsCopy = true;
                            copy.TransformBy(full);
                            space.AppendEntity(copy);
                            // After AppendEntity succeeds the database holds the copy, so
                            // ownership is dropped before AddNewlyCreatedDBObject, which can then
                            // fail without causing a dispose.
                            ownsCopy = false;
                            tr.AddNewlyCreatedDBObject(copy, true);
                            if (add != null)
                            {
                                // The handle text is put in a temporary UTF-16 buffer that is
                                // freed as soon as the callback returns. The callee must copy it
                                // if it keeps it.
                                IntPtr handleStr = Marshal.StringToHGlobalUni(copy.Handle.ToString());
                                try
                                {
                                    add(addSelf, handleStr);
                                }
                                finally
                                {
                                    Marshal.FreeHGlobal(handleStr);
                                }
                            }
                            // placed only signals that something was placed; it is not a count.
                            placed = 1;
                        }
                        catch
                        {
                        }
                        finally
                        {
                            // Each entity's failure is caught inside the loop, so one bad source
                            // does not stop the rest of the order.
                            if (ownsCopy && copy != null)
                            {
                                try
                                {
                                    copy.Dispose();
                                }
                                catch
                                {
                                }
                            }
                        }
                    }
                    return placed;
                });
            }
            catch
            {
                // Failures outside the per-entity handling, including the transaction itself,
                // report 0.
                return 0;
            }
        }

        /// <summary>
        /// Unpacks a Win32 COLORREF laid out as 0x00BBGGRR into a true color. For example,
        /// 0x00123456 gives red 0x56, green 0x34 and blue 0x12.
        /// </summary>
        private static void ApplyColorRef(Entity e, uint colorref)
        {
            byte red = (byte)(colorref & 255u);
            byte green = (byte)(colorref >> 8 & 255u);
            byte blue = (byte)(colorref >> 16 & 255u);
            using (Color c = Color.FromRgb(red, green, blue))
            {
                e.Color = c;
            }
        }

        /// <summary>
        /// Draws a closed rectangle over the box with the given color and optional width, then
        /// hands it to Host2008.Append. The return value and the handleOut/handleCap buffer come
        /// from Append. An invalid box or any non-finite corner returns 0.
        /// </summary>
        private static int DrawFrame(IntPtr ctx, IntPtr boxPtr, uint colorref, double widthMm, IntPtr handleOut, int handleCap)
        {
            Polyline pl = null;
            bool owns = false;
            try
            {
                if (boxPtr == IntPtr.Zero)
                {
                    return 0;
                }
                AcBox box = (AcBox)Marshal.PtrToStructure(boxPtr, typeof(AcBox));
                // valid == 0 marks an empty box, and its coordinates are not used.
                if (box.valid == 0)
                {
                    return 0;
                }
                if (!Host2008.Finite(box.minx) || !Host2008.Finite(box.miny) || !Host2008.Finite(box.maxx) || !Host2008.Finite(box.maxy))
                {
                    return 0;
                }
                // Vertices run min-min, max-min, max-max, min-max, so any two opposite corners
                // describe the frame.
                pl = new Polyline(4);
                owns = true;
                pl.AddVertexAt(0, new Point2d(box.minx, box.miny), 0d, 0d, 0d);
                pl.AddVertexAt(1, new Point2d(box.maxx, box.miny), 0d, 0d, 0d);
                pl.AddVertexAt(2, new Point2d(box.maxx, box.maxy), 0d, 0d, 0d);
                pl.AddVertexAt(3, new Point2d(box.minx, box.maxy), 0d, 0d, 0d);
                pl.Closed = true;
                ApplyColorRef(pl, colorref);
                // Width is set only when it is finite and positive. Otherwise the polyline keeps
                // its default width.
                if (Host2008.Finite(widthMm) && widthMm > 0d)
                {
                    pl.ConstantWidth = widthMm;
                }
                // Ownership is given up before Append, so the catch block disposes the polyline
                // only if it failed while still being built.
                owns = false;
                return Host2008.Append(pl, IntPtr.Zero, handleOut, handleCap);
            }
            catch
            {
                // A failure during construction disposes the unappended polyline and returns 0.
                if (owns && pl != null)
                {
                    try
                    {
                        pl.Dispose();
                    }
                    catch
                    {
                    }
                }
                return 0;
            }
        }

        /// <summary>
        /// Adds a single-line text at the given point with the given height and color, and returns
        /// Host2008.Append's result. Empty text, a height that is not a finite positive number, or
        /// non-finite coordinates return 0 without creating anything.
        /// </summary>
        private static int DrawLabel(IntPtr ctx, IntPtr atPtr, double height, IntPtr textPtr, uint colorref, IntPtr handleOut, int handleCap)
        {
            DBText txt = null;
            bool owns = false;
            try
            {
                if (atPtr == IntPtr.Zero)
                {
                    return 0;
                }
                AcPt at = (AcPt)Marshal.PtrToStructure(atPtr, typeof(AcPt));
                // The empty-text check below only works if Str returns a non-null string; a null
                // here would throw and be caught, giving 0.
                string text = Host2008.Str(textPtr);
                if (text.Length == 0)
                {
                    return 0;
                }
                // Written as !(height > 0d) so that NaN, which fails every comparison, is rejected
                // along with zero and negative values.
                if (!(height > 0d) || !Host2008.Finite(height))
                {
                    return 0;
                }
                if (!Host2008.Finite(at.x) || !Host2008.Finite(at.y))
                {
                    return 0;
                }
                txt = new DBText();
                owns = true;
                txt.Position = new Point3d(at.x, at.y, 0d);
                txt.Height = height;
                txt.TextString = text;
                ApplyColorRef(txt, colorref);
                // As in DrawFrame, the text is given up before Append and is disposed only if it
                // failed during setup.
                owns = false;
                return Host2008.Append(txt, IntPtr.Zero, handleOut, handleCap);
            }
            catch
            {
                if (owns && txt != null)
                {
                    try
                    {
                        txt.Dispose();
                    }
                    catch
                    {
                    }
                }
                return 0;
            }
        }

        private static void Alert(IntPtr ctx, IntPtr titlePtr, IntPtr msgPtr)
        {
            try
            {
                string title = Host2008.Str(titlePtr);
                string msg = Host2008.Str(msgPtr);
                // Title and message are shown together in one alert, separated by a blank line.
                AcApp.ShowAlertDialog(title + "\n\n" + msg);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns a parent window handle for the core's dialogs. It prefers the AutoCAD main
        /// window, falls back to the process main window, and returns IntPtr.Zero if both fail.
        /// </summary>
        private static IntPtr MainWindow(IntPtr ctx)
        {
            try
            {
                Autodesk.AutoCAD.Windows.Window w = AcApp.MainWindow;
                if (w != null)
                {
                    IntPtr h = w.Handle;
                    if (h != IntPtr.Zero)
                    {
                        return h;
                    }
                }
            }
            catch
            {
            }
            // Reached when the AutoCAD window is null, has a zero handle, or throws.
            try
            {
                using (Process p = Process.GetCurrentProcess())
                {
                    return p.MainWindowHandle;
                }
            }
            catch
            {
                return IntPtr.Zero;
            }
        }

        /// <summary>
        /// Clears the pump error counters. RunNest calls this before each nest so that PumpTrouble
        /// reports only that run.
        /// </summary>
        internal static void ResetPumpStats()
        {
            s_pumpFails = 0;
            s_pumpFirstErr = null;
        }

        /// <summary>
        /// Returns null when pumping never failed. Otherwise it returns a Chinese note with the
        /// failure count and the first error message, which RunNest prints after the result.
        /// </summary>
        internal static string PumpTrouble()
        {
            if (s_pumpFails <= 0)
            {
                return null;
            }
            return "提示：等待排版面板期间消息泵报错 " + s_pumpFails.ToString() + " 次，界面可能有过短暂卡顿（不影响排版结果）。首次原因：" + s_pumpFirstErr;
        }

        /// <summary>
        /// Lets the core keep the UI responsive during long work by running WinForms DoEvents.
        /// Exceptions are counted, not thrown.
        /// </summary>
        private static void PumpMessages(IntPtr ctx)
        {
            try
            {
                WF.Application.DoEvents();
            }
            catch (Exception ex)
            {
                s_pumpFails++;
                // Only the first failure's message is kept. If reading ex.Message itself throws, a
                // fixed placeholder is stored so the field is never left null after a failure.
                if (s_pumpFirstErr == null)
                {
                    try
                    {
                        s_pumpFirstErr = ex.Message;
                    }
                    catch
                    {
                        s_pumpFirstErr = "(取不到)";
                    }
                }
            }
        }

        /// <summary>
        /// Fills the table's slots for these eight callbacks. Each delegate is passed to keep, and
        /// the pointer keep returns is stored; a delegate's function pointer is only valid while
        /// that delegate stays reachable.
        /// </summary>
        internal static void Fill(ref AcHostVtbl v, Host2008.KeepFn keep)
        {
            v.BeginEdit = keep(new FnBeginEdit(BeginEdit));
            v.EndEdit = keep(new FnEndEdit(EndEdit));
            v.PlaceCopy = keep(new FnPlaceCopy(PlaceCopy));
            v.DrawFrame = keep(new FnDrawFrame(DrawFrame));
            v.DrawLabel = keep(new FnDrawLabel(DrawLabel));
            v.Alert = keep(new FnAlert(Alert));
            v.MainWindow = keep(new FnMainWindow(MainWindow));
            v.PumpMessages = keep(new FnPumpMessages(PumpMessages));
        }

        /// <summary>
        /// Built once when the class is initialized, before any placement, and shared by every
        /// FullTransform call.
        /// </summary>
        private static readonly Matrix3d kMirrorX = MakeMirrorAboutYAxisPlane();
        /// <summary>
        /// Pump failure counter shared across all callbacks. It is only reset by ResetPumpStats.
        /// </summary>
        private static int s_pumpFails = 0;
        private static string s_pumpFirstErr = null;
    }

    /// <summary>
    /// AutoCAD commands that load the native core, call one of its exports and write the outcome to
    /// the command line.
    /// </summary>
    public static class NestCommands
    {
        /// <summary>
        /// Commands that only show information accept a pick set. The nest commands also request a
        /// redraw when they finish.
        /// </summary>
        private const CommandFlags kCmdFlags = CommandFlags.UsePickSet;
        private const CommandFlags kNestFlags = CommandFlags.UsePickSet | CommandFlags.Redraw;
        /// <summary>
        /// Byte offsets in the nest result buffer. Offset 0 holds the buffer size, then ok, placed
        /// count, kind count and sheet count as 32-bit ints, and a UTF-16 message starts at byte
        /// 20.
        /// </summary>
        private const int OFF_OK = 4;
        private const int OFF_PLACED = 8;
        private const int OFF_KINDS = 12;
        private const int OFF_SHEETS = 16;
        private const int OFF_MSG = 20;
        /// <summary>
        /// 2068 bytes total, so the message area is 2048 bytes, room for 1024 UTF-16 characters
        /// including the terminator.
        /// </summary>
        private const int NEST_RESULT_SIZE = 2068;
        /// <summary>
        /// Capacity in characters passed to the diagnostics exports. 16384 UTF-16 characters fill
        /// exactly the 32768-byte buffer that Info allocates.
        /// </summary>
        private const int DIAG_CAP = 16384;

        /// <summary>
        /// AC001 and ACUTENEST both run the plain nest.
        /// </summary>
        [CommandMethod("AC001", kNestFlags)]
        public static void Ac001()
        {
            RunNest(false);
        }

        [CommandMethod("ACUTENEST", kNestFlags)]
        public static void AcuteNest()
        {
            RunNest(false);
        }

        /// <summary>
        /// ACUTENESTG and ACUTENESTG2 both run the grouped nest export.
        /// </summary>
        [CommandMethod("ACUTENESTG", kNestFlags)]
        public static void AcuteNestG()
        {
            RunNest(true);
        }

        [CommandMethod("ACUTENESTG2", kNestFlags)]
        public static void AcuteNestG2()
        {
            RunNest(true);
        }

        /// <summary>
        /// Shared body of the nest commands. grouped chooses both the export name and the title
        /// used in the missing-export message. The run happens under the document lock, and the
        /// result buffer is always freed.
        /// </summary>
        private static void RunNest(bool grouped)
        {
            Document doc = AcApp.DocumentManager.MdiActiveDocument;
            if (doc == null)
            {
                return;
            }
            Ed.Editor ed = doc.Editor;
            // Stats are reset before the core is touched, so the checks after the run cover this
            // command only.
            Host2008.WarnIfDirty(ed);
            Host2008.ResetEditStats();
            // A non-null string from Ensure is an error to print, and nothing is run.
            string err = Core32.Ensure();
            if (err != null)
            {
                ed.WriteMessage("{0}", "\n" + err + "\n");
                return;
            }
            string title = grouped ? "修图后锐角智排" : "锐角智排";
            string export = grouped ? "AcuteCad_RunSuperNestGrouped" : "AcuteCad_RunSuperNest";
            // A core without the requested export is reported together with where it was loaded
            // from, rather than failing later.
            FnRunSuperNest run = Core32.Get<FnRunSuperNest>(export);
            if (run == null)
            {
                ed.WriteMessage("{0}", "\n这个核心模块版本不带" + title + "（" + Core32.CoreName + " 里没有 " + export + " 导出），请更新插件。\n" + Core32.LoadedFrom + "\n");
                return;
            }
            Nest32.ResetPumpStats();
            // Unmanaged result block filled in by the core. It is freed in the finally even if the
            // run throws.
            IntPtr result = Marshal.AllocHGlobal(NEST_RESULT_SIZE);
            try
            {
                // Zeroing every 4-byte word (2068 / 4 = 517 words) means unwritten counts read as
                // 0 and an unwritten message reads as an empty string.
                for (int off = 0; off < NEST_RESULT_SIZE; off += 4)
                {
                    Marshal.WriteInt32(result, off, 0);
                }
                // The leading int tells the core how large the block is.
                Marshal.WriteInt32(result, 0, NEST_RESULT_SIZE);
                // The lock covers the whole native run, because the callbacks write to the
                // database while it is held.
                using (doc.LockDocument())
                {
                    try
                    {
                        run(Host2008.Vtbl(), IntPtr.Zero, result);
                    }
                    finally
                    {
                        // Runs whether or not the core throws, so an edit scope the core left open
                        // is closed before the document is unlocked.
                        Host2008.AbortStrayEdit();
                    }
                }
                int ok = Marshal.ReadInt32(result, OFF_OK);
                int placed = Marshal.ReadInt32(result, OFF_PLACED);
                // The message is read from byte 20 up to the first zero character. The zero-fill
                // guarantees a terminator if the core wrote nothing there.
                string msg = Marshal.PtrToStringUni(new IntPtr(result.ToInt64() + OFF_MSG));
                string editTrouble = Host2008.EditTrouble("排版结果");
                // Edit trouble takes priority: when present, it replaces the core's message and
                // the counts.
                if (editTrouble != null)
                {
                    ed.WriteMessage("{0}", "\n× " + editTrouble + "\n");
                }
                else
                {
                    if (!string.IsNullOrEmpty(msg))
                    {
                        // Messages are passed as a {0} argument so that braces in the text are not
                        // read as format placeholders. A failed run marks its message with ×.
                        ed.WriteMessage("{0}", "\n" + (ok == 0 ? "× " : "") + msg + "\n");
                    }
                    // Counts are printed only when the core reports success and placed at least
                    // one part.
                    if (ok != 0 && placed > 0)
                    {
                        ed.WriteMessage("{0}", "（排入 " + placed.ToString() + " 件 / " + Marshal.ReadInt32(result, OFF_KINDS).ToString() + " 种 / 用板 " + Marshal.ReadInt32(result, OFF_SHEETS).ToString() + " 张）\n");
                    }
                }
                // Pump trouble is printed in every case, after the result or the edit-trouble
                // line.
                string pumpTrouble = Nest32.PumpTrouble();
                if (pumpTrouble != null)
                {
                    ed.WriteMessage("{0}", "\n" + pumpTrouble + "\n");
                }
            }
            finally
            {
                Marshal.FreeHGlobal(result);
            }
        }

        /// <summary>
        /// Loads the core and asks it to open the licensing panel parented to the AutoCAD window.
        /// The reply text comes back in a 2048-byte buffer with a capacity of 1024 characters.
        /// </summary>
        [CommandMethod("ACUTEAUTH", kCmdFlags)]
        public static void Auth()
        {
            Document doc = AcApp.DocumentManager.MdiActiveDocument;
            if (doc == null)
            {
                return;
            }
            Ed.Editor ed = doc.Editor;
            Host2008.WarnIfDirty(ed);
            string err = Core32.Ensure();
            if (err != null)
            {
                ed.WriteMessage("{0}", new object[] { "\n" + err + "\n" });
                return;
            }
            FnShowLicensePanel show = Core32.Get<FnShowLicensePanel>("AcuteCad_ShowLicensePanel");
            if (show == null)
            {
                ed.WriteMessage("{0}", new object[] { "\n" + Core32.CoreName + " 里没有 AcuteCad_ShowLicensePanel 导出，请更新插件。\n" + Core32.LoadedFrom + "\n" });
                return;
            }
            IntPtr buf = Marshal.AllocHGlobal(2048);
            try
            {
                // Writing a zero character first makes the buffer read as empty if the core writes
                // no reply.
                Marshal.WriteInt16(buf, 0, (short)0);
                int rc = show(HostMainWindow(), buf, 1024);
                string info = Marshal.PtrToStringUni(buf);
                // rc == 0 means the panel could not be started, and the reply text, if any, is
                // shown as the reason.
                if (rc == 0)
                {
                    ed.WriteMessage("{0}", new object[] { "\n× 打不开授权面板：" + (string.IsNullOrEmpty(info) ? "（没给原因）" : info) + "\n" });
                    return;
                }
                ed.WriteMessage("{0}", new object[] { "\n已启动授权程序（独立窗口）。若没看到窗口，请检查任务栏或杀毒软件拦截。" + (string.IsNullOrEmpty(info) ? "" : "\n" + info) + "\n" });
            }
            finally
            {
                Marshal.FreeHGlobal(buf);
            }
        }

        /// <summary>
        /// Uses the same lookup order as Nest32.MainWindow: the AutoCAD window handle, then the
        /// process main window, then IntPtr.Zero.
        /// </summary>
        private static IntPtr HostMainWindow()
        {
            try
            {
                Autodesk.AutoCAD.Windows.Window w = AcApp.MainWindow;
                if (w != null && w.Handle != IntPtr.Zero)
                {
                    return w.Handle;
                }
            }
            catch
            {
            }
            try
            {
                using (Process p = Process.GetCurrentProcess())
                {
                    return p.MainWindowHandle;
                }
            }
            catch
            {
                return IntPtr.Zero;
            }
        }

        /// <summary>
        /// Prints Core32Commands.Info first. If the core then fails to load it stops. Otherwise it
        /// dumps the core's diagnostics and runs the core's self-test against the host table.
        /// </summary>
        [CommandMethod("ACUTEINFO", kCmdFlags)]
        public static void Info()
        {
            Document doc = AcApp.DocumentManager.MdiActiveDocument;
            if (doc == null)
            {
                return;
            }
            Ed.Editor ed = doc.Editor;
            Core32Commands.Info();
            // Ensure's error text is not printed here.
            if (Core32.Ensure() != null)
            {
                return;
            }
            // One 32768-byte buffer is shared by the diagnostics and the self-test. It is cleared
            // before each use and freed at the end.
            IntPtr buf = Marshal.AllocHGlobal(32768);
            try
            {
                FnDiagnostics diag = Core32.Get<FnDiagnostics>("AcuteCad_Diagnostics");
                if (diag == null)
                {
                    ed.WriteMessage("{0}", "（这个核心模块没有 AcuteCad_Diagnostics 导出）\n");
                }
                else
                {
                    // The diagnostics text is not size-checked here; the core is trusted to stay
                    // within DIAG_CAP characters.
                    Marshal.WriteInt16(buf, 0, 0);
                    diag(buf, DIAG_CAP);
                    ed.WriteMessage("{0}", "\n---- Core 诊断 ----\n" + Marshal.PtrToStringUni(buf) + "\n");
                }
                FnSelfTestHost selfTest = Core32.Get<FnSelfTestHost>("AcuteCad_SelfTestHost");
                if (selfTest == null)
                {
                    ed.WriteMessage("{0}", "（这个核心模块没有 AcuteCad_SelfTestHost 导出）\n");
                    return;
                }
                // The buffer is cleared again so the self-test output does not start with the
                // diagnostics text left over.
                Marshal.WriteInt16(buf, 0, 0);
                // The self-test receives the same table that RunNest passes and returns a problem
                // count. Zero is reported as all passed, anything else as that many problems.
                int problems = selfTest(Host2008.Vtbl(), IntPtr.Zero, buf, DIAG_CAP);
                ed.WriteMessage("{0}", "\n---- 宿主函数表自检 ----\n" + Marshal.PtrToStringUni(buf) + "\n自检结论: " + (problems == 0 ? "全部通过" : problems.ToString() + " 项有问题") + "\n");
            }
            finally
            {
                Marshal.FreeHGlobal(buf);
            }
        }
    }

    internal struct AcAttribSet
    {
        public uint size;
        public IntPtr refHandle;
        public IntPtr tags;
        public IntPtr values;
        public int n;
        public int flags;
        public double height;
        public AcPt at;
        public IntPtr layer;
    }

    internal struct AcBlockMake
    {
        public uint size;
        public IntPtr handles;
        public int nHandles;
        public IntPtr name;
        public AcPt basePt;
        public int flags;
        public IntPtr layer;
        public IntPtr attTags;
        public IntPtr attValues;
        public int nAtts;
        public double attHeight;
        public AcPt attAt;
        public IntPtr attLayer;
        public int attFlags;
    }

    /// <summary>
    /// Axis-aligned rectangle. Its coordinates are meaningful only when valid is nonzero, as
    /// DrawFrame checks.
    /// </summary>
    internal struct AcBox
    {
        public double minx;
        public double miny;
        public double maxx;
        public double maxy;
        public int valid;
    }

    internal struct AcChainSeg
    {
        public AcPt a;
        public AcPt b;
        public double bulge;
    }

    internal struct AcChainSink
    {
        public IntPtr self;
        public IntPtr addSeg;
    }

    internal struct AcCircleIn
    {
        public IntPtr handle;
        public IntPtr layer;
        public AcPt center;
        public double radius;
        public int isArc;
        public double startAng;
        public double endAng;
    }

    internal struct AcCircleSink
    {
        public IntPtr self;
        public IntPtr addCircle;
    }

    internal struct AcCurveIn
    {
        public IntPtr handle;
        public IntPtr layer;
        public IntPtr pts;
        public int nPts;
        public int closed;
    }

    internal struct AcDimIn
    {
        public IntPtr handle;
        public IntPtr layer;
        public IntPtr text;
        public int kind;
        public AcPt p1;
        public AcPt p2;
        public AcPt textPos;
        public double measurement;
        public double rotationRad;
        public double scale;
        public double linearFactor;
        public int usingDefaultTextPos;
    }

    internal struct AcDimOrder
    {
        public int kind;
        public AcPt p1;
        public AcPt p2;
        public AcPt p3;
        public AcPt at;
        public double angleRad;
        public double aux;
        public IntPtr text;
        public IntPtr layer;
        public double scale;
    }

    internal struct AcDimSink
    {
        public IntPtr self;
        public IntPtr addDim;
    }

    internal struct AcEntEdit
    {
        public uint size;
        public IntPtr handle;
        public uint mask;
        public int color;
        public int color2;
        public IntPtr layer;
        public double height;
        public double widthFactor;
        public IntPtr text;
        public IntPtr segs;
        public int nSegs;
        public int closed;
    }

    internal struct AcEntIn
    {
        public uint size;
        public IntPtr handle;
        public IntPtr layer;
        public IntPtr objectName;
        public int kind;
        public int color;
        public AcBox box;
        public IntPtr segs;
        public int nSegs;
        public int closed;
        public AcPt center;
        public double radius;
        public double startAng;
        public double endAng;
        public IntPtr text;
        public double height;
        public double widthFactor;
        public double rotation;
        public AcPt insert;
        public double scale;
        public IntPtr blockName;
        public IntPtr ownerBlock;
        public IntPtr container;
        public double zMin;
        public double zMax;
        public IntPtr ctrlPts;
        public int nCtrl;
        public double length;
        public AcPt dimP1;
        public AcPt dimP2;
        public double measurement;
        public double dimRotation;
        public IntPtr linetype;
        public int lineWeight;
        public IntPtr attTag;
    }

    internal struct AcEntNew
    {
        public uint size;
        public int kind;
        public IntPtr layer;
        public int color;
        public IntPtr match;
        public IntPtr segs;
        public int nSegs;
        public int closed;
        public IntPtr startWidths;
        public IntPtr endWidths;
        public AcPt center;
        public double radius;
        public AcPt at;
        public double height;
        public double rotation;
        public IntPtr text;
        public int align;
        public IntPtr linetype;
        public double ltscale;
    }

    internal struct AcEntQuery
    {
        public uint size;
        public int flags;
        public IntPtr prompt;
        public IntPtr types;
        public IntPtr layers;
        public IntPtr blockDef;
        public IntPtr pts;
        public int nPts;
        public AcBox box;
    }

    internal struct AcEntSink
    {
        public IntPtr self;
        public IntPtr addEnt;
        public IntPtr setPick;
    }

    internal struct AcFileExport
    {
        public uint size;
        public IntPtr handles;
        public int nHandles;
        public IntPtr path;
        public AcPt basePt;
        public int flags;
    }

    internal struct AcFileInsert
    {
        public uint size;
        public IntPtr path;
        public IntPtr name;
        public AcPt at;
        public double rotation;
        public double scale;
        public IntPtr layer;
    }

    internal struct AcFontFixIo
    {
        public uint size;
        public int scope;
        public IntPtr shxFont;
        public IntPtr bigFont;
        public IntPtr ttFont;
        public int docs;
        public int styles;
        public int failed;
        public IntPtr report;
        public int reportCap;
    }

    /// <summary>
    /// Callback pair: self is passed back as the first argument to addHandle, followed by a UTF-16
    /// handle string (see PlaceCopy).
    /// </summary>
    internal struct AcHandleSink
    {
        public IntPtr self;
        public IntPtr addHandle;
    }

    /// <summary>
    /// Native table of host callbacks. Entries are read by position, so their order and the two
    /// leading uints must not change. Nest32.Fill sets BeginEdit, EndEdit, PlaceCopy, DrawFrame,
    /// DrawLabel, Alert, MainWindow and PumpMessages.
    /// </summary>
    internal struct AcHostVtbl
    {
        public uint size;
        public uint abiVersion;
        public IntPtr Tolerance;
        public IntPtr GetSelection;
        public IntPtr BeginEdit;
        public IntPtr EndEdit;
        public IntPtr PlaceCopy;
        public IntPtr DrawFrame;
        public IntPtr DrawLabel;
        public IntPtr Erase;
        public IntPtr Select;
        public IntPtr Prompt;
        public IntPtr Alert;
        public IntPtr MainWindow;
        public IntPtr PumpMessages;
        public IntPtr PickChain;
        public IntPtr AskReal;
        public IntPtr AskPoint;
        public IntPtr EnsureLayer;
        public IntPtr DrawPolyline;
        public IntPtr DrawSegment;
        public IntPtr DrawTextOn;
        public IntPtr GetDims;
        public IntPtr GetCircles;
        public IntPtr SetDimText;
        public IntPtr SetDimTextPos;
        public IntPtr SetDimLinePos;
        public IntPtr SetDimScale;
        public IntPtr SetDimLinearFactor;
        public IntPtr CreateDim;
        public IntPtr CreateLeader;
        public IntPtr AskString;
        public IntPtr ScaleEntities;
        public IntPtr DimStyleScale;
        public IntPtr SetDimStyleScale;
        public IntPtr SetDimLayer;
        public IntPtr GetTexts;
        public IntPtr GetGroups;
        public IntPtr GetTextGeoms;
        public IntPtr GetLayerNames;
        public IntPtr GetCurveSegs;
        public IntPtr SetEntityLayer;
        public IntPtr SetLayerColor;
        public IntPtr GetCurrentLayer;
        public IntPtr PickEntityLayer;
        public IntPtr GetEnts;
        public IntPtr EditEnt;
        public IntPtr CreateEnt;
        public IntPtr BreakCurve;
        public IntPtr SampleCurve;
        public IntPtr AskColor;
        public IntPtr AskKeyword;
        public IntPtr AskPointFrom;
        public IntPtr FixFonts;
        public IntPtr SplitCurveAt;
        public IntPtr IntersectPts;
        public IntPtr OffsetCurve;
        public IntPtr ExplodeEnt;
        public IntPtr DissolveGroups;
        public IntPtr TransformEnts;
        public IntPtr StretchEnts;
        public IntPtr EditLayers;
        public IntPtr ZoomTo;
        public IntPtr SetVarInt;
        public IntPtr GetDocPath;
        public IntPtr MakeBlock;
        public IntPtr SetAttribs;
        public IntPtr ExportFile;
        public IntPtr InsertFile;
        public IntPtr ScaleXY;
        public IntPtr PlotJob;
        public IntPtr ListPlotNames;
        public IntPtr RegionOutline;
        public IntPtr OpenDrawing;
        public IntPtr CloseDrawing;
    }

    internal struct AcLayerEdit
    {
        public uint size;
        public uint mask;
        public int color;
        public IntPtr linetype;
        public int on;
    }

    internal struct AcNameSink
    {
        public IntPtr self;
        public IntPtr addName;
    }

    internal struct AcOtherIn
    {
        public IntPtr handle;
        public IntPtr layer;
        public AcBox box;
    }

    /// <summary>
    /// One placement request for PlaceCopy. handles points to nHandles string pointers. at is where
    /// srcMin should land after the rotation in degrees, and mirrored is nonzero to flip X first.
    /// </summary>
    internal struct AcPlaceOrder
    {
        public IntPtr handles;
        public int nHandles;
        public AcPt at;
        public double rotationDeg;
        public int mirrored;
        public AcPt srcMin;
    }

    internal struct AcPlotJob
    {
        public uint size;
        public int kind;
        public AcBox window;
        public IntPtr layout;
        public IntPtr pageSetup;
        public IntPtr device;
        public IntPtr paper;
        public int scaleMode;
        public double scale;
        public int autoRotate;
        public int center;
        public int copies;
        public IntPtr toFile;
        public IntPtr styleSheet;
        public int lineweights;
    }

    /// <summary>
    /// 2D point of two doubles, embedded by value in many of these layouts. Adding a field would
    /// shift every struct that contains it.
    /// </summary>
    internal struct AcPt
    {
        public double x;
        public double y;
    }

    internal struct AcSegCurveIn
    {
        public uint size;
        public IntPtr handle;
        public IntPtr layer;
        public IntPtr segs;
        public int nSegs;
        public int closed;
    }

    internal struct AcSegCurveSink
    {
        public IntPtr self;
        public IntPtr addCurve;
        public IntPtr addSkipped;
    }

    /// <summary>
    /// Same self-plus-callback shape as AcHandleSink, with separate callbacks for curves and other
    /// entities.
    /// </summary>
    internal struct AcSelSink
    {
        public IntPtr self;
        public IntPtr addCurve;
        public IntPtr addOther;
    }

    internal struct AcTextGeomIn
    {
        public uint size;
        public IntPtr handle;
        public IntPtr layer;
        public IntPtr text;
        public AcPt insert;
        public AcPt alignPt;
        public double height;
        public double rotationRad;
        public double widthFactor;
        public double obliqueRad;
        public int hAlign;
        public int vAlign;
        public IntPtr font;
        public IntPtr bigFont;
        public int isTrueType;
        public int bold;
        public int italic;
        public int charset;
    }

    internal struct AcTextGeomSink
    {
        public IntPtr self;
        public IntPtr addText;
    }

    internal struct AcTextIn
    {
        public IntPtr handle;
        public IntPtr layer;
        public IntPtr text;
        public AcBox box;
    }
}
