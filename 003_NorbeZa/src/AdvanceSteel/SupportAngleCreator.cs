/*
 * Builds Advance Steel straight beams for support-angle plans and keeps only those that carry a
 * real 50x50x5 angle section. CreateAngles first makes sure the AutoCAD layers exist. It then
 * builds an ordered list of profile candidates from profile-database lookups, built-in keys and
 * the configured section. Each plan runs in its own model transaction, where CreateOne seeds a
 * beam, binds a candidate, checks it, positions it, writes it, rechecks it and deletes it if the
 * section was lost. The first candidate that succeeds is cached across plans, and any plan that
 * fails is recorded as an error string instead of stopping the run.
 */
#nullable disable

using Autodesk.AdvanceSteel.CADAccess;
using Autodesk.AdvanceSteel.CADLink.Database;
using Autodesk.AdvanceSteel.DatabaseServices;
using Autodesk.AdvanceSteel.DotNetRoots.Units;
using Autodesk.AdvanceSteel.Geometry;
using Autodesk.AdvanceSteel.Modelling;
using Autodesk.AdvanceSteel.Profiles;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using AsObjectId = Autodesk.AdvanceSteel.CADLink.Database.ObjectId;
using NorbeZa.Calculations;
using NorbeZa.Configuration;
using NorbeZa.Models;
using AsProfileType = Autodesk.AdvanceSteel.Profiles.ProfileType;

namespace NorbeZa.AdvanceSteel;

/// <summary>
/// Creates the generated 50x50x5 support angles as Advance Steel straight beams.
///
/// <para>Each beam is seeded with a generic default profile, switched to the resolved angle
/// section and checked to carry a real 50x50x5 section both before and after it is written to
/// the database. There is no fallback that keeps a beam without a valid section: an item that
/// fails the check throws and the failure is reported for that tread.</para>
/// </summary>
public static class SupportAngleCreator
{
    /// <summary>
    /// Joins a section type and a section name into one profile key that can be assigned to
    /// ProfName, e.g. "Advance UKA Equal" + separator + "UKEA50x50x5"; BindResolvedProfile,
    /// BuildProfileCandidates and Add all use it.
    /// </summary>
    private const string ProfileKeySeparator = "#@§@#";

    /// <summary>
    /// Passed by every ApplyPositioning call, so each beam is set to an unmirrored cross-section
    /// both before and after the write.
    /// </summary>
    private const bool LockedMirrored = false;

    /// <summary>
    /// Count counts plans whose transaction finished, while Created holds only the non-null beam
    /// IDs. ProfileLabel starts as the first candidate's description and is replaced by each later
    /// successful beam's read-back description.
    /// </summary>
    public static (int Count, string ProfileLabel, IReadOnlyList<string> Errors, string LogPath, IReadOnlyList<CreatedSupportAngleRef> Created) CreateAngles(
        IReadOnlyList<SupportAnglePlan> plans,
        SectionDefaults sections)
    {
        ArgumentNullException.ThrowIfNull(plans);
        ArgumentNullException.ThrowIfNull(sections);
        // Returning here means an empty plan list needs no open document and creates no layers.
        if (plans.Count == 0)
        {
            return (0, string.Empty, Array.Empty<string>(), string.Empty, Array.Empty<CreatedSupportAngleRef>());
        }

        EnsureAcadLayersExist();

        // Candidates are built once per call; the log string is returned and is also quoted if
        // every plan fails.
        var (candidates, logPath) = BuildProfileCandidates(sections);
        // Captured by every transaction delegate below. Once a candidate succeeds for one plan,
        // later plans use it directly with no fallback, so a later failure with it is recorded as
        // that plan's error and the cache is left unchanged.
        ResolvedAngleProfile? working = null;
        var count = 0;
        var errors = new List<string>();
        var created = new List<CreatedSupportAngleRef>();
        var label = candidates.Count > 0 ? candidates[0].Describe() : string.Empty;

        foreach (var plan in plans)
        {
            try
            {
                string? lbl = null;
                AsObjectId? newId = null;
                // One transaction per plan; an exception from the delegate reaches the catch
                // below, so the loop continues with the next plan.
                ModelTransaction.Execute(delegate
                {
                    if (working is not null)
                    {
                        var result = CreateOne(plan, sections, working);
                        lbl = result.Label;
                        newId = result.BeamId;
                        return;
                    }

                    // Candidates are tried in list order, and the first to pass CreateOne becomes
                    // the cached working profile.
                    var fails = new List<string>();
                    foreach (var cand in candidates)
                    {
                        try
                        {
                            var result = CreateOne(plan, sections, cand);
                            lbl = result.Label;
                            newId = result.BeamId;
                            working = cand;
                            return;
                        }
                        catch (Exception ex)
                        {
                            fails.Add(cand.Describe() + ": " + ex.Message);
                        }
                    }

                    // Only the first eight failure reasons are joined, which keeps the message
                    // bounded when many candidates fail.
                    throw new InvalidOperationException(
                        "No candidate produced a REAL angle section (visible L). " +
                        string.Join(" | ", fails.Take(8)));
                });

                if (!string.IsNullOrWhiteSpace(lbl))
                {
                    label = lbl!;
                }

                count++;
                // Count was already incremented, so a plan that returns no usable ID still counts
                // as created but gets no CreatedSupportAngleRef.
                if (newId is AsObjectId id && !id.IsNull())
                {
                    created.Add(new CreatedSupportAngleRef(id, plan));
                }
            }
            catch (Exception ex)
            {
                // Produces messages such as "tread 3 LH: Post-commit L section lost (...)".
                var side = plan.IsLeft ? "LH" : "RH";
                errors.Add($"tread {plan.TreadIndex} {side}: {ex.Message}");
            }
        }

        // Throws only when no plan succeeded. For example, with 4 plans and 1 failure, the method
        // returns count 3 and one error.
        if (count == 0)
        {
            var firstError = errors.Count > 0 ? errors[0] : "unknown beam error";
            throw new InvalidOperationException(
                "Advance Steel RSA creation failed (refusing empty-section stubs). " +
                $"Resolve log: {logPath}. First error: {firstError}");
        }

        return (count, label, errors, logPath, created);
    }

