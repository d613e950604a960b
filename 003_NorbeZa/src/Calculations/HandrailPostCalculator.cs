/*
 * Places square hollow section handrail posts along a stair's side stringers and sizes the bolted
 * fin plate for each post. Build checks the sizes, finds the usable plan X range and one shared
 * column X, and then works on each side that needs posts. For that side it spaces stations evenly
 * over every flight rail segment, adds end posts at the column X and at the high end, and finally
 * drops posts closer than 150 mm to a kept one. Heights come from a nosing profile built from the
 * left nosings and landings. A station survives only if its full fin plate bottom stays at least
 * the clearance above the insertion level and the rail top sits well above it. The removed count
 * lives in static state that each Build call overwrites.
 */
using NorbeZa.Models;

namespace NorbeZa.Calculations;

/// <summary>SHS handrail posts for linked side handrails: spacing, stringer face, bolted fin plate.</summary>
public static class HandrailPostCalculator
{
    /// <summary>
    /// Defaults in millimetres. DefaultFinThicknessMm also serves as the default stringer thickness
    /// in Build and StringerOuterFaceY.
    /// </summary>
    public const double DefaultShsSizeMm = 50.0;
    public const double DefaultShsWallMm = 4.0;
    /// <summary>
    /// Width of the fin plate measured outboard from the stringer face, used by BuildFinOutlineYz.
    /// </summary>
    public const double DefaultFinAlongMm = 50.0;
    /// <summary>
    /// Inset taken inward from each usable end by StringerFaceXMin and StringerFaceXMax; a zero or
    /// negative inset falls back to this value.
    /// </summary>
    public const double DefaultEndInsetMm = 50.0;
    public const double DefaultFinHeightMm = 150.0;
    public const double DefaultFinThicknessMm = 10.0;
    public const double DefaultBoltEdgeMm = 35.0;
    /// <summary>
    /// Vertical spacing between the two bolt holes. GroupByRail also reuses it as the lateral
    /// tolerance from a rail line.
    /// </summary>
    public const double DefaultBoltPitchMm = 80.0;
    public const double DefaultBoltDiameterMm = 10.0;
    public const double DefaultBoltHoleToleranceMm = 2.0;
    public const double DefaultFinBelowStringerTopMm = 0.0;
    /// <summary>
    /// Extra drop of the fin plate top applied only where IsOnRake is true, so the plate sits lower
    /// on flights than on landings.
    /// </summary>
    public const double DefaultRakeFinDropMm = 24.0;
    /// <summary>
    /// Fin plate bottom must stay at least this far above layout.InsertionZ, as set by
    /// MinFinBottomZ.
    /// </summary>
    public const double DefaultClearanceAboveFflMm = 15.0;
    public const double DefaultMaxCentresMm = 1400.0;
    public const double DefaultBasePlateWidthMm = 50.0;
    public const double DefaultBasePlateLengthMm = 150.0;
    public const double DefaultBasePlateThicknessMm = 10.0;

    /// <summary>Posts removed in the last <see cref="Build"/> because two SHS would clash.</summary>
    public static int RemovedClashingPosts { get; set; }

