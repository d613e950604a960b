/*
 * Places handrail wall brackets at equal spacing on the flight and landing rail segments of each
 * side that needs them, and gives disk-hole and wall-direction helpers. Build clips each segment
 * to an X range from HandrailPostCalculator. AddEqualBracketsOnSegment builds an along/to-wall/up
 * frame and adds a spec at each station. Deduplicate then drops brackets that nearly coincide.
 * Each spec's stand-off and tube diameter come from the default constants.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NorbeZa.Models;

namespace NorbeZa.Calculations;

/// <summary>
/// Handrail support brackets: equal spacing ≤1400 mm per rail side, stood off the stringer face.
/// </summary>
public static class HandrailBracketCalculator
{
    public const string DefaultBlockName = "Drawn";

    /// <summary>
    /// The hole pitch also serves in AddEqualBracketsOnSegment as the shortest segment or clipped
    /// span that gets any bracket.
    /// </summary>
    public const double DefaultChsOuterDiameterMm = 42.4;
    public const double DefaultKnuckleMm = 60.0;
    public const double DefaultDiskDiameterMm = 80.0;
    public const double DefaultDiskThicknessMm = 8.0;
    public const double DefaultArmWidthMm = 40.0;
    public const double DefaultArmThicknessMm = 8.0;
    public const double DefaultDiskHolePitchMm = 50.0;
    public const double DefaultDiskHoleDiameterMm = 5.0;
    public const double DefaultDiskHoleToleranceMm = 2.0;
    public const double DefaultDiskGripIncreaseMm = 20.0;
    public const double DefaultDiskHoleEdgeInsetMm = 15.0;

    /// <summary>Bracket centreline from stringer face (knuckle + half CHS, default 60 + 21.2 = 81.2 mm).</summary>
    public static double StandOffMm(double knuckleMm = DefaultKnuckleMm, double chsOuterDiameterMm = DefaultChsOuterDiameterMm) =>
        knuckleMm + chsOuterDiameterMm * 0.5;

    /// <summary>
    /// (+,+),(+,−),(−,+),(−,−) local along×width offsets (mm) from disk centre for four corner holes.
    /// </summary>
    public static IReadOnlyList<(double AlongMm, double WidthMm)> BuildDiskHoleOffsets(
        double diskDiameterMm = DefaultDiskDiameterMm,
        double holeDiameterMm = DefaultDiskHoleDiameterMm,
        double edgeInsetMm = DefaultDiskHoleEdgeInsetMm)
    {
        // Holes lie on the diagonals, each centre at radius − inset − hole radius from the disk
        // centre, so every hole edge stays the inset away from the rim. The defaults give 22.5 mm,
        // or ±15.91 mm on each axis. An empty list means bad sizes, or adjacent holes that would
        // overlap (offset below hole radius).
        if (diskDiameterMm <= 0 || holeDiameterMm <= 0 || edgeInsetMm < 0)
            return Array.Empty<(double, double)>();
        var radius = diskDiameterMm * 0.5;
        var holeRadius = holeDiameterMm * 0.5;
        var centreRadial = (radius - edgeInsetMm - holeRadius) / Math.Sqrt(2);
        if (centreRadial < holeRadius)
            return Array.Empty<(double, double)>();
        return new[]
        {
            (centreRadial, centreRadial),
            (centreRadial, -centreRadial),
            (-centreRadial, centreRadial),
            (-centreRadial, -centreRadial)
        };
    }

    /// <summary>
    /// The left side is processed before the right. Only sides where SideNeedsWallBrackets is true,
    /// and only Flight or Landing segments, get brackets.
    /// </summary>
    public static IReadOnlyList<HandrailBracketSpec> Build(
        NosingLayout layout,
        IReadOnlyList<HandrailSegment> railSegments,
        StairInput input,
        double maxCentresMm = 1400,
        double bottomFrontPastNoseMm = 70,
        double topStubMm = 200,
        double stationInsetAlongMm = 50,
        string blockName = DefaultBlockName)
    {
        ArgumentNullException.ThrowIfNull(layout);
        ArgumentNullException.ThrowIfNull(railSegments);
        ArgumentNullException.ThrowIfNull(input);
        if (maxCentresMm < 100)
            throw new ArgumentOutOfRangeException(nameof(maxCentresMm));
        if (string.IsNullOrWhiteSpace(blockName))
            throw new ArgumentException("Block name required.", nameof(blockName));

        // These limits bound bracket positions in X only and are shared by both sides.
        var xMin = HandrailPostCalculator.StringerFaceXMin(layout, bottomFrontPastNoseMm, stationInsetAlongMm);
        var xMax = HandrailPostCalculator.StringerFaceXMax(layout, topStubMm, stationInsetAlongMm);
        var result = new List<HandrailBracketSpec>();

        foreach (var isLeft in new[] { true, false })
        {
            if (!input.SideNeedsWallBrackets(isLeft))
                continue;
            foreach (var seg in railSegments.Where(s =>
                         s.IsLeft == isLeft
                         && (s.Kind == "Flight"
                             || s.Kind == "Landing")))
            {
                AddEqualBracketsOnSegment(result, seg, isLeft, maxCentresMm, xMin, xMax, blockName);
            }
        }

        return Deduplicate(result);
    }

    /// <summary>Flips the wall normal so it points the same way as the spec wall vector.</summary>
    public static (double X, double Y, double Z) AlignToWallWithSpec(
        double toWallX,
        double toWallY,
        double toWallZ,
        double specWallX,
        double specWallY,
        double specWallZ)
    {
        // Only the dot product's sign matters; a zero-length spec leaves the normal as given.
        var specLen = Math.Sqrt(specWallX * specWallX + specWallY * specWallY + specWallZ * specWallZ);
        if (specLen < 1e-9)
            return (toWallX, toWallY, toWallZ);
        var dot = (toWallX * specWallX + toWallY * specWallY + toWallZ * specWallZ) / specLen;
        return dot < 0 ? (-toWallX, -toWallY, -toWallZ) : (toWallX, toWallY, toWallZ);
    }

    /// <summary>Wall direction from up × along (spec vector if degenerate), aligned with the spec wall vector.</summary>
    public static (double X, double Y, double Z) ResolveDrawnToWall(
        double alongX, double alongY, double alongZ,
        double upX, double upY, double upZ,
        double specWallX, double specWallY, double specWallZ)
    {
        // Computes up × along, normalised. If the two are parallel the spec vector is used
        // instead, and (0,0,0) is returned if that is also zero.
        var x = upY * alongZ - upZ * alongY;
        var y = upZ * alongX - upX * alongZ;
        var z = upX * alongY - upY * alongX;
        var len = Math.Sqrt(x * x + y * y + z * z);
        if (len < 1e-9)
        {
            x = specWallX;
            y = specWallY;
            z = specWallZ;
            len = Math.Sqrt(x * x + y * y + z * z);
            if (len < 1e-9)
                return (0, 0, 0);
        }

        x /= len;
        y /= len;
        z /= len;
        return AlignToWallWithSpec(x, y, z, specWallX, specWallY, specWallZ);
    }

    private static void AddEqualBracketsOnSegment(
        List<HandrailBracketSpec> result,
        HandrailSegment segment,
        bool isLeft,
        double maxCentresMm,
        double xMin,
        double xMax,
        string blockName)
    {
        var slopeLen = segment.LengthMm;
        if (slopeLen < DefaultDiskHolePitchMm)
            return;

        var ax = segment.StartX;
        var ay = segment.StartY;
        var az = segment.StartZ;
        var bx = segment.EndX;
        var by = segment.EndY;
        var bz = segment.EndZ;
        var dx = bx - ax;
        var dy = by - ay;
        var dz = bz - az;

        // Clips the parameter to where X lies between xMin and xMax in either travel direction. X
        // 0→4000 with limits 400 and 3600 gives t0 0.1 and t1 0.9. A segment with no X change is
        // kept whole.
        var t0 = 0d;
        var t1 = 1d;
        if (Math.Abs(dx) > 1e-9)
        {
            var tA = (xMin - ax) / dx;
            var tB = (xMax - ax) / dx;
            var tLo = Math.Min(tA, tB);
            var tHi = Math.Max(tA, tB);
            t0 = Math.Clamp(tLo, 0, 1);
            t1 = Math.Clamp(tHi, 0, 1);
        }

        if (t1 - t0 < 1e-6)
            return;

        // On a straight segment length is linear in t, so 3000 mm clipped to 0.1–0.9 gives 2400.
        var bracketSpanMm = slopeLen * (t1 - t0);
        if (bracketSpanMm < DefaultDiskHolePitchMm)
            return;

        // segmentXyLen includes dz, so along is the unit 3D direction; a zero length falls back to
        // +X.
        var segmentXyLen = Math.Sqrt(dx * dx + dy * dy + dz * dz);
        var alongX = segmentXyLen > 1e-9 ? dx / segmentXyLen : 1;
        var alongY = segmentXyLen > 1e-9 ? dy / segmentXyLen : 0;
        var alongZ = segmentXyLen > 1e-9 ? dz / segmentXyLen : 0;

        // Starts from a horizontal ±Y to-wall guess per side, then alternates up = along × toWall
        // and toWall = up × along. Up is kept at positive Z, and to-wall keeps the side's Y sign.
        // For along (cos a, 0, sin a) this yields up (−sin a, 0, cos a) and to-wall (0, ±1, 0).
        var wallSign = StairLookingUp.OutboardSign(isLeft);
        double toWallX = 0;
        double toWallY = wallSign;
        double toWallZ = 0;

        var upX = alongY * toWallZ - alongZ * toWallY;
        var upY = alongZ * toWallX - alongX * toWallZ;
        var upZ = alongX * toWallY - alongY * toWallX;
        var upLen = Math.Sqrt(upX * upX + upY * upY + upZ * upZ);
        // Along parallel to Y makes the cross product vanish, so world +Z stands in.
        if (upLen < 1e-9)
        {
            upX = 0;
            upY = 0;
            upZ = 1;
            upLen = 1;
        }

        upX /= upLen;
        upY /= upLen;
        upZ /= upLen;
        // Up is kept pointing upward.
        if (upZ < 0)
        {
            upX = -upX;
            upY = -upY;
            upZ = -upZ;
        }

        toWallX = upY * alongZ - upZ * alongY;
        toWallY = upZ * alongX - upX * alongZ;
        toWallZ = upX * alongY - upY * alongX;
        var toWallLen = Math.Sqrt(toWallX * toWallX + toWallY * toWallY + toWallZ * toWallZ);
        if (toWallLen < 1e-9)
            return;

        toWallX /= toWallLen;
        toWallY /= toWallLen;
        toWallZ /= toWallLen;
        if (toWallY * wallSign < 0)
        {
            toWallX = -toWallX;
            toWallY = -toWallY;
            toWallZ = -toWallZ;
        }

        // Up is recomputed from the final to-wall so all three axes are mutually perpendicular.
        upX = alongY * toWallZ - alongZ * toWallY;
        upY = alongZ * toWallX - alongX * toWallZ;
        upZ = alongX * toWallY - alongY * toWallX;
        upLen = Math.Sqrt(upX * upX + upY * upY + upZ * upZ);
        if (upLen < 1e-9)
            return;

        upX /= upLen;
        upY /= upLen;
        upZ /= upLen;
        if (upZ < 0)
        {
            upX = -upX;
            upY = -upY;
            upZ = -upZ;
        }

        // Each local parameter is scaled into [t0,t1]; for example t0 0.2, t1 0.8 and local 0.5
        // give t 0.5.
        foreach (var localT in HandrailPostCalculator.EqualStationParams(bracketSpanMm, maxCentresMm))
        {
            var t = t0 + localT * (t1 - t0);
            result.Add(new HandrailBracketSpec
            {
                IsLeft = isLeft,
                OriginX = ax + dx * t,
                OriginY = ay + dy * t,
                OriginZ = az + dz * t,
                AxisAlongX = alongX,
                AxisAlongY = alongY,
                AxisAlongZ = alongZ,
                AxisToWallX = toWallX,
                AxisToWallY = toWallY,
                AxisToWallZ = toWallZ,
                AxisUpX = upX,
                AxisUpY = upY,
                AxisUpZ = upZ,
                BlockName = blockName,
                StandOffMm = StandOffMm(),
                ChsOuterDiameterMm = DefaultChsOuterDiameterMm
            });
        }
    }

    /// <summary>
    /// Brackets are sorted left side first and then by X. A bracket is kept only if no kept bracket
    /// on the same side lies within 5 mm on every axis, so in such a cluster the lowest X wins.
    /// </summary>
    private static IReadOnlyList<HandrailBracketSpec> Deduplicate(List<HandrailBracketSpec> brackets)
    {
        var unique = new List<HandrailBracketSpec>();
        foreach (var b in brackets.OrderBy(p => p.IsLeft ? 0 : 1).ThenBy(p => p.OriginX))
        {
            if (unique.Any(k =>
                    k.IsLeft == b.IsLeft
                    && Math.Abs(k.OriginX - b.OriginX) < 5.0
                    && Math.Abs(k.OriginY - b.OriginY) < 5.0
                    && Math.Abs(k.OriginZ - b.OriginZ) < 5.0))
            {
                continue;
            }

            unique.Add(b);
        }

        return unique;
    }
}
