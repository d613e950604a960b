/*
 * Defines immutable carriers for computed stair support geometry: plan segments, stringer lines
 * and plate outlines, support angles, temporary tread, landing and top-tread solids, and
 * anti-rattle bolts between treads. All members are init-only, so a result cannot be altered after
 * it is built. Only SupportAnglePlan derives anything: it uses its direction vectors to decide
 * whether its system line must be reversed. Direction pairs default to (1, 0), the +X axis, when
 * not set.
 */
using System;
using System.Collections.Generic;

namespace NorbeZa.Models;

public readonly record struct StairPlanSegment(double Along0, double Along1, double OriginX, double OriginY, double DirX, double DirY);

public sealed class StringerGeometry
{
    public double LeftStartX { get; init; }
    public double LeftStartY { get; init; }
    public double LeftStartZ { get; init; }
    public double LeftEndX { get; init; }
    public double LeftEndY { get; init; }
    public double LeftEndZ { get; init; }
    public double RightStartX { get; init; }
    public double RightStartY { get; init; }
    public double RightStartZ { get; init; }
    public double RightEndX { get; init; }
    public double RightEndY { get; init; }
    public double RightEndZ { get; init; }
    public double LengthMm { get; init; }
    public double AngleDegrees { get; init; }
}

public readonly record struct StringerOutlinePoint(double X, double Z);

public sealed class StringerPlateSpec
{
    public int FlightIndex { get; init; }
    public bool OmitLandingBolts { get; init; }
    /// <summary>
    /// Defaults to an empty list rather than null, so an outline left unset can be iterated without
    /// a null check.
    /// </summary>
    public IReadOnlyList<StringerOutlinePoint> OutlineXz { get; init; } = Array.Empty<StringerOutlinePoint>();

    public bool IsLeft { get; init; }
    public double InnerFaceY { get; init; }

    public bool HasPlanFrame { get; init; }
    public double? BoltAlongMin { get; init; }
    public double? BoltAlongMax { get; init; }
    public double RunDirX { get; init; } = 1.0;
    public double RunDirY { get; init; }
    public double PlaneOriginX { get; init; }
    public double PlaneOriginY { get; init; }
    public double ThicknessMm { get; init; }
    public double DepthMm { get; init; }
}

public sealed class SupportAnglePlan
{
    public string SectionType { get; init; } = "";
    public string SectionName { get; init; } = "";
    public int TreadIndex { get; init; }
    public bool IsLeft { get; init; }
    public double StartX { get; init; }
    public double StartY { get; init; }
    public double StartZ { get; init; }
    public double EndX { get; init; }
    public double EndY { get; init; }
    public double EndZ { get; init; }
    public double LengthDirX { get; init; }
    public double LengthDirY { get; init; }
    public double LengthDirZ { get; init; }
    public double InwardX { get; init; }
    public double InwardY { get; init; }
    public double InwardZ { get; init; }
    public double DownwardX { get; init; }
    public double DownwardY { get; init; }
    public double DownwardZ { get; init; }
    public double LengthMm { get; init; }
    public double DeckLengthMm { get; init; }
    public double DeckCentreX { get; init; }
    public double DeckCentreY { get; init; }

    /// <summary>
    /// Crosses the length direction with the downward direction and dots the result with the inward
    /// direction. For example, length (1,0,0) and downward (0,0,-1) give cross (0,1,0); inward
    /// (0,1,0) then gives dot 1, so true, while inward (0,-1,0) gives -1, so false. For unit,
    /// mutually perpendicular vectors the dot is near +1 or -1, and 0.5 splits the two.
    /// </summary>
    public bool LengthCrossDownEqualsInward
    {
        get
        {
            // Dot of Cross(LengthDir, DownwardDir) with InwardDir; above 0.5 means they agree.
            var cx = LengthDirY * DownwardZ - LengthDirZ * DownwardY;
            var cy = LengthDirZ * DownwardX - LengthDirX * DownwardZ;
            var cz = LengthDirX * DownwardY - LengthDirY * DownwardX;
            var dot = cx * InwardX + cy * InwardY + cz * InwardZ;
            return dot > 0.5;
        }
    }