    /// <summary>Builds one post spec per station along the top covers of selected side rails.</summary>
    public static IReadOnlyList<HandrailPostSpec> Build(
        NosingLayout layout,
        IReadOnlyList<HandrailSegment> railSegments,
        StairInput input,
        double stringerThicknessMm = DefaultFinThicknessMm,
        double noseOffsetUpMm = 15.0,
        double shsSizeMm = DefaultShsSizeMm,
        double shsWallMm = DefaultShsWallMm,
        double finOutboardMm = DefaultFinAlongMm,
        double finHeightMm = DefaultFinHeightMm,
        double finThicknessMm = DefaultFinThicknessMm,
        double maxCentresMm = DefaultMaxCentresMm,
        double finBelowStringerTopMm = DefaultFinBelowStringerTopMm,
        double bottomFrontPastNoseMm = 70.0,
        double topStubMm = 200.0)
    {
        // Validation runs before any geometry. The wall must be under half the section size, so 50
        // mm SHS allows walls below 25 mm. Centres under 100 mm are rejected.
        ArgumentNullException.ThrowIfNull(layout);
        ArgumentNullException.ThrowIfNull(railSegments);
        ArgumentNullException.ThrowIfNull(input);
        if (stringerThicknessMm <= 0)
            throw new ArgumentOutOfRangeException(nameof(stringerThicknessMm));
        if (noseOffsetUpMm < 0)
            throw new ArgumentOutOfRangeException(nameof(noseOffsetUpMm));
        if (shsSizeMm <= 0)
            throw new ArgumentOutOfRangeException(nameof(shsSizeMm));
        if (shsWallMm <= 0 || shsWallMm >= shsSizeMm * 0.5)
            throw new ArgumentOutOfRangeException(nameof(shsWallMm));
        if (finOutboardMm <= 0 || finHeightMm <= 0 || finThicknessMm <= 0)
            throw new ArgumentOutOfRangeException(nameof(finOutboardMm));
        if (maxCentresMm < 100)
            throw new ArgumentOutOfRangeException(nameof(maxCentresMm));
        if (finBelowStringerTopMm < 0)
            throw new ArgumentOutOfRangeException(nameof(finBelowStringerTopMm));

        // The usable span runs from just past the bottom spring to just short of the top stub,
        // both inset by the default end inset.
        double xMin = StringerFaceXMin(layout, bottomFrontPastNoseMm);
        double xMax = StringerFaceXMax(layout, topStubMm);

        // Single global column X for all posts (both sides share the same plan centre).
        double columnX = FirstViablePostX(
            layout, xMin, xMax,
            finHeightMm, finBelowStringerTopMm, noseOffsetUpMm);

        List<HandrailPostSpec> result = new();

        // Left is processed first, then right. The order in which posts are appended does not
        // decide the result, because RemoveClashingPosts re-sorts them.
        foreach (bool isLeft in new[] { true, false })
        {
            if (!input.SideNeedsStringerPosts(isLeft))
                continue;

            double stringerY = StringerOuterFaceY(layout, isLeft, stringerThicknessMm);
            // The SHS centre sits half a section outboard of the stringer face. For a 50 mm post
            // that is 25 mm in the outboard direction given by OutboardSign.
            double centerY = stringerY + StairLookingUp.OutboardSign(isLeft) * (shsSizeMm * 0.5);

            foreach (HandrailSegment segment in railSegments
                         .Where(s => s.IsLeft == isLeft && s.Kind == "Flight"))
            {
                AddEqualPostsOnSegment(
                    result, layout, railSegments, segment, isLeft,
                    centerY, stringerY, noseOffsetUpMm, shsSizeMm, shsWallMm,
                    finOutboardMm, finHeightMm, finThicknessMm, maxCentresMm, finBelowStringerTopMm,
                    columnX, xMax);
            }

            // Always anchor both ends.
            TryAddPostAtX(result, layout, railSegments, isLeft, centerY, stringerY, columnX, noseOffsetUpMm,
                shsSizeMm, shsWallMm, finOutboardMm, finHeightMm, finThicknessMm, finBelowStringerTopMm);
            // The high end post is tried at xMax. If the plate does not clear there, or no rail
            // height is found within reach, no post is added.
            TryAddPostAtX(result, layout, railSegments, isLeft, centerY, stringerY, xMax, noseOffsetUpMm,
                shsSizeMm, shsWallMm, finOutboardMm, finHeightMm, finThicknessMm, finBelowStringerTopMm);
        }

        // End posts placed at the same X as an equal-spacing post are removed here. Both are 0 mm
        // apart on the same side, so the end post, sorted after the other, replaces it and the
        // count rises by one.
        IReadOnlyList<HandrailPostSpec> deduped = RemoveClashingPosts(result, out int removed, minPlanMm: 150);
        RemovedClashingPosts = removed;
        return deduped;
    }

    /// <summary>First X where a <b>full</b> plate clears FFL, scanning the whole usable span.</summary>
    public static double FirstViablePostX(
        NosingLayout layout,
        double xMin,
        double xMax,
        double finHeightMm = DefaultFinHeightMm,
        double finBelowStringerTopMm = DefaultFinBelowStringerTopMm,
        double noseOffsetUpMm = 15.0)
    {
        // Reversed bounds are swapped so the search always runs from low X to high X.
        ArgumentNullException.ThrowIfNull(layout);
        if (xMax < xMin)
            (xMin, xMax) = (xMax, xMin);

        // Fast paths at the geometric ends (the common case).
        if (FullPlateClearsFfl(layout, xMin, finHeightMm, finBelowStringerTopMm, noseOffsetUpMm))
            return xMin;
        // If even the high end fails, xMin is returned as a fallback. Callers then see a position
        // where the plate does not clear, and later checks reject posts there.
        if (!FullPlateClearsFfl(layout, xMax, finHeightMm, finBelowStringerTopMm, noseOffsetUpMm))
            return xMin;

        // Bisection assumes the plate fails on the low side and clears on the high side with a
        // single change between them. Forty halvings shrink the bracket by about 2^40, far below a
        // millimetre, and returning hi yields a point that clears.
        double lo = xMin, hi = xMax;
        for (int i = 0; i < 40; i++)
        {
            double mid = (lo + hi) * 0.5;
            if (FullPlateClearsFfl(layout, mid, finHeightMm, finBelowStringerTopMm, noseOffsetUpMm))
                hi = mid;
            else
                lo = mid;
        }

        return hi;
    }

    /// <summary>Full plate clears FFL at X: plate top (nose line + rake drop) − height ≥ FFL + 15.</summary>
    public static bool FullPlateClearsFfl(
        NosingLayout layout,
        double x,
        double finHeightMm = DefaultFinHeightMm,
        double finBelowStringerTopMm = DefaultFinBelowStringerTopMm,
        double noseOffsetUpMm = 15.0)
    {
        ArgumentNullException.ThrowIfNull(layout);
        // The plate top comes from the nose profile, lowered by the offset and, on flights, by the
        // rake drop. Its bottom is the top minus the plate height.
        double finTop = FinPlateTopZAt(layout, x, finBelowStringerTopMm);
        double finBottom = finTop - finHeightMm;
        // A 1e-6 tolerance lets a plate whose bottom lands exactly on the limit count as clearing.
        return finBottom >= MinFinBottomZ(layout) - 1e-6;
    }

