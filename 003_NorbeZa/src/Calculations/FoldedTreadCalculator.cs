/*
 * Turns a NosingLayout into folded-plate specs: one tread per left nosing, a set of plates for
 * each intermediate landing, and an optional top tread, plus a flat-length estimate for a tread.
 * The three builders check thickness, overhang, upstand and fold angle in the same way and share
 * one default for the front riser: ActualRiseMm minus thickness, never below thickness. For
 * landings, SwitchbackLandingPlates.Applies decides between full-length side strips and a
 * front/rear pair split near the middle. The developed length adds the deck to both fold faces,
 * each sized by TreadFoldGeometry for the tread's fold angle.
 */
using NorbeZa.Models;

namespace NorbeZa.Calculations;

/// <summary>
/// Builds folded-plate treads from riser/going rules.
/// </summary>
public static class FoldedTreadCalculator
{
    /// <summary>
    /// Produces one spec per entry in LeftNosings, in list order, copying position and direction
    /// from each nosing. An empty nosing list gives an empty result.
    /// </summary>
    public static IReadOnlyList<FoldedTreadSpec> BuildTreads(
        NosingLayout layout,
        double thicknessMm,
        double rearUpstandHeightMm,
        double rearOverhangMm,
        double foldAngleDegrees,
        double? frontRiserHeightMm = null)
    {
        ArgumentNullException.ThrowIfNull(layout);
        if (thicknessMm <= 0) throw new ArgumentOutOfRangeException(nameof(thicknessMm));
        if (rearUpstandHeightMm < 0) throw new ArgumentOutOfRangeException(nameof(rearUpstandHeightMm));
        if (rearOverhangMm < 0) throw new ArgumentOutOfRangeException(nameof(rearOverhangMm));
        // Both bounds are exclusive, so a fold angle of exactly 0 or exactly 180 degrees is
        // rejected.
        if (foldAngleDegrees <= 0 || foldAngleDegrees >= 180)
            throw new ArgumentOutOfRangeException(nameof(foldAngleDegrees));

        // With a 180 mm rise and a 6 mm plate the default is 174 mm. With an 8 mm rise and a 6 mm
        // plate, 8 − 6 = 2 is lifted to 6.
        var frontRiser = frontRiserHeightMm
            ?? Math.Max(thicknessMm, layout.ActualRiseMm - thicknessMm);
        // Also clamps an explicit override, so a requested 3 mm riser on a 6 mm plate becomes 6
        // mm.
        if (frontRiser < thicknessMm) frontRiser = thicknessMm;

        // Every tread gets the same deck length, e.g. a 250 mm going plus a 30 mm overhang gives
        // 280 mm.
        var deckLength = layout.GoingMm + rearOverhangMm;

        var list = new List<FoldedTreadSpec>(layout.LeftNosings.Count);
        foreach (var nose in layout.LeftNosings)
        {
            list.Add(new FoldedTreadSpec
            {
                Index = nose.Index,
                NosingX = nose.X,
                NosingYLeft = nose.Y,
                NosingZ = nose.Z,
                DirX = nose.DirX,
                DirY = nose.DirY,
                GoingMm = layout.GoingMm,
                DeckLengthMm = deckLength,
                WidthMm = layout.StairWidthMm,
                ThicknessMm = thicknessMm,
                FrontRiserHeightMm = frontRiser,
                RearUpstandHeightMm = rearUpstandHeightMm,
                FoldAngleDegrees = foldAngleDegrees,
            });
        }

        return list;
    }

