/*
 * Pairs one knee-rail segment with per-end post-cut flags and its SHS size.
 */
namespace NorbeZa.Models;

/// <summary>One knee-rail segment.</summary>
public sealed class KneeRailPiece
{
    public required HandrailSegment Segment { get; init; }
    public bool CutStartAtPost { get; init; }
    public bool CutEndAtPost { get; init; }
    public double ShsSizeMm { get; init; }
}