    /// <summary>Usable low-X end: first nosing minus the bottom front, plus the end inset.</summary>
    public static double StringerFaceXMin(
        NosingLayout layout,
        double bottomFrontPastNoseMm = 70.0,
        double endInsetMm = DefaultEndInsetMm)
    {
        ArgumentNullException.ThrowIfNull(layout);
        // With no left nosings there is no spring point, and 0 is returned.
        if (layout.LeftNosings.Count == 0)
            return 0;
        // Example: first nosing at X 0 and 70 mm past the nose gives a spring at -70. Adding the
        // default 50 mm inset returns -20.
        double springX = layout.LeftNosings[0].X - bottomFrontPastNoseMm;
        double inset = endInsetMm > 0 ? endInsetMm : DefaultEndInsetMm;
        return springX + inset;
    }

    /// <summary>Usable high-X end (top stub if present).</summary>
    public static double StringerFaceXMax(
        NosingLayout layout,
        double topStubMm = 200.0,
        double endInsetMm = DefaultEndInsetMm)
    {
        ArgumentNullException.ThrowIfNull(layout);
        // Without a top landing the last left nosing X is used as is, with no stub and no inset.
        // With no nosings either, 0 is returned.
        if (layout.TopLandingLeft is null)
            return layout.LeftNosings.Count > 0 ? layout.LeftNosings[^1].X : 0;
        // Example: top landing at X 3000 with a 200 mm stub and a 50 mm inset gives 3150.
        double topX = layout.TopLandingLeft.X + topStubMm;
        double inset = endInsetMm > 0 ? endInsetMm : DefaultEndInsetMm;
        return topX - inset;
    }

    /// <summary>Equal spans: exactly 1400 → two posts; 2800 → three; always cover both ends.</summary>
    public static IReadOnlyList<double> EqualStationParams(double lengthMm, double maxCentresMm)
    {
        // A zero or near-zero length yields a single station at the start.
        if (lengthMm <= 1e-6)
            return new[] { 0.0 };
        // The number of spans is the length over the maximum centres, rounded up, and the stations
        // lie at i/n. For 3000 mm at 1400 that gives n = 3, stations 0, 1/3, 2/3 and 1, and
        // centres of 1000 mm.
        int n = Math.Max(1, (int)Math.Ceiling(lengthMm / maxCentresMm));
        double[] ts = new double[n + 1];
        for (int i = 0; i <= n; i++)
            ts[i] = (double)i / n;
        return ts;
    }

    /// <summary>
    /// Horizontal span along the run from <paramref name="fromX"/> to the farthest tread nosing ahead
    /// (same Y band, in travel direction), plus head-past-nose and going.
    /// </summary>
    public static double FlightSpanToHeadMm(
        double fromX,
        double fromY,
        double runX,
        double runY,
        IReadOnlyList<NosingPoint> leftNosings,
        IReadOnlyList<NosingPoint> rightNosings,
        double headPastNoseMm,
        double goingMm)
    {
        double best = double.NegativeInfinity;

        // Only nosings whose direction lies within roughly 25 degrees of the run direction (dot
        // product of at least 0.9) count. Both vectors are treated as unit length.
        void Consider(IReadOnlyList<NosingPoint> nosings)
        {
            foreach (NosingPoint np in nosings)
            {
                if (np.DirX * runX + np.DirY * runY < 0.9)
                    continue;
                double dx = np.X - fromX;
                double dy = np.Y - fromY;
                // The cross product gives the perpendicular distance from the run line through the
                // start point. Nosings more than 250 mm to the side belong to another band and are
                // skipped.
                if (Math.Abs(dx * runY - dy * runX) > 250.0)
                    continue;
                // Distance along the run. The largest forward distance is kept, so the farthest
                // matching nosing wins.
                double along = dx * runX + dy * runY;
                if (along > best)
                    best = along;
            }
        }

        Consider(leftNosings);
        Consider(rightNosings);

        // When no nosing matches, or every match lies behind the start point, the span is 0. The
        // going and head allowances are added only to a positive span.
        if (double.IsNegativeInfinity(best) || best < 0)
            return 0.0;

        // Negative going or head inputs are clamped to zero before being added.
        return best + Math.Max(0.0, goingMm) + Math.Max(0.0, headPastNoseMm);
    }

    /// <summary>Outer face toward bay for left (−Y wall) or right (+Y wall).</summary>
    public static double StringerOuterFaceY(NosingLayout layout, bool isLeft, double stringerThicknessMm = DefaultFinThicknessMm)
    {
        ArgumentNullException.ThrowIfNull(layout);
        return StairLookingUp.OuterY(layout, isLeft, stringerThicknessMm);
    }

    /// <summary>
    /// Fin plate outline in YZ (U=Y, V=Z), fixed end at stringer.
    /// </summary>
    public static IReadOnlyList<ColumnPlatePointYz> BuildFinOutlineYz(
        double stringerOuterY,
        bool isLeft,
        double zTop,
        double outboardMm = DefaultFinAlongMm,
        double heightMm = DefaultFinHeightMm)
    {
        // The outer edge lies outboard of the stringer face by the fin width. The four corners run
        // from face-bottom, out and up, then back along the top, which closes the rectangle.
        double outerY = stringerOuterY + StairLookingUp.OutboardSign(isLeft) * outboardMm;
        double zBot = zTop - heightMm;
        return new[]
        {
            new ColumnPlatePointYz(stringerOuterY, zBot),
            new ColumnPlatePointYz(outerY, zBot),
            new ColumnPlatePointYz(outerY, zTop),
            new ColumnPlatePointYz(stringerOuterY, zTop),
        };
    }

