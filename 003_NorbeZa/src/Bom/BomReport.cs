/*
 * BomLine is one aggregated row whose totals are computed from its quantity, and BomReport carries
 * the rows with job details and report-wide totals.
 */
using System;
using System.Collections.Generic;

namespace NorbeZa.Bom;

public sealed record BomLine
{
    public int LineNo { get; init; }
    public string Mark { get; init; } = "";
    public string AssemblyMark { get; init; } = "";
    public string OrderLabel { get; init; } = "";
    public int Qty { get; init; }
    public string Category { get; init; } = "";
    public string Role { get; init; } = "";
    public string Section { get; init; } = "";
    public string Description { get; init; } = "";
    public string Material { get; init; } = "";
    public string Coating { get; init; } = "";
    /// <summary>Plate L×W×t, or mm length for bars.</summary>
    public string SizeNote { get; init; } = "";
    public string ItemNumber { get; init; } = "";
    public string Supplier { get; init; } = "";
    public double LengthMm { get; init; }
    public double SystemLengthMm { get; init; }
    public double UnitWeightKg { get; init; }
    /// <summary>
    /// Computed from the already rounded unit weight: 12.345 kg × 4 gives 49.38.
    /// </summary>
    public double TotalWeightKg => Math.Round(UnitWeightKg * Qty, 2);
    /// <summary>
    /// Zero or negative lengths give 0 rather than a negative total; TotalLengthM builds on this.
    /// </summary>
    public double TotalLengthMm => LengthMm > 0 ? Math.Round(LengthMm * Qty, 1) : 0;
    public double LengthM => LengthMm > 0 ? LengthMm / 1000.0 : 0;
    public double TotalLengthM => TotalLengthMm > 0 ? TotalLengthMm / 1000.0 : 0;
}

public sealed class BomReport
{
    public string JobTitle { get; init; } = "Material List";
    public string DrawingName { get; init; } = "";
    public DateTime GeneratedUtc { get; init; } = DateTime.UtcNow;
    public IReadOnlyList<BomLine> Lines { get; init; } = Array.Empty<BomLine>();
    /// <summary>
    /// BomAggregator.Build never fills this, and unlike the other properties it can be set after
    /// construction.
    /// </summary>
    public IReadOnlyList<BomLine> ReferenceLines { get; set; } = Array.Empty<BomLine>();
    public int PieceCount { get; init; }
    public double TotalWeightKg { get; init; }
    public double TotalLengthM { get; init; }
}
