/*
 * Builds one Advance Steel plate for each mezzanine cleat spec and bolts it to the column, and
 * also to the stringer when the fixing kind is BoltedBolted. The spec's outline is given as
 * developed-Y/Z pairs. CleatWorldPoint maps each pair into world coordinates by moving along the
 * plan width vector from the plane origin, or by keeping X at MidX when the spec has no plan
 * frame. Each cleat runs inside its own ModelTransaction.Execute call, and its exceptions are
 * turned into messages, so one bad cleat does not stop the ones after it.
 */
using NorbeZa.Calculations;
using NorbeZa.Configuration;
using NorbeZa.Models;
using AcMgd = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace NorbeZa.AdvanceSteel;

/// <summary>
/// Mezzanine cleat plates created through Advance Steel.
/// Each plate is laid in the stair plan frame, given the configured thickness and
/// bolted to the column and, for bolted-bolted fixings, to the stringer.
/// </summary>
public static class MezzCleatCreator
{
    /// <summary>
    /// Create all mezzanine cleat plates through Advance Steel. Returns created plate and bolt counts.
    /// </summary>
    public static (int Created, int Bolts, IReadOnlyList<string> Errors) Create(
        IReadOnlyList<MezzCleatSpec> cleats,
        SectionDefaults sections)
    {
        ArgumentNullException.ThrowIfNull(cleats);
        ArgumentNullException.ThrowIfNull(sections);

        // An empty list returns zero counts before the active document's layers are touched.
        if (cleats.Count == 0)
            return (0, 0, Array.Empty<string>());

        // Layers are ensured before any plate exists, so the layer names assigned later are
        // already in the drawing.
        EnsureAcadLayersExist();

        var created = 0;
        var bolts   = 0;
        var errors  = new List<string>();

        // A cleat counts towards created and bolts only when Execute returns without throwing. Its
        // bolt count is captured from inside the lambda.
        foreach (var spec in cleats)
        {
            var side = spec.IsLeft ? "LH" : "RH";
            try
            {
                var boltCount = 0;
                ModelTransaction.Execute(() =>
                {
                    var plate = CreatePlate(spec, sections);
                    // Both bolt calls get the same literal arguments, so changing the bolt setup
                    // means editing both call sites.
                    boltCount = BoltCreator.ConnectMezzCleatBolts(
                        plate, spec, 16.0, 2.0, "SET", "8.8", "Standard");
                    // Other fixing kinds only get the column bolts.
                    if (spec.FixingKind == MezzHeadFixingKind.BoltedBolted)
                        boltCount += BoltCreator.ConnectMezzCleatStringerBolts(
                            plate, spec, 16.0, 2.0, "SET", "8.8", "Standard");
                });
                created++;
                bolts += boltCount;
            }
            catch (Exception ex)
            {
                // Errors name the side, for example "LH mezz cleat: …", so the caller can tell
                // which cleat failed.
                errors.Add($"{side} mezz cleat: {ex.Message}");
            }
        }

        // Creation is treated as failed only when every cleat failed. A partial success returns
        // its counts together with the collected errors.
        if (created == 0)
        {
            var first = errors.Count > 0 ? errors[0] : "unknown cleat error";
            throw new InvalidOperationException($"Advance Steel mezz cleat API failed. First error: {first}");
        }

        return (created, bolts, errors);
    }

    // ── Private helpers ──────────────────────────────────────────────────────

    private static Autodesk.AdvanceSteel.Modelling.Plate CreatePlate(MezzCleatSpec spec, SectionDefaults sections)
    {
        // An outline with fewer than three points cannot form a plate. The exception is caught by
        // Create and reported for that cleat.
        if (spec.OutlineYz.Count < 3)
            throw new InvalidOperationException("Mezz cleat needs ≥3 vertices.");

        var verts = BuildCleatVerts(spec);

        var extrusion = CleatAcross(spec);
        // The plane is anchored at the first world vertex and built from the across vector
        // together with world Z.
        var basePlane = new Autodesk.AdvanceSteel.Geometry.Plane(verts[0], extrusion, Autodesk.AdvanceSteel.Geometry.Vector3d.kZAxis);

        var plate = new Autodesk.AdvanceSteel.Modelling.Plate(basePlane, verts);
        plate.Thickness = spec.ThicknessMm;
        TrySetLayer(plate, LayerHelper.StairColumnPlates);
        plate.WriteToDb();
        plate.Portioning = 0.5;
        AsElementProps.Apply(
            plate,
            "Cleat",
            AsElementProps.PlateGrade(null),
            null,
            LayerHelper.StairColumnPlates,
            null,
            null);
        // The layer is set again after WriteToDb and Apply, so the plate finishes on the
        // column-plates layer whatever those steps left in place.
        TrySetLayer(plate, LayerHelper.StairColumnPlates);

        return plate;
    }

