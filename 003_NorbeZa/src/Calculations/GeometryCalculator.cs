/*
 * Computes stringer lines and tread nosing points from a StairInput and its derived StairGeometry,
 * in millimetres from an insertion point. BuildNosingLayout walks the flights in order. It carries
 * a plan origin, heading, height and developed walking distance (AlongMm) across landings, and
 * after each flight but the last it gets the new heading and origin from StairPlanMath.
 * ToDeveloped unrolls a turning layout into one strip along +X by placing each point at insertion
 * X plus its AlongMm, so the stair can be handled as if straight.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NorbeZa.Calculations;
using NorbeZa.Models;

namespace NorbeZa.Calculations;

public static class GeometryCalculator
{
    /// <summary>
    /// Returns two parallel stringer lines in a fixed frame: the run goes along +X, the right
    /// stringer is offset +Y by the stair width, and Z climbs the full floor-to-floor height. For
    /// example, insertion (0,0,0), run 3000, rise 2700 and width 900 give left
    /// (0,0,0)→(3000,0,2700) and right (0,900,0)→(3000,900,2700). Length and angle are copied from
    /// geometry rather than recomputed from these points.
    /// </summary>
    public static StringerGeometry BuildStraightStringers(
        double insertionX,
        double insertionY,
        double insertionZ,
        StairInput input,
        StairGeometry geometry)
    {
        ArgumentNullException.ThrowIfNull(input);
        ArgumentNullException.ThrowIfNull(geometry);

        var runMm = geometry.TotalHorizontalRunMm;
        var riseMm = input.FloorToFloorHeightMm;
        var stairWidthMm = input.StairWidthMm;

        return new StringerGeometry
        {
            LeftStartX = insertionX,
            LeftStartY = insertionY,
            LeftStartZ = insertionZ,
            LeftEndX = insertionX + runMm,
            LeftEndY = insertionY,
            LeftEndZ = insertionZ + riseMm,
            RightStartX = insertionX,
            RightStartY = insertionY + stairWidthMm,
            RightStartZ = insertionZ,
            RightEndX = insertionX + runMm,
            RightEndY = insertionY + stairWidthMm,
            RightEndZ = insertionZ + riseMm,
            LengthMm = geometry.SlopingStringerLengthMm,
            AngleDegrees = geometry.StairAngleDegrees
        };
    }

    /// <summary>Nosing layout (straight or turning flights).</summary>
    public static NosingLayout BuildStraightNosingLayout(
        double insertionX,
        double insertionY,
        double insertionZ,
        StairInput input,
        StairGeometry geometry,
        double nosingStripWidthMm,
        int? maxRisersPerFlight = null) =>
        BuildNosingLayout(insertionX, insertionY, insertionZ, input, geometry, nosingStripWidthMm, maxRisersPerFlight);

    /// <summary>
    /// Throws if geometry has no risers, or if the flight split plan fails validation; in that case
    /// all plan errors are joined into one message.
    /// </summary>
    public static NosingLayout BuildNosingLayout(
        double insertionX,
        double insertionY,
        double insertionZ,
        StairInput input,
        StairGeometry geometry,
        double nosingStripWidthMm,
        int? maxRisersPerFlight = null)
    {
        ArgumentNullException.ThrowIfNull(input);
        ArgumentNullException.ThrowIfNull(geometry);

        // Going is the preferred input value, while rise is the computed actual riser height.
        var goingMm = input.PreferredGoingMm;
        var riseMm = geometry.ActualRiserHeightMm;
        var stairWidthMm = input.StairWidthMm;
        var runKind = input.RunKind;
        var turnHand = input.TurnHand;
        var totalRisers = geometry.NumberOfRisers;

        if (totalRisers < 1)
            throw new ArgumentException("Number of risers must be >= 1.", nameof(geometry));

        var plan = FlightSplitCalculator.Resolve(input, totalRisers, maxRisersPerFlight);
        var planErrors = FlightSplitCalculator.Validate(plan);
        if (planErrors.Count > 0)
            throw new InvalidOperationException(string.Join(" ", planErrors));

        // A flight with n risers has n−1 treads because its last riser steps onto the next landing
        // or the top floor; there is one landing fewer than there are flights.
        var risersPerFlight = plan.RisersPerFlight.ToList();
        var flightCount = risersPerFlight.Count;
        var landingLengthMm = input.LandingLengthMm;
        var splitLandings = Math.Max(0, flightCount - 1);

        var leftNosings = new List<NosingPoint>();
        var rightNosings = new List<NosingPoint>();
        var intermediateStarts = new List<NosingPoint>();
        var intermediateEnds = new List<NosingPoint>();
        var planSegments = new List<StairPlanSegment>();

        // Walk state: flightX/flightY is the left-edge plan origin of the current flight,
        // lookX/lookY its heading, alongMm the developed distance so far, and currentZ the height
        // the flight starts from.
        var flightX = insertionX;
        var flightY = insertionY;
        var (lookX, lookY) = StairLookingUp.ResolveRunDir(input);
        var alongMm = 0d;
        var currentZ = insertionZ;
        var globalIndex = 1;
        NosingPoint? topLandingLeft;

        for (var flight = 0; flight < flightCount; flight++)
        {
            var risersInFlight = risersPerFlight[flight];
            var treadsInFlight = risersInFlight - 1;
            var flightRunMm = treadsInFlight * goingMm;
            var (wx, wy) = StairPlanMath.WidthVec(lookX, lookY);

            planSegments.Add(new StairPlanSegment(
                alongMm,
                alongMm + flightRunMm,
                flightX, flightY, lookX, lookY));

            // Tread k of a flight sits (k−1) goings along the heading and k risers up. With going
            // 250 and rise 175, tread 1 is at offset 0, Z+175 and tread 3 at offset 500, Z+525.
            // globalIndex is never reset, so indices run 1..N over the whole stair and left and
            // right points share an index.
            for (var step = 1; step <= treadsInFlight; step++)
            {
                var runOffset = (step - 1) * goingMm;
                var leftX = flightX + lookX * runOffset;
                var leftY = flightY + lookY * runOffset;
                var z = currentZ + step * riseMm;
                var along = alongMm + runOffset;
                leftNosings.Add(new NosingPoint
                {
                    Index = globalIndex, X = leftX, Y = leftY, Z = z,
                    DirX = lookX, DirY = lookY, AlongMm = along
                });
                rightNosings.Add(new NosingPoint
                {
                    Index = globalIndex, X = leftX + wx * stairWidthMm, Y = leftY + wy * stairWidthMm, Z = z,
                    DirX = lookX, DirY = lookY, AlongMm = along
                });
                globalIndex++;
            }

            alongMm += flightRunMm;
            flightX += lookX * flightRunMm;
            flightY += lookY * flightRunMm;

            // A landing's height is the flight's start height plus all its risers, so 7 risers of
            // 175 from Z 0 give 1225. Its start and end points are recorded on the left edge along
            // the heading before the turn, and AlongMm grows by the landing length.
            if (flight < flightCount - 1)
            {
                var landingZ = currentZ + risersInFlight * riseMm;
                planSegments.Add(new StairPlanSegment(
                    alongMm,
                    alongMm + landingLengthMm,
                    flightX, flightY, lookX, lookY));
                intermediateStarts.Add(new NosingPoint
                {
                    Index = -1, X = flightX, Y = flightY, Z = landingZ,
                    DirX = lookX, DirY = lookY, AlongMm = alongMm
                });
                var landingEndX = flightX + lookX * landingLengthMm;
                var landingEndY = flightY + lookY * landingLengthMm;
                intermediateEnds.Add(new NosingPoint
                {
                    Index = -1, X = landingEndX, Y = landingEndY, Z = landingZ,
                    DirX = lookX, DirY = lookY, AlongMm = alongMm + landingLengthMm
                });
                alongMm += landingLengthMm;

                // The old heading is saved because TurnAfterLanding updates lookX/lookY by
                // reference, and NextFlightOrigin needs both the previous and the new heading.
                var previousX = lookX;
                var previousY = lookY;
                currentZ = landingZ;
                StairPlanMath.TurnAfterLanding(runKind, turnHand, flight, splitLandings, ref lookX, ref lookY);
                var (origX, origY) = StairPlanMath.NextFlightOrigin(
                    runKind, flightX, flightY, previousX, previousY, landingLengthMm,
                    stairWidthMm, lookX, lookY, splitLandings, turnHand);
                flightX = origX;
                flightY = origY;
            }
        }

        // The top reference takes its height from the input floor-to-floor height rather than from
        // summed risers. Its plan position is the origin as advanced past the last flight, and its
        // index follows the last tread.
        var topZ = insertionZ + input.FloorToFloorHeightMm;
        topLandingLeft = new NosingPoint
        {
            Index = leftNosings.Count + 1, X = flightX, Y = flightY, Z = topZ,
            DirX = lookX, DirY = lookY, AlongMm = alongMm, IsTopLandingReference = true
        };

        // LandingSpanMm is non-zero only for a U-shape with at most one intermediate landing:
        // twice the width plus 50, negative for a right turn. Width 900 gives −1850 for a right
        // turn and +1850 otherwise.
        return new NosingLayout
        {
            RunKind = runKind,
            TurnHand = turnHand,
            InsertionX = insertionX,
            InsertionY = insertionY,
            InsertionZ = insertionZ,
            PlanSegments = planSegments,
            GoingMm = goingMm,
            ActualRiseMm = riseMm,
            StairWidthMm = stairWidthMm,
            NosingStripWidthMm = nosingStripWidthMm,
            FlightCount = flightCount,
            RisersPerFlight = risersPerFlight,
            LandingLengthMm = landingLengthMm,
            TreadNosingCount = leftNosings.Count,
            LeftNosings = leftNosings,
            RightNosings = rightNosings,
            IntermediateLandingStartsLeft = intermediateStarts,
            IntermediateLandingEndsLeft = intermediateEnds,
            TopLandingLeft = topLandingLeft,
            LandingSpanMm = runKind == StairRunKind.UShape && splitLandings <= 1
                ? (turnHand == StairTurnHand.Right ? -1.0 : 1.0) * (2.0 * stairWidthMm + 50)
                : 0
        };
    }

    /// <summary>Developed +X plan strip; world = insertion + developed.</summary>
    public static NosingLayout ToDeveloped(NosingLayout world)
    {
        // A straight layout needing no remapping is returned as the same instance. Otherwise a
        // Straight-kind copy is built with every point on two lines along +X; LandingSpanMm is not
        // set on the copy.
        ArgumentNullException.ThrowIfNull(world);
        if (world.RunKind == StairRunKind.Straight && !StairPlanMapper.NeedsMap(world))
            return world;

        return new NosingLayout
        {
            RunKind = StairRunKind.Straight,
            TurnHand = world.TurnHand,
            InsertionX = world.InsertionX,
            InsertionY = world.InsertionY,
            InsertionZ = world.InsertionZ,
            PlanSegments = DevelopedPlusXSegments(world),
            GoingMm = world.GoingMm,
            ActualRiseMm = world.ActualRiseMm,
            StairWidthMm = world.StairWidthMm,
            NosingStripWidthMm = world.NosingStripWidthMm,
            FlightCount = world.FlightCount,
            RisersPerFlight = world.RisersPerFlight,
            LandingLengthMm = world.LandingLengthMm,
            TreadNosingCount = world.TreadNosingCount,
            LeftNosings = world.LeftNosings.Select(p => ToDev(world, p, false)).ToList(),
            RightNosings = world.RightNosings.Select(p => ToDev(world, p, true)).ToList(),
            IntermediateLandingStartsLeft = world.IntermediateLandingStartsLeft.Select(p => ToDev(world, p, false)).ToList(),
            IntermediateLandingEndsLeft = world.IntermediateLandingEndsLeft.Select(p => ToDev(world, p, false)).ToList(),
            TopLandingLeft = world.TopLandingLeft is null ? null : ToDev(world, world.TopLandingLeft, false)
        };

        // Maps a point by walking distance alone: X is insertion X plus AlongMm, and Y is
        // insertion Y plus the stair width for right points. A landing end at AlongMm 1500 thus
        // lands at insertion X + 1500 wherever it lies in the world. Z, index and top flag are
        // kept, and direction becomes (1,0).
        static NosingPoint ToDev(NosingLayout world, NosingPoint p, bool right)
        {
            var y = world.InsertionY + (right ? world.StairWidthMm : 0);
            return new NosingPoint
            {
                Index = p.Index,
                X = world.InsertionX + p.AlongMm,
                Y = y,
                Z = p.Z,
                DirX = 1,
                DirY = 0,
                AlongMm = p.AlongMm,
                IsTopLandingReference = p.IsTopLandingReference
            };
        }
    }

    /// <summary>
    /// The one developed segment runs from 0 to the furthest AlongMm among the last tread, the top
    /// landing and the landing ends. It is floored at 1 mm so an empty layout still gets a non-zero
    /// segment.
    /// </summary>
    private static IReadOnlyList<StairPlanSegment> DevelopedPlusXSegments(NosingLayout world)
    {
        var lenMm = 0d;
        if (world.LeftNosings.Count > 0)
            lenMm = world.LeftNosings[^1].AlongMm;
        if (world.TopLandingLeft is not null)
            lenMm = Math.Max(lenMm, world.TopLandingLeft.AlongMm);
        foreach (var p in world.IntermediateLandingEndsLeft)
            lenMm = Math.Max(lenMm, p.AlongMm);
        return [new StairPlanSegment(0, Math.Max(lenMm, 1), world.InsertionX, world.InsertionY, 1, 0)];
    }
}
