/*
 * Builds Advance Steel members for top landings from precomputed specifications: flat-bar braces
 * between landing columns, and plate rails for the front and back halves of landing ladder frames.
 * Each public entry point first prepares the layers of the active AutoCAD document. It then
 * creates each spec in its own ModelTransaction, so a failure becomes an error message and the
 * loop continues. It throws only when nothing was created. Braces are tried as a straight beam
 * with a verified flat-bar profile and otherwise fall back to a plate over the same rectangle;
 * placement uses a plan frame (origin plus run direction) when the spec has one, else a fixed
 * axis-aligned layout.
 */
namespace NorbeZa.AdvanceSteel;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using NorbeZa.Calculations;
using NorbeZa.Configuration;
using NorbeZa.Models;
using Autodesk.AdvanceSteel.CADAccess;
using Autodesk.AdvanceSteel.CADLink.Database;
using Autodesk.AdvanceSteel.DocumentManagement;
using Autodesk.AdvanceSteel.Geometry;
using Autodesk.AdvanceSteel.Modelling;
using Autodesk.AdvanceSteel.Profiles;
using AcAppServices = Autodesk.AutoCAD.ApplicationServices;
using AcDocument = Autodesk.AutoCAD.ApplicationServices.Document;
using AcDbLayerTable = Autodesk.AutoCAD.DatabaseServices.LayerTable;
using AcDbLayerTableRecord = Autodesk.AutoCAD.DatabaseServices.LayerTableRecord;
using AcDbObjectId = Autodesk.AutoCAD.DatabaseServices.ObjectId;
using AcDbTransaction = Autodesk.AutoCAD.DatabaseServices.Transaction;
using AcOpenMode = Autodesk.AutoCAD.DatabaseServices.OpenMode;

// ─── LandingColumnBraceCreator ───────────────────────────────────────────────
// Creates Landing_Column_Brace members by specification coordinates. These are
// positive STRUCTURE members (not subtract cutouts): Flat Steel by default, with
// plate fallback for blocked Flat-steel birth profiles.

/// <summary>Creates diagonal Flat members between L-mid top landing columns.</summary>
public static class LandingColumnBraceCreator
{
    /// <summary>
    /// The separator that joins a profile type and a size into one compound profile key;
    /// ResolveBirthSeed treats any key that contains it as already complete.
    /// </summary>
    private const string ProfileKeySeparator = "#@\u00a7@#"; // § per CADLink CreateProfileName

    /// <summary>Returns created count and collected non-fatal errors.</summary>
    public static (int CreatedCount, IReadOnlyList<string> Errors) Create(
        IReadOnlyList<LandingColumnBraceSpec> braces,
        SectionDefaults sections)
    {
        ArgumentNullException.ThrowIfNull(braces);
        ArgumentNullException.ThrowIfNull(sections);
        // Empty input returns before the active document is touched, so no layers are prepared.
        if (braces.Count == 0) return (0, Array.Empty<string>());
        // Runs once per call, before any brace is built, so the layer tables are prepared before
        // TrySetLayer assigns the bracing layer.
        EnsureAcadLayersExist();
        int created = 0;
        var errors = new List<string>();
        foreach (var spec in braces)
        {
            try
            {
                // Each brace gets its own transaction; if CreateOne throws, the catch below
                // records it, the count is not raised and the next brace is tried.
                ModelTransaction.Execute(() => CreateOne(spec, sections));
                created++;
            }
            catch (Exception ex)
            {
                // LandingIndex is zero-based and is shown one-based, so index 0 reads as "landing
                // 1 brace".
                errors.Add($"landing {spec.LandingIndex + 1} brace: {ex.Message}");
            }
        }
        // Partial success returns the collected errors; only a total failure throws, and it
        // carries the first error text.
        if (created == 0)
        {
            var first = errors.Count > 0 ? errors[0] : "unknown brace error";
            throw new InvalidOperationException("Advance Steel landing column brace API failed. First error: " + first);
        }
        return (created, errors);
    }

    private static void CreateOne(LandingColumnBraceSpec spec, SectionDefaults sections)
    {
        // Requires at least 10 units of developed span; a spec whose YEnd lies below YStart also
        // fails here.
        if (spec.YEnd - spec.YStart < 10.0)
            throw new InvalidOperationException("Brace span too short.");
        if (spec.ThicknessMm <= 0 || spec.WidthMm <= 0)
            throw new InvalidOperationException("Brace size must be > 0.");

        // Flat Steel as StraightBeam.
        if (TryCreateFlatBarBeam(spec, sections))
            return;

        // Fallback only if Flat-steel birth is blocked on this install.
        CreateAsPlate(spec, sections);
    }

