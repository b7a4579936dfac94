/*
 * Stand-in of the host's dimensions, a plain stand-in over the in-memory drawing: each kind keeps
 * its defining points and computes its measurement from them (distance, projected distance,
 * angle, arc length, ordinate); the text sits at its default place until it is moved; the
 * dimension style values (scale, linear factor, text height, colours) are kept on the entity.
 * Exploding gives the extension and dimension lines and the text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public abstract class Dimension : Entity
    {
        /// <summary>The defining points, in the order each kind names them.</summary>
        internal List<Point3d> Pts = new List<Point3d>();

        protected Dimension(string text, ObjectId style)
        {
            DimensionText = text ?? ""; DimensionStyle = style;
            Dimscale = 1; Dimlfac = 1; Dimtxt = 2.5; UsingDefaultTextPosition = true;
            Dimclrd = Dimclre = Dimclrt = Color.FromColorIndex(ColorMethod.ByBlock, 0);
        }

        public string DimensionText { get; set; }
        internal ObjectId DimensionStyle;
        public double Dimscale { get; set; }
        public double Dimlfac { get; set; }
        public double Dimtxt { get; set; }
        public Color Dimclrd { get; set; }
        public Color Dimclre { get; set; }
        public Color Dimclrt { get; set; }
        public double Elevation { get; set; }
        public Point3d TextPosition { get; set; }
        public bool UsingDefaultTextPosition { get; set; }

        /// <summary>The measured value: a length, or an angle in radians.</summary>
        public double Measurement { get { return Measure(); } }
        internal abstract double Measure();
        internal abstract Point3d DefaultTextPosition();
        internal virtual bool IsAngle { get { return false; } }

        /// <summary>The text as shown: the measurement (with the linear factor) where the text is empty or has &lt;&gt;.</summary>
        internal string Shown
        {
            get
            {
                string m = IsAngle ? Math.Round(Measure() * 180 / Math.PI, 2).ToString(CultureInfo.InvariantCulture) + "°"
                                   : Math.Round(Measure() * Dimlfac, 2).ToString(CultureInfo.InvariantCulture);
                return DimensionText.Length == 0 ? m : DimensionText.Replace("<>", m);
            }
        }

        /// <summary>Rebuilds the dimension's look: the text goes back to its default place unless moved.</summary>
        public void RecomputeDimensionBlock(bool forceUpdate)
        {
            if (UsingDefaultTextPosition) TextPosition = DefaultTextPosition();
        }

        public override void TransformBy(Matrix3d m)
        {
            for (int i = 0; i < Pts.Count; i++) Pts[i] = Pts[i].TransformBy(m);
            TextPosition = TextPosition.TransformBy(m);
        }

        public override void GetStretchPoints(Point3dCollection pts) { foreach (Point3d p in Pts) pts.Add(p); }
        public override void MoveStretchPointsAt(IntegerCollection idx, Vector3d v)
        {
            foreach (int i in idx.L) if (i >= 0 && i < Pts.Count) Pts[i] = Pts[i] + v;
        }

        /// <summary>The lines the dimension draws, as pairs of points.</summary>
        internal virtual IEnumerable<Point3d[]> Lines() { for (int i = 0; i + 1 < Pts.Count; i++) yield return new[] { Pts[i], Pts[i + 1] }; }

        public override void Explode(DBObjectCollection into)
        {
            foreach (Point3d[] l in Lines())
            {
                var ln = new Line(l[0], l[1]); ln.SetPropertiesFrom(this); ln.Color = Dimclrd; into.Add(ln);
            }
            var t = new DBText { Position = TextPosition, Height = Dimtxt * Dimscale, TextString = Shown, HorizontalMode = TextHorizontalMode.TextCenter, VerticalMode = TextVerticalMode.TextBottom, AlignmentPoint = TextPosition };
            t.SetPropertiesFrom(this); t.Color = Dimclrt; into.Add(t);
        }

        internal override IEnumerable<Point3d> Points() { foreach (Point3d[] l in Lines()) { yield return l[0]; yield return l[1]; } yield return TextPosition; }
        internal override string DxfName { get { return "DIMENSION"; } }
        /// <summary>The kind, the defining points, the measurement, the text as shown and where it sits, the scale and linear factor.</summary>
        internal override string Describe()
        {
            var pts = new List<string>();
            foreach (Point3d p in Pts) pts.Add(P(p));
            return Kind + " " + String.Join(" ", pts.ToArray()) + " measurement " + F(IsAngle ? Measure() * 180 / Math.PI : Measure()) + " text \"" + Shown + "\" at "
                + P(TextPosition) + (UsingDefaultTextPosition ? "" : " (moved)") + " scale " + F(Dimscale) + " lfac " + F(Dimlfac);
        }
        internal virtual string Kind { get { return GetType().Name.Replace("Dimension", "").ToLowerInvariant(); } }

        internal static Point3d Mid(Point3d a, Point3d b) { return new Point3d((a.X + b.X) / 2, (a.Y + b.Y) / 2, (a.Z + b.Z) / 2); }
        /// <summary>The point p moved along the unit direction (ux, uy) onto the line through q across it.</summary>
        internal static Point3d Onto(Point3d p, Point3d q, double ux, double uy)
        {
            double nx = -uy, ny = ux, d = (q.X - p.X) * nx + (q.Y - p.Y) * ny;
            return new Point3d(p.X + d * nx, p.Y + d * ny, p.Z);
        }
        /// <summary>The angle at c from a to b that holds the point on the arc (or the smaller one).</summary>
        internal static double Angle(Point3d c, Point3d a, Point3d b, Point3d onArc)
        {
            double a0 = Math.Atan2(a.Y - c.Y, a.X - c.X), a1 = Math.Atan2(b.Y - c.Y, b.X - c.X), am = Math.Atan2(onArc.Y - c.Y, onArc.X - c.X);
            double sw = a1 - a0; while (sw < 0) sw += 2 * Math.PI;
            double m = am - a0; while (m < 0) m += 2 * Math.PI;
            return m <= sw ? sw : 2 * Math.PI - sw;
        }
    }

    /// <summary>A linear dimension along a rotation: the extension points, then the dimension line point.</summary>
    public class RotatedDimension : Dimension
    {
        public RotatedDimension(double rotation, Point3d line1Point, Point3d line2Point, Point3d dimensionLinePoint, string dimensionText, ObjectId dimensionStyle)
            : base(dimensionText, dimensionStyle)
        {
            Rotation = rotation; Pts.Add(line1Point); Pts.Add(line2Point); Pts.Add(dimensionLinePoint); RecomputeDimensionBlock(true);
        }
        public double Rotation { get; set; }
        internal override string Kind { get { return "rotated " + F(Rotation * 180 / Math.PI) + "°"; } }
        public Point3d XLine1Point { get { return Pts[0]; } }
        public Point3d XLine2Point { get { return Pts[1]; } }
        public Point3d DimLinePoint { get { return Pts[2]; } set { Pts[2] = value; } }
        internal override double Measure() { return Math.Abs((Pts[1].X - Pts[0].X) * Math.Cos(Rotation) + (Pts[1].Y - Pts[0].Y) * Math.Sin(Rotation)); }
        internal override Point3d DefaultTextPosition() { Point3d[] l = DimLine(); return Mid(l[0], l[1]); }
        Point3d[] DimLine() { double c = Math.Cos(Rotation), s = Math.Sin(Rotation); return new[] { Onto(Pts[0], Pts[2], c, s), Onto(Pts[1], Pts[2], c, s) }; }
        internal override IEnumerable<Point3d[]> Lines() { Point3d[] l = DimLine(); yield return new[] { Pts[0], l[0] }; yield return new[] { Pts[1], l[1] }; yield return l; }
        public override void TransformBy(Matrix3d m)
        {
            Point3d o = Point3d.Origin.TransformBy(m), d = new Point3d(Math.Cos(Rotation), Math.Sin(Rotation), 0).TransformBy(m);
            Rotation = Math.Atan2(d.Y - o.Y, d.X - o.X);
            base.TransformBy(m);
        }
    }

    /// <summary>A linear dimension along its two extension points.</summary>
    public class AlignedDimension : Dimension
    {
        public AlignedDimension(Point3d line1Point, Point3d line2Point, Point3d dimensionLinePoint, string dimensionText, ObjectId dimensionStyle)
            : base(dimensionText, dimensionStyle)
        {
            Pts.Add(line1Point); Pts.Add(line2Point); Pts.Add(dimensionLinePoint); RecomputeDimensionBlock(true);
        }
        public Point3d XLine1Point { get { return Pts[0]; } }
        public Point3d XLine2Point { get { return Pts[1]; } }
        public Point3d DimLinePoint { get { return Pts[2]; } set { Pts[2] = value; } }
        internal override double Measure() { return Pts[0].DistanceTo(Pts[1]); }
        Point3d[] DimLine()
        {
            double l = Measure(), c = l == 0 ? 1 : (Pts[1].X - Pts[0].X) / l, s = l == 0 ? 0 : (Pts[1].Y - Pts[0].Y) / l;
            return new[] { Onto(Pts[0], Pts[2], c, s), Onto(Pts[1], Pts[2], c, s) };
        }
        internal override Point3d DefaultTextPosition() { Point3d[] l = DimLine(); return Mid(l[0], l[1]); }
        internal override IEnumerable<Point3d[]> Lines() { Point3d[] l = DimLine(); yield return new[] { Pts[0], l[0] }; yield return new[] { Pts[1], l[1] }; yield return l; }
    }

    /// <summary>A diameter across two chord points; the text sits the leader length beyond the first.</summary>
    public class DiametricDimension : Dimension
    {
        public DiametricDimension(Point3d chordPoint, Point3d farChordPoint, double leaderLength, string dimensionText, ObjectId dimensionStyle)
            : base(dimensionText, dimensionStyle)
        {
            Pts.Add(chordPoint); Pts.Add(farChordPoint); LeaderLength = leaderLength; RecomputeDimensionBlock(true);
        }
        internal double LeaderLength;
        public Point3d ChordPoint { get { return Pts[0]; } }
        public Point3d FarChordPoint { get { return Pts[1]; } }
        internal override double Measure() { return Pts[0].DistanceTo(Pts[1]); }
        internal override Point3d DefaultTextPosition() { return Beyond(Pts[1], Pts[0], LeaderLength); }
        internal static Point3d Beyond(Point3d from, Point3d to, double len)
        {
            double l = from.DistanceTo(to); if (l == 0) return to;
            return new Point3d(to.X + (to.X - from.X) / l * len, to.Y + (to.Y - from.Y) / l * len, to.Z);
        }
    }

    /// <summary>A radius from the centre to a chord point.</summary>
    public class RadialDimension : Dimension
    {
        public RadialDimension(Point3d center, Point3d chordPoint, double leaderLength, string dimensionText, ObjectId dimensionStyle)
            : base(dimensionText, dimensionStyle)
        {
            Pts.Add(center); Pts.Add(chordPoint); LeaderLength = leaderLength; RecomputeDimensionBlock(true);
        }
        internal double LeaderLength;
        public Point3d Center { get { return Pts[0]; } }
        public Point3d ChordPoint { get { return Pts[1]; } }
        internal override double Measure() { return Pts[0].DistanceTo(Pts[1]); }
        internal override Point3d DefaultTextPosition() { return DiametricDimension.Beyond(Pts[0], Pts[1], LeaderLength); }
    }

    /// <summary>An angle at a centre between two points, on the side of the arc point.</summary>
    public class Point3AngularDimension : Dimension
    {
        public Point3AngularDimension(Point3d centerPoint, Point3d xLine1Point, Point3d xLine2Point, Point3d arcPoint, string dimensionText, ObjectId dimensionStyle)
            : base(dimensionText, dimensionStyle)
        {
            Pts.Add(centerPoint); Pts.Add(xLine1Point); Pts.Add(xLine2Point); Pts.Add(arcPoint); RecomputeDimensionBlock(true);
        }
        public Point3d XLine1Point { get { return Pts[1]; } }
        public Point3d XLine2Point { get { return Pts[2]; } }
        internal override bool IsAngle { get { return true; } }
        internal override double Measure() { return Angle(Pts[0], Pts[1], Pts[2], Pts[3]); }
        internal override Point3d DefaultTextPosition() { return Pts[3]; }
        internal override IEnumerable<Point3d[]> Lines() { yield return new[] { Pts[0], Pts[1] }; yield return new[] { Pts[0], Pts[2] }; }
    }

    /// <summary>An angle between two lines, on the side of the arc point.</summary>
    public class LineAngularDimension2 : Dimension
    {
        public LineAngularDimension2(Point3d xLine1Start, Point3d xLine1End, Point3d xLine2Start, Point3d xLine2End, Point3d arcPoint, string dimensionText, ObjectId dimensionStyle)
            : base(dimensionText, dimensionStyle)
        {
            Pts.Add(xLine1Start); Pts.Add(xLine1End); Pts.Add(xLine2Start); Pts.Add(xLine2End); Pts.Add(arcPoint); RecomputeDimensionBlock(true);
        }
        public Point3d XLine1End { get { return Pts[1]; } }
        public Point3d XLine2End { get { return Pts[3]; } }
        internal override bool IsAngle { get { return true; } }
        internal override double Measure()
        {
            // The lines meet at their crossing; parallel lines have no angle.
            double rx = Pts[1].X - Pts[0].X, ry = Pts[1].Y - Pts[0].Y, sx = Pts[3].X - Pts[2].X, sy = Pts[3].Y - Pts[2].Y, den = rx * sy - ry * sx;
            if (Math.Abs(den) < 1e-15) return 0;
            double t = ((Pts[2].X - Pts[0].X) * sy - (Pts[2].Y - Pts[0].Y) * sx) / den;
            var c = new Point3d(Pts[0].X + t * rx, Pts[0].Y + t * ry, Pts[0].Z);
            Point3d e1 = c.DistanceTo(Pts[1]) > c.DistanceTo(Pts[0]) ? Pts[1] : Pts[0], e2 = c.DistanceTo(Pts[3]) > c.DistanceTo(Pts[2]) ? Pts[3] : Pts[2];
            return Angle(c, e1, e2, Pts[4]);
        }
        internal override Point3d DefaultTextPosition() { return Pts[4]; }
        internal override IEnumerable<Point3d[]> Lines() { yield return new[] { Pts[0], Pts[1] }; yield return new[] { Pts[2], Pts[3] }; }
    }

    /// <summary>An ordinate: the X (or Y) distance of the defining point from the origin.</summary>
    public class OrdinateDimension : Dimension
    {
        public OrdinateDimension(bool useXAxis, Point3d definingPoint, Point3d leaderEndPoint, string dimensionText, ObjectId dimensionStyle)
            : base(dimensionText, dimensionStyle)
        {
            UsingXAxis = useXAxis; Pts.Add(definingPoint); Pts.Add(leaderEndPoint); Pts.Add(Point3d.Origin); RecomputeDimensionBlock(true);
        }
        internal bool UsingXAxis;
        internal override string Kind { get { return "ordinate " + (UsingXAxis ? "X" : "Y"); } }
        public Point3d DefiningPoint { get { return Pts[0]; } }
        public Point3d LeaderEndPoint { get { return Pts[1]; } }
        public Point3d Origin { get { return Pts[2]; } set { Pts[2] = value; } }
        internal override double Measure() { return Math.Abs(UsingXAxis ? Pts[0].X - Pts[2].X : Pts[0].Y - Pts[2].Y); }
        internal override Point3d DefaultTextPosition() { return Pts[1]; }
        internal override IEnumerable<Point3d[]> Lines() { yield return new[] { Pts[0], Pts[1] }; }
    }

    /// <summary>The length of the arc about a centre between two points, on the side of the arc point.</summary>
    public class ArcDimension : Dimension
    {
        public ArcDimension(Point3d centerPoint, Point3d xLine1Point, Point3d xLine2Point, Point3d arcPoint, string dimensionText, ObjectId dimensionStyle)
            : base(dimensionText, dimensionStyle)
        {
            Pts.Add(centerPoint); Pts.Add(xLine1Point); Pts.Add(xLine2Point); Pts.Add(arcPoint); RecomputeDimensionBlock(true);
        }
        public Point3d XLine1Point { get { return Pts[1]; } }
        public Point3d XLine2Point { get { return Pts[2]; } }
        internal override double Measure() { return Pts[0].DistanceTo(Pts[1]) * Angle(Pts[0], Pts[1], Pts[2], Pts[3]); }
        internal override Point3d DefaultTextPosition() { return Pts[3]; }
        internal override IEnumerable<Point3d[]> Lines() { yield return new[] { Pts[0], Pts[1] }; yield return new[] { Pts[0], Pts[2] }; }
    }
}
