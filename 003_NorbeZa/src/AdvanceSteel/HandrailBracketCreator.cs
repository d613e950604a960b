/*
 * For each bracket spec this draws a wall-handrail bracket from two plates: a 40 mm radius disk
 * set off from the rail toward the wall, and an 8 mm deep arm bridging from just outside the tube
 * to the disk. Set-screw patterns are placed on the disk. The spec's along, to-wall and up
 * directions are first rebuilt into perpendicular axes, with the up axis pointing upward. Each
 * bracket is built in its own model transaction. Its disk holes are then finalized with the same 5
 * mm hole and 2 mm allowance used to place the screws. Errors are collected per bracket, and the
 * method throws only if none was created.
 */
using System;
using System.Collections.Generic;
using NorbeZa.Calculations;
using NorbeZa.Configuration;
using NorbeZa.Models;
using NorbeZa.Support;
using Autodesk.AdvanceSteel.CADLink.Database;
using Autodesk.AdvanceSteel.Geometry;
using Autodesk.AdvanceSteel.Modelling;
using Autodesk.AutoCAD.ApplicationServices;
using Core = Autodesk.AutoCAD.ApplicationServices.Core;

namespace NorbeZa.AdvanceSteel;

/// <summary>
/// Creates independent wall-handrail brackets as simple Advance Steel plates:
/// vertical disk with screws + a short arm plate toward the rail.
/// No HSS, no boolean cuts — these never modify CHS rail centerlines.
/// </summary>
public static class HandrailBracketCreator
{
    /// <summary>
    /// Drawn disk (r=40, 8 thick) + arm plate with countersunk set screws on the disk.
    /// </summary>
    public static (int createdCount, string mode, IReadOnlyList<string> errors) Create(
        IReadOnlyList<HandrailBracketSpec> brackets,
        SectionDefaults sections)
    {
        ArgumentNullException.ThrowIfNull(brackets);
        ArgumentNullException.ThrowIfNull(sections);

        if (brackets.Count == 0)
        {
            return (0, string.Empty, Array.Empty<string>());
        }

        EnsureAcadLayersExist();

        var created = 0;
        var errors = new List<string>();
        foreach (var spec in brackets)
        {
            var label = spec.IsLeft ? "LH" : "RH";
            // The label carries the side and the origin X to one decimal, so each message
            // identifies its bracket.
            var where = $"{label} X={spec.OriginX:0.#}";
            try
            {
                ObjectId? diskId = null;
                var patternIds = new List<ObjectId>();

                ModelTransaction.Execute(() =>
                {
                    (diskId, patternIds) = CreateOne(spec, sections);
                });

                // The bracket is counted before its holes are finalized, so a hole failure is
                // reported but the bracket still counts.
                created++;

                try
                {
                    if (diskId != null)
                    {
                        // Only the disk id is passed here, together with the screw patterns; the
                        // arm plate receives no hole finalization.
                        BoltCreator.FinalizeFloorFixingRoundHoles(diskId, patternIds, 5.0, 2.0);
                    }
                }
                catch (Exception ex)
                {
                    errors.Add($"{where} round holes: {ex.Message}");
                }
            }
            catch (Exception ex)
            {
                errors.Add($"{where}: {ex.Message}");
            }
        }

        if (created == 0)
        {
            var first = errors.Count > 0 ? errors[0] : "unknown";
            throw new InvalidOperationException($"Wall-handrail bracket create failed. First error: {first}");
        }

        return (created, "drawn disk+arm", errors);
    }

