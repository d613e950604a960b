/*
 * Converts a calculated NosingLayout into size-and-position records for temporary treads,
 * intermediate landing plates and an optional top tread. Each builder validates its dimensions and
 * derives the riser fold by the same rule: an explicit value, or the rise minus the thickness, but
 * never less than the thickness. Landings become either staggered cross-stair strips from
 * SwitchbackLandingPlates or a front and a back plate split along their length. The builders share
 * no state, so they can be called in any order.
 */
using NorbeZa.Models;

namespace NorbeZa.Calculations;

/// <summary>
/// Builds temporary tread solid specs from a calculated nosing layout.
/// </summary>
public static class TemporaryTreadCalculator
{
    /// <summary>
    /// Emits one tread solid per left nosing, in layout order, copying each nosing's position and
    /// direction and giving all of them the same deck length and riser fold.
    /// </summary>
    public static IReadOnlyList<TemporaryTreadSolid> BuildTreads(
        NosingLayout layout,
        double thicknessMm,
        double rearUpstandHeightMm,
        double rearOverhangMm,
        double foldAngleDegrees,
        double? riserFoldMm = null)
    {
        ArgumentNullException.ThrowIfNull(layout);

        if (thicknessMm <= 0.0) { throw new ArgumentOutOfRangeException(nameof(thicknessMm)); }
        if (rearUpstandHeightMm < 0.0) { throw new ArgumentOutOfRangeException(nameof(rearUpstandHeightMm)); }
        if (rearOverhangMm < 0.0) { throw new ArgumentOutOfRangeException(nameof(rearOverhangMm)); }
        if (foldAngleDegrees <= 0.0 || foldAngleDegrees >= 180.0) { throw new ArgumentOutOfRangeException(nameof(foldAngleDegrees)); }

        // An explicit riserFoldMm wins, otherwise the rise minus the thickness is used, and either
        // is raised to at least the thickness. For example, rise 170 and thickness 3 give 167,
        // while an explicit 2 becomes 3.
        double foldTowardTop = riserFoldMm ?? Math.Max(thicknessMm, layout.ActualRiseMm - thicknessMm);
        if (foldTowardTop < thicknessMm) { foldTowardTop = thicknessMm; }
        // The deck length is the going plus the rear overhang, e.g. 250 + 30 = 280.
        double deckLength = layout.GoingMm + rearOverhangMm;

        List<TemporaryTreadSolid> treads = new(layout.LeftNosings.Count);
        foreach (NosingPoint n in layout.LeftNosings)
        {
            treads.Add(new TemporaryTreadSolid
            {
                Index = n.Index,
                NosingX = n.X,
                NosingYLeft = n.Y,
                NosingZ = n.Z,
                GoingMm = layout.GoingMm,
                DeckLengthMm = deckLength,
                WidthMm = layout.StairWidthMm,
                ThicknessMm = thicknessMm,
                RiserFoldMm = foldTowardTop,
                RearUpstandHeightMm = rearUpstandHeightMm,
                FoldAngleDegrees = foldAngleDegrees,
                DirX = n.DirX,
                DirY = n.DirY,
            });
        }

        return treads;
    }

