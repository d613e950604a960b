/*
 * Turns stair part specs from developed coordinates into plan positions. In developed coordinates,
 * X minus the insertion X is the distance along the plan path and Y minus the insertion Y is the
 * offset across it. NeedsMap decides whether any mapping is needed at all. When it is not, or when
 * a list is empty, each public mapper returns its input list itself; otherwise it returns a new
 * list in the same order. Points go through DevelopedToWorld, and the run direction at a point
 * comes from StairPlanMath.DirectionAt with the same along offset. Plates with their own profiles
 * keep that profile and gain a plan frame (origin plus run direction), while point-like parts get
 * new XY values and every Z passes through. U-shaped landing ladders are rebuilt from the layout's
 * landing stations instead of being mapped.
 */
using NorbeZa.Models;

namespace NorbeZa.Calculations;

public static class StairPlanMapper
{
    /// <summary>
    /// A null layout never maps. L and U runs always map, before the segment list is looked at.
    /// Otherwise a run with no plan segments stays as it is, and any other run maps only when its
    /// first segment's direction differs from (1, 0) by more than 1e-6 in either component. For
    /// example, a direction of (0, 1) maps while (1, 0) passes through.
    /// </summary>
    public static bool NeedsMap(NosingLayout? world)
    {
        if (world == null)
        {
            return false;
        }

        if (world.RunKind == StairRunKind.LShape || world.RunKind == StairRunKind.UShape)
        {
            return true;
        }

        if (world.PlanSegments == null || world.PlanSegments.Count == 0)
        {
            return false;
        }

        var first = world.PlanSegments[0];
        return Math.Abs(first.DirX - 1.0) > 1e-6 || Math.Abs(first.DirY) > 1e-6;
    }

    /// <summary>
    /// Subtracts the insertion point to get the along offset s and the across offset t, then lets
    /// StairPlanMath.Map place that pair on the plan segments. For example, insertion (500, 200)
    /// and developed (1500, 350) give s = 1000 and t = 150. It does no null check of its own. Each
    /// caller in this class reaches it only after NeedsMap has returned true, which rules out a
    /// null layout.
    /// </summary>
    public static (double X, double Y) DevelopedToWorld(NosingLayout world, double developedX, double developedY)
    {
        var s = developedX - world.InsertionX;
        var t = developedY - world.InsertionY;
        return StairPlanMath.Map(world.PlanSegments, world.InsertionX, world.InsertionY, s, t);
    }

    /// <summary>
    /// Gives each stringer plate a plan frame instead of moving its outline points. The XZ profile
    /// is copied as it is, and the origin and run direction say where the plate's plane sits in
    /// plan.
    /// </summary>
    public static IReadOnlyList<StringerPlateSpec> AttachStringerFrames(
        IReadOnlyList<StringerPlateSpec> stringers,
        NosingLayout? world)
    {
        if (!NeedsMap(world) || stringers.Count == 0)
        {
            return stringers;
        }

        var outN = new List<StringerPlateSpec>(stringers.Count);
        foreach (var p in stringers)
        {
            // A plate without outline points has no along position to anchor a frame on, so it
            // passes through without a plan frame.
            if (p.OutlineXz.Count == 0)
            {
                outN.Add(p);
                continue;
            }

            // The origin sits at the outline's first point along the run, but the direction is
            // sampled at the middle of the outline's X extent. For example, an outline spanning X
            // 1000 to 3000 with insertion X 0 takes its direction at 2000 along, so a plate that
            // crosses a bend gets the direction of its middle.
            var alongFrame = p.OutlineXz[0].X;
            var centreX = 0.5 * (p.OutlineXz.Min(pt => pt.X) + p.OutlineXz.Max(pt => pt.X));
            // The across offset depends on the plate's side and the stair width and is measured
            // from the insertion Y. The origin therefore lies on that side's line in plan, not at
            // the plate's own InnerFaceY, which is copied unchanged.
            var across = StairLookingUp.AcrossMm(p.IsLeft, world.StairWidthMm);
            var midPlan = DevelopedToWorld(world, alongFrame, world.InsertionY + across);
            var dir = StairPlanMath.DirectionAt(world.PlanSegments, centreX - world.InsertionX);

            outN.Add(new StringerPlateSpec
            {
                FlightIndex = p.FlightIndex,
                IsLeft = p.IsLeft,
                InnerFaceY = p.InnerFaceY,
                HasPlanFrame = true,
                RunDirX = dir.dirX,
                RunDirY = dir.dirY,
                PlaneOriginX = midPlan.X,
                PlaneOriginY = midPlan.Y,
                ThicknessMm = p.ThicknessMm,
                DepthMm = p.DepthMm,
                OutlineXz = p.OutlineXz
            });
        }

        return outN;
    }