    /// <summary>
    /// Disk + arm + set-screw patterns on the disk.
    /// </summary>
    private static (ObjectId diskId, List<ObjectId> patternIds) CreateOne(
        HandrailBracketSpec spec,
        SectionDefaults sections)
    {
        var origin = new Point3d(spec.OriginX, spec.OriginY, spec.OriginZ);
        // Unit returns a zero vector for near-zero input, which lets the checks below detect
        // missing axes.
        var axisAlong = Unit(spec.AxisAlongX, spec.AxisAlongY, spec.AxisAlongZ);
        var axisToWall = Unit(spec.AxisToWallX, spec.AxisToWallY, spec.AxisToWallZ);
        var axisUp = Unit(spec.AxisUpX, spec.AxisUpY, spec.AxisUpZ);

        // A missing up axis is first derived from along × to-wall, and then falls back to world Z
        // if that is also degenerate.
        if (axisUp.GetLength() < 1e-9)
        {
            axisUp = Cross(axisAlong, axisToWall);
        }

        if (axisUp.GetLength() < 1e-9)
        {
            axisUp = Vector3d.kZAxis;
        }

        axisUp = axisUp.Normalize();
        // Up is flipped to point upward, so the later cross products are taken from an upward
        // axis.
        if (axisUp.z < 0)
        {
            axisUp = Neg(axisUp);
        }

        // Recompute axisToWall = axisUp × axisAlong so the disk and arm are
        // exactly perpendicular regardless of how the inputs were chosen.
        axisToWall = Cross(axisUp, axisAlong);
        if (axisToWall.GetLength() < 1e-9)
        {
            axisToWall = Unit(spec.AxisToWallX, spec.AxisToWallY, spec.AxisToWallZ);
        }
        else
        {
            axisToWall = axisToWall.Normalize();
        }

        // Align the recomputed wall axis with the spec's wall direction.
        var (alignedX, alignedY, alignedZ) = HandrailBracketCalculator.AlignToWallWithSpec(
            axisToWall.x, axisToWall.y, axisToWall.z,
            spec.AxisToWallX, spec.AxisToWallY, spec.AxisToWallZ);
        axisToWall = new Vector3d(alignedX, alignedY, alignedZ);

        // Up is rebuilt from the aligned wall axis; if alignment flips to-wall to (0,-1,0), then
        // along (1,0,0) gives (0,0,-1), which is flipped back to (0,0,1) below.
        axisUp = Cross(axisAlong, axisToWall);
        if (axisUp.GetLength() < 1e-9)
        {
            // A degenerate result throws, and Create reports it as that bracket's error.
            throw new InvalidOperationException("Bracket up axis degenerate.");
        }

        axisUp = axisUp.Normalize();
        if (axisUp.z < 0)
        {
            axisUp = Neg(axisUp);
        }

        // Use the spec's stand-off; fall back to the calculated default when
        // the spec arrived without one.
        var standOff = spec.StandOffMm > 1.0
            ? spec.StandOffMm
            : HandrailBracketCalculator.StandOffMm(60.0, 42.4);
        // A missing tube diameter falls back to 42.4, giving an outer radius of 21.2.
        var chsOuterR = (spec.ChsOuterDiameterMm > 1.0 ? spec.ChsOuterDiameterMm : 42.4) * 0.5;
        var diskRadius = 40.0;
        var diskCenter = Add(origin, axisToWall, standOff);
        // The disk lies in the plane spanned by up and along, so its face points along the to-wall
        // axis, standOff away from the rail origin.
        var diskPlane = new Plane(diskCenter, axisUp, axisAlong);
        // A 24-sided polygon approximates the circle, with vertices 15 degrees apart.
        var diskVerts = CircleVerts(diskCenter, axisUp, axisAlong, diskRadius, 24);
        var diskPlate = WritePlate(diskPlane, diskVerts, 8.0, 0.0, sections);

        const double railHoleDiameterMm = 5.0;
        const double threadAllowanceMm = 2.0;

        // The 80 passed here equals the disk diameter, twice the 40 mm radius.
        var holeOffsets = HandrailBracketCalculator.BuildDiskHoleOffsets(
            80.0,
            railHoleDiameterMm,
            15.0);

        var boltPositions = new List<(double x, double y, double z)>(holeOffsets.Count);
        foreach (var (axialOffsetFromDiskFace, alongOffset) in holeOffsets)
        {
            // The first offset of each pair is applied along axisUp and the second along
            // axisAlong, both from the disk centre.
            var p = Add(Add(diskCenter, axisUp, axialOffsetFromDiskFace), axisAlong, alongOffset);
            boltPositions.Add((p.x, p.y, p.z));
        }

        var patternIds = new List<ObjectId>();
        // With no offsets, no screws are placed, but Create still runs hole finalization with an
        // empty pattern list.
        if (boltPositions.Count > 0)
        {
            BoltCreator.AddSetScrewsOnPlate(
                diskPlate,
                boltPositions,
                axisUp,
                axisAlong,
                railHoleDiameterMm,
                threadAllowanceMm,
                railHoleDiameterMm + threadAllowanceMm,
                "CSK Screw EN ISO 10642-Setless",
                "8.8",
                "noNaW",
                "BZP",
                true,
                20.0,
                null,
                patternIds,
                null,
                true);
        }

        // The arm starts 2 mm outside the tube surface, for example 21.2 + 2 = 23.2 from the
        // origin for a 42.4 tube.
        var armRootCenter = Add(origin, axisToWall, chsOuterR + 2.0);
        var armPlane = new Plane(armRootCenter, axisToWall, axisUp);
        var armWidth = 40.0;
        // With standOff 60 the arm is 60 − 23.2 = 36.8 long, so it ends exactly at the disk; short
        // stand-offs still get at least 10 mm.
        var armLength = Math.Max(10.0, standOff - chsOuterR - 2.0);
        var armThickness = 8.0;
        // The profile sits 8 mm deep just below the tube, between −chsOuterR − 8 and −chsOuterR
        // along up.
        var armVerts = new[]
        {
            Add(Add(armRootCenter, axisToWall, 0.0), axisUp, -chsOuterR - armThickness),
            Add(Add(armRootCenter, axisToWall, armLength), axisUp, -chsOuterR - armThickness),
            Add(Add(armRootCenter, axisToWall, armLength), axisUp, -chsOuterR),
            Add(Add(armRootCenter, axisToWall, 0.0), axisUp, -chsOuterR)
        };
        // armWidth is passed as the plate thickness, and portioning 0.5 is used for the arm, while
        // the disk uses 0.
        WritePlate(armPlane, armVerts, armWidth, 0.5, sections);

        return (diskPlate.GetObjectId(), patternIds);
    }

