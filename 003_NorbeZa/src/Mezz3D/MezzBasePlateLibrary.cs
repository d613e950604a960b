/*
 * Keeps a JSON catalogue of base-plate connection templates keyed by column section, plate size,
 * plate thickness and corner code, and works out which template DWG each entry points to. Load
 * reads the catalogue from the kit path or the shared templates subfolder, and replaces a missing,
 * null or unparseable file with a seven-entry seed that Save writes to both places. TryFind
 * matches an entry by key or by suggested template name and falls back to the interior entry for
 * edge and corner positions. It succeeds only when the resolved DWG exists.
 * MezzBasePlateOrientation derives the plate shift from the footprint edges and the corner code
 * that feeds both BuildKey and SuggestTemplateStem, so both names use the same normalized section.
 */
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace NorbeZa.Mezz3D;

/// <summary>Persistent catalog of AP base-plate CUT+WELD connection templates (*_AP).</summary>
public static class MezzBasePlateLibrary
{
    /// <summary>Default fillet weld size for base-plate templates.</summary>
    public const double DefaultWeldMm = 6.0;

    public const string ApSuffix = "_AP";

    /// <summary>
    /// Case-insensitive reading accepts any property casing in a hand-edited file; null properties
    /// are left out when writing.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// One catalogue row; Key has the BuildKey form section|BPsizexthickness|ORIENTATION, for
    /// example "…|BP300x12|SW".
    /// </summary>
    public sealed class Entry
    {
        public string Key { get; set; } = "";

        public string TemplateName { get; set; } = "";

        /// <summary>
        /// A bare file name here is resolved by ResolveTemplateDwg against the template folders.
        /// </summary>
        public string TemplateDwg { get; set; } = "DaldeVex_BasePlates.dwg";

        public string ColumnSection { get; set; } = "";

        public string Orientation { get; set; } = "INT";

        public double PlateSizeMm { get; set; } = 300;

        public double PlateThicknessMm { get; set; } = 12;

        public double WeldMm { get; set; } = DefaultWeldMm;

        public string Notes { get; set; } = "";
    }

    /// <summary>
    /// Root of the JSON file; Entries is searched in list order and the first match wins.
    /// </summary>
    public sealed class Catalog
    {
        public string Version { get; set; } = "1";

        public string Description { get; set; } =
            "DaldeVex Mezz base-plate templates (*_AP). Orientation = SW/SE/NW/NE/N/S/E/W/INT.";

        public List<Entry> Entries { get; set; } = new();
    }

    /// <summary>Advance Steel shared connection-templates folder (2026 first, then 2025).</summary>
    public static string ConnectionTemplatesFolder()
    {
        var roots = new[]
        {
            @"C:\ProgramData\Autodesk\Advance Steel 2026\GBR\Shared\ConnectionTemplates",
            @"C:\ProgramData\Autodesk\Advance Steel 2025\GBR\Shared\ConnectionTemplates",
        };
        foreach (var d in roots)
        {
            // The first folder that exists wins; when none exists, the first candidate is
            // returned, and DaldeVexTemplatesFolder creates it.
            if (Directory.Exists(d))
            {
                return d;
            }
        }

        return roots[0];
    }

    public static string DaldeVexTemplatesFolder()
    {
        var dir = Path.Combine(ConnectionTemplatesFolder(), "DaldeVex");
        // CreateDirectory does nothing for an existing folder, so every caller of this method,
        // including ResolveTemplateDwg, creates the subfolder as a side effect.
        Directory.CreateDirectory(dir);
        return dir;
    }

    public static string CatalogPath()
    {
        // Prefer the kit folder; otherwise use the DaldeVex templates folder next to the DWG.
        const string repoCatalog =
            @"D:\Projects\NorbeZa\scripts\as-connections\AP_BasePlate_Library.json";
        // Only the folder is tested, not the file, so an existing folder without the JSON still
        // selects this path and Load then tries the shared copy.
        if (Directory.Exists(Path.GetDirectoryName(repoCatalog)))
        {
            return repoCatalog;
        }

        return Path.Combine(DaldeVexTemplatesFolder(), "AP_BasePlate_Library.json");
    }

