/*
 * Holds the editable mezzanine settings that the grid calculator, the notes builder and the text
 * placer read: wall rectangle, loads, bay limits, toggles, hardware sizes and section names, each
 * with a default. ApplyLive updates this instance in place. It always overwrites the toggles, but
 * it changes sections and sizes only when the new values pass their guards, so blank or too-small
 * values keep the previous settings.
 */
namespace NorbeZa.Mezz3D;

/// <summary>
/// Inputs for the mezzanine grid.
/// </summary>
public sealed class MezzGridInput
{
    // ---------------------------------------------------------------------
    // Plan-plane geometry (XY)
    // ---------------------------------------------------------------------

    public double WallX1 { get; set; }

    /// <summary>
    /// The wall corners can be given in either order. GetClearGrid sorts them with min and max.
    /// </summary>
    public double WallY1 { get; set; }

    public double WallX2 { get; set; }

    public double WallY2 { get; set; }

    /// <summary>
    /// Wall-clear inset (mm) applied on all sides of the wall rectangle.
    /// </summary>
    public double WallClearMm { get; set; } = 150;

    /// <summary>Plan rotation (degrees).</summary>
    public double PlanRotationDeg { get; set; }

    /// <summary>
    /// This is not read directly by Build, which takes its heights from MezzHeightStack.Resolve.
    /// </summary>
    public double BaseZMm { get; set; }

    public double FflMm { get; set; }

    // ---------------------------------------------------------------------
    // Loads (kN/m²) and bay sizing
    // ---------------------------------------------------------------------

    public double LiveKnm2 { get; set; } = 5.0;

    /// <summary>
    /// Summed with LiveKnm2 to give the area load used for both the column load and the total load.
    /// </summary>
    public double DeadKnm2 { get; set; } = 1.011;

    /// <summary>
    /// Compared with the internal column load; only a value strictly greater triggers the warning
    /// message.
    /// </summary>
    public double SlabLimitKn { get; set; } = 120;

    /// <summary>
    /// Maximum bay length along X. A value of zero or less makes CeilDiv return a single bay.
    /// </summary>
    public double PrimaryMaxMm { get; set; } = 5000;

    /// <summary>
    /// Maximum bay length along Y, handled the same way as PrimaryMaxMm.
    /// </summary>
    public double SecondaryMaxMm { get; set; } = 4000;

    /// <summary>Nominal CRS for purlins in mm (400 or 600).</summary>
    public double PurlinCentresMm { get; set; } = 600;

    // ---------------------------------------------------------------------
    // Visibility toggles
    // ---------------------------------------------------------------------

    public bool PlaceColumns { get; set; } = true;

    /// <summary>
    /// When false, secondaries also lose their cleat cutback, even if PlaceCleats is true.
    /// </summary>
    public bool PlacePrimaries { get; set; } = true;

    public bool PlaceSecondaries { get; set; } = true;

    public bool DrawBasePlates { get; set; } = true;

    public bool PlaceTopCaps { get; set; } = true;

    /// <summary>
    /// When false, BeamEndGapEachMm is ignored and adjacent primary segments meet at the grid
    /// lines.
    /// </summary>
    public bool CutGapBetweenBeams { get; set; } = true;

    public double BeamEndGapEachMm { get; set; } = 3;

    // ---------------------------------------------------------------------
    // Hardware geometry (mm)
    // ---------------------------------------------------------------------

    public double BasePlateSizeMm { get; set; } = 300;

    /// <summary>
    /// Used for base plates only when it is more than 0.5 mm beyond the offset computed from plate
    /// and SHS sizes.
    /// </summary>
    public double BasePlateInsetMm { get; set; } = 50;

    /// <summary>
    /// When base plates are drawn, this shortens the bottom of each column. Negative values count
    /// as zero.
    /// </summary>
    public double BasePlateThicknessMm { get; set; } = 12;

    public double HoleEdgeMm { get; set; } = 35;

    public double HoleDiaMm { get; set; } = 14;