    /// <summary>
    /// Builds intermediate landing plates. Each landing is split into two parts
    /// a little behind its midpoint:
    ///     front plate (riser up, deck length = split distance)
    ///     rear plate  (upstand up, deck length = rest of the landing + rear overhang)
    /// Switchback landings get one full-length strip per side instead.
    /// </summary>
    public static IReadOnlyList<FoldedLandingSpec> BuildLandings(
        NosingLayout layout,
        double thicknessMm,
        double rearUpstandHeightMm,
        double rearOverhangMm,
        double foldAngleDegrees,
        double? frontRiserHeightMm = null,
        double splitOffsetTowardBackMm = 10.0)
    {
        ArgumentNullException.ThrowIfNull(layout);
        if (thicknessMm <= 0) throw new ArgumentOutOfRangeException(nameof(thicknessMm));
        if (rearUpstandHeightMm < 0) throw new ArgumentOutOfRangeException(nameof(rearUpstandHeightMm));
        if (rearOverhangMm < 0) throw new ArgumentOutOfRangeException(nameof(rearOverhangMm));
        if (foldAngleDegrees <= 0 || foldAngleDegrees >= 180)
            throw new ArgumentOutOfRangeException(nameof(foldAngleDegrees));
        if (splitOffsetTowardBackMm < 0) throw new ArgumentOutOfRangeException(nameof(splitOffsetTowardBackMm));

        var frontRiser = frontRiserHeightMm
            ?? Math.Max(thicknessMm, layout.ActualRiseMm - thicknessMm);
        if (frontRiser < thicknessMm) frontRiser = thicknessMm;

        // Only indices present in both lists are paired, so any extra starts or ends are ignored.
        var landingCount = Math.Min(layout.IntermediateLandingStartsLeft.Count, layout.IntermediateLandingEndsLeft.Count);
        var list = new List<FoldedLandingSpec>(landingCount * 2);

        for (var i = 0; i < landingCount; i++)
        {
            var start = layout.IntermediateLandingStartsLeft[i];
            var end = layout.IntermediateLandingEndsLeft[i];
            var dx = end.X - start.X;
            var dy = end.Y - start.Y;
            var length = Math.Sqrt(dx * dx + dy * dy);
            // Skipping coincident start and end points also keeps the division by length below
            // from hitting zero.
            if (length <= 0.0) continue;

            var midpoint = length * 0.5;
            // The split moves back from the midpoint by the offset; a 1000 mm landing with the
            // default 10 mm offset splits at 510 mm.
            var split = midpoint + splitOffsetTowardBackMm;
            // If the shifted split ends up within 1 mm of either end, the midpoint is used
            // instead. For a 15 mm landing, 7.5 + 10 = 17.5 is past 14, so the split falls back to
            // 7.5.
            if (split <= 1.0 || split >= length - 1.0) split = midpoint;

            // Unit vector from start to end in plan. It sets each plate's direction and locates
            // the split point.
            var ux = dx / length;
            var uy = dy / length;

            var (frontStartX, frontStartY, frontWidth) = layout.LandingPlateOrigin(start);

            // This test depends only on the layout, so within one call every landing takes the
            // same branch.
            if (SwitchbackLandingPlates.Applies(layout))
            {
                // Switchback: each strip spans the full run, offset across the
                // stair from the plate origin, with no riser or upstand.
                var vx = -uy;
                // (vx, vy) is the run direction turned 90 degrees anticlockwise, which places each
                // strip sideways from the plate origin.
                var vy = ux;
                var (endPlateOriginX, _, _) = layout.LandingPlateOrigin(end);

                // Each strip is flat, with no riser or upstand, and its deck is the full landing
                // length plus the rear overhang. Start and end are shifted by the same sideways
                // distance.
                foreach (var strip in SwitchbackLandingPlates.Strips(layout, 10.0))
                {
                    list.Add(new FoldedLandingSpec
                    {
                        StartX = frontStartX + vx * strip.AcrossFromOriginMm,
                        EndX = endPlateOriginX + vx * strip.AcrossFromOriginMm,
                        YLeft = frontStartY + vy * strip.AcrossFromOriginMm,
                        DirX = ux,
                        DirY = uy,
                        WidthMm = strip.WidthMm,
                        ZTop = start.Z,
                        ThicknessMm = thicknessMm,
                        DeckLengthMm = length + rearOverhangMm,
                        FrontRiserHeightMm = 0.0,
                        RearUpstandHeightMm = 0.0,
                        FoldAngleDegrees = foldAngleDegrees,
                    });
                }

                // Returning to the loop here means a switchback landing adds only its strips and
                // never the split pair.
                continue;
            }

            // Split point along the start-to-end line, measured from the start nosing.
            var splitX = start.X + ux * split;
            var splitY = start.Y + uy * split;

            var frontDeck = split;
            var backDeck = length - split;

            var (splitStartX, splitStartY, _) = layout.LandingPlateOrigin(
                new NosingPoint
                {
                    X = splitX,
                    Y = splitY,
                    DirX = start.DirX,
                    DirY = start.DirY,
                });

            // Front plate: riser at the front, no upstand, deck equal to the split distance.
            list.Add(new FoldedLandingSpec
            {
                StartX = frontStartX,
                EndX = splitStartX,
                YLeft = frontStartY,
                DirX = ux,
                DirY = uy,
                WidthMm = frontWidth,
                ZTop = start.Z,
                ThicknessMm = thicknessMm,
                DeckLengthMm = frontDeck,
                FrontRiserHeightMm = frontRiser,
                RearUpstandHeightMm = 0.0,
                FoldAngleDegrees = foldAngleDegrees,
            });

            var (splitEndX, _, _) = layout.LandingPlateOrigin(end);

            // Rear plate: it uses the width taken from the start and an upstand at the back. With
            // a 1000 mm landing, a 510 mm split and a 30 mm overhang, the deck is 490 + 30 = 520
            // mm.
            list.Add(new FoldedLandingSpec
            {
                StartX = splitStartX,
                EndX = splitEndX,
                YLeft = splitStartY,
                DirX = ux,
                DirY = uy,
                WidthMm = frontWidth,
                ZTop = start.Z,
                ThicknessMm = thicknessMm,
                DeckLengthMm = backDeck + rearOverhangMm,
                FrontRiserHeightMm = 0.0,
                RearUpstandHeightMm = rearUpstandHeightMm,
                FoldAngleDegrees = foldAngleDegrees,
            });
        }

        return list;
    }

