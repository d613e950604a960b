/*
 * Defines immutable result types for talnevel centreline geometry. A single TalnevelResult holds
 * the run and perpendicular directions, the rail and kick heights, and lists of posts, rail
 * segments, kick segments, glass panels and connectors. Every list defaults to an empty array and
 * every string to a fixed value, so members left unset are never null. Each element carries its
 * own Index and coordinates.
 */
using System;
using System.Collections.Generic;

namespace NorbeZa.Talnevel;

/// <summary>Result of talnevel centreline geometry (posts, rails, kick segments, glass infill).</summary>
public sealed class TalnevelResult
{
    public double LengthMm { init; get; }
    public double FflZ { init; get; }
    public double ActualPitchMm { init; get; }
    public int SpaceCount { init; get; }

    public double RunDirX { init; get; }
    public double RunDirY { init; get; }
    public double PerpX { init; get; }
    public double PerpY { init; get; }

    public double TopRailZ { init; get; }
    public double MidRailZ { init; get; }
    public double KickBottomZ { init; get; }
    public double KickTopZ { init; get; }

    /// <summary>
    /// Empty-array defaults let a result that has only some element kinds be iterated without null
    /// checks.
    /// </summary>
    public IReadOnlyList<TalnevelPostStation> Posts { init; get; } = Array.Empty<TalnevelPostStation>();
    public IReadOnlyList<TalnevelRailSegment> RailSegments { init; get; } = Array.Empty<TalnevelRailSegment>();
    public IReadOnlyList<TalnevelKickSegment> KickSegments { init; get; } = Array.Empty<TalnevelKickSegment>();
    public IReadOnlyList<TalnevelGlassPanel> GlassPanels { init; get; } = Array.Empty<TalnevelGlassPanel>();
    public IReadOnlyList<TalnevelConnector> Connectors { init; get; } = Array.Empty<TalnevelConnector>();

    public string Message { init; get; } = "";
}

public sealed class TalnevelPostStation
{
    public double X { init; get; }
    public double Y { init; get; }
    public double DeckTopZ { init; get; }
    public double BottomZ { init; get; }
    public double TopZ { init; get; }
    public int Index { init; get; }
    public bool IsEnd { init; get; }
    /// <summary>
    /// This default item number is used when none is supplied; rail segments and glass panels
    /// follow the same pattern with their own defaults.
    /// </summary>
    public string ItemNumber { init; get; } = "25SPI";
}

public sealed class TalnevelRailSegment
{
    public TalnevelRailKind Kind { init; get; }
    public double X0 { init; get; }
    public double Y0 { init; get; }
    public double Z0 { init; get; }
    public double X1 { init; get; }
    public double Y1 { init; get; }
    public double Z1 { init; get; }
    public double LengthMm { init; get; }
    public int Index { init; get; }
    public string ItemNumber { init; get; } = "160234";
}

public sealed class TalnevelGlassPanel
{
    public double X0 { init; get; }
    public double Y0 { init; get; }
    public double X1 { init; get; }
    public double Y1 { init; get; }
    public double BottomZ { init; get; }
    public double TopZ { init; get; }
    /// <summary>
    /// Glass panels default to a thickness of 10 mm unless set.
    /// </summary>
    public double ThicknessMm { init; get; } = 10.0;
    public int Index { init; get; }
    public string ItemNumber { init; get; } = "GLASS-10-TOUGH";
}

public sealed class TalnevelKickSegment
{
    public double X0 { init; get; }
    public double Y0 { init; get; }
    public double X1 { init; get; }
    public double Y1 { init; get; }
    public double BottomZ { init; get; }
    public double TopZ { init; get; }
    public double LengthMm { init; get; }
    public int Index { init; get; }
}

public sealed class TalnevelConnector
{
    public TalnevelConnectorKind Kind { init; get; }
    /// <summary>Part-catalogue code; empty when not set.</summary>
    public string PartCode { init; get; } = "";
    public string CadName { init; get; } = "";
    /// <summary>
    /// Quantity defaults to 1, so a connector created without it counts once.
    /// </summary>
    public int Quantity { init; get; } = 1;
    public double X { init; get; }
    public double Y { init; get; }
    public double Z { init; get; }
    /// <summary>
    /// There are two direction vectors, and both default to all zeros, so an unset one points
    /// nowhere.
    /// </summary>
    public double DirX { init; get; }
    public double DirY { init; get; }
    public double DirZ { init; get; }
    public double Dir2X { init; get; }
    public double Dir2Y { init; get; }
    public double Dir2Z { init; get; }
    public string Note { init; get; } = "";
}