    /// <summary>Fin plate centre X offset from SHS centreline (toward −X).</summary>
    public static double FinMidXBesidePost(double postCenterX, double shsSizeMm = DefaultShsSizeMm, double finThicknessMm = DefaultFinThicknessMm)
    {
        // The plate sits flat against the −X face of the SHS. Example: centre 1000, 50 mm SHS, 10
        // mm fin gives a plate mid-plane at 1000 − 25 − 5 = 970.
        return postCenterX - shsSizeMm * 0.5 - finThicknessMm * 0.5;
    }

    /// <summary>Two holes along plate height (equal edge margins from top and bottom).</summary>
    public static IReadOnlyList<ColumnPlatePointYz> BuildBoltHolesYz(
        IReadOnlyList<ColumnPlatePointYz> finYz,
        double finTopZ,
        double edgeMm = DefaultBoltEdgeMm,
        double pitchMm = DefaultBoltPitchMm,
        double minEdgeMm = DefaultBoltEdgeMm)
    {
        ArgumentNullException.ThrowIfNull(finYz);
        // A degenerate outline gives no holes.
        if (finYz.Count < 2)
            return Array.Empty<ColumnPlatePointYz>();

        // The bounding box of the outline is used, so either side's corner order gives the same
        // centre line midway across the plate width.
        double outerY = finYz.Min(v => v.Y);
        double stringerY = finYz.Max(v => v.Y);
        double zBot = finYz.Min(v => v.Z);
        double zTop = finYz.Max(v => v.Z);
        double midY = (outerY + stringerY) * 0.5;
        double midZ = (zTop + zBot) * 0.5;
        // The two holes are placed symmetrically about mid-height. For a 150 mm plate and an 80 mm
        // pitch, they fall 35 mm from the top and 35 mm from the bottom.
        double z1 = midZ + pitchMm * 0.5;
        double z2 = midZ - pitchMm * 0.5;

        // If either hole would come closer than the minimum edge distance to the plate top or
        // bottom, no holes are returned rather than moved. The default 150/80/35 case passes
        // exactly at the limit, within the 1e-6 tolerance.
        if (z2 < zBot + minEdgeMm - 1e-6 || z1 > zTop - minEdgeMm + 1e-6)
            return Array.Empty<ColumnPlatePointYz>();

        return new[]
        {
            new ColumnPlatePointYz(midY, z1),
            new ColumnPlatePointYz(midY, z2),
        };
    }

    /// <summary>Minimum fin plate bottom: FFL + clearance.</summary>
    public static double MinFinBottomZ(NosingLayout layout, double clearanceAboveFflMm = DefaultClearanceAboveFflMm)
    {
        ArgumentNullException.ThrowIfNull(layout);
        if (clearanceAboveFflMm < 0)
            throw new ArgumentOutOfRangeException(nameof(clearanceAboveFflMm));
        // The insertion Z serves as the finished floor level here.
        return layout.InsertionZ + clearanceAboveFflMm;
    }

    /// <summary>True on flight X spans (rake tangent), false on landing / top deck.</summary>
    public static bool IsOnRake(NosingLayout layout, double x)
    {
        ArgumentNullException.ThrowIfNull(layout);
        // The landing start and end lists are read at the same index, so they must have equal
        // length. Each landing span is widened by 0.5 mm on both sides, and any X inside counts as
        // flat.
        for (int i = 0; i < layout.IntermediateLandingStartsLeft.Count; i++)
        {
            NosingPoint start = layout.IntermediateLandingStartsLeft[i];
            NosingPoint end = layout.IntermediateLandingEndsLeft[i];
            double x0 = Math.Min(start.X, end.X);
            double x1 = Math.Max(start.X, end.X);
            if (x >= x0 - 0.5 && x <= x1 + 0.5)
                return false;
        }

        NosingPoint? top = layout.TopLandingLeft;
        // Everything from the top landing nosing onward is flat deck.
        if (top is not null && x >= top.X - 0.5)
            return false;

        return true;
    }

    /// <summary>
    /// Fin plate top at plan X: nose line minus the offset below it, dropped further on the rake.
    /// </summary>
    public static double FinPlateTopZAt(
        NosingLayout layout,
        double x,
        double finBelowNoseMm = DefaultFinBelowStringerTopMm,
        double rakeDropMm = DefaultRakeFinDropMm)
    {
        ArgumentNullException.ThrowIfNull(layout);
        // Subtracting the offset and then the rake drop means that, with defaults on a flight, the
        // plate top is 24 mm below the nose line.
        double z = NoseZAt(layout, x) - finBelowNoseMm;
        if (IsOnRake(layout, x))
            z -= rakeDropMm;
        return z;
    }

