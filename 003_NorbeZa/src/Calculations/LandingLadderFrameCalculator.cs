/*
 * Turns a nosing layout into landing ladder frame specs. Each intermediate landing yields a front
 * half anchored at the landing start and a back half anchored at the landing end. Each half has a
 * left and a right rail plus a row of ribs. Build validates the inputs and derives the shared rail
 * length, rib pitch and rib length once, then calls BuildHalf for each half, which calls BuildRail
 * for each side. HalfRailLengthMm and RibCentrePitchMm are public so callers can reproduce the
 * same figures, and RibGapMm builds on the pitch.
 */
using System;
using System.Collections.Generic;
using NorbeZa.Models;

namespace NorbeZa.Calculations;

/// <summary>
/// Geometry for the landing ladder frame: two rails per half-landing, one at each side
/// of the stair width, hanging below the landing top.
///
/// Three 50 mm ribs per half by default: first flush at the start of the rail, last flush
/// at its end, the rest evenly spaced.
/// </summary>
public static class LandingLadderFrameCalculator
{
    public const double DefaultRailDepthMm = 50.0;
    public const double DefaultRailThicknessMm = 10.0;
    public const double DefaultEndInsetMm = 33.0;
    /// <summary>Ribs per half-landing (splice, middle, long end).</summary>
    public const int DefaultRibsPerHalf = 3;
    /// <summary>Along-run depth of each rib.</summary>
    public const double DefaultRibAlongRunMm = 50.0;

    public static IReadOnlyList<LandingLadderFrameSpec> Build(
        NosingLayout layout,
        double treadThicknessMm,
        double railDepthMm = DefaultRailDepthMm,
        double railThicknessMm = DefaultRailThicknessMm,
        double endInsetMm = DefaultEndInsetMm,
        int ribsPerHalf = DefaultRibsPerHalf,
        double ribAlongRunMm = DefaultRibAlongRunMm,
        string ribSectionType = "",
        string ribSectionName = "")
    {
        ArgumentNullException.ThrowIfNull(layout);
        if (treadThicknessMm < 0) throw new ArgumentOutOfRangeException(nameof(treadThicknessMm));
        if (railDepthMm <= 0) throw new ArgumentOutOfRangeException(nameof(railDepthMm));
        if (railThicknessMm <= 0) throw new ArgumentOutOfRangeException(nameof(railThicknessMm));
        if (endInsetMm < 0) throw new ArgumentOutOfRangeException(nameof(endInsetMm));
        // At least two ribs are required because the centre pitch divides by ribsPerHalf − 1. Zero
        // tread thickness and zero end inset are accepted.
        if (ribsPerHalf < 2) throw new ArgumentOutOfRangeException(nameof(ribsPerHalf));
        if (ribAlongRunMm <= 0) throw new ArgumentOutOfRangeException(nameof(ribAlongRunMm));

        // Landings are paired by index, so any extra entries in the longer list are ignored. With
        // no pairs the result is empty rather than an error.
        int n = Math.Min(layout.IntermediateLandingStartsLeft.Count, layout.IntermediateLandingEndsLeft.Count);
        if (n == 0)
            return Array.Empty<LandingLadderFrameSpec>();

        double railLength = HalfRailLengthMm(layout.LandingLengthMm, endInsetMm);
        // Build requires the rail to be strictly longer than all ribs laid side by side, so
        // equality throws here.
        if (railLength <= ribsPerHalf * ribAlongRunMm)
            throw new InvalidOperationException(
                $"Landing ladder rail length {railLength:0.#} too short for {ribsPerHalf} ribs of {ribAlongRunMm:0.#}.");

        // Pitch, rib length and rail length are the same for every landing and half, so they are
        // computed once. Example: a 1066 mm landing with a 33 mm inset gives a rail of (1066 − 66)
        // / 2 = 500; three 50 mm ribs then give a pitch of (500 − 50) / 2 = 225.
        double centrePitch = RibCentrePitchMm(railLength, ribsPerHalf, ribAlongRunMm);
        // Ribs span the stair width less one rail thickness at each side; e.g. a 900 mm width with
        // 10 mm rails gives 880 mm ribs.
        double ribLength = layout.StairWidthMm - 2.0 * railThicknessMm;
        if (ribLength <= 0)
            throw new InvalidOperationException("Stair width too narrow for landing ladder rails.");

        var frames = new List<LandingLadderFrameSpec>(n * 2);
        for (int i = 0; i < n; i++)
        {
            NosingPoint startL = layout.IntermediateLandingStartsLeft[i];
            NosingPoint endL = layout.IntermediateLandingEndsLeft[i];
            // Both halves of a landing share this top Z, taken from the start nosing point and
            // lowered by the tread thickness; the end point's Z is not used.
            double topZ = startL.Z - treadThicknessMm;

            // The front half begins endInsetMm inward from the landing start.
            double frontX0 = startL.X + endInsetMm;
            frames.Add(BuildHalf(
                i, isFrontHalf: true, frontX0, railLength,
                railDepthMm, railThicknessMm, topZ,
                layout.InsertionY, layout.StairWidthMm, ribLength,
                ribsPerHalf, ribAlongRunMm, centrePitch,
                ribSectionType, ribSectionName));

            // The back half ends endInsetMm before the landing end and reaches back by the same
            // rail length. Frames therefore come out as front then back for each landing, 2n in
            // total.
            double backX1 = endL.X - endInsetMm;
            double backX0 = backX1 - railLength;
            frames.Add(BuildHalf(
                i, isFrontHalf: false, backX0, railLength,
                railDepthMm, railThicknessMm, topZ,
                layout.InsertionY, layout.StairWidthMm, ribLength,
                ribsPerHalf, ribAlongRunMm, centrePitch,
                ribSectionType, ribSectionName));
        }

        return frames;
    }

