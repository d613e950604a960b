/*
 * Converts a tread's fold angle into how far its folded faces lean from vertical, then uses that
 * lean for trig on those faces: the length needed to rise a height, where a face tip lands, and
 * two estimates of the riser-to-upstand gap.
 */
using System;

namespace NorbeZa.Calculations;

/// <summary>Return-upstand lean for a tread fold (60 → 30°, 90 → vertical).</summary>
public static class TreadFoldGeometry
{
    public const double DefaultFoldRadiusMm = 5.0d;

    public const double DefaultFoldJustification = 1.0d;

    /// <summary>
    /// Fold 90 gives lean 0 (vertical), fold 60 gives 30, and folds above 90 give a negative lean.
    /// </summary>
    public static double LeanFromVerticalDegrees(double foldAngleDegrees) => 90.0d - foldAngleDegrees;

    public static double LeanFromVerticalRadians(double foldAngleDegrees) =>
        LeanFromVerticalDegrees(foldAngleDegrees) * (Math.PI / 180.0d);

    public static double FoldLineAngleDegrees(double interiorFoldAngleDegrees) => 180.0d - interiorFoldAngleDegrees;

    public static double FaceLengthForVertical(double verticalMm, double foldAngleDegrees)
    {
        double cos = Math.Cos(LeanFromVerticalRadians(foldAngleDegrees));
        // Clamping a near-zero cosine (lean near ±90) keeps the division finite, though the length
        // then grows to about a million times the height.
        if (Math.Abs(cos) < 1e-6)
        {
            cos = 1e-6;
        }

        // Example: fold 60, vertical 100 gives lean 30°, cos 0.866, and a face length of 115.5.
        return verticalMm / Math.Abs(cos);
    }

    /// <summary>Where the front riser tip lands relative to the nosing (along-tread, along-rise).</summary>
    public static (double AlongTreadMm, double AlongRiseMm) FrontRiserTipOffsetMm(
        double verticalMm,
        double foldAngleDegrees)
    {
        double lean = LeanFromVerticalRadians(foldAngleDegrees);
        double faceLen = FaceLengthForVertical(verticalMm, foldAngleDegrees);
        // With a positive cosine, the rise part equals the vertical height and the tread part is
        // height times tan(lean); fold 60 and height 100 give (57.7, 100).
        return (faceLen * Math.Sin(lean), faceLen * Math.Cos(lean));
    }

    /// <summary>Where the rear upstand tip lands relative to the top of the rear upstand's front face.</summary>
    public static (double AlongTreadMm, double AlongRiseMm) RearReturnTipOffsetMm(
        double verticalMm,
        double foldAngleDegrees)
    {
        double lean = LeanFromVerticalRadians(foldAngleDegrees);
        double faceLen = FaceLengthForVertical(verticalMm, foldAngleDegrees);
        return (faceLen * Math.Sin(lean), faceLen * Math.Cos(lean));
    }

    public static double ApproximateRiserUpstandGapMm(
        double rearOverhangMm,
        double thicknessMm,
        double actualRiseMm,
        double foldAngleDegrees)
    {
        double lean = LeanFromVerticalRadians(foldAngleDegrees);
        // Example: overhang 15, thickness 3, rise 180, fold 90 gives 15 − 6 − 0 = 9; at fold 85
        // the rise term takes about 15.7, so the result is negative.
        return rearOverhangMm
            - (2.0d * thicknessMm * Math.Cos(lean))
            - (actualRiseMm * Math.Sin(lean));
    }

    public static double ApproximateRiserUpstandGapWrongFrontLeanMm(
        double rearOverhangMm,
        double thicknessMm,
        double actualRiseMm,
        double rearUpstandHeightMm,
        double foldAngleDegrees)
    {
        double lean = LeanFromVerticalRadians(foldAngleDegrees);
        // Differs from the method above only in adding the rise less twice the upstand height;
        // fold 85, overhang 15, thickness 3, rise 180, upstand 40 gives about 17.7.
        return rearOverhangMm
            - (2.0d * thicknessMm * Math.Cos(lean))
            + ((actualRiseMm - (2.0d * rearUpstandHeightMm)) * Math.Sin(lean));
    }
}
