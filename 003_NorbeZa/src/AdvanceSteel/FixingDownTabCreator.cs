/*
 * For each tab spec this builds a horizontal Advance Steel plate whose outline is placed one
 * thickness above the finished floor level. It then assigns the plate's layer and element
 * properties, optionally rounds its free-edge corners and adds an M12 hole pattern. Each tab is
 * built inside its own model transaction, and its round holes are finalized after that transaction
 * returns. Failures are collected per tab with an LH/RH label, and the method throws only when no
 * tab at all was created. The AutoCAD layers are ensured once, before the loop.
 */
using System;
using System.Collections.Generic;
using NorbeZa.Calculations;
using NorbeZa.Configuration;
using NorbeZa.Models;
using NorbeZa.Support;
using Autodesk.AdvanceSteel.CADAccess;
using Autodesk.AdvanceSteel.CADLink.Database;
using Autodesk.AdvanceSteel.Geometry;
using Autodesk.AdvanceSteel.Modelling;
using Autodesk.AutoCAD.ApplicationServices;
using Core = Autodesk.AutoCAD.ApplicationServices.Core;

namespace NorbeZa.AdvanceSteel;

/// <summary>
/// Creates horizontal quarter-disc fixing land tabs (Advance Steel plates, thickness down from FFL) plus M12 floor-fixing holes.
/// </summary>
public static class FixingDownTabCreator
{
    public static (int createdCount, IReadOnlyList<string> errors) Create(
        IReadOnlyList<FixingDownTabSpec> tabs,
        SectionDefaults sections)
    {
        ArgumentNullException.ThrowIfNull(tabs);
        ArgumentNullException.ThrowIfNull(sections);

        // An empty list returns before the drawing is touched, so no layers are created.
        if (tabs.Count == 0)
        {
            return (0, Array.Empty<string>());
        }

        EnsureAcadLayersExist();

        var created = 0;
        var errors = new List<string>();
        foreach (var spec in tabs)
        {
            var label = spec.IsLeft ? "LH" : "RH";
            try
            {
                // Assigned inside the transaction lambda and read after it, so they must live
                // outside the lambda.
                ObjectId? plateId = null;
                var patternIds = new List<ObjectId>();

                ModelTransaction.Execute(() =>
                {
                    (plateId, patternIds) = CreateOne(spec, sections);
                });

                // The tab is counted as soon as the transaction returns, so a later round-hole
                // failure adds an error but still leaves the tab counted.
                created++;

                try
                {
                    if (plateId != null)
                    {
                        // Hole finalization runs outside the model transaction and needs the ids
                        // that CreateOne produced.
                        BoltCreator.FinalizeFloorFixingRoundHoles(plateId, patternIds);
                    }
                }
                catch (Exception ex)
                {
                    errors.Add($"{label} round holes: {ex.Message}");
                }
            }
            catch (Exception ex)
            {
                errors.Add($"{label}: {ex.Message}");
            }
        }

        // If two tabs are given and both fail, this throws with the first message; if only one
        // fails, the method returns 1 and one error.
        if (created == 0)
        {
            var first = errors.Count > 0 ? errors[0] : "unknown fixing-tab error";
            throw new InvalidOperationException($"Advance Steel fixing-down tab API failed ({first}).");
        }

        return (created, errors);
    }

    private static (ObjectId plateId, List<ObjectId> patternIds) CreateOne(
        FixingDownTabSpec spec,
        SectionDefaults sections)
    {
        if (spec.OutlineXy.Count < 3)
        {
            throw new InvalidOperationException("Fixing tab outline needs at least 3 vertices.");
        }

        if (spec.ThicknessMm <= 0)
        {
            throw new InvalidOperationException("Fixing tab thickness must be > 0.");
        }

        // The outline plane is raised by one thickness, for example FFL 1000 and thickness 10 put
        // the outline at Z 1010.
        var topZ = spec.FflZ + spec.ThicknessMm;
        var plane = new Plane(
            new Point3d(spec.OutlineXy[0].X, spec.OutlineXy[0].Y, topZ),
            Vector3d.kXAxis,
            Vector3d.kYAxis);

        var points = new Point3d[spec.OutlineXy.Count];
        for (var i = 0; i < spec.OutlineXy.Count; i++)
        {
            var p = spec.OutlineXy[i];
            points[i] = new Point3d(p.X, p.Y, topZ);
        }

        var plate = new Plate(plane, points)
        {
            Thickness = spec.ThicknessMm
        };

        // The layer is set again after the element properties are applied, so the final layer on
        // the tab is this one.
        TrySetLayer(plate, "Stair Fixing tabs");
        plate.WriteToDb();
        plate.Portioning = 0.0;
        AsElementProps.Apply(plate, "Tab_Plate", AsElementProps.PlateGrade(null), null, "Stair Fixing tabs");
        TrySetLayer(plate, "Stair Fixing tabs");

        if (spec.FilletRadiusMm > 0)
        {
            ApplyFreeEdgeFillets(plate, spec);
        }

        var patternIds = new List<ObjectId>();
        // A hole is made only when a centre is given and the diameter is at least 1 mm; the
        // diameter itself is not used beyond this check, because an M12 pattern is placed.
        if (spec.HoleCenterXy is { } hole && spec.HoleDiameterMm >= 1.0)
        {
            var holeTopZ = spec.FflZ + spec.ThicknessMm;
            BoltCreator.AddMultifixM12OnPlate(
                plate,
                new[] { (hole.X, hole.Y, holeTopZ) },
                patternIds);
        }

        return (plate.GetObjectId(), patternIds);
    }

    private static void ApplyFreeEdgeFillets(Plate plate, FixingDownTabSpec spec)
    {
        var topZ = spec.FflZ + spec.ThicknessMm;
        // Each calculated corner is lifted to the outline height and matched to a plate vertex;
        // corners with no nearby vertex are skipped.
        var corners = FixingDownTabCalculator.FreeEdgeCorners(spec);
        foreach (var corner in corners)
        {
            var p = new Point3d(corner.X, corner.Y, topZ);
            if (!plate.GetVertexNear(p, out var vertIndex))
            {
                continue;
            }

            var fillet = new PlateFeatVertFillet(
                0,
                checked((short)vertIndex),
                spec.FilletRadiusMm,
                FilerObject.eFilletTypes.kCurved);
            plate.AddFeature(fillet);
            fillet.WriteToDb();
        }
    }

    private static void EnsureAcadLayersExist()
    {
        var doc = Core.Application.DocumentManager.MdiActiveDocument;
        // When no document is active, layer creation is skipped without an error.
        if (doc is null)
        {
            return;
        }

        var db = doc.Database;
        using (doc.LockDocument())
        using (var tr = db.TransactionManager.StartTransaction())
        {
            LayerHelper.EnsureLayers(db, tr);
            tr.Commit();
        }
    }

    /// <summary>
    /// Both ways of setting the layer are tried, and each swallows its own failure, so a layer
    /// problem never aborts a tab.
    /// </summary>
    private static void TrySetLayer(Plate plate, string layerName)
    {
        try
        {
            plate.Layer = layerName;
        }
        catch
        {
            // ignore
        }

        try
        {
            plate.SetLayer(layerName, true);
        }
        catch
        {
            // ignore
        }
    }
}