    /// <summary>
    /// Top of the nosing profile at plan X (left stringer / rake line): polyline through nosings,
    /// horizontal on intermediate and top landing slabs.
    /// </summary>
    public static double NoseZAt(NosingLayout layout, double x)
    {
        ArgumentNullException.ThrowIfNull(layout);

        // Landing spans are checked first. On a landing the height is the start nosing's Z, with
        // no slope across the landing.
        for (int i = 0; i < layout.IntermediateLandingStartsLeft.Count; i++)
        {
            NosingPoint start = layout.IntermediateLandingStartsLeft[i];
            NosingPoint end = layout.IntermediateLandingEndsLeft[i];
            double x0 = Math.Min(start.X, end.X);
            double x1 = Math.Max(start.X, end.X);
            if (x >= x0 - 0.5 && x <= x1 + 0.5)
                return start.Z;
        }

        NosingPoint? topLanding = layout.TopLandingLeft;
        if (topLanding is not null && x >= topLanding.X - 0.5)
            return topLanding.Z;

        double going = layout.GoingMm;
        double rise = layout.ActualRiseMm;
        // At or before the first nosing, the height follows the rise-over-going slope backward
        // from it. Example: 300 mm before a nosing at Z 180, with rise 180 and going 250, gives
        // 180 − 300 × 0.72 = −36. A zero going keeps the first nosing's Z.
        if (layout.LeftNosings.Count > 0 && x <= layout.LeftNosings[0].X + 0.5)
        {
            NosingPoint first = layout.LeftNosings[0];
            return going > 1e-9
                ? first.Z + (x - first.X) * (rise / going)
                : first.Z;
        }

        // Between nosings the height is interpolated linearly. With no nosings at all the
        // insertion level is returned.
        NosingPoint? nose = InterpolateNose(layout.LeftNosings, x);
        return nose?.Z ?? layout.InsertionZ;
    }

    /// <summary>
    /// Z of the top surface of the stringer at plan X (rake or landing flats), for post anchor.
    /// </summary>
    public static double StringerTopZAt(NosingLayout layout, double x, double noseOffsetUpMm = 15.0)
    {
        ArgumentNullException.ThrowIfNull(layout);
        if (noseOffsetUpMm < 0)
            throw new ArgumentOutOfRangeException(nameof(noseOffsetUpMm));

        double nose = NoseZAt(layout, x);
        double going = layout.GoingMm;
        double rise = layout.ActualRiseMm;
        double len = Math.Sqrt(going * going + rise * rise);
        // On a rake the offset is scaled by going over slope length. Example: going 250 and rise
        // 180 give a slope length of about 308, so 15 mm becomes about 12.2 mm vertically.
        double vertOffset = len > 1e-9 ? noseOffsetUpMm * (going / len) : noseOffsetUpMm;

        for (int i = 0; i < layout.IntermediateLandingStartsLeft.Count; i++)
        {
            NosingPoint start = layout.IntermediateLandingStartsLeft[i];
            NosingPoint end = layout.IntermediateLandingEndsLeft[i];
            double x0 = Math.Min(start.X, end.X);
            double x1 = Math.Max(start.X, end.X);
            // On landings and the top deck the full offset is added unscaled.
            if (x >= x0 - 0.5 && x <= x1 + 0.5)
                return nose + noseOffsetUpMm;
        }

        NosingPoint? topLanding = layout.TopLandingLeft;
        if (topLanding is not null && x >= topLanding.X - 0.5)
            return nose + noseOffsetUpMm;

        return nose + vertOffset;
    }

    /// <summary>
    /// Places evenly spaced posts on one flight segment. The low bound passed in is the shared
    /// column X, so no spaced post falls below the column.
    /// </summary>
    private static void AddEqualPostsOnSegment(
        List<HandrailPostSpec> result,
        NosingLayout layout,
        IReadOnlyList<HandrailSegment> railSegments,
        HandrailSegment segment,
        bool isLeft,
        double centerY,
        double outerY,
        double noseOffsetUpMm,
        double shsSizeMm,
        double shsWallMm,
        double finOutboardMm,
        double finHeightMm,
        double finThicknessMm,
        double maxCentresMm,
        double finBelowStringerTopMm,
        double xMin,
        double xMax)
    {
        // Segments shorter than 50 mm get no posts.
        if (segment.LengthMm < 50.0)
            return;

        double x0 = segment.StartX;
        double x1 = segment.EndX;
        double z0 = segment.StartZ;
        double z1 = segment.EndZ;
        double dx = x1 - x0;
        double dz = z1 - z0;

        double tLo = 0.0, tHi = 1.0;
        // The X bounds are converted into segment parameters and clamped to 0–1. A vertical
        // segment (dx ≈ 0) keeps its whole 0–1 range.
        if (Math.Abs(dx) > 1e-9)
        {
            double tA = (xMin - x0) / dx;
            double tB = (xMax - x0) / dx;
            double tLoCap = Math.Min(tA, tB);
            double tHiCap = Math.Max(tA, tB);
            tLo = Math.Clamp(tLoCap, 0.0, 1.0);
            tHi = Math.Clamp(tHiCap, 0.0, 1.0);
        }

        // If the segment lies wholly outside the usable X span, the clamped range collapses and
        // the segment is skipped.
        if (tHi - tLo < 1e-6)
            return;

        // Which part of this span has a full plate clearing FFL. If none, skip the whole segment.
        if (!TryClampToViablePlateRange(
                layout, x0, dx, tLo, tHi,
                finHeightMm, finBelowStringerTopMm, noseOffsetUpMm,
                out double viableLo, out double viableHi))
        {
            return;
        }

        // The viable parameters map back to plan X. The swap handles segments drawn toward −X.
        double capX0 = x0 + dx * viableLo;
        double capX1 = x0 + dx * viableHi;
        if (capX1 < capX0)
            (capX0, capX1) = (capX1, capX0);
        // A viable stretch under 50 mm gets no posts.
        if (capX1 - capX0 < 50.0)
            return;

        double spanMm = capX1 - capX0;
        foreach (double tt in EqualStationParams(spanMm, maxCentresMm))
        {
            double posX = capX0 + tt * (capX1 - capX0);
            // Post top height comes first from the first rail segment covering this X. It falls
            // back to interpolating along this segment's own Z.
            double posZ = TryRailZAt(railSegments, isLeft, posX, out double railZ)
                ? railZ
                : z0 + (Math.Abs(dx) > 1e-9 ? dz * ((posX - x0) / dx) : 0.0);
            // Stations that fail the plate or rail height checks inside TryAddPostAt are dropped
            // silently, so a span can end up with fewer posts than stations.
            TryAddPostAt(
                result, layout, isLeft, centerY, outerY,
                posX, posZ, noseOffsetUpMm, shsSizeMm, shsWallMm,
                finOutboardMm, finHeightMm, finThicknessMm,
                finBelowStringerTopMm, isEndTerminal: false);
        }
    }

