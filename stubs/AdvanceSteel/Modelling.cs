// Stand-in for the Advance Steel model objects (Autodesk.AdvanceSteel.Modelling), written from the plug-in's calls; beams, plates, bolts, welds, features and joints kept in memory.
using Autodesk.AdvanceSteel.CADAccess;
using Autodesk.AdvanceSteel.CADLink.Database;
using Autodesk.AdvanceSteel.ConstructionTypes;
using Autodesk.AdvanceSteel.Contours;
using Autodesk.AdvanceSteel.Geometry;
using Autodesk.AdvanceSteel.Modeler;
using Autodesk.AdvanceSteel.Profiles;

namespace Autodesk.AdvanceSteel.Modelling
{
    public class Beam : AtomicElement
    {
        public enum eEnd { kStart, kEnd, kEndStart, kEndEnd, kEndBegin }
        public enum eRefAxis { kSysSys, kMidMid, kMidSys, kUpperSys, kLowerLeft, kCenter, kContourCenter, kPolyCenter, kRefCenter, eCL_Y, eCL_ZAX }

        internal static bool IsStartEnd(eEnd end) => end is eEnd.kStart or eEnd.kEndStart or eEnd.kEndBegin;

        protected Beam() { }

        internal Point3d Start { get; set; } = new(0, 0, 0);
        internal Point3d End { get; set; } = new(1000, 0, 0);
        internal Vector3d Orientation { get; set; } = Vector3d.kZAxis;
        internal string SectionType { get; set; } = "";
        internal string SectionName { get; set; } = "";

        public Point3d GetPointAtStart() => new(Start.x, Start.y, Start.z);
        public Point3d GetPointAtEnd() => new(End.x, End.y, End.z);

        public double Angle { get; set; }
        public eRefAxis RefAxis { get; set; } = eRefAxis.kSysSys;
        public Vector2d Offsets { get; set; } = new(0, 0);
        public bool IsCrossSectionMirrored { get; set; }
        public void SetCrossSectionMirrored(bool mirrored, bool keepPosition = false) => IsCrossSectionMirrored = mirrored;

        /// <summary>"type#@§@#name"; setting it binds the section through the profile table (throws when the table has no such section).</summary>
        [NotSaved] public string ProfName
        {
            get => ProfilesManager.Compose(SectionType, SectionName);
            set
            {
                var s = ProfilesManager.Resolve(value) ?? throw new ArgumentException($"Unknown profile '{value}'.");
                SectionType = s.TypeName;
                SectionName = s.Name;
            }
        }

        public string ProfSectionType => SectionType;
        public string ProfSectionName => SectionName;

        /// <summary>0 when the section exists in the profile table, 1 otherwise (the profile stays unchanged).</summary>
        public int ChangeProfile(string sectionType, string sectionName)
        {
            var s = ProfilesManager.Resolve(ProfilesManager.Compose(sectionType, sectionName));
            if (s == null) return 1;
            SectionType = s.TypeName;
            SectionName = s.Name;
            return 0;
        }

        public ProfileType? GetProfType() => ProfilesManager.Resolve(ProfName) is { } s ? new ProfileType(s) : null;

        /// <summary>Start to end, centre line.</summary>
        public double SystemLength => Start.DistanceTo(End);

        /// <summary>Cut length: system length less the shortenings on the beam.</summary>
        public double Length => Math.Max(0, SystemLength - FeatureIds.Select(Get<BeamShortening>).Sum(s => s?.InsLength ?? 0));

        public double GetLength() => Length;

        internal override double VolumeMm3 => (ProfilesManager.Resolve(ProfName)?.AreaMm2 ?? 0) * Length;

        /// <summary>X along the axis, Z the section's up (the orientation, square to the axis), turned by Angle about X.</summary>
        public Matrix3d GetCSAtPoint(Point3d point)
        {
            Matrix3d.FromXAndHint(new Point3d(0, 0, 0), End.Subtract(Start), Orientation).GetCoordSystem(out _, out var x, out var up, out _);
            var y = up.CrossProduct(x);
            double c = Math.Cos(Angle), s = Math.Sin(Angle);
            var y2 = y.Multiply(c).Add(up.Multiply(s));
            var z2 = x.CrossProduct(y2);
            var origin = Start.Add(x.Multiply(x.DotProduct(point.Subtract(Start))));
            return new Matrix3d(origin, x, y2, z2);
        }

