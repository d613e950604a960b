using NorbeZa.Support;

namespace NorbeZa.Talnevel;

/// <summary>
/// Settings for one mezzanine handrail run.
/// </summary>
public sealed partial class TalnevelInput
{
    /// <summary>
    /// Read from System on every access, so changing System alone resets no values; SwitchSystem or
    /// ApplyLockedSystemDefaults does that.
    /// </summary>
    public bool IsFoh => HandrailCatalog.IsFoh(System);

    public double X1 { get; set; }
    public double Y1 { get; set; }
    public double Z1 { get; set; }
    public double X2 { get; set; }
    public double Y2 { get; set; }
    public double Z2 { get; set; }

    /// <summary>
    /// Horizontal kick offset (mm).
    /// 0 = keep post centres on the spotted line.
    /// </summary>
    public double KickOffsetMm { get; set; }

    /// <summary>
    /// Horizontal inset (mm) of posts from each run end toward the centre.
    /// </summary>
    public double EndInsetMm { get; set; }

    /// <summary>Corner/loop simple FOP at the pick-1 end of the run.</summary>
    public bool LoopAtStart => CreateLoopEnds && LoopLh;

    /// <summary>Corner/loop simple FOP at the pick-2 end of the run.</summary>
    public bool LoopAtEnd => CreateLoopEnds && LoopRh;

    /// <summary>
    /// FOH only. When true, corner end geometry is used instead of plain end stubs.
    /// Default false.
    /// </summary>
    public bool FohUseCornerEnds { get; set; }

    /// <summary>
    /// ApplyLive sets this to true on every call.
    /// </summary>
    public bool ReplaceLast { get; set; }

    /// <summary>
    /// The defaults below are the NORLATRA values. SwitchSystem restores the same numbers, and
    /// ApplyLockedSystemDefaults treats 1088 and 6500 as NORLATRA values to replace under FOH.
    /// </summary>
    public string System { get; set; } = "NORLATRA";
    public double MaxPostCentresMm { get; set; } = 1500;
    public double DeckThicknessMm { get; set; } = 38;
    public double FloorBoardGapMm { get; set; } = 3;
    public double BeamSetDownMm { get; set; } = 41;
    public bool PickIsBeamTop { get; set; } = true;

    // Elevations are heights above the MEZZ FFL datum (finished walkway top). NOT the line's Z.
    public double RailHeightAboveFflMm { get; set; } = 1088;
    /// <summary>
    /// Only used while CreateMidRail is true. FOH always forces that off.
    /// </summary>
    public double MidRailHeightAboveFflMm { get; set; } = 588;

    /// <summary>false = no middle rail.</summary>
    public bool CreateMidRail { get; set; } = true;

    // NORLATRA standard.
    public double PostSizeMm { get; set; } = 50;
    public double PostWallMm { get; set; } = 2.5;
    public double TopRailOdMm { get; set; } = 33.7;
    public double TopRailWallMm { get; set; } = 3.25;
    public double KickHeightMm { get; set; } = 150;
    public double KickThicknessMm { get; set; } = 6;

    public bool CreateKickRail { get; set; } = true;

    /// <summary>Supplier stock length for brace/support cut optimisation.</summary>
    public double TubeStockLengthMm { get; set; } = 6500;

    /// <summary>NORLATRA flat kick rail stock length. Separate from tube stock.</summary>
    public double KickStockLengthMm { get; set; } = 3000;

    /// <summary>
    /// Corner simple ends; LoopLh / LoopRh pick which end gets one.
    /// </summary>
    public bool CreateLoopEnds { get; set; } = true;

    /// <summary>Corner / loop around pick 1 (start).</summary>
    public bool LoopLh { get; set; } = true;

    /// <summary>Corner / loop around pick 2 (end).</summary>
    public bool LoopRh { get; set; } = true;

    /// <summary>
    /// Leg length of each corner stub (mm).
    /// </summary>
    public double LoopReturnMm { get; set; } = 150;

    /// <summary>True: bridge/loop posts sit outboard of the line by each post section.</summary>
    public bool LoopOutboard { get; set; } = true;

    /// <summary>
    /// Keeps the loop flags consistent. With loop ends off, both sides are cleared. With loop ends
    /// on, at least one side stays set. ApplyLive calls this after copying the editor's flags.
    /// </summary>
    public void NormalizeLoopFlags()
    {
        if (!CreateLoopEnds)
        {
            LoopLh = false;
            LoopRh = false;
            return;
        }

        // Loop ends on with neither end chosen: loop both ends.
        if (!LoopLh && !LoopRh) { LoopLh = true; LoopRh = true; }
    }
}