    public static (int Count, string ProfileLabel, IReadOnlyList<string> Errors, string LogPath, IReadOnlyList<CreatedSupportAngleRef> Created) CreateAngles(
        IReadOnlyList<SupportAngleSpec> angles,
        SectionDefaults sections)
    {
        ArgumentNullException.ThrowIfNull(angles);
        // Converts each legacy spec and delegates; the null check on sections happens in the main
        // overload.
        return CreateAngles(angles.Select(LegacySpecToPlan).ToList(), sections);
    }

    private static SupportAnglePlan LegacySpecToPlan(SupportAngleSpec a)
    {
        // Legacy specs are axis-aligned: they run along +X at a fixed Y and Z and face down -Z,
        // pointing inward along +Y for left angles and -Y for right ones.
        var dir = a.IsLeft ? 1.0 : -1.0;
        return new SupportAnglePlan
        {
            TreadIndex = a.TreadIndex,
            IsLeft = a.IsLeft,
            StartX = a.StartX,
            StartY = a.Y,
            StartZ = a.Z,
            EndX = a.EndX,
            EndY = a.Y,
            EndZ = a.Z,
            LengthDirX = 1.0,
            LengthDirY = 0.0,
            LengthDirZ = 0.0,
            InwardX = 0.0,
            InwardY = dir,
            InwardZ = 0.0,
            DownwardX = 0.0,
            DownwardY = 0.0,
            DownwardZ = -1.0,
            LengthMm = a.LengthMm,
            DeckLengthMm = a.DeckLengthMm,
            DeckCentreX = a.DeckCentreX,
            DeckCentreY = a.Y,
        };
    }

    // ---------------------------------------------------------------- one beam

