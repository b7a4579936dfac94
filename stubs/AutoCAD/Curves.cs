/*
 * Stand-in of the host's curve geometry, a plain stand-in over the in-memory drawing: every curve
 * is a path of straight and circular pieces, and the parameter queries, closest points, splits,
 * offsets, intersections, stretch points and explode work on that path. Parameters follow the
 * host: a line runs 0..length, an arc from its start angle over its sweep (radians), a circle
 * 0..2π, a polyline 0..number of segments (one a segment). Also the other curve and entity
 * kinds the plug-in tests for: 2D/3D polylines, splines and ellipses (sampled by parameter), rays,
 * xlines, leaders, points, hatches and regions (their areas united by the Clipper2 package).
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;
using Clipper2Lib;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum Intersect { OnBothOperands = 0, ExtendThis = 1, ExtendArgument = 2, ExtendBoth = 3 }
    public enum BooleanOperationType { BoolUnite = 0, BoolIntersect = 1, BoolSubtract = 2 }

    /// <summary>One piece of a path: a segment A→B, or an arc about C of radius R from angle A0 over the signed sweep Sw.</summary>
    internal struct Seg
    {
        public Point3d A, B, C;
        public bool IsArc;
        public double R, A0, Sw;

        public static Seg Line(Point3d a, Point3d b) { return new Seg { A = a, B = b }; }
        public static Seg Arc(Point3d c, double r, double a0, double sw)
        {
            var s = new Seg { IsArc = true, C = c, R = r, A0 = a0, Sw = sw };
            s.A = s.At(0); s.B = s.At(1); return s;
        }
        /// <summary>A polyline segment with a bulge (tan of a quarter of the signed sweep).</summary>
        public static Seg Bulged(Point3d a, Point3d b, double bulge)
        {
            if (Math.Abs(bulge) < 1e-12) return Line(a, b);
            double dx = b.X - a.X, dy = b.Y - a.Y, k = (1 - bulge * bulge) / (4 * bulge);
            var c = new Point3d((a.X + b.X) / 2 - k * dy, (a.Y + b.Y) / 2 + k * dx, a.Z);
            var s = new Seg { IsArc = true, C = c, R = c.DistanceTo(a), A0 = Math.Atan2(a.Y - c.Y, a.X - c.X), Sw = 4 * Math.Atan(bulge) };
            s.A = a; s.B = b; return s;
        }

        public double Len { get { return IsArc ? R * Math.Abs(Sw) : A.DistanceTo(B); } }
        public double Bulge { get { return IsArc ? Math.Tan(Sw / 4) : 0; } }
        public Point3d At(double f)
        {
            if (!IsArc) return new Point3d(A.X + (B.X - A.X) * f, A.Y + (B.Y - A.Y) * f, A.Z + (B.Z - A.Z) * f);
            double a = A0 + f * Sw;
            return new Point3d(C.X + R * Math.Cos(a), C.Y + R * Math.Sin(a), C.Z);
        }
        public Seg Part(double f0, double f1)
        {
            return IsArc ? Arc(C, R, A0 + f0 * Sw, (f1 - f0) * Sw) : Line(At(f0), At(f1));
        }
        /// <summary>The piece ending (or starting) at a point on its line or circle instead; an arc keeps its way round.</summary>
        public Seg EndAt(Point3d p) { return IsArc ? Arc(C, R, A0, Sw + Turn(AngleTo(p) - A0 - Sw)) : Line(A, p); }
        public Seg StartAt(Point3d p) { double d = IsArc ? Turn(AngleTo(p) - A0) : 0; return IsArc ? Arc(C, R, A0 + d, Sw - d) : Line(p, B); }
        double AngleTo(Point3d p) { return Math.Atan2(p.Y - C.Y, p.X - C.X); }
        static double Turn(double a) { a %= 2 * Math.PI; return a > Math.PI ? a - 2 * Math.PI : a <= -Math.PI ? a + 2 * Math.PI : a; }

        /// <summary>Where along the arc (0..1) the angle lies, or a value outside 0..1.</summary>
        public double FracOfAngle(double ang)
        {
            double d = Sw >= 0 ? ang - A0 : A0 - ang;
            d %= 2 * Math.PI; if (d < 0) d += 2 * Math.PI;
            double f = d / Math.Abs(Sw);
            if (f > 1 + 1e-9 && 2 * Math.PI - d < 1e-9) f = 0;
            return f;
        }

        /// <summary>The fraction of the closest point (without extension).</summary>
        public double Closest(Point3d p)
        {
            if (!IsArc)
            {
                double dx = B.X - A.X, dy = B.Y - A.Y, l2 = dx * dx + dy * dy;
                return l2 == 0 ? 0 : Math.Max(0, Math.Min(1, ((p.X - A.X) * dx + (p.Y - A.Y) * dy) / l2));
            }
            double f = FracOfAngle(Math.Atan2(p.Y - C.Y, p.X - C.X));
            if (f <= 1) return f;
            return p.DistanceTo(A) <= p.DistanceTo(B) ? 0 : 1;
        }

        /// <summary>The piece at a signed distance: to the right of the direction of travel for positive d.</summary>
        public Seg Offset(double d)
        {
            if (IsArc) { double r = R + (Sw > 0 ? d : -d); return r <= 1e-12 ? new Seg { R = -1 } : Arc(C, r, A0, Sw); }
            double l = A.DistanceTo(B), nx = (B.Y - A.Y) / l * d, ny = -(B.X - A.X) / l * d;
            return Line(new Point3d(A.X + nx, A.Y + ny, A.Z), new Point3d(B.X + nx, B.Y + ny, B.Z));
        }

        /// <summary>The points where two pieces cross; extended, lines run on and arcs are whole circles.</summary>
        public IEnumerable<Point3d> Cross(Seg o, bool extend = false)
        {
            var res = new List<Point3d>();
            const double e = 1e-9;
            if (!IsArc && !o.IsArc)
            {
                double rx = B.X - A.X, ry = B.Y - A.Y, sx = o.B.X - o.A.X, sy = o.B.Y - o.A.Y, den = rx * sy - ry * sx;
                if (Math.Abs(den) < 1e-15) return res;
                double t = ((o.A.X - A.X) * sy - (o.A.Y - A.Y) * sx) / den, u = ((o.A.X - A.X) * ry - (o.A.Y - A.Y) * rx) / den;
                if (extend || (t >= -e && t <= 1 + e && u >= -e && u <= 1 + e)) res.Add(At(t));
                return res;
            }
            if (IsArc && !o.IsArc) return o.Cross(this, extend);
            if (!IsArc)
            {
                double dx = B.X - A.X, dy = B.Y - A.Y, fx = A.X - o.C.X, fy = A.Y - o.C.Y;
                double a = dx * dx + dy * dy, b = 2 * (fx * dx + fy * dy), c = fx * fx + fy * fy - o.R * o.R, disc = b * b - 4 * a * c;
                if (a == 0 || disc < -1e-12) return res;
                disc = Math.Sqrt(Math.Max(0, disc));
                foreach (double t in disc == 0 ? new[] { -b / (2 * a) } : new[] { (-b - disc) / (2 * a), (-b + disc) / (2 * a) })
                {
                    Point3d p = At(t);
                    if (extend || (t >= -e && t <= 1 + e && o.FracOfAngle(Math.Atan2(p.Y - o.C.Y, p.X - o.C.X)) <= 1 + e)) res.Add(p);
                }
                return res;
            }
            double d = Math.Sqrt((o.C.X - C.X) * (o.C.X - C.X) + (o.C.Y - C.Y) * (o.C.Y - C.Y));
            if (d < 1e-12 || d > R + o.R + 1e-12 || d < Math.Abs(R - o.R) - 1e-12) return res;
            double aa = (R * R - o.R * o.R + d * d) / (2 * d), h = Math.Sqrt(Math.Max(0, R * R - aa * aa));
            double mx = C.X + aa * (o.C.X - C.X) / d, my = C.Y + aa * (o.C.Y - C.Y) / d;
            foreach (int sg in h == 0 ? new[] { 1 } : new[] { 1, -1 })
            {
                var p = new Point3d(mx + sg * h * (o.C.Y - C.Y) / d, my - sg * h * (o.C.X - C.X) / d, C.Z);
                if (extend || (FracOfAngle(Math.Atan2(p.Y - C.Y, p.X - C.X)) <= 1 + e && o.FracOfAngle(Math.Atan2(p.Y - o.C.Y, p.X - o.C.X)) <= 1 + e)) res.Add(p);
            }
            return res;
        }
    }

    public abstract partial class Entity
    {
        /// <summary>The points where this entity's path crosses the other's (curves only).</summary>
        public void IntersectWith(Entity entityPointer, Intersect intersectType, Point3dCollection points, IntPtr thisGraphicSystemMarker, IntPtr otherGraphicSystemMarker)
        {
            var a = this as Curve; var b = entityPointer as Curve;
            if (a == null || b == null) return;
            foreach (Seg s in a.Segs())
                foreach (Seg t in b.Segs())
                    foreach (Point3d p in s.Cross(t))
                    {
                        bool dup = false;
                        foreach (Point3d q in points) if (q.DistanceTo(p) < 1e-9) dup = true;
                        if (!dup) points.Add(p);
                    }
        }

        /// <summary>Points a stretch can move one by one; none means the entity moves whole.</summary>
        public virtual void GetStretchPoints(Point3dCollection stretchPoints) { }
        public virtual void MoveStretchPointsAt(IntegerCollection indices, Vector3d offset) { }

        /// <summary>The groups that hold this entity.</summary>
        public ObjectIdCollection GetPersistentReactorIds()
        {
            var ids = new ObjectIdCollection();
            if (Db == null) return ids;
            foreach (DBDictionaryEntry de in (DBDictionary)Db.Find(Db.GroupDictionaryId.H))
            {
                var g = Db.Find(de.Value.H) as Group;
                if (g != null && !g.Erased && g.Members.Contains(H)) ids.Add(g.ObjectId);
            }
            return ids;
        }
    }

    public abstract partial class Curve
    {
        /// <summary>The path of the curve, in the direction of travel.</summary>
        internal virtual List<Seg> Segs() { throw new Runtime.Exception("eNotApplicable"); }
        /// <summary>How much parameter one piece spans (one a piece unless the curve says otherwise).</summary>
        internal virtual double Span(Seg s) { return 1; }
        /// <summary>A new curve of this kind over the given pieces, for splits and offsets.</summary>
        internal virtual Curve Make(List<Seg> segs)
        {
            var pl = new Polyline();
            for (int i = 0; i < segs.Count; i++) pl.AddVertexAt(i, new Point2d(segs[i].A.X, segs[i].A.Y), segs[i].Bulge, 0, 0);
            Seg last = segs[segs.Count - 1];
            pl.AddVertexAt(segs.Count, new Point2d(last.B.X, last.B.Y), 0, 0, 0);
            pl.Elevation = segs[0].A.Z;
            return pl;
        }

        public virtual double StartParam { get { return 0; } }
        public double EndParam { get { double p = StartParam; foreach (Seg s in Segs()) p += Span(s); return p; } }

        void Locate(double param, out List<Seg> segs, out int i, out double f)
        {
            segs = Segs();
            double p = param - StartParam, total = EndParam - StartParam, tol = 1e-9 * Math.Max(1, Math.Abs(total));
            if (p < -tol || p > total + tol) throw new Runtime.Exception("eInvalidInput");
            for (i = 0; i < segs.Count; i++)
            {
                double sp = Span(segs[i]);
                if (p <= sp || i == segs.Count - 1) { f = sp == 0 ? 0 : Math.Max(0, Math.Min(1, p / sp)); return; }
                p -= sp;
            }
            throw new Runtime.Exception("eInvalidInput");
        }

        double ParamOf(List<Seg> segs, int i, double f)
        {
            double p = StartParam;
            for (int k = 0; k < i; k++) p += Span(segs[k]);
            return p + f * Span(segs[i]);
        }

        public Point3d GetPointAtParameter(double value) { List<Seg> s; int i; double f; Locate(value, out s, out i, out f); return s[i].At(f); }

        public double GetDistanceAtParameter(double value)
        {
            List<Seg> s; int i; double f; Locate(value, out s, out i, out f);
            double d = 0; for (int k = 0; k < i; k++) d += s[k].Len;
            return d + f * s[i].Len;
        }

        public double GetParameterAtDistance(double dist)
        {
            List<Seg> s = Segs(); double d = dist;
            if (dist < -1e-9) throw new Runtime.Exception("eInvalidInput");
            for (int i = 0; i < s.Count; i++)
            {
                if (d <= s[i].Len + 1e-9 || i == s.Count - 1)
                {
                    if (d > s[i].Len + 1e-9) throw new Runtime.Exception("eInvalidInput");
                    return ParamOf(s, i, s[i].Len == 0 ? 0 : Math.Min(1, d / s[i].Len));
                }
                d -= s[i].Len;
            }
            throw new Runtime.Exception("eInvalidInput");
        }

        public Point3d GetPointAtDist(double value) { return GetPointAtParameter(GetParameterAtDistance(value)); }

        void Nearest(Point3d p, out List<Seg> segs, out int best, out double bf)
        {
            segs = Segs(); best = 0; bf = 0; double bd = double.MaxValue;
            for (int i = 0; i < segs.Count; i++)
            {
                double f = segs[i].Closest(p), d = segs[i].At(f).DistanceTo(p);
                if (d < bd - 1e-12) { bd = d; best = i; bf = f; }
            }
        }

        public virtual Point3d GetClosestPointTo(Point3d givenPoint, bool extend)
        {
            List<Seg> s; int i; double f; Nearest(givenPoint, out s, out i, out f);
            return s[i].At(f);
        }

        /// <summary>The parameter of a point on the curve; a point off it is refused.</summary>
        public double GetParameterAtPoint(Point3d point)
        {
            List<Seg> s; int i; double f; Nearest(point, out s, out i, out f);
            double size = 0; foreach (Seg g in s) size += g.Len;
            if (s[i].At(f).DistanceTo(point) > 1e-6 * Math.Max(1, size)) throw new Runtime.Exception("eInvalidInput");
            return ParamOf(s, i, f);
        }

        /// <summary>The pieces between the given parameters; a closed curve is cut into pieces that wrap round.</summary>
        public DBObjectCollection GetSplitCurves(DoubleCollection parameters)
        {
            double p0 = StartParam, p1 = EndParam, tol = 1e-9 * Math.Max(1, Math.Abs(p1 - p0));
            var cuts = new List<double>();
            foreach (double p in parameters.L)
                if (p > p0 + tol && p < p1 - tol && (cuts.Count == 0 || p > cuts[cuts.Count - 1] + tol)) cuts.Add(p);
                else if (Closed && Math.Abs(p - p0) <= tol && cuts.Count == 0) cuts.Add(p0);
            if (cuts.Count == 0 && !Closed) throw new Runtime.Exception("eInvalidInput");
            var res = new DBObjectCollection();
            var bounds = new List<double>();
            if (Closed)
            {
                bounds.AddRange(cuts);
                if (bounds.Count == 1) { bounds.Add(bounds[0] + (p1 - p0)); }
                else bounds.Add(bounds[0] + (p1 - p0));
            }
            else { bounds.Add(p0); bounds.AddRange(cuts); bounds.Add(p1); }
            for (int k = 0; k + 1 < bounds.Count; k++)
            {
                List<Seg> piece = Between(bounds[k], bounds[k + 1]);
                if (piece.Count == 0) continue;
                Curve c = Make(piece);
                c.SetPropertiesFrom(this);
                res.Add(c);
            }
            return res;
        }

        /// <summary>The path from parameter a to b (b may pass the end of a closed curve once).</summary>
        List<Seg> Between(double a, double b)
        {
            double period = EndParam - StartParam;
            if (b > EndParam + 1e-9)
            {
                List<Seg> l = Between(a, EndParam);
                l.AddRange(Between(StartParam, b - period));
                return l;
            }
            var res = new List<Seg>();
            List<Seg> s = Segs(); double p = StartParam;
            foreach (Seg g in s)
            {
                double sp = Span(g), lo = Math.Max(a, p), hi = Math.Min(b, p + sp);
                if (sp > 0 && hi - lo > 1e-12) res.Add(g.Part((lo - p) / sp, (hi - p) / sp));
                p += sp;
            }
            return res;
        }

        /// <summary>Curves at a distance: to the right of the direction of travel (outside of arcs) for positive values.</summary>
        public virtual DBObjectCollection GetOffsetCurves(double offsetDist)
        {
            List<Seg> s = Segs(), o = new List<Seg>();
            foreach (Seg g in s)
            {
                Seg h = g.Offset(offsetDist);
                if (h.R < 0) throw new Runtime.Exception("eInvalidInput");
                o.Add(h);
            }
            // Neighbours that no longer meet are cut or run on to where they cross nearest their corner.
            int n = o.Count;
            for (int i = 0; i < n; i++)
            {
                int j = i + 1;
                if (j == n) { if (!Closed) break; j = 0; }
                if (o[i].B.DistanceTo(o[j].A) < 1e-9) continue;
                Point3d corner = s[i].B, x = corner; bool found = false;
                foreach (Point3d p in o[i].Cross(o[j], true))
                    if (!found || p.DistanceTo(corner) < x.DistanceTo(corner)) { x = p; found = true; }
                if (found) { o[i] = o[i].EndAt(x); o[j] = o[j].StartAt(x); }
            }
            Curve c = Make(o);
            c.SetPropertiesFrom(this);
            var res = new DBObjectCollection(); res.Add(c);
            return res;
        }

        internal override IEnumerable<Point3d> Points()
        {
            foreach (Seg g in Segs())
            {
                yield return g.A; yield return g.B;
                if (!g.IsArc) continue;
                for (int q = -4; q <= 4; q++)
                {
                    double f = g.FracOfAngle(q * Math.PI / 2);
                    if (f <= 1) yield return g.At(f);
                }
            }
        }
    }

    public partial class Line
    {
        internal override List<Seg> Segs() { return new List<Seg> { Seg.Line(StartPoint, EndPoint) }; }
        internal override double Span(Seg s) { return s.Len; }
        internal override Curve Make(List<Seg> segs) { return new Line(segs[0].A, segs[segs.Count - 1].B); }
        public override Point3d GetClosestPointTo(Point3d p, bool extend)
        {
            if (!extend) return base.GetClosestPointTo(p, false);
            Point3d a = StartPoint, b = EndPoint; double dx = b.X - a.X, dy = b.Y - a.Y, l2 = dx * dx + dy * dy;
            double t = l2 == 0 ? 0 : ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / l2;
            return new Point3d(a.X + t * dx, a.Y + t * dy, a.Z + t * (b.Z - a.Z));
        }
        public override void GetStretchPoints(Point3dCollection pts) { pts.Add(StartPoint); pts.Add(EndPoint); }
        public override void MoveStretchPointsAt(IntegerCollection idx, Vector3d v)
        {
            foreach (int i in idx.L) { if (i == 0) StartPoint = StartPoint + v; else if (i == 1) EndPoint = EndPoint + v; }
        }
    }

    public partial class Arc
    {
        internal override List<Seg> Segs() { return new List<Seg> { Seg.Arc(Center, Radius, StartAngle, TotalAngle) }; }
        internal override double Span(Seg s) { return Math.Abs(s.Sw); }
        public override double StartParam { get { return StartAngle; } }
        internal override Curve Make(List<Seg> segs) { return ArcOf(segs[0].C, segs[0].R, segs[0].A0, segs[0].A0 + TotalOf(segs)); }
        static double TotalOf(List<Seg> segs) { double t = 0; foreach (Seg s in segs) t += s.Sw; return t; }
        /// <summary>A counter-clockwise arc over a sweep from a0 to a1 (a1 − a0 may be negative: the ends swap).</summary>
        internal static Arc ArcOf(Point3d c, double r, double a0, double a1)
        {
            return a1 >= a0 ? new Arc(c, r, a0, a1) : new Arc(c, r, a1, a0);
        }
    }

    public partial class Circle
    {
        internal override List<Seg> Segs() { return new List<Seg> { Seg.Arc(Center, Radius, 0, 2 * Math.PI) }; }
        internal override double Span(Seg s) { return Math.Abs(s.Sw); }
        internal override Curve Make(List<Seg> segs)
        {
            double sw = 0; foreach (Seg s in segs) sw += s.Sw;
            return Arc.ArcOf(Center, segs[0].R, segs[0].A0, segs[0].A0 + sw);
        }
        public override DBObjectCollection GetOffsetCurves(double d)
        {
            if (Radius + d <= 0) throw new Runtime.Exception("eInvalidInput");
            var c = new Circle(Center, Normal, Radius + d); c.SetPropertiesFrom(this);
            var res = new DBObjectCollection(); res.Add(c); return res;
        }
    }

    public partial class Polyline
    {
        internal override List<Seg> Segs()
        {
            var l = new List<Seg>(); int n = Vs.Count, segs = Closed ? n : n - 1;
            for (int i = 0; i < segs; i++) l.Add(Seg.Bulged(GetPoint3dAt(i), GetPoint3dAt((i + 1) % n), Vs[i].Bulge));
            if (l.Count == 0) throw new Runtime.Exception("eDegenerateGeometry");
            return l;
        }
        internal override Curve Make(List<Seg> segs)
        {
            var pl = (Polyline)base.Make(segs);
            if (Closed && segs.Count > 1 && segs[0].A.DistanceTo(segs[segs.Count - 1].B) < 1e-9 && segs.Count == Segs().Count)
            { pl.RemoveVertexAt(pl.NumberOfVertices - 1); pl.Closed = true; }
            pl.ConstantWidth = ConstantWidth;
            return pl;
        }
        public override void Explode(DBObjectCollection into)
        {
            foreach (Seg s in Segs())
            {
                Curve c = s.IsArc ? (Curve)Arc.ArcOf(s.C, s.R, s.A0, s.A0 + s.Sw) : new Line(s.A, s.B);
                c.SetPropertiesFrom(this);
                into.Add(c);
            }
        }
        public override void GetStretchPoints(Point3dCollection pts) { for (int i = 0; i < Vs.Count; i++) pts.Add(GetPoint3dAt(i)); }
        public override void MoveStretchPointsAt(IntegerCollection idx, Vector3d v)
        {
            foreach (int i in idx.L) if (i >= 0 && i < Vs.Count) SetPointAt(i, new Point2d(Vs[i].P.X + v.X, Vs[i].P.Y + v.Y));
        }
    }

    /// <summary>A polyline with 2D vertices in the old form; straight segments only here.</summary>
    public class Polyline2d : Curve
    {
        internal List<Point3d> Vx = new List<Point3d>();
        public override bool Closed { get; set; }
        internal override List<Seg> Segs()
        {
            var l = new List<Seg>(); int n = Vx.Count, segs = Closed ? n : n - 1;
            for (int i = 0; i < segs; i++) l.Add(Seg.Line(Vx[i], Vx[(i + 1) % n]));
            return l;
        }
        public override Point3d StartPoint { get { return Vx[0]; } }
        public override Point3d EndPoint { get { return Closed ? Vx[0] : Vx[Vx.Count - 1]; } }
        public override void Explode(DBObjectCollection into) { foreach (Seg s in Segs()) { var l = new Line(s.A, s.B); l.SetPropertiesFrom(this); into.Add(l); } }
        public override void TransformBy(Matrix3d m) { for (int i = 0; i < Vx.Count; i++) Vx[i] = Vx[i].TransformBy(m); }
        internal override string Describe() { return Vx.Count + " vertices"; }
    }

    public class Polyline3d : Polyline2d { }

    /// <summary>
    /// A spline (weights aside): control points over a clamped knot vector, evaluated by de Boor's
    /// steps. One made from fit points passes through them: a cubic piece between each two, its
    /// tangents from the neighbours. Its path here is the curve sampled at even steps of parameter.
    /// </summary>
    public class Spline : Curve
    {
        internal int Degree = 3;
        internal List<Point3d> Ctrl = new List<Point3d>();
        internal List<double> Knots = new List<double>();
        internal bool IsClosed;

        public Spline() { }
        /// <summary>Through the fit points (order and tolerance aside).</summary>
        public Spline(Point3dCollection fitPoints, int order, double fitTolerance)
        {
            int n = fitPoints.Count;
            if (n < 2) throw new Runtime.Exception("eInvalidInput");
            Ctrl.Add(fitPoints[0]);
            Knots.AddRange(new double[] { 0, 0, 0, 0 });
            for (int i = 0; i + 1 < n; i++)
            {
                Point3d a = fitPoints[Math.Max(0, i - 1)], b = fitPoints[i], c = fitPoints[i + 1], d = fitPoints[Math.Min(n - 1, i + 2)];
                Ctrl.Add(b + (c - a) * (1.0 / 6)); Ctrl.Add(c + (b - d) * (1.0 / 6)); Ctrl.Add(c);
                Knots.AddRange(i + 2 < n ? new double[] { i + 1, i + 1, i + 1 } : new double[] { i + 1, i + 1, i + 1, i + 1 });
            }
            IsClosed = fitPoints[0].DistanceTo(fitPoints[n - 1]) < 1e-9;
        }
        /// <summary>On control points; knots that do not fit their number become a clamped uniform vector.</summary>
        public Spline(int degree, bool rational, bool closed, bool periodic, Point3dCollection controlPoints, DoubleCollection knots,
                      DoubleCollection weights, double controlPointTolerance, double knotTolerance)
        {
            foreach (Point3d p in controlPoints) Ctrl.Add(p);
            if (Ctrl.Count < 2) throw new Runtime.Exception("eInvalidInput");
            Degree = Math.Max(1, Math.Min(degree, Ctrl.Count - 1));
            IsClosed = closed;
            if (knots != null && knots.Count == Ctrl.Count + Degree + 1) Knots.AddRange(knots.L);
            else for (int i = 0; i <= Ctrl.Count + Degree; i++) Knots.Add(Math.Max(0, Math.Min(i - Degree, Ctrl.Count - Degree)));
        }

        public int NumControlPoints { get { return Ctrl.Count; } }
        public Point3d GetControlPointAt(int index) { return Ctrl[index]; }
        public override bool Closed { get { return IsClosed; } set { IsClosed = value; } }
        public override double StartParam { get { return Knots[Degree]; } }
        double Last { get { return Knots[Ctrl.Count]; } }
        int Pieces { get { return 16 * (Ctrl.Count - Degree); } }

        /// <summary>The point at parameter t.</summary>
        Point3d At(double t)
        {
            int p = Degree, k = p;
            while (k < Ctrl.Count - 1 && t >= Knots[k + 1]) k++;
            var d = new Point3d[p + 1];
            for (int j = 0; j <= p; j++) d[j] = Ctrl[j + k - p];
            for (int r = 1; r <= p; r++)
                for (int j = p; j >= r; j--)
                {
                    double lo = Knots[j + k - p], hi = Knots[j + 1 + k - r];
                    d[j] = d[j - 1] + (d[j] - d[j - 1]) * (hi > lo ? (t - lo) / (hi - lo) : 0);
                }
            return d[p];
        }
        internal override List<Seg> Segs()
        {
            var l = new List<Seg>(); int n = Pieces; double t0 = StartParam, t1 = Last;
            for (int i = 0; i < n; i++) l.Add(Seg.Line(At(t0 + (t1 - t0) * i / n), At(t0 + (t1 - t0) * (i + 1) / n)));
            return l;
        }
        internal override double Span(Seg s) { return (Last - StartParam) / Pieces; }
        public override Point3d StartPoint { get { return At(StartParam); } }
        public override Point3d EndPoint { get { return At(Last); } }
        public override void TransformBy(Matrix3d m) { for (int i = 0; i < Ctrl.Count; i++) Ctrl[i] = Ctrl[i].TransformBy(m); }
        internal override string Describe() { return "degree " + Degree + " " + Ctrl.Count + " control points from " + P(StartPoint) + " to " + P(EndPoint); }
    }

    /// <summary>An ellipse or elliptical arc: centre, major axis, ratio of minor to major and the range of parameter; its path is sampled every 1/64 turn.</summary>
    public class Ellipse : Curve
    {
        double _p0, _p1 = 2 * Math.PI;
        public Ellipse() { MajorAxis = Vector3d.XAxis; RadiusRatio = 1; }
        /// <summary>The start and end here are parameters (an angle about the centre of the unscaled circle).</summary>
        public Ellipse(Point3d center, Vector3d unitNormal, Vector3d majorAxis, double radiusRatio, double startAngle, double endAngle)
        {
            Center = center; MajorAxis = majorAxis; RadiusRatio = radiusRatio; _p0 = startAngle;
            _p1 = endAngle; while (_p1 <= _p0 + 1e-12) _p1 += 2 * Math.PI;
        }
        public Point3d Center { get; set; }
        public Vector3d MajorAxis { get; set; }
        public double RadiusRatio { get; set; }
        public Vector3d MinorAxis { get { return new Vector3d(-MajorAxis.Y, MajorAxis.X, 0) * RadiusRatio; } }
        public override double StartParam { get { return _p0; } }
        public override bool Closed { get { return _p1 - _p0 >= 2 * Math.PI - 1e-9; } }
        int Pieces { get { return Math.Max(4, (int)Math.Ceiling(64 * (_p1 - _p0) / (2 * Math.PI))); } }
        Point3d At(double t) { return Center + MajorAxis * Math.Cos(t) + MinorAxis * Math.Sin(t); }
        internal override List<Seg> Segs()
        {
            var l = new List<Seg>(); int n = Pieces;
            for (int i = 0; i < n; i++) l.Add(Seg.Line(At(_p0 + (_p1 - _p0) * i / n), At(_p0 + (_p1 - _p0) * (i + 1) / n)));
            return l;
        }
        internal override double Span(Seg s) { return (_p1 - _p0) / Pieces; }
        public override Point3d StartPoint { get { return At(_p0); } }
        public override Point3d EndPoint { get { return At(_p1); } }
        /// <summary>Any affine map: the images of the two half-axes are conjugate; the new major one lies at
        /// the parameter t0 where their sum is longest, and a mirror turns the parameter's direction.</summary>
        public override void TransformBy(Matrix3d m)
        {
            Vector3d a = MajorAxis.TransformBy(m), b = MinorAxis.TransformBy(m);
            double ab = a.X * b.X + a.Y * b.Y, t0 = 0.5 * Math.Atan2(2 * ab, a.Length * a.Length - b.Length * b.Length), p0 = _p0;
            Vector3d u = a * Math.Cos(t0) + b * Math.Sin(t0), v = b * Math.Cos(t0) + a * -Math.Sin(t0);
            Center = Center.TransformBy(m); MajorAxis = u; RadiusRatio = v.Length / u.Length;
            if (m.Mirrors) { _p0 = t0 - _p1; _p1 = t0 - p0; } else { _p0 -= t0; _p1 -= t0; }
        }
        /// <summary>The ellipse that a circle or arc is, with its properties.</summary>
        internal static Ellipse Of(Entity e)
        {
            var a = e as Arc; var c = e as Circle;
            var l = a != null ? new Ellipse(a.Center, a.Normal, Vector3d.XAxis * a.Radius, 1, a.StartAngle, a.EndAngle)
                              : new Ellipse(c.Center, c.Normal, Vector3d.XAxis * c.Radius, 1, 0, 2 * Math.PI);
            l.SetPropertiesFrom(e); return l;
        }
        internal override string Describe() { return "center " + P(Center) + " major axis " + F(MajorAxis.Length) + " ratio " + F(RadiusRatio); }
    }

    /// <summary>A half-infinite line from a base point; only its kind is asked for.</summary>
    public class Ray : Curve
    {
        internal Point3d BasePoint;
        internal override IEnumerable<Point3d> Points() { yield return BasePoint; }
        internal override string Describe() { return "base " + P(BasePoint); }
    }

    public class Xline : Ray { }

    /// <summary>A leader: a polyline of vertices with an arrow at the first, tied to an annotation.</summary>
    public class Leader : Curve
    {
        internal List<Point3d> Vx = new List<Point3d>();
        public Leader() { HasArrowHead = true; Dimtxt = 2.5; }
        public bool HasArrowHead { get; set; }
        public double Dimtxt { get; set; }
        public ObjectId Annotation { get; set; }
        public void AppendVertex(Point3d p) { Vx.Add(p); }
        /// <summary>Checks the leader can be drawn: at least two vertices.</summary>
        public void EvaluateLeader() { if (Vx.Count < 2) throw new Runtime.Exception("eDegenerateGeometry"); }
        public override Point3d StartPoint { get { return Vx[0]; } }
        public override Point3d EndPoint { get { return Vx[Vx.Count - 1]; } }
        internal override List<Seg> Segs() { var l = new List<Seg>(); for (int i = 0; i + 1 < Vx.Count; i++) l.Add(Seg.Line(Vx[i], Vx[i + 1])); return l; }
        public override void TransformBy(Matrix3d m) { for (int i = 0; i < Vx.Count; i++) Vx[i] = Vx[i].TransformBy(m); Dimtxt *= m.ScaleXY; }
        public override void Explode(DBObjectCollection into) { foreach (Seg s in Segs()) { var l = new Line(s.A, s.B); l.SetPropertiesFrom(this); into.Add(l); } }
        internal override string Describe() { var m = Annotation.Object as MText; return Vx.Count + " vertices from " + P(Vx[0]) + (m != null ? " note \"" + m.Contents + "\"" : ""); }
    }

    public class DBPoint : Entity
    {
        public DBPoint() { }
        public DBPoint(Point3d position) { Position = position; }
        public Point3d Position { get; set; }
        public override void TransformBy(Matrix3d m) { Position = Position.TransformBy(m); }
        internal override IEnumerable<Point3d> Points() { yield return Position; }
        internal override string Describe() { return "at " + P(Position); }
    }

    /// <summary>A hatch: only its kind is asked for; its extents are its boundary points.</summary>
    public class Hatch : Entity
    {
        internal List<Point3d> Boundary = new List<Point3d>();
        internal override IEnumerable<Point3d> Points() { return Boundary; }
        internal override string Describe() { return Boundary.Count + " boundary points"; }
    }

    /// <summary>
    /// A region: an area bounded by closed loops of curves. The area itself is kept as polygons
    /// (arcs sampled every 5°) and its union is worked out by the Clipper2 package; a loop that a
    /// union leaves as it was explodes back into its own curves, any other into a closed polyline.
    /// </summary>
    public class Region : Entity
    {
        internal List<List<Curve>> Loops = new List<List<Curve>>();
        internal PathsD Area = new PathsD();

        /// <summary>One region a closed curve, and one a chain of open curves that closes end to end.</summary>
        public static DBObjectCollection CreateFromCurves(DBObjectCollection curves)
        {
            var res = new DBObjectCollection();
            var open = new List<Curve>();
            foreach (DBObject o in curves)
            {
                var c = o as Curve;
                if (c == null) continue;
                if (c.Closed || c.StartPoint.DistanceTo(c.EndPoint) < 1e-9) res.Add(Of(new List<Curve> { c }));
                else open.Add(c);
            }
            while (open.Count > 0)
            {
                var chain = new List<Curve> { open[0] }; open.RemoveAt(0);
                Point3d start = chain[0].StartPoint, end = chain[0].EndPoint;
                for (bool grew = true; grew && end.DistanceTo(start) > 1e-9;)
                {
                    grew = false;
                    for (int i = 0; i < open.Count; i++)
                        if (open[i].StartPoint.DistanceTo(end) < 1e-9 || open[i].EndPoint.DistanceTo(end) < 1e-9)
                        {
                            end = open[i].StartPoint.DistanceTo(end) < 1e-9 ? open[i].EndPoint : open[i].StartPoint;
                            chain.Add(open[i]); open.RemoveAt(i); grew = true; break;
                        }
                }
                if (end.DistanceTo(start) <= 1e-9) res.Add(Of(chain));
            }
            return res;
        }

        /// <summary>The region of one loop, its polygon turned counter-clockwise.</summary>
        static Region Of(List<Curve> loop)
        {
            var r = new Region();
            r.Loops.Add(loop.ConvertAll(c => (Curve)c.Clone()));
            PathD p = Sample(loop);
            if (Clipper.Area(p) < 0) p.Reverse();
            r.Area.Add(p);
            return r;
        }

        /// <summary>The loop's curves end to end as points, each curve turned to follow the one before.</summary>
        static PathD Sample(List<Curve> loop)
        {
            var path = new PathD();
            Point3d end = loop[0].StartPoint;
            foreach (Curve c in loop)
            {
                List<Seg> segs = c.Segs();
                if (c.StartPoint.DistanceTo(end) > 1e-9 && c.EndPoint.DistanceTo(end) <= 1e-9)
                {
                    segs.Reverse();
                    segs = segs.ConvertAll(s => s.IsArc ? Seg.Arc(s.C, s.R, s.A0 + s.Sw, -s.Sw) : Seg.Line(s.B, s.A));
                }
                foreach (Seg s in segs)
                {
                    int n = s.IsArc ? Math.Max(2, (int)Math.Ceiling(Math.Abs(s.Sw) / (Math.PI / 36))) : 1;
                    for (int k = 0; k < n; k++) { Point3d p = s.At((double)k / n); path.Add(new PointD(p.X, p.Y)); }
                    end = s.B;
                }
            }
            return path;
        }

        public void BooleanOperation(BooleanOperationType operation, Region otherRegion)
        {
            if (operation != BooleanOperationType.BoolUnite) throw new Runtime.Exception("eNotImplemented");
            Area = Clipper.Union(Area, otherRegion.Area, FillRule.NonZero, 6);
            Loops.AddRange(otherRegion.Loops);
            otherRegion.Loops = new List<List<Curve>>();
            otherRegion.Area = new PathsD();
        }

        /// <summary>Each boundary of the area: the curves of the loop it came from, or a closed polyline.</summary>
        public override void Explode(DBObjectCollection into)
        {
            foreach (PathD p in Area)
            {
                List<Curve> from = Loops.Find(l => Same(Sample(l), p));
                if (from != null) foreach (Curve c in from) { var k = (Curve)c.Clone(); k.SetPropertiesFrom(this); into.Add(k); }
                else
                {
                    var pl = new Polyline();
                    foreach (PointD q in p) pl.AddVertexAt(pl.NumberOfVertices, new Point2d(q.x, q.y), 0, 0, 0);
                    pl.Closed = true;
                    pl.SetPropertiesFrom(this);
                    into.Add(pl);
                }
            }
        }

        /// <summary>The same polygon, whatever its start and direction: as many points, the same size and place.</summary>
        static bool Same(PathD a, PathD b)
        {
            if (a.Count != b.Count || Math.Abs(Math.Abs(Clipper.Area(a)) - Math.Abs(Clipper.Area(b))) > 1e-3 * (1 + Math.Abs(Clipper.Area(a)))) return false;
            RectD x = Clipper.GetBounds(a), y = Clipper.GetBounds(b);
            return Math.Abs(x.left - y.left) < 1e-3 && Math.Abs(x.top - y.top) < 1e-3 && Math.Abs(x.right - y.right) < 1e-3 && Math.Abs(x.bottom - y.bottom) < 1e-3;
        }

        public override void TransformBy(Matrix3d m)
        {
            foreach (List<Curve> l in Loops) foreach (Curve c in l) c.TransformBy(m);
            Area = new PathsD(Area.ConvertAll(p => new PathD(p.ConvertAll(q => { Point3d t = new Point3d(q.x, q.y, 0).TransformBy(m); return new PointD(t.X, t.Y); }))));
        }
        internal override IEnumerable<Point3d> Points() { foreach (PathD p in Area) foreach (PointD q in p) yield return new Point3d(q.x, q.y, 0); }
        internal override string Describe() { return Area.Count + " loops"; }
    }
}