    /// <remarks>
    /// Flat bar by default (<see cref="UserSettings.LandingColumnBraceSectionType"/>).
    /// </remarks>
    private static bool TryCreateFlatBarBeam(
        LandingColumnBraceSpec spec,
        SectionDefaults sections)
    {
        // Type, size and compound name each fall back to a built-in default when the setting is
        // blank, and are trimmed otherwise; with all defaults the compound is the type, then the
        // separator, then "FL80X10".
        string type = string.IsNullOrWhiteSpace(sections.LandingColumnBraceSectionType)
            ? "Flat nach DIN"
            : sections.LandingColumnBraceSectionType.Trim();
        string name = string.IsNullOrWhiteSpace(sections.LandingColumnBraceSectionSize)
            ? "FL80X10"
            : sections.LandingColumnBraceSectionSize.Trim();
        string compound = string.IsNullOrWhiteSpace(sections.LandingColumnBraceProfileName)
            ? type + ProfileKeySeparator + name
            : sections.LandingColumnBraceProfileName.Trim();

        // Both ends sit at mid height of the brace band, e.g. ZBottom 1000 and ZTop 1200 give
        // 1100.
        double zMid = 0.5 * (spec.ZBottom + spec.ZTop);
        Point3d start = LandingColumnBraceCreator.WorldPoint(spec, spec.YStart, zMid);
        Point3d end = LandingColumnBraceCreator.WorldPoint(spec, spec.YEnd, zMid);
        var axis = Vector3d.kZAxis; // bar face in XY; thickness across landing width
        // Set only once WriteToDb has run, so the catch deletes a member only if it reached the
        // database.
        StraightBeam? written = null;

        try
        {
            // The seed from ResolveBirthSeed may be a generic default profile rather than the flat
            // bar; BindFlatBar then switches the beam to the requested section.
            var brace = new StraightBeam(
                ResolveBirthSeed(compound, type, name),
                start,
                end,
                axis);

            // A bind failure here happens before WriteToDb, so returning false needs no cleanup
            // and lets CreateOne build a plate instead.
            if (!BindFlatBar(brace, type, name, compound))
                return false;

            TrySetLayer(brace, "Stair Bracing");
            // From here on the beam is in the model, so any later failure must delete it.
            brace.WriteToDb();
            written = brace;
            BindFlatBar(brace, type, name, compound); // bind again after DB birth
            try
            {
                // A failure to set the reference axis is ignored, and the beam keeps its existing
                // axis.
                brace.RefAxis = Beam.eRefAxis.kContourCenter;
            }
            catch { /* optional */ }
            TrySetLayer(brace, "Stair Bracing");

            AsElementProps.Apply(
                brace,
                "Horizontal_Beam",
                AsElementProps.StructuralGrade(sections.MaterialName),
                coating: null,
                layerName: "Stair Bracing",
                prefix: null,
                itemNumber: null);
            TrySetLayer(brace, "Stair Bracing");

            // Reads the profile back; if it is empty or names neither the requested size nor FL80,
            // the bind is treated as failed, the written beam is deleted, and false sends
            // CreateOne to the plate path.
            string prof = SafeProf(brace);
            if (string.IsNullOrWhiteSpace(prof)
                || (!prof.Contains(name, StringComparison.OrdinalIgnoreCase)
                    && !prof.Contains("FL80", StringComparison.OrdinalIgnoreCase)))
            {
                brace.DelFromDb();
                return false;
            }

            return true;
        }
        catch
        {
            // Deletes the beam only if it was written, and swallows any deletion error so that
            // false still reaches the caller.
            try { written?.DelFromDb(); } catch { }
            return false;
        }
    }

    private static void CreateAsPlate(LandingColumnBraceSpec spec, SectionDefaults sections)
    {
        // The outline runs bottom-start, bottom-end, top-end, top-start, one closed rectangle
        // covering the full brace band rather than a mid-height line.
        Point3d[] verts = BuildVerts(spec);
        var across = LandingColumnBraceCreator.Across(spec);
        // The plate lies in the vertical plane spanned by the across direction and world Z, the
        // same direction WorldPoint uses to lay out the corners.
        var plane = new Plane(verts[0], across, Vector3d.kZAxis);
        var plate = new Plate(plane, verts);
        plate.Thickness = spec.ThicknessMm;
        TrySetLayer(plate, "Stair Bracing");
        plate.WriteToDb();
        plate.Portioning = 0.5;
        AsElementProps.Apply(plate, "Plate", AsElementProps.PlateGrade(null),
            coating: null,
            layerName: "Stair Bracing",
            prefix: null,
            itemNumber: null);
        TrySetLayer(plate, "Stair Bracing");
    }

