/*
 * Describes an L-shaped landing as plan points and direction pairs at height Z, and bundles it
 * with the stringers, columns, handrails, posts, knee rails, brackets and the rail audit and
 * acceptance results built around it. Both classes only hold data. Their values are set once
 * through required init properties and only read after that.
 */
using NorbeZa.Models;

namespace NorbeZa.Calculations;

public sealed class LShapeLanding
{
    public required (double X, double Y) OriginEntry { get; init; }
    public required (double X, double Y) OriginFar { get; init; }
    public required (double X, double Y) LeftEntry { get; init; }
    public required (double X, double Y) LeftFar { get; init; }
    public required (double X, double Y) ArrivalDir { get; init; }
    public required (double X, double Y) WidthDir { get; init; }
    public required (double X, double Y) Flight2Origin { get; init; }
    public required (double X, double Y) Flight2Left { get; init; }
    public required (double X, double Y) Flight2Dir { get; init; }
    public double Z { get; init; }

    /// <summary>
    /// Gives the origin edge from entry to far, then the left edge from far to entry, so
    /// consecutive points follow the outline rather than cross it.
    /// </summary>
    public (double X, double Y)[] Corners =>
    [
        OriginEntry, OriginFar, LeftFar, LeftEntry
    ];
}

public sealed class LShapeAssembly
{
    public required LShapeLanding Landing { get; init; }
    public required IReadOnlyList<StringerPlateSpec> Stringers { get; init; }
    /// <summary>
    /// Counts stringers whose FlightIndex is negative. It is recomputed over the whole list on
    /// every read.
    /// </summary>
    public int LandingMemberCount =>
        Stringers.Count(s => s.FlightIndex < 0);
    public required IReadOnlyList<LandingSupportColumnSpec> Columns { get; init; }
    public required IReadOnlyList<HandrailSegment> Handrails { get; init; }
    public required IReadOnlyList<HandrailPostSpec> Posts { get; init; }
    public required IReadOnlyList<KneeRailPiece> KneePieces { get; init; }
    public required IReadOnlyList<HandrailBracketSpec> Brackets { get; init; }
    public required HandrailDimAudit RailDim { get; init; }
    public required HandrailAcceptance RailAcceptance { get; init; }
}