    public static Catalog Load()
    {
        var path = CatalogPath();
        // The path is chosen before the kit folder is created, so on a first run this call can
        // pick the shared path while the later Save, which calls CatalogPath again, writes to the
        // kit path.
        EnsureKitFolder();

        if (!File.Exists(path))
        {
            // When the chosen path has no file, the shared copy is read before any seeding.
            var shared = Path.Combine(DaldeVexTemplatesFolder(), "AP_BasePlate_Library.json");
            if (!File.Exists(shared))
            {
                return SeedAndSave();
            }

            path = shared;
        }

        try
        {
            var cat = JsonSerializer.Deserialize<Catalog>(File.ReadAllText(path), JsonOpts);
            // A JSON null document is replaced by the seed catalogue, which overwrites the file on
            // disk.
            return cat ?? SeedAndSave();
        }
        catch
        {
            // An unreadable or malformed file is copied aside (….json.bad) before the seed
            // catalogue overwrites it, so its entries are kept and placement goes on.
            try
            {
                File.Copy(path, path + ".bad", overwrite: true);
            }
            catch
            {
                // best effort
            }

            return SeedAndSave();
        }
    }

    public static void Save(Catalog catalog)
    {
        ArgumentNullException.ThrowIfNull(catalog);
        EnsureKitFolder();
        var path = CatalogPath();
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var json = JsonSerializer.Serialize(catalog, JsonOpts);
        // A failure writing the primary file throws to the caller; only the second copy below is
        // best effort.
        File.WriteAllText(path, json);
        // Also refresh the Advance Steel common folder (next to DWG) — do not fail if locked.
        try
        {
            File.WriteAllText(
                Path.Combine(DaldeVexTemplatesFolder(), "AP_BasePlate_Library.json"), json);
        }
        catch
        {
            // ignore
        }
    }

    /// <summary>
    /// Blank input, and any name with no letters or digits left, both give "SHS"; otherwise every
    /// character outside A–Z and 0–9 is stripped, so a returned "SHS 120x5" becomes "SHS120X5".
    /// </summary>
    public static string NormalizeSectionKey(string? section)
    {
        if (string.IsNullOrWhiteSpace(section))
        {
            return "SHS";
        }

        var apiName = MezzProfileNames.ToShsApiName(section).Trim().ToUpperInvariant();
        var key = Regex.Replace(apiName, @"[^A-Z0-9]", "");
        return string.IsNullOrWhiteSpace(key) ? "SHS" : key;
    }

    /// <summary>
    /// Sizes are rounded to whole millimetres, so 299.6 and 300.4 both give "BP300"; the
    /// orientation is trimmed and upper-cased, so "sw " becomes "SW".
    /// </summary>
    public static string BuildKey(string? columnSection, double plateSizeMm, double plateThicknessMm, string orientation)
        => $"{NormalizeSectionKey(columnSection)}|BP{plateSizeMm:0}x{plateThicknessMm:0}|{orientation.Trim().ToUpperInvariant()}";

    public static bool TryFind(
        Catalog catalog,
        string? columnSection,
        double plateSizeMm,
        double plateThicknessMm,
        string orientation,
        out Entry? entry,
        out string dwgFullPath)
    {
        entry = null;
        dwgFullPath = "";

        var key = BuildKey(columnSection, plateSizeMm, plateThicknessMm, orientation);
        var stem = MezzBasePlateOrientation.SuggestTemplateStem(
            plateSizeMm,
            plateThicknessMm,
            columnSection,
            orientation);

        // The template-name test lets an entry whose key was edited still match by its stem;
        // comparison ignores case.
        var hit = catalog.Entries.FirstOrDefault(e =>
            e.Key.Equals(key, StringComparison.OrdinalIgnoreCase)
            || e.TemplateName.Equals(stem, StringComparison.OrdinalIgnoreCase));

        if (hit == null && !orientation.Equals("INT", StringComparison.OrdinalIgnoreCase))
        {
            // Corner templates may not be authored yet — fall back to INT.
            var intKey = BuildKey(columnSection, plateSizeMm, plateThicknessMm, "INT");
            // The interior fallback matches by key only, not by template name.
            hit = catalog.Entries.FirstOrDefault(e => e.Key.Equals(intKey, StringComparison.OrdinalIgnoreCase));
        }

        // An entry with a blank TemplateName counts as not found, and this check comes after the
        // fallback, so a blank-named corner entry gives false without trying INT.
        if (hit == null || string.IsNullOrWhiteSpace(hit.TemplateName))
        {
            return false;
        }

        var dwg = ResolveTemplateDwg(hit.TemplateDwg);
        // A found entry whose DWG is absent also gives false and leaves entry null.
        if (!File.Exists(dwg))
        {
            return false;
        }

        entry = hit;
        dwgFullPath = dwg;
        return true;
    }

