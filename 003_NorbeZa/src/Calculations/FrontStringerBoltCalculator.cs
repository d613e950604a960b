using NorbeZa.Models;

namespace NorbeZa.Calculations;

/// <summary>
/// Bolt positions along the front (bottom backing) stringer.
///
/// Current layout:
///   - 50 mm from each end in X
///   - 25 mm outside the outermost tongue tips
///   - 30 mm above the lower edge of the plate
///   - 60 mm CTC vertically (30 lower, 90 upper)
/// </summary>
public static class FrontStringerBoltCalculator
{
    public const double EdgeFromEndMm = 50.0;
    public const double InnerFromTongueMm = 25.0;
    public const double VertEdgeFromBottomMm = 30.0;
    public const double VertCtcMm = 60.0;
    public const double CleatWidthMm = 100.0;
    public const double CleatHeightMm = 120.0;
    public const double CleatThicknessMm = 10.0;
    public const double DiameterMm = 16.0;

    public readonly record struct Station(double LocalX, double ZLower, double ZUpper);

    /// <summary>True for the front backing stringer (not a flight carriage).</summary>
    public static bool IsFrontPlate(StringerPlateSpec spec)
        => spec.FlightIndex < 0 && spec.OutlineXz.Count >= 8;

    /// <summary>
    /// Four stations along the front plate, each with a lower and an upper bolt.
    /// Empty when the plate is too short or too shallow for the pattern.
    /// </summary>
    public static IReadOnlyList<Station> Stations(StringerPlateSpec front)
    {
        ArgumentNullException.ThrowIfNull(front);
        // Flight carriages, and outlines with fewer than 8 points, give no stations.
        if (!IsFrontPlate(front)) return Array.Empty<Station>();

        var top = front.OutlineXz.Max(p => p.Z);
        var bottom = front.OutlineXz.Min(p => p.Z);
        // Length is the largest X, and the end stations are measured from X = 0.
        var length = front.OutlineXz.Max(p => p.X);

        // Tongue tips are outline points within 0.5 mm of the top and more than 1 mm in from
        // either end. The outermost two are used.
        var tongueXs = front.OutlineXz
            .Where(p => Math.Abs(p.Z - top) < 0.5 && p.X > 1.0 && p.X < length - 1.0)
            .Select(p => p.X)
            .OrderBy(x => x)
            .ToList();
        if (tongueXs.Count < 2 || length < 110.0)
            return Array.Empty<Station>();

        var innerLeft = tongueXs[0];
        var innerRight = tongueXs[^1];

        // For example, a bottom of 0 puts the bolts at 30 and 90, so the top must sit above 91.
        var zLower = bottom + VertEdgeFromBottomMm;
        var zUpper = zLower + VertCtcMm;
        if (zUpper >= top - 1.0)
            return Array.Empty<Station>();

        // The order is left end, left tongue, right tongue, right end. Positions are used as
        // computed, without sorting.
        var allX = new[]
        {
            EdgeFromEndMm,
            innerLeft - InnerFromTongueMm,
            innerRight + InnerFromTongueMm,
            length - EdgeFromEndMm,
        };

        return allX.Select(x => new Station(x, zLower, zUpper)).ToList();
    }
}
