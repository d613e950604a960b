/*
 * Stamps generated Advance Steel beams, plates, special parts and bolt patterns with role, BOM and
 * numbering flags, layer, material and coating. Each Apply overload runs the same setter sequence
 * twice, with a WriteToDb after each pass, and then sets the layer once more. Every property write
 * sits in its own try/catch that discards errors, so one rejected value never stops the rest.
 * Material and coating assignment try candidate names from AsMaterialKeys in order and stop at the
 * first that reads back as set. Apply reports success by reading back material and description and
 * matching them loosely against the requested name.
 */
using System;
using System.Collections.Generic;
using Autodesk.AdvanceSteel.CADAccess;
using Autodesk.AdvanceSteel.ConstructionTypes;
using Autodesk.AdvanceSteel.Modelling;

namespace NorbeZa.AdvanceSteel;

/// <summary>
/// Sets AS role, BOM / numbering flags, layer, material and coating on generated parts.
/// </summary>
public static class AsElementProps
{
    /// <summary>AS admin-db Qp row <c>Key</c> separator.</summary>
    public const string KeySeparator = AsMaterialKeys.KeySeparator;

    /// <summary>Qp row Key / AS admin-db value for a 275 grade structural part.</summary>
    public const string MaterialS275 = AsMaterialKeys.S275;

    /// <summary>Qp row Key / AS admin-db value for a 355 grade structural part.</summary>
    public const string MaterialS355 = AsMaterialKeys.S355;

    /// <summary>Qp row Key / AS admin-db value for 304/A2 stainless (screws, antirattle).</summary>
    public const string MaterialStainless304 = AsMaterialKeys.Stainless304;

    /// <summary>Qp row Key / AS admin-db value for the etched glass material.</summary>
    public const string MaterialGlass = AsMaterialKeys.Glass;

    /// <summary>Qp row Key / AS admin-db value for the etched plastic material.</summary>
    public const string MaterialPlastic = AsMaterialKeys.Plastic;

    /// <summary>AS grade / profile name for cold rolled flats — Qp "grade"/Key, not Run_Name.</summary>
    public const string MaterialColdRolledKey = AsMaterialKeys.ColdRolledKey;

    /// <summary>AS Material Run_Name for cold rolled flats, best-effort fallback only.</summary>
    public const string MaterialColdRolledRunName = AsMaterialKeys.ColdRolledRunName;

    /// <summary>Galvanised coating (AS).</summary>
    public const string CoatingGalvanised = AsMaterialKeys.Galvanised;

    /// <summary>
    /// Returns the trimmed grade when one is given; null, empty or whitespace falls back to S355,
    /// so " S275 " gives "S275" and null gives "S355".
    /// </summary>
    public static string StructuralGrade(string? materialName)
    {
        if (!string.IsNullOrWhiteSpace(materialName))
            return materialName.Trim();
        return MaterialS355;
    }

    /// <summary>
    /// The argument is ignored, so plates always get S275 whatever is passed.
    /// </summary>
    public static string PlateGrade(string? _ = null) => MaterialS275;

    /// <summary>Legacy Run_Name strings for lookups / display only.</summary>
    public static IEnumerable<string> MaterialCandidates(string? material) =>
        AsMaterialKeys.MaterialCandidates(material);

    /// <returns>True when material looks applied on the live AS member.</returns>
    public static bool Apply(StraightBeam beam, string roleKey, string? material,
        string? coating = null, string? layerName = null, string? prefix = null,
        string? itemNumber = null)
    {
        // A null beam returns false before any property is touched.
        if (beam == null) return false;
        // First pass: role and BOM flags go first, then layer, material and coating, all ahead of
        // the first write.
        AsModelRoleHelper.TrySetRole(beam, roleKey);
        StampForBom(beam, prefix, itemNumber, includeInBom: true);
        TrySetLayer(beam, layerName);
        bool matSet = TrySetMaterial(beam, material);
        TrySetCoating(beam, coating);
        // A failing WriteToDb is swallowed, so the second pass still runs against the in-memory
        // object.
        try { beam.WriteToDb(); } catch { }

        // The second pass repeats every setter after the write. matSet is OR-ed, so success in
        // either pass counts.
        AsModelRoleHelper.TrySetRole(beam, roleKey);
        StampForBom(beam, prefix, itemNumber, includeInBom: true);
        matSet |= TrySetMaterial(beam, material);
        TrySetCoating(beam, coating);
        TrySetLayer(beam, layerName);
        try { beam.WriteToDb(); } catch { }
        // The layer is set once more after the final write and is not written again afterwards.
        TrySetLayer(beam, layerName);
        // True if the read-back matches or either pass reported success; a blank material always
        // yields true, because TrySetMaterial treats it as nothing to set.
        return MaterialIsSet(beam, material) || matSet;
    }