    public static string ResolveTemplateDwg(string? fileName)
    {
        // A rooted path that does not exist falls through; Path.Combine returns a rooted second
        // argument unchanged, so the probes below recheck that same missing file.
        if (Path.IsPathRooted(fileName) && File.Exists(fileName))
        {
            return fileName;
        }

        // Null or blank names fall back to the default DWG name.
        var name = string.IsNullOrWhiteSpace(fileName) ? "DaldeVex_BasePlates.dwg" : fileName.Trim();
        var folders = new[]
        {
            DaldeVexTemplatesFolder(),
            ConnectionTemplatesFolder(),
        };

        foreach (var folder in folders)
        {
            var probe = Path.Combine(folder, name);
            if (File.Exists(probe))
            {
                return probe;
            }
        }

        // The Mezz UK template DWG in the connection-templates folder serves Mezz template names.
        var installProbe = Path.Combine(ConnectionTemplatesFolder(), "Mezz UK.dwg");
        // Reached only when neither folder holds the named file, and only for names containing
        // "Mezz".
        if (File.Exists(installProbe) && name.Contains("Mezz", StringComparison.OrdinalIgnoreCase))
        {
            return installProbe;
        }

        // A path is returned even when the file is absent; TryFind checks File.Exists itself.
        return Path.Combine(DaldeVexTemplatesFolder(), name);
    }

