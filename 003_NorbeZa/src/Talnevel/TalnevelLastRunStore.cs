using System;
using System.Collections.Generic;
using System.Text.Json;
using NorbeZa.AdvanceSteel;
using Autodesk.AutoCAD.ApplicationServices;

namespace NorbeZa.Talnevel;

/// <summary>
/// The last APTALNEVEL run of a drawing: the handles it created and its input, so Replace last and
/// the Live window can erase exactly that run and place it again.
/// </summary>
public static class TalnevelLastRunStore
{
    public const string NodKey = "DALDEVEX_TALNEVEL_LAST";
    public const string NodKeyJob = "DALDEVEX_TALNEVEL_JOB";

    /// <summary>Plan distance from the run line that still counts as part of the run.</summary>
    public const double RunPadMm = 300.0;

    /// <summary>Height above the rail top (and margin below the picked level) covered by the run.</summary>
    public const double RunZPadMm = 500.0;

    private static readonly LastRunNodStore Store = new(NodKey, NodKeyJob);

    /// <summary>
    /// Case-insensitive names let stored job JSON load even if property casing differs.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = false,
    };

    /// <summary>
    /// Counts erased before a replace: Objects is the total, Stored the stored handles erased and
    /// Leftover the balustrade-layer objects found along the stored run afterwards.
    /// </summary>
    public readonly record struct EraseOutcome(int Objects, int Stored, int Leftover);

    /// <summary>Starts recording the handles of everything the run creates.</summary>
    public static CadCreatedHandleCapture BeginCapture(Document doc)
    {
        ArgumentNullException.ThrowIfNull(doc);
        return new CadCreatedHandleCapture(doc);
    }

    public static void Save(Document doc, IReadOnlyList<string> handles) => Store.SaveHandles(doc, handles);

    public static void SaveJob(Document doc, TalnevelInput job)
    {
        ArgumentNullException.ThrowIfNull(job);
        Store.SaveJobJson(doc, JsonSerializer.Serialize(job, JsonOpts));
    }

    /// <summary>Last stored balustrade input, or null when none is stored or it does not parse.</summary>
    public static TalnevelInput? LoadJob(Document doc)
    {
        string json = Store.LoadJobJson(doc);
        if (string.IsNullOrWhiteSpace(json))
            return null;
        try
        {
            return JsonSerializer.Deserialize<TalnevelInput>(json, JsonOpts);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Erases the objects stored by the last run, then leftover objects on the balustrade layers
    /// along the stored run line. The job itself stays stored.
    /// </summary>
    public static EraseOutcome EraseStored(Document doc)
    {
        ArgumentNullException.ThrowIfNull(doc);
        // The job is read before anything is erased.
        TalnevelInput? job = LoadJob(doc);
        int stored = Store.EraseStoredHandles(doc);

        int leftover = 0;
        if (job != null)
        {
            // The leftover sweep is best effort: a failure keeps what the handle pass erased.
            try
            {
                leftover = LastRunNodStore.EraseLeftovers(doc,
                    (layer, x, y, z) => IsBalustradeLayer(layer) && NearRun(job, x, y, z));
            }
            catch
            {
                /* ignore */
            }
        }

        return new EraseOutcome(stored + leftover, stored, leftover);
    }

    /// <summary>Layers TalnevelCreator places posts, rails, kick plates, glass and fittings on.</summary>
    private static bool IsBalustradeLayer(string? layer)
    {
        if (string.IsNullOrWhiteSpace(layer))
            return false;
        foreach (string prefix in new[] { "Mezz Handrail", "Mezz Kick plate", "Mezz Glass", "Mezz Stainless", "FOH" })
        {
            if (layer.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Within <see cref="RunPadMm"/> of the run line (X1,Y1)–(X2,Y2) in plan, and between just below
    /// the picked level and <see cref="RunZPadMm"/> above the rail top.
    /// </summary>
    private static bool NearRun(TalnevelInput job, double x, double y, double z)
    {
        double zMin = Math.Min(job.Z1, job.Z2) - RunZPadMm;
        double zMax = Math.Max(job.Z1, job.Z2) + Math.Max(job.RailHeightAboveFflMm, 1100.0) + RunZPadMm;
        if (z < zMin || z > zMax)
            return false;

        double dx = job.X2 - job.X1;
        double dy = job.Y2 - job.Y1;
        double len2 = dx * dx + dy * dy;
        // A zero-length run counts as its start point.
        double t = len2 < 1e-9 ? 0 : Math.Clamp(((x - job.X1) * dx + (y - job.Y1) * dy) / len2, 0, 1);
        double px = job.X1 + t * dx - x;
        double py = job.Y1 + t * dy - y;
        return px * px + py * py <= RunPadMm * RunPadMm;
    }
}
