// Stand-in for the Advance Steel geometry classes (Autodesk.AdvanceSteel.Geometry), written from the plug-in's calls; plain vector math.
using System.Text.Json.Nodes;

namespace Autodesk.AdvanceSteel.Geometry
{
    public class Point3d
    {
        public Point3d() { }
        public Point3d(double x, double y, double z) { this.x = x; this.y = y; this.z = z; }
        public double x { get; set; }
        public double y { get; set; }
        public double z { get; set; }

        public Point3d Add(Vector3d v) => new(x + v.x, y + v.y, z + v.z);
        public Vector3d Subtract(Point3d p) => new(x - p.x, y - p.y, z - p.z);
        public double DistanceTo(Point3d p) => Subtract(p).GetLength();
        public override string ToString() => $"({x:0.###},{y:0.###},{z:0.###})";

        internal JsonArray ToJson() => new(x, y, z);
        internal static Point3d FromJson(JsonNode? n) => n is JsonArray a ? new((double)a[0]!, (double)a[1]!, (double)a[2]!) : new();
    }

    public class Vector3d
    {
        public Vector3d() { }
        public Vector3d(double x, double y, double z) { this.x = x; this.y = y; this.z = z; }
        public double x { get; set; }
        public double y { get; set; }
        public double z { get; set; }

        public static Vector3d kXAxis => new(1, 0, 0);
        public static Vector3d kYAxis => new(0, 1, 0);
        public static Vector3d kZAxis => new(0, 0, 1);

        public double GetLength() => Math.Sqrt(x * x + y * y + z * z);

        /// <summary>Returns the unit vector in this direction (a zero vector stays zero); this instance is left as it is.</summary>
        public Vector3d Normalize()
        {
            double l = GetLength();
            return l < 1e-12 ? new(0, 0, 0) : new(x / l, y / l, z / l);
        }

        public double DotProduct(Vector3d v) => x * v.x + y * v.y + z * v.z;
        public Vector3d CrossProduct(Vector3d v) => new(y * v.z - z * v.y, z * v.x - x * v.z, x * v.y - y * v.x);
        public Vector3d Multiply(double s) => new(x * s, y * s, z * s);
        public Vector3d Add(Vector3d v) => new(x + v.x, y + v.y, z + v.z);

        public static Vector3d operator -(Vector3d v) => new(-v.x, -v.y, -v.z);
        public override string ToString() => $"({x:0.###},{y:0.###},{z:0.###})";

        internal JsonArray ToJson() => new(x, y, z);
        internal static Vector3d FromJson(JsonNode? n) => n is JsonArray a ? new((double)a[0]!, (double)a[1]!, (double)a[2]!) : new();
    }

    public class Vector2d
    {
        public Vector2d() { }
        public Vector2d(double x, double y) { this.x = x; this.y = y; }
        public double x { get; set; }
        public double y { get; set; }
    }

    /// <summary>A coordinate system: origin and three axes (columns of a 4x4 rigid transform).</summary>
    public class Matrix3d
    {
        Point3d _o = new(0, 0, 0);
        Vector3d _x = Vector3d.kXAxis, _y = Vector3d.kYAxis, _z = Vector3d.kZAxis;

        public Matrix3d() { }

        /// <summary>Origin and axes; the plug-in creates it this way through Activator.</summary>
        public Matrix3d(Point3d origin, Vector3d xAxis, Vector3d yAxis, Vector3d zAxis) => SetCoordSystem(origin, xAxis, yAxis, zAxis);

        public Matrix3d SetCoordSystem(Point3d origin, Vector3d xAxis, Vector3d yAxis, Vector3d zAxis)
        {
            _o = new(origin.x, origin.y, origin.z);
            _x = new(xAxis.x, xAxis.y, xAxis.z);
            _y = new(yAxis.x, yAxis.y, yAxis.z);
            _z = new(zAxis.x, zAxis.y, zAxis.z);
            return this;
        }

        public void GetCoordSystem(out Point3d origin, out Vector3d xAxis, out Vector3d yAxis, out Vector3d zAxis)
        {
            origin = new(_o.x, _o.y, _o.z);
            xAxis = new(_x.x, _x.y, _x.z);
            yAxis = new(_y.x, _y.y, _y.z);
            zAxis = new(_z.x, _z.y, _z.z);
        }

        public Vector3d GetTranslation() => new(_o.x, _o.y, _o.z);

        /// <summary>Local point to world.</summary>
        public Point3d Transform(Point3d p) => new(
            _o.x + _x.x * p.x + _y.x * p.y + _z.x * p.z,
            _o.y + _x.y * p.x + _y.y * p.y + _z.y * p.z,
            _o.z + _x.z * p.x + _y.z * p.y + _z.z * p.z);

        /// <summary>World point to local (axes taken as orthonormal).</summary>
        public Point3d ToLocal(Point3d p)
        {
            var d = p.Subtract(_o);
            return new(d.DotProduct(_x), d.DotProduct(_y), d.DotProduct(_z));
        }

        /// <summary>Right-handed orthonormal frame from a direction and a hint for Y (Z of the frame is X x Y).</summary>
        internal static Matrix3d FromXAndHint(Point3d origin, Vector3d xDir, Vector3d yHint)
        {
            var x = xDir.Normalize();
            if (x.GetLength() < 0.5) x = Vector3d.kXAxis;
            var y = yHint.Add(x.Multiply(-yHint.DotProduct(x))).Normalize();
            if (y.GetLength() < 0.5)
            {
                var alt = Math.Abs(x.z) < 0.9 ? Vector3d.kZAxis : Vector3d.kYAxis;
                y = alt.Add(x.Multiply(-alt.DotProduct(x))).Normalize();
            }
            return new Matrix3d(origin, x, y, x.CrossProduct(y));
        }

        internal JsonArray ToJson() => new(_o.ToJson(), _x.ToJson(), _y.ToJson(), _z.ToJson());
        internal static Matrix3d FromJson(JsonNode? n) => n is JsonArray a && a.Count == 4
            ? new(Point3d.FromJson(a[0]), Vector3d.FromJson(a[1]), Vector3d.FromJson(a[2]), Vector3d.FromJson(a[3]))
            : new();
    }

    /// <summary>A plane through an origin, spanned by two in-plane directions; the normal is their cross product.</summary>
    public class Plane
    {
        public Plane() : this(new Point3d(0, 0, 0), Vector3d.kXAxis, Vector3d.kYAxis) { }

        public Plane(Point3d origin, Vector3d uAxis, Vector3d vAxis)
        {
            Origin = origin;
            CS = Matrix3d.FromXAndHint(origin, uAxis, vAxis);
        }

        public Point3d Origin { get; }
        internal Matrix3d CS { get; }
    }
}
