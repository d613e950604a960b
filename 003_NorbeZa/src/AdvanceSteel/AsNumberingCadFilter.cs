/*
 * Classifies CAD entities in an IFC drawing by DXF type name, layer name and block name.
 * ShouldIgnore drops an entity when its layer or block matches the camera, level-symbol or
 * construction lists and patterns, or when its DXF type is annotation or sketch geometry.
 * MayBridgeToAdvanceSteel looks only at the DXF type. Checks trim their input and compare
 * case-insensitively, trying exact names from the public arrays before broader prefix, suffix or
 * substring rules. The CSV constants hold comma-separated DXF names for a selection prompt that
 * UseCadSelectionPrompt leaves off.
 */
using System;

namespace NorbeZa.AdvanceSteel;

/// <summary>
/// CAD-only IFC context that is not a meaningful AS3D import target.
///
/// Annotation/sketch entity types and known camera, level-symbol and
/// construction layers/blocks are ignored.
/// </summary>
public static class AsNumberingCadFilter
{
    /// <summary>
    /// Whether the CAD selection prompt is used.
    /// </summary>
    public const bool UseCadSelectionPrompt = false;

    /// <summary>When <see cref="UseCadSelectionPrompt"/> is true, prompt with the exclude list rather than the include list.</summary>
    public const bool PreferExcludePrompt = true;

    /// <summary>
    /// Holds the same names as LikelyAsDrawableDxfNames except ACDBPROXYENTITY.
    /// </summary>
    public const string PromptIncludeDxfCsv =
        "3DSOLID,BODY,REGION,SURFACE,3DSURFACE,NURBSURFACE,MESH,POLYMESH,PFACE,INSERT,ACAD_PROXY_ENTITY,ACAD_ZOMBIE_ENTITY,PROXY,ZOMBIE,AEC_PROXY_ENTITY";

    /// <summary>
    /// Holds the same names as SkipDxfNames except the specific dimension subtypes and the two
    /// angular names, which appear only in the array.
    /// </summary>
    public const string PromptExcludeDxfCsv =
        "LINE,LWPOLYLINE,POLYLINE,2DPOLYLINE,3DPOLYLINE,MLINE,ARC,CIRCLE,ELLIPSE,SPLINE,HELIX,POINT,TEXT,MTEXT,ATTDEF,ATTRIB,HATCH,MPOLYGON,GRADIENT,DIMENSION,ALIGNEDDIMENSION,ROTATEDDIMENSION,LEADER,MULTILEADER,MLEADER,VIEWPORT,RAY,XLINE,WIPEOUT,SOLID,TRACE,SHAPE,IMAGE,OLE2FRAME,TOLERANCE,TABLE,ACAD_TABLE,CAMERA,VIEW,LIGHT,SUN,SECTIONOBJECT";

    /// <summary>
    /// IsAnnotationOrSketch matches these names exactly, so SOLID here does not catch 3DSOLID. Its
    /// substring rules catch further names beyond this list.
    /// </summary>
    public static readonly string[] SkipDxfNames =
    {
        "DIMENSION",
        "ALIGNEDDIMENSION",
        "ROTATEDDIMENSION",
        "2LINEDANGULAR",
        "3POINTANGULAR",
        "ORDINATEDIMENSION",
        "RADIALDIMENSION",
        "DIAMETERDIMENSION",
        "ARCLENGTHDIMENSION",
        "RADIALDIMENSIONLARGE",
        "MTEXT",
        "TEXT",
        "ATTDEF",
        "ATTRIB",
        "HATCH",
        "MPOLYGON",
        "GRADIENT",
        "LEADER",
        "MULTILEADER",
        "MLEADER",
        "VIEWPORT",
        "RAY",
        "XLINE",
        "WIPEOUT",
        "LINE",
        "LWPOLYLINE",
        "POLYLINE",
        "2DPOLYLINE",
        "3DPOLYLINE",
        "MLINE",
        "ARC",
        "CIRCLE",
        "ELLIPSE",
        "SPLINE",
        "HELIX",
        "POINT",
        "SOLID",
        "TRACE",
        "SHAPE",
        "IMAGE",
        "OLE2FRAME",
        "TOLERANCE",
        "TABLE",
        "ACAD_TABLE",
        "CAMERA",
        "VIEW",
        "LIGHT",
        "SUN",
        "SECTIONOBJECT",
    };

