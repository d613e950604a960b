// Stand-in for the Advance Steel object access layer (Autodesk.AdvanceSteel.CADAccess, CADLink.Database), written from the plug-in's calls; in-memory registry over the AutoCAD stand-in.
using System.Collections;
using System.Reflection;
using System.Text.Json.Nodes;
using Autodesk.AdvanceSteel.Geometry;
using AcDb = Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.AdvanceSteel.CADLink.Database
{
    /// <summary>An Advance Steel id: the same pointer value as the AutoCAD id of the object's representation entity.</summary>
    public class ObjectId : IEquatable<ObjectId>
    {
        readonly IntPtr _ptr;
        public ObjectId() { }
        public ObjectId(IntPtr oldId) => _ptr = oldId;

        public IntPtr AsOldId() => _ptr;
        public bool IsNull() => _ptr == IntPtr.Zero;
        public string Handle => IsNull() ? "" : new AcDb.ObjectId(_ptr).Handle.ToString();

        public bool Equals(ObjectId? other) => other is not null && other._ptr == _ptr;
        public override bool Equals(object? obj) => obj is ObjectId o && Equals(o);
        public override int GetHashCode() => _ptr.GetHashCode();
        public static bool operator ==(ObjectId? a, ObjectId? b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ObjectId? a, ObjectId? b) => !(a == b);
        public override string ToString() => Handle;
    }
}

namespace Autodesk.AdvanceSteel.CADAccess
{
    using Autodesk.AdvanceSteel.CADLink.Database;

    public class FilerObject
    {
        public enum eObjectType
        {
            kUnknown, kModelObject, kBeam, kBeamObject, kFilerBeamObject, kStraightBeam,
            kPlateBase, kFilerPlateObject, kSpecialPart, kFilerSpecialObject,
            kSummAbstractBolt, kFilerPilotHolesFeature,
        }
        public enum eContourTypes { kCntStraight, kCntRound }
        public enum eFilletTypes { kStraight, kCurved }

        /// <summary>The shared id value (0 until the object is written to the drawing).</summary>
        internal IntPtr Ptr;
        internal AsRepresentation? Repr;

        string _layer = "";

        /// <summary>The layer of the object's representation entity (kept in step both ways).</summary>
        public string Layer
        {
            get => Repr?.Layer ?? _layer;
            set { _layer = value ?? ""; if (Repr != null && _layer.Length > 0) Repr.Layer = _layer; }
        }

        public void SetLayer(string layer, bool setUndo) => Layer = layer;

        public ObjectId GetObjectId() => new(Ptr);
        public string Handle => GetObjectId().Handle;
        internal bool IsErased => Ptr == IntPtr.Zero || new AcDb.ObjectId(Ptr).IsErased;

        /// <summary>Registers the object (first call) with an AutoCAD representation entity in model space of the active drawing.</summary>
        public void WriteToDb()
        {
            if (Ptr == IntPtr.Zero || Repr == null)
                Registry.Add(this);
            Repr?.Sync();
        }

        /// <summary>Erases the object's representation entity in the open transaction (an abort brings it back).</summary>
        public void DelFromDb()
        {
            if (Repr == null || Repr.IsErased) return;
            Repr.UpgradeOpen();
            Repr.Erase();
        }

        public void markChanged(bool ignored) { }

        public virtual Point3d GetCenterPoint() => new(0, 0, 0);

        /// <summary>Opens another registered object by id value (null when missing or erased).</summary>
        internal static T? Get<T>(long id) where T : FilerObject => Registry.Find((IntPtr)id) is T t && !t.IsErased ? t : null;

        internal virtual string Describe() => GetType().Name;
    }

    /// <summary>Maps the plug-in's object-type codes to classes; empty accepted list with reject-all gives nothing.</summary>
    public class ClassTypeFilter : IDisposable
    {
        bool _acceptAll = true;
        readonly List<Type> _accepted = new();
        public ClassTypeFilter(bool acceptAll) { }
        public void RejectAllFirst() { _acceptAll = false; _accepted.Clear(); }
        public void AppendAcceptedBaseClass(FilerObject.eObjectType type)
        {
            Type? t = type switch
            {
                FilerObject.eObjectType.kModelObject => typeof(ConstructionTypes.ConstructionElement),
                FilerObject.eObjectType.kBeam or FilerObject.eObjectType.kBeamObject or FilerObject.eObjectType.kFilerBeamObject => typeof(Modelling.Beam),
                FilerObject.eObjectType.kStraightBeam => typeof(Modelling.StraightBeam),
                FilerObject.eObjectType.kPlateBase or FilerObject.eObjectType.kFilerPlateObject => typeof(Modelling.PlateBase),
                FilerObject.eObjectType.kSpecialPart or FilerObject.eObjectType.kFilerSpecialObject => typeof(Modelling.SpecialPart),
                FilerObject.eObjectType.kSummAbstractBolt or FilerObject.eObjectType.kFilerPilotHolesFeature => typeof(Modelling.BoltPattern),
                _ => null,
            };
            if (t != null) _accepted.Add(t);
        }
        internal bool Accepts(FilerObject fo) => _acceptAll || _accepted.Any(t => t.IsInstanceOfType(fo));
        public void Dispose() { }
    }