        /// <summary>The section outline swept from start to end, less the shortenings at each end.</summary>
        internal override void BuildBody(ModelerBody body)
        {
            if (ProfilesManager.Resolve(ProfName) is not { } s || SystemLength < 1e-6) return;
            GetCSAtPoint(Start).GetCoordSystem(out _, out var x, out var y, out var z);
            var cuts = FeatureIds.Select(Get<BeamShortening>).Where(f => f != null).ToList();
            double z0 = cuts.Where(f => IsStartEnd(f!.End)).Sum(f => f!.InsLength);
            double z1 = SystemLength - cuts.Where(f => !IsStartEnd(f!.End)).Sum(f => f!.InsLength);
            var (outer, holes) = ModelerBody.Outline(s);
            body.Prism(new Matrix3d(Start, y, z, x), outer, holes, z0, Math.Max(z0, z1));
        }

        internal Point3d Mid => new((Start.x + End.x) / 2, (Start.y + End.y) / 2, (Start.z + End.z) / 2);
        public Matrix3d SysCSMid => GetCSAtPoint(Mid);
        public Matrix3d PhysCSMid => GetCSAtPoint(Mid);
        public override Point3d GetCenterPoint() => Mid;
        internal override string Describe() => $"{GetType().Name} {SectionName}";
    }

    public class StraightBeam : Beam
    {
        StraightBeam() { }

        /// <summary>A beam from start to end; the profile is stored as given and bound later by ProfName/ChangeProfile.</summary>
        public StraightBeam(string profName, Point3d start, Point3d end, Vector3d orientation)
        {
            Start = new(start.x, start.y, start.z);
            End = new(end.x, end.y, end.z);
            Orientation = orientation;
            var s = ProfilesManager.Resolve(profName);
            if (s != null) { SectionType = s.TypeName; SectionName = s.Name; }
            else { ProfilesManager.Split(profName, out var type, out var name); SectionType = type; SectionName = name; }
        }
    }

    public class PlateBase : AtomicElement
    {
        protected PlateBase() { }
    }

    /// <summary>A flat plate: a contour in the plane of its coordinate system, and a thickness.</summary>
    public class Plate : PlateBase
    {
        Plate() { }

        /// <summary>Contour from world points (projected into the plane).</summary>
        public Plate(Plane plane, Point3d[] vertices)
        {
            CS = plane.CS;
            Contour = vertices.Select(v => { var l = CS.ToLocal(v); return new Point3d(l.x, l.y, 0); }).ToArray();
        }

        /// <summary>A rectangle of length (along the plane's first direction) by width, centred on the point.</summary>
        public Plate(Plane plane, Point3d center, double length, double width)
        {
            plane.CS.GetCoordSystem(out _, out var x, out var y, out var z);
            CS = new Matrix3d(center, x, y, z);
            double a = length / 2, b = width / 2;
            Contour = new[] { new Point3d(-a, -b, 0), new Point3d(a, -b, 0), new Point3d(a, b, 0), new Point3d(-a, b, 0) };
        }

        public Matrix3d CS { get; internal set; } = new();
        internal Point3d[] Contour { get; set; } = Array.Empty<Point3d>();
        public double Thickness { get; set; } = 10;
        public double Portioning { get; set; }

        /// <summary>Contour corners in world coordinates.</summary>
        public Point3d[] Vertices => Contour.Select(CS.Transform).ToArray();

        public double Length => Contour.Length == 0 ? 0 : Contour.Max(p => p.x) - Contour.Min(p => p.x);
        public double Width => Contour.Length == 0 ? 0 : Contour.Max(p => p.y) - Contour.Min(p => p.y);

        internal double AreaMm2
        {
            get
            {
                double a = 0;
                for (int i = 0; i < Contour.Length; i++)
                {
                    var p = Contour[i]; var q = Contour[(i + 1) % Contour.Length];
                    a += p.x * q.y - q.x * p.y;
                }
                return Math.Abs(a) / 2;
            }
        }

        internal override double VolumeMm3 => AreaMm2 * Thickness;

        /// <summary>The contour extruded by the thickness along the normal (Portioning = share below the plane).</summary>
        internal override void BuildBody(ModelerBody body)
            => body.Prism(CS, Contour.Select(p => (p.x, p.y)).ToList(), Array.Empty<IReadOnlyList<(double, double)>>(), -Portioning * Thickness, (1 - Portioning) * Thickness);