    /// <summary>
    /// Maps both end points of each handrail segment through the path and keeps both heights. A
    /// segment that crosses a bend therefore remains one straight piece between its two mapped
    /// ends.
    /// </summary>
    public static IReadOnlyList<HandrailSegment> MapSegments(
        IReadOnlyList<HandrailSegment> segments,
        NosingLayout? world)
    {
        if (!NeedsMap(world) || segments.Count == 0)
        {
            return segments;
        }

        var outN = new List<HandrailSegment>(segments.Count);
        foreach (var s in segments)
        {
            var a = DevelopedToWorld(world, s.StartX, s.StartY);
            var b = DevelopedToWorld(world, s.EndX, s.EndY);
            outN.Add(new HandrailSegment
            {
                Kind = s.Kind,
                IsLeft = s.IsLeft,
                StartX = a.X,
                StartY = a.Y,
                StartZ = s.StartZ,
                EndX = b.X,
                EndY = b.Y,
                EndZ = s.EndZ
            });
        }

        return outN;
    }

    /// <summary>
    /// Maps each support angle's end points and rebuilds its plan orientation from them. The length
    /// direction becomes the unit vector between the mapped ends. The downward vector, lengths and
    /// section data are copied unchanged.
    /// </summary>
    public static IReadOnlyList<SupportAnglePlan> MapAnglePlans(
        IReadOnlyList<SupportAnglePlan> plans,
        NosingLayout? world)
    {
        if (!NeedsMap(world) || plans.Count == 0)
        {
            return plans;
        }

        var outN = new List<SupportAnglePlan>(plans.Count);
        foreach (var p in plans)
        {
            var start = DevelopedToWorld(world, p.StartX, p.StartY);
            var end = DevelopedToWorld(world, p.EndX, p.EndY);
            var dx = end.X - start.X;
            var dy = end.Y - start.Y;
            var dlen = Math.Sqrt(dx * dx + dy * dy);
            // When both ends land on the same plan point there is no chord to give a direction.
            // The path direction at the start is used instead, with a length of 1 so that the
            // divisions below leave it as it is.
            if (dlen < 1e-9)
            {
                var dir = StairPlanMath.DirectionAt(world.PlanSegments, p.StartX - world.InsertionX);
                dx = dir.dirX;
                dy = dir.dirY;
                dlen = 1.0;
            }

            // Example: mapped ends (0, 0) and (0, 500) give dlen 500 and the unit direction (0,
            // 1).
            dx /= dlen;
            dy /= dlen;
            // WidthVec gives the across vector for this direction. Left angles take it as it is
            // and right angles take its negation, so the two sides' inward vectors face opposite
            // ways.
            var w = StairPlanMath.WidthVec(dx, dy);
            var inX = p.IsLeft ? w.wx : -w.wx;
            var inY = p.IsLeft ? w.wy : -w.wy;

            // The deck centre is recomputed as the plan midpoint of the mapped ends rather than
            // copied from the developed value.
            outN.Add(new SupportAnglePlan
            {
                TreadIndex = p.TreadIndex,
                IsLeft = p.IsLeft,
                StartX = start.X,
                StartY = start.Y,
                StartZ = p.StartZ,
                EndX = end.X,
                EndY = end.Y,
                EndZ = p.EndZ,
                LengthDirX = dx,
                LengthDirY = dy,
                LengthDirZ = p.LengthDirZ,
                InwardX = inX,
                InwardY = inY,
                InwardZ = p.InwardZ,
                DownwardX = p.DownwardX,
                DownwardY = p.DownwardY,
                DownwardZ = p.DownwardZ,
                LengthMm = p.LengthMm,
                DeckLengthMm = p.DeckLengthMm,
                DeckCentreX = 0.5 * (start.X + end.X),
                DeckCentreY = 0.5 * (start.Y + end.Y),
                SectionType = p.SectionType,
                SectionName = p.SectionName
            });
        }

        return outN;
    }

