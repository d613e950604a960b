/*
 * Builds temporary L-shaped angle solids in the active drawing's model space, each angle made of
 * two rectangular boxes that share a heel corner and run the plan's length. The plan-based
 * CreateAngleSolids locks the document, opens one transaction and ensures layers, then hands each
 * plan to AppendLSection. AppendLSection normalises the length, inward and downward directions and
 * calls AppendOrientedBox twice, swapping the leg and thickness axes. The spec-based overload
 * turns each spec into a plan running along world X and delegates. Solids are committed together,
 * and the return value counts them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using NorbeZa.Models;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace NorbeZa.AdvanceSteel;

/// <summary>
/// Temporary 2-segment L support angles (<see cref="SupportAnglePlan"/>), swept along the plan length.
/// </summary>
public static class TemporarySupportAngleCreator
{
    public const double DefaultLegMm = 50.0;
    public const double DefaultThicknessMm = 5.0;

    public static int CreateAngleSolids(
        IReadOnlyList<SupportAnglePlan> plans,
        double legMm = DefaultLegMm,
        double thicknessMm = DefaultThicknessMm)
    {
        ArgumentNullException.ThrowIfNull(plans);
        // An empty list returns 0 before the active document is touched, so no open drawing is
        // needed for that case.
        if (plans.Count == 0)
        {
            return 0;
        }

        var doc = Application.DocumentManager.MdiActiveDocument
                  ?? throw new InvalidOperationException("No active AutoCAD / Advance Steel document.");
        var db = doc.Database;
        var created = 0;
        // One colour object is shared by every solid this call creates.
        var color = Color.FromColorIndex(ColorMethod.ByAci, 4);

        // The lock and the single transaction cover all plans, so solids are committed only after
        // every plan has been appended; an exception before Commit disposes the transaction
        // without committing.
        using (doc.LockDocument())
        using (var tr = db.TransactionManager.StartTransaction())
        {
            LayerHelper.EnsureLayers(db, tr);
            var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            var modelSpace = (BlockTableRecord)tr.GetObject(
                bt[BlockTableRecord.ModelSpace],
                OpenMode.ForWrite);

            foreach (var plan in plans)
            {
                // AppendLSection returns 0 or 2, so the total is twice the number of plans it
                // accepted.
                created += AppendLSection(tr, modelSpace, plan, legMm, thicknessMm, color);
            }

            tr.Commit();
            return created;
        }
    }

    /// <summary>Legacy spec bridge (one plan per angle).</summary>
    public static int CreateAngleSolids(
        IReadOnlyList<SupportAngleSpec> angles,
        double legMm = DefaultLegMm,
        double thicknessMm = DefaultThicknessMm)
    {
        // Each spec becomes a plan with constant Y and Z running along world +X, with down along
        // -Z and inward along +Y for left angles or -Y otherwise. LengthMm is copied from the
        // spec, not derived from StartX and EndX.
        ArgumentNullException.ThrowIfNull(angles);
        return CreateAngleSolids(
            angles.Select(a => new SupportAnglePlan
            {
                TreadIndex = a.TreadIndex,
                IsLeft = a.IsLeft,
                StartX = a.StartX,
                StartY = a.Y,
                StartZ = a.Z,
                EndX = a.EndX,
                EndY = a.Y,
                EndZ = a.Z,
                LengthDirX = 1,
                LengthDirY = 0,
                LengthDirZ = 0,
                InwardX = 0,
                InwardY = a.IsLeft ? 1.0 : -1.0,
                InwardZ = 0,
                DownwardX = 0,
                DownwardY = 0,
                DownwardZ = -1,
                LengthMm = a.LengthMm,
                DeckLengthMm = a.DeckLengthMm,
                DeckCentreX = a.DeckCentreX,
                DeckCentreY = a.Y
            }).ToList(),
            legMm,
            thicknessMm);
    }

    /// <summary>
    /// Two slabs: horizontal leg (thin along down) and vertical leg (thin along inward), both along <paramref name="plan"/> length.
    /// </summary>
    private static int AppendLSection(
        Transaction tr,
        BlockTableRecord modelSpace,
        SupportAnglePlan plan,
        double legMm,
        double thicknessMm,
        Color color)
    {
        // A zero or negative length, leg or thickness skips the plan and adds no solids.
        var len = plan.LengthMm;
        if (len <= 0 || legMm <= 0 || thicknessMm <= 0)
        {
            return 0;
        }

        // The explicit length direction wins, and start-to-end is only the fallback when it is
        // near zero. For example, direction (0,0,0) with start (0,0,0) and end (1200,0,0) gives
        // +X.
        var lengthDir = new Vector3d(plan.LengthDirX, plan.LengthDirY, plan.LengthDirZ);
        if (lengthDir.Length < 1e-9)
        {
            lengthDir = new Vector3d(
                plan.EndX - plan.StartX,
                plan.EndY - plan.StartY,
                plan.EndZ - plan.StartZ);
        }

        // Both sources are degenerate here, so no direction can be formed.
        if (lengthDir.Length < 1e-9)
        {
            return 0;
        }

        lengthDir = lengthDir.GetNormal();
        // Inward has no fallback, so a zero inward vector skips the plan.
        var inward = new Vector3d(plan.InwardX, plan.InwardY, plan.InwardZ);
        if (inward.Length < 1e-9)
        {
            return 0;
        }

        inward = inward.GetNormal();
        var down = new Vector3d(plan.DownwardX, plan.DownwardY, plan.DownwardZ);
        if (down.Length < 1e-9)
        {
            // A missing downward vector defaults to world -Z.
            down = -Vector3d.ZAxis;
        }
        else
        {
            down = down.GetNormal();
        }

        // Both legs grow from the start point, one along inward and one along down, so the start
        // point is the outer corner of the L.
        var heel = new Point3d(plan.StartX, plan.StartY, plan.StartZ);

        // Horizontal leg: thin along down, runs along plan length, extends inward.
        AppendOrientedBox(
            tr,
            modelSpace,
            heel,
            lengthDir,
            inward,
            down,
            len,
            legMm,
            thicknessMm,
            color);

        // Vertical leg: thin along inward, extends down.
        AppendOrientedBox(
            tr,
            modelSpace,
            heel,
            lengthDir,
            down,
            inward,
            len,
            legMm,
            thicknessMm,
            color);

        // The count is fixed because AppendOrientedBox has no early exit.
        return 2;
    }

    private static void AppendOrientedBox(
        Transaction tr,
        BlockTableRecord modelSpace,
        Point3d heel,
        Vector3d alongLength,
        Vector3d alongLeg,
        Vector3d alongThick,
        double len,
        double leg,
        double thick,
        Color color)
    {
        var solid = new Solid3d();
        solid.SetDatabaseDefaults();
        // CreateBox makes a box centred on the origin, with len on X, leg on Y and thick on Z.
        solid.CreateBox(len, leg, thick);

        // The centre sits half of each size from the heel along its axis, so the box's minimum
        // corner lands on the heel. For heel (0,0,0), length +X, leg +Y, thickness -Z and sizes
        // 1000, 50 and 5, the centre is (500, 25, -2.5).
        var centre = heel
                     + alongLength * (len * 0.5)
                     + alongLeg * (leg * 0.5)
                     + alongThick * (thick * 0.5);

        // This maps world X, Y and Z onto the length, leg and thickness axes and moves the origin
        // to the centre.
        var xf = Matrix3d.AlignCoordinateSystem(
            Point3d.Origin,
            Vector3d.XAxis,
            Vector3d.YAxis,
            Vector3d.ZAxis,
            centre,
            alongLength,
            alongLeg,
            alongThick);

        solid.TransformBy(xf);
        solid.Color = color;
        LayerHelper.SetLayer(solid, "Stair RSA Audit");
        modelSpace.AppendEntity(solid);
        tr.AddNewlyCreatedDBObject(solid, true);
    }
}
