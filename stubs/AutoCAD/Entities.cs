/*
 * Stand-in of the host's entities: the common entity properties (colour, layer, linetype),
 * extents and transforms, and the entity types a drawing of the DXF subset holds: lines, arcs,
 * circles, lightweight polylines, single-line and multi-line text (which explodes into its lines).
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum LineWeight { ByLineWeightDefault = -3, ByBlock = -2, ByLayer = -1, LineWeight000 = 0, LineWeight025 = 25, LineWeight050 = 50 }

    public struct Extents3d
    {
        public Extents3d(Point3d min, Point3d max) { MinPoint = min; MaxPoint = max; }
        public Point3d MinPoint { get; private set; }
        public Point3d MaxPoint { get; private set; }
        public void AddPoint(Point3d p)
        {
            MinPoint = new Point3d(Math.Min(MinPoint.X, p.X), Math.Min(MinPoint.Y, p.Y), Math.Min(MinPoint.Z, p.Z));
            MaxPoint = new Point3d(Math.Max(MaxPoint.X, p.X), Math.Max(MaxPoint.Y, p.Y), Math.Max(MaxPoint.Z, p.Z));
        }
        internal static Extents3d Of(IEnumerable<Point3d> pts)
        {
            bool first = true; var e = new Extents3d();
            foreach (Point3d p in pts) { if (first) { e = new Extents3d(p, p); first = false; } else e.AddPoint(p); }
            if (first) throw new Runtime.Exception("eInvalidExtents");
            return e;
        }
    }

    public abstract partial class Entity : DBObject
    {
        Color _color = Color.FromColorIndex(ColorMethod.ByLayer, 256);

        public Color Color { get { return _color; } set { _color = value ?? Color.FromColorIndex(ColorMethod.ByLayer, 256); } }
        public int ColorIndex
        {
            get { return _color.ColorIndex; }
            set { _color = Color.FromColorIndex(value == 256 ? ColorMethod.ByLayer : value == 0 ? ColorMethod.ByBlock : ColorMethod.ByAci, (short)value); }
        }
        public string Layer { get; set; }
        public ObjectId LayerId
        {
            get { var l = Db == null ? null : Db.Layer(Layer); return l != null ? l.ObjectId : ObjectId.Null; }
            set { var l = value.Object as LayerTableRecord; if (l != null) Layer = l.Name; }
        }
        public string Linetype { get; set; } = "ByLayer";
        public double LinetypeScale { get; set; } = 1.0;
        public LineWeight LineWeight { get; set; } = LineWeight.ByLayer;

        public virtual Extents3d GeometricExtents { get { return Extents3d.Of(Points()); } }
        public virtual void TransformBy(Matrix3d m) { throw new Runtime.Exception("eNotApplicable"); }
        public virtual void Explode(DBObjectCollection into) { throw new Runtime.Exception("eNotApplicable"); }

        public void SetDatabaseDefaults() { SetDatabaseDefaults(HostApplicationServices.WorkingDatabase); }
        /// <summary>
        /// The colour and linetype are always reset to ByLayer, the linetype scale to 1, and the
        /// lineweight is left unchanged. AutoCAD instead takes colour, linetype, linetype scale and
        /// lineweight from the database's current settings.
        /// </summary>
        public void SetDatabaseDefaults(Database db) { if (db != null) Layer = db.CurrentLayerName; Color = null; Linetype = "ByLayer"; LinetypeScale = 1.0; }

        public void SetPropertiesFrom(Entity e)
        {
            Layer = e.Layer; Color = e.Color; Linetype = e.Linetype; LinetypeScale = e.LinetypeScale; LineWeight = e.LineWeight;
        }

        /// <summary>What an entity does once it is in a drawing (a block reference adds its attributes).</summary>
        internal virtual void OnAppended() { }

        /// <summary>Points that bound the entity, for its extents.</summary>
        internal abstract IEnumerable<Point3d> Points();
        /// <summary>Key geometry and text, for the host's LIST command.</summary>
        internal abstract string Describe();

        internal static string F(double v) { return Math.Round(v, 6).ToString(CultureInfo.InvariantCulture); }
        internal static string P(Point3d p) { return "(" + F(p.X) + "," + F(p.Y) + (p.Z != 0 ? "," + F(p.Z) : "") + ")"; }
    }

    public abstract partial class Curve : Entity
    {
        public virtual Point3d StartPoint { get { throw new Runtime.Exception("eNotApplicable"); } set { throw new Runtime.Exception("eNotApplicable"); } }
        public virtual Point3d EndPoint { get { throw new Runtime.Exception("eNotApplicable"); } set { throw new Runtime.Exception("eNotApplicable"); } }
        public virtual bool Closed { get { return false; } set { } }
    }

    public partial class Line : Curve
    {
        Point3d _a, _b;
        public Line() { }
        public Line(Point3d a, Point3d b) { _a = a; _b = b; }
        public override Point3d StartPoint { get { return _a; } set { _a = value; } }
        public override Point3d EndPoint { get { return _b; } set { _b = value; } }
        public double Length { get { return _a.DistanceTo(_b); } }
        public override void TransformBy(Matrix3d m) { _a = _a.TransformBy(m); _b = _b.TransformBy(m); }
        internal override string Describe() { return "from " + P(_a) + " to " + P(_b) + " length " + F(Length); }
    }

    /// <summary>Angles in radians, counter-clockwise about the normal.</summary>
    public partial class Circle : Curve
    {
        public Circle() { Normal = Vector3d.ZAxis; }
        public Circle(Point3d c, Vector3d normal, double r) { Center = c; Normal = normal; Radius = r; }
        public Point3d Center { get; set; }
        public Vector3d Normal { get; set; }
        public double Radius { get; set; }
        public double Diameter { get { return 2 * Radius; } }
        public override Point3d StartPoint { get { return new Point3d(Center.X + Radius, Center.Y, Center.Z); } }
        public override Point3d EndPoint { get { return StartPoint; } }
        public override bool Closed { get { return true; } }
        public override void TransformBy(Matrix3d m)
        {
            if (!m.UniformXY) throw new Runtime.Exception("eCannotScaleNonUniformly");
            // The normal is not transformed in this stub, unlike AutoCAD, where a rotation out of
            // the XY plane also turns the normal.
            Radius *= m.ScaleXY; Center = Center.TransformBy(m);
        }
        internal override string Describe() { return "center " + P(Center) + " radius " + F(Radius); }
    }

    public partial class Arc : Curve
    {
        public Arc() { Normal = Vector3d.ZAxis; }
        public Arc(Point3d c, double r, double a0, double a1) { Center = c; Radius = r; StartAngle = a0; EndAngle = a1; Normal = Vector3d.ZAxis; }
        public Arc(Point3d c, Vector3d normal, double r, double a0, double a1) : this(c, r, a0, a1) { Normal = normal; }
        public Point3d Center { get; set; }
        public Vector3d Normal { get; set; }
        public double Radius { get; set; }
        double _a0, _a1;
        public double StartAngle { get { return _a0; } set { _a0 = Norm(value); } }
        public double EndAngle { get { return _a1; } set { _a1 = Norm(value); } }
        /// <summary>Sweep from start to end angle, counter-clockwise, in (0, 2π].</summary>
        public double TotalAngle { get { double s = _a1 - _a0; while (s <= 0) s += 2 * Math.PI; return s; } }
        internal Point3d At(double a) { return new Point3d(Center.X + Radius * Math.Cos(a), Center.Y + Radius * Math.Sin(a), Center.Z); }
        public override Point3d StartPoint { get { return At(_a0); } }
        public override Point3d EndPoint { get { return At(_a1); } }
        static double Norm(double a) { a %= 2 * Math.PI; return a < 0 ? a + 2 * Math.PI : a; }

        public override void TransformBy(Matrix3d m)
        {
            if (!m.UniformXY) throw new Runtime.Exception("eCannotScaleNonUniformly");
            Point3d s = StartPoint.TransformBy(m), e = EndPoint.TransformBy(m);
            // As with Circle, the normal stays as it is here, and the new angles are measured in
            // the world XY plane.
            Center = Center.TransformBy(m); Radius *= m.ScaleXY;
            double a0 = Math.Atan2(s.Y - Center.Y, s.X - Center.X), a1 = Math.Atan2(e.Y - Center.Y, e.X - Center.X);
            // A mirror reverses the direction of travel, so the ends swap to stay counter-clockwise.
            if (m.Mirrors) { StartAngle = a1; EndAngle = a0; } else { StartAngle = a0; EndAngle = a1; }
        }

        internal override string Describe()
        {
            return "center " + P(Center) + " radius " + F(Radius) + " start angle " + F(_a0 * 180 / Math.PI) + " end angle " + F(_a1 * 180 / Math.PI);
        }
    }

    /// <summary>Lightweight polyline: 2D vertices with bulges (tan of a quarter of the sweep).</summary>
    public partial class Polyline : Curve
    {
        internal struct Vx { public Point2d P; public double Bulge, W0, W1; }
        internal List<Vx> Vs = new List<Vx>();
        bool _closed;

        public Polyline() { }
        public Polyline(int vertices) { }
        internal override string DxfName { get { return "LWPOLYLINE"; } }
        public override bool Closed { get { return _closed; } set { _closed = value; } }
        public double Elevation { get; set; }
        public double ConstantWidth { get; set; }
        public int NumberOfVertices { get { return Vs.Count; } }
        public void AddVertexAt(int i, Point2d p, double bulge, double w0, double w1) { Vs.Insert(i, new Vx { P = p, Bulge = bulge, W0 = w0, W1 = w1 }); }
        public void RemoveVertexAt(int i) { Vs.RemoveAt(i); }
        public Point2d GetPoint2dAt(int i) { return Vs[i].P; }
        public Point3d GetPoint3dAt(int i) { return new Point3d(Vs[i].P.X, Vs[i].P.Y, Elevation); }
        public double GetBulgeAt(int i) { return Vs[i].Bulge; }
        public void SetBulgeAt(int i, double b) { var v = Vs[i]; v.Bulge = b; Vs[i] = v; }
        public void SetPointAt(int i, Point2d p) { var v = Vs[i]; v.P = p; Vs[i] = v; }
        public override Point3d StartPoint { get { return GetPoint3dAt(0); } }
        public override Point3d EndPoint { get { return _closed ? GetPoint3dAt(0) : GetPoint3dAt(Vs.Count - 1); } }

        public override void TransformBy(Matrix3d m)
        {
            bool mir = m.Mirrors;
            for (int i = 0; i < Vs.Count; i++)
            {
                Point3d p = new Point3d(Vs[i].P.X, Vs[i].P.Y, Elevation).TransformBy(m);
                var v = Vs[i]; v.P = new Point2d(p.X, p.Y); if (mir) v.Bulge = -v.Bulge; Vs[i] = v;
            }
        }

        internal override IEnumerable<Point3d> Points()
        {
            if (Vs.Count > 1) { foreach (Point3d p in base.Points()) yield return p; }
            else for (int i = 0; i < Vs.Count; i++) yield return GetPoint3dAt(i);
        }
        internal override string Describe()
        {
            var sb = new System.Text.StringBuilder((_closed ? "closed" : "open") + (ConstantWidth != 0 ? " width " + F(ConstantWidth) : "") + " vertices");
            for (int i = 0; i < Vs.Count; i++) sb.Append(" " + P(GetPoint3dAt(i)) + (Vs[i].Bulge != 0 ? "b" + F(Vs[i].Bulge) : ""));
            return sb.ToString();
        }
    }

    public enum TextHorizontalMode { TextLeft = 0, TextCenter = 1, TextRight = 2, TextAlign = 3, TextMid = 4, TextFit = 5 }
    public enum TextVerticalMode { TextBase = 0, TextBottom = 1, TextVerticalMid = 2, TextTop = 3 }

    public class DBText : Entity
    {
        public DBText() { Height = 2.5; WidthFactor = 1; TextString = ""; Normal = Vector3d.ZAxis; }
        public Point3d Position { get; set; }
        public Point3d AlignmentPoint { get; set; }
        public double Height { get; set; }
        public double Rotation { get; set; }
        public double WidthFactor { get; set; }
        public double Oblique { get; set; }
        public double Thickness { get; set; }
        public Vector3d Normal { get; set; }
        public bool IsMirroredInX { get; set; }
        public bool IsMirroredInY { get; set; }
        public string TextString { get; set; }
        public ObjectId TextStyleId { get; set; }
        public TextHorizontalMode HorizontalMode { get; set; }
        public TextVerticalMode VerticalMode { get; set; }
        internal override string DxfName { get { return "TEXT"; } }
        internal override string RxName { get { return "AcDbText"; } }
        public bool IsDefaultAlignment { get { return HorizontalMode == TextHorizontalMode.TextLeft && VerticalMode == TextVerticalMode.TextBase; } }
        /// <summary>
        /// This stub copies the alignment point into Position as is. AutoCAD instead works out
        /// Position from the alignment point, the justification and the measured size of the text.
        /// </summary>
        public void AdjustAlignment(Database db) { if (!IsDefaultAlignment) Position = AlignmentPoint; }

        public override void TransformBy(Matrix3d m)
        {
            Point3d dir = new Point3d(Position.X + Math.Cos(Rotation), Position.Y + Math.Sin(Rotation), Position.Z).TransformBy(m);
            Position = Position.TransformBy(m); AlignmentPoint = AlignmentPoint.TransformBy(m);
            Height *= m.ScaleXY; Rotation = Math.Atan2(dir.Y - Position.Y, dir.X - Position.X);
        }

        /// <summary>A box of height by about 0.8 height a character along the rotation.</summary>
        internal override IEnumerable<Point3d> Points()
        {
            // The width is estimated as 0.8 × height × width factor per character, with at least
            // one character. AutoCAD instead measures the glyphs of the text style. For example,
            // height 2.5, width factor 1 and "ABCD" give 2.5 × 1 × 0.8 × 4 = 8 wide.
            double w = Height * WidthFactor * 0.8 * Math.Max(1, (TextString ?? "").Length), c = Math.Cos(Rotation), s = Math.Sin(Rotation);
            Point3d p = Position;
            yield return p;
            yield return new Point3d(p.X + w * c, p.Y + w * s, p.Z);
            yield return new Point3d(p.X - Height * s, p.Y + Height * c, p.Z);
            yield return new Point3d(p.X + w * c - Height * s, p.Y + w * s + Height * c, p.Z);
        }
        internal override string Describe() { return "at " + P(Position) + " height " + F(Height) + " text \"" + TextString + "\""; }
    }

    public enum AttachmentPoint { TopLeft = 1, TopCenter = 2, TopRight = 3, MiddleLeft = 4, MiddleCenter = 5, MiddleRight = 6, BottomLeft = 7, BottomCenter = 8, BottomRight = 9 }

    public class MText : Entity
    {
        public MText() { TextHeight = 2.5; Contents = ""; Attachment = AttachmentPoint.TopLeft; Normal = Vector3d.ZAxis; }
        public Point3d Location { get; set; }
        public string Contents { get; set; }
        public double TextHeight { get; set; }
        public double Width { get; set; }
        public double Rotation { get; set; }
        public AttachmentPoint Attachment { get; set; }
        public Vector3d Normal { get; set; }
        public Vector3d Direction { get { return new Vector3d(Math.Cos(Rotation), Math.Sin(Rotation), 0); } }
        /// <summary>The contents without format codes; \P is a new paragraph.</summary>
        public string Text { get { return System.Text.RegularExpressions.Regex.Replace((Contents ?? "").Replace("\\P", "\n"), @"\\[A-Za-z][^;]*;|[{}]", ""); } }
        string[] Lines { get { return Text.Split('\n'); } }
        /// <summary>
        /// Both sizes are estimated from counts of lines and characters, not measured from the font
        /// as in AutoCAD. Lines are spaced 1.6 × height, so three lines of height 2.5 give 2.5 ×
        /// (4.8 − 0.6) = 10.5.
        /// </summary>
        public double ActualHeight { get { return TextHeight * (1.6 * Lines.Length - 0.6); } }
        public double ActualWidth { get { double w = 0; foreach (string l in Lines) w = Math.Max(w, l.Length * TextHeight * 0.8); return w; } }

        public override void TransformBy(Matrix3d m)
        {
            Point3d dir = Location.Add(Direction).TransformBy(m);
            Location = Location.TransformBy(m); TextHeight *= m.ScaleXY; Width *= m.ScaleXY;
            Rotation = Math.Atan2(dir.Y - Location.Y, dir.X - Location.X);
        }

        /// <summary>One single-line text a line, each on its baseline inside the box.</summary>
        public override void Explode(DBObjectCollection into)
        {
            string[] lines = Lines;
            int a = (int)Attachment - 1; double x = -(a % 3) * ActualWidth / 2, top = -(2 - a / 3) * ActualHeight / 2 + ActualHeight;
            double c = Math.Cos(Rotation), s = Math.Sin(Rotation);
            for (int i = 0; i < lines.Length; i++)
            {
                double y = top - TextHeight * (1 + 1.6 * i);
                var t = new DBText { Position = new Point3d(Location.X + x * c - y * s, Location.Y + x * s + y * c, Location.Z), Height = TextHeight, Rotation = Rotation, TextString = lines[i] };
                t.SetPropertiesFrom(this);
                into.Add(t);
            }
        }

        internal override IEnumerable<Point3d> Points()
        {
            double w = ActualWidth, h = ActualHeight;
            int a = (int)Attachment - 1; double dx = -(a % 3) * w / 2, dy = -(2 - a / 3) * h / 2;
            double c = Math.Cos(Rotation), s = Math.Sin(Rotation);
            foreach (double[] q in new[] { new[] { 0.0, 0.0 }, new[] { w, 0.0 }, new[] { 0.0, h }, new[] { w, h } })
            {
                double x = q[0] + dx, y = q[1] + dy;
                yield return new Point3d(Location.X + x * c - y * s, Location.Y + x * s + y * c, Location.Z);
            }
        }
        internal override string Describe() { return "at " + P(Location) + " height " + F(TextHeight) + " text \"" + Contents + "\""; }
    }
}
