/*
 * Places bolt holes inset from the four corners of a square base plate and drops any hole whose
 * circle touches the square column footprint, which can leave zero to four holes. It also reads
 * the column side from a designation string. Build validates its inputs and returns an empty list
 * when the insets would meet, then filters the four candidates through HoleIntersectsShs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace NorbeZa.Mezz3D;

/// <summary>
/// XY position of base-plate holes in a column's local frame, keeping corner holes clear
/// of the column footprint.
/// </summary>
public static class MezzBasePlateHoleCalculator
{
    /// <summary>
    /// Default inset from each plate edge to the hole centre, and the default hole diameter;
    /// DefaultDiameterMm is an alias for the diameter.
    /// </summary>
    public const double DefaultEdgeInsetMm = 35;
    public const double DefaultHoleDiaMm = 14;
    public const double DefaultDiameterMm = DefaultHoleDiaMm;

    /// <summary>
    /// 4 plate holes inset from each corner, minus any hole that overlaps the SHS footprint.
    /// Returns filtered XY list (empty if plate too small).
    /// </summary>
    public static IReadOnlyList<HoleXy> BuildCornerHoles(
        double plateCenterX,
        double plateCenterY,
        double plateSizeMm,
        double columnCenterX,
        double columnCenterY,
        double columnOuterMm,
        double edgeInsetMm = DefaultEdgeInsetMm,
        double holeDiameterMm = DefaultHoleDiaMm)
        => Build(
            plateCenterX,
            plateCenterY,
            plateSizeMm,
            columnCenterX,
            columnCenterY,
            columnOuterMm,
            edgeInsetMm,
            holeDiameterMm);

    /// <summary>
    /// Plate and column are both treated as axis-aligned squares in the same local XY frame; a
    /// non-positive size or diameter, or a negative inset, throws.
    /// </summary>
    public static IReadOnlyList<HoleXy> Build(
        double plateCenterX,
        double plateCenterY,
        double plateSizeMm,
        double columnCenterX,
        double columnCenterY,
        double columnOuterMm,
        double edgeInsetMm = DefaultEdgeInsetMm,
        double holeDiameterMm = DefaultHoleDiaMm)
    {
        if (plateSizeMm <= 0)
            throw new ArgumentOutOfRangeException(nameof(plateSizeMm));
        if (edgeInsetMm < 0)
            throw new ArgumentOutOfRangeException(nameof(edgeInsetMm));
        if (holeDiameterMm <= 0)
            throw new ArgumentOutOfRangeException(nameof(holeDiameterMm));
        if (columnOuterMm <= 0)
            throw new ArgumentOutOfRangeException(nameof(columnOuterMm));

        // Holes need the two insets to fit inside the plate: a 200 mm plate with a 35 mm inset
        // gives holes 65 mm from its centre on each axis, while a 70 mm plate returns no holes.
        if (edgeInsetMm * 2 >= plateSizeMm - 1e-6)
            return Array.Empty<HoleXy>();

        double half = plateSizeMm * 0.5;
        double minX = plateCenterX - half;
        double maxX = plateCenterX + half;
        double minY = plateCenterY - half;
        double maxY = plateCenterY + half;

        // Candidates run anticlockwise from the minimum corner, and the kept holes keep that
        // order.
        var raw = new[]
        {
            new HoleXy(minX + edgeInsetMm, minY + edgeInsetMm),
            new HoleXy(maxX - edgeInsetMm, minY + edgeInsetMm),
            new HoleXy(maxX - edgeInsetMm, maxY - edgeInsetMm),
            new HoleXy(minX + edgeInsetMm, maxY - edgeInsetMm)
        };

        double holeR = holeDiameterMm * 0.5;
        double shsHalf = columnOuterMm * 0.5;
        var kept = new List<HoleXy>(4);

        // Example: a 200 mm plate and a 120 mm column, both at 0,0, with a 14 mm hole at
        // (−65,−65); the closest footprint point is (−60,−60), distance² = 50 > 49, so the hole is
        // kept. A 140 mm column contains every hole, so the list is empty.
        foreach (var pt in raw)
        {
            if (HoleIntersectsShs(pt.X, pt.Y, holeR, columnCenterX, columnCenterY, shsHalf))
                continue;
            kept.Add(pt);
        }

        return kept;
    }

    /// <summary>Circle vs axis-aligned SHS footprint (closest point on rect to hole centre).</summary>
    public static bool HoleIntersectsShs(
        double holeX,
        double holeY,
        double holeRadiusMm,
        double columnCenterX,
        double columnCenterY,
        double shsHalfMm)
    {
        // A negative radius never counts as an intersection.
        if (holeRadiusMm < 0)
            return false;

        // Clamping the hole centre onto the square gives its closest footprint point (the centre
        // itself when inside); the small tolerance makes a circle that just touches the footprint
        // count as intersecting.
        double cx = Math.Clamp(holeX, columnCenterX - shsHalfMm, columnCenterX + shsHalfMm);
        double cy = Math.Clamp(holeY, columnCenterY - shsHalfMm, columnCenterY + shsHalfMm);
        double dx = holeX - cx;
        double dy = holeY - cy;
        return dx * dx + dy * dy <= holeRadiusMm * holeRadiusMm + 1e-9;
    }

    /// <summary>Parse SHS side from designation e.g. "SHS 120x120x5".</summary>
    public static double ParseShsSideMm(string? designation, double fallbackMm = 120)
        => ParseShsOuterMm(designation, fallbackMm);

    public static double ParseShsOuterMm(string? designation, double fallbackMm = 120)
    {
        // Drops every "SHS" and every space after upper-casing, so "SHS 120x120x5" becomes
        // "120X120X5" and its first X-separated part, 120, is the side.
        string s = (designation ?? string.Empty)
            .Trim()
            .ToUpperInvariant()
            .Replace("SHS", "", StringComparison.Ordinal)
            .Replace(" ", "", StringComparison.Ordinal);
        if (s.Length == 0)
            return fallbackMm;

        var parts = s.Split('X', StringSplitOptions.RemoveEmptyEntries);
        // Uses the invariant culture so "100.5" parses the same on any locale; an empty string, an
        // unparseable value or a value of 0 or less returns the fallback.
        if (parts.Length >= 1 &&
            double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double side)
            && side > 0)
        {
            return side;
        }

        return fallbackMm;
    }

    public readonly record struct HoleXy(double X, double Y);
}