    /// <summary>Top of steel Z (mm).</summary>
    public double TopZMm { get; set; } = 3000;

    public bool PlaceCleats { get; set; } = true;

    public bool PlaceTieRods { get; set; } = true;

    public bool PlaceDecking { get; set; } = true;

    // ---------------------------------------------------------------------
    // Flooring
    // ---------------------------------------------------------------------

    public double ChipboardThicknessMm { get; set; } = 38;

    public double FloorBoardGapMm { get; set; } = 3;

    /// <summary>
    /// Gap from FFL down to top of steel that ApplyLive uses when it derives TopZMm.
    /// </summary>
    public double BeamSetDownMm { get; set; } = 41;

    // ---------------------------------------------------------------------
    // Section strings
    // ---------------------------------------------------------------------

    public string PrimarySection { get; set; } = "UB305x102x25";

    public string SecondarySection { get; set; } = "KS2506013";

    public string ColumnSection { get; set; } = "120x120x5.0";

    // ---------------------------------------------------------------------
    // Annotation toggles
    // ---------------------------------------------------------------------

    public bool DrawNotes { get; set; } = true;

    public bool DrawLabels { get; set; } = true;

    // ---------------------------------------------------------------------
    // Live controls (set in ApplyLive)
    // ---------------------------------------------------------------------

    public bool ReplaceLast { get; set; }

    /// <summary>
    /// Push live values into this existing instance without allocating a new input.
    /// </summary>
    public void ApplyLive(bool placeColumns,
                          bool placePrimaries, bool placeSecondaries,
                          bool drawBasePlates, bool placeTopCaps,
                          bool placeDecking,
                          bool cutGapBetweenBeams,
                          bool placeCleats, bool placeTieRods,
                          string primarySection, string columnSection, string secondarySection,
                          double? basePlateSizeMm, double? fflMm,
                          double? primaryMaxMm, double? secondaryMaxMm)
    {
        PlaceColumns = placeColumns;
        PlacePrimaries = placePrimaries;
        PlaceSecondaries = placeSecondaries;
        DrawBasePlates = drawBasePlates;
        PlaceTopCaps = placeTopCaps;
        PlaceDecking = placeDecking;
        CutGapBetweenBeams = cutGapBetweenBeams;
        PlaceCleats = placeCleats;
        PlaceTieRods = placeTieRods;
        // Resets the end gap to 3 mm on every live update, replacing any earlier value.
        BeamEndGapEachMm = 3;
        // Set on every live call.
        ReplaceLast = true;

        // Blank or whitespace names leave the current section in place. Names that are kept are
        // trimmed.
        if (!string.IsNullOrWhiteSpace(primarySection))
        {
            PrimarySection = primarySection.Trim();
        }
        if (!string.IsNullOrWhiteSpace(columnSection))
        {
            ColumnSection = columnSection.Trim();
        }
        if (!string.IsNullOrWhiteSpace(secondarySection))
        {
            SecondarySection = secondarySection.Trim();
        }
        // A null value or one of 1 mm or less leaves the current size unchanged.
        if (basePlateSizeMm is > 1)
        {
            BasePlateSizeMm = basePlateSizeMm.Value;
        }

        if (fflMm is > 1)
        {
            FflMm = fflMm.Value;
            // A set-down of zero or less falls back to the cleat calculator default. For example,
            // FFL 3000 with set-down 41 gives TopZMm 2959.
            var setDown = BeamSetDownMm > 0 ? BeamSetDownMm : Calculations.MezzCleatCalculator.DefaultBeamSetDownMm;
            TopZMm = this.FflMm - setDown;
        }

        // Bay maxima under 500 mm, or null, are ignored, which stops a tiny maximum from creating
        // a very large number of bays.
        if (primaryMaxMm is >= 500)
        {
            PrimaryMaxMm = primaryMaxMm.Value;
        }

        if (secondaryMaxMm is >= 500)
        {
            SecondaryMaxMm = secondaryMaxMm.Value;
        }
    }
}
