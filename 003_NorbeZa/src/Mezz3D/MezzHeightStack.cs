/*
 * Works out the beam set-down below the finished floor level, then derives either the floor level
 * from the beam top or the beam top from the floor level.
 */
namespace NorbeZa.Mezz3D;

/// <summary>
/// 5.1.3 — Resolves slab plane (FFL) from beam TOS plus deck and gap set-down, or beam TOS from a given FFL.
/// </summary>
public readonly record struct MezzHeightStack(
    double BaseZMm,
    double FflMm,
    double PrimaryTosMm,
    double TimberThicknessMm,
    double BeamSetDownMm,
    double FloorBoardGapMm)
{
    public static MezzHeightStack Resolve(MezzGridInput input)
    {
        ArgumentNullException.ThrowIfNull(input);

        // A non-positive thickness falls back to the default. A negative gap becomes 3, while a
        // gap of zero is kept.
        double chip = input.ChipboardThicknessMm > 0 ? input.ChipboardThicknessMm : Calculations.MezzCleatCalculator.DefaultChipboardThicknessMm;
        double gap = input.FloorBoardGapMm >= 0 ? input.FloorBoardGapMm : 3;
        // A positive explicit set-down overrides the thickness plus the gap, for example 38 + 3 =
        // 41.
        double stack = input.BeamSetDownMm > 0 ? input.BeamSetDownMm : chip + gap;

        double z = input.BaseZMm;
        double ffl;
        double beamTos;

        // A positive floor level takes precedence, and the beam top is placed below it. Otherwise
        // TopZMm is treated as the beam top.
        if (input.FflMm > 0)
        {
            ffl = input.FflMm;
            beamTos = ffl - stack;
        }
        else
        {
            beamTos = input.TopZMm;
            ffl = beamTos + stack;
        }

        return new MezzHeightStack(z, ffl, beamTos, chip, stack, gap);
    }
}
