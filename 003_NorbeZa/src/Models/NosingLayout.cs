using System;
using System.Collections.Generic;

namespace NorbeZa.Models;

/// <summary>One nosing reference point of the stair.</summary>
public sealed class NosingPoint
{
    public int Index { get; init; }
    public double X { get; init; }
    public double Y { get; init; }
    public double Z { get; init; }
    /// <summary>
    /// DirY defaults to 0 and DirX to 1, meaning a run along +X.
    /// </summary>
    public double DirY { get; init; }
    /// <summary>Run-axis direction X component; 1 for a straight flight along +X.</summary>
    public double DirX { get; init; } = 1;
    public double AlongMm { get; init; }
    public bool IsTopLandingReference { get; init; }
}

/// <summary>
/// Runtime nosing layout after run type and turn.
/// </summary>
public sealed class NosingLayout
{
    public StairRunKind RunKind { get; init; }
    public StairTurnHand TurnHand { get; init; }
    public double InsertionX { get; init; }
    public double InsertionY { get; init; }
    public double InsertionZ { get; init; }
    public double GoingMm { get; init; }
    /// <summary>Actual riser height.</summary>
    public double ActualRiseMm { get; init; }
    public double StairWidthMm { get; init; }
    /// <summary>Nosing strip width.</summary>
    public double NosingStripWidthMm { get; init; }
    public int FlightCount { get; init; }
    /// <summary>Landing structure length along run.</summary>
    public double LandingLengthMm { get; init; }
    /// <summary>Landing extent across the flight; not tread width.</summary>
    public double LandingSpanMm { get; init; }
    /// <summary>Landing plate size across the flight; falls back to stair width.</summary>
    public double LandingAcrossMm =>
        Math.Abs(LandingSpanMm) > 1.0 ? LandingSpanMm : StairWidthMm;

    /// <summary>World corner of a landing band rectangle for a nosing reference point.</summary>
    public (double WorldX, double WorldY, double AcrossMm) LandingPlateOrigin(NosingPoint start)
    {
        double across = LandingAcrossMm;
        double absAcross = Math.Abs(across);
        // This repeats the width fallback from LandingAcrossMm, so the band size is never taken
        // from a span under 1 mm.
        if (absAcross < 1.0)
            absAcross = StairWidthMm;

        // When the span is zero or positive, the nosing point itself is the band corner.
        if (across >= 0)
            return (start.X, start.Y, absAcross);

        // (−DirY, DirX) is the run direction turned 90° anticlockwise in plan. It is normalised so
        // the offset stays in mm, with +Y as the fallback for a zero direction.
        double ex = -start.DirY;
        double ey = start.DirX;
        double len = Math.Sqrt(ex * ex + ey * ey);
        if (len < 1e-9)
        {
            ex = 0;
            ey = 1;
        }
        else
        {
            ex /= len;
            ey /= len;
        }

        // For a negative span, the corner moves back along that perpendicular by the span minus
        // the stair width. For a span of −1500 and width 1000 on a +X run, the corner moves to Y −
        // 500.
        double oppositeSign = absAcross - StairWidthMm;
        return (
            start.X - ex * oppositeSign,
            start.Y - ey * oppositeSign,
            absAcross);
    }

    /// <summary>Number of tread nosings.</summary>
    public int TreadNosingCount { get; init; }
    public IReadOnlyList<int> RisersPerFlight { get; init; } = Array.Empty<int>();
    public IReadOnlyList<NosingPoint> LeftNosings { get; init; } = Array.Empty<NosingPoint>();
    public IReadOnlyList<NosingPoint> RightNosings { get; init; } = Array.Empty<NosingPoint>();
    public IReadOnlyList<NosingPoint> IntermediateLandingStartsLeft { get; init; } = Array.Empty<NosingPoint>();
    public IReadOnlyList<NosingPoint> IntermediateLandingEndsLeft { get; init; } = Array.Empty<NosingPoint>();
    public NosingPoint TopLandingLeft { get; init; }

    /// <summary>Chained per-flight plan segments.</summary>
    public IReadOnlyList<StairPlanSegment> PlanSegments { get; init; } = Array.Empty<StairPlanSegment>();
}
