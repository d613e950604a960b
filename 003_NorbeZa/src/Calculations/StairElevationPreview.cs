/*
 * Lays out a plan-view preview of a stair as a list of bays, without drawing anything. Build moves
 * a pen point and a unit run direction through the flights. It adds a flight bay for each flight,
 * a landing bay between flights, and a top stub after the last flight, and widens a bounding box
 * as it goes. After each landing, StairPlanMath supplies the new direction and the next flight's
 * start point, and these depend on the run kind and turn hand. The other members resolve the
 * flight list, total the run length and build caption text for the same flight list.
 */
using NorbeZa.Models;

namespace NorbeZa.Calculations;

/// <summary>
/// NORLATRA spec T6 stack-elevation diagram rules — kept pure so WPF can draw and tests can lock behaviour.
/// Flights come from the flight plan, or are resolved from the regulation preset (12 risers/flight without input).
/// Landings = flights − 1.
/// </summary>
public static class StairElevationPreview
{
    /// <summary>Plan layout for top-down preview (flights, landings, top stub).</summary>
    public static StairPreviewLayout Build(
        StairInput? input,
        StairGeometry? geometry,
        FlightPlan? plan)
    {
        // Any input, geometry or plan can be null; ResolveFlights supplies defaults in that case.
        IReadOnlyList<int> flights = ResolveFlights(input, geometry, plan);
        // Missing, zero, negative or non-finite values fall back to a 250 mm going, a 1400 mm
        // landing, a 1400 mm width and a 200 mm top tread.
        double going = Positive(input?.PreferredGoingMm ?? 0, 250);
        double landingLen = Positive(input?.LandingLengthMm ?? 0, 1400);
        double width = Positive(input?.StairWidthMm ?? 0, 1400);
        double topTread = Positive(input?.TopTreadLengthMm ?? 0, 200);
        StairRunKind runKind = input?.RunKind ?? StairRunKind.Straight;
        List<StairPreviewBay> bays = new();

        // Drawing starts at the origin heading +X. The bounds start as the width-by-width square,
        // so the box is never smaller than that square.
        double px = 0;
        double py = 0;
        double dirX = 1;
        double dirY = 0;
        double minX = 0;
        double minY = 0;
        double maxX = width;
        double maxY = width;

        // Local function that updates the captured min and max from the two corners given.
        void ExtendBounds(double x0, double y0, double x1, double y1)
        {
            minX = Math.Min(minX, Math.Min(x0, x1));
            minY = Math.Min(minY, Math.Min(y0, y1));
            maxX = Math.Max(maxX, Math.Max(x0, x1));
            maxY = Math.Max(maxY, Math.Max(y0, y1));
        }

        (double widthX, double widthY) WidthVector()
        {
            // Perpendicular to run direction, same magnitude as stair width.
            return (-dirY * width, dirX * width);
        }

        StairTurnHand turnHand = input?.TurnHand ?? StairTurnHand.Left;
        int intermediateLandings = Math.Max(0, flights.Count - 1);
        for (int i = 0; i < flights.Count; i++)
        {
            // A flight with zero or fewer risers is drawn as one riser, and its run is at least
            // one going: 1 riser gives 0 goings but still a 250 mm bay.
            int risers = Math.Max(1, flights[i]);
            int goings = Math.Max(0, risers - 1);
            double runLength = goings * going;
            if (runLength < going)
            {
                runLength = going;
            }

            (double widthX, double widthY) = WidthVector();
            double endX = px + dirX * runLength;
            double endY = py + dirY * runLength;
            ExtendBounds(px, py, endX + widthX, endY + widthY);

            // Tread offsets are measured along the run from the flight origin; 3 goings at 250 mm
            // give 0, 250 and 500.
            List<double> treadOffsets = new(goings);
            for (int g = 0; g < goings; g++)
            {
                treadOffsets.Add(g * going);
            }

            bays.Add(new StairPreviewBay
            {
                Kind = StairPreviewBayKind.Flight,
                FlightIndex = i + 1,
                Risers = risers,
                Goings = goings,
                OriginX = px,
                OriginY = py,
                EndX = endX,
                EndY = endY,
                WidthX = widthX,
                WidthY = widthY,
                TreadOffsetsAlongRunMm = treadOffsets
            });

            px = endX;
            py = endY;

            // A landing is added only between flights, never after the last one.
            if (i < flights.Count - 1)
            {
                endX = px + dirX * landingLen;
                endY = py + dirY * landingLen;
                double landingWidthAlongRun = width;
                // A U-shape with at most one landing gets a landing two stair widths plus 50 mm
                // across the run, negated for a right turn; a 1000 mm width gives 2050 mm.
                // Otherwise the landing spans one stair width.
                if (runKind == StairRunKind.UShape && intermediateLandings <= 1)
                {
                    // Modular closed-U landing: no walk-through scoop.
                    const double returnRunGapMm = 50;
                    double modularLength = 2 * width + returnRunGapMm;
                    landingWidthAlongRun = turnHand == StairTurnHand.Right
                        ? -modularLength
                        : modularLength;
                }

                // The landing's width vector is the along-run value turned a quarter turn, the
                // same perpendicular that WidthVector uses.
                double landingWidthX = -dirY * landingWidthAlongRun;
                double landingWidthY = dirX * landingWidthAlongRun;
                ExtendBounds(px, py, endX + landingWidthX, endY + landingWidthY);
                bays.Add(new StairPreviewBay
                {
                    Kind = StairPreviewBayKind.Landing,
                    FlightIndex = i + 1,
                    Risers = 0,
                    Goings = 0,
                    OriginX = px,
                    OriginY = py,
                    EndX = endX,
                    EndY = endY,
                    WidthX = landingWidthX,
                    WidthY = landingWidthY,
                    TreadOffsetsAlongRunMm = Array.Empty<double>()
                });

                // Incoming travel direction before this landing (for W-turn step into next flight).
                double inboundDirX = dirX;
                double inboundDirY = dirY;
                double landingOriginX = px;
                double landingOriginY = py;

                // TurnAfterLanding changes dirX and dirY through ref, which is why the inbound
                // direction and landing origin are saved first.
                StairPlanMath.TurnAfterLanding(runKind, turnHand, i, intermediateLandings, ref dirX, ref dirY);
                var nextOrigin = StairPlanMath.NextFlightOrigin(
                    runKind,
                    landingOriginX,
                    landingOriginY,
                    inboundDirX,
                    inboundDirY,
                    landingLen,
                    width,
                    dirX,
                    dirY,
                    intermediateLandings,
                    turnHand);
                // The next flight starts at the origin from NextFlightOrigin.
                px = nextOrigin.Item1;
                py = nextOrigin.Item2;
            }
        }

        // Top stub after last flight.
        (double topWidthX, double topWidthY) = WidthVector();
        // The top stub runs topTread along the final direction, and its FlightIndex equals the
        // number of flights.
        double topEndX = px + dirX * topTread;
        double topEndY = py + dirY * topTread;
        ExtendBounds(px, py, topEndX + topWidthX, topEndY + topWidthY);
        bays.Add(new StairPreviewBay
        {
            Kind = StairPreviewBayKind.Top,
            FlightIndex = flights.Count,
            Risers = 0,
            Goings = 0,
            OriginX = px,
            OriginY = py,
            EndX = topEndX,
            EndY = topEndY,
            WidthX = topWidthX,
            WidthY = topWidthY,
            TreadOffsetsAlongRunMm = Array.Empty<double>()
        });

        return new StairPreviewLayout
        {
            RunKind = runKind,
            TurnHand = turnHand,
            Flights = flights,
            WidthMm = width,
            MinX = minX,
            MinY = minY,
            MaxX = maxX,
            MaxY = maxY,
            Bays = bays
        };
    }

