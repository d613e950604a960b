/*
 * Turns folded tread specs into pairs of horizontal support-angle plans under each tread, centred
 * along its deck, one at each side of its width. The public builders normalise the going and width
 * axes and let a tread's own direction override them. Each tread then goes to BuildPair, which
 * places the span and calls MakePlan once per side. BuildAllPlans lists the tread plans first and
 * the top-tread plans after them. The legacy BuildAll and BuildFor* wrappers flatten each plan
 * into a SupportAngleSpec.
 */
using NorbeZa.Models;

namespace NorbeZa.Calculations;

/// <summary>
/// Creates support-angle plans for treads and the optional top tread.
/// This class does not reference AutoCAD APIs.
/// </summary>
public static class SupportAngleCalculator
{
    /// <summary>Returns whether the system line is reversed for the downward orientation,
    /// together with the plan's downward direction.</summary>
    public static (bool Reversed, double DownwardX, double DownwardY, double DownwardZ) ResolveAsOrientation(SupportAnglePlan plan)
    {
        // Throws ArgumentNullException for a null plan; otherwise it only copies the plan's stored
        // flag and downward vector, which MakePlan sets to (0, 0, -1).
        ArgumentNullException.ThrowIfNull(plan);
        return (plan.ReverseSystemLineForDownwardOrientation, plan.DownwardX, plan.DownwardY, plan.DownwardZ);
    }

    /// <summary>Returns the orientation for a beam on the given side: reversed on the left side.</summary>
    public static (bool Reversed, double DownwardJig) ResolveBeamOrientation(bool isLeft) => isLeft ? (true, 0.0) : (false, 0.0);
    /// <summary>
    /// Builds support-angle plans for all treads, followed by those for the top tread.
    /// </summary>
    public static IReadOnlyList<SupportAnglePlan> BuildAllPlans(
        IReadOnlyList<FoldedTreadSpec> treads,
        FoldedTreadSpec topTread,
        double angleLengthMm,
        double topAngleLengthMm,
        string sectionType,
        string sectionName,
        double goingDirX = 1.0,
        double goingDirY = 0.0,
        double widthDirX = 0.0,
        double widthDirY = 1.0)
    {
        // A null top tread adds nothing, because BuildPlansForTopTread returns an empty list for
        // it.
        List<SupportAnglePlan> plans = new();
        plans.AddRange(BuildPlansForTreads(treads, angleLengthMm, sectionType, sectionName, goingDirX, goingDirY, widthDirX, widthDirY));
        plans.AddRange(BuildPlansForTopTread(topTread, topAngleLengthMm, sectionType, sectionName, goingDirX, goingDirY, widthDirX, widthDirY));
        return plans;
    }

    public static IReadOnlyList<SupportAnglePlan> BuildPlansForTreads(
        IReadOnlyList<FoldedTreadSpec> treads,
        double angleLengthMm,
        string sectionType,
        string sectionName,
        double goingDirX = 1.0,
        double goingDirY = 0.0,
        double widthDirX = 0.0,
        double widthDirY = 1.0)
    {
        // The default axes are normalised before the loop, so a zero default direction throws from
        // NormalizeXy even when every tread carries its own direction.
        ArgumentNullException.ThrowIfNull(treads);
        if (angleLengthMm <= 0.0) { throw new ArgumentOutOfRangeException(nameof(angleLengthMm)); }
        NormalizeXy(ref goingDirX, ref goingDirY);
        NormalizeXy(ref widthDirX, ref widthDirY);

        List<SupportAnglePlan> plans = new(treads.Count * 2);
        foreach (FoldedTreadSpec t in treads)
        {
            double gx = goingDirX, gy = goingDirY, wx = widthDirX, wy = widthDirY;
            // A tread whose direction is (1, 0) within 1e-9 keeps the caller's axes. Any other
            // direction replaces the going axis and rotates it 90° anticlockwise to get the width
            // axis, e.g. DirX 0, DirY 1 gives width (-1, 0).
            if (Math.Abs(t.DirX - 1.0) > 1e-9 || Math.Abs(t.DirY) > 1e-9)
            {
                gx = t.DirX; gy = t.DirY;
                // Keep right-handed with leftward width axis
                wx = -gy; wy = gx;
            }
            // Normalising again handles tread directions that are not unit length; a zero tread
            // direction throws.
            NormalizeXy(ref gx, ref gy);
            NormalizeXy(ref wx, ref wy);
            plans.AddRange(BuildPair(t, angleLengthMm, sectionType, sectionName, gx, gy, wx, wy));
        }
        return plans;
    }

