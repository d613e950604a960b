namespace NorbeZa.Mezz3D;

/// <summary>
/// Decides WHICH text labels to paint, WHERE to put them (in grid plan coordinates), and at WHAT
/// height. Pure data — no AutoCAD calls. The actual MText placement lives in
/// <see cref="MezzGridTextPlacer"/> so this stays unit-testable.
/// </summary>
/// <remarks>
/// SOLID: SRP — composes notes; never writes to the database.
/// </remarks>
public static class MezzGridNotesBuilder
{
    /// <summary>Text height for the stacked notes.</summary>
    public const double NotesHeightMm = 180;

    /// <summary>Height for the single LOAD/AREA line — slightly smaller.</summary>
    public const double LoadLineHeightMm = 140;

    /// <summary>Height for the bay dimension labels.</summary>
    public const double BayLabelHeightMm = 120;

    /// <summary>Vertical lift of the notes stack above the top of the clear grid.</summary>
    public const double NotesStackLiftMm = 2000;

    /// <summary>
    /// LocalX/LocalY are grid plan coordinates before plan rotation. MezzGridTextPlacer maps them
    /// to world.
    /// </summary>
    public sealed record LabelSpec(double LocalX, double LocalY, double HeightMm, string Text);

    public static IReadOnlyList<LabelSpec> BuildLabels(MezzGridInput input, MezzGridResult grid)
    {
        ArgumentNullException.ThrowIfNull(input);
        ArgumentNullException.ThrowIfNull(grid);

        // With both toggles off, the placer returns 0 without locking the document.
        if (!input.DrawNotes && !input.DrawLabels)
        {
            return Array.Empty<LabelSpec>();
        }

        MezzGridCalculator.GetClearGrid(input, out var x1, out var y1, out var x2, out var y2);
        var load = input.LiveKnm2 + input.DeadKnm2;
        // Uses the clear spans, the same area behind TotalMezzLoadKn.
        var area = grid.GridLenMm * grid.GridWidMm / 1_000_000.0;
        // Same 400/600 snap as Build, so the note matches the purlins drawn.
        var purlinCtrs = Math.Abs(input.PurlinCentresMm - 400) < 0.5 ? 400 : 600;
        var labels = new List<LabelSpec>();

        if (input.DrawNotes)
        {
            // Lines sit 300 mm apart, from LOAD/AREA at y2 + 2000 up to COLUMN at y2 + 3500, all
            // starting at x1.
            var liftY = NotesStackLiftMm;
            var stack = MezzHeightStack.Resolve(input);

            // Stack order (top → bottom): COLUMN, FFL, PRIMARY, SECONDARY, PURLINS @ CRS, LOAD/AREA.
            labels.Add(new LabelSpec(x1, y2 + liftY + 1500, NotesHeightMm, $"COLUMN LOAD = {grid.InternalColumnLoadKn:0.00} kN"));
            labels.Add(new LabelSpec(x1, y2 + liftY + 1200, NotesHeightMm, $"FFL = {stack.FflMm:0} mm"));
            labels.Add(new LabelSpec(x1, y2 + liftY + 900, NotesHeightMm, $"PRIMARY = {grid.BayXMm:0} mm"));
            labels.Add(new LabelSpec(x1, y2 + liftY + 600, NotesHeightMm, $"SECONDARY = {grid.BayYMm:0} mm"));
            labels.Add(new LabelSpec(x1, y2 + liftY + 300, NotesHeightMm, $"PURLINS @ {purlinCtrs} CRS"));
            labels.Add(new LabelSpec(x1, y2 + liftY + 0, LoadLineHeightMm,
                $"LOAD = {load:0.000} kN/m2  |  AREA = {area:0.00} m2"));
        }

        if (input.DrawLabels)
        {
            // Primary bay label sits below the south edge, centred on the first bay.
            // Secondary bay label sits west of the grid, centred on the first bay.
            var primaryMidX = x1 + grid.BayXMm / 2;
            var secondaryMidY = y1 + grid.BayYMm / 2;

            // The labels sit 350 mm below y1 and 450 mm west of x1. All bays in a direction are
            // equal, so the first bay's size holds for every bay.
            labels.Add(new LabelSpec(primaryMidX, y1 - 350, BayLabelHeightMm,
                $"{grid.BayXMm:0} PRIMARY"));
            labels.Add(new LabelSpec(x1 - 450, secondaryMidY, BayLabelHeightMm,
                $"{grid.BayYMm:0} SEC"));
        }

        return labels;
    }
}
