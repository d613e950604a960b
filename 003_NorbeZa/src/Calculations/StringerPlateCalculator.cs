using NorbeZa.Models;

namespace NorbeZa.Calculations;

/// <summary>
/// Plan-view (X–Z) stringer outlines from the same nosing runs as the step bodies.
/// Each outline is a flat plate on a vertical plane parallel to the rake, set to the
/// leftmost / rightmost inner (looking up) nosing face, offset by <c>NoseOffsetUp</c>
/// and <c>NoseOffsetDown</c> (depth − up) along planes perpendicular to the rake.
/// </summary>
public static class StringerPlateCalculator
{
    public const double DefaultNoseOffsetUpMm = 15.0;
    public const double DefaultDepthMm = 250.0;
    public const double DefaultThicknessMm = 10.0;
    /// <summary>Front face of the bottom end, measured back in X from the first nosing.</summary>
    public const double DefaultBottomFrontPastNoseMm = 70.0;
    /// <summary>Length of the level strip that bears on the floor, from the front face.</summary>
    public const double DefaultBottomBearingMm = 250.0;
    /// <summary>Steel past the top landing far end to the start of the mezz notch on the rear inner face.</summary>
    public const double DefaultTopStubMm = 200.0;
    /// <summary>Vertical web notch: output rear end drops below the landing by this amount.</summary>
    public const double DefaultMezzNotchVerticalMm = 90.0;
    /// <summary>Plan jog of the mezz notch at the rear end.</summary>
    public const double DefaultMezzNotchJogMm = 42.53;
    /// <summary>
    /// Threshold for parallel and level tests on unit directions or raw Z differences.
    /// </summary>
    private const double Eps = 1e-9;
    /// <summary>
    /// Segments shorter than this are treated as having no direction.
    /// </summary>
    private const double DegenerateSegMm = 1e-4;
    /// <summary>
    /// Tolerance for matching and trimming coordinates against a cut line.
    /// </summary>
    private const double CoordTolMm = 0.05;

    /// <summary>
    /// World-space plate outlines for every flight (left + right inner faces).
    /// </summary>
    /// <param name="depthMm">Total plate depth measured perpendicular to the rake (default 250).</param>
    /// <param name="noseOffsetUpMm">Offset of the top (leaning) edge above the nosing crown face.</param>
    /// <param name="bottomFrontPastNoseMm">Distance in X from the first nosing back to the bottom front face.</param>
    /// <param name="bottomBearingMm">Length of the level floor-bearing strip from the front face.</param>
    /// <param name="topStubMm">Plan distance past the top landing to the rear flush end.</param>
    public static IReadOnlyList<StringerPlateSpec> Build(
        NosingLayout layout,
        double thicknessMm = DefaultThicknessMm,
        double depthMm = DefaultDepthMm,
        double noseOffsetUpMm = DefaultNoseOffsetUpMm,
        double bottomBearingMm = DefaultBottomBearingMm,
        double topStubMm = DefaultTopStubMm,
        double bottomFrontPastNoseMm = DefaultBottomFrontPastNoseMm,
        double mezzNotchVerticalMm = DefaultMezzNotchVerticalMm,
        double mezzNotchJogMm = -1,
        double mezzFlangeWidthMm = 0,
        bool joinAtLandingEnd = false)
    {
        ArgumentNullException.ThrowIfNull(layout);
        if (thicknessMm <= 0) throw new ArgumentOutOfRangeException(nameof(thicknessMm));
        if (depthMm <= 0) throw new ArgumentOutOfRangeException(nameof(depthMm));
        // The offset up must be less than the depth so that the offset down stays positive.
        if (noseOffsetUpMm < 0 || noseOffsetUpMm >= depthMm)
        {
            throw new ArgumentOutOfRangeException(nameof(noseOffsetUpMm));
        }
        if (bottomBearingMm < 0) throw new ArgumentOutOfRangeException(nameof(bottomBearingMm));
        if (topStubMm < 0) throw new ArgumentOutOfRangeException(nameof(topStubMm));
        if (bottomFrontPastNoseMm < 0) throw new ArgumentOutOfRangeException(nameof(bottomFrontPastNoseMm));
        // The notch must lie inside the plate depth.
        if (mezzNotchVerticalMm <= 0 || mezzNotchVerticalMm >= depthMm)
        {
            throw new ArgumentOutOfRangeException(nameof(mezzNotchVerticalMm));
        }
        if (mezzFlangeWidthMm <= 0) mezzFlangeWidthMm = MezzUbCatalog.Default.FlangeWidthMm;
        if (mezzNotchJogMm < 0)
        {
            mezzNotchJogMm = MezzUbCatalog.WebFaceJogMm(mezzFlangeWidthMm, MezzUbCatalog.Default.WebThicknessMm);
        }
        // Checked again after defaulting, so a negative jog from the catalogue is rejected too.
        if (mezzNotchJogMm < 0) throw new ArgumentOutOfRangeException(nameof(mezzNotchJogMm));
        // With no nosings, no top landing or no flights, the result is an empty list rather than
        // an exception.
        if (layout.LeftNosings.Count == 0 || layout.TopLandingLeft is null || layout.FlightCount < 1)
        {
            return Array.Empty<StringerPlateSpec>();
        }

        var plates = new List<StringerPlateSpec>(layout.FlightCount * 2);
        bool[] sides = { true, false };

        foreach (bool isLeft in sides)
        {
            // Inward offset = inner (looking up) face in world Y.
            double innerY = StairLookingUp.InnerY(layout, isLeft);
            var paths = BuildNosePathsPerFlight(layout, isLeft, topStubMm, joinAtLandingEnd);

            for (int f = 0; f < paths.Length; f++)
            {
                IReadOnlyList<(double X, double Z)> nosePath = paths[f];
                // Flights whose path was emptied (joined at a landing end) or is too short get no
                // plate.
                if (nosePath.Count < 2)
                {
                    continue;
                }

                IReadOnlyList<StringerOutlinePoint> outline = BuildOutlineFromNosePath(nosePath, depthMm, noseOffsetUpMm);
                if (f == 0)
                {
                    double firstNoseX = StairLookingUp.Nosings(layout, isLeft)[0].X;
                    outline = ApplyBottomFloorTermination(
                        outline,
                        firstNoseX,
                        layout.InsertionZ,
                        bottomBearingMm,
                        bottomFrontPastNoseMm);
                }

                if (f == paths.Length - 1 && layout.TopLandingLeft is not null)
                {
                    // Both sides take their rear end from the left top landing's X plus the stub.
                    double rearFlushX = layout.TopLandingLeft.X + topStubMm;
                    outline = ApplyTopSteppedTermination(
                        outline,
                        rearFlushX,
                        layout.TopLandingLeft.Z,
                        depthMm,
                        noseOffsetUpMm,
                        mezzNotchVerticalMm,
                        mezzNotchJogMm,
                        mezzFlangeWidthMm);
                }

                plates.Add(new StringerPlateSpec
                {
                    FlightIndex = f,
                    IsLeft = isLeft,
                    InnerFaceY = innerY,
                    ThicknessMm = thicknessMm,
                    DepthMm = depthMm,
                    OutlineXz = outline,
                });
            }
        }

        return plates;
    }

