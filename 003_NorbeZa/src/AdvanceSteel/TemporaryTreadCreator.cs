/*
 * Builds temporary stair solids in the active drawing's model space. Each tread or landing gets a
 * deck box, an optional front riser plate, an optional rear upstand plate and an optional nosing
 * strip. CreateTreadSolids runs treads, then landings, then the optional top tread through
 * AppendFoldedTread inside one locked transaction. AppendFoldedTread lays out geometry with the
 * run along +X and the width along +Y from the nosing corner. AppendBox and AppendRotatedPlate
 * then apply the yaw from PlanRotation, which turns everything about that corner.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using NorbeZa.Models;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace NorbeZa.AdvanceSteel;

/// <summary>
/// Temporary tread / landing solids with optional front riser fold and rear upstand, each fold plate rotated about Y
/// by the fold angle. Optional contrast nosing strip on treads, and on landings that include a front nosing.
/// </summary>
public static class TemporaryTreadCreator
{
    public static int CreateTreadSolids(
        IReadOnlyList<TemporaryTreadSolid> treads,
        IReadOnlyList<TemporaryLandingSolid> landings,
        double nosingStripWidthMm,
        TemporaryTopTreadSolid? topTread = null)
    {
        ArgumentNullException.ThrowIfNull(treads);
        ArgumentNullException.ThrowIfNull(landings);

        var doc = Application.DocumentManager.MdiActiveDocument
                  ?? throw new InvalidOperationException("No active AutoCAD / Advance Steel document.");
        var db = doc.Database;
        // This sums the counts from AppendFoldedTread, which increments for each part it requests.
        var created = 0;

        using (doc.LockDocument())
        using (var tr = db.TransactionManager.StartTransaction())
        {
            LayerHelper.EnsureLayers(db, tr);
            var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            var modelSpace = (BlockTableRecord)tr.GetObject(
                bt[BlockTableRecord.ModelSpace],
                OpenMode.ForWrite);

            // Deck and fold plates take the tread or landing colour; the upstand colour is passed
            // only as the nosing strip colour.
            var treadColor = Color.FromColorIndex(ColorMethod.ByAci, 8);
            var upstandColor = Color.FromColorIndex(ColorMethod.ByAci, 2);
            var landingColor = Color.FromColorIndex(ColorMethod.ByAci, 9);

            foreach (var t in treads)
            {
                created += AppendFoldedTread(
                    tr,
                    modelSpace,
                    t.NosingX,
                    t.NosingYLeft,
                    t.NosingZ,
                    t.DirX,
                    t.DirY,
                    t.DeckLengthMm,
                    t.WidthMm,
                    t.ThicknessMm,
                    t.RiserFoldMm,
                    t.RearUpstandHeightMm,
                    t.FoldAngleDegrees,
                    nosingStripWidthMm,
                    treadColor,
                    upstandColor);
            }

            foreach (var landing in landings)
            {
                // A landing with no positive deck length is skipped whole, folds included.
                if (landing.DeckLengthMm <= 0)
                {
                    continue;
                }

                created += AppendFoldedTread(
                    tr,
                    modelSpace,
                    landing.StartX,
                    landing.YLeft,
                    landing.ZTop,
                    landing.DirX,
                    landing.DirY,
                    landing.DeckLengthMm,
                    landing.WidthMm,
                    landing.ThicknessMm,
                    landing.FrontRiserHeightMm,
                    landing.RearUpstandHeightMm,
                    landing.FoldAngleDegrees,
                    landing.IncludeFrontNosing ? nosingStripWidthMm : 0,
                    landingColor,
                    upstandColor);
            }

            if (topTread != null)
            {
                // The top tread never has a rear upstand, and its deck length comes from LengthMm.
                created += AppendFoldedTread(
                    tr,
                    modelSpace,
                    topTread.NosingX,
                    topTread.NosingYLeft,
                    topTread.NosingZ,
                    topTread.DirX,
                    topTread.DirY,
                    topTread.LengthMm,
                    topTread.WidthMm,
                    topTread.ThicknessMm,
                    topTread.RiserFoldMm,
                    0,
                    topTread.FoldAngleDegrees,
                    nosingStripWidthMm,
                    treadColor,
                    upstandColor);
            }

            tr.Commit();
            return created;
        }
    }

    // --------------------------------------------------------------
    //  Tread (origin at nosing / front inner corner at inner edge)
    // --------------------------------------------------------------

    private static int AppendFoldedTread(
        Transaction tr,
        BlockTableRecord modelSpace,
        double nosingX,
        double yLeft,
        double nosingZ,
        double dirX,
        double dirY,
        double deckLengthMm,
        double widthMm,
        double thicknessMm,
        double riserFoldMm,
        double rearUpstandHeightMm,
        double foldAngleDegrees,
        double nosingStripWidthMm,
        Color treadColor,
        Color nosingColor)
    {
        var solids = 0;
        // The width midline is the hinge for both plates, whose local Y runs from -w/2 to +w/2 so
        // they span the full width.
        var yCenter = yLeft + (widthMm * 0.5);
        var lean = Calculations.TreadFoldGeometry.LeanFromVerticalRadians(foldAngleDegrees);
        // The yaw pivots about (nosingX, yLeft, nosingZ), so that corner stays fixed whatever the
        // direction.
        var plan = PlanRotation(nosingX, yLeft, nosingZ, dirX, dirY);

        // The deck top face is at nosingZ. For nosing (0,0,1000), deck 250, width 900 and
        // thickness 5, the box spans x 0..250, y 0..900 and z 995..1000.
        AppendBox(
            tr,
            modelSpace,
            new Point3d(nosingX, yLeft, nosingZ - thicknessMm),
            deckLengthMm,
            widthMm,
            thicknessMm,
            treadColor,
            "Stair Solids",
            plan);
        // This counts the deck even when AppendBox gets a non-positive size and adds nothing.
        solids++;

        // Front riser fold: plate below the nosing edge, leaning by the fold angle.
        if (riserFoldMm > 0)
        {
            // The riser plate hangs from the nosing edge down to -faceLen and is one thickness
            // deep beyond the nosing along the run. It is then tilted by -lean about Y through the
            // hinge.
            var faceLen = Calculations.TreadFoldGeometry.FaceLengthForVertical(riserFoldMm, foldAngleDegrees);
            AppendRotatedPlate(
                tr,
                modelSpace,
                new Point3d(0, -widthMm * 0.5, -faceLen),
                thicknessMm,
                widthMm,
                faceLen,
                new Point3d(nosingX, yCenter, nosingZ),
                -lean,
                treadColor,
                "Stair Solids",
                plan);
            solids++;
        }

        // Rear upstand: plate above back of deck, leaning by the fold angle.
        if (rearUpstandHeightMm > 0)
        {
            var faceLen = Calculations.TreadFoldGeometry.FaceLengthForVertical(rearUpstandHeightMm, foldAngleDegrees);
            // The upstand hinge is the back top edge of the deck. Its local X from -thickness to 0
            // keeps the plate inside the deck's footprint, and it rises from the deck top.
            var routeXInner = nosingX + deckLengthMm;
            AppendRotatedPlate(
                tr,
                modelSpace,
                new Point3d(-thicknessMm, -widthMm * 0.5, 0),
                thicknessMm,
                widthMm,
                faceLen,
                new Point3d(routeXInner, yCenter, nosingZ),
                -lean,
                treadColor,
                "Stair Solids",
                plan);
            solids++;
        }

        if (nosingStripWidthMm > 0)
        {
            // The strip is clamped to the deck length, so a 55 mm strip on a 40 mm deck gives 40.
            // Its thickness is half the deck thickness with a 1 mm floor, and it sits on top of
            // the deck from the nosing edge.
            var stripLen = Math.Min(nosingStripWidthMm, deckLengthMm);
            AppendBox(
                tr,
                modelSpace,
                new Point3d(nosingX, yLeft, nosingZ),
                stripLen,
                widthMm,
                Math.Max(1.0, thicknessMm * 0.5),
                nosingColor,
                "Stair Nosings",
                plan);
            solids++;
        }

        return solids;
    }

    /// <summary>Yaw to match parent tread/landing direction; plan origin is front inner m/c at nosing.</summary>
    private static Matrix3d PlanRotation(double x, double y, double z, double dirX, double dirY)
    {
        // Direction (1,0) gives yaw 0 and the identity. Direction (0,1) gives 90°. A zero
        // direction gives atan2(0,0) = 0, so nothing is rotated.
        var yaw = Math.Atan2(dirY, dirX);
        if (Math.Abs(yaw) < 1e-12)
        {
            return Matrix3d.Identity;
        }

        return Matrix3d.Rotation(yaw, Vector3d.ZAxis, new Point3d(x, y, z));
    }

    /// <summary>
    /// Plate spec in local axes: min corner <paramref name="localMin"/>, full sizes, then rotate about world Y.
    /// </summary>
    private static void AppendRotatedPlate(
        Transaction tr,
        BlockTableRecord modelSpace,
        Point3d localMin,
        double localDx,
        double localDy,
        double localDz,
        Point3d rotationAxisPoint,
        double rotationRadians,
        Color color,
        string layerName,
        Matrix3d plan)
    {
        // A non-positive size adds nothing.
        if (localDx <= 0 || localDy <= 0 || localDz <= 0)
        {
            return;
        }

        var solid = new Solid3d();
        solid.SetDatabaseDefaults();
        solid.CreateBox(localDx, localDy, localDz);

        var localCentre = new Point3d(
            localMin.X + (localDx * 0.5),
            localMin.Y + (localDy * 0.5),
            localMin.Z + (localDz * 0.5));
        // Local coordinates are relative to the hinge point. The box, created centred on the
        // origin, moves to hinge plus local centre.
        solid.TransformBy(
            Matrix3d.Displacement(new Vector3d(
                rotationAxisPoint.X + localCentre.X,
                rotationAxisPoint.Y + localCentre.Y,
                rotationAxisPoint.Z + localCentre.Z)));

        if (Math.Abs(rotationRadians) > 1e-12)
        {
            // The lean about world Y comes before the plan yaw, while Y is still the width axis.
            // Yawing first would tilt non-X plates about the wrong axis.
            solid.TransformBy(Matrix3d.Rotation(rotationRadians, Vector3d.YAxis, rotationAxisPoint));
        }

        if (!plan.IsEqualTo(Matrix3d.Identity))
        {
            solid.TransformBy(plan);
        }

        solid.Color = color;
        LayerHelper.SetLayer(solid, layerName);
        modelSpace.AppendEntity(solid);
        tr.AddNewlyCreatedDBObject(solid, true);
    }

    /// <summary>
    /// Places an axis-aligned box by its minimum corner, then applies the plan yaw.
    /// </summary>
    private static void AppendBox(
        Transaction tr,
        BlockTableRecord modelSpace,
        Point3d minCorner,
        double dx,
        double dy,
        double dz,
        Color color,
        string layerName,
        Matrix3d plan)
    {
        if (dx <= 0 || dy <= 0 || dz <= 0)
        {
            return;
        }

        var solid = new Solid3d();
        solid.SetDatabaseDefaults();
        solid.CreateBox(dx, dy, dz);

        var centre = new Point3d(
            minCorner.X + (dx * 0.5),
            minCorner.Y + (dy * 0.5),
            minCorner.Z + (dz * 0.5));
        // CreateBox centres the box on the origin, so moving it by the centre puts its minimum
        // corner at minCorner.
        solid.TransformBy(Matrix3d.Displacement(centre.GetAsVector()));
        if (!plan.IsEqualTo(Matrix3d.Identity))
        {
            solid.TransformBy(plan);
        }

        solid.Color = color;
        LayerHelper.SetLayer(solid, layerName);
        modelSpace.AppendEntity(solid);
        tr.AddNewlyCreatedDBObject(solid, true);
    }
}