    /// <summary>Half landing span: centre to end post, minus the matching end inset.</summary>
    public static double HalfRailLengthMm(double landingLengthMm, double endInsetMm = DefaultEndInsetMm)
    {
        if (landingLengthMm <= 0) throw new ArgumentOutOfRangeException(nameof(landingLengthMm));
        // Each half covers half the landing after an end inset is removed at both ends, so an
        // inset of half the landing or more throws.
        double half = (landingLengthMm - 2.0 * endInsetMm) * 0.5;
        if (half <= 0) throw new ArgumentOutOfRangeException(nameof(landingLengthMm), "Landing too short for end insets.");
        return half;
    }

    /// <summary>Centre-to-centre spacing (edges: first flush splice, last flush wall).</summary>
    public static double RibCentrePitchMm(
        double railLengthMm,
        int ribsPerHalf = DefaultRibsPerHalf,
        double ribAlongRunMm = DefaultRibAlongRunMm)
    {
        if (ribsPerHalf < 2) throw new ArgumentOutOfRangeException(nameof(ribsPerHalf));
        if (railLengthMm < ribsPerHalf * ribAlongRunMm)
            throw new ArgumentOutOfRangeException(nameof(railLengthMm));
        // The first rib's start edge sits at the rail start and the last rib's end edge at the
        // rail end, so ribsPerHalf − 1 pitches cover the rail minus one rib width.
        return (railLengthMm - ribAlongRunMm) / (ribsPerHalf - 1);
    }

    /// <summary>Open gap between ribs (pitch − <paramref name="ribAlongRunMm"/>).</summary>
    public static double RibGapMm(double railLengthMm, int ribsPerHalf = DefaultRibsPerHalf,
        double ribAlongRunMm = DefaultRibAlongRunMm)
        => RibCentrePitchMm(railLengthMm, ribsPerHalf, ribAlongRunMm) - ribAlongRunMm;