        public Point3d CenterPoint => Contour.Length == 0 ? CS.Transform(new Point3d(0, 0, 0))
            : CS.Transform(new Point3d(Contour.Average(p => p.x), Contour.Average(p => p.y), 0));
        public override Point3d GetCenterPoint() => CenterPoint;

        /// <summary>The contour corner within 1 mm of the point (measured in the plate's plane).</summary>
        public bool GetVertexNear(Point3d point, out int index)
        {
            var l = CS.ToLocal(point);
            for (index = 0; index < Contour.Length; index++)
                if (Math.Abs(Contour[index].x - l.x) <= 1.0 && Math.Abs(Contour[index].y - l.y) <= 1.0)
                    return true;
            index = -1;
            return false;
        }

        internal override string Describe() => $"Plate {Length:0.#}x{Width:0.#}x{Thickness:0.#}";
    }

    public class SpecialPart : AtomicElement
    {
        SpecialPart() { }
        public SpecialPart(Matrix3d cs) => CS = cs;
        public Matrix3d CS { get; internal set; } = new();
        public string BlockName { get; set; } = "";
        internal double BlockScale { get; set; } = 1;
        /// <summary>The part shows a block of the active drawing; a name the drawing does not define is refused.</summary>
        public void SetBlock(string blockName, double scale)
        {
            var db = AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Database;
            if (db != null)
            {
                using var tr = db.TransactionManager.StartTransaction();
                var bt = (AutoCAD.DatabaseServices.BlockTable)tr.GetObject(db.BlockTableId, AutoCAD.DatabaseServices.OpenMode.ForRead);
                if (!bt.Has(blockName ?? ""))
                    throw new System.InvalidOperationException($"Block '{blockName}' is not defined in the drawing.");
                tr.Commit();
            }
            BlockName = blockName ?? "";
            BlockScale = scale;
        }
        public override Point3d GetCenterPoint() { CS.GetCoordSystem(out var o, out _, out _, out _); return o; }
        internal override string Describe() => $"SpecialPart {BlockName}";
    }

    /// <summary>A bolt pattern: bolt data, one hole definition per connected part, and a hole feature on each part it connects.</summary>
    public class BoltPattern : Connector
    {
        protected BoltPattern() { }

        public string Standard { get; set; } = "";
        public string Grade { get; set; } = "";
        public string BoltAssembly { get; set; } = "";
        public double ScrewDiameter { get; set; } = 16;
        public double ScrewLength { get; set; }
        public double HoleTolerance { get; set; } = 2;
        public double BindingLengthAddition { get; set; }
        public bool IgnoreMaxGap { get; set; }
        public bool IsInverted { get; set; }
        public int ReprMode { get; set; }
        public int CompoundReprMode { get; set; }
        public int SinglePartUsedForCollisionCheck { get; set; } = 1;

        internal List<Hole> HoleDefinitions { get; set; } = new();
        [IdRef] internal List<long> HoleFeatureIds { get; set; } = new();

        public void setHoleTolerance(double tolerance, bool updateHoles)
        {
            HoleTolerance = tolerance;
            if (updateHoles) foreach (var h in HoleDefinitions) { h.HoleTolerance = tolerance; h.HoleDiameter = ScrewDiameter + tolerance; }
        }

        /// <summary>Hole definition for the i-th connected part; throws past the last one.</summary>
        public Hole GetHoleDefinition(int index) => HoleDefinitions[index];

        public void SetHoleDefinition(int index, Hole hole)
        {
            HoleDefinitions[index] = hole;
            if (index < HoleFeatureIds.Count && Get<ConnectionHoleFeature>(HoleFeatureIds[index]) is { } f) f.Hole = hole;
        }

        public void GetHoles(ref ConnectionHoleFeature[] holes)
            => holes = HoleFeatureIds.Select(Get<ConnectionHoleFeature>).Where(f => f != null).ToArray()!;

        protected override void OnConnected(AtomicElement part)
        {
            var hole = new Hole(ScrewDiameter + HoleTolerance) { HoleTolerance = HoleTolerance };
            HoleDefinitions.Add(hole);
            var feature = new ConnectionHoleFeature { Hole = hole, PatternId = Ptr, CS = HoleCS() };
            part.AddFeature(feature);
            HoleFeatureIds.Add(feature.Ptr);
        }

