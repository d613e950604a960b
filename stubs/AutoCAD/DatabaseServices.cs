// Stand-in for the AutoCAD .NET API (Autodesk.AutoCAD.DatabaseServices: ids, handles, objects, transactions), written from the plug-in's calls; in-memory, no DWG.
using System.Collections;
using System.Text.Json.Nodes;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>
    /// Imitates the AutoCAD database in memory. One static table hands out ids to every object.
    /// Transactions stack up on each manager, and each one snapshots the objects it opens for write
    /// as JSON so that Abort can roll them back. The same WriteJson and ReadJson hooks also carry
    /// objects to and from a saved drawing.
    /// </summary>
    public enum OpenMode { ForRead, ForWrite }

    public enum FileOpenMode { OpenForReadAndAllShare }

    public enum DxfCode { Text = 1 }

    /// <summary>The object's handle: the same number as its process-wide id; prints as upper-case hex.</summary>
    public readonly struct Handle : IEquatable<Handle>
    {
        public Handle(long value) { Value = value; }
        public long Value { get; }
        public bool Equals(Handle other) => Value == other.Value;
        public override bool Equals(object? obj) => obj is Handle h && Equals(h);
        public override int GetHashCode() => Value.GetHashCode();
        public static bool operator ==(Handle a, Handle b) => a.Value == b.Value;
        public static bool operator !=(Handle a, Handle b) => a.Value != b.Value;
        public override string ToString() => Value.ToString("X");
    }

    /// <summary>Process-wide id of a database object (see <see cref="DBObject"/>'s id table).</summary>
    public readonly struct ObjectId : IEquatable<ObjectId>
    {
        public ObjectId(IntPtr oldIdPtr) { OldIdPtr = oldIdPtr; }
        public IntPtr OldIdPtr { get; }
        public static ObjectId Null => default;
        public bool IsNull => OldIdPtr == IntPtr.Zero;
        /// <summary>True when the object was erased (or its creation rolled back); false for unknown ids.</summary>
        public bool IsErased => DBObject.Lookup(this)?.IsErased ?? false;
        /// <summary>
        /// The handle here is just the id's number. In AutoCAD, a handle belongs to its database
        /// and has no link to the session-wide ObjectId.
        /// </summary>
        public Handle Handle => new(OldIdPtr.ToInt64());
        public Database? Database => DBObject.Lookup(this)?.Database;
        public bool Equals(ObjectId other) => OldIdPtr == other.OldIdPtr;
        public override bool Equals(object? obj) => obj is ObjectId id && Equals(id);
        public override int GetHashCode() => OldIdPtr.GetHashCode();
        public static bool operator ==(ObjectId a, ObjectId b) => a.OldIdPtr == b.OldIdPtr;
        public static bool operator !=(ObjectId a, ObjectId b) => a.OldIdPtr != b.OldIdPtr;
        public override string ToString() => "(" + OldIdPtr.ToInt64() + ")";
    }

    public sealed class ObjectIdCollection : IEnumerable<ObjectId>
    {
        private readonly List<ObjectId> _ids = new();
        public int Count => _ids.Count;
        public int Add(ObjectId id) { _ids.Add(id); return _ids.Count - 1; }
        public IEnumerator<ObjectId> GetEnumerator() => _ids.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class IdMapping { }

    public sealed class ObjectEventArgs : EventArgs
    {
        public ObjectEventArgs(DBObject dbObject) { DBObject = dbObject; }
        public DBObject DBObject { get; }
    }

    public delegate void ObjectEventHandler(object sender, ObjectEventArgs e);

    /// <summary>
    /// Base of every database-resident object. One process-wide table maps id -> object, so an id
    /// made anywhere (also by the Advance Steel stand-in) opens through any transaction.
    /// Saving: <see cref="WriteJson"/> / <see cref="ReadJson"/> / <see cref="OnDrawingLoaded"/> (see Database.SaveAs).
    /// </summary>
    public abstract class DBObject : IDisposable
    {
        private static readonly Dictionary<long, DBObject> Table = new();
        private static long _next = 0x100;
        internal static readonly object Gate = new();

        internal static DBObject? Lookup(ObjectId id)
        {
            if (id.IsNull) return null;
            lock (Gate) return Table.TryGetValue(id.OldIdPtr.ToInt64(), out var o) ? o : null;
        }

        internal static IReadOnlyList<DBObject> AllOf(Database db)
        {
            lock (Gate) return Table.Where(p => p.Value.Database == db).OrderBy(p => p.Key).Select(p => p.Value).ToList();
        }

        /// <summary>Gives the object an id: <paramref name="wanted"/> when free and non-zero, else the next free one.</summary>
        internal static ObjectId Register(DBObject o, long wanted = 0)
        {
            lock (Gate)
            {
                long v = wanted != 0 && !Table.ContainsKey(wanted) ? wanted : _next++;
                while (Table.ContainsKey(v)) v = _next++;
                if (v >= _next) _next = v + 1;
                Table[v] = o;
                o.ObjectId = new ObjectId(new IntPtr(v));
                return o.ObjectId;
            }
        }

        public ObjectId ObjectId { get; internal set; }
        public Handle Handle => ObjectId.Handle;
        public Database Database { get; internal set; } = null!;
        public ObjectId OwnerId { get; internal set; }
        public bool IsErased { get; internal set; }
        public bool IsWriteEnabled { get; internal set; } = true;

        public void Erase() => Erase(true);

        /// <summary>Marks the object erased (or un-erased); a transaction that opened it for write restores the flag when it aborts.</summary>
        public virtual void Erase(bool erasing)
        {
            if (ObjectId.IsNull) throw new InvalidOperationException("eNotInDatabase");
            if (IsErased == erasing) throw new InvalidOperationException(erasing ? "eWasErased" : "eNotErased");
            IsErased = erasing;
        }

        public void UpgradeOpen()
        {
            Database?.TransactionManager.TopTransaction?.Touch(this);
            IsWriteEnabled = true;
        }

        /// <summary>
        /// Each call builds a new RXClass named after the .NET type, such as Line and LINE. AutoCAD
        /// instead returns the registered class, whose name is AcDbLine.
        /// </summary>
        public virtual RXClass GetRXClass() => new(GetType().Name, GetType().Name.ToUpperInvariant());

        /// <summary>Writes the object's own state; subclasses call base and add theirs. Ids are written as hex handles.</summary>
        public virtual void WriteJson(JsonObject data) { }

        /// <summary>Reads back what <see cref="WriteJson"/> wrote (also used to undo changes of an aborted transaction).</summary>
        public virtual void ReadJson(JsonObject data) { }

        /// <summary>Called on every object once all objects of an opened drawing are in.</summary>
        public virtual void OnDrawingLoaded() { }

        public void Dispose() { }

        internal JsonObject ToJson() { var d = new JsonObject(); WriteJson(d); return d; }
    }

    /// <summary>JSON helpers shared by the stand-in's classes.</summary>
    internal static class J
    {
        public static JsonArray P(Geometry.Point3d p) => new(p.X, p.Y, p.Z);
        public static Geometry.Point3d P(JsonNode? n) => n is JsonArray a ? new(N(a[0]), N(a[1]), N(a[2])) : default;
        public static string? Id(ObjectId id) => id.IsNull ? null : id.Handle.ToString();
        public static ObjectId Id(JsonNode? n) => n is JsonValue v && v.TryGetValue<string>(out var s) ? Database.ResolveSavedId(s) : ObjectId.Null;
        public static string S(JsonObject d, string k, string def = "") => d[k] is JsonValue v && v.TryGetValue<string>(out var s) ? s : def;
        public static double D(JsonObject d, string k, double def = 0) => d[k] is JsonValue v ? N(v) : def;
        public static double N(JsonNode? n) => double.Parse(n!.ToJsonString(), System.Globalization.CultureInfo.InvariantCulture);
        public static bool B(JsonObject d, string k, bool def = false) => d[k] is JsonValue v ? v.GetValue<bool>() : def;
    }

    public sealed class Transaction : IDisposable
    {
        private readonly List<DBObject> _new = new();
        private readonly HashSet<DBObject> _isNew = new(ReferenceEqualityComparer.Instance);
        private readonly Dictionary<DBObject, (bool erased, JsonObject? data)> _before = new(ReferenceEqualityComparer.Instance);
        private bool _done;

        internal Transaction(TransactionManager tm) { TransactionManager = tm; }

        public TransactionManager TransactionManager { get; }

        public DBObject GetObject(ObjectId id, OpenMode mode) => GetObject(id, mode, false);

        /// <summary>Layer locks are not kept here, so the last flag changes nothing.</summary>
        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased, bool forceOpenOnLockedLayer) => GetObject(id, mode, openErased);

        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased)
        {
            if (id.IsNull) throw new ArgumentException("eNullObjectId");
            var o = DBObject.Lookup(id) ?? throw new InvalidOperationException("eUnknownHandle");
            if (o.IsErased && !openErased) throw new InvalidOperationException("eWasErased");
            if (mode == OpenMode.ForWrite) Touch(o);
            o.IsWriteEnabled = mode == OpenMode.ForWrite;
            return o;
        }

        public void AddNewlyCreatedDBObject(DBObject obj, bool add)
        {
            if (obj.ObjectId.IsNull) throw new InvalidOperationException("eNotInDatabase");
            if (add) NoteNew(obj);
            else { _new.Remove(obj); _isNew.Remove(obj); obj.Database.Remove(obj); }
        }

        private bool InAnyNew(DBObject o) => TransactionManager.Active.Any(t => t._isNew.Contains(o));

        internal void NoteNew(DBObject o) { if (!InAnyNew(o) && _isNew.Add(o)) _new.Add(o); }

        /// <summary>Remembers the object's state before its first change in this transaction.</summary>
        internal void Touch(DBObject o)
        {
            if (_done || InAnyNew(o) || _before.ContainsKey(o)) return;
            // Only the stand-in's own classes are restored field by field (not a block's entity list, which
            // objects appended outside the transaction also change); other objects get their erase flag back.
            _before[o] = (o.IsErased, o.GetType().Assembly == typeof(DBObject).Assembly && o is not BlockTableRecord ? o.ToJson() : null);
        }

        public void Commit()
        {
            if (_done) throw new InvalidOperationException("eNoActiveTransactions");
            _done = true;
            // Pop takes the transaction out from anywhere in the stack, so ending one that is not
            // the innermost is accepted here. AutoCAD refuses that with eNotTopTransaction.
            var parent = TransactionManager.Pop(this);
            if (parent != null)
            {
                foreach (var o in _new) parent.NoteNew(o);
                foreach (var p in _before) if (!parent._before.ContainsKey(p.Key)) parent._before[p.Key] = p.Value;
            }
        }

        /// <summary>Undoes the transaction: new objects are taken out again (left erased), changed objects restored.</summary>
        public void Abort()
        {
            if (_done) return;
            _done = true;
            TransactionManager.Pop(this);
            for (int i = _new.Count - 1; i >= 0; i--) _new[i].Database?.Remove(_new[i]);
            foreach (var p in _before)
            {
                if (p.Value.data != null) p.Key.ReadJson(p.Value.data);
                p.Key.IsErased = p.Value.erased;
            }
        }

        public void Dispose() => Abort();
    }

    public sealed class TransactionManager
    {
        private readonly List<Transaction> _stack = new();
        internal TransactionManager(Database db) { Database = db; }
        internal IReadOnlyList<Transaction> Active => _stack;
        public Database Database { get; }
        public Transaction? TopTransaction => _stack.Count == 0 ? null : _stack[^1];

        public Transaction StartTransaction()
        {
            var t = new Transaction(this);
            _stack.Add(t);
            return t;
        }

        internal Transaction? Pop(Transaction t)
        {
            int i = _stack.IndexOf(t);
            if (i >= 0) _stack.RemoveAt(i);
            return i > 0 ? _stack[i - 1] : null;
        }

        /// <summary>
        /// Does nothing here; in AutoCAD it queues the changed entities for redraw.
        /// </summary>
        public void QueueForGraphicsFlush() { }
    }

    public struct TypedValue
    {
        public TypedValue(int typeCode, object? value) { TypeCode = (short)typeCode; Value = value; }
        public short TypeCode { get; }
        public object? Value { get; }
    }

    public sealed class ResultBuffer : IEnumerable<TypedValue>, IDisposable
    {
        private readonly List<TypedValue> _values = new();
        public ResultBuffer() { }
        public ResultBuffer(params TypedValue[] values) { _values.AddRange(values); }
        public void Add(TypedValue value) => _values.Add(value);
        public TypedValue[] AsArray() => _values.ToArray();
        public IEnumerator<TypedValue> GetEnumerator() => _values.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public void Dispose() { }

        internal JsonArray ToJson()
        {
            var a = new JsonArray();
            foreach (var tv in _values)
            {
                var (kind, val) = tv.Value switch
                {
                    null => ("null", (JsonNode?)null),
                    string s => ("string", JsonValue.Create(s)),
                    double d => ("double", JsonValue.Create(d)),
                    short s => ("short", JsonValue.Create(s)),
                    int n => ("int", JsonValue.Create(n)),
                    long l => ("long", JsonValue.Create(l)),
                    bool b => ("bool", JsonValue.Create(b)),
                    ObjectId id => ("id", JsonValue.Create(J.Id(id))),
                    Geometry.Point3d p => ("point", J.P(p)),
                    var o => ("string", JsonValue.Create(o.ToString())),
                };
                a.Add(new JsonObject { ["code"] = tv.TypeCode, ["kind"] = kind, ["value"] = val });
            }
            return a;
        }

        internal static ResultBuffer FromJson(JsonNode? n)
        {
            var rb = new ResultBuffer();
            if (n is not JsonArray a) return rb;
            foreach (var e in a.OfType<JsonObject>())
            {
                var v = e["value"];
                object? val = J.S(e, "kind") switch
                {
                    "double" => J.N(v),
                    "short" => (short)J.N(v),
                    "int" => (int)J.N(v),
                    "long" => (long)J.N(v),
                    "bool" => v!.GetValue<bool>(),
                    "id" => J.Id(v),
                    "point" => J.P(v),
                    "null" => null,
                    _ => v?.GetValue<string>(),
                };
                rb.Add(new TypedValue((int)J.N(e["code"]), val));
            }
            return rb;
        }
    }

    public sealed class Xrecord : DBObject
    {
        private ResultBuffer _data = new();
        /// <summary>Get returns a copy and set stores a copy, as values are held by the record.</summary>
        public ResultBuffer Data
        {
            get => new(_data.AsArray());
            set => _data = new ResultBuffer(value?.AsArray() ?? Array.Empty<TypedValue>());
        }
        public override void WriteJson(JsonObject data) { base.WriteJson(data); data["values"] = _data.ToJson(); }
        public override void ReadJson(JsonObject data) { base.ReadJson(data); _data = ResultBuffer.FromJson(data["values"]); }
    }

    /// <summary>Named entries (case-insensitive keys) of owned objects.</summary>
    public sealed class DBDictionary : DBObject
    {
        private readonly SortedDictionary<string, ObjectId> _entries = new(StringComparer.OrdinalIgnoreCase);

        public bool Contains(string key) => _entries.TryGetValue(key, out var id) && !id.IsErased;
        public ObjectId GetAt(string key) => Contains(key) ? _entries[key] : throw new KeyNotFoundException("eKeyNotFound: " + key);

        public ObjectId SetAt(string key, DBObject value)
        {
            if (ObjectId.IsNull) throw new InvalidOperationException("eNoDatabase");
            if (_entries.TryGetValue(key, out var old) && old != value.ObjectId && DBObject.Lookup(old) is { IsErased: false } o) o.Erase();
            if (!value.ObjectId.IsNull) return _entries[key] = value.ObjectId;
            return Database.AddObject(value, this, true, id => _entries[key] = id);
        }

        public ObjectId Remove(string key)
        {
            if (!_entries.TryGetValue(key, out var id)) throw new KeyNotFoundException("eKeyNotFound: " + key);
            _entries.Remove(key);
            return id;
        }

        internal void Forget(ObjectId id) { foreach (var k in _entries.Where(p => p.Value == id).Select(p => p.Key).ToList()) _entries.Remove(k); }

        public override void WriteJson(JsonObject data)
        {
            base.WriteJson(data);
            var e = new JsonObject();
            foreach (var p in _entries) e[p.Key] = J.Id(p.Value);
            data["entries"] = e;
        }

        public override void ReadJson(JsonObject data)
        {
            base.ReadJson(data);
            _entries.Clear();
            if (data["entries"] is JsonObject e) foreach (var p in e) _entries[p.Key] = J.Id(p.Value);
        }
    }

    public struct Extents3d
    {
        public Extents3d(Geometry.Point3d min, Geometry.Point3d max) { MinPoint = min; MaxPoint = max; }
        public Geometry.Point3d MinPoint { get; private set; }
        public Geometry.Point3d MaxPoint { get; private set; }

        public void AddPoint(Geometry.Point3d p)
        {
            MinPoint = new(Math.Min(MinPoint.X, p.X), Math.Min(MinPoint.Y, p.Y), Math.Min(MinPoint.Z, p.Z));
            MaxPoint = new(Math.Max(MaxPoint.X, p.X), Math.Max(MaxPoint.Y, p.Y), Math.Max(MaxPoint.Z, p.Z));
        }

        public void AddExtents(Extents3d e) { AddPoint(e.MinPoint); AddPoint(e.MaxPoint); }

        internal static Extents3d Of(IEnumerable<Geometry.Point3d> points)
        {
            Extents3d? e = null;
            foreach (var p in points)
            {
                if (e == null) e = new Extents3d(p, p);
                else { var x = e.Value; x.AddPoint(p); e = x; }
            }
            return e ?? throw new InvalidOperationException("eInvalidExtents");
        }

        public override string ToString() => "(" + MinPoint + "," + MaxPoint + ")";
    }
}
