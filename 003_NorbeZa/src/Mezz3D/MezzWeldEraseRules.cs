/*
 * Decides from plain strings, flags and coordinates which entities the mezzanine cleanup may
 * erase, without touching a drawing. Protected layers (stairs, FOH, handrails, kick plates, pallet
 * gates) are checked first in every erase rule, so they override any weld, frame or block match.
 * Frame layers match by exact name and protected layers by prefix, while weld detection looks for
 * a case-insensitive 'weld' substring.
 */
using System;

namespace NorbeZa.Mezz3D;

/// <summary>Pure rules for mezz weld / frame cleanup — unit-testable without AutoCAD.</summary>
public static class MezzWeldEraseRules
{
    /// <summary>
    /// The plan padding added on each side of the rotated footprint box; FootprintZPadMm pads below
    /// the base and above the highest of FFL, top and base.
    /// </summary>
    public const double FootprintPadMm = 750.0;
    public const double FootprintZPadMm = 250.0;

    public static bool IsWeldTypeName(string? typeName, string? dxfName)
    {
        return ContainsWeldToken(typeName) || ContainsWeldToken(dxfName);
    }

    public static bool IsProtectedLayer(string layer)
    {
        if (string.IsNullOrWhiteSpace(layer))
            return false;
        if (layer.StartsWith("Stair", StringComparison.OrdinalIgnoreCase))
            return true;
        if (layer.StartsWith("FOH", StringComparison.OrdinalIgnoreCase))
            return true;
        if (layer.StartsWith("Mezz Handrail", StringComparison.OrdinalIgnoreCase))
            return true;
        if (layer.StartsWith("Mezz Kick plate", StringComparison.OrdinalIgnoreCase))
            return true;
        if (layer.StartsWith("Mezz Pallet gate", StringComparison.OrdinalIgnoreCase))
            return true;
        return false;
    }

