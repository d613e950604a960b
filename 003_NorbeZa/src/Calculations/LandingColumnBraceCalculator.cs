/*
 * Builds one flat-bar brace per landing between its left and right support columns, set below the
 * stringers. Columns are grouped by LandingIndex, and only the first left and first right column
 * of each group are used. The brace spans Y between the inner side faces of the two column bodies,
 * at the midpoint of their X centres. Its top is set a fixed 120 mm plus the clearance below the
 * lower column top, and its vertical depth is the bar width. Landings missing either side, or with
 * under 10 mm between faces, get no brace.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NorbeZa.Models;

namespace NorbeZa.Calculations;

/// <summary>Flat-bar landing braces between paired columns, resting below the stringers.</summary>
public static class LandingColumnBraceCalculator
{
    /// <summary>
    /// Used as the brace's vertical depth (ZTop minus ZBottom), not its thickness.
    /// </summary>
    public const double DefaultWidthMm = 80.0;
    public const double DefaultThicknessMm = 10.0;
    /// <summary>Air gap from stringer soffit to brace top (stringers match column tops).</summary>
    public const double DefaultClearBelowStringerMm = 10.0;

    public static IReadOnlyList<LandingColumnBraceSpec> Build(
        IReadOnlyList<LandingSupportColumnSpec> columns,
        double widthMm = DefaultWidthMm,
        double thicknessMm = DefaultThicknessMm,
        double clearBelowStringerMm = DefaultClearBelowStringerMm)
    {
        ArgumentNullException.ThrowIfNull(columns);
        if (widthMm <= 0) throw new ArgumentOutOfRangeException(nameof(widthMm));
        if (thicknessMm <= 0) throw new ArgumentOutOfRangeException(nameof(thicknessMm));
        // Zero clearance is allowed; only negative values throw.
        if (clearBelowStringerMm < 0) throw new ArgumentOutOfRangeException(nameof(clearBelowStringerMm));

        // Fewer than two columns cannot form a pair, so the result is empty.
        if (columns.Count < 2) return Array.Empty<LandingColumnBraceSpec>();

        var outs = new List<LandingColumnBraceSpec>();
        foreach (IGrouping<int, LandingSupportColumnSpec> grp in columns.GroupBy(c => c.LandingIndex))
        {
            LandingSupportColumnSpec? left = grp.FirstOrDefault(c => c.IsLeft);
            LandingSupportColumnSpec? right = grp.FirstOrDefault(c => !c.IsLeft);
            if (left is null || right is null) continue;
            // Bodies stop at the side-face plane (not tube centre); brace runs between them.
            double bodyLowY = right.CenterY + right.ShsSizeMm * 0.5;
            double bodyHighY = left.CenterY - left.ShsSizeMm * 0.5;
            if (bodyHighY - bodyLowY < 10.0) continue;
            double midX = 0.5 * (left.CenterX + right.CenterX);
            // Example: column tops 3000 and 3010 with 10 mm clearance give zTop 2870 and zBottom
            // 2790 for the default 80 mm width.
            double zTop = Math.Min(left.ColumnTopZ, right.ColumnTopZ) - 120.0 - clearBelowStringerMm;
            double zBottom = zTop - widthMm;
            double floorZ = Math.Max(left.ColumnBottomZ, right.ColumnBottomZ) + 5.0;
            // If the bar would drop below 5 mm above the higher column bottom, it is raised to sit
            // there. In that case it rises above its intended top level while keeping its full
            // depth.
            if (zBottom < floorZ)
            {
                zBottom = floorZ;
                zTop = zBottom + widthMm;
            }

            outs.Add(new LandingColumnBraceSpec
            {
                LandingIndex = grp.Key,
                MidX = midX,
                YStart = Math.Min(bodyLowY, bodyHighY),
                YEnd = Math.Max(bodyLowY, bodyHighY),
                ZBottom = zBottom,
                ZTop = zTop,
                WidthMm = widthMm,
                ThicknessMm = thicknessMm,
            });
        }

        return outs;
    }
}