    /// <summary>
    /// Builds the top tread at the top landing nosing. Returns null when the layout
    /// did not record a top landing.
    /// </summary>
    public static FoldedTreadSpec? BuildTopTread(
        NosingLayout layout,
        double thicknessMm,
        double topTreadLengthMm,
        double foldAngleDegrees,
        double? frontRiserHeightMm = null)
    {
        ArgumentNullException.ThrowIfNull(layout);
        // This check runs before the argument checks, so a layout with no top landing returns null
        // even when thickness or length is invalid.
        if (layout.TopLandingLeft == null) return null;
        if (thicknessMm <= 0) throw new ArgumentOutOfRangeException(nameof(thicknessMm));
        if (topTreadLengthMm <= 0) throw new ArgumentOutOfRangeException(nameof(topTreadLengthMm));
        if (foldAngleDegrees <= 0 || foldAngleDegrees >= 180)
            throw new ArgumentOutOfRangeException(nameof(foldAngleDegrees));

        var frontRiser = frontRiserHeightMm
            ?? Math.Max(thicknessMm, layout.ActualRiseMm - thicknessMm);
        if (frontRiser < thicknessMm) frontRiser = thicknessMm;

        var nose = layout.TopLandingLeft;
        // The deck is the caller's top-tread length rather than going plus overhang, and no rear
        // upstand is added.
        return new FoldedTreadSpec
        {
            Index = nose.Index,
            NosingX = nose.X,
            NosingYLeft = nose.Y,
            NosingZ = nose.Z,
            DirX = nose.DirX,
            DirY = nose.DirY,
            GoingMm = layout.GoingMm,
            DeckLengthMm = topTreadLengthMm,
            WidthMm = layout.StairWidthMm,
            ThicknessMm = thicknessMm,
            FrontRiserHeightMm = frontRiser,
            RearUpstandHeightMm = 0.0,
            FoldAngleDegrees = foldAngleDegrees,
        };
    }

    /// <summary>
    /// Approximate developed length of a folded tread.
    /// </summary>
    public static double ApproximateDevelopedLengthMm(FoldedTreadSpec tread)
    {
        ArgumentNullException.ThrowIfNull(tread);
        // Both faces are sized with the same fold angle. The result is riser face plus deck plus
        // upstand face.
        var riser = TreadFoldGeometry.FaceLengthForVertical(tread.FrontRiserHeightMm, tread.FoldAngleDegrees);
        var upstand = TreadFoldGeometry.FaceLengthForVertical(tread.RearUpstandHeightMm, tread.FoldAngleDegrees);
        return riser + tread.DeckLengthMm + upstand;
    }
}