    public static IReadOnlyList<SupportAnglePlan> BuildPlansForTopTread(
        FoldedTreadSpec topTread,
        double angleLengthMm,
        string sectionType,
        string sectionName,
        double goingDirX = 1.0,
        double goingDirY = 0.0,
        double widthDirX = 0.0,
        double widthDirY = 1.0)
    {
        // The null check comes before the length check, so a missing top tread never throws, even
        // when angleLengthMm is invalid.
        if (topTread is null) { return Array.Empty<SupportAnglePlan>(); }
        if (angleLengthMm <= 0.0) { throw new ArgumentOutOfRangeException(nameof(angleLengthMm)); }
        NormalizeXy(ref goingDirX, ref goingDirY);
        NormalizeXy(ref widthDirX, ref widthDirY);
        double gx = goingDirX, gy = goingDirY, wx = widthDirX, wy = widthDirY;
        // Uses the same override rule as BuildPlansForTreads: only a tread direction other than
        // (1, 0) replaces the normalised caller axes.
        if (Math.Abs(topTread.DirX - 1.0) > 1e-9 || Math.Abs(topTread.DirY) > 1e-9)
        {
            gx = topTread.DirX; gy = topTread.DirY;
            wx = -gy; wy = gx;
            NormalizeXy(ref gx, ref gy);
            NormalizeXy(ref wx, ref wy);
        }
        return BuildPair(topTread, angleLengthMm, sectionType, sectionName, gx, gy, wx, wy);
    }

    public static IReadOnlyList<SupportAngleSpec> BuildAll(
        IReadOnlyList<FoldedTreadSpec> treads,
        FoldedTreadSpec topTread,
        double angleLengthMm,
        double topAngleLengthMm)
    {
        // Legacy path: blank section fields and the default +X going and +Y width axes, with each
        // plan flattened by ToLegacySpec.
        return BuildAllPlans(treads, topTread, angleLengthMm, topAngleLengthMm, "", "")
            .Select(ToLegacySpec).ToList();
    }

    public static IReadOnlyList<SupportAngleSpec> BuildForTreads(
        IReadOnlyList<FoldedTreadSpec> treads,
        double angleLengthMm)
    {
        return BuildPlansForTreads(treads, angleLengthMm, "", "").Select(ToLegacySpec).ToList();
    }

    public static IReadOnlyList<SupportAngleSpec> BuildForTopTread(
        FoldedTreadSpec topTread,
        double angleLengthMm)
    {
        return BuildPlansForTopTread(topTread, angleLengthMm, "", "").Select(ToLegacySpec).ToList();
    }

    private static IReadOnlyList<SupportAnglePlan> BuildPair(
        FoldedTreadSpec tread,
        double angleLengthMm,
        string sectionType,
        string sectionName,
        double goingX,
        double goingY,
        double widthX,
        double widthY)
    {
        // A tread with no deck length, no width or a negative thickness produces no angles instead
        // of throwing.
        if (tread.DeckLengthMm <= 0.0 || tread.WidthMm <= 0.0 || tread.ThicknessMm < 0.0)
        {
            return Array.Empty<SupportAnglePlan>();
        }

        // The angle is clipped to the deck, e.g. angleLengthMm 400 on a 300 mm deck gives a 300 mm
        // angle.
        double length = Math.Min(angleLengthMm, tread.DeckLengthMm);
        if (length <= 0.0)
        {
            return Array.Empty<SupportAnglePlan>();
        }

        // The span is centred on the deck: with deck 300 and angle 200 the centre is 150, so the
        // angle runs from 50 to 250 along the going axis, measured from the nosing.
        double half = length * 0.5;
        double deckHalf = tread.DeckLengthMm * 0.5;
        double centre = deckHalf;
        double startAlong = centre - half;
        double endAlong = centre + half;
        double nosingX = tread.NosingX;
        double nosingY = tread.NosingYLeft;
        // Angles sit at the tread's underside, one thickness below the nosing height.
        double zUnder = tread.NosingZ - tread.ThicknessMm;
        double deckCentreX = nosingX + goingX * deckHalf;
        double deckCentreY = nosingY + goingY * deckHalf;

        // The first (left) plan is offset by the full tread width along the width axis; the second
        // (right) lies on the nosing line itself.
        SupportAnglePlan[] plans =
        {
            MakePlan(tread.Index, true, length, tread.DeckLengthMm, nosingX, nosingY, zUnder, startAlong, endAlong, goingX, goingY, widthX, widthY, tread.WidthMm, deckCentreX, deckCentreY, sectionType, sectionName),
            MakePlan(tread.Index, false, length, tread.DeckLengthMm, nosingX, nosingY, zUnder, startAlong, endAlong, goingX, goingY, widthX, widthY, 0.0, deckCentreX, deckCentreY, sectionType, sectionName),
        };
        return plans;
    }