    /// <summary>
    /// Clamps [tLo,tHi] to the sub-range where the fin plate clears FFL, bisecting from whichever
    /// end fails.
    /// </summary>
    private static bool TryClampToViablePlateRange(
        NosingLayout layout,
        double x0,
        double dx,
        double tLo,
        double tHi,
        double finHeightMm,
        double finBelowStringerTopMm,
        double noseOffsetUpMm,
        out double viableLo,
        out double viableHi)
    {
        // Tests plate clearance at parameter t along the segment's X.
        bool Clears(double t)
        {
            double x = x0 + dx * t;
            return FullPlateClearsFfl(layout, x, finHeightMm, finBelowStringerTopMm, noseOffsetUpMm);
        }

        // When both ends fail, the segment is treated as having no viable part. The inverted
        // outputs are never used because false is returned.
        if (!Clears(tLo) && !Clears(tHi))
        {
            viableLo = tHi;
            viableHi = tLo;
            return false;
        }

        viableLo = tLo;
        if (!Clears(tLo))
        {
            // The low end fails, so the search moves the low bound up to the first parameter that
            // clears. It assumes a single change from failing to clearing.
            double lo = tLo, hi = tHi;
            for (int i = 0; i < 40; i++)
            {
                double mid = (lo + hi) * 0.5;
                if (Clears(mid))
                    hi = mid;
                else
                    lo = mid;
            }

            viableLo = hi;
        }

        viableHi = tHi;
        if (!Clears(tHi))
        {
            // The high end fails, so the search moves the high bound down to the last parameter
            // that clears. Keeping lo here ensures the returned bound clears.
            double lo = tLo, hi = tHi;
            for (int i = 0; i < 40; i++)
            {
                double mid = (lo + hi) * 0.5;
                if (Clears(mid))
                    lo = mid;
                else
                    hi = mid;
            }

            viableHi = lo;
        }

        // True only if a measurable stretch remains after both ends are trimmed.
        return viableHi - viableLo >= 1e-6;
    }

    private static void TryAddPostAtX(
        List<HandrailPostSpec> result,
        NosingLayout layout,
        IReadOnlyList<HandrailSegment> railSegments,
        bool isLeft,
        double centerY,
        double outerY,
        double x,
        double noseOffsetUpMm,
        double shsSizeMm,
        double shsWallMm,
        double finOutboardMm,
        double finHeightMm,
        double finThicknessMm,
        double finBelowStringerTopMm)
    {
        // Only the ends use this path.
        if (!FullPlateClearsFfl(layout, x, finHeightMm, finBelowStringerTopMm, noseOffsetUpMm))
            return;

        // End posts need a rail height found within reach. Unlike spaced posts, they have no
        // segment to fall back on.
        if (!TryRailZAt(railSegments, isLeft, x, out double railZ))
            return;

        TryAddPostAt(
            result, layout, isLeft, centerY, outerY, x, railZ,
            noseOffsetUpMm, shsSizeMm, shsWallMm, finOutboardMm, finHeightMm, finThicknessMm,
            finBelowStringerTopMm, isEndTerminal: true);
    }

    /// <summary>Rail top Z from merged side rail polyline (flight or landing link sections).</summary>
    private static bool TryRailZAt(
        IReadOnlyList<HandrailSegment> railSegments,
        bool isLeft,
        double x,
        out double railZ)
    {
        // The zero value is returned only alongside false.
        railZ = 0;
        HandrailSegment? best = null;
        double bestDist = double.MaxValue;

        // The first segment on this side whose X extent, widened by 1 mm, covers x supplies an
        // interpolated height at once. Later segments are not compared.
        foreach (HandrailSegment s in railSegments.Where(s => s.IsLeft == isLeft))
        {
            double x0 = Math.Min(s.StartX, s.EndX);
            double x1 = Math.Max(s.StartX, s.EndX);
            // Segments with no X extent are never interpolated, but their endpoints still count as
            // nearest candidates below.
            if (x >= x0 - 1.0 && x <= x1 + 1.0 && Math.Abs(s.EndX - s.StartX) > 1e-6)
            {
                double t = (x - s.StartX) / (s.EndX - s.StartX);
                railZ = s.StartZ + (s.EndZ - s.StartZ) * t;
                return true;
            }

            // Otherwise the endpoint nearest in X is remembered, and its Z becomes the answer.
            double dStart = Math.Abs(s.StartX - x);
            double dEnd = Math.Abs(s.EndX - x);
            if (dStart < bestDist)
            {
                bestDist = dStart;
                best = s;
                railZ = s.StartZ;
            }

            if (dEnd < bestDist)
            {
                bestDist = dEnd;
                best = s;
                railZ = s.EndZ;
            }
        }

        // A nearest endpoint counts only if it lies within 500 mm. Example: rail ending at X 2000
        // and asked for X 2300 returns that end's Z; asked for X 2600 it fails.
        return best is not null && bestDist < 500.0;
    }

