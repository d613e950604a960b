using System;
using System.Collections.Generic;
using System.Linq;
using NorbeZa.Configuration;
using NorbeZa.Models;
using Autodesk.AdvanceSteel.CADAccess;
using Autodesk.AdvanceSteel.CADLink.Database;
using Autodesk.AdvanceSteel.Geometry;
using Autodesk.AdvanceSteel.Modelling;
using Autodesk.AdvanceSteel.Profiles;
using AcApplication = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace NorbeZa.AdvanceSteel;

/// <summary>
/// Creates Advance Steel top-rail handrail beams from resolved segments, bound to the
/// HandRail CHS section:
///   ProfName="CircularHollow BS EN10210-2 1990#@§@#Ch42.4x2.5"
///   SectionType="CircularHollow BS EN10210-2 1990"
///   SectionName="Ch42.4x2.5"
/// </summary>
public static class TopHandrailCreator
{
    /// <summary>
    /// Joins SectionType and SectionName into the compound profile key. BuildCandidates and
    /// BindProfile both build keys with it, so it has to match what a beam's ProfName accepts.
    /// </summary>
    private const string ProfileKeySeparator = "#@§@#";

    /// <summary>
    /// Create one beam per segment. Every created beam must carry a verified
    /// 42.4 CHS section. The created beam IDs are returned with their segment index.
    /// </summary>
    public static (int Created, string FirstProfileName, IReadOnlyList<string> Errors, IReadOnlyList<CreatedHandrailRef> Beams)
        Create(IReadOnlyList<HandrailSegment> segments, SectionDefaults sections)
    {
        ArgumentNullException.ThrowIfNull(segments);
        ArgumentNullException.ThrowIfNull(sections);

        // An empty list returns without touching layers or the database. Any non-empty list that
        // creates nothing throws below.
        if (segments.Count == 0)
            return (0, string.Empty, Array.Empty<string>(), Array.Empty<CreatedHandrailRef>());

        // Layers are made and committed in their own AutoCAD transaction before any beam exists,
        // so the layer assignments in CreateOne have a target.
        EnsureAcadLayersExist();

        IReadOnlyList<ResolvedChs> candidates = BuildCandidates(sections);
        // Holds the first candidate that produced a valid beam. Later segments use only that
        // candidate, so a failure then is reported against the segment and the other candidates
        // are not tried again.
        ResolvedChs? working = null;
        int created = 0;
        // Empty when no candidate could be built. In that case every segment fails with the "No
        // CHS candidate" message.
        string firstProfileName = candidates.Count > 0 ? candidates[0].Describe() : string.Empty;
        var rejected = new List<string>();
        var createdBeams = new List<CreatedHandrailRef>();

        for (int i = 0; i < segments.Count; i++)
        {
            HandrailSegment seg = segments[i];
            // Segments under 1 mm are skipped without a trace. They are not created, not counted
            // and not listed as errors. A list of only such segments throws with "unknown".
            if (seg.LengthMm < 1.0) continue;

            try
            {
                string? label = null;
                ObjectId? beamId = null;
                // Each segment gets its own model transaction. An exception inside it surfaces
                // here and becomes that segment's entry in the error list.
                ModelTransaction.Execute(() =>
                {
                    if (working is not null)
                    {
                        (label, beamId) = CreateOne(seg, working);
                        return;
                    }

                    var rejectedThisTransaction = new List<string>();
                    // Candidates are tried in BuildCandidates order. The first whose beam passes
                    // the 42.4 check becomes the working candidate.
                    foreach (ResolvedChs candidate in candidates)
                    {
                        try
                        {
                            (label, beamId) = CreateOne(seg, candidate);
                            working = candidate;
                            return;
                        }
                        catch (Exception ex)
                        {
                            rejectedThisTransaction.Add($"{candidate.Describe()}: {ex.Message}");
                        }
                    }

                    // Only the first six candidate failures go into the message.
                    throw new InvalidOperationException(
                        "No CHS candidate produced a real top-rail section. " +
                        string.Join(" | ", rejectedThisTransaction.Take(6)));
                });

                // Overwritten on every success, so after the loop this holds the description of
                // the last created beam.
                if (!string.IsNullOrWhiteSpace(label))
                    firstProfileName = label;
                created++;

                // A segment counts as created even if its id reads back null. Returned refs carry
                // i, the index in the input list, so skipped segments leave gaps.
                if (beamId is { } id && !id.IsNull())
                    createdBeams.Add(new CreatedHandrailRef(id, i));
            }
            catch (Exception ex)
            {
                // Entries look like "<Kind> LH: <message>".
                string side = seg.IsLeft ? "LH" : "RH";
                rejected.Add($"{seg.Kind} {side}: {ex.Message}");
            }
        }

        // A normal return therefore always has at least one beam. Partial failures come back in
        // the error list.
        if (created == 0)
        {
            string firstError = rejected.Count > 0 ? rejected[0] : "unknown";
            throw new InvalidOperationException(
                "Advance Steel top handrail creation failed. First error: " + firstError);
        }

        return (created, firstProfileName, rejected, createdBeams);
    }

