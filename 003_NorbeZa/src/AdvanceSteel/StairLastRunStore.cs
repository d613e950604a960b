using System;
using System.Collections.Generic;
using NorbeZa.Calculations;
using NorbeZa.Models;
using Autodesk.AutoCAD.ApplicationServices;

namespace NorbeZa.AdvanceSteel;

/// <summary>
/// The last GARNEFEN run of a drawing: the handles it created and its job (input + insert point),
/// so GARNEFENUPDATE / Stair Live can erase exactly that run and place it again.
/// </summary>
public static class StairLastRunStore
{
    public const string NodKey = "DALDEVEX_STAIR_LAST";
    public const string NodKeyJob = "DALDEVEX_STAIR_JOB";

    /// <summary>Plan margin around the run's outline that still counts as inside the run's box.</summary>
    public const double BoxPadMm = 500.0;

    /// <summary>Height above the top floor level covered by the box (handrails, posts).</summary>
    public const double BoxHeadroomMm = 1500.0;

    private static readonly LastRunNodStore Store = new(NodKey, NodKeyJob);

    /// <summary>
    /// Counts erased before a replace: Objects is the total, Stored the stored handles erased and
    /// Leftover the Stair-layer objects found in the run's box afterwards.
    /// </summary>
    public readonly record struct EraseOutcome(int Objects, int Stored, int Leftover);

    /// <summary>Starts recording the handles of everything the run creates.</summary>
    public static CadCreatedHandleCapture BeginCapture(Document doc)
    {
        ArgumentNullException.ThrowIfNull(doc);
        return new CadCreatedHandleCapture(doc);
    }

    public static void Save(Document doc, IReadOnlyList<string> handles) => Store.SaveHandles(doc, handles);

    public static void SaveJob(Document doc, StairLastRunJob job)
    {
        ArgumentNullException.ThrowIfNull(job);
        Store.SaveJobJson(doc, job.ToJson());
    }

    /// <summary>Last stored stair job, or null when none is stored or it does not parse.</summary>
    public static StairLastRunJob? LoadJob(Document doc) => StairLastRunJob.FromJson(Store.LoadJobJson(doc));

    /// <summary>
    /// Erases the objects stored by the last run, then leftover objects on Stair layers inside the
    /// stored job's box (objects the handle capture missed). The job itself stays stored.
    /// </summary>
    public static EraseOutcome EraseStored(Document doc)
    {
        ArgumentNullException.ThrowIfNull(doc);
        // The job is read before anything is erased.
        StairLastRunJob? job = LoadJob(doc);
        int stored = Store.EraseStoredHandles(doc);

        int leftover = 0;
        if (job != null)
        {
            // The leftover sweep is best effort: a failure keeps what the handle pass erased.
            try
            {
                RunBox box = RunBox.Of(job);
                leftover = LastRunNodStore.EraseLeftovers(doc,
                    (layer, x, y, z) => IsStairLayer(layer) && box.Contains(x, y, z));
            }
            catch
            {
                /* ignore */
            }
        }

        return new EraseOutcome(stored + leftover, stored, leftover);
    }

    /// <summary>Layers the stair generator draws on all start with "Stair" (see LayerHelper).</summary>
    private static bool IsStairLayer(string? layer) =>
        !string.IsNullOrWhiteSpace(layer) && layer.StartsWith("Stair", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// World box of a stored run: the plan outline of its flights, landings and top stub (as the
    /// preview lays them out from the insert point along the run direction), padded by
    /// <see cref="BoxPadMm"/>, from just below the insert level to <see cref="BoxHeadroomMm"/> above
    /// the top floor.
    /// </summary>
    private readonly record struct RunBox(double MinX, double MinY, double MinZ, double MaxX, double MaxY, double MaxZ)
    {
        public bool Contains(double x, double y, double z) =>
            x >= MinX && x <= MaxX && y >= MinY && y <= MaxY && z >= MinZ && z <= MaxZ;

        public static RunBox Of(StairLastRunJob job)
        {
            ArgumentNullException.ThrowIfNull(job);
            StairInput input = job.Input;
            StairPreviewLayout plan = StairElevationPreview.Build(input, StairCalculator.Calculate(input), null);
            (double ux, double uy) = StairLookingUp.ResolveRunDir(input);

            // Local X runs along the first flight, local Y across it (the width side).
            double minX = double.MaxValue, minY = double.MaxValue;
            double maxX = double.MinValue, maxY = double.MinValue;
            foreach ((double lx, double ly) in new[]
                     {
                         (plan.MinX, plan.MinY), (plan.MaxX, plan.MinY),
                         (plan.MaxX, plan.MaxY), (plan.MinX, plan.MaxY),
                     })
            {
                double wx = job.InsertX + lx * ux - ly * uy;
                double wy = job.InsertY + lx * uy + ly * ux;
                minX = Math.Min(minX, wx);
                minY = Math.Min(minY, wy);
                maxX = Math.Max(maxX, wx);
                maxY = Math.Max(maxY, wy);
            }

            return new RunBox(
                minX - BoxPadMm,
                minY - BoxPadMm,
                job.InsertZ - BoxPadMm,
                maxX + BoxPadMm,
                maxY + BoxPadMm,
                job.InsertZ + Math.Max(0, input.FloorToFloorHeightMm) + BoxHeadroomMm);
        }
    }
}