    private static void TryAddPostAt(
        List<HandrailPostSpec> result,
        NosingLayout layout,
        bool isLeft,
        double centerY,
        double outerY,
        double x,
        double railZ,
        double noseOffsetUpMm,
        double shsSizeMm,
        double shsWallMm,
        double finOutboardMm,
        double finHeightMm,
        double finThicknessMm,
        double finBelowStringerTopMm,
        bool isEndTerminal)
    {
        // The fin plate top and its clearance are evaluated again here, so spaced posts and end
        // posts share the same acceptance rule.
        double stringerTopZ = StringerTopZAt(layout, x, noseOffsetUpMm);
        double finTopZ = FinPlateTopZAt(layout, x, finBelowStringerTopMm);
        double minFinBottom = MinFinBottomZ(layout);
        double finBottomZ = finTopZ - finHeightMm;
        if (finBottomZ < minFinBottom - 1e-6)
            return;

        // The post runs from the plate bottom up to the rail.
        double postBottom = finBottomZ;
        // The rail must sit more than 50 mm above the plate bottom, otherwise no post is made.
        if (railZ <= postBottom + 50.0)
            return;

        IReadOnlyList<ColumnPlatePointYz> finYz = BuildFinOutlineYz(outerY, isLeft, finTopZ, finOutboardMm, finHeightMm);
        // The default bolt edge and pitch are used. A plate too short for them gets an empty hole
        // list, but the post is still added.
        IReadOnlyList<ColumnPlatePointYz> bolts = BuildBoltHolesYz(finYz, finTopZ);

        result.Add(new HandrailPostSpec
        {
            IsLeft = isLeft,
            CenterX = x,
            CenterY = centerY,
            IsEndTerminal = isEndTerminal,
            PostBottomZ = postBottom,
            PostTopZ = railZ,
            ShsSizeMm = shsSizeMm,
            ShsWallMm = shsWallMm,
            FinPlateThicknessMm = finThicknessMm,
            FinPlateMidX = FinMidXBesidePost(x, shsSizeMm, finThicknessMm),
            StringerOuterFaceY = outerY,
            StringerTopZ = stringerTopZ,
            FinPlateTopZ = finTopZ,
            FinPlateYz = finYz,
            BoltHolesYz = bolts,
        });
    }

    /// <summary>
    /// Drops posts that clash with an already kept post. Candidates run right side first, then by X,
    /// with end posts last; an end post replaces the non-end posts it clashes with.
    /// </summary>
    public static IReadOnlyList<HandrailPostSpec> RemoveClashingPosts(
        IReadOnlyList<HandrailPostSpec> posts,
        out int removed,
        double minPlanMm = 0)
    {
        // The list passed in is not changed; a new list of kept posts is returned.
        ArgumentNullException.ThrowIfNull(posts);
        List<HandrailPostSpec> kept = new();
        removed = 0;

        // Left-side posts sort first, then by X. At the same X a non-end post comes before an end
        // post, so the end post can replace it.
        foreach (HandrailPostSpec candidate in posts
                     .OrderBy(p => p.IsLeft ? 0 : 1)
                     .ThenBy(p => p.CenterX)
                     .ThenBy(p => p.IsEndTerminal ? 1 : 0))
        {
            // Each candidate is tested against every post kept so far.
            List<HandrailPostSpec> clashes = kept.Where(k => PostsClash(k, candidate, minPlanMm)).ToList();
            if (clashes.Count == 0)
            {
                kept.Add(candidate);
                continue;
            }

            // An end post replaces its clashes only if none of them is an end post. Example: an
            // end post meeting one spaced post removes it and counts 1, but meeting another end
            // post, the candidate itself is dropped and counts 1.
            if (clashes.All(k => PreferEndTerminal(candidate, k)))
            {
                foreach (HandrailPostSpec k in clashes)
                    kept.Remove(k);
                kept.Add(candidate);
                removed += clashes.Count;
            }
            else
            {
                removed++;
            }
        }

        return kept;
    }

    /// <summary>
    /// Plan position clash. When <paramref name="minPlanMm"/> is above 1, any two posts whose plan
    /// distance is under that value clash; otherwise the SHS solids must overlap.
    /// </summary>
    public static bool PostsClash(HandrailPostSpec a, HandrailPostSpec b, double minPlanMm)
    {
        // With a distance above 1 mm the test is purely radial and ignores side and section size.
        // At 150 mm, two posts clash when dx² + dy² < 22500.
        if (minPlanMm > 1.0)
        {
            double dx = a.CenterX - b.CenterX;
            double dy = a.CenterY - b.CenterY;
            return dx * dx + dy * dy < minPlanMm * minPlanMm;
        }

        return ShsSolidsOverlap(a, b);
    }

