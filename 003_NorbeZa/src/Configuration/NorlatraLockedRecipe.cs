/*
 * Holds one recipe of settings for a stair, grouped into one object per part. The top level keeps
 * a schema version, a verification note, a master datum and free notes. Each part group is created
 * empty as the recipe is constructed, so no group is null unless a caller sets it to null. Every
 * property has a public getter and setter, and values without an initializer start at zero or at
 * the types' defaults.
 */
namespace NorbeZa.Configuration;

/// <summary>
/// Design intent captured from a known-correct few-tread stair.
/// </summary>
public sealed class NorlatraLockedRecipe
{
    /// <summary>
    /// A recipe built with new() reports version 1 until something sets another value.
    /// </summary>
    public int SchemaVersion { get; set; } = 1;

    public string VerifiedInNorbeZa { get; set; } = "";

    /// <summary>Yellow nose / pitch-line as the master datum.</summary>
    public string MasterDatum { get; set; } = "yellow nose/pitch line";

    public string Notes { get; set; } = "";

    /// <summary>
    /// Because each group starts as a fresh instance, reading Stringer.ThicknessMm on a new recipe
    /// gives 0 rather than a null reference.
    /// </summary>
    public NorlatraStringerLock Stringer { get; set; } = new();
    public NorlatraTreadLock Treads { get; set; } = new();
    public NorlatraAntiRattleLock AntiRattle { get; set; } = new();
    public NorlatraFloorFixingLock FloorFixing { get; set; } = new();
    public NorlatraHandrailPostLock HandrailPosts { get; set; } = new();
    public NorlatraHandrailLock Handrail { get; set; } = new();
    public NorlatraKneeRailLock KneeRail { get; set; } = new();
    public NorlatraWallBracketLock WallBrackets { get; set; } = new();
}

public sealed class NorlatraStringerLock
{
    /// <summary>
    /// No stringer value has an initializer, so every measurement starts at 0 and Rule starts as an
    /// empty string.
    /// </summary>
    public double ThicknessMm { get; set; }
    public double DepthMm { get; set; }
    public double NoseOffsetPerpMm { get; set; }
    public double NoseOffsetDownMm { get; set; }
    public double BottomFrontPastNoseMm { get; set; }
    public double BottomBearingMm { get; set; }
    public double TopStubMm { get; set; }
    public string Rule { get; set; } = "";
}

public sealed class NorlatraTreadLock
{
    public double ThicknessMm { get; set; }
    public double RearOverhangMm { get; set; }
    public double RearUpstandMm { get; set; }
    public double FoldAngleDeg { get; set; }
    public double TopTreadLengthMm { get; set; }
    public double NosingStripWidthMm { get; set; }
    public double LandingSplitOffsetTowardBackMm { get; set; }
    /// <summary>
    /// These three fold values are the only tread settings with non-zero defaults: a 5 mm radius,
    /// justification 1 and a 91 degree line angle.
    /// </summary>
    public double FoldRadiusMm { get; set; } = 5;
    public double FoldJustification { get; set; } = 1;
    public double FoldLineAngleDeg { get; set; } = 91;
    public string Rule { get; set; } = "";
}

public sealed class NorlatraAntiRattleLock
{
    /// <summary>
    /// A new anti-rattle group is switched on and describes an 8 mm, 25 mm long fixing, inverted,
    /// in round holes with a 1 mm tolerance.
    /// </summary>
    public bool Enabled { get; set; } = true;
    public double DiameterMm { get; set; } = 8;
    public string Standard { get; set; } = "CSK Screw EN ISO 10642";
    public string Grade { get; set; } = "8.8";
    public string Assembly { get; set; } = "Standard";
    public string Coating { get; set; } = "BZP";
    public bool Inverted { get; set; } = true;
    public double ScrewLengthMm { get; set; } = 25;
    public bool HolesRound { get; set; } = true;
    public double HoleToleranceMm { get; set; } = 1;
    /// <summary>One anti-rattle screw per riser/upturn.</summary>
    public int CountPerUpturn { get; set; } = 1;
    public string Rule { get; set; } = "";
}
