/*
 * Keeps one table of every layer name with its AutoCAD colour index, and makes sure each of those
 * layers exists with that colour inside a transaction the caller supplies. EnsureLayers opens the
 * layer table once and passes that same object to EnsureLayer for every entry, so the table is
 * switched to write mode only when the first missing layer has to be added. Nothing is saved until
 * the caller commits the transaction. SetLayer only assigns a name to an entity, so the layers
 * should be ensured before entities are placed on them.
 */
using Autodesk.AutoCAD.DatabaseServices;

namespace NorbeZa.AdvanceSteel;

public static class LayerHelper
{
    /// <summary>Every layer the generator uses (name, AutoCAD color index).</summary>
    public static readonly (string Name, short ColorIndex)[] LayerTable =
    {
        (Construction, 8),
        (Solids, 8),
        (Nosings, 2),
        (Treads, 4),
        (Landings, 4),
        (Rsa, 1),
        (RsaAudit, 4),
        (Handrail, 5),
        (HandrailAudit, 4),
        (HandrailPosts, 5),
        (Stringers, 5),
        (LandingFrame, 1),
        (FixingTabs, 1),
        (BasePlates, 7),
        (StairColumns, 5),
        (StairBracing, 5),
        (StairColumnPlates, 1),
        (StairHandrailBasePlates, 1),
        (StairHandrailBrackets, 5),
        (StairKneeRail, 5),
        (StairBolts, 8),
        (MezzColumns, 5),
        (MezzBasePlates, 7),
        ("Mezz Column plates", 1),
        ("Mezz Bolts", 8),
        ("Mezz Beams", 150),
        ("Mezz Purlins", 4),
        ("Mezz Cleats", 1),
        ("Mezz Ties", 6),
        ("Mezz Decking", 40),
        ("Mezz Handrail", 192),
        ("Mezz Handrail posts", 192),
        ("Mezz Handrail top", 192),
        ("Mezz Handrail mid", 192),
        ("Mezz Kick plate", 192),
        ("Mezz Handrail joints", 6),
        ("Mezz Pallet gate", 6),
        ("AP-Mezz-Text", 3),
        ("FOH Handrail", 8),
        ("FOH Posts", 8),
        ("FOH Base plates", 8),
        ("FOH Clamps", 1),
        ("FOH Saddles", 8),
        ("FOH Covers", 8),
        ("FOH Elbows", 8),
        ("FOH Caps", 8),
        ("Mezz Glass", 3),
        ("Mezz Stainless", 8),
        ("FOH Bolts", 8),
    };

    /// <summary>
    /// LayerTable refers to these constants, so changing one of these strings changes both the
    /// layer that gets created and the layer entities are put on.
    /// </summary>
    public const string Construction = "Stair Construction";
    public const string Solids = "Stair Solids";
    public const string Nosings = "Stair Nosings";
    public const string Treads = "Stair Treads";
    /// <summary>
    /// This has the same value as Treads, so entities set to Plates end up on the tread layer, and
    /// no separate entry exists for it in LayerTable.
    /// </summary>
    public const string Plates = "Stair Treads"; // backwards compat
    public const string Landings = "Stair Landings";
    public const string Rsa = "Stair RSA";
    public const string RsaAudit = "Stair RSA Audit";
    public const string Handrail = "Stair Handrail";
    public const string HandrailAudit = "Stair Handrail Audit";
    public const string HandrailPosts = "Stair Handrail posts";
    public const string Stringers = "Stair Stringers";
    public const string LandingFrame = "Stair Landing frame";
    public const string FixingTabs = "Stair Fixing tabs";
    public const string BasePlates = "Stair Base plates";
    public const string StairColumns = "Stair Columns";
    public const string StairBracing = "Stair Bracing";
    public const string StairColumnPlates = "Stair Column plates";
    public const string StairHandrailBasePlates = "Stair Handrail base plates";
    public const string StairHandrailBrackets = "Stair Handrail brackets";
    public const string StairKneeRail = "Stair Knee rail";
    public const string StairBolts = "Stair Bolts";
    /// <summary>Mezzanine columns — distinct from the stair <see cref="StairColumns"/>.</summary>
    public const string MezzColumns = "Mezz Columns";
    public const string MezzBasePlates = "Mezz Base plates";

    /// <summary>
    /// Entries are processed in table order. Existing layers only have their colour corrected, and
    /// new layers are added to the table.
    /// </summary>
    public static void EnsureLayers(Database db, Transaction tr)
    {
        ArgumentNullException.ThrowIfNull(db);
        ArgumentNullException.ThrowIfNull(tr);

        // The fully qualified type name is needed because, inside this class, the static field
        // LayerTable hides the AutoCAD LayerTable type.
        var lt = (Autodesk.AutoCAD.DatabaseServices.LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
        foreach (var (name, idx) in LayerTable)
        {
            EnsureLayer(tr, lt, name, idx);
        }
    }

    public static void SetLayer(Entity entity, string layerName)
    {
        ArgumentNullException.ThrowIfNull(entity);
        // A null, empty or whitespace name leaves the entity's current layer as it is instead of
        // throwing.
        if (string.IsNullOrWhiteSpace(layerName)) return;
        entity.Layer = layerName;
    }

    /// <summary>Ensures a layer exists with the given ACI color; an existing layer gets its color corrected.</summary>
    private static void EnsureLayer(Transaction tr, Autodesk.AutoCAD.DatabaseServices.LayerTable lt, string name, short colorIndex)
    {
        // The colour is built by ACI index, for example 2 for the nosings layer and 150 for
        // mezzanine beams.
        var wantColor = Autodesk.AutoCAD.Colors.Color.FromColorIndex(
            Autodesk.AutoCAD.Colors.ColorMethod.ByAci, colorIndex);

        if (lt.Has(name))
        {
            // Existing records are opened for write even when their colour already matches. Only
            // ColorIndex is compared, so any other layer properties are kept.
            var rec = (LayerTableRecord)tr.GetObject(lt[name], OpenMode.ForWrite);
            if (rec.Color.ColorIndex != colorIndex)
                rec.Color = wantColor;
            return;
        }

        // Because the caller reuses the same table object, only the first missing layer upgrades
        // it. Later additions see that it is already write-enabled.
        if (!lt.IsWriteEnabled) lt.UpgradeOpen();
        var newLt = new LayerTableRecord
        {
            Name = name,
            Color = wantColor,
        };
        lt.Add(newLt);
        // Registering the new record with the transaction means it is committed or discarded
        // together with the rest of the caller's work.
        tr.AddNewlyCreatedDBObject(newLt, add: true);
    }
}
