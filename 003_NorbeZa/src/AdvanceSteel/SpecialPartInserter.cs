using System;
using NorbeZa.Support;
using Autodesk.AdvanceSteel.Geometry;
using Autodesk.AdvanceSteel.Modelling;

namespace NorbeZa.AdvanceSteel;

/// <summary>
/// Places Advance Steel special parts whose block comes from a DWG (catalogue fittings, brackets):
/// imports the block, sets the part's coordinate system and stamps role, material, coating, layer,
/// prefix and item number.
/// </summary>
public static class SpecialPartInserter
{
    /// <summary>
    /// Places the catalogue part <paramref name="sku"/> (see <see cref="SpecialPartLibrary.Resolve"/>).
    /// With <paramref name="includeInBom"/> false the part is kept out of the BOM. Null when the SKU
    /// has no DWG or placing fails.
    /// </summary>
    public static SpecialPart? TryPlaceSku(
        string sku,
        Point3d origin,
        Vector3d xAxis,
        Vector3d yAxis,
        Vector3d zAxis,
        string roleKey,
        string material,
        string coating,
        string layerName,
        string prefix,
        string itemNumber,
        bool includeInBom)
    {
        SpecialPartEntry? entry;
        try
        {
            entry = SpecialPartLibrary.Resolve(sku);
        }
        catch
        {
            // An unreadable catalogue counts as no DWG for the SKU.
            return null;
        }

        if (entry is null)
            return null;

        SpecialPart? part = TryPlaceFile(entry.Path, entry.BlockName, origin, xAxis, yAxis, zAxis,
            roleKey, material, coating, layerName, prefix, itemNumber);
        if (part != null && !includeInBom)
        {
            try
            {
                AsElementProps.StampForBom(part, prefix, itemNumber, includeInBom: false);
                part.WriteToDb();
            }
            catch
            {
                /* keep the placed part */
            }
        }

        return part;
    }

    /// <summary>
    /// Imports <paramref name="blockName"/> from <paramref name="dwgPath"/> (an existing definition is
    /// kept), then writes a special part with that block at <paramref name="origin"/> along the
    /// given axes. Null when the DWG is missing, an axis has no length, or Advance Steel refuses
    /// the part.
    /// </summary>
    public static SpecialPart? TryPlaceFile(
        string dwgPath,
        string blockName,
        Point3d origin,
        Vector3d xAxis,
        Vector3d yAxis,
        Vector3d zAxis,
        string roleKey,
        string material,
        string coating,
        string layerName,
        string prefix,
        string itemNumber)
    {
        try
        {
            AcadBlockImport.EnsureFromDwg(dwgPath, blockName);

            Vector3d? ux = Unit(xAxis), uy = Unit(yAxis), uz = Unit(zAxis);
            if (ux is null || uy is null || uz is null)
                return null;

            var matrix = new Matrix3d();
            matrix.SetCoordSystem(origin, ux, uy, uz);

            var part = new SpecialPart(matrix);
            part.SetBlock(blockName, 1.0);
            part.WriteToDb();
            AsElementProps.Apply(part, roleKey, material, coating, layerName, prefix, itemNumber);
            return part;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>A new unit vector (the caller's vector is left as it is); null for a zero vector.</summary>
    private static Vector3d? Unit(Vector3d v)
    {
        double len = Math.Sqrt(v.x * v.x + v.y * v.y + v.z * v.z);
        return len < 1e-9 ? null : new Vector3d(v.x / len, v.y / len, v.z / len);
    }
}