        internal virtual Matrix3d HoleCS() => new();

        public void UpdateDrivenConstruction() { }
        public void UpdateYourselfAsConnectionMeans() { }
        internal override string Describe() => $"{GetType().Name} M{ScrewDiameter:0}";
    }

    public class ScrewBoltPattern : BoltPattern
    {
        protected ScrewBoltPattern() { }
    }

    /// <summary>Nx by Ny bolts on a rectangle given by two corner points and its two directions.</summary>
    public class FinitRectScrewBoltPattern : ScrewBoltPattern
    {
        FinitRectScrewBoltPattern() { }

        public FinitRectScrewBoltPattern(Point3d corner1, Point3d corner2, Vector3d xDir, Vector3d yDir)
        {
            Corner1 = corner1; Corner2 = corner2; XDir = xDir.Normalize(); YDir = yDir.Normalize();
        }

        internal Point3d Corner1 { get; set; } = new(0, 0, 0);
        internal Point3d Corner2 { get; set; } = new(0, 0, 0);
        internal Vector3d XDir { get; set; } = Vector3d.kXAxis;
        internal Vector3d YDir { get; set; } = Vector3d.kYAxis;
        public int Nx { get; set; } = 1;
        public int Ny { get; set; } = 1;
        public double Dy { get; set; }
        internal double Dx => Nx > 1 ? Math.Abs(Corner2.Subtract(Corner1).DotProduct(XDir)) / (Nx - 1) : 0;
        internal Hole.eHoleType HoleType { get; set; } = Hole.eHoleType.kRoundHole;

        public void SetHoleType(Hole.eHoleType type)
        {
            HoleType = type;
            foreach (var h in HoleDefinitions) h.HoleType = type;
        }

        public override Point3d GetCenterPoint() => new((Corner1.x + Corner2.x) / 2, (Corner1.y + Corner2.y) / 2, (Corner1.z + Corner2.z) / 2);
        internal override Matrix3d HoleCS() => new(GetCenterPoint(), XDir, YDir, XDir.CrossProduct(YDir));

        /// <summary>Bolt centres: the grid centred on the rectangle, Dx derived from the corners, Dy as set.</summary>
        internal IEnumerable<Point3d> BoltPoints()
        {
            var c = GetCenterPoint();
            for (int i = 0; i < Nx; i++)
                for (int j = 0; j < Ny; j++)
                    yield return c.Add(XDir.Multiply((i - (Nx - 1) / 2.0) * Dx)).Add(YDir.Multiply((j - (Ny - 1) / 2.0) * Dy));
        }

        internal override string Describe() => $"Bolts {Nx}x{Ny} M{ScrewDiameter:0}";

        /// <summary>One square prism (side = diameter, length 3 x diameter) per bolt, along the pattern normal.</summary>
        internal override void BuildBody(ModelerBody body)
        {
            double d = ScrewDiameter;
            var square = new[] { (-d / 2, -d / 2), (d / 2, -d / 2), (d / 2, d / 2), (-d / 2, d / 2) };
            foreach (var p in BoltPoints())
                body.Prism(new Matrix3d(p, XDir, YDir, XDir.CrossProduct(YDir)), square, Array.Empty<IReadOnlyList<(double, double)>>(), -1.5 * d, 1.5 * d);
        }
    }

    // ---- features ----

    public class BeamShortening : PartFeatureBase
    {
        BeamShortening() { }
        public BeamShortening(Beam.eEnd end, double length) { End = end; InsLength = length; }
        internal Beam.eEnd End { get; set; }
        public double InsLength { get; set; }
        public double AngleOnY { get; set; }
        public double AngleOnZ { get; set; }
        public int CutStraight { get; set; }
    }

    public class BeamMultiContourNotch : PartFeatureBase
    {
        BeamMultiContourNotch() { }
        public BeamMultiContourNotch(Beam beam, Beam.eEnd end, Point3d center, Vector3d xDir, Vector3d yDir, double length, double width = 0)
        {
            OwnerId = beam.GetObjectId().AsOldId(); End = end; Center = center; XDir = xDir; YDir = yDir; XLength = length; YLength = width;
        }
        internal Beam.eEnd End { get; set; }
        internal Point3d Center { get; set; } = new(0, 0, 0);
        internal Vector3d XDir { get; set; } = Vector3d.kXAxis;
        internal Vector3d YDir { get; set; } = Vector3d.kYAxis;
        internal double XLength { get; set; }
        internal double YLength { get; set; }
        internal bool UseGap { get; set; }
        public int BoringOut { get; set; }
        public eContourTypes ContourType { get; set; } = eContourTypes.kCntStraight;
        public void SetUseGap(bool useGap) => UseGap = useGap;
    }

