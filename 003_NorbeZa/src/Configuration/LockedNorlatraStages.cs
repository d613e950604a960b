
/*
 * Holds the approved stair defaults as constants and checks a SectionDefaults instance against
 * them. AssertMatches checks the settings in fixed groups: stringer, fixing tab, landing ladder,
 * RSA, handrail, tread, anti-rattle, posts, knee rail, landing column and brace, then the Create*
 * flags. It throws InvalidOperationException at the first group that differs. Numbers are compared
 * with exact equality and strings ordinally, so a match must be exact to the last digit and
 * character.
 */
namespace NorbeZa.Configuration;

/// <summary>
/// The approved NORLATRA defaults (Mezz 1 stair type). Single source of truth — the working defaults are validated
/// against them via <see cref="AssertMatches"/>, so the numbers live in exactly one place.
/// </summary>
public static class LockedNorlatraStages
{
    /// <summary>
    /// Every field here is const, so each caller compiled against this class holds its own copy of
    /// the value; changing one means rebuilding those callers.
    /// </summary>
    public const string Construction = "construction";
    public const string FixingTabs = "fixing-tabs";
    public const string AsPlates = "as-plates";
    public const string Stringers = "stringers";
    public const string LandingFrames = "landing-frames";
    public const string Rsa = "rsa";
    public const string Handrail = "handrail";
    public const string LandingColumns = "landing-columns";

    // ---- Stringer outer plates: 10 mm thick x 250 mm deep. ----
    public const double StringerThicknessMm = 10;
    /// <summary>
    /// The depth equals the two nose offsets together: 15 up plus 235 down is 250.
    /// </summary>
    public const double StringerDepthMm = 250;
    public const double StringerNoseUpMm = 15;
    public const double StringerNoseDownMm = 235;
    public const double StringerBottomFrontPastNoseMm = 70;
    public const double StringerBottomBearingMm = 250;
    public const double StringerTopFlushMm = 200;

    // ---- Stringer-to-FFL fixing tab. ----
    public const double FixingTabSizeMm = 60;
    public const double FixingTabThicknessMm = 10;
    public const double FixingTabFilletMm = 15;

    // ---- RH rear-support landing-ladder frame plates (2 halves x 3 ribs). ----
    public const double LadderRailDepthMm = 50;
    public const double LadderRailThicknessMm = 10;
    public const double LadderEndInsetMm = 33;
    /// <summary>
    /// This is an int, so its check in AssertMatches is an exact integer comparison, unlike the
    /// double-valued ladder dimensions around it.
    /// </summary>
    public const int LadderRibsPerHalf = 3;
    public const double LadderRibAlongMm = 50;

    // ---- RSA tread support. ----
    public const string RsaSectionType = "Angle_eq BS EN10210-2 1990";
    /// <summary>
    /// The section name keeps the spaced RSEA form and the profile name drops it. Each is checked
    /// ordinally against its own SectionDefaults field, so neither spelling can stand in for the
    /// other.
    /// </summary>
    public const string RsaSectionName = "RSEA 50x50x5";
    public const string RsaProfileName = "RSA50x50x5";
    public const double RsaLengthMm = 200;
    public const double RsaTopLengthMm = 150;

    // ---- Locked structural standard: Ch42.4x2.5 handrail, mitre rule FitterJoint2. ----
    public const string HandrailSectionType = "CircularHollow BS EN10210-2 1990";
    /// <summary>
    /// The size and profile name differ in prefix and case (Ch against CHS), and the checks are
    /// case-sensitive, so each must stay exactly as written.
    /// </summary>
    public const string HandrailSectionSize = "Ch42.4x2.5";
    public const string HandrailProfileName = "CHS42.4x2.5";
    public const double HandrailHeightPitchMm = 900;
    /// <summary>
    /// The landing height is 100 mm above the pitch height (1000 against 900).
    /// </summary>
    public const double HandrailHeightLandingMm = 1000;
    /// <summary>
    /// One runoff value serves both ends. AssertMatches requires HandrailRunoffBottomMm and
    /// HandrailRunoffTopMm to equal it, so the two ends cannot differ while the check stands.
    /// </summary>
    public const double HandrailRunoffMm = 300;
    public const double HandrailDownturnMm = 150;
    public const double HandrailKnuckleMm = 60;
    public const string HandrailMitreRuleName = "FitterJoint2";

    // ---- Tread plate: 5 mm steel. ----
    public const double TreadThicknessMm = 5;
    public const double RearOverhangMm = 15;
    public const double RearUpstandMm = 45;
    public const double FoldAngleDeg = 89;
    public const double FoldRadiusMm = 5;
    public const double FoldJustification = 1;
    public const double TopTreadLengthMm = 200;

