/*
 * Finds and erases Advance Steel weld objects and mezzanine frame leftovers, so that a repeated
 * placement does not leave welds behind on members that were replaced. EraseLeftoverWelds turns
 * stored hex handles into AutoCAD ids, gathers candidates from three passes into one set, then
 * erases them. EraseFrameLayersInJob scans model space for frame layers and cleat blocks inside
 * the job footprint. Every keep-or-erase decision goes through MezzWeldEraseRules, while this
 * class converts between AutoCAD ObjectIds and Advance Steel FilerObjects in both directions. All
 * work happens in the caller's transaction, so erasures persist only if the caller commits it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Autodesk.AdvanceSteel.CADAccess;
using Autodesk.AdvanceSteel.ConstructionTypes;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using AsObjectId = Autodesk.AdvanceSteel.CADLink.Database.ObjectId;
using Transaction = Autodesk.AutoCAD.DatabaseServices.Transaction;
using Autodesk.AdvanceSteel.Modelling;

namespace NorbeZa.Mezz3D;

/// <summary>
/// Erase welds and mezz frame leftovers that Re-run would orphan.
/// </summary>
internal static class MezzWeldCleanup
{
    /// <summary>
    /// Returns the number of entities actually erased. The toErase set removes duplicate ids, so an
    /// object found both as a stored handle and in the model-space sweep is erased and counted
    /// once.
    /// </summary>
    public static int EraseLeftoverWelds(
        Database db,
        Transaction tr,
        IReadOnlyList<string> storedHandles,
        MezzGridInput job)
    {
        // The null-argument checks sit inside this try, so they, like any other exception from the
        // passes, make the method return 0 instead of throwing.
        try
        {
            if (db is null) throw new ArgumentNullException(nameof(db));
            if (tr is null) throw new ArgumentNullException(nameof(tr));

            var storedIds = ResolveHandles(db, storedHandles);
            var toErase = new HashSet<ObjectId>();

            // Pass order does not change the result, because each pass only adds to the set and
            // nothing is erased until all three have finished.
            CollectWeldsConnectedToStored(db, tr, storedIds, toErase);
            CollectWeldsConnectedToStoredAs(db, tr, storedIds, toErase);
            ScanModelSpace(db, tr, storedIds, job, toErase);

            var erased = 0;
            foreach (var id in toErase)
            {
                if (TryEraseObjectId(db, tr, id))
                    erased++;
            }

            return erased;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Erase mezz frame / ClearClash leftovers in job footprint (Mezz Columns, etc.).
    /// </summary>
    public static int EraseFrameLayersInJob(Database db, Transaction tr, MezzGridInput job)
    {
        // Unlike EraseLeftoverWelds, these checks sit outside the try, so a null argument throws
        // to the caller.
        if (db is null) throw new ArgumentNullException(nameof(db));
        if (tr is null) throw new ArgumentNullException(nameof(tr));
        if (job is null) throw new ArgumentNullException(nameof(job));

        // Ids are gathered during the scan and erased only after it, so the model-space
        // enumeration runs over a record that is not being changed.
        var toErase = new List<ObjectId>();
        try
        {
            var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            var msId = bt[BlockTableRecord.ModelSpace];
            if (msId.IsNull)
                return 0;

            var ms = (BlockTableRecord)tr.GetObject(msId, OpenMode.ForRead);
            foreach (ObjectId id in ms)
            {
                if (id.IsNull || id.IsErased)
                    continue;
                try
                {
                    // Passing false skips erased objects; a non-entity, or any exception for a
                    // single item, just skips that item.
                    if (tr.GetObject(id, OpenMode.ForRead, false) is not Entity ent || ent.IsErased)
                        continue;

                    var blockName = ent is BlockReference br ? SafeBlockName(br) : null;
                    // An entity whose location cannot be read is kept, since the footprint test
                    // needs a point.
                    if (!TryEntityLocation(ent, out var wx, out var wy, out var wz))
                        continue;
                    if (!MezzWeldEraseRules.PointInJobFootprint(wx, wy, wz, job))
                        continue;
                    // inJobFootprint is passed as true because the footprint test above has
                    // already passed, so the rule decides on layer and block name alone.
                    if (!MezzWeldEraseRules.ShouldLeftoverEraseFrameEntity(ent.Layer, blockName, inJobFootprint: true))
                        continue;

                    toErase.Add(id);
                }
                catch
                {
                    /* skip */
                }
            }
        }
        catch
        {
            // A failure opening the block table or model space abandons the whole scan and erases
            // nothing.
            return 0;
        }

        var erased = 0;
        foreach (var id in toErase)
        {
            if (TryEraseObjectId(db, tr, id))
                erased++;
        }

        return erased;
    }

    /// <summary>
    /// Reading the block name can throw; in that case null is returned and the entity is judged on
    /// its layer only.
    /// </summary>
    private static string? SafeBlockName(BlockReference br)
    {
        try
        {
            return br.Name;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Prefers the centre of the bounding box and falls back to a block reference's insertion point
    /// when extents cannot be computed. Otherwise it reports false with zeros.
    /// </summary>
    private static bool TryEntityLocation(Entity ent, out double x, out double y, out double z)
    {
        if (TryExtentsPoint(ent, out x, out y, out z))
            return true;

        if (ent is BlockReference br)
        {
            try
            {
                var pos = br.Position;
                x = pos.X;
                y = pos.Y;
                z = pos.Z;
                return true;
            }
            catch
            {
                /* fall through */
            }
        }

        x = y = z = 0;
        return false;
    }

    private static bool TryExtentsPoint(Entity ent, out double x, out double y, out double z)
    {
        x = y = z = 0;
        try
        {
            var ex = ent.GeometricExtents;
            // Takes the midpoint on each axis, so extents from (0,0,0) to (200,100,3000) give
            // (100,50,1500).
            x = 0.5 * (ex.MinPoint.X + ex.MaxPoint.X);
            y = 0.5 * (ex.MinPoint.Y + ex.MaxPoint.Y);
            z = 0.5 * (ex.MinPoint.Z + ex.MaxPoint.Z);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Objects ASERASE doesn't clean: weld that hosted baked handles.</summary>
    private static void CollectWeldsConnectedToStored(
        Database db,
        Transaction tr,
        HashSet<ObjectId> storedIds,
        HashSet<ObjectId> toErase)
    {
        foreach (var storedId in storedIds)
        {
            if (storedId.IsNull || storedId.IsErased)
                continue;
            try
            {
                // The object is opened with openErased true, but an erased entity is still skipped
                // by the IsErased test.
                if (tr.GetObject(storedId, OpenMode.ForRead, true) is not Entity ent || ent.IsErased)
                    continue;

                var fo = OpenFromAcad(storedId);
                // A stored object counts as a weld if it opens as an Advance Steel weld type, or
                // if its class or DXF name contains 'weld'. The stored object itself is then
                // queued.
                if (!LooksLikeWeld(ent, fo))
                    continue;

                toErase.Add(storedId);
            }
            catch
            {
                /* skip */
            }
        }
    }

    /// <summary>Welds hosting baked 3D handles via connected objects and features.</summary>
    private static void CollectWeldsConnectedToStoredAs(
        Database db,
        Transaction tr,
        HashSet<ObjectId> storedIds,
        HashSet<ObjectId> toErase)
    {
        // Works on the Advance Steel side. A stored object that is itself a weld is queued by its
        // AutoCAD ids; for any other element, every weld among its connected objects and features
        // is queued.
        foreach (var storedId in storedIds)
        {
            var fo = OpenFromAcad(storedId);
            if (fo is null)
                continue;

            if (IsAsWeldObject(fo))
            {
                AddCadIds(fo, toErase);
                continue;
            }

            if (fo is AtomicElement atom)
            {
                foreach (var welder in ConnectedFilers(atom))
                {
                    if (IsAsWeldObject(welder))
                        AddCadIds(welder, toErase);
                }
            }
        }
    }

    private static void ScanModelSpace(
        Database db,
        Transaction tr,
        HashSet<ObjectId> storedIds,
        MezzGridInput? job,
        HashSet<ObjectId> toErase)
    {
        var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
        // Only model space is swept; no other block table record is visited.
        ScanSpace(tr, bt[BlockTableRecord.ModelSpace], storedIds, job, toErase);
    }

    private static void ScanSpace(
        Transaction tr,
        ObjectId spaceId,
        HashSet<ObjectId> storedIds,
        MezzGridInput? job,
        HashSet<ObjectId> toErase)
    {
        if (spaceId.IsNull)
            return;

        var ms = (BlockTableRecord)tr.GetObject(spaceId, OpenMode.ForRead);
        foreach (ObjectId id in ms)
        {
            if (id.IsNull || id.IsErased)
                continue;
            try
            {
                if (tr.GetObject(id, OpenMode.ForRead, false) is not Entity ent || ent.IsErased)
                    continue;

                // fo stays null for plain AutoCAD entities with no Advance Steel counterpart. Such
                // entities can still qualify through a weld token in their class or DXF name.
                var fo = OpenFromAcad(id);
                var isAs = IsAsWeldObject(fo);

                var typeName = ent.GetType().Name;
                var dxf = "";
                try { dxf = ent.GetRXClass()?.DxfName ?? ""; } catch { /* ignore */ }

                if (!isAs && !MezzWeldEraseRules.IsWeldTypeName(typeName, dxf))
                    continue;

                // With a null fo, InspectConnections finds no AtomicElement and
                // IsAsWeldObject(null) is false, so it reports no links and no orphan.
                InspectConnections(fo!, storedIds, out var toStored, out var toMezzFrame, out var orphan);

                // A swept weld whose own handle was stored counts as connected to stored, and
                // ShouldSweepErase then accepts it wherever it lies.
                if (storedIds.Contains(id))
                    toStored = true;

                // With no job, inFootprint is false, so only welds tied to stored handles can be
                // erased.
                var inFootprint = job != null
                    && TryEntityPoint(ent, fo, out var wx, out var wy, out var wz)
                    && MezzWeldEraseRules.PointInJobFootprint(wx, wy, wz, job);

                if (!MezzWeldEraseRules.ShouldSweepErase(
                        ent.Layer,
                        typeName,
                        dxf,
                        isAs,
                        toStored,
                        toMezzFrame,
                        orphan,
                        inFootprint))
                    continue;

                toErase.Add(id);
                // Advance Steel welds also queue their representation id and object id, so the
                // AutoCAD entity behind the weld is erased along with it.
                if (isAs)
                    AddCadIds(fo!, toErase);
            }
            catch
            {
                /* skip */
            }
        }
    }

    /// <summary>
    /// Counts the non-weld objects linked to the element and flags whether any of them is a stored
    /// id or sits on a mezz frame layer. Welds among the links are skipped, so a weld joined only
    /// to other welds counts as orphaned. A FilerObject that is not an AtomicElement is orphaned
    /// just when it is a weld type.
    /// </summary>
    private static void InspectConnections(
        FilerObject fo,
        HashSet<ObjectId> storedIds,
        out bool connectedToStored,
        out bool connectedToMezz,
        out bool orphan)
    {
        connectedToStored = false;
        connectedToMezz = false;

        if (fo is not AtomicElement atom)
        {
            orphan = IsAsWeldObject(fo);
            return;
        }

        var totalLinks = 0;
        foreach (var linked in ConnectedFilers(atom))
        {
            if (IsAsWeldObject(linked))
                continue;

            totalLinks++;
            var linkedAcad = TryAcadId(linked);
            if (linkedAcad.HasValue && storedIds.Contains(linkedAcad.Value))
                connectedToStored = true;

            var layer = ReadLayer(linked);
            if (MezzWeldEraseRules.IsMezzFrameLayer(layer))
                connectedToMezz = true;
        }

        orphan = IsAsWeldObject(fo) && totalLinks == 0;
    }

    /// <summary>
    /// Collects the objects connected on site and in shop, plus the element's features, into one
    /// list. A location the API rejects is ignored, and the other sources still contribute.
    /// </summary>
    private static IEnumerable<FilerObject> ConnectedFilers(AtomicElement atom)
    {
        var list = new List<FilerObject>();
        foreach (var loc in new[]
                 {
                     AtomicElement.eAssemblyLocation.kOnSite,
                     AtomicElement.eAssemblyLocation.kInShop,
                 })
        {
            try
            {
                atom.GetConnectedObjects(out var ids, loc);
                AddOpened(ids, list);
            }
            catch
            {
                /* ignore unsupported locations */
            }
        }

        try
        {
            AddOpened(atom.GetFeatures(disableDependency: true), list);
        }
        catch
        {
            /* ignore */
        }

        return list;
    }

    /// <summary>
    /// A null id list is ignored; null ids and objects that fail to open are skipped one at a time.
    /// </summary>
    private static void AddOpened(IEnumerable<AsObjectId>? ids, List<FilerObject> list)
    {
        if (ids is null)
            return;
        foreach (var id in ids)
        {
            try
            {
                if (id.IsNull())
                    continue;
                var fo = DatabaseManager.Open(id);
                if (fo is not null)
                    list.Add(fo);
            }
            catch
            {
                /* skip */
            }
        }
    }

    /// <summary>
    /// Queues up to two AutoCAD ids for one Advance Steel object: the representation id from
    /// GetReprId and the object's own id, converted the same way. The set keeps only one if the two
    /// are equal.
    /// </summary>
    private static void AddCadIds(FilerObject fo, HashSet<ObjectId> toErase)
    {
        var a = TryAcadId(fo);
        if (a.HasValue && !a.Value.IsNull)
            toErase.Add(a.Value);

        try
        {
            var gsId = fo.GetObjectId();
            var b = ToAcad(gsId);
            if (b.HasValue && !b.Value.IsNull)
                toErase.Add(b.Value);
        }
        catch
        {
            /* ignore */
        }
    }

    private static bool IsAsWeldObject(FilerObject? fo)
    {
        return fo is WeldPoint || fo is WeldPattern || fo is WeldLine;
    }

    /// <summary>
    /// Only beams and plates report a layer. Anything else, or a failed read, yields an empty
    /// string, which IsMezzFrameLayer treats as not a frame layer.
    /// </summary>
    private static string? ReadLayer(FilerObject? linked)
    {
        try
        {
            if (linked is Beam bm)
                return bm.Layer ?? "";
            if (linked is Plate pl)
                return pl.Layer ?? "";
        }
        catch
        {
            /* ignore */
        }

        return "";
    }

    private static bool LooksLikeWeld(Entity ent, FilerObject? fo)
    {
        if (IsAsWeldObject(fo))
            return true;

        var dxf = "";
        try { dxf = ent.GetRXClass()?.DxfName ?? ""; } catch { /* ignore */ }
        return MezzWeldEraseRules.IsWeldTypeName(ent.GetType().Name, dxf);
    }

    /// <summary>
    /// Weld patterns use their own centre point. Everything else, and any pattern whose centre
    /// cannot be read, uses the midpoint of its AutoCAD extents.
    /// </summary>
    private static bool TryEntityPoint(Entity ent, FilerObject? fo, out double x, out double y, out double z)
    {
        x = y = z = 0;

        if (fo is WeldPattern wp)
        {
            try
            {
                var pt = wp.GetCenterPoint();
                x = pt.x;
                y = pt.y;
                z = pt.z;
                return true;
            }
            catch
            {
                /* fall through to AutoCAD extents */
            }
        }

        try
        {
            var ex = ent.GeometricExtents;
            x = 0.5 * (ex.MinPoint.X + ex.MaxPoint.X);
            y = 0.5 * (ex.MinPoint.Y + ex.MaxPoint.Y);
            z = 0.5 * (ex.MinPoint.Z + ex.MaxPoint.Z);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Handles are parsed as hexadecimal text, so '1A3F' becomes 6719 before lookup. Blank,
    /// unparsable, unknown or erased handles are dropped silently, so the result can hold fewer ids
    /// than the input.
    /// </summary>
    private static HashSet<ObjectId> ResolveHandles(Database db, IReadOnlyList<string>? handles)
    {
        var ids = new HashSet<ObjectId>();
        if (handles is null)
            return ids;

        foreach (var h in handles)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(h))
                    continue;
                if (!long.TryParse(h, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var v))
                    continue;
                var id = db.GetObjectId(false, new Handle(v), 0);
                if (!id.IsNull && !id.IsErased)
                    ids.Add(id);
            }
            catch
            {
                /* skip */
            }
        }

        return ids;
    }

    /// <summary>
    /// Returns true only when an entity was opened for write and erased. A null or erased id, a
    /// non-entity, or any exception gives false.
    /// </summary>
    internal static bool TryEraseObjectId(Database db, Transaction tr, ObjectId id)
    {
        try
        {
            if (id.IsNull || id.IsErased)
                return false;
            if (tr.GetObject(id, OpenMode.ForWrite, true) is not Entity ent || ent.IsErased)
                return false;
            // The entity's layer is unlocked before Erase is called, and it stays unlocked
            // afterwards.
            UnlockLayer(db, tr, ent.Layer);
            ent.Erase();
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Does nothing for a blank or unknown layer name or an already unlocked layer. The record is
    /// upgraded to write only when a change is needed, and errors are swallowed.
    /// </summary>
    internal static void UnlockLayer(Database db, Transaction tr, string? layerName)
    {
        if (string.IsNullOrWhiteSpace(layerName))
            return;
        try
        {
            var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            if (!lt.Has(layerName))
                return;
            var rec = (LayerTableRecord)tr.GetObject(lt[layerName], OpenMode.ForRead);
            if (!rec.IsLocked)
                return;
            rec.UpgradeOpen();
            rec.IsLocked = false;
        }
        catch
        {
            /* ignore */
        }
    }

    /// <summary>
    /// Converts through the raw old id pointer, looking first for a live Advance Steel object and
    /// then for an erased one. Returns null when neither exists or anything throws.
    /// </summary>
    private static FilerObject? OpenFromAcad(ObjectId acadId)
    {
        try
        {
            if (acadId.IsNull)
                return null;
            var adv = new AsObjectId(acadId.OldIdPtr);
            var fid = DatabaseManager.GetFilerObjectId(adv, isErased: false);
            if (fid.IsNull())
                fid = DatabaseManager.GetFilerObjectId(adv, isErased: true);
            if (fid.IsNull())
                return null;
            return DatabaseManager.Open(fid);
        }
        catch
        {
            return null;
        }
    }

    private static ObjectId? TryAcadId(FilerObject fo)
    {
        try
        {
            return ToAcad(DatabaseManager.GetReprId(fo));
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Returns null for a null Advance Steel id, or when the converted AutoCAD id is null.
    /// </summary>
    private static ObjectId? ToAcad(AsObjectId id)
    {
        try
        {
            if (id.IsNull())
                return null;
            var acad = new ObjectId(id.AsOldId());
            return acad.IsNull ? null : acad;
        }
        catch
        {
            return null;
        }
    }
}
