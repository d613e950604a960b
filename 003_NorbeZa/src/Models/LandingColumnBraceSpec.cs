namespace NorbeZa.Models;

/// <summary>Brace across a landing between its columns.</summary>
public sealed class LandingColumnBraceSpec
{
    public int LandingIndex { get; init; }
    public double MidX { get; init; }
    /// <summary>Along-run start.</summary>
    public double YStart { get; init; }
    /// <summary>Along-run end.</summary>
    public double YEnd { get; init; }
    public double ZBottom { get; init; }
    public double ZTop { get; init; }
    /// <summary>True when the geometry is given in a plan frame (run direction and plane origin).</summary>
    public bool HasPlanFrame { get; init; }
    /// <summary>
    /// With RunDirY at 0, an unset spec runs along +X.
    /// </summary>
    public double RunDirX { get; init; } = 1;
    public double RunDirY { get; init; }
    public double PlaneOriginX { get; init; }
    public double PlaneOriginY { get; init; }
    /// <summary>
    /// Unless set, the brace flat is 80 mm wide and 10 mm thick.
    /// </summary>
    public double WidthMm { get; init; } = 80;
    public double ThicknessMm { get; init; } = 10;
}