    /// <summary>
    /// Each post's centre moves into plan, while the fin plate and bolt hole profiles stay in their
    /// YZ form and FinPlateMidX and StringerOuterFaceY keep their developed values. The frame
    /// origin is the mapped point at the fin plate's mid along position on the stringer's outer
    /// face, and the run direction is taken at that same along position.
    /// </summary>
    public static IReadOnlyList<HandrailPostSpec> MapPosts(
        IReadOnlyList<HandrailPostSpec> posts,
        NosingLayout? world)
    {
        if (!NeedsMap(world) || posts.Count == 0)
        {
            return posts;
        }

        var outN = new List<HandrailPostSpec>(posts.Count);
        foreach (var p in posts)
        {
            var c = DevelopedToWorld(world, p.CenterX, p.CenterY);
            var zero = DevelopedToWorld(world, p.FinPlateMidX, p.StringerOuterFaceY);
            var dir = StairPlanMath.DirectionAt(world.PlanSegments, p.FinPlateMidX - world.InsertionX);
            outN.Add(new HandrailPostSpec
            {
                IsLeft = p.IsLeft,
                CenterX = c.X,
                CenterY = c.Y,
                IsEndTerminal = p.IsEndTerminal,
                PostBottomZ = p.PostBottomZ,
                PostTopZ = p.PostTopZ,
                ShsSizeMm = p.ShsSizeMm,
                ShsWallMm = p.ShsWallMm,
                FinPlateYz = p.FinPlateYz,
                FinPlateMidX = p.FinPlateMidX,
                FinPlateThicknessMm = p.FinPlateThicknessMm,
                StringerOuterFaceY = p.StringerOuterFaceY,
                StringerTopZ = p.StringerTopZ,
                FinPlateTopZ = p.FinPlateTopZ,
                BoltHolesYz = p.BoltHolesYz,
                HasPlanFrame = true,
                RunDirX = dir.dirX,
                RunDirY = dir.dirY,
                PlaneOriginX = zero.X,
                PlaneOriginY = zero.Y
            });
        }

        return outN;
    }

    /// <summary>
    /// Each knee rail piece maps its single segment by handing a one-element array to MapSegments.
    /// NeedsMap has already passed and the array is not empty, so the result holds exactly one
    /// mapped segment at index 0. The cut flags and section size are kept.
    /// </summary>
    public static IReadOnlyList<KneeRailPiece> MapKneePieces(
        IReadOnlyList<KneeRailPiece> pieces,
        NosingLayout? world)
    {
        if (!NeedsMap(world) || pieces.Count == 0)
        {
            return pieces;
        }

        var outN = new List<KneeRailPiece>(pieces.Count);
        foreach (var k in pieces)
        {
            var mapped = MapSegments(new[] { k.Segment }, world);
            outN.Add(new KneeRailPiece
            {
                Segment = mapped[0],
                CutStartAtPost = k.CutStartAtPost,
                CutEndAtPost = k.CutEndAtPost,
                ShsSizeMm = k.ShsSizeMm
            });
        }

        return outN;
    }

    /// <summary>
    /// Each bracket gets a mapped origin and an axis set rebuilt in plan. The along axis follows
    /// the path direction at the origin, and the wall axis is the width vector times the side's
    /// outboard sign. The up axis and all Z components are copied.
    /// </summary>
    public static IReadOnlyList<HandrailBracketSpec> MapBrackets(
        IReadOnlyList<HandrailBracketSpec> brackets,
        NosingLayout? world)
    {
        if (!NeedsMap(world) || brackets.Count == 0)
        {
            return brackets;
        }

        var outN = new List<HandrailBracketSpec>(brackets.Count);
        foreach (var b in brackets)
        {
            var origin = DevelopedToWorld(world, b.OriginX, b.OriginY);
            var dir = StairPlanMath.DirectionAt(world.PlanSegments, b.OriginX - world.InsertionX);
            var w = StairPlanMath.WidthVec(dir.dirX, dir.dirY);
            var sign = StairLookingUp.OutboardSign(b.IsLeft);
            outN.Add(new HandrailBracketSpec
            {
                IsLeft = b.IsLeft,
                OriginX = origin.X,
                OriginY = origin.Y,
                OriginZ = b.OriginZ,
                AxisAlongX = dir.dirX,
                AxisAlongY = dir.dirY,
                AxisAlongZ = b.AxisAlongZ,
                AxisToWallX = sign * w.wx,
                AxisToWallY = sign * w.wy,
                AxisToWallZ = b.AxisToWallZ,
                AxisUpX = b.AxisUpX,
                AxisUpY = b.AxisUpY,
                AxisUpZ = b.AxisUpZ,
                BlockName = b.BlockName,
                StandOffMm = b.StandOffMm,
                ChsOuterDiameterMm = b.ChsOuterDiameterMm
            });
        }

        return outN;
    }