    private static Point3d[] BuildVerts(LandingColumnBraceSpec spec)
    {
        return new Point3d[]
        {
            LandingColumnBraceCreator.WorldPoint(spec, spec.YStart, spec.ZBottom),
            LandingColumnBraceCreator.WorldPoint(spec, spec.YEnd,   spec.ZBottom),
            LandingColumnBraceCreator.WorldPoint(spec, spec.YEnd,   spec.ZTop),
            LandingColumnBraceCreator.WorldPoint(spec, spec.YStart, spec.ZTop),
        };
    }

    /// <summary>
    /// With a plan frame, developedY is measured from YStart and laid off along the unit across
    /// vector from the plane origin: origin (100,200), across (0,1), YStart 50 and developedY 350
    /// give (100,500,z). Without a frame the point sits at X = MidX and uses developedY directly as
    /// world Y.
    /// </summary>
    internal static Point3d WorldPoint(LandingColumnBraceSpec spec, double developedY, double z)
    {
        // Plan-parallel corners when HasPlanFrame.
        if (spec.HasPlanFrame)
        {
            var (acx, acy) = AcrossXY(spec);
            double t = developedY - spec.YStart;
            return new Point3d(
                spec.PlaneOriginX + acx * t,
                spec.PlaneOriginY + acy * t,
                z);
        }
        return new Point3d(spec.MidX, developedY, z);
    }

    private static Vector3d Across(LandingColumnBraceSpec spec)
    {
        // Without a plan frame, world Y matches WorldPoint's fallback layout, where corners differ
        // only in Y and Z.
        if (!spec.HasPlanFrame) return Vector3d.kYAxis;
        var (x, y) = AcrossXY(spec);
        return new Vector3d(x, y, 0.0);
    }

    private static (double Acx, double Acy) AcrossXY(LandingColumnBraceSpec spec)
    {
        double ax = spec.RunDirX, ay = spec.RunDirY;
        double len = Math.Sqrt(ax * ax + ay * ay);
        // A zero-length run direction cannot be normalized, so it falls back to (0,1); otherwise
        // the unit run direction goes to StairPlanMath.WidthVec.
        if (len < 1e-9) return (0.0, 1.0);
        ax /= len; ay /= len;
        return StairPlanMath.WidthVec(ax, ay);
    }

    /// <summary>CreateProfileName combines Type §@§ Name unless Name already contains §@§.</summary>
    private static string ResolveBirthSeed(string compound, string type, string name)
    {
        // A compound key that already contains the separator is used as the seed unchanged.
        if (!string.IsNullOrWhiteSpace(compound)
            && compound.Contains(ProfileKeySeparator, StringComparison.Ordinal))
        {
            return compound;
        }

        // Otherwise the default profile type is tried for each listed code in order, and the first
        // non-blank name wins; lookup errors skip to the next code.
        string[] cover = { "F", "P", "I", "H" };
        foreach (string c in cover)
        {
            try
            {
                using var ph = ProfilesManager.GetProfTypeAsDefault(c);
                if (ph is not null && !string.IsNullOrWhiteSpace(ph.Name))
                    return ph.Name.Trim();
            }
            catch { }
        }

        // If no default type yields a name, the seed is type and size joined by the separator.
        return type + ProfileKeySeparator + name;
    }

