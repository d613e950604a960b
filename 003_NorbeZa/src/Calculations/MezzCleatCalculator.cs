using NorbeZa.Models;

namespace NorbeZa.Calculations;
/// <summary>
/// Legacy inboard head cleats (OutlineYz on open-bottom ribs). The resolved default head fixing is
/// WeldedBolted: external full-depth web cover plate plus four 20 mm bolts, not open-bottom ribs or four cleats.
/// </summary>
public static class MezzCleatCalculator
{
    public const double DefaultWidthAlongYMm = 100;
    public const double DefaultHeightMm = 160;
    public const double DefaultThicknessMm = 10;
    public const double DefaultSlotDiameterMm = 18;
    public const double DefaultSlotLengthMm = 50;
    public const double DefaultBoltPitchMm = 90;
    public const double DefaultEdgeAlongHeightMm = 35;

    public const double DefaultBoltDiameterMm = 16;

    /// <summary>Field start: lower boss 41 mm below ground-floor top FFL.</summary>
    public const double DefaultBeamSetDownMm = 41;
    public const double DefaultChipboardThicknessMm = 38;
    public const double DefaultFloorBoardGapMm = 3;

    /// <param name="stringerThicknessMm">Flange 10 (or web offset when square cut).</param>
    /// <param name="topStubMm">Tread/stub bottom drop before the setback jog (200).</param>
    /// <param name="beamSetDownMm">Beam top set-down below floor (default 41 mm).</param>
    /// <param name="notchJogMm">Horizontal jog from rear tread along run toward web face.</param>
    /// <param name="widthMm">Horizontal plate length along run (100 mm outstand).</param>
    /// <param name="heightMm">Vertical height of web contact (160).</param>
    /// <param name="thicknessMm">Plate thickness against web (10).</param>
    public static IReadOnlyList<MezzCleatSpec> Build(
        NosingLayout layout,
        MezzUbOption ub,
        double stringerThicknessMm = 10,
        double topStubMm = 200,
        double beamSetDownMm = DefaultBeamSetDownMm,
        double notchJogMm = 0,
        double widthMm = DefaultWidthAlongYMm,
        double heightMm = DefaultHeightMm,
        double thicknessMm = DefaultThicknessMm,
        MezzHeadFixingKind fixingKind = MezzHeadFixingKind.WeldedBolted)
    {
        ArgumentNullException.ThrowIfNull(layout);
        ArgumentNullException.ThrowIfNull(ub);
        // With no top landing there is no head to fix, so this returns an empty list instead of
        // throwing. BuildAudit throws in the same case.
        if (layout.TopLandingLeft is null)
        {
            return Array.Empty<MezzCleatSpec>();
        }

        if (stringerThicknessMm <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(stringerThicknessMm));
        }

