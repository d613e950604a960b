namespace NorbeZa.Models;

/// <summary>
/// Output block of the geometry calculator.
/// </summary>
public sealed class StairGeometry
{
    /// <summary>Number of risers.</summary>
    public int NumberOfRisers { get; init; }

    /// <summary>Actual riser height used for geometry.</summary>
    public double ActualRiserHeightMm { get; init; }

    /// <summary>Number of goings.</summary>
    public int NumberOfGoings { get; init; }

    /// <summary>Horizontal run across all goings.</summary>
    public double TotalHorizontalRunMm { get; init; }

    /// <summary>Along-run length including landing structures.</summary>
    public double OverallLengthIncludingLandingsMm { get; init; }

    /// <summary>Stair pitch angle in degrees.</summary>
    public double StairAngleDegrees { get; init; }

    /// <summary>
    /// This is the stringer length along the slope, in mm, as opposed to the horizontal
    /// TotalHorizontalRunMm.
    /// </summary>
    public double SlopingStringerLengthMm { get; init; }
}