    public static void EnsureEntryPlaceholder(
        Catalog catalog,
        string? columnSection,
        double plateSizeMm,
        double plateThicknessMm,
        string orientation)
    {
        var key = BuildKey(columnSection, plateSizeMm, plateThicknessMm, orientation);
        // A key already present leaves the catalogue unchanged and unsaved, so each key gets one
        // placeholder.
        if (catalog.Entries.Any(e => e.Key.Equals(key, StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }

        // ColumnSection keeps the raw argument, which may be null, while Key and TemplateName use
        // the normalized section.
        catalog.Entries.Add(new Entry
        {
            Key = key,
            TemplateName = MezzBasePlateOrientation.SuggestTemplateStem(
                plateSizeMm,
                plateThicknessMm,
                columnSection,
                orientation),
            TemplateDwg = "DaldeVex_BasePlates.dwg",
            ColumnSection = columnSection!,
            Orientation = orientation.Trim().ToUpperInvariant(),
            PlateSizeMm = plateSizeMm,
            PlateThicknessMm = plateThicknessMm,
            WeldMm = DefaultWeldMm,
            Notes = "Placeholder — save AS Base Plate joint (cut + 6 mm weld) as this *_AP User Connection template.",
        });
        // Each added placeholder saves the whole catalogue at once.
        Save(catalog);
    }

    private static void EnsureKitFolder()
    {
        try
        {
            // Failure here is swallowed; CatalogPath then uses the shared folder.
            Directory.CreateDirectory(@"D:\Projects\NorbeZa\scripts\as-connections");
        }
        catch
        {
            // packaging environment may block non-local roots
        }
    }

    private static Catalog SeedAndSave()
    {
        // Five positions for the 300 × 12 plate, then interior-only entries for two other sizes.
        var cat = new Catalog
        {
            Entries =
            {
                // Primary geometry (300 × 12).
                Seed("SHS120x5", 300, 12, "INT"),
                Seed("SHS120x5", 300, 12, "SW"),
                Seed("SHS120x5", 300, 12, "SE"),
                Seed("SHS120x5", 300, 12, "NW"),
                Seed("SHS120x5", 300, 12, "NE"),
                // Larger and smaller legs.
                Seed("SHS150x5", 350, 12, "INT"),
                Seed("SHS100x5", 250, 12, "INT"),
            },
        };
        // The seed overwrites any file at the catalogue path, which is why Load copies a bad file
        // aside first.
        Save(cat);
        return cat;
    }

    private static Entry Seed(string section, double size, double thick, string orient) => new()
    {
        Key = BuildKey(section, size, thick, orient),
        TemplateName = MezzBasePlateOrientation.SuggestTemplateStem(size, thick, section, orient),
        TemplateDwg = "DaldeVex_BasePlates.dwg",
        ColumnSection = section,
        Orientation = orient,
        PlateSizeMm = size,
        PlateThicknessMm = thick,
        WeldMm = DefaultWeldMm,
        Notes = "Seed — create template when first proven on a job.",
    };
}

/// <summary>Base-plate positions relative to the mezzanine footprint.</summary>
public static class MezzBasePlateOrientation
{
    /// <summary>Default clearance kept between the plate edge and the column corner.</summary>
    public const double DefaultCasingClearanceMm = 25.0;

    /// <summary>
    /// Plate half-length minus the column half outer size (0 when either size is not positive).
    /// </summary>
    public static double FlushOffsetMm(double plateSizeMm, double columnOuterMm)
    {
        if (plateSizeMm <= 0 || columnOuterMm <= 0)
        {
            return 0;
        }

        // Plate 300 and column 120 give (300 − 120) × 0.5 = 90; a plate smaller than the column
        // clamps to 0.
        return Math.Max(0, (plateSizeMm - columnOuterMm) * 0.5);
    }

    /// <summary>
    /// Flush offset reduced by <paramref name="casingClearanceMm"/>, never below zero.
    /// </summary>
    public static double PerimeterOffsetMm(
        double plateSizeMm,
        double columnOuterMm,
        double casingClearanceMm = DefaultCasingClearanceMm)
    {
        var flush = FlushOffsetMm(plateSizeMm, columnOuterMm);
        var clear = Math.Max(0, casingClearanceMm);
        // With the default clearance, 90 − 25 = 65; a negative clearance counts as 0.
        return Math.Max(0, flush - clear);
    }

    /// <summary>Shift the plate centre inward from the footprint edges the column sits on and return its corner code.</summary>
    public static (double X, double Y, string Code) PlateCentre(
        double cx, double cy,
        double x1, double y1, double x2, double y2,
        double offsetMm)
    {
        double dx = 0, dy = 0;
        // A column counts as on a footprint edge when within 0.001 mm of it.
        var onW = Math.Abs(cx - x1) <= 0.001;
        var onE = Math.Abs(cx - x2) <= 0.001;
        var onS = Math.Abs(cy - y1) <= 0.001;
        var onN = Math.Abs(cy - y2) <= 0.001;

        // The later test wins on the same axis, so a footprint with x1 equal to x2 gives dx =
        // −offset and an E code.
        if (onW) dx = offsetMm;
        if (onE) dx = -offsetMm;
        if (onS) dy = offsetMm;
        if (onN) dy = -offsetMm;

        // North/south comes first, then east/west: a column at (x1, y2) gives "NW" with dx =
        // +offset and dy = −offset; a column on no edge gives "INT".
        var code = (onN ? "N" : onS ? "S" : "") + (onE ? "E" : onW ? "W" : "");
        if (string.IsNullOrEmpty(code))
        {
            code = "INT";
        }

        return (cx + dx, cy + dy, code);
    }

    public static string SuggestTemplateStem(double plateSizeMm, double plateThicknessMm, string? columnSection, string cornerCode)
    {
        var sec = MezzBasePlateLibrary.NormalizeSectionKey(columnSection);
        var suffix = string.IsNullOrWhiteSpace(cornerCode) ? "INT" : cornerCode.Trim().ToUpperInvariant();
        // Plate 300, thickness 12 and corner "sw" give "BP300x12_<section>_SW_AP".
        return $"BP{plateSizeMm:0}x{plateThicknessMm:0}_{sec}_{suffix}{MezzBasePlateLibrary.ApSuffix}";
    }
}