    /// <summary>
    /// Each column's centre and each of its base plate points are mapped one by one, while the end
    /// plate's XZ outline stays in developed form with a plan frame. The frame origin is the mapped
    /// point at the end plate's first outline X, or at the column centre X when that outline is
    /// empty, on the end plate's mid Y. That developed along value is stored in EndPlateAlong0. The
    /// direction is sampled at the column centre, not at the end plate.
    /// </summary>
    public static IReadOnlyList<LandingSupportColumnSpec> MapColumns(
        IReadOnlyList<LandingSupportColumnSpec> columns,
        NosingLayout? world)
    {
        if (!NeedsMap(world) || columns.Count == 0)
        {
            return columns;
        }

        var outN = new List<LandingSupportColumnSpec>(columns.Count);
        foreach (var c in columns)
        {
            var pos = DevelopedToWorld(world, c.CenterX, c.CenterY);
            var endDev = c.EndPlateXz.Count > 0 ? c.EndPlateXz[0].X : c.CenterX;
            var endZero = DevelopedToWorld(world, endDev, c.EndPlateMidY);
            var dir = StairPlanMath.DirectionAt(world.PlanSegments, c.CenterX - world.InsertionX);
            var plates = new List<ColumnPlatePoint>(c.BasePlateXy.Count);
            foreach (var p in c.BasePlateXy)
            {
                var pp = DevelopedToWorld(world, p.X, p.Y);
                plates.Add(new ColumnPlatePoint(pp.X, pp.Y));
            }

            outN.Add(new LandingSupportColumnSpec
            {
                LandingIndex = c.LandingIndex,
                IsLeft = c.IsLeft,
                CenterX = pos.X,
                CenterY = pos.Y,
                ColumnBottomZ = c.ColumnBottomZ,
                ColumnTopZ = c.ColumnTopZ,
                ShsSizeMm = c.ShsSizeMm,
                ShsWallMm = c.ShsWallMm,
                BasePlateXy = plates,
                BasePlateThicknessMm = c.BasePlateThicknessMm,
                FflZ = c.FflZ,
                EndPlateXz = c.EndPlateXz,
                EndPlateMidY = c.EndPlateMidY,
                EndPlateThicknessMm = c.EndPlateThicknessMm,
                StringerContactFaceY = c.StringerContactFaceY,
                HasPlanFrame = true,
                RunDirX = dir.dirX,
                RunDirY = dir.dirY,
                EndPlateOriginX = endZero.X,
                EndPlateOriginY = endZero.Y,
                EndPlateAlong0 = endDev
            });
        }

        return outN;
    }

