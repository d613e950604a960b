/*
 * Holds the stair design inputs in millimetres, lets an older single-mount handrail setting drive
 * the per-side mounts, and checks the values before use. Setting either legacy property
 * (HandrailMount or HandrailApplyTo) recomputes both HandrailLeft and HandrailRight from the two
 * legacy fields, so per-side values set earlier are overwritten. The legacy pair is excluded from
 * JSON, which leaves the per-side mounts as the persisted state. Side queries and Validate read
 * only the per-side mounts.
 */
using System.Collections.Generic;

namespace NorbeZa.Models;

using System.Text.Json.Serialization;

public sealed class StairInput
{
    /// <summary>
    /// Backing fields for the legacy pair. Each setter stores its own value and then syncs using
    /// the other field's current value, so once both are set, the sides reflect both.
    /// </summary>
    private HandrailMountKind _legacyMount;
    private HandrailApplyTo _legacyApplyTo;

    public double FloorToFloorHeightMm { get; set; }
    public double StairWidthMm { get; set; }
    public double PreferredGoingMm { get; set; }
    public double MaximumRiserMm { get; set; }
    public double LandingLengthMm { get; set; }
    public StairRunKind RunKind { get; set; }
    public StairTurnHand TurnHand { get; set; }
    public StairRunHeading RunHeading { get; set; }
    /// <summary>
    /// Optional run-direction components. When unset they stay null, and the job serializer omits
    /// them on write.
    /// </summary>
    public double? RunDirX { get; set; }
    public double? RunDirY { get; set; }
    /// <summary>
    /// Null passes Validate, and so does zero; only a negative value is rejected.
    /// </summary>
    public int? LandingAfterRiser { get; set; }
    /// <summary>Left-side rail when facing up (standing on lower floor looking at first riser).</summary>
    public HandrailMountKind HandrailLeft { get; set; }
    /// <summary>Right-side rail when facing up.</summary>
    public HandrailMountKind HandrailRight { get; set; }

    /// <summary>Legacy: same mount applied to selected sides.</summary>
    [JsonIgnore]
    public HandrailMountKind HandrailMount
    {
        get => _legacyMount;
        set
        {
            _legacyMount = value;
            SyncSidesFromLegacy();
        }
    }

    [JsonIgnore]
    public HandrailApplyTo HandrailApplyTo
    {
        get => _legacyApplyTo;
        set
        {
            _legacyApplyTo = value;
            SyncSidesFromLegacy();
        }
    }

    private void SyncSidesFromLegacy()
    {
        HandrailLeft = HandrailSupport.MountForSide(_legacyMount, _legacyApplyTo, isLeft: true);
        HandrailRight = HandrailSupport.MountForSide(_legacyMount, _legacyApplyTo, isLeft: false);
    }

    [JsonIgnore]
    public bool CreatesLeftHandrail => HandrailSupport.CreatesRail(HandrailLeft);

    [JsonIgnore]
    public bool CreatesRightHandrail => HandrailSupport.CreatesRail(HandrailRight);

    public HandrailMountKind MountForSide(bool isLeft) => isLeft ? HandrailLeft : HandrailRight;

    public bool SideNeedsStringerPosts(bool isLeft) =>
        HandrailSupport.NeedsStringerPosts(MountForSide(isLeft));

    public bool SideNeedsWallBrackets(bool isLeft) =>
        HandrailSupport.IsWall(MountForSide(isLeft));

    public MezzHeadFixingKind MezzHeadFixing { get; set; }

    public string RegulationPreset { get; set; } = "Part M";
    public double HandrailPostMaxCentresMm { get; set; } = 1400.0;
    public string MezzUbDesignation { get; set; } = "UB254x102x25";
    public double TopTreadLengthMm { get; set; } = 200.0;

    /// <summary>
    /// Runs every check and collects all messages instead of stopping at the first, so an empty
    /// list means valid. For example, width 0 and going 0 give two messages.
    /// </summary>
    public IReadOnlyList<string> Validate()
    {
        var issues = new List<string>();
        if (FloorToFloorHeightMm <= 0) { issues.Add("Floor-to-floor height must be greater than zero (mm)."); }
        if (StairWidthMm <= 0) { issues.Add("Stair width must be greater than zero (mm)."); }
        if (PreferredGoingMm <= 0) { issues.Add("Preferred going must be greater than zero (mm)."); }
        if (MaximumRiserMm <= 0) { issues.Add("Maximum riser must be greater than zero (mm)."); }
        if (LandingLengthMm <= 0) { issues.Add("Landing length must be greater than zero (mm)."); }
        if (TopTreadLengthMm <= 0) { issues.Add("Top tread length must be greater than zero (mm)."); }
        if (LandingAfterRiser is < 0) { issues.Add("Landing after riser cannot be negative."); }
        if (string.IsNullOrWhiteSpace(RegulationPreset)) { issues.Add("Regulation preset is required."); }
        // A value of exactly 100 passes.
        if (HandrailPostMaxCentresMm < 100) { issues.Add("Max handrail post centres must be at least 100 mm."); }
        if (!IsValidMount(HandrailLeft)) { issues.Add("Left handrail mount is invalid."); }
        if (!IsValidMount(HandrailRight)) { issues.Add("Right handrail mount is invalid."); }
        if (!CreatesLeftHandrail && !CreatesRightHandrail) { issues.Add("At least one handrail side must be selected (LH or RH)."); }
        return issues;
    }

    /// <summary>
    /// Rejects any underlying enum value that is not one of these four named members, for example a
    /// number read from JSON that has no name.
    /// </summary>
    private static bool IsValidMount(HandrailMountKind mount) =>
        mount is HandrailMountKind.None or HandrailMountKind.TopMount
            or HandrailMountKind.StringerPost or HandrailMountKind.WallBracket;
}
