/*
 * Offsets, explodes, dissolves groups, transforms and stretches drawing entities, working from
 * handles and points read out of native memory. Each entry point opens one transaction through
 * Host2008.WithTx and returns a count or a flag, and any exception becomes the failure value.
 * Offset and explode collect the handles of new entities in a list. They pass that list to the
 * HandleAdder callback only after the transaction has returned success. Explode recurses into
 * nested block references in separate transactions once the outer one has committed.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Acute.Panel
{
    // Dim32 - shape-transform ops: offset, explode, group dissolve,
    // transform and stretch.
    static partial class Dim32
    {
        // Total curve length of an offset result.
        static double TotalLen(DBObjectCollection a)
        {
            // Adds each curve's distance at its end parameter, which is its full length.
            // Non-curves are skipped, and a curve whose length query throws adds nothing, so an
            // empty collection gives 0.
            double t = 0.0;
            foreach (Object o in a)
            {
                Curve c = o as Curve;
                if (c == null) continue;
                try { t += c.GetDistanceAtParameter(c.EndParam); } catch {}
            }
            return t;
        }
        /// <summary>
        /// Returns the smallest distance from p to any curve in the collection, without extending
        /// the curves. If no curve answers, it returns double.MaxValue, so that side loses every
        /// &lt;= comparison against a real distance.
        /// </summary>
        static double MinDistTo(DBObjectCollection a, Point3d p)
        {
            double m = double.MaxValue;
            foreach (Object o in a)
            {
                Curve c = o as Curve;
                if (c == null) continue;
                try { m = Math.Min(m, c.GetClosestPointTo(p, false).DistanceTo(p)); }
                catch {}
            }
            return m;
        }

        // OFFSET: the clicked curve gets its twin on the chosen side;
        // `toward` (optional) picks the side nearest to a point.
        static int OffsetCurve(IntPtr ctx, IntPtr handlePtr, double dist, int side, IntPtr towardPtr, IntPtr outPtr)
        {
            // Side codes: 0 picks the twin nearest to toward, 3 keeps both, and any other value
            // sets pickL = (side == 1) == inner. So side 1 takes the inner twin and other values
            // take the outer one. Returns 1 when at least one entity was appended, otherwise 0.
            try
            {
                // Written as !(dist > 0.0) so that NaN is rejected together with zero and negative
                // distances.
                if (!(dist > 0.0)) return 0;
                if (side == 0 && towardPtr == IntPtr.Zero) return 0;
                string handle = Str(handlePtr);
                IntPtr addSelf; FnAddHandle add = HandleAdder(outPtr, out addSelf);
                AcPt toward = towardPtr == IntPtr.Zero ? new AcPt() : Pt(towardPtr);
                List<string> made = new List<string>();
                int rv = Host2008.WithTx<int>(delegate(Transaction tr)
                {
                    ObjectId oid;
                    if (!Host2008.IdOf(handle, out oid)) return 0;
                    Curve c = tr.GetObject(oid, OpenMode.ForRead) as Curve;
                    if (c == null || OnLockedLayer(tr, c)) return 0;
                    // Comparison points take the curve's start Z, so the distance tests are not
                    // skewed by elevation.
                    double z = c.StartPoint.Z;
                    // The positive-distance result is nL and the negative one is nR. A null result
                    // means that side could not be produced.
                    DBObjectCollection nL = OffsetSide(c, dist);
                    DBObjectCollection nR = OffsetSide(c, -dist);
                    bool hasL = nL != null, hasR = nR != null;
                    if (!hasL && !hasR) return 0;
                    bool pickL, pickR;
                    if (side == 3) { pickL = hasL; pickR = hasR; } // both sides
                    else if (side == 0)
                    {
                        Point3d tw = new Point3d(toward.x, toward.y, z);
                        // A tie goes to nL, and when nR is missing nL wins outright. For example,
                        // distances of 2 to nL and 8 to nR pick nL.
                        pickL = hasL && (!hasR || MinDistTo(nL, tw) <= MinDistTo(nR, tw));
                        pickR = !pickL;
                    }
                    else
                    {
                        // Closed curve: compare twin lengths. Open curve: compare
                        // distances to the centre of the curve's extents.
                        bool inner;
                        if (c.Closed)
                        {
                            double len = 0.0;
                            // len stays 0 if the length query throws.
                            try { len = c.GetDistanceAtParameter(c.EndParam); } catch {}
                            if (hasL && hasR) inner = TotalLen(nL) < TotalLen(nR);
                            else if (hasL) inner = TotalLen(nL) < len;
                            else inner = !(TotalLen(nR) < len);
                        }
                        else
                        {
                            // If the extents cannot be read, the centre stays at the origin.
                            Point3d ctr = new Point3d(0.0, 0.0, z);
                            try { Extents3d ex = c.GeometricExtents; ctr = new Point3d((ex.MinPoint.X + ex.MaxPoint.X) / 2.0, (ex.MinPoint.Y + ex.MaxPoint.Y) / 2.0, z); } catch {}
                            if (hasL && hasR) inner = MinDistTo(nL, ctr) <= MinDistTo(nR, ctr);
                            else
                            {
                                // With one twin, it is inner when it lies closer to the extents
                                // centre than the source curve does.
                                double cd = 0.0;
                                try { cd = c.GetClosestPointTo(ctr, false).DistanceTo(ctr); } catch {}
                                inner = hasL ? MinDistTo(nL, ctr) <= cd : !(MinDistTo(nR, ctr) <= cd);
                            }
                        }
                        pickL = (side == 1) == inner;
                        pickR = !pickL;
                        // The requested side was not produced, so both candidate collections are
                        // disposed and nothing is appended.
                        if ((pickL && !hasL) || (pickR && !hasR)) { DisposeAll(nL); DisposeAll(nR); return 0; }
                    }
                    List<Entity> outs = new List<Entity>();
                    // A twin that is not picked is disposed because it is never added to the
                    // database.
                    if (pickL) outs.AddRange(EntsOf(nL)); else DisposeAll(nL);
                    if (pickR) outs.AddRange(EntsOf(nR)); else DisposeAll(nR);
                    // The chosen twins go to the source curve's owner, and their handles land in
                    // made, which decides the return value.
                    AppendAll(tr, c.OwnerId, outs, c, made, null);
                    return made.Count > 0 ? 1 : 0;
                });
                // Handles are reported only after the transaction has returned success.
                if (rv != 0) ReportHandles(add, addSelf, made);
                return rv;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Reads a property by name at run time. It returns null when the property is missing or
        /// the getter throws.
        /// </summary>
        static object GetPropObj(object o, string name)
        {
            try { PropertyInfo q = o.GetType().GetProperty(name); return q == null ? null : q.GetValue(o, null); }
            catch { return null; }
        }
        /// <summary>
        /// Returns false when the property is missing, read-only, or the setter throws.
        /// </summary>
        static bool SetPropObj(object o, string name, object v)
        {
            try { PropertyInfo q = o.GetType().GetProperty(name); if (q == null || !q.CanWrite) return false; q.SetValue(o, v, null); return true; }
            catch { return false; }
        }
        // Emits each visible attribute of the block reference as text
        // (MText for multiline attributes where available, DBText otherwise).
        static void AttribsAsText(Transaction tr, BlockReference br, List<Entity> outEnts)
        {
            // An attribute that fails to open, or that is invisible, produces no text.
            foreach (ObjectId aid in br.AttributeCollection)
            {
                AttributeReference a = null;
                try { a = tr.GetObject(aid, OpenMode.ForRead) as AttributeReference; }
                catch { a = null; }
                if (a == null || a.Invisible) continue;
                Entity outEnt = null;
                object mta = GetPropObj(a, "IsMTextAttribute");
                if (mta is bool && (bool)mta)
                {
                    MText src = GetPropObj(a, "MTextAttribute") as MText;
                    if (src != null)
                    {
                        // The clone is what gets emitted. The MText fetched from the attribute is
                        // disposed here.
                        MText m = src.Clone() as MText;
                        src.Dispose();
                        if (m != null) { m.SetPropertiesFrom(a); outEnt = m; }
                    }
                }
                // This also covers an MText attribute whose MTextAttribute property is missing or
                // whose clone is not MText.
                if (outEnt == null) // no MText source: DBText copy
                {
                    DBText t = new DBText();
                    t.SetPropertiesFrom(a);
                    // The TextStyleId property is preferred, and TextStyle is tried only when
                    // TextStyleId cannot be read.
                    object stObj = GetPropObj(a, "TextStyleId");
                    if (stObj != null) SetPropObj(t, "TextStyleId", stObj);
                    else { object style = GetPropObj(a, "TextStyle"); if (style != null) SetPropObj(t, "TextStyle", style); }
                    t.Height = a.Height;
                    t.WidthFactor = a.WidthFactor;
                    t.Oblique = a.Oblique; t.Rotation = a.Rotation;
                    t.Normal = a.Normal; t.Thickness = a.Thickness;
                    t.IsMirroredInX = a.IsMirroredInX; t.IsMirroredInY = a.IsMirroredInY;
                    t.HorizontalMode = a.HorizontalMode; t.VerticalMode = a.VerticalMode;
                    t.Position = a.Position;
                    // The alignment point is copied only for non-default justification.
                    if (!a.IsDefaultAlignment) t.AlignmentPoint = a.AlignmentPoint;
                    t.TextString = a.TextString; // after alignment flags
                    outEnt = t;
                }
                outEnts.Add(outEnt);
            }
        }
        /// <summary>
        /// Returns -1 when nothing was exploded, which covers an exception, an MInsertBlock, a
        /// non-entity or an empty result. Otherwise it returns the number of handles added to made.
        /// Flag bit 1 turns attributes into text and bit 2 recurses into nested blocks.
        /// </summary>
        static int ExplodeOne(ObjectId id, int flags, int depth, List<string> made)
        {
            List<ObjectId> nids = new List<ObjectId>();
            int r;
            try
            {
                r = Host2008.WithTx<int>(delegate(Transaction tr)
                {
                    // The entity is opened for write without opening erased objects and without
                    // forcing locked layers.
                    Entity e = tr.GetObject(id, OpenMode.ForWrite, false, false) as Entity;
                    if (e == null || e is MInsertBlock) return 0;
                    BlockReference br = e as BlockReference;
                    BlockTableRecord bd = null;
                    bool madeExplodable = false;
                    if (br != null)
                    {
                        bd = tr.GetObject(br.BlockTableRecord, OpenMode.ForWrite) as BlockTableRecord;
                        object ex = bd == null ? null : GetPropObj(bd, "Explodable");
                        // madeExplodable records that Explodable was switched on, so the finally
                        // block turns it back off even when Explode throws.
                        if (ex is bool && !(bool)ex) madeExplodable = SetPropObj(bd, "Explodable", true);
                    }
                    DBObjectCollection c = new DBObjectCollection();
                    try { e.Explode(c); } finally { if (madeExplodable) SetPropObj(bd, "Explodable", false); }
                    List<Entity> outs = new List<Entity>();
                    foreach (DBObject o in c)
                    {
                        Entity oe = o as Entity;
                        // Exploded objects that are not entities are disposed rather than
                        // appended.
                        if (oe == null) { o.Dispose(); continue; }
                        // attribute definitions are dropped; AttribsAsText emits the attribute values
                        if (br != null && (flags & 1) != 0 && oe is AttributeDefinition) { oe.Dispose(); continue; }
                        outs.Add(oe);
                    }
                    // Attribute text is added after the exploded geometry.
                    if (br != null && (flags & 1) != 0) AttribsAsText(tr, br, outs);
                    if (outs.Count == 0) return 0;
                    // The new entities go to the source's owner, and their ids are collected in
                    // nids for the pass after commit.
                    AppendAll(tr, e.OwnerId, outs, null, null, nids);
                    e.Erase(); // source is removed, as EXPLODE does
                    return 1;
                });
            }
            catch
            {
                r = 0;
            }
            // A failed or empty explode returns -1, which tells a recursive caller to report the
            // block itself.
            if (r == 0) return -1;
            int cnt = 0;
            foreach (ObjectId nid in nids) // after commit: nested explode reads committed output only
            {
                bool nested = false;
                // Recursion stops once depth reaches 8, so at most nine levels are exploded,
                // counting the top one.
                if ((flags & 2) != 0 && depth < 8)
                {
                    // Each type check runs in its own short transaction.
                    try { nested = Host2008.WithTx<int>(delegate(Transaction tr) { return tr.GetObject(nid, OpenMode.ForRead) is BlockReference ? 1 : 0; }) != 0; }
                    catch { nested = false; }
                }
                if (nested)
                {
                    int sub = ExplodeOne(nid, flags, depth + 1, made);
                    // A successful nested explode adds its own count in place of the block
                    // reference.
                    if (sub >= 0) { cnt += sub; continue; }
                    // not explodable: the block itself is reported
                }
                made.Add(nid.Handle.ToString());
                cnt++;
            }
            return cnt;
        }
        // Returns the number of produced entities, or -1 when nothing was exploded.
        static int ExplodeEnt(IntPtr ctx, IntPtr handlePtr, int flags, IntPtr outPtr)
        {
            try
            {
                ObjectId id;
                if (!Host2008.IdOf(Str(handlePtr), out id)) return -1;
                IntPtr addSelf; FnAddHandle add = HandleAdder(outPtr, out addSelf);
                List<string> made = new List<string>();
                int rv = ExplodeOne(id, flags, 0, made);
                if (rv >= 0) ReportHandles(add, addSelf, made);
                return rv;
            }
            catch
            {
                return -1;
            }
        }

        // DISSOLVE GROUPS: every group that holds one of the given entities
        // is removed from the group dictionary and erased.
        static int DissolveGroups(IntPtr ctx, IntPtr handlesPtr, int n)
        {
            try
            {
                // With no handles there is nothing to do, and no transaction is opened.
                string[] hs = ReadHandles(handlesPtr, n);
                if (hs.Length == 0) return 0;
                return Host2008.WithTx<int>(delegate(Transaction tr)
                {
                    // groups are found through the members' persistent reactors
                    List<ObjectId> rt = new List<ObjectId>();
                    // Handles that do not resolve or fail to open are skipped.
                    foreach (string h in hs)
                    {
                        ObjectId hid;
                        if (!Host2008.IdOf(h, out hid)) continue;
                        try
                        {
                            Entity me = tr.GetObject(hid, OpenMode.ForRead) as Entity;
                            ObjectIdCollection rl = me == null ? null : me.GetPersistentReactorIds();
                            if (rl == null) continue;
                            // rt is kept free of duplicates, so two members of one group give cg =
                            // 1.
                            foreach (ObjectId rid in rl)
                                if (!rt.Contains(rid))
                                {
                                    // Persistent reactors that are not groups are ignored.
                                    try { if (tr.GetObject(rid, OpenMode.ForRead) is Autodesk.AutoCAD.DatabaseServices.Group) rt.Add(rid); }
                                    catch {}
                                }
                        }
                        catch {}
                    }
                    int cg = 0;
                    DBDictionary gd = null;
                    // If the group dictionary cannot be opened, groups are still erased, just
                    // without removing their entries.
                    try { gd = tr.GetObject(Host2008.WriteDb().GroupDictionaryId, OpenMode.ForWrite) as DBDictionary; } catch { gd = null; }
                    foreach (ObjectId gi in rt)
                        try
                        {
                            if (gd != null) { try { gd.Remove(gi); } catch {} } // dictionary entry first
                            Autodesk.AutoCAD.DatabaseServices.Group g = tr.GetObject(gi, OpenMode.ForWrite) as Autodesk.AutoCAD.DatabaseServices.Group;
                            if (g == null) continue;
                            g.Erase();
                            cg++;
                        }
                        catch {}
                    return cg;
                });
            }
            catch
            {
                return 0;
            }
        }

        // TRANSFORM: the 2D affine matrix (a, b, c, d, tx, ty) is applied to
        // every entity; Z is scaled by the square root of the determinant.
        static int TransformEnts(IntPtr ctx, IntPtr handlesPtr, int n, IntPtr mPtr)
        {
            try
            {
                if (mPtr == IntPtr.Zero) return 0;
                string[] hs = ReadHandles(handlesPtr, n);
                double[] mv = ReadDoubles(mPtr, 6);
                // zs keeps Z in proportion to the XY area scale. For a = d = 2 and b = c = 0 the
                // determinant is 4, so zs is 2. Abs keeps a mirroring matrix from giving NaN.
                double zs = Math.Sqrt(Math.Abs(mv[0] * mv[3] - mv[1] * mv[2]));
                // The values are in row-major order, so x' = a·x + b·y + tx and y' = c·x + d·y +
                // ty.
                Matrix3d mx = new Matrix3d(new double[] {
                    mv[0], mv[1], 0.0, mv[4],
                    mv[2], mv[3], 0.0, mv[5],
                    0.0, 0.0, zs, 0.0,
                    0.0, 0.0, 0.0, 1.0 });
                return Host2008.WithTx<int>(delegate(Transaction tr)
                {
                    int cdone = 0;
                    foreach (string h in hs)
                    {
                        ObjectId id;
                        if (!Host2008.IdOf(h, out id)) continue;
                        try
                        {
                            Entity e = tr.GetObject(id, OpenMode.ForWrite, false, false) as Entity;
                            if (e == null) continue;
                            // An entity whose TransformBy throws is skipped and not counted.
                            e.TransformBy(mx);
                            cdone++;
                        }
                        catch {}
                    }
                    return cdone;
                });
            }
            catch
            {
                return 0;
            }
        }

        // STRETCH: stretch points inside the window (c1, c2) move by d;
        // entities without stretch points move whole when their extents lie
        // inside the window.
        static int StretchEnts(IntPtr ctx, IntPtr handlesPtr, int n, IntPtr c1Ptr, IntPtr c2Ptr, IntPtr dPtr)
        {
            try
            {
                if (c1Ptr == IntPtr.Zero || c2Ptr == IntPtr.Zero || dPtr == IntPtr.Zero) return 0;
                string[] hs = ReadHandles(handlesPtr, n);
                AcPt pc1 = Pt(c1Ptr), pc2 = Pt(c2Ptr), pd = Pt(dPtr);
                // The corners are normalised, so the window works whichever corner comes first.
                double x0 = Math.Min(pc1.x, pc2.x), x1 = Math.Max(pc1.x, pc2.x);
                double y0 = Math.Min(pc1.y, pc2.y), y1 = Math.Max(pc1.y, pc2.y);
                // Z is never displaced.
                Vector3d disp = new Vector3d(pd.x, pd.y, 0.0);
                // The method is looked up once, outside the loop, and is null when Dimension has
                // no such method.
                MethodInfo recompute = typeof(Dimension).GetMethod("RecomputeDimensionBlock");
                return Host2008.WithTx<int>(delegate(Transaction tr)
                {
                    int cmoved = 0;
                    foreach (string h in hs)
                    {
                        ObjectId id;
                        if (!Host2008.IdOf(h, out id)) continue;
                        try
                        {
                            Entity e = tr.GetObject(id, OpenMode.ForWrite, false, false) as Entity;
                            if (e == null) continue;
                            bool any = false;
                            Point3dCollection sp = new Point3dCollection();
                            bool hasStretchPts;
                            // hasStretchPts is true when the entity reported at least one stretch
                            // point. Zero points or a throwing query send the entity to the
                            // extents test.
                            try { e.GetStretchPoints(sp); hasStretchPts = sp.Count > 0; }
                            catch { hasStretchPts = false; } // falls back to GeometricExtents
                            if (hasStretchPts)
                            {
                                IntegerCollection idx = new IntegerCollection();
                                for (int i = 0; i < sp.Count; i++)
                                    if (sp[i].X >= x0 && sp[i].X <= x1 && sp[i].Y >= y0 && sp[i].Y <= y1) idx.Add(i);
                                if (idx.Count > 0) { e.MoveStretchPointsAt(idx, disp); any = true; }
                            }
                            else
                            {
                                Extents3d ex = e.GeometricExtents;
                                // The whole extents must lie inside the window, and a partial
                                // overlap leaves the entity unchanged. If the extents cannot be
                                // read, the outer catch skips the entity.
                                if (ex.MinPoint.X >= x0 && ex.MaxPoint.X <= x1 &&
                                    ex.MinPoint.Y >= y0 && ex.MaxPoint.Y <= y1) { e.TransformBy(Matrix3d.Displacement(disp)); any = true; }
                            }
                            if (any)
                            {
                                if (e is Dimension && recompute != null)
                                    try { recompute.Invoke(e, recompute.GetParameters().Length == 1 ? new object[] { true } : new object[0]); } catch {}
                                cmoved++;
                            }
                        }
                        catch {}
                    }
                    return cmoved;
                });
            }
            catch
            {
                return 0;
            }
        }

        // Loads the linetype from acadiso.lin, then acad.lin, unless it is
        // already defined; false when it cannot be made available.
        static bool EnsureLinetype(Transaction tr, Database db, string name)
        {
#pragma warning disable 618
            // A name already in the table returns true at once. If the table cannot be read, the
            // result is false.
            try { if (((LinetypeTable)tr.GetObject(db.LinetypeTableId, OpenMode.ForRead)).Has(name)) return true; }
            catch { return false; }
            try { db.LoadLineTypeFile(name, "acadiso.lin"); return true; }
            catch { }
            try { db.LoadLineTypeFile(name, "acad.lin"); return true; }
            catch { return false; }
#pragma warning restore 618
        }

        // Rejects empty or overlong names, control characters and characters
        // that are illegal in layer names or would break command strings.
        static bool LayerNameOk(string s)
        {
            // A 255-character name passes and a 256-character one fails. "A:B" fails on the colon.
            if (String.IsNullOrEmpty(s) || s.Length > 255) return false;
            foreach (char ch in s)
                if (ch < 0x20 || "<>/\\\":;?*|,=`".IndexOf(ch) >= 0) return false;
            return true;
        }
    }
}