    /// <summary>
    /// Fixing tabs are mapped point by point: every outline vertex moves into plan, and so does the
    /// hole centre when there is one. The outline keeps its order and count, so the fillet vertex
    /// indices still point at the same vertices.
    /// </summary>
    public static IReadOnlyList<FixingDownTabSpec> MapFixingTabs(
        IReadOnlyList<FixingDownTabSpec> tabs,
        NosingLayout? world)
    {
        if (!NeedsMap(world) || tabs.Count == 0)
        {
            return tabs;
        }

        var outN = new List<FixingDownTabSpec>(tabs.Count);
        foreach (var t in tabs)
        {
            var outlineW = new List<FixingTabOutlinePoint>(t.OutlineXy.Count);
            foreach (var o in t.OutlineXy)
            {
                var p = DevelopedToWorld(world, o.X, o.Y);
                outlineW.Add(new FixingTabOutlinePoint(p.X, p.Y));
            }

            // The tab's along position is the mean X of its outline, or the insertion X when the
            // outline is empty. For example, vertices at X 100, 100, 160 and 160 give 130.
            var centreX = t.OutlineXy.Count > 0
                ? t.OutlineXy.Average(o => o.X)
                : world.InsertionX;
            // Only the Y of this mapped point is kept. WeldFaceY therefore changes from a
            // developed across offset into a plan Y coordinate, unlike the frame-based parts,
            // which keep their developed values.
            var zero = DevelopedToWorld(world, centreX, t.WeldFaceY);

            (double X, double Y)? holeW = null;
            // A missing hole stays null, and a present hole is mapped in the same way as the
            // outline.
            if (t.HoleCenterXy is { } hole)
            {
                holeW = DevelopedToWorld(world, hole.Item1, hole.Item2);
            }

            outN.Add(new FixingDownTabSpec
            {
                IsLeft = t.IsLeft,
                ThicknessMm = t.ThicknessMm,
                FilletRadiusMm = t.FilletRadiusMm,
                FilletVertexIndices = t.FilletVertexIndices,
                OutlineXy = outlineW,
                FflZ = t.FflZ,
                WeldFaceY = zero.Y,
                HoleCenterXy = holeW,
                HoleDiameterMm = t.HoleDiameterMm
            });
        }

        return outN;
    }

    /// <summary>
    /// On non-U runs, each landing frame's rails follow the stringer approach (outline kept, plan
    /// frame added) and its ribs are mapped as support angles. U runs are diverted first because
    /// their landing frames are rebuilt entirely from the layout.
    /// </summary>
    public static IReadOnlyList<LandingLadderFrameSpec> MapLadderFrames(
        IReadOnlyList<LandingLadderFrameSpec> frames,
        NosingLayout? world)
    {
        if (!NeedsMap(world) || frames.Count == 0)
        {
            return frames;
        }

        if (world.RunKind == StairRunKind.UShape)
        {
            return TurnULandingLadders(frames, world);
        }

        var outN = new List<LandingLadderFrameSpec>(frames.Count);
        foreach (var f in frames)
        {
            var rails = new List<LandingLadderRailSpec>(f.Rails.Count);
            foreach (var r in f.Rails)
            {
                // Rails with no outline points pass through without a frame, as stringer plates
                // do.
                if (r.OutlineXz.Count == 0)
                {
                    rails.Add(r);
                    continue;
                }

                var alongFrame = r.OutlineXz[0].X;
                var across = world.RunKind == StairRunKind.UShape
                    ? UOuterRailAcross(world, r.IsLeft)
                    : StairLookingUp.AcrossMm(r.IsLeft, world.StairWidthMm);
                var midPlan = DevelopedToWorld(world, alongFrame, world.InsertionY + across);
                // Unlike stringer plates, a rail's direction is sampled at its outline's first X,
                // the same along value used for the origin.
                var dir = StairPlanMath.DirectionAt(world.PlanSegments, alongFrame - world.InsertionX);
                rails.Add(new LandingLadderRailSpec
                {
                    IsLeft = r.IsLeft,
                    InnerFaceY = r.InnerFaceY,
                    ThicknessMm = r.ThicknessMm,
                    DepthMm = r.DepthMm,
                    OutlineXz = r.OutlineXz,
                    HasPlanFrame = true,
                    RunDirX = dir.dirX,
                    RunDirY = dir.dirY,
                    PlaneOriginX = midPlan.X,
                    PlaneOriginY = midPlan.Y
                });
            }

            outN.Add(new LandingLadderFrameSpec
            {
                LandingIndex = f.LandingIndex,
                IsFrontHalf = f.IsFrontHalf,
                RailLengthMm = f.RailLengthMm,
                RailDepthMm = f.RailDepthMm,
                RailThicknessMm = f.RailThicknessMm,
                TopZ = f.TopZ,
                Rails = rails,
                Ribs = MapAnglePlans(
                    world.RunKind == StairRunKind.UShape
                        ? StretchULandingRibs(f.Ribs, world, f.RailThicknessMm)
                        : f.Ribs,
                    world)
            });
        }

        return outN;
    }