    /// <summary>
    /// Throws whenever the beam does not end up as a 42.4 section. The caller relies on that to
    /// move on to the next candidate.
    /// </summary>
    private static (string Label, ObjectId BeamId) CreateOne(HandrailSegment seg, ResolvedChs resolved)
    {
        var start = new Point3d(seg.StartX, seg.StartY, seg.StartZ);
        var end = new Point3d(seg.EndX, seg.EndY, seg.EndZ);

        // Seed with a default profile; the wanted section is bound right after creation.
        string safeSeed = ResolveSafeSeed();

        var orientation = ResolveOrientation(start, end);
        // Any existing profile works as the seed, because BindProfile replaces it straight away.
        var beam = new StraightBeam(safeSeed, start, end, orientation);

        BindProfile(beam, resolved);

        // Prefer the first reference axis; fall back to the second when the SDK rejects it.
        try { beam.RefAxis = Beam.eRefAxis.eCL_ZAX; }
        catch
        {
            try { beam.RefAxis = Beam.eRefAxis.eCL_Y; }
            catch { /* keep Advance Steel default orientation */ }
        }

        // No accidental eccentricity.
        try { beam.Offsets = new Vector2d(0.0, 0.0); }
        catch { /* not all SDK builds need this for every creation path */ }

        // Set both before and after WriteToDb. Each attempt swallows its own failure, so a failed
        // layer assignment never stops creation.
        TrySetLayer(beam, GarmenixLayerNames.Handrail);

        // Element properties and the section check below run on the written beam.
        beam.WriteToDb();

        TrySetLayer(beam, GarmenixLayerNames.Handrail);

        // Stamp part number, material and note.
        AsElementProps.Apply(
            beam,
            roleKey: "HR_HandRail",
            material: "S275",
            coating: null,
            layerName: GarmenixLayerNames.Handrail,
            prefix: null,
            itemNumber: null);

        // Verify the applied section after the write.
        if (!LooksLikeChs424(beam, out string? whyNot))
        {
            // Remove the written beam so a rejected candidate leaves nothing in the model.
            try { beam.DelFromDb(); } catch { /* keep the section message below */ }
            throw new InvalidOperationException(
                "Not a CHS 42.4 section after bind (" + whyNot + ").");
        }

        // The label is read back from the beam, not copied from the candidate strings.
        return (Describe(beam), beam.GetObjectId());
    }

    /// <summary>
    /// Pure vertical spans use Y as the beam normal; all other spans use Z.
    /// </summary>
    private static Vector3d ResolveOrientation(Point3d start, Point3d end)
    {
        double dx = end.x - start.x;
        double dy = end.y - start.y;
        double dz = end.z - start.z;
        double horizontal = Math.Sqrt(dx * dx + dy * dy);
        // A span counts as vertical only with under 1 mm of plan length and over 1 mm of rise. For
        // example, (0,0,0)→(0.5,0,1200) gets Y, and (0,0,0)→(0.5,0,0.8) gets Z.
        return horizontal < 1.0 && Math.Abs(dz) > 1.0 ? Vector3d.kYAxis : Vector3d.kZAxis;
    }