    public static bool Apply(Plate plate, string roleKey, string? material,
        string? coating = null, string? layerName = null, string? prefix = null,
        string? itemNumber = null)
    {
        // Same two-pass sequence as the beam overload; a null plate returns false.
        if (plate == null) return false;
        AsModelRoleHelper.TrySetRole(plate, roleKey);
        StampForBom(plate, prefix, itemNumber, includeInBom: true);
        TrySetLayer(plate, layerName);
        bool matSet = TrySetMaterial(plate, material);
        TrySetCoating(plate, coating);
        try { plate.WriteToDb(); } catch { }

        AsModelRoleHelper.TrySetRole(plate, roleKey);
        StampForBom(plate, prefix, itemNumber, includeInBom: true);
        matSet |= TrySetMaterial(plate, material);
        TrySetCoating(plate, coating);
        TrySetLayer(plate, layerName);
        try { plate.WriteToDb(); } catch { }
        TrySetLayer(plate, layerName);
        return MaterialIsSet(plate, material) || matSet;
    }

    public static bool Apply(SpecialPart part, string roleKey, string? material,
        string? coating = null, string? layerName = null, string? prefix = null,
        string? itemNumber = null)
    {
        // Same two-pass sequence as the beam overload; a null part returns false.
        if (part == null) return false;
        AsModelRoleHelper.TrySetRole(part, roleKey);
        StampForBom(part, prefix, itemNumber, includeInBom: true);
        TrySetLayer(part, layerName);
        bool matSet = TrySetMaterial(part, material);
        TrySetCoating(part, coating);
        try { part.WriteToDb(); } catch { }

        AsModelRoleHelper.TrySetRole(part, roleKey);
        StampForBom(part, prefix, itemNumber, includeInBom: true);
        matSet |= TrySetMaterial(part, material);
        TrySetCoating(part, coating);
        TrySetLayer(part, layerName);
        try { part.WriteToDb(); } catch { }
        TrySetLayer(part, layerName);
        return MaterialIsSet(part, material) || matSet;
    }

    /// <summary>
    /// Bolt patterns do not expose AS Run_Name materials. Stamp role/layer only.
    /// </summary>
    public static void StampBolt(
        FinitRectScrewBoltPattern pattern,
        string? layerName = null,
        bool includeInBom = true,
        string? itemNumber = null,
        string? prefix = null)
    {
        // A null pattern is ignored.
        if (pattern == null) return;
        // The role is always "Bolt", whatever the caller's context.
        const string norm = "Bolt";
        // A blank layer name falls back to "Stair Bolts", so bolts always receive a layer.
        string layer = string.IsNullOrWhiteSpace(layerName)
            ? "Stair Bolts" : layerName!;
        // The item number is only forwarded when the bolt is in the BOM, so excluded bolts get no
        // ItemNumber written.
        string? itemForAp = includeInBom ? itemNumber : null;

        AsModelRoleHelper.TrySetRole(pattern, norm);
        // usedForNumbering is false, so the role, single-part, main-part and item-number numbering
        // flags are written as 0. Passing a null prefix means no SinglePartPrefix is set.
        StampForBom(pattern, prefix: null, itemNumber: itemForAp, includeInBom, usedForNumbering: false);
        TrySetLayer(pattern, layer);
        try { pattern.WriteToDb(); } catch { }

        AsModelRoleHelper.TrySetRole(pattern, norm);
        StampForBom(pattern, prefix: null, itemNumber: itemForAp, includeInBom, usedForNumbering: false);
        // The second pass repeats role, flags and layer, but no WriteToDb follows it here.
        TrySetLayer(pattern, layer);
    }