    /// <summary>
    /// Example with a plan frame: developedY 150 and WeldFaceY 100 give dy = 50, so the point is
    /// the plane origin plus 50 times the across vector, with Z passed through. Without a plan
    /// frame the result is (MidX, developedY, z).
    /// </summary>
    internal static Autodesk.AdvanceSteel.Geometry.Point3d CleatWorldPoint(
        MezzCleatSpec spec, double developedY, double z)
    {
        if (spec.HasPlanFrame)
        {
            var (across_x, across_y) = CleatAcrossXY(spec);
            var dy = developedY - spec.WeldFaceY;
            return new Autodesk.AdvanceSteel.Geometry.Point3d(
                spec.PlaneOriginX + across_x * dy,
                spec.PlaneOriginY + across_y * dy,
                z);
        }
        return new Autodesk.AdvanceSteel.Geometry.Point3d(spec.MidX, developedY, z);
    }

    private static Autodesk.AdvanceSteel.Geometry.Point3d[] BuildCleatVerts(MezzCleatSpec spec)
    {
        var verts = new Autodesk.AdvanceSteel.Geometry.Point3d[spec.OutlineYz.Count];
        for (var i = 0; i < spec.OutlineYz.Count; i++)
        {
            var pt = spec.OutlineYz[i];
            verts[i] = CleatWorldPoint(spec, pt.Y, pt.Z);
        }

        return verts;
    }

    /// <summary>
    /// Unit vector across the cleat in the stair plan frame (XY). Falls back to +Y
    /// if the spec carries no usable plan frame.
    /// </summary>
    private static Autodesk.AdvanceSteel.Geometry.Vector3d CleatAcross(MezzCleatSpec spec)
    {
        if (!spec.HasPlanFrame)
            return Autodesk.AdvanceSteel.Geometry.Vector3d.kYAxis;
        var (acrossX, acrossY) = CleatAcrossXY(spec);
        return new Autodesk.AdvanceSteel.Geometry.Vector3d(acrossX, acrossY, 0.0);
    }

    private static (double X, double Y) CleatAcrossXY(MezzCleatSpec spec)
    {
        // Normalise the stair run direction, then take its plan width vector
        // (StairPlanMath.WidthVec).
        var dirX = spec.RunDirX;
        var dirY = spec.RunDirY;
        var len = Math.Sqrt(dirX * dirX + dirY * dirY);
        // A run direction shorter than 1e-9 falls back to +X so the division below cannot fail.
        // For example, (3, 4) has length 5 and normalises to (0.6, 0.8).
        if (len < 1e-9) { dirX = 1.0; dirY = 0.0; len = 1.0; }
        dirX /= len;
        dirY /= len;
        return StairPlanMath.WidthVec(dirX, dirY);
    }

    private static void TrySetLayer(Autodesk.AdvanceSteel.Modelling.Plate plate, string layerName)
    {
        // Both ways of setting the layer are tried and their exceptions are swallowed, so a layer
        // problem never stops plate creation.
        try { plate.Layer = layerName; } catch { /* best effort */ }
        try { plate.SetLayer(layerName, true); } catch { /* best effort */ }
    }

    private static void EnsureAcadLayersExist()
    {
        var doc = AcMgd.DocumentManager.MdiActiveDocument;
        // With no active document the layers are not ensured, but cleat creation still goes ahead.
        if (doc is null) return;
        var db = doc.Database;
        // This transaction is committed on its own before any plate is built, so the layers stay
        // even if every cleat then fails.
        using var tr = db.TransactionManager.StartTransaction();
        LayerHelper.EnsureLayers(db, tr);
        tr.Commit();
    }
}