    /// <summary>
    /// Temporary landing plates from <see cref="NosingLayout.IntermediateLandingStartsLeft"/> /
    /// <see cref="NosingLayout.IntermediateLandingEndsLeft"/>. For switchback landings the
    /// staggered strips of <see cref="SwitchbackLandingPlates"/> are used; otherwise each landing
    /// is split along its length, just past the middle, into a front plate with a nosing riser
    /// and a back plate with the rear upstand.
    /// </summary>
    public static IReadOnlyList<TemporaryLandingSolid> BuildLandings(
        NosingLayout layout,
        double thicknessMm,
        double rearUpstandHeightMm,
        double rearOverhangMm,
        double foldAngleDegrees,
        double? frontRiserHeightMm = null,
        double splitOffsetTowardBackMm = 10.0)
    {
        ArgumentNullException.ThrowIfNull(layout);

        if (thicknessMm <= 0.0) { throw new ArgumentOutOfRangeException(nameof(thicknessMm)); }
        if (rearUpstandHeightMm < 0.0) { throw new ArgumentOutOfRangeException(nameof(rearUpstandHeightMm)); }
        if (rearOverhangMm < 0.0) { throw new ArgumentOutOfRangeException(nameof(rearOverhangMm)); }
        if (foldAngleDegrees <= 0.0 || foldAngleDegrees >= 180.0) { throw new ArgumentOutOfRangeException(nameof(foldAngleDegrees)); }
        if (splitOffsetTowardBackMm < 0.0) { throw new ArgumentOutOfRangeException(nameof(splitOffsetTowardBackMm)); }

        double foldTowardTop = frontRiserHeightMm ?? Math.Max(thicknessMm, layout.ActualRiseMm - thicknessMm);
        if (foldTowardTop < thicknessMm) { foldTowardTop = thicknessMm; }

        // Starts and ends are paired by index, and surplus entries in the longer list are ignored.
        int count = Math.Min(layout.IntermediateLandingStartsLeft.Count, layout.IntermediateLandingEndsLeft.Count);
        List<TemporaryLandingSolid> landings = new(count * 2);
        for (int i = 0; i < count; i++)
        {
            NosingPoint start = layout.IntermediateLandingStartsLeft[i];
            NosingPoint end = layout.IntermediateLandingEndsLeft[i];
            double dx = end.X - start.X;
            double dy = end.Y - start.Y;
            // The length is measured in plan only, so a landing whose ends share X and Y is
            // skipped.
            double length = Math.Sqrt(dx * dx + dy * dy);
            if (length <= 0.0) { continue; }

            double mid = length * 0.5;
            // The split sits splitOffsetTowardBackMm past the midpoint unless that leaves less
            // than 1 mm at either end. Length 1000 gives 510; length 15 with offset 10 gives 17.5,
            // too close to the end, so 7.5 is used.
            double split = mid + splitOffsetTowardBackMm;
            if (split <= 1.0 || split >= length - 1.0) { split = mid; }

            double ux = dx / length;
            double uy = dy / length;
            // Only the start origin and the width are taken from here; the end origin's X is
            // looked up separately for each plate.
            var (startOriginX, startOriginYLeft, landingWidthMm) = layout.LandingPlateOrigin(start);

            // Applies and Strips depend only on the layout, so every landing of a layout takes the
            // same branch. In a switchback, every landing gets the same three strips, built with
            // the default 10 mm stringer thickness.
            if (SwitchbackLandingPlates.Applies(layout))
            {
                // This is the landing direction rotated 90° anticlockwise, and each strip's
                // cross-stair offset is applied along it.
                double perpX = -uy, perpY = ux;
                foreach (SwitchbackLandingPlates.Strip strip in SwitchbackLandingPlates.Strips(layout))
                {
                    // Strip plates span the whole landing plus the overhang and have no riser,
                    // upstand or nosing. EndX is shifted by the X part of the same offset as
                    // StartX.
                    landings.Add(new TemporaryLandingSolid
                    {
                        StartX = startOriginX + perpX * strip.AcrossFromOriginMm,
                        EndX = layout.LandingPlateOrigin(end).Item1 + perpX * strip.AcrossFromOriginMm,
                        YLeft = startOriginYLeft + perpY * strip.AcrossFromOriginMm,
                        DirX = ux,
                        DirY = uy,
                        WidthMm = strip.WidthMm,
                        ZTop = start.Z,
                        ThicknessMm = thicknessMm,
                        DeckLengthMm = length + rearOverhangMm,
                        FrontRiserHeightMm = 0.0,
                        RearUpstandHeightMm = 0.0,
                        FoldAngleDegrees = foldAngleDegrees,
                        IncludeFrontNosing = false,
                    });
                }
            }
            else
            {
                // The split point lies on the start→end line, split mm from the start. Its origin,
                // taken with the start's direction, ends the front plate and begins the back
                // plate.
                double splitX = start.X + ux * split;
                double splitY = start.Y + uy * split;
                double frontLength = split;
                double backLength = length - split;

                var (frontOriginX, frontOriginYLeft, _) = layout.LandingPlateOrigin(new NosingPoint
                {
                    X = splitX,
                    Y = splitY,
                    DirX = start.DirX,
                    DirY = start.DirY,
                });
                // The front plate runs from the start to the split, with a nosing riser of
                // foldTowardTop and no overhang, e.g. split 510 gives a 510 mm deck. Both plates
                // take ZTop from the start point.
                landings.Add(new TemporaryLandingSolid
                {
                    StartX = startOriginX,
                    EndX = frontOriginX,
                    YLeft = startOriginYLeft,
                    DirX = ux,
                    DirY = uy,
                    WidthMm = landingWidthMm,
                    ZTop = start.Z,
                    ThicknessMm = thicknessMm,
                    DeckLengthMm = frontLength,
                    FrontRiserHeightMm = foldTowardTop,
                    RearUpstandHeightMm = 0.0,
                    FoldAngleDegrees = foldAngleDegrees,
                    IncludeFrontNosing = true,
                });
                // The back plate runs from the split to the end, adding the rear upstand and the
                // overhang; length 1000, split 510 and overhang 30 give a 520 mm deck.
                landings.Add(new TemporaryLandingSolid
                {
                    StartX = frontOriginX,
                    EndX = layout.LandingPlateOrigin(end).Item1,
                    YLeft = frontOriginYLeft,
                    DirX = ux,
                    DirY = uy,
                    WidthMm = landingWidthMm,
                    ZTop = start.Z,
                    ThicknessMm = thicknessMm,
                    DeckLengthMm = backLength + rearOverhangMm,
                    FrontRiserHeightMm = 0.0,
                    RearUpstandHeightMm = rearUpstandHeightMm,
                    FoldAngleDegrees = foldAngleDegrees,
                    IncludeFrontNosing = false,
                });
            }
        }

        return landings;
    }

