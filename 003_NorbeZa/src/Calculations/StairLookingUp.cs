using NorbeZa.Models;

namespace NorbeZa.Calculations;

/// <summary>
/// "Looking up the stairs" helpers — treads, rises and string-lines all run up the same flight,
/// and the only thing that changes is which side of the run you stand on.
/// </summary>
public static class StairLookingUp
{
    /// <summary>
    /// Left is the +across side: with InsertionY 0, width 1000 and a 10 mm stringer, the left faces
    /// sit at 1000 and 1010, the right at 0 and −10.
    /// </summary>
    public static double OutboardSign(bool isLeft) => isLeft ? 1 : -1;

    public static double InboardSign(bool isLeft) => -OutboardSign(isLeft);

    /// <summary>How far across the width a stringer's face sits.</summary>
    public static double AcrossMm(bool isLeft, double stairWidthMm) => isLeft ? stairWidthMm : 0;

    /// <summary>Inner face of the stringer on this side.</summary>
    public static double InnerY(NosingLayout layout, bool isLeft)
    {
        ArgumentNullException.ThrowIfNull(layout);

        return layout.InsertionY + AcrossMm(isLeft, layout.StairWidthMm);
    }

    public static double OuterY(NosingLayout layout, bool isLeft, double stringerThicknessMm)
    {
        ArgumentNullException.ThrowIfNull(layout);

        return InnerY(layout, isLeft) + OutboardSign(isLeft) * stringerThicknessMm;
    }

    public static IReadOnlyList<NosingPoint> Nosings(NosingLayout layout, bool isLeft)
    {
        ArgumentNullException.ThrowIfNull(layout);

        return isLeft ? layout.RightNosings : layout.LeftNosings;
    }

    /// <summary>The four combo headings — the order the combo boxes offer.</summary>
    public static readonly StairRunHeading[] ComboHeadings =
    {
        StairRunHeading.PlusX, StairRunHeading.MinusX,
        StairRunHeading.PlusY, StairRunHeading.MinusY,
    };

    /// <summary>
    /// Unknown headings fall to +X here and to "East" in FormatCombo, so direction and label agree.
    /// </summary>
    public static (double X, double Y) HeadingDir(StairRunHeading heading) => heading switch
    {
        StairRunHeading.MinusX => (-1, 0),
        StairRunHeading.PlusY=> (0, 1),
        StairRunHeading.MinusY=> (0, -1),
        _ => (1, 0),
    };

    public static string FormatCombo(StairRunHeading heading) => heading switch
    {
        StairRunHeading.MinusX => "West (−X)",
        StairRunHeading.PlusY=> "North (+Y)",
        StairRunHeading.MinusY=> "South (−Y)",
        _ => "East (+X)",
    };

    public static (double X, double Y) NormalizeDir(double dirX, double dirY)
    {
        var len = Math.Sqrt(dirX * dirX + dirY * dirY);

        // A degenerate direction has nothing to normalize — fall back to east.
        return len < 1e-9 ? (1, 0) : (dirX / len, dirY / len);
    }

    /// <summary>
    /// The run direction a stair actually travels on. The free bearing, when set, wins;
    /// otherwise the run heading is the fallback.
    /// </summary>
    public static (double X, double Y) ResolveRunDir(StairInput input)
    {
        ArgumentNullException.ThrowIfNull(input);

        // Both components must be set; one alone falls back to the heading, while a set zero
        // vector resolves to east.
        if (input.RunDirX is double x && input.RunDirY is double y)
        {
            return NormalizeDir(x, y);
        }

        return HeadingDir(input.RunHeading);
    }

    /// <summary>Nearest of the combo headings to a direction, by dot product.</summary>
    public static StairRunHeading NearestHeading(double dirX, double dirY)
    {
        (dirX, dirY) = NormalizeDir(dirX, dirY);

        var best = StairRunHeading.PlusX;
        var bestDot = double.NegativeInfinity;

        foreach (var heading in ComboHeadings)
        {
            var (cx, cy) = HeadingDir(heading);
            var dot = dirX * cx + dirY * cy;

            // Strict > keeps the earlier combo heading on a tie, so a 45° diagonal such as (1, 1)
            // resolves to PlusX.
            if (dot > bestDot)
            {
                bestDot = dot;
                best = heading;
            }
        }

        return best;
    }

    /// <summary>The readout wording — the combo name when the bearing is a compass heading, "bearing N°" otherwise.</summary>
    public static string FormatDir(double dirX, double dirY)
    {
        (dirX, dirY) = NormalizeDir(dirX, dirY);
        var heading = NearestHeading(dirX, dirY);
        var (hx, hy) = HeadingDir(heading);

        // Only an exact compass direction, to 1e-6, gets the combo name; (1, 0.01) already reads
        // as a bearing.
        if (Math.Abs(dirX - hx) < 1e-6 && Math.Abs(dirY - hy) < 1e-6)
        {
            return FormatCombo(heading);
        }

        // Angle counter-clockwise from +X in degrees, wrapped to 0–360 and shown to one decimal:
        // (1, −1) gives "bearing 315°".
        var bearing = Math.Atan2(dirY, dirX) * (180.0 / Math.PI);

        if (bearing < 0)
        {
            bearing += 360;
        }

        return $"bearing {bearing:0.#}°";
    }

    public static string FormatRun(StairInput input)
    {
        ArgumentNullException.ThrowIfNull(input);

        var (dirX, dirY) = ResolveRunDir(input);

        return FormatDir(dirX, dirY);
    }

    /// <summary>
    /// An SHS upright's orientation: the width direction of the run's bearing, or world Y
    /// when there is no plan frame.
    /// </summary>
    public static (double UnitX, double UnitY) VerticalShsOrientation(double runDirX, double runDirY, bool hasPlanFrame)
    {
        // Without a plan frame the run direction is ignored.
        if (!hasPlanFrame)
        {
            return (0, 1);
        }

        (runDirX, runDirY) = NormalizeDir(runDirX, runDirY);

        return StairPlanMath.WidthVec(runDirX, runDirY);
    }

    /// <summary>
    /// A plan point's world coordinates from an along/across offset in a run-direction frame.
    /// </summary>
    public static (double X, double Y) TransformAlongAcross(double originX, double originY, StairRunHeading heading, double alongMm, double acrossMm)
    {
        // Only the four compass headings can be passed here; an arbitrary bearing cannot.
        var (dirX, dirY) = HeadingDir(heading);
        var (widthX, widthY) = StairPlanMath.WidthVec(dirX, dirY);

        return (
            originX + dirX * alongMm + widthX * acrossMm,
            originY + dirY * alongMm + widthY * acrossMm);
    }
}
