using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;

namespace NorbeZa.AdvanceSteel;

/// <summary>
/// Records the handles of every entity appended to a drawing's database between construction and
/// <see cref="Finish"/>. This includes objects made inside joint and bolt code that returns no ids.
/// </summary>
public sealed class CadCreatedHandleCapture : IDisposable
{
    private readonly Database? _db;
    private readonly List<string> _handles = new();
    // Handles are compared without regard to case, so each handle is recorded once.
    private readonly HashSet<string> _seen = new(StringComparer.OrdinalIgnoreCase);
    private ObjectEventHandler? _handler;

    /// <summary>A null document (or one without a database) captures nothing.</summary>
    public CadCreatedHandleCapture(Document? doc)
    {
        _db = doc?.Database;
        if (_db is null)
            return;

        _handler = OnObjectAppended;
        _db.ObjectAppended += _handler;
    }

    /// <summary>
    /// Stops capturing and returns the hex handles in the order the entities were appended.
    /// </summary>
    public IReadOnlyList<string> Finish()
    {
        Unhook();
        return _handles.ToArray();
    }

    /// <summary>Removes the handler; the handles captured so far are dropped by the caller.</summary>
    public void Dispose() => Unhook();

    private void OnObjectAppended(object? sender, ObjectEventArgs e)
    {
        // Only entities are recorded; dictionaries, Xrecords and other non-graphic objects are
        // not erasable parts of a run.
        if (e.DBObject is not Entity ent)
            return;

        try
        {
            string h = ent.Handle.ToString();
            if (!string.IsNullOrWhiteSpace(h) && _seen.Add(h))
                _handles.Add(h);
        }
        catch
        {
            // ignore
        }
    }

    private void Unhook()
    {
        if (_db is null || _handler is null)
            return;
        try
        {
            _db.ObjectAppended -= _handler;
        }
        finally
        {
            _handler = null;
        }
    }
}
