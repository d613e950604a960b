using NorbeZa.Models;

namespace NorbeZa.Calculations;

/// <summary>
/// Solves automatic (or user-overridden) flight splits for straight / L / folded /
/// U / spiral stairs under the active regulation preset.
/// </summary>
public static class FlightSplitCalculator
{
    /// <summary>
    /// Max risers per flight for a regulation preset.
    /// Company overrides fall back to the Part K limit.
    /// </summary>
    public static int GetMaxRisersPerFlight(string regulationPreset)
    {
        // Trimming and a null-to-empty fallback mean a null, blank or unrecognised preset lands on
        // the final default of 16. Matching ignores case.
        var p = regulationPreset?.Trim() ?? string.Empty;
        if (p.Equals("Part M", StringComparison.OrdinalIgnoreCase))
            return 12;
        if (p.Equals("Part K", StringComparison.OrdinalIgnoreCase))
            return 16;

        // Company overrides return the same 16 as any unknown preset, so only Part M changes the
        // cap.
        if (RegulationValidator.IsCompanyOverride(p))
            return 16;

        return 16;
    }

    /// <summary>
    /// When a rule set is supplied it wins over the legacy preset default.
    /// </summary>
    public static int ResolveMaxRisersPerFlight(
        string? regulationPreset,
        RegulationRuleSet? rules)
    {
        // A rule-set cap of zero or less counts as unset and falls back to the preset.
        if (rules != null && rules.MaxRisersPerFlight > 0)
            return rules.MaxRisersPerFlight;

        return GetMaxRisersPerFlight(regulationPreset);
    }

    /// <summary>
    /// Balanced split: minimize flight count while each flight is &lt;= max and &gt;= 2 risers.
    /// Extra risers are spread as evenly as possible (e.g. 20 → 10 + 10, 21 → 11 + 10).
    /// </summary>
    public static IReadOnlyList<int> SuggestBalancedFlights(int totalRisers, int maxRisersPerFlight)
    {
        if (totalRisers < 1) throw new ArgumentOutOfRangeException(nameof(totalRisers));
        if (maxRisersPerFlight < 1) throw new ArgumentOutOfRangeException(nameof(maxRisersPerFlight));

        if (totalRisers <= maxRisersPerFlight)
            return new[] { totalRisers };

        // Round up to the fewest flights that fit the cap. For example, 33 risers at max 16 gives
        // 3 flights of 11, and 21 at max 16 gives 2 flights.
        var flightCount = (int)Math.Ceiling(totalRisers / (double)maxRisersPerFlight);
        if (flightCount < 2) flightCount = 2;

        var baseSize = totalRisers / flightCount;
        var remainder = totalRisers % flightCount;
        var flights = new List<int>(flightCount);
        for (var i = 0; i < flightCount; i++)
            flights.Add(baseSize + (i < remainder ? 1 : 0));

        // Defensive pass: should not trigger with the math above, but keeps
        // the contract explicit for callers / future tuning.
        RedistributeToCap(flights, maxRisersPerFlight);

        return flights;
    }

    /// <summary>
    /// Minimum flights for a run shape before applying the per-flight cap.
    /// L / U stairs have at least two legs when generation runs the automatic solver;
    /// all other shapes start from one run.
    /// </summary>
    public static int MinimumFlightsForShape(StairRunKind kind, int totalRisers)
    {
        // Only L and U raise the minimum. Folded, spiral and straight runs start from one flight.
        var foldedOrTurn = kind is StairRunKind.LShape or StairRunKind.UShape;
        if (foldedOrTurn)
        {
            // Need ≥2 risers per leg for a valid intermediate landing on L / U.
            return totalRisers < 4 ? 1 : 2;
        }

        return 1;
    }

    /// <summary>
    /// Balanced split with a forced flight count (for example folded stairs use exactly two legs).
    /// Each flight is still capped at <paramref name="maxRisersPerFlight"/> and kept &gt;= 1 riser.
    /// </summary>
    public static IReadOnlyList<int> SuggestBalancedFlightsForcedCount(
        int totalRisers,
        int maxRisersPerFlight,
        int flightCount)
    {
        if (flightCount < 2)
            return SuggestBalancedFlights(totalRisers, maxRisersPerFlight);

        var n = Math.Max(2, flightCount);
        // Reduce the count until each flight gets at least one riser, never going below one
        // flight. For example, 3 risers forced to 5 flights become 3 flights of 1.
        while (n > 1 && totalRisers / n < 1)
            n--;

        var baseSize = totalRisers / n;
        var remainder = totalRisers % n;
        var flights = new List<int>(n);
        for (var i = 0; i < n; i++)
            flights.Add(baseSize + (i < remainder ? 1 : 0));

        // Capping can append flights, so the result may hold more than the requested count.
        RedistributeToCap(flights, maxRisersPerFlight);

        return flights;
    }

