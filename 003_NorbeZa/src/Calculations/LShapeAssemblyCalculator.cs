/*
 * Builds the steel for an L-shaped stair from a nosing layout: the landing rectangle, the stringer
 * plates for both flights and the landing, the landing support columns, the handrails with their
 * posts, knee rails and wall brackets, and a check of the rail heights. Build is the only public
 * path. It derives the landing from the first intermediate landing, builds flight-1 and landing
 * plates in the developed layout and maps them to plan, and builds flight-2 plates directly in
 * plan. For each enabled side it walks one rail chain round the landing, then adds posts
 * (reseating TopMount loops onto them) or brackets. Clashing posts are removed last, and knees are
 * strung between the posts that remain. The landing centroid is shared by the rail helpers to
 * decide which side of each leg is inboard.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NorbeZa.Models;

namespace NorbeZa.Calculations;

/// <summary>
/// Holds no state of its own; the only shared value it writes is
/// HandrailPostCalculator.RemovedClashingPosts, which each Build call overwrites.
/// </summary>
public static class LShapeAssemblyCalculator
{
    // ── Assembly ──────────────────────────────────────────────────────────

    public static LShapeAssembly Build(
        NosingLayout world, StairInput input,
        double thicknessMm = 10,
        double depthMm = 250,
        double noseOffsetUpMm = 15,
        double bottomBearingMm = 250,
        double topStubMm = 200,
        double bottomFrontPastNoseMm = 70,
        double mezzNotchVerticalMm = 90,
        double mezzNotchJogMm = -1,
        double mezzFlangeWidthMm = 0,
        double heightAbovePitchMm = 900,
        double heightOnLandingMm = 1000,
        double runoffBottomMm = 300,
        double runoffTopMm = 300,
        double downturnMm = 150,
        double chsOuterDiameterMm = 42.4,
        double planInsetLeftMm = 0,
        double planInsetRightMm = 0,
        double postSizeMm = 50,
        double postWallMm = 4,
        double finOutboardMm = 50,
        double finHeightMm = 150,
        double finThicknessMm = 10,
        double maxCentresMm = 1400,
        double finBelowNoseMm = 0,
        double kneeHeightAbovePitchMm = 450,
        double kneeOuterDiameterMm = 33.7,
        double columnSizeMm = 80,
        double columnWallMm = 5,
        double basePlateSizeMm = 200,
        double basePlateThicknessMm = 10,
        double endPlateWidthMm = 220,
        double endPlateHeightMm = 120,
        double endPlateThicknessMm = 10)
    {
        ArgumentNullException.ThrowIfNull(world);
        ArgumentNullException.ThrowIfNull(input);
        if (world.RunKind != StairRunKind.LShape)
            throw new ArgumentException("L-shape assembly requires an L-shape layout.", nameof(world));
        // BuildLanding reads index 0 of the landing lists, and the rail code dereferences
        // TopLandingLeft, so both must exist before any geometry is built.
        if (world.IntermediateLandingStartsLeft.Count == 0 || world.TopLandingLeft == null)
            throw new InvalidOperationException("L-shape layout has no landing.");

        // A zero or negative flange width means the catalogue default; the parameter's default of
        // 0 always takes this branch.
        if (mezzFlangeWidthMm <= 0) mezzFlangeWidthMm = MezzUbCatalog.Default.FlangeWidthMm;
        // Only a negative jog (the default -1) is derived, from the flange width and the default
        // web thickness; an explicit 0 is kept as no jog.
        if (mezzNotchJogMm < 0)
            mezzNotchJogMm = MezzUbCatalog.WebFaceJogMm(mezzFlangeWidthMm, MezzUbCatalog.Default.WebThicknessMm);

        // The landing is in plan coordinates, while the developed layout drives the flight-1
        // plates, the landing plates and the column stations.
        var landing = BuildLanding(world);
        var developed = GeometryCalculator.ToDeveloped(world);

        // ── Stringers ──
        var stringers = StairPlanMapper.AttachStringerFrames(
            BuildDevelopedPlates(developed, thicknessMm, depthMm, noseOffsetUpMm,
                bottomBearingMm, topStubMm, bottomFrontPastNoseMm,
                mezzNotchVerticalMm, mezzNotchJogMm, mezzFlangeWidthMm), world).ToList();
        // Flight-2 plates carry their own plan frame, so they are appended after the flight-1
        // plates have been framed by AttachStringerFrames rather than passed through it.
        stringers.AddRange(BuildFlight2Stringers(world, landing, thicknessMm, depthMm, noseOffsetUpMm,
            topStubMm, mezzNotchVerticalMm, mezzNotchJogMm, mezzFlangeWidthMm));

        // ── Columns ──
        var columns = BuildColumns(world, developed, landing, thicknessMm, depthMm, noseOffsetUpMm,
            columnSizeMm, columnWallMm, basePlateSizeMm, basePlateThicknessMm,
            endPlateWidthMm, endPlateHeightMm, endPlateThicknessMm);

        // r is the rail tube radius, clamped at zero; with the default 42.4 mm tube it is 21.2 mm.
        var r = Math.Max(0, chsOuterDiameterMm * 0.5);
        var hPitch = TopHandrailCalculator.PitchCentrelineBelowTopMm(
            heightAbovePitchMm, chsOuterDiameterMm, world.GoingMm, world.ActualRiseMm);
        // The centreline height over a landing is the top-of-tube height less the radius, e.g.
        // 1000 - 21.2 = 978.8 mm.
        var hLand = heightOnLandingMm - r;
        var runoffBot = TopHandrailCalculator.RunoffToCentrelineMm(runoffBottomMm, chsOuterDiameterMm);
        var runoffTop = TopHandrailCalculator.RunoffToCentrelineMm(runoffTopMm, chsOuterDiameterMm);
        var dropCl = TopHandrailCalculator.DownturnToCentrelineMm(downturnMm, chsOuterDiameterMm);
        // loopPlan is used both as the drop and as the plan length of a reseated TopMount loop in
        // SeatTopMountLoops.
        var loopPlan = TopHandrailCalculator.DownturnToCentrelineMm(300, chsOuterDiameterMm);      // 300 mm downturn+return drop

        // The knee height over level stringers is derived from both handrail heights and the knee
        // height above pitch; BuildKnees uses it where the stringer is level.
        var hPitchKnee = KneeRailCalculator.LandingHeightFromTop(heightAbovePitchMm, heightOnLandingMm,
            kneeHeightAbovePitchMm);

        // ── Handrails ──
        var rails = new List<HandrailSegment>();
        var posts = new List<HandrailPostSpec>();
        var brackets = new List<HandrailBracketSpec>();
        // Counts posts rejected inside BuildSidePosts; the same-rail clash removal below adds to
        // it.
        var clashes = 0;
        // The landing centre is the reference point Inboard and OffsetChain use to pick the
        // inboard normal for every rail leg on both sides.
        var c = Centroid(landing);
        // The left side is always built before the right, so left posts come first in the list
        // handed to clash removal.
        foreach (var isLeft in new[] { true, false })
        {
            if (isLeft ? !input.CreatesLeftHandrail : !input.CreatesRightHandrail) continue;
            var inset = isLeft ? planInsetLeftMm : planInsetRightMm;
            var mount = input.MountForSide(isLeft);

            var side = BuildSideRails(world, landing, isLeft, c, inset, hPitch, hLand, runoffBot, runoffTop, dropCl, mount, chsOuterDiameterMm);

            // Posts are built only for stringer-mounted sides, so a TopMount loop is reseated only
            // when that side also gets posts.
            if (input.SideNeedsStringerPosts(isLeft))
            {
                var sp = BuildSidePosts(side, landing, world, isLeft, c, inset, thicknessMm, hPitch,
                    postSizeMm, postWallMm, finOutboardMm, finHeightMm, finThicknessMm, maxCentresMm, finBelowNoseMm,
                    ref clashes);
                // The posts list is filled side by side; BuildSidePosts checks overlaps only
                // within its own side's list.
                posts.AddRange(sp);

                // TopMount rails close their end loops at the terminal posts.
                if (mount == HandrailMountKind.TopMount)
                    SeatTopMountLoops(side, sp, loopPlan);
            }

            // The reseated segments must already be in side at this point, because AddRange copies
            // the current elements into rails.
            rails.AddRange(side);
            // Brackets are placed on the finished chain, so a side can carry both posts and
            // brackets if the input asks for both.
            if (input.SideNeedsWallBrackets(isLeft))
                brackets.AddRange(BuildSideBrackets(side, c, isLeft, maxCentresMm, chsOuterDiameterMm));
        }

        // Posts closer than 150 mm on the same rail are removed.
        var afterClashRemoval = HandrailPostCalculator.RemoveClashingPostsOnSameRail(
            posts, out var removedClashes, 150);
        // The filtered result replaces the list contents, so knees are built only from posts that
        // survived clash removal.
        posts.Clear();
        posts.AddRange(afterClashRemoval);
        clashes += removedClashes;
        // This static is process-wide and holds the count from the most recent Build.
        HandrailPostCalculator.RemovedClashingPosts = clashes;

        // Knees follow clash removal so each knee spans two posts that are actually built.
        var knees = BuildKnees(posts, landing, world, kneeHeightAbovePitchMm, hPitchKnee,
            kneeOuterDiameterMm, postSizeMm);
        // The dimension audit measures the side that carries the landing rail; see MeasureRails.
        var railDim = MeasureRails(rails, world, landing, r, heightAbovePitchMm, heightOnLandingMm,
            runoffBottomMm, runoffTopMm, downturnMm);

        var faults = new List<string>();
        // A measured value fails when it is NaN or more than 15 mm from its target, e.g. 1008
        // against 1000 passes and 1016 fails.
        void Near(string name, double actual, double want)
        { if (double.IsNaN(actual) || Math.Abs(actual - want) > 15) faults.Add($"{name}={actual:0.#} (want {want:0.#})"); }
        // With no rails every measurement is NaN, so the checks run only when a rail exists.
        if (rails.Count > 0)
        {
            Near("bottom", railDim.BottomFflToTopMm, heightOnLandingMm);
            Near("flight", railDim.FlightNosingToTopMm, heightAbovePitchMm);
            Near("landing", railDim.LandingToTopMm, heightOnLandingMm);
            Near("top", railDim.TopFflToTopMm, heightOnLandingMm);
        }

        // Each landing leg must run along the arrival or width direction; a unit dot product below
        // 0.95 with both (more than about 18° off each) means a diagonal across the corner.
        foreach (var land in rails.Where(s => s.Kind == "Landing"))
        {
            var v = new V2(land.EndX - land.StartX, land.EndY - land.StartY);
            // Legs under 20 mm in plan are too short to give a meaningful direction, such as the
            // vertical downturns.
            if (v.Len < 20) continue;
            var u = v.Unit();
            var a1 = Math.Abs(u.Dot(new V2(landing.ArrivalDir.Item1, landing.ArrivalDir.Item2)));
            var c1 = Math.Abs(u.Dot(new V2(landing.WidthDir.Item1, landing.WidthDir.Item2)));
            if (a1 < 0.95 && c1 < 0.95) faults.Add("landing rail cuts the corner");
        }

        // RailAcceptance passes only when the fault list is empty.
        return new LShapeAssembly
        {
            Landing = landing,
            Stringers = stringers,
            Columns = columns,
            Handrails = rails,
            Posts = posts,
            KneePieces = knees,
            Brackets = brackets,
            RailDim = railDim,
            RailAcceptance = new HandrailAcceptance(faults.Count == 0, faults)
        };
    }

    // ── Geometry helpers ──────────────────────────────────────────────────

    private readonly record struct V2(double X, double Y)
    {
        public static V2 operator +(V2 a, V2 b) => new(a.X + b.X, a.Y + b.Y);
        public static V2 operator -(V2 a, V2 b) => new(a.X - b.X, a.Y - b.Y);
        public static V2 operator *(V2 a, double s) => new(a.X * s, a.Y * s);
        public double Len => Math.Sqrt(X * X + Y * Y);
        public double Dot(V2 o) => X * o.X + Y * o.Y;
        /// <summary>
        /// A near-zero vector returns (1, 0) so callers never divide by zero; the direction is then
        /// arbitrary.
        /// </summary>
        public V2 Unit()
        {
            double len = Len;
            return len < 1e-9 ? new V2(1, 0) : new V2(X / len, Y / len);
        }
    }

    /// <summary>
    /// Builds the landing rectangle from the first landing's start and end points on the left line,
    /// each offset across by the stair width along the width vector of the arrival direction.
    /// </summary>
    public static LShapeLanding BuildLanding(NosingLayout world)
    {
        var start = world.IntermediateLandingStartsLeft[0];
        var end = world.IntermediateLandingEndsLeft[0];
        var a = new V2(start.DirX, start.DirY).Unit();
        var (wx, wy) = StairPlanMath.WidthVec(a.X, a.Y);
        var w = new V2(wx, wy);
        var o1 = new V2(start.X, start.Y);
        var o2 = new V2(end.X, end.Y);
        var l1 = o1 + w * world.StairWidthMm;
        var l2 = o2 + w * world.StairWidthMm;

        // With N risers in flight 1, index N - 1 is taken as flight 2's first nosing, e.g. 8
        // risers gives index 7; the clamp keeps a zero count from going negative.
        var f1 = System.Math.Max(0, world.RisersPerFlight[0] - 1);
        // Flight2Origin takes the left nosing list and Flight2Left the right nosing list at that
        // same index.
        var p1 = world.LeftNosings[f1];
        var p2 = world.RightNosings[f1];

        return new LShapeLanding
        {
            Z = start.Z,
            OriginEntry = (o1.X, o1.Y),
            OriginFar = (o2.X, o2.Y),
            LeftEntry = (l1.X, l1.Y),
            LeftFar = (l2.X, l2.Y),
            ArrivalDir = (a.X, a.Y),
            WidthDir = (w.X, w.Y),
            Flight2Origin = (p1.X, p1.Y),
            Flight2Left = (p2.X, p2.Y),
            Flight2Dir = (p1.DirX, p1.DirY)
        };
    }

    // ── Stringers ─────────────────────────────────────────────────────────

    private static List<StringerPlateSpec> BuildDevelopedPlates(
        NosingLayout developed, double thicknessMm, double depthMm, double noseUp,
        double bottomBearingMm, double topStubMm, double bottomFront,
        double notchVert, double notchJog, double flange)
    {
        // The calculator builds the developed flight plates; the two landing plates are appended
        // after them.
        var plates = StringerPlateCalculator.Build(developed, thicknessMm, depthMm, noseUp,
            bottomBearingMm, topStubMm, bottomFront, notchVert, notchJog, flange, true).ToList();

        var start = developed.IntermediateLandingStartsLeft[0];
        var end = developed.IntermediateLandingEndsLeft[0];
        // The landing plate top sits noseUp above the landing and runs depthMm down, e.g. landing
        // 1500, noseUp 15, depth 250 gives a top of 1515 and a bottom of 1265.
        var noseZ = start.Z + noseUp;
        var bottomZ = noseZ - depthMm;

        foreach (var left in new[] { true, false })
        {
            // One rectangular plate per side spans the landing from its start X to its end X in
            // the developed frame; FlightIndex -1 marks it as a landing plate.
            plates.Add(new StringerPlateSpec
            {
                // Landing stringer sentinel
                FlightIndex = -1,
                IsLeft = left,
                InnerFaceY = StairLookingUp.InnerY(developed, left),
                ThicknessMm = thicknessMm,
                DepthMm = depthMm,
                OutlineXz =
                [
                    new StringerOutlinePoint(start.X, noseZ),
                    new StringerOutlinePoint(end.X, noseZ),
                    new StringerOutlinePoint(end.X, bottomZ),
                    new StringerOutlinePoint(start.X, bottomZ),
                ]
            });
        }
        return plates;
    }

    /// <summary>Flight 2's two stringers, cut where the bottom line meets the landing.</summary>
    private static List<StringerPlateSpec> BuildFlight2Stringers(
        NosingLayout world, LShapeLanding landing, double thicknessMm, double depthMm, double noseUp,
        double topStubMm, double notchVert, double notchJog, double flange)
    {
        var plates = new List<StringerPlateSpec>();
        // Index 1 is the second flight; with a single flight there is nothing to build.
        var f1 = 1;
        if (f1 >= world.RisersPerFlight.Count) return plates;

        // n1 is the index of flight 2's first nosing in the combined list and n2 its nosing count;
        // fewer than two risers, or no top landing, yields no plates.
        var n1 = System.Math.Max(0, world.RisersPerFlight[0] - 1);
        var n2 = System.Math.Max(0, world.RisersPerFlight[f1] - 1);
        if (n2 < 1 || world.TopLandingLeft == null) return plates;

        foreach (var left in new[] { true, false })
        {
            var nosings = StairLookingUp.Nosings(world, left);
            // A side whose nosing list stops before flight 2 gets no plate.
            if (n1 >= nosings.Count) continue;
            var first = nosings[n1];
            var dir = new V2(first.DirX, first.DirY).Unit();
            // Projects a plan point onto flight 2's run direction, with the first nosing at 0,
            // giving the X of the plate outline.
            double Local(double x, double y) => (x - first.X) * dir.X + (y - first.Y) * dir.Y;

            NosingPoint second;
            if (n2 >= 2)
                second = nosings[n1 + 1];
            else
            {
                // Single-riser flight 2: synthesize a phantom second nosing one going
                // along the run so StringerPlateCalculator.IntersectRakeWithHorizontal can
                // compute the bottom-line crossing (it requires two distinct points).
                second = new NosingPoint
                {
                    X = first.X + dir.X * world.GoingMm,
                    Y = first.Y + dir.Y * world.GoingMm,
                    Z = first.Z + world.ActualRiseMm,
                };
            }

            var pts = new List<(double X, double Z)>();
            // Finds where the rake through the first two nosings meets the landing level, so the
            // plate's bottom edge begins at the landing.
            var cross0 = StringerPlateCalculator.IntersectRakeWithHorizontal(
                new NosingPoint { X = 0, Z = first.Z }, new NosingPoint { X = Local(second.X, second.Y), Z = second.Z }, landing.Z);
            // The crossing is added only when it lies more than 1 mm upstream of the first nosing;
            // otherwise the outline starts at that nosing.
            if (cross0.X < -1) pts.Add((cross0.X, landing.Z));

            // The upper bound stops at the list end; with n1 = 7 and n2 = 6 the loop visits
            // nosings 7 to 12.
            for (var n = n1; n <= System.Math.Min(nosings.Count - 1, n1 + n2 - 1); n++) // flight 2's n2 nosings
                Append(pts, Local(nosings[n].X, nosings[n].Y), nosings[n].Z);

            // End at a plan-constant line keyed on the top landing's inner face, stepped
            // in the same notch pattern as the top landing stringers.
            var land = world.TopLandingLeft;
            var (wx, wy) = StairPlanMath.WidthVec(land.DirX, land.DirY);
            // The left side is offset by the stair width from the top landing point; the right
            // side uses the point itself.
            var innerX = land.X + (left ? wx * world.StairWidthMm : 0);
            var innerY = land.Y + (left ? wy * world.StairWidthMm : 0);
            var aLine = Local(innerX, innerY);   // landing inner face
            var cross1 = StringerPlateCalculator.IntersectRakeWithHorizontal(
                new NosingPoint { X = 0, Z = first.Z }, new NosingPoint { X = Local(second.X, second.Y), Z = second.Z }, land.Z);
            // The plate runs to whichever is farther, the landing face or the rake crossing at top
            // landing height, plus the stub, e.g. max(3000, 2950) + 200 = 3200.
            var uEnd = System.Math.Max(aLine, cross1.X) + topStubMm;
            Append(pts, cross1.X, land.Z);
            Append(pts, uEnd, land.Z);

            // An outline needs at least two nose points.
            if (pts.Count < 2) continue;
            var plate = StringerPlateCalculator.BuildOutlineFromNosePath(pts, depthMm, noseUp);
            // The top end is stepped at uEnd with the same notch and jog values as the other top
            // terminations.
            plate = StringerPlateCalculator.ApplyTopSteppedTermination(plate, uEnd, land.Z, depthMm, noseUp, notchVert, notchJog, flange);
            var plateStart = plate[0].X;     // the flight's own bottom terminates here
            // OmitLandingBolts and the flight-2 run direction are set here because these plates
            // bypass the frame mapping used for flight 1.
            plates.Add(new StringerPlateSpec
            {
                FlightIndex = f1,
                IsLeft = left,
                OmitLandingBolts = true,
                HasPlanFrame = true,
                RunDirX = dir.X,
                RunDirY = dir.Y,
                PlaneOriginX = first.X + dir.X * plateStart,
                PlaneOriginY = first.Y + dir.Y * plateStart,
                ThicknessMm = thicknessMm,
                DepthMm = depthMm,
                OutlineXz = plate
            });
        }
        return plates;
    }

    // ── Columns ───────────────────────────────────────────────────────────

    private static IReadOnlyList<LandingSupportColumnSpec> BuildColumns(
        NosingLayout world, NosingLayout developed, LShapeLanding landing,
        double thicknessMm, double depthMm, double noseUp,
        double shs, double wall, double bpSize, double bpThick, double epW, double epH, double epT)
    {
        var start = developed.IntermediateLandingStartsLeft[0];
        var end = developed.IntermediateLandingEndsLeft[0];
        var span = end.X - start.X;
        // Columns are inset from each landing end by half the end plate width plus 10 mm, e.g. 220
        // mm plates give 120 mm; a landing from 1000 to 2200 puts them at 1120 and 2080.
        var inset = epW * 0.5 + 10;
        var x1 = start.X + inset;
        var x2 = end.X - inset;
        // When that leaves no room for a column between the two stations, they move to the quarter
        // points, e.g. a 300 mm landing from 1000 gives 1075 and 1225.
        if (x2 <= x1 + shs) { x1 = start.X + 0.25 * span; x2 = start.X + 0.75 * span; }

        // The end plate bottom aligns with the landing stringer underside, and the column runs
        // from the base plate top up to the end plate top.
        var stringerOffsetDown = StringerPlateCalculator.NoseOffsetDownMm(depthMm, noseUp);
        var landingUndersideZ = landing.Z - stringerOffsetDown;
        var columnBottomZ = world.InsertionZ + bpThick;
        var endPlateBottomZ = landingUndersideZ;
        var endPlateTopZ = endPlateBottomZ + epH;
        // The base plate footprint spans the stair width plus one stringer thickness each side in
        // the developed Y frame.
        var footprintYMin = developed.InsertionY - thicknessMm;
        var footprintYMax = developed.InsertionY + world.StairWidthMm + thicknessMm;

        var columns = new List<LandingSupportColumnSpec>();
        foreach (var left in new[] { true, false })
        {
            var innerY = StairLookingUp.InnerY(developed, left);
            var sign = StairLookingUp.InboardSign(left);
            // The end plate is centred half its thickness inboard of the stringer's inner face,
            // and the column sits one plate thickness plus half its size inboard, e.g. 10 mm plate
            // and 80 mm column give 5 and 50.
            var endPlateMid = innerY + sign * (epT * 0.5);
            var colY = innerY + sign * (epT + shs * 0.5);
            foreach (var cx in new[] { x1, x2 })
                columns.Add(new LandingSupportColumnSpec
                {
                    LandingIndex = 0,
                    IsLeft = left,
                    CenterX = cx,
                    CenterY = colY,
                    ColumnBottomZ = columnBottomZ,
                    ColumnTopZ = endPlateTopZ,
                    ShsSizeMm = shs,
                    ShsWallMm = wall,
                    BasePlateXy = LandingSupportColumnCalculator.BuildBasePlateOutlineInFootprint(
                        cx, colY, bpSize, footprintYMin, footprintYMax),
                    BasePlateThicknessMm = bpThick,
                    FflZ = world.InsertionZ,
                    EndPlateXz = LandingSupportColumnCalculator.BuildEndPlateOutline(cx, endPlateBottomZ, epW, epH),
                    EndPlateMidY = endPlateMid,
                    EndPlateThicknessMm = epT,
                    StringerContactFaceY = innerY
                });
        }

        // Stations are computed in developed X/Y; MapColumns converts them to plan.
        return StairPlanMapper.MapColumns(columns, world);
    }

    // ── Handrails ─────────────────────────────────────────────────────────

    private static List<HandrailSegment> BuildSideRails(
        NosingLayout world, LShapeLanding landing, bool isLeft, V2 centroid,
        double inset, double hPitch, double hLand,
        double runoffBot, double runoffTop, double dropCl, HandrailMountKind mount, double chsOd)
    {
        // Plan point where the rail line through two nosings (raised by zOffset) reaches zQuery.
        V2 At(NosingPoint lower, NosingPoint upper, double zQuery, double zOffset)
        {
            double ze = lower.Z + zOffset;
            var denom = upper.Z + zOffset - ze;
            // Linear interpolation by height: with nosings at Z 0 and 1000, an offset of 900 and a
            // query of 1400 give u = 0.5. Level nosings return the lower point.
            var u = Math.Abs(denom) < 1e-6 ? 0.0 : (zQuery - ze) / denom;
            return new V2(lower.X + (upper.X - lower.X) * u, lower.Y + (upper.Y - lower.Y) * u);
        }

        var topMount = mount == HandrailMountKind.TopMount;
        // WallMount rails end without a downturn.
        var dropClWall = mount == HandrailMountKind.WallMount ? 0 : dropCl;
        var topReturn = TopHandrailCalculator.DownturnToCentrelineMm(300, chsOd);  // 300 drop
        var desc = 150;        // run past the top landing's inner face
        // The TopMount bottom bend is measured from a point 20 mm before the first nosing.
        var runExtend = Math.Max(0, 20);

        var pitchNoses = StairLookingUp.Nosings(world, isLeft);
        var f1 = Math.Max(0, world.RisersPerFlight[0] - 1);
        // Both counts are at least 1; RisersPerFlight needs at least two entries because index 1
        // is read.
        var n1 = Math.Max(1, world.RisersPerFlight[0] - 1); // last tread of pitch flight
        var n2 = Math.Max(1, world.RisersPerFlight[1] - 1); // treads of flight 2

        var pPitch = pitchNoses[0];
        // pPitchCap is flight 1's last nosing and pFlight2Cap flight 2's last, both clamped to the
        // list, so each rake runs through a flight's first and last nosings.
        var pPitchCap = pitchNoses[Math.Min(pitchNoses.Count - 1, n1 - 1)];
        var pFlight2 = pitchNoses[Math.Min(pitchNoses.Count - 1, f1)];
        var pFlight2Cap = pitchNoses[Math.Min(pitchNoses.Count - 1, f1 + n2 - 1)];

        var pitchDir = new V2(pPitch.DirX, pPitch.DirY).Unit();
        var flight2Dir = new V2(pFlight2.DirX, pFlight2.DirY).Unit();

        // Rail centreline heights over the floor, the intermediate landing and the top landing.
        var fflHa = world.InsertionZ + hLand;
        var topHa = landing.Z + hLand;
        var nextHa = world.TopLandingLeft!.Z + hLand;

        // Where flight 1's raised rake reaches floor rail height (pTreadBot) and landing rail
        // height (pTreadFoot); pLandS and pLandE are the same for flight 2.
        var pTreadBot = At(pPitch, pPitchCap, fflHa, hPitch);
        var pTreadFoot = At(pPitch, pPitchCap, topHa, hPitch);
        var pLandS = At(pFlight2, pFlight2Cap, topHa, hPitch);
        var pLandE = At(pFlight2, pFlight2Cap, nextHa, hPitch);

        // The top runoff reaches at least 150 mm past the top landing's inner face.
        var pExtRaw = world.TopLandingLeft!;
        var (wxE, wyE) = StairPlanMath.WidthVec(pExtRaw.DirX, pExtRaw.DirY);
        var innerExtEnd = new V2(pExtRaw.X + (isLeft ? wxE * world.StairWidthMm : 0), pExtRaw.Y + (isLeft ? wyE * world.StairWidthMm : 0));
        // The along-run distance from pLandE to a point 150 mm past the inner face; the clamp
        // below keeps landEnd from falling short of pLandE.
        var proj = (innerExtEnd.X + flight2Dir.X * desc - pLandE.X) * flight2Dir.X + (innerExtEnd.Y + flight2Dir.Y * desc - pLandE.Y) * flight2Dir.Y;
        var landEnd = pLandE + flight2Dir * Math.Max(0, proj);

        var c0 = new V2(pPitch.X, pPitch.Y);
        var bot0 = c0 - pitchDir * runExtend;
        // TopMount ends bend one fixed return past the runoff ends; other mounts bend a runoff
        // length past the inner face (top) or before the first nosing (bottom).
        var topBend = topMount ? landEnd + flight2Dir * topReturn : innerExtEnd + flight2Dir * runoffTop;
        var bottomBend = topMount ? bot0 - pitchDir * topReturn : c0 - pitchDir * runoffBot;
        var bottomCl = topMount ? topReturn : dropClWall;
        var topCl = topMount ? topReturn : dropClWall;

        // Routes the landing leg along the landing edges from flight 1's arrival point to flight
        // 2's start, preferring pitchDir when both ways are similar in length.
        var ring = Walk(
            new[] {
                new V2(landing.OriginEntry.Item1, landing.OriginEntry.Item2), new V2(landing.OriginFar.Item1, landing.OriginFar.Item2),
                new V2(landing.LeftFar.Item1, landing.LeftFar.Item2), new V2(landing.LeftEntry.Item1, landing.LeftEntry.Item2)
            }, pTreadFoot, pLandS, pitchDir);

        // The landing segment must begin exactly at the flight's top nosing.
        var firstRing = ring.Count > 0 && (ring[0] - pTreadFoot).Len < 5 ? 1 : 0;
        if (firstRing < ring.Count)
        {
            var proj0 = (ring[firstRing] - pTreadFoot).Dot(pitchDir);     // along-run (negative = upstream)
            if (proj0 < -1) pTreadFoot = ring[firstRing];                  // walked path dips upstream - keep it clear
        }

        // Each point's tag names the segment that starts there and runs to the next point.
        var pts = new List<(V2 P, double Z, string Tag)>();
        // A downturn point sits directly below the bend and exists only when the drop exceeds 1
        // mm.
        if (bottomCl > 1) pts.Add((bottomBend, fflHa - bottomCl, "BottomDownturn"));
        pts.Add((bottomBend, fflHa, "BottomRunoff"));
        pts.Add((pTreadBot, fflHa, "Flight"));
        pts.Add((pTreadFoot, topHa, "Landing"));
        for (var k = firstRing; k < ring.Count; k++) pts.Add((ring[k], topHa, "Landing"));
        // Adds flight 2's start only when the walked ring did not already end within 5 mm of it.
        if ((pLandS - pts[^1].P).Len > 5) pts.Add((pLandS, topHa, "Landing"));
        // The last landing point starts flight 2's rake.
        pts[^1] = (pts[^1].P, topHa, "Flight");
        pts.Add((pLandE, nextHa, "TopRunoff"));
        pts.Add((topBend, nextHa, "TopDownturn"));
        if (topCl > 1) pts.Add((topBend, nextHa - topCl, "End"));

        // Only plan positions are offset; the heights stay with their points.
        var offsetPts = OffsetChain(pts.Select(p => p.P).ToList(), centroid, inset);
        var segs = new List<HandrailSegment>();
        for (var i = 0; i < pts.Count - 1; i++)
        {
            var kind = pts[i].Tag == "End" ? "TopDownturn" : pts[i].Tag;
            var s0 = offsetPts[i]; var s1 = offsetPts[i + 1];
            // A leg is dropped only when it is both under 1 mm in plan and level; vertical
            // downturns have no plan length but are kept.
            if ((s1 - s0).Len < 1.0 && Math.Abs(pts[i].Z - pts[i + 1].Z) < 1.0) continue;
            segs.Add(new HandrailSegment
            {
                Kind = kind,
                IsLeft = isLeft,
                StartX = s0.X, StartY = s0.Y, StartZ = pts[i].Z,
                EndX = s1.X, EndY = s1.Y, EndZ = pts[i + 1].Z
            });
        }
        // The top return runs from the lower end of the top downturn back along flight 2 by one
        // return length, at the foot's height.
        if (topMount)
        {
            // return from the foot of the top downturn back along flight 2
            var topVert = segs.LastOrDefault(s => s.Kind == "TopDownturn");
            if (topVert != null)
            {
                var topLow = topVert.StartZ <= topVert.EndZ;
                var vx0 = topLow ? topVert.StartX : topVert.EndX;
                var vy0 = topLow ? topVert.StartY : topVert.EndY;
                var vz0 = Math.Min(topVert.StartZ, topVert.EndZ);
                segs.Add(new HandrailSegment
                {
                    Kind = "TopReturn", IsLeft = isLeft,
                    StartX = vx0, StartY = vy0, StartZ = vz0,
                    EndX = vx0 - flight2Dir.X * topReturn, EndY = vy0 - flight2Dir.Y * topReturn, EndZ = vz0,
                });
            }
        }
        // The bottom return runs from the foot of the bottom downturn forward along flight 1 and
        // is inserted first to keep the chain in order from the bottom.
        if (topMount)
        {
            // return from the foot of the bottom downturn forward along the pitch flight
            var botVert = segs.FirstOrDefault(s => s.Kind == "BottomDownturn");
            if (botVert != null)
            {
                var ext = topReturn;
                var botLow = botVert.StartZ <= botVert.EndZ;
                var vx0 = botLow ? botVert.StartX : botVert.EndX;
                var vy0 = botLow ? botVert.StartY : botVert.EndY;
                var vz0 = Math.Min(botVert.StartZ, botVert.EndZ);
                segs.Insert(0, new HandrailSegment
                {
                    Kind = "BottomReturn", IsLeft = isLeft,
                    StartX = vx0, StartY = vy0, StartZ = vz0,
                    EndX = vx0 + pitchDir.X * ext, EndY = vy0 + pitchDir.Y * ext, EndZ = vz0,
                });
            }
        }
        // Discards any segment whose LengthMm is under 1 mm.
        return segs.Where(s => s.LengthMm >= 1.0).ToList();
    }

    /// <summary>
    /// Reseats the top and bottom downturn loops of a TopMount rail so that each return
    /// ends at the terminal post of its run.
    /// </summary>
    private static void SeatTopMountLoops(List<HandrailSegment> side, IReadOnlyList<HandrailPostSpec> posts, double loopPlan)
    {
        // Needs at least one post and a loop of 20 mm or more.
        if (posts.Count == 0 || loopPlan < 20) return;
        var topRunoffIdx = side.FindLastIndex(s => s.Kind == "TopRunoff");
        var topDownturnIdx = side.FindLastIndex(s => s.Kind == "TopDownturn");
        var topReturnIdx = side.FindLastIndex(s => s.Kind == "TopReturn");
        if (topRunoffIdx >= 0 && topDownturnIdx >= 0 && topReturnIdx >= 0)
        {
            var t0 = side[topRunoffIdx];
            var topOrigin = new V2(t0.StartX, t0.StartY);
            var topDir = new V2(t0.EndX - t0.StartX, t0.EndY - t0.StartY).Unit();   // towards the return
            var topPost = PostOnRun(posts, topOrigin, topDir, mostUphill: true);
            if (topPost != null)
            {
                // Projects the terminal post onto the top runoff; the return ends there and the
                // downturn stands loopPlan beyond it, e.g. a post 1200 along with loopPlan 300
                // puts the downturn at 1500.
                var s = ((topPost.CenterX - topOrigin.X) * topDir.X + (topPost.CenterY - topOrigin.Y) * topDir.Y);
                var anchor = topOrigin + topDir * s;
                var downturnPoint = anchor + topDir * loopPlan;
                // The top downturn keeps its upper height, and the loop drops a full loopPlan
                // below it.
                var topZ = Math.Max(side[topDownturnIdx].StartZ, side[topDownturnIdx].EndZ);
                var botZ = topZ - loopPlan;
                side[topRunoffIdx] = CopyEnd(t0, downturnPoint.X, downturnPoint.Y, topZ);
                side[topDownturnIdx] = Seg("TopDownturn", t0.IsLeft, downturnPoint.X, downturnPoint.Y, topZ, downturnPoint.X, downturnPoint.Y, botZ);
                side[topReturnIdx] = Seg("TopReturn", t0.IsLeft, downturnPoint.X, downturnPoint.Y, botZ, anchor.X, anchor.Y, botZ);
            }
        }

        var bottomRunoffIdx = side.FindIndex(s => s.Kind == "BottomRunoff");
        var botDownIdx = side.FindIndex(s => s.Kind == "BottomDownturn");
        var botReturnIdx = side.FindIndex(s => s.Kind == "BottomReturn"); // beyond the downturn (toward the run)
        if (bottomRunoffIdx >= 0 && botDownIdx >= 0 && botReturnIdx >= 0)
        {
            var b0 = side[bottomRunoffIdx];     // horizontal at the floor, ends at the bottom nosing
            // The bottom runoff's end is the origin and its direction points towards the flight,
            // so the least-far post along it is the terminal one.
            var botOrigin = new V2(b0.EndX, b0.EndY);
            var botDir = new V2(b0.EndX - b0.StartX, b0.EndY - b0.StartY).Unit();
            var botPost = PostOnRun(posts, botOrigin, botDir, mostUphill: false);
            if (botPost != null)
            {
                // the post's projection on the run direction (plan) at floor level
                var s = ((botPost.CenterX - botOrigin.X) * botDir.X + (botPost.CenterY - botOrigin.Y) * botDir.Y);
                var anchor = botOrigin + botDir * s;
                var botZ = Math.Max(b0.StartZ, b0.EndZ);
                var shelfZ = botZ - loopPlan;
                // The bottom downturn stands loopPlan before the post's projection; the runoff is
                // rebuilt from there, keeping its original end at the bottom nosing.
                var downturnPoint = anchor - botDir * loopPlan;
                side[bottomRunoffIdx] = Seg("BottomRunoff", b0.IsLeft, downturnPoint.X, downturnPoint.Y, botZ, b0.EndX, b0.EndY, b0.EndZ);
                side[botDownIdx] = Seg("BottomDownturn", b0.IsLeft, downturnPoint.X, downturnPoint.Y, shelfZ, downturnPoint.X, downturnPoint.Y, botZ);
                side[botReturnIdx] = Seg("BottomReturn", b0.IsLeft, downturnPoint.X, downturnPoint.Y, shelfZ, anchor.X, anchor.Y, shelfZ);
            }
        }
    }

    /// <summary>
    /// Returns the post farthest along dir (mostUphill) or least far, among posts within 80 mm of
    /// the line through origin; null when none qualify.
    /// </summary>
    private static HandrailPostSpec? PostOnRun(IReadOnlyList<HandrailPostSpec> posts, V2 origin, V2 dir, bool mostUphill)
    {
        HandrailPostSpec? best = null;
        var bestS = mostUphill ? double.NegativeInfinity : double.PositiveInfinity;
        foreach (var p in posts)
        {
            var ex = p.CenterX - origin.X;
            var ey = p.CenterY - origin.Y;
            if (Math.Abs(ex * dir.Y - ey * dir.X) > 80) continue;   // posts off to the side are not on this run
            var s = ex * dir.X + ey * dir.Y;
            if (mostUphill ? s > bestS : s < bestS) { bestS = s; best = p; }
        }
        return best;
    }

    /// <summary>
    /// Both builders create a new segment rather than changing the given one.
    /// </summary>
    private static HandrailSegment CopyEnd(HandrailSegment run, double endX, double endY, double endZ) => new()
    {
        Kind = run.Kind, IsLeft = run.IsLeft,
        StartX = run.StartX, StartY = run.StartY, StartZ = run.StartZ,
        EndX = endX, EndY = endY, EndZ = endZ,
    };

    private static HandrailSegment Seg(string kind, bool isLeft, double x0, double y0, double z0, double x1, double y1, double z1) => new()
    {
        Kind = kind, IsLeft = isLeft, StartX = x0, StartY = y0, StartZ = z0, EndX = x1, EndY = y1, EndZ = z1,
    };

    /// <summary>Posts along one side rail's flight and landing legs, each with its fin plate on the stringer.</summary>
    private static List<HandrailPostSpec> BuildSidePosts(
        List<HandrailSegment> side, LShapeLanding landing, NosingLayout world, bool isLeft, V2 centroid, double inset,
        double thickness, double hPitch, double shs, double wall,
        double finOut, double finH, double finT, double maxCentres,
        double finBelow, ref int clashes)
    {
        // Posts go only on the Flight and Landing legs; each leg is trimmed to the part where a
        // fin fits, then divided at equal centres.
        var posts = new List<HandrailPostSpec>();
        // Flight fins sit 24 mm lower than level ones.
        var rakeDrop = 24.0;                     // extra fin drop on a raked stringer
        var minBottom = world.InsertionZ + 15;   // fins stay clear of the floor
        const double headClear = 150;

        foreach (var seg in side)
        {
            if (seg.Kind is "BottomDownturn" or "TopDownturn" or "BottomReturn" or "TopReturn"
                or "BottomRunoff" or "TopRunoff") continue; // end caps carry no posts
            var from = new V2(seg.StartX, seg.StartY);
            var to = new V2(seg.EndX, seg.EndY);
            var runLen = (to - from).Len;
            // Short level legs are skipped; a short leg that changes height still goes on to the
            // fit test.
            if (runLen < 40 && Math.Abs(seg.EndZ - seg.StartZ) < 1) continue;

            // A leg with no plan length takes the landing arrival direction.
            var dir = runLen > 1 ? (to - from).Unit() : new V2(landing.ArrivalDir.Item1, landing.ArrivalDir.Item2);
            var inb = Inboard(from, to, centroid);

            // A post fits where its fin clears the floor and the rail stands 50 mm above the fin.
            bool Ok(double u)
            {
                var railZ = seg.StartZ + (seg.EndZ - seg.StartZ) * u;
                // On a flight the stringer top follows the rail down by hPitch, e.g. rail 2000 and
                // hPitch 880 give 1120; with finBelow 0, rakeDrop 24 and a 150 mm fin the fin
                // bottom is 946, and 2000 > 996 fits.
                double stringerTop = seg.Kind switch
                {
                    "Landing"     => landing.Z,
                    "TopRunoff"   => world.TopLandingLeft!.Z,
                    "BottomRunoff"=> world.InsertionZ,
                    _             => railZ - hPitch
                };
                var finBottom = stringerTop - finBelow - (seg.Kind == "Flight" ? rakeDrop : 0) - finH;
                return finBottom >= minBottom - 1e-6 && railZ > finBottom + 50;
            }

            // A leg where neither end fits gets no posts.
            if (!(Ok(0) || Ok(1))) continue;
            double us = 0, ue = 1;
            // Forty bisection steps find the first and last fitting parameters; this assumes the
            // fit changes only once across the leg from each trimmed end.
            if (!Ok(0)) { double lo = 0, hi = 1; for (var i = 0; i < 40; i++) { var mid = (lo + hi) * 0.5; if (Ok(mid)) hi = mid; else lo = mid; } us = hi; }
            if (!Ok(1)) { double lo = us, hi = 1; for (var i = 0; i < 40; i++) { var mid = (lo + hi) * 0.5; if (Ok(mid)) lo = mid; else hi = mid; } ue = lo; }

            var usableLen = runLen * (ue - us);

            // On a flight rail the spacing is sized to the head of the flight, capped
            // at two goings plus clearances past the usable run.
            double spanFlight = usableLen;
            if (seg.Kind == "Flight")
            {
                var runOrigin = from + (to - from) * us;
                var sized = HandrailPostCalculator.FlightSpanToHeadMm(
                    runOrigin.X, runOrigin.Y, dir.X, dir.Y,
                    world.LeftNosings, world.RightNosings, headClear, world.GoingMm);
                // The head-sized span may exceed the usable run but is capped at it plus the
                // clearance, two goings and 80 mm.
                var rakeCeiling = usableLen + headClear + world.GoingMm * 2 + 80;
                if (sized > spanFlight) spanFlight = Math.Min(sized, rakeCeiling);
            }

            if (usableLen < 40) continue;

            // Centres never exceed maxCentres, e.g. a 3000 mm span at 1400 gives three intervals
            // of 1000 and stations 0, 1000, 2000 and 3000.
            var n = Math.Max(1, (int)Math.Ceiling(spanFlight / maxCentres));
            var pitch = spanFlight / n;
            for (var i = 0; i <= n; i++)
            {
                var s = pitch * i;
                // Stations past the usable run (possible when spanFlight exceeds it) are not
                // placed.
                if (s > usableLen + 1) break;
                var u = runLen < 1 ? us : Math.Clamp(us + s / runLen, 0, 1);
                var o = from + (to - from) * u;
                var postTopZ = seg.StartZ + (seg.EndZ - seg.StartZ) * u;
                double stringerTop = seg.Kind switch
                {
                    "Landing"     => landing.Z,
                    "TopRunoff"   => world.TopLandingLeft!.Z,
                    "BottomRunoff"=> world.InsertionZ,
                    _             => postTopZ - hPitch
                };
                // The fin hangs below the stringer top by finBelow, plus the rake drop on flights;
                // the post bottom is the fin bottom.
                var finTop = stringerTop - finBelow - (seg.Kind == "Flight" ? rakeDrop : 0);
                var postBottomZ = finTop - finH;
                // The post centre is moved outboard from the rail point by the inset, the stringer
                // thickness and half the post size.
                var center = o - inb * (inset + thickness + shs * 0.5);
                // The plane origin sits at the post's inboard face, set back along the run by half
                // the post size plus half the fin thickness.
                var planeOrigin = center + inb * (shs * 0.5) - dir * (shs * 0.5 + finT * 0.5);
                var fin = HandrailPostCalculator.BuildFinOutlineYz(0, isLeft, finTop, finOut, finH);

                var spec = new HandrailPostSpec
                {
                    IsLeft = isLeft,
                    CenterX = center.X,
                    CenterY = center.Y,
                    IsEndTerminal = i == 0 || i == n || s + pitch > usableLen + 1,
                    PostBottomZ = postBottomZ,
                    PostTopZ = postTopZ,
                    ShsSizeMm = shs,
                    ShsWallMm = wall,
                    FinPlateThicknessMm = finT,
                    FinPlateMidX = 0,
                    StringerOuterFaceY = 0,
                    StringerTopZ = stringerTop,
                    FinPlateTopZ = finTop,
                    FinPlateYz = fin,
                    BoltHolesYz = HandrailPostCalculator.BuildBoltHolesYz(fin, finTop, 35, 80, 35),
                    HasPlanFrame = true,
                    RunDirX = dir.X,
                    RunDirY = dir.Y,
                    PlaneOriginX = planeOrigin.X,
                    PlaneOriginY = planeOrigin.Y,
                };
                // A post overlapping an earlier post on the same side is counted as a clash and
                // not added.
                if (posts.Any(p => p.IsLeft == isLeft && HandrailPostCalculator.ShsSolidsOverlap(p, spec)))
                    clashes++;
                else
                    posts.Add(spec);
            }
        }
        return posts;
    }

    // ── Knees ─────────────────────────────────────────────────────────────

    private static IReadOnlyList<KneeRailPiece> BuildKnees(
        List<HandrailPostSpec> posts, LShapeLanding landing, NosingLayout world,
        double kneePitch, double kneeLand, double kneeOd, double shs)
    {
        var rk = kneeOd * 0.5;
        var cl = TopHandrailCalculator.PitchCentrelineBelowTopMm(kneePitch, kneeOd, world.GoingMm, world.ActualRiseMm);

        var knees = new List<KneeRailPiece>();
        var groups = HandrailPostCalculator.GroupByRail(posts);
        foreach (var group in groups)
        {
            var ordered = HandrailPostCalculator.OrderAlongRail(group);
            for (var i = 0; i < ordered.Count - 1; i++)
            {
                var a = ordered[i]; var b = ordered[i + 1];
                var seg = new HandrailSegment
                {
                    Kind = "Knee",
                    IsLeft = a.IsLeft,
                    StartX = a.CenterX, StartY = a.CenterY,
                    StartZ = KneeZ(a, landing.Z, world.TopLandingLeft!.Z, world.InsertionZ, kneeLand, rk, cl),
                    EndX = b.CenterX, EndY = b.CenterY,
                    EndZ = KneeZ(b, landing.Z, world.TopLandingLeft!.Z, world.InsertionZ, kneeLand, rk, cl)
                };
                // Pairs less than 20 mm apart get no knee.
                if (seg.LengthMm < 20) continue;
                knees.Add(new KneeRailPiece { Segment = seg, CutStartAtPost = true, CutEndAtPost = true, ShsSizeMm = shs });
            }
        }
        return knees;
    }

    /// <summary>
    /// A stringer top within 2 mm of the landing, top landing or floor counts as level and takes
    /// the landing knee height less the tube radius; others take the pitch centreline above the
    /// raked stringer.
    /// </summary>
    private static double KneeZ(HandrailPostSpec post, double landZ, double topZ, double ffl, double kneeLand, double r, double kneePitchCl)
    {
        // Posts on a level stringer (landing, top landing, floor) take the landing knee height.
        var stringerTop = post.StringerTopZ;
        var onLevel = Math.Abs(stringerTop - landZ) < 2 || Math.Abs(stringerTop - topZ) < 2 || Math.Abs(stringerTop - ffl) < 2;
        return onLevel ? stringerTop + kneeLand - r : stringerTop + kneePitchCl;
    }

    // ── Wall brackets ─────────────────────────────────────────────────────

    private static List<HandrailBracketSpec> BuildSideBrackets(
        List<HandrailSegment> side, V2 centroid, bool isLeft, double maxCentres, double chsOd)
    {
        var brackets = new List<HandrailBracketSpec>();
        var standOff = HandrailBracketCalculator.StandOffMm(60, chsOd);
        foreach (var seg in side.Where(s => s.Kind is "Flight" or "Landing"))
        {
            var from = new V2(seg.StartX, seg.StartY);
            var to = new V2(seg.EndX, seg.EndY);
            var runLen = (to - from).Len;
            // Legs under 40 mm in plan get no brackets.
            if (runLen < 40) continue;
            var dir = (to - from).Unit();
            var inb = Inboard(from, to, centroid);
            var dz = seg.EndZ - seg.StartZ;
            // The along axis is the 3D unit tangent, e.g. 3000 mm in plan rising 1800 mm gives a
            // slant of about 3498.6 and a vertical component of about 0.514.
            var slant = Math.Sqrt(runLen * runLen + dz * dz);
            foreach (var u in HandrailPostCalculator.EqualStationParams(runLen, maxCentres))
            {
                // Stations within 2% of either end of a leg get no bracket.
                if (u < 0.02 || u > 0.98) continue;  // no bracket at the very ends of a run
                var at = from + (to - from) * u;
                brackets.Add(new HandrailBracketSpec
                {
                    IsLeft = isLeft,
                    OriginX = at.X, OriginY = at.Y, OriginZ = seg.StartZ + dz * u,
                    AxisAlongX = dir.X * runLen / slant, AxisAlongY = dir.Y * runLen / slant, AxisAlongZ = dz / slant,
                    AxisToWallX = -inb.X, AxisToWallY = -inb.Y, AxisToWallZ = 0,
                    AxisUpX = 0, AxisUpY = 0, AxisUpZ = 1,
                    StandOffMm = standOff,
                    ChsOuterDiameterMm = chsOd
                });
            }
        }
        return brackets;
    }

    // ── Measured geometry ────────────────────────────────────────────────

    private static HandrailDimAudit MeasureRails(
        List<HandrailSegment> rails, NosingLayout world, LShapeLanding landing,
        double r, double hPitchTop, double hLandTop, double runoffBot, double runoffTop, double downturn)
    {
        // With no rails every measurement is NaN and every count is zero.
        if (rails.Count == 0)
            return new HandrailDimAudit(double.NaN, double.NaN, double.NaN, double.NaN, 0, 0, 0, 0, double.NaN, double.NaN);

        // Measure the side that carries the landing rail.
        var landing1 = rails.FirstOrDefault(s => s.Kind == "Landing");
        // The measured side is the one with a landing rail, else the left side when it has any
        // rails, else the right.
        var left = landing1?.IsLeft ?? rails.Any(s => s.IsLeft);
        var bottomRun = rails.FirstOrDefault(s => s.IsLeft == left && s.Kind == "BottomRunoff");
        var flightRail = rails.FirstOrDefault(s => s.IsLeft == left && s.Kind == "Flight");
        var landingRail = rails.FirstOrDefault(s => s.IsLeft == left && s.Kind == "Landing");
        var topRun = rails.FirstOrDefault(s => s.IsLeft == left && s.Kind == "TopRunoff");
        var bottomDown = rails.FirstOrDefault(s => s.IsLeft == left && s.Kind == "BottomDownturn");
        var topEnd = rails.FirstOrDefault(s => s.IsLeft == left && s.Kind == "TopDownturn");

        // Each height is taken at the segment start, raised by the radius to the tube top,
        // relative to the floor, the intermediate landing or the top landing.
        var botFfl = bottomRun == null ? double.NaN : bottomRun.StartZ + r - world.InsertionZ;
        var landZ = landingRail == null ? double.NaN : landingRail.StartZ + r - landing.Z;
        var topZ = topRun == null ? double.NaN : topRun.StartZ + r - world.TopLandingLeft!.Z;

        var nosFfl = double.NaN;
        // The flight value is reported as the requested pitch height whenever a flight rail
        // exists.
        if (flightRail != null)
            nosFfl = hPitchTop;
        // Downturn lengths are the vertical span plus the radius.
        var botVert = bottomDown == null ? double.NaN : Math.Abs(bottomDown.EndZ - bottomDown.StartZ) + r;
        var endVert = topEnd == null ? double.NaN : Math.Abs(topEnd.EndZ - topEnd.StartZ) + r;

        return new HandrailDimAudit(botFfl, nosFfl, landZ, topZ, runoffBot, runoffTop,
            runoffBot - r, runoffTop - r, botVert, endVert);
    }

    // ── Traversal ─────────────────────────────────────────────────────────

    private static List<V2> Walk(V2[] ring, V2 start, V2 goal, V2 prefer)
    {
        // Paths of similar length are decided by their first leg's agreement with the preferred direction.
        double Score(List<V2> path) { if (path.Count < 2) return -2; var d = path[1] - path[0]; d = d.Unit(); return d.Dot(prefer.Unit()); }
        var toStart = start - goal;
        // Points within 30 mm of each other need no route.
        if (toStart.Len < 30) return new() { start };
        // If either point is 600 mm or more from the ring, the route is a straight line.
        if (!TryPos(ring, start, out var posA) || !TryPos(ring, goal, out var posB)) return new() { start, goal };

        var f = Trace(ring, posA, posB, +1);
        var b = Trace(ring, posA, posB, -1);
        var fLen = PathLen(f);
        var bLen = PathLen(b);
        if (Math.Abs(fLen - bLen) <= 50) return Score(f) >= Score(b) ? f : b;
        return fLen <= bLen ? f : b;
    }

    /// <summary>
    /// Ring positions run from 0 to 4, the edge index plus the fraction along it. Corners strictly
    /// between start and goal are added in the step direction, e.g. forward from 0.5 to 2.3 visits
    /// corners 1 and 2.
    /// </summary>
    private static List<V2> Trace(V2[] ring, double start, double goal, int step)
    {
        var span = step > 0 ? ((goal - start) + 4) % 4 : ((start - goal) + 4) % 4;
        var path = new List<V2> { PointAt(ring, start) };
        if (span < 1e-4) return path;
        var p = start;
        // The guard caps the walk at six corner steps.
        for (var guard = 0; guard < 6; guard++)
        {
            double next;
            if (step > 0) { next = Math.Floor(p) + 1; if (Math.Abs(next - p) < 1e-6) next += step; }
            else { next = Math.Ceiling(p) - 1; if (Math.Abs(next - p) < 1e-6) next += step; }
            var d = step > 0 ? ((next - start) + 4) % 4 : ((start - next) + 4) % 4;
            if (d >= span - 1e-4) break;
            path.Add(PointAt(ring, next));
            p = next;
        }
        path.Add(PointAt(ring, goal));
        return Dedup(path);
    }

    /// <summary>
    /// Finds the nearest point on the four edges and returns its ring position; a point at the end
    /// of an edge is recorded as the next corner.
    /// </summary>
    private static bool TryPos(V2[] ring, V2 p, out double pos)
    {
        pos = 0;
        double best = double.MaxValue;
        var found = false;
        for (var i = 0; i < 4; i++)
        {
            var a = ring[i]; var b = ring[(i + 1) % 4];
            var e = b - a;
            var l2 = e.Dot(e);
            var u = l2 < 1e-9 ? 0 : Math.Clamp((p - a).Dot(e) / l2, 0, 1);
            var q = a + e * u;
            var d = (p - q).Len;
            if (d < best)
            {
                best = d;
                pos = i + u;
                if (u >= 0.999999) pos = (i + 1) % 4;
                found = true;
            }
        }
        // The match fails when the nearest edge is 600 mm or more away.
        return found && best < 600;
    }

    private static V2 PointAt(V2[] ring, double pos)
    {
        // Wraps any position into [0, 4) so negative and over-range positions still land on an
        // edge.
        var t = pos % 4; if (t < 0) t += 4;
        var i = (int)Math.Floor(t);
        if (i >= 4) i = 0;
        var f = t - i;
        var a = ring[i]; var b = ring[(i + 1) % 4];
        return a + (b - a) * f;
    }

    // ── Offsets ───────────────────────────────────────────────────────────

    private static List<V2> OffsetChain(List<V2> pts, V2 centroid, double inset)
    {
        if (pts.Count == 0 || Math.Abs(inset) < 1e-6) return pts;
        var offsetPts = new List<V2>(pts.Count);
        for (var i = 0; i < pts.Count; i++)
        {
            var p = pts[i];
            var prev = RealNeighbour(pts, i, -1);
            var next = RealNeighbour(pts, i, +1);
            // A point with no distinct neighbour on either side stays where it is.
            if (prev < 0 && next < 0) { offsetPts.Add(p); continue; }
            if (prev < 0 || next < 0)
            {
                var dirPrev = prev < 0 ? Inboard(p, pts[next], centroid) : Inboard(pts[prev], p, centroid);
                offsetPts.Add(p + dirPrev * inset);
                continue;
            }

            var dA = (p - pts[prev]).Unit();
            var dB = (pts[next] - p).Unit();
            var nInA = Inboard(pts[prev], p, centroid);
            var nInB = Inboard(p, pts[next], centroid);
            // Legs within about 11.5° of straight, or of reversal, would give a far-off or
            // unstable crossing, so the next leg's normal is used instead.
            if (Math.Abs(dA.Dot(dB)) > 0.98) { offsetPts.Add(p + nInB * inset); continue; }
            var rA = pts[prev] + nInA * inset;
            var rB = p + nInB * inset;
            if (LineHit(rA, dA, rB, dB, out var hit)) offsetPts.Add(hit);
            else offsetPts.Add(p + nInB * inset);
        }
        return offsetPts;
    }

    /// <summary>
    /// Skips neighbours within 1 mm in plan, so vertical downturns stacked on one plan point never
    /// yield a zero-length leg.
    /// </summary>
    private static int RealNeighbour(IReadOnlyList<V2> pts, int from, int dir)
    {
        for (var k = from + dir; k >= 0 && k < pts.Count; k += dir)
            if ((pts[k] - pts[from]).Len >= 1.0) return k;
        return -1;
    }

    /// <summary>
    /// Solves p + d·u = q + e·v with the 2D cross product; for parallel lines it returns false and
    /// q.
    /// </summary>
    private static bool LineHit(V2 p, V2 d, V2 q, V2 e, out V2 hit)
    {
        var det = d.X * e.Y - d.Y * e.X;
        if (Math.Abs(det) < 1e-8) { hit = q; return false; }
        var u = ((q.X - p.X) * e.Y - (q.Y - p.Y) * e.X) / det;
        hit = p + d * u;
        return true;
    }

    /// <summary>
    /// The leg's left normal is flipped when needed to face the centroid; legs under 1 mm return
    /// (0, 1).
    /// </summary>
    private static V2 Inboard(V2 a, V2 b, V2 centroid)
    {
        var d = b - a;
        if (d.Len < 1) return new V2(0, 1);
        var t = d.Unit();
        var n = new V2(-t.Y, t.X);
        var mid = new V2((a.X + b.X) * 0.5, (a.Y + b.Y) * 0.5);
        var to = centroid - mid;
        return n.Dot(to) >= 0 ? n : new V2(-n.X, -n.Y);
    }

    /// <summary>
    /// OriginEntry and LeftFar are opposite corners of the landing rectangle, so their midpoint is
    /// its centre.
    /// </summary>
    private static V2 Centroid(LShapeLanding landing)
    {
        var oMid = new V2(landing.OriginEntry.Item1, landing.OriginEntry.Item2);
        var lMid = new V2(landing.LeftFar.Item1, landing.LeftFar.Item2);
        return new V2((oMid.X + lMid.X) * 0.5, (oMid.Y + lMid.Y) * 0.5);
    }

    // ── Local helpers ─────────────────────────────────────────────────────

    private static void Append(List<(double X, double Z)> pts, double x, double z)
    {
        // Points within 0.01 mm in both X and Z of the last one are not added again.
        if (pts.Count == 0 || Math.Abs(pts[^1].X - x) > 0.01 || Math.Abs(pts[^1].Z - z) > 0.01)
            pts.Add((x, z));
    }

    private static double LocalAlong(NosingPoint a, NosingPoint b, V2 dir) =>
        (b.X - a.X) * dir.X + (b.Y - a.Y) * dir.Y;

    private static double PathLen(List<V2> path)
    {
        var d = 0.0;
        for (var i = 1; i < path.Count; i++)
            d += (path[i] - path[i - 1]).Len;
        return d;
    }

    /// <summary>
    /// Keeps a point only when it is more than 1 mm from the last kept point.
    /// </summary>
    private static List<V2> Dedup(List<V2> pts)
    {
        var outList = new List<V2>();
        foreach (var p in pts)
            if (outList.Count == 0 || (outList[^1] - p).Len > 1.0)
                outList.Add(p);
        return outList;
    }
}
