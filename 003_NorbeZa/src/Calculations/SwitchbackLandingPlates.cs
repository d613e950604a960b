using NorbeZa.Models;

namespace NorbeZa.Calculations;

/// <summary>
/// Adjacent-strip layout for switchback landings whose cross-stair span exceeds twice... the
/// stair width plus 1 mm. Strips step cross-stair as a staggered chain of three: two outer
/// strips and a middle strip that bridges the gap, each overlapping its neighbour by
/// <c>(W − s) / 3</c> (at least 1 mm), where <c>s</c> is the stringer thickness.
/// </summary>
public static class SwitchbackLandingPlates
{
    /// <summary>A single landing strip: width and cross-stair offset (+X) from nosing midpoint origin.</summary>
    public readonly record struct Strip(double AcrossFromOriginMm, double WidthMm);

    public static bool Applies(NosingLayout layout)
    {
        ArgumentNullException.ThrowIfNull(layout);
        if (layout.RunKind != StairRunKind.UShape)
        {
            return false;
        }

        // The sign of LandingAcrossMm is ignored, and only U-shaped runs qualify.
        return Math.Abs(layout.LandingAcrossMm) > layout.StairWidthMm + 1.0;
    }

    public static IReadOnlyList<Strip> Strips(NosingLayout layout, double stringerThicknessMm = 10.0)
    {
        ArgumentNullException.ThrowIfNull(layout);
        if (stringerThicknessMm < 0.0) { throw new ArgumentOutOfRangeException(nameof(stringerThicknessMm)); }

        double width = layout.StairWidthMm;
        double across = Math.Abs(layout.LandingAcrossMm);
        double gap = Math.Max(0.0, across - 2.0 * width);
        // The 1 mm floor keeps a positive overlap when the stringer thickness is close to the
        // stair width.
        double overlap = Math.Max(1.0, (width - stringerThicknessMm) / 3.0);
        double outerWidth = stringerThicknessMm + width - overlap;
        // Example: W 1000, s 10, across 2500 give gap 500, overlap 330, outer 680 and middle 1160.
        // The strips run -10..670, 670..1830 and 1830..2510. They abut end to end, covering -s to
        // across + s when across ≥ 2W.
        double middleWidth = 2.0 * overlap + gap;

        Strip[] strips =
        {
            new Strip(-stringerThicknessMm, outerWidth),
            new Strip(width - overlap, middleWidth),
            new Strip(width + gap + overlap, outerWidth),
        };
        return strips;
    }
}
