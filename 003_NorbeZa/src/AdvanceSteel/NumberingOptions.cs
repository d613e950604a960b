using System;
using System.Collections.Generic;
using System.IO;
using NorbeZa.Support;

namespace NorbeZa.AdvanceSteel;

/// <summary>What the numbering dialog produced.</summary>
public sealed class NumberingOptions
{
    /// <summary>Compute only - list planned marks, change nothing.</summary>
    public bool DryRun { get; set; } = false;

    /// <summary>Write the draft part-mark onto single-member assemblies.</summary>
    public bool WriteSinglePartMarks { get; set; } = true;

    /// <summary>Write the draft part-mark onto the main member of multi-member assemblies.</summary>
    public bool WriteMainPartMarks { get; set; } = true;

    /// <summary>Write the uppercase preliminary marks into Preliminary Mark / Position.</summary>
    public bool WritePreliminaryMarks { get; set; } = false;

    /// <summary>Put the part-mark text as a numbering text object on a plan view.</summary>
    public bool PlacePlanLabels { get; set; } = true;

    /// <summary>
    /// Categories whose part-number will be applied. Anything that is unchecked is left alone,
    /// and labels are never placed for an unchecked category either.
    /// </summary>
    public Dictionary<NumberingCategory, bool> Categories { get; } = new()
    {
        [NumberingCategory.Columns]        = true,
        [NumberingCategory.PrimaryBeams]   = true,
        [NumberingCategory.Secondaries]    = true,
        [NumberingCategory.BasePlates]     = true,
        [NumberingCategory.EndPlates]      = true,
        [NumberingCategory.Cleats]         = true,
        [NumberingCategory.TopCapsDecking] = true,
        [NumberingCategory.Bracing]        = true,
        [NumberingCategory.Ties]           = true,
        [NumberingCategory.OtherSteel]     = true,
        [NumberingCategory.PlatesMisc]     = true,
        [NumberingCategory.TimberDeck]     = false,  // timber deck is off by default
        [NumberingCategory.Fixings]        = true,   // Fastech / T&D BO kit part marks
    };

    /// <summary>Columns labelled on plan.</summary>
    public bool LabelColumns { get; set; } = true;

    /// <summary>Primary beams (rafters, house beams, wall beams) labelled on plan - separate from columns.</summary>
    public bool LabelPrimaryBeams { get; set; } = true;

    /// <summary>EXIST members (not deleted) labelled on plan - controls [EXIST] position labels.</summary>
    public bool LabelExisting { get; set; } = true;

    /// <summary>Secondaries (cleats, floor beams, I-beams, purlins, fins) labelled on plan.</summary>
    public bool LabelSecondaries { get; set; } = false;

    /// <summary>Bracing labelled on plan.</summary>
    public bool LabelBracing { get; set; } = false;

    /// <summary>Tie rods labelled on plan.</summary>
    public bool LabelTies { get; set; } = false;

    /// <summary>
    /// Leave members with no recognisable role alone instead of guessing from their shape.
    /// This is the safe default - a surface of pins with a part number is worse than no number.
    /// </summary>
    public bool SkipMembersWithoutRole { get; set; } = true;

    /// <summary>
    /// If the member that names the assembly has no recognisable role, adopt the role of another
    /// member of the same assembly. Stops 2-section UC stanchions being counted as secondaries
    /// just because one flange happens not to have a role value.
    /// </summary>
    public bool PropagateAssemblyFromMainMember { get; set; } = true;

    /// <summary>First number in the steel (profile) sequence.</summary>
    public int SteelStart { get; set; } = 1;

    /// <summary>First number in the separately-prefixed plate sequence (BP/EP/CLT/LP).</summary>
    public int PlateStart { get; set; } = 1;

    /// <summary>
    /// Wipe every draft mark before numbering and go again. Use when the EXIST set or a big
    /// extract has changed. Otherwise only what is already in ascending order is left alone.
    /// </summary>
    public bool FullRenumber { get; set; } = false;

    /// <summary>
    /// Optional Handle filter from the picker dialog. When null, all assemblies are numbered
    /// (subject to category checkboxes). When non-empty, only listed assemblies/members show.
    /// </summary>
    public HashSet<string>? SelectedHandles { get; set; }