    private static (string Label, AsObjectId? BeamId) CreateOne(
        SupportAnglePlan plan,
        SectionDefaults sections,
        ResolvedAngleProfile resolved)
    {
        // The calculator decides whether start and end are swapped and which direction is passed
        // to the beam constructor.
        var (flip, dirX, dirY, dirZ) = SupportAngleCalculator.ResolveAsOrientation(plan);

        var logicalStart = new Point3d(plan.StartX, plan.StartY, plan.StartZ);
        var logicalEnd = new Point3d(plan.EndX, plan.EndY, plan.EndZ);
        if (flip) (logicalStart, logicalEnd) = (logicalEnd, logicalStart);

        var axisDir = new Vector3d(dirX, dirY, dirZ);
        // A direction shorter than 1e-9 cannot be normalised, so it falls back to straight down
        // (-Z).
        if (axisDir.GetLength() < 1e-9)
        {
            axisDir = -Vector3d.kZAxis;
        }
        else
        {
            axisDir = axisDir.Normalize();
        }

        // 1. Seed beam from a generic default profile.
        var beam = new StraightBeam(ResolveSafeSeedProfile(), logicalStart, logicalEnd, axisDir);

        // 2. Bind the real angle section before the beam is written to the database.
        BindResolvedProfile(beam, resolved);
        // A beam that fails this check throws before WriteToDb, so it never reaches the database.
        if (!HasRealAngleSection(beam, out var firstReason))
        {
            throw new InvalidOperationException(
                $"No visible L section after bind '{resolved.Describe()}' ({firstReason}).");
        }

        // 3. Reference axis lower left, no offsets, not mirrored.
        ApplyPositioning(beam);

        // 4. Layer, then write to the database.
        TrySetLayer(beam, "Stair RSA");
        beam.WriteToDb();

        // 5. Layer and positioning again after the write.
        TrySetLayer(beam, "Stair RSA");
        ApplyPositioning(beam);

        // Element properties are set after the second positioning pass and before the final check,
        // so that check sees the member as it will stay.
        AsElementProps.Apply(beam, "Angle", AsElementProps.StructuralGrade(sections.MaterialName), null, "Stair RSA");

        // 6. The written member must still carry a real 50x50x5 L section with sane extents.
        if (!HasRealAngleSection(beam, out var reason))
        {
            // Any error from the delete is swallowed so the thrown message still reports the lost
            // section.
            try { beam.DelFromDb(); } catch { }
            throw new InvalidOperationException($"Post-commit L section lost ({reason}).");
        }

        // The first part is read back from the beam, while "orient=Downward; RefAxis=kLowerLeft"
        // is fixed text.
        return (DescribeResolvedProfile(beam, sections) +
                $"; orient=Downward; RefAxis=kLowerLeft",
                beam.GetObjectId());
    }

    private static void ApplyPositioning(StraightBeam beam)
    {
        // Each setter has its own try, so one failure does not skip the others. Mirroring tries
        // the one-argument overload first, then the two-argument overload with false.
        try { beam.RefAxis = Beam.eRefAxis.kLowerLeft; } catch { }
        try { beam.Offsets = new Vector2d(0, 0); } catch { }

        try { beam.SetCrossSectionMirrored(LockedMirrored); } catch
        {
            try { beam.SetCrossSectionMirrored(LockedMirrored, false); } catch { }
        }
    }

