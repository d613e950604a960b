/*
 * Lays out the plan corners of a U-shaped stair from one origin, a direction and sizes. Build
 * validates the sizes, derives every corner by stepping along the normalised direction and its
 * width vector with the local Along helper, and returns them in a UShapeFrame. FormatDiagnostic
 * turns a finished frame into text. Every point keeps the origin's Z.
 */
using System;

namespace NorbeZa.Calculations;

/// <summary>
/// Master geometry for a two-flight stair that turns back at a landing (U-shape).
/// PURE MATH ONLY.
/// </summary>
public static class UShapeMaster
{
    /// <summary>
    /// Default gap between the two flights' inner edges. 0 = both inner edges
    /// flush. Larger = wider gap, no upper cap defined.
    /// </summary>
    public const double DefaultFlightGapMm = 50.0d;

    public static UShapeFrame Build(
        double originX,
        double originY,
        double originZ,
        double dirX,
        double dirY,
        double stairWidthMm,
        double flightGapMm,
        double landingLengthMm,
        double flight1RunMm,
        double flight2RunMm)
    {
        // Moves a point dist along (dx, dy) in plan and keeps its Z, which is why every frame
        // point shares originZ.
        static UPoint Along(UPoint x, double dx, double dy, double dist) =>
            new(x.X + (dx * dist), x.Y + (dy * dist), x.Z);

        // A zero or negative width, landing length or run throws, but a gap of exactly 0 is
        // accepted.
        if (stairWidthMm <= 0d)
        {
            throw new ArgumentOutOfRangeException(nameof(stairWidthMm));
        }

        if (flightGapMm < 0d)
        {
            throw new ArgumentOutOfRangeException(nameof(flightGapMm));
        }

        if (landingLengthMm <= 0d)
        {
            throw new ArgumentOutOfRangeException(nameof(landingLengthMm));
        }

        if (flight1RunMm <= 0d || flight2RunMm <= 0d)
        {
            throw new ArgumentOutOfRangeException(nameof(flight1RunMm));
        }

        (double d1x, double d1y) = StairLookingUp.NormalizeDir(dirX, dirY);
        (double w1x, double w1y) = StairPlanMath.WidthVec(d1x, d1y);

        // Flight 2 runs opposite to flight 1.
        double d2x = -d1x;
        // d2 and w2 are only handed back in the frame; every point below is built from d1 and w1.
        double d2y = -d1y;
        double w2x = -w1x;
        double w2y = -w1y;

        var origin = new UPoint(originX, originY, originZ);
        var f1Origin = origin;

        // Far edge of flight 1's width, then shifted sideways by the gap.
        UPoint faceStart = Along(origin, w1x, w1y, stairWidthMm);
        UPoint f1LandingOuter = Along(f1Origin, d1x, d1y, flight1RunMm);
        UPoint f1LandingInner = Along(faceStart, d1x, d1y, flight1RunMm);

        // footShift feeds only f2LandingOuter. Example with width 1000, gap 50, run1 3000, run2
        // 2500: the foot's inner corner lands 500 along and 1050 across, and F2FootOuter lands
        // 2050 across; a flight 2 longer than flight 1 puts the foot behind the origin.
        double footShift = stairWidthMm + flightGapMm;
        // Flight 2's foot sits flight2RunMm back from the landing, at along flight1RunMm - flight2RunMm.
        UPoint f2FootInner = Along(Along(faceStart, w1x, w1y, flightGapMm), d1x, d1y, flight1RunMm - flight2RunMm);
        // Same example: along 3000, across 1050.
        UPoint f2LandingInner = Along(f1LandingInner, w1x, w1y, flightGapMm);
        // Shifted across from flight 1's outer landing corner by two widths plus the gap.
        UPoint f2LandingOuter = Along(f1LandingOuter, w1x, w1y, footShift + stairWidthMm);
        // Example: run 3000, landing 1000, width 1000, gap 50 put F2Origin at along 3000, across
        // 2050.
        UPoint f2Origin = f2LandingOuter;

        UPoint landingFrontLeft = f1LandingOuter;
        // Back corners push both outer landing corners a further landingLengthMm along d1.
        UPoint landingBackLeft = Along(f1LandingOuter, d1x, d1y, landingLengthMm);
        UPoint landingBackRight = Along(f2LandingOuter, d1x, d1y, landingLengthMm);

        // f2LandingOuter serves as front edge B and side edge A, so those edges share a corner.
        return new UShapeFrame
        {
            D1X = d1x,
            D1Y = d1y,
            W1X = w1x,
            W1Y = w1y,
            D2X = d2x,
            D2Y = d2y,
            W2X = w2x,
            W2Y = w2y,
            F1Origin = f1Origin,
            F1LandingInner = f1LandingInner,
            F1LandingOuter = f1LandingOuter,
            F2Origin = f2Origin,
            F2LandingInner = f2LandingInner,
            F2LandingOuter = f2LandingOuter,
            LandingOuterLeft = landingBackLeft,
            LandingOuterRight = landingBackRight,
            LandingFrontEdgeA = landingFrontLeft,
            LandingFrontEdgeB = f2LandingOuter,
            LandingBackEdgeA = landingBackLeft,
            LandingBackEdgeB = landingBackRight,
            LandingSideEdgeA = f2LandingOuter,
            LandingSideEdgeB = landingBackRight,
            FlightSpacingMm = flightGapMm,
            FlightClearWidthMm = stairWidthMm,
            OverallUWidthMm = ((2d * stairWidthMm) + flightGapMm),
            LandingLengthMm = landingLengthMm,
            Flight1RunMm = flight1RunMm,
            Flight2RunMm = flight2RunMm,
            F2FootInner = f2FootInner,
            F2FootOuter = Along(f2FootInner, w1x, w1y, stairWidthMm),
        };
    }

    /// <summary>
    /// Directions print with up to three decimals, and points and lengths with at most one; side
    /// edges, feet and runs are left out.
    /// </summary>
    public static string FormatDiagnostic(UShapeFrame f)
    {
        static string P(UPoint p) => $"({p.X:0.#}, {p.Y:0.#}, {p.Z:0.#})";
        return string.Join(Environment.NewLine,
            "--- U STAIR MASTER GEOMETRY ---",
            $"D1 = ({f.D1X:0.###}, {f.D1Y:0.###})",
            $"W1 = ({f.W1X:0.###}, {f.W1Y:0.###})",
            $"D2 = ({f.D2X:0.###}, {f.D2Y:0.###})",
            $"W2 = ({f.W2X:0.###}, {f.W2Y:0.###})",
            $"F1Origin = " + P(f.F1Origin),
            $"F1LandingInner = " + P(f.F1LandingInner),
            $"F1LandingOuter = " + P(f.F1LandingOuter),
            $"F2Origin = " + P(f.F2Origin),
            $"F2LandingInner = " + P(f.F2LandingInner),
            $"F2LandingOuter = " + P(f.F2LandingOuter),
            $"Landing corners = {P(f.LandingFrontEdgeA)} {P(f.LandingFrontEdgeB)} {P(f.LandingBackEdgeA)} {P(f.LandingBackEdgeB)}",
            $"Flight spacing = {f.FlightSpacingMm:0.#}",
            $"Overall U width = {f.OverallUWidthMm:0.#}");
    }
}

public readonly record struct UPoint(double X, double Y, double Z);