    /// <summary>
    /// Apply the section: SectionType+SectionName first, then the compound key,
    /// then the candidate's knowledge name.
    /// </summary>
    private static void BindProfile(StraightBeam beam, ResolvedChs resolved)
    {
        if (!string.IsNullOrWhiteSpace(resolved.SectionType) &&
            !string.IsNullOrWhiteSpace(resolved.SectionName))
        {
            // A throw from ChangeProfile ends binding for this candidate. Only a nonzero return
            // code falls back to the compound key.
            int rc;
            try
            {
                rc = beam.ChangeProfile(resolved.SectionType, resolved.SectionName);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(
                    $"ChangeProfile('{resolved.SectionType}' / '{resolved.SectionName}') threw: {ex.Message}");
            }

            if (rc == 0) return; // eOK

            // Compound key next, then fall through to the knowledge name.
            try { beam.ProfName = resolved.SectionType + ProfileKeySeparator + resolved.SectionName; return; }
            catch { /* try next path */ }
        }

        // Reached when the type or name is empty, or when the compound-key assignment threw.
        try { beam.ProfName = resolved.ProfName; }
        catch (Exception ex)
        {
            throw new InvalidOperationException("ProfName='" + resolved.ProfName + "' failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Validate the applied profile: the section name, profile name or run name
    /// must carry 42.4.
    /// </summary>
    private static bool LooksLikeChs424(StraightBeam beam, out string? whyNot)
    {
        whyNot = null;
        string sectionName = SafeGet(() => beam.ProfSectionName);
        string profName    = SafeGet(() => beam.ProfName);
        string sectionType = SafeGet(() => beam.ProfSectionType);

        // A match on the profile name alone passes, even if the section name reads otherwise.
        if (LooksLike424(sectionName) || LooksLike424(profName))
            return true;

        try
        {
            using ProfileType live = beam.GetProfType();
            if (live is not null)
            {
                string runName = string.Empty;
                try { runName = live.RunName?.Trim() ?? string.Empty; }
                catch { /* read failure: rely on the other checks */ }
                if (LooksLike424(runName)) return true;
            }
        }
        catch { /* read failure: rely on the other checks */ }

        // Only set on failure; a pass leaves it null.
        whyNot = $"section='{sectionType}/{sectionName}' prof='{profName}'";
        return false;
    }

    /// <summary>
    /// Matches "42.4" or "42,4" anywhere in the name, so "Ch42.4x3.2" also passes. Wall thickness
    /// is not checked.
    /// </summary>
    private static bool LooksLike424(string? name) =>
        !string.IsNullOrWhiteSpace(name) &&
        (name.IndexOf("42.4", StringComparison.OrdinalIgnoreCase) >= 0
         || name.IndexOf("42,4", StringComparison.OrdinalIgnoreCase) >= 0);

    private static IReadOnlyList<ResolvedChs> BuildCandidates(SectionDefaults sections)
    {
        var list = new List<ResolvedChs>();
        void Add(string prof, string type, string name)
        {
            // An empty prof is only accepted when the Type+Name pair is present;
            // it is then replaced by the compound key.
            if (string.IsNullOrWhiteSpace(prof) &&
                (string.IsNullOrWhiteSpace(type) || string.IsNullOrWhiteSpace(name))) return;
            // Repeats are dropped by comparing all three strings case-insensitively.
            if (list.Any(c =>
                    c.ProfName.Equals(prof, StringComparison.OrdinalIgnoreCase) &&
                    c.SectionType.Equals(type, StringComparison.OrdinalIgnoreCase) &&
                    c.SectionName.Equals(name, StringComparison.OrdinalIgnoreCase))) return;
            if (string.IsNullOrWhiteSpace(prof) &&
                !string.IsNullOrWhiteSpace(type) &&
                !string.IsNullOrWhiteSpace(name))
                prof = type + ProfileKeySeparator + name;
            list.Add(new ResolvedChs(prof, type, name));
        }

        // 0. Resolved knowledge handles, in preference order.
        Add(sections.HandrailProfileName, sections.HandrailSectionType, sections.HandrailSectionSize);
        // If the settings already resolve to these strings, the earlier entry wins and this one is
        // dropped as a repeat.
        Add("CHS42.4x2.5", "CircularHollow BS EN10210-2 1990", "Ch42.4x2.5");
        Add("CircularHollow BS EN10210-2 1990#@§@#Ch42.4x2.5",
            "CircularHollow BS EN10210-2 1990", "Ch42.4x2.5");
        Add("CHS42.4x3.2", "CircularHollow BS EN10210-2 1990", "Ch42.4x3.2");

        // 1. Raw handles looked up across the profile database series.
        foreach (string raw in new[] { "CHS42.4x2.5", "Ch42.4x2.5", "CHS42.4x3.2" })
        {
            // A lookup failure in one series skips only that series.
            foreach (string series in new[] { "R", "O", "P", "W" })
            {
                try
                {
                    using ProfileName first = ProfilesManager.GetFirstProfileName(raw, series);
                    if (first is null || string.IsNullOrWhiteSpace(first.Name)) continue;

                    string type = string.Empty;
                    // If the section class cannot be read, the type stays empty. BindProfile then
                    // goes straight to ProfName.
                    string name = raw;
                    try
                    {
                        using ProfileType pt = ProfilesManager.GetProfileType(first);
                        if (pt is not null)
                        {
                            pt.GetSectionClass(out string typeOut, out string nameOut);
                            if (!string.IsNullOrWhiteSpace(typeOut)) type = typeOut.Trim();
                            if (!string.IsNullOrWhiteSpace(nameOut)) name = nameOut.Trim();
                        }
                    }
                    catch { /* section-class read is best-effort */ }

                    Add(first.Name.Trim(), type, name);
                }
                catch { /* database-series scan is best-effort */ }
            }
        }

        return list;
    }

    /// <summary>
    /// Seed with the default profile of the first available category series;
    /// falls back to "CHS42.4x2.5".
    /// </summary>
    private static string ResolveSafeSeed()
    {
        // The first series with a default profile wins. The seed need not be a CHS.
        foreach (string series in new[] { "R", "O", "P", "W", "I" })
        {
            try
            {
                using ProfileName def = ProfilesManager.GetProfTypeAsDefault(series);
                if (def is not null && !string.IsNullOrWhiteSpace(def.Name))
                    return def.Name.Trim();
            }
            catch { /* series category may not exist in this construction */ }
        }
        return "CHS42.4x2.5";
    }

    private static string Describe(StraightBeam beam)
    {
        string profName = SafeGet(() => beam.ProfName);
        string type     = SafeGet(() => beam.ProfSectionType);
        string name     = SafeGet(() => beam.ProfSectionName);
        return $"{profName} [{type} / {name}]";
    }

    private static string SafeGet(Func<string?> getter)
    {
        // Null or throwing reads give an empty string, so Describe and the section check never
        // throw on a bad property.
        try { return getter()?.Trim() ?? string.Empty; }
        catch { return string.Empty; }
    }

    /// <summary>
    /// Create the AutoCAD layers before any Advance Steel beam is created.
    /// </summary>
    private static void EnsureAcadLayersExist()
    {
        Autodesk.AutoCAD.ApplicationServices.Document? doc =
            AcApplication.DocumentManager.MdiActiveDocument;
        // With no active document no layers are made, but beam creation still goes ahead.
        if (doc is null) return;

        Autodesk.AutoCAD.DatabaseServices.Database db = doc.Database;
        // The document lock and the transaction are both released before any beam is created.
        using (doc.LockDocument())
        using (var layerTransaction = db.TransactionManager.StartTransaction())
        {
            LayerHelper.EnsureLayers(db, layerTransaction);
            layerTransaction.Commit();
        }
    }

    private static void TrySetLayer(StraightBeam beam, string layerName)
    {
        try { beam.Layer = layerName; } catch { /* best effort before commit */ }
        try { beam.SetLayer(layerName, true); } catch { /* best effort */ }
    }

    private sealed class ResolvedChs
    {
        public ResolvedChs(string profName, string sectionType, string sectionName)
        {
            // Nulls become empty strings, so the Equals calls in BuildCandidates need no null
            // checks.
            ProfName = profName ?? string.Empty;
            SectionType = sectionType ?? string.Empty;
            SectionName = sectionName ?? string.Empty;
        }

        public string ProfName { get; }
        public string SectionType { get; }
        public string SectionName { get; }
        public string Describe() => $"{ProfName} [{SectionType} / {SectionName}]";
    }
}
