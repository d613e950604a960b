/*
 * Creates placeholder round-bar solids for handrail segments in the active drawing's model space.
 * CreateSolids locks the document, opens one transaction, ensures layers, counts the segments
 * AppendCylinder accepts, then commits. AppendCylinder builds a cylinder standing on the origin
 * along +Z, rotates +Z onto the segment direction and moves it to the start point.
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
/// Placeholder solid cylinders for top handrail segments (temporary model path).
/// </summary>
public static class TemporaryTopHandrailCreator
{
    /// <summary>Default outer diameter in mm.</summary>
    public const double DefaultOuterDiameterMm = 42.4;

    public static int CreateSolids(
        IReadOnlyList<HandrailSegment> segments,
        double outerDiameterMm = DefaultOuterDiameterMm)
    {
        ArgumentNullException.ThrowIfNull(segments);
        if (segments.Count == 0)
        {
            return 0;
        }

        var doc = Application.DocumentManager.MdiActiveDocument
                  ?? throw new InvalidOperationException("No active AutoCAD / Advance Steel document.");
        var db = doc.Database;
        var created = 0;
        // The radius is half the diameter, with a 1 mm floor: the default 42.4 gives 21.2, and 0
        // or a negative diameter gives 1.0.
        var radius = Math.Max(1.0, outerDiameterMm * 0.5);
        var color = Color.FromColorIndex(ColorMethod.ByAci, 4);

        using (doc.LockDocument())
        using (var tr = db.TransactionManager.StartTransaction())
        {
            LayerHelper.EnsureLayers(db, tr);
            var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            var modelSpace = (BlockTableRecord)tr.GetObject(
                bt[BlockTableRecord.ModelSpace],
                OpenMode.ForWrite);

            // A rejected segment is skipped without stopping the loop, so the result counts only
            // the cylinders actually added.
            foreach (var seg in segments)
            {
                if (AppendCylinder(tr, modelSpace, seg, radius, color))
                {
                    created++;
                }
            }

            tr.Commit();
            return created;
        }
    }

    private static bool AppendCylinder(
        Transaction tr,
        BlockTableRecord modelSpace,
        HandrailSegment seg,
        double radius,
        Color color)
    {
        // The cylinder height comes from LengthMm, while its direction comes from the endpoints.
        // Either one below 1 mm skips the segment.
        var len = seg.LengthMm;
        if (len < 1.0 || radius <= 0)
        {
            return false;
        }

        var p0 = new Point3d(seg.StartX, seg.StartY, seg.StartZ);
        var p1 = new Point3d(seg.EndX, seg.EndY, seg.EndZ);
        var axis = p1 - p0;
        if (axis.Length < 1.0)
        {
            return false;
        }

        var solid = new Solid3d();
        solid.SetDatabaseDefaults();
        // Equal base, cross and top radii give a cylinder centred on the origin, spanning z from
        // -len/2 to len/2.
        solid.CreateFrustum(len, radius, radius, radius);
        // Shifting up by half the length puts the base on the origin, so the later rotation pivots
        // about the segment start.
        solid.TransformBy(
            Matrix3d.Displacement(new Vector3d(0.0, 0.0, len * 0.5)));

        var z = Vector3d.ZAxis;
        var dir = axis.GetNormal();
        var startXf = Matrix3d.Displacement(p0.GetAsVector());
        // There are three cases. Along +Z the cylinder is only translated. Along -Z the cross
        // product would be zero, so it is turned 180° about X. Any other direction rotates about
        // z×dir. The product applies the rotation first, then the move to p0.
        if (!dir.IsEqualTo(z, new Tolerance(1e-9, 1e-9)))
        {
            if (dir.IsEqualTo(-z, new Tolerance(1e-9, 1e-9)))
            {
                startXf = Matrix3d.Displacement(p0.GetAsVector())
                          * Matrix3d.Rotation(Math.PI, Vector3d.XAxis, Point3d.Origin);
            }
            else
            {
                // For a segment from (0,0,0) to (1000,0,0), the axis is Z×X = +Y and the angle is
                // 90°, which turns +Z onto +X.
                var axisRot = z.CrossProduct(dir);
                // A cross product too short to normalise skips the segment.
                if (axisRot.Length < 1e-12)
                {
                    return false;
                }

                axisRot = axisRot.GetNormal();
                var angle = z.GetAngleTo(dir);
                startXf = Matrix3d.Displacement(p0.GetAsVector())
                          * Matrix3d.Rotation(angle, axisRot, Point3d.Origin);
            }
        }

        solid.TransformBy(startXf);
        solid.Color = color;
        LayerHelper.SetLayer(solid, "Stair Handrail Audit");
        modelSpace.AppendEntity(solid);
        tr.AddNewlyCreatedDBObject(solid, true);
        return true;
    }
}