    /// <summary>
    /// U-turn landings: one ladder frame per aisle span, built from the intermediate landing
    /// break stations with each landing's own top level.
    /// </summary>
    private static IReadOnlyList<LandingLadderFrameSpec> TurnULandingLadders(
        IReadOnlyList<LandingLadderFrameSpec> frames,
        NosingLayout world)
    {
        // Here the incoming frames supply only settings. Rail size comes from the first frame, and
        // the rib count is the first frame's count, or 3 when it has fewer than two. The top level
        // is looked up per LandingIndex, and the section comes from the first rib found in any
        // frame. Every plan position comes from the layout's intermediate landing stations.
        var first = frames[0];
        var anyRib = frames.SelectMany(f => f.Ribs).FirstOrDefault();
        var legRibs = first.Ribs.Count >= 2 ? first.Ribs.Count : 3;
        var legOpen = 50.0;
        var railThickness = first.RailThicknessMm;
        var railDepth = first.RailDepthMm;
        // Rails and ribs keep this clearance from each edge of a span, so a span of width W leaves
        // W − 66 for the frame.
        const double edgeGapMm = 33.0;

        // Gap between the two spans across a landing; the second span starts this far beyond the
        // first.
        const double turnCentreMm = 50.0;
        // A landing is built only when both its start station and its end station exist, so the
        // shorter of the two lists sets the count.
        var landings = Math.Min(world.IntermediateLandingStartsLeft.Count, world.IntermediateLandingEndsLeft.Count);
        var outFrames = new List<LandingLadderFrameSpec>();
        var stairW = world.StairWidthMm;
        // Any turn hand other than Right counts as a left turn, which puts the second span on the
        // positive width side.
        var leftTurn = world.TurnHand != StairTurnHand.Right;

        for (var i = 0; i < landings; i++)
        {
            var s0 = world.IntermediateLandingStartsLeft[i];
            var e0 = world.IntermediateLandingEndsLeft[i];
            var dxH = s0.DirX; var dyH = s0.DirY;
            var dh = Math.Sqrt(dxH * dxH + dyH * dyH);
            // The heading is the start station's direction scaled to unit length, with +X as the
            // fallback for a zero vector. The width vector is its left-hand normal (−y, x).
            if (dh < 1e-9) { dxH = 1; dyH = 0; } else { dxH /= dh; dyH /= dh; }
            var wx = -dyH; var wy = dxH;
            // The landing length is the end station's offset projected onto the heading; any
            // result under 100 is replaced by the layout's LandingLengthMm.
            var along = (e0.X - s0.X) * dxH + (e0.Y - s0.Y) * dyH;
            if (along < 100.0) along = world.LandingLengthMm;
            // A landing without a frame of the same index uses the first frame's top level.
            var topZ = frames.FirstOrDefault(f => f.LandingIndex == i)?.TopZ ?? first.TopZ;
            var webZ = topZ - railDepth;

            // Example with a stair width of 1000: a left turn gives spans 0 to 1000 and 1050 to
            // 2050 across, and a right turn gives 0 to 1000 and −1050 to −50.
            var spans = leftTurn
                ? new[] { (a: 0.0, b: stairW), (a: stairW + turnCentreMm, b: 2.0 * stairW + turnCentreMm) }
                : new[] { (a: 0.0, b: stairW), (a: -(stairW + turnCentreMm), b: -turnCentreMm) };
            for (var si = 0; si < spans.Length; si++)
            {
                var sp = spans[si];
                var aLo = sp.a; var aHi = sp.b;
                if (aHi < aLo) { (aHi, aLo) = (aLo, aHi); } // defensive
                // With a width of 1000 this leaves 934. A span no wider than all rib openings
                // together (150 for three 50 mm openings) is skipped and produces no frame.
                var spanW = aHi - aLo - 2.0 * edgeGapMm;
                if (spanW <= legRibs * legOpen) continue;
                var centre0 = LandingLadderFrameCalculator.RibCentrePitchMm(spanW, legRibs, legOpen);

                var rails = new List<LandingLadderRailSpec>(2);
                // Each span gets two rails running across the landing. The left one sits at the
                // start station and the right one at the projected landing length, and both start
                // edgeGapMm in from the span's low edge. Each rail's outline is a rectangle spanW
                // long, reaching from webZ up to topZ in the rail's own frame.
                foreach (var isLeft in new[] { true, false })
                {
                    var na = isLeft ? 0.0 : along;
                    var xA = s0.X + dxH * na + wx * (aLo + edgeGapMm); var yA = s0.Y + dyH * na + wy * (aLo + edgeGapMm);
                    rails.Add(new LandingLadderRailSpec
                    {
                        IsLeft = isLeft, InnerFaceY = 0,
                        ThicknessMm = railThickness, DepthMm = railDepth,
                        OutlineXz = new[]
                        {
                            new StringerOutlinePoint(0, topZ), new StringerOutlinePoint(spanW, topZ),
                            new StringerOutlinePoint(spanW, webZ), new StringerOutlinePoint(0, webZ),
                        },
                        HasPlanFrame = true, SpansAcross = true,
                        RunDirX = wx, RunDirY = wy, PlaneOriginX = xA, PlaneOriginY = yA,
                    });
                }

                var o0 = aLo + edgeGapMm;
                var ribs = new List<SupportAnglePlan>(legRibs);
                var halfOpening = legOpen * 0.5;
                // Ribs start half an opening in from the edge gap and step across the span by the
                // pitch; for example, a low edge of 0 puts the first rib at 58 across. Each rib
                // runs along the heading between the two rails, shortened by one rail thickness at
                // each end, with its length clamped to at least 1.
                for (var r = 0; r < legRibs; r++)
                {
                    var off = o0 + halfOpening + r * centre0;
                    // Every rib takes the +width direction as inward except the last one, which is
                    // flipped so that it faces back toward the others.
                    var sg = r == legRibs - 1 ? -1.0 : 1.0;
                    var xS = s0.X + dxH * railThickness + wx * off;
                    var yS = s0.Y + dyH * railThickness + wy * off;
                    var xE = s0.X + dxH * (along - railThickness) + wx * off;
                    var yE = s0.Y + dyH * (along - railThickness) + wy * off;
                    ribs.Add(new SupportAnglePlan
                    {
                        TreadIndex = i, IsLeft = true,
                        StartX = xS, StartY = yS, StartZ = topZ,
                        EndX = xE, EndY = yE, EndZ = topZ,
                        LengthDirX = dxH, LengthDirY = dyH, LengthDirZ = 0,
                        InwardX = wx * sg, InwardY = wy * sg, InwardZ = 0,
                        DownwardX = 0, DownwardY = 0, DownwardZ = -1,
                        LengthMm = Math.Max(1.0, along - 2.0 * railThickness),
                        DeckLengthMm = spanW,
                        DeckCentreX = 0.5 * (xS + xE), DeckCentreY = 0.5 * (yS + yE),
                        SectionType = anyRib?.SectionType ?? "",
                        SectionName = anyRib?.SectionName ?? "",
                    });
                }

                // The first span of each landing is marked as the front half.
                outFrames.Add(new LandingLadderFrameSpec
                {
                    LandingIndex = i, IsFrontHalf = si == 0,
                    RailLengthMm = spanW, RailDepthMm = railDepth, RailThicknessMm = railThickness,
                    TopZ = topZ, Rails = rails, Ribs = ribs,
                });
            }
        }

        // If no span on any landing was wide enough, the original frames are returned unchanged
        // instead of an empty list.
        return outFrames.Count > 0 ? outFrames : frames;
    }

