// Stand-in for the AutoCAD .NET API (Autodesk.AutoCAD.DatabaseServices: Database, symbol tables, drawing file), written from the plug-in's calls; drawings are saved as JSON, not DWG.
//
// Members for the host and the Advance Steel stand-in (beyond the ordinary API):
//   Database.AddToModelSpace(Entity) -> ObjectId     append to model space outside any transaction, raises ObjectAppended
//   Database.ReadDrawingFile(string path)            load a drawing saved by SaveAs into this (empty) database
//   Database.ResolveSavedId(string hex) -> ObjectId  during ReadJson/OnDrawingLoaded: the id a saved handle now has
//   Database.SaveAs(path, DwgVersion)                writes {"format","header","objects":[{type,handle,owner,data}]}
//   DocumentCollection.Open(path) (ApplicationServices) opens such a file as the active document.
using System.Collections;
using System.Text.Json;
using System.Text.Json.Nodes;
using Autodesk.AutoCAD.ApplicationServices;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public sealed class DatabaseSummaryInfo
    {
        internal readonly Dictionary<string, string> Custom = new(StringComparer.OrdinalIgnoreCase);
    }

    public sealed class DatabaseSummaryInfoBuilder
    {
        public DatabaseSummaryInfoBuilder(DatabaseSummaryInfo info)
        {
            foreach (var p in info.Custom) CustomPropertyTable[p.Key] = p.Value;
        }
        public IDictionary CustomPropertyTable { get; } = new Hashtable();
    }

    public sealed class Database : IDisposable
    {
        private const string Format = "autocad-standin-drawing";
        [ThreadStatic] private static Dictionary<long, long>? _loadMap;

        public Database() : this(true, false) { }

        /// <summary>
        /// The noDocument argument is ignored. A default drawing here gets only a block table with
        /// model and paper space, a layer table holding layer 0, and the named objects dictionary.
        /// AutoCAD's default drawing also has linetype, text style, dimension style and other
        /// tables.
        /// </summary>
        public Database(bool buildDefaultDrawing, bool noDocument)
        {
            TransactionManager = new TransactionManager(this);
            if (!buildDefaultDrawing) return;
            var bt = new BlockTable();
            BlockTableId = AddObject(bt, null, false);
            bt.Add(new BlockTableRecord { Name = BlockTableRecord.ModelSpace });
            bt.Add(new BlockTableRecord { Name = BlockTableRecord.PaperSpace });
            var lt = new LayerTable();
            LayerTableId = AddObject(lt, null, false);
            lt.Add(new LayerTableRecord { Name = "0" });
            NamedObjectsDictionaryId = AddObject(new DBDictionary(), null, false);
        }

        public TransactionManager TransactionManager { get; }
        public string Filename { get; internal set; } = "";
        public ObjectId BlockTableId { get; private set; }
        public ObjectId LayerTableId { get; private set; }
        public ObjectId NamedObjectsDictionaryId { get; private set; }
        /// <summary>
        /// This is always the model space record, even where AutoCAD would return the paper space
        /// block while a layout is current.
        /// </summary>
        public ObjectId CurrentSpaceId => ((BlockTable)DBObject.Lookup(BlockTableId)!)[BlockTableRecord.ModelSpace];
        /// <summary>
        /// Stays null until it is set or loaded, because this default drawing has no text style
        /// table. In AutoCAD a new drawing's current text style is Standard.
        /// </summary>
        public ObjectId Textstyle { get; set; }
        public DatabaseSummaryInfo SummaryInfo { get; } = new();

        /// <summary>Raised when an object is added to this database (appended, added to a table or dictionary).</summary>
        public event ObjectEventHandler? ObjectAppended;

        /// <summary>Registers a new object owned by <paramref name="owner"/>; joins the top transaction when asked.</summary>
        internal ObjectId AddObject(DBObject o, DBObject? owner, bool joinTransaction, Action<ObjectId>? attach = null)
        {
            if (!o.ObjectId.IsNull) throw new InvalidOperationException("eAlreadyInDb");
            o.Database = this;
            o.OwnerId = owner?.ObjectId ?? ObjectId.Null;
            DBObject.Register(o);
            attach?.Invoke(o.ObjectId);
            if (joinTransaction) TransactionManager.TopTransaction?.NoteNew(o);
            ObjectAppended?.Invoke(this, new ObjectEventArgs(o));
            return o.ObjectId;
        }

        /// <summary>Takes an object back out of its owner (rolled-back creation); it stays in the id table, erased.</summary>
        internal void Remove(DBObject o)
        {
            o.IsErased = true;
            switch (DBObject.Lookup(o.OwnerId))
            {
                case BlockTableRecord btr: btr.Forget(o.ObjectId); break;
                case SymbolTable st: st.Forget(o.ObjectId); break;
                case DBDictionary d: d.Forget(o.ObjectId); break;
                case Polyline3d pl: pl.Forget(o.ObjectId); break;
            }
        }

        /// <summary>Appends an entity to model space, outside any open transaction (for the Advance Steel stand-in).</summary>
        public ObjectId AddToModelSpace(Entity e)
        {
            var ms = (BlockTableRecord)DBObject.Lookup(CurrentSpaceId)!;
            return ms.Append(e, false);
        }

        /// <summary>
        /// createIfNotFound and identifier are ignored, so an unknown handle always throws here. In
        /// AutoCAD, setting createIfNotFound gives back a new id for that handle instead.
        /// </summary>
        public ObjectId GetObjectId(bool createIfNotFound, Handle objHandle, int identifier)
            => TryGetObjectId(objHandle, out var id) ? id : throw new InvalidOperationException("eUnknownHandle");

        public bool TryGetObjectId(Handle handle, out ObjectId id)
        {
            // Here a handle's value is used as the id itself. In AutoCAD an ObjectId is a
            // per-session value that has to be looked up from the handle.
            id = new ObjectId(new IntPtr(handle.Value));
            if (DBObject.Lookup(id)?.Database == this) return true;
            id = ObjectId.Null;
            return false;
        }

        /// <summary>
        /// Does nothing here. In AutoCAD, Dispose releases the native database behind the object.
        /// </summary>
        public void Dispose() { }

        // ---- drawing file (JSON, not DWG) ----

        public void SaveAs(string fileName, DwgVersion version)
        {
            // The DwgVersion argument is ignored, and every drawing is written in the same JSON
            // form.
            var objects = new JsonArray();
            foreach (var o in DBObject.AllOf(this))
            {
                if (o.IsErased) continue;
                var t = o.GetType();
                objects.Add(new JsonObject
                {
                    ["type"] = t.FullName + ", " + t.Assembly.GetName().Name,
                    ["handle"] = o.Handle.ToString(),
                    ["owner"] = J.Id(o.OwnerId),
                    ["data"] = o.ToJson(),
                });
            }
            var custom = new JsonObject();
            foreach (var p in SummaryInfo.Custom) custom[p.Key] = p.Value;
            var root = new JsonObject
            {
                ["format"] = Format,
                ["header"] = new JsonObject
                {
                    ["blockTable"] = J.Id(BlockTableId),
                    ["layerTable"] = J.Id(LayerTableId),
                    ["namedObjects"] = J.Id(NamedObjectsDictionaryId),
                    ["textStyle"] = J.Id(Textstyle),
                    ["customProperties"] = custom,
                },
                ["objects"] = objects,
            };
            var dir = Path.GetDirectoryName(Path.GetFullPath(fileName));
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(fileName, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            Filename = Path.GetFullPath(fileName);
        }

        /// <summary>During loading: the id the object saved under <paramref name="hex"/> has now (saved ids are kept when free).</summary>
        public static ObjectId ResolveSavedId(string hex)
        {
            if (string.IsNullOrEmpty(hex)) return ObjectId.Null;
            long v = Convert.ToInt64(hex, 16);
            if (_loadMap != null && _loadMap.TryGetValue(v, out var m)) v = m;
            return new ObjectId(new IntPtr(v));
        }

        /// <summary>Loads a drawing written by <see cref="SaveAs"/>; any other file fails as a missing drawing would.</summary>
        public void ReadDrawingFile(string path)
        {
            JsonObject? root = null;
            try { if (File.Exists(path)) root = JsonNode.Parse(File.ReadAllText(path)) as JsonObject; }
            catch (JsonException) { }
            catch (InvalidOperationException) { }
            if (root == null || J.S(root, "format") != Format)
                throw new FileNotFoundException("eFileNotFound: no drawing in the stand-in's form at " + path, path);

            var entries = root["objects"]!.AsArray().OfType<JsonObject>().ToList();
            var created = new List<(DBObject o, JsonObject e)>();
            var map = new Dictionary<long, long>();
            foreach (var e in entries)
            {
                var typeName = J.S(e, "type");
                var type = Type.GetType(typeName, throwOnError: false) ?? throw new InvalidDataException("Unknown object type in drawing: " + typeName);
                var o = (DBObject)Activator.CreateInstance(type, nonPublic: true)!;
                long saved = Convert.ToInt64(J.S(e, "handle"), 16);
                o.Database = this;
                map[saved] = DBObject.Register(o, saved).OldIdPtr.ToInt64();
                created.Add((o, e));
            }
            var previous = _loadMap;
            _loadMap = map;
            try
            {
                foreach (var (o, e) in created) o.OwnerId = J.Id(e["owner"]);
                var h = root["header"] as JsonObject ?? new JsonObject();
                BlockTableId = J.Id(h["blockTable"]);
                LayerTableId = J.Id(h["layerTable"]);
                NamedObjectsDictionaryId = J.Id(h["namedObjects"]);
                Textstyle = J.Id(h["textStyle"]);
                if (h["customProperties"] is JsonObject cp) foreach (var p in cp) SummaryInfo.Custom[p.Key] = p.Value?.ToString() ?? "";
                foreach (var (o, e) in created) o.ReadJson(e["data"] as JsonObject ?? new JsonObject());
                foreach (var (o, _) in created) o.OnDrawingLoaded();
            }
            finally { _loadMap = previous; }
            Filename = Path.GetFullPath(path);
        }

        /// <summary>Reads a drawing into a side database; only the stand-in's JSON drawings can be read.</summary>
        public void ReadDwgFile(string fileName, FileOpenMode mode, bool allowCPConversion, string password) => ReadDrawingFile(fileName);

        /// <summary>Makes (or refills) block <paramref name="blockName"/> from a copy of the source's model space.</summary>
        public ObjectId Insert(string blockName, Database source, bool preserveSourceDatabase)
        {
            // preserveSourceDatabase is ignored: entities are copied and the source is left as it
            // was. An existing block of that name gets the copies appended to its current
            // entities.
            var bt = (BlockTable)DBObject.Lookup(BlockTableId)!;
            BlockTableRecord btr;
            if (bt.Has(blockName)) btr = (BlockTableRecord)DBObject.Lookup(bt[blockName])!;
            else { btr = new BlockTableRecord { Name = blockName }; bt.Add(btr); }
            var srcMs = (BlockTableRecord)DBObject.Lookup(source.CurrentSpaceId)!;
            foreach (ObjectId id in srcMs) if (DBObject.Lookup(id) is Entity e) CopyInto(btr, e);
            return btr.ObjectId;
        }

        /// <summary>
        /// mapping is left empty and deferXlation is ignored. AutoCAD records each source-to-clone
        /// id pair in the IdMapping, which this stub does not. Ids that are not entities are
        /// skipped.
        /// </summary>
        public void DeepCloneObjects(ObjectIdCollection identifiers, ObjectId id, IdMapping mapping, bool deferXlation)
        {
            var owner = DBObject.Lookup(id) as BlockTableRecord ?? throw new InvalidOperationException("eInvalidOwnerObject");
            foreach (var src in identifiers) if (DBObject.Lookup(src) is Entity e) CopyInto(owner, e);
        }

        private static void CopyInto(BlockTableRecord owner, Entity source)
        {
            var copy = (Entity)Activator.CreateInstance(source.GetType(), nonPublic: true)!;
            var data = source.ToJson();
            data.Remove("vertices");
            copy.ReadJson(data);
            owner.Append(copy, true);
            if (source is Polyline3d pl) foreach (var p in pl.Points) ((Polyline3d)copy).AppendVertex(new PolylineVertex3d(p));
        }
    }

    public abstract class SymbolTableRecord : DBObject
    {
        private string _name = "";
        public string Name
        {
            get => _name;
            set
            {
                if (DBObject.Lookup(OwnerId) is SymbolTable t) t.Rename(this, value);
                _name = value;
            }
        }
        public override void WriteJson(JsonObject data) { base.WriteJson(data); data["name"] = _name; }
        public override void ReadJson(JsonObject data) { base.ReadJson(data); _name = J.S(data, "name"); }
    }

    /// <summary>Name -> record id, case-insensitive; erased records are not found.</summary>
    public abstract class SymbolTable : DBObject, IEnumerable<ObjectId>
    {
        private readonly Dictionary<string, ObjectId> _byName = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Erased records count as absent here. AutoCAD's Has also reports a name whose record is
        /// erased.
        /// </summary>
        public bool Has(string name) => _byName.TryGetValue(name, out var id) && !id.IsErased;
        public ObjectId this[string name] => Has(name) ? _byName[name] : throw new KeyNotFoundException("eKeyNotFound: " + name);

        /// <summary>
        /// The failures here, as elsewhere in this stub, are InvalidOperationException or
        /// ArgumentException with the error name as text. AutoCAD throws its Runtime.Exception with
        /// an ErrorStatus, so handlers written for one do not catch the other.
        /// </summary>
        public ObjectId Add(SymbolTableRecord record)
        {
            if (ObjectId.IsNull) throw new InvalidOperationException("eNoDatabase");
            if (string.IsNullOrEmpty(record.Name)) throw new ArgumentException("eInvalidSymbolTableName");
            if (Has(record.Name)) throw new ArgumentException("eDuplicateRecordName: " + record.Name);
            return Database.AddObject(record, this, true, id => _byName[record.Name] = id);
        }

        internal void Rename(SymbolTableRecord r, string newName)
        {
            if (string.Equals(r.Name, newName, StringComparison.OrdinalIgnoreCase)) { _byName.Remove(r.Name); _byName[newName] = r.ObjectId; return; }
            if (Has(newName)) throw new ArgumentException("eDuplicateRecordName: " + newName);
            _byName.Remove(r.Name);
            _byName[newName] = r.ObjectId;
        }

        internal void Forget(ObjectId id) { foreach (var k in _byName.Where(p => p.Value == id).Select(p => p.Key).ToList()) _byName.Remove(k); }

        public IEnumerator<ObjectId> GetEnumerator() => _byName.Values.Where(i => !i.IsErased).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public override void WriteJson(JsonObject data)
        {
            base.WriteJson(data);
            var r = new JsonObject();
            foreach (var p in _byName) r[p.Key] = J.Id(p.Value);
            data["records"] = r;
        }

        public override void ReadJson(JsonObject data)
        {
            base.ReadJson(data);
            _byName.Clear();
            if (data["records"] is JsonObject r) foreach (var p in r) _byName[p.Key] = J.Id(p.Value);
        }
    }

    public sealed class BlockTable : SymbolTable { }

    public sealed class LayerTable : SymbolTable { }

    /// <summary>A block definition (or model/paper space): the ordered list of its entities.</summary>
    public sealed class BlockTableRecord : SymbolTableRecord, IEnumerable<ObjectId>
    {
        public const string ModelSpace = "*Model_Space";
        public const string PaperSpace = "*Paper_Space";
        private readonly List<ObjectId> _entities = new();

        public ObjectId AppendEntity(Entity entity) => Append(entity, true);

        internal ObjectId Append(Entity entity, bool joinTransaction)
        {
            if (ObjectId.IsNull) throw new InvalidOperationException("eNoDatabase");
            return Database.AddObject(entity, this, joinTransaction, _entities.Add);
        }

        internal void Forget(ObjectId id) => _entities.Remove(id);

        /// <summary>The ids of the entities not erased, in the order they were appended.</summary>
        public IEnumerator<ObjectId> GetEnumerator() => _entities.Where(i => !i.IsErased).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public override void WriteJson(JsonObject data)
        {
            base.WriteJson(data);
            data["entities"] = new JsonArray(_entities.Select(i => (JsonNode?)JsonValue.Create(J.Id(i))).ToArray());
        }

        public override void ReadJson(JsonObject data)
        {
            base.ReadJson(data);
            _entities.Clear();
            if (data["entities"] is JsonArray a) _entities.AddRange(a.Select(J.Id));
        }
    }

    public sealed class LayerTableRecord : SymbolTableRecord
    {
        public Colors.Color Color { get; set; } = Colors.Color.FromColorIndex(Colors.ColorMethod.ByAci, 7);
        public string Description { get; set; } = "";
        public bool IsFrozen { get; set; }
        public bool IsLocked { get; set; }
        public bool IsOff { get; set; }
        public bool IsPlottable { get; set; } = true;

        public override void WriteJson(JsonObject data)
        {
            base.WriteJson(data);
            // Only the colour index is saved, so a true colour set on a layer does not survive a
            // save and reload, unlike a DWG in AutoCAD.
            data["color"] = Color.ColorIndex;
            data["description"] = Description;
            data["frozen"] = IsFrozen;
            data["locked"] = IsLocked;
            data["off"] = IsOff;
            data["plottable"] = IsPlottable;
        }

        public override void ReadJson(JsonObject data)
        {
            base.ReadJson(data);
            Color = Colors.Color.FromColorIndex(Colors.ColorMethod.ByAci, (short)J.D(data, "color", 7));
            Description = J.S(data, "description");
            IsFrozen = J.B(data, "frozen");
            IsLocked = J.B(data, "locked");
            IsOff = J.B(data, "off");
            IsPlottable = J.B(data, "plottable", true);
        }
    }
}
