// Stand-in for the AutoCAD .NET API (Autodesk.AutoCAD.Geometry), written from the plug-in's calls; real vector and matrix math.
using System.Globalization;

namespace Autodesk.AutoCAD.Geometry
{
    public struct Tolerance
    {
        public Tolerance(double equalVector, double equalPoint) { EqualVector = equalVector; EqualPoint = equalPoint; }
        public double EqualVector { get; }
        public double EqualPoint { get; }
        public static Tolerance Global => new(1e-10, 1e-10);
    }

    public readonly struct Point3d
    {
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public static Point3d Origin => new(0, 0, 0);

        public Vector3d GetAsVector() => new(X, Y, Z);
        public Point3d TransformBy(Matrix3d m) => m.Apply(this);

        public static Point3d operator +(Point3d p, Vector3d v) => new(p.X + v.X, p.Y + v.Y, p.Z + v.Z);
        public static Vector3d operator -(Point3d a, Point3d b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0},{1},{2})", X, Y, Z);
    }

    public readonly struct Vector3d
    {
        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public static Vector3d XAxis => new(1, 0, 0);
        public static Vector3d YAxis => new(0, 1, 0);
        public static Vector3d ZAxis => new(0, 0, 1);

        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);
        public Vector3d GetNormal()
        {
            var l = Length;
            if (l < 1e-12) throw new InvalidOperationException("Zero-length vector has no direction.");
            return new(X / l, Y / l, Z / l);
        }
        public double DotProduct(Vector3d v) => X * v.X + Y * v.Y + Z * v.Z;
        public Vector3d CrossProduct(Vector3d v) => new(Y * v.Z - Z * v.Y, Z * v.X - X * v.Z, X * v.Y - Y * v.X);
        public double GetAngleTo(Vector3d v)
        {
            var l = Length * v.Length;
            if (l < 1e-24) return 0;
            return Math.Atan2(CrossProduct(v).Length, DotProduct(v));
        }
        public bool IsEqualTo(Vector3d v, Tolerance t) => (this - v).Length <= t.EqualVector;
        public Vector3d TransformBy(Matrix3d m) => m.Apply(this);

        public static Vector3d operator +(Vector3d a, Vector3d b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3d operator -(Vector3d a, Vector3d b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vector3d operator -(Vector3d a) => new(-a.X, -a.Y, -a.Z);
        public static Vector3d operator *(Vector3d a, double s) => new(a.X * s, a.Y * s, a.Z * s);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0},{1},{2})", X, Y, Z);
    }

    /// <summary>Affine 4x4 transform, row-major; points are column vectors (p' = M p).</summary>
    public readonly struct Matrix3d
    {
        private readonly double[]? _m; // null = identity

        private Matrix3d(double[] m) { _m = m; }

        /// <summary>
        /// Identity is default(Matrix3d), held as a null array, so an uninitialised Matrix3d field
        /// also acts as identity; in AutoCAD, a default Matrix3d is all zeros.
        /// </summary>
        public static Matrix3d Identity => default;

        public double this[int row, int column] => _m == null ? (row == column ? 1 : 0) : _m[row * 4 + column];

        private double[] Values()
        {
            if (_m != null) return _m;
            var v = new double[16];
            v[0] = v[5] = v[10] = v[15] = 1;
            return v;
        }

        public static Matrix3d Displacement(Vector3d v)
        {
            var m = Identity.Values();
            m[3] = v.X; m[7] = v.Y; m[11] = v.Z;
            return new Matrix3d(m);
        }

        /// <summary>Rotation by <paramref name="angle"/> radians about the axis through <paramref name="center"/> (right-hand rule).</summary>
        public static Matrix3d Rotation(double angle, Vector3d axis, Point3d center)
        {
            var u = axis.GetNormal();
            double c = Math.Cos(angle), s = Math.Sin(angle), t = 1 - c;
            var m = new double[16];
            m[0] = t * u.X * u.X + c; m[1] = t * u.X * u.Y - s * u.Z; m[2] = t * u.X * u.Z + s * u.Y;
            m[4] = t * u.X * u.Y + s * u.Z; m[5] = t * u.Y * u.Y + c; m[6] = t * u.Y * u.Z - s * u.X;
            m[8] = t * u.X * u.Z - s * u.Y; m[9] = t * u.Y * u.Z + s * u.X; m[10] = t * u.Z * u.Z + c;
            m[15] = 1;
            var rot = new Matrix3d(m);
            var c0 = center.GetAsVector();
            return Displacement(c0) * rot * Displacement(-c0);
        }

        private static Matrix3d FromAxes(Point3d o, Vector3d x, Vector3d y, Vector3d z)
        {
            var m = new double[16];
            m[0] = x.X; m[1] = y.X; m[2] = z.X; m[3] = o.X;
            m[4] = x.Y; m[5] = y.Y; m[6] = z.Y; m[7] = o.Y;
            m[8] = x.Z; m[9] = y.Z; m[10] = z.Z; m[11] = o.Z;
            m[15] = 1;
            return new Matrix3d(m);
        }

        /// <summary>Maps the "from" coordinate system onto the "to" coordinate system.</summary>
        public static Matrix3d AlignCoordinateSystem(Point3d fromOrigin, Vector3d fromXAxis, Vector3d fromYAxis, Vector3d fromZAxis,
            Point3d toOrigin, Vector3d toXAxis, Vector3d toYAxis, Vector3d toZAxis)
            => FromAxes(toOrigin, toXAxis, toYAxis, toZAxis) * FromAxes(fromOrigin, fromXAxis, fromYAxis, fromZAxis).Inverse();

        public static Matrix3d operator *(Matrix3d a, Matrix3d b)
        {
            if (a._m == null) return b;
            if (b._m == null) return a;
            var r = new double[16];
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                {
                    double s = 0;
                    for (int k = 0; k < 4; k++) s += a._m[i * 4 + k] * b._m[k * 4 + j];
                    r[i * 4 + j] = s;
                }
            return new Matrix3d(r);
        }

        public Matrix3d Inverse()
        {
            if (_m == null) return this;
            // Gauss-Jordan on [M | I].
            var a = (double[])_m.Clone();
            var inv = Identity.Values();
            for (int col = 0; col < 4; col++)
            {
                int piv = col;
                for (int r = col + 1; r < 4; r++)
                    if (Math.Abs(a[r * 4 + col]) > Math.Abs(a[piv * 4 + col])) piv = r;
                if (Math.Abs(a[piv * 4 + col]) < 1e-14) throw new InvalidOperationException("Matrix is singular.");
                if (piv != col)
                    for (int k = 0; k < 4; k++)
                    {
                        (a[col * 4 + k], a[piv * 4 + k]) = (a[piv * 4 + k], a[col * 4 + k]);
                        (inv[col * 4 + k], inv[piv * 4 + k]) = (inv[piv * 4 + k], inv[col * 4 + k]);
                    }
                double d = a[col * 4 + col];
                for (int k = 0; k < 4; k++) { a[col * 4 + k] /= d; inv[col * 4 + k] /= d; }
                for (int r = 0; r < 4; r++)
                {
                    if (r == col) continue;
                    double f = a[r * 4 + col];
                    if (f == 0) continue;
                    for (int k = 0; k < 4; k++) { a[r * 4 + k] -= f * a[col * 4 + k]; inv[r * 4 + k] -= f * inv[col * 4 + k]; }
                }
            }
            return new Matrix3d(inv);
        }

        internal Point3d Apply(Point3d p)
        {
            if (_m == null) return p;
            var m = _m;
            return new Point3d(m[0] * p.X + m[1] * p.Y + m[2] * p.Z + m[3],
                               m[4] * p.X + m[5] * p.Y + m[6] * p.Z + m[7],
                               m[8] * p.X + m[9] * p.Y + m[10] * p.Z + m[11]);
        }

        internal Vector3d Apply(Vector3d v)
        {
            if (_m == null) return v;
            var m = _m;
            return new Vector3d(m[0] * v.X + m[1] * v.Y + m[2] * v.Z,
                                m[4] * v.X + m[5] * v.Y + m[6] * v.Z,
                                m[8] * v.X + m[9] * v.Y + m[10] * v.Z);
        }

        internal double[] ToArray() => (double[])Values().Clone();
        internal static Matrix3d FromArray(double[] values) => values.Length == 16 ? new Matrix3d((double[])values.Clone()) : throw new ArgumentException("16 values expected.");

        public bool IsEqualTo(Matrix3d other)
        {
            for (int i = 0; i < 16; i++)
                if (Math.Abs(this[i / 4, i % 4] - other[i / 4, i % 4]) > Tolerance.Global.EqualPoint) return false;
            return true;
        }
    }
}
