namespace NorbeZa.Models;

/// <summary>
/// One folded-plate tread: deck with a front riser fold and a rear upstand. DirX defaults to 1,
/// so an unset direction is +X.
/// </summary>
public sealed class FoldedTreadSpec
{
    public int Index { get; init; }
    public double NosingX { get; init; }
    public double NosingYLeft { get; init; }
    public double NosingZ { get; init; }
    public double GoingMm { get; init; }
    public double DeckLengthMm { get; init; }
    public double WidthMm { get; init; }
    public double ThicknessMm { get; init; }
    public double FrontRiserHeightMm { get; init; }
    public double RearUpstandHeightMm { get; init; }
    public double DirX { get; init; } = 1.0;
    public double DirY { get; init; }
    public double FoldAngleDegrees { get; init; } = 89.0;
}
