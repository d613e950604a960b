namespace NorbeZa.Models;

/// <summary>Point of a fixing tab outline in plan (XY).</summary>
public readonly record struct FixingTabOutlinePoint(double X, double Y);

/// <summary>
/// One fixing-down tab: a plate at FFL (thickness down), welded to the stringer inner face at
/// WeldFaceY, with filleted free corners and an optional floor-fixing hole.
/// </summary>
public sealed class FixingDownTabSpec
{
    public bool IsLeft { get; init; }
    public IReadOnlyList<FixingTabOutlinePoint> OutlineXy { get; init; } = System.Array.Empty<FixingTabOutlinePoint>();
    /// <summary>Indices into OutlineXy of the corners to fillet.</summary>
    public IReadOnlyList<short> FilletVertexIndices { get; init; } = System.Array.Empty<short>();
    public double FflZ { get; init; }
    public double ThicknessMm { get; init; }
    public double FilletRadiusMm { get; init; }
    public double WeldFaceY { get; init; }
    public (double X, double Y)? HoleCenterXy { get; init; }
    public double HoleDiameterMm { get; init; }
}
