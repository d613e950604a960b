/*
 * Chooses between unique-per-location marks and shared fabrication marks. ForRole resolves a
 * category through NumberingCategoryMatcher and hands it to ForCategory. Only PlatesMisc looks at
 * the assembly prefix, through ModeForPrefix, and any category not listed defaults to
 * UniqueLocation.
 */
using System;

namespace NorbeZa.AdvanceSteel;

/// <summary>
/// Chooses the numbering mode for a category, role or mark prefix.
/// </summary>
public static class AsNumberingPolicy
{
    /// <summary>Main members and plates get unique marks; fittings, decking and fixings share fabrication marks.</summary>
    public static AsNumberingMode ForCategory(NumberingCategory category, string assemblyPrefix = null)
    {
        // Trims the prefix here. ModeForPrefix trims again, so a caller may pass it either way.
        var prefix = (assemblyPrefix ?? "").Trim();
        return category switch
        {
            NumberingCategory.Columns => AsNumberingMode.UniqueLocation,
            NumberingCategory.PrimaryBeams => AsNumberingMode.UniqueLocation,
            NumberingCategory.BasePlates => AsNumberingMode.UniqueLocation,
            NumberingCategory.EndPlates => AsNumberingMode.UniqueLocation,
            NumberingCategory.OtherSteel => AsNumberingMode.UniqueLocation,
            NumberingCategory.PlatesMisc => ModeForPrefix(prefix, AsNumberingMode.UniqueLocation),
            NumberingCategory.Cleats => AsNumberingMode.EqualFabricationPart,
            NumberingCategory.Secondaries => AsNumberingMode.EqualFabricationPart,
            NumberingCategory.TopCapsDecking => AsNumberingMode.EqualFabricationPart,
            NumberingCategory.TimberDeck => AsNumberingMode.EqualFabricationPart,
            NumberingCategory.Bracing => AsNumberingMode.EqualFabricationPart,
            NumberingCategory.Ties => AsNumberingMode.EqualFabricationPart,
            NumberingCategory.Fixings => AsNumberingMode.EqualFabricationPart,
            _ => AsNumberingMode.UniqueLocation,
        };
    }

    public static AsNumberingMode ForRole(string role, bool isPlate, bool isVerticalBeam, string assemblyPrefix = null)
    {
        var category = NumberingCategoryMatcher.Resolve(role, isPlate, isVerticalBeam, assemblyPrefix);
        return ForCategory(category, assemblyPrefix);
    }

    /// <summary>Maps explicit mark letters to a numbering mode.</summary>
    public static AsNumberingMode ModeForPrefix(string assemblyPrefix, AsNumberingMode fallback = AsNumberingMode.UniqueLocation)
    {
        // Matches whole prefixes ignoring case. "BP1" equals none of the listed values and so
        // returns the fallback.
        var pfx = (assemblyPrefix ?? "").Trim();
        if (pfx.Length == 0)
            return fallback;

        // These prefixes always share a fabrication mark, whatever fallback the caller passed.
        if (pfx.Equals("S", StringComparison.OrdinalIgnoreCase)
            || pfx.Equals("TK", StringComparison.OrdinalIgnoreCase)
            || pfx.Equals("TIMBER", StringComparison.OrdinalIgnoreCase)
            || pfx.Equals("TIE", StringComparison.OrdinalIgnoreCase)
            || pfx.Equals("BR", StringComparison.OrdinalIgnoreCase)
            || pfx.Equals("BRS", StringComparison.OrdinalIgnoreCase)
            || pfx.Equals("GU", StringComparison.OrdinalIgnoreCase)
            || pfx.Equals("CLT", StringComparison.OrdinalIgnoreCase)
            || pfx.Equals("BO", StringComparison.OrdinalIgnoreCase))
            return AsNumberingMode.EqualFabricationPart;

        // BP, EP, FP, C and P always return UniqueLocation, even when the caller passes
        // EqualFabricationPart as the fallback.
        if (pfx.Equals("BP", StringComparison.OrdinalIgnoreCase)
            || pfx.Equals("EP", StringComparison.OrdinalIgnoreCase)
            || pfx.Equals("FP", StringComparison.OrdinalIgnoreCase))
            return AsNumberingMode.UniqueLocation;

        if (pfx.Equals("C", StringComparison.OrdinalIgnoreCase)
            || pfx.Equals("P", StringComparison.OrdinalIgnoreCase))
            return AsNumberingMode.UniqueLocation;

        return fallback;
    }

    public static bool IsUniqueLocation(AsNumberingMode mode) =>
        mode == AsNumberingMode.UniqueLocation;

    public static bool SharesFabricationMark(AsNumberingMode mode) =>
        mode == AsNumberingMode.EqualFabricationPart;

    /// <summary>Legacy name — equal-part host grouping (not per-member unique geometry).</summary>
    public static bool NeedsEqualPartFingerprint(AsNumberingMode mode) =>
        mode == AsNumberingMode.EqualFabricationPart;
}