    /// <summary>Number the steel (profile) sequence.</summary>
    public bool NumberSteel { get; set; } = true;

    /// <summary>Number the separately-prefixed plate sequence.</summary>
    public bool NumberPlates { get; set; } = true;

    /// <summary>
    /// Settings are kept per user under local application data. The keys read in LoadDefaults must
    /// match the keys written by SaveDefaults, or saved values are silently ignored.
    /// </summary>
    public static string SettingsPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "DaldeVex", "numbering_options.cfg");

    /// <summary>
    /// Starts from the property defaults. Each read passes the current value as its fallback, so a
    /// missing or blank key leaves that default in place.
    /// </summary>
    public static NumberingOptions LoadDefaults()
    {
        var o = new NumberingOptions();
        // With no file, the defaults are returned as they are and nothing is written.
        if (!File.Exists(SettingsPath)) return o;
        var map = LispSettingsStore.Load(SettingsPath);
        o.DryRun                        = ReadBool(map, "dryrun",           o.DryRun);
        o.WriteSinglePartMarks          = ReadBool(map, "write_single",     o.WriteSinglePartMarks);
        o.WriteMainPartMarks            = ReadBool(map, "write_main",       o.WriteMainPartMarks);
        o.WritePreliminaryMarks         = ReadBool(map, "write_prelim",     o.WritePreliminaryMarks);
        o.PlacePlanLabels               = ReadBool(map, "labels",           o.PlacePlanLabels);
        o.LabelColumns                  = ReadBool(map, "label_columns",    o.LabelColumns);
        o.LabelPrimaryBeams             = ReadBool(map, "label_primary",    o.LabelPrimaryBeams);
        o.LabelSecondaries              = ReadBool(map, "label_secondary",  o.LabelSecondaries);
        o.LabelBracing                  = ReadBool(map, "label_bracing",    o.LabelBracing);
        o.LabelTies                     = ReadBool(map, "label_ties",       o.LabelTies);
        o.LabelExisting                 = ReadBool(map, "label_existing",   o.LabelExisting);
        // One-shot migration: an old settings file may have every label type switched off.
        // Column / primary / EXIST labels are restored once; after that the saved choice stands.
        bool restoredLabelTypes = RestoreUntouchedLabelTypes(o, map);
        o.SkipMembersWithoutRole        = ReadBool(map, "skip_no_role",     o.SkipMembersWithoutRole);
        o.PropagateAssemblyFromMainMember = ReadBool(map, "propagate_asm",  o.PropagateAssemblyFromMainMember);
        o.SteelStart                    = ReadInt(map, "steel_start",       o.SteelStart);
        o.PlateStart                    = ReadInt(map, "plate_start",       o.PlateStart);
        o.NumberSteel                   = ReadBool(map, "number_steel",     o.NumberSteel);
        o.NumberPlates                  = ReadBool(map, "number_plates",    o.NumberPlates);

        // Category keys are "cat_" plus the lowercased enum name, e.g. TopCapsDecking reads
        // "cat_topcapsdecking". Renaming an enum member orphans its saved value. Only keys that
        // are present override the default.
        foreach (NumberingCategory cat in Enum.GetValues<NumberingCategory>())
        {
            string key = "cat_" + cat.ToString().ToLowerInvariant();
            if (map.ContainsKey(key)) o.Categories[cat] = ReadBool(map, key, o.Categories[cat]);
        }

        // Migrate 2025.x combined Cleats+End-Plate checkbox into separate categories.
        if (map.ContainsKey("cat_cleatsendplates") && !map.ContainsKey("cat_cleats"))
            o.Categories[NumberingCategory.Cleats] = ReadBool(map, "cat_cleatsendplates", true);
        // The combined key applies only where the matching per-category key is absent, so a file
        // that has both keeps its separate values.
        if (map.ContainsKey("cat_cleatsendplates") && !map.ContainsKey("cat_endplates"))
            o.Categories[NumberingCategory.EndPlates] = ReadBool(map, "cat_cleatsendplates", true);

        // The file is rewritten only when the label migration changed something. SaveDefaults
        // always writes label_types_set=1, so the restore runs at most once per file.
        if (restoredLabelTypes)
            o.SaveDefaults();

        return o;
    }

    /// <summary>
    /// Label visibility is a clean-project decision when the dialog has never explicitly
    /// saved a choice under this AS version. It is NOT merely "all six flags are false":
    /// an explicit PICKADD of one element, or an unchecked showing of them, must survive
    /// later launches for this machine.
    /// </summary>
    public static bool RestoreUntouchedLabelTypes(NumberingOptions opts,
        IDictionary<string, string> map)
    {
        ArgumentNullException.ThrowIfNull(opts);
        ArgumentNullException.ThrowIfNull(map);
        // Every save writes label_types_set as "1", so any file saved through SaveDefaults skips
        // the restore.
        if (map.ContainsKey("label_types_set") && ReadBool(map, "label_types_set", false))
            return false;
        // The restore needs the master label switch on and all six type flags off. Any other
        // combination is kept as loaded.
        if (!opts.PlacePlanLabels)
            return false;
        if (opts.LabelColumns || opts.LabelPrimaryBeams || opts.LabelSecondaries
            || opts.LabelBracing || opts.LabelTies || opts.LabelExisting)
            return false;
        // Only columns, primaries and EXIST are switched back on. Secondaries, bracing and ties
        // stay off, matching their property defaults.
        opts.LabelColumns = true;
        opts.LabelPrimaryBeams = true;
        opts.LabelExisting = true;
        return true;
    }

    /// <summary>
    /// Writes every option plus label_types_set. Booleans are stored as "1"/"0" and start numbers
    /// as plain integers.
    /// </summary>
    public void SaveDefaults()
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["dryrun"]        = DryRun                     ? "1" : "0",
            ["write_single"]  = WriteSinglePartMarks       ? "1" : "0",
            ["write_main"]    = WriteMainPartMarks         ? "1" : "0",
            ["write_prelim"]  = WritePreliminaryMarks      ? "1" : "0",
            ["labels"]        = PlacePlanLabels            ? "1" : "0",
            ["label_columns"]  = LabelColumns     ? "1" : "0",
            ["label_primary"]  = LabelPrimaryBeams? "1" : "0",
            ["label_secondary"]= LabelSecondaries ? "1" : "0",
            ["label_bracing"]  = LabelBracing     ? "1" : "0",
            ["label_ties"]     = LabelTies        ? "1" : "0",
            ["label_existing"] = LabelExisting    ? "1" : "0",
            ["label_types_set"]= "1",
            ["skip_no_role"] = SkipMembersWithoutRole    ? "1" : "0",
            ["propagate_asm"] = PropagateAssemblyFromMainMember ? "1" : "0",
            ["steel_start"] = SteelStart.ToString(),
            ["plate_start"] = PlateStart.ToString(),
            ["number_steel"] = NumberSteel ? "1" : "0",
            ["number_plates"] = NumberPlates ? "1" : "0",
        };
        // The key format matches LoadDefaults. The combined cleats/end-plates key is never
        // written, so a file saved after migrating no longer contains it.
        foreach (var kv in Categories) map["cat_" + kv.Key.ToString().ToLowerInvariant()] = kv.Value ? "1" : "0";

        LispSettingsStore.Save(SettingsPath, map);
    }

    private static bool ReadBool(IDictionary<string, string> map, string key, bool fallback)
    {
        // A missing or blank value gives the fallback. Any other value except "1" or "true" in any
        // case reads as false, e.g. "yes" gives false.
        if (!map.TryGetValue(key, out string? v) || string.IsNullOrWhiteSpace(v)) return fallback;
        return v == "1" || v.Equals("true", StringComparison.OrdinalIgnoreCase);
    }

    private static int ReadInt(IDictionary<string, string> map, string key, int fallback)
    {
        // An unparsable value gives the fallback. Zero or negative numbers are accepted as given.
        if (!map.TryGetValue(key, out string? v) || !int.TryParse(v, out int n)) return fallback;
        return n;
    }
}