    /// <summary>
    /// SHS columns on the same side overlap in plan (each square at its own centre).
    /// </summary>
    public static bool ShsSolidsOverlap(HandrailPostSpec a, HandrailPostSpec b)
    {
        ArgumentNullException.ThrowIfNull(a);
        ArgumentNullException.ThrowIfNull(b);
        // Posts on opposite sides never overlap by this test.
        if (a.IsLeft != b.IsLeft)
            return false;
        // Sizes of 1 mm or less fall back to the default section.
        double ta = a.ShsSizeMm > 1.0 ? a.ShsSizeMm : DefaultShsSizeMm;
        double tb = b.ShsSizeMm > 1.0 ? b.ShsSizeMm : DefaultShsSizeMm;
        // Overlap requires both axis gaps to be under the mean size minus 0.5 mm. Two 50 mm posts
        // with centres 49.5 mm apart, or exactly touching at 50 mm, do not clash.
        double overlapLimit = (ta + tb) * 0.5 - 0.5;
        return Math.Abs(a.CenterX - b.CenterX) < overlapLimit
               && Math.Abs(a.CenterY - b.CenterY) < overlapLimit;
    }

    /// <summary>
    /// Removes posts that clash within each rail group, using plan distance (default 150 mm).
    /// </summary>
    public static IReadOnlyList<HandrailPostSpec> RemoveClashingPostsOnSameRail(
        IReadOnlyList<HandrailPostSpec> posts,
        out int removed,
        double minPlanMm = 150)
    {
        removed = 0;

        List<HandrailPostSpec> kept = new();
        // Each rail group is de-duplicated on its own, so posts in different groups never remove
        // each other.
        foreach (var group in GroupByRail(posts))
        {
            IReadOnlyList<HandrailPostSpec> railKept = RemoveClashingPosts(group, out int n, minPlanMm: minPlanMm);
            removed += n;
            kept.AddRange(railKept);
        }

        return kept;
    }

    /// <summary>
    /// Assigns each post, in input order, to the first group whose first post is on the same side
    /// and runs roughly the same way (dot product at least 0.5). The post must also lie within 80
    /// mm across that first post's run line; otherwise it starts a new group. Grouping depends on
    /// input order, and run directions are treated as unit length.
    /// </summary>
    public static List<List<HandrailPostSpec>> GroupByRail(IReadOnlyList<HandrailPostSpec> posts)
    {
        List<List<HandrailPostSpec>> groups = new();
        foreach (HandrailPostSpec post in posts)
        {
            List<HandrailPostSpec>? hit = null;
            foreach (List<HandrailPostSpec> group in groups)
            {
                HandrailPostSpec anchor = group[0];
                if (anchor.IsLeft != post.IsLeft)
                    continue;
                if (anchor.RunDirX * post.RunDirX + anchor.RunDirY * post.RunDirY < 0.5)
                    continue;
                double dx = post.CenterX - anchor.CenterX;
                double dy = post.CenterY - anchor.CenterY;
                if (Math.Abs(dx * anchor.RunDirY - dy * anchor.RunDirX) > DefaultBoltPitchMm)
                    continue;
                hit = group;
                break;
            }

            if (hit is null)
            {
                hit = new List<HandrailPostSpec>();
                groups.Add(hit);
            }

            hit.Add(post);
        }

        return groups;
    }

    /// <summary>
    /// Sorts a group by distance along the first post's run direction, so posts read from the
    /// rail's start to its end.
    /// </summary>
    public static List<HandrailPostSpec> OrderAlongRail(IReadOnlyList<HandrailPostSpec> group)
    {
        if (group.Count == 0)
            return new List<HandrailPostSpec>();
        double rx = group[0].RunDirX;
        double ry = group[0].RunDirY;
        return group.OrderBy(p => p.CenterX * rx + p.CenterY * ry).ToList();
    }

    /// <summary>
    /// True only when an end post meets a non-end post.
    /// </summary>
    private static bool PreferEndTerminal(HandrailPostSpec candidate, HandrailPostSpec kept)
        => candidate.IsEndTerminal && !kept.IsEndTerminal;

    private static NosingPoint? InterpolateNose(IReadOnlyList<NosingPoint> nosings, double x)
    {
        if (nosings.Count == 0)
            return null;
        // X outside the nosing range is clamped to the first or last nosing. The list is treated
        // as sorted by rising X.
        if (x <= nosings[0].X)
            return nosings[0];
        if (x >= nosings[^1].X)
            return nosings[^1];

        for (int i = 0; i < nosings.Count - 1; i++)
        {
            NosingPoint a = nosings[i];
            NosingPoint b = nosings[i + 1];
            if (x >= a.X - 1e-9 && x <= b.X + 1e-9)
            {
                double span = b.X - a.X;
                // Coincident nosings give t = 0 rather than a division by zero. The returned point
                // keeps the lower nosing's Index.
                double t = span < 1e-9 ? 0 : (x - a.X) / span;
                return new NosingPoint
                {
                    Index = a.Index,
                    X = a.X + (b.X - a.X) * t,
                    Y = a.Y + (b.Y - a.Y) * t,
                    Z = a.Z + (b.Z - a.Z) * t,
                };
            }
        }

        return nosings[^1];
    }
}
