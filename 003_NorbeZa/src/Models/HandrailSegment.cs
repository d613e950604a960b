namespace NorbeZa.Models;

/// <summary>
/// One straight piece of a handrail system line on one side, from start to end. Kind tags the
/// piece ("Flight", "Landing", "TopDownturn", "BottomReturn", "Knee", ...).
/// </summary>
public sealed class HandrailSegment
{
    public string Kind { get; init; } = string.Empty;
    public bool IsLeft { get; init; }
    public double StartX { get; init; }
    public double StartY { get; init; }
    public double StartZ { get; init; }
    public double EndX { get; init; }
    public double EndY { get; init; }
    public double EndZ { get; init; }

    /// <summary>3D length from start to end.</summary>
    public double LengthMm
    {
        get
        {
            double dx = EndX - StartX, dy = EndY - StartY, dz = EndZ - StartZ;
            return Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }
    }
}
