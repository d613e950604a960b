/*
 * Builds the steel model of a stair whose two flights run back past each other from an
 * intermediate landing, and hands any other layout to the L-shape builder. Build first makes the
 * flight stringers from a developed copy of the layout and maps them back onto the plan, then adds
 * four flat landing plates and the flight-2 stringer pair. It then traces handrail polylines for
 * the outer side and the well side, places posts with fin plates along them, prunes posts that
 * clash, and joins the remaining posts with knee rails. Four landing columns and a check that no
 * landing rail runs diagonally complete the result. All sizes are millimetres, and plan positions
 * use a small private 2D vector type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NorbeZa.Models;

namespace NorbeZa.Calculations;

public static class USwitchbackAssembly
{
    /// <summary>
    /// Sends every layout that is not a U shape to LShapeAssemblyCalculator.Build, and a U shape to
    /// Build below. Every argument is forwarded explicitly, so Create's own defaults apply whenever
    /// a caller omits one, whichever builder runs.
    /// </summary>
    public static LShapeAssembly Create(
        NosingLayout world,
        StairInput input,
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
        if (world.RunKind != StairRunKind.UShape)
        {
            return LShapeAssemblyCalculator.Build(
                world, input,
                thicknessMm, depthMm, noseOffsetUpMm, bottomBearingMm, topStubMm, bottomFrontPastNoseMm,
                mezzNotchVerticalMm, mezzNotchJogMm, mezzFlangeWidthMm,
                heightAbovePitchMm, heightOnLandingMm, runoffBottomMm, runoffTopMm, downturnMm,
                chsOuterDiameterMm, planInsetLeftMm, planInsetRightMm,
                postSizeMm, postWallMm, finOutboardMm, finHeightMm, finThicknessMm, maxCentresMm,
                finBelowNoseMm, kneeHeightAbovePitchMm, kneeOuterDiameterMm,
                columnSizeMm, columnWallMm, basePlateSizeMm, basePlateThicknessMm,
                endPlateWidthMm, endPlateHeightMm, endPlateThicknessMm);
        }

        return Build(
            world, input,
            thicknessMm, depthMm, noseOffsetUpMm, bottomBearingMm, topStubMm, bottomFrontPastNoseMm,
            mezzNotchVerticalMm, mezzNotchJogMm, mezzFlangeWidthMm,
            heightAbovePitchMm, heightOnLandingMm, runoffBottomMm, runoffTopMm, downturnMm,
            chsOuterDiameterMm, planInsetLeftMm, planInsetRightMm,
            postSizeMm, postWallMm, finOutboardMm, finHeightMm, finThicknessMm, maxCentresMm,
            finBelowNoseMm, kneeHeightAbovePitchMm, kneeOuterDiameterMm, columnSizeMm, columnWallMm,
            basePlateSizeMm, basePlateThicknessMm, endPlateWidthMm, endPlateHeightMm, endPlateThicknessMm);
    }

    /// <summary>
    /// Throws unless the layout is a U shape with an intermediate landing and a top landing.
    /// Plates, rails, posts and columns are all placed from the landing frame returned by
    /// BuildLanding, mainly its corner origins and the ArrivalDir and WidthDir plan directions.
    /// </summary>
    public static LShapeAssembly Build(
        NosingLayout world,
        StairInput input,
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
        if (world.RunKind != StairRunKind.UShape)
        {
            throw new ArgumentException("U assembly requires a U-shape layout.", nameof(world));
        }

        // Chain reads TopLandingLeft with a null-forgiving operator and the landing bearing reads
        // the first intermediate landing, so both must exist before anything is built.
        if (world.IntermediateLandingStartsLeft.Count == 0 || world.TopLandingLeft == null)
        {
            throw new InvalidOperationException("U-shape layout has no landing.");
        }

        // A non-positive flange width falls back to the default catalogue section; this is settled
        // before the jog because the jog is derived from it.
        if (mezzFlangeWidthMm <= 0)
        {
            mezzFlangeWidthMm = MezzUbCatalog.Default.FlangeWidthMm;
        }

        // A negative jog, as with the default -1, is replaced by the web-face jog computed from
        // the flange width and the default web thickness.
        if (mezzNotchJogMm < 0)
        {
            mezzNotchJogMm = MezzUbCatalog.WebFaceJogMm(mezzFlangeWidthMm, MezzUbCatalog.Default.WebThicknessMm);
        }

        // The landing frame and handrails use the plan layout, while the stringer calculator works
        // on the developed layout; AttachStringerFrames then places those plates back into the
        // plan using the original layout.
        LShapeLanding landing = LShapeAssemblyCalculator.BuildLanding(world);
        NosingLayout developedWorld = GeometryCalculator.ToDeveloped(world);
        List<StringerPlateSpec> stringers = new();
        stringers.AddRange(StairPlanMapper.AttachStringerFrames(
            StringerPlateCalculator.Build(
                developedWorld, thicknessMm, depthMm, noseOffsetUpMm, bottomBearingMm, topStubMm, bottomFrontPastNoseMm,
                mezzNotchVerticalMm, mezzNotchJogMm, mezzFlangeWidthMm, true),
            world));

        V2 arrival = new V2(landing.ArrivalDir.Item1, landing.ArrivalDir.Item2);
        V2 width = new V2(landing.WidthDir.Item1, landing.WidthDir.Item2);
        // thin is true for every turn hand except Right and decides which way across the landing
        // the high corners lie: sign +1 is along WidthDir, -1 against it. gapMm is the well
        // between the two flights.
        bool thin = world.TurnHand != StairTurnHand.Right;
        double gapMm = 50;
        double sign = thin ? 1.0 : -1.0;

        // Corners: flight 1 below the landing, flight 2 above it.
        V2 lowFar = new V2(landing.OriginFar.Item1, landing.OriginFar.Item2);
        V2 lowEntry = new V2(landing.OriginEntry.Item1, landing.OriginEntry.Item2);
        // For thin layouts the high corners lie 2W + gap along WidthDir from the low ones, e.g.
        // 2050 mm for a 1000 mm stair width, and the inboard corners coincide with them.
        V2 highFar = lowFar + width * (sign * (2.0 * world.StairWidthMm + gapMm));
        V2 highEntry = lowEntry + width * (sign * (2.0 * world.StairWidthMm + gapMm));
        V2 inboardFarCorner = thin ? highFar : lowFar + width * world.StairWidthMm;
        V2 inboardEntryCorner = thin ? highEntry : lowEntry + width * world.StairWidthMm;
        // For other layouts these values are replaced: the high corners move W + gap against
        // WidthDir (1050 mm for W = 1000) and the inboard corners sit W along WidthDir from the
        // low ones.
        if (!thin)
        {
            highFar = lowFar + width * -(world.StairWidthMm + gapMm);
            highEntry = lowEntry + width * -(world.StairWidthMm + gapMm);
            inboardFarCorner = lowFar + width * world.StairWidthMm;
            inboardEntryCorner = lowEntry + width * world.StairWidthMm;
        }

        // The four landing plates wrap the landing: each is one plate thickness longer at both
        // ends so they overlap at the corners. plateUp, used as the plate depth, is depth - 30
        // unless that falls below noseUp + 40; with the defaults it is max(220, 55) = 220.
        double totalWidthMm = 2.0 * world.StairWidthMm + gapMm;
        double platePerp = thicknessMm;
        double plateLength = world.LandingLengthMm + 2.0 * platePerp;
        double plateDepth = totalWidthMm + 2.0 * platePerp;
        double plateUp = Math.Max(depthMm - 30, noseOffsetUpMm + 40);
        // bearingAlong and bearingEnd bound the landing along the run, in the same coordinate as
        // InsertionX, and become the bolt range of the two plates that run along ArrivalDir.
        double bearingAlong = world.InsertionX + world.IntermediateLandingStartsLeft[0].AlongMm;
        double bearingEnd = bearingAlong + world.LandingLengthMm;
        // The two plates along ArrivalDir sit at the close edge and the far high edge, with
        // opposite isLeft flags that swap with thin; each origin is stepped back one thickness
        // along ArrivalDir so the plate starts behind the landing.
        V2 close = thin ? lowEntry : inboardEntryCorner;
        V2 far = highEntry;
        bool closeOut = !thin;
        bool farOut = thin;
        // Origins of the two cross plates, one thickness against WidthDir from the close and far
        // corners; each runs plateDepth along WidthDir.
        V2 closeCorner = (thin ? lowEntry : highEntry) - width * platePerp;
        V2 farCorner = (thin ? lowFar : highFar) - width * platePerp;

        stringers.Add(Flat(close - arrival * platePerp, arrival, plateLength, landing.Z, closeOut,
            thicknessMm, plateUp, noseOffsetUpMm, bearingAlong, bearingEnd));
        stringers.Add(Flat(far - arrival * platePerp, arrival, plateLength, landing.Z, farOut,
            thicknessMm, plateUp, noseOffsetUpMm, bearingAlong, bearingEnd));

        // Only the close cross plate is notched: its top drops 20 mm everywhere except a
        // full-height tongue starting one stair width along the plate and gapMm plus two
        // thicknesses wide, 70 mm with the defaults. Neither cross plate gets bolts.
        double wellMm = gapMm + 2.0 * thicknessMm;
        stringers.Add(Flat(closeCorner, width, plateDepth, landing.Z, false, thicknessMm, plateUp, noseOffsetUpMm,
            omitBolts: true, notchDepthMm: 20, tongueStartMm: world.StairWidthMm, tongueWidthMm: wellMm));
        stringers.Add(Flat(farCorner, width, plateDepth, landing.Z, false, thicknessMm, plateUp, noseOffsetUpMm,
            omitBolts: true));

        // The flight-2 stringer pair is built directly from the plan nosings and the landing
        // level.
        stringers.AddRange(Flight2Stringers(
            world, landing, thicknessMm, depthMm, noseOffsetUpMm,
            topStubMm, mezzNotchVerticalMm, mezzNotchJogMm, mezzFlangeWidthMm));

        // Rail heights are turned into centreline heights: postInset is half the tube diameter,
        // 21.2 mm for 42.4, so a 1000 mm landing height gives 978.8. The pitch height, runoffs and
        // downturn are converted by TopHandrailCalculator.
        double postInset = Math.Max(0, chsOuterDiameterMm * 0.5);
        double hPitch = TopHandrailCalculator.PitchCentrelineBelowTopMm(
            heightAbovePitchMm, chsOuterDiameterMm, world.GoingMm, world.ActualRiseMm);
        double hLand = heightOnLandingMm - postInset;
        double rBot = TopHandrailCalculator.RunoffToCentrelineMm(runoffBottomMm, chsOuterDiameterMm);
        double rTop = TopHandrailCalculator.RunoffToCentrelineMm(runoffTopMm, chsOuterDiameterMm);
        double drop = TopHandrailCalculator.DownturnToCentrelineMm(downturnMm, chsOuterDiameterMm);
        List<HandrailSegment> rails = new();
        List<HandrailPostSpec> posts = new();

        V2 centroid = (lowEntry + highFar + width * world.StairWidthMm) * (1.0 / 3.0);
        V2 farA;
        V2 farB;
        bool outerIsLeft;
        bool wellIsLeft;
        // farA and farB define the cap line of the outer rail at the far end of the landing. Thin
        // layouts put the outer rail on the right and the well rail on the left; other layouts
        // reverse both.
        if (thin)
        {
            farA = lowFar;
            farB = highFar;
            outerIsLeft = false;
            wellIsLeft = true;
        }
        else
        {
            farA = inboardFarCorner;
            farB = highFar;
            outerIsLeft = true;
            wellIsLeft = false;
        }

        // The well rail's cap spans the gapMm well: from one stair width along WidthDir off
        // lowEntry for thin layouts, otherwise from lowEntry to gapMm against WidthDir.
        V2 wellA = thin ? lowEntry + width * world.StairWidthMm : lowEntry;
        V2 wellB = thin ? wellA + width * gapMm : lowEntry + width * -gapMm;
        double outerInset = outerIsLeft ? planInsetLeftMm : planInsetRightMm;
        double wellInset = wellIsLeft ? planInsetLeftMm : planInsetRightMm;
        // A rail is built only when the input asks for a handrail on that side. The outer rail's
        // cap is shifted by minus its inset along flight 1, while the well rail keeps its cap in
        // place and is built with stopAtCap, which changes how Chain picks its landing points.
        if (outerIsLeft ? input.CreatesLeftHandrail : input.CreatesRightHandrail)
        {
            rails.AddRange(Chain(world, landing, outerIsLeft, hPitch, hLand, rBot, rTop, drop, farA, farB,
                input.MountForSide(outerIsLeft), outerInset, centroid, -outerInset, false));
        }

        if (wellIsLeft ? input.CreatesLeftHandrail : input.CreatesRightHandrail)
        {
            rails.AddRange(Chain(world, landing, wellIsLeft, hPitch, hLand, rBot, rTop, drop, wellA, wellB,
                input.MountForSide(wellIsLeft), wellInset, centroid, 0, true));
        }

        // Posts are placed per side from that side's rail segments only; wellSide switches PostsOn
        // to the well-side offset and a reversed fin.
        foreach (bool isLeft in new[] { outerIsLeft, wellIsLeft })
        {
            if (input.SideNeedsStringerPosts(isLeft))
            {
                double sideInset = isLeft ? planInsetLeftMm : planInsetRightMm;
                posts.AddRange(PostsOn(
                    rails.Where(s => s.IsLeft == isLeft).ToList(), world, landing, isLeft, centroid, sideInset,
                    thicknessMm, hPitch, postSizeMm, postWallMm, finOutboardMm, finHeightMm, finThicknessMm,
                    maxCentresMm, finBelowNoseMm, isLeft == wellIsLeft));
            }
        }

        // Two pruning passes: RemoveClashingPostsOnSameRail with a value of 150, then
        // DropPostsInTheSameSpot for posts overlapping in plan. The combined count goes into the
        // static HandrailPostCalculator.RemovedClashingPosts, so each build overwrites the
        // previous count.
        List<HandrailPostSpec> kept = DropPostsInTheSameSpot(
            HandrailPostCalculator.RemoveClashingPostsOnSameRail(posts, out int removed, 150), out int samePlace);
        removed += samePlace;
        HandrailPostCalculator.RemovedClashingPosts = removed;
        posts = kept.ToList();

        // Knee rails are hung between the posts that survived pruning, so this step has to follow
        // it.
        double kneeLandHeight = KneeRailCalculator.LandingHeightFromTop(
            heightAbovePitchMm, heightOnLandingMm, kneeHeightAbovePitchMm);
        List<KneeRailPiece> knees = Knees(
            posts, landing, world, kneeHeightAbovePitchMm, kneeLandHeight, kneeOuterDiameterMm, postSizeMm);

        // Column legs: the close pair uses the low corners for thin layouts and the inboard
        // corners otherwise, the far pair the high corners; each tuple also carries the side flag
        // and whether it sits at the far end of the landing.
        V2 closeLegEntry = thin ? lowEntry : inboardEntryCorner;
        V2 closeLegFar = thin ? lowFar : inboardFarCorner;
        List<LandingSupportColumnSpec> columns = Columns(
            world, landing,
            new (V2, bool, bool)[]
            {
                (closeLegEntry, closeOut, false),
                (closeLegFar, closeOut, true),
                (highEntry, farOut, false),
                (highFar, farOut, true),
            },
            thicknessMm, depthMm, noseOffsetUpMm, columnSizeMm, columnWallMm,
            basePlateSizeMm, basePlateThicknessMm, endPlateWidthMm, endPlateHeightMm, endPlateThicknessMm);

        // Each landing rail longer than 20 mm must run within about 18 degrees (cosine 0.95) of
        // ArrivalDir or WidthDir in plan, otherwise an issue is recorded and acceptance fails.
        // Segments under 1 mm in plan, which are vertical, are skipped.
        List<string> issues = new();
        foreach (HandrailSegment seg in rails.Where(s => s.Kind == "Landing" && s.LengthMm > 20))
        {
            double dx = seg.EndX - seg.StartX;
            double dy = seg.EndY - seg.StartY;
            double len = Math.Sqrt(dx * dx + dy * dy);
            if (len < 1.0)
            {
                continue;
            }

            double alongArrival = Math.Abs(dx * arrival.X + dy * arrival.Y) / len;
            double alongWidth = Math.Abs(dx * width.X + dy * width.Y) / len;
            if (alongArrival < 0.95 && alongWidth < 0.95)
            {
                issues.Add("landing rail cuts the corner");
            }
        }

        // No handrail brackets are produced for this layout; the acceptance flag is true only when
        // no issue was found.
        return new LShapeAssembly
        {
            Landing = landing,
            Stringers = stringers,
            Columns = columns,
            Handrails = rails,
            Posts = posts,
            KneePieces = knees,
            Brackets = Array.Empty<HandrailBracketSpec>(),
            RailDim = new HandrailDimAudit(
                heightOnLandingMm, heightAbovePitchMm, heightOnLandingMm, heightOnLandingMm,
                runoffBottomMm, runoffTopMm, rBot, rTop, downturnMm, downturnMm),
            RailAcceptance = new HandrailAcceptance(issues.Count == 0, issues),
        };
    }

    /// <summary>
    /// Builds one side's handrail as a list of labelled 3D points and splits it into segments:
    /// bottom downturn and runoff, the flight-1 rake, level runs at landing rail height, the
    /// flight-2 rake, then top runoff and downturn. Distances along a flight are measured from its
    /// first nosing in its direction, and each plan point is shifted by inset toward the opposite
    /// side's nosings. An empty list is returned when the side has fewer nosings than flight 1's
    /// run.
    /// </summary>
    private static List<HandrailSegment> Chain(
        NosingLayout world,
        LShapeLanding landing,
        bool isLeft,
        double hPitch,
        double hLand,
        double runoffBot,
        double runoffTop,
        double drop,
        V2 farA,
        V2 farB,
        HandrailMountKind mount,
        double inset,
        V2 centroid,
        double capShiftMm,
        bool stopAtCap)
    {
        IReadOnlyList<NosingPoint> n0 = StairLookingUp.Nosings(world, isLeft);
        // run0 and run1 count nosing intervals per flight (risers minus one, at least 1). The
        // guard ensures n0 has at least one nosing, and every index below is clamped to the last
        // nosing.
        int run0 = Math.Max(1, world.RisersPerFlight[0] - 1);
        int run1 = world.RisersPerFlight.Count > 1 ? Math.Max(1, world.RisersPerFlight[1] - 1) : 1;
        if (n0.Count < run0)
        {
            return new List<HandrailSegment>();
        }

        // The receive points span flight 1's nosings and the return points flight 2's, index run0
        // being flight 2's first nosing.
        NosingPoint receiveStart = n0[0];
        NosingPoint receiveEnd = n0[Math.Min(n0.Count - 1, run0 - 1)];
        NosingPoint returnStart = n0[Math.Min(n0.Count - 1, run0)];
        NosingPoint returnEnd = n0[Math.Min(n0.Count - 1, run0 + run1 - 1)];
        V2 dir0 = new V2(receiveStart.DirX, receiveStart.DirY).Unit();
        V2 dir1 = new V2(returnStart.DirX, returnStart.DirY).Unit();
        // A wall-mounted rail gets no downturn. The three rail levels are the ground, intermediate
        // landing and top landing levels, each plus the landing rail height.
        double dropApplied = mount == HandrailMountKind.WallMount ? 0 : drop;
        double lowLanding = world.InsertionZ + hLand;
        double highLanding = landing.Z + hLand;
        double farLanding = world.TopLandingLeft!.Z + hLand;

        // Each flight's shift direction points from this side's first nosing of that flight toward
        // the matching nosing on the other side.
        IReadOnlyList<NosingPoint> nOther = StairLookingUp.Nosings(world, !isLeft);
        V2 awayLow = TowardFlight(receiveStart, nOther[0]);
        V2 awayFar = TowardFlight(returnStart, nOther[Math.Min(nOther.Count - 1, run0)]);

        // Meet gives where the pitch line, hPitch above the nosings, reaches a level, as a
        // distance from the first nosing; e.g. a nosing at 175, hPitch 850, slope 0.7 and level
        // 978.8 give (978.8 - 1025) / 0.7 ≈ -66, i.e. 66 mm behind it. The lower point never goes
        // further back than the bottom runoff.
        double slope1 = AlongSlope(receiveStart, receiveEnd, dir0);
        double slope2 = AlongSlope(returnStart, returnEnd, dir1);
        double minAlong = -runoffBot;
        double underSk = Meet(receiveStart, slope1, lowLanding, hPitch);
        double subLandA = Meet(receiveStart, slope1, highLanding, hPitch);
        if (underSk < minAlong)
        {
            underSk = minAlong;
        }
        // nosingAlong and subLandB are where the flight-2 rail reaches the intermediate and top
        // landing levels; the top runoff carries on runoffTop beyond subLandB.
        double nosingAlong = Meet(returnStart, slope2, highLanding, hPitch);
        double subLandB = Meet(returnStart, slope2, farLanding, hPitch);
        double extTop = subLandB + runoffTop;

        // The cap line passes through farA, shifted capShiftMm along flight 1, in the farA-to-farB
        // direction, or square to flight 1 when those points coincide. Each flight's offset rail
        // line is intersected with it to find the landing corners; a flight parallel to the cap
        // falls back to the cap end point shifted by inset.
        V2 topCap = farA + dir0 * capShiftMm;
        V2 capDelta = farB - farA;
        capDelta = capDelta.Len < 1.0 ? new V2(-dir0.Y, dir0.X) : capDelta.Unit();
        V2 awayLowApart = Shift(new V2(receiveStart.X, receiveStart.Y), awayLow, inset);
        V2 awayFarApart = Shift(new V2(returnStart.X, returnStart.Y), awayFar, inset);
        V2 bottomOuter;
        if (LineHit(awayLowApart, dir0, topCap, capDelta, out V2 projection))
        {
            bottomOuter = projection;
        }
        else
        {
            bottomOuter = Shift(farA, awayLow, inset);
        }

        V2 farOuter;
        if (LineHit(awayFarApart, dir1, topCap, capDelta, out V2 farProjection))
        {
            farOuter = farProjection;
        }
        else
        {
            farOuter = Shift(farB, awayFar, inset);
        }

        // bottomPostOuter is where the flight-1 rail reaches landing rail height, never before the
        // first nosing; it collapses onto the cap corner for the well rail or when that point is
        // behind the first nosing. bottomPostFarOuter is the flight-2 counterpart, limited to one
        // going behind its first nosing.
        V2 bottomPostOuter = Shift(Along(receiveStart, dir0, Math.Max(0, subLandA)), awayLow, inset);
        double extension = Math.Max(nosingAlong, -world.GoingMm);
        V2 bottomPostFarOuter = Shift(Along(returnStart, dir1, extension), awayFar, inset);
        if (stopAtCap)
        {
            bottomPostOuter = bottomOuter;
        }
        else if (subLandA < 0)
        {
            bottomPostOuter = bottomOuter;
        }

        // On the outer rail a flight-2 start lying behind the far cap corner, measured along
        // flight 2, is moved onto that corner.
        if (!stopAtCap)
        {
            double dot = (bottomPostFarOuter.X - farOuter.X) * dir1.X + (bottomPostFarOuter.Y - farOuter.Y) * dir1.Y;
            if (dot < 0)
            {
                bottomPostFarOuter = farOuter;
            }
        }

        // Each point's label names the segment that starts there. Corner points within 5 mm of the
        // previous one are left out, and when flight 2's start is dropped the last point is
        // relabelled Flight so the next segment is still the flight-2 rake.
        List<(V2, double, string)> pts = new();
        V2 runoffBottomPoint = Shift(Along(receiveStart, dir0, minAlong), awayLow, inset);
        if (dropApplied > 1.0)
        {
            pts.Add((runoffBottomPoint, lowLanding - dropApplied, "BottomDownturn"));
        }
        pts.Add((runoffBottomPoint, lowLanding, "BottomRunoff"));
        pts.Add((Shift(Along(receiveStart, dir0, underSk), awayLow, inset), lowLanding, "Flight"));
        pts.Add((bottomPostOuter, highLanding, "Landing"));
        if ((bottomOuter - bottomPostOuter).Len > 5.0)
        {
            pts.Add((bottomOuter, highLanding, "Landing"));
        }

        if ((farOuter - bottomOuter).Len > 5.0)
        {
            pts.Add((farOuter, highLanding, "Landing"));
        }

        if ((bottomPostFarOuter - farOuter).Len > 5.0)
        {
            pts.Add((bottomPostFarOuter, highLanding, "Flight"));
        }
        else
        {
            pts[pts.Count - 1] = (pts[pts.Count - 1].Item1, highLanding, "Flight");
        }

        // TopRunoff runs level at top rail height from where the flight-2 rail reaches it out to
        // extTop; the optional End point adds the top downturn below that.
        pts.Add((Shift(Along(returnStart, dir1, subLandB), awayFar, inset), farLanding, "TopRunoff"));
        V2 runoffTopPoint = Shift(Along(returnStart, dir1, extTop), awayFar, inset);
        pts.Add((runoffTopPoint, farLanding, "TopDownturn"));
        if (dropApplied > 1.0)
        {
            pts.Add((runoffTopPoint, farLanding - dropApplied, "End"));
        }

        // A pair within 1 mm both in plan and in height makes no segment, and segments under 1 mm
        // LengthMm are filtered out at the end.
        List<HandrailSegment> built = new();
        for (int s = 0; s < pts.Count - 1; s++)
        {
            V2 a = pts[s].Item1;
            V2 b = pts[s + 1].Item1;
            if ((b - a).Len < 1.0 && Math.Abs(pts[s].Item2 - pts[s + 1].Item2) < 1.0)
            {
                continue;
            }

            built.Add(new HandrailSegment
            {
                Kind = pts[s].Item3 == "End" ? "TopDownturn" : pts[s].Item3,
                IsLeft = isLeft,
                StartX = a.X,
                StartY = a.Y,
                StartZ = pts[s].Item2,
                EndX = b.X,
                EndY = b.Y,
                EndZ = pts[s + 1].Item2,
            });
        }

        return built.Where(s => s.LengthMm >= 1.0).ToList();
    }

    /// <summary>
    /// Removes posts that overlap an already kept post on the same side, counting them in removed.
    /// End-terminal posts are visited first, so they survive over intermediate ones. Posts clash
    /// when their centres are closer than the larger SHS size less 0.5 mm, using 50 when both sizes
    /// are under 1; e.g. two 50 mm posts 40 mm apart clash because 40 &lt; 49.5.
    /// </summary>
    private static List<HandrailPostSpec> DropPostsInTheSameSpot(IReadOnlyList<HandrailPostSpec> posts, out int removed)
    {
        removed = 0;
        List<HandrailPostSpec> kept = new();
        foreach (HandrailPostSpec p in posts.OrderByDescending(p => p.IsEndTerminal))
        {
            bool clash = kept.Any(k =>
            {
                if (k.IsLeft != p.IsLeft)
                {
                    return false;
                }

                double dx = k.CenterX - p.CenterX;
                double dy = k.CenterY - p.CenterY;
                double size = Math.Max(k.ShsSizeMm, p.ShsSizeMm);
                if (size < 1.0)
                {
                    size = 50;
                }

                return dx * dx + dy * dy < (size - 0.5) * (size - 0.5);
            });
            if (clash)
            {
                removed++;
            }
            else
            {
                kept.Add(p);
            }
        }

        return kept;
    }

    /// <summary>
    /// Places posts along one side's rail segments. Each post stands outward of its segment with a
    /// fin plate whose top sits finBelow under the stringer top, 24 mm more on flight rakes, and
    /// whose bottom must stay 15 mm above ground level. Runoff, downturn and return segments get
    /// none; on the rest posts are spaced evenly at no more than maxCentres over the stretch where
    /// the fin fits.
    /// </summary>
    private static List<HandrailPostSpec> PostsOn(
        List<HandrailSegment> side,
        NosingLayout world,
        LShapeLanding landing,
        bool isLeft,
        V2 centroid,
        double inset,
        double thickness,
        double hPitch,
        double shs,
        double wall,
        double finOut,
        double finH,
        double finT,
        double maxCentres,
        double finBelow,
        bool wellSide)
    {
        List<HandrailPostSpec> posts = new();
        double rakeDrop = 24;
        double minBottom = world.InsertionZ + 15;
        double headClearance = 150;

        // Stringer top below the rail by segment kind: the intermediate landing, top landing or
        // ground level for level runs, otherwise the rail height less hPitch.
        double StringerTop(HandrailSegment s, double railZ)
        {
            switch (s.Kind)
            {
                case "Landing":
                    return landing.Z;
                case "TopRunoff":
                    return world.TopLandingLeft!.Z;
                case "BottomRunoff":
                    return world.InsertionZ;
                default:
                    return railZ - hPitch;
            }
        }

        for (int index = 0; index < side.Count; index++)
        {
            HandrailSegment seg = side[index];

            // Clears(t) tests the point at fraction t of the segment: the fin bottom must not be
            // below minBottom and the rail must be more than 50 mm above it.
            bool Clears(double t)
            {
                double railZ = seg.StartZ + (seg.EndZ - seg.StartZ) * t;
                double finBottom = StringerTop(seg, railZ) - finBelow - (seg.Kind == "Flight" ? rakeDrop : 0) - finH;
                return finBottom >= minBottom - 1e-6 && railZ > finBottom + 50;
            }

            string kind = seg.Kind;
            if (kind == "BottomDownturn" || kind == "TopDownturn" || kind == "BottomReturn"
                || kind == "TopReturn" || kind == "BottomRunoff" || kind == "TopRunoff")
            {
                continue;
            }

            V2 start = new V2(seg.StartX, seg.StartY);
            V2 end = new V2(seg.EndX, seg.EndY);
            double length = (end - start).Len;
            // Level pieces under 40 mm in plan cannot take a post; a segment with no plan length
            // takes ArrivalDir as its direction.
            if (length < 40 && Math.Abs(seg.EndZ - seg.StartZ) < 1.0)
            {
                continue;
            }

            V2 dir = length > 1.0 ? (end - start).Unit() : new V2(landing.ArrivalDir.Item1, landing.ArrivalDir.Item2);
            if (!Clears(0) && !Clears(1))
            {
                continue;
            }

            // When an end fails Clears, 40 bisection steps narrow [from, to] to the clearing
            // stretch, leaving a bracket under 1e-12 of the segment; this relies on a single
            // change between clearing and failing along the segment.
            double from = 0;
            double to = 1;
            if (!Clears(0))
            {
                double lo = 0;
                double hi = 1;
                for (int it = 0; it < 40; it++)
                {
                    double mid = (lo + hi) * 0.5;
                    if (Clears(mid))
                    {
                        hi = mid;
                    }
                    else
                    {
                        lo = mid;
                    }
                }

                from = hi;
            }

            if (!Clears(1))
            {
                double lo = from;
                double hi = 1;
                for (int it = 0; it < 40; it++)
                {
                    double mid = (lo + hi) * 0.5;
                    if (Clears(mid))
                    {
                        lo = mid;
                    }
                    else
                    {
                        hi = mid;
                    }
                }

                to = lo;
            }

            // On a flight rake the span may be stretched to the head-clearance distance from
            // FlightSpanToHeadMm, capped at usable + 150 + two goings + 80. Posts falling past
            // usable are skipped, so the stretch widens the spacing without adding posts beyond
            // the clearing stretch.
            double usable = length * (to - from);
            double span = usable;
            if (seg.Kind == "Flight")
            {
                V2 headStart = start + (end - start) * from;
                double toHead = HandrailPostCalculator.FlightSpanToHeadMm(
                    headStart.X, headStart.Y, dir.X, dir.Y, world.LeftNosings, world.RightNosings, headClearance, world.GoingMm);
                double cap = usable + headClearance + world.GoingMm * 2.0 + 80;
                if (toHead > span)
                {
                    span = Math.Min(toHead, cap);
                }
            }

            if (usable < 40)
            {
                continue;
            }

            // E.g. a 3000 mm span at 1400 mm centres gives ceil(2.14) = 3 bays of 1000 mm and
            // posts at 0, 1000, 2000 and 3000. Any post more than 1 mm past usable is skipped, and
            // the last one kept is marked as an end terminal.
            int count = Math.Max(1, (int)Math.Ceiling(span / maxCentres));
            double pitch = span / count;
            for (int k = 0; k <= count; k++)
            {
                double along = pitch * k;
                if (along > usable + 1.0)
                {
                    continue;
                }

                double t = length < 1.0 ? from : Math.Clamp(from + along / length, 0, 1);
                V2 outward = OutFromFlight(start, end, world);
                V2 onRail = start + (end - start) * t;
                double railZ = seg.StartZ + (seg.EndZ - seg.StartZ) * t;
                double stringerTop = StringerTop(seg, railZ);
                double finTop = stringerTop - finBelow - (seg.Kind == "Flight" ? rakeDrop : 0);
                double postBottom = finTop - finH;
                // Well-side posts sit max(shs/2, inset - shs/2) from the rail line; others sit
                // inset + stringer thickness + shs/2 out, 0 + 10 + 25 = 35 mm with the defaults.
                // The plane origin is half a post plus half a fin back along the run, and the fin
                // faces the other way on the well side.
                double offset = wellSide ? Math.Max(shs * 0.5, inset - shs * 0.5) : inset + thickness + shs * 0.5;
                V2 centre = onRail + outward * offset;
                V2 planeOrigin = centre - dir * (shs * 0.5 + finT * 0.5);
                bool finToLeft = wellSide ? !isLeft : isLeft;
                posts.Add(new HandrailPostSpec
                {
                    IsLeft = isLeft,
                    CenterX = centre.X,
                    CenterY = centre.Y,
                    IsEndTerminal = k == 0 || k == count || along + pitch > usable + 1.0,
                    PostBottomZ = postBottom,
                    PostTopZ = railZ,
                    ShsSizeMm = shs,
                    ShsWallMm = wall,
                    FinPlateThicknessMm = finT,
                    FinPlateMidX = 0,
                    StringerOuterFaceY = 0,
                    StringerTopZ = stringerTop,
                    FinPlateTopZ = finTop,
                    FinPlateYz = HandrailPostCalculator.BuildFinOutlineYz(0, finToLeft, finTop, finOut, finH),
                    BoltHolesYz = HandrailPostCalculator.BuildBoltHolesYz(
                        HandrailPostCalculator.BuildFinOutlineYz(0, finToLeft, finTop, finOut, finH), finTop, 35, 80, 35),
                    HasPlanFrame = true,
                    RunDirX = dir.X,
                    RunDirY = dir.Y,
                    PlaneOriginX = planeOrigin.X,
                    PlaneOriginY = planeOrigin.Y,
                });
            }
        }

        return posts;
    }

    /// <summary>
    /// Builds flight 2's two stringer plates directly in plan. Each profile lies in a local frame
    /// starting at that side's first flight-2 nosing along its direction: a rake start at the
    /// landing, the flight-2 nosings, the meeting with the top landing level and a level stub
    /// beyond, finished with a stepped top. Returns nothing when flight 2 has no run or there is no
    /// top landing.
    /// </summary>
    private static List<StringerPlateSpec> Flight2Stringers(
        NosingLayout world,
        LShapeLanding landing,
        double thicknessMm,
        double depthMm,
        double noseUp,
        double topStubMm,
        double notchVert,
        double notchJog,
        double flange)
    {
        List<StringerPlateSpec> plates = new();
        // Unlike Chain, run counts here may be 0; run0 is also the index of flight 2's first
        // nosing.
        int run0 = Math.Max(0, world.RisersPerFlight[0] - 1);
        int run1 = world.RisersPerFlight.Count > 1 ? Math.Max(0, world.RisersPerFlight[1] - 1) : 0;
        if (run1 < 1 || world.TopLandingLeft == null)
        {
            return plates;
        }

        foreach (bool isLeft in new[] { true, false })
        {
            IReadOnlyList<NosingPoint> nosings = StairLookingUp.Nosings(world, isLeft);
            if (run0 >= nosings.Count)
            {
                continue;
            }

            NosingPoint first = nosings[run0];
            V2 dir = new V2(first.DirX, first.DirY).Unit();

            double Local(double x, double y)
            {
                return (x - first.X) * dir.X + (y - first.Y) * dir.Y;
            }

            // The rake comes from the first two flight-2 nosings; with only one, a second is
            // assumed one going ahead and one rise up.
            NosingPoint next;
            if (run1 < 2 || run0 + 1 >= nosings.Count)
            {
                next = new NosingPoint
                {
                    X = first.X + dir.X * world.GoingMm,
                    Y = first.Y + dir.Y * world.GoingMm,
                    Z = first.Z + world.ActualRiseMm,
                };
            }
            else
            {
                next = nosings[run0 + 1];
            }

            // If the rake meets the landing level more than 1 mm behind the first nosing, the
            // plate starts there but no further back than max(thickness, 10); e.g. a hit at -120
            // with a 10 mm plate gives along -10 and a z one twelfth of the way from the nosing to
            // the landing.
            List<(double, double)> path = new();
            (double, double) landingHit = StringerPlateCalculator.IntersectRakeWithHorizontal(
                new NosingPoint { X = 0, Z = first.Z },
                new NosingPoint { X = Local(next.X, next.Y), Z = next.Z },
                landing.Z);
            if (landingHit.Item1 < -1.0)
            {
                double limit = -Math.Max(thicknessMm, 10);
                double along = Math.Max(landingHit.Item1, limit);
                double z = first.Z + (landing.Z - first.Z) * (along / landingHit.Item1);
                path.Add((along, z));
            }

            int last = Math.Min(nosings.Count - 1, run0 + run1 - 1);
            for (int i = run0; i <= last; i++)
            {
                path.Add((Local(nosings[i].X, nosings[i].Y), nosings[i].Z));
            }

            // On the left side the top landing's inner edge lies one stair width along the
            // landing's width vector.
            NosingPoint topLanding = world.TopLandingLeft;
            (double X, double Y) topWidth = StairPlanMath.WidthVec(topLanding.DirX, topLanding.DirY);
            double topInnerX = topLanding.X + (isLeft ? topWidth.X * world.StairWidthMm : 0);
            double topInnerY = topLanding.Y + (isLeft ? topWidth.Y * world.StairWidthMm : 0);
            (double, double) topHit = StringerPlateCalculator.IntersectRakeWithHorizontal(
                new NosingPoint { X = 0, Z = first.Z },
                new NosingPoint { X = Local(next.X, next.Y), Z = next.Z },
                topLanding.Z);
            // The stub runs topStubMm past whichever is further along: the top landing's inner
            // edge or the rake's meeting with the top landing level.
            double stubEnd = Math.Max(Local(topInnerX, topInnerY), topHit.Item1) + topStubMm;
            path.Add((topHit.Item1, topLanding.Z));
            path.Add((stubEnd, topLanding.Z));
            if (path.Count >= 2)
            {
                // The top of the outline is stepped at the stub end, and the plate origin is
                // placed at the outline's first point along the run.
                IReadOnlyList<StringerOutlinePoint> outline = StringerPlateCalculator.BuildOutlineFromNosePath(path, depthMm, noseUp);
                outline = StringerPlateCalculator.ApplyTopSteppedTermination(
                    outline, stubEnd, topLanding.Z, depthMm, noseUp, notchVert, notchJog, flange);
                double x0 = outline[0].X;
                plates.Add(new StringerPlateSpec
                {
                    FlightIndex = 1,
                    IsLeft = isLeft,
                    OmitLandingBolts = true,
                    HasPlanFrame = true,
                    RunDirX = dir.X,
                    RunDirY = dir.Y,
                    PlaneOriginX = first.X + dir.X * x0,
                    PlaneOriginY = first.Y + dir.Y * x0,
                    ThicknessMm = thicknessMm,
                    DepthMm = depthMm,
                    OutlineXz = outline,
                });
            }
        }

        return plates;
    }

    /// <summary>
    /// Builds a level plate length long along run from origin, top at z + noseUp and depth deep; a
    /// near-zero run defaults to +X and length is at least 1 mm. With notch and tongue widths over
    /// 1 mm and room enough, the top drops by the notch, always leaving 40 mm of depth, except over
    /// a tongue clamped inside the plate.
    /// </summary>
    private static StringerPlateSpec Flat(
        V2 origin,
        V2 run,
        double length,
        double z,
        bool isLeft,
        double thickness,
        double depth,
        double noseUp,
        double? boltAlongMin = null,
        double? boltAlongMax = null,
        bool omitBolts = false,
        double notchDepthMm = 0,
        double tongueStartMm = 0,
        double tongueWidthMm = 0)
    {
        V2 dir = run.Len < 1e-6 ? new V2(1, 0) : run.Unit();
        double top = z + noseUp;
        double bottom = top - depth;
        double len = Math.Max(1, length);
        StringerOutlinePoint[] outline;
        // For the close cross plate with a 1000 mm stair width and default sizes, the plate is
        // 2070 long and the tongue covers 1000 to 1070 at 220 deep while the rest of the plate is
        // 200 deep.
        if (notchDepthMm > 1.0 && tongueWidthMm > 1.0 && len > tongueWidthMm + 2.0)
        {
            double notch = Math.Min(notchDepthMm, depth - 40);
            double notchedTop = top - notch;
            double tongueStart = Math.Clamp(tongueStartMm, 1, len - 2);
            double tongueEnd = Math.Clamp(tongueStart + tongueWidthMm, tongueStart + 1, len - 1);
            outline = new[]
            {
                new StringerOutlinePoint(0, notchedTop),
                new StringerOutlinePoint(tongueStart, notchedTop),
                new StringerOutlinePoint(tongueStart, top),
                new StringerOutlinePoint(tongueEnd, top),
                new StringerOutlinePoint(tongueEnd, notchedTop),
                new StringerOutlinePoint(len, notchedTop),
                new StringerOutlinePoint(len, bottom),
                new StringerOutlinePoint(0, bottom),
            };
        }
        else
        {
            outline = new[]
            {
                new StringerOutlinePoint(0, top),
                new StringerOutlinePoint(len, top),
                new StringerOutlinePoint(len, bottom),
                new StringerOutlinePoint(0, bottom),
            };
        }

        return new StringerPlateSpec
        {
            FlightIndex = -1,
            IsLeft = isLeft,
            OmitLandingBolts = omitBolts,
            HasPlanFrame = true,
            RunDirX = dir.X,
            RunDirY = dir.Y,
            PlaneOriginX = origin.X,
            PlaneOriginY = origin.Y,
            ThicknessMm = thickness,
            DepthMm = depth,
            BoltAlongMin = boltAlongMin,
            BoltAlongMax = boltAlongMax,
            OutlineXz = outline,
        };
    }

    /// <summary>
    /// Places one column per leg tuple of corner, side and far-end flag. The end plate hangs from
    /// the stringer bottom, its centre half its width from the corner along ArrivalDir, forward for
    /// entry legs and back for far legs, and the column stands inboard of the corner line at epT +
    /// shs/2, e.g. 10 + 40 = 50 mm.
    /// </summary>
    private static List<LandingSupportColumnSpec> Columns(
        NosingLayout world,
        LShapeLanding landing,
        (V2, bool, bool)[] legs,
        double thickness,
        double depth,
        double noseUp,
        double shs,
        double wall,
        double bpSize,
        double bpThick,
        double epW,
        double epH,
        double epT)
    {
        double noseDown = StringerPlateCalculator.NoseOffsetDownMm(depth, noseUp);
        double stringerBottom = landing.Z - noseDown;
        double columnBottom = world.InsertionZ + bpThick;
        double plateBottom = stringerBottom;
        V2 arrival = new V2(landing.ArrivalDir.Item1, landing.ArrivalDir.Item2).Unit();
        List<LandingSupportColumnSpec> columns = new();
        foreach ((V2 corner, bool isLeft, bool atFar) in legs)
        {
            // Corners are converted to an along-run coordinate in the InsertionX measure so the
            // end plate outline is built in a local X-Z frame; its points are mapped back to plan
            // by their difference from cornerX.
            double along = (corner.X - world.InsertionX) * arrival.X + (corner.Y - world.InsertionY) * arrival.Y;
            double cornerX = world.InsertionX + along;
            double plateMid = cornerX + (atFar ? -1 : 1) * (epW * 0.5);
            IReadOnlyList<ColumnPlatePointXz> endPlate = LandingSupportColumnCalculator.BuildEndPlateOutline(plateMid, plateBottom, epW, epH);
            double plateStart = endPlate[0].X;
            V2 plateMidPoint = corner + arrival * (plateMid - cornerX);
            V2 plateStartPoint = plateMidPoint + arrival * (plateStart - plateMid);
            V2 inboard = new V2(-arrival.Y, arrival.X) * StairLookingUp.InboardSign(isLeft);
            V2 centre = plateMidPoint + inboard * (epT + shs * 0.5);
            V2 plateOrigin = plateStartPoint + inboard * (epT * 0.5);
            V2 basePlateCentre = centre;
            // overhang is where the base plate's outer edge falls relative to the corner line, 10
            // + 40 - 100 = -50 with the defaults, i.e. 50 mm outside. Anything further out than
            // one stringer thickness is pulled inboard, here by 40 mm, leaving the edge 10 mm
            // outside.
            double overhang = epT + shs * 0.5 - bpSize * 0.5;
            if (overhang < -thickness)
            {
                basePlateCentre += inboard * (-thickness - overhang);
            }

            columns.Add(new LandingSupportColumnSpec
            {
                LandingIndex = 0,
                IsLeft = isLeft,
                CenterX = centre.X,
                CenterY = centre.Y,
                ColumnBottomZ = columnBottom,
                ColumnTopZ = plateBottom + epH,
                ShsSizeMm = shs,
                ShsWallMm = wall,
                BasePlateXy = LandingSupportColumnCalculator.BuildBasePlateOutline(basePlateCentre.X, basePlateCentre.Y, bpSize),
                BasePlateThicknessMm = bpThick,
                FflZ = world.InsertionZ,
                EndPlateXz = endPlate,
                EndPlateMidY = 0,
                EndPlateThicknessMm = epT,
                StringerContactFaceY = 0,
                HasPlanFrame = true,
                RunDirX = arrival.X,
                RunDirY = arrival.Y,
                EndPlateOriginX = plateOrigin.X,
                EndPlateOriginY = plateOrigin.Y,
                EndPlateAlong0 = plateStart,
            });
        }

        return columns;
    }

    /// <summary>
    /// Joins consecutive posts on each rail with a knee rail. A post whose stringer top is within 2
    /// mm of the landing level takes the landing knee height less the tube radius; any other takes
    /// its stringer top plus the pitch offset from TopHandrailCalculator. Pieces under 20 mm are
    /// dropped and each is cut at both posts.
    /// </summary>
    private static List<KneeRailPiece> Knees(
        List<HandrailPostSpec> posts,
        LShapeLanding landing,
        NosingLayout world,
        double kneePitch,
        double kneeLandHeight,
        double kneeOd,
        double shs)
    {
        double kneeRadius = kneeOd * 0.5;
        double pitchAbove = TopHandrailCalculator.PitchCentrelineBelowTopMm(kneePitch, kneeOd, world.GoingMm, world.ActualRiseMm);
        double landAbove = kneeLandHeight - kneeRadius;
        List<KneeRailPiece> pieces = new();
        foreach (List<HandrailPostSpec> rail in HandrailPostCalculator.GroupByRail(posts))
        {
            List<HandrailPostSpec> ordered = HandrailPostCalculator.OrderAlongRail(rail);
            for (int i = 0; i < ordered.Count - 1; i++)
            {
                HandrailPostSpec a = ordered[i];
                HandrailPostSpec b = ordered[i + 1];
                double startZ = Math.Abs(a.StringerTopZ - landing.Z) < 2.0 ? landing.Z + landAbove : a.StringerTopZ + pitchAbove;
                double endZ = Math.Abs(b.StringerTopZ - landing.Z) < 2.0 ? landing.Z + landAbove : b.StringerTopZ + pitchAbove;
                HandrailSegment segment = new HandrailSegment
                {
                    Kind = "Knee",
                    IsLeft = a.IsLeft,
                    StartX = a.CenterX,
                    StartY = a.CenterY,
                    StartZ = startZ,
                    EndX = b.CenterX,
                    EndY = b.CenterY,
                    EndZ = endZ,
                };
                if (segment.LengthMm < 20)
                {
                    continue;
                }

                pieces.Add(new KneeRailPiece
                {
                    Segment = segment,
                    CutStartAtPost = true,
                    CutEndAtPost = true,
                    ShsSizeMm = shs,
                });
            }
        }

        return pieces;
    }

    /// <summary>
    /// Unit direction from one nosing to another, or +Y when they are under 1 mm apart.
    /// </summary>
    private static V2 TowardFlight(NosingPoint mine, NosingPoint other)
    {
        V2 delta = new V2(other.X - mine.X, other.Y - mine.Y);
        return delta.Len < 1.0 ? new V2(0, 1) : delta.Unit();
    }

    private static V2 Along(NosingPoint a, V2 dir, double s)
    {
        return new V2(a.X + dir.X * s, a.Y + dir.Y * s);
    }

    private static V2 Shift(V2 p, V2 inn, double inset)
    {
        return p + inn * inset;
    }

    /// <summary>
    /// Rise per millimetre of plan run along dir between two nosings, e.g. 175 over 250 gives 0.7;
    /// a run under 1 mm yields 0, which Meet treats as level.
    /// </summary>
    private static double AlongSlope(NosingPoint a, NosingPoint b, V2 dir)
    {
        double run = (b.X - a.X) * dir.X + (b.Y - a.Y) * dir.Y;
        if (Math.Abs(run) < 1.0)
        {
            return 0;
        }

        return (b.Z - a.Z) / run;
    }

    /// <summary>
    /// Solves a.Z + hPitch + slope × s = zHoriz for s; a level line returns 0.
    /// </summary>
    private static double Meet(NosingPoint a, double slope, double zHoriz, double hPitch)
    {
        if (Math.Abs(slope) < 1e-9)
        {
            return 0;
        }

        return (zHoriz - a.Z - hPitch) / slope;
    }

    /// <summary>
    /// Unit normal to the segment pointing away from the centre of whichever flight centreline,
    /// flight 1 or flight 2, is nearer to the segment midpoint. Flight 2's centreline is taken at
    /// the turn index, clamped to the shorter nosing list, and both directions come from the left
    /// nosings.
    /// </summary>
    private static V2 OutFromFlight(V2 a, V2 b, NosingLayout world)
    {
        V2 mid = (a + b) * 0.5;
        int turn = Math.Min(
            Math.Max(1, world.RisersPerFlight[0] - 1),
            Math.Min(world.LeftNosings.Count, world.RightNosings.Count) - 1);
        V2 centre0 = CentreAt(world, 0);
        V2 centre1 = CentreAt(world, turn);
        V2 dir0 = new V2(world.LeftNosings[0].DirX, world.LeftNosings[0].DirY);
        V2 dir1 = new V2(world.LeftNosings[turn].DirX, world.LeftNosings[turn].DirY);
        double off0 = Math.Abs((mid.X - centre0.X) * dir0.Y - (mid.Y - centre0.Y) * dir0.X);
        double off1 = Math.Abs((mid.X - centre1.X) * dir1.Y - (mid.Y - centre1.Y) * dir1.X);
        return Away(a, b, off0 <= off1 ? centre0 : centre1);
    }

    /// <summary>
    /// Midpoint between the left and right nosings at one index.
    /// </summary>
    private static V2 CentreAt(NosingLayout world, int index)
    {
        return new V2(
            (world.LeftNosings[index].X + world.RightNosings[index].X) * 0.5,
            (world.LeftNosings[index].Y + world.RightNosings[index].Y) * 0.5);
    }

    /// <summary>
    /// Offsets a polyline by inset toward centroid. Interior points where the path turns by about
    /// 11.5 degrees or more (|cos| ≤ 0.98) are mitred by intersecting the two offset edges;
    /// straight points, ends and failed intersections use one edge normal, and points with no
    /// neighbour 1 mm away stay put.
    /// </summary>
    private static List<V2> OffsetInboard(List<V2> pts, V2 centroid, double inset)
    {
        List<V2> result = new(pts.Count);
        for (int i = 0; i < pts.Count; i++)
        {
            V2 p = pts[i];
            int prev = Neighbour(pts, i, -1);
            int next = Neighbour(pts, i, 1);
            if (prev < 0 && next < 0)
            {
                result.Add(p);
                continue;
            }

            V2 normal = next >= 0 ? Inboard(p, pts[next], centroid) : Inboard(pts[prev], p, centroid);
            if (prev >= 0 && next >= 0)
            {
                V2 dirIn = (p - pts[prev]).Unit();
                V2 dirOut = (pts[next] - p).Unit();
                V2 normalIn = Inboard(pts[prev], p, centroid);
                V2 normalOut = Inboard(p, pts[next], centroid);
                if (Math.Abs(dirIn.Dot(dirOut)) <= 0.98)
                {
                    V2 lineIn = pts[prev] + normalIn * inset;
                    V2 lineOut = p + normalOut * inset;
                    if (LineHit(lineIn, dirIn, lineOut, dirOut, out V2 hit))
                    {
                        result.Add(hit);
                        continue;
                    }
                }

                normal = normalOut;
            }

            result.Add(p + normal * inset);
        }

        return result;
    }

    /// <summary>
    /// Index of the nearest point in direction dir that is at least 1 mm from pts[from], passing
    /// over duplicates; -1 if none.
    /// </summary>
    private static int Neighbour(IReadOnlyList<V2> pts, int from, int dir)
    {
        for (int i = from + dir; i >= 0 && i < pts.Count; i += dir)
        {
            if ((pts[i] - pts[from]).Len >= 1.0)
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// Left-hand unit normal of a to b, flipped if needed to face the centroid from the segment
    /// midpoint; +Y for a segment under 1 mm.
    /// </summary>
    private static V2 Inboard(V2 a, V2 b, V2 centroid)
    {
        V2 delta = b - a;
        if (delta.Len < 1.0)
        {
            return new V2(0, 1);
        }

        V2 unit = delta.Unit();
        V2 normal = new V2(-unit.Y, unit.X);
        V2 mid = new V2((a.X + b.X) * 0.5, (a.Y + b.Y) * 0.5);
        return normal.Dot(centroid - mid) >= 0 ? normal : new V2(-normal.X, -normal.Y);
    }

    /// <summary>
    /// Intersects the infinite lines p + t·dp and q + u·dq and returns p + t·dp. Parallel lines,
    /// cross product under 1e-9, return false with hit left at p; directions need not be unit
    /// length.
    /// </summary>
    private static bool LineHit(V2 p, V2 dp, V2 q, V2 dq, out V2 hit)
    {
        hit = p;
        double cross = dp.X * dq.Y - dp.Y * dq.X;
        if (Math.Abs(cross) < 1e-9)
        {
            return false;
        }

        double t = ((q.X - p.X) * dq.Y - (q.Y - p.Y) * dq.X) / cross;
        hit = p + dp * t;
        return true;
    }

    /// <summary>
    /// Unit normal of a to b pointing away from centroid; a centroid exactly on the segment's line
    /// gives the right-hand normal, and a segment under 1 mm gives +Y.
    /// </summary>
    private static V2 Away(V2 a, V2 b, V2 centroid)
    {
        V2 delta = b - a;
        if (delta.Len < 1.0)
        {
            return new V2(0, 1);
        }

        V2 normal = new V2(-delta.Y, delta.X).Unit();
        V2 mid = (a + b) * 0.5;
        return normal.Dot(centroid - mid) >= 0 ? new V2(-normal.X, -normal.Y) : normal;
    }

    /// <summary>
    /// Plan vector in millimetres; Unit returns +X for a near-zero vector instead of dividing by
    /// zero.
    /// </summary>
    private readonly record struct V2(double X, double Y)
    {
        public double Len => Math.Sqrt(X * X + Y * Y);

        public static V2 operator +(V2 a, V2 b) => new(a.X + b.X, a.Y + b.Y);

        public static V2 operator -(V2 a, V2 b) => new(a.X - b.X, a.Y - b.Y);

        public static V2 operator *(V2 a, double s) => new(a.X * s, a.Y * s);

        public double Dot(V2 o) => X * o.X + Y * o.Y;

        public V2 Unit()
        {
            double len = Len;
            return len < 1e-9 ? new V2(1, 0) : new V2(X / len, Y / len);
        }
    }
}
