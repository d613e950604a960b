/*
 * Checks the geometry of a stair against a regulation rule set and decides whether a failure stops
 * Create. The preset string is classed as a company or custom override, Part M, Part K, or
 * something else; only Part M and Part K gate Create. Evaluate resolves a flight plan through
 * FlightSplitCalculator and re-derives the geometry with StairCalculator.ApplyFlightPlan. It then
 * checks rise, going, pitch, 2R + G, risers per flight and handrail post centres, each giving one
 * RegulationRuleResult. BlocksCreate joins the overall pass flag with the preset class.
 */
using NorbeZa.Models;

namespace NorbeZa.Calculations;

/// <summary>
/// Geometry compliance checks. ON_STANDARD (Part M) or sanctioned (Part K) block Create on failure.
/// Company override stairs are non-conforming by design — checks run as informational only, Create allowed.
/// </summary>
public static class RegulationValidator
{
    /// <summary>Yellow banner for intentional non-compliant company stairs (still Created; not BR-signed).</summary>
    public const string CompanyOverrideWarning =
        "WARNING: Custom stair — intentional non-conforming / customer special case. " +
        "NOT Building Regulations compliant. Tell the customer and record the decision.";

    public static bool IsCompanyOverride(string regulationPreset)
    {
        // A null or blank preset trims to empty and matches none of the patterns. The match
        // ignores case, so "custom stair B" matches through StartsWith.
        string value = regulationPreset?.Trim() ?? string.Empty;
        return value.Equals("Company", StringComparison.OrdinalIgnoreCase)
               || value.StartsWith("Company override", StringComparison.OrdinalIgnoreCase)
               || value.Equals("Custom", StringComparison.OrdinalIgnoreCase)
               || value.StartsWith("Custom stair", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>True when geometry rules are an active BR gate (not Company).</summary>
    public static bool EnforcesBuildingRegulations(string regulationPreset)
    {
        if (IsCompanyOverride(regulationPreset))
        {
            return false;
        }

        // Only an exact "Part M" or "Part K" is enforced. A blank or unknown preset is not
        // enforced, so BlocksCreate returns false for it even when checks fail.
        string value = regulationPreset?.Trim() ?? string.Empty;
        return value.Equals("Part M", StringComparison.OrdinalIgnoreCase)
               || value.Equals("Part K", StringComparison.OrdinalIgnoreCase);
    }

    public static bool BlocksCreate(string regulationPreset, RegulationCheckResult check)
    {
        ArgumentNullException.ThrowIfNull(check);
        // A failed check blocks Create only under an enforced preset; a passed check never blocks.
        return EnforcesBuildingRegulations(regulationPreset) && !check.Passed;
    }

    public static IReadOnlyList<string> Validate(StairInput input)
    {
        ArgumentNullException.ThrowIfNull(input);

        return input.Validate();
    }

    public static RegulationCheckResult Evaluate(
        StairInput input,
        StairGeometry geometry,
        RegulationRuleSet rules,
        RegulationRuleSet? informationalLimits = null)
    {
        ArgumentNullException.ThrowIfNull(input);
        ArgumentNullException.ThrowIfNull(geometry);
        ArgumentNullException.ThrowIfNull(rules);

        bool isCompanyOverride = IsCompanyOverride(input.RegulationPreset);
        RegulationRuleSet limits = rules;
        // An override that is given informational limits uses their dimensional values but keeps
        // MaxRisersPerFlight from rules. An override with no informational limits is checked
        // against rules unchanged.
        if (isCompanyOverride && informationalLimits is not null)
        {
            limits = CloneDimensionalLimits(informationalLimits, "Custom stair", rules.MaxRisersPerFlight);
        }

        // The riser cap comes from the preset and rules, and the plan splits the geometry's total
        // riser count into flights under that cap.
        int maxPerFlight = FlightSplitCalculator.ResolveMaxRisersPerFlight(
            input.RegulationPreset,
            rules);
        FlightPlan flightPlan = FlightSplitCalculator.Resolve(
            input,
            geometry.NumberOfRisers,
            maxRisersPerFlight: maxPerFlight);
        // Rise and pitch are taken from the plan-adjusted geometry, while going is the input's
        // preferred going.
        StairGeometry geometryForValidation = StairCalculator.ApplyFlightPlan(geometry, input, flightPlan);

        List<RegulationRuleResult> results = new();

        double rise = geometryForValidation.ActualRiserHeightMm;
        double going = input.PreferredGoingMm;
        double pitch = geometryForValidation.StairAngleDegrees;
        // For example, a 200 mm rise and a 225 mm going give 2R + G = 625.
        double twoRPlusG = 2 * rise + going;

        results.Add(CheckRange("Rise height", rise, limits.MinRiseMm, limits.MaxRiseMm, "mm"));
        results.Add(CheckRange("Going", going, limits.MinGoingMm, limits.MaxGoingMm, "mm"));

        if (limits.MaxPitchDegrees.HasValue)
        {
            // The pitch rule is added only when the rule set has a maximum, and it allows a 1e-9
            // tolerance.
            bool pitchOk = pitch <= limits.MaxPitchDegrees.Value + 1e-9;
            results.Add(new RegulationRuleResult
            {
                RuleName = "Pitch angle",
                Passed = pitchOk,
                Detail = pitchOk
                    ? $"{Format(pitch)} deg within max {Format(limits.MaxPitchDegrees.Value)} deg (atan R/G)"
                    : $"actual {Format(pitch)} deg vs max {Format(limits.MaxPitchDegrees.Value)} deg (atan R/G)"
            });
        }

        results.Add(CheckRange("2R + G", twoRPlusG, limits.MinTwoRPlusGMm, limits.MaxTwoRPlusGMm, "mm"));

        IReadOnlyList<string> flightErrors = FlightSplitCalculator.Validate(flightPlan);
        bool flightsOk = flightErrors.Count == 0;
        string flightDetail;
        if (flightsOk)
        {
            // The detail text changes with the number of flights; only the two-flight case names
            // the landing position.
            flightDetail = flightPlan.FlightCount < 2
                ? $"Single flight of {flightPlan.Summary} (max {flightPlan.MaxRisersPerFlight}/flight)"
                : flightPlan.FlightCount == 2
                    ? $"Flights {flightPlan.Summary}; landing after riser {flightPlan.LandingAfterRiser} (max {flightPlan.MaxRisersPerFlight}/flight)"
                    : $"Flights {flightPlan.Summary} (max {flightPlan.MaxRisersPerFlight}/flight)";
        }
        else
        {
            flightDetail = string.Join("; ", flightErrors);
        }

        results.Add(new RegulationRuleResult
        {
            RuleName = "Risers per flight",
            Passed = flightsOk,
            Detail = flightDetail
        });

        // A requested spacing below 100 mm, and a limit of zero or less, each fall back to 1400
        // mm.
        double actualCentres = input.HandrailPostMaxCentresMm >= 100
            ? input.HandrailPostMaxCentresMm
            : 1400;
        double maxCentres = limits.MaxHandrailPostCentresMm > 0
            ? limits.MaxHandrailPostCentresMm
            : 1400;
        bool handrailOk = actualCentres <= maxCentres + 1e-9;
        results.Add(new RegulationRuleResult
        {
            RuleName = "Handrail post centres",
            Passed = handrailOk,
            Detail = handrailOk
                ? $"{Format(actualCentres)} mm within max {Format(maxCentres)} mm (plan centres)"
                : $"actual {Format(actualCentres)} mm vs max {Format(maxCentres)} mm (plan centres)"
        });

        // Every rule must pass, including the flight and handrail rules, even when the preset is
        // informational only.
        bool passed = results.TrueForAll(r => r.Passed);
        // The name shown is "Custom stair" for an override with informational limits. Otherwise it
        // is the rule set's name, or the raw preset when that name is blank.
        string presetName = isCompanyOverride && informationalLimits is not null
            ? "Custom stair"
            : string.IsNullOrWhiteSpace(limits.PresetName)
                ? input.RegulationPreset
                : limits.PresetName;

        return new RegulationCheckResult
        {
            PresetName = presetName,
            Passed = passed,
            IsCompanyOverride = isCompanyOverride,
            Rules = results
        };
    }

    /// <summary>
    /// Copies the dimensional fields into a new rule set with a new name and riser cap, so the
    /// caller's informational set is not changed.
    /// </summary>
    private static RegulationRuleSet CloneDimensionalLimits(
        RegulationRuleSet source,
        string presetName,
        int maxRisersPerFlight)
    {
        return new RegulationRuleSet
        {
            PresetName = presetName,
            Description = source.Description,
            MinRiseMm = source.MinRiseMm,
            MaxRiseMm = source.MaxRiseMm,
            MinGoingMm = source.MinGoingMm,
            MaxGoingMm = source.MaxGoingMm,
            MaxPitchDegrees = source.MaxPitchDegrees,
            MinTwoRPlusGMm = source.MinTwoRPlusGMm,
            MaxTwoRPlusGMm = source.MaxTwoRPlusGMm,
            MaxRisersPerFlight = maxRisersPerFlight,
            MaxHandrailPostCentresMm = source.MaxHandrailPostCentresMm
        };
    }

    private static RegulationRuleResult CheckRange(
        string name,
        double actual,
        double min,
        double max,
        string unit)
    {
        // Both ends of the range are inclusive with a 1e-9 tolerance, so a value just outside
        // through rounding still passes; a min above max always fails.
        bool passed = actual >= min - 1e-9 && actual <= max + 1e-9;
        return new RegulationRuleResult
        {
            RuleName = name,
            Passed = passed,
            Detail = passed
                ? $"{Format(actual)} {unit} within limit {Format(min)}–{Format(max)} {unit}"
                : $"actual {Format(actual)} {unit} vs limit {Format(min)}–{Format(max)} {unit}"
        };
    }

    /// <summary>
    /// Invariant culture with up to three decimals, so 187.5 prints as "187.5" on any machine.
    /// </summary>
    private static string Format(double value) =>
        value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
}
