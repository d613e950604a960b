using System.Linq;

namespace NorbeZa.Models;

/// <summary>
/// Structured stair rule envelope. All fields stay instance-configurable so an exception can be
/// applied per project.
/// </summary>
public sealed class RegulationRuleSet
{
    public string PresetName { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public double MinRiseMm { get; set; }
    public double MaxRiseMm { get; set; }
    public double MinGoingMm { get; set; }
    /// <summary>Maximum going.</summary>
    public double MaxGoingMm { get; set; }
    /// <summary>
    /// Twice the rise plus the going defaults to the 550–700 mm band. For example, rise 180 and
    /// going 250 gives 610.
    /// </summary>
    public double MinTwoRPlusGMm { get; set; } = 550;
    public double MaxTwoRPlusGMm { get; set; } = 700;
    /// <summary>
    /// Unlike the other limits, the pitch limit is nullable and has no default.
    /// </summary>
    public double? MaxPitchDegrees { get; set; }
    public int MaxRisersPerFlight { get; set; }
    public double MaxHandrailPostCentresMm { get; set; }
}

/// <summary>One regulation rule check result — name, pass/fail, detail.</summary>
public sealed class RegulationRuleResult
{
    /// <summary>whether this rule check passed</summary>
    public bool Passed { get; init; }
    public string RuleName { get; init; } = string.Empty;
    public string Detail { get; init; } = string.Empty;
}

/// <summary>Regulation envelope summary with failure detail for the UI.</summary>
public sealed class RegulationCheckResult
{
    /// <summary>
    /// Passed is stored, not computed from Rules. Whoever builds the result must keep it consistent
    /// with FailedRules.
    /// </summary>
    public bool Passed { get; init; }
    /// <summary>True when the envelope is a company override.</summary>
    public bool IsCompanyOverride { get; init; }
    public string PresetName { get; init; } = string.Empty;
    public System.Collections.Generic.IReadOnlyList<RegulationRuleResult> Rules { get; init; }
        = System.Array.Empty<RegulationRuleResult>();

    /// <summary>
    /// This is a deferred query that is re-run on every enumeration.
    /// </summary>
    public System.Collections.Generic.IEnumerable<RegulationRuleResult> FailedRules
        => Rules.Where(r => !r.Passed);

    public string Summary => Passed ? $"PASS — {PresetName}" : $"FAIL — {PresetName}";

    /// <summary>Short UI headline with the number of failed rules.</summary>
    public string Headline
    {
        get
        {
            if (Passed)
                return Summary;

            int failCount = FailedRules.Count();
            // One failure reads "(1 rule)" and three read "(3 rules)". A failed result with no
            // failing rules reads "(0 rules)".
            string ruleWord = failCount == 1 ? "rule" : "rules";
            return $"FAIL — {PresetName} ({failCount} {ruleWord})";
        }
    }

    /// <summary>One line per individual rule that failed: "FAIL &lt;rule&gt;: &lt;detail&gt;".</summary>
    public System.Collections.Generic.IReadOnlyList<string> FormatFailLines()
    {
        var lines = new System.Collections.Generic.List<string>();
        foreach (var rule in FailedRules)
            lines.Add($"FAIL {rule.RuleName}: {rule.Detail}");

        return lines;
    }

    /// <summary>Every rule line (pass and fail), "PASS &lt;rule&gt;: ..." / "FAIL &lt;rule&gt;: ...".</summary>
    public System.Collections.Generic.IReadOnlyList<string> FormatAllRuleLines()
    {
        var lines = new System.Collections.Generic.List<string>();
        foreach (var rule in Rules)
        {
            string tag = rule.Passed ? "PASS" : "FAIL";
            // There are two spaces after the tag here, against one in FormatFailLines. Lines
            // follow the order of Rules.
            lines.Add($"{tag}  {rule.RuleName}: {rule.Detail}");
        }

        return lines;
    }
}
