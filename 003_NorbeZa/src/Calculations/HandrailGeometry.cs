using System.Collections.Generic;

namespace NorbeZa.Calculations;
/// <summary>Input dimensions for one handrail line run-off / downturn set.</summary>
/// <param name="BottomFflToTopMm">Vertical from bottom flight FFL to top of handrail at the bottom landing.</param>
/// <param name="FlightNosingToTopMm">Vertical from nosing line on the bottom flight to top of handrail on that flight.</param>
/// <param name="LandingToTopMm">Vertical from bottom landing FFL to top of handrail on the landing.</param>
/// <param name="TopFflToTopMm">Two-top: vertical from top flight FFL to top of handrail at the top of the opening.</param>
/// <param name="BottomRunoffPlanMm">Plan length of run-off at bottom of flight from local origin to nosing tip.</param>
/// <param name="TopRunoffPlanMm">Two-top: same as the bottom plan run-off for the bottom flight of the top set.</param>
/// <param name="BottomRunoffCentrelineMm">Arc length along path polyline from local origin through winder ends until the nosing tip.</param>
/// <param name="TopRunoffCentrelineMm">Two-top: same as the bottom centreline run-off for the bottom flight of the top set.</param>
/// <param name="BottomDownturnOuterMm">Arc length on the same spine for the bottom downturn (outer geometry); optional.</param>
/// <param name="TopDownturnOuterMm">Two-top: downturn arc on the outer spine for the top opening; optional.</param>
public readonly record struct HandrailDimAudit(
    double BottomFflToTopMm,
    double FlightNosingToTopMm,
    double LandingToTopMm,
    double TopFflToTopMm,
    double BottomRunoffPlanMm,
    double TopRunoffPlanMm,
    double BottomRunoffCentrelineMm,
    double TopRunoffCentrelineMm,
    double BottomDownturnOuterMm = double.NaN,
    double TopDownturnOuterMm = double.NaN);
/// <summary>Acceptance outcome with per-check messages when not passing.</summary>
public readonly record struct HandrailAcceptance(
    bool Pass,
    IReadOnlyList<string> Failures);
/// <summary>
/// Single corner bisector cut shared between two handrail segments.
/// <see cref="IndexA"/> and <see cref="IndexB"/> are the positions of the two segments;
/// <see cref="X"/> / <see cref="Y"/> / <see cref="Z"/> is the corner origin
/// shared by both segments. The cut-normal pair is A's cut normal and B's cut normal.
/// </summary>
public readonly record struct HandrailCornerMitre
{
    /// <summary>
    /// Init-only, so a mitre cannot change once built. A default instance has both indices at zero
    /// and every normal at zero length, so it describes no usable cut.
    /// </summary>
    public int IndexA { get; init; }
    public int IndexB { get; init; }
    /// <summary>
    /// One origin serves both segments because each segment's cut plane passes through this same
    /// corner point.
    /// </summary>
    public double X { get; init; }
    public double Y { get; init; }
    public double Z { get; init; }
    /// <summary>
    /// A's and B's normals are kept as separate triples. Record equality compares these doubles
    /// exactly, so two mitres that differ only by rounding are not equal.
    /// </summary>
    public double CutNxA { get; init; }
    public double CutNyA { get; init; }
    public double CutNzA { get; init; }
    public double CutNxB { get; init; }
    public double CutNyB { get; init; }
    public double CutNzB { get; init; }
}