    public static class DatabaseManager
    {
        public static FilerObject? Open(ObjectId id)
        {
            if (id is null || id.IsNull()) return null;
            var fo = Registry.Find(id.AsOldId());
            return fo != null && !fo.IsErased ? fo : null;
        }

        /// <summary>AutoCAD entity id (as an AS id) to the id of the object it represents; erased ones only when asked.</summary>
        public static ObjectId GetFilerObjectId(ObjectId reprId, bool isErased)
        {
            var fo = reprId is null ? null : Registry.Find(reprId.AsOldId());
            return fo != null && (isErased || !fo.IsErased) ? fo.GetObjectId() : new ObjectId();
        }

        public static ObjectId GetReprId(FilerObject fo) => fo?.GetObjectId() ?? new ObjectId();

        public static void GetModelObjectIds(ref ObjectId[] ids) => ids = Registry.Live().Select(f => f.GetObjectId()).ToArray();

        public static void GetModelObjectIds(ref ObjectId[] ids, ClassTypeFilter filter)
            => ids = Registry.Live().Where(filter.Accepts).Select(f => f.GetObjectId()).ToArray();
    }

    /// <summary>A scope only: edits are applied at once, so Abort does not roll back.</summary>
    public class Transaction : IDisposable
    {
        public void Commit() { }
        public void Abort() { }
        public void Dispose() { }
    }

    public static class TransactionManager
    {
        public static Transaction StartTransaction() => new();
    }

    /// <summary>Process-wide table id value -> Advance Steel object; the objects of the active drawing are its model.</summary>
    internal static class Registry
    {
        static readonly Dictionary<IntPtr, FilerObject> Objects = new();

        internal static FilerObject? Find(IntPtr ptr) => Objects.TryGetValue(ptr, out var fo) ? fo : null;

        internal static void Add(FilerObject fo)
        {
            var db = AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Database;
            var rep = new AsRepresentation(fo);
            AcDb.ObjectId id = db.AddToModelSpace(rep);
            Attach(fo, rep, id.OldIdPtr);
        }

        internal static void Attach(FilerObject fo, AsRepresentation rep, IntPtr ptr)
        {
            fo.Ptr = ptr;
            fo.Repr = rep;
            rep.Filer = fo;
            Objects[ptr] = fo;
        }

        /// <summary>Live (not erased) objects of the active drawing, in creation order.</summary>
        internal static IEnumerable<FilerObject> Live()
        {
            var db = AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Database;
            return Objects.Values
                .Where(f => !f.IsErased && (db == null || ReferenceEquals(new AcDb.ObjectId(f.Ptr).Database, db)))
                .OrderBy(f => (long)f.Ptr)
                .ToList();
        }
    }

    /// <summary>The AutoCAD entity that stands for an Advance Steel object in the drawing; it saves and restores the object with the drawing.</summary>
    public class AsRepresentation : AcDb.Entity
    {
        internal FilerObject? Filer;

        protected AsRepresentation() { }
        internal AsRepresentation(FilerObject fo) { Filer = fo; Sync(); }

        /// <summary>The object this entity stands for.</summary>
        public FilerObject? AdvanceSteelObject => Filer;

        internal void Sync()
        {
            if (Filer != null && Filer.Repr == null && !string.IsNullOrWhiteSpace(Filer.Layer)) Layer = Filer.Layer;
        }

        /// <summary>Box of the part's body, or of its centre point for bodiless objects (welds, cameras...); none for features and joints.</summary>
        public override AcDb.Extents3d GeometricExtents
        {
            get
            {
                var pts = new List<Point3d>();
                if (Filer is ConstructionTypes.AtomicElement ae)
                {
                    ae.GetModeler(Modeler.BodyContext.eBodyContext.kNormal).getBrepInfo(out var v, out _);
                    pts.AddRange(v);
                }
                if (pts.Count == 0 && Filer is not (ConstructionTypes.PartFeatureBase or null) && Filer.GetType().GetMethod(nameof(FilerObject.GetCenterPoint))!.DeclaringType != typeof(FilerObject))
                    pts.Add(Filer.GetCenterPoint());
                if (pts.Count == 0) return base.GeometricExtents;
                return new AcDb.Extents3d(
                    new AutoCAD.Geometry.Point3d(pts.Min(p => p.x), pts.Min(p => p.y), pts.Min(p => p.z)),
                    new AutoCAD.Geometry.Point3d(pts.Max(p => p.x), pts.Max(p => p.y), pts.Max(p => p.z)));
            }
        }

        public override string ToString() => Filer?.Describe() ?? "Advance Steel object";

        /// <summary>Erasing a part erases the features on it too.</summary>
        public override void Erase(bool erasing)
        {
            base.Erase(erasing);
            if (Filer is ConstructionTypes.AtomicElement part)
                foreach (var id in part.FeatureIds)
                    if (Registry.Find((IntPtr)id) is ConstructionTypes.PartFeatureBase { Repr: { } r } && r.IsErased != erasing)
                        r.Erase(erasing);
        }