    private static Plate WritePlate(
        Plane plane,
        Point3d[] verts,
        double thicknessMm,
        double portioning,
        SectionDefaults sections)
    {
        var plate = new Plate(plane, verts)
        {
            Thickness = thicknessMm
        };
        TrySetLayer(plate, "Stair Handrail brackets");
        plate.WriteToDb();
        plate.Portioning = portioning;
        // A blank material name in the section defaults falls back to S275.
        AsElementProps.Apply(
            plate,
            "Plate",
            string.IsNullOrWhiteSpace(sections.MaterialName) ? "S275" : sections.MaterialName,
            null,
            "Stair Handrail brackets");
        TrySetLayer(plate, "Stair Handrail brackets");
        return plate;
    }

    private static Point3d[] CircleVerts(Point3d center, Vector3d e1, Vector3d e2, double radius, int n)
    {
        var pts = new Point3d[n];
        for (var i = 0; i < n; i++)
        {
            var a = 2.0 * Math.PI * i / n;
            // Vertex 0 lies at centre + radius·e1, and later vertices proceed toward e2.
            pts[i] = Add(Add(center, e1, radius * Math.Cos(a)), e2, radius * Math.Sin(a));
        }

        return pts;
    }

    private static Point3d Add(Point3d p, Vector3d v, double s) => new(p.x + (v.x * s), p.y + (v.y * s), p.z + (v.z * s));

    private static Vector3d Unit(double x, double y, double z)
    {
        var len = Math.Sqrt((x * x) + (y * y) + (z * z));
        return len < 1e-9 ? new Vector3d(0, 0, 0) : new Vector3d(x / len, y / len, z / len);
    }

    private static Vector3d Cross(Vector3d a, Vector3d b) => new(
        (a.y * b.z) - (a.z * b.y),
        (a.z * b.x) - (a.x * b.z),
        (a.x * b.y) - (a.y * b.x));

    private static Vector3d Neg(Vector3d v) => new(-v.x, -v.y, -v.z);

    private static void TrySetLayer(Plate plate, string layerName)
    {
        try { plate.Layer = layerName; } catch { }
        try { plate.SetLayer(layerName, true); } catch { }
    }

    private static void EnsureAcadLayersExist()
    {
        // When no document is active, layer creation is skipped without an error.
        var doc = Core.Application.DocumentManager.MdiActiveDocument;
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
}