    /// <summary>
    /// Two tiers: ChangeProfile with type and size counts as bound when it returns 0. On any other
    /// code or an exception, the compound name is assigned to ProfName and success is judged by
    /// reading the profile back.
    /// </summary>
    private static bool BindFlatBar(StraightBeam beam, string type, string name, string compound)
    {
        try
        {
            int rc = beam.ChangeProfile(type, name);
            if (rc == 0) return true;
        }
        catch { /* fall through tier 2 */ }

        try
        {
            beam.ProfName = compound;
            string prof = SafeProf(beam);
            return prof.Contains(name, StringComparison.OrdinalIgnoreCase)
                || prof.Contains("FL80", StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Joins the profile name and section name with "|" so that one substring test can match
    /// either; any read failure yields an empty string, which callers treat as unbound.
    /// </summary>
    private static string SafeProf(StraightBeam beam)
    {
        try
        {
            return (beam.ProfName ?? string.Empty) + "|"
                   + (beam.ProfSectionName ?? string.Empty);
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// The Layer property and SetLayer are both tried, each ignoring its own failure, so either one
    /// may take effect.
    /// </summary>
    private static void TrySetLayer(StraightBeam bm, string layerName)
    {
        try { bm.Layer = layerName; }
        catch { /* ignored */ }
        try { bm.SetLayer(layerName, true); }
        catch { /* ignored */ }
    }

    private static void TrySetLayer(Plate plate, string layerName)
    {
        try { plate.Layer = layerName; }
        catch { /* ignored */ }
        try { plate.SetLayer(layerName, true); }
        catch { /* ignored */ }
    }

    private static void EnsureAcadLayersExist()
    {
        var doc = AcAppServices.Core.Application.DocumentManager.MdiActiveDocument;
        // With no active document, nothing is done and creation proceeds without preparing layers.
        if (doc is null) return;
        var db = doc.Database;
        // The document is locked around the transaction that adds the layers.
        using (doc.LockDocument())
        {
        using var tr = db.TransactionManager.StartTransaction();
        LayerHelper.EnsureLayers(db, tr);
        tr.Commit();
        }
    }
}

// ─── LandingLadderFrameCreator ───────────────────────────────────────────────

/// <summary>Creates paired Plate rails for a front+back top-landing ladder frame.</summary>
public static class LandingLadderFrameCreator
{
    /// <summary>
    /// Builds one plate per rail of each frame, each in its own transaction, and returns each
    /// created rail's object ID paired with its spec.
    /// </summary>
    public static (int CreatedCount, IReadOnlyList<string> Errors, IReadOnlyList<CreatedLadderRailRef> Rails) CreateRails(
        IReadOnlyList<LandingLadderFrameSpec> frames,
        SectionDefaults sections)
    {
        ArgumentNullException.ThrowIfNull(frames);
        ArgumentNullException.ThrowIfNull(sections);
        if (frames.Count == 0)
            return (0, Array.Empty<string>(), Array.Empty<CreatedLadderRailRef>());

        EnsureAcadLayersExist();
        int created = 0;
        var errors = new List<string>();
        var rails = new List<CreatedLadderRailRef>();

        foreach (var frame in frames)
        {
            foreach (var rail in frame.Rails)
            {
                // The tag names the failing rail: landing index 1, back half and a left rail give
                // "landing 2 back LH".
                string tag = $"landing {frame.LandingIndex + 1} "
                           + $"{(frame.IsFrontHalf ? "front" : "back")} {(rail.IsLeft ? "LH" : "RH")}";
                try
                {
                    ObjectId id = default;
                    ModelTransaction.Execute(() =>
                        id = LandingLadderFrameCreator.CreateOneRail(rail, sections));
                    created++;
                    // Only rails whose object ID is not null are added to the returned list.
                    if (!id.IsNull())
                        rails.Add(new CreatedLadderRailRef(id, rail));
                }
                catch (Exception ex)
                {
                    errors.Add(tag + ": " + ex.Message);
                }
            }
        }

        // Throws only when rails were requested and none was created; frames that hold no rails
        // never throw.
        if (created == 0
            && frames.SelectMany(f => f.Rails).Any())
        {
            string first = errors.Count > 0 ? errors[0] : "unknown landing-rail error";
            throw new InvalidOperationException(
                "Advance Steel landing ladder rail API failed (" + first + ").");
        }
        return (created, errors, rails);
    }

    /// <summary>
    /// Maps an outline position to world space with the same placement CreateOneRail uses, so added
    /// points line up with the plate.
    /// </summary>
    internal static Point3d RailWorldPoint(LandingLadderRailSpec rail,
        double alongX, double z)
    {
        // Unit direction along the stair centerline.
        double ax = rail.RunDirX, ay = rail.RunDirY;
        double len = Math.Sqrt(ax * ax + ay * ay);
        // A zero-length run direction falls back to world +X.
        if (len < 1e-9) { ax = 1.0; ay = 0.0; len = 1.0; }
        ax /= len; ay /= len;
        // Along-distance is measured from the first outline vertex; with an empty outline, t
        // becomes 0 and the point falls on the base.
        double alongStart = rail.OutlineXz.Count > 0 ? rail.OutlineXz[0].X : alongX;

        if (!rail.HasPlanFrame)
        {
            // Without a frame, the rail face sits half a thickness from InnerFaceY on the side
            // InboardSign gives, and alongX is used directly as world X.
            double yFar = rail.InnerFaceY
                          + StairLookingUp.InboardSign(rail.IsLeft) * (rail.ThicknessMm * 0.5);
            return new Point3d(alongX, yFar, z);
        }

        double t = alongX - alongStart;
        // The perpendicular is the run direction turned 90° counterclockwise; with run (1,0) and
        // thickness 10, the base moves 5 along (0,1) times the inboard sign.
        double perpX = -ay, perpY = ax;
        double sign = StairLookingUp.InboardSign(rail.IsLeft) * rail.ThicknessMm * 0.5;
        double baseX = rail.PlaneOriginX + perpX * sign;
        double baseY = rail.PlaneOriginY + perpY * sign;
        return new Point3d(
            baseX + t * ax,
            baseY + t * ay,
            z);
    }

    private static ObjectId CreateOneRail(LandingLadderRailSpec rail, SectionDefaults sections)
    {
        // A plate outline needs at least three vertices, and vertex 0 is read below as the anchor.
        if (rail.OutlineXz.Count < 3)
            throw new InvalidOperationException("Landing rail outline needs at least 3 vertices.");
        if (rail.ThicknessMm <= 0) throw new InvalidOperationException(
            "Landing rail thickness must be > 0.");

        // 2D outline coords: (X = along-slope position, Z = world Z height).
        double yFar = rail.InnerFaceY + StairLookingUp.InboardSign(rail.IsLeft)
                                      * (rail.ThicknessMm * 0.5);
        double dirX = rail.RunDirX, dirY = rail.RunDirY;
        double dirLen = Math.Sqrt(dirX * dirX + dirY * dirY);
        if (dirLen < 1e-9) { dirX = 1.0; dirY = 0.0; dirLen = 1.0; }
        dirX /= dirLen; dirY /= dirLen;

        Vector3d ex = new Vector3d(dirX, dirY, 0), ez = Vector3d.kZAxis;
        double alongStart = rail.OutlineXz[0].X;

        double p0x, p0y;
        if (rail.HasPlanFrame)
        {
            // Offsets the plan origin half a thickness along the counterclockwise perpendicular of
            // the run direction, as RailWorldPoint does.
            double sign = StairLookingUp.InboardSign(rail.IsLeft) * rail.ThicknessMm * 0.5;
            p0x = rail.PlaneOriginX + (-dirY) * sign;
            p0y = rail.PlaneOriginY + ( dirX) * sign;
        }
        else
        {
            p0x = alongStart;
            p0y = yFar;
        }

        // The plate plane passes through the first vertex's height and spans the run direction and
        // Z, or world X and Z when there is no frame.
        var pPlane = new Point3d(p0x, p0y, rail.OutlineXz[0].Z);
        var plane = rail.HasPlanFrame
            ? new Plane(pPlane, ex, ez)
            : new Plane(pPlane, Vector3d.kXAxis, Vector3d.kZAxis);

        var verts = new Point3d[rail.OutlineXz.Count];
        for (int i = 0; i < rail.OutlineXz.Count; i++)
        {
            var p = rail.OutlineXz[i];
            // Each vertex is placed by its distance from the first along the run: alongStart 0,
            // p.X 500, direction (1,0) and p0 (1000,2000) give (1500,2000,p.Z).
            verts[i] = rail.HasPlanFrame
                ? new Point3d(
                    p0x + (p.X - alongStart) * dirX,
                    p0y + (p.X - alongStart) * dirY,
                    p.Z)
                : new Point3d(p.X, yFar, p.Z);
        }

        var r = new Plate(plane, verts);
        r.Thickness = rail.ThicknessMm;
        TrySetLayer(r, "Stair Landing frame");
        r.WriteToDb();
        r.Portioning = 0.5;
        AsElementProps.Apply(r, "Plate", AsElementProps.PlateGrade(null),
            coating: null,
            layerName: "Stair Landing frame",
            prefix: null,
            itemNumber: null);
        TrySetLayer(r, "Stair Landing frame");
        // The returned ID lets CreateRails pair the written plate with its rail spec.
        return r.GetObjectId();
    }

    private static void EnsureAcadLayersExist()
    {
        var doc = AcAppServices.Core.Application.DocumentManager.MdiActiveDocument;
        if (doc is null) return;
        var db = doc.Database;
        using (doc.LockDocument())
        {
        using var tr = db.TransactionManager.StartTransaction();
        LayerHelper.EnsureLayers(db, tr);
        tr.Commit();
        }
    }

    private static void TrySetLayer(Plate plate, string layerName)
    {
        try { plate.Layer = layerName; }
        catch { /* ignored */ }
        try { plate.SetLayer(layerName, true); }
        catch { /* ignored */ }
    }
}