    /// <summary>The holes a bolt pattern (or the plug-in) puts in a part.</summary>
    public class ConnectionHoleFeature : PartFeatureBase
    {
        internal ConnectionHoleFeature() { }
        [IdRef] internal long PatternId { get; set; }
        public Matrix3d CS { get; set; } = new();
        public Hole Hole { get; set; } = new(18);
        public bool UsedForNumbering { get; set; } = true;
        public void SetHoleType(Hole.eHoleType type) => Hole.HoleType = type;
    }

    public class ConnectionHoleBeam : ConnectionHoleFeature
    {
        ConnectionHoleBeam() { }
        public ConnectionHoleBeam(Beam beam, Matrix3d cs, Beam.eEnd end) { OwnerId = beam.GetObjectId().AsOldId(); CS = cs; End = end; }
        internal Beam.eEnd End { get; set; }
        public double Depth { get; set; }
    }

    public class PlateFeatVertFillet : PartFeatureBase
    {
        PlateFeatVertFillet() { }
        public PlateFeatVertFillet(int contourIndex, short vertexIndex, double radius, eFilletTypes type)
        { ContourIndex = contourIndex; VertexIndex = vertexIndex; Radius = radius; FilletType = type; }
        internal int ContourIndex { get; set; }
        internal short VertexIndex { get; set; }
        internal double Radius { get; set; }
        internal eFilletTypes FilletType { get; set; }
    }

    // ---- welds ----

    public class WeldPattern : Connector
    {
        protected WeldPattern() { }
        internal Point3d Origin { get; set; } = new(0, 0, 0);
        public double Thickness { get; set; } = 6;
        public bool IsClosed { get; set; }
        public override Point3d GetCenterPoint() => new(Origin.x, Origin.y, Origin.z);
    }

    public class WeldPoint : WeldPattern
    {
        WeldPoint() { }
        public WeldPoint(Point3d origin, Vector3d xDir, Vector3d yDir) { Origin = origin; XDir = xDir; YDir = yDir; }
        internal Vector3d XDir { get; set; } = Vector3d.kXAxis;
        internal Vector3d YDir { get; set; } = Vector3d.kYAxis;
    }

    public class WeldLine : WeldPattern
    {
        WeldLine() { }
    }

    // ---- joints ----

    /// <summary>A joint driven by the given objects; its rule is not part of the stand-in, so it drives nothing.</summary>
    public class UserAutoConstructionObject : ConstructionElement
    {
        UserAutoConstructionObject() { }
        public UserAutoConstructionObject(string rule, List<Tuple<FilerObject, Point3d>> drivers, List<Point3d> points)
        {
            Rule = rule ?? "";
            DriverIds = drivers.Select(d => (long)d.Item1.GetObjectId().AsOldId()).ToList();
            DriverPoints = drivers.Select(d => d.Item2).Concat(points).ToList();
        }
        internal string Rule { get; set; } = "";
        [IdRef] internal List<long> DriverIds { get; set; } = new();
        internal List<Point3d> DriverPoints { get; set; } = new();
        internal bool Primary { get; set; }
        public bool AutoUpdate { get; set; }
        public void UpdateDrivenConstruction() { }
        public void upgradeToPrimary() => Primary = true;
        internal override string Describe() => $"Joint {Rule}";
    }

    /// <summary>A joint made from a template in a template drawing.</summary>
    public class UserDefinedConnectionInstance : ConstructionElement
    {
        UserDefinedConnectionInstance() { }
        public bool AllowObjectModification { get; set; }
        public bool ShouldDeleteDrivenWhenDeleteJoint { get; set; }

        /// <summary>The stand-in reads no template drawing, so no template is ever found: null.</summary>
        public static UserDefinedConnectionInstance? CreateFrom(object templateDatabase, string templateName, List<ObjectId> inputObjects) => null;
    }
}
