/*
 * Computes a mezzanine steel layout as plan centrelines from a MezzGridInput and returns them with
 * bay sizes, loads and a status message in a MezzGridResult. Build shrinks the wall rectangle by
 * the clear inset, splits it into equal bays no larger than the input maxima, and adds primaries,
 * purlins, columns, base plates and top caps according to the toggles. Heights come from
 * MezzHeightStack, and trims and offsets come from the cap, cleat and base-plate calculators.
 * BuildPurlinCentres and StaggeredPurlinGapMm lay out the purlin positions. The Format methods
 * turn a finished result into short status text.
 */
namespace NorbeZa.Mezz3D;

/// <summary>One structural member centreline (planning).</summary>
public sealed class MezzMemberLine
{
    /// <summary>
    /// Build sets this to one of "Primary", "Secondary", "Column", "BasePlate" or "TopCap".
    /// </summary>
    public required string Role { get; init; }
    public double X1 { get; init; }
    public double Y1 { get; init; }
    public double Z1 { get; init; }
    public double X2 { get; init; }
    public double Y2 { get; init; }
    public double Z2 { get; init; }
    public string Orientation { get; init; } = "";
    public string Section { get; init; } = "";
    public bool Mirrored { get; init; }
    /// <summary>
    /// Length to cut back at the start and end points. Build uses these for beam end gaps, cleat
    /// cutbacks, base-plate thickness and top-cap cuts, and leaves the coordinates at the grid
    /// lines.
    /// </summary>
    public double ShortenStartMm { get; init; }
    public double ShortenEndMm { get; init; }
}

/// <summary>
/// Output of Build. When the clear rectangle is too small, Members is empty and only Message is
/// set, so every numeric value stays zero.
/// </summary>
public sealed class MezzGridResult
{
    public required IReadOnlyList<MezzMemberLine> Members { get; init; }
    public double BayXMm { get; init; }
    public double BayYMm { get; init; }
    public double GridLenMm { get; init; }
    public double GridWidMm { get; init; }
    public double InternalColumnLoadKn { get; init; }
    public double TotalMezzLoadKn { get; init; }
    public string Message { get; init; } = string.Empty;

    /// <summary>Rounded primary bay count.</summary>
    public int PrimaryBayCount =>
        BayXMm > 1 ? (int)Math.Round(GridLenMm / BayXMm) : 0;

    /// <summary>Rounded secondary bay count.</summary>
    public int SecondaryBayCount =>
        BayYMm > 1 ? (int)Math.Round(GridWidMm / BayYMm) : 0;
}

public static class MezzGridCalculator
{
    /// <summary>
    /// Distance the first and last primary of each row run past the clear rectangle when no top caps are placed.
    /// </summary>
    public const double EdgePrimaryEndOverhangMm = 100;

    /// <summary>Default gap at each beam end.</summary>
    public const double DefaultBeamEndGapEachMm = 3;

    /// <summary>
    /// Purlin stagger: alternate a <b>close</b> step (nominal −1 mm) and an <b>open</b> step (nominal +2 mm).
    /// </summary>
    public const double PurlinStaggerCloseMm = 1;
    public const double PurlinStaggerOpenMm = 2;

    /// <summary>Clear wall rectangle: wall bounds shrunk by WallClearMm on all sides.</summary>
    public static void GetClearGrid(MezzGridInput input,
        out double x1, out double y1, out double x2, out double y2)
    {
        ArgumentNullException.ThrowIfNull(input);
        var minX = Math.Min(input.WallX1, input.WallX2);
        var minY = Math.Min(input.WallY1, input.WallY2);
        var maxX = Math.Max(input.WallX1, input.WallX2);
        var maxY = Math.Max(input.WallY1, input.WallY2);
        var c = Math.Max(0, input.WallClearMm);
        x1 = minX + c;
        y1 = minY + c;
        x2 = maxX - c;
        y2 = maxY - c;
    }

    /// <summary>
    /// Heights are taken from MezzHeightStack again rather than from the grid, so they match the
    /// input as it is now.
    /// </summary>
    public static string FormatLiveUpdated(MezzGridInput input, MezzGridResult grid)
    {
        ArgumentNullException.ThrowIfNull(input);
        ArgumentNullException.ThrowIfNull(grid);
        var stack = MezzHeightStack.Resolve(input);
        return $"Updated — FFL {stack.FflMm:0} · TOS {stack.PrimaryTosMm:0} · "
             + $"primary {grid.BayXMm:0} mm × {grid.PrimaryBayCount} bays · "
             + $"secondary {grid.BayYMm:0} mm × {grid.SecondaryBayCount}. Still linked.";
    }

