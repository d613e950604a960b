/*
 * Updates a run's settings from the editor. ApplyLive copies the editor values, and SwitchSystem
 * loads a full set of per-system defaults. Both finish with ApplyLockedSystemDefaults, which
 * forces the section sizes and the FOH limits. Because that call runs last, FOH rules override
 * whatever the editor passed, such as mid or kick rails being switched on.
 */
namespace NorbeZa.Talnevel;

public sealed partial class TalnevelInput
{
    /// <summary>
    /// Applies the live editor values, marks the run to replace the last one and
    /// re-applies the locked system defaults.
    /// </summary>
    public void ApplyLive(
        string system,
        bool createMidRail,
        bool createKickRail,
        bool createLoopEnds,
        bool loopOutboard,
        bool loopLh,
        bool loopRh,
        double? maxPostCentresMm,
        double? endInsetMm,
        double? railHeightAboveFflMm,
        double? midRailHeightAboveFflMm,
        double? kickHeightMm,
        double? loopReturnMm,
        double? kickOffsetMm,
        bool? fohUseCornerEnds = null)
    {
        // Every live apply flags the run to replace the previous one.
        ReplaceLast = true;

        // A blank system keeps the current one; any other value is stored trimmed and upper-case.
        if (!string.IsNullOrWhiteSpace(system))
            System = system.Trim().ToUpperInvariant();

        CreateMidRail = createMidRail;
        CreateKickRail = createKickRail;
        CreateLoopEnds = createLoopEnds;
        LoopOutboard = loopOutboard;
        LoopLh = loopLh;
        LoopRh = loopRh;
        // Loop ends switched off clears both ends; switched on with neither end chosen turns both
        // ends on.
        NormalizeLoopFlags();

        // Null or below-minimum values keep the current setting, so 150 mm post centres is
        // ignored; the kick offset accepts any value, negative included.
        if (maxPostCentresMm.HasValue && maxPostCentresMm.Value >= 200)
            MaxPostCentresMm = maxPostCentresMm.Value;
        if (endInsetMm.HasValue && endInsetMm.Value >= 0)
            EndInsetMm = endInsetMm.Value;
        if (railHeightAboveFflMm.HasValue && railHeightAboveFflMm.Value >= 100)
            RailHeightAboveFflMm = railHeightAboveFflMm.Value;
        if (midRailHeightAboveFflMm.HasValue && midRailHeightAboveFflMm.Value >= 50)
            MidRailHeightAboveFflMm = midRailHeightAboveFflMm.Value;
        if (kickHeightMm.HasValue && kickHeightMm.Value >= 20)
            KickHeightMm = kickHeightMm.Value;
        if (loopReturnMm.HasValue && loopReturnMm.Value >= 20)
            LoopReturnMm = loopReturnMm.Value;
        if (kickOffsetMm.HasValue)
            KickOffsetMm = kickOffsetMm.Value;
        if (fohUseCornerEnds.HasValue)
            FohUseCornerEnds = fohUseCornerEnds.Value;

        // Changing the system here does not load that system's rail heights or stock length the
        // way SwitchSystem does; only the locked defaults are applied.
        ApplyLockedSystemDefaults();
    }

    /// <summary>Switches the system and applies its defaults.</summary>
    public void SwitchSystem(string system)
    {
        if (!string.IsNullOrWhiteSpace(system))
            System = system.Trim().ToUpperInvariant();

        // Unlike ApplyLive, every value here is overwritten, whatever was set before.
        if (IsFoh)
        {
            CreateMidRail = false;
            CreateKickRail = false;
            MaxPostCentresMm = 1100;
            RailHeightAboveFflMm = 1075.85;
            TubeStockLengthMm = 6000;     // 6m tube lengths
        }
        else
        {
            CreateMidRail = true;
            CreateKickRail = true;
            MaxPostCentresMm = 1500;
            RailHeightAboveFflMm = 1088;
            MidRailHeightAboveFflMm = 588;
            KickHeightMm = 150;
            TubeStockLengthMm = 6500;
        }

        ApplyLockedSystemDefaults();
    }

    public void ApplyLockedSystemDefaults()
    {
        if (!IsFoh)
        {
            PostSizeMm = 50;
            PostWallMm = 2.5;
            TopRailOdMm = 33.7;
            TopRailWallMm = 3.25;
            return;
        }

        // FOH: no mid rail, no kick rail.
        CreateMidRail = false;
        CreateKickRail = false;
        PostSizeMm = 48.3;
        PostWallMm = 2.6;
        TopRailOdMm = 48.3;
        TopRailWallMm = 2.0;
        // FOH max post centres 1100mm.
        if (MaxPostCentresMm > 1100) MaxPostCentresMm = 1100;
        // Centres above 1100 clamp to 1100, and centres below 50 reset to 1100: 1500 and 30 both
        // become 1100, while 900 is kept.
        if (MaxPostCentresMm < 50) MaxPostCentresMm = 1100;
        // Out-of-band or NORLATRA rail heights fall back to the FOH rail height.
        if (RailHeightAboveFflMm < 100
            || global::System.Math.Abs(RailHeightAboveFflMm - 1088) < 0.5
            || global::System.Math.Abs(RailHeightAboveFflMm - 980) < 0.5)
        {
            // 1088 and 980 are matched within ±0.5 mm.
            RailHeightAboveFflMm = 1075.85;
        }
        // Only the NORLATRA stock length is swapped; any other custom length is kept.
        if (global::System.Math.Abs(TubeStockLengthMm - 6500) < 0.5) TubeStockLengthMm = 6000;
    }
}
