/*
 * Creates a 5 mm cap plate and a Ø16 round-bar pin in the Advance Steel model for each handrail
 * cap, each in its own model transaction. The plate comes first, and on a raking cap the matching
 * post beam is cut against it; if the plate fails, that cap gets no pin. The pin section is found
 * by trying round-bar candidates until one binds and reads as RD16, and the first that works is
 * reused for every later cap. Each pin end is either shortened straight or cut against the plate
 * and rail objects, with an angled plane cut as fallback. Failures are collected as messages
 * rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AdvanceSteel.CADAccess;
using Autodesk.AdvanceSteel.CADLink.Database;
using Autodesk.AdvanceSteel.Geometry;
using Autodesk.AdvanceSteel.Modelling;
using Autodesk.AdvanceSteel.Profiles;
using NorbeZa.Calculations;
using NorbeZa.Configuration;
using NorbeZa.Models;

namespace NorbeZa.AdvanceSteel;

public static class HandrailCapPlateCreator
{
    /// <summary>
    /// Joins a section type and section name into one profile name when a candidate has no profile
    /// name of its own.
    /// </summary>
    private const string ProfileKeySeparator = "#@§@#";

    /// <summary>
    /// Returns how many plates and pins were written, the label of the last pin that produced a
    /// non-blank one (empty if none did), and one message per failed plate or pin. A null rails or
    /// railSegments disables rail targeting; a null posts disables post fitting.
    /// </summary>
    public static (int plates, int pins, string ProfName, IReadOnlyList<string> errors) Create(
        IReadOnlyList<HandrailCapDetail> caps,
        SectionDefaults sections,
        IReadOnlyList<CreatedHandrailRef>? rails = null,
        IReadOnlyList<HandrailSegment>? railSegments = null,
        IReadOnlyList<CreatedPostRef>? posts = null)
    {
        ArgumentNullException.ThrowIfNull(caps);
        ArgumentNullException.ThrowIfNull(sections);
        // An empty list returns before the active document is touched, so no layers are created.
        if (caps.Count == 0) return (0, 0, string.Empty, Array.Empty<string>());

        EnsureAcadLayersExist();

        int plateCount = 0;
        int pinCount = 0;
        string profName = string.Empty;
        var errors = new List<string>();
        // Holds the first candidate that gave an accepted pin. The lambdas capture it, so it
        // persists across caps and later caps skip the candidate search.
        ResolvedRound? working = null;

        foreach (HandrailCapDetail cap in caps)
        {
            string side = cap.IsLeft ? "LH" : "RH";

            ObjectId? plateId = null;
            try
            {
                // Plate creation and post fitting share one transaction, so an exception from
                // either counts as a plate failure.
                ModelTransaction.Execute(() =>
                {
                    plateId = CreatePlate(cap, sections);
                    FitRakingPostToPlate(cap, plateId, posts);
                });
                plateCount++;
            }
            catch (Exception exception)
            {
                errors.Add($"{side} cap plate ({cap.PostX:0},{cap.PostY:0}): {exception.Message}");
                // The pin is skipped when the plate fails because its bottom cut targets the
                // plate.
                continue;
            }

            try
            {
                string? label = null;
                ModelTransaction.Execute(() =>
                {
                    ObjectId? railId = RailIdFor(cap, rails, railSegments);

                    // Once a candidate has worked, only that candidate is used; if it fails on a
                    // later cap, no other is tried and the error goes to that cap.
                    if (working is not null)
                    {
                        label = CreatePin(cap, working, railId, plateId);
                        return;
                    }

                    var failures = new List<string>();
                    // Candidates are tried in list order; CreatePin deletes a written beam that
                    // does not read as RD16 before it throws, so a rejected attempt leaves no pin
                    // behind.
                    foreach (ResolvedRound candidate in RoundCandidates())
                    {
                        try
                        {
                            label = CreatePin(cap, candidate, railId, plateId);
                            working = candidate;
                            return;
                        }
                        catch (Exception exception)
                        {
                            failures.Add($"{candidate.Describe()}: {exception.Message}");
                        }
                    }

                    // Only the first four candidate failures go into the message, to keep it
                    // short.
                    throw new InvalidOperationException(
                        "No RD16 round bar bound. " + string.Join(" | ", failures.Take(4)));
                });

                if (!string.IsNullOrWhiteSpace(label)) profName = label!;
                pinCount++;
            }
            catch (Exception exception)
            {
                errors.Add($"{side} Ø16 pin ({cap.PostX:0},{cap.PostY:0}): {exception.Message}");
            }
        }

        return (plateCount, pinCount, profName, errors);
    }

    private static ObjectId CreatePlate(HandrailCapDetail cap, SectionDefaults sections)
    {
        var dir = new Vector3d(cap.DirX, cap.DirY, cap.DirZ);
        var across = new Vector3d(cap.AcrossX, cap.AcrossY, cap.AcrossZ);
        var perp = new Vector3d(cap.PerpX, cap.PerpY, cap.PerpZ);
        // Flips across when (dir × across)·perp < 0, so the plate normal points to perp's side.
        // Example: dir (1,0,0), across (0,1,0), perp (0,0,-1) gives cross (0,0,1) and dot -1, so
        // across becomes (0,-1,0) and the normal becomes (0,0,-1).
        if (dir.CrossProduct(across).DotProduct(perp) < 0) across = -across;

        // A size of 1 mm or less falls back to 50 mm; for example, PlateAlongMm 0 gives a 50 mm
        // length.
        double length = cap.PlateAlongMm > 1 ? cap.PlateAlongMm : 50;
        double width = cap.PlateAcrossMm > 1 ? cap.PlateAcrossMm : 50;
        var corner = new Point3d(cap.PlateX, cap.PlateY, cap.PlateZ);

        var plate = new Plate(new Plane(corner, dir, across), corner, length, width);
        plate.Thickness = 5d;
        // The layer is set before writing and again after the property pass; each attempt is
        // best-effort.
        TrySetLayer(plate, "Stair Handrail base plates");
        plate.WriteToDb();
        plate.Portioning = 0.5;

        AsElementProps.Apply(
            plate,
            roleKey: "Plate",
            material: AsElementProps.PlateGrade(sections.MaterialName),
            coating: "Galvanised",
            layerName: "Stair Handrail base plates",
            prefix: null,
            itemNumber: null);
        TrySetLayer(plate, "Stair Handrail base plates");

        return plate.GetObjectId();
    }

    /// <summary>
    /// Runs only for caps the calculator treats as raking, when posts and a plate exist. Any
    /// exception is swallowed, so a failed fit never fails the plate.
    /// </summary>
    private static void FitRakingPostToPlate(HandrailCapDetail cap, ObjectId plateId, IReadOnlyList<CreatedPostRef>? posts)
    {
        if (!HandrailCapPlateCalculator.IsRaking(cap.DirZ) || posts is null || plateId is null || plateId.IsNull()) return;
        try
        {
            if (DatabaseManager.Open(plateId) is not Plate plate) return;

            foreach (CreatedPostRef post in posts)
            {
                // Only posts on the same side as the cap and with a created beam are considered.
                if (post.IsLeft != cap.IsLeft || post.BeamId.IsNull()) continue;

                double dxc = post.CenterX - cap.PostX, dyc = post.CenterY - cap.PostY;
                // Compares squared plan distance with 2²; for example, offsets (1.2, 1.6) give
                // 1.44 + 2.56 = 4.0, which is accepted because it is not above 4.
                if (dxc * dxc + dyc * dyc > 2.0 * 2.0) continue;

                // The search stops at the first post in range, even when its id does not open as a
                // straight beam.
                if (DatabaseManager.Open(post.BeamId) is not StraightBeam beam) return;
                KneeRailPostCutCreator.TryCutAgainst(beam, plate, cap.CutX, cap.CutY, cap.CutZ);
                return;
            }
        }
        catch { }
    }

    private static ObjectId? RailIdFor(
        HandrailCapDetail cap,
        IReadOnlyList<CreatedHandrailRef>? rails,
        IReadOnlyList<HandrailSegment>? railSegments)
    {
        // A rail id is returned only when the pin top is to be cut against the rail.
        if (rails is null || railSegments is null || !HandrailCapPlateCalculator.CutTopAgainstRail(cap.DirZ))
            return null;

        int railIndex = HandrailCapPlateCalculator.IndexOfRailForPin(cap, railSegments);
        if (railIndex < 0) return null;

        // Returns the first created rail on the calculator's chosen segment that has a beam; null
        // when none matches.
        foreach (CreatedHandrailRef r in rails)
            if (r.SegmentIndex == railIndex && !r.BeamId.IsNull()) return r.BeamId;
        return null;
    }

    /// <summary>
    /// The pin runs from top to bottom, so the begin end is at the rail and the end end is at the
    /// plate. The pin is rejected, and removed, before any cut unless its section reads as RD16.
    /// </summary>
    private static string CreatePin(HandrailCapDetail cap, ResolvedRound resolved, ObjectId? railId, ObjectId? plateId)
    {
        var top = new Point3d(cap.PinTopX, cap.PinTopY, cap.PinTopZ);
        var bottom = new Point3d(cap.PinBottomX, cap.PinBottomY, cap.PinBottomZ);

        var orientation = new Vector3d(cap.AcrossX, cap.AcrossY, cap.AcrossZ);
        // A zero-length across vector falls back to the Y axis as the beam orientation.
        if (orientation.GetLength() < 1e-6) orientation = Vector3d.kYAxis;

        // A candidate with a blank profile name constructs the beam as "RD16" before Bind adjusts
        // it.
        string profile = string.IsNullOrWhiteSpace(resolved.ProfName) ? "RD16" : resolved.ProfName;
        var beam = new StraightBeam(profile, top, bottom, orientation);
        Bind(beam, resolved);
        // Centre reference axis is attempted; failure leaves the constructor's default.
        try { beam.RefAxis = Beam.eRefAxis.kRefCenter; } catch { /* ref-axis placement best-effort */ }

        TrySetLayer(beam, "Stair Handrail");
        beam.WriteToDb();
        TrySetLayer(beam, "Stair Handrail");

        AsElementProps.Apply(
            beam,
            roleKey: "HR_Fitting",
            material: "S355",
            coating: "Galvanised",
            layerName: "Stair Handrail",
            prefix: "hrp",
            itemNumber: null);

        // Checked before any cut, so a rejected pin is removed with no joint to the rail or plate.
        if (!LooksLikeRd16(beam, out string? seen))
        {
            beam.DelFromDb();
            throw new InvalidOperationException($"Not an RD16 section ({seen}).");
        }

        // One flag picks the mode for both ends. When it is false, each end gets a straight
        // shortening only above 0.5 mm. When it is true, the bottom is cut against the plate and
        // then the top against the rail.
        bool cutRail = HandrailCapPlateCalculator.CutTopAgainstRail(cap.DirZ);

        if (!cutRail && cap.PinShortenAtRailMm > 0.5)
        {
            var shorten = new BeamShortening(Beam.eEnd.kEndBegin, cap.PinShortenAtRailMm) { CutStraight = 1 };
            beam.AddFeature(shorten);
        }

        if (cutRail) CutPinBottomAgainstPlate(beam, cap, plateId);
        else if (cap.PinShortenAtPlateMm > 0.5)
        {
            var shorten = new BeamShortening(Beam.eEnd.kEndEnd, cap.PinShortenAtPlateMm) { CutStraight = 1 };
            beam.AddFeature(shorten);
        }

        if (cutRail) CutPinTopAgainstRail(beam, cap, railId);

        // Safe turns a failing readback into an empty string, so building the label cannot throw.
        string actualSize = $"{Safe(() => beam.ProfName)} [{Safe(() => beam.ProfSectionType)} / {Safe(() => beam.ProfSectionName)}]";
        return $"{actualSize}";
    }

    private static void CutPinTopAgainstRail(StraightBeam pin, HandrailCapDetail cap, ObjectId? railId)
    {
        // Cuts at the rail object using the pin top as reference point. If that is not possible,
        // it falls back to an angled cut at the begin end, but only for a shortening of 0.5 mm or
        // more.
        if (railId is not null && !railId.IsNull() &&
            KneeRailPostCutCreator.TryCutAtObject(pin, railId, cap.PinTopX, cap.PinTopY, cap.PinTopZ))
            return;
        if (cap.PinShortenAtRailMm >= 0.5)
            AddPlatePlaneCut(pin, Beam.eEnd.kEndBegin, cap.PinShortenAtRailMm, cap, false);
    }

    private static void CutPinBottomAgainstPlate(StraightBeam pin, HandrailCapDetail cap, ObjectId? plateId)
    {
        // Tries an object cut against the plate, using the post position at plate-top height as
        // reference point. Otherwise it uses a plane cut at the end end, which AddPlatePlaneCut
        // skips below 0.5 mm.
        if (plateId is not null && !plateId.IsNull() &&
            DatabaseManager.Open(plateId) is Plate plate &&
            KneeRailPostCutCreator.TryCutAgainst(pin, plate, cap.PostX, cap.PostY, cap.PlateTopZ))
        {
            return;
        }

        AddPlatePlaneCut(pin, Beam.eEnd.kEndEnd, cap.PinShortenAtPlateMm, cap, false);
    }

    /// <summary>
    /// Adds a non-straight shortening and sets its angles on the feature after it is attached.
    /// beamPointsUp picks the frame: false uses the down axis with across and perp, true uses the
    /// up axis, the Y axis and reversed perp. Both callers here pass false.
    /// </summary>
    private static void AddPlatePlaneCut(StraightBeam beam, Beam.eEnd end, double shortenMm, HandrailCapDetail cap, bool beamPointsUp)
    {
        if (shortenMm < 0.5) return;
        var cut = new BeamShortening(end, shortenMm);
        beam.AddFeature(cut);
        cut.CutStraight = 0;

        double angleOnY, angleOnZ;
        if (!beamPointsUp)
        {
            (angleOnY, angleOnZ) = HandrailCapPlateCalculator.PlateFaceCutAngles(
                0, 0, -1, cap.AcrossX, cap.AcrossY, cap.AcrossZ, cap.PerpX, cap.PerpY, cap.PerpZ);
        }
        else
        {
            (angleOnY, angleOnZ) = HandrailCapPlateCalculator.PlateFaceCutAngles(
                0, 0, 1, 0, 1, 0, -cap.PerpX, -cap.PerpY, -cap.PerpZ);
        }

        cut.AngleOnY = angleOnY;
        cut.AngleOnZ = angleOnZ;
    }

    private static void Bind(StraightBeam beam, ResolvedRound resolved)
    {
        // A section type that is only a UI display label is refused outright, before the beam is
        // touched.
        if (HandrailRoundBar16.IsDisplayNameNotAstorType(resolved.SectionType))
        {
            throw new InvalidOperationException(
                $"'{resolved.SectionType}' is the UI label, not an Astor type. Use 'Round nach DIN'.");
        }

        if (!string.IsNullOrWhiteSpace(resolved.SectionType) && !string.IsNullOrWhiteSpace(resolved.SectionName))
        {
            // A return of 0 ends binding here. Any other value is followed by writing the joined
            // type/name key into ProfName.
            int sectype = beam.ChangeProfile(resolved.SectionType, resolved.SectionName);
            if (sectype == 0) return;
            beam.ProfName = resolved.SectionType + ProfileKeySeparator + resolved.SectionName;
        }
        else if (!string.IsNullOrWhiteSpace(resolved.ProfName))
        {
            // With only a profile name, that name is set; with none of the three, the beam keeps
            // its constructor profile.
            beam.ProfName = resolved.ProfName;
        }
    }

    private static bool LooksLikeRd16(StraightBeam beam, out string? whyNot)
    {
        whyNot = null;
        string name = Safe(() => beam.ProfSectionName);
        string prof = Safe(() => beam.ProfName);
        string type = Safe(() => beam.ProfSectionType);

        // Accepts when the section name or profile name reads as RD16. Otherwise the profile
        // type's run name is checked, and exceptions there count as no match.
        if (HandrailRoundBar16.NameLooksLikeRd16(name) || HandrailRoundBar16.NameLooksLikeRd16(prof)) return true;

        try
        {
            using var pt = beam.GetProfType();
            if (pt is not null)
            {
                string run = string.Empty;
                try { run = pt.RunName?.Trim() ?? string.Empty; } catch { }
                if (HandrailRoundBar16.NameLooksLikeRd16(run)) return true;
            }
        }
        catch { }

        // The rejection reason lists type/name and profile so the error message shows what the
        // beam actually bound to.
        whyNot = $"section='{type}/{name}' prof='{prof}'";
        return false;
    }


    /// <summary>
    /// An immutable profile/type/name triple; Describe formats it for failure messages.
    /// </summary>
    private sealed class ResolvedRound
    {
        public ResolvedRound(string profName, string sectionType, string sectionName)
        {
            ProfName = profName;
            SectionType = sectionType;
            SectionName = sectionName;
        }

        public string ProfName { get; }
        public string SectionType { get; }
        public string SectionName { get; }

        public string Describe() => $"{ProfName} [{SectionType} / {SectionName}]";
    }


    /// <summary>
    /// Lists the library's bind candidates first, then up to 20 lookups (four expressions × five
    /// separators) by first matching profile name. An unreadable profile type leaves the class
    /// empty and the name as the expression, and a failing lookup is skipped.
    /// </summary>
    private static IReadOnlyList<ResolvedRound> RoundCandidates()
    {
        var list = new List<ResolvedRound>();

        foreach ((string profName, string sectionType, string sectionName) in HandrailRoundBar16.BindCandidates())
            Add(profName, sectionType, sectionName);

        foreach (string expr in new[] { "RD16", "ROND 16", "RB 16", "16" })
        {
            foreach (string sep in new[] { "D", "R", "O", "P", "W" })
            {
                try
                {
                    using var name = ProfilesManager.GetFirstProfileName(expr, sep);
                    if (name is null || string.IsNullOrWhiteSpace(name.Name)) continue;

                    string sectionClass = string.Empty;
                    string sectionProf = expr;
                    try
                    {
                        using var type = ProfilesManager.GetProfileType(name);
                        if (type is not null)
                        {
                            type.GetSectionClass(out string Class, out string Name);
                            if (!string.IsNullOrWhiteSpace(Class)) sectionClass = Class.Trim();
                            if (!string.IsNullOrWhiteSpace(Name)) sectionProf = Name.Trim();
                        }
                    }
                    catch { }

                    if (HandrailRoundBar16.IsDisplayNameNotAstorType(sectionClass)) continue;
                    Add(name.Name.Trim(), sectionClass, sectionProf);
                }
                catch { }
            }
        }

        return list;

        void Add(string prof, string type, string name)
        {
            // Display-label types are dropped. A repeat type/name pair, compared
            // case-insensitively, keeps the earlier entry. A blank profile name becomes the joined
            // key.
            if (HandrailRoundBar16.IsDisplayNameNotAstorType(type)) return;
            if (list.Any(c => c.SectionType.Equals(type, StringComparison.OrdinalIgnoreCase) &&
                              c.SectionName.Equals(name, StringComparison.OrdinalIgnoreCase))) return;
            if (string.IsNullOrWhiteSpace(prof)) prof = type + ProfileKeySeparator + name;
            list.Add(new ResolvedRound(prof, type, name));
        }
    }

    private static void EnsureAcadLayersExist()
    {
        var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        // With no active document, layers are not created and later layer assignments may fail
        // silently.
        if (doc is null) return;
        var db = doc.Database;
        // The document lock and transaction are disposed after the commit when the method exits.
        using var _ = doc.LockDocument();
        using var tr = db.TransactionManager.StartTransaction();
        LayerHelper.EnsureLayers(db, tr);
        tr.Commit();
    }

    private static void TrySetLayer(Plate plate, string layerName)
    {
        // Both ways of setting the layer are attempted independently, and errors from either are
        // ignored.
        try { plate.Layer = layerName; } catch { }
        try { plate.SetLayer(layerName, true); } catch { }
    }

    private static void TrySetLayer(StraightBeam beam, string layerName)
    {
        try { beam.Layer = layerName; } catch { }
        try { beam.SetLayer(layerName, true); } catch { }
    }

    private static string Safe(Func<string> getter)
    {
        // Returns the trimmed value, or empty on null or exception.
        try { return getter()?.Trim() ?? string.Empty; } catch { return string.Empty; }
    }
}
