namespace NorbeZa.Models;

/// <summary>
/// Placement frame of one wall handrail bracket: origin on the rail, unit axes along the rail,
/// toward the wall and up, with the stand-off and the CHS diameter it carries.
/// </summary>
public sealed class HandrailBracketSpec
{
    public bool IsLeft { get; init; }
    public double OriginX { get; init; }
    public double OriginY { get; init; }
    public double OriginZ { get; init; }
    public double AxisAlongX { get; init; }
    public double AxisAlongY { get; init; }
    public double AxisAlongZ { get; init; }
    public double AxisToWallX { get; init; }
    public double AxisToWallY { get; init; }
    public double AxisToWallZ { get; init; }
    public double AxisUpX { get; init; }
    public double AxisUpY { get; init; }
    public double AxisUpZ { get; init; }
    public string BlockName { get; init; } = string.Empty;
    public double StandOffMm { get; init; }
    public double ChsOuterDiameterMm { get; init; }
}
