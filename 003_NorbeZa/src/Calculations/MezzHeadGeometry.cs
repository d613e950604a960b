/*
 * Works out where the stair head meets the mezzanine UB: the horizontal jog from the rear of the
 * top tread to the web face, the height of the 160 mm web contact, and the two bolt levels. The
 * jog is half of flange width minus web thickness plus a 5 mm reveal. The contact top is measured
 * up from the stringer's nose drop below the top floor level. BuildAudit runs these helpers along
 * the top landing's run direction and packs the results, with the beam top and bolt drops, into a
 * MezzHeadAudit that prints as one console line. MezzCleatCalculator uses NotchDropToWebMm and
 * ContactTopZ with their default depth and nose offset.
 */
using NorbeZa.Models;

namespace NorbeZa.Calculations;

/// <summary>Field: 5 mm flat horizontal flange reveal; web slots via flange-to-web step; cleat tucks under the tread past the UB end.</summary>
public static class MezzHeadGeometry
{
    /// <summary>Horizontal step at the flange nose (cut back from the UB end).</summary>
    public const double FlangeClearanceMm = 5;

    public const double WebContactHeightMm = 160;

    /// <summary>Target drop of the upper head bolt below beam top.</summary>
    public const double TopBoltBelowBeamTopMm = 70;
    public const double BoltPitchMm = 90;
    public const double BoltEdgeMm = 35;

    public static double WebThicknessOrDefault(MezzUbOption ub)
    {
        ArgumentNullException.ThrowIfNull(ub);
        // A web thickness of 0.5 mm or less is treated as unset and replaced by 6.1 mm.
        return ub.WebThicknessMm > 0.5 ? ub.WebThicknessMm : 6.1;
    }

    public static double NotchVerticalMm(double stringerDepthMm)
    {
        // Stringer depth minus the 160 mm contact height, never below 1: depth 250 gives 90, and
        // depth 150 gives 1.
        return Math.Max(1, stringerDepthMm - WebContactHeightMm);
    }

    public static double FlangeToWebMm(MezzUbOption ub)
    {
        ArgumentNullException.ThrowIfNull(ub);
        // A flange width of zero or less falls back to 102 mm before the half-outstand is taken.
        double flange = ub.FlangeWidthMm;
        double tw = WebThicknessOrDefault(ub);
        if (flange <= 0)
        {
            flange = 102;
        }

        // Clamped at zero so a web wider than the flange gives no negative step; for example (102
        // − 6.1) / 2 = 47.95.
        return Math.Max(0, (flange - tw) * 0.5);
    }

    /// <summary>Jog from rear tread edge (+Y) to web face (-Y): 5 mm flange reveal + flange-to-web.</summary>
    public static double NotchDropToWebMm(MezzUbOption ub)
    {
        // With a 102 mm flange and a 6.1 mm web the jog is 5 + 47.95 = 52.95 mm.
        return FlangeClearanceMm + FlangeToWebMm(ub);
    }

    public static double ContactTopZ(
        double topFflZ,
        double stringerDepthMm = 250,
        double noseOffsetUpMm = 15)
    {
        // Starts at the stub bottom, which is the same drop BuildAudit uses for StubBotZ, so the
        // contact top always sits exactly 160 mm above StubBotZ.
        return topFflZ - StringerPlateCalculator.NoseOffsetDownMm(stringerDepthMm, noseOffsetUpMm)
            + WebContactHeightMm;
    }

