/*
 * Captures, for one Advance Steel AtomicElement, its single, main-part and preliminary marks,
 * together with its numbering and BOM flags, handle, location data and model quantity, as an
 * init-only snapshot. Read fills the snapshot by calling one reader per value. The mark readers
 * either combine prefix and number properties or take a baked mark property, in an order that
 * differs per mark, and they use AsNumberingRules to turn placeholders into empty text. Native
 * accessors are wrapped in try/catch, so a failing property yields "", false or 0 instead of
 * aborting the read.
 */
using Autodesk.AdvanceSteel.ConstructionTypes;
using Autodesk.AdvanceSteel.CADAccess;

namespace NorbeZa.AdvanceSteel;

/// <summary>
/// Native single + main part property snapshot, read once per part by <see cref="Read"/>.
/// </summary>
public sealed class AsNumberingSnapshot
{
    public string SinglePartMark { get; init; } = "";
    /// <summary>Drawing/assembly number of the part.</summary>
    public string MainPartMark { get; init; } = ""; // assembly number, not the single mark
    public string MainPartPrefixNumber { get; init; } = ""; // Prefix+PositionNumber, not MainPartMark

    /// <summary>The drawing/assembly number of the part.</summary>
    public string AssemblyMark => MainPartMark;
    public string PreliminaryPartMark { get; init; } = "";

    public bool SinglePartUsedForNumbering { get; init; }
    public bool MainPartUsedForNumbering { get; init; }
    public bool SinglePartUsedForBom { get; init; }
    public bool MainPartUsedForBom { get; init; }
    public bool IsMainPart { get; init; }
    public bool IsAttachedPart { get; init; }
    public int LocationUsedForNumbering { get; init; }
    public string Handle { get; init; } = "";
    public string LocationIdentity { get; init; } = "";
    /// <summary>Native model quantity.</summary>
    public int NativeQuantity { get; init; }

    /// <summary>
    /// A null atom gives a snapshot of defaults (empty strings, false, 0) instead of throwing.
    /// ReadMainMark calls ReadMainPrefixNumber again, so the main prefix parts are read twice.
    /// </summary>
    public static AsNumberingSnapshot Read(AtomicElement atom)
    {
        if (atom is null) return new AsNumberingSnapshot();
        return new AsNumberingSnapshot
        {
            SinglePartMark = ReadSingleMark(atom),
            MainPartPrefixNumber = ReadMainPrefixNumber(atom),
            MainPartMark = ReadMainMark(atom),
            PreliminaryPartMark = ReadPreliminary(atom),
            SinglePartUsedForNumbering = ReadFlag(atom, "SinglePartUsedForNumbering"),
            MainPartUsedForNumbering = ReadFlag(atom, "MainPartUsedForNumbering"),
            SinglePartUsedForBom = ReadFlag(atom, "SinglePartUsedForBOM"),
            MainPartUsedForBom = ReadFlag(atom, "MainPartUsedForBOM"),
            IsMainPart = SafeIsMain(atom),
            IsAttachedPart = SafeIsAttached(atom),
            Handle = ReadHandle(atom),
            LocationIdentity = AsNumberingNativeSync.ReadLocationIdentity(atom),
            LocationUsedForNumbering = AsNumberingNativeSync.ReadLocationUsedForNumbering(atom),
            NativeQuantity = ReadNativeQuantity(atom)
        };
    }

    /// <summary>
    /// Prefix + PositionNumber only (e.g. "Column7");
    /// empty when either channel is unset.
    /// </summary>
    public static string ReadMainPrefixNumber(AtomicElement atom)
        => CombineFromParts(atom, "MainPartPrefix", "MainPartNumber", "MainPartPositionNumber");

    /// <summary>
    /// Main-part assembly mark: prefix + number first, then the live mark properties.
    /// </summary>
    public static string ReadMainMark(AtomicElement atom)
        => AsNumberingRules.PreferNumberingChannel(
            ReadMainPrefixNumber(atom),
            AsNamingMarks.ReadProp(atom, "MainPartMark"),
            AsNamingMarks.ReadProp(atom, "AssemblyMark"),
            AsNamingMarks.ReadProp(atom, "Assembly"));