    // ---- Tread anti-rattle bolts (CSK M8). ----
    public const bool AntiRattleEnabled = true;
    public const double AntiRattleDiameterMm = 8;
    public const string AntiRattleStandard = "CSK Screw EN ISO 10642";
    public const string AntiRattleGrade = "8.8";
    public const string AntiRattleAssembly = "Standard";
    public const string AntiRattleCoating = "BZP";
    public const double AntiRattleScrewLengthMm = 25;
    public const double AntiRattleHoleTolMm = 1;

    // ---- Floor fixing (CSK M12). ----
    public const double FloorFixingDiameterMm = 12;
    public const string FloorFixingStandard = "CSK Screw EN ISO 10642-Setless";
    public const string FloorFixingGrade = "8.8";
    public const string FloorFixingAssembly = "noNaW";
    public const string FloorFixingCoating = "BZP";
    public const double FloorFixingHoleTolMm = 2;
    /// <summary>
    /// The finished hole is the screw diameter plus the hole tolerance: 12 + 2 = 14.
    /// </summary>
    public const double FloorFixingFinishedHoleDiaMm = 14;
    public const double FloorFixingGripIncreaseMm = 0;
    public const double FloorFixingScrewLengthMm = 75;

    // ---- RH rear support -> wall bracket, inverted CSK M5. ----
    public const double WallBracketScrewDiaMm = 5;
    public const double WallBracketHoleTolMm = 2;
    /// <summary>
    /// The same rule as the floor fixing applies: a 5 mm screw plus 2 mm tolerance gives 7.
    /// </summary>
    public const double WallBracketFinishedHoleDiaMm = 7;
    public const double WallBracketGripIncreaseMm = 20;
    public const bool WallBracketInverted = true;
    public const string WallBracketStandard = "CSK Screw EN ISO 10642-Setless";
    public const string WallBracketAssembly = "noNaW";

    // ---- Handrail posts. ----
    public const double PostShsSizeMm = 50;
    public const double PostShsWallMm = 4;
    public const double PostEndInsetMm = 50;
    public const double PostFinAlongMm = 50;
    public const double PostFinHeightMm = 150;
    public const double PostFinThicknessMm = 10;
    public const double PostFinBelowNoseMm = 0;
    public const double PostRakeFinDropMm = 24;
    public const double PostClearanceAboveFflMm = 15;
    public const double PostBoltEdgeMm = 35;
    public const double PostBoltPitchMm = 80;
    public const double PostBoltDiameterMm = 10;
    public const double PostMaxCentresMm = 1400;

    // ---- Knee rail. ----
    public const double KneeHeightPitchMm = 450;
    /// <summary>
    /// As with the handrail, the landing value is 100 mm above the pitch value (550 against 450).
    /// </summary>
    public const double KneeHeightLandingMm = 550;

    // ---- Outer landing corner columns (SHS + ground plate + end plate). ----
    public const string ColumnSectionType = "Sections_square_cold BS EN10210-2 1990";
    public const string ColumnSectionSize = "SHS80X5";
    /// <summary>
    /// This is ColumnSectionType and ColumnSectionSize joined by a fixed separator string. Nothing
    /// here derives it from them, so it must be edited by hand whenever either part changes.
    /// </summary>
    public const string ColumnProfileName = "Sections_square_cold BS EN10210-2 1990#@§@#SHS80X5";
    public const double ColumnShsSizeMm = 80;
    public const double ColumnShsWallMm = 5;
    public const double ColumnBasePlateMm = 200;
    /// <summary>
    /// One thickness governs both column plates: AssertMatches compares it with both the base-plate
    /// and the end-plate thickness fields.
    /// </summary>
    public const double ColumnPlateThicknessMm = 10;
    public const double ColumnEndPlateWidthMm = 220;
    public const double ColumnEndPlateHeightMm = 120;
    public const double ColumnEndPlateBelowStringerMm = 0;
    public const double ColumnEndPlateBoltAlongCtcMm = 150;
    public const double ColumnEndPlateBoltVertCtcMm = 60;

    // ---- Tread-to-RSA bolt pattern: 140 mm pitch, 30 mm from the heel. ----
    public const double TreadRsaBoltEndInsetMm = 30;
    public const double TreadRsaBoltFromHeelMm = 30;
    public const double TreadRsaBoltPitchMm = 140;

    // ---- Landing-column brace: 80x10 flat, under the stringer. ----
    public const string ColumnBraceSectionType = "Flat nach DIN";
    public const string ColumnBraceSectionSize = "FL80X10";
    /// <summary>
    /// Like the column profile name, this joins the brace section type and size with the same
    /// separator, and it must be kept in step with them by hand.
    /// </summary>
    public const string ColumnBraceProfileName = "Flat nach DIN#@§@#FL80X10";
    public const double ColumnBraceWidthMm = 80;
    public const double ColumnBraceThicknessMm = 10;
    public const double ColumnBraceClearBelowStringerMm = 10;