    /// <summary>
    /// True whenever the dot is 0.5 or below, which includes degenerate cases where a direction is
    /// all zeros and the dot is 0.
    /// </summary>
    public bool ReverseSystemLineForDownwardOrientation => !LengthCrossDownEqualsInward;
}

/// <summary>
/// A simpler form than SupportAnglePlan. It runs along X between StartX and EndX at one fixed Y and
/// Z, instead of between arbitrary 3D endpoints.
/// </summary>
public sealed class SupportAngleSpec
{
    public int TreadIndex { get; init; }
    public bool IsLeft { get; init; }
    public double StartX { get; init; }
    public double EndX { get; init; }
    public double Y { get; init; }
    public double Z { get; init; }
    public double LengthMm { get; init; }
    public double DeckLengthMm { get; init; }
    public double DeckCentreX { get; init; }
}

public sealed class TemporaryTreadSolid
{
    public int Index { get; init; }
    public double NosingX { get; init; }
    public double NosingYLeft { get; init; }
    public double NosingZ { get; init; }
    public double GoingMm { get; init; }
    public double DeckLengthMm { get; init; }
    public double WidthMm { get; init; }
    public double ThicknessMm { get; init; }
    public double RiserFoldMm { get; init; }
    public double RearUpstandHeightMm { get; init; }
    public double DirX { get; init; } = 1.0;
    public double DirY { get; init; }
    /// <summary>
    /// The 89-degree fold angle applies unless set; the landing and top-tread solids share the same
    /// default.
    /// </summary>
    public double FoldAngleDegrees { get; init; } = 89.0;
}

public sealed class TemporaryLandingSolid
{
    public double StartX { get; init; }
    public double EndX { get; init; }
    public double YLeft { get; init; }
    public double WidthMm { get; init; }
    public double ZTop { get; init; }
    public double ThicknessMm { get; init; }
    public double DeckLengthMm { get; init; }
    public double FrontRiserHeightMm { get; init; }
    public double RearUpstandHeightMm { get; init; }
    public double DirX { get; init; } = 1.0;
    public double DirY { get; init; }
    public double FoldAngleDegrees { get; init; } = 89.0;
    /// <summary>
    /// The front nosing is included unless it is explicitly turned off.
    /// </summary>
    public bool IncludeFrontNosing { get; init; } = true;
}

public sealed class TemporaryTopTreadSolid
{
    public double NosingX { get; init; }
    public double NosingYLeft { get; init; }
    public double NosingZ { get; init; }
    public double LengthMm { get; init; }
    public double WidthMm { get; init; }
    public double ThicknessMm { get; init; }
    public double RiserFoldMm { get; init; }
    public double DirX { get; init; } = 1.0;
    public double DirY { get; init; }
    public double FoldAngleDegrees { get; init; } = 89.0;
}

/// <summary>
/// Anti-rattle bolt between stacked treads, drawn from a lower point to an upper point.
/// Default diameter 8 mm.
/// </summary>
public sealed class TreadAntiRattleBoltSpec
{
    public double X { get; init; }
    public double Y { get; init; }
    public double Z { get; init; }
    public double DirX { get; init; } = 1.0;
    public double DirY { get; init; }
    public double DiameterMm { get; init; } = 8.0;

    /// <summary>
    /// Besides the single X/Y/Z point and direction, the bolt carries two endpoint sets: the lower
    /// and upper front points, each with its own height.
    /// </summary>
    public double LowerFrontX { get; init; }
    public double LowerFrontY { get; init; }
    public double LowerZ { get; init; }

    public double UpperFrontX { get; init; }
    public double UpperFrontY { get; init; }
    public double UpperZ { get; init; }
}
