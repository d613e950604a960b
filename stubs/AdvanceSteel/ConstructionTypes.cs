// Stand-in for the Advance Steel part base classes (Autodesk.AdvanceSteel.ConstructionTypes), written from the plug-in's calls; numbering marks, flags, features and connections kept in memory.
using Autodesk.AdvanceSteel.CADAccess;
using Autodesk.AdvanceSteel.CADLink.Database;
using Autodesk.AdvanceSteel.Geometry;
using Autodesk.AdvanceSteel.Modeler;

namespace Autodesk.AdvanceSteel.ConstructionTypes
{
    public class ConstructionElement : FilerObject
    {
        public string Role { get; set; } = "";
    }

    /// <summary>A part: its numbering data, the features on it and the connections (bolts, welds) that join it to other parts.</summary>
    public class AtomicElement : ConstructionElement
    {
        public enum eAssemblyLocation { kInShop, kOnSite, kSiteDrill, kParentAssembly }

        internal const double SteelDensityKgPerMm3 = 7850e-9;

        public string Material { get; set; } = "";
        public string MaterialDescription { get; set; } = "";
        public string Coating { get; set; } = "";
        public string ItemNumber { get; set; } = "";
        public int ItemNumberUsedForNumbering { get; set; }
        public int RoleUsedForNumbering { get; set; } = 1;
        public int HolesUsedForNumbering { get; set; } = 1;

        public string SinglePartPrefix { get; set; } = "";
        public string SinglePartNumber { get; set; } = "";
        public string SinglePartPositionNumber { get; set; } = "";
        public int SinglePartUsedForNumbering { get; set; } = 1;
        public int SinglePartUsedForBOM { get; set; } = 1;
        public string MainPartPrefix { get; set; } = "";
        public string MainPartNumber { get; set; } = "";
        public string MainPartPositionNumber { get; set; } = "";
        public int MainPartUsedForNumbering { get; set; } = 1;
        public int MainPartUsedForBOM { get; set; } = 1;
        public string PreliminaryPartPrefix { get; set; } = "";
        public string PreliminaryPartNumber { get; set; } = "";
        public string PreliminaryPartPositionNumber { get; set; } = "";
        public int PreliminaryPartUsedForNumbering { get; set; }
        public string Assembly { get; set; } = "";
        public int AssemblyUsedForNumbering { get; set; } = 1;

        /// <summary>Prefix followed by the position number (or the number); empty while neither number is set.</summary>
        public string SinglePartMark => Mark(SinglePartPrefix, SinglePartPositionNumber, SinglePartNumber);
        public string MainPartMark => Mark(MainPartPrefix, MainPartPositionNumber, MainPartNumber);
        public string PreliminaryPartMark => Mark(PreliminaryPartPrefix, PreliminaryPartPositionNumber, PreliminaryPartNumber);
        public string AssemblyMark => MainPartMark.Length > 0 ? MainPartMark : Assembly ?? "";

        static string Mark(string prefix, string position, string number)
        {
            string n = !string.IsNullOrWhiteSpace(position) ? position.Trim() : (number ?? "").Trim();
            return n.Length == 0 ? "" : (prefix ?? "").Trim() + n;
        }

        /// <summary>User attribute slots 0..10 (the plug-in uses 0..9 and 10), with their numbering flags.</summary>
        internal string[] UserAttributes { get; set; } = new string[11];
        internal int[] UserAttributesForNumbering { get; set; } = new int[11];
        public string GetUserAttribute(int index) => UserAttributes[index] ?? "";
        public void SetUserAttribute(int index, string value) => UserAttributes[index] = value ?? "";
        public int GetUserAttributeUsedForNumbering(int index) => UserAttributesForNumbering[index];
        public void SetUserAttributeUsedForNumbering(int index, int value) => UserAttributesForNumbering[index] = value;

        /// <summary>Volume of steel in mm3 (section or contour times length or thickness).</summary>
        internal virtual double VolumeMm3 => 0;

        /// <summary>Weight in kg from the geometry and steel density 7850 kg/m3.</summary>
        public virtual double Weight => Math.Round(VolumeMm3 * SteelDensityKgPerMm3, 3);

        // ---- features ----
        [IdRef] internal List<long> FeatureIds { get; set; } = new();

        /// <summary>Puts the feature on this part and writes it to the drawing.</summary>
        public void AddFeature(ConstructionElement feature)
        {
            if (feature is PartFeatureBase pf) pf.OwnerId = Ptr;
            if (feature.GetObjectId().IsNull()) feature.WriteToDb();
            long id = feature.GetObjectId().AsOldId();
            if (!FeatureIds.Contains(id)) FeatureIds.Add(id);
        }