    /// <summary>Throws if the <see cref="SectionDefaults"/> no longer match these locked constants.</summary>
    public static void AssertMatches(SectionDefaults d)
    {
        // A null defaults object raises ArgumentNullException before any group is checked. This
        // keeps it distinct from the InvalidOperationException used for drift.
        ArgumentNullException.ThrowIfNull(d);

        // Doubles are compared with exact inequality. Any difference fails the group, even a
        // rounding residue such as 250.0000001, and so does NaN, because NaN is unequal to every
        // value.
        if (d.StringerPlateThicknessMm != StringerThicknessMm
            || d.StringerPlateDepthMm != StringerDepthMm
            || d.StringerNoseOffsetUpMm != StringerNoseUpMm
            || d.StringerBottomFrontPastNoseMm != StringerBottomFrontPastNoseMm
            || d.StringerBottomBearingMm != StringerBottomBearingMm
            || d.TopTreadLengthMm != TopTreadLengthMm)
        {
            // The message names only the group, not the field or value that differed, so finding
            // the culprit means comparing that group's fields one by one.
            throw new InvalidOperationException("Locked stringer / top-tread defaults drifted.");
        }

        if (d.FixingDownTabSizeMm != FixingTabSizeMm
            || d.FixingDownTabThicknessMm != FixingTabThicknessMm
            || d.FixingDownTabFilletRadiusMm != FixingTabFilletMm)
        {
            throw new InvalidOperationException("Locked fixing-tab defaults drifted.");
        }

        if (d.LandingLadderRailDepthMm != LadderRailDepthMm
            || d.LandingLadderRailThicknessMm != LadderRailThicknessMm
            || d.LandingLadderEndInsetMm != LadderEndInsetMm
            || d.LandingLadderRibsPerHalf != LadderRibsPerHalf
            || d.LandingLadderRibAlongRunMm != LadderRibAlongMm)
        {
            throw new InvalidOperationException("Locked landing-ladder defaults drifted.");
        }

        // Ordinal comparison is case-sensitive, so "rsea 50x50x5" fails. A null string in the
        // defaults also fails, because string.Equals with one null side is false. The RSA must
        // also be unmirrored: a true SupportAngleMirrored fails this group.
        if (!string.Equals(d.SupportAngleSectionType, RsaSectionType, StringComparison.Ordinal)
            || !string.Equals(d.SupportAngleSectionName, RsaSectionName, StringComparison.Ordinal)
            || !string.Equals(d.SupportAngleProfileName, RsaProfileName, StringComparison.Ordinal)
            || d.SupportAngleLengthMm != RsaLengthMm
            || d.SupportAngleTopLengthMm != RsaTopLengthMm
            || d.SupportAngleMirrored)
        {
            throw new InvalidOperationException("Locked RSA defaults drifted.");
        }

        if (!string.Equals(d.HandrailSectionType, HandrailSectionType, StringComparison.Ordinal)
            || !string.Equals(d.HandrailSectionSize, HandrailSectionSize, StringComparison.Ordinal)
            || !string.Equals(d.HandrailProfileName, HandrailProfileName, StringComparison.Ordinal)
            || d.HandrailHeightAbovePitchMm != HandrailHeightPitchMm
            || d.HandrailHeightOnLandingMm != HandrailHeightLandingMm
            || d.HandrailRunoffBottomMm != HandrailRunoffMm
            || d.HandrailRunoffTopMm != HandrailRunoffMm
            || d.HandrailDownturnMm != HandrailDownturnMm
            || d.HandrailKnuckleClearanceMm != HandrailKnuckleMm)
        {
            throw new InvalidOperationException("Locked handrail defaults drifted.");
        }

        // Top-tread length is not in this group; it was checked with the stringer values, so drift
        // there reports as a stringer error.
        if (d.TreadPlateThicknessMm != TreadThicknessMm
            || d.RearOverhangMm != RearOverhangMm
            || d.RearUpstandHeightMm != RearUpstandMm
            || d.TreadFoldAngleDegrees != FoldAngleDeg
            || d.TreadFoldRadiusMm != FoldRadiusMm
            || d.TreadFoldJustification != FoldJustification)
        {
            throw new InvalidOperationException("Locked tread defaults drifted.");
        }

        // Besides matching values, the bolts must be switched on: a false
        // CreateTreadAntiRattleBolts is reported as anti-rattle drift.
        if (!d.CreateTreadAntiRattleBolts
            || d.TreadAntiRattleBoltDiameterMm != AntiRattleDiameterMm
            || d.TreadAntiRattleHoleToleranceMm != AntiRattleHoleTolMm
            || !string.Equals(d.TreadAntiRattleBoltStandard, AntiRattleStandard, StringComparison.Ordinal)
            || !string.Equals(d.TreadAntiRattleBoltGrade, AntiRattleGrade, StringComparison.Ordinal)
            || !string.Equals(d.TreadAntiRattleBoltAssembly, AntiRattleAssembly, StringComparison.Ordinal)
            || !string.Equals(d.TreadAntiRattleBoltCoating, AntiRattleCoating, StringComparison.Ordinal)
            || d.TreadAntiRattleScrewLengthMm != AntiRattleScrewLengthMm)
        {
            throw new InvalidOperationException("Locked anti-rattle defaults drifted.");
        }

        // This group also fails when CreateHandrailPosts is false, so turning posts off is
        // reported with the post message rather than the later Create* one.
        if (d.HandrailPostSizeMm != PostShsSizeMm
            || d.HandrailPostWallMm != PostShsWallMm
            || d.HandrailPostEndInsetMm != PostEndInsetMm
            || d.HandrailPostFinAlongMm != PostFinAlongMm
            || d.HandrailPostFinHeightMm != PostFinHeightMm
            || d.HandrailPostFinThicknessMm != PostFinThicknessMm
            || d.HandrailPostFinBelowNoseMm != PostFinBelowNoseMm
            || d.HandrailPostRakeFinDropMm != PostRakeFinDropMm
            || d.HandrailPostClearanceAboveFflMm != PostClearanceAboveFflMm
            || d.HandrailPostBoltEdgeMm != PostBoltEdgeMm
            || d.HandrailPostBoltPitchMm != PostBoltPitchMm
            || d.HandrailPostBoltDiameterMm != PostBoltDiameterMm
            || d.HandrailPostMaxCentresMm != PostMaxCentresMm
            || !d.CreateHandrailPosts)
        {
            throw new InvalidOperationException("Locked handrail-post defaults drifted.");
        }

        if (d.KneeRailHeightAbovePitchMm != KneeHeightPitchMm || d.KneeRailHeightOnLandingMm != KneeHeightLandingMm)
        {
            throw new InvalidOperationException("Locked knee-rail defaults drifted.");
        }

        if (d.LandingColumnShsSizeMm != ColumnShsSizeMm
            || d.LandingColumnShsWallMm != ColumnShsWallMm
            || d.LandingColumnBasePlateSizeMm != ColumnBasePlateMm
            || d.LandingColumnBasePlateThicknessMm != ColumnPlateThicknessMm
            || d.LandingColumnEndPlateWidthMm != ColumnEndPlateWidthMm
            || d.LandingColumnEndPlateHeightMm != ColumnEndPlateHeightMm
            || d.LandingColumnEndPlateThicknessMm != ColumnPlateThicknessMm
            || !string.Equals(d.LandingColumnSectionType, ColumnSectionType, StringComparison.Ordinal)
            || !string.Equals(d.LandingColumnSectionSize, ColumnSectionSize, StringComparison.Ordinal)
            || !string.Equals(d.LandingColumnProfileName, ColumnProfileName, StringComparison.Ordinal))
        {
            throw new InvalidOperationException("Locked landing-column defaults drifted.");
        }

        // CreateLandingColumnBrace is enforced here, so disabling the brace throws with the brace
        // message.
        if (d.LandingColumnBraceWidthMm != ColumnBraceWidthMm
            || d.LandingColumnBraceThicknessMm != ColumnBraceThicknessMm
            || d.LandingColumnBraceClearBelowStringerMm != ColumnBraceClearBelowStringerMm
            || !string.Equals(d.LandingColumnBraceSectionType, ColumnBraceSectionType, StringComparison.Ordinal)
            || !string.Equals(d.LandingColumnBraceSectionSize, ColumnBraceSectionSize, StringComparison.Ordinal)
            || !string.Equals(d.LandingColumnBraceProfileName, ColumnBraceProfileName, StringComparison.Ordinal)
            || !d.CreateLandingColumnBrace)
        {
            throw new InvalidOperationException("Locked landing-column brace defaults drifted.");
        }

        // These flags are checked last, so a disabled flag is only reported once every value group
        // above has matched. The anti-rattle, post and brace flags are enforced in their own
        // groups instead.
        if (!d.CreateStringers || !d.CreateFixingDownTabs || !d.CreateLandingLadderFrames
            || !d.CreateTopHandrail || !d.CreateNosingConstruction || !d.CreateLandingSupportColumns)
        {
            throw new InvalidOperationException("A locked Create* flag was turned off.");
        }
    }
}
