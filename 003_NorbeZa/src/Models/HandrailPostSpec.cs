namespace NorbeZa.Models;

/// <summary>
/// One SHS handrail post with its fin plate (closed YZ outline) and bolt holes on the stringer
/// outer face. The plan frame (RunDir / PlaneOrigin) is set once the post is mapped to world plan.
/// </summary>
public sealed class HandrailPostSpec
{
    public bool IsLeft { get; init; }
    public double CenterX { get; init; }
    public double CenterY { get; init; }
    public bool IsEndTerminal { get; init; }
    public double PostBottomZ { get; init; }
    public double PostTopZ { get; init; }
    public double ShsSizeMm { get; init; }
    public double ShsWallMm { get; init; }
    public IReadOnlyList<ColumnPlatePointYz> FinPlateYz { get; init; } = System.Array.Empty<ColumnPlatePointYz>();
    public double FinPlateMidX { get; init; }
    public double FinPlateThicknessMm { get; init; }
    public double StringerOuterFaceY { get; init; }
    public double StringerTopZ { get; init; }
    public double FinPlateTopZ { get; init; }
    public IReadOnlyList<ColumnPlatePointYz> BoltHolesYz { get; init; } = System.Array.Empty<ColumnPlatePointYz>();
    /// <summary>True when the fin plate and bolt values are in plane coordinates (U along run).</summary>
    public bool HasPlanFrame { get; init; }
    /// <summary>
    /// With RunDirY at 0, the default run direction is +X.
    /// </summary>
    public double RunDirX { get; init; } = 1;
    public double RunDirY { get; init; }
    public double PlaneOriginX { get; init; }
    public double PlaneOriginY { get; init; }
}