    /// <summary>Multi-flight run (no top stub): goings × ΣG + L × (flights − 1).</summary>
    public static double OverallRunMm(IReadOnlyList<int> flights, double goingMm, double landingMm)
    {
        // For example, flights 12 + 12 with a 250 mm going and a 1000 mm landing give 22 × 250 +
        // 1000 = 6500 mm.
        ArgumentNullException.ThrowIfNull(flights);
        int riserGoings = 0;
        for (int i = 0; i < flights.Count; i++)
        {
            riserGoings += Math.Max(0, flights[i] - 1);
        }

        return riserGoings * goingMm + IntermediateLandingCount(flights) * landingMm;
    }

    public static IReadOnlyList<int> ResolveFlights(
        StairInput? input,
        StairGeometry? geometry,
        FlightPlan? plan)
    {
        // A plan with flights wins. Otherwise the total risers come from the geometry (16 when
        // absent), split by the preset's riser cap when input exists, or into balanced flights of
        // at most 12.
        IReadOnlyList<int>? planned = plan?.RisersPerFlight;
        if (planned is { Count: > 0 })
        {
            return planned;
        }

        int totalRisers = geometry is { NumberOfRisers: > 0 } ? geometry.NumberOfRisers : 16;
        if (input is not null)
        {
            int maxPerFlight = FlightSplitCalculator.GetMaxRisersPerFlight(input.RegulationPreset);
            return FlightSplitCalculator.Resolve(input, totalRisers, maxPerFlight).RisersPerFlight;
        }

        return FlightSplitCalculator.SuggestBalancedFlights(totalRisers, 12);
    }