    /// <summary>
    /// For example, depth 250 and offset up 15 give 235 below the nose line.
    /// </summary>
    public static double NoseOffsetDownMm(double depthMm, double noseOffsetUpMm) => depthMm - noseOffsetUpMm;

    /// <summary>
    /// Build a closed plan outline from `nosePath`, a single polyline in (X, Z): the upper chord is the
    /// path offset up by <paramref name="noseOffsetUpMm"/>, the lower chord the path offset down by the rest of the depth.
    /// </summary>
    public static IReadOnlyList<StringerOutlinePoint> BuildOutlineFromNosePath(
        IReadOnlyList<(double X, double Z)> nosePath,
        double depthMm,
        double noseOffsetUpMm)
    {
        ArgumentNullException.ThrowIfNull(nosePath);
        if (nosePath.Count < 2)
        {
            throw new ArgumentException("Nose path needs at least two points.", nameof(nosePath));
        }

        // The upper chord goes left of travel (above, for a rising +X path), and the lower chord
        // goes the same way at a negative distance.
        double offDown = NoseOffsetDownMm(depthMm, noseOffsetUpMm);
        IReadOnlyList<(double X, double Z)> upper = OffsetPolyline(nosePath, noseOffsetUpMm);
        IReadOnlyList<(double X, double Z)> lower = OffsetPolyline(nosePath, -offDown);

        var result = new List<StringerOutlinePoint>(upper.Count + lower.Count);
        for (int i = 0; i < upper.Count; i++)
        {
            result.Add(new StringerOutlinePoint(upper[i].X, upper[i].Z));
        }

        // The lower chord is added in reverse so that the points form one closed loop: forward
        // along the top, back along the bottom.
        for (int i = lower.Count - 1; i >= 0; i--)
        {
            // Walking the lower chord backwards restores its forward (+X) order. Cutting at
            // Count/2 only holds when both chords have the same length, as they do straight out of
            // BuildOutlineFromNosePath. That is why Build applies the bottom termination before
            // the top one.
            result.Add(new StringerOutlinePoint(lower[i].X, lower[i].Z));
        }

        return result;
    }

    /// <summary>
    /// Parallel of an open per-segment offset polyline: each segment is offset by <paramref name="distanceMm"/>;
    /// adjacent segments are extended/joined so the path stays connected. Positive distance is to the left of travel
    /// (90° counter-clockwise; upward for a path running in +X).
    /// </summary>
    public static IReadOnlyList<(double X, double Z)> OffsetPolyline(
        IReadOnlyList<(double X, double Z)> path,
        double distanceMm)
    {
        ArgumentNullException.ThrowIfNull(path);
        if (path.Count < 2)
        {
            throw new ArgumentException("Path needs at least two points.", nameof(path));
        }

        var offsetStarts = new List<(double X, double Z)>();
        var offsetEnds = new List<(double X, double Z)>();
        var dirs = new List<(double Dx, double Dz)>();

        for (int i = 0; i < path.Count - 1; i++)
        {
            double dx = path[i + 1].X - path[i].X;
            double dz = path[i + 1].Z - path[i].Z;
            double len = Math.Sqrt(dx * dx + dz * dz);
            // Near-zero segments have no direction and are dropped, so the result has one point
            // more than the number of kept segments.
            if (len < DegenerateSegMm)
            {
                continue;
            }

            double inv = 1.0 / len;
            double tx = dx * inv;
            double tz = dz * inv;
            // The left normal of the unit tangent, so a positive distance offsets to the left of
            // travel. For a path (0,0)→(100,100), n = (−0.707, 0.707), and an offset of 15 starts
            // at (−10.6, 10.6).
            double nx = -tz;
            double nz = tx;

            offsetStarts.Add((path[i].X + distanceMm * nx, path[i].Z + distanceMm * nz));
            offsetEnds.Add((path[i + 1].X + distanceMm * nx, path[i + 1].Z + distanceMm * nz));
            dirs.Add((tx, tz));
        }

        if (offsetStarts.Count == 0)
        {
            throw new ArgumentException("Path has no non-degenerate segments.", nameof(path));
        }

        var result = new List<(double X, double Z)>(offsetStarts.Count + 1) { offsetStarts[0] };
        for (int i = 0; i < offsetStarts.Count - 1; i++)
        {
            // Adjacent offset segments are joined at the intersection of their lines, a sharp
            // miter. Parallel neighbours have no intersection, so the end of the earlier segment
            // is used instead.
            if (TryIntersectLines(offsetStarts[i], dirs[i], offsetStarts[i + 1], dirs[i + 1], out (double X, double Z) hit))
            {
                result.Add(hit);
            }
            else
            {
                result.Add(offsetEnds[i]);
            }
        }

        result.Add(offsetEnds[offsetEnds.Count - 1]);
        return result;
    }

    /// <summary>
    /// Signed distance from point P to the *infinite* line through A–B, in mm.
    /// Positive: to the left of the unit direction A→B (90° counter-clockwise from travel).
    /// </summary>
    public static double SignedPerpendicularDistanceMm(
        (double X, double Z) point,
        (double X, double Z) a,
        (double X, double Z) b)
    {
        double dx = b.X - a.X;
        double dz = b.Z - a.Z;
        double len = Math.Sqrt(dx * dx + dz * dz);
        if (len < DegenerateSegMm)
        {
            // For a degenerate A–B this returns the unsigned point-to-point distance, so the sign
            // carries no side.
            return Math.Sqrt((point.X - a.X) * (point.X - a.X) + (point.Z - a.Z) * (point.Z - a.Z));
        }

        double tx = dx / len;
        double tz = dz / len;
        double nx = -tz;
        double nz = tx;
        return (point.X - a.X) * nx + (point.Z - a.Z) * nz;
    }

