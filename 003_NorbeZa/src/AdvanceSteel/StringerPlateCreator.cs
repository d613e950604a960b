/*
 * Creates one Advance Steel plate for each stringer spec, each in its own model transaction, after
 * first making sure the drawing's layers exist. Create keeps going when a spec fails and records a
 * labelled message for it; it throws only when no plate was created at all. Each placed plate
 * becomes a reference holding its id, side, flight index and bolt range along the run. Depending
 * on its type, that reference goes into the caller's front list, the returned list or the caller's
 * back list. CreateOne maps the spec's along-run/height outline into world coordinates, either
 * along the plan run direction or in a fixed XZ plane.
 */
using NorbeZa.Calculations;
using NorbeZa.Configuration;
using NorbeZa.Models;
using Autodesk.AdvanceSteel.CADAccess;
using Autodesk.AdvanceSteel.Geometry;
using Autodesk.AdvanceSteel.Modelling;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using System;
using System.Collections.Generic;
using System.Linq;
using ObjectId = Autodesk.AdvanceSteel.CADLink.Database.ObjectId;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Transaction = Autodesk.AutoCAD.DatabaseServices.Transaction;

namespace NorbeZa.AdvanceSteel;

/// <summary>Creates stringer plates as native Advance Steel entities.</summary>
public static class StringerPlateCreator
{
    /// <summary>
    /// When frontPlates or backPlates is null, the plates that would go there are still created and
    /// counted, but their references are not reported anywhere.
    /// </summary>
    public static (int Created, IReadOnlyList<string> Errors, IReadOnlyList<CreatedStringerRef> Refs) Create(
        IReadOnlyList<StringerPlateSpec> stringers,
        SectionDefaults sections,
        IList<CreatedStringerRef>? frontPlates = null,
        IList<CreatedStringerRef>? backPlates = null)
    {
        ArgumentNullException.ThrowIfNull(stringers);
        ArgumentNullException.ThrowIfNull(sections);
        if (stringers.Count == 0)
            return (0, Array.Empty<string>(), Array.Empty<CreatedStringerRef>());

        EnsureAcadLayersExist();
        int created = 0;
        var errors = new List<string>();
        var refs = new List<CreatedStringerRef>();
        foreach (var spec in stringers)
        {
            // The label shows a one-based flight number, so FlightIndex 0 on the left side gives
            // "LH flight 1".
            string label = $"{(spec.IsLeft ? "LH" : "RH")} flight {spec.FlightIndex + 1}";
            try
            {
                ObjectId? id = null;
                ModelTransaction.Execute(() => id = CreateOne(spec, sections));
                // This counts every spec whose transaction finished without throwing, even when no
                // usable id came back.
                created++;
                if (id is { } placed && !placed.IsNull())
                {
                    // When the spec gives no bolt range, the outline's X extent is used instead: X
                    // values 0, 1200 and 3400 give a range of 0 to 3400.
                    double min = spec.BoltAlongMin ?? spec.OutlineXz.Min(p => p.X);
                    double max = spec.BoltAlongMax ?? spec.OutlineXz.Max(p => p.X);
                    var stringerRef = new CreatedStringerRef(
                        placed,
                        spec.IsLeft,
                        spec.FlightIndex,
                        min,
                        max);
                    // Front plates are checked first, and continue keeps them out of the returned
                    // and back lists.
                    if (FrontStringerBoltCalculator.IsFrontPlate(spec))
                    {
                        frontPlates?.Add(stringerRef);
                        continue;
                    }
                    // Plates that keep landing bolts are returned. Plates that omit them go to the
                    // back list only when the flight index is negative; all others are left out of
                    // every list.
                    if (!spec.OmitLandingBolts)
                        refs.Add(stringerRef);
                    else if (spec.FlightIndex < 0)
                        backPlates?.Add(stringerRef);
                }
            }
            catch (Exception ex)
            {
                errors.Add($"{label}: {ex.Message}");
            }
        }

        // This throws only when every spec failed, quoting the first error. A partial success
        // returns its errors instead.
        if (created == 0)
        {
            string hint = errors.Count > 0 ? errors[0] : "unknown stringer plate error";
            throw new InvalidOperationException(
                "Advance Steel plate stringer API failed (" + hint + ").");
        }

        return (created, errors, refs);
    }