    /// <summary>Short bay summary for a grid.</summary>
    public static string FormatBayPreview(MezzGridResult grid)
    {
        // An empty member list returns the stored Message, which on the too-small path explains
        // the failure.
        if (grid.Members.Count == 0)
        {
            return string.IsNullOrWhiteSpace(grid.Message) ? "Grid too small." : grid.Message;
        }
        return $"This grid → {grid.PrimaryBayCount} primary bays × {grid.BayXMm:0} mm  ·  "
             + $"{grid.SecondaryBayCount} secondary × {grid.BayYMm:0} mm.";
    }

    /// <summary>
    /// Plan centrelines: primaries along X on every Y row, secondaries (purlins) along Y in every bay,
    /// and columns, base plates and top caps at every grid intersection.
    /// </summary>
    public static MezzGridResult Build(MezzGridInput input)
    {
        ArgumentNullException.ThrowIfNull(input);

        const double baseCut = 25;
        // Used only in the failure message: it is the same clearance that GetClearGrid applies.
        var endGap = Math.Max(0, input.WallClearMm);

        GetClearGrid(input, out var x1, out var y1, out var x2, out var y2);

        var spanX = x2 - x1;
        var spanY = y2 - y1;
        // Both spans must be over 1 mm. Otherwise the bay division below would give zero-size
        // bays.
        if (spanX <= 1 || spanY <= 1)
        {
            return new MezzGridResult
            {
                Members = Array.Empty<MezzMemberLine>(),
                Message = $"Wall rectangle too small for {endGap:0} mm clear on all sides " +
                          $"(need more than {2 * endGap:0} mm each way)."
            };
        }

        // Any purlin spacing not within 0.5 mm of 400 is treated as 600.
        var purlinCtrs = Math.Abs(input.PurlinCentresMm - 400) < 0.5 ? 400 : 600;

        // CeilDiv picks the fewest bays that keep each bay within the maximum. For example, a 9700
        // mm span with a 5000 mm maximum gives 2 bays of 4850 mm, and a 3700 mm span with a 4000
        // mm maximum gives 1 bay of 3700 mm.
        var cols = CeilDiv(spanX, input.PrimaryMaxMm);
        var rows = CeilDiv(spanY, input.SecondaryMaxMm);
        var bayX = spanX / cols;
        var bayY = spanY / rows;

        // Area load in kN/m² times the tributary area of one internal column, which is one bay.
        // Worked example: the defaults 5.0 + 1.011 = 6.011 kN/m² over a 4.85 m × 3.7 m bay (17.945
        // m²) give about 107.87 kN.
        var am = input.LiveKnm2 + input.DeadKnm2;
        var bayAreaM2 = bayX * bayY / 1_000_000.0;
        var spanAreaM2 = spanX * spanY / 1_000_000.0;
        var internalLoad = am * bayAreaM2;
        var totalLoad = am * spanAreaM2;

        var stack = MezzHeightStack.Resolve(input);
        var baseZ = stack.BaseZMm;
        var topZ = stack.PrimaryTosMm;
        // With top caps, the caps sit on the cap calculator's height and columns are shortened by
        // its cut. Without caps, both stay at the primary top of steel.
        var capTopZ   = input.PlaceTopCaps
            ? MezzTopCapCalculator.CapTopZ(topZ, input.PrimarySection)
            : topZ;
        var colTopCutMm = input.PlaceTopCaps
            ? MezzTopCapCalculator.ColumnTopShortenMm(input.PrimarySection)
            : 0.0;
        var plateThickness = input.DrawBasePlates ? Math.Max(0, input.BasePlateThicknessMm) : 0.0;

        var members = new List<MezzMemberLine>();

        var shsMm = MezzBasePlateHoleCalculator.ParseShsOuterMm(input.ColumnSection, 120);
        // Edge primaries run past the outer grid lines by the cap bearing overhang when caps are
        // placed, or by the fixed 100 mm otherwise.
        var topPrimaryEdgeOverhang = input.PlaceTopCaps
            ? MezzTopCapCalculator.BearingOverhangMm(input.BasePlateSizeMm, shsMm)
            : EdgePrimaryEndOverhangMm;

        var beamTrim = 0.0;
        if (input.CutGapBetweenBeams)
        {
            beamTrim = Math.Max(0, input.BeamEndGapEachMm);
        }

        if (input.PlacePrimaries)
        {
            // The loop includes rows itself: there are rows + 1 primary lines, one on each Y grid
            // line, and each is split into cols separate segments.
            for (var r = 0; r <= rows; r++)
            {
                var gy = y1 + r * bayY;

                for (var wx = 0; wx < cols; wx++)
                {
                    var wA = x1 + wx * bayX;
                    var wB = x1 + (wx + 1) * bayX;

                    // Edge primaries run past the clear rectangle at both ends of the row.
                    if (wx == 0)
                    {
                        wA -= topPrimaryEdgeOverhang;
                    }

                    if (wx == cols - 1)
                    {
                        wB += topPrimaryEdgeOverhang;
                    }

                    // Only the inner ends, where two segments meet, get the end gap. The
                    // overhanging outer ends of each row are never trimmed.
                    members.Add(new MezzMemberLine
                    {
                        Role = "Primary",
                        X1 = wA,
                        Y1 = gy,
                        Z1 = topZ,
                        X2 = wB,
                        Y2 = gy,
                        Z2 = topZ,
                        Section = input.PrimarySection ?? "",
                        ShortenStartMm = wx > 0 ? beamTrim : 0,
                        ShortenEndMm = wx < cols - 1 ? beamTrim : 0,
                    });
                }
            }
        }

        if (input.PlaceSecondaries)
        {
            // Purlin positions depend only on X, so one list serves every bay row.
            var purlinCentres = BuildPurlinCentres(x1, x2, purlinCtrs);
            var secTrim = 0.0;
            // The cleat cutback applies only when primaries exist for the cleats to connect to. It
            // is applied equally to both ends.
            if (input.PlaceCleats && input.PlacePrimaries)
            {
                secTrim = MezzPurlinCleatCatalog.SolidCutbackMm(
                    input.PrimarySection, input.SecondarySection);
            }

            for (var idx = 0; idx < purlinCentres.Count; idx++)
            {
                var x = purlinCentres[idx];
                // Alternate purlins are flagged as mirrored: odd positions in the list, counted
                // from x1.
                var mirror = (idx % 2) == 1;
                for (var w = 0; w < rows; w++)
                {
                    var yA = y1 + w * bayY;
                    var yB = y1 + (w + 1) * bayY;
                    members.Add(new MezzMemberLine
                    {
                        Role = "Secondary",
                        X1 = x,
                        Y1 = yA,
                        Z1 = topZ,
                        X2 = x,
                        Y2 = yB,
                        Z2 = topZ,
                        Mirrored = mirror,
                        ShortenStartMm = secTrim,
                        ShortenEndMm = secTrim,
                    });
                }
            }
        }

        // One node for each of the (cols + 1) × (rows + 1) grid intersections. Each node can carry
        // a column, a base plate and a top cap.
        for (var wx = 0; wx <= cols; wx++)
        {
            var gx = x1 + wx * bayX;
            for (var r = 0; r <= rows; r++)
            {
                var gy = y1 + r * bayY;

                if (input.PlaceColumns)
                {
                    members.Add(new MezzMemberLine
                    {
                        Role = "Column",
                        X1 = gx,
                        Y1 = gy,
                        Z1 = baseZ,
                        X2 = gx,
                        Y2 = gy,
                        Z2 = topZ,
                        ShortenStartMm = plateThickness,
                        ShortenEndMm = colTopCutMm,
                    });
                }

                if (input.DrawBasePlates)
                {
                    var offset = MezzBasePlateOrientation.PerimeterOffsetMm(
                        input.BasePlateSizeMm, shsMm, baseCut);
                    // The base-plate calculator gives a minimum offset. The input inset replaces
                    // it only when it is more than 0.5 mm larger, so small or zero insets never
                    // pull plates closer. The plate line runs from the shifted plate centre back
                    // to the grid node.
                    if (input.BasePlateInsetMm > offset + 0.5)
                    {
                        offset = input.BasePlateInsetMm;
                    }
                    var (px, py, ori) = MezzBasePlateOrientation.PlateCentre(gx, gy,
                        x1, y1, x2, y2, offset);
                    members.Add(new MezzMemberLine
                    {
                        Role = "BasePlate",
                        X1 = px,
                        Y1 = py,
                        Z1 = baseZ,
                        X2 = gx,
                        Y2 = gy,
                        Z2 = baseZ,
                        Orientation = ori,
                    });
                }

                if (input.PlaceTopCaps)
                {
                    // Cap orientation depends only on the X index: the first column line faces
                    // IN+, the last faces IN-, and all others are MID.
                    var ori = "MID";
                    if (wx == 0)
                    {
                        ori = "IN+";
                    }
                    else if (wx == cols)
                    {
                        ori = "IN-";
                    }

                    members.Add(new MezzMemberLine
                    {
                        Role = "TopCap",
                        X1 = gx,
                        Y1 = gy,
                        Z1 = capTopZ,
                        X2 = gx,
                        Y2 = gy,
                        Z2 = capTopZ,
                        Orientation = ori,
                    });
                }
            }
        }

        // The comparison is strict, so a load exactly equal to the slab limit reports OK.
        var msg = internalLoad > input.SlabLimitKn
            ? $"WARNING: Internal column load {internalLoad:0.00} kN exceeds slab limit {input.SlabLimitKn:0.00} kN."
            : $"OK: Internal column load {internalLoad:0.00} kN below slab limit {input.SlabLimitKn:0.00} kN.";

        return new MezzGridResult
        {
            Members = members,
            BayXMm = bayX,
            BayYMm = bayY,
            GridLenMm = spanX,
            GridWidMm = spanY,
            InternalColumnLoadKn = internalLoad,
            TotalMezzLoadKn = totalLoad,
            Message = msg,
        };
    }