    /// <summary>
    /// Temporary top-tread solid, sized independently from the regular folded tread. It
    /// extends <paramref name="topTreadLengthMm"/> from the top landing nosing. Returns null
    /// when the layout has no top landing.
    /// </summary>
    public static TemporaryTopTreadSolid? BuildTopTread(
        NosingLayout layout,
        double thicknessMm,
        double topTreadLengthMm,
        double foldAngleDegrees,
        double? riserFoldMm = null)
    {
        ArgumentNullException.ThrowIfNull(layout);
        // The missing-landing check comes first, so a layout without a top landing returns null
        // even when the dimensions are invalid.
        if (layout.TopLandingLeft is null) { return null; }

        if (thicknessMm <= 0.0) { throw new ArgumentOutOfRangeException(nameof(thicknessMm)); }
        if (topTreadLengthMm <= 0.0) { throw new ArgumentOutOfRangeException(nameof(topTreadLengthMm)); }
        if (foldAngleDegrees <= 0.0 || foldAngleDegrees >= 180.0) { throw new ArgumentOutOfRangeException(nameof(foldAngleDegrees)); }

        // Uses the same riser-fold rule as BuildTreads.
        double foldTowardTop = riserFoldMm ?? Math.Max(thicknessMm, layout.ActualRiseMm - thicknessMm);
        if (foldTowardTop < thicknessMm) { foldTowardTop = thicknessMm; }
        // The solid is anchored on the top landing's left nosing and takes its direction. Its
        // length is topTreadLengthMm, independent of the going.
        NosingPoint anchor = layout.TopLandingLeft;
        return new TemporaryTopTreadSolid
        {
            NosingX = anchor.X,
            NosingYLeft = anchor.Y,
            NosingZ = anchor.Z,
            LengthMm = topTreadLengthMm,
            WidthMm = layout.StairWidthMm,
            ThicknessMm = thicknessMm,
            RiserFoldMm = foldTowardTop,
            FoldAngleDegrees = foldAngleDegrees,
            DirX = anchor.DirX,
            DirY = anchor.DirY,
        };
    }
}