    /// <summary>
    /// Element flags for Prepare Numbering + live BOM.
    /// <paramref name="usedForNumbering"/> controls whether role, part and item number
    /// take part in numbering (0 = exempt).
    /// </summary>
    public static void StampForBom(AtomicElement element, string? prefix, string? itemNumber,
        bool includeInBom, bool usedForNumbering = true)
    {
        if (element == null) return;

        // The role numbering flag is written whether or not the element is in the BOM.
        try { element.RoleUsedForNumbering = usedForNumbering ? 1 : 0; } catch { }

        if (includeInBom)
        {
            // When included, SinglePartUsedForBOM is always 1, but MainPartUsedForBOM follows
            // usedForNumbering. A bolt stamped with includeInBom true therefore ends up with
            // single-part BOM 1 and main-part BOM 0.
            try { element.SinglePartUsedForNumbering = usedForNumbering ? 1 : 0; } catch { }
            try { element.SinglePartUsedForBOM = 1; } catch { }
            try { element.MainPartUsedForNumbering = usedForNumbering ? 1 : 0; } catch { }
            try { element.MainPartUsedForBOM = usedForNumbering ? 1 : 0; } catch { }
        }
        else
        {
            // Exclusion clears all four part flags and also HolesUsedForNumbering, which the
            // included branch leaves untouched.
            try { element.SinglePartUsedForNumbering = 0; } catch { }
            try { element.SinglePartUsedForBOM = 0; } catch { }
            try { element.MainPartUsedForBOM = 0; } catch { }
            try { element.MainPartUsedForNumbering = 0; } catch { }
            try { element.HolesUsedForNumbering = 0; } catch { }
        }

        // The prefix is only applied when the element takes part in numbering and the prefix is
        // non-blank.
        if (usedForNumbering && !string.IsNullOrWhiteSpace(prefix))
            try { element.SinglePartPrefix = prefix; } catch { }
        // A non-blank item number is written even when includeInBom is false; its numbering flag
        // mirrors usedForNumbering.
        if (!string.IsNullOrWhiteSpace(itemNumber))
        {
            try { element.ItemNumber = itemNumber; } catch { }
            try { element.ItemNumberUsedForNumbering = usedForNumbering ? 1 : 0; } catch { }
        }
    }

    public static void TrySetLayer(StraightBeam beam, string? layerName)
    {
        if (beam == null || string.IsNullOrWhiteSpace(layerName)) return;
        // Both SetLayer and the Layer property are tried, each in its own try, so either one alone
        // can succeed.
        try { beam.SetLayer(layerName!, true); } catch { }
        try { beam.Layer = layerName!; } catch { }
    }

    public static void TrySetLayer(Plate plate, string? layerName)
    {
        if (plate == null || string.IsNullOrWhiteSpace(layerName)) return;
        try { plate.SetLayer(layerName!, true); } catch { }
        try { plate.Layer = layerName!; } catch { }
    }

    public static void TrySetLayer(FinitRectScrewBoltPattern pattern, string? layerName)
    {
        if (pattern == null || string.IsNullOrWhiteSpace(layerName)) return;
        try { pattern.SetLayer(layerName!, true); } catch { }
        try { pattern.Layer = layerName!; } catch { }
    }

    public static void TrySetLayer(SpecialPart part, string? layerName)
    {
        if (part == null || string.IsNullOrWhiteSpace(layerName)) return;
        try { part.SetLayer(layerName!, true); } catch { }
        try { part.Layer = layerName!; } catch { }
    }

    /// <summary>
    /// Adapts the beam's Material and MaterialDescription into delegates for the shared candidate
    /// loop. The description read goes through SafeGet, so an exception there reads as an empty
    /// string.
    /// </summary>
    public static bool TrySetMaterial(StraightBeam beam, string? material) =>
        TrySetMaterialCore(
            () => beam.Material,
            v => beam.Material = v,
            () => SafeGet(() => beam.MaterialDescription),
            material);

    public static bool TrySetMaterial(Plate plate, string? material) =>
        TrySetMaterialCore(
            () => plate.Material,
            v => plate.Material = v,
            () => SafeGet(() => plate.MaterialDescription),
            material);

    public static bool TrySetMaterial(SpecialPart part, string? material) =>
        TrySetMaterialCore(
            () => part.Material,
            v => part.Material = v,
            () => SafeGet(() => part.MaterialDescription),
            material);