    /// <summary>
    /// Places one half-frame on [x0, x0 + railLength], with rib centres stepping by centrePitchMm
    /// from half a rib width past x0.
    /// </summary>
    private static LandingLadderFrameSpec BuildHalf(
        int landingIndex, bool isFrontHalf,
        double x0, double railLength,
        double railDepth, double railThick,
        double topZ, double insertionY, double stairWidth, double ribLength,
        int ribsPerHalf, double ribAlong, double centrePitchMm,
        string ribSectionType, string ribSectionName)
    {
        double x1 = x0 + railLength;
        double zBot = topZ - railDepth;

        // The left rail's inner face is at insertionY + stairWidth and the right rail's at
        // insertionY; both share the same X range and Z band.
        var rails = new List<LandingLadderRailSpec>(2)
        {
            BuildRail(isLeft: true,
                clearY: insertionY + stairWidth,
                thickness: railThick, depth: railDepth,
                x0: x0, x1: x1, zBot: zBot, zTop: topZ),
            BuildRail(isLeft: false,
                clearY: insertionY,
                thickness: railThick, depth: railDepth,
                x0: x0, x1: x1, zBot: zBot, zTop: topZ),
        };

        // Ribs start one rail thickness in from insertionY, matching the thickness subtracted at
        // this side in ribLength.
        double ribY0 = insertionY + railThick;
        double ribY1 = ribY0 + ribLength;

        var ribs = new List<SupportAnglePlan>(ribsPerHalf);
        // With the pitch from RibCentrePitchMm, the last centre lands at x1 − ribAlong / 2; in the
        // 500 mm example the centres are x0 + 25, x0 + 250 and x0 + 475.
        double firstX0 = x0 + ribAlong * 0.5;
        for (int k = 0; k < ribsPerHalf; k++)
        {
            double cx = firstX0 + k * centrePitchMm;
            double rx0 = cx - ribAlong * 0.5;
            double rx1 = cx + ribAlong * 0.5;
            // The last rib takes its corner at its far edge and points inward along −X, while
            // every other rib uses its near edge and +X. As a result, the end ribs' corners sit
            // flush with the rail ends.
            bool frontLeftRib = k == ribsPerHalf - 1;
            double cornerX = frontLeftRib ? rx1 : rx0;
            double inwardX = frontLeftRib ? -1.0 : 1.0;

            // Every rib is flagged IsLeft and carries the landing index as TreadIndex. It runs
            // along +Y at the top Z, with its downward axis along −Z.
            ribs.Add(new SupportAnglePlan
            {
                TreadIndex = landingIndex,
                IsLeft = true,
                StartX = cornerX,
                StartY = ribY0,
                StartZ = topZ,
                EndX = cornerX,
                EndY = ribY1,
                EndZ = topZ,
                LengthDirX = 0,
                LengthDirY = 1,
                LengthDirZ = 0,
                InwardX = inwardX,
                InwardY = 0,
                InwardZ = 0,
                DownwardX = 0,
                DownwardY = 0,
                DownwardZ = -1,
                LengthMm = ribLength,
                DeckLengthMm = railLength,
                DeckCentreX = cx,
                DeckCentreY = insertionY + stairWidth * 0.5,
                SectionType = ribSectionType,
                SectionName = ribSectionName,
            });
        }

        return new LandingLadderFrameSpec
        {
            LandingIndex = landingIndex,
            IsFrontHalf = isFrontHalf,
            RailLengthMm = railLength,
            RailDepthMm = railDepth,
            RailThicknessMm = railThick,
            TopZ = topZ,
            Rails = rails,
            Ribs = ribs,
        };
    }

    private static LandingLadderRailSpec BuildRail(
        bool isLeft, double clearY, double thickness, double depth,
        double x0, double x1, double zBot, double zTop)
    {
        double innerFaceY = clearY;
        // The outline is a rectangle in the X–Z plane, top edge first from x0 to x1, then back
        // along the bottom.
        var outline = new[]
        {
            new StringerOutlinePoint(x0, zTop),
            new StringerOutlinePoint(x1, zTop),
            new StringerOutlinePoint(x1, zBot),
            new StringerOutlinePoint(x0, zBot),
        };

        return new LandingLadderRailSpec
        {
            IsLeft = isLeft,
            InnerFaceY = innerFaceY,
            ThicknessMm = thickness,
            DepthMm = depth,
            OutlineXz = outline,
        };
    }
}
