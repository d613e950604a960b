/*
 * Holds parts read from an Advance Steel model and groups them into rows for the model browser
 * grid. Each row keeps its original mark, section and role values alongside editable copies, and
 * derives its quantity, exclusion state, dirty flags and filter input from its parts and those two
 * sets of values.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.AdvanceSteel.CADLink.Database;
using Autodesk.AutoCAD.DatabaseServices;

namespace NorbeZa.AdvanceSteel;

public sealed class ModelBrowserPart
{
    public string Handle { get; init; } = "";
    public Autodesk.AdvanceSteel.CADLink.Database.ObjectId FilerId { get; init; }
    public bool IsBeam { get; init; }
    public double LengthMm { get; init; }
    public double WeightKg { get; init; }
    public string Role { get; init; } = "";
    public string Section { get; init; } = "";
    public string Material { get; init; } = "";
    public string Coating { get; init; } = "";
    public string SingleMark { get; init; } = "";
    public string AssemblyMark { get; init; } = "";
    public string PreliminaryMark { get; init; } = "";
    public AsNumberingMode NumberingMode { get; init; }
    public string Category { get; init; } = "";
    public bool IsMainPart { get; init; }
    public bool IsAttachedPart { get; init; }
    /// <summary>
    /// A bolt-only row sums this value, and any value of zero or less counts as one part.
    /// </summary>
    public int NativeQuantity { get; init; }
    public string EqualKey { get; init; } = "";
    public string LocationIdentity { get; init; } = "";
    public Autodesk.AutoCAD.DatabaseServices.ObjectId AcadEntityId { get; init; }
    public bool ExcludedFromFabrication { get; init; }
}

public sealed class ModelBrowserRow : IModelBrowserGridItem
{
    public string RowKey { get; init; } = "";
    public List<ModelBrowserPart> Parts { get; init; } = new();
    public string SingleMark { get; set; } = "";
    public string AssemblyMark { get; set; } = "";
    public string PreliminaryMark { get; set; } = "";
    public string Section { get; set; } = "";
    public string Role { get; set; } = "";
    public string Material { get; init; } = "";
    public string Coating { get; init; } = "";
    public double LengthMm { get; init; }
    public double WeightKg { get; set; }
    public int Quantity
    {
        get
        {
            // An excluded row reports zero, even when it has parts.
            if (ExcludedFromFabrication)
                return 0;
            // A row whose parts are all bolts sums their native quantities. For example, bolt
            // parts with 4, 0 and 2 give 4 + 1 + 2 = 7. Any other row counts its parts, so an
            // empty row gives 0.
            if (Parts.Count > 0 && Parts.All(p => string.Equals(p.Category, "Bolt", System.StringComparison.OrdinalIgnoreCase)))
                return Parts.Sum(p => p.NativeQuantity > 0 ? p.NativeQuantity : 1);
            return Parts.Count;
        }
    }
    /// <summary>
    /// An empty row is never excluded. One included part is enough to keep the whole row included.
    /// </summary>
    public bool ExcludedFromFabrication => Parts.Count > 0 && Parts.All(p => p.ExcludedFromFabrication);
    public bool CanEditSection => Parts.Any(p => p.IsBeam);
    public string RoleDisplay => ExcludedFromFabrication ? "Existing — Excluded" : ModelBrowserRoleCatalog.DisplayFor(EditRole);

    public string EditSingleMark { get; set; } = "";
    public string EditAssemblyMark { get; set; } = "";
    public string EditPreliminaryMark { get; set; } = "";
    public string EditSection { get; set; } = "";
    public string EditRole { get; set; } = "";

    /// <summary>
    /// Marks are compared case-sensitively, so changing only the letter case still counts as an
    /// edit.
    /// </summary>
    public bool IsMarkDirty =>
        !string.Equals(EditSingleMark, SingleMark, System.StringComparison.Ordinal)
        || !string.Equals(EditAssemblyMark, AssemblyMark, System.StringComparison.Ordinal)
        || !string.Equals(EditPreliminaryMark, PreliminaryMark, System.StringComparison.Ordinal);

    /// <summary>
    /// A section edit only counts when the row contains a beam, and letter case is ignored.
    /// </summary>
    public bool IsSectionDirty =>
        CanEditSection && !string.Equals(EditSection, Section, System.StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Both roles are resolved to catalog keys before comparing, so different spellings of the same
    /// key do not mark the row as dirty.
    /// </summary>
    public bool IsRoleDirty =>
        !string.Equals(
            ModelBrowserRoleCatalog.ResolveRoleKey(EditRole),
            ModelBrowserRoleCatalog.ResolveRoleKey(Role),
            System.StringComparison.OrdinalIgnoreCase);

    public bool IsDirty => IsMarkDirty || IsSectionDirty || IsRoleDirty;

    public bool IsGroupHeader => false;

    /// <summary>
    /// The Edit values start as empty strings, so the fallback to the original only applies when
    /// one has been set to null. The original and edited sections are both passed to the filter.
    /// </summary>
    public ModelBrowserFilter.RowInput ToFilterInput() =>
        new(
            EditRole ?? Role,
            EditSingleMark ?? SingleMark,
            EditAssemblyMark ?? AssemblyMark,
            Section,
            EditSection,
            RoleDisplay,
            Material,
            Parts.FirstOrDefault()?.Category ?? "");
}
