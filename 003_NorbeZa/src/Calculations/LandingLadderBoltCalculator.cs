using System;
using System.Collections.Generic;
using System.Linq;

using NorbeZa.Models;

namespace NorbeZa.Calculations;

/// <summary>
/// Bolt holes along the landing ladder rails: evenly spaced at up to
/// <see cref="TargetCentreMm"/> apart, inset from each end of the rail.
/// </summary>
public static class LandingLadderBoltCalculator
{
    /// <summary>Rail / rib shank hole diameter (mm).</summary>
    public const double DiameterMm = 16.0;

    public const double HoleToleranceMm = 2.0;

    /// <summary>Distance from each rail end to the first hole centre.</summary>
    public const double EndInsetMm = 40.0;
    public const double TargetCentreMm = 300.0;

    /// <summary>Plate-aligned axes and the bolt direction.</summary>
    public readonly record struct PatternAxes(
        double Xx, double Xy, double Xz,
        double Yx, double Yy, double Yz,
        double BoltX, double BoltY, double BoltZ);

    /// <summary>Rail / rib pattern: X vertical, Y along run, bolt horizontal across the run.</summary>
    public static PatternAxes AxesForRun(double runX, double runY)
    {
        // A zero-length run falls back to +X so the axes stay defined instead of dividing by zero.
        double len = Math.Sqrt(runX * runX + runY * runY);
        if (len < 1e-9)
        {
            runX = 1;
            runY = 0;
            len = 1;
        }

        runX /= len;
        runY /= len;
        // The bolt is X × Y of the pattern, i.e. the run turned +90° in plan. For run (1, 0) the
        // bolt is (0, 1, 0).
        double boltX = -runY, boltY = runX;
        return new PatternAxes(0, 0, 1, runX, runY, 0, boltX, boltY, 0);
    }

    /// <summary>End plate pattern: X along run, Y vertical, bolt horizontal across the run.</summary>
    public static PatternAxes EndPlateAxesForRun(double runX, double runY)
    {
        double len = Math.Sqrt(runX * runX + runY * runY);
        if (len < 1e-9)
        {
            runX = 1;
            runY = 0;
            len = 1;
        }

        runX /= len;
        runY /= len;
        // This is also X × Y, but with X and Y swapped relative to the rail pattern, so the bolt
        // points the other way. For run (1, 0) the bolt is (0, −1, 0).
        double eyx = runY, eyy = -runX;
        return new PatternAxes(runX, runY, 0, 0, 0, 1, eyx, eyy, 0);
    }

    /// <summary>
    /// Holes along the rail, kept only where they fall at least 8 mm inside a stringer
    /// on the same side as the rail.
    /// </summary>
    public static IReadOnlyList<Hole> BuildHoles(
        LandingLadderRailSpec rail,
        IReadOnlyList<(bool isLeft, double startX, double endX)> stringers)
    {
        ArgumentNullException.ThrowIfNull(rail);
        ArgumentNullException.ThrowIfNull(stringers);
        if (rail.OutlineXz.Count < 2 || stringers.Count == 0)
            return Array.Empty<Hole>();

        double ox0 = rail.OutlineXz.Min(p => p.X);
        double ox1 = rail.OutlineXz.Max(p => p.X);
        double rzTop = rail.OutlineXz.Max(p => p.Z);
        double rzBot = rail.OutlineXz.Min(p => p.Z);
        // Rails shorter than 80 mm or shallower than 20 mm get no holes.
        if (ox1 - ox0 < 80 || rzTop - rzBot < 20)
            return Array.Empty<Hole>();

        double z = 0.5 * (rzTop + rzBot);
        // The inset is capped at a quarter of the length, so a short rail keeps half its length
        // for holes. A 120 mm rail gets a 30 mm inset and a 60 mm span.
        double endInset = Math.Min(EndInsetMm, (ox1 - ox0) * 0.25);
        double span = ox1 - ox0 - 2 * endInset;
        if (span < 1.0)
            return Array.Empty<Hole>();

        int n = SpacesForSpan(span);
        double pitch = PitchFor(span, n);
        double used = n * pitch;
        // Leftover span is split equally between both ends. For a 1000 mm rail: span 920, 3 spaces
        // at 300, used 900, first hole 50 mm from the rail end.
        double x0 = ox0 + endInset + (span - used) * 0.5;

        var holes = new List<Hole>(n + 1);
        for (int i = 0; i <= n; i++)
        {
            double x = x0 + i * pitch;
            // Holes outside every same-side stringer (with 8 mm margin) are dropped, not
            // re-spaced, so gaps can appear and the list can be empty.
            if (stringers.Any(s => s.isLeft == rail.IsLeft && x >= s.startX + 8 && x <= s.endX - 8))
                holes.Add(new Hole(x, z));
        }

        return holes;
    }

