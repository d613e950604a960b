/*
 * Holds one drawing piece as read for BomAggregator, which groups pieces into BomLine rows; all
 * properties are init-only.
 */
namespace NorbeZa.Bom;

using NorbeZa.AdvanceSteel;

public sealed class BomPiece
{
    /// <summary>
    /// The grouping key of last resort, and the line key for unique-location pieces.
    /// </summary>
    public string Handle { get; init; } = "";
    /// <summary>Raw AS Mark (before A1-1 rule normalisation).</summary>
    public string Mark { get; init; } = "";
    /// <summary>ObjectId.Mark for plates/members ("PL1").</summary>
    public string SingleMark { get; init; } = "";
    /// <summary>Blank for loose / no real assembly.</summary>
    public string AssemblyMark { get; init; } = "";
    public string Role { get; init; } = "";
    public string Category { get; init; } = "";
    public string Description { get; init; } = "";
    public string Material { get; init; } = "";
    public string Coating { get; init; } = "";
    public double LengthMm { get; init; }
    /// <summary>
    /// A value of 1 mm or less is treated as absent, and the cut length stands in.
    /// </summary>
    public double SystemLengthMm { get; init; }
    public double WidthMm { get; init; }
    public double ThicknessMm { get; init; }
    public double UnitWeightKg { get; init; }
    public bool IsPlate { get; init; }
    /// <summary>
    /// Used as the grouping key when Mark is blank, and as the bolt kit key when ItemNumber is
    /// blank.
    /// </summary>
    public string EqualKey { get; init; } = "";
    public AsNumberingMode NumberingMode { get; init; }
    public string ItemNumber { get; init; } = "";
    public string Supplier { get; init; } = "";
    /// <summary>
    /// The aggregator counts zero or a negative value as one piece.
    /// </summary>
    public int Count { get; init; } = 1;
}