    /// <summary>Solid/mesh/block entity types likely to be real parts.</summary>
    public static readonly string[] LikelyAsDrawableDxfNames =
    {
        "3DSOLID",
        "BODY",
        "REGION",
        "SURFACE",
        "3DSURFACE",
        "NURBSURFACE",
        "MESH",
        "POLYMESH",
        "PFACE",
        "INSERT",
        "ACAD_PROXY_ENTITY",
        "ACAD_ZOMBIE_ENTITY",
        "PROXY",
        "ZOMBIE",
        "AEC_PROXY_ENTITY",
        "ACDBPROXYENTITY",
    };

    /// <summary>
    /// IsCameraLayer also accepts any layer starting with "Cameras" or containing "CAMERA".
    /// </summary>
    public static readonly string[] CameraLayers =
    {
        "Cameras",
        "Cameras Mezz",
        "Cameras Stair",
    };

    /// <summary>
    /// Besides these exact names, layers ending in " Audit", " Construction", " Solids" or "
    /// Nosings" also match.
    /// </summary>
    public static readonly string[] ConstructionOrTempLayers =
    {
        "Stair Construction",
        "Stair Solids",
        "Stair Nosings",
        "Stair RSA Audit",
        "Stair Handrail Audit",
        "AP-Mezz-Text",
        "AP_NUMBER_COLUMNS",
        "AP_NUMBER_BEAMS",
        "AP_NUMBER_ORDER",
        "DaldeVex Title",
        "DaldeVex Accent",
    };

    public static readonly string[] LevelSymbolLayers =
    {
        "AP_LEVEL",
        "Level",
        "Levels",
        "Level symbols",
        "Level Symbols",
        "GUK Level",
        "A Mezz Level",
    };

    public static readonly string[] LevelSymbolBlocks =
    {
        "level_1",
        "level_2",
        "level_3",
    };

