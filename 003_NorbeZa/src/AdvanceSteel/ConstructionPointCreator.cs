/*
 * Draws construction geometry for a stair layout into model space of the active drawing, with all
 * writes inside one document lock and one transaction that is committed only after the last entity
 * is appended. CreateNosingMarkers is the main entry: it places point markers first, then,
 * depending on its flags, calls the private Append helpers to add 3D polylines. Each helper
 * returns how many entities it added, and these are summed into the returned total. AlongOffset
 * and WidthOffset turn a datum point and its direction into plan offsets for the helpers, while
 * AppendPolyline3d and AppendPoint create every entity on the construction layer.
 * CreateMezzHeadGuides uses the same lock-and-transaction pattern to draw vertical guides from an
 * audit result.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using NorbeZa.Calculations;
using NorbeZa.Models;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace NorbeZa.AdvanceSteel;

/// <summary>
/// Draws construction points and 3D polylines for a stair layout in model space of the
/// active drawing: nosing points on both sides, intermediate landing points, the top
/// landing line, step profile polylines, nosing and handrail guides, landing and tread
/// outlines, and folded tread edge lines.
/// </summary>
public static class ConstructionPointCreator
{
    /// <summary>
    /// Every point and polyline created here is assigned to this layer through
    /// LayerHelper.SetLayer.
    /// </summary>
    private const string ConstructionLayerName = "Stair Construction";

    /// <summary>
    /// Returns the number of entities added, counting each point and each polyline as one. A null
    /// frontRiserHeightMm means the riser height is derived from the layout's actual rise. A null
    /// handrailPlanInsetRightMm means the right side reuses the left inset. A non-null
    /// worldHandrailGuides list replaces the handrail segments that would otherwise be computed
    /// from the layout.
    /// </summary>
    public static int CreateNosingMarkers(
        NosingLayout layout,
        bool includeRightSide = true,
        bool includeTopLanding = true,
        bool includePathPolylines = true,
        bool includeTreadOutlines = true,
        double rearOverhangMm = 15.0,
        double rearUpstandHeightMm = 45.0,
        double topTreadLengthMm = 200.0,
        double foldAngleDegrees = 89.0,
        double? frontRiserHeightMm = null,
        double handrailHeightAbovePitchMm = 900.0,
        double handrailHeightOnLandingMm = 1000.0,
        double handrailRunoffBottomMm = 300.0,
        double handrailRunoffTopMm = 300.0,
        double handrailDownturnMm = 150.0,
        double handrailPlanInsetMm = 0.0,
        double? handrailPlanInsetRightMm = null,
        IReadOnlyList<HandrailSegment>? worldHandrailGuides = null)
    {
        ArgumentNullException.ThrowIfNull(layout);
        double planInsetLeftMm = handrailPlanInsetMm;
        // With handrailPlanInsetMm 20 and handrailPlanInsetRightMm null, both sides get a 20 mm
        // inset.
        double planInsetRightMm = handrailPlanInsetRightMm ?? handrailPlanInsetMm;
        // Throws before any lock or transaction is opened, so nothing is written when no drawing
        // is active.
        Document doc = Application.DocumentManager.MdiActiveDocument
                      ?? throw new InvalidOperationException(
                          "No active AutoCAD / Advance Steel document.");
        Database db = doc.Database;
        int count = 0;

        // If anything throws before Commit, the transaction is disposed without committing and
        // none of the entities remain in the drawing.
        using (doc.LockDocument())
        using (Transaction tr = db.TransactionManager.StartTransaction())
        {
            // Layers are ensured inside the same transaction, before any entity is placed on a
            // layer.
            LayerHelper.EnsureLayers(db, tr);
            BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            // Model space is opened for write once here and passed to every helper that appends
            // entities.
            BlockTableRecord modelSpace = (BlockTableRecord)tr.GetObject(
                bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite);

            foreach (NosingPoint left in layout.LeftNosings)
            {
                AppendPoint(tr, modelSpace, left.X, left.Y, left.Z);
                count++;
            }

            // Right-side nosings are read directly from the layout, but only when the right side
            // is requested.
            if (includeRightSide)
            {
                foreach (NosingPoint right in layout.RightNosings)
                {
                    AppendPoint(tr, modelSpace, right.X, right.Y, right.Z);
                    count++;
                }
            }

            // Only left landing points come from the layout. The matching right point is computed
            // here by WidthOffset at the full stair width and kept at the same Z.
            if (layout.IntermediateLandingStartsLeft.Count > 0)
            {
                foreach (NosingPoint start in layout.IntermediateLandingStartsLeft)
                {
                    AppendPoint(tr, modelSpace, start.X, start.Y, start.Z);
                    count++;
                    if (includeRightSide)
                    {
                        (double rightX, double rightY) =
                            WidthOffset(start, layout.StairWidthMm);
                        AppendPoint(tr, modelSpace, rightX, rightY, start.Z);
                        count++;
                    }
                }
            }

            if (layout.IntermediateLandingEndsLeft.Count > 0)
            {
                foreach (NosingPoint end in layout.IntermediateLandingEndsLeft)
                {
                    AppendPoint(tr, modelSpace, end.X, end.Y, end.Z);
                    count++;
                    if (includeRightSide)
                    {
                        (double rightX, double rightY) =
                            WidthOffset(end, layout.StairWidthMm);
                        AppendPoint(tr, modelSpace, rightX, rightY, end.Z);
                        count++;
                    }
                }
            }

            // The top landing marker needs both the flag and a non-null TopLandingLeft.
            if (includeTopLanding && layout.TopLandingLeft != null)
            {
                AppendPoint(tr, modelSpace,
                    layout.TopLandingLeft.X, layout.TopLandingLeft.Y, layout.TopLandingLeft.Z);
                count++;

                if (includeRightSide)
                {
                    (double topRightX, double topRightY) = WidthOffset(
                        layout.TopLandingLeft, layout.StairWidthMm);
                    AppendPoint(tr, modelSpace,
                        topRightX, topRightY, layout.TopLandingLeft.Z);
                    count++;
                }
            }

            // The insertion point is always marked, whatever the flags.
            AppendPoint(tr, modelSpace,
                layout.InsertionX, layout.InsertionY, layout.InsertionZ);
            count++;

            // Every guide polyline except the tread outlines depends on includePathPolylines.
            if (includePathPolylines)
            {
                count += AppendStepProfilePolyline(tr, modelSpace, layout, leftSide: true);
                if (includeRightSide)
                {
                    count += AppendStepProfilePolyline(tr, modelSpace, layout, leftSide: false);
                }

                count += AppendNosePitchAndHandrailGuides(
                    tr, modelSpace, layout,
                    handrailHeightAbovePitchMm,
                    handrailHeightOnLandingMm,
                    handrailRunoffBottomMm,
                    handrailRunoffTopMm,
                    handrailDownturnMm,
                    planInsetLeftMm,
                    planInsetRightMm,
                    includeRightSide,
                    worldHandrailGuides);

                // Landing plate surface rectangles.
                count += AppendLandingRectangles(tr, modelSpace, layout);

                if (includeTopLanding && layout.TopLandingLeft != null)
                {
                    count += AppendTopLandingMark(tr, modelSpace, layout);
                }

                // A nosing strip width of zero or less on the layout falls back to 55 mm.
                count += AppendZFoldCadLines(
                    tr, modelSpace, layout,
                    rearOverhangMm, rearUpstandHeightMm, topTreadLengthMm, foldAngleDegrees,
                    frontRiserHeightMm, includeTopLanding,
                    nosingStripWidthMm: layout.NosingStripWidthMm > 0
                        ? layout.NosingStripWidthMm
                        : 55.0);
            }

            // Tread outlines are controlled only by their own flag, so they are drawn even when
            // path polylines are off.
            if (includeTreadOutlines)
                count += AppendTreadOutlines(tr, modelSpace, layout);

            tr.Commit();
        }

        return count;
    }

    /// <summary>
    /// Red/green/yellow polylines at each step nosing, each landing start and the top landing.
    /// Yellow = nosing strip along the going; green = front of folded riser (bends toward
    /// the tread's downstairs edge); red = rear upstand return.
    /// </summary>
    private static int AppendZFoldCadLines(
        Transaction tr,
        BlockTableRecord modelSpace,
        NosingLayout layout,
        double rearOverhangMm,
        double rearUpstandHeightMm,
        double topTreadLengthMm,
        double foldAngleDegrees,
        double? frontRiserHeightMm,
        bool includeTopLanding,
        double nosingStripWidthMm)
    {
        // Applies the same fold-line routine to every step nosing, every matched landing and the
        // top landing, and returns the number of lines drawn.
        int count = 0;
        const double riserToTopOffsetMm = 5.0;
        // Riser height is either the explicit value or the actual rise less 5 mm, never below 1
        // mm. For example, a rise of 170 gives 165, and a rise of 4 gives 1.
        double riserHeight = frontRiserHeightMm
                             ?? Math.Max(1.0, layout.ActualRiseMm - riserToTopOffsetMm);
        // A step deck runs one going plus the rear overhang, for example 250 + 15 = 265 mm.
        double maxDeckLength = layout.GoingMm + rearOverhangMm;

        // ACI colour indices: 3 is green, 1 is red and 2 is yellow.
        Color green = Color.FromColorIndex(ColorMethod.ByAci, 3);
        Color red = Color.FromColorIndex(ColorMethod.ByAci, 1);
        Color yellow = Color.FromColorIndex(ColorMethod.ByAci, 2);

        foreach (NosingPoint flightStart in layout.LeftNosings)
        {
            count += AppendOneZFoldCad(
                tr, modelSpace,
                flightStart.X, flightStart.Y, flightStart.Z,
                flightStart.DirX, flightStart.DirY,
                maxDeckLength, riserHeight, rearUpstandHeightMm,
                foldAngleDegrees, nosingStripWidthMm,
                green, red, yellow);
        }

        // Landing starts and ends are paired by index, so any unpaired extra start or end is
        // ignored.
        int landingPlateCount = Math.Min(
            layout.IntermediateLandingStartsLeft.Count,
            layout.IntermediateLandingEndsLeft.Count);
        for (int i = 0; i < landingPlateCount; i++)
        {
            NosingPoint start = layout.IntermediateLandingStartsLeft[i];
            NosingPoint end = layout.IntermediateLandingEndsLeft[i];
            double dx = end.X - start.X;
            double dy = end.Y - start.Y;
            // Landing deck depth is the plan distance from start to end plus the overhang. For
            // example, a 900 mm landing with a 15 mm overhang gives 915.
            double depth = Math.Sqrt(dx * dx + dy * dy) + rearOverhangMm;
            count += AppendOneZFoldCad(
                tr, modelSpace,
                start.X, start.Y, start.Z,
                start.DirX, start.DirY,
                depth, riserHeight, rearUpstandHeightMm,
                foldAngleDegrees, nosingStripWidthMm,
                green, red, yellow);
        }

        if (includeTopLanding && layout.TopLandingLeft != null)
        {
            NosingPoint top = layout.TopLandingLeft;
            // The top landing uses topTreadLengthMm as its deck length and passes a zero upstand,
            // so no red rear line is drawn there.
            count += AppendOneZFoldCad(
                tr, modelSpace,
                top.X, top.Y, top.Z,
                top.DirX, top.DirY,
                topTreadLengthMm, riserHeight, rearUpstandHeightMm: 0.0,
                foldAngleDegrees, nosingStripWidthMm,
                green, red, yellow);
        }

        return count;
    }

    /// <summary>
    /// Draws two or three two-vertex polylines from one nosing datum and returns that number.
    /// </summary>
    private static int AppendOneZFoldCad(
        Transaction tr,
        BlockTableRecord modelSpace,
        double nosingX,
        double y,
        double nosingZ,
        double dirX,
        double dirY,
        double deckLengthMm,
        double riserHeightMm,
        double rearUpstandHeightMm,
        double foldAngleDegrees,
        double nosingStripWidthMm,
        Color green,
        Color red,
        Color yellow)
    {
        int count = 0;

        // Yellow: plan stripe depth from nosing datum along going.
        double stripDepthMm = Math.Min(
            Math.Max(1.0, nosingStripWidthMm),
            deckLengthMm);
        (double stripX, double stripY) = AlongOffset(nosingX, y, dirX, dirY, stripDepthMm);
        AppendPolyline3d(tr, modelSpace, new[]
        {
            new Point3d(nosingX, y, nosingZ),
            new Point3d(stripX, stripY, nosingZ)
        }, yellow);
        count++;

        // Green: front riser toward the downstairs edge of this tread.
        (double frontDown, double frontZ) = TreadFoldGeometry.FrontRiserTipOffsetMm(
            riserHeightMm, foldAngleDegrees);
        (double riserTipX, double riserTipY) = AlongOffset(nosingX, y, dirX, dirY, frontDown);
        AppendPolyline3d(tr, modelSpace, new[]
        {
            new Point3d(nosingX, y, nosingZ),
            new Point3d(riserTipX, riserTipY, nosingZ - frontZ)
        }, green);
        count++;

        // The red return appears only when the upstand height is positive.
        if (rearUpstandHeightMm > 0.0)
        {
            (double rearX, double rearY) =
                AlongOffset(nosingX, y, dirX, dirY, deckLengthMm);
            (double rearBack, double rearZ) = TreadFoldGeometry.RearReturnTipOffsetMm(
                rearUpstandHeightMm, foldAngleDegrees);
            (double tipX, double tipY) = AlongOffset(rearX, rearY, dirX, dirY, -rearBack);
            AppendPolyline3d(tr, modelSpace, new[]
            {
                new Point3d(rearX, rearY, nosingZ),
                new Point3d(tipX, tipY, nosingZ + rearZ)
            }, red);
            count++;
        }

        return count;
    }

    /// <summary>
    /// Builds one stepped polyline along a stair edge, across 0 for the left and StairWidthMm for
    /// the right, mapping each along/across pair through StairPlanMath.Map onto the plan segments.
    /// Returns 1 if a polyline was drawn and 0 otherwise.
    /// </summary>
    private static int AppendStepProfilePolyline(
        Transaction tr,
        BlockTableRecord modelSpace,
        NosingLayout layout,
        bool leftSide)
    {
        double acrossMm = leftSide ? 0.0 : layout.StairWidthMm;
        double going = layout.GoingMm;
        double rise = layout.ActualRiseMm;
        var vertices = new List<Point3d>();
        (double x0, double y0) = StairPlanMath.Map(
            layout.PlanSegments,
            layout.InsertionX, layout.InsertionY,
            0, acrossMm);
        vertices.Add(new Point3d(x0, y0, layout.InsertionZ));

        // Example for one flight of 3 risers, rise 170 and going 250 from z 0, as along/z pairs:
        // (0,0), (0,170), (250,170), (250,340), (500,340), (500,510).
        double alongCursor = 0.0;
        double z = layout.InsertionZ;
        int landingIndex = 0;
        for (int flight = 0; flight < layout.FlightCount; flight++)
        {
            int risers = layout.RisersPerFlight[flight];
            bool hasLandingAfter = flight < layout.FlightCount - 1;

            for (int r = 0; r < risers; r++)
            {
                z += rise;
                (double px, double py) = StairPlanMath.Map(
                    layout.PlanSegments,
                    layout.InsertionX, layout.InsertionY,
                    alongCursor, acrossMm);
                vertices.Add(new Point3d(px, py, z));

                // The last riser of a flight adds no tread vertex, so the flight ends on a riser
                // top and not a tread end.
                if (r < risers - 1)
                {
                    alongCursor += going;
                    (px, py) = StairPlanMath.Map(
                        layout.PlanSegments,
                        layout.InsertionX, layout.InsertionY,
                        alongCursor, acrossMm);
                    vertices.Add(new Point3d(px, py, z));
                }
            }

            // After a flight that has a landing, the cursor jumps to the landing end's along
            // distance and Z. The next flight's first riser then starts from there.
            if (hasLandingAfter
                && landingIndex < layout.IntermediateLandingStartsLeft.Count
                && landingIndex < layout.IntermediateLandingEndsLeft.Count)
            {
                NosingPoint endLanding = layout.IntermediateLandingEndsLeft[landingIndex];
                alongCursor = endLanding.AlongMm;
                z = endLanding.Z;
                (double lx, double ly) = StairPlanMath.Map(
                    layout.PlanSegments,
                    layout.InsertionX, layout.InsertionY,
                    alongCursor, acrossMm);
                vertices.Add(new Point3d(lx, ly, z));
                landingIndex++;
            }
        }

        // With no flights, only the start vertex exists and nothing is drawn.
        if (vertices.Count < 2)
            return 0;

        AppendPolyline3d(tr, modelSpace, vertices,
            Color.FromColorIndex(ColorMethod.ByAci, 3));
        return 1;
    }

    /// <summary>
    /// Yellow polylines through the first and last nosing of each flight (and the top landing
    /// edge), split where consecutive points are further apart than the stair width plus
    /// 200 mm; cyan guide lines for each handrail segment.
    /// </summary>
    private static int AppendNosePitchAndHandrailGuides(
        Transaction tr,
        BlockTableRecord modelSpace,
        NosingLayout layout,
        double heightAbovePitchMm,
        double heightOnLandingMm,
        double runoffBottomMm,
        double runoffTopMm,
        double downturnMm,
        double planInsetLeftMm,
        double planInsetRightMm,
        bool includeRightSide,
        IReadOnlyList<HandrailSegment>? worldHandrailGuides = null)
    {
        int count = 0;
        Color noseColor = Color.FromColorIndex(ColorMethod.ByAci, 2);
        Color railColor = Color.FromColorIndex(ColorMethod.ByAci, 4);

        var noseGuideVertices = new List<Point3d>();
        // Consecutive nose points farther apart in plan than this split the guide. A 1000 mm wide
        // stair gives a 1200 mm limit.
        double noseGuideTolMm = layout.StairWidthMm + 200.0;

        // Assumes each flight contributes one fewer nosing than its riser count, in order. For
        // risers [10, 8], flight one uses indices 0 to 8 and flight two uses 9 to 15. The walk
        // stops at a flight with at most one riser, or when the list runs out.
        void AppendAllNoseStripPolylines(bool left)
        {
            noseGuideVertices.Clear();
            IReadOnlyList<NosingPoint> all = left ? layout.LeftNosings : layout.RightNosings;
            double acrossMm = left ? 0.0 : layout.StairWidthMm;
            int startIdx = 0;

            for (int flight = 0; flight < layout.FlightCount; flight++)
            {
                int risers = Math.Max(0, layout.RisersPerFlight[flight] - 1);
                if (risers <= 0 || startIdx >= all.Count) break;

                int endIdx = startIdx + risers - 1;
                if (endIdx >= all.Count) break;

                NosingPoint first = all[startIdx];
                NosingPoint last = all[endIdx];

                // One straight chord per flight.
                if (flight > 0)
                    FlushNosePolyline();

                AddNoseCornerPoint(first.X, first.Y, first.Z);
                AddNoseCornerPoint(last.X, last.Y, last.Z);
                startIdx += risers;
            }

            // Top landing edge.
            if (layout.TopLandingLeft != null)
            {
                (double lx, double ly) = WidthOffset(layout.TopLandingLeft, acrossMm);
                AddNoseCornerPoint(lx, ly, layout.TopLandingLeft.Z);
            }

            FlushNosePolyline();
        }

        void FlushNosePolyline()
        {
            if (noseGuideVertices.Count >= 2)
            {
                AppendPolyline3d(tr, modelSpace, noseGuideVertices, noseColor);
                count++;
            }

            noseGuideVertices.Clear();
        }

        // A plan jump beyond the limit closes the current polyline and starts a new one with this
        // point. A point within 1 mm in plan and in Z of the previous point is dropped as a
        // duplicate.
        void AddNoseCornerPoint(double x, double y, double z)
        {
            var p = new Point3d(x, y, z);
            if (noseGuideVertices.Count > 0)
            {
                Point3d prev = noseGuideVertices[^1];
                double distMm = XyDistanceMm(prev.X, prev.Y, x, y);
                if (distMm > noseGuideTolMm)
                {
                    FlushNosePolyline();
                }
                else if (distMm < 1.0 && Math.Abs(prev.Z - z) < 1.0)
                {
                    return;
                }
            }

            noseGuideVertices.Add(p);
        }

        static double XyDistanceMm(double x0, double y0, double x1, double y1)
        {
            double dx = x1 - x0;
            double dy = y1 - y0;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        AppendAllNoseStripPolylines(left: true);
        if (includeRightSide)
            AppendAllNoseStripPolylines(left: false);

        // Supplied world guides are used as given. Otherwise segments are built by
        // TopHandrailCalculator from GeometryCalculator.ToDeveloped(layout) and mapped onto the
        // plan by StairPlanMapper. The 42.4 here is the same value passed below as
        // chsOuterDiameterMm.
        IReadOnlyList<HandrailSegment> segs = worldHandrailGuides
            ?? StairPlanMapper.MapSegments(
                TopHandrailCalculator.Build(
                    GeometryCalculator.ToDeveloped(layout),
                    heightAbovePitchMm, heightOnLandingMm,
                    runoffBottomMm, runoffTopMm,
                    42.4,
                    downturnMm: downturnMm,
                    planInsetLeftMm: planInsetLeftMm,
                    planInsetRightMm: planInsetRightMm),
                layout);

        // Each segment for the side becomes one cyan line from its start at guideLow to its end at
        // guideHigh, with both elevations from TopGuideElevations.
        void AppendHandrailGuidesForSide(bool left)
        {
            foreach (HandrailSegment seg in segs.Where(s => s.IsLeft == left))
            {
                TopHandrailCalculator.TopGuideElevations(
                    seg,
                    chsOuterDiameterMm: 42.4,
                    out double guideLow, out double guideHigh);
                AppendPolyline3d(tr, modelSpace,
                    new[]
                    {
                        new Point3d(seg.StartX, seg.StartY, guideLow),
                        new Point3d(seg.EndX, seg.EndY, guideHigh)
                    },
                    railColor);
                count++;
            }
        }

        // Left guides are drawn first, and right guides follow only when requested.
        AppendHandrailGuidesForSide(true);
        if (includeRightSide)
            AppendHandrailGuidesForSide(false);

        return count;
    }

    /// <summary>
    /// Draws one closed red rectangle per matched landing pair. LandingPlateOrigin gives each plan
    /// corner plus an across distance, and the far edge is offset by that distance along the start
    /// direction's perpendicular (-DirY, DirX). For example, a direction of (1, 0) gives the
    /// perpendicular (0, 1).
    /// </summary>
    private static int AppendLandingRectangles(
        Transaction tr,
        BlockTableRecord modelSpace,
        NosingLayout layout)
    {
        int count = 0;
        int landingCount = Math.Min(
            layout.IntermediateLandingStartsLeft.Count,
            layout.IntermediateLandingEndsLeft.Count);
        for (int i = 0; i < landingCount; i++)
        {
            NosingPoint start = layout.IntermediateLandingStartsLeft[i];
            NosingPoint end = layout.IntermediateLandingEndsLeft[i];
            (double startX, double startY, double acrossMm) =
                layout.LandingPlateOrigin(start);
            (double endX, double endY, _) = layout.LandingPlateOrigin(end);

            double acrossX = -start.DirY;
            double acrossY = start.DirX;
            double leftStartX = startX + acrossX * acrossMm;
            double leftStartY = startY + acrossY * acrossMm;
            double leftEndX = endX + acrossX * acrossMm;
            double leftEndY = endY + acrossY * acrossMm;
            // All four corners take the start point's Z, so the rectangle is flat even if the end
            // point differs.
            double surfaceZ = start.Z;

            start = new NosingPoint { X = startX, Y = startY, Z = surfaceZ };
            end = new NosingPoint { X = endX, Y = endY, Z = surfaceZ };

            // The first corner is repeated as the fifth vertex to close the outline.
            var vertices = new List<Point3d>
            {
                new Point3d(start.X, start.Y, surfaceZ),
                new Point3d(end.X, end.Y, surfaceZ),
                new Point3d(leftEndX, leftEndY, surfaceZ),
                new Point3d(leftStartX, leftStartY, surfaceZ),
                new Point3d(start.X, start.Y, surfaceZ),
            };

            AppendPolyline3d(tr, modelSpace, vertices,
                Color.FromColorIndex(ColorMethod.ByAci, 1));
            count++;
        }

        return count;
    }

    /// <summary>
    /// Draws one red line across the full stair width at the top landing level, or returns 0 when
    /// there is no top landing.
    /// </summary>
    private static int AppendTopLandingMark(
        Transaction tr,
        BlockTableRecord modelSpace,
        NosingLayout layout)
    {
        if (layout.TopLandingLeft == null)
            return 0;
        NosingPoint p = layout.TopLandingLeft;
        (double rightX, double rightY) = WidthOffset(p, layout.StairWidthMm);
        AppendPolyline3d(tr, modelSpace, new[]
        {
            new Point3d(p.X, p.Y, p.Z),
            new Point3d(rightX, rightY, p.Z)
        }, Color.FromColorIndex(ColorMethod.ByAci, 1));
        return 1;
    }

    /// <summary>
    /// Draws one closed flat rectangle per left nosing: the left nosing, one going ahead of it, the
    /// same point on the right edge, then the right nosing, all at the nosing's Z.
    /// </summary>
    private static int AppendTreadOutlines(
        Transaction tr,
        BlockTableRecord modelSpace,
        NosingLayout layout)
    {
        int count = 0;
        double going = layout.GoingMm;
        Color c = Color.FromColorIndex(ColorMethod.ByAci, 4);

        foreach (NosingPoint n in layout.LeftNosings)
        {
            (double ax1, double ay1) = AlongOffset(n.X, n.Y, n.DirX, n.DirY, going);
            (double rx, double ry) = WidthOffset(n, layout.StairWidthMm);
            (double ax2, double ay2) = AlongOffset(rx, ry, n.DirX, n.DirY, going);

            double z = n.Z;
            var pts = new List<Point3d>
            {
                new Point3d(n.X, n.Y, z),
                new Point3d(ax1, ay1, z),
                new Point3d(ax2, ay2, z),
                new Point3d(rx, ry, z),
                new Point3d(n.X, n.Y, z)
            };
            AppendPolyline3d(tr, modelSpace, pts, c);
            count++;
        }

        return count;
    }

    /// <summary>
    /// Moves the point by acrossMm along StairPlanMath.WidthVec. A zero width vector falls back to
    /// +Y, so the offset never collapses onto the point.
    /// </summary>
    private static (double X, double Y) WidthOffset(NosingPoint p, double acrossMm)
    {
        (double wx, double wy) = StairPlanMath.WidthVec(p.DirX, p.DirY);
        if (Math.Abs(wx) < 1e-12 && Math.Abs(wy) < 1e-12)
            wy = 1;
        return (p.X + wx * acrossMm, p.Y + wy * acrossMm);
    }

    /// <summary>
    /// Normalizes the direction before scaling, so only its heading matters, and a zero direction
    /// falls back to +X. For example, direction (3, 4) at 10 mm moves the point by (6, 8).
    /// </summary>
    private static (double X, double Y) AlongOffset(
        double x, double y, double dirX, double dirY, double distMm)
    {
        double len = Math.Sqrt(dirX * dirX + dirY * dirY);
        if (len < 1e-12)
            { dirX = 1; dirY = 0; len = 1; }
        dirX /= len; dirY /= len;
        return (x + dirX * distMm, y + dirY * distMm);
    }

    /// <summary>
    /// The polyline is appended to model space and the transaction before any vertex is added. Each
    /// vertex is then registered with the transaction as a database object of its own.
    /// </summary>
    private static void AppendPolyline3d(
        Transaction tr,
        BlockTableRecord modelSpace,
        IReadOnlyList<Point3d> vertices,
        Color color)
    {
        var pl = new Polyline3d();
        modelSpace.AppendEntity(pl);
        tr.AddNewlyCreatedDBObject(pl, true);

        foreach (Point3d v in vertices)
        {
            var vert = new PolylineVertex3d(v);
            pl.AppendVertex(vert);
            tr.AddNewlyCreatedDBObject(vert, true);
        }

        // Colour and layer are applied after the vertices, so every polyline ends up on the
        // construction layer.
        pl.Color = color;
        LayerHelper.SetLayer(pl, ConstructionLayerName);
    }

    /// <summary>
    /// Creates one point entity on the construction layer inside the caller's transaction.
    /// </summary>
    private static void AppendPoint(
        Transaction tr,
        BlockTableRecord modelSpace,
        double x,
        double y,
        double z)
    {
        var p = new DBPoint(new Point3d(x, y, z));
        modelSpace.AppendEntity(p);
        tr.AddNewlyCreatedDBObject(p, true);
        LayerHelper.SetLayer(p, ConstructionLayerName);
    }

    /// <summary>
    /// Draws three vertical lines from audit.StubBotZ to audit.TopZ at the tread rear, near flange
    /// and web face, plus one horizontal line at ContactTopZ from the tread rear to the web face.
    /// The returned count is always 4 on success.
    /// </summary>
    public static int CreateMezzHeadGuides(
        NosingLayout layout, MezzHeadAudit audit, double y)
    {
        ArgumentNullException.ThrowIfNull(layout);
        ArgumentNullException.ThrowIfNull(audit);
        Document doc = Application.DocumentManager.MdiActiveDocument
            ?? throw new InvalidOperationException("No active AutoCAD / Advance Steel document.");
        Database db = doc.Database;
        int count = 0;
        using (doc.LockDocument())
        using (Transaction tr = db.TransactionManager.StartTransaction())
        {
            LayerHelper.EnsureLayers(db, tr);
            BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            BlockTableRecord modelSpace = (BlockTableRecord)tr.GetObject(
                bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
            Color stubColor = Color.FromColorIndex(ColorMethod.ByAci, 2);
            Color noseColor = Color.FromColorIndex(ColorMethod.ByAci, 4);
            Color webColor = Color.FromColorIndex(ColorMethod.ByAci, 1);

            // gy is the plan Y of the guide, and each call adds one vertical line and increments
            // the shared count.
            void Vert(double x, double gy, Color color)
            {
                AppendPolyline3d(tr, modelSpace, new[]
                {
                    new Point3d(x, gy, audit.StubBotZ),
                    new Point3d(x, gy, audit.TopZ)
                }, color);
                count++;
            }

            Vert(audit.TreadRearX, audit.TreadRearY, stubColor);
            Vert(audit.NearFlangeX, audit.NearFlangeY, noseColor);
            Vert(audit.WebFaceX, audit.WebFaceY, webColor);
            AppendPolyline3d(tr, modelSpace, new[]
            {
                new Point3d(audit.TreadRearX, audit.TreadRearY, audit.ContactTopZ),
                new Point3d(audit.WebFaceX, audit.WebFaceY, audit.ContactTopZ)
            }, webColor);
            count++;
            tr.Commit();
        }
        return count;
    }
}
