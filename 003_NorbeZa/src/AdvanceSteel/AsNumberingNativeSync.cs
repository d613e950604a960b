/*
 * Helpers that act on Advance Steel objects for numbering. They reset equal-part detection in
 * batches, stamp or clear a location identity in one user-attribute slot, set main-part flags, and
 * look up a parent assembly's mark. Nearly every member catches and drops exceptions, so a failure
 * shows only as a smaller count, an empty string, zero, null or an unchanged object. The location
 * identity lives in slot LocationAttributeIndex with the APLOC: prefix. ApplyLocationIdentity
 * writes it, the Read methods read it back, and ClearLotPhaseNumberingTicks touches only the slots
 * below it.
 */
using System;
using System.Linq;

namespace NorbeZa.AdvanceSteel
{
/// <summary>
/// Equal-part ungrouping, location identity and main-part helpers for numbering.
/// </summary>
public static class AsNumberingNativeSync
{
    /// <summary>User attribute slot that holds the location identity.</summary>
    public const int LocationAttributeIndex = 10;

    /// <summary>
    /// The prefix marks values this class wrote, so clearing removes only those and leaves other
    /// text in the slot alone.
    /// </summary>
    public const string LocationValuePrefix = "APLOC:";

    /// <summary>
    /// Convenience overload that requests both modes, which collapses to the single combined mode
    /// below.
    /// </summary>
    public static void UngroupNativeEqualParts(System.Collections.Generic.IEnumerable<Autodesk.AdvanceSteel.CADLink.Database.ObjectId> ids)
    {
        UngroupNativeEqualParts(ids, parts: true, assemblies: true);
    }

    /// <summary>
    /// Resets equal-part detection for the given objects, in chunks of five, per requested mode.
    /// Returns the number of objects processed.
    /// </summary>
    public static int UngroupNativeEqualParts(
        System.Collections.Generic.IEnumerable<Autodesk.AdvanceSteel.CADLink.Database.ObjectId> ids,
        bool parts,
        bool assemblies)
    {
        // Drops null ids and duplicates. A null sequence becomes an empty list, so the method
        // returns 0.
        var idList = ids?.Where(id => !id.IsNull()).Distinct().ToList()
                     ?? new System.Collections.Generic.List<Autodesk.AdvanceSteel.CADLink.Database.ObjectId>();
        if (idList.Count == 0 || (!parts && !assemblies))
            return 0;

        var modes = new System.Collections.Generic.HashSet<Autodesk.AdvanceSteel.Services.EqualParts.eEqualPartsDetectionMode>();
        // Both modes together use kHandleForAssemblies once, instead of two separate passes.
        if (parts && assemblies)
            modes.Add(Autodesk.AdvanceSteel.Services.EqualParts.eEqualPartsDetectionMode.kHandleForAssemblies);
        else
        {
            // Names are tried in order. If none parse, both branches fall back to
            // kHandleForAssemblies, and the HashSet keeps that mode only once.
            if (parts)
                modes.Add(ResolveDetectionMode("kSinglePart", "kSingle", "kSP"));
            if (assemblies)
                modes.Add(ResolveDetectionMode("kMainPart", "kAssembly", "kMP"));
        }

        var done = 0;
        try
        {
            var doc = Autodesk.AdvanceSteel.DocumentManagement.DocumentManager.GetCurrentDocument();
            foreach (var mode in modes)
            {
                // Works in chunks of five, so 12 ids give chunks of 5, 5 and 2.
                for (int i = 0; i < idList.Count; i += 5)
                {
                    var chunk = idList.Skip(i).Take(5).ToList();
                    try
                    {
                        Autodesk.AdvanceSteel.Services.EqualParts.ResetEqualPartsDetection(
                            doc.CurrentDatabase,
                            chunk,
                            mode);
                        // The count grows once per mode per chunk, so 12 ids under two resolved
                        // modes return 24.
                        done += chunk.Count;
                    }
                    catch
                    {
                        // If the requested mode fails, the chunk is retried with
                        // kHandleForAssemblies. If that also fails, the chunk is not counted and
                        // the loop moves on.
                        try
                        {
                            Autodesk.AdvanceSteel.Services.EqualParts.ResetEqualPartsDetection(
                                doc.CurrentDatabase,
                                chunk,
                                Autodesk.AdvanceSteel.Services.EqualParts.eEqualPartsDetectionMode.kHandleForAssemblies);
                            done += chunk.Count;
                        }
                        catch
                        {
                        }
                    }
                }
            }
        }
        catch
        {
        }

        // If getting the document fails, this returns 0. A later failure leaves the count gathered
        // so far.
        return done;
    }

    /// <summary>
    /// Parses each name with case-insensitive Enum.TryParse and returns the first that matches;
    /// otherwise it returns kHandleForAssemblies.
    /// </summary>
    private static Autodesk.AdvanceSteel.Services.EqualParts.eEqualPartsDetectionMode ResolveDetectionMode(
        params string[] names)
    {
        foreach (var name in names)
        {
            if (Enum.TryParse(name, true, out Autodesk.AdvanceSteel.Services.EqualParts.eEqualPartsDetectionMode mode))
                return mode;
        }
        return Autodesk.AdvanceSteel.Services.EqualParts.eEqualPartsDetectionMode.kHandleForAssemblies;
    }