    /// <summary>
    /// Holes along the rail (≤ ~300 mm apart, 40 mm from each end).
    /// Hole Z is mid-height of the rail outline.
    /// </summary>
    public static IReadOnlyList<Hole> BuildHolesAlongRail(LandingLadderRailSpec rail)
    {
        ArgumentNullException.ThrowIfNull(rail);
        if (rail.OutlineXz.Count < 2)
            return Array.Empty<Hole>();

        double ox0 = rail.OutlineXz.Min(p => p.X);
        double ox1 = rail.OutlineXz.Max(p => p.X);
        double rzTop = rail.OutlineXz.Max(p => p.Z);
        double rzBot = rail.OutlineXz.Min(p => p.Z);
        if (ox1 - ox0 < 80 || rzTop - rzBot < 20)
            return Array.Empty<Hole>();

        double z = 0.5 * (rzTop + rzBot);
        double endInset = Math.Min(EndInsetMm, (ox1 - ox0) * 0.25);
        double spanX0 = ox0 + endInset;
        double spanX1 = ox1 - endInset;
        double span = spanX1 - spanX0;
        if (span < 1.0)
            return Array.Empty<Hole>();

        int n = SpacesForSpan(span);
        double pitch = PitchFor(span, n);
        double used = n * pitch;
        double x0 = spanX0 + (span - used) * 0.5;

        var holes = new List<Hole>(n + 1);
        for (int i = 0; i <= n; i++)
            holes.Add(new Hole(x0 + i * pitch, z));

        return holes;
    }

    /// <summary>Centre pitch when the half-run spans <paramref name="railLengthMm"/>.</summary>
    public static double CentrePitchMm(double railLengthMm)
    {
        if (railLengthMm <= 0)
            throw new ArgumentOutOfRangeException(nameof(railLengthMm));
        double span = SpanMm(railLengthMm);
        return PitchFor(span, SpacesForSpan(span));
    }

    /// <summary>Holes per rail leg for a given half-run length (spaces + 1).</summary>
    public static int BoltCount(double railLengthMm)
    {
        if (railLengthMm <= 0)
            throw new ArgumentOutOfRangeException(nameof(railLengthMm));
        return SpacesForSpan(SpanMm(railLengthMm)) + 1;
    }

    /// <summary>
    /// Uses the same inset rule as BuildHolesAlongRail, so CentrePitchMm and BoltCount agree with
    /// it for a rail whose outline spans that length.
    /// </summary>
    private static double SpanMm(double railLengthMm)
    {
        double endInset = Math.Min(EndInsetMm, railLengthMm * 0.25);
        return railLengthMm - 2 * endInset;
    }

    private static int SpacesForSpan(double spanMm)
    {
        // Spans under 1 mm still report one space.
        if (spanMm < 1)
            return 1;
        // Flooring keeps n × 300 ≤ span, so PitchFor returns the full target pitch. Spans under
        // 300 get one space with pitch equal to the span.
        int n = Math.Max(1, (int)Math.Floor(spanMm / TargetCentreMm));
        while (n > 1 && PitchFor(spanMm, n) < 50)
            n--;
        return n;
    }

    private static double PitchFor(double spanMm, int spaces)
    {
        if (spaces < 1)
            spaces = 1;
        // The tolerance keeps exact multiples at the target: a 600 mm span over 2 spaces gives 300
        // despite rounding.
        if (spaces * TargetCentreMm <= spanMm + 1e-6)
            return TargetCentreMm;
        return spanMm / spaces;
    }

    public readonly record struct Hole(double AlongX, double Z);
}
