/*
 * Builds knee rail segments by asking TopHandrailCalculator for a rail run at knee height, keeping
 * only Flight and Landing pieces on sides that need stringer posts, and clipping them to the X
 * span between the first viable post and the last post. SplitBetweenPosts then cuts such segments
 * into one piece per pair of adjacent post centres on each side, snapping ends that land near a
 * post onto it and flagging which ends sit at a post. The remaining public methods are geometry
 * helpers for those pieces: post-face cut planes and angles, shortening distances, and trimming
 * the rail back to the square post faces. All of them treat a segment as a straight line and get Y
 * and Z at a given X by linear interpolation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NorbeZa.Models;

namespace NorbeZa.Calculations;

/// <summary>Step+knee rail: high handrail with a flat knee section above the pitchline, length along landing/flight.</summary>
public static class KneeRailCalculator
{
    /// <summary>Tube outer diameter (non-butt rails), fits landing supports.</summary>
    public const double DefaultOuterDiameterMm = 33.7;

    /// <summary>Flat knee section height above pitchline.</summary>
    public const double DefaultHeightAbovePitchMm = 450.0;

    /// <summary>Height above tread / landing surface (button 2 on landing).</summary>
    public const double DefaultHeightOnLandingMm = 550.0;

    /// <summary>
    /// Set to the knee height above pitch itself, not to a difference between two heights.
    /// </summary>
    public const double DefaultOffsetBelowTopRailMm = DefaultHeightAbovePitchMm;

    /// <summary>
    /// Landing knee height so the knee rail does not cross button-1 → button-2 top-rail land line.
    /// Knee is parallel to that line: zK(y) = zLand + (y − y_land)·slope + (knee − topHeightAbovePitch).
    /// </summary>
    public static double LandingHeightFromTop(
        double topHeightAbovePitchMm,
        double topHeightOnLandingMm,
        double kneeHeightAbovePitchMm)
    {
        // All three heights must be positive; a zero or negative value throws rather than being
        // defaulted here.
        if (topHeightAbovePitchMm <= 0)
            throw new ArgumentOutOfRangeException(nameof(topHeightAbovePitchMm));
        if (topHeightOnLandingMm <= 0)
            throw new ArgumentOutOfRangeException(nameof(topHeightOnLandingMm));
        if (kneeHeightAbovePitchMm <= 0)
            throw new ArgumentOutOfRangeException(nameof(kneeHeightAbovePitchMm));

        // Worked example: top 900 above pitch, top 1000 on landing, knee 450 gives offset 450 and
        // landing knee height 550, which matches DefaultHeightOnLandingMm. A knee set higher than
        // the top rail makes the offset negative, so the landing height comes out above the top
        // rail's landing height.
        double offsetBelowTop = topHeightAbovePitchMm - kneeHeightAbovePitchMm;
        double height = topHeightOnLandingMm - offsetBelowTop;
        // Results under 50 mm throw, e.g. top 900, landing 800, knee 100 gives offset 800 and
        // height 0.
        if (height < 50.0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(kneeHeightAbovePitchMm),
                $"Knee landing height {height:0.#} too low (top land {topHeightOnLandingMm:0.#}, offset {offsetBelowTop:0.#}).");
        }
        return height;
    }

    /// <summary>
    /// Build handrail segments for SHS bodies; nose-start endpoints are positioned by the body host.
    /// </summary>
    public static IReadOnlyList<HandrailSegment> Build(
        NosingLayout layout,
        StairInput input,
        double topHeightAbovePitchMm,
        double topHeightOnLandingMm,
        double kneeHeightAbovePitchMm = DefaultHeightAbovePitchMm,
        double chsOuterDiameterMm = DefaultOuterDiameterMm,
        double stringerThicknessMm = 10,
        double shsSizeMm = 50,
        double finAlongMm = 50,
        double finHeightMm = 150,
        double noseOffsetUpMm = 15,
        double bottomFrontPastNoseMm = 70,
        double topStubMm = 200)
    {
        ArgumentNullException.ThrowIfNull(layout);
        ArgumentNullException.ThrowIfNull(input);

        // A non-positive knee height falls back to 450 mm instead of throwing, so only the
        // top-rail heights can make LandingHeightFromTop fail.
        double kneeAbovePitch = kneeHeightAbovePitchMm > 0 ? kneeHeightAbovePitchMm : DefaultHeightAbovePitchMm;
        double landingKneeHeight = LandingHeightFromTop(topHeightAbovePitchMm, topHeightOnLandingMm, kneeAbovePitch);

        // Same inward shift as vertical posts so rail splits are contiguous at the post centre planes.
        double topRailPlanOffset = TopHandrailCalculator.PlanOffsetForTopMountOnPostsMm(
            stringerThicknessMm,
            finThicknessMm: 10.0,
            shsSizeMm);

        // The top-rail builder is reused with the knee heights in place of the top-rail heights,
        // and the same plan offset is passed twice, so knee and top rail share plan position.
        IReadOnlyList<HandrailSegment> topRailBase = TopHandrailCalculator.Build(
            layout,
            kneeAbovePitch,
            landingKneeHeight,
            0,
            0,
            chsOuterDiameterMm,
            0,
            topRailPlanOffset,
            topRailPlanOffset);

        // The outer limits come from the stringer face extents, widened by the bottom and top stub
        // arguments.
        double firstPostX = HandrailPostCalculator.StringerFaceXMin(layout, bottomFrontPastNoseMm);
        double lastPostX = HandrailPostCalculator.StringerFaceXMax(layout, topStubMm);

        // The start is moved up to the first X where a post of this fin height fits; the end stays
        // at the stringer limit.
        double firstViablePostX = HandrailPostCalculator.FirstViablePostX(
            layout, firstPostX, lastPostX, finHeightMm, 0, noseOffsetUpMm);
        double lastViablePostX = lastPostX;
        // Swapped so the clip window is ordered even when the viable start lies past the end.
        if (lastViablePostX < firstViablePostX)
        {
            double ft = firstViablePostX;
            firstViablePostX = lastViablePostX;
            lastViablePostX = ft;
        }

        var clipped = new List<HandrailSegment>();
        foreach (HandrailSegment full in topRailBase)
        {
            // Sides without stringer posts get no knee rail at all.
            if (!SideGetsKnee(input, full.IsLeft))
            {
                continue;
            }

            // Any other segment kind from the top-rail builder is dropped.
            if (full.Kind is not ("Flight" or "Landing"))
            {
                continue;
            }

            HandrailSegment? body = ClipToPostSpan(full, firstViablePostX, lastViablePostX);
            // Drops both segments that miss the post span (null) and clipped leftovers shorter
            // than 50 mm.
            if (body is { LengthMm: >= 50 })
            {
                clipped.Add(body);
            }
        }

        return clipped;
    }

    /// <summary>
    /// Returns one piece per segment per post window. A segment crossing three posts on its side
    /// becomes two pieces, each flagged where it meets a post.
    /// </summary>
    public static IReadOnlyList<KneeRailPiece> SplitBetweenPosts(
        IReadOnlyList<HandrailSegment> segments,
        IReadOnlyList<HandrailPostSpec> posts,
        double shsSizeMm = 50.0,
        double minLengthMm = 50.0)
    {
        ArgumentNullException.ThrowIfNull(segments);
        ArgumentNullException.ThrowIfNull(posts);
        // Bad sizes are replaced rather than rejected: SHS size defaults to 50 and the minimum
        // length is raised to at least 1 mm.
        if (shsSizeMm <= 0) shsSizeMm = 50.0;
        if (minLengthMm < 1) minLengthMm = 1;

        // With fewer than two posts in total, segments pass through uncut and neither end is
        // flagged as a post cut.
        if (posts.Count < 2)
        {
            return segments.Where(s => s.LengthMm >= minLengthMm)
                .Select(s => new KneeRailPiece { Segment = s, ShsSizeMm = shsSizeMm })
                .ToList();
        }

        var pieces = new List<KneeRailPiece>();
        // Sides are handled independently. Once there are two or more posts in total, a side with
        // fewer than two distinct post X values produces no pieces, even if it has segments.
        foreach (bool isLeft in new[] { true, false })
        {
            // Distinct, sorted post centre X values; adjacent pairs form the windows.
            double[] xs = posts.Where(p => p.IsLeft == isLeft)
                .Select(p => p.CenterX)
                .Distinct()
                .OrderBy(x => x)
                .ToArray();
            if (xs.Length < 2) continue;

            HandrailSegment[] cands = segments.Where(seg => seg.IsLeft == isLeft).ToArray();
            for (int w = 0; w < xs.Length - 1; w++)
            {
                double backX = xs[w];
                double frontX = xs[w + 1];
                // Windows narrower than the minimum length yield nothing.
                if (frontX - backX < minLengthMm) continue;

                // For a 50 mm SHS this is 27 mm; tiny sizes still get at least 5 mm.
                double snapWindow = Math.Max(5.0, shsSizeMm * 0.5 + 2.0);
                foreach (HandrailSegment next in cands)
                {
                    HandrailSegment? body = ClipToPostSpan(next, backX, frontX);
                    if (body is null) continue;

                    double startX = body.StartX;
                    double endX = body.EndX;
                    // Ends between 0.5 mm and the snap window from a post are moved onto it. Ends
                    // within 0.5 mm are left as they are. Moving an end can reach past the
                    // segment's own extent, because InterpolateXWindow extrapolates.
                    if (Math.Abs(startX - backX) > 0.5 && Math.Abs(startX - backX) <= snapWindow) startX = backX;
                    if (Math.Abs(endX - frontX) > 0.5 && Math.Abs(endX - frontX) <= snapWindow) endX = frontX;

                    // Re-interpolated only when an end actually moved, so an unmoved piece keeps
                    // the exact clipped coordinates.
                    if (Math.Abs(startX - body.StartX) > 0.01 || Math.Abs(endX - body.EndX) > 0.01)
                        body = InterpolateXWindow(next, startX, endX);

                    if (body.LengthMm < minLengthMm) continue;
                    // An end counts as at a post within 1 mm, which covers snapped ends and ends
                    // clipped exactly to the window.
                    bool atBack = Math.Abs(body.StartX - backX) <= 1.0;
                    bool atFront = Math.Abs(body.EndX - frontX) <= 1.0;
                    pieces.Add(new KneeRailPiece
                    {
                        Segment = body,
                        CutStartAtPost = atBack,
                        CutEndAtPost = atFront,
                        ShsSizeMm = shsSizeMm,
                    });
                }
            }
        }

        return pieces;
    }

    /// <summary>
    /// Half the SHS width, i.e. the distance from post centre to face. Sizes of 1 mm or less give
    /// 0.
    /// </summary>
    public static double PostFaceOffsetMm(double shsSizeMm) =>
        shsSizeMm > 1 ? shsSizeMm * 0.5 : 0;

    /// <summary>
    /// Gives a vertical cut plane at the post face: the point is moved half the SHS size inward
    /// along the horizontal direction from the chosen end. Z moves by the same fraction of the
    /// rise, and the normal is horizontal (nz stays 0), pointing away from the rail body. Example:
    /// horizontal run 1000, rise 500, SHS 50 gives off 25, ratio 0.025, and z 12.5 above the start.
    /// </summary>
    public static bool TryPostFaceCut(
        HandrailSegment s,
        bool atStart,
        double shsSizeMm,
        out double x,
        out double y,
        out double z,
        out double nx,
        out double ny,
        out double nz)
    {
        // Outputs are zeroed first so every false return and the null throw leave them defined.
        x = y = z = nx = ny = nz = 0;
        ArgumentNullException.ThrowIfNull(s);
        double off = PostFaceOffsetMm(shsSizeMm);
        if (off < 1) return false;

        double dx = s.EndX - s.StartX, dy = s.EndY - s.StartY;
        double horiz = Math.Sqrt(dx * dx + dy * dy);
        // A rail with under 1 mm of plan run has no usable horizontal direction.
        if (horiz < 1) return false;
        double ux = dx / horiz, uy = dy / horiz;
        double shortenRatio = off / horiz;

        if (atStart)
        {
            x = s.StartX + ux * off;
            y = s.StartY + uy * off;
            z = s.StartZ + (s.EndZ - s.StartZ) * shortenRatio;
            nx = -ux;
            ny = -uy;
        }
        else
        {
            x = s.EndX - ux * off;
            y = s.EndY - uy * off;
            z = s.EndZ - (s.EndZ - s.StartZ) * shortenRatio;
            nx = ux;
            ny = uy;
        }
        return true;
    }

    /// <summary>3D distance from the chosen rail end to the given face point.</summary>
    public static double ShortenToVerticalFaceMm(
        HandrailSegment s,
        bool atStart,
        double faceX,
        double faceY,
        double faceZ)
    {
        ArgumentNullException.ThrowIfNull(s);
        double tx = atStart ? s.StartX : s.EndX;
        double ty = atStart ? s.StartY : s.EndY;
        double tz = atStart ? s.StartZ : s.EndZ;
        double dx = faceX - tx, dy = faceY - ty, dz = faceZ - tz;
        return Math.Sqrt(dx * dx + dy * dy + dz * dz);
    }

    /// <summary>
    /// Degrees about global Y (along post face) that map global +X the square post outward normal into
    /// the pitch plane: tan θ = slope_of_ramp.
    /// </summary>
    public static double PostFaceCutAngleOnYDeg(HandrailSegment s)
    {
        // Example: rise 500 over horizontal run 1000 gives atan2(500, 1000), about 26.57°.
        // Near-vertical segments with under 1 mm plan run return 0.
        ArgumentNullException.ThrowIfNull(s);
        double dx = s.EndX - s.StartX;
        double dy = s.EndY - s.StartY;
        double dz = s.EndZ - s.StartZ;
        double horiz = Math.Sqrt(dx * dx + dy * dy);
        if (horiz < 1) return 0;
        return Math.Atan2(dz, horiz) * (180.0 / Math.PI);
    }

    /// <summary>
    /// Distance along the system axis to the vertical face plane along X.
    /// </summary>
    public static double ShortenAlongAxisMm(
        HandrailSegment s,
        bool atStart,
        double faceX,
        double faceY,
        double faceZ)
    {
        // Adds to the straight distance from the end to the face point an extra reach for the tube
        // body.
        ArgumentNullException.ThrowIfNull(s);
        double tx = atStart ? s.StartX : s.EndX;
        double ty = atStart ? s.StartY : s.EndY;
        double tz = atStart ? s.StartZ : s.EndZ;
        double eu = faceX - tx, ev = faceY - ty, ew = faceZ - tz;
        double straightReach = Math.Sqrt(eu * eu + ev * ev + ew * ew);

        double absDx = Math.Abs(s.EndX - s.StartX);
        double arcSpan = s.LengthMm;
        // 16.85 is half of DefaultOuterDiameterMm, so this uses the default tube radius whatever
        // diameter was built.
        double bodyR = BodyClearanceAlongX(s, 16.85);
        // The clearance is scaled by the segment's LengthMm over its X run; the extra is 0 when
        // either is 1 mm or less.
        double bodyToAxis = absDx > 1.0 && arcSpan > 1.0 ? bodyR * arcSpan / absDx : 0;
        return straightReach + bodyToAxis;
    }

    /// <summary>
    /// Moves the chosen ends inward along X by half the SHS plus the tube's clearance, then
    /// rebuilds Y and Z by interpolation. Example: SHS 50, tube 33.7 on a rail rising 45° in XZ
    /// gives clearance 16.85·0.707 ≈ 11.9, so each cut end moves about 36.9 mm.
    /// </summary>
    public static HandrailSegment TrimSystemLineToShsFaces(
        HandrailSegment s,
        bool cutStart,
        bool cutEnd,
        double shsSizeMm,
        double chsOuterDiameterMm = 0)
    {
        ArgumentNullException.ThrowIfNull(s);
        double hx = shsSizeMm * 0.5;
        // No SHS width, or a rail with under 1 mm of X run, returns the segment unchanged.
        if (hx < 1) return s;

        double dx = s.EndX - s.StartX;
        if (Math.Abs(dx) < 1) return s;

        // Tube crosses the SHS face even when the layout rail point is already on the post plane;
        // trim along the tube's X extent using its radius.
        double chsR = chsOuterDiameterMm * 0.5;
        double faceReach = hx + BodyClearanceAlongX(s, chsR);
        // Sign makes the trim inward whichever way the segment runs along X.
        double sign = dx >= 0 ? 1 : -1;
        double xA = s.StartX;
        double xB = s.EndX;
        if (cutStart) xA = s.StartX + sign * faceReach;
        if (cutEnd) xB = s.EndX - sign * faceReach;
        // If trimming would leave under 10 mm of X run, the untrimmed segment is returned instead.
        if (Math.Abs(xB - xA) < 10) return s;

        return InterpolateXWindow(s, xA, xB);
    }

    /// <summary>Hypot span of the circular section intersected with |ΔP/Δx| along X.</summary>
    public static double BodyClearanceAlongX(HandrailSegment s, double chsRadiusMm)
    {
        // Equals radius times the sine of the angle between the segment and the X axis: 0 for a
        // rail along X, approaching the full radius as it turns away. Returns 0 for no radius, a
        // segment under 1 mm long, or one with under 1 mm of X run.
        ArgumentNullException.ThrowIfNull(s);
        if (chsRadiusMm <= 0) return 0;
        double dx = s.EndX - s.StartX;
        double dy = s.EndY - s.StartY;
        double dz = s.EndZ - s.StartZ;
        double hypot = Math.Sqrt(dx*dx+dy*dy+dz*dz);
        if (hypot < 1 || Math.Abs(dx) < 1) return 0;
        return chsRadiusMm * Math.Sqrt(dy*dy+dz*dz) / hypot;
    }

    /// <summary>
    /// Produces a new segment whose end X values are xA and xB, with Y and Z read off the line
    /// through s. Values outside s's X range are extrapolated, not clamped. Only Kind and IsLeft
    /// are copied across.
    /// </summary>
    public static HandrailSegment InterpolateXWindow(HandrailSegment s, double xA, double xB)
    {
        ArgumentNullException.ThrowIfNull(s);
        return new()
        {
            Kind = s.Kind,
            IsLeft = s.IsLeft,
            StartX = xA, StartY = YAtX(s, xA), StartZ = ZAtX(s, xA),
            EndX = xB, EndY = YAtX(s, xB), EndZ = ZAtX(s, xB),
        };
    }

    private static double YAtX(HandrailSegment s, double x) => AtX(s.StartX, s.StartY, s.EndX, s.EndY, x);
    private static double ZAtX(HandrailSegment s, double x) => AtX(s.StartX, s.StartZ, s.EndX, s.EndZ, x);

    private static double AtX(double x0, double v0, double x1, double v1, double x)
    {
        double span = x1 - x0;
        // A segment with no X run cannot be interpolated, so its start value is returned for any
        // x.
        if (Math.Abs(span) < 1e-9) return v0;
        double k = (x - x0) / span;
        return v0 + (v1 - v0) * k;
    }

    /// <summary>Backward-compatible call path used by older callers.</summary>
    public static IReadOnlyList<HandrailSegment> Build(
        NosingLayout layout,
        StairInput input,
        double heightAbovePitchMm = DefaultHeightAbovePitchMm,
        double heightOnLandingMm = DefaultHeightOnLandingMm,
        double chsOuterDiameterMm = DefaultOuterDiameterMm) =>
        Build(layout, input, 900.0, 1000.0, heightAbovePitchMm > 0 ? heightAbovePitchMm : DefaultHeightAbovePitchMm,
            chsOuterDiameterMm);

    /// <summary>
    /// The same input predicate that decides stringer posts decides knee rails, so the two always
    /// appear on the same sides.
    /// </summary>
    public static bool SideGetsKnee(StairInput input, bool isLeft) =>
        input.SideNeedsStringerPosts(isLeft);

    public static double PostCenterY(
        NosingLayout layout,
        bool isLeft,
        double stringerThicknessMm = 10,
        double shsSizeMm = 50)
    {
        ArgumentNullException.ThrowIfNull(layout);
        double stringerOuterY = HandrailPostCalculator.StringerOuterFaceY(layout, isLeft, stringerThicknessMm);
        // The post centre sits half an SHS outboard of the stringer's outer face, on the side
        // given by OutboardSign.
        return stringerOuterY + StairLookingUp.OutboardSign(isLeft) * (shsSizeMm / 2.0);
    }

    /// <summary>Clip a full-edge body segment (with S and E stubs or flight stubs) to [xFirst, xLast].</summary>
    public static HandrailSegment? ClipToPostSpan(HandrailSegment s, double xFirst, double xLast)
    {
        // Window bounds may be given in either order.
        ArgumentNullException.ThrowIfNull(s);
        if (xLast < xFirst)
        {
            (xFirst, xLast) = (xLast, xFirst);
        }

        double dx = s.EndX - s.StartX;
        // A segment with no X run is kept whole if its X lies in the window (1e-6 tolerance) and
        // dropped otherwise, never cut.
        if (Math.Abs(dx) < 1e-9)
        {
            if (s.StartX < xFirst - 1e-6 || s.StartX > xLast + 1e-6)
            {
                return null;
            }

            return s;
        }

        // t is the position along the segment, 0 at start and 1 at end. Ordering t0 and t1 handles
        // segments that run toward decreasing X. Example: X 0..1000 clipped to 200..1500 gives t
        // 0.2..1.5, clamped to 0.2..1, so the result is X 200..1000.
        double t0 = (xFirst - s.StartX) / dx;
        double t1 = (xLast - s.StartX) / dx;
        double ta = Math.Min(t0, t1);
        double tb = Math.Max(t0, t1);

        double tStart = Math.Max(0.0, ta);
        double tEnd = Math.Min(1.0, tb);
        // No overlap with the window, or only a single point, returns null.
        if (tEnd - tStart < 1e-9)
        {
            return null;
        }

        return new HandrailSegment
        {
            Kind = s.Kind,
            IsLeft = s.IsLeft,
            StartX = Lerp(s.StartX, s.EndX, tStart),
            StartY = Lerp(s.StartY, s.EndY, tStart),
            StartZ = Lerp(s.StartZ, s.EndZ, tStart),
            EndX = Lerp(s.StartX, s.EndX, tEnd),
            EndY = Lerp(s.StartY, s.EndY, tEnd),
            EndZ = Lerp(s.StartZ, s.EndZ, tEnd),
        };
    }

    private static double Lerp(double a, double b, double t) => a + (b - a) * t;
}