    /// <summary>
    /// Moves risers above the cap into the following flights, appending new flights
    /// when the remaining ones are full.
    /// </summary>
    private static void RedistributeToCap(List<int> flights, int maxRisersPerFlight)
    {
        for (var i = 0; i < flights.Count; i++)
        {
            if (flights[i] <= maxRisersPerFlight) continue;

            // Overflow first tops up the later flights to the cap in order, then the rest becomes
            // new flights of at most the cap. The outer loop re-reads Count, so appended flights
            // are checked too.
            var overflow = flights[i] - maxRisersPerFlight;
            flights[i] = maxRisersPerFlight;

            for (var j = i + 1; overflow > 0 && j < flights.Count; j++)
            {
                var add = Math.Min(maxRisersPerFlight - flights[j], overflow);
                flights[j] += add;
                overflow -= add;
            }

            while (overflow > 0)
            {
                var extra = Math.Min(maxRisersPerFlight, overflow);
                flights.Add(extra);
                overflow -= extra;
            }
        }
    }

    /// <summary>
    /// Full resolution for a generation request. Uses <paramref name="input"/> regulation
    /// preset for the max-per-flight ceiling. Pass an explicit max to override.
    /// </summary>
    public static FlightPlan Resolve(StairInput input, int totalRisers, int? maxRisersPerFlight = null)
    {
        ArgumentNullException.ThrowIfNull(input);

        // A null or non-positive explicit max uses the preset. The rule set is not consulted here.
        var max = maxRisersPerFlight is > 0
            ? maxRisersPerFlight.Value
            : GetMaxRisersPerFlight(input.RegulationPreset);

        var suggested = SuggestBalancedFlights(totalRisers, max).ToList();
        IReadOnlyList<int> perFlight;
        var usedLandingAfter = false;

        // The override bypasses the cap and the shape minimum. A value at or above the total
        // leaves a single flight, which Validate then reports as an override without two flights.
        if (input.LandingAfterRiser is > 0)
        {
            usedLandingAfter = true;
            var first = input.LandingAfterRiser.Value;
            var second = totalRisers - first;
            perFlight = second > 0 ? new[] { first, second } : new[] { first };
        }
        else
        {
            var need = MinimumFlightsForShape(input.RunKind, totalRisers);
            // The forced count is used only when the balanced split has too few flights for the
            // shape. For example, an L stair of 10 risers at max 16 gives 5 + 5.
            perFlight = suggested.Count >= need
                ? suggested
                : SuggestBalancedFlightsForcedCount(totalRisers, max, need);
        }

        // Taken from the balanced split even when an override is active. Zero means the split did
        // not have exactly two flights.
        var suggestedLanding = suggested.Count == 2 ? suggested[0] : 0;

        // LandingAfterRiser is zero unless the final split has exactly two flights.
        return new FlightPlan
        {
            TotalRisers = totalRisers,
            RisersPerFlight = perFlight,
            MaxRisersPerFlight = max,
            SuggestedLandingAfterRiser = suggestedLanding,
            UsedLandingAfterOverride = usedLandingAfter,
            LandingAfterRiser = perFlight.Count == 2 ? perFlight[0] : 0,
        };
    }

    /// <summary>
    /// Validates a <see cref="FlightPlan"/> against its own max and riser totals.
    /// </summary>
    public static IReadOnlyList<string> Validate(FlightPlan plan)
    {
        ArgumentNullException.ThrowIfNull(plan);
        var errors = new List<string>();

        // Return early so an empty plan does not also report a sum mismatch.
        if (plan.RisersPerFlight.Count == 0)
        {
            errors.Add("No flights resolved.");
            return errors;
        }

        if (plan.UsedLandingAfterOverride)
        {
            if (plan.RisersPerFlight.Count != 2)
                errors.Add("Landing after riser must leave at least one riser above and below the landing.");
            else
            {
                var a = plan.RisersPerFlight[0];
                var b = plan.RisersPerFlight[1];
                if (a < 1 || b < 1)
                    errors.Add("Landing after riser must leave at least one riser above and below the landing.");
            }
        }

        // Checks run against the plan's own MaxRisersPerFlight and TotalRisers, not a freshly
        // resolved cap.
        var sum = 0;
        for (var i = 0; i < plan.RisersPerFlight.Count; i++)
        {
            var n = plan.RisersPerFlight[i];
            sum += n;
            if (n < 1)
                errors.Add($"Flight {i + 1} must have at least 1 riser.");
            if (n > plan.MaxRisersPerFlight)
                errors.Add($"Flight {i + 1} has {n} risers — exceeds max {plan.MaxRisersPerFlight} risers per flight.");
        }

        if (sum != plan.TotalRisers)
            errors.Add($"Flight risers sum to {sum} but total risers are {plan.TotalRisers}.");

        return errors;
    }
}

/// <summary>Resolved flight / landing split for generation and validation.</summary>
public sealed class FlightPlan
{
    public int TotalRisers { get; init; }
    public IReadOnlyList<int> RisersPerFlight { get; init; } = Array.Empty<int>();
    public int MaxRisersPerFlight { get; init; }
    public int SuggestedLandingAfterRiser { get; init; }
    public int LandingAfterRiser { get; init; }
    public bool UsedLandingAfterOverride { get; init; }

    public int FlightCount => RisersPerFlight.Count;

    /// <summary>Human-readable split for logs / UI.</summary>
    public string Summary => RisersPerFlight.Count == 0
        ? "(none)"
        : string.Join(" + ", RisersPerFlight);
}
