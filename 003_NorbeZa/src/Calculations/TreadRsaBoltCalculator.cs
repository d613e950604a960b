using System;
using System.Collections.Generic;
using NorbeZa.Models;

namespace NorbeZa.Calculations;

/// <summary>
/// Two bolt holes in a tread's support angle bracket, 30mm in from each end of
/// the bracket and 30mm inward from its heel.
/// </summary>
public static class TreadRsaBoltCalculator
{
    /// <summary>
    /// Holes start this far in from each end of the bracket face.
    /// </summary>
    public const double EndInsetMm = 30.0d;
    public const double FromHeelMm = EndInsetMm;

    /// <summary>Nominal hole-to-hole pitch.</summary>
    public const double NominalPitchMm = 140.0d;

    /// <summary>Bolt hole diameter.</summary>
    public const double DiameterMm = 8.0d;

    /// <summary>Clearance tolerance added to <see cref="DiameterMm"/>.</summary>
    public const double HoleToleranceMm = 2.0d;

    /// <summary>Screw length.</summary>
    public const double ScrewLengthMm = 25.0d;

    /// <summary>Smallest allowed hole-to-hole pitch.</summary>
    public const double MinPitchMm = 20.0d;

    /// <summary>
    /// Fixed-position holes: <see cref="EndInsetMm"/> from each end of the
    /// bracket face and inward from the heel, regardless of length. Z is
    /// <paramref name="deckTopZ"/>.
    /// </summary>
    public static IReadOnlyList<Hole> BuildHoles(SupportAnglePlan plan, double deckTopZ)
    {
        ArgumentNullException.ThrowIfNull(plan);

        double length = plan.LengthMm;
        // 80mm is the shortest length where two 30mm insets still leave the 20mm minimum pitch (80
        // − 60 = 20).
        if (length < 80.0d)
        {
            // Too short for two inset holes — no holes rather than a wrong hole.
            return Array.Empty<Hole>();
        }

        // Pitch is always length − 60, so 140 is reached only at 200mm. For example, a 300mm
        // bracket gets a 240mm pitch. The inward offset uses the end inset value.
        return
        [
            At(plan, EndInsetMm, EndInsetMm, deckTopZ),
            At(plan, length - EndInsetMm, EndInsetMm, deckTopZ),
        ];
    }

    /// <summary>
    /// Offsets come out in mm only if LengthDir and Inward are unit vectors.
    /// </summary>
    private static Hole At(SupportAnglePlan plan, double alongMm, double inwardMm, double z) => new(
        plan.StartX + (plan.LengthDirX * alongMm) + (plan.InwardX * inwardMm),
        plan.StartY + (plan.LengthDirY * alongMm) + (plan.InwardY * inwardMm),
        z);

    public readonly record struct Hole(double X, double Y, double Z);
}