        public override void WriteJson(JsonObject data)
        {
            base.WriteJson(data);
            if (Filer == null) return;
            data["asType"] = Filer.GetType().FullName;
            data["as"] = Persist.Save(Filer);
        }

        public override void ReadJson(JsonObject data)
        {
            base.ReadJson(data);
            var type = typeof(AsRepresentation).Assembly.GetType((string?)data["asType"] ?? "");
            if (type == null) return;
            var fo = (FilerObject)Activator.CreateInstance(type, nonPublic: true)!;
            if (data["as"] is JsonObject props) Persist.Load(fo, props);
            Registry.Attach(fo, this, ObjectId.OldIdPtr);
        }
    }

    /// <summary>Saves an object's settable properties (public or not) to JSON and back.</summary>
    internal static class Persist
    {
        const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

        static IEnumerable<PropertyInfo> Props(Type t) => t.GetProperties(All)
            .Where(p => p.GetIndexParameters().Length == 0 && p.GetGetMethod(true) != null && p.GetSetMethod(true) != null
                        && !p.IsDefined(typeof(NotSavedAttribute)));

        internal static JsonObject Save(object o)
        {
            var j = new JsonObject();
            foreach (var p in Props(o.GetType()))
            {
                var v = p.GetValue(o);
                var n = !p.IsDefined(typeof(IdRefAttribute)) ? ToNode(v)
                    : v is long id ? Hex(id) : v is List<long> ids ? new JsonArray(ids.Select(i => (JsonNode?)Hex(i)).ToArray()) : null;
                if (n != null) j[p.Name] = n;
            }
            return j;
        }

        internal static void Load(object o, JsonObject j)
        {
            foreach (var p in Props(o.GetType()))
            {
                if (!j.TryGetPropertyValue(p.Name, out var n) || n == null) continue;
                try
                {
                    if (!p.IsDefined(typeof(IdRefAttribute))) p.SetValue(o, FromNode(n, p.PropertyType));
                    else if (n is JsonArray a) p.SetValue(o, a.Select(x => Resolve((string?)x)).ToList());
                    else p.SetValue(o, Resolve((string?)n));
                }
                catch { }
            }
        }

        static JsonNode Hex(long id) => JsonValue.Create(id.ToString("X"));

        /// <summary>The id a saved handle has in the drawing being read (the AutoCAD stand-in may renumber).</summary>
        static long Resolve(string? hex) => string.IsNullOrEmpty(hex) ? 0 : AcDb.Database.ResolveSavedId(hex).OldIdPtr;

        static JsonNode? ToNode(object? v) => v switch
        {
            null => null,
            string s => JsonValue.Create(s),
            bool b => JsonValue.Create(b),
            Enum e => JsonValue.Create(e.ToString()),
            double or float or int or short or long or byte => JsonValue.Create(Convert.ToDouble(v)),
            Point3d p => p.ToJson(),
            Vector3d v3 => v3.ToJson(),
            Vector2d v2 => new JsonArray(v2.x, v2.y),
            Matrix3d m => m.ToJson(),
            IEnumerable list => new JsonArray(list.Cast<object?>().Select(ToNode).ToArray()),
            _ => Save(v),
        };

        static object? FromNode(JsonNode n, Type t)
        {
            if (t == typeof(string)) return (string?)n;
            if (t == typeof(bool)) return (bool)n;
            if (t.IsEnum) return Enum.Parse(t, (string)n!);
            if (t == typeof(double) || t == typeof(float) || t == typeof(int) || t == typeof(short) || t == typeof(long) || t == typeof(byte))
                return Convert.ChangeType((double)n, t);
            if (t == typeof(Point3d)) return Point3d.FromJson(n);
            if (t == typeof(Vector3d)) return Vector3d.FromJson(n);
            if (t == typeof(Vector2d)) return n is JsonArray a ? new Vector2d((double)a[0]!, (double)a[1]!) : new Vector2d();
            if (t == typeof(Matrix3d)) return Matrix3d.FromJson(n);
            if (t.IsArray && n is JsonArray arr)
            {
                var et = t.GetElementType()!;
                var result = Array.CreateInstance(et, arr.Count);
                for (int i = 0; i < arr.Count; i++) result.SetValue(arr[i] == null ? null : FromNode(arr[i]!, et), i);
                return result;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>) && n is JsonArray la)
            {
                var et = t.GetGenericArguments()[0];
                var list = (IList)Activator.CreateInstance(t)!;
                foreach (var item in la) list.Add(item == null ? null : FromNode(item, et));
                return list;
            }
            if (n is JsonObject jo)
            {
                var o = Activator.CreateInstance(t, nonPublic: true)!;
                Load(o, jo);
                return o;
            }
            return null;
        }
    }

    [AttributeUsage(AttributeTargets.Property)]
    internal sealed class NotSavedAttribute : Attribute { }

    /// <summary>A property holding object ids (long or List of long), saved as handles.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    internal sealed class IdRefAttribute : Attribute { }
}