        public ObjectId[] GetFeatures(bool disableDependency)
            => FeatureIds.Where(id => Get<FilerObject>(id) != null).Select(id => new ObjectId((IntPtr)id)).ToArray();

        // ---- connections (bolt patterns and welds that join this part) ----
        [IdRef] internal List<long> ConnectorIds { get; set; } = new();

        /// <summary>For a part: the bolts/welds joining it at that location; for a bolt or weld: the parts it joins.</summary>
        public virtual void GetConnectedObjects(out ObjectId[] ids, eAssemblyLocation location)
            => ids = ConnectorIds.Select(Get<Connector>).Where(c => c != null && c.AssemblyLocation == location)
                .Select(c => c!.GetObjectId()).ToArray();

        /// <summary>Parts joined to this one in the shop, directly or through other parts.</summary>
        internal List<AtomicElement> ShopAssembly()
        {
            var seen = new List<AtomicElement> { this };
            for (int i = 0; i < seen.Count; i++)
                foreach (var c in seen[i].ConnectorIds.Select(Get<Connector>))
                    if (c != null && c.AssemblyLocation == eAssemblyLocation.kInShop)
                        foreach (var p in c.PartIds.Select(Get<AtomicElement>))
                            if (p != null && !seen.Contains(p)) seen.Add(p);
            return seen;
        }

        /// <summary>Set by the user (-1: not set, 0: attached, 1: main).</summary>
        internal int MainPartSetting { get; set; } = -1;

        /// <summary>As set; otherwise the main part of a shop assembly is its heaviest part (first written on a tie).</summary>
        [NotSaved]
        public bool IsMainPart
        {
            get => this is not Connector && (MainPartSetting >= 0 ? MainPartSetting == 1 : ReferenceEquals(MainOf(ShopAssembly()), this));
            set => MainPartSetting = value ? 1 : 0;
        }

        public bool IsAttachedPart => this is not Connector && !IsMainPart;

        static AtomicElement MainOf(List<AtomicElement> parts)
            => parts.OrderByDescending(p => Math.Round(p.Weight, 3)).ThenBy(p => (long)p.Ptr).First();

        /// <summary>The part's body as a faceted solid (empty for kinds that have none).</summary>
        public ModelerBody GetModeler(BodyContext.eBodyContext context)
        {
            var body = new ModelerBody();
            BuildBody(body);
            return body;
        }

        internal virtual void BuildBody(ModelerBody body) { }

        /// <summary>Live parts of the same kind with the same single part mark (1 while unnumbered).</summary>
        public int GetQuantityInModel()
        {
            if (SinglePartMark.Length == 0) return 1;
            return Registry.Live().OfType<AtomicElement>().Count(a => a.GetType() == GetType() && a.SinglePartMark == SinglePartMark);
        }
    }

    /// <summary>A bolt pattern or weld: records the parts it joins, and itself on each of them.</summary>
    public abstract class Connector : AtomicElement
    {
        public eAssemblyLocation AssemblyLocation { get; set; } = eAssemblyLocation.kInShop;
        [IdRef] internal List<long> PartIds { get; set; } = new();

        public virtual void Connect(FilerObject[] parts, eAssemblyLocation location)
        {
            AssemblyLocation = location;
            if (GetObjectId().IsNull()) WriteToDb();
            foreach (var p in parts.OfType<AtomicElement>())
            {
                if (p.GetObjectId().IsNull()) p.WriteToDb();
                long pid = p.Ptr;
                if (!PartIds.Contains(pid)) PartIds.Add(pid);
                if (!p.ConnectorIds.Contains(Ptr)) p.ConnectorIds.Add(Ptr);
                OnConnected(p);
            }
        }

        protected virtual void OnConnected(AtomicElement part) { }

        public override void GetConnectedObjects(out ObjectId[] ids, eAssemblyLocation location)
            => ids = AssemblyLocation != location ? Array.Empty<ObjectId>()
                : PartIds.Select(Get<AtomicElement>).Where(p => p != null).Select(p => p!.GetObjectId()).ToArray();
    }

    /// <summary>A feature on a part (shortening, notch, hole, fillet...); knows its part.</summary>
    public abstract class PartFeatureBase : ConstructionElement
    {
        [IdRef] internal long OwnerId { get; set; }
    }
}
