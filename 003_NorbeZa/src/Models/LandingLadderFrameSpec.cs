using System.Collections.Generic;

namespace NorbeZa.Models;

/// <summary>Landing ladder frame — one half (front or back) of a landing.</summary>
public sealed class LandingLadderFrameSpec
{
    /// <summary>
    /// A landing's front and back halves are separate specs that share this index.
    /// </summary>
    public int LandingIndex { get; init; }
    /// <summary>True for the front half; false for the back half.</summary>
    public bool IsFrontHalf { get; init; }
    /// <summary>Rail length along the run axis.</summary>
    public double RailLengthMm { get; init; }
    /// <summary>Rail vertical depth in the frame plane.</summary>
    public double RailDepthMm { get; init; }
    /// <summary>Rail plate thickness.</summary>
    public double RailThicknessMm { get; init; }
    /// <summary>Top of the rails.</summary>
    public double TopZ { get; init; }
    /// <summary>Angle ribs between the rails and the columns.</summary>
    public IReadOnlyList<SupportAnglePlan> Ribs { get; init; } = System.Array.Empty<SupportAnglePlan>();
    /// <summary>Rails of this frame half.</summary>
    public IReadOnlyList<LandingLadderRailSpec> Rails { get; init; } = System.Array.Empty<LandingLadderRailSpec>();
}

/// <summary>One ladder rail plate as a closed XZ outline on the frame plane.</summary>
public sealed class LandingLadderRailSpec
{
    public bool IsLeft { get; init; }
    /// <summary>Rail's inner face in along-run Y.</summary>
    public double InnerFaceY { get; init; }
    /// <summary>Rail thickness along the run.</summary>
    public double ThicknessMm { get; init; }
    /// <summary>Rail height in the frame plane (vertical).</summary>
    public double DepthMm { get; init; }
    /// <summary>
    /// These are closed-outline points, read as X along the plane and Z up. When HasPlanFrame is
    /// set, X is U along the run.
    /// </summary>
    public IReadOnlyList<StringerOutlinePoint> OutlineXz { get; init; } = System.Array.Empty<StringerOutlinePoint>();
    /// <summary>True when the outline is given in plane coordinates (U along run).</summary>
    public bool HasPlanFrame { get; init; }
    /// <summary>
    /// With RunDirY at 0, the default run direction is +X.
    /// </summary>
    public double RunDirX { get; init; } = 1;
    public double RunDirY { get; init; }
    public double PlaneOriginX { get; init; }
    public double PlaneOriginY { get; init; }
    /// <summary>True when the outline spans across the run in U.</summary>
    public bool SpansAcross { get; init; }
}

/// <summary>Point of a closed plate outline in plan (XY).</summary>
public readonly record struct ColumnPlatePoint(double X, double Y);
/// <summary>Point of a closed plate outline on a vertical plane (XZ).</summary>
public readonly record struct ColumnPlatePointXz(double X, double Z);
/// <summary>Point of a closed plate outline on a vertical plane (YZ).</summary>
public readonly record struct ColumnPlatePointYz(double Y, double Z);

/// <summary>A vertical landing support column with its base plate (closed XY outline) and its
/// stringer end plate (closed XZ outline on the column's vertical plane).</summary>
public sealed class LandingSupportColumnSpec
{
    public int LandingIndex { get; init; }
    public bool IsLeft { get; init; }
    public double CenterX { get; init; }
    public double CenterY { get; init; }
    public double ColumnBottomZ { get; init; }
    public double ColumnTopZ { get; init; }
    public double ShsSizeMm { get; init; }
    public double ShsWallMm { get; init; }
    /// <summary>
    /// RunDirX defaults to 1 and RunDirY to 0, which gives a +X run when neither is set.
    /// </summary>
    public double RunDirX { get; init; } = 1;
    public bool HasPlanFrame { get; init; }
    public double RunDirY { get; init; }
    /// <summary>
    /// Both plate outlines default to empty arrays rather than null, so they can be enumerated
    /// without a null check.
    /// </summary>
    public IReadOnlyList<ColumnPlatePoint> BasePlateXy { get; init; } = System.Array.Empty<ColumnPlatePoint>();
    public IReadOnlyList<ColumnPlatePointXz> EndPlateXz { get; init; } = System.Array.Empty<ColumnPlatePointXz>();
    public double BasePlateThicknessMm { get; init; }
    public double FflZ { get; init; }
    public double EndPlateOriginX { get; init; }
    public double EndPlateOriginY { get; init; }
    public double EndPlateMidY { get; init; }
    public double EndPlateAlong0 { get; init; }
    public double EndPlateThicknessMm { get; init; }
    public double StringerContactFaceY { get; init; }
}
