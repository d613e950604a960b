/*
 * Computes the centre-line of the top handrail on each side of a stair as an ordered list of
 * straight segments, each tagged with a Kind string, and then measures and extends them. Build
 * converts top-of-rail heights and outer-edge runoffs to centre-line values, BuildSide turns the
 * nosing layout into one corner polyline per side, CornersToSegments names each span, SnapChain
 * closes gaps and MergeColinear joins straight runs. AuditTopOfRail and EvaluateAcceptance read a
 * built chain back into top-of-rail figures and compare them with the requested ones. For
 * top-mounted sides, AppendTopMountLoopReturns adds loop returns and, when given a layout,
 * reshapes them in place to end at post positions. FindCornerJoints then computes mitre planes
 * wherever two segments of a side meet.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NorbeZa.Models;

namespace NorbeZa.Calculations;

/// <summary>
/// Builds the TOP (inside) handrail centre-line as segment chains per side: runoffs, flights,
/// landings, downturns and, for top mount, loop returns; plus audit and acceptance checks.
/// For top mount on GARMENIX posts the rail sits outboard of the clear-width line by the stringer
/// and half the post size (<see cref="PlanOffsetForTopMountOnPostsMm"/>).
/// </summary>
public static class TopHandrailCalculator
{
    /// <summary>
    /// Default tube diameter for every overload and audit that is not given one; half of it, 21.2
    /// mm, is the radius subtracted from outer-edge figures throughout.
    /// </summary>
    public const double DefaultChsOuterDiameterMm = 42.4; // A554 GR 250 Circ. Hollow 42.4

    /// <summary>
    /// <b>≥ 300 mm</b> (client: "a minimum of 300mm"); runoffs are horizontal.
    /// </summary>
    public const double RecommendedMinRunoffMm = 300.0;
    /// <summary>
    /// <b>150 mm</b> default downturn, measured to the outer edge of the rail.
    /// </summary>
    public const double DefaultDownturnMm = 150.0;
    /// <summary>
    /// An unspecified loop return has the same outer length as the default downturn, 150 mm.
    /// </summary>
    public const double DefaultLoopReturnOuterMm = DefaultDownturnMm;
    /// <summary>
    /// 60 mm clearance to the knee-rail; the top rail is then moved by CHS/2 (client: "knuckle
    /// clearance should be 60mm then move by chs/2 for the outside of the handrail").
    /// </summary>
    public const double DefaultKnuckleClearanceMm = 60.0;

    /// <summary>
    /// Outer drop of the top-mount loops at each end.
    /// </summary>
    public const double TopMountLoopOuterMm = 300.0;

    /// <summary>
    /// Top-of-rail plan run-in from each wall <i>clear</i> width edge (landings = stair width):
    /// <c>knuckleClearanceMm + chs/2 − stringer</c> (≥ 0). Same formula at top and bottom.
    /// </summary>
    public static double PlanInsetFromClearWidthMm(
        double knuckleClearanceMm,
        double chsOuterDiameterMm,
        double stringerThicknessMm)
    {
        // Negative inputs are rejected rather than clamped; only the combined result is clamped to
        // zero.
        if (knuckleClearanceMm < 0.0) throw new ArgumentOutOfRangeException(nameof(knuckleClearanceMm));
        if (chsOuterDiameterMm < 0.0) throw new ArgumentOutOfRangeException(nameof(chsOuterDiameterMm));
        if (stringerThicknessMm < 0.0) throw new ArgumentOutOfRangeException(nameof(stringerThicknessMm));
        // Example: 60 + 42.4/2 − 10 = 71.2 mm inboard of the clear-width line. Any stringer
        // thicker than 81.2 mm would make the sum negative, so the inset becomes 0.
        return Math.Max(0.0, knuckleClearanceMm + chsOuterDiameterMm * 0.5 - stringerThicknessMm);
    }

    /// <summary>
    /// Plan offset for <see cref="HandrailMountKind.TopMount"/> on GARMENIX posts: negative (outboard)
    /// by the stringer thickness plus half the post size. The fin thickness is accepted but not used.
    /// </summary>
    public static double PlanOffsetForTopMountOnPostsMm(
        double stringerThicknessMm,
        double finThicknessMm = 10.0,
        double shsSizeMm = 50.0) =>
        stringerThicknessMm < 0.0
            ? throw new ArgumentOutOfRangeException(nameof(stringerThicknessMm))
            : shsSizeMm <= 0.0
                ? throw new ArgumentOutOfRangeException(nameof(shsSizeMm))
                : -(stringerThicknessMm + (shsSizeMm * 0.5));

    /// <summary>Backward-compatible alias used by older callers/tests.</summary>
    public static double PlanOffsetForStringerPostsMm(
        double stringerThicknessMm,
        double finThicknessMm = 10.0,
        double shsSizeMm = 50.0) =>
        PlanOffsetForTopMountOnPostsMm(stringerThicknessMm, finThicknessMm, shsSizeMm);

    /// <summary>
    /// Resolves plan offset for the selected top-rail mount. TopMount uses the post offset; every
    /// other mount insets by knuckle clearance + CHS/2 − stringer (both ends).
    /// </summary>
    public static double PlanOffsetForMountMm(
        HandrailMountKind mount,
        double knuckleClearanceMm,
        double chsOuterDiameterMm,
        double stringerThicknessMm,
        double finThicknessMm = 10.0,
        double shsSizeMm = 50.0) => mount switch
        {
            HandrailMountKind.TopMount => PlanOffsetForTopMountOnPostsMm(
                stringerThicknessMm, finThicknessMm, shsSizeMm),
            HandrailMountKind.None => PlanInsetFromClearWidthMm(
                knuckleClearanceMm, chsOuterDiameterMm, stringerThicknessMm),
            _ => PlanInsetFromClearWidthMm(
                knuckleClearanceMm, chsOuterDiameterMm, stringerThicknessMm),
        };

    /// <summary>
    /// Runoffs and downturns are given to the outer edge of the rail (client: "The runoff is
    /// 300mm measured from the outer edge of the handrail"); the centre-line length is shorter
    /// by the radius (≥ 0).
    /// </summary>
    public static double RunoffToCentrelineMm(double handrailRunoffMm, double chsOuterDiameterMm)
    {
        // Example: a 300 mm outer-edge runoff on a 42.4 tube gives 300 − 21.2 = 278.8 mm of
        // centre-line; a runoff shorter than the radius gives 0.
        if (handrailRunoffMm < 0.0) throw new ArgumentOutOfRangeException(nameof(handrailRunoffMm));
        if (chsOuterDiameterMm < 0.0) throw new ArgumentOutOfRangeException(nameof(chsOuterDiameterMm));
        return Math.Max(0.0, handrailRunoffMm - chsOuterDiameterMm * 0.5);
    }

    /// <summary>
    /// Same conversion for downturns: 150 outer becomes 128.8 mm of centre-line drop, and anything
    /// under 21.2 becomes 0.
    /// </summary>
    public static double DownturnToCentrelineMm(double handrailDownturnMm, double chsOuterDiameterMm)
    {
        if (handrailDownturnMm < 0.0) throw new ArgumentOutOfRangeException(nameof(handrailDownturnMm));
        if (chsOuterDiameterMm < 0.0) throw new ArgumentOutOfRangeException(nameof(chsOuterDiameterMm));
        return Math.Max(0.0, handrailDownturnMm - chsOuterDiameterMm * 0.5);
    }
    /// <summary>
    /// Vertical offset from the centre-line to the top of the rail on a slope:
    /// CHS/2 · chord / |Δx|; CHS/2 when there is no chord or no horizontal run.
    /// </summary>
    public static double VerticalRadiusMm(double chsOuterDiameterMm, double deltaX, double deltaZ)
    {
        // The result is r / cos(pitch), the vertical distance from the centre-line to the top of a
        // tube of radius r on a slope.
        if (chsOuterDiameterMm < 0.0) throw new ArgumentOutOfRangeException(nameof(chsOuterDiameterMm));
        double r = chsOuterDiameterMm * 0.5;
        double a = Math.Abs(deltaX);
        double h = Math.Abs(deltaZ);
        // Example: going 250, rise 175 gives chord √93125 ≈ 305.2, so rV = 21.2 · 305.2 / 250 ≈
        // 25.9 mm.
        double chord = Math.Sqrt(a * a + h * h);
        // A zero-length direction has no pitch, so the plain radius is used.
        if (chord < 1e-9) return r;
        // A vertical run would divide by almost zero, so it also gets the plain radius instead of
        // an unbounded value.
        return a < 1e-6 ? r : r * chord / a;
    }

    /// <summary>Cl-line Z at the top of the pitch corner given pitch-line height <paramref name="heightAbovePitchMm"/>.</summary>
    public static double PitchCentrelineBelowTopMm(double heightAbovePitchMm, double chsOuterDiameterMm, double goingMm, double riseMm)
    {
        // Only the height must be positive; the diameter is checked inside VerticalRadiusMm.
        if (heightAbovePitchMm <= 0.0) throw new ArgumentOutOfRangeException(nameof(heightAbovePitchMm));
        double rV = VerticalRadiusMm(chsOuterDiameterMm, goingMm, riseMm);
        // Example: 900 mm above the pitch line with rV ≈ 25.9 puts the centre-line about 874.1 mm
        // above the nosing line.
        return heightAbovePitchMm - rV;
    }

    /// <summary>True when the segment is a landing (plan-horizontal) portion.</summary>
    public static bool IsPlanHorizontal(HandrailSegment segment)
    {
        // A segment counts as level when its Z change is under 0.01 mm and it also moves in plan,
        // so vertical drops and zero-length segments return false.
        ArgumentNullException.ThrowIfNull(segment);
        double dx = Math.Abs(segment.EndX - segment.StartX);
        double dy = Math.Abs(segment.EndY - segment.StartY);
        return Math.Abs(segment.EndZ - segment.StartZ) < 0.01 && (dx > 0.01 || dy > 0.01);
    }

    /// <summary>Top-of-rail elevation for a segment: cl Z plus the vertical radius; level
    /// segments get one common height.</summary>
    public static void TopGuideElevations(
        HandrailSegment segment,
        double chsOuterDiameterMm,
        out double startTopZ,
        out double endTopZ)
    {
        ArgumentNullException.ThrowIfNull(segment);
        double dx = segment.EndX - segment.StartX;
        double dy = segment.EndY - segment.StartY;
        // The plan run in X and Y stands in for Δx, so a segment skewed in plan still gets the
        // slope factor of its true pitch. A vertical segment has no plan run and gets the plain
        // radius.
        double rV = VerticalRadiusMm(chsOuterDiameterMm, Math.Sqrt(dx * dx + dy * dy), segment.EndZ - segment.StartZ);
        startTopZ = segment.StartZ + rV;
        endTopZ = segment.EndZ + rV;
        if (IsPlanHorizontal(segment))
        {
            // Averaging the two ends removes any Z difference under 0.01 mm, so both ends of a
            // level run report the same height.
            double z = 0.5 * (startTopZ + endTopZ);
            startTopZ = z;
            endTopZ = z;
        }
    }

    /// <summary>
    /// Builds the top handrail segments with the same plan inset on both sides.
    /// <paramref name="planInsetFromClearWidthMm"/> is ABSOLUTE from the clear-width line (client:
    /// "just repeat it at the top and it will be correct"). TopMount uses a NEGATIVE inset so the
    /// rail is shifted outboard toward the posts.
    /// </summary>
    public static IReadOnlyList<HandrailSegment> Build(
        NosingLayout layout,
        double heightAbovePitchMm,
        double heightOnLandingMm,
        double runoffBottomMm,
        double runoffTopMm,
        double chsOuterDiameterMm = DefaultChsOuterDiameterMm,
        double downturnMm = DefaultDownturnMm,
        double planInsetFromClearWidthMm = 0.0)
        => Build(
            layout, heightAbovePitchMm, heightOnLandingMm, runoffBottomMm, runoffTopMm,
            chsOuterDiameterMm, downturnMm, planInsetFromClearWidthMm, planInsetFromClearWidthMm);

    /// <summary>Left/right plan insets may differ.</summary>
    public static IReadOnlyList<HandrailSegment> Build(
        NosingLayout layout,
        double heightAbovePitchMm,
        double heightOnLandingMm,
        double runoffBottomMm,
        double runoffTopMm,
        double chsOuterDiameterMm,
        double downturnMm,
        double planInsetLeftMm,
        double planInsetRightMm)
    {
        ArgumentNullException.ThrowIfNull(layout);
        // Heights must be positive because the pitch and landing centre-lines are derived from
        // them. Runoffs and downturns may be zero.
        if (heightAbovePitchMm <= 0.0) throw new ArgumentOutOfRangeException(nameof(heightAbovePitchMm));
        if (heightOnLandingMm <= 0.0) throw new ArgumentOutOfRangeException(nameof(heightOnLandingMm));
        if (runoffBottomMm < 0.0) throw new ArgumentOutOfRangeException(nameof(runoffBottomMm));
        if (runoffTopMm < 0.0) throw new ArgumentOutOfRangeException(nameof(runoffTopMm));
        if (downturnMm < 0.0) throw new ArgumentOutOfRangeException(nameof(downturnMm));
        // Plan insets are checked only for NaN and infinity, because a negative value is
        // meaningful: it moves the rail outboard.
        if (double.IsNaN(planInsetLeftMm) || double.IsInfinity(planInsetLeftMm))
            throw new ArgumentOutOfRangeException(nameof(planInsetLeftMm));
        if (double.IsNaN(planInsetRightMm) || double.IsInfinity(planInsetRightMm))
            throw new ArgumentOutOfRangeException(nameof(planInsetRightMm));
        // With no left nosings or no top landing, nothing is built. BuildSide relies on this guard
        // when it takes TopLandingLeft without a null check.
        if (layout.LeftNosings.Count == 0 || layout.TopLandingLeft is null) return Array.Empty<HandrailSegment>();

        // Plan inset from the inner clear-width line, clamped so the rail cannot cross the
        // middle of the stair. Negative insets (outboard) are kept as given.
        double halfClear = Math.Max(0.0, layout.StairWidthMm * 0.5 - 1.0);
        // Example: a 1000 mm stair gives halfClear 499, so an inset of 600 becomes 499 and the two
        // rails cannot pass each other, while an inset of −35 stays at −35.
        double insetL = ClampPlanOffset(planInsetLeftMm, halfClear);
        double insetR = ClampPlanOffset(planInsetRightMm, halfClear);
        double chsR = Math.Max(0.0, chsOuterDiameterMm * 0.5);
        // hPitch is the centre-line height above the nosing line on the rake. hLand below uses the
        // plain radius because landings are level.
        double hPitch = PitchCentrelineBelowTopMm(heightAbovePitchMm, chsOuterDiameterMm, layout.GoingMm, layout.ActualRiseMm);
        double hLand = heightOnLandingMm - chsR; // landing cl above the landing floor level
        // Runoffs and the downturn are converted here to centre-line lengths, and BuildSide works
        // only in centre-line terms.
        double rB = RunoffToCentrelineMm(runoffBottomMm, chsOuterDiameterMm);
        double rT = RunoffToCentrelineMm(runoffTopMm, chsOuterDiameterMm);
        double dT = DownturnToCentrelineMm(downturnMm, chsOuterDiameterMm);
        var segments = new List<HandrailSegment>();
        // Left is built before right, so the merged list holds all left segments first. CanMerge
        // refuses to join segments from different sides.
        segments.AddRange(BuildSide(layout, isLeft: true, hPitch, hLand, rB, rT, dT, insetL));
        segments.AddRange(BuildSide(layout, isLeft: false, hPitch, hLand, rB, rT, dT, insetR));
        return MergeColinear(segments);
    }

    /// <summary>Top-mount plan offsets are <b>negative</b> (outboard toward the posts); only
    /// inboard offsets are clamped.</summary>
    public static double ClampPlanOffset(double planOffsetMm, double maxInboardMm) =>
        planOffsetMm > maxInboardMm ? maxInboardMm : planOffsetMm;

    /// <summary>Builds LEFT and RIGHT top handrails with one <paramref name="runoffMm"/> for both
    /// ends and the default CHS and downturn.</summary>
    public static IReadOnlyList<HandrailSegment> Build(
        NosingLayout layout, double heightAbovePitchMm, double heightOnLandingMm, double runoffMm)
        => Build(layout, heightAbovePitchMm, heightOnLandingMm, runoffMm, runoffMm, DefaultChsOuterDiameterMm, DefaultDownturnMm);

    /// <summary>
    /// Derives the top-of-rail heights, plan runoffs and downturns of one side's chain.
    /// Heights are measured to the top of the rail (cl Z + chsOuterDiameterMm/2); plan runoffs
    /// are reported to the outer edge and to the centre-line.
    /// </summary>
    public static HandrailDimAudit AuditTopOfRail(
        NosingLayout layout,
        IReadOnlyList<HandrailSegment> segments,
        double chsOuterDiameterMm = DefaultChsOuterDiameterMm)
    {
        ArgumentNullException.ThrowIfNull(layout);
        ArgumentNullException.ThrowIfNull(segments);
        // rH is used for level segments and vertical drops. rV is the slope-adjusted radius from
        // the stair's own going and rise, used only for the flight sample.
        double rH = Math.Max(0.0, chsOuterDiameterMm * 0.5);
        double rV = VerticalRadiusMm(chsOuterDiameterMm, layout.GoingMm, layout.ActualRiseMm);
        // The audit covers one side only: left if any left segment exists, otherwise right. Plan
        // and nosing references below always come from the left nosings and left top landing.
        bool side = segments.Any(s => s.IsLeft);
        // Each lookup takes the first segment of that Kind on the chosen side, so a chain with
        // several landings is audited on its first one only.
        HandrailSegment? bRun = segments.FirstOrDefault(s => s.IsLeft == side && s.Kind == "BottomRunoff");
        HandrailSegment? flight = segments.FirstOrDefault(s => s.IsLeft == side && s.Kind == "Flight");
        HandrailSegment? landing = segments.FirstOrDefault(s => s.IsLeft == side && s.Kind == "Landing");
        HandrailSegment? tRun = segments.FirstOrDefault(s => s.IsLeft == side && s.Kind == "TopRunoff");
        // The layout must have at least one left nosing. It is the reference X for the bottom plan
        // runoff.
        NosingPoint noseLeft1 = layout.LeftNosings[0];
        // Bottom height is the runoff's top of rail (start Z + rH) above the bottom floor level
        // given by InsertionZ. A missing runoff gives NaN.
        double bToT = bRun is not null
            ? (bRun.StartZ + rH) - layout.InsertionZ
            : double.NaN;
        // Falls back to the first level segment that is neither a landing nor the top runoff,
        // measured the same way.
        if (double.IsNaN(bToT))
        {
            // Without a bottom runoff, measure from the first level segment that is neither a
            // landing nor the top runoff.
            HandrailSegment? firstLevel = segments.FirstOrDefault(s =>
                s.IsLeft == side && Math.Abs(s.EndZ - s.StartZ) < 1 && s.Kind != "Landing" && s.Kind != "TopRunoff");
            if (firstLevel is not null) bToT = (firstLevel.StartZ + rH) - layout.InsertionZ;
        }
        double fToT = double.NaN;
        if (flight is not null)
        {
            // Picks the first left nosing whose X lies within the flight's X span, with 0.5 mm
            // slack at each end, so the sample lands on the flight itself.
            NosingPoint? n = layout.LeftNosings.FirstOrDefault(
                p => p.X >= Math.Min(flight.StartX, flight.EndX) - 0.5 && p.X <= Math.Max(flight.StartX, flight.EndX) + 0.5);
            if (n is not null) fToT = SampleTopAboveNosing(flight, n, rV);
        }
        double lToT = double.NaN;
        // Landing height is taken against the first intermediate landing start only, and stays NaN
        // when there is no intermediate landing.
        if (landing is not null && layout.IntermediateLandingStartsLeft.Count > 0)
        {
            NosingPoint onl = layout.IntermediateLandingStartsLeft[0];
            lToT = (landing.StartZ + rH) - onl.Z;
        }
        // Top height is the top runoff's start top-of-rail above the top landing floor.
        double aToT = tRun is null || layout.TopLandingLeft is null ? double.NaN : (tRun.StartZ + rH) - layout.TopLandingLeft.Z;
        HandrailSegment? bd = segments.FirstOrDefault(s => s.IsLeft == side && s.Kind == "BottomDownturn");
        // Bottom plan runoff runs from the first nosing back to the bottom downturn. Example:
        // nosing at 0, downturn at −278.8 gives 278.8 centre-line, and 300 to the outer edge after
        // adding rH. Without a downturn, the side's smallest X is used.
        double rBottomPlan = bd is not null
            ? noseLeft1.X - bd.StartX
            : noseLeft1.X - segments.Where(s => s.IsLeft == side).Select(s => Math.Min(s.StartX, s.EndX)).DefaultIfEmpty(double.NaN).Min();
        // Stays 0 when there is no top landing, so the top runoff check below compares 0 + rH with
        // the request.
        double rTopPlan = 0.0;
        if (layout.TopLandingLeft is not null)
        {
            HandrailSegment? tdSeg = segments.FirstOrDefault(s => s.IsLeft == side && s.Kind == "TopDownturn");
            double maxX = tdSeg is null
                ? segments.Where(s => s.IsLeft == side).Select(s => Math.Max(s.StartX, s.EndX)).DefaultIfEmpty(double.NaN).Max()
                : tdSeg.StartX;
            rTopPlan = maxX - layout.TopLandingLeft.X;
        }
        // Downturn outer length is the vertical drop plus rH, the inverse of
        // DownturnToCentrelineMm.
        double bDown = bd is null ? double.NaN : Math.Abs(bd.EndZ - bd.StartZ) + rH;
        HandrailSegment? td0 = segments.FirstOrDefault(s => s.IsLeft == side && s.Kind == "TopDownturn");
        double tDown = td0 is null ? double.NaN : Math.Abs(td0.EndZ - td0.StartZ) + rH;
        // Argument order: four heights, then the outer-edge runoffs (centre-line + rH), then the
        // centre-line runoffs, then the two downturns.
        return new HandrailDimAudit(
            bToT, fToT, lToT, aToT,
            rBottomPlan + rH, rTopPlan + rH,
            rBottomPlan, rTopPlan,
            bDown, tDown);
    }

    /// <summary>Compares the built segments against the requested heights, runoffs and downturns.</summary>
    public static HandrailAcceptance EvaluateAcceptance(
        NosingLayout layout,
        IReadOnlyList<HandrailSegment> segments,
        double heightAbovePitchMm,
        double heightOnLandingMm,
        double runoffBottomMm,
        double runoffTopMm,
        double downturnMm,
        double chsOuterDiameterMm = DefaultChsOuterDiameterMm,
        double tolMm = 1.0)
    {
        // Every height and runoff check below reads this one audit, so it covers only the side the
        // audit chose. The downturn checks further down inspect both sides themselves.
        var audit = AuditTopOfRail(layout, segments, chsOuterDiameterMm);
        var fails = new List<string>();
        // A NaN measurement always fails, so a missing segment counts as a failure rather than
        // being skipped.
        void Near(string name, double actual, double want)
        {
            if (double.IsNaN(actual) || Math.Abs(actual - want) > tolMm)
                fails.Add($"{name}={actual:0.#} (want {want:0.#})");
        }
        // The bottom floor, any landing and the top floor are all compared with the same landing
        // height. Only the flight is compared with the pitch height.
        Near("bottom FFL→TOP", audit.BottomFflToTopMm, heightOnLandingMm);
        Near("flight nose→TOP", audit.FlightNosingToTopMm, heightAbovePitchMm);
        Near("landing→TOP", audit.LandingToTopMm, heightOnLandingMm);
        Near("top FFL→TOP", audit.TopFflToTopMm, heightOnLandingMm);
        // Runoffs are checked only as minimums. A longer runoff passes; one shorter by more than
        // tolMm fails.
        if (audit.BottomRunoffPlanMm + tolMm < runoffBottomMm)
            fails.Add($"bottom outer-edge plan runoff={audit.BottomRunoffPlanMm:0.#} " +
                      $"(centreline {audit.BottomRunoffCentrelineMm:0.#}; want ≥{runoffBottomMm:0.#} to OD end)");
        if (audit.TopRunoffPlanMm + tolMm < runoffTopMm)
            fails.Add($"top outer-edge plan runoff={audit.TopRunoffPlanMm:0.#} " +
                      $"(centreline {audit.TopRunoffCentrelineMm:0.#}; want ≥{runoffTopMm:0.#} to OD end)");
        // Any segment of Kind Transition fails the whole chain, on either side.
        if (segments.Any(s => s.Kind == "Transition"))
            fails.Add("Transition elbow segments present");
        foreach (bool left in new[] { true, false })
        {
            // A side with no segments at all is skipped rather than reported as missing its
            // downturns.
            if (!segments.Any(s => s.IsLeft == left)) continue;
            HandrailSegment? bd = segments.FirstOrDefault(s => s.IsLeft == left && s.Kind == "BottomDownturn");
            HandrailSegment? td = segments.FirstOrDefault(s => s.IsLeft == left && s.Kind == "TopDownturn");
            string side = left ? "LH" : "RH";
            double r0 = Math.Max(0.0, chsOuterDiameterMm * 0.5);
            if (bd is null) fails.Add($"{side} missing BottomDownturn");
            else
            {
                HandrailSegment? bdr = segments.FirstOrDefault(s => s.IsLeft == left && s.Kind == "BottomReturn");
                // A return longer than 200 mm marks a loop, and its drop is not compared with
                // downturnMm. Reshaped loops drop to knee-rail height, not to the downturn length.
                bool looped = bdr is not null && bdr.LengthMm > 200.0;
                // Outer length is the centre-line drop plus the radius. Example: a 128.8 drop
                // gives 150.
                double outer = Math.Abs(bd.EndZ - bd.StartZ) + r0;
                if (!looped && Math.Abs(outer - downturnMm) > tolMm)
                    fails.Add($"{side} BottomDownturn outer={outer:0.#} (want {downturnMm:0.#})");
            }
            if (td is null) fails.Add($"{side} missing TopDownturn");
            else
            {
                HandrailSegment? tdr = segments.FirstOrDefault(s => s.IsLeft == left && s.Kind == "TopReturn");
                bool looped = tdr is not null && tdr.LengthMm > 200.0;
                double outer = Math.Abs(td.EndZ - td.StartZ) + r0;
                if (!looped && Math.Abs(outer - downturnMm) > tolMm)
                    fails.Add($"{side} TopDownturn outer={outer:0.#} (want {downturnMm:0.#})");
            }
        }
        // Acceptance passes only when no message was collected.
        return new HandrailAcceptance(fails.Count == 0, fails);
    }

    /// <summary>
    /// Top-of-rail height above a nosing, interpolated along x on a flight segment.
    /// </summary>
    private static double SampleTopAboveNosing(HandrailSegment flight, NosingPoint n, double rVertical)
    {
        double t = flight.EndX - flight.StartX;
        // u is the nosing's position along the flight in X. A flight with no X run samples its
        // start.
        double u = Math.Abs(t) < 1e-9 ? 0.0 : (n.X - flight.StartX) / t;
        // Clamping keeps a nosing slightly outside the span at the nearer end instead of
        // extrapolating.
        u = Math.Clamp(u, 0.0, 1.0);
        double clZ = flight.StartZ + (u * (flight.EndZ - flight.StartZ));
        // Example: a flight from Z 900 to 1600 over X 0 to 1000, with a nosing at X 500 and Z 350,
        // gives cl 1250; adding rV 25.9 and subtracting 350 gives 925.9.
        return (clZ + rVertical) - n.Z;
    }

    private static IReadOnlyList<HandrailSegment> BuildSide(
        NosingLayout layout,
        bool isLeft,
        double hPitch,
        double hLand,
        double runoffBottomToCentrelineMm,
        double runoffTopToCentrelineMm,
        double downturnCentrelineMm,
        double planInsetMm)
    {
        // The plan line is the side's inner edge moved inboard by the inset. A negative inset
        // moves it outboard, which is how top-mount offsets reach the posts.
        double y = StairLookingUp.InnerY(layout, isLeft) + (StairLookingUp.InboardSign(isLeft) * planInsetMm);
        IReadOnlyList<NosingPoint> n = StairLookingUp.Nosings(layout, isLeft);

        // one leg per flight: its first and last climb nosings
        var legs = new List<(NosingPoint A, NosingPoint B)>();
        // idx walks the side's nosing list; each flight consumes its climb nosings in order.
        int idx = 0;
        // The first interAt legs end on intermediate landings, and every later leg ends at the top
        // landing.
        int interAt = layout.IntermediateLandingStartsLeft.Count;
        for (int f = 0; f < layout.FlightCount; f++)
        {
            // A flight of N risers has N − 1 climb nosings. Example: 12 risers use n[0]..n[10],
            // and the next flight starts at n[11].
            int climbs = Math.Max(0, layout.RisersPerFlight[f] - 1);
            // Leg building stops at the first flight with no climbs or when the nosing list runs
            // out, so later flights are left out.
            if (climbs <= 0 || idx >= n.Count) break;
            int last = idx + climbs - 1;
            if (last >= n.Count) break;
            legs.Add((n[idx], n[last]));
            idx += climbs;
        }
        // Without at least one leg there is no rake to intersect, so the side is empty.
        if (legs.Count == 0) return Array.Empty<HandrailSegment>();

        // Non-null because Build returns early when TopLandingLeft is null.
        NosingPoint topFfl = layout.TopLandingLeft!;
        // topZ is the bottom level-run centre-line, the landing height above the bottom floor.
        // backZ is the same height above the top landing.
        double topZ = layout.InsertionZ + hLand;
        double backZ = topFfl.Z + hLand;

        // Centre-line corners (X, Z) from the bottom runoff/downturn up the flights to the top.
        var corners = new List<(double X, double Z)>();
        var firstLeg = legs[0];
        double firstOuterX = firstLeg.A.X - runoffBottomToCentrelineMm; // outer tip at outer X
        // X where the raised rake of the first flight reaches the bottom level height. The
        // horizontal run must join the rake there.
        double cut0 = IntersectRakeWithHorizontal(firstLeg.A, firstLeg.B, hPitch, topZ).X;
        // The level run starts at whichever is further toward the stair: the runoff tip or the
        // rake junction.
        double startX = cut0 < firstOuterX ? firstOuterX : cut0;
        // With neither runoff nor downturn, and the rake already at bottom level before the first
        // nosing, there is no level run. The chain starts on the slope directly above the first
        // nosing.
        if (runoffBottomToCentrelineMm < 1.0 && downturnCentrelineMm < 1.0 && cut0 < firstLeg.A.X - 0.5)
        {
            // No downturn and no runoff: the rail starts on the slope above the first nosing.
            corners.Add((firstLeg.A.X, firstLeg.A.Z + hPitch));
        }
        else
        {
            // The downturn corner sits below the runoff tip, so the chain begins at the bottom of
            // the drop and rises.
            if (downturnCentrelineMm > 1.0) corners.Add((firstOuterX, topZ - downturnCentrelineMm));
            corners.Add((firstOuterX, topZ));
            // A separate corner is added only when the rake junction lies beyond the tip.
            // Otherwise the runoff corner leads straight into the rake.
            if (startX > firstOuterX + 0.5) corners.Add((startX, topZ));
        }
        for (int i = 0; i < legs.Count; i++)
        {
            var (P0, P1) = legs[i];
            bool inter = i < interAt;
            // Each leg's rake ends where it meets the next level: its intermediate landing height,
            // or the top landing height for the last leg.
            double legZ = inter ? layout.IntermediateLandingStartsLeft[i].Z + hLand : backZ;
            var p = IntersectRakeWithHorizontal(P0, P1, hPitch, legZ);
            corners.Add(p);
            // After an intermediate landing, a second corner is placed where the next flight's
            // rake rises from that landing level. This gives the landing its level run.
            if (inter && i + 1 < legs.Count)
            {
                var q = IntersectRakeWithHorizontal(
                    legs[i + 1].A,
                    legs[i + 1].B,
                    hPitch,
                    legZ);
                corners.Add((q.X, legZ));
            }
        }
        // Top runoff beyond the top landing edge, then the top downturn.
        double endX = topFfl.X + runoffTopToCentrelineMm;
        // X where the last flight's rake reaches the top level. The top runoff must end beyond it
        // to exist at all.
        double cutTop = IntersectRakeWithHorizontal(legs[legs.Count - 1].A, legs[legs.Count - 1].B, hPitch, backZ).X;
        // If the requested runoff end falls within 0.5 mm of the junction or short of it, no
        // runoff corner is added, and the downturn hangs from the junction instead.
        if (endX > cutTop + 0.5)
            corners.Add((endX, backZ));
        else
            endX = Math.Max(endX, cutTop);
        // The top downturn drops from the last corner, so the chain ends at its lowest point.
        if (downturnCentrelineMm > 1.0) corners.Add((endX, backZ - downturnCentrelineMm));

        // Corners become typed segments using the first nosing X and top landing X as
        // classification limits. SnapChain then removes short pieces and closes gaps.
        return SnapChain(CornersToSegments(corners, isLeft, y, firstLeg.A.X, topFfl.X));
    }

    private static (double X, double Z) IntersectRakeWithHorizontal(NosingPoint a, NosingPoint b, double hPitch, double horizZ)
    {
        // The rake is the line through the two nosings raised by hPitch. Solving a.Z + hPitch +
        // tan·(x − a.X) = horizZ gives x.
        double dx = b.X - a.X;
        double dz = b.Z - a.Z;
        // A leg with no X run has no defined slope, so the junction is placed at its first nosing.
        if (Math.Abs(dx) < 1e-9) return (a.X, horizZ);
        double tan = dz / dx;
        // Example: a at (0, 0), tan 0.7, hPitch 874.1 and horizZ 978.8 give X = 104.7 / 0.7 ≈
        // 149.6.
        return (a.X + ((horizZ - a.Z - hPitch) / tan), horizZ);
    }

    private static List<HandrailSegment> CornersToSegments(List<(double X, double Z)> corners, bool isLeft, double y, double firstNosingX, double topFflX)
    {
        var raw = new List<(double X0, double Z0, double X1, double Z1, string Dir)>();
        // Adjacent corners closer than 0.01 mm in both X and Z produce no segment.
        for (int i = 0; i < corners.Count - 1; i++)
        {
            var (x0, z0) = corners[i];
            var (x1, z1) = corners[i + 1];
            if (Math.Abs(x1 - x0) < 0.01 && Math.Abs(z1 - z0) < 0.01) continue;
            // V means under 1 mm of X change and over 1 mm of Z change, H means under 1 mm of Z
            // change, and everything else is a sloped S.
            string dir = Math.Abs(x1 - x0) < 1.0 && Math.Abs(z1 - z0) > 1.0 ? "V" : Math.Abs(z1 - z0) < 1.0 ? "H" : "S";
            raw.Add((x0, z0, x1, z1, dir));
        }
        // the first and last horizontal runs sit at the bottom FFL / top landing → runoff segments
        int firstH = raw.FindIndex(r => r.Dir == "H");
        int lastH = raw.FindLastIndex(r => r.Dir == "H");
        var outSegments = new List<HandrailSegment>();
        for (int k = 0; k < raw.Count; k++)
        {
            var r = raw[k];
            string kind = r.Dir switch
            {
                "V" => r.X0 < firstNosingX - 1.0 || k == 0 ? "BottomDownturn" : "TopDownturn",
                "H" => k == firstH && Math.Min(r.X0, r.X1) < firstNosingX - 1.0
                    ? "BottomRunoff"
                    : k == lastH && Math.Max(r.X0, r.X1) > topFflX - 1.0
                        ? "TopRunoff"
                        : "Landing",
                _ => "Flight",
            };
            // All segments of the side share the one plan Y, so the chain is straight in plan.
            outSegments.Add(Seg(kind, isLeft, y, r.X0, r.Z0, r.X1, r.Z1));
        }

        return outSegments;
    }

    private static List<HandrailSegment> SnapChain(List<HandrailSegment> segments)
    {
        var outSegments = new List<HandrailSegment>();
        // Segments of 1 mm or less are dropped before chaining, which can open a gap between their
        // neighbours.
        foreach (var seg in segments.Where(s => s.LengthMm > 1.0))
        {
            if (outSegments.Count > 0)
            {
                var prev = outSegments[^1];
                // A gap over 0.01 mm is closed by starting the next segment at the previous end.
                // The segment's own start point is discarded.
                if (Math.Abs(prev.EndX - seg.StartX) > 0.01 || Math.Abs(prev.EndY - seg.StartY) > 0.01 || Math.Abs(prev.EndZ - seg.StartZ) > 0.01)
                {
                    outSegments.Add(new HandrailSegment { Kind = seg.Kind, IsLeft = seg.IsLeft, StartX = prev.EndX, StartY = prev.EndY, StartZ = prev.EndZ, EndX = seg.EndX, EndY = seg.EndY, EndZ = seg.EndZ });
                    continue;
                }
            }

            // Segments that already join keep their original object.
            outSegments.Add(seg);
        }

        return outSegments;
    }

    /// <summary>
    /// Merges consecutive sub-segments that continue in the SAME direction (dot ~1) into one
    /// segment (client: "too many segments along landings"). Downturns and returns are never merged.
    /// </summary>
    private static List<HandrailSegment> MergeColinear(List<HandrailSegment> segments)
    {
        // An empty input is returned as is.
        if (segments.Count == 0) return segments;
        var outSeg = new List<HandrailSegment>();
        var cur = segments[0];
        for (int i = 1; i < segments.Count; i++)
        {
            var next = segments[i];
            // A merge keeps the current start and takes the next segment's end. The merged piece
            // can then absorb further colinear segments in turn.
            if (CanMerge(cur, next))
                cur = new HandrailSegment
                {
                    Kind = PreferKind(cur.Kind, next.Kind),
                    IsLeft = cur.IsLeft,
                    StartX = cur.StartX, StartY = cur.StartY, StartZ = cur.StartZ,
                    EndX = next.EndX, EndY = next.EndY, EndZ = next.EndZ,
                };
            else
            {
                // A segment that cannot merge ends the current run, and the next segment starts a
                // new one.
                outSeg.Add(cur);
                cur = next;
            }
        }
        outSeg.Add(cur);
        return outSeg;
    }

    private static bool CanMerge(HandrailSegment a, HandrailSegment b)
    {
        // Segments are merged only within one side.
        if (a.IsLeft != b.IsLeft) return false;
        // Any Kind containing Downturn or Return is never merged, so loop members and drops stay
        // separate pieces.
        if (a.Kind.Contains("Downturn", StringComparison.Ordinal) || b.Kind.Contains("Downturn", StringComparison.Ordinal)
            || a.Kind.Contains("Return", StringComparison.Ordinal) || b.Kind.Contains("Return", StringComparison.Ordinal))
            return false;
        // The two ends must touch within 0.05 mm; near-parallel segments that do not meet are kept
        // apart.
        if (Math.Abs(a.EndX - b.StartX) > 0.05 || Math.Abs(a.EndY - b.StartY) > 0.05 || Math.Abs(a.EndZ - b.StartZ) > 0.05) return false;
        double dx0 = a.EndX - a.StartX, dy0 = a.EndY - a.StartY, dz0 = a.EndZ - a.StartZ;
        double dx1 = b.EndX - b.StartX, dy1 = b.EndY - b.StartY, dz1 = b.EndZ - b.StartZ;
        double l0 = Math.Sqrt(dx0 * dx0 + dy0 * dy0 + dz0 * dz0);
        double l1 = Math.Sqrt(dx1 * dx1 + dy1 * dy1 + dz1 * dz1);
        // Pieces under 1 mm have unreliable directions and are never merged.
        if (l0 < 1.0 || l1 < 1.0) return false;
        dx0 /= l0; dy0 /= l0; dz0 /= l0;
        dx1 /= l1; dy1 /= l1; dz1 /= l1;
        // A dot product above 0.9998 allows a bend of about 1.15°; anything sharper stays a
        // corner.
        return dx0 * dx1 + dy0 * dy1 + dz0 * dz1 > 0.9998;
    }

    /// <summary>
    /// Finds corners where two segments of the same side share an end within
    /// <paramref name="snapMm"/> and are not colinear; each gets equal-and-opposite mitre cuts.
    /// </summary>
    public static IReadOnlyList<HandrailCornerMitre> FindCornerJoints(
        IReadOnlyList<HandrailSegment> segments,
        double snapMm = 2.0)
    {
        ArgumentNullException.ThrowIfNull(segments);
        // A non-positive snap distance falls back to 2 mm rather than failing.
        if (snapMm <= 0) snapMm = 2.0;
        var cuts = new List<HandrailCornerMitre>();
        // Every pair on the same side is tested, not only neighbours in the list, so joints are
        // found even if the order is mixed. IndexA is always less than IndexB.
        for (int i = 0; i < segments.Count; i++)
        {
            var a = segments[i];
            if (a.LengthMm < 1.0) continue;
            for (int j = i + 1; j < segments.Count; j++)
            {
                var b = segments[j];
                if (a.IsLeft != b.IsLeft || b.LengthMm < 1.0) continue;
                if (!TrySharedEnd(a, b, snapMm, out double mx, out double my, out double mz,
                        out double vax, out double vay, out double vaz,
                        out double vbx, out double vby, out double vbz))
                    continue;
                // The cross product of the two unit directions has magnitude sin(angle). Under
                // 0.05 (about 2.9°), the pair is nearly straight or nearly reversed and gets no
                // mitre.
                double cxv = (vay * vbz) - (vaz * vby);
                double cyv = (vaz * vbx) - (vax * vbz);
                double czv = (vax * vby) - (vay * vbx);
                if (Math.Sqrt((cxv * cxv) + (cyv * cyv) + (czv * czv)) < 0.05) continue;

                // Equal-and-opposite planar cuts along the difference of the directions (flush miter).
                double nx = vbx - vax, ny = vby - vay, nz = vbz - vaz;
                // va and vb point away from the shared point along each segment, so vb − va
                // bisects the joint. Example: level then vertical gives a normal at 45° between
                // them.
                double len = Math.Sqrt((nx * nx) + (ny * ny) + (nz * nz));
                // Identical directions give a zero normal and are skipped.
                if (len < 1e-6) continue;
                nx /= len; ny /= len; nz /= len;
                cuts.Add(new HandrailCornerMitre
                {
                    IndexA = i,
                    IndexB = j,
                    X = mx,
                    Y = my,
                    Z = mz,
                    CutNxA = nx, CutNyA = ny, CutNzA = nz,
                    CutNxB = -nx, CutNyB = -ny, CutNzB = -nz,
                });
            }
        }
        return cuts;
    }

    private static bool TrySharedEnd(
        HandrailSegment a,
        HandrailSegment b,
        double snapMm,
        out double x,
        out double y,
        out double z,
        out double vax,
        out double vay,
        out double vaz,
        out double vbx,
        out double vby,
        out double vbz)
    {
        // All outputs are zero when no shared end is found.
        x = y = z = vax = vay = vaz = vbx = vby = vbz = 0.0;
        // Each end carries the direction that points from that end into the segment, which
        // FindCornerJoints needs for the bisecting plane.
        var aEnds = new[]
        {
            (a.StartX, a.StartY, a.StartZ, a.EndX - a.StartX, a.EndY - a.StartY, a.EndZ - a.StartZ),
            (a.EndX, a.EndY, a.EndZ, a.StartX - a.EndX, a.StartY - a.EndY, a.StartZ - a.EndZ),
        };
        var bEnds = new[]
        {
            (b.StartX, b.StartY, b.StartZ, b.EndX - b.StartX, b.EndY - b.StartY, b.EndZ - b.StartZ),
            (b.EndX, b.EndY, b.EndZ, b.StartX - b.EndX, b.StartY - b.EndY, b.StartZ - b.EndZ),
        };
        // Pairs are tried start–start, start–end, end–start, end–end, and the first within snapMm
        // wins. Only one joint is reported per pair of segments.
        foreach (var ea in aEnds)
        {
            foreach (var eb in bEnds)
            {
                double sep = Math.Sqrt(
                    ((ea.Item1 - eb.Item1) * (ea.Item1 - eb.Item1))
                    + ((ea.Item2 - eb.Item2) * (ea.Item2 - eb.Item2))
                    + ((ea.Item3 - eb.Item3) * (ea.Item3 - eb.Item3)));
                if (sep > snapMm) continue;
                double la = Math.Sqrt((ea.Item4 * ea.Item4) + (ea.Item5 * ea.Item5) + (ea.Item6 * ea.Item6));
                double lb = Math.Sqrt((eb.Item4 * eb.Item4) + (eb.Item5 * eb.Item5) + (eb.Item6 * eb.Item6));
                // Directions shorter than 1 mm are too short to normalise, so that end pair is
                // skipped.
                if (la < 1.0 || lb < 1.0) continue;
                // The joint point is the midpoint of the two nearly coincident ends.
                x = 0.5 * (ea.Item1 + eb.Item1);
                y = 0.5 * (ea.Item2 + eb.Item2);
                z = 0.5 * (ea.Item3 + eb.Item3);
                vax = ea.Item4 / la; vay = ea.Item5 / la; vaz = ea.Item6 / la;
                vbx = eb.Item4 / lb; vby = eb.Item5 / lb; vbz = eb.Item6 / lb;
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// When merged kinds differ, Flight wins over anything, then Landing; otherwise the first kind
    /// is kept. Example: BottomRunoff + Landing gives Landing.
    /// </summary>
    private static string PreferKind(string a, string b) =>
        a == b ? a : a == "Flight" || b == "Flight" ? "Flight" : a == "Landing" || b == "Landing" ? "Landing" : a;

    /// <summary>
    /// Knee-rail centre-line Z at world X for the given heights: off the rake it is the nosing Z
    /// plus the landing height minus the radius; on the rake it is the nosing Z plus the pitch
    /// centre-line height of the knee-rail.
    /// </summary>
    public static double KneeCentreZAt(
        NosingLayout layout,
        double x,
        double topHeightAbovePitchMm = 900.0,
        double topHeightOnLandingMm = 1000.0,
        double kneeHeightAbovePitchMm = 450.0,
        double kneeOuterDiameterMm = 33.7)
    {
        ArgumentNullException.ThrowIfNull(layout);
        // Off the rake, the knee-rail height comes from KneeRailCalculator, based on the top-rail
        // heights and the knee pitch height.
        double targetAbove = KneeRailCalculator.LandingHeightFromTop(topHeightAbovePitchMm, topHeightOnLandingMm, kneeHeightAbovePitchMm);
        double r = Math.Max(0.0, kneeOuterDiameterMm * 0.5);
        // Nosing Z at this X comes from HandrailPostCalculator. The on-rake test below decides
        // which height rule applies.
        double nose = HandrailPostCalculator.NoseZAt(layout, x);
        if (!HandrailPostCalculator.IsOnRake(layout, x))
            return nose + (targetAbove - r);
        // On the rake, the knee-rail centre-line uses the same slope-adjusted radius rule as the
        // top rail, with the knee tube's diameter.
        return nose + PitchCentrelineBelowTopMm(
            kneeHeightAbovePitchMm, kneeOuterDiameterMm, layout.GoingMm, layout.ActualRiseMm);
    }

    /// <summary>
    /// Adds loop returns on top-mounted sides: a bottom return toward the stair at each bottom
    /// downturn and, without a layout, a top return away from it at each top downturn. With a
    /// layout both loops are reshaped to end on the landing posts.
    /// </summary>
    public static IReadOnlyList<HandrailSegment> AppendTopMountLoopReturns(
        IReadOnlyList<HandrailSegment> segments,
        bool leftTopMount,
        bool rightTopMount,
        double chsOuterDiameterMm = DefaultChsOuterDiameterMm,
        double returnOuterMm = DefaultLoopReturnOuterMm,
        NosingLayout? layout = null,
        double topLoopOuterMm = TopMountLoopOuterMm,
        double topHeightAbovePitchMm = 900.0,
        double topHeightOnLandingMm = 1000.0,
        double kneeHeightAbovePitchMm = 450.0,
        double kneeOuterDiameterMm = 33.7)
    {
        ArgumentNullException.ThrowIfNull(segments);
        // Nothing is added, and the same list is returned, when there are no segments, no
        // top-mounted side or a return under 1 mm.
        if (segments.Count == 0 || (!leftTopMount && !rightTopMount) || returnOuterMm < 1.0)
            return segments;
        // Converted to centre-line length. Example: 150 outer on a 42.4 tube gives a 128.8 mm
        // return.
        double returnH = DownturnToCentrelineMm(returnOuterMm, chsOuterDiameterMm);
        if (returnH < 20.0) return segments; // returns are never shorter than 20
        // The output is a new list with the original segments in order and returns inserted next
        // to their downturns.
        var outSegments = new List<HandrailSegment>(segments.Count + 4);
        foreach (HandrailSegment seg in segments)
        {
            bool looped = seg.IsLeft ? leftTopMount : rightTopMount;
            // The bottom return is inserted before its downturn and runs in +X, toward the stair.
            if (looped && seg.Kind == "BottomDownturn")
                outSegments.Add(LoopReturn(seg, "BottomReturn", towardStairSign: +1, returnH));
            outSegments.Add(seg);
            // Top returns are added here only without a layout; with one, ReshapeTopLoops builds
            // the top return itself.
            if (layout is null && looped && seg.Kind == "TopDownturn")
                outSegments.Add(LoopReturn(seg, "TopReturn", towardStairSign: -1, returnH));
        }
        // Both reshapes edit outSegments in place, top first and then bottom. Both take their drop
        // length from topLoopOuterMm; returnOuterMm affects only the early exit above and the
        // bottom returns added in the loop.
        if (layout is not null)
            ReshapeTopLoops(
                outSegments, layout, leftTopMount, rightTopMount, chsOuterDiameterMm, topLoopOuterMm,
                topHeightAbovePitchMm, topHeightOnLandingMm, kneeHeightAbovePitchMm, kneeOuterDiameterMm);
        if (layout is not null)
            ReshapeBottomLoops(
                outSegments, layout, leftTopMount, rightTopMount, chsOuterDiameterMm, topLoopOuterMm,
                topHeightAbovePitchMm, topHeightOnLandingMm, kneeHeightAbovePitchMm, kneeOuterDiameterMm);
        return outSegments;
    }

    /// <summary>
    /// Plan and level review signals for top-mount `TopReturn` loops (LH/RH mirror).
    /// </summary>
    public static IReadOnlyList<string> DescribeTopMountLoopFaults(
        IReadOnlyList<HandrailSegment> segments,
        NosingLayout? layout = null,
        double chsOuterDiameterMm = DefaultChsOuterDiameterMm,
        double topLoopOuterMm = TopMountLoopOuterMm)
    {
        ArgumentNullException.ThrowIfNull(segments);
        var faults = new List<string>();
        // Without any TopReturn segment, no messages are produced.
        if (!segments.Any(s => s.Kind == "TopReturn")) return faults;

        double rH = Math.Max(0.0, chsOuterDiameterMm * 0.5);
        // The top loop ends on the post centre at the top landing.
        double postXMax = layout?.TopLandingLeft is null ? double.NaN : HandrailPostCalculator.StringerFaceXMax(layout, 200.0, 50.0);
        // Expected plan span of a top return. Example: 300 − 21.2 = 278.8 mm.
        double wantPlanStrokeFromDrop = topLoopOuterMm - rH;
        var topSpans = new List<double>();
        var topEndXs = new List<double>();
        foreach (bool left in new[] { true, false })
        {
            HandrailSegment? tr = segments.FirstOrDefault(s => s.IsLeft == left && s.Kind == "TopReturn");
            HandrailSegment? td = segments.FirstOrDefault(s => s.IsLeft == left && s.Kind == "TopDownturn");
            if (tr is null) continue;
            string side = left ? "LH" : "RH";

            // More than one TopReturn on a side is reported, and only the first is checked
            // further.
            if (segments.Count(s => s.IsLeft == left && s.Kind == "TopReturn") > 1)
                faults.Add(side + " duplicate TopReturn");
            if (tr.LengthMm < 1.0 || (td is not null && td.LengthMm < 1.0))
                faults.Add(side + " zero-length loop member");
            if (Math.Abs(tr.EndZ - tr.StartZ) > 1.0)
                faults.Add(side + " top return is not horizontal");
            if (td is null)
                faults.Add(side + " top loop has no vertical drop");
            else
            {
                if (Math.Abs(td.EndX - td.StartX) > 1.0 || Math.Abs(td.EndY - td.StartY) > 1.0)
                    faults.Add(side + " top drop is not vertical");
                // The drop is checked only as a minimum, with 5 mm slack.
                if (Math.Abs(td.EndZ - td.StartZ) + rH < topLoopOuterMm - 5.0)
                    faults.Add($"{side} top drop outer={Math.Abs(td.EndZ - td.StartZ) + rH:0.#} (want {topLoopOuterMm:0})");
                // The return must start at the drop's low end, whichever end of the drop that is.
                double dropLowX = td.EndZ <= td.StartZ ? td.EndX : td.StartX;
                double dropLowY = td.EndZ <= td.StartZ ? td.EndY : td.StartY;
                double dropLowZ = Math.Min(td.StartZ, td.EndZ);
                if (Math.Abs(tr.StartX - dropLowX) > 1.0 || Math.Abs(tr.StartY - dropLowY) > 1.0
                    || Math.Abs(tr.StartZ - dropLowZ) > 1.0)
                    faults.Add(side + " top return does not meet the drop");
            }
            double planSpan = Math.Sqrt(((tr.EndX - tr.StartX) * (tr.EndX - tr.StartX))
                + ((tr.EndY - tr.StartY) * (tr.EndY - tr.StartY)));
            // A return more than 5 mm short of the expected span is reported as a small end hook.
            if (planSpan < wantPlanStrokeFromDrop - 5.0)
                faults.Add($"{side} top return span={planSpan:0.#} (small end hook; want {wantPlanStrokeFromDrop:0.#} back to the post)");
            // The return's smaller X must be within 2 mm of the post X.
            if (!double.IsNaN(postXMax) && Math.Abs(Math.Min(tr.StartX, tr.EndX) - postXMax) > 2.0)
                faults.Add($"{side} top return does not end on the post centre ({postXMax:0.#})");
            // Spans and end Xs are collected per side, in left-then-right order, for the paired
            // checks below.
            topSpans.Add(planSpan);
            topEndXs.Add(tr.StartX);
            topEndXs.Add(tr.EndX);
        }
        // Both sides must be present for the length comparison, and they must agree within 2 mm.
        if (topSpans.Count == 2 && Math.Abs(topSpans[0] - topSpans[1]) > 2.0)
            faults.Add("LH/RH top loops are different lengths");
        // The mirror check runs only when every top return is level in Y and both sides
        // contributed. It compares start X with start X and end X with end X.
        if (segments.Where(s => s.Kind == "TopReturn").All(s => Math.Abs(s.EndY - s.StartY) < 2.0) && topEndXs.Count == 4)
            if (Math.Abs(topEndXs[0] - topEndXs[2]) > 2.0 || Math.Abs(topEndXs[1] - topEndXs[3]) > 2.0)
                faults.Add("LH/RH top loops are not mirrored in plan");
        return faults;
    }

    private static void ReshapeTopLoops(
        List<HandrailSegment> segments,
        NosingLayout layout,
        bool leftTopMount,
        bool rightTopMount,
        double chsOuterDiameterMm,
        double topLoopOuterMm,
        double topHeightAbovePitchMm,
        double topHeightOnLandingMm,
        double kneeHeightAbovePitchMm,
        double kneeOuterDiameterMm)
    {
        // Without a top landing, or with a loop under 50 mm, the segments stay as
        // AppendTopMountLoopReturns built them.
        if (layout.TopLandingLeft is null || topLoopOuterMm < 50.0) return;
        // The top loop: the drop sits one loop length (outer drop − R) beyond the post centre,
        // and the return runs back to the post at knee-rail height.
        double postXMax = HandrailPostCalculator.StringerFaceXMax(layout, 200.0, 50.0);
        // dH is the centre-line loop length. It sets both how far beyond the post the drop stands
        // and the return length back to it.
        double dH = DownturnToCentrelineMm(topLoopOuterMm, chsOuterDiameterMm);
        if (dH < 20.0) return;
        foreach (bool left in new[] { true, false })
        {
            if (left ? !leftTopMount : !rightTopMount) continue;
            int tdIdx = segments.FindIndex(s => s.IsLeft == left && s.Kind == "TopDownturn");
            if (tdIdx < 0) continue;
            HandrailSegment source = segments[tdIdx];
            // z is the top of the existing drop and baseX is the X at that top, which is where the
            // runoff currently ends.
            double z = Math.Max(source.StartZ, source.EndZ);
            double y = source.StartY;
            double baseX = source.StartZ >= source.EndZ - 0.1 ? source.StartX : source.EndX;
            // Example: post X 4000 and dH 278.8 put the drop at 4278.8, and the return runs 278.8
            // back to 4000.
            double retEndX = postXMax + dH;
            // The drop ends at the knee-rail centre-line height at the post X. The check below
            // keeps at least 20 mm of drop.
            double knuckleZ = KneeCentreZAt(layout, postXMax, topHeightAbovePitchMm, topHeightOnLandingMm,
                kneeHeightAbovePitchMm, kneeOuterDiameterMm);
            // keep at least 20 mm of drop; otherwise drop by the loop length
            if (z - knuckleZ < 20.0) knuckleZ = z - dH;
            // Every non-loop segment of this side that ends at the old drop top is stretched to
            // the new drop X. This applies only if it starts no further than that X.
            for (int i = 0; i < segments.Count; i++)
            {
                HandrailSegment o = segments[i];
                if (o.IsLeft != left || o.Kind is "TopDownturn" or "TopReturn" or "BottomDownturn" or "BottomReturn") continue;
                if (Math.Abs(o.EndX - baseX) < 2.0 && Math.Abs(o.EndZ - z) < 2.0 && o.StartX <= retEndX + 1.0)
                    segments[i] = new HandrailSegment
                    {
                        Kind = o.Kind,
                        IsLeft = o.IsLeft,
                        StartX = o.StartX,
                        StartY = o.StartY,
                        StartZ = o.StartZ,
                        EndX = retEndX,          // the runoff runs on to the drop
                        EndY = y,
                        EndZ = z,
                    };
            }
            // Vertical drop from the runoff level down to the knee-rail height.
            segments[tdIdx] = new HandrailSegment
            {
                Kind = "TopDownturn",
                IsLeft = left,
                StartX = retEndX,
                StartY = y,
                StartZ = z,
                EndX = retEndX,
                EndY = y,
                EndZ = knuckleZ,
            };
            // Any earlier top return on this side is removed, and one new return is inserted right
            // after the drop.
            segments.RemoveAll(s => s.IsLeft == left && s.Kind == "TopReturn");
            // The drop is looked up again because RemoveAll may have shifted its index.
            int tdFinal = segments.FindIndex(s => s.IsLeft == left && s.Kind == "TopDownturn");
            if (tdFinal < 0) tdFinal = segments.Count - 1;
            segments.Insert(
                tdFinal + 1,
                new HandrailSegment
                {
                    Kind = "TopReturn",
                    IsLeft = left,
                    StartX = retEndX,
                    StartY = y,
                    StartZ = knuckleZ,
                    EndX = postXMax,
                    EndY = y,
                    EndZ = knuckleZ,
                });
        }
    }

    private static void ReshapeBottomLoops(
        List<HandrailSegment> segments,
        NosingLayout layout,
        bool leftTopMount,
        bool rightTopMount,
        double chsOuterDiameterMm,
        double loopOuterMm,
        double topHeightAbovePitchMm,
        double topHeightOnLandingMm,
        double kneeHeightAbovePitchMm,
        double kneeOuterDiameterMm)
    {
        // Without nosings, or with a loop under 50 mm, bottom loops stay unchanged.
        if (layout.LeftNosings.Count == 0 || loopOuterMm < 50.0) return;
        // Bottom post X comes from HandrailPostCalculator.StringerFaceXMin.
        double postXMin = HandrailPostCalculator.StringerFaceXMin(layout, 70.0, 50.0);
        double dH = DownturnToCentrelineMm(loopOuterMm, chsOuterDiameterMm);
        if (dH < 20.0) return;
        foreach (bool left in new[] { true, false })
        {
            if (left ? !leftTopMount : !rightTopMount) continue;
            int bdIdx = segments.FindIndex(s => s.IsLeft == left && s.Kind == "BottomDownturn");
            if (bdIdx < 0) continue;
            HandrailSegment source = segments[bdIdx];
            double z = Math.Max(source.StartZ, source.EndZ);
            double y = source.StartY;
            // baseX is the X at the top of the bottom drop, where the bottom runoff currently
            // starts.
            double baseX = source.StartZ <= source.EndZ + 0.1 ? source.StartX : source.EndX;
            // The bottom drop is placed dH before the post, on the side away from the stair.
            double retEndX = postXMin - dH;
            double knuckleZ = KneeCentreZAt(layout, postXMin, topHeightAbovePitchMm, topHeightOnLandingMm,
                kneeHeightAbovePitchMm, kneeOuterDiameterMm);
            // As at the top, the drop keeps at least 20 mm; otherwise it falls by the full loop
            // length.
            if (z - knuckleZ < 20.0) knuckleZ = z - dH;
            for (int i = 0; i < segments.Count; i++)
            {
                HandrailSegment o = segments[i];
                if (o.IsLeft != left || o.Kind is "TopDownturn" or "TopReturn" or "BottomDownturn" or "BottomReturn") continue;
                // Every non-loop segment of this side that starts at the old drop top has its
                // start moved to the new drop, but only if it ends at or beyond that X.
                if (Math.Abs(o.StartX - baseX) < 2.0 && Math.Abs(o.StartZ - z) < 2.0 && o.EndX >= retEndX - 1.0)
                    segments[i] = new HandrailSegment
                    {
                        Kind = o.Kind,
                        IsLeft = o.IsLeft,
                        StartX = retEndX,        // the runoff starts at the drop
                        StartY = y,
                        StartZ = z,
                        EndX = o.EndX,
                        EndY = o.EndY,
                        EndZ = o.EndZ,
                    };
            }
            // The bottom drop is rebuilt to run from runoff height down to knee height at the new
            // X.
            segments[bdIdx] = new HandrailSegment
            {
                Kind = "BottomDownturn",
                IsLeft = left,
                StartX = retEndX,
                StartY = y,
                StartZ = z,
                EndX = retEndX,
                EndY = y,
                EndZ = knuckleZ,
            };
            // Old bottom returns on this side are removed, and the new one is inserted before the
            // drop. It runs in +X from the drop to the post.
            segments.RemoveAll(s => s.IsLeft == left && s.Kind == "BottomReturn");
            int bdFinal = segments.FindIndex(s => s.IsLeft == left && s.Kind == "BottomDownturn");
            // If no drop is found, the return goes at the front of the list.
            if (bdFinal < 0) bdFinal = 0;
            segments.Insert(
                bdFinal,
                new HandrailSegment
                {
                    Kind = "BottomReturn",
                    IsLeft = left,
                    StartX = retEndX,
                    StartY = y,
                    StartZ = knuckleZ,
                    EndX = postXMin,
                    EndY = y,
                    EndZ = knuckleZ,
                });
        }
    }

    private static HandrailSegment LoopReturn(HandrailSegment downturn, string kind, int towardStairSign, double returnCentrelineMm)
    {
        // The return leaves from the drop's low end, whichever way the drop segment is stored.
        bool dAscending = downturn.StartZ <= downturn.EndZ;
        double downX = dAscending ? downturn.StartX : downturn.EndX; // centre-line X at the low end
        double y = dAscending ? downturn.StartY : downturn.EndY;
        double z = dAscending ? downturn.StartZ : downturn.EndZ;
        // Example: a bottom drop low end at X −278.8 with a 128.8 return toward the stair ends at
        // −150.
        double outX = downX + (towardStairSign * returnCentrelineMm);
        return Seg(kind, downturn.IsLeft, y, downX, z, outX, z);
    }

    /// <summary>
    /// Both ends take the same Y, so every segment built here lies in one vertical plane along X.
    /// </summary>
    private static HandrailSegment Seg(string kind, bool isLeft, double y, double x0, double z0, double x1, double z1) => new() { Kind = kind, IsLeft = isLeft, StartX = x0, StartY = y, StartZ = z0, EndX = x1, EndY = y, EndZ = z1 };
}