        if (topStubMm < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(topStubMm));
        }

        // One exception, named after widthMm, covers a non-positive value in any of the three
        // plate dimensions.
        if (widthMm <= 0 || heightMm <= 0 || thicknessMm <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(widthMm));
        }

        if (beamSetDownMm < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(beamSetDownMm));
        }

        // Jog = tread down to 5 mm flat + flange-to-web (backs the face off the flange).
        double jog = notchJogMm > 0 ? notchJogMm : MezzHeadGeometry.NotchDropToWebMm(ub);

        // Plate mid-plane sits half a thickness back from the web face.
        double webFaceX = layout.TopLandingLeft.X + topStubMm + jog;
        // Example: landing X 1000, stub 200 and the default jog for a 102 mm flange with a 6.1 mm
        // web (5 + 47.95 = 52.95) put the web face at 1252.95. A 10 mm plate then has MidX
        // 1247.95.
        double midX = webFaceX - thicknessMm * 0.5;

        // Only the landing Z is passed, so the default stringer depth (250) and nose offset (15)
        // set the contact top here.
        double topZ = MezzHeadGeometry.ContactTopZ(layout.TopLandingLeft.Z);
        double weldLeft = layout.InsertionY;
        double weldRight = layout.InsertionY + layout.StairWidthMm;

        // Two specs, one at each edge of the stair width. Both share MidX, topZ and the plate
        // size.
        return new[]
        {
            Make(true, weldRight, midX, topZ, widthMm, heightMm, thicknessMm, ub.Designation, fixingKind),
            Make(false, weldLeft, midX, topZ, widthMm, heightMm, thicknessMm, ub.Designation, fixingKind)
        };
    }

    public static IReadOnlyList<ColumnPlatePointYz> BuildOutlineYz(
        double weldFaceY,
        bool isLeft,
        double topZ,
        double widthMm = DefaultWidthAlongYMm,
        double heightMm = DefaultHeightMm)
    {
        // The sign from InboardSign sets which way the outstand runs from the weld face. The four
        // corners go bottom-weld, bottom-far, top-far, top-weld, forming a closed YZ rectangle.
        double far = weldFaceY + StairLookingUp.InboardSign(isLeft) * widthMm;
        double botZ = topZ - heightMm;
        return
        [
            new ColumnPlatePointYz(weldFaceY, botZ),
            new ColumnPlatePointYz(far, botZ),
            new ColumnPlatePointYz(far, topZ),
            new ColumnPlatePointYz(weldFaceY, topZ)
        ];
    }

    /// <summary>Default bolt pair: 35 mm from top edge and 35 mm from bottom edge (90 mm pitch).</summary>
    public static IReadOnlyList<ColumnPlatePointYz> BuildBoltHolesYz(
        double weldFaceY,
        bool isLeft,
        double topZ,
        double widthMm = DefaultWidthAlongYMm,
        double heightMm = DefaultHeightMm,
        double edgeMm = DefaultEdgeAlongHeightMm,
        double pitchMm = DefaultBoltPitchMm)
    {
        // The holes sit on the plate's centre line across the outstand, 50 mm from the weld face
        // for a 100 mm plate.
        double y = weldFaceY + StairLookingUp.InboardSign(isLeft) * (widthMm * 0.5);
        double upper = topZ - edgeMm;
        double lower = upper - pitchMm;
        double botZ = topZ - heightMm;
        // If the lower hole falls within one slot diameter of the bottom edge, no holes are
        // produced at all. With the defaults the upper hole is at top − 35, the lower at top − 125
        // and the bottom at top − 160. The lower hole must be no lower than top − 142, so it fits.
        if (lower < botZ + DefaultSlotDiameterMm)
        {
            return Array.Empty<ColumnPlatePointYz>();
        }

        return
        [
            new ColumnPlatePointYz(y, upper),
            new ColumnPlatePointYz(y, lower)
        ];
    }

    private static MezzCleatSpec Make(
        bool isLeft,
        double weldY,
        double midX,
        double topZ,
        double widthMm,
        double heightMm,
        double thicknessMm,
        string ubName,
        MezzHeadFixingKind fixingKind)
    {
        // Bolt holes always use the default edge distance and pitch, whatever plate size the
        // caller passed.
        IReadOnlyList<ColumnPlatePointYz> outline = BuildOutlineYz(weldY, isLeft, topZ, widthMm, heightMm);
        return new MezzCleatSpec
        {
            IsLeft = isLeft,
            WeldFaceY = weldY,
            MidX = midX,
            ThicknessMm = thicknessMm,
            TopZ = topZ,
            HeightMm = heightMm,
            OutstandMm = widthMm,
            OutlineYz = outline,
            BoltHolesYz = BuildBoltHolesYz(
                weldY,
                isLeft,
                topZ,
                widthMm,
                heightMm,
                DefaultEdgeAlongHeightMm,
                DefaultBoltPitchMm),
            SlotWidthMm = DefaultSlotDiameterMm,
            SlotLengthMm = DefaultSlotLengthMm,
            BoltDiameterMm = DefaultBoltDiameterMm,
            MezzUbDesignation = ubName,
            FixingKind = fixingKind
        };
    }
}
