/*
 * Enums naming the connector fittings and the rail roles of Talnevel rails, including the loop
 * variants.
 */
namespace NorbeZa.Talnevel;

public enum TalnevelConnectorKind
{
    TubeSleeve,
    TubeElbow,
    KickStraight,
    KickCornerInternal,
    KickCornerExternal,
    GlassClamp,
    WeldSaddle,
    EndCap,
    BaseCover,
    SmoothElbow
}

public enum TalnevelRailKind
{
    Top,
    Mid,
    LoopTop,
    LoopMid,
    LoopRiser
}
