/*
 * Holds the U-shape frame results as init-only values with no logic of its own, so they can be set
 * only in an object initializer and any property left out keeps its type's default.
 */
namespace NorbeZa.Calculations;

/// <summary>
/// Result of running the 2-flight major-rectangle math for a U shape.
/// </summary>
public sealed class UShapeFrame
{
    /// <summary>
    /// The D and W pairs are plain doubles with no range checks here, so a negative or NaN value
    /// passes through unchanged to any reader.
    /// </summary>
    public double D1X { get; init; }
    public double D1Y { get; init; }
    public double W1X { get; init; }
    public double W1Y { get; init; }
    public double D2X { get; init; }
    public double D2Y { get; init; }
    public double W2X { get; init; }
    public double W2Y { get; init; }

    /// <summary>
    /// Points are grouped by flight, F1 then F2, and only F2 has foot points.
    /// </summary>
    public UPoint F1Origin       { get; init; }
    public UPoint F1LandingInner { get; init; }
    public UPoint F1LandingOuter { get; init; }
    public UPoint F2Origin       { get; init; }
    public UPoint F2LandingInner { get; init; }
    public UPoint F2LandingOuter { get; init; }
    public UPoint F2FootInner    { get; init; }
    public UPoint F2FootOuter    { get; init; }

    public UPoint LandingOuterLeft  { get; init; }
    public UPoint LandingOuterRight { get; init; }

    public UPoint LandingFrontEdgeA { get; init; }
    public UPoint LandingFrontEdgeB { get; init; }
    public UPoint LandingBackEdgeA  { get; init; }
    public UPoint LandingBackEdgeB  { get; init; }
    public UPoint LandingSideEdgeA  { get; init; }
    public UPoint LandingSideEdgeB  { get; init; }

    /// <summary>
    /// These totals are stored alongside the points rather than derived from them, so nothing in
    /// this class keeps the two consistent.
    /// </summary>
    public double FlightSpacingMm     { get; init; }
    public double FlightClearWidthMm  { get; init; }
    public double OverallUWidthMm     { get; init; }
    public double LandingLengthMm     { get; init; }

    public double Flight1RunMm { get; init; }
    public double Flight2RunMm { get; init; }
}