    /// <summary>
    /// Absolute perpendicular distance from <paramref name="point"/> to the line through A–B (mm).
    /// </summary>
    public static double AbsolutePerpendicularDistanceMm(
        (double X, double Z) point,
        (double X, double Z) a,
        (double X, double Z) b)
    {
        return Math.Abs(SignedPerpendicularDistanceMm(point, a, b));
    }

    /// <summary>
    /// Choose the longest rake segment in <paramref name="nosePath"/> (sloped, not landing),
    /// find the outline edges above and below it closest to its midpoint, and
    /// report perpendicular depths between those edges at two stations (midpoint of nose line and
    /// midpoint of the top edge), together with <paramref name="noseOffsetUpMm"/> and the
    /// expected offset down (<see cref="NoseOffsetDownMm"/>).
    /// </summary>
    public static StringerDepthAudit AuditRakeDepths(
        IReadOnlyList<(double X, double Z)> nosePath,
        IReadOnlyList<StringerOutlinePoint> outline,
        double noseOffsetUpMm,
        double depthMm)
    {
        ArgumentNullException.ThrowIfNull(nosePath);
        ArgumentNullException.ThrowIfNull(outline);
        if (nosePath.Count < 2 || outline.Count < 4)
        {
            throw new ArgumentException("Need a rake path and a closed outline.");
        }

        double expectedTotal = NoseOffsetDownMm(depthMm, noseOffsetUpMm);

        int idx = -1;
        double best = -1.0;
        for (int i = 0; i < nosePath.Count - 1; i++)
        {
            double dx = nosePath[i + 1].X - nosePath[i].X;
            double dz = nosePath[i + 1].Z - nosePath[i].Z;
            double lenI = Math.Sqrt(dx * dx + dz * dz);
            // Only sloped segments (|dz| ≥ 0.5 mm) count as rake. If none qualify, the first
            // segment is used.
            if (Math.Abs(dz) < 0.5)
            {
                continue;
            }
            if (lenI < DegenerateSegMm)
            {
                continue;
            }

            if (lenI > best)
            {
                best = lenI;
                idx = i;
            }
        }

        if (idx < 0)
        {
            idx = 0;
        }

        (double X, double Z) rA = nosePath[idx];
        (double X, double Z) rB = nosePath[idx + 1];
        var midNose = (0.5 * (rA.X + rB.X), 0.5 * (rA.Z + rB.Z));
        FindClosestRakeEdges(
            outline,
            midNose,
            rA,
            rB,
            out (double X, double Z) top0,
            out (double X, double Z) top1,
            out (double X, double Z) bot0,
            out (double X, double Z) bot1);

        // Perpendicular distance from the nose midpoint to the nearest upper rake edge.
        double station1 = AbsolutePerpendicularDistanceMm(midNose, top0, top1);
        // Perpendicular distance from the nose midpoint to the nearest lower rake edge.
        double dTop = AbsolutePerpendicularDistanceMm(midNose, bot0, bot1);

        (double X, double Z) edgeMid = (0.5 * (top0.X + top1.X), 0.5 * (top0.Z + top1.Z));
        // Distance from the middle of the upper edge to the lower edge, which is the full plate
        // depth across the rake.
        double station2 = AbsolutePerpendicularDistanceMm(edgeMid, bot0, bot1);

        return new StringerDepthAudit(station1, dTop, station2, noseOffsetUpMm, expectedTotal, depthMm);
    }

    private static void FindClosestRakeEdges(
        IReadOnlyList<StringerOutlinePoint> outline,
        (double X, double Z) midNose,
        (double X, double Z) rakeA,
        (double X, double Z) rakeB,
        out (double X, double Z) top0,
        out (double X, double Z) top1,
        out (double X, double Z) bot0,
        out (double X, double Z) bot1)
    {
        double rakeDx = rakeB.X - rakeA.X;
        double rakeDz = rakeB.Z - rakeA.Z;
        double rakeLen = Math.Sqrt(rakeDx * rakeDx + rakeDz * rakeDz);
        double rakeTx = rakeLen > DegenerateSegMm ? rakeDx / rakeLen : 1;
        double rakeTz = rakeLen > DegenerateSegMm ? rakeDz / rakeLen : 0;

        // Web outline edges (skip cap pairs).
        top0 = top1 = bot0 = bot1 = midNose;
        double topBest = double.MaxValue;
        double botBest = double.MaxValue;
        int n = outline.Count;

        for (int i = 0; i < n; i++)
        {
            var p0 = (outline[i].X, outline[i].Z);
            var p1 = (outline[(i + 1) % n].X, outline[(i + 1) % n].Z);
            double sdx = p1.X - p0.X;
            double sdz = p1.Z - p0.Z;
            double segLen = Math.Sqrt(sdx * sdx + sdz * sdz);
            // Edges under 1 mm are ignored.
            if (segLen < 1.0)
            {
                continue;
            }

            double ex = sdx / segLen;
            double ez = sdz / segLen;
            // Only keep edges within about 31.8° of the rake (cosine 0.85). This drops the end
            // caps and level runs.
            if (Math.Abs(rakeTx * ex + rakeTz * ez) < 0.85)
            {
                continue;
            }

            double d = AbsolutePerpendicularDistanceMm(midNose, p0, p1);
            var edgeMid = (0.5 * (p0.X + p1.X), 0.5 * (p0.Z + p1.Z));
            // Sign against the rake line: positive means above the nose line (left of travel),
            // negative means below. An edge lying on the line is ignored.
            double side = SignedPerpendicularDistanceMm(edgeMid, rakeA, rakeB);
            if (side > 0 && d < topBest)
            {
                topBest = d;
                top0 = p0;
                top1 = p1;
            }
            else if (side < 0 && d < botBest)
            {
                botBest = d;
                bot0 = p0;
                bot1 = p1;
            }
        }

        // Both an upper and a lower rake edge must be found, otherwise the audit cannot measure
        // anything.
        if (topBest == double.MaxValue || botBest == double.MaxValue)
        {
            throw new InvalidOperationException("Could not locate rake top/bottom edges on outline.");
        }
    }

