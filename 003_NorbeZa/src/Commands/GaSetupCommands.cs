/*
 * Adds AutoCAD commands that seed an Advance Steel model with named cameras, and commands that
 * list a JSON query catalogue on the command line. Each setup command first makes sure its host
 * layers exist, using an AutoCAD transaction that it commits. Then, inside one ModelTransaction,
 * it walks a fixed list of CameraSeed records and skips any seed whose description already matches
 * a camera in the model. Each remaining seed is built into a camera, written to the database and
 * moved onto its layer. Small factory helpers turn a park position, a scale and a view direction
 * into the three axis vectors a seed carries.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Autodesk.AdvanceSteel.CADAccess;
using Autodesk.AdvanceSteel.CADLink.Database;
using Autodesk.AdvanceSteel.ConstructionHelper;
using Autodesk.AdvanceSteel.Geometry;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using NorbeZa.AdvanceSteel;

using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Transaction = Autodesk.AutoCAD.DatabaseServices.Transaction;
using ObjectId = Autodesk.AdvanceSteel.CADLink.Database.ObjectId;

namespace NorbeZa.Commands;

/// <summary>
/// One-shot camera setup for the Master Data View Document template.
///
/// Creates real camera objects whose detail objects are then bound to a Search Query.
/// Run these commands once in the GA template, then SAVEAS it. Query bodies live in:
///   data/advance_steel/ga_queries/DaldeVex_GA_Queries_and_Cameras.json
/// </summary>
public sealed class GaSetupCommands
{
    /// <summary>
    /// The setup commands only print these paths in their report; only PrintCatalogue opens the
    /// files.
    /// </summary>
    public const string CatalogPath = @"D:\00.Mater Data Location\data\advance_steel\ga_queries\DaldeVex_GA_Queries_and_Cameras.json";
    public const string StairCatalogPath = @"D:\00.Mater Data Location\data\advance_steel\stair_queries\DaldeVex_Stair_Queries_and_Cameras.json";

    /// <summary>
    /// Both command names run the same method, so either one creates the full default camera set.
    /// </summary>
    [CommandMethod("APSGASETUP")]
    [CommandMethod("APSGACAMERAS")]
    public void SetupGaCameras()
    {
        Document? doc = AcadApp.DocumentManager.MdiActiveDocument;
        Editor? ed = doc?.Editor;
        if (doc is null || ed is null)
            return;

        try
        {
            // Layers are created before any camera so that TrySetCameraLayer finds its target
            // layer already present.
            EnsureHostLayers(doc);

            int created = 0;
            int skipped = 0;
            // The counters are captured by the lambda and read by the report after Execute
            // returns.
            ModelTransaction.Execute(() =>
            {
                // The default list also contains every stair seed, so running the stair command
                // afterwards creates nothing and counts all eight stair seeds as skipped.
                foreach (CameraSeed seed in BuildDefaultCameraSeeds())
                {
                    // Matching is by description only, so rerunning a command is harmless; a
                    // camera renamed by hand is no longer recognised and gets recreated.
                    if (CameraDescriptionExists(seed.Description))
                    {
                        skipped++;
                        continue;
                    }

                    Camera cam = CreateCamera(seed);
                    // The camera is written before its layer is set; TrySetCameraLayer writes it
                    // again to store the layer.
                    cam.WriteToDb();
                    TrySetCameraLayer(cam, seed.Layer);
                    created++;
                }
            });

            ed.WriteMessage(
                $"\n=== APSGASETUP ===\n" +
                $"Created {created} camera(s), skipped {skipped} existing.\n" +
                $"Catalogue: {CatalogPath}\n" +
                "Camera sets:\n" +
                "  GARMENIX-SET-Mezz-GA   — plan / 4 elev / iso / frame / secondary / decking / handrail\n" +
                "  GARMENIX-SET-Stair-GA  — stair plan / elevs / stringers / treads / handrail / iso\n" +
                "  GARMENIX-SET-Combined-GA — whole-job plan / elevs / iso / columns\n" +
                "NEXT (once in this template):\n" +
                "  1) Home → Selection → save Search Queries named exactly as in the catalogue\n" +
                "     (layer filters from GarmenixLayerNames — see JSON).\n" +
                "  2) Select each camera → Properties → Detail objects → Search query = matching GARMENIX-GA-* name.\n" +
                "  3) SAVEAS Master Data template path.\n");
        }
        catch (System.Exception ex)
        {
            // Any exception, from layer setup or camera creation, ends the command with this one
            // message instead of reaching AutoCAD.
            ed.WriteMessage($"\nAPSGASETUP failed: {ex.Message}\n");
        }
    }

    [CommandMethod("APSGAQUERIES")]
    public void ShowQueryCatalogue()
    {
        PrintCatalogue(CatalogPath, "GARMENIX GA Queries", "APSGAQUERIES");
    }

    [CommandMethod("GARNEFENSETUP")]
    [CommandMethod("GARNEFENCAMERAS")]
    public void SetupStairCameras()
    {
        Document? doc = AcadApp.DocumentManager.MdiActiveDocument;
        Editor? ed = doc?.Editor;
        if (doc is null || ed is null)
            return;

        try
        {
            EnsureHostLayers(doc);

            int created = 0;
            int skipped = 0;
            ModelTransaction.Execute(() =>
            {
                // Same flow as SetupGaCameras, limited to the stair seeds.
                foreach (CameraSeed seed in BuildStairCameraSeeds())
                {
                    if (CameraDescriptionExists(seed.Description))
                    {
                        skipped++;
                        continue;
                    }

                    Camera cam = CreateCamera(seed);
                    cam.WriteToDb();
                    TrySetCameraLayer(cam, seed.Layer);
                    created++;
                }
            });

            ed.WriteMessage(
                $"\n=== GARNEFENSETUP ===\n" +
                $"Created {created} camera(s), skipped {skipped} existing.\n" +
                $"Catalogue: {StairCatalogPath}\n" +
                "Camera set:\n" +
                "  GARMENIX-SET-Stair-GA — plan / elevs / stringers / treads / handrail / columns / iso\n" +
                "NEXT (once in this template):\n" +
                "  1) Home → Selection → save Search Queries named exactly as in the stair catalogue\n" +
                "     (GARMENIX-GA-Stair-* layer filters — see JSON).\n" +
                "  2) Select each camera → Properties → Detail objects → Search query = matching name.\n" +
                "  3) SAVEAS Master Data stair template path.\n");
        }
        catch (System.Exception ex)
        {
            ed.WriteMessage($"\nGARNEFENSETUP failed: {ex.Message}\n");
        }
    }

    [CommandMethod("GARNEFENQUERIES")]
    public void ShowStairQueryCatalogue()
    {
        PrintCatalogue(StairCatalogPath, "GARMENIX Stair Queries", "GARNEFENQUERIES");
    }

    private static void PrintCatalogue(string path, string title, string cmdName)
    {
        Editor? ed = AcadApp.DocumentManager.MdiActiveDocument?.Editor;
        if (ed is null)
            return;
        // A missing file is reported plainly instead of surfacing as a FileNotFoundException from
        // the read below.
        if (!File.Exists(path))
        {
            ed.WriteMessage($"\n{cmdName}: catalogue missing:\n  {path}\n");
            return;
        }

        try
        {
            using JsonDocument doc = JsonDocument.Parse(File.ReadAllText(path));
            ed.WriteMessage($"\n=== {title} ===\n");

            JsonElement root = doc.RootElement;
            // Both top-level arrays are optional; if "queries" is absent, nothing is listed under
            // the title.
            if (root.TryGetProperty("queries", out JsonElement queries))
            {
                foreach (JsonElement q in queries.EnumerateArray())
                {
                    // "name" is required: GetProperty throws when it is absent, and the catch
                    // below reports that as a failure. A missing "purpose" just prints an empty
                    // line.
                    string name = q.GetProperty("name").GetString() ?? "?";
                    string purpose = q.TryGetProperty("purpose", out JsonElement p)
                        ? p.GetString() ?? ""
                        : "";
                    ed.WriteMessage($"  {name}\n    {purpose}\n");
                }
            }

            // This header is printed even when the file has no "cameraSets" array.
            ed.WriteMessage("\nCamera sets:\n");
            if (root.TryGetProperty("cameraSets", out JsonElement sets))
            {
                foreach (JsonElement cs in sets.EnumerateArray())
                {
                    string setName = cs.GetProperty("setName").GetString() ?? "?";
                    // A set without a "cameras" array is shown as 0 cameras, e.g. "SetName (0
                    // cameras)".
                    int n = cs.TryGetProperty("cameras", out JsonElement cams)
                        ? cams.GetArrayLength()
                        : 0;
                    ed.WriteMessage($"  {setName} ({n} cameras)\n");
                }
            }
        }
        catch (System.Exception ex)
        {
            // Malformed JSON, a non-array value or a missing required name all land here; lines
            // printed before the error stay on screen.
            ed.WriteMessage($"\n{cmdName} failed: {ex.Message}\n");
        }
    }

    private static void EnsureHostLayers(Document doc)
    {
        Database db = doc.Database;
        // The document lock is needed because this runs from a command that edits the database;
        // the transaction must be committed or the new layers are discarded on dispose.
        using (doc.LockDocument())
        using (Transaction tr = db.TransactionManager.StartTransaction())
        {
            // The project's own layers are ensured in the same transaction as the camera layers,
            // so they commit or roll back together.
            NorbeZa.AdvanceSteel.LayerHelper.EnsureLayers(db, tr);

            LayerTable lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            EnsureLayer(tr, lt, "Cameras", 8);
            EnsureLayer(tr, lt, "Cameras Mezz", 30);
            EnsureLayer(tr, lt, "Cameras Stair", 30);
            EnsureLayer(tr, lt, "DaldeVex Title", 150);
            EnsureLayer(tr, lt, "DaldeVex Accent", 30);

            tr.Commit();
        }
    }

    private static void EnsureLayer(
        Transaction tr,
        LayerTable lt,
        string name,
        short aci)
    {
        // An existing layer is left untouched, so a colour changed by hand in the template
        // survives reruns.
        if (lt.Has(name))
            return;

        // The table is opened for read; it is upgraded on the first add only, since later calls
        // see IsWriteEnabled already true.
        if (!lt.IsWriteEnabled) lt.UpgradeOpen();
        LayerTableRecord rec = new()
        {
            Name = name,
            Color = Color.FromColorIndex(ColorMethod.ByAci, aci),
        };
        lt.Add(rec);
        // Registering the new record with the transaction makes it commit or roll back with the
        // transaction.
        tr.AddNewlyCreatedDBObject(rec, true);
    }

    private static bool CameraDescriptionExists(string description)
    {
        // The id list is fetched again for every seed, so checking n seeds against a model of m
        // objects opens up to n×m objects.
        ObjectId[] ids = System.Array.Empty<ObjectId>();
        try
        {
            DatabaseManager.GetModelObjectIds(ref ids);
        }
        catch
        {
            // If the model cannot be listed, the seed is treated as new and a camera is created.
            return false;
        }

        if (ids is null || ids.Length == 0)
            return false;

        foreach (ObjectId id in ids)
        {
            // Null ids and objects that fail to open are skipped rather than ending the scan.
            if (id.IsNull())
                continue;
            try
            {
                if (DatabaseManager.Open(id) is not Camera cam)
                    continue;
                string? desc = null;
                // A camera whose description cannot be read counts as a non-match.
                try { desc = cam.Description; } catch { }
                // The comparison ignores case, so "garmenix-cam-mezz-plan" matches the seed name.
                if (string.Equals(desc, description, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            catch
            {
            }
        }

        return false;
    }

    private static Camera CreateCamera(CameraSeed seed)
    {
        Camera cam;
        try
        {
            Point3d pos = new(seed.ParkX, seed.ParkY, seed.ParkZ);
            // The Matrix3d is built by reflection from the position and three axes; if no matching
            // constructor exists or it throws, the catch falls back to a default camera.
            cam = new Camera((Matrix3d)Activator.CreateInstance(typeof(Matrix3d), pos, seed.AxisX, seed.AxisY, seed.AxisZ)!);
        }
        catch
        {
            // A camera from this fallback keeps the default placement, though it still gets the
            // description and scale below.
            cam = new Camera();
        }

        // Each property is set separately so that one rejected value does not block the others.
        try { cam.Description = seed.Description; } catch { }
        try { cam.Scale = seed.Scale; } catch { }
        return cam;
    }

    private static void TrySetCameraLayer(Camera cam, string layer)
    {
        // Both ways of assigning a layer are tried, and failures are ignored, so a camera may stay
        // on its current layer without any message.
        try { cam.SetLayer(layer, true); } catch { }
        try { cam.Layer = layer; } catch { }
        // A second write stores the layer change, because the caller wrote the camera before this
        // call.
        try { cam.WriteToDb(); } catch { }
    }

    private static IEnumerable<CameraSeed> BuildDefaultCameraSeeds()
    {
        // Cameras are parked on a grid away from the model: mezzanine views in rows at Y 0 and
        // 15000, stair views at 30000 and whole-job views at 45000, mostly 12000 apart in X.
        yield return Plan("GARMENIX-CAM-Mezz-Plan", "Cameras Mezz", 0, 0, 8000, 50);
        yield return ElevY("GARMENIX-CAM-Mezz-Elev-Front", "Cameras Mezz", 12000, 0, 1500, 50, true);
        yield return ElevY("GARMENIX-CAM-Mezz-Elev-Rear", "Cameras Mezz", 24000, 0, 1500, 50, false);
        yield return ElevX("GARMENIX-CAM-Mezz-Elev-Left", "Cameras Mezz", 36000, 0, 1500, 50, true);
        yield return ElevX("GARMENIX-CAM-Mezz-Elev-Right", "Cameras Mezz", 48000, 0, 1500, 50, false);
        yield return Iso("GARMENIX-CAM-Mezz-Iso", "Cameras Mezz", 60000, 0, 3000, 50);
        yield return Plan("GARMENIX-CAM-Mezz-Frame-Only", "Cameras Mezz", 0, 15000, 8000, 50);
        yield return Plan("GARMENIX-CAM-Mezz-Secondary", "Cameras Mezz", 12000, 15000, 8000, 50);
        yield return Plan("GARMENIX-CAM-Mezz-Decking", "Cameras Mezz", 24000, 15000, 8000, 50);
        yield return ElevY("GARMENIX-CAM-Mezz-Handrail", "Cameras Mezz", 36000, 15000, 1500, 25, true);

        yield return Plan("GARMENIX-CAM-Stair-Plan", "Cameras Stair", 0, 30000, 5000, 25);
        yield return ElevX("GARMENIX-CAM-Stair-Elev-Side", "Cameras Stair", 12000, 30000, 1500, 25, true);
        yield return ElevY("GARMENIX-CAM-Stair-Elev-Front", "Cameras Stair", 24000, 30000, 1500, 25, true);
        yield return ElevX("GARMENIX-CAM-Stair-Stringers", "Cameras Stair", 36000, 30000, 1500, 20, true);
        yield return Plan("GARMENIX-CAM-Stair-Treads", "Cameras Stair", 48000, 30000, 5000, 20);
        yield return ElevX("GARMENIX-CAM-Stair-Handrail", "Cameras Stair", 60000, 30000, 1500, 20, true);
        yield return ElevX("GARMENIX-CAM-Stair-Columns", "Cameras Stair", 66000, 30000, 1500, 20, true);
        yield return Iso("GARMENIX-CAM-Stair-Iso", "Cameras Stair", 72000, 30000, 3000, 25);

        yield return Plan("GARMENIX-CAM-Job-Plan", "Cameras", 0, 45000, 10000, 50);
        yield return ElevY("GARMENIX-CAM-Job-Elev-Long", "Cameras", 15000, 45000, 2000, 50, true);
        yield return ElevX("GARMENIX-CAM-Job-Elev-Short", "Cameras", 30000, 45000, 2000, 50, true);
        yield return Iso("GARMENIX-CAM-Job-Iso", "Cameras", 45000, 45000, 4000, 50);
        yield return Plan("GARMENIX-CAM-Job-Columns", "Cameras", 60000, 45000, 10000, 50);
    }

    private static IEnumerable<CameraSeed> BuildStairCameraSeeds()
    {
        yield return Plan("GARMENIX-CAM-Stair-Plan", "Cameras Stair", 0, 30000, 5000, 25);
        yield return ElevX("GARMENIX-CAM-Stair-Elev-Side", "Cameras Stair", 12000, 30000, 1500, 25, true);
        yield return ElevY("GARMENIX-CAM-Stair-Elev-Front", "Cameras Stair", 24000, 30000, 1500, 25, true);
        yield return ElevX("GARMENIX-CAM-Stair-Stringers", "Cameras Stair", 36000, 30000, 1500, 20, true);
        yield return Plan("GARMENIX-CAM-Stair-Treads", "Cameras Stair", 48000, 30000, 5000, 20);
        yield return ElevX("GARMENIX-CAM-Stair-Handrail", "Cameras Stair", 60000, 30000, 1500, 20, true);
        yield return ElevX("GARMENIX-CAM-Stair-Columns", "Cameras Stair", 66000, 30000, 1500, 20, true);
        yield return Iso("GARMENIX-CAM-Stair-Iso", "Cameras Stair", 72000, 30000, 3000, 25);
    }

    /// <summary>
    /// Worked case: Plan("...-Mezz-Plan", layer, 0, 0, 8000, 50) gives a seed at (0, 0, 8000) with
    /// scale 50 and the world X, Y and Z axes unchanged.
    /// </summary>
    private static CameraSeed Plan(
        string name, string layer, double x, double y, double z, double scale)
        => new(name, layer, scale, x, y, z, Vector3d.kXAxis, Vector3d.kYAxis, Vector3d.kZAxis);

    /// <summary>
    /// Screen X flips between +X and -X along with the direction, screen up is world Z, and the third axis is ±Y depending on the flag.
    /// </summary>
    private static CameraSeed ElevY(
        string name, string layer, double x, double y, double z, double scale, bool lookingPositiveY)
    {
        // For both flag values the third axis equals the negative of screenX × screenY: with the
        // flag set, X × Z = −Y while outward is +Y.
        Vector3d outward = lookingPositiveY ? Vector3d.kYAxis : -Vector3d.kYAxis;
        Vector3d screenX = lookingPositiveY ? Vector3d.kXAxis : -Vector3d.kXAxis;
        Vector3d screenY = Vector3d.kZAxis;
        return new CameraSeed(name, layer, scale, x, y, z, screenX, screenY, outward);
    }

    private static CameraSeed ElevX(
        string name, string layer, double x, double y, double z, double scale, bool lookingPositiveX)
    {
        // The same rule holds here: with the flag set, screenX is −Y, and (−Y) × Z = −X, the
        // negative of the +X outward axis.
        Vector3d outward = lookingPositiveX ? Vector3d.kXAxis : -Vector3d.kXAxis;
        // Screen X is chosen opposite to the view direction's side so that, with Z up, the three
        // axes keep the same handedness as in ElevY.
        Vector3d screenX = lookingPositiveX ? -Vector3d.kYAxis : Vector3d.kYAxis;
        Vector3d screenY = Vector3d.kZAxis;
        return new CameraSeed(name, layer, scale, x, y, z, screenX, screenY, outward);
    }

    private static CameraSeed Iso(
        string name, string layer, double x, double y, double z, double scale)
    {
        // Each of these vectors has length close to 1, e.g. 0.7071² + 0.7071² ≈ 1.0; the seed
        // passes them in the order outward, screenX, screenY.
        Vector3d outward = new(0.7071, -0.7071, 0);
        Vector3d screenX = new(0.4082, 0.4082, 0.8165);
        Vector3d screenY = new(-0.5773, -0.5773, 0.5773);
        return new CameraSeed(name, layer, scale, x, y, z, outward, screenX, screenY);
    }

    /// <summary>
    /// The three axis vectors are passed to the Matrix3d constructor in this order after the park
    /// point; the description doubles as the key for duplicate detection.
    /// </summary>
    private sealed record CameraSeed(
        string Description,
        string Layer,
        double Scale,
        double ParkX,
        double ParkY,
        double ParkZ,
        Vector3d AxisX,
        Vector3d AxisY,
        Vector3d AxisZ);
}
