using System;
using System.Collections.Generic;
using System.Linq;
using NorbeZa.Calculations;

namespace NorbeZa.Models;

/// <summary>One mezz head-member UB section. <see cref="DepthMm"/>/<see cref="FlangeWidthMm"/>
/// are the section dims in mm.</summary>
public sealed class MezzUbOption
{
    public required string Designation { get; init; }
    public double DepthMm { get; init; }
    public double FlangeWidthMm { get; init; }
    public double WebThicknessMm { get; init; }

    /// <summary>Display text is the designation itself.</summary>
    public override string ToString() => Designation;
}

/// <summary>
/// Mezz UB section catalogue — one row per UB section, hardcoded in source.
/// </summary>
public static class MezzUbCatalog
{
    /// <summary>Notch jog at the reference flange width.</summary>
    public const double ReferenceJogMm = 42.53;
    /// <summary>The reference UB's own flange width — used to scale notch/jog per UB.</summary>
    public const double ReferenceFlangeMm = 102.0;
    public const string DefaultDesignation = "UB254x102x25";
    public const double DefaultFlangeThicknessMm = 8.6;
    public const double DefaultWebThicknessMm = 6.1;

    /// <summary>
    /// If the default designation ever drops out of Options, this falls back to the third row,
    /// currently the same UB254x102x25. The list must keep at least three rows.
    /// </summary>
    public static MezzUbOption Default => Find(DefaultDesignation) ?? Options[2];

    /// <summary>
    /// Null, empty or whitespace input returns null. Matching trims the input and ignores case, so
    /// " ub254x102x25 " finds the default row. Unknown text also returns null.
    /// </summary>
    public static MezzUbOption Find(string designation)
    {
        if (string.IsNullOrWhiteSpace(designation))
            return null;
        return Options.FirstOrDefault(o =>
            o.Designation.Equals(designation.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Binds a serialized designation to a catalog row — missing/unknown tokens fall back
    /// to the 254 reference so imported jobs always resolve to a real section.
    /// </summary>
    public static MezzUbOption Resolve(string designation) =>
        Find(designation) ?? Default;

    /// <summary>
    /// Nib jog scaled by the UB's own flange width so the jog-to-flange ratio of the
    /// reference UB holds across the catalogue.
    /// </summary>
    public static double NotchJogMm(double flangeWidthMm) =>
        flangeWidthMm <= 0 ? ReferenceJogMm : flangeWidthMm * (ReferenceJogMm / ReferenceFlangeMm);

    /// <summary>Nib projection from the web centre line: 5 mm plus half the flange outstand
    /// beyond the web.</summary>
    public static double WebFaceJogMm(
        double flangeWidthMm,
        double webThicknessMm = DefaultWebThicknessMm)
    {
        // A flange width of zero or below falls back to the reference flange. For UB203x133x25: 5
        // + (133.2 − 5.8) / 2 = 68.7 mm.
        double flange = flangeWidthMm <= 0 ? ReferenceFlangeMm : flangeWidthMm;
        // The optional web thickness defaults to 6.1, the same as DefaultWebThicknessMm. A zero or
        // negative value falls back to it too.
        double web = webThicknessMm > 0 ? webThicknessMm : DefaultWebThicknessMm;
        // The clamp keeps the jog at 5 mm or more even when the web is as thick as the flange.
        return 5.0 + Math.Max(0, (flange - web) / 2.0);
    }

    /// <summary>
    /// ub must not be null, because its flange width is read first.
    /// </summary>
    public static double WebFaceJogMm(MezzUbOption ub) =>
        WebFaceJogMm(
            ub.FlangeWidthMm,
            MezzHeadGeometry.WebThicknessOrDefault(ub));

    /// <summary>Catalogue rows.</summary>
    public static IReadOnlyList<MezzUbOption> Options { get; } =
    [
        new MezzUbOption { Designation = "UB203x133x25", DepthMm = 203.2,   FlangeWidthMm = 133.2, WebThicknessMm = 5.8 },
        new MezzUbOption { Designation = "UB254x102x22", DepthMm = 254.0,   FlangeWidthMm = 101.6, WebThicknessMm = 5.7 },
        new MezzUbOption { Designation = "UB254x102x25", DepthMm = 254.0,   FlangeWidthMm = 101.9, WebThicknessMm = 6.1 },
        new MezzUbOption { Designation = "UB254x102x28", DepthMm = 254.0,   FlangeWidthMm = 102.2, WebThicknessMm = 6.3 },
        new MezzUbOption { Designation = "UB305x102x25", DepthMm = 305.1,   FlangeWidthMm = 101.9, WebThicknessMm = 5.8 },
        new MezzUbOption { Designation = "UB305x102x28", DepthMm = 308.7,   FlangeWidthMm = 101.8, WebThicknessMm = 6.0 },
        new MezzUbOption { Designation = "UB305x102x33", DepthMm = 312.7,   FlangeWidthMm = 102.4, WebThicknessMm = 6.6 },
        new MezzUbOption { Designation = "UB356x127x33", DepthMm = 349.0,   FlangeWidthMm = 125.4, WebThicknessMm = 6.0 },
        new MezzUbOption { Designation = "UB406x140x39", DepthMm = 398.0,   FlangeWidthMm = 141.8, WebThicknessMm = 6.3 },
    ];
}