    /// <summary>
    /// Replaces the bottom end with a vertical front face at <paramref name="firstNoseX"/> − <paramref name="frontPastNoseMm"/>
    /// and a level strip of length <paramref name="bearingMm"/> at <paramref name="insertionZ"/> from that face.
    /// <para>
    /// The upper chord is kept only past the front face; the lower chord is kept only past the back end of the
    /// bearing strip and never drops below the insertion level.
    /// </para>
    /// </summary>
    public static IReadOnlyList<StringerOutlinePoint> ApplyBottomFloorTermination(
        IReadOnlyList<StringerOutlinePoint> outline,
        double firstNoseX,
        double insertionZ,
        double bearingMm,
        double frontPastNoseMm = DefaultBottomFrontPastNoseMm)
    {
        ArgumentNullException.ThrowIfNull(outline);
        if (outline.Count < 4)
        {
            throw new ArgumentException("Outline needs at least 4 vertices.", nameof(outline));
        }

        if (bearingMm < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(bearingMm));
        }

        if (frontPastNoseMm < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(frontPastNoseMm));
        }

        // First half ≈ tread rake (upper); second half ≈ bottom rake (lower).
        int half = outline.Count / 2;
        var upper = new List<(double X, double Z)>(half + 2);
        for (int i = 0; i < half; i++)
        {
            upper.Add((outline[i].X, outline[i].Z));
        }

        var lowerForward = new List<(double X, double Z)>(half + 4);
        for (int i = outline.Count - 1; i >= half; i--)
        {
            lowerForward.Add((outline[i].X, outline[i].Z));
        }

        // For example, first nosing at 1000, front 70 and bearing 250 put the front face at 930
        // and the strip's back end at 1180.
        double frontX = firstNoseX - frontPastNoseMm;
        double backX = frontX + bearingMm;
        double insEffZ = insertionZ;
        // If the front face lies outside the upper chord's X span, the front edge takes the
        // chord's first Z.
        if (!TryZOnPolylineAtX(upper, frontX, out double frontZ))
        {
            frontZ = upper[0].Z;
        }

        if (!TryZOnPolylineAtX(lowerForward, backX, out double zBackOnRake))
        {
            double xFlat;
            // If the lower chord never crosses backX, the back point goes to floor level when the
            // chord reaches the floor at or past backX. Otherwise it takes the first lower vertex
            // at or past backX, and if there is none, floor level.
            bool flat = TryXOnPolylineAtZ(lowerForward, insEffZ, out xFlat) && xFlat >= backX - CoordTolMm;
            if (flat)
            {
                zBackOnRake = insEffZ;
            }
            else
            {
                zBackOnRake = insEffZ;
                foreach ((double X, double Z) p in lowerForward)
                {
                    if (p.X >= backX - CoordTolMm)
                    {
                        zBackOnRake = p.Z;
                        break;
                    }
                }
            }
        }

        // The back of the bearing strip is never lower than the floor.
        double backZ = Math.Max(zBackOnRake, insEffZ);

        var outTop = new List<(double X, double Z)> { (frontX, frontZ) };
        foreach ((double X, double Z) p in upper)
        {
            if (p.X > frontX + CoordTolMm)
            {
                AppendIfNew(outTop, p.X, p.Z);
            }
        }

        // The level bearing strip at floor level, from the front face to backX.
        var outBot = new List<(double X, double Z)> { (frontX, insEffZ), (backX, insEffZ) };
        if (Math.Abs(backZ - insEffZ) > CoordTolMm)
        {
            AppendIfNew(outBot, backX, backZ);
        }

        foreach ((double X, double Z) p in lowerForward)
        {
            if (p.X > backX + CoordTolMm)
            {
                AppendIfNew(outBot, p.X, p.Z);
            }
        }

        // Clamp any lower-chord vertex that would dip below the floor, so the plate never projects
        // under the insertion level.
        for (int i = 0; i < outBot.Count; i++)
        {
            if (outBot[i].Z < insEffZ - CoordTolMm)
            {
                outBot[i] = (outBot[i].X, insEffZ);
            }
        }

        var res = new List<StringerOutlinePoint>(outTop.Count + outBot.Count);
        foreach ((double X, double Z) p in outTop)
        {
            res.Add(new StringerOutlinePoint(p.X, p.Z));
        }

        // Reversed so that the outline closes as one loop.
        for (int i = outBot.Count - 1; i >= 0; i--)
        {
            res.Add(new StringerOutlinePoint(outBot[i].X, outBot[i].Z));
        }

        return res;
    }

    /// <summary>
    /// Final-landing exit: the upper chord runs level at the landing top to <paramref name="xFlushEnd"/>,
    /// then (when the jog is at least 1 mm) steps down by the notch and out by the jog; the lower chord
    /// is trimmed at the level one depth below and runs out to the rear end.
    /// </summary>
    /// <param name="notchVerticalMm">Vertical height of the rear-end web notch below the top edge at the landing.</param>
    /// <param name="notchJogMm">Plan distance the rear end extends past <paramref name="xFlushEnd"/> below the notch.</param>
    public static IReadOnlyList<StringerOutlinePoint> ApplyTopSteppedTermination(
        IReadOnlyList<StringerOutlinePoint> outline,
        double xFlushEnd,
        double topLandingZ,
        double depthMm,
        double noseOffsetUpMm,
        double notchVerticalMm = DefaultMezzNotchVerticalMm,
        double notchJogMm = DefaultMezzNotchJogMm,
        double flangeWidthMm = 0)
    {
        ArgumentNullException.ThrowIfNull(outline);
        if (outline.Count < 4)
        {
            throw new ArgumentException("Outline needs at least 4 vertices.", nameof(outline));
        }

        if (depthMm <= 0) throw new ArgumentOutOfRangeException(nameof(depthMm));
        if (noseOffsetUpMm < 0 || noseOffsetUpMm >= depthMm)
        {
            throw new ArgumentOutOfRangeException(nameof(noseOffsetUpMm));
        }

        if (notchVerticalMm <= 0 || notchVerticalMm >= depthMm)
        {
            throw new ArgumentOutOfRangeException(nameof(notchVerticalMm));
        }

        if (notchJogMm < 0) throw new ArgumentOutOfRangeException(nameof(notchJogMm));

        int upCount = FindTopChainCount(outline);
        var upper = new List<(double X, double Z)>(upCount + 2);
        for (int i = 0; i < upCount; i++)
        {
            upper.Add((outline[i].X, outline[i].Z));
        }

        var botForward = new List<(double X, double Z)>(outline.Count - upCount + 4);
        for (int i = outline.Count - 1; i >= upCount; i--)
        {
            botForward.Add((outline[i].X, outline[i].Z));
        }

        double tZ = topLandingZ + noseOffsetUpMm;
        double outDownZ = topLandingZ - NoseOffsetDownMm(depthMm, noseOffsetUpMm);
        // The 160 mm level above the lower chord is kept only while it lies within 1 mm of the top
        // edge minus the notch. Otherwise the entry level is the top edge minus the notch. With
        // depth 250, offset up 15 and notch 90: tZ = L+15, outDownZ = L−235, 160 above that is
        // L−75, and L+15−90 = L−75, so the 160 mm value stands.
        double mezzEntryZ = outDownZ + 160.0;
        if (Math.Abs(tZ - notchVerticalMm - mezzEntryZ) > 1.0)
        {
            mezzEntryZ = tZ - notchVerticalMm;
        }

        double flushX = xFlushEnd;
        double rearSoffitX = xFlushEnd;
        double jogEndX = rearSoffitX;
        // A jog under 1 mm means no notch, and the plate ends square at xFlushEnd. For example,
        // xFlushEnd 5000 with jog 42.53 gives a rear end at 5042.53.
        if (notchJogMm >= 1.0)
        {
            flushX = xFlushEnd;
            rearSoffitX = xFlushEnd + notchJogMm;
            jogEndX = rearSoffitX;
        }

        // Where the upper chord first reaches landing-top height, capped at the flush end so that
        // the level top run never starts past it.
        double xOnRakeAtTz = flushX;
        if (TryXOnPolylineAtZ(upper, tZ, out double xRakeAtTz))
        {
            xOnRakeAtTz = Math.Min(xRakeAtTz, flushX);
        }

        var outTop = new List<(double X, double Z)>();
        foreach ((double X, double Z) p in upper)
        {
            if (p.X < xOnRakeAtTz - CoordTolMm)
            {
                AppendIfNew(outTop, p.X, p.Z);
            }
        }

        // Level top run from the rake to the flush end. When there is a jog, it then steps down to
        // the entry level and out to the jog end. The closing edge from the jog end down to the
        // lower level forms the rear face.
        AppendIfNew(outTop, xOnRakeAtTz, tZ);
        AppendIfNew(outTop, flushX, tZ);
        if (notchJogMm >= 1.0)
        {
            AppendIfNew(outTop, flushX, mezzEntryZ);
            AppendIfNew(outTop, jogEndX, mezzEntryZ);
        }

        double rearExitX = rearSoffitX;
        // The lower chord is trimmed where it reaches the level one offset-down below the landing.
        // If it never gets there, the last sloped bottom segment is extended instead, and that
        // crossing is used only when it falls short of the rear end.
        if (TryXOnPolylineAtZ(botForward, outDownZ, out double xBotOnRakeAtOut))
        {
            rearExitX = Math.Min(xBotOnRakeAtOut, rearSoffitX);
        }
        else
        {
            if (TryRakeBottomLine(botForward, out (double X, double Z) botP, out (double X, double Z) botD)
                && Math.Abs(botD.Z) > DegenerateSegMm)
            {
                double s = (outDownZ - botP.Z) / botD.Z;
                double xB = botP.X + s * botD.X;
                if (xB < rearSoffitX - CoordTolMm)
                {
                    rearExitX = xB;
                }
            }
        }

        var outBot = new List<(double X, double Z)>();
        foreach ((double X, double Z) p in botForward)
        {
            if (p.X < rearExitX - CoordTolMm)
            {
                AppendIfNew(outBot, p.X, p.Z);
            }
        }

        // The lower chord ends level at outDownZ, running out to the rear end.
        AppendIfNew(outBot, rearExitX, outDownZ);
        AppendIfNew(outBot, rearSoffitX, outDownZ);

        var res = new List<StringerOutlinePoint>(outTop.Count + outBot.Count);
        foreach ((double X, double Z) p in outTop)
        {
            res.Add(new StringerOutlinePoint(p.X, p.Z));
        }

        for (int i = outBot.Count - 1; i >= 0; i--)
        {
            res.Add(new StringerOutlinePoint(outBot[i].X, outBot[i].Z));
        }

        return res;
    }

    /// <summary>
    /// Plain flush-end variant without the mezz notch (tests / tooling): <see cref="ApplyTopSteppedTermination"/>
    /// with no jog, so the plate ends square at <paramref name="xFlushEnd"/>.
    /// </summary>
    public static IReadOnlyList<StringerOutlinePoint> ApplyTopFlushTermination(
        IReadOnlyList<StringerOutlinePoint> outline,
        double xFlushEnd,
        double topLandingZ,
        double depthMm,
        double noseOffsetUpMm)
        => ApplyTopSteppedTermination(
            outline,
            xFlushEnd,
            topLandingZ,
            depthMm,
            noseOffsetUpMm,
            DefaultMezzNotchVerticalMm,
            0.0,
            0.0);

    /// <summary>
    /// The upper chord runs in +X and ends at the outline's greatest X, so the first vertex at that
    /// X closes the upper chain. This works on outlines whose chords no longer have equal lengths,
    /// such as after the bottom termination. If no vertex matches, it falls back to half the count.
    /// </summary>
    private static int FindTopChainCount(IReadOnlyList<StringerOutlinePoint> outline)
    {
        double xMax = double.MinValue;
        for (int i = 0; i < outline.Count; i++)
        {
            xMax = Math.Max(xMax, outline[i].X);
        }

        for (int i = 0; i < outline.Count; i++)
        {
            if (Math.Abs(outline[i].X - xMax) <= CoordTolMm)
            {
                return i + 1;
            }
        }

        return Math.Max(1, outline.Count / 2);
    }

    /// <summary>
    /// Line through the rake (outer) bottom chord with direction normalized, for X–Z parameterization.
    /// The rake part is the sloped segment reaching furthest in X (before the final landing horizontal run).
    /// </summary>
    private static bool TryRakeBottomLine(
        IReadOnlyList<(double X, double Z)> botForward,
        out (double X, double Z) point,
        out (double X, double Z) dir)
    {
        point = default;
        dir = default;
        int best = -1;
        double bestXEnd = double.MinValue;
        for (int k = 0; k < botForward.Count - 1; k++)
        {
            (double X, double Z) p0 = botForward[k];
            (double X, double Z) p1 = botForward[k + 1];
            double dx = p1.X - p0.X;
            double dz = p1.Z - p0.Z;
            if (Math.Sqrt(dx * dx + dz * dz) < 1.0)
            {
                continue;
            }

            if (Math.Abs(dz) < 0.5)
            {
                continue;
            }

            if (Math.Abs(dx) < 0.5)
            {
                continue;
            }

            double end = Math.Max(p0.X, p1.X);
            if (end > bestXEnd)
            {
                bestXEnd = end;
                best = k;
            }
        }

        if (best < 0)
        {
            return false;
        }

        (double X, double Z) a = botForward[best];
        (double X, double Z) b = botForward[best + 1];
        double dxr = b.X - a.X;
        double dzr = b.Z - a.Z;
        double invNorm = 1.0 / Math.Sqrt(dxr * dxr + dzr * dzr);
        point = a;
        dir = (dxr * invNorm, dzr * invNorm);
        return true;
    }

    private static bool TryZOnPolylineAtX(IReadOnlyList<(double X, double Z)> poly, double xQuery, out double z)
    {
        z = 0;
        for (int i = 0; i < poly.Count - 1; i++)
        {
            double ax = poly[i].X;
            double az = poly[i].Z;
            double bx = poly[i + 1].X;
            double bz = poly[i + 1].Z;
            double loX = Math.Min(ax, bx);
            double hiX = Math.Max(ax, bx);
            if (xQuery < loX - CoordTolMm || xQuery > hiX + CoordTolMm)
            {
                continue;
            }

            // For a vertical segment at the query X, returns its mid Z. The first matching segment
            // wins.
            if (Math.Abs(bx - ax) < DegenerateSegMm)
            {
                if (Math.Abs(ax - xQuery) <= CoordTolMm)
                {
                    z = 0.5 * (az + bz);
                    return true;
                }

                continue;
            }

            double fx = (xQuery - ax) / (bx - ax);
            if (fx < -1e-8 || fx > 1.0 + 1e-8)
            {
                continue;
            }

            z = az + fx * (bz - az);
            return true;
        }

        return false;
    }

    private static bool TryXOnPolylineAtZ(IReadOnlyList<(double X, double Z)> poly, double zQuery, out double x)
    {
        x = 0;
        for (int i = 0; i < poly.Count - 1; i++)
        {
            double ax = poly[i].X;
            double az = poly[i].Z;
            double bx = poly[i + 1].X;
            double bz = poly[i + 1].Z;
            double loZ = Math.Min(az, bz);
            double hiZ = Math.Max(az, bz);
            if (zQuery < loZ - CoordTolMm || zQuery > hiZ + CoordTolMm)
            {
                continue;
            }

            // For a level segment at the query Z, returns its mid X. The first matching segment
            // wins.
            if (Math.Abs(bz - az) < DegenerateSegMm)
            {
                if (Math.Abs(az - zQuery) <= CoordTolMm)
                {
                    x = 0.5 * (ax + bx);
                    return true;
                }

                continue;
            }

            double fz = (zQuery - az) / (bz - az);
            if (fz < -1e-8 || fz > 1.0 + 1e-8)
            {
                continue;
            }

            x = ax + fz * (bx - ax);
            return true;
        }

        return false;
    }

    public static double MidLandingX(NosingPoint landingStart, NosingPoint landingEnd)
    {
        return 0.5 * (landingStart.X + landingEnd.X);
    }

    /// <summary>
    /// A level stringer across the far end of each L-shape <i>intermediate</i> landing, spanning the stair
    /// width plus two plate thicknesses. Its top sits <paramref name="noseOffsetUpMm"/> above the landing and
    /// its depth is the larger of <paramref name="depthMm"/> − 30 and <paramref name="noseOffsetUpMm"/> + 40.
    /// No landing bolts.
    /// </summary>
    public static IReadOnlyList<StringerPlateSpec> BuildLandingFarEndStringers(
        NosingLayout world,
        double thicknessMm = DefaultThicknessMm,
        double depthMm = DefaultDepthMm,
        double noseOffsetUpMm = DefaultNoseOffsetUpMm)
    {
        ArgumentNullException.ThrowIfNull(world);
        if (world.RunKind != StairRunKind.LShape)
        {
            return Array.Empty<StringerPlateSpec>();
        }

        // Only as many landings as both start and end lists cover.
        int n = Math.Min(world.IntermediateLandingStartsLeft.Count, world.IntermediateLandingEndsLeft.Count);
        if (n == 0)
        {
            return Array.Empty<StringerPlateSpec>();
        }

        // Default depth 250 and offset 15 give max(220, 55) = 220. With depth 80 and offset 50 it
        // is max(50, 90) = 90.
        double h = Math.Max(depthMm - 30.0, noseOffsetUpMm + 40.0);
        double tThk = thicknessMm;
        var list = new List<StringerPlateSpec>(n);
        for (int j = 0; j < n; j++)
        {
            NosingPoint st = world.IntermediateLandingEndsLeft[j];
            // Local coords: x along the width direction from the plane origin, z vertical.
            (double wx, double wy) = StairPlanMath.WidthVec(st.DirX, st.DirY);
            double zFarEnd = st.Z + noseOffsetUpMm;
            double zBottom = zFarEnd - h;
            // Spans the stair width plus a plate on each side. For example, width 1000 and
            // thickness 10 give 1020.
            double lenX = world.StairWidthMm + 2.0 * tThk;
            IReadOnlyList<StringerOutlinePoint> path =
            [
                new StringerOutlinePoint(0, zFarEnd),
                new StringerOutlinePoint(lenX, zFarEnd),
                new StringerOutlinePoint(lenX, zBottom),
                new StringerOutlinePoint(0, zBottom),
            ];
            list.Add(new StringerPlateSpec
            {
                FlightIndex = -1,
                IsLeft = false,
                OmitLandingBolts = true,
                InnerFaceY = 0,
                HasPlanFrame = true,
                RunDirX = wx,
                RunDirY = wy,
                // Local-x origin sits one thickness back along the width from the corner.
                PlaneOriginX = st.X - wx * tThk,
                PlaneOriginY = st.Y - wy * tThk,
                ThicknessMm = tThk,
                DepthMm = h,
                OutlineXz = path,
            });
        }

        return list;
    }

    /// <summary>
    /// Stringers for the flight leaving each L-shape <i>intermediate</i> landing, in that flight's own plan
    /// frame: a level run at landing height from the corner, then along the flight's nosings. On the last
    /// flight the run continues to the top landing and ends with the stepped mezz termination.
    /// </summary>
    public static IReadOnlyList<StringerPlateSpec> BuildQuarterTurnLeavingStringers(
        NosingLayout world,
        double thicknessMm = DefaultThicknessMm,
        double depthMm = DefaultDepthMm,
        double noseOffsetUpMm = DefaultNoseOffsetUpMm,
        double topStubMm = DefaultTopStubMm,
        double mezzNotchVerticalMm = DefaultMezzNotchVerticalMm,
        double mezzNotchJogMm = DefaultMezzNotchJogMm,
        double mezzFlangeWidthMm = 0)
    {
        ArgumentNullException.ThrowIfNull(world);
        if (world.RunKind != StairRunKind.LShape || world.TopLandingLeft is null)
        {
            return Array.Empty<StringerPlateSpec>();
        }

        if (mezzFlangeWidthMm <= 0) mezzFlangeWidthMm = MezzUbCatalog.Default.FlangeWidthMm;
        // Only a negative jog is replaced from the catalogue. This method defaults to
        // DefaultMezzNotchJogMm, whereas Build defaults to −1.
        if (mezzNotchJogMm < 0)
        {
            mezzNotchJogMm = MezzUbCatalog.WebFaceJogMm(mezzFlangeWidthMm, MezzUbCatalog.Default.WebThicknessMm);
        }

        int nl = Math.Min(world.IntermediateLandingStartsLeft.Count, world.IntermediateLandingEndsLeft.Count);
        var list = new List<StringerPlateSpec>();
        for (int il = 0; il < nl; il++)
        {
            int fAfter = il + 1;
            if (fAfter >= world.FlightCount || fAfter >= world.RisersPerFlight.Count)
            {
                continue;
            }

            // Needs at least two nosings to take the rake direction from r0 and r1.
            int nAfter = Math.Max(0, world.RisersPerFlight[fAfter] - 1);
            if (nAfter < 2) continue;

            // Index of the next flight's first nosing.
            int prefixFwd = 0;
            // Sum of nosings in earlier flights, each contributing risers − 1.
            for (int i = 0; i < fAfter; i++)
            {
                prefixFwd += Math.Max(0, world.RisersPerFlight[i] - 1);
            }

            double zInter = world.IntermediateLandingStartsLeft[il].Z;
            bool isLastFlight = fAfter == world.FlightCount - 1;
            foreach (bool isLeft in new[] { true, false })
            {
                IReadOnlyList<NosingPoint> nos = StairLookingUp.Nosings(world, isLeft);
                if (prefixFwd + nAfter > nos.Count)
                {
                    continue;
                }

                NosingPoint r0 = nos[prefixFwd];
                NosingPoint r1 = nos[prefixFwd + 1];
                double dx = r0.DirX;
                double dy = r0.DirY;
                // This run's local frame: x along the run direction, with the first nosing at one
                // stair width from the origin.
                double leg = world.StairWidthMm;
                // Projects onto the run direction taken from r0, with r0 itself at local x = leg.
                double LocalOf(NosingPoint nt) => leg + ((nt.X - r0.X) * dx) + ((nt.Y - r0.Y) * dy);
                var path = new List<(double X, double Z)>
                {
                    (0, zInter),
                };
                (double gapX, double gapZ) = IntersectRakeWithHorizontal(
                    new NosingPoint { X = LocalOf(r0), Z = r0.Z },
                    new NosingPoint { X = LocalOf(r1), Z = r1.Z },
                    zInter);
                // Level run at landing height up to where the rake meets it.
                if (gapX > 1.0 && gapX < LocalOf(r0) - 1.0)
                {
                    AppendIfNew(path, gapX, zInter);
                }

                for (int n = 0; n < nAfter; n++)
                {
                    NosingPoint node = nos[prefixFwd + n];
                    AppendIfNew(path, LocalOf(node), node.Z);
                }

                double rearFlushX = path[^1].X;
                double rearFlushZ = zInter;
                // Last flight: run on to the top landing and end topStubMm past it.
                if (isLastFlight)
                {
                    NosingPoint topEnd = world.TopLandingLeft;
                    // The top landing is placed by the AlongMm difference from r0 rather than by
                    // projecting X/Y.
                    double topX = leg + (topEnd.AlongMm - r0.AlongMm);
                    NosingPoint rLast = nos[prefixFwd + nAfter - 1];
                    (double ix, double iz) = IntersectRakeWithHorizontal(
                        new NosingPoint { X = LocalOf(r0), Z = r0.Z },
                        new NosingPoint { X = LocalOf(rLast), Z = rLast.Z },
                        topEnd.Z);
                    AppendIfNew(path, ix, iz);
                    AppendIfNew(path, Math.Max(topX, ix) + topStubMm, topEnd.Z);
                    rearFlushX = topX + topStubMm;
                    rearFlushZ = topEnd.Z;
                }

                if (path.Count >= 2)
                {
                    IReadOnlyList<StringerOutlinePoint> outline =
                        BuildOutlineFromNosePath(path, depthMm, noseOffsetUpMm);
                    if (isLastFlight)
                    {
                        outline = ApplyTopSteppedTermination(
                            outline,
                            rearFlushX,
                            rearFlushZ,
                            depthMm,
                            noseOffsetUpMm,
                            mezzNotchVerticalMm,
                            mezzNotchJogMm,
                            mezzFlangeWidthMm);
                    }

                    double firstX = outline[0].X;
                    list.Add(new StringerPlateSpec
                    {
                        FlightIndex = fAfter,
                        IsLeft = isLeft,
                        OmitLandingBolts = true,
                        HasPlanFrame = true,
                        RunDirX = dx,
                        RunDirY = dy,
                        PlaneOriginX = r0.X - (dx * leg) + (dx * firstX),
                        PlaneOriginY = r0.Y - (dy * leg) + (dy * firstX),
                        ThicknessMm = thicknessMm,
                        DepthMm = depthMm,
                        OutlineXz = outline,
                    });
                }
            }
        }

        return list;
    }

    /// <summary>
    /// Nose-path polyline (X, Z) in world plan, per flight, in nosing order: from the floor or the
    /// landing before, through the first and last nosings, to the landing after or the top stub.
    /// </summary>
    public static IReadOnlyList<(double X, double Z)>[] BuildNosePathsPerFlight(
        NosingLayout layout,
        bool isLeft,
        double topStubMm = DefaultTopStubMm,
        bool joinAtLandingEnd = false)
    {
        ArgumentNullException.ThrowIfNull(layout);
        if (topStubMm < 0) throw new ArgumentOutOfRangeException(nameof(topStubMm));

        IReadOnlyList<NosingPoint> nosings = StairLookingUp.Nosings(layout, isLeft);
        var flightRanges = new List<(NosingPoint First, NosingPoint Last)>();
        var nosingIndex = 0;
        for (int f = 0; f < layout.FlightCount; f++)
        {
            // Each flight has risers − 1 nosings. Filling stops at the first flight with no
            // nosings or with too few left in the list, so the result can be shorter than
            // FlightCount.
            int n = Math.Max(0, layout.RisersPerFlight[f] - 1);
            if (n <= 0 || nosingIndex >= nosings.Count)
            {
                break;
            }

            int last = nosingIndex + n - 1;
            if (last >= nosings.Count)
            {
                break;
            }

            flightRanges.Add((nosings[nosingIndex], nosings[last]));
            nosingIndex += n;
        }

        if (flightRanges.Count == 0)
        {
            return Array.Empty<IReadOnlyList<(double X, double Z)>>();
        }

        NosingPoint topLandingCrown = layout.TopLandingLeft;
        int iFl = layout.IntermediateLandingStartsLeft.Count;
        var paths = new IReadOnlyList<(double X, double Z)>[flightRanges.Count];
        for (int f = 0; f < flightRanges.Count; f++)
        {
            (NosingPoint rFirst, NosingPoint rLast) = flightRanges[f];
            var pts = new List<(double X, double Z)>();
            // Intermediate landing j lies between flights j and j+1.
            bool hasIntermediateBefore = f > 0 && f - 1 < iFl;
            bool hasIntermediateAfter = f < iFl && f < flightRanges.Count - 1;
            if (f == 0)
            {
                (double ix, double iz) = IntersectRakeWithHorizontal(rFirst, rLast, layout.InsertionZ);
                pts.Add((ix, iz));
            }
            else if (hasIntermediateBefore)
            {
                // Start level at the landing midpoint, then meet the rake at landing height.
                NosingPoint iStart = layout.IntermediateLandingStartsLeft[f - 1];
                NosingPoint iEnd = layout.IntermediateLandingEndsLeft[f - 1];
                if (joinAtLandingEnd)
                {
                    // Joined at the landing end: this flight gets no plate of its own.
                    paths[f] = Array.Empty<(double X, double Z)>();
                    continue;
                }

                double midW = MidLandingX(iStart, iEnd);
                pts.Add((midW, iStart.Z));
                (double rx, double rz) = IntersectRakeWithHorizontal(rFirst, rLast, iStart.Z);
                // Add the rake's meeting point with landing height only if it lies past the
                // landing midpoint, so the path never runs backwards in X.
                if (rx > midW + CoordTolMm)
                {
                    AppendIfNew(pts, rx, rz);
                }
            }

            AppendIfNew(pts, rFirst.X, rFirst.Z);
            AppendIfNew(pts, rLast.X, rLast.Z);
            if (hasIntermediateAfter)
            {
                NosingPoint iStart = layout.IntermediateLandingStartsLeft[f];
                NosingPoint iEnd = layout.IntermediateLandingEndsLeft[f];
                AppendIfNew(pts, iStart.X, iStart.Z);
                if (!joinAtLandingEnd)
                {
                    // Run on level to the landing midpoint.
                    AppendIfNew(pts, MidLandingX(iStart, iEnd), iStart.Z);
                }
            }
            else if (f == flightRanges.Count - 1)
            {
                (double ix, double iz) = IntersectRakeWithHorizontal(rFirst, rLast, topLandingCrown.Z);
                AppendIfNew(pts, ix, iz);
                // The stub is measured from whichever is further, the landing crown or the rake
                // crossing. Crown X 4000, crossing 3990 and stub 200 give an end at 4200.
                double topStubEnd = Math.Max(topLandingCrown.X, ix) + topStubMm;
                AppendIfNew(pts, topStubEnd, topLandingCrown.Z);
            }

            paths[f] = pts;
        }

        return paths;
    }

    private static void AppendIfNew(List<(double X, double Z)> pts, double x, double z)
    {
        if (pts.Count == 0)
        {
            pts.Add((x, z));
            return;
        }

        (double lx, double lz) = pts[^1];
        // Drops a point within 0.01 mm of the previous one only. Earlier duplicates are kept.
        if (Math.Abs(lx - x) > 0.01 || Math.Abs(lz - z) > 0.01)
        {
            pts.Add((x, z));
        }
    }

    /// <summary>
    /// Intersection of the line through A–B with Z = <paramref name="zHoriz"/>.
    /// If the segment is ~horizontal, returns (A.X, zHoriz); otherwise X(z) = A.X + (X(B)−X(A)) * (z−Z(A))/(Z(B)−Z(A)).
    /// </summary>
    public static (double X, double Z) IntersectRakeWithHorizontal(NosingPoint a, NosingPoint b, double zHoriz)
    {
        double dx = b.X - a.X;
        double dz = b.Z - a.Z;
        // For a near-level line, returns A's X at the requested height.
        if (Math.Abs(dz) < Eps)
        {
            return (a.X, zHoriz);
        }

        // t is not limited to 0..1, so the crossing can lie beyond A or B.
        double t = (zHoriz - a.Z) / dz;
        return (a.X + (t * dx), zHoriz);
    }

    private static bool TryIntersectLines(
        (double X, double Z) p1,
        (double Dx, double Dz) d1,
        (double X, double Z) p2,
        (double Dx, double Dz) d2,
        out (double X, double Z) hit)
    {
        // 2D cross product of the directions. Zero means parallel lines with no single
        // intersection.
        double den = (d1.Dx * d2.Dz) - (d1.Dz * d2.Dx);
        if (Math.Abs(den) < Eps)
        {
            hit = default;
            return false;
        }

        double t = (((p2.X - p1.X) * d2.Dz) - ((p2.Z - p1.Z) * d2.Dx)) / den;
        hit = (p1.X + (t * d1.Dx), p1.Z + (t * d1.Dz));
        return true;
    }
}