    private static double UOuterRailAcross(NosingLayout world, bool isLeft)
    {
        var a = UOuterAcross(world);
        return isLeft ? a.inner : a.outer;
    }

    private static (double outer, double inner) UOuterAcross(NosingLayout world)
    {
        const double turnCentreMm = 50.0;
        return world.TurnHand != StairTurnHand.Right
            ? (0.0, 2.0 * world.StairWidthMm + turnCentreMm)
            : (-(world.StairWidthMm + turnCentreMm), world.StairWidthMm);
    }

    private static IReadOnlyList<SupportAnglePlan> StretchULandingRibs(
        IReadOnlyList<SupportAnglePlan> ribs,
        NosingLayout world,
        double railThicknessMm)
    {
        if (ribs.Count == 0)
        {
            return ribs;
        }

        var (outer, inner) = UOuterAcross(world);
        var yOuter = world.InsertionY + outer + railThicknessMm;
        var yInner = world.InsertionY + inner - railThicknessMm;
        var spanW = yInner - yOuter;
        var stretched = new List<SupportAnglePlan>(ribs.Count);
        foreach (var rib in ribs)
        {
            stretched.Add(new SupportAnglePlan
            {
                TreadIndex = rib.TreadIndex,
                IsLeft = rib.IsLeft,
                StartX = rib.StartX,
                StartY = yOuter,
                StartZ = rib.StartZ,
                EndX = rib.EndX,
                EndY = yInner,
                EndZ = rib.EndZ,
                LengthDirX = rib.LengthDirX,
                LengthDirY = rib.LengthDirY,
                LengthDirZ = rib.LengthDirZ,
                InwardX = rib.InwardX,
                InwardY = rib.InwardY,
                InwardZ = rib.InwardZ,
                DownwardX = rib.DownwardX,
                DownwardY = rib.DownwardY,
                DownwardZ = rib.DownwardZ,
                LengthMm = spanW,
                DeckLengthMm = rib.DeckLengthMm,
                DeckCentreX = rib.DeckCentreX,
                DeckCentreY = 0.5 * (yOuter + yInner),
                SectionType = rib.SectionType,
                SectionName = rib.SectionName,
            });
        }

        return stretched;
    }