    public static void TrySetCoating(StraightBeam beam, string? coating)
    {
        if (beam == null || string.IsNullOrWhiteSpace(coating)) return;
        // Each coating candidate is assigned in turn, and the loop stops at the first one that
        // reads back non-blank. The read-back is not compared with the request, so any non-empty
        // value counts. "Galvanised" tries "Galvanised", then "Galvanised" again, "Galvanized" and
        // "Steel#@§@#Galvanised".
        foreach (var c in AsMaterialKeys.CoatingCandidates(coating))
        {
            try
            {
                beam.Coating = c;
                if (!string.IsNullOrWhiteSpace(SafeGet(() => beam.Coating)))
                    return;
            }
            catch { }
        }
    }

    public static void TrySetCoating(Plate plate, string? coating)
    {
        if (plate == null || string.IsNullOrWhiteSpace(coating)) return;
        foreach (var c in AsMaterialKeys.CoatingCandidates(coating))
        {
            try
            {
                plate.Coating = c;
                if (!string.IsNullOrWhiteSpace(SafeGet(() => plate.Coating)))
                    return;
            }
            catch { }
        }
    }

    public static void TrySetCoating(SpecialPart part, string? coating)
    {
        if (part == null || string.IsNullOrWhiteSpace(coating)) return;
        foreach (var c in AsMaterialKeys.CoatingCandidates(coating))
        {
            try
            {
                part.Coating = c;
                if (!string.IsNullOrWhiteSpace(SafeGet(() => part.Coating)))
                    return;
            }
            catch { }
        }
    }

    /// <summary>
    /// Reads the current material and description through SafeGet, so an unreadable property counts
    /// as blank.
    /// </summary>
    public static bool MaterialIsSet(StraightBeam beam, string? want) =>
        MaterialLooksSet(SafeGet(() => beam.Material), SafeGet(() => beam.MaterialDescription), want);

    public static bool MaterialIsSet(Plate plate, string? want) =>
        MaterialLooksSet(SafeGet(() => plate.Material), SafeGet(() => plate.MaterialDescription), want);

    public static bool MaterialIsSet(SpecialPart part, string? want) =>
        MaterialLooksSet(SafeGet(() => part.Material), SafeGet(() => part.MaterialDescription), want);

    private static bool TrySetMaterialCore(
        Func<string?> getter,
        Action<string?> setter,
        Func<string?> descriptionGetter,
        string? material)
    {
        // A blank request counts as success without writing anything.
        if (string.IsNullOrWhiteSpace(material)) return true;

        // A candidate whose setter throws is skipped without a read-back. Otherwise the first
        // candidate that reads back as matching ends the loop, so "S355" tries "S355", then
        // "Steel#@§@#S355", then "S355JR".
        foreach (var cand in AsMaterialKeys.MaterialCandidates(material))
        {
            try { setter(cand); }
            catch { continue; }
            if (MaterialLooksSet(SafeGet(getter), descriptionGetter(), material))
                return true;
        }
        // When no candidate matched during the loop, the state left by the last successful write
        // gets one final check.
        return MaterialLooksSet(SafeGet(getter), descriptionGetter(), material);
    }

    private static bool MaterialLooksSet(string? material, string? description, string? want)
    {
        // The description is checked before the material string, so a matching description wins
        // even if Material holds another name.
        if (string.IsNullOrWhiteSpace(want)) return true;
        if (!string.IsNullOrWhiteSpace(description) && DescriptionMatches(description!, want))
            return true;
        if (string.IsNullOrWhiteSpace(material)) return false;
        // Cold-rolled requests accept any material containing "Cold" or equal to ColdRolled, since
        // the DB row may be either form.
        if (AsMaterialKeys.WantCold(want))
            return material.Contains("Cold", StringComparison.OrdinalIgnoreCase)
                || material.Equals(MaterialColdRolledKey, StringComparison.OrdinalIgnoreCase);
        // Otherwise a case-insensitive substring test is used, so a want of "S355" also accepts
        // "S355JR".
        return material.Contains(want!.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    private static bool DescriptionMatches(string description, string? want)
    {
        // Cold-rolled requests only need "Cold" in the description; everything else needs the
        // trimmed request as a case-insensitive substring.
        if (AsMaterialKeys.WantCold(want))
            return description.Contains("Cold", StringComparison.OrdinalIgnoreCase);

        return description.Contains(want!.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    private static string? SafeGet(Func<string?> getter)
    {
        // A null result becomes an empty string, and any exception also returns an empty string.
        // Callers therefore cannot tell an unreadable property from an empty one.
        try { return (getter() ?? string.Empty).Trim(); }
        catch { return string.Empty; }
    }
}
