/*
 * Lays out deck boards in horizontal rows across the grid so that board ends land on secondary
 * joists. Build takes the sorted distinct joist X positions and the Y range of the primary
 * members, and widens that Y range by a fixed margin. It then steps through rows one board width
 * apart. For each row, StaggerStartIndex picks where the joint pattern begins, SpansOnJoists cuts
 * the row into spans between joists, and GrowPerimeterX pushes the outer edges past the end
 * joists. Every board's top sits at the finished floor level from MezzHeightStack.
 */
namespace NorbeZa.Mezz3D;

/// <summary>4.3.5 deck split across multiple joists with broken-bond rows.</summary>
public static class MezzDeckingCalculator
{
    public static IReadOnlyList<MezzDeckBoard> Build(
        MezzGridInput input,
        MezzGridResult grid,
        double maxLengthMm = 2400,
        double boardWidthMm = 600,
        double thicknessMm = 38)
    {
        ArgumentNullException.ThrowIfNull(input);
        ArgumentNullException.ThrowIfNull(grid);
        if (grid.Members.Count == 0) return [];

        MezzHeightStack stack = MezzHeightStack.Resolve(input);
        double[] joistXs = grid.Members
            .Where(m => string.Equals(m.Role, "Secondary", StringComparison.OrdinalIgnoreCase))
            .Select(m => m.X1)
            .Distinct()
            .OrderBy(x => x)
            .ToArray();

        // At least two joist positions are needed to form a single span.
        if (joistXs.Length < 2) return [];

        double[] primaryYs = grid.Members
            .Where(m => string.Equals(m.Role, "Primary", StringComparison.OrdinalIgnoreCase))
            .Select(m => m.Y1)
            .ToArray();
        if (primaryYs.Length == 0) return [];
        double yMin = primaryYs.Min();
        double yMax = primaryYs.Max();
        // Primary members spanning less than 1 mm in Y give no usable deck area.
        if (yMax - yMin < 1) return [];

        // The same margin is added beyond the primary range in Y here and past the end joists in X
        // through GrowPerimeterX.
        const double extend = 100;
        double y0 = yMin - extend;
        double y1 = yMax + extend;

        var boards = new List<MezzDeckBoard>();
        int row = 0;
        for (double yTop = y0; yTop < y1 - 0.5; yTop += boardWidthMm, row++)
        {
            // The last row is trimmed to y1. For example, a Y range of 0–3000 becomes -100–3100,
            // so rows start at -100, 500 and so on up to 2900, and the last row is only 200 wide.
            double yBot = Math.Min(yTop + boardWidthMm, y1);
            // Odd rows start their joints near 1200 mm from the first joist, so their joints fall
            // between those of the even rows.
            int start = StaggerStartIndex(joistXs, row, 1200);
            IReadOnlyList<(double X0, double X1)> spans = SpansOnJoists(joistXs, start, maxLengthMm);
            spans = GrowPerimeterX(spans, extend);

            for (int col = 0; col < spans.Count; col++)
            {
                (double x0, double x1) = spans[col];
                if (x1 - x0 < 1) continue;
                boards.Add(new MezzDeckBoard
                {
                    ProductKey = "DK-CHIP-P6",
                    ProductName = "Unilin Standard P6 2400x600x38mm",
                    X0 = x0, Y0 = yTop, X1 = x1, Y1 = yBot,
                    TopZMm = stack.FflMm, ThicknessMm = thicknessMm,
                    RowIndex = row, ColIndex = col
                });
            }
        }

        return boards;
    }

    public static IReadOnlyList<(double X0, double X1)> SpansOnJoists(
        IReadOnlyList<double> joists, int startIndex, double maxLenMm)
    {
        ArgumentNullException.ThrowIfNull(joists);
        var spans = new List<(double, double)>();
        if (joists.Count < 2 || maxLenMm <= 0) return spans;

        startIndex = Math.Clamp(startIndex, 0, joists.Count - 2);
        // The lead-in span from the first joist to the start joist is not limited by maxLenMm.
        if (startIndex > 0)
            spans.Add((joists[0], joists[startIndex]));

        for (int i = startIndex; i < joists.Count - 1;)
        {
            int j = i + 1;
            // Each span is extended greedily to the farthest joist within maxLenMm. With joists at
            // 0, 600 … 3000 and a 2400 limit, the spans are (0, 2400) and (2400, 3000). A single
            // gap wider than the limit still becomes one span.
            while (j + 1 < joists.Count && joists[j + 1] - joists[i] <= maxLenMm + 1e-6)
                j++;
            spans.Add((joists[i], joists[j]));
            i = j;
        }

        return spans;
    }

    public static IReadOnlyList<(double X0, double X1)> GrowPerimeterX(
        IReadOnlyList<(double X0, double X1)> spans, double growMm)
    {
        ArgumentNullException.ThrowIfNull(spans);
        if (spans.Count == 0 || growMm == 0) return spans;
        var list = spans.ToArray();
        list[0] = (list[0].X0 - growMm, list[0].X1);
        int last = list.Length - 1;
        // When there is one span, both edges of that same element are grown.
        list[last] = (list[last].X0, list[last].X1 + growMm);
        return list;
    }

    public static int StaggerStartIndex(IReadOnlyList<double> joists, int rowIndex, double preferOffsetMm)
    {
        ArgumentNullException.ThrowIfNull(joists);
        // Even rows, or rows with fewer than three joists, start at the first joist.
        if (rowIndex % 2 == 0 || joists.Count < 3) return 0;
        double target = joists[0] + preferOffsetMm;
        int best = 1;
        double bestD = Math.Abs(joists[1] - target);
        // Only interior joists are candidates, and a tie keeps the earlier index. For joists at 0,
        // 600, 1200 and 1800, the target of 1200 gives index 2.
        for (int i = 2; i < joists.Count - 1; i++)
        {
            double d = Math.Abs(joists[i] - target);
            if (d < bestD - 1e-9) { best = i; bestD = d; }
        }
        return best;
    }
}
