/*
 * Resolves one global handrail mount plus a side selection into an effective mount for each side,
 * then derives post needs and display text from those per-side mounts. MountForSide is the hub:
 * the overloads taking a global mount and side selection call it once for the left and once for
 * the right, then hand the results to the per-side formatters. The class is stateless.
 */
namespace NorbeZa.Models;

/// <summary>Mixed handrails mount each side independently.</summary>
public static class HandrailSupport
{
    public static bool CreatesRail(HandrailMountKind mount) => mount != HandrailMountKind.None;

    /// <summary>Stringer handrail styles use outboard posts.</summary>
    public static bool NeedsStringerPosts(HandrailMountKind mount) =>
        mount is HandrailMountKind.SideMount or HandrailMountKind.TopMount;

    public static bool IsWall(HandrailMountKind mount) => mount == HandrailMountKind.WallMount;

    /// <summary>
    /// True for every selection except RightOnly, so LeftOnly and both mixed selections give a left
    /// rail.
    /// </summary>
    public static bool CreatesLeftRail(HandrailApplyTo applyTo) => applyTo != HandrailApplyTo.RightOnly;

    public static bool CreatesRightRail(HandrailApplyTo applyTo) => applyTo != HandrailApplyTo.LeftOnly;

    public static bool IsMixed(HandrailApplyTo applyTo) =>
        applyTo is HandrailApplyTo.LeftWallRightStringer or HandrailApplyTo.LeftStringerRightWall;

    /// <summary>Effective mount for one side (wall sides = <see cref="HandrailMountKind.WallMount"/>).</summary>
    public static HandrailMountKind MountForSide(
        HandrailMountKind globalMount,
        HandrailApplyTo applyTo,
        bool isLeft) => applyTo switch
        {
            HandrailApplyTo.RightOnly when isLeft => HandrailMountKind.None,
            HandrailApplyTo.LeftOnly when !isLeft => HandrailMountKind.None,
            HandrailApplyTo.LeftWallRightStringer =>
                isLeft ? HandrailMountKind.WallMount : MapStringerStyle(globalMount),
            HandrailApplyTo.LeftStringerRightWall =>
                isLeft ? MapStringerStyle(globalMount) : HandrailMountKind.WallMount,
            _ => MapStringerStyle(globalMount)
        };

    /// <summary>
    /// Keeps None, WallMount and TopMount, and turns any other value into SideMount, so a global
    /// WallMount stays WallMount even on a stringer side.
    /// </summary>
    private static HandrailMountKind MapStringerStyle(HandrailMountKind global) =>
        global switch
        {
            HandrailMountKind.TopMount => HandrailMountKind.TopMount,
            HandrailMountKind.WallMount => HandrailMountKind.WallMount,
            HandrailMountKind.None => HandrailMountKind.None,
            _ => HandrailMountKind.SideMount,
        };

    /// <summary>
    /// With global TopMount and LeftWallRightStringer, the left side resolves to WallMount (no
    /// posts) and the right to TopMount (posts).
    /// </summary>
    public static bool SideNeedsStringerPosts(HandrailMountKind globalMount, HandrailApplyTo applyTo, bool isLeft) =>
        NeedsStringerPosts(MountForSide(globalMount, applyTo, isLeft));

    public static string FormatSummary(HandrailMountKind left, HandrailMountKind right) =>
        $"Handrail: LH {FormatMount(left)} · RH {FormatMount(right)}";

    /// <summary>
    /// Example: TopMount with LeftStringerRightWall gives "Handrail: LH Top mount · RH Wall".
    /// </summary>
    public static string FormatSummary(HandrailMountKind mount, HandrailApplyTo applyTo) =>
        FormatSummary(
            MountForSide(mount, applyTo, isLeft: true),
            MountForSide(mount, applyTo, isLeft: false));

    public static string FormatHint(HandrailMountKind left, HandrailMountKind right)
    {
        // Unlisted values fall back to the side-mount text, matching the FormatMount fallback.
        static string Detail(HandrailMountKind m) => m switch
        {
            HandrailMountKind.None => "none",
            HandrailMountKind.WallMount => "wall CHS + bolted brackets",
            HandrailMountKind.TopMount => "top-mount CHS on outboard posts",
            _ => "side-mount CHS inboard of outboard posts",
        };

        return $"LH: {Detail(left)}. RH: {Detail(right)}. Each side is independent.";
    }

    public static string FormatHint(HandrailMountKind mount, HandrailApplyTo applyTo) =>
        FormatHint(
            MountForSide(mount, applyTo, isLeft: true),
            MountForSide(mount, applyTo, isLeft: false));

    /// <summary>
    /// Any value other than None, WallMount or TopMount prints as "Side mount".
    /// </summary>
    public static string FormatMount(HandrailMountKind mount) => mount switch
    {
        HandrailMountKind.None => "None",
        HandrailMountKind.WallMount => "Wall",
        HandrailMountKind.TopMount => "Top mount",
        _ => "Side mount",
    };
}
