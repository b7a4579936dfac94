/*
 * Stand-in of the host's geometry namespace: points, vectors and 4x4 matrices in world
 * coordinates, scale factors and the value collections, with the operations the plug-in calls.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.AutoCAD.Geometry
{
    public struct Point2d
    {
        public Point2d(double x, double y) { X = x; Y = y; }
        public double X { get; private set; }
        public double Y { get; private set; }
        public double GetDistanceTo(Point2d p) { return Math.Sqrt((X - p.X) * (X - p.X) + (Y - p.Y) * (Y - p.Y)); }
        public override string ToString() { return "(" + X + "," + Y + ")"; }
    }

    public struct Point3d
    {
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public static Point3d Origin { get { return new Point3d(0, 0, 0); } }
        public double X { get; private set; }
        public double Y { get; private set; }
        public double Z { get; private set; }
        public double DistanceTo(Point3d p) { return (this - p).Length; }
        public Point3d TransformBy(Matrix3d m) { return m.Apply(this); }
        public Point3d Add(Vector3d v) { return new Point3d(X + v.X, Y + v.Y, Z + v.Z); }
        public static Vector3d operator -(Point3d a, Point3d b) { return new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z); }
        public static Point3d operator +(Point3d a, Vector3d v) { return a.Add(v); }
        public override string ToString() { return "(" + X + "," + Y + "," + Z + ")"; }
    }

    public struct Vector3d
    {
        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public static Vector3d XAxis { get { return new Vector3d(1, 0, 0); } }
        public static Vector3d YAxis { get { return new Vector3d(0, 1, 0); } }
        public static Vector3d ZAxis { get { return new Vector3d(0, 0, 1); } }
        public double X { get; private set; }
        public double Y { get; private set; }
        public double Z { get; private set; }
        public double Length { get { return Math.Sqrt(X * X + Y * Y + Z * Z); } }
        public Vector3d CrossProduct(Vector3d v) { return new Vector3d(Y * v.Z - Z * v.Y, Z * v.X - X * v.Z, X * v.Y - Y * v.X); }
        public Vector3d TransformBy(Matrix3d m) { return m.Apply(new Point3d(X, Y, Z)) - m.Apply(Point3d.Origin); }
        public static Vector3d operator *(Vector3d v, double k) { return new Vector3d(v.X * k, v.Y * k, v.Z * k); }
        public static Vector3d operator +(Vector3d a, Vector3d b) { return new Vector3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z); }
    }

    /// <summary>Row-major 4x4 matrix; translation in elements 3, 7 and 11.</summary>
    public struct Matrix3d
    {
        readonly double[] _m;

        public Matrix3d(double[] data)
        {
            if (data == null || data.Length != 16) throw new ArgumentException("16 values");
            _m = (double[])data.Clone();
        }

        double[] M { get { return _m ?? new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 }; } }
        public double this[int row, int col] { get { return M[row * 4 + col]; } }

        public static Matrix3d Identity { get { return new Matrix3d(new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 }); } }

        public static Matrix3d Displacement(Vector3d v)
        {
            return new Matrix3d(new double[] { 1, 0, 0, v.X, 0, 1, 0, v.Y, 0, 0, 1, v.Z, 0, 0, 0, 1 });
        }

        public static Matrix3d Scaling(double k, Point3d c)
        {
            return new Matrix3d(new double[] { k, 0, 0, c.X * (1 - k), 0, k, 0, c.Y * (1 - k), 0, 0, k, c.Z * (1 - k), 0, 0, 0, 1 });
        }

        /// <summary>Counter-clockwise rotation about an axis through a centre (Rodrigues).</summary>
        public static Matrix3d Rotation(double angle, Vector3d axis, Point3d c)
        {
            double l = axis.Length; double x = axis.X / l, y = axis.Y / l, z = axis.Z / l;
            double co = Math.Cos(angle), s = Math.Sin(angle), t = 1 - co;
            var r = new Matrix3d(new double[] {
                t*x*x + co,   t*x*y - s*z, t*x*z + s*y, 0,
                t*x*y + s*z,  t*y*y + co,  t*y*z - s*x, 0,
                t*x*z - s*y,  t*y*z + s*x, t*z*z + co,  0,
                0, 0, 0, 1 });
            return Displacement(c - Point3d.Origin) * r * Displacement(Point3d.Origin - c);
        }

        public static Matrix3d Mirroring(Plane p)
        {
            Vector3d n = p.Normal; double l = n.Length; double a = n.X / l, b = n.Y / l, c = n.Z / l;
            double d = -(a * p.PointOnPlane.X + b * p.PointOnPlane.Y + c * p.PointOnPlane.Z);
            return new Matrix3d(new double[] {
                1 - 2*a*a, -2*a*b,    -2*a*c,    -2*a*d,
                -2*a*b,    1 - 2*b*b, -2*b*c,    -2*b*d,
                -2*a*c,    -2*b*c,    1 - 2*c*c, -2*c*d,
                0, 0, 0, 1 });
        }

        /// <summary>A * B applies B first.</summary>
        public static Matrix3d operator *(Matrix3d a, Matrix3d b)
        {
            double[] x = a.M, y = b.M, r = new double[16];
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                    for (int k = 0; k < 4; k++) r[i * 4 + j] += x[i * 4 + k] * y[k * 4 + j];
            return new Matrix3d(r);
        }

        internal Point3d Apply(Point3d p)
        {
            double[] m = M;
            return new Point3d(m[0] * p.X + m[1] * p.Y + m[2] * p.Z + m[3],
                               m[4] * p.X + m[5] * p.Y + m[6] * p.Z + m[7],
                               m[8] * p.X + m[9] * p.Y + m[10] * p.Z + m[11]);
        }

        /// <summary>Uniform scale of the XY plane (length of the transformed X axis).</summary>
        internal double ScaleXY { get { double[] m = M; return Math.Sqrt(m[0] * m[0] + m[4] * m[4]); } }
        /// <summary>True when X and Y scale alike and stay square (circles stay circles).</summary>
        internal bool UniformXY
        {
            get
            {
                double[] m = M; double a = Math.Sqrt(m[0] * m[0] + m[4] * m[4]), b = Math.Sqrt(m[1] * m[1] + m[5] * m[5]);
                return Math.Abs(a - b) <= 1e-9 * Math.Max(a, b) && Math.Abs(m[0] * m[1] + m[4] * m[5]) <= 1e-9 * a * b;
            }
        }
        /// <summary>True when the transform mirrors (negative determinant of the 2D part).</summary>
        internal bool Mirrors { get { double[] m = M; return m[0] * m[5] - m[1] * m[4] < 0; } }
    }

    public class Plane : IDisposable
    {
        public Plane(Point3d origin, Vector3d normal) { PointOnPlane = origin; Normal = normal; }
        public Point3d PointOnPlane { get; private set; }
        public Vector3d Normal { get; private set; }
        /// <summary>
        /// Dispose does nothing here, unlike AutoCAD, whose Plane wraps a native object that
        /// Dispose releases.
        /// </summary>
        public void Dispose() { }
    }

    public class Point3dCollection : IEnumerable
    {
        readonly List<Point3d> _l = new List<Point3d>();
        public Point3dCollection() { }
        public Point3d this[int i] { get { return _l[i]; } }
        public int Count { get { return _l.Count; } }
        public void Add(Point3d p) { _l.Add(p); }
        public IEnumerator GetEnumerator() { return _l.GetEnumerator(); }
    }

    public struct Scale3d
    {
        public Scale3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; private set; }
        public double Y { get; private set; }
        public double Z { get; private set; }
    }

    public class DoubleCollection
    {
        internal readonly List<double> L = new List<double>();
        public DoubleCollection() { }
        public int Count { get { return L.Count; } }
        public void Add(double v) { L.Add(v); }
    }

    public class IntegerCollection
    {
        internal readonly List<int> L = new List<int>();
        public IntegerCollection() { }
        public int Count { get { return L.Count; } }
        public void Add(int v) { L.Add(v); }
    }
}