    /// <summary>Writes or clears the location identity depending on the numbering mode.</summary>
    public static void ApplyLocationIdentity(
        Autodesk.AdvanceSteel.ConstructionTypes.AtomicElement atom,
        AsNumberingMode mode,
        string handle)
    {
        // A null element is ignored. Any failure inside is swallowed, which can leave the
        // attribute written but not ticked.
        if (atom == null) return;
        try
        {
            if (mode == AsNumberingMode.UniqueLocation)
            {
                var value = LocationValuePrefix + (handle ?? "").Trim();
                // A blank handle leaves only the prefix, so a new GUID in "N" form is used. That
                // value is unique but cannot be rebuilt from the handle.
                if (value.Length <= LocationValuePrefix.Length)
                    value = LocationValuePrefix + System.Guid.NewGuid().ToString("N");
                atom.SetUserAttribute(LocationAttributeIndex, value);
                // Ticking the slot for numbering makes each object's distinct value part of
                // equal-part comparison.
                atom.SetUserAttributeUsedForNumbering(LocationAttributeIndex, 1);
            }
            else
            {
                // Unticks the slot first, then blanks the value only if it starts with APLOC:,
                // ignoring case. A failed read counts as empty and leaves the slot alone.
                atom.SetUserAttributeUsedForNumbering(LocationAttributeIndex, 0);
                var existing = "";
                try { existing = atom.GetUserAttribute(LocationAttributeIndex) ?? ""; } catch { }
                if (existing.StartsWith(LocationValuePrefix, StringComparison.OrdinalIgnoreCase))
                    atom.SetUserAttribute(LocationAttributeIndex, "");
            }
        }
        catch
        {
        }
    }

    public static void ApplyMainPartFlags(
        Autodesk.AdvanceSteel.ConstructionTypes.AtomicElement atom,
        bool isOwnAssemblyRoot,
        bool hasParentAssembly)
    {
        // Bolt patterns and special parts are left as they are. If neither flag is set, IsMainPart
        // is not changed.
        if (atom == null)
            return;
        if (atom is Autodesk.AdvanceSteel.Modelling.ScrewBoltPattern
            || atom is Autodesk.AdvanceSteel.Modelling.SpecialPart)
            return;
        try
        {
            if (isOwnAssemblyRoot)
                atom.IsMainPart = true;
            else if (hasParentAssembly)
                atom.IsMainPart = false;
        }
        catch
        {
        }
    }

    public static string ReadLocationIdentity(Autodesk.AdvanceSteel.ConstructionTypes.AtomicElement atom)
    {
        try
        {
            // A null element or a failed read gives "", the same as an empty slot.
            return atom.GetUserAttribute(LocationAttributeIndex) ?? "";
        }
        catch
        {
            return "";
        }
    }

    /// <summary>Clears the used-for-numbering flag on the user attributes below the location slot.</summary>
    public static void ClearLotPhaseNumberingTicks(Autodesk.AdvanceSteel.ConstructionTypes.AtomicElement atom)
    {
        if (atom == null)
            return;
        // Unticks slots 0 to 9 and stops at the first slot that throws, leaving any later ones
        // ticked.
        for (int i = 0; i < LocationAttributeIndex; i++)
        {
            try { atom.SetUserAttributeUsedForNumbering(i, 0); }
            catch { break; }
        }
    }

    public static int ReadLocationUsedForNumbering(Autodesk.AdvanceSteel.ConstructionTypes.AtomicElement atom)
    {
        try
        {
            // Returns 0 on failure, which cannot be told apart from an unticked slot.
            return atom.GetUserAttributeUsedForNumbering(LocationAttributeIndex);
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>Returns the main structural mark of the parent assembly's main beam, if any.</summary>
    public static string FindShopParentAssemblyMark(Autodesk.AdvanceSteel.ConstructionTypes.AtomicElement atom)
    {
        // Returns the trimmed mark of the first other Beam in the parent assembly that is a main
        // part and passes IsMainStructuralMark. Objects that fail to open are skipped, and null
        // means nothing qualified.
        if (atom == null)
            return null;
        try
        {
            atom.GetConnectedObjects(out var connected,
                Autodesk.AdvanceSteel.ConstructionTypes.AtomicElement.eAssemblyLocation.kParentAssembly);
            if (connected == null)
                return null;
            foreach (var id in connected)
            {
                if (id.IsNull())
                    continue;
                try
                {
                    var other = Autodesk.AdvanceSteel.CADAccess.DatabaseManager.Open(id)
                        as Autodesk.AdvanceSteel.ConstructionTypes.AtomicElement;
                    if (other == null || other == atom)
                        continue;
                    if (other is not Autodesk.AdvanceSteel.Modelling.Beam)
                        continue;
                    if (!other.IsMainPart)
                        continue;
                    var mainMark = AsNumberingSnapshot.ReadMainMark(other);
                    if (!AsNumberingAssign.IsMainStructuralMark(mainMark))
                        continue;
                    return mainMark.Trim();
                }
                catch
                {
                    // skip
                }
            }
        }
        catch
        {
        }

        return null;
    }
}
}
