/*
 * Keeps two text Xrecords in the drawing's named objects dictionary. One holds a comma-separated
 * list of entity handles from the last generation; the other holds a JSON copy of the last job
 * input. EraseStored reads both in one transaction, erases the listed entities and drops the
 * handle list in a second, then runs frame-layer and leftover-weld cleanup in their own
 * transactions, ignoring any exception from those two. The public methods each lock the document
 * around a single transaction, while WriteText and ReadText hand the text through NodXrecordText
 * to split it into several Text values and join it back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using NorbeZa.Models;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;

namespace NorbeZa.Mezz3D;

/// <summary>Stores erasable Xrecord handles from last generation so the new run replaces the previous one.</summary>
public static class MezzLastRunStore
{
    public const string NodKey = "DALDEVEX_MEZZ3D_LAST";
    public const string NodKeyJob = "DALDEVEX_MEZZ3D_JOB";

    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = false,
    };

    /// <summary>Counts erased during overwrite-cleanup (for status line).</summary>
    public readonly record struct EraseOutcome(int Objects, int Welds);

    /// <summary>
    ///   Erases the objects whose handles were stored by the last run, then the frame layers of the
    ///   stored job and any leftover welds.
    /// </summary>
    public static EraseOutcome EraseStored(Document doc)
    {
        ArgumentNullException.ThrowIfNull(doc);
        Database db = doc.Database;
        IReadOnlyList<string> handles;
        MezzGridInput? job;
        using (doc.LockDocument())
        using (Transaction tr = db.TransactionManager.StartTransaction())
        {
            // Both values are read and committed before any erasing starts, so the job is already
            // in memory even though the later steps change the dictionary.
            handles = ReadHandles(db, tr);
            job = TryReadJob(db, tr);
            tr.Commit();
        }

        // With nothing stored, no erase transaction is opened and the outcome is (0, 0).
        if (handles.Count == 0 && job == null)
            return new EraseOutcome(0, 0);

        int objects = 0;
        using (doc.LockDocument())
        using (Transaction tr = db.TransactionManager.StartTransaction())
        {
            // Handles are erased in reverse of the order they were saved.
            for (int i = handles.Count - 1; i >= 0; i--)
            {
                // TryEraseHandle returns false for blank, non-hex, unknown, already-erased or
                // non-entity handles, so those are skipped without being counted.
                if (TryEraseHandle(db, tr, handles[i]))
                    objects++;
            }

            // Only the handle key is removed; the job key stays, so LoadJob still returns the spec
            // after an overwrite.
            Clear(db, tr);
            tr.Commit();
        }

        int welds = 0;
        // Frame-layer cleanup runs only when a stored job deserialized; a failure here is
        // swallowed and the earlier commit stands.
        if (job != null)
        {
            try
            {
                using (doc.LockDocument())
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    welds += MezzWeldCleanup.EraseFrameLayersInJob(db, tr, job);
                    tr.Commit();
                }
            }
            catch
            {
                /* ignore */
            }
        }

        int extra = 0;
        try
        {
            using (doc.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                // Leftover-weld cleanup runs even when the job is null, with an empty array as its
                // first list.
                extra = MezzWeldCleanup.EraseLeftoverWelds(db, tr, Array.Empty<string>(), job);
                tr.Commit();
            }
        }
        catch
        {
            /* ignore */
        }

        // Objects is the grand total and Welds only the leftover count: 10 handles, 3 from frame
        // layers and 2 leftovers give (15, 2).
        return new EraseOutcome(objects + welds + extra, extra);
    }

    public static void Save(Document doc, IReadOnlyList<string> handles)
    {
        ArgumentNullException.ThrowIfNull(doc);
        ArgumentNullException.ThrowIfNull(handles);
        Database db = doc.Database;
        using (doc.LockDocument())
        using (Transaction tr = db.TransactionManager.StartTransaction())
        {
            // Blank handles are dropped and duplicates removed ignoring case, so ["1A", "1a", " "]
            // is stored as "1A"; an empty list stores "", which ReadHandles reads back as no
            // handles.
            WriteText(db, tr, NodKey, string.Join(",", handles.Where(h => !string.IsNullOrWhiteSpace(h)).Distinct(StringComparer.OrdinalIgnoreCase)));
            tr.Commit();
        }
    }

    /// <summary>Remember the last full mezzanine spec (for mezz update / expand reruns in a fresh session).</summary>
    public static void SaveJob(Document doc, MezzGridInput job)
    {
        ArgumentNullException.ThrowIfNull(doc);
        ArgumentNullException.ThrowIfNull(job);
        // The job is serialized before the document is locked, so a serialization exception leaves
        // the drawing untouched.
        string json = JsonSerializer.Serialize(job, JsonOpts);
        Database db = doc.Database;
        using (doc.LockDocument())
        using (Transaction tr = db.TransactionManager.StartTransaction())
        {
            WriteText(db, tr, NodKeyJob, json);
            tr.Commit();
        }
    }

    /// <summary>Last saved mezzanine spec, or null when nothing is stored.</summary>
    public static MezzGridInput? LoadJob(Document doc)
    {
        ArgumentNullException.ThrowIfNull(doc);
        Database db = doc.Database;
        using (doc.LockDocument())
        using (Transaction tr = db.TransactionManager.StartTransaction())
        {
            string json = ReadText(db, tr, NodKeyJob);
            tr.Commit();
            // DeserializeJob returns null for a blank entry or for JSON that fails to parse.
            return DeserializeJob(json);
        }
    }

    private static MezzGridInput? TryReadJob(Database db, Transaction tr)
    {
        string json = ReadText(db, tr, NodKeyJob);
        return DeserializeJob(json);
    }

    private static MezzGridInput? DeserializeJob(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return null;
        try
        {
            return JsonSerializer.Deserialize<MezzGridInput>(json, JsonOpts);
        }
        catch
        {
            return null;
        }
    }

    internal static void WriteText(Database db, Transaction tr, string key, string text)
    {
        DBDictionary nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForWrite);
        IReadOnlyList<string> lines = NodXrecordText.Split(text);
        // The buffer always has at least one value, so an empty text is stored as one empty Text
        // entry rather than an empty Xrecord.
        TypedValue[] tv = new TypedValue[Math.Max(1, lines.Count)];
        if (lines.Count == 0)
            tv[0] = new TypedValue((int)DxfCode.Text, "");
        else
        {
            for (int i = 0; i < lines.Count; i++)
                tv[i] = new TypedValue((int)DxfCode.Text, lines[i]);
        }

        Xrecord xrec = new() { Data = new ResultBuffer(tv) };
        // Any existing entry under the key is removed and replaced by a new Xrecord, not edited in
        // place.
        if (nod.Contains(key))
            nod.Remove(key);
        nod.SetAt(key, xrec);
        // The new Xrecord has to be registered with the transaction so that it is committed along
        // with the dictionary change.
        tr.AddNewlyCreatedDBObject(xrec, true);
    }

    internal static string ReadText(Database db, Transaction tr, string key)
    {
        DBDictionary nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
        if (!nod.Contains(key))
            return "";

        Xrecord? xrec = tr.GetObject(nod.GetAt(key), OpenMode.ForRead) as Xrecord;
        if (xrec?.Data == null)
            return "";

        List<string> lines = new();
        foreach (TypedValue v in xrec.Data)
        {
            // Values that are not strings are skipped before the lines are joined.
            if (v.Value is string s)
                lines.Add(s);
        }

        return NodXrecordText.Join(lines);
    }

    public static IReadOnlyList<string> Load(Document doc)
    {
        ArgumentNullException.ThrowIfNull(doc);
        Database db = doc.Database;
        using (doc.LockDocument())
        using (Transaction tr = db.TransactionManager.StartTransaction())
        {
            IReadOnlyList<string> handles = ReadHandles(db, tr);
            tr.Commit();
            return handles;
        }
    }

    private static IReadOnlyList<string> ReadHandles(Database db, Transaction tr)
    {
        string text = ReadText(db, tr, NodKey);
        if (string.IsNullOrWhiteSpace(text))
            return Array.Empty<string>();

        // Entries are trimmed and empty ones dropped, so "1A, ,2B" gives ["1A", "2B"].
        return text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }

    private static void Clear(Database db, Transaction tr)
    {
        DBDictionary nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForWrite);
        if (nod.Contains(NodKey))
            nod.Remove(NodKey);
    }

    internal static bool TryEraseHandle(Database db, Transaction tr, string hex)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(hex))
                return false;

            // Handles are stored as hex text, so "2F" parses to 47.
            if (!long.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out long v))
                return false;

            Handle handle = new(v);
            ObjectId id;
            try
            {
                // GetObjectId throws for a handle the database does not know; that is treated as
                // not erased.
                id = db.GetObjectId(false, handle, 0);
            }
            catch
            {
                return false;
            }

            if (id.IsNull || id.IsErased)
                return false;

            // Erased objects may be opened here, but they and any non-entity object are rejected
            // and not counted.
            if (tr.GetObject(id, OpenMode.ForWrite, true) is not Entity ent || ent.IsErased)
                return false;

            MezzWeldCleanup.UnlockLayer(db, tr, ent.Layer);
            ent.Erase();
            return true;
        }
        catch
        {
            return false;
        }
    }
}