    /// <summary>Puts the resolved angle section on the beam: by section class where one is known, otherwise by profile name.</summary>
    private static void BindResolvedProfile(StraightBeam beam, ResolvedAngleProfile resolved)
    {
        // The section-class path runs only when both type and name are non-blank and the type is
        // not a broken UK Advance Angle. A ChangeProfile result of 0 counts as success; any other
        // result tries ProfName set to the type+separator+name key, and if that throws it falls
        // through to the plain profile name.
        if (!string.IsNullOrWhiteSpace(resolved.SectionType) &&
            !string.IsNullOrWhiteSpace(resolved.SectionName) &&
            !IsBrokenUkAdvanceAngle(resolved.SectionType))
        {
            int hr = int.MinValue;
            try { hr = beam.ChangeProfile(resolved.SectionType, resolved.SectionName); }
            catch (Exception ex)
            {
                throw new InvalidOperationException(
                    $"ChangeProfile('{resolved.SectionType}' / '{resolved.SectionName}') threw: {ex.Message}");
            }

            if (hr == 0) return;
            var key = resolved.SectionType + ProfileKeySeparator + resolved.SectionName;
            try { beam.ProfName = key; return; }
            catch
            {
                // fall through to the plain profile name
            }
        }

        // Errors are rethrown with the name so they appear in the caller's list of candidate
        // failures.
        try
        {
            beam.ProfName = resolved.ProfName;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException(
                $"ProfName='{resolved.ProfName}' failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Checks run in order: broken UK Advance Angle, a non-null profile type, a 50x50x5 name, then
    /// extents. whyNot holds the first reason that failed. Reads go through SafeGet, so a getter
    /// that throws counts as empty.
    /// </summary>
    private static bool HasRealAngleSection(StraightBeam beam, out string whyNot)
    {
        whyNot = null;
        var st = SafeGet(() => beam.ProfSectionType);
        var sn = SafeGet(() => beam.ProfSectionName);
        var prof = SafeGet(() => beam.ProfName);

        if (IsBrokenUkAdvanceAngle(st) || IsBrokenUkAdvanceAngle(prof))
        {
            whyNot = $"broken UK Advance Angle (type='{st}', prof='{prof}')";
            return false;
        }

        AsProfileType? pt = null;
        try { pt = beam.GetProfType(); } catch { }
        if (pt is null)
        {
            whyNot = $"GetProfType() null (section='{st}/{sn}', prof='{prof}')";
            return false;
        }

        using (pt)
        {
            var run = string.Empty;
            var internalName = string.Empty;
            try { run = pt.RunName?.Trim() ?? string.Empty; } catch { }
            try { internalName = pt.InternalName?.Trim() ?? string.Empty; } catch { }

            // Any one of the four names containing "50x50x5" (case-insensitive) is enough.
            if (!(LooksLike50505(sn) || LooksLike50505(run) || LooksLike50505(internalName) || LooksLike50505(prof)))
            {
                whyNot = $"not 50x50x5 (section='{sn}', run='{run}', internal='{internalName}')";
                return false;
            }

            try
            {
                pt.GetGeomExtents(out Point3d min, out Point3d max);
                var dx = Math.Abs(max.x - min.x);
                var dy = Math.Abs(max.y - min.y);
                var dz = Math.Abs(max.z - min.z);
                // Two of the three extents must look like about 50 mm legs. For example, dx=50,
                // dy=50, dz=0 gives max 50 and median 50, which passes. dx=100, dy=50, dz=5 gives
                // max 100, which fails.
                var maxDim = Math.Max(dx, Math.Max(dy, dz));
                var median = Median3(dx, dy, dz);
                if (maxDim < 35 || maxDim > 80 || median < 35 || median > 80)
                {
                    whyNot = $"profile extents not ~50x50 (dx={dx:0.#}, dy={dy:0.#}, dz={dz:0.#}); " +
                             $"section='{st}/{sn}' prof='{prof}'";
                    return false;
                }
            }
            catch (Exception ex)
            {
                // If the extents cannot be read, the check still passes as long as ProfSectionName
                // is non-blank.
                if (string.IsNullOrWhiteSpace(sn))
                {
                    whyNot = "no extents (" + ex.Message + ") and empty ProfSectionName";
                    return false;
                }
            }
        }

        return true;
    }

    /// <summary>
    /// Three compare-and-swaps sort the values so b ends in the middle. For example, (50, 0, 50)
    /// becomes (0, 50, 50) after the first swap, and 50 is returned.
    /// </summary>
    private static double Median3(double a, double b, double c)
    {
        if (a > b) (a, b) = (b, a);
        if (b > c) (b, c) = (c, b);
        if (a > b) (a, b) = (b, a);
        return b;
    }

    /// <summary>
    /// Database hits come first, then built-in keys, then configuration. Add removes duplicates and
    /// broken entries, and only the first 20 log entries are kept.
    /// </summary>
    private static (IReadOnlyList<ResolvedAngleProfile> Candidates, string LogPath) BuildProfileCandidates(SectionDefaults sections)
    {
        var list = new List<ResolvedAngleProfile>();
        var logParts = new List<string>();

        foreach (var key in EnumerateLookupKeys(sections))
        {
            var (size, type) = key;
            try
            {
                // Each (size, type) pair from EnumerateLookupKeys is looked up; a miss is logged
                // and skipped.
                using var name = ProfilesManager.GetFirstProfileName(size, type);
                if (name is null || string.IsNullOrWhiteSpace(name.Name))
                {
                    logParts.Add($"GetFirst('{size}','{type}')=miss");
                    continue;
                }

                // If the section class cannot be read, sectionType stays empty and sectionName
                // stays the lookup size, so BindResolvedProfile uses only the profile name for
                // this candidate.
                var profName = name.Name.Trim();
                var sectionType = string.Empty;
                var sectionName = size.Trim();
                var run = string.Empty;
                try
                {
                    using var pt = ProfilesManager.GetProfileType(name);
                    if (pt is not null)
                    {
                        try { run = pt.RunName?.Trim() ?? string.Empty; } catch { }
                        try
                        {
                            pt.GetSectionClass(out var classType, out var className);
                            if (!string.IsNullOrWhiteSpace(classType)) sectionType = classType.Trim();
                            if (!string.IsNullOrWhiteSpace(className)) sectionName = className.Trim();
                        }
                        catch { }
                    }
                }
                catch { }

                logParts.Add($"GetFirst('{size}','{type}')=hit '{profName}' run='{run}' gui='{sectionType}/{sectionName}'");

                // One hit can give up to three candidates: the profile name, the run name, and the
                // type+separator+name key.
                Add(profName, sectionType, sectionName, "DB", list, logParts);
                if (!string.IsNullOrWhiteSpace(run))
                {
                    Add(run, sectionType, sectionName, "DBrun", list, logParts);
                }
                if (!string.IsNullOrWhiteSpace(sectionType) && !string.IsNullOrWhiteSpace(sectionName))
                {
                    Add(sectionType + ProfileKeySeparator + sectionName, sectionType, sectionName, "DBkey", list, logParts);
                }
            }
            catch (Exception ex)
            {
                logParts.Add($"GetFirst('{size}','{type}')=err {ex.Message}");
            }
        }

        // Built-in candidate keys
        Add("RSA50x50x5", "Angle_eq BS EN10210-2 1990", "RSEA 50x50x5", "DartRSA", list, logParts);
        Add("Angle_eq BS EN10210-2 1990" + ProfileKeySeparator + "RSEA 50x50x5",
            "Angle_eq BS EN10210-2 1990", "RSEA 50x50x5", "DartRSAkey", list, logParts);

        Add("Advance UKA Equal" + ProfileKeySeparator + "UKEA50x50x5",
            "Advance UKA Equal", "UKEA50x50x5", "DartUKA", list, logParts);
        Add("UKA50x50x5", "Advance UKA Equal", "UKEA50x50x5", "DartUKArun", list, logParts);

        // Configured values are trimmed, and nulls become empty; Add skips the entry if it has no
        // usable name.
        Add(sections.SupportAngleProfileName?.Trim() ?? string.Empty,
            sections.SupportAngleSectionType?.Trim() ?? string.Empty,
            sections.SupportAngleSectionName?.Trim() ?? string.Empty,
            "cfg", list, logParts);

        if (list.Count == 0)
        {
            Add("RSA50x50x5", "Angle_eq BS EN10210-2 1990", "RSEA 50x50x5", "fallback", list, logParts);
        }

        var log = string.Join("; ", logParts.Take(20));
        return (list, log);
    }

    /// <summary>
    /// Sizes come from the configured profile name and section name, then four fixed names, with
    /// ordinal de-duplication and blanks skipped. Each size is paired with types W, L and A, so
    /// there are at most 6 × 3 = 18 lookups.
    /// </summary>
    private static IEnumerable<(string Size, string Type)> EnumerateLookupKeys(SectionDefaults sections)
    {
        var sizes = new List<string>();
        AddSize(sections.SupportAngleProfileName);
        AddSize(sections.SupportAngleSectionName);
        AddSize("RSA50x50x5");
        AddSize("RSEA 50x50x5");
        AddSize("UKEA50x50x5");
        AddSize("UKA50x50x5");

        foreach (var size in sizes)
        {
            yield return (size, "W");
            yield return (size, "L");
            yield return (size, "A");
        }

        void AddSize(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return;
            if (!sizes.Any(x => x.Equals(s, StringComparison.Ordinal)))
            {
                sizes.Add(s);
            }
        }
    }

    /// <summary>
    /// Seed profile for <c>new StraightBeam(profile, ...)</c>: the first default profile of the
    /// types W, L, A and I that is not a UK Advance Angle, or <c>RSA50x50x5</c> if none resolves.
    /// </summary>
    private static string ResolveSafeSeedProfile()
    {
        // The seed only has to let the beam be constructed; BindResolvedProfile replaces it before
        // any check. A type whose lookup throws is simply skipped.
        foreach (var t in new[] { "W", "L", "A", "I" })
        {
            try
            {
                using var name = ProfilesManager.GetProfTypeAsDefault(t);
                if (name is not null && !string.IsNullOrWhiteSpace(name.Name))
                {
                    var n = name.Name.Trim();
                    if (!IsBrokenUkAdvanceAngle(n)) return n;
                }
            }
            catch { }
        }

        return "RSA50x50x5";
    }

    /// <summary>
    /// Case-insensitive: "UK Advance Angle" marks a value as broken unless "Advance UKA Equal" also
    /// appears. Blank values are never broken.
    /// </summary>
    private static bool IsBrokenUkAdvanceAngle(string value)
    {
        return !string.IsNullOrWhiteSpace(value) &&
               value.Contains("UK Advance Angle", StringComparison.OrdinalIgnoreCase) &&
               !value.Contains("Advance UKA Equal", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A plain substring match, so "RSEA 50x50x5" and "UKEA50x50x5" both pass, while a spaced form
    /// such as "50 x 50 x 5" does not.
    /// </summary>
    private static bool LooksLike50505(string name)
    {
        return !string.IsNullOrWhiteSpace(name) &&
               name.IndexOf("50x50x5", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Values are read back from the beam; unreadable names show as empty, and an unreadable mirror
    /// flag shows as "?".
    /// </summary>
    private static string DescribeResolvedProfile(StraightBeam beam, SectionDefaults sections)
    {
        var prof = SafeGet(() => beam.ProfName);
        var st = SafeGet(() => beam.ProfSectionType);
        var sn = SafeGet(() => beam.ProfSectionName);
        var refAxis = string.Empty;
        var mirrored = "?";
        try { refAxis = beam.RefAxis.ToString(); } catch { }
        try { mirrored = beam.IsCrossSectionMirrored.ToString(); } catch { }

        return $"{prof} [{st} / {sn}]; RefAxis={refAxis}; Mirrored={mirrored}";
    }

    /// <summary>
    /// Trims the result and turns both null and exceptions into an empty string, so callers can
    /// compare and format without further checks.
    /// </summary>
    private static string SafeGet(Func<string> getter)
    {
        try { return getter()?.Trim() ?? string.Empty; }
        catch { return string.Empty; }
    }

    private static void EnsureAcadLayersExist()
    {
        // With no active document the step is skipped. Otherwise the document is locked and the
        // layer helper runs in a committed transaction.
        var doc = Application.DocumentManager.MdiActiveDocument;
        if (doc is null) return;
        var db = doc.Database;
        using (doc.LockDocument())
        using (var tr = db.TransactionManager.StartTransaction())
        {
            LayerHelper.EnsureLayers(db, tr);
            tr.Commit();
        }
    }

    private static void TrySetLayer(StraightBeam beam, string layerName)
    {
        // Both ways of assigning the layer are attempted, and each failure is ignored
        // independently.
        try { beam.Layer = layerName; } catch { }
        try { beam.SetLayer(layerName, true); } catch { }
    }

    private static void Add(
        string profName,
        string sectionType,
        string sectionName,
        string source,
        List<ResolvedAngleProfile> list,
        List<string> logParts)
    {
        // An entry needs either a profile name or both a section type and a section name.
        if (string.IsNullOrWhiteSpace(profName) &&
            (string.IsNullOrWhiteSpace(sectionType) || string.IsNullOrWhiteSpace(sectionName)))
        {
            return;
        }

        if (IsBrokenUkAdvanceAngle(profName) || IsBrokenUkAdvanceAngle(sectionType))
        {
            return;
        }

        // Duplicates are matched case-insensitively on type, name and profile name together.
        var key = $"{sectionType}|{sectionName}|{profName}";
        if (list.Any(c => string.Equals(
                $"{c.SectionType}|{c.SectionName}|{c.ProfName}", key, StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }

        // A candidate without a profile name gets the type+separator+name key, so
        // BindResolvedProfile still has a ProfName to fall back on.
        if (string.IsNullOrWhiteSpace(profName) && !string.IsNullOrWhiteSpace(sectionType) && !string.IsNullOrWhiteSpace(sectionName))
        {
            profName = sectionType + ProfileKeySeparator + sectionName;
        }

        list.Add(new ResolvedAngleProfile(profName, sectionType, sectionName));
        logParts.Add($"{source}->{sectionType}/{sectionName}/{profName}");
    }

    /// <summary>
    /// An immutable profile triple in which null inputs become empty strings, so the emptiness
    /// checks elsewhere never see null.
    /// </summary>
    private sealed class ResolvedAngleProfile
    {
        public ResolvedAngleProfile(string profName, string sectionType, string sectionName)
        {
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