    /// <summary>
    /// Step from the previous purlin centre to the next: even indices take the close step,
    /// odd indices the open step.
    /// </summary>
    public static double StaggeredPurlinGapMm(double nominalCtrs, int staggerIndex)
    {
        // Example: nominal 600 gives 599 for even indices and 602 for odd ones. A negative odd
        // index such as −1 also takes the open step, because its remainder is −1, not 0.
        var nominal = Math.Abs(nominalCtrs - 400) < 0.5 ? 400.0 : 600.0;
        return (staggerIndex % 2 != 0)
            ? nominal + PurlinStaggerOpenMm
            : nominal - PurlinStaggerCloseMm;
    }

    /// <summary>
    /// Purlin centres along X from x1 to x2, stepping with the staggered gap; x2 is always the last centre.
    /// </summary>
    public static IReadOnlyList<double> BuildPurlinCentres(double x1, double x2, double nominalCtrs)
    {
        if (x2 < x1)
        {
            (x1, x2) = (x2, x1);
        }

        // True when the nominal is not 400. In that case the first step is a fixed 400, and the
        // stagger sequence starts at index −1, so the next step is the open one.
        var optBayIsExact400 = Math.Abs(nominalCtrs - 400) >= 0.5;
        var list = new List<double> { x1 };

        var x = x1;
        var idx = 0;
        while (true)
        {
            // Worked example with x1 = 0, x2 = 1500 and nominal 600: the steps are 400, 602 and
            // 599. That gives 0, 400 and 1002; 1601 overshoots, so 1500 is appended. For nominal
            // 400 the steps are 399, 402, 399 and so on.
            var crossChord = optBayIsExact400 && idx == 0
                ? 400.0
                : StaggeredPurlinGapMm(nominalCtrs, optBayIsExact400 ? idx - 1 : idx);
            // Each step is at least 1 mm, so the loop always advances and ends.
            crossChord = Math.Max(1, crossChord);
            x += crossChord;
            if (x > x2 + 0.001)
            {
                break;
            }

            list.Add(x);
            idx++;
        }

        // Appends x2 unless the last step already landed on it within 0.001 mm. This can leave a
        // last gap that is shorter than the nominal.
        if (Math.Abs(list[^1] - x2) > 0.001)
        {
            list.Add(x2);
        }

        return list;
    }

    public static IReadOnlyList<double> BuildPurlinCentres(double x1, double x2, double firstStep, double nextStep)
    {
        // Only nextStep has an effect; firstStep is discarded.
        _ = firstStep;
        return BuildPurlinCentres(x1, x2, nextStep);
    }

    /// <summary>
    /// Ceiling of a / b with a minimum of 1. A non-positive divisor also gives 1, so a maximum of 0
    /// means one bay across the whole span.
    /// </summary>
    private static int CeilDiv(double a, double b)
    {
        if (b <= 0)
        {
            return 1;
        }

        // Floor then bump avoids ceiling errors from floating point. For example, 8000 / 4000
        // stays 2, while 8000.5 / 4000 becomes 3.
        var q = (int)Math.Floor(a / b);
        if (a > q * b)
        {
            q++;
        }

        return Math.Max(1, q);
    }
}
