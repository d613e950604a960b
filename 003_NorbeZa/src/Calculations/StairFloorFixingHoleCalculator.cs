using NorbeZa.Models;

namespace NorbeZa.Calculations;

/// <summary>Layout for fixing holes on stair end plates.</summary>
public static class StairFloorFixingHoleCalculator
{
    public const double DefaultHoleDiaMm = 14.0;

    /// <summary>Distance from plate edges to hole centres at all four corners.</summary>
    public const double LandingBasePlateEdgeInsetMm = 30.0;

    /// <summary>
    /// One hole inboard of each corner of the outline's bounding box, in plate XY.
    /// </summary>
    public static IReadOnlyList<HoleXy> BuildCornerHolesFromOutline(
        IReadOnlyList<ColumnPlatePoint> outlineXy,
        double edgeInsetMm = LandingBasePlateEdgeInsetMm,
        double holeDiaMm = DefaultHoleDiaMm)
    {
        ArgumentNullException.ThrowIfNull(outlineXy);
        // Too few points, or a non-positive inset or diameter, gives no holes; only a null list
        // throws.
        if (outlineXy.Count < 3 || edgeInsetMm <= 0 || holeDiaMm <= 0)
        {
            return Array.Empty<HoleXy>();
        }

        var minX = outlineXy.Min(p => p.X);
        var maxX = outlineXy.Max(p => p.X);
        var minY = outlineXy.Min(p => p.Y);
        var maxY = outlineXy.Max(p => p.Y);
        var width = maxX - minX;
        var height = maxY - minY;
        // Each axis must fit two insets plus one hole, 30 + 30 + 14 = 74 mm by default; a narrower
        // plate gets no holes at all.
        if (width < edgeInsetMm * 2 + holeDiaMm || height < edgeInsetMm * 2 + holeDiaMm)
        {
            return Array.Empty<HoleXy>();
        }

        var cx = 0.5 * (minX + maxX);
        var cy = 0.5 * (minY + maxY);
        // A 200 mm wide plate gives hx = 70, putting the holes 30 mm in from both edges.
        var hx = width * 0.5 - edgeInsetMm;
        var hy = height * 0.5 - edgeInsetMm;

        return
        [
            new HoleXy(cx - hx, cy - hy),
            new HoleXy(cx + hx, cy - hy),
            new HoleXy(cx + hx, cy + hy),
            new HoleXy(cx - hx, cy + hy),
        ];
    }

    /// <summary>
    /// Bottom base plate: four hole centres one fixing-edge inset inboard of each corner, then any hole that overlaps
    /// the column’s SHS footprint is removed.
    /// </summary>
    public static IReadOnlyList<HoleXy> BuildLandingBasePlateHoles(
        IReadOnlyList<ColumnPlatePoint> outlineXy,
        double columnCenterX,
        double columnCenterY,
        double shsSideMm,
        double edgeInsetMm = LandingBasePlateEdgeInsetMm,
        double holeDiaMm = DefaultHoleDiaMm)
    {
        var raw = BuildCornerHolesFromOutline(outlineXy, edgeInsetMm, holeDiaMm);
        // With no corner holes or no column size, the corners come back unfiltered.
        if (raw.Count == 0 || shsSideMm <= 0)
        {
            return raw;
        }

        var outHoles = new List<HoleXy>(raw.Count);
        foreach (var h in raw)
        {
            if (!HoleIntersectsShs(h.X, h.Y, holeDiaMm, columnCenterX, columnCenterY, shsSideMm))
            {
                outHoles.Add(h);
            }
        }

        return outHoles;
    }

    /// <summary>True if the circular fixing overlaps the closed SHS square footprint (XY, axis aligned).</summary>
    public static bool HoleIntersectsShs(
        double holeX,
        double holeY,
        double holeDiaMm,
        double columnCenterX,
        double columnCenterY,
        double shsSideMm)
    {
        if (holeDiaMm <= 0 || shsSideMm <= 0)
        {
            return false;
        }

        var half = shsSideMm * 0.5;
        var r = holeDiaMm * 0.5;
        // Clamping finds the square's nearest point; a hole centre inside the square gets distance
        // zero and counts as overlapping.
        var closestX = Math.Clamp(holeX, columnCenterX - half, columnCenterX + half);
        var closestY = Math.Clamp(holeY, columnCenterY - half, columnCenterY + half);
        var dx = holeX - closestX;
        var dy = holeY - closestY;
        // A hole that only touches the square is kept: a 100 mm SHS at the origin and a 14 mm hole
        // at X = 57 give 49, which is not below 49.
        return dx * dx + dy * dy < (r * r) - 1e-12;
    }

    /// <summary>Single hole at the vertex average of the platform outline (XY, mm).</summary>
    public static HoleXy? CentreHoleFromOutline(IReadOnlyList<FixingTabOutlinePoint> outlineXy, double holeDiaMm = DefaultHoleDiaMm)
    {
        ArgumentNullException.ThrowIfNull(outlineXy);
        if (outlineXy.Count < 3 || holeDiaMm <= 0)
        {
            return null;
        }

        // This is a vertex average, not an area centroid, so extra vertices along one side pull
        // the hole toward that side.
        var cx = outlineXy.Average(p => p.X);
        var cy = outlineXy.Average(p => p.Y);
        return new HoleXy(cx, cy);
    }

    /// <summary>True when both edge vectors lie in plan — the face normal is parallel to Z.</summary>
    public static bool IsHorizontalPlateHoleFace(double uX, double uY, double uZ, double vX, double vY, double vZ)
    {
        var nx = uY * vZ - uZ * vY;
        var ny = uZ * vX - uX * vZ;
        var nz = uX * vY - uY * vX;
        var len = Math.Sqrt(nx * nx + ny * ny + nz * nz);
        if (len < 1e-9)
        {
            return false;
        }

        // The normal must lie within about 2.6° of Z, facing either up or down.
        return Math.Abs(nz / len) > 0.999;
    }

    public readonly record struct HoleXy(double X, double Y);
}