    /// <summary>
    /// Cleats keep their developed MidX, WeldFaceY and YZ profiles and gain a plan frame. The frame
    /// origin is the mapped weld face point at MidX, and the direction is the path direction at
    /// that same along position.
    /// </summary>
    public static IReadOnlyList<MezzCleatSpec> MapCleats(
        IReadOnlyList<MezzCleatSpec> cleats,
        NosingLayout? world)
    {
        if (!NeedsMap(world) || cleats.Count == 0)
        {
            return cleats;
        }

        var outN = new List<MezzCleatSpec>(cleats.Count);
        foreach (var c in cleats)
        {
            var weld = DevelopedToWorld(world, c.MidX, c.WeldFaceY);
            var dir = StairPlanMath.DirectionAt(world.PlanSegments, c.MidX - world.InsertionX);
            outN.Add(new MezzCleatSpec
            {
                IsLeft = c.IsLeft,
                WeldFaceY = c.WeldFaceY,
                MidX = c.MidX,
                ThicknessMm = c.ThicknessMm,
                TopZ = c.TopZ,
                HeightMm = c.HeightMm,
                OutstandMm = c.OutstandMm,
                OutlineYz = c.OutlineYz,
                BoltHolesYz = c.BoltHolesYz,
                SlotWidthMm = c.SlotWidthMm,
                SlotLengthMm = c.SlotLengthMm,
                BoltDiameterMm = c.BoltDiameterMm,
                MezzUbDesignation = c.MezzUbDesignation,
                FixingKind = c.FixingKind,
                HasPlanFrame = true,
                RunDirX = dir.dirX,
                RunDirY = dir.dirY,
                PlaneOriginX = weld.X,
                PlaneOriginY = weld.Y
            });
        }

        return outN;
    }

    /// <summary>
    /// Landing braces get the same treatment: the origin is the mapped point at the brace's mid
    /// along position on its starting Y. The direction is sampled at MidX, and the Y and Z ranges
    /// keep their developed values.
    /// </summary>
    public static IReadOnlyList<LandingColumnBraceSpec> MapLandingBraces(
        IReadOnlyList<LandingColumnBraceSpec> braces,
        NosingLayout? world)
    {
        if (!NeedsMap(world) || braces.Count == 0)
        {
            return braces;
        }

        var outN = new List<LandingColumnBraceSpec>(braces.Count);
        foreach (var b in braces)
        {
            var mid = DevelopedToWorld(world, b.MidX, b.YStart);
            var dir = StairPlanMath.DirectionAt(world.PlanSegments, b.MidX - world.InsertionX);
            outN.Add(new LandingColumnBraceSpec
            {
                LandingIndex = b.LandingIndex,
                MidX = b.MidX,
                YStart = b.YStart,
                YEnd = b.YEnd,
                ZBottom = b.ZBottom,
                ZTop = b.ZTop,
                WidthMm = b.WidthMm,
                ThicknessMm = b.ThicknessMm,
                HasPlanFrame = true,
                RunDirX = dir.dirX,
                RunDirY = dir.dirY,
                PlaneOriginX = mid.X,
                PlaneOriginY = mid.Y
            });
        }

        return outN;
    }
}
