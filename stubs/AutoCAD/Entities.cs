// Stand-in for the AutoCAD .NET API (Autodesk.AutoCAD.DatabaseServices entities), written from the plug-in's calls: plain data with extents and transforms.
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum AttachmentPoint
    {
        TopLeft = 1, TopCenter, TopRight,
        MiddleLeft, MiddleCenter, MiddleRight,
        BottomLeft, BottomCenter, BottomRight,
    }

    public abstract class Entity : DBObject
    {
        public string Layer { get; set; } = "0";
        public Color Color { get; set; } = Color.FromColorIndex(ColorMethod.ByLayer, 256);
        public bool Visible { get; set; } = true;

        /// <summary>World-space box of the entity; throws for an entity with no geometry.</summary>
        public virtual Extents3d GeometricExtents => throw new InvalidOperationException("eInvalidExtents");

        public Extents3d? Bounds
        {
            get { try { return GeometricExtents; } catch (InvalidOperationException) { return null; } }
        }

        /// <summary>
        /// The base does nothing, so an entity type without its own override keeps its geometry; in
        /// AutoCAD, TransformBy moves every entity.
        /// </summary>
        public virtual void TransformBy(Matrix3d transform) { }

        /// <summary>Layer "0" and colour by layer, as a new entity gets from the drawing.</summary>
        public void SetDatabaseDefaults()
        {
            // This stub always sets layer "0" and colour ByLayer, whereas AutoCAD takes the
            // drawing's current layer, colour and other current settings.
            Layer = "0";
            Color = Color.FromColorIndex(ColorMethod.ByLayer, 256);
        }

        /// <summary>
        /// Both are empty in this stub; in AutoCAD they mark the graphics for regeneration and
        /// remove the on-screen highlight.
        /// </summary>
        public void RecordGraphicsModified(bool setModified) { }
        public void Unhighlight() { }

        public override void WriteJson(JsonObject data)
        {
            base.WriteJson(data);
            data["layer"] = Layer;
            data["color"] = Color.ColorIndex;
            data["visible"] = Visible;
        }

        public override void ReadJson(JsonObject data)
        {
            base.ReadJson(data);
            Layer = J.S(data, "layer", "0");
            Color = Color.FromColorIndex(ColorMethod.ByAci, (short)J.D(data, "color", 256));
            Visible = J.B(data, "visible", true);
        }

        /// <summary>Extents of a text block of <paramref name="lines"/> lines anchored at a point (approximate glyph width 0.6 h).</summary>
        internal static Extents3d TextBox(Point3d at, double height, double rotation, string text, AttachmentPoint attach)
        {
            var lines = text.Split('\n');
            double h = height > 0 ? height : 2.5;
            // Extents here are estimated, at 0.6 h per character and 5/3 h per line less 2/3 h,
            // whereas AutoCAD measures the font: "AB" at h 2.5 gives w = 3 and th = 2.5, and two
            // lines give th ≈ 6.67.
            double w = Math.Max(1, lines.Max(l => l.Length)) * h * 0.6;
            double th = h * (lines.Length * 5 - 2) / 3.0;
            int a = (int)attach - 1;
            double x0 = -w * (a % 3) / 2.0, yTop = (a / 3) switch { 0 => 0, 1 => th / 2, _ => th };
            var rot = Matrix3d.Rotation(rotation, Vector3d.ZAxis, Point3d.Origin);
            var corners = new[] { new Point3d(x0, yTop - th, 0), new Point3d(x0 + w, yTop - th, 0), new Point3d(x0, yTop, 0), new Point3d(x0 + w, yTop, 0) };
            return Extents3d.Of(corners.Select(c => at + c.TransformBy(rot).GetAsVector()));
        }

        internal static double RotatedAngle(double angle, Matrix3d m)
        {
            var d = new Vector3d(Math.Cos(angle), Math.Sin(angle), 0).TransformBy(m);
            return Math.Atan2(d.Y, d.X);
        }
    }

    public sealed class DBPoint : Entity
    {
        private DBPoint() { }
        public DBPoint(Point3d position) { Position = position; }
        public Point3d Position { get; set; }
        public override Extents3d GeometricExtents => new(Position, Position);
        public override void TransformBy(Matrix3d transform) => Position = Position.TransformBy(transform);
        public override void WriteJson(JsonObject data) { base.WriteJson(data); data["position"] = J.P(Position); }
        public override void ReadJson(JsonObject data) { base.ReadJson(data); Position = J.P(data["position"]); }
    }

    public abstract class Curve : Entity
    {
        public abstract Point3d StartPoint { get; }
        public abstract Point3d EndPoint { get; }
    }

    public sealed class PolylineVertex3d : Entity
    {
        private PolylineVertex3d() { }
        public PolylineVertex3d(Point3d position) { Position = position; }
        public Point3d Position { get; set; }
        public override Extents3d GeometricExtents => new(Position, Position);
        public override void TransformBy(Matrix3d transform) => Position = Position.TransformBy(transform);
        public override void WriteJson(JsonObject data) { base.WriteJson(data); data["position"] = J.P(Position); }
        public override void ReadJson(JsonObject data) { base.ReadJson(data); Position = J.P(data["position"]); }
    }

    /// <summary>A 3D polyline; its vertices are objects of their own, owned by the polyline.</summary>
    public sealed class Polyline3d : Curve
    {
        private readonly List<PolylineVertex3d> _vertices = new();
        private List<ObjectId>? _pending;

        public IReadOnlyList<Point3d> Points => _vertices.Where(v => !v.IsErased).Select(v => v.Position).ToList();
        public override Point3d StartPoint => Points.Count > 0 ? Points[0] : throw new InvalidOperationException("eDegenerateGeometry");
        public override Point3d EndPoint => Points.Count > 0 ? Points[^1] : throw new InvalidOperationException("eDegenerateGeometry");

        public ObjectId AppendVertex(PolylineVertex3d vertex)
        {
            if (ObjectId.IsNull) throw new InvalidOperationException("eNotInDatabase");
            _vertices.Add(vertex);
            return Database.AddObject(vertex, this, true);
        }

        internal void Forget(ObjectId id) => _vertices.RemoveAll(v => v.ObjectId == id);

        public override Extents3d GeometricExtents => Extents3d.Of(Points);

        public override void TransformBy(Matrix3d transform) { foreach (var v in _vertices) v.TransformBy(transform); }

        public override void WriteJson(JsonObject data)
        {
            base.WriteJson(data);
            data["vertices"] = new JsonArray(_vertices.Select(v => (JsonNode?)JsonValue.Create(J.Id(v.ObjectId))).ToArray());
        }

        public override void ReadJson(JsonObject data)
        {
            base.ReadJson(data);
            _pending = data["vertices"] is JsonArray a ? a.Select(J.Id).ToList() : new List<ObjectId>();
            // Undo of a transaction: the vertex objects are already there.
            if (_pending.All(i => DBObject.Lookup(i) is PolylineVertex3d)) OnDrawingLoaded();
        }

        public override void OnDrawingLoaded()
        {
            if (_pending == null) return;
            _vertices.Clear();
            foreach (var id in _pending) if (DBObject.Lookup(id) is PolylineVertex3d v) _vertices.Add(v);
            _pending = null;
        }
    }

    public sealed class MText : Entity
    {
        public Point3d Location { get; set; }
        public string Contents { get; set; } = "";
        public double TextHeight { get; set; } = 2.5;
        public double Rotation { get; set; }
        public double Width { get; set; }
        public AttachmentPoint Attachment { get; set; } = AttachmentPoint.TopLeft;
        public ObjectId TextStyleId { get; set; }

        /// <summary>The contents without formatting codes; paragraph breaks become new lines.</summary>
        public string Text
        {
            get
            {
                var s = Contents.Replace("\\P", "\n");
                s = Regex.Replace(s, @"\\[A-Za-z][^;\\{}]*;", "");
                return s.Replace("{", "").Replace("}", "");
            }
        }

        public override Extents3d GeometricExtents => TextBox(Location, TextHeight, Rotation, Text, Attachment);

        public override void TransformBy(Matrix3d transform)
        {
            // Only rotation and location follow the transform; TextHeight and Width are not
            // scaled, unlike AutoCAD, which scales them under a scaling transform.
            Rotation = RotatedAngle(Rotation, transform);
            Location = Location.TransformBy(transform);
        }

        public override void WriteJson(JsonObject data)
        {
            base.WriteJson(data);
            data["location"] = J.P(Location);
            data["contents"] = Contents;
            data["height"] = TextHeight;
            data["rotation"] = Rotation;
            data["width"] = Width;
            data["attachment"] = Attachment.ToString();
            data["textStyle"] = J.Id(TextStyleId);
        }

        public override void ReadJson(JsonObject data)
        {
            base.ReadJson(data);
            Location = J.P(data["location"]);
            Contents = J.S(data, "contents");
            TextHeight = J.D(data, "height", 2.5);
            Rotation = J.D(data, "rotation");
            Width = J.D(data, "width");
            Attachment = Enum.TryParse<AttachmentPoint>(J.S(data, "attachment"), out var a) ? a : AttachmentPoint.TopLeft;
            TextStyleId = J.Id(data["textStyle"]);
        }
    }

    public sealed class DBText : Entity
    {
        public Point3d Position { get; set; }
        public string TextString { get; set; } = "";
        public double Height { get; set; } = 2.5;
        public double Rotation { get; set; }

        /// <summary>
        /// The box is always anchored bottom-left, whereas AutoCAD applies the text's
        /// justification.
        /// </summary>
        public override Extents3d GeometricExtents => TextBox(Position, Height, Rotation, TextString, AttachmentPoint.BottomLeft);

        public override void TransformBy(Matrix3d transform)
        {
            Rotation = RotatedAngle(Rotation, transform);
            Position = Position.TransformBy(transform);
        }

        public override void WriteJson(JsonObject data)
        {
            base.WriteJson(data);
            data["position"] = J.P(Position);
            data["text"] = TextString;
            data["height"] = Height;
            data["rotation"] = Rotation;
        }

        public override void ReadJson(JsonObject data)
        {
            base.ReadJson(data);
            Position = J.P(data["position"]);
            TextString = J.S(data, "text");
            Height = J.D(data, "height", 2.5);
            Rotation = J.D(data, "rotation");
        }
    }

    /// <summary>A solid kept as its primitive (box or frustum, centred on the origin) and a transform.</summary>
    public sealed class Solid3d : Entity
    {
        private string _kind = "";
        private double[] _p = Array.Empty<double>();
        private Matrix3d _xf = Matrix3d.Identity;

        public void CreateBox(double xLen, double yLen, double zLen)
        {
            if (xLen <= 0 || yLen <= 0 || zLen <= 0) throw new ArgumentException("eInvalidInput");
            (_kind, _p, _xf) = ("box", new[] { xLen, yLen, zLen }, Matrix3d.Identity);
        }

        /// <summary>A frustum along Z from -height/2 to +height/2 with an elliptic base; the top has the same aspect.</summary>
        public void CreateFrustum(double height, double xRadius, double yRadius, double topXRadius)
        {
            if (height <= 0 || xRadius <= 0 || yRadius <= 0 || topXRadius < 0) throw new ArgumentException("eInvalidInput");
            (_kind, _p, _xf) = ("frustum", new[] { height, xRadius, yRadius, topXRadius }, Matrix3d.Identity);
        }

        private IEnumerable<Point3d> LocalPoints()
        {
            if (_kind == "box")
            {
                for (int i = 0; i < 8; i++)
                    yield return new Point3d((i & 1) == 0 ? -_p[0] / 2 : _p[0] / 2, (i & 2) == 0 ? -_p[1] / 2 : _p[1] / 2, (i & 4) == 0 ? -_p[2] / 2 : _p[2] / 2);
            }
            else if (_kind == "frustum")
            {
                double h = _p[0], rx = _p[1], ry = _p[2], tx = _p[3], ty = ry * tx / rx;
                // Extents come from 72 sampled points per rim, one every 5 degrees, rather than
                // the exact solid that AutoCAD computes, so after a rotation the box can fall
                // slightly inside the true one.
                for (int i = 0; i < 72; i++)
                {
                    double a = i * Math.PI / 36, c = Math.Cos(a), s = Math.Sin(a);
                    yield return new Point3d(rx * c, ry * s, -h / 2);
                    yield return new Point3d(tx * c, ty * s, h / 2);
                }
            }
        }

        public override Extents3d GeometricExtents => Extents3d.Of(LocalPoints().Select(p => p.TransformBy(_xf)));

        public override void TransformBy(Matrix3d transform) => _xf = transform * _xf;

        public override void WriteJson(JsonObject data)
        {
            base.WriteJson(data);
            data["kind"] = _kind;
            data["size"] = new JsonArray(_p.Select(v => (JsonNode?)JsonValue.Create(v)).ToArray());
            data["transform"] = new JsonArray(_xf.ToArray().Select(v => (JsonNode?)JsonValue.Create(v)).ToArray());
        }

        public override void ReadJson(JsonObject data)
        {
            base.ReadJson(data);
            _kind = J.S(data, "kind");
            _p = data["size"] is JsonArray a ? a.Select(J.N).ToArray() : Array.Empty<double>();
            _xf = Matrix3d.Identity;
            if (data["transform"] is JsonArray m && m.Count == 16) _xf = Matrix3d.FromArray(m.Select(J.N).ToArray());
        }
    }

    /// <summary>An insert of a block definition at a point.</summary>
    public sealed class BlockReference : Entity
    {
        /// <summary>
        /// With only a private constructor, outside code can't construct one, whereas AutoCAD's
        /// BlockReference has a public constructor taking a position and a block table record id.
        /// </summary>
        private BlockReference() { }
        public Point3d Position { get; set; }
        public double Rotation { get; set; }
        public ObjectId BlockTableRecord { get; private set; }
        public string Name => (DBObject.Lookup(BlockTableRecord) as BlockTableRecord)?.Name ?? "";

        public override Extents3d GeometricExtents
        {
            get
            {
                var def = DBObject.Lookup(BlockTableRecord) as BlockTableRecord ?? throw new InvalidOperationException("eInvalidExtents");
                // The insert transform is only displacement times rotation: the block's base point
                // and scale factors play no part, whereas AutoCAD applies both.
                var xf = Matrix3d.Displacement(Position.GetAsVector()) * Matrix3d.Rotation(Rotation, Vector3d.ZAxis, Point3d.Origin);
                var pts = new List<Point3d>();
                foreach (ObjectId id in def)
                    if (DBObject.Lookup(id) is Entity e && e.Bounds is { } b)
                        for (int i = 0; i < 8; i++)
                            pts.Add(new Point3d((i & 1) == 0 ? b.MinPoint.X : b.MaxPoint.X, (i & 2) == 0 ? b.MinPoint.Y : b.MaxPoint.Y, (i & 4) == 0 ? b.MinPoint.Z : b.MaxPoint.Z).TransformBy(xf));
                return Extents3d.Of(pts);
            }
        }

        public override void TransformBy(Matrix3d transform)
        {
            Rotation = RotatedAngle(Rotation, transform);
            Position = Position.TransformBy(transform);
        }

        public override void WriteJson(JsonObject data)
        {
            base.WriteJson(data);
            data["position"] = J.P(Position);
            data["rotation"] = Rotation;
            data["block"] = J.Id(BlockTableRecord);
        }

        public override void ReadJson(JsonObject data)
        {
            base.ReadJson(data);
            Position = J.P(data["position"]);
            Rotation = J.D(data, "rotation");
            BlockTableRecord = J.Id(data["block"]);
        }
    }
}