    public static bool IsAnnotationOrSketch(string? dxfName)
    {
        // A blank DXF name counts as annotation, so an entity with no type name is ignored and is
        // never bridged.
        var d = Norm(dxfName);
        if (d.Length == 0)
            return true;

        foreach (var s in SkipDxfNames)
        {
            if (d.Equals(s, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        // Substring rules widen the list, catching any name containing DIMENSION, LEADER, HATCH or
        // CAMERA, such as a MULTILEADER variant.
        if (d.Contains("DIMENSION", StringComparison.OrdinalIgnoreCase))
            return true;
        if (d.Contains("LEADER", StringComparison.OrdinalIgnoreCase))
            return true;
        if (d.Contains("HATCH", StringComparison.OrdinalIgnoreCase))
            return true;
        if (d.Equals("CAMERA", StringComparison.OrdinalIgnoreCase)
            || d.Contains("CAMERA", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Any name ending in TEXT matches, for example "RTEXT".
        if (d.Equals("TEXT", StringComparison.OrdinalIgnoreCase)
            || d.Equals("MTEXT", StringComparison.OrdinalIgnoreCase)
            || d.EndsWith("TEXT", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return false;
    }

    public static bool IsCameraLayer(string? layer)
    {
        var l = Norm(layer);
        // A blank layer is not treated as a camera layer, unlike a blank DXF name, which counts as
        // annotation.
        if (l.Length == 0)
            return false;

        foreach (var c in CameraLayers)
        {
            if (l.Equals(c, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        // "Cameras Roof" matches by prefix and "Site camera" by substring.
        return l.StartsWith("Cameras", StringComparison.OrdinalIgnoreCase)
            || l.Contains("CAMERA", StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsLevelSymbolLayer(string? layer)
    {
        var l = Norm(layer);
        if (l.Length == 0)
            return false;

        foreach (var s in LevelSymbolLayers)
        {
            if (l.Equals(s, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        // Any layer starting with "Level", such as "Levels Old", matches. "GUK Level" and "A Mezz
        // Level" match only through the list.
        return l.Equals("AP_LEVEL", StringComparison.OrdinalIgnoreCase)
               || l.StartsWith("Level", StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsConstructionOrTempLayer(string? layer)
    {
        var l = Norm(layer);
        if (l.Length == 0)
            return false;

        foreach (var c in ConstructionOrTempLayers)
        {
            if (l.Equals(c, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        // "Ramp Audit" matches by suffix. Because of the leading space, a layer named just "Audit"
        // does not.
        return l.EndsWith(" Audit", StringComparison.OrdinalIgnoreCase)
               || l.EndsWith(" Construction", StringComparison.OrdinalIgnoreCase)
               || l.EndsWith(" Solids", StringComparison.OrdinalIgnoreCase)
               || l.EndsWith(" Nosings", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A null or blank layer never matches, so without layer information only the block and DXF
    /// checks can ignore an entity.
    /// </summary>
    public static bool IsIgnoredLayer(string? layer)
        => IsCameraLayer(layer)
           || IsLevelSymbolLayer(layer)
           || IsConstructionOrTempLayer(layer);

    public static bool IsCameraBlock(string? blockName)
    {
        var b = Norm(blockName);
        if (b.Length == 0)
            return false;

        // Camera blocks are matched by the "GARMENIX-CAM-" prefix or by containing "CAMERA".
        return b.StartsWith("GARMENIX-CAM-", StringComparison.OrdinalIgnoreCase)
               || b.Contains("CAMERA", StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsLevelSymbolBlock(string? blockName)
    {
        var b = Norm(blockName);
        if (b.Length == 0)
            return false;

        foreach (var n in LevelSymbolBlocks)
        {
            if (b.Equals(n, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        // "level_9" matches by prefix and "Level" exactly; the listed level_1 to level_3 are also
        // covered by this prefix.
        return b.StartsWith("level_", StringComparison.OrdinalIgnoreCase)
               || b.Equals("level", StringComparison.OrdinalIgnoreCase)
               || b.Contains("LEVEL_SYMBOL", StringComparison.OrdinalIgnoreCase)
               || b.Contains("LEVELMARK", StringComparison.OrdinalIgnoreCase)
               || b.Contains("LEVEL MARK", StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsIgnoredBlock(string? blockName)
        => IsCameraBlock(blockName) || IsLevelSymbolBlock(blockName);

    public static bool ShouldIgnore(string? dxfName, string? layer = null, string? blockName = null)
    {
        // Layer and block context is checked first, so a drawable type on an ignored layer or in
        // an ignored block is still ignored.
        if (IsIgnoredLayer(layer) || IsIgnoredBlock(blockName))
            return true;

        if (IsAnnotationOrSketch(dxfName))
            return true;

        return false;
    }

    /// <summary>
    /// Only the DXF type is examined here. A blank name or an annotation or sketch type returns
    /// false, and every other name returns true, whether or not it is listed or matches the PROXY,
    /// ZOMBIE or ASTEEL-style rules.
    /// </summary>
    public static bool MayBridgeToAdvanceSteel(string? dxfName)
    {
        if (IsAnnotationOrSketch(dxfName))
            return false;

        // Exclude-first: most drawable types may be the real IFC part. Only ban known
        // annotation/sketch types (and ignored layer/block context above).
        var d = Norm(dxfName);
        if (d.Length == 0)
            return false;

        foreach (var ok in LikelyAsDrawableDxfNames)
        {
            if (d.Equals(ok, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        if (d.Contains("PROXY", StringComparison.OrdinalIgnoreCase)
            || d.Contains("ZOMBIE", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (d.StartsWith("ASTEEL", StringComparison.OrdinalIgnoreCase)
            || d.StartsWith("AS_", StringComparison.OrdinalIgnoreCase)
            || d.StartsWith("ADVSTEEL", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return true;
    }

    /// <summary>
    /// Null becomes empty and surrounding whitespace is removed, so " Cameras " matches "Cameras".
    /// </summary>
    private static string Norm(string? value) => (value ?? "").Trim();
}
