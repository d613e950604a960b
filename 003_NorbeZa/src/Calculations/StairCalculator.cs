/*
 * Sizes a stair from the floor-to-floor height, the maximum riser height and the preferred going.
 * Calculate treats the stair as one flight and derives the riser count, equal riser height, going
 * count, run, pitch and sloping length. ApplyFlightPlan recomputes the run, the stringer length
 * (flight by flight) and the overall length including landings for a multi-flight plan, and keeps
 * the riser values. StepPitchDegrees gives the shared rise-over-going angle.
 */
using NorbeZa.Models;

namespace NorbeZa.Calculations;

/// <summary>
/// Stair maths: riser count and step geometry only.
/// </summary>
public static class StairCalculator
{
    public static StairGeometry Calculate(StairInput input)
    {
        ArgumentNullException.ThrowIfNull(input);

        IReadOnlyList<string> errors = input.Validate();
        if (errors.Count > 0)
        {
            throw new ArgumentException("Invalid stair input: " + string.Join(" ", errors), nameof(input));
        }

        // Rounding up keeps every riser at or under the maximum: 2600 / 220 = 11.8 gives 12 risers
        // of 216.667 mm each.
        int riserCount = (int)Math.Ceiling(input.FloorToFloorHeightMm / input.MaximumRiserMm);
        if (riserCount < 1)
        {
            riserCount = 1;
        }

        double riserHeight = input.FloorToFloorHeightMm / riserCount;
        // There is one going fewer than risers: 12 risers give 11 goings, which is 2750 mm of run
        // at a 250 mm going.
        int goingCount = riserCount - 1;
        double totalGoingRun = goingCount * input.PreferredGoingMm;
        double pitch = goingCount < 1
            ? 90
            : StepPitchDegrees(riserHeight, input.PreferredGoingMm);
        double slopingLength;

        // A single riser has no run, so the sloping length is just the vertical height.
        if (totalGoingRun <= 0)
        {
            slopingLength = input.FloorToFloorHeightMm;
        }
        else
        {
            slopingLength = Math.Sqrt(totalGoingRun * totalGoingRun + input.FloorToFloorHeightMm * input.FloorToFloorHeightMm);
        }

        // For a single flight, the overall length has no landings and equals the going run.
        return new StairGeometry
        {
            NumberOfRisers = riserCount,
            ActualRiserHeightMm = riserHeight,
            NumberOfGoings = goingCount,
            TotalHorizontalRunMm = totalGoingRun,
            OverallLengthIncludingLandingsMm = totalGoingRun,
            StairAngleDegrees = pitch,
            SlopingStringerLengthMm = slopingLength
        };
    }

    /// <summary>
    /// Updates going totals, stringer length and overall length (goings plus intermediate landings)
    /// for multi-flight geometry. StairAngleDegrees is the tread section pitch R/G.
    /// </summary>
    public static StairGeometry ApplyFlightPlan(
        StairGeometry sizing,
        StairInput input,
        FlightPlan plan)
    {
        ArgumentNullException.ThrowIfNull(sizing);
        ArgumentNullException.ThrowIfNull(input);
        ArgumentNullException.ThrowIfNull(plan);

        // An empty plan leaves the sizing unchanged.
        if (plan.RisersPerFlight.Count == 0)
        {
            return sizing;
        }

        double rise = sizing.ActualRiserHeightMm;
        double going = input.PreferredGoingMm;
        int totalGoingCount = 0;
        double totalStringerLength = 0;

        // Each flight contributes its own hypotenuse; 6 risers of 200 mm at a 250 mm going give
        // sqrt(1250² + 1200²) ≈ 1732.9 mm.
        foreach (int risers in plan.RisersPerFlight)
        {
            int goings = Math.Max(0, risers - 1);
            totalGoingCount += goings;
            double flightRiseTotal = risers * rise;
            double flightGoingRun = goings * going;
            if (flightGoingRun <= 0)
            {
                totalStringerLength += flightRiseTotal;
            }
            else
            {
                totalStringerLength += Math.Sqrt(
                    flightGoingRun * flightGoingRun + flightRiseTotal * flightRiseTotal);
            }
        }

        double totalHorizontalRun = totalGoingCount * going;
        int intermediateLandings = Math.Max(0, plan.FlightCount - 1);
        // Each landing between flights adds the input landing length to the overall length, but
        // not to the stringer length.
        double overallLength = totalHorizontalRun + intermediateLandings * input.LandingLengthMm;
        // Splitting into flights does not change the per-step rise and going, so the pitch is the
        // same as for a single flight.
        double pitch = totalGoingCount < 1
            ? 90
            : StepPitchDegrees(rise, going);

        return new StairGeometry
        {
            NumberOfRisers = sizing.NumberOfRisers,
            ActualRiserHeightMm = sizing.ActualRiserHeightMm,
            NumberOfGoings = totalGoingCount,
            TotalHorizontalRunMm = totalHorizontalRun,
            OverallLengthIncludingLandingsMm = overallLength,
            StairAngleDegrees = pitch,
            SlopingStringerLengthMm = totalStringerLength
        };
    }

    /// <summary>
    /// Step rise/going pitch for plan output. Rise/going, not 2R+G or multi-flight plan pitch.
    /// </summary>
    public static double StepPitchDegrees(double riseMm, double goingMm)
    {
        // A going of zero or less reads as vertical (90°) and a rise of zero or less as flat (0°);
        // 200 / 250 gives about 38.66°.
        if (goingMm <= 0)
        {
            return 90;
        }

        if (riseMm <= 0)
        {
            return 0;
        }

        return Math.Atan(riseMm / goingMm) * (180.0 / Math.PI);
    }
}