    private static SupportAnglePlan MakePlan(
        int treadIndex,
        bool isLeft,
        double length,
        double deckLength,
        double nosingX,
        double nosingY,
        double zUnder,
        double startAlong,
        double endAlong,
        double goingX,
        double goingY,
        double widthX,
        double widthY,
        double widthOffset,
        double deckCentreX,
        double deckCentreY,
        string sectionType,
        string sectionName)
    {
        // Each point is nosing + going·along + width·offset. With nosing (0, 0), going (1, 0),
        // width (0, 1), width 1000 and span 50–250, the left angle runs (50, 1000)→(250, 1000) and
        // the right (50, 0)→(250, 0).
        double startX = nosingX + goingX * startAlong + widthX * widthOffset;
        double startY = nosingY + goingY * startAlong + widthY * widthOffset;
        double endX = nosingX + goingX * endAlong + widthX * widthOffset;
        double endY = nosingY + goingY * endAlong + widthY * widthOffset;
        // Negating the width axis for the left angle makes the two inward vectors point across the
        // tread toward each other: (0, -1) and (0, 1) in the example above.
        double inwardX = (isLeft ? -widthX : widthX);
        double inwardY = (isLeft ? -widthY : widthY);

        // The angle is horizontal: both ends share zUnder, the length direction has no Z part and
        // downward is straight -Z.
        return new SupportAnglePlan
        {
            TreadIndex = treadIndex,
            IsLeft = isLeft,
            StartX = startX,
            StartY = startY,
            StartZ = zUnder,
            EndX = endX,
            EndY = endY,
            EndZ = zUnder,
            LengthDirX = goingX,
            LengthDirY = goingY,
            LengthDirZ = 0.0,
            InwardX = inwardX,
            InwardY = inwardY,
            InwardZ = 0.0,
            DownwardX = 0.0,
            DownwardY = 0.0,
            DownwardZ = -1.0,
            LengthMm = length,
            DeckLengthMm = deckLength,
            DeckCentreX = deckCentreX,
            DeckCentreY = deckCentreY,
            SectionType = sectionType,
            SectionName = sectionName,
        };
    }

    /// <summary>
    /// StartX and EndX are sorted so that StartX ≤ EndX. Only the start point's Y and Z are kept,
    /// so the spec reads as a segment along X at one Y.
    /// </summary>
    private static SupportAngleSpec ToLegacySpec(SupportAnglePlan p)
    {
        return new SupportAngleSpec
        {
            TreadIndex = p.TreadIndex,
            IsLeft = p.IsLeft,
            StartX = Math.Min(p.StartX, p.EndX),
            EndX = Math.Max(p.StartX, p.EndX),
            Y = p.StartY,
            Z = p.StartZ,
            LengthMm = p.LengthMm,
            DeckLengthMm = p.DeckLengthMm,
            DeckCentreX = p.DeckCentreX,
        };
    }

    private static void NormalizeXy(ref double x, ref double y)
    {
        double len = Math.Sqrt(x * x + y * y);
        // A vector shorter than 1e-9 cannot be scaled to unit length, so it is rejected.
        if (len < 1e-9) { throw new ArgumentException("Direction vector must be non-zero."); }
        x /= len;
        y /= len;
    }
}
