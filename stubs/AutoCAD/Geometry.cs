/*
 * Stand-in for AutoCAD's geometry library (Autodesk.AutoCAD.Geometry): points, vectors, 4x4
 * matrices and planes with the real maths, for the members the add-ins call.
 */
using System;

namespace Autodesk.AutoCAD.Geometry
{
    public struct Vector2d
    {
        public Vector2d(double x, double y) { X = x; Y = y; }
        public double X { get; }
        public double Y { get; }
    }

    public struct Vector3d
    {
        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public static Vector3d XAxis => new Vector3d(1, 0, 0);
        public static Vector3d YAxis => new Vector3d(0, 1, 0);
        public static Vector3d ZAxis => new Vector3d(0, 0, 1);
        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);
        public Vector3d GetNormal() { double length = Length; return length == 0 ? this : this / length; }
        public double DotProduct(Vector3d v) => X * v.X + Y * v.Y + Z * v.Z;
        public Vector3d CrossProduct(Vector3d v) => new Vector3d(Y * v.Z - Z * v.Y, Z * v.X - X * v.Z, X * v.Y - Y * v.X);
        public static Vector3d operator +(Vector3d a, Vector3d b) => new Vector3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3d operator -(Vector3d a, Vector3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vector3d operator *(Vector3d a, double s) => new Vector3d(a.X * s, a.Y * s, a.Z * s);
        public static Vector3d operator *(double s, Vector3d a) => a * s;
        public static Vector3d operator /(Vector3d a, double s) => new Vector3d(a.X / s, a.Y / s, a.Z / s);
        public override string ToString() => "(" + X + "," + Y + "," + Z + ")";
    }

    public struct Point3d
    {
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public static Point3d Origin => new Point3d(0, 0, 0);
        public double DistanceTo(Point3d p) => (this - p).Length;
        public Point3d TransformBy(Matrix3d m) => m.Apply(this, 1);
        public static Vector3d operator -(Point3d a, Point3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Point3d operator +(Point3d a, Vector3d v) => new Point3d(a.X + v.X, a.Y + v.Y, a.Z + v.Z);
        public static Point3d operator -(Point3d a, Vector3d v) => new Point3d(a.X - v.X, a.Y - v.Y, a.Z - v.Z);
        public override string ToString() => "(" + X + "," + Y + "," + Z + ")";
    }

    /// <summary>
    /// AutoCAD's CoordinateSystem3d also carries the X, Y and Z axes; this stub keeps only the
    /// origin, which Matrix3d.CoordinateSystem3d reads from the translation column.
    /// </summary>
    public sealed class CoordinateSystem3d
    {
        internal CoordinateSystem3d(Point3d origin) { Origin = origin; }
        public Point3d Origin { get; }
    }

    /// <summary>A 4x4 transformation stored row by row; points are columns multiplied on the right.</summary>
    public struct Matrix3d
    {
        readonly double[] cells;
        public Matrix3d(double[] data)
        {
            if (data == null || data.Length != 16) throw new ArgumentException("A Matrix3d takes 16 values.");
            cells = (double[])data.Clone();
        }
        double this[int row, int column] => cells == null ? (row == column ? 1 : 0) : cells[row * 4 + column];
        public static Matrix3d Identity => new Matrix3d(new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 });
        public static Matrix3d Displacement(Vector3d v) => new Matrix3d(new double[] { 1, 0, 0, v.X, 0, 1, 0, v.Y, 0, 0, 1, v.Z, 0, 0, 0, 1 });
        public static Matrix3d operator *(Matrix3d a, Matrix3d b)
        {
            var result = new double[16];
            for (int r = 0; r < 4; r++) for (int c = 0; c < 4; c++) for (int k = 0; k < 4; k++) result[r * 4 + c] += a[r, k] * b[k, c];
            return new Matrix3d(result);
        }
        /// <summary>w is 1 for a point, so the translation applies, and 0 for a vector.</summary>
        internal Point3d Apply(Point3d p, double w) => new Point3d(
            this[0, 0] * p.X + this[0, 1] * p.Y + this[0, 2] * p.Z + this[0, 3] * w,
            this[1, 0] * p.X + this[1, 1] * p.Y + this[1, 2] * p.Z + this[1, 3] * w,
            this[2, 0] * p.X + this[2, 1] * p.Y + this[2, 2] * p.Z + this[2, 3] * w);
        public CoordinateSystem3d CoordinateSystem3d => new CoordinateSystem3d(new Point3d(this[0, 3], this[1, 3], this[2, 3]));
    }

    public sealed class Plane : IDisposable
    {
        readonly Point3d origin;
        readonly Vector3d normal;
        public Plane(Point3d origin, Vector3d normal) { this.origin = origin; this.normal = normal.GetNormal(); }
        /// <summary>Moves a point along the normal onto the plane.</summary>
        internal Point3d Project(Point3d p) => p - normal * (p - origin).DotProduct(normal);
        /// <summary>
        /// Dispose does nothing in this stub, whereas AutoCAD's Plane frees the native geometry
        /// object it wraps.
        /// </summary>
        public void Dispose() { }
    }
}
