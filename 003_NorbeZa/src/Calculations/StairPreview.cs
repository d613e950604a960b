/*
 * Holds the plan geometry of a stair preview in millimetres. A layout carries the run kind, turn
 * hand, width, flight counts and an ordered list of bays, plus the overall bounds. Each bay is a
 * flight, landing or top platform, with its origin, end point, width components and tread offsets
 * along the run.
 */
using NorbeZa.Models;

namespace NorbeZa.Calculations;

/// <summary>Geometry of one flight bay / landing / top platform (mm).</summary>
public sealed class StairPreviewBay
{
    public StairPreviewBayKind Kind { get; init; }
    public int FlightIndex { get; init; }
    public int Risers { get; init; }
    public int Goings { get; init; }
    /// <summary>Treads along run in mm.</summary>
    public IReadOnlyList<double> TreadOffsetsAlongRunMm { get; init; } = Array.Empty<double>();
    /// <summary>
    /// Landings and tops get fixed names; any other kind shows its riser count, so a bay with 12
    /// risers reads "12R".
    /// </summary>
    public string Label => Kind switch
    {
        StairPreviewBayKind.Landing => "Landing",
        StairPreviewBayKind.Top => "Top",
        _ => $"{Risers}R",
    };
    public double OriginX { get; init; }
    public double OriginY { get; init; }
    public double EndX { get; init; }
    public double EndY { get; init; }
    public double WidthX { get; init; }
    public double WidthY { get; init; }
}

/// <summary>Full preview layout (mm).</summary>
public sealed class StairPreviewLayout
{
    public StairRunKind RunKind { get; init; }
    public StairTurnHand TurnHand { get; init; }
    /// <summary>Stair width across the run in mm.</summary>
    public double WidthMm { get; init; }
    public IReadOnlyList<int> Flights { get; init; } = Array.Empty<int>();
    public IReadOnlyList<StairPreviewBay> Bays { get; init; } = Array.Empty<StairPreviewBay>();
    public double MinX { get; init; }
    public double MinY { get; init; }
    public double MaxX { get; init; }
    public double MaxY { get; init; }
    /// <summary>
    /// Both extents are floored at 1, so a layout whose bounds collapse (MaxX 500, MinX 500) still
    /// gives a positive extent of 1 rather than 0.
    /// </summary>
    public double ExtentX => Math.Max(1, MaxX - MinX);
    public double ExtentY => Math.Max(1, MaxY - MinY);
    /// <summary>Number of <see cref="StairPreviewBayKind.Landing"/> bays.</summary>
    public int IntermediateLandingCount => Bays.Count(b => b.Kind == StairPreviewBayKind.Landing);
}
