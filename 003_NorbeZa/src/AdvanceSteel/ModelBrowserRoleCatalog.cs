/*
 * Supplies the Model Browser's pick lists: role entries from AsRolePrefixMap, sorted mezzanine
 * roles first and tagged with a coarse category, and steel section entries per family, loaded
 * lazily from AS size text files with a built-in fallback. ModelBrowserRoleCatalog rebuilds and
 * sorts its role list on every GetRoles call. ModelBrowserSectionCatalog loads once into a static
 * cache on the first GetSections call and reuses that cache afterwards. SectionTypesForRole and
 * GuessSectionType pick the families a role or an existing section name points to, and GetSections
 * then filters the cached entries by that family and an optional search term.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace NorbeZa.AdvanceSteel;

/// <summary>Curated roles + mezz-first order + friendly labels.</summary>
public static class ModelBrowserRoleCatalog
{
    /// <summary>
    /// Sort priority for GetRoles is a role's index in this array, so Column sorts first and Cleat
    /// tenth; role comparisons against it ignore case.
    /// </summary>
    private static readonly string[] MezzFirst =
    {
        "Column", "Horizontal_Beam", "Cold_Rolled_Floorbeam", "Cold_Rolled", "Purlin",
        "Baseplate", "Endplate", "Plate", "Timber", "Cleat",
    };

    /// <summary>Maps a role name or AS ID letter to its AS role key.</summary>
    public static string ResolveRoleKey(string input)
        => AsRolePrefixMap.ResolveToAsKey(input);

    public static string DisplayFor(string roleKey)
        => AsRolePrefixMap.DisplayLabel(roleKey);

    /// <summary>All known roles from the AS ID prefix map.</summary>
    public static IReadOnlyList<ModelBrowserRoleEntry> GetRoles(string? search = null)
    {
        // The list is rebuilt from AsRolePrefixMap on every call, so nothing is cached here.
        var list = new List<ModelBrowserRoleEntry>();
        foreach (var (roleKey, label) in AsRolePrefixMap.AllKnownRoles())
            list.Add(new ModelBrowserRoleEntry { RoleKey = roleKey, DisplayLabel = label, Category = CategoryOf(roleKey) });
        // Example: Column (priority 0) comes before Purlin (4), and both come before every role
        // not in MezzFirst (priority 100); those unlisted roles then sort by display label,
        // ignoring case.
        list.Sort((a, b) =>
        {
            int pa = MezzPriority(a.RoleKey), pb = MezzPriority(b.RoleKey);
            if (pa != pb)
                return pa.CompareTo(pb);
            return string.Compare(a.DisplayLabel, b.DisplayLabel, StringComparison.OrdinalIgnoreCase);
        });
        // A null, empty or whitespace search returns the full sorted list.
        if (string.IsNullOrWhiteSpace(search))
            return list;
        // The trimmed term is matched ignoring case as a substring of label, key or category, so
        // searching "stairs" returns every role CategoryOf put in the Stairs category; the sorted
        // order is kept.
        var term = search.Trim();
        return list
            .Where(r => r.DisplayLabel.Contains(term, StringComparison.OrdinalIgnoreCase)
                        || r.RoleKey.Contains(term, StringComparison.OrdinalIgnoreCase)
                        || r.Category.Contains(term, StringComparison.OrdinalIgnoreCase))
            .ToList();
    }

    private static int MezzPriority(string roleKey)
    {
        for (int i = 0; i < MezzFirst.Length; i++)
        {
            if (roleKey.Equals(MezzFirst[i], StringComparison.OrdinalIgnoreCase))
                return i;
        }
        // 100 is above every index MezzFirst can yield (0 to 9), so unlisted roles tie and fall
        // through to the label comparison.
        return 100;
    }

    /// <summary>
    /// The first matching test wins: "Tab_Plate" contains "Plate" and gets "Plates / decking"
    /// before the Stairs test is reached, and any role containing "Rail", such as a grab rail,
    /// lands in the handrail category.
    /// </summary>
    private static string CategoryOf(string roleKey)
    {
        if (roleKey.Contains("HR_", StringComparison.OrdinalIgnoreCase)
            || roleKey.Contains("Hand", StringComparison.OrdinalIgnoreCase)
            || roleKey.Contains("Rail", StringComparison.OrdinalIgnoreCase))
            return "Handrail / balustrade";
        if (roleKey.Contains("Plate", StringComparison.OrdinalIgnoreCase)
            || roleKey.Equals("Baseplate", StringComparison.OrdinalIgnoreCase)
            || roleKey.Equals("Endplate", StringComparison.OrdinalIgnoreCase)
            || roleKey.Equals("Timber", StringComparison.OrdinalIgnoreCase))
            return "Plates / decking";
        // "Cold_Rolled_Floorbeam" matches here through the "Cold" substring.
        if (roleKey.Contains("Cold", StringComparison.OrdinalIgnoreCase)
            || roleKey.Equals("Purlin", StringComparison.OrdinalIgnoreCase)
            || roleKey.Equals("Horizontal_Beam", StringComparison.OrdinalIgnoreCase)
            || roleKey.Equals("Column", StringComparison.OrdinalIgnoreCase))
            return "Mezz / structural";
        if (roleKey.Contains("Stringer", StringComparison.OrdinalIgnoreCase)
            || roleKey.Contains("Step", StringComparison.OrdinalIgnoreCase)
            || roleKey.Contains("Landing", StringComparison.OrdinalIgnoreCase))
            return "Stairs";
        return "Other";
    }
}

/// <summary>Catalog sections (AS_BEAM_SIZES_*.txt / AS_COLUMN_SIZES_SHS.txt + AS canonical norms).</summary>
public sealed class ModelBrowserSectionEntry
{
    /// <summary>Normalised internal key (e.g. "UB533X210X82", "SHS120X5").</summary>
    public string Designation { get; init; } = "";

    public double MassKgPerM { get; init; }

    public double DepthMm { get; init; }
    public double WidthMm { get; init; }

    /// <summary>Section family (UB, UC, PFC, SHS, ...).</summary>
    public string SectionType { get; init; } = "";

    /// <summary>GARMENIX Advance-style display: 533UB82, RHS100X75X4, etc.</summary>
    public string DisplayDesignation
    {
        // Falls back to the raw Designation when PrettySection yields a blank string.
        get
        {
            var pretty = NorbeZa.Bom.BomSectionFormat.PrettySection(Designation);
            return !string.IsNullOrWhiteSpace(pretty) ? pretty : Designation;
        }
    }
}

/// <summary>Section catalog per family + catalog file parser.</summary>
public static class ModelBrowserSectionCatalog
{
    /// <summary>
    /// GuessSectionType returns the first family in this array whose code appears in the section
    /// text, so the order matters. The array is also the full family list for roles that no rule in
    /// SectionTypesForRole matches.
    /// </summary>
    private static readonly string[] MezzTypes = { "UB", "UC", "PFC", "SHS", "RHS", "CHS", "SHC", "RHC" };

    /// <summary>
    /// Pairs each family with the file name suffix it is read from; for example, entries from
    /// AS_BEAM_SIZES_HFSHS.txt are tagged SHS.
    /// </summary>
    private static readonly (string SectionType, string BeamFile)[] BeamListFiles =
    {
        ("UB", "UB"), ("UC", "UC"), ("PFC", "PFC"),
        ("SHS", "HFSHS"), ("RHS", "HFRHS"), ("CHS", "HFCHS"),
    };

    /// <summary>
    /// Null until the first GetSections call; after that it holds the loaded list for the life of
    /// the process and is not reloaded.
    /// </summary>
    private static List<ModelBrowserSectionEntry>? _cache;
    /// <summary>
    /// CatalogSummary reports this initial text until a load has run, and EnsureLoaded replaces it
    /// with a count when files supply sizes.
    /// </summary>
    private static string _sourceSummary = "Built-in fallback sections";

    /// <summary>
    /// Checks run top to bottom: vertical or column roles first, then cold rolled or secondary
    /// roles, then beams. "Cold_Rolled_Floorbeam" therefore gets S, UB and PFC, because the "Cold"
    /// test comes before the "Beam" test.
    /// </summary>
    public static IReadOnlyList<string> SectionTypesForRole(string role, bool isVertical)
    {
        if (isVertical || Contains(role, "Column"))
            return new[] { "SHS", "RHS", "SHC", "RHC", "UC" };

        if (Contains(role, "Cold", "Purlin", "Secondary"))
            return new[] { "S", "UB", "PFC" };

        if (Contains(role, "Beam", "Horizontal", "Primary"))
            return new[] { "UB", "UC", "PFC" };

        return MezzTypes;
    }

    public static string GuessSectionType(string? section, string role, bool isVertical)
    {
        if (!string.IsNullOrWhiteSpace(section))
        {
            // Upper-casing the input and comparing ordinally makes the match ignore case, so
            // "shs100x5" yields SHS. With no match or a blank section, the role and orientation
            // decide.
            var token = section.ToUpperInvariant();
            foreach (var t in MezzTypes)
            {
                if (token.Contains(t, StringComparison.Ordinal))
                    return t;
            }
        }

        return isVertical || Contains(role, "Column") ? "SHS" : "UB";
    }

    public static IReadOnlyList<ModelBrowserSectionEntry> GetSections(string sectionType, string? search = null)
    {
        EnsureLoaded();
        // Filtering is by exact family code, ignoring case.
        var list = _cache!.Where(s => s.SectionType.Equals(sectionType, StringComparison.OrdinalIgnoreCase));
        if (!string.IsNullOrWhiteSpace(search))
        {
            var term = search.Trim();
            list = list.Where(s => s.Designation.Contains(term, StringComparison.OrdinalIgnoreCase)
                                 || s.DisplayDesignation.Contains(term, StringComparison.OrdinalIgnoreCase));
        }
        // Sorting is by string, not by size, so "SHS100X5" comes before "SHS80X5".
        return list.OrderBy(s => s.Designation, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>Describes where the loaded sections came from.</summary>
    public static string CatalogSummary() => _sourceSummary;

    private static void EnsureLoaded()
    {
        if (_cache is not null)
            return;

        // Files win if they yield at least one entry in total, and the fallback is used only when
        // every list produced nothing. Families absent from the files therefore stay empty rather
        // than being filled from the fallback.
        var fromFiles = TryLoadTextLists();
        if (fromFiles.Count > 0)
        {
            _cache = fromFiles;
            _sourceSummary = $"AS section lists ({fromFiles.Count} sizes)";
            return;
        }

        _cache = BuildFallback();
        _sourceSummary = "Built-in fallback sections";
    }

    private static List<ModelBrowserSectionEntry> TryLoadTextLists()
    {
        var list = new List<ModelBrowserSectionEntry>();
        foreach (var (sectionType, beamFile) in BeamListFiles)
        {
            string path = Path.Combine(NorbeZa.Support.DaldeVexPaths.BeamDir, $"AS_BEAM_SIZES_{beamFile}.txt");
            foreach (var line in NorbeZa.Support.LispSettingsStore.ReadListFile(path, null))
                TryAddLine(list, line, sectionType);
        }

        // The column SHS list is read after all the beam lists.
        string shsPath = Path.Combine(NorbeZa.Support.DaldeVexPaths.ColumnDir, "AS_COLUMN_SIZES_SHS.txt");
        foreach (var line in NorbeZa.Support.LispSettingsStore.ReadListFile(shsPath, null))
            TryAddLine(list, line, "SHS");

        // Duplicate designations, compared ignoring case, keep the first entry read, so an SHS
        // size found in both the HFSHS beam list and the column list appears once, tagged from the
        // beam list.
        return list
            .GroupBy(s => s.Designation, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())
            .ToList();
    }

    private static void TryAddLine(List<ModelBrowserSectionEntry> list, string line, string sectionType)
    {
        // A null line is treated as empty; empty lines and lines that convert to a blank
        // designation are dropped.
        line = (line ?? "").Trim();
        if (line.Length == 0)
            return;

        var designation = ToAsDesignation(line, sectionType);
        if (string.IsNullOrWhiteSpace(designation))
            return;

        // Only designation and family are set; mass and dimensions keep their defaults.
        list.Add(new ModelBrowserSectionEntry
        {
            Designation = designation,
            SectionType = sectionType,
        });
    }

    private static string ToAsDesignation(string line, string sectionType)
    {
        // Hollow families go through the SHS API name conversion.
        if (sectionType.Equals("SHS", StringComparison.OrdinalIgnoreCase)
            || sectionType.Equals("RHS", StringComparison.OrdinalIgnoreCase)
            || sectionType.Equals("CHS", StringComparison.OrdinalIgnoreCase)
            || sectionType.Equals("SHC", StringComparison.OrdinalIgnoreCase))
        {
            return NorbeZa.Mezz3D.MezzProfileNames.ToShsApiName(line);
        }

        var fam = sectionType.ToUpperInvariant();
        // The family code is appended before normalising, so a bare line such as "533x210x82" read
        // from the UB file is passed as "533x210x82 UB".
        if (fam is "UB" or "UC" or "PFC")
            return NorbeZa.Mezz3D.MezzProfileNames.NormalizeUkUbSectionName(line + " " + fam);

        return line.Trim();
    }

    /// <summary>
    /// The fallback holds only UB and SHS entries, so other families return empty lists when it is
    /// in use.
    /// </summary>
    private static List<ModelBrowserSectionEntry> BuildFallback()
    {
        var list = new List<ModelBrowserSectionEntry>();
        foreach (var d in FallbackUb)
            list.Add(new ModelBrowserSectionEntry { Designation = d, SectionType = "UB" });
        foreach (var d in FallbackShs)
            list.Add(new ModelBrowserSectionEntry { Designation = d, SectionType = "SHS" });
        return list;
    }

    private static readonly string[] FallbackUb =
    {
        "UB305X102X25", "UB305X102X33", "UB305X165X40", "UB356X127X33", "UB406X178X54",
        "UB457X191X67", "UB533X210X82", "UB610X229X101", "UB254X102X25", "UB254X102X22",
        "UB203X133X25",
    };

    private static readonly string[] FallbackShs =
    {
        "SHS80X5", "SHS90X5", "SHS100X5", "SHS120X5", "SHS150X5", "SHS160X5",
        "SHS200X5", "SHS200X8", "SHS250X10",
    };

    /// <summary>
    /// Returns true when any needle appears in hay, ignoring case; a blank hay matches nothing.
    /// </summary>
    private static bool Contains(string hay, params string[] needles)
    {
        if (string.IsNullOrWhiteSpace(hay))
            return false;
        foreach (var n in needles)
            if (hay.Contains(n, StringComparison.OrdinalIgnoreCase))
                return true;
        return false;
    }
}