    private static ObjectId CreateOne(StringerPlateSpec spec, SectionDefaults sections)
    {
        if (spec.OutlineXz.Count < 3)
            throw new InvalidOperationException("Stringer outline needs at least 3 vertices.");

        double thickness = spec.ThicknessMm;
        if (thickness <= 0)
            throw new InvalidOperationException("Stringer thickness must be > 0.");

        // Plane Y offset by half the thickness toward the outboard side (sign per RH/LH).
        double planeY = spec.InnerFaceY
            + StairLookingUp.OutboardSign(spec.IsLeft) * thickness * 0.5;

        double rx = spec.RunDirX;
        double ry = spec.RunDirY;
        double rlen = Math.Sqrt(rx * rx + ry * ry);
        // A run direction shorter than 1e-9 falls back to +X, so the division below never uses a
        // zero length.
        if (rlen < 1e-9)
        {
            rx = 1;
            ry = 0;
            rlen = 1;
        }

        rx /= rlen;
        ry /= rlen;
        var planeNormal = new Vector3d(rx, ry, 0);
        var worldUp = Vector3d.kZAxis;

        double baseAlongRun = spec.OutlineXz[0].X;
        double px;
        double py;
        if (spec.HasPlanFrame)
        {
            // Plan normal to the run; outboard sign flips left vs right.
            double nx = -ry;
            double ny = rx;
            double outX = nx * StairLookingUp.OutboardSign(spec.IsLeft);
            double outY = ny * StairLookingUp.OutboardSign(spec.IsLeft);
            // Example: a run of (1,0) gives a plan normal of (0,1), so a 10 mm plate moves its
            // origin 5 mm along that normal, toward the outboard side.
            double outboardApart = thickness * 0.5;
            px = spec.PlaneOriginX + outX * outboardApart;
            py = spec.PlaneOriginY + outY * outboardApart;
        }
        else
        {
            px = baseAlongRun;
            py = planeY;
        }

        var origin = new Point3d(px, py, spec.OutlineXz[0].Z);
        var plane = spec.HasPlanFrame
            ? new Plane(origin, planeNormal, worldUp)
            : new Plane(origin, Vector3d.kXAxis, Vector3d.kZAxis);

        var vertices = new Point3d[spec.OutlineXz.Count];
        for (int i = 0; i < spec.OutlineXz.Count; i++)
        {
            var p = spec.OutlineXz[i];
            if (spec.HasPlanFrame)
            {
                // u is the distance along the run from the first vertex. With base 500, X 1500 and
                // run (0,1), the vertex lands at (px, py+1000) and keeps its Z.
                double u = p.X - baseAlongRun;
                vertices[i] = new Point3d(
                    px + u * rx,
                    py + u * ry,
                    p.Z);
            }
            else
            {
                // Without a plan frame, every vertex sits at the shifted planeY, keeping its X and
                // Z.
                vertices[i] = new Point3d(p.X, planeY, p.Z);
            }
        }

        var plate = new Plate(plane, vertices)
        {
            Thickness = spec.ThicknessMm,
        };
        TrySetLayer(plate, "Stair Stringers");
        plate.WriteToDb();
        plate.Portioning = 0.5;
        AsElementProps.Apply(plate, "Stringer", AsElementProps.PlateGrade(null), null, "Stair Stringers");
        // The layer is set again after the property step, so the plate ends on this layer whatever
        // Apply leaves.
        TrySetLayer(plate, "Stair Stringers");
        return plate.GetObjectId();
    }

    /// <summary>
    /// This returns at once when no document is active. Otherwise it locks the document and commits
    /// the layers in a transaction of its own, separate from the model transactions.
    /// </summary>
    private static void EnsureAcadLayersExist()
    {
        Document? doc = Application.DocumentManager.MdiActiveDocument;
        if (doc is null)
            return;
        Database db = doc.Database;
        using (doc.LockDocument())
        using (Transaction tr = db.TransactionManager.StartTransaction())
        {
            LayerHelper.EnsureLayers(db, tr);
            tr.Commit();
        }
    }

    /// <summary>
    /// Both ways of setting the layer are tried, and any exception from either is swallowed, so a
    /// layer problem never fails plate creation.
    /// </summary>
    private static void TrySetLayer(Plate plate, string layerName)
    {
        try
        {
            plate.Layer = layerName;
        }
        catch
        {
        }

        try
        {
            plate.SetLayer(layerName, setUndo: true);
        }
        catch
        {
        }
    }
}
