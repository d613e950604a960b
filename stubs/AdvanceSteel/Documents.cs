// Stand-in for the Advance Steel document, hole, camera and equal-parts services (DocumentManagement, Contours, ConstructionHelper, Services), written from the plug-in's calls.
using Autodesk.AdvanceSteel.CADAccess;
using Autodesk.AdvanceSteel.CADLink.Database;
using Autodesk.AdvanceSteel.Geometry;

namespace Autodesk.AdvanceSteel.DocumentManagement
{
    /// <summary>The Advance Steel side of the active AutoCAD drawing.</summary>
    public class AsDocument
    {
        internal AsDocument(AutoCAD.DatabaseServices.Database acadDatabase) { AcadDatabase = acadDatabase; CurrentDatabase = new Database(); }
        internal AutoCAD.DatabaseServices.Database AcadDatabase { get; }
        internal bool Locked { get; set; }

        public Database CurrentDatabase { get; }
        public object registerDatabase(Database db) => db;
        public void deregisterDatabase(object db) { }
    }

    public static class DocumentManager
    {
        static readonly List<AsDocument> Docs = new();

        public static AsDocument GetCurrentDocument()
        {
            var db = AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Database;
            var doc = Docs.FirstOrDefault(d => ReferenceEquals(d.AcadDatabase, db));
            if (doc == null) Docs.Add(doc = new AsDocument(db));
            return doc;
        }

        /// <summary>True when this call entered document mode (false when it was already locked).</summary>
        public static bool LockCurrentDocument()
        {
            var doc = GetCurrentDocument();
            if (doc.Locked) return false;
            return doc.Locked = true;
        }

        public static void UnlockCurrentDocument() => GetCurrentDocument().Locked = false;
    }

    /// <summary>A scope for reading and writing the current document's objects; edits apply at once.</summary>
    public class DocumentAccess : IDisposable
    {
        public DocumentAccess(object document) { }
        public void Commit() { }
        public void Dispose() { }
    }

    /// <summary>A side database (template drawings). Drawings in DWG form cannot be read by the stand-in.</summary>
    public class Database : IDisposable
    {
        internal Database() { }
        public static Database CreateDatabase(bool buildDefaultDrawing, bool noDocument) => new();

        public void Open(string path)
        {
            if (!File.Exists(path)) throw new FileNotFoundException("Drawing not found.", path);
            throw new InvalidDataException($"'{path}' is a DWG drawing; the stand-in reads no DWG.");
        }

        public void ReleaseDatabase() { }
        public void Dispose() { }
    }
}

namespace Autodesk.AdvanceSteel.Contours
{
    public class Hole
    {
        public enum eHoleType { kNormal, kRoundHole, kSlottedHole, kLongHole }

        protected Hole() { }
        public Hole(double diameter) { Diameter = diameter; HoleDiameter = diameter; }

        public double Diameter { get; set; }
        public double HoleDiameter { get; set; }
        public double HoleTolerance { get; set; }
        public eHoleType HoleType { get; set; } = eHoleType.kRoundHole;
        public bool HoleUsedForNumbering { get; set; } = true;
        public int ChangedByUser { get; set; }
        public double SlotLength { get; set; }
        public double SunkDepth { get; set; }
        public double HeadDiameter { get; set; }
        public int Tapping { get; set; }
    }

    public class ExtendedHole : Hole
    {
        protected ExtendedHole() { }
    }
}

namespace Autodesk.AdvanceSteel.ConstructionHelper
{
    /// <summary>A view camera placed in the model (its coordinate system and drawing settings).</summary>
    public class Camera : FilerObject
    {
        public Camera() { }
        public Camera(Matrix3d cs) => CS = cs;
        public Matrix3d CS { get; set; } = new();
        public string CameraType { get; set; } = "";
        public string Description { get; set; } = "";
        public int DetailStyle { get; set; }
        public int DetailStyleLocation { get; set; }
        public double Scale { get; set; } = 1;
        public override Point3d GetCenterPoint() { CS.GetCoordSystem(out var o, out _, out _, out _); return o; }
        internal override string Describe() => $"Camera {Description}";
    }
}

namespace Autodesk.AdvanceSteel.Services
{
    public static class EqualParts
    {
        public enum eEqualPartsDetectionMode { kHandleForAssemblies }

        /// <summary>The stand-in keeps no equal-part detection results, so there is nothing to clear; it checks that each part is in the drawing.</summary>
        public static void ResetEqualPartsDetection(object database, IEnumerable<ObjectId> ids, eEqualPartsDetectionMode mode)
        {
            foreach (var id in ids)
                if (DatabaseManager.Open(id) == null) throw new ArgumentException($"Object {id} is not in the drawing.");
        }
    }
}

// Namespaces the plug-in imports without using a type from them.
namespace Autodesk.AdvanceSteel.Base { internal static class NamespacePlaceholder { } }
namespace Autodesk.AdvanceSteel.Connection { internal static class NamespacePlaceholder { } }
namespace Autodesk.AdvanceSteel.DatabaseServices { internal static class NamespacePlaceholder { } }
namespace Autodesk.AdvanceSteel.DotNetRoots.Units { internal static class NamespacePlaceholder { } }