    public static bool IsMezzFrameLayer(string? layer)
    {
        if (string.IsNullOrWhiteSpace(layer))
            return false;
        return layer.Equals("Mezz Columns", StringComparison.OrdinalIgnoreCase)
            || layer.Equals("Mezz Base plates", StringComparison.OrdinalIgnoreCase)
            || layer.Equals("Mezz Column plates", StringComparison.OrdinalIgnoreCase)
            || layer.Equals("Mezz Beams", StringComparison.OrdinalIgnoreCase)
            || layer.Equals("Mezz Purlins", StringComparison.OrdinalIgnoreCase)
            || layer.Equals("Mezz Cleats", StringComparison.OrdinalIgnoreCase)
            || layer.Equals("Mezz Ties", StringComparison.OrdinalIgnoreCase)
            || layer.Equals("Mezz Bolts", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Purlin cleat blocks (KSB PC ... W3B) inserted as blocks, outside ClearClash.</summary>
    public static bool IsKingspanCleatBlock(string? blockName)
    {
        if (string.IsNullOrWhiteSpace(blockName))
            return false;
        var n = blockName.Trim();
        return n.StartsWith("KSB PC", StringComparison.OrdinalIgnoreCase)
            && n.IndexOf("W3B", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>Second Mezz Place: erase frame objects in footprint (survive ClearClash on rerun).</summary>
    public static bool ShouldLeftoverEraseFrameEntity(string? layer, string? blockName, bool inJobFootprint)
    {
        // The rules apply in order: nothing outside the footprint is erased, and a protected layer
        // keeps even a matching cleat block, so a 'KSB PC ... W3B' block on a 'Stair' layer stays.
        if (!inJobFootprint)
            return false;
        if (IsProtectedLayer(layer))
            return false;
        if (IsMezzReplaceLastLayer(layer))
            return true;
        return IsKingspanCleatBlock(blockName);
    }

    /// <summary>
    /// Layers that MezzPlace clears and redraws — erase leftovers when footprint is in job plan.
    /// </summary>
    public static bool IsMezzReplaceLastLayer(string? layer)
    {
        if (IsProtectedLayer(layer))
            return false;
        if (IsMezzFrameLayer(layer))
            return true;
        if (string.IsNullOrWhiteSpace(layer))
            return false;
        // Beyond the frame layers, only decking and the mezz text layer count, matched exactly but
        // ignoring case.
        return layer.Equals("Mezz Decking", StringComparison.OrdinalIgnoreCase)
            || layer.Equals("AP-Mezz-Text", StringComparison.OrdinalIgnoreCase);
    }

    public static bool ShouldSweepErase(
        string? layer,
        string? typeName,
        string? dxfName,
        bool isAsWeldPoint,
        bool connectedToStored,
        bool connectedToMezzFrame,
        bool isOrphan,
        bool inJobFootprint)
    {
        // Checks apply in order. A protected layer refuses, and so does a non-weld. A link to a
        // stored handle accepts the weld anywhere. Otherwise the weld must lie in the footprint
        // and either touch a frame layer or be orphaned, so an in-footprint weld linked only to a
        // non-frame member returns false.
        if (IsProtectedLayer(layer))
            return false;

        if (!isAsWeldPoint && !IsWeldTypeName(typeName, dxfName))
            return false;

        if (connectedToStored)
            return true;

        if (!inJobFootprint)
            return false;

        return connectedToMezzFrame || isOrphan;
    }

    public static bool PointInJobFootprint(double x, double y, double z, MezzGridInput job, double padMm = FootprintPadMm)
    {
        if (job is null) throw new ArgumentNullException(nameof(job));

        // The wall coordinates are normalised, so walls given in reverse order produce the same
        // box.
        var minX = Math.Min(job.WallX1, job.WallX2);
        var minY = Math.Min(job.WallY1, job.WallY2);
        var maxX = Math.Max(job.WallX1, job.WallX2);
        var maxY = Math.Max(job.WallY1, job.WallY2);

        // All four plan corners go through MezzPlanRotation.ToWorld, and the padded axis-aligned
        // bounds of the results are used, so a rotated plan gets a box that encloses it.
        var (c0x, c0y) = MezzPlanRotation.ToWorld(minX, minY, job);
        var (c1x, c1y) = MezzPlanRotation.ToWorld(maxX, minY, job);
        var (c2x, c2y) = MezzPlanRotation.ToWorld(maxX, maxY, job);
        var (c3x, c3y) = MezzPlanRotation.ToWorld(minX, maxY, job);
        // If ToWorld returns corners spanning 0 to 10000 in X and 0 to 5000 in Y, the default pad
        // gives X from -750 to 10750 and Y from -750 to 5750.
        var wMinX = Math.Min(Math.Min(c0x, c1x), Math.Min(c2x, c3x)) - padMm;
        var wMaxX = Math.Max(Math.Max(c0x, c1x), Math.Max(c2x, c3x)) + padMm;
        var wMinY = Math.Min(Math.Min(c0y, c1y), Math.Min(c2y, c3y)) - padMm;
        var wMaxY = Math.Max(Math.Max(c0y, c1y), Math.Max(c2y, c3y)) + padMm;
        // With BaseZMm 0, FflMm 3000 and TopZMm 2800, the vertical range runs from -250 to 3250.
        var zMin = job.BaseZMm - FootprintZPadMm;
        var zMax = Math.Max(Math.Max(job.FflMm, job.TopZMm), job.BaseZMm) + FootprintZPadMm;
        if (zMax < zMin + 1.0)
            zMax = zMin + 4000.0;

        // The bounds are inclusive, so a point exactly on the padded edge counts as inside.
        return x >= wMinX && x <= wMaxX && y >= wMinY && y <= wMaxY && z >= zMin && z <= zMax;
    }

    private static bool ContainsWeldToken(string? s)
    {
        if (string.IsNullOrWhiteSpace(s))
            return false;
        return s.IndexOf("weld", StringComparison.OrdinalIgnoreCase) >= 0;
    }
}