    public static MezzHeadAudit BuildAudit(
        NosingLayout layout,
        MezzUbOption ub,
        double topStubMm = 200,
        double stringerDepthMm = 250,
        double noseOffsetUpMm = 15,
        double beamSetDownMm = MezzCleatCalculator.DefaultBeamSetDownMm,
        double cleatThicknessMm = MezzCleatCalculator.DefaultThicknessMm)
    {
        ArgumentNullException.ThrowIfNull(layout);
        ArgumentNullException.ThrowIfNull(ub);

        // A missing top landing is an error here, whereas MezzCleatCalculator.Build returns an
        // empty list in that case.
        if (layout.TopLandingLeft is null)
        {
            throw new InvalidOperationException("Layout has no top landing.");
        }

        double topZ = layout.TopLandingLeft.Z;
        NosingPoint left = layout.TopLandingLeft;
        double dirX = left.DirX;
        double dirY = left.DirY;
        // A zero-length run direction falls back to +X so that every audit point still lies on a
        // line.
        if (Math.Abs(dirX) < 1e-9 && Math.Abs(dirY) < 1e-9)
        {
            dirX = 1;
            dirY = 0;
        }

        // The tread rear is topStubMm along the run from the left nosing, and the web face is the
        // same jog further along that run.
        double treadRearX = left.X + dirX * topStubMm;
        double treadRearY = left.Y + dirY * topStubMm;
        double jog = NotchDropToWebMm(ub);
        double webFaceX = treadRearX + dirX * jog;
        double webFaceY = treadRearY + dirY * jog;

        // Near flange face: 5 mm from cut point back toward tread (along +run past UB end).
        double nearFlangeX = treadRearX + dirX * FlangeClearanceMm;
        double nearFlangeY = treadRearY + dirY * FlangeClearanceMm;

        double contactTopZ = ContactTopZ(topZ, stringerDepthMm, noseOffsetUpMm);
        double stubBotZ = topZ - StringerPlateCalculator.NoseOffsetDownMm(stringerDepthMm, noseOffsetUpMm);
        double beamTopZ = topZ - beamSetDownMm;

        // The upper bolt is 35 mm below the contact top and the lower bolt is 90 mm below that; a
        // contact top of 1000 gives bolts at 965 and 875.
        double upperBoltZ = contactTopZ - BoltEdgeMm;
        double lowerBoltZ = upperBoltZ - BoltPitchMm;

        // TopZ reports the landing level raised by the nose offset, not the raw landing Z.
        // LegacyShortfallMm (B + 5) is reported only for comparison. The cleat mid-plane is backed
        // off half a thickness against the run direction from the web face.
        return new MezzHeadAudit
        {
            UbDesignation = ub.Designation,
            FlangeWidthMm = ub.FlangeWidthMm,
            WebThicknessMm = WebThicknessOrDefault(ub),
            TreadRearX = treadRearX,
            TreadRearY = treadRearY,
            NearFlangeX = nearFlangeX,
            NearFlangeY = nearFlangeY,
            WebFaceX = webFaceX,
            WebFaceY = webFaceY,
            JogTreadToWebMm = jog,
            LegacyShortfallMm = ub.FlangeWidthMm + FlangeClearanceMm,
            TopZ = topZ + noseOffsetUpMm,
            ContactTopZ = contactTopZ,
            StubBotZ = stubBotZ,
            NotchVerticalMm = NotchVerticalMm(stringerDepthMm),
            BeamTopZ = beamTopZ,
            UpperBoltZ = upperBoltZ,
            LowerBoltZ = lowerBoltZ,
            UpperBoltBelowBeamMm = beamTopZ - upperBoltZ,
            CleatMidX = webFaceX - dirX * cleatThicknessMm * 0.5,
            CleatMidY = webFaceY - dirY * cleatThicknessMm * 0.5
        };
    }
}

/// <summary>
/// Read-only record of one BuildAudit run; every value is set at construction and then printed by
/// FormatConsole.
/// </summary>
public sealed class MezzHeadAudit
{
    public required string UbDesignation { get; init; }
    public double FlangeWidthMm { get; init; }
    public double WebThicknessMm { get; init; }
    public double TreadRearX { get; init; }
    public double TreadRearY { get; init; }
    public double NearFlangeX { get; init; }
    public double NearFlangeY { get; init; }
    public double WebFaceX { get; init; }
    public double WebFaceY { get; init; }
    public double JogTreadToWebMm { get; init; }
    public double LegacyShortfallMm { get; init; }
    public double TopZ { get; init; }
    public double ContactTopZ { get; init; }
    public double StubBotZ { get; init; }
    public double NotchVerticalMm { get; init; }
    public double BeamTopZ { get; init; }
    public double UpperBoltZ { get; init; }
    public double LowerBoltZ { get; init; }
    public double UpperBoltBelowBeamMm { get; init; }
    public double CleatMidX { get; init; }
    public double CleatMidY { get; init; }

    /// <summary>
    /// The interpolated numbers use the current culture, so the decimal separator follows the
    /// machine's settings.
    /// </summary>
    public string FormatConsole()
    {
        return
            $"mezz-head audit {UbDesignation}: " +
            $"tread/stringer ({TreadRearX:0.###},{TreadRearY:0.###}) | " +
            $"flange ({NearFlangeX:0.###},{NearFlangeY:0.###}) (+{MezzHeadGeometry.FlangeClearanceMm:0} mm) | " +
            $"web ({WebFaceX:0.###},{WebFaceY:0.###}) (jog {JogTreadToWebMm:0.###}) | " +
            $"cleat mid ({CleatMidX:0.###},{CleatMidY:0.###}) | " +
            $"Z top={TopZ:0.###} seat={ContactTopZ:0.###} bot={StubBotZ:0.###} vert={NotchVerticalMm:0.###} | " +
            $"beamTop={BeamTopZ:0.###} bolts={UpperBoltZ:0.###}/{LowerBoltZ:0.###} " +
            $"(upper {UpperBoltBelowBeamMm:0.###} below beam; target {MezzHeadGeometry.TopBoltBelowBeamTopMm:0}) | " +
            $"B={FlangeWidthMm:0.###} tw={WebThicknessMm:0.###} (do not subtract B+5={LegacyShortfallMm:0.###})";
    }
}
