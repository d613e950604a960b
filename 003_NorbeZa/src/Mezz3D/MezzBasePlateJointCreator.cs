using Autodesk.AdvanceSteel.CADAccess;
using Autodesk.AdvanceSteel.CADLink.Database;
using Autodesk.AdvanceSteel.ConstructionTypes;
using Autodesk.AdvanceSteel.DocumentManagement;
using Autodesk.AdvanceSteel.Geometry;
using Autodesk.AdvanceSteel.Modelling;
using AcBaseObjectId = Autodesk.AutoCAD.DatabaseServices.ObjectId;

namespace NorbeZa.Mezz3D;

/// <summary>
/// Welds base and cap plates onto a leg SHS and attaches user connection templates.
/// </summary>
public static class MezzBasePlateJointCreator
{
    /// <param name="weldThicknessMm">Default 6 mm; values below 1 mm are raised to 1 mm.</param>
    public static JointResult AttachPlateToColumn(
        StraightBeam column,
        Plate plate,
        double plateThicknessMm,
        double weldThicknessMm = 6.0)
    {
        if (column == null) throw new ArgumentNullException(nameof(column));
        if (plate == null) throw new ArgumentNullException(nameof(plate));

        // Plate thickness is floored at 1 mm, so the weld point always rises at least 1 mm above
        // the leg start.
        var t = Math.Max(1.0, plateThicknessMm);
        Point3d weldPt;
        try
        {
            weldPt = column.GetPointAtStart();
        }
        catch
        {
            // An unreadable start point falls back to the model origin instead of failing; the
            // lift below still applies.
            weldPt = new Point3d(0, 0, 0);
        }

        // Start is on the base plate plane; lift the weld point onto its top face.
        try
        {
            // For example, a start at z = 0 with a 12 mm plate puts the weld point at z = 12.
            weldPt = new Point3d(weldPt.x, weldPt.y, weldPt.z + t);
        }
        catch
        {
            // keep start-plane point
        }

        return PlaceClosedShopFillet(column, plate, weldPt, weldThicknessMm, tag: "base");
    }

    /// <summary>
    /// Closed fillet where the leg end meets the cap plate.
    /// <paramref name="weldBelowEndMm"/> &gt; 0.5 sets how far below the leg’s end the weld point sits; otherwise 12 mm.
    /// </summary>
    public static JointResult AttachCapPlateToColumn(
        StraightBeam column,
        Plate plate,
        double plateThicknessMm,
        double weldThicknessMm = 6.0,
        double weldBelowEndMm = 0.0)
    {
        if (column == null) throw new ArgumentNullException(nameof(column));
        if (plate == null) throw new ArgumentNullException(nameof(plate));

        Point3d weldPt;
        try
        {
            weldPt = column.GetPointAtEnd();
        }
        catch
        {
            weldPt = new Point3d(0, 0, 0);
        }

        // Values of 0.5 mm or less, including the default 0, select 12 mm. For example, an end at
        // z = 3000 gives a weld point at z = 2988.
        var dip = weldBelowEndMm > 0.5 ? weldBelowEndMm : 12.0;
        try
        {
            weldPt = new Point3d(weldPt.x, weldPt.y, weldPt.z - dip);
        }
        catch
        {
            // keep end-plane point
        }

        return PlaceClosedShopFillet(column, plate, weldPt, weldThicknessMm, tag: "cap");
    }

    /// <summary>
    /// Single closed WeldPoint with the given thickness, connecting the column and the plate as a shop weld.
    /// </summary>
    private static JointResult PlaceClosedShopFillet(
        StraightBeam column,
        Plate plate,
        Point3d weldPt,
        double weldThicknessMm,
        string tag)
    {
        // Weld size is floored at 1 mm, so zero or negative input yields a 1 mm weld.
        var thick = Math.Max(1.0, weldThicknessMm);

        try
        {
            var weld = new WeldPoint(weldPt, Vector3d.kXAxis, Vector3d.kYAxis);
            weld.Thickness = thick;
            weld.IsClosed = true;

            // The weld is written to the database before Connect, so it exists when linked to the
            // column and plate.
            weld.WriteToDb();

            weld.Connect(
                new FilerObject[] { column, plate },
                AtomicElement.eAssemblyLocation.kInShop);

            // After Connect the properties are set again. Each step is guarded, so a rejected
            // setter does not discard the weld already placed.
            try { weld.AssemblyLocation = AtomicElement.eAssemblyLocation.kInShop; } catch { /* ignore */ }
            try { weld.IsClosed = true; } catch { /* ignore */ }
            try { weld.Thickness = thick; } catch { /* ignore */ }

            ObjectId id = null;
            try
            {
                id = DatabaseManager.GetReprId(weld);
            }
            catch
            {
                /* repr builder may lag until document process */
            }

            // When no representation id is returned, the weld's own object id is used. Both may
            // still be null, which JointResult allows.
            if (id.IsNull())
            {
                try { id = weld.GetObjectId(); } catch { /* ignore */ }
            }

            // Collect handles from the weld and from welds connected to the column and the plate.
            var handles = new List<string>();
            CollectCadHandle(weld, handles);
            // Handles from the weld, column and plate share one list. Duplicates are dropped
            // case-insensitively, so a weld found several ways appears once.
            CollectConnectedWeldHandles(column, handles);
            CollectConnectedWeldHandles(plate, handles);

            return new JointResult(true, "weld",
                $"WeldPoint {thick:0} mm closed shop fillet ({tag})",
                id,
                handles);
        }
        catch (Exception ex)
        {
            // Any placement failure comes back as a result carrying the exception message rather
            // than being thrown.
            return new JointResult(false, "weld-fail", ex.Message);
        }
    }