    /// <summary>
    /// Landings between flights (N−1).
    /// </summary>
    public static int IntermediateLandingCount(IReadOnlyList<int> flights)
    {
        ArgumentNullException.ThrowIfNull(flights);
        // An empty or single-flight list gives zero landings.
        return Math.Max(0, flights.Count - 1);
    }

    /// <summary>
    /// Caption follows spec wording: "flight · L · flight" where L is landing count between flights.
    /// E.g. 12 + 12 + 12 + 12 → "12 + 12 + 12 + 12 · 3 landings".
    /// </summary>
    public static string Caption(StairGeometry geometry, IReadOnlyList<int> flights)
    {
        ArgumentNullException.ThrowIfNull(geometry);
        ArgumentNullException.ThrowIfNull(flights);

        int intermediate = IntermediateLandingCount(flights);
        string flightPart = string.Join(" + ", flights);
        string landingPart = intermediate switch
        {
            0 => "no mid landing",
            1 => "1 landing",
            _ => $"{intermediate} landings"
        };

        // The rise is printed with no decimals and the angle with one, in the current culture.
        return $"NORLATRA spec stair · {flightPart} · {landingPart} · {geometry.NumberOfRisers} risers · " +
               $"{geometry.ActualRiserHeightMm:0} rise · {geometry.StairAngleDegrees:0.0}°";
    }

    public static string Caption(StairGeometry geometry, StairPreviewLayout layout)
    {
        ArgumentNullException.ThrowIfNull(geometry);
        ArgumentNullException.ThrowIfNull(layout);
        // Any run kind other than L or U is captioned as straight.
        string shapeSuffix = layout.RunKind switch
        {
            StairRunKind.LShape => layout.TurnHand == StairTurnHand.Right ? "L · turn right" : "L · turn left",
            StairRunKind.UShape => layout.TurnHand == StairTurnHand.Right ? "U · turn right" : "U · turn left",
            _ => "straight"
        };
        return Caption(geometry, layout.Flights) + " · " + shapeSuffix;
    }

    private static double Positive(double value, double fallback)
    {
        // NaN fails the greater-than test and infinity fails IsFinite, so both take the fallback.
        return value > 0 && double.IsFinite(value) ? value : fallback;
    }
}
