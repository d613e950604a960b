/*
 * Enums for stair handrail placement and mounting, mezzanine head fixing, run heading, run shape
 * and turn hand.
 */
namespace NorbeZa.Models;

public enum HandrailApplyTo
{
    Both,
    LeftOnly,
    RightOnly,
    LeftWallRightStringer,
    LeftStringerRightWall
}

public enum HandrailMountKind
{
    SideMount = 0,
    WallMount = 1,
    TopMount = 2,
    None = 3,
    /// <summary>
    /// StringerPost and WallBracket are aliases equal to SideMount and WallMount, so they compare
    /// equal to those members.
    /// </summary>
    StringerPost = SideMount,
    WallBracket = WallMount
}

public enum MezzHeadFixingKind
{
    WeldedBolted,
    BoltedBolted
}

public enum StairRunHeading
{
    PlusX,
    MinusX,
    PlusY,
    MinusY
}

public enum StairRunKind
{
    Straight,
    LShape,
    UShape
}

public enum StairTurnHand
{
    Left,
    Right
}