    /// <summary>
    /// Collects the handles of welds connected to, or listed as features of, the element.
    /// </summary>
    private static void CollectConnectedWeldHandles(AtomicElement element, List<string> handles)
    {
        // Both shop and site connections are scanned, so welds of either assembly location are
        // reported.
        var locs = new[]
        {
            AtomicElement.eAssemblyLocation.kInShop,
            AtomicElement.eAssemblyLocation.kOnSite,
        };

        foreach (var loc in locs)
        {
            try
            {
                // A failure for one location skips only that location; the feature scan below
                // still runs.
                element.GetConnectedObjects(out var connected, loc);
                if (connected == null)
                {
                    continue;
                }

                foreach (var childId in connected)
                {
                    try
                    {
                        var child = DatabaseManager.Open(childId);
                        if (child == null)
                        {
                            continue;
                        }

                        if (child is WeldPoint || child is WeldPattern || child is WeldLine)
                        {
                            CollectCadHandle(child, handles);
                        }
                    }
                    catch
                    {
                        /* skip */
                    }
                }
            }
            catch
            {
                /* continue */
            }
        }

        try
        {
            var features = element.GetFeatures(true);
            if (features == null)
            {
                return;
            }

            foreach (var fid in features)
            {
                try
                {
                    var fo = DatabaseManager.Open(fid);
                    if (fo == null)
                    {
                        continue;
                    }

                    if (fo is WeldPoint || fo is WeldPattern || fo is WeldLine)
                    {
                        CollectCadHandle(fo, handles);
                    }
                }
                catch
                {
                    /* skip */
                }
            }
        }
        catch
        {
            /* API may omit welds on some assemblies */
        }
    }

    private static void CollectCadHandle(FilerObject fo, List<string> handles)
    {
        void Add(ObjectId id)
        {
            try
            {
                if (id.IsNull())
                {
                    return;
                }

                // The Advance Steel id is converted to an AutoCAD ObjectId to read its drawing
                // handle.
                var oid = new AcBaseObjectId(id.AsOldId());
                if (oid.IsNull)
                {
                    return;
                }

                var h = oid.Handle.ToString();
                if (!string.IsNullOrWhiteSpace(h) && !handles.Contains(h, StringComparer.OrdinalIgnoreCase))
                {
                    handles.Add(h);
                }
            }
            catch
            {
                // ignore
            }
        }

        try
        {
            // Both the representation id and the object id are tried; each may fail on its own.
            Add(DatabaseManager.GetReprId(fo));
        }
        catch
        {
            /* ignore */
        }

        try
        {
            Add(fo.GetObjectId());
        }
        catch
        {
            /* ignore */
        }
    }

    /// <summary>
    /// Instantiates a user-defined connection template, read from the template DWG, on the column.
    /// </summary>
    public static JointResult TryAttachFromTemplate(
        ObjectId columnId,
        string templateName,
        string templateDwgPath)
    {
        // A null column id, blank name or absent DWG returns a failure without touching the
        // document.
        if (columnId.IsNull() || string.IsNullOrWhiteSpace(templateName) || !File.Exists(templateDwgPath))
        {
            return new JointResult(false, "no-template", "Template missing");
        }

        try
        {
            var doc = DocumentManager.GetCurrentDocument();
            // The template DWG is opened into a separate database that is registered with the
            // document only for CreateFrom.
            using var db = Database.CreateDatabase(false, false);
            db.Open(templateDwgPath);
            var odb = doc.registerDatabase(db);
            // The finally block deregisters and releases the template database on every path,
            // including the null-instance return and exceptions.
            try
            {
                var inst = UserDefinedConnectionInstance.CreateFrom(
                    odb, templateName, new List<ObjectId> { columnId });
                if (inst == null)
                {
                    return new JointResult(false, "udc-null", $"CreateFrom('{templateName}') returned null");
                }

                try
                {
                    inst.ShouldDeleteDrivenWhenDeleteJoint = true;
                }
                catch
                {
                    /* version */
                }

                try
                {
                    inst.AllowObjectModification = true;
                }
                catch
                {
                    /* version */
                }

                return new JointResult(true, "udc", $"{templateName} ← {Path.GetFileName(templateDwgPath)}");
            }
            finally
            {
                try
                {
                    doc.deregisterDatabase(odb);
                }
                catch
                {
                    /* ignore */
                }

                try
                {
                    db.ReleaseDatabase();
                }
                catch
                {
                    /* ignore */
                }
            }
        }
        catch (Exception ex)
        {
            return new JointResult(false, "udc-fail", ex.Message);
        }
    }

    /// <summary>
    /// WeldId may stay null right after creation. CadHandles lists the CAD handles of the weld and of the
    /// welds connected to the column and the plate.
    /// </summary>
    public sealed record JointResult(
        bool Ok,
        string Mode,
        string Detail,
        ObjectId WeldId = null,
        IReadOnlyList<string> CadHandles = null);
}
