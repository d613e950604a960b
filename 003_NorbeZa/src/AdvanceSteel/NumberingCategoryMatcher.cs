using System;

namespace NorbeZa.AdvanceSteel;

/// <summary>What a numbered element is, as far as the typical-scheme rules see it.</summary>
public enum NumberingCategory
{
    Columns,
    PrimaryBeams, // position digits only, separate from Secondaries
    Secondaries,   // cleats, floor beams, I-beams, U-bars, purlins, fins
    BasePlates,
    EndPlates,     // end plates only (EP)
    Cleats,        // cold rolled cleats (CLT)
    TopCapsDecking,// landing plates and landing deck plates
    Bracing,
    Ties,
    OtherSteel,    // anything that is Profile and has no role we recognise but we number it anyway
    PlatesMisc,    // other plates beyond BP/EP/CLT and landing cover
    TimberDeck, // timber/chipboard tread deck plates, LP prefix, own 01-99 sequence
    Fixings,    // Fastech / T&D kits (BO prefix)
}

/// <summary>
/// Decides the numbering category for one element.
/// AS role first (normalised via <see cref="AsRolePrefixMap"/>), then the assembly prefix
/// ("BO", "BP", "CLT", "EP", "TIE", ...).
/// </summary>
public static class NumberingCategoryMatcher
{
    /// <summary>
    /// The first matching rule wins, so the order of the checks decides the category. Excluded
    /// roles return before anything else, and fixings are detected before the plate/profile split.
    /// </summary>
    public static NumberingCategory Resolve(string role, bool isPlate, bool isVerticalBeam,
        string? assemblyPrefix = null)
    {
        if (AsExistingRole.IsExcluded(role)) return NumberingCategory.OtherSteel;

        string roleKey = AsRolePrefixMap.NormalizeRoleKey(role);
        // A null prefix is treated as empty. The single-letter prefixes "C", "S" and "P" must
        // match exactly; the others only need to start the prefix.
        string prefix = (assemblyPrefix ?? "").Trim().ToUpperInvariant();
        if (prefix.Equals("BO", StringComparison.OrdinalIgnoreCase)
            || roleKey.Equals("Bolt", StringComparison.OrdinalIgnoreCase))
            return NumberingCategory.Fixings;

        if (isPlate)
        {
            // Timber / chipboard deck is flat-plate kit — no portion, own LP cover sequence
            if (Contains(roleKey, "Timber", "Chipboard")
                || (Contains(roleKey, "Deck") && !Contains(roleKey, "Landing"))
                || prefix.StartsWith("TK", StringComparison.OrdinalIgnoreCase))
                return NumberingCategory.TimberDeck;
            if (Contains(roleKey, "Base", "Baseplate") || prefix.StartsWith("BP", StringComparison.OrdinalIgnoreCase))
                return NumberingCategory.BasePlates;
            if (Contains(roleKey, "Cleat") || prefix.StartsWith("CLT", StringComparison.OrdinalIgnoreCase))
                return NumberingCategory.Cleats;
            // Top cap / fin-header = cold rolled tab in AS; EP prefix for discrete end-plate ties
            if (Contains(roleKey, "TopCap", "Top Cap", "Endplate", "End Plate", "End_Plate")
                || Contains(roleKey, "Fin")
                || prefix.StartsWith("EP", StringComparison.OrdinalIgnoreCase)
                || prefix.StartsWith("FP", StringComparison.OrdinalIgnoreCase))
                return NumberingCategory.EndPlates;
            // Gussets fall into the same EndPlates category as end plates and top caps.
            if (Contains(roleKey, "Gusset") || prefix.StartsWith("GU", StringComparison.OrdinalIgnoreCase))
                return NumberingCategory.EndPlates;
            if (Contains(roleKey, "Landing", "Cover"))
                return NumberingCategory.TopCapsDecking;
            return NumberingCategory.PlatesMisc;
        }

        // For profiles, Tie is checked before the "Cold" secondary rule, so "Cold_Rolled_Tie"
        // resolves to Ties. Beam is checked last, so "Floor Beam" resolves to Secondaries.
        if (Contains(roleKey, "Column") || prefix == "C")
            return NumberingCategory.Columns;
        if (Contains(roleKey, "Tie", "Cold_Rolled_Tie") || prefix.StartsWith("TIE", StringComparison.OrdinalIgnoreCase))
            return NumberingCategory.Ties;
        if (Contains(roleKey, "Brace", "Bracing", "Diagonal") || prefix.StartsWith("BR", StringComparison.OrdinalIgnoreCase))
            return NumberingCategory.Bracing;
        if (Contains(roleKey, "Cleat") || prefix.StartsWith("CLT", StringComparison.OrdinalIgnoreCase))
            return NumberingCategory.Cleats;
        if (Contains(roleKey, "Cold", "Purlin", "Floorbeam", "Floor Beam") || prefix == "S")
            return NumberingCategory.Secondaries;
        if (Contains(roleKey, "Beam", "Horizontal", "Rafter") || prefix == "P")
            return NumberingCategory.PrimaryBeams;
        if (isVerticalBeam && AsRolePrefixMap.IsBlankRole(roleKey))
            return NumberingCategory.OtherSteel;

        return NumberingCategory.OtherSteel;
    }

    public static string DisplayName(NumberingCategory cat) => cat switch
    {
        NumberingCategory.Columns        => "Columns (C)",
        NumberingCategory.PrimaryBeams   => "Primary beams (P)",
        NumberingCategory.Secondaries    => "Secondaries / purlins (S)",
        NumberingCategory.BasePlates     => "Base plates (BP)",
        NumberingCategory.EndPlates      => "End plates & top caps (EP) — unique like BP",
        NumberingCategory.Cleats         => "Cleats (CLT) — cold rolled, equal-part",
        NumberingCategory.TopCapsDecking => "Landing / cover plates",
        NumberingCategory.Bracing        => "Bracing (BR)",
        NumberingCategory.Ties           => "Tie rods (TIE)",
        NumberingCategory.OtherSteel     => "Other steel",
        NumberingCategory.PlatesMisc     => "Other plates",
        NumberingCategory.TimberDeck     => "Timber / chipboard deck",
        NumberingCategory.Fixings        => "Fixings (BO) — T&D / Fastech kit",
        _ => cat.ToString(),
    };

    /// <summary>
    /// A blank role never matches. Otherwise this is a case-insensitive substring test against each
    /// needle.
    /// </summary>
    private static bool Contains(string hay, params string[] needles)
    {
        if (string.IsNullOrWhiteSpace(hay)) return false;
        foreach (string n in needles)
            if (hay.Contains(n, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }
}