    /// <summary>
    /// The baked property is tried first and the combined parts second, the reverse of
    /// ReadMainMark; for example, a baked "&lt;NotDefined&gt;" is rejected, and prefix "Column"
    /// with number "7" then gives "Column7".
    /// </summary>
    private static string ReadSingleMark(AtomicElement atom)
    {
        var baked = AsNamingMarks.ReadProp(atom, "SinglePartMark");
        if (AsNumberingRules.HasIssuedMark(baked))
            return baked.Trim();
        // CombinePrefixAndNumber can return a prefix alone, such as "Column". HasIssuedMark needs
        // a digit, so that prefix-only result becomes "".
        var combined = CombineFromParts(atom,
            "SinglePartPrefix", "SinglePartNumber", "SinglePartPositionNumber");
        return AsNumberingRules.HasIssuedMark(combined) ? combined : "";
    }

    /// <summary>
    /// Follows the same baked-then-combined order and the same placeholder and digit rules as
    /// ReadSingleMark, using the preliminary properties.
    /// </summary>
    private static string ReadPreliminary(AtomicElement atom)
    {
        var baked = AsNamingMarks.ReadProp(atom, "PreliminaryPartMark");
        if (AsNumberingRules.HasIssuedMark(baked))
            return baked.Trim();
        var combined = CombineFromParts(atom,
            "PreliminaryPartPrefix", "PreliminaryPartNumber", "PreliminaryPartPositionNumber");
        return AsNumberingRules.HasIssuedMark(combined) ? combined : "";
    }

    /// <summary>
    /// Properties are read in the order given. CombinePrefixAndNumber keeps the first part that
    /// contains a digit, so Number wins over PositionNumber when both are set.
    /// </summary>
    private static string CombineFromParts(AtomicElement atom, params string[] props)
    {
        var parts = new string[props.Length];
        for (var i = 0; i < props.Length; i++)
            parts[i] = AsNamingMarks.ReadProp(atom, props[i]);
        return AsNumberingRules.CombinePrefixAndNumber(parts);
    }

    /// <inheritdoc cref="AsNumberingRules.CombinePrefixAndNumber"/>
    public static string CombinePrefixAndNumber(params string[] parts)
        => AsNumberingRules.CombinePrefixAndNumber(parts);

    /// <summary>
    /// The handle is trimmed, and a blank handle or an exception gives "".
    /// </summary>
    private static string ReadHandle(AtomicElement atom)
    {
        try
        {
            var backingObject = atom.Handle;
            return string.IsNullOrWhiteSpace(backingObject) ? "" : backingObject.Trim();
        }
        catch { return ""; }
    }

    /// <summary>
    /// A zero, negative or throwing quantity is reported as 0.
    /// </summary>
    private static int ReadNativeQuantity(AtomicElement atom)
    {
        try { var backingQty = atom.GetQuantityInModel(); return backingQty > 0 ? backingQty : 0; }
        catch { return 0; }
    }

    private static bool SafeIsMain(AtomicElement atom)
    {
        try { return atom.IsMainPart; }
        catch { return false; }
    }

    private static bool SafeIsAttached(AtomicElement atom)
    {
        try { return atom.IsAttachedPart; }
        catch { return false; }
    }

    /// <summary>
    /// Any integer text counts as a flag, with nonzero meaning true (for example "1" or "-1").
    /// Otherwise only "true" in any letter case is true, so "yes" gives false.
    /// </summary>
    private static bool ReadFlag(AtomicElement atom, string prop)
    {
        try
        {
            var raw = AsNamingMarks.ReadProp(atom, prop);
            if (int.TryParse(raw, out var f)) return f != 0;
            return string.Equals(raw, "true", StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    /// <summary>Placeholder or empty marks from CPM when numbering fields are unset.</summary>
    public static bool IsPlaceholderMark(string mark) => AsNumberingRules.IsPlaceholderMark(mark);
    /// <summary>
    /// Usable means the mark is not a placeholder and contains at least one digit.
    /// </summary>
    public static bool IsUsableMark(string mark) => AsNumberingRules.HasIssuedMark(mark);
    public static bool ContainsDigit(string mark) => AsNumberingRules.ContainsDigit(mark);
}
