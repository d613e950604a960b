namespace NorbeZa.Calculations;

/// <summary>Joint rule and gaps applied to mitred handrail joints.</summary>
public static class HandrailMitreRules
{
    public const string AstorRuleName = "FitterJoint2";
    /// <summary>
    /// Both distances are zero, so mitred joints are set with no gap.
    /// </summary>
    public const double GapMm = 0.0;
    public const double BisectingLineMm = 0.0;
}

public enum StairPreviewBayKind
{
    Flight,
    Landing,
    Top
}
