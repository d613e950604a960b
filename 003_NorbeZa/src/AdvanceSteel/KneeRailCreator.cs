/*
 * Creates knee rails as Advance Steel straight beams, one per piece, and gives each a CHS 33.7
 * section. All three Create overloads end in the overload that takes posts. That overload builds a
 * list of section candidates once per call. Each piece is created inside its own model
 * transaction. Until some candidate yields a beam whose section reads as 33.7, the candidates are
 * tried in order. The first one that passes is cached and used for every later piece. After the
 * section check, each rail end flagged for a post is either joined to the nearest post through
 * KneeRailPostCutCreator or shortened to the post face, and errors are collected per piece.
 */
using System;
using System.Collections.Generic;
using NorbeZa.Calculations;
using NorbeZa.Configuration;
using NorbeZa.Models;
using Autodesk.AdvanceSteel.Geometry;
using Autodesk.AdvanceSteel.Modelling;
using Autodesk.AdvanceSteel.Profiles;
using System.Linq;

namespace NorbeZa.AdvanceSteel
{
    public static class KneeRailCreator
    {
        private const string ProfileKeySeparator = "#@§@#";

        /// <summary>
        /// Segments shorter than 1 mm are dropped before wrapping, and each piece gets a 50 mm post
        /// size. No posts are passed, so no end can be joined, and the two cut counts are
        /// discarded.
        /// </summary>
        public static (int created, string profileDescription, IReadOnlyList<string> errors) Create(
            IReadOnlyList<HandrailSegment> segments,
            SectionDefaults sections)
        {
            // A null sections argument is caught one level down, by the overload that takes posts.
            ArgumentNullException.ThrowIfNull(segments);

            // Wrap raw segments as knee-rail pieces against 50 mm posts.
            var (c, d, e, _, _) = Create(
                segments!
                    .Where(static s => s.LengthMm >= 1d)
                    .Select(s => new KneeRailPiece { Segment = s, ShsSizeMm = 50d })
                    .ToList(),
                sections,
                posts: Array.Empty<CreatedPostRef>());
            return (c, d, e);
        }

        /// <summary>
        /// Passes an empty post list, so flagged ends can only be shortened and never joined. The
        /// cut counts are dropped from the result.
        /// </summary>
        public static (int created, string profileDescription, IReadOnlyList<string> errors) Create(
            IReadOnlyList<KneeRailPiece> pieces,
            SectionDefaults sections)
        {
            var (created, description, errors, _, _) = Create(pieces, sections, posts: Array.Empty<CreatedPostRef>());
            return (created, description, errors);
        }

        /// <summary>
        /// Creates CHS 33.7 knee rails for the given pieces. The first section candidate that
        /// binds a real CHS 33.7 profile is reused for the remaining pieces. Rail ends flagged
        /// for a post are joined to the nearest post, or shortened to the post face when no
        /// joint can be made. Returns the counts of joined and shortened ends as well.
        /// </summary>
        public static (int created, string profileDescription, IReadOnlyList<string> errors, int railCutsNative, int railCutsFallback) Create(
            IReadOnlyList<KneeRailPiece> pieces,
            SectionDefaults sections,
            IReadOnlyList<CreatedPostRef> posts)
        {
            ArgumentNullException.ThrowIfNull(pieces);
            ArgumentNullException.ThrowIfNull(sections);
            ArgumentNullException.ThrowIfNull(posts);

            // An empty list returns zeros with no layer work and no exception, unlike the case
            // where every piece fails, which throws.
            if (pieces.Count == 0)
            {
                return (0, string.Empty, Array.Empty<string>(), 0, 0);
            }

            // Runs once per call, before any beam is made.
            EnsureAcadLayersExist();
            // The order of the list is the probing order: the configured section first, then the
            // hardcoded names, then profiles found in the installed catalogue.
            var candidates = BuildCandidates(sections);

            // Captured and assigned inside the transaction lambda. Once set, later pieces skip
            // probing and use only this candidate.
            ResolvedChs? working = null;
            int created = 0, cutsNative = 0, cutsFallback = 0;
            var errors = new List<string>();
            // This is only a provisional label. After each successful piece it is replaced by the
            // description read back from the real beam, so the last successful piece decides the
            // returned text.
            string profileDescription = candidates.Count > 0
                ? candidates[0].Describe()
                : string.Empty;

            foreach (KneeRailPiece piece in pieces)
            {
                HandrailSegment segment = piece.Segment;
                // Pieces that are too short are skipped silently: they are neither counted nor
                // reported. Only the segments overload filters these out beforehand, so this check
                // still matters for callers that pass pieces directly.
                if (segment.LengthMm < 1d)
                {
                    continue;
                }

                // Any exception that leaves Execute is recorded as an error for this piece, and
                // the loop moves on to the next piece.
                try
                {
                    string? label = null;
                    int native = 0, fallback = 0;
                    ModelTransaction.Execute(() =>
                    {
                        // Once a candidate is cached, a failure is not retried with the other
                        // candidates. It becomes an error for this piece.
                        if (working != null)
                        {
                            (label, native, fallback) = CreateOne(piece, working, posts);
                            return;
                        }

                        // Collects the failures of this piece only. They appear in the thrown
                        // message when every candidate fails.
                        var probeErrors = new List<string>();
                        foreach (var candidate in candidates)
                        {
                            try
                            {
                                (label, native, fallback) = CreateOne(piece, candidate, posts);
                                // Cached only after CreateOne returns, which means the 33.7 check
                                // has passed and the post cuts are done.
                                working = candidate;
                                return;
                            }
                            catch (Exception ex)
                            {
                                probeErrors.Add($"{candidate.Describe()}: {ex.Message}");
                            }
                        }

                        // At most the first six probe messages are joined with " | ", which keeps
                        // the error text bounded.
                        throw new InvalidOperationException(
                            "No CHS 33.7 candidate produced a real knee-rail section. " +
                            string.Join(" | ", probeErrors.Take(6)));
                    });

                    if (!string.IsNullOrWhiteSpace(label))
                    {
                        profileDescription = label;
                    }

                    // Incremented only when the transaction completed without an exception. The
                    // cut counts are added for the same pieces only.
                    created++;
                    cutsNative += native;
                    cutsFallback += fallback;
                }
                catch (Exception ex)
                {
                    // The error reads like "<Kind> LH: <message>", using the segment's IsLeft
                    // flag.
                    string side = segment.IsLeft ? "LH" : "RH";
                    errors.Add($"{segment.Kind} {side}: {ex.Message}");
                }
            }

            // Reached only when the list was not empty. If every piece was skipped for being too
            // short, the error list is empty and the message says "unknown".
            if (created == 0)
            {
                string first = errors.Count > 0 ? errors[0] : "unknown";
                throw new InvalidOperationException(
                    "Advance Steel knee rail creation failed. First error: " + first);
            }

            return (created, profileDescription, errors, cutsNative, cutsFallback);
        }

        /// <summary>
        /// Builds one rail beam, binds the candidate section, writes the beam to the database,
        /// verifies the section, and then treats the post ends. Any throw here fails this candidate
        /// for this piece.
        /// </summary>
        private static (string profileDescription, int nativeCuts, int fallbackCuts) CreateOne(
            KneeRailPiece piece,
            ResolvedChs resolved,
            IReadOnlyList<CreatedPostRef> posts)
        {
            HandrailSegment segment = piece.Segment;
            var start = new Point3d(segment.StartX, segment.StartY, segment.StartZ);
            var end = new Point3d(segment.EndX, segment.EndY, segment.EndZ);

            // Create the beam with an installed default profile, then bind the CHS 33.7 section.
            string seedProfile = ResolveSafeSeed();
            Vector3d orientation = ResolveOrientation(start, end);
            var beam = new StraightBeam(
                seedProfile,
                start,
                end,
                orientation);

            // Runs before WriteToDb, so a bind failure throws with nothing yet stored to clean up.
            BindProfile(beam, resolved);

            try
            {
                // Tries the kSysSys reference axis first, then kMidSys. If both are rejected, the
                // beam keeps its default axis.
                beam.RefAxis = Beam.eRefAxis.kSysSys;
            }
            catch
            {
                try
                {
                    beam.RefAxis = Beam.eRefAxis.kMidSys;
                }
                catch
                {
                    // Leave the default axis in place.
                }
            }

            try
            {
                beam.Offsets = new Vector2d(0d, 0d);
            }
            catch
            {
                // Not fatal if this Advance Steel/API build rejects explicit zero offsets.
            }

            // The layer is set on both sides of WriteToDb. Each attempt swallows its own failures,
            // so a layer problem never fails the piece.
            TrySetLayer(beam, "Stair Knee rail");
            beam.WriteToDb();
            TrySetLayer(beam, "Stair Knee rail");

            AsElementProps.Apply(beam, "HR_MidRail", "S275", null, "Stair Knee rail", null, null);

            // Checked before the cuts, so a rejected beam gets no post joint. The throw sends
            // probing to the next candidate, or records a piece error once a candidate is cached.
            if (!LooksLike337(beam, out string why))
            {
                try
                {
                    // The rejected beam is already in the database, so remove it before moving on.
                    beam.DelFromDb();
                }
                catch
                {
                    // Not fatal; the section error below is still reported.
                }

                // The message carries the section type, section name and profile name that were
                // read back, so the probe errors show what was bound instead.
                throw new InvalidOperationException("Not a CHS 33.7 section after bind (" + why + ").");
            }

            (int nativeCuts, int fallbackCuts) = CutAgainstPosts(beam, piece, posts);

            return (Describe(beam), nativeCuts, fallbackCuts);
        }

        /// <summary>
        /// Treats each rail end flagged for a post: first a joint with the nearest post on the
        /// same side is tried; when there is no such post or the joint fails, the rail end is
        /// shortened with a cut plane angled to the post face.
        /// </summary>
        private static (int nativeCuts, int fallbackCuts) CutAgainstPosts(
            StraightBeam beam,
            KneeRailPiece piece,
            IReadOnlyList<CreatedPostRef> posts)
        {
            int native = 0, fallback = 0;

            // Handles one end. Start and end are treated independently, and each adds at most one
            // to either native or fallback.
            void CutOne(bool enabled, bool atStart, Beam.eEnd end)
            {
                if (!enabled)
                {
                    return;
                }

                HandrailSegment s = piece.Segment;
                double x = atStart ? s.StartX : s.EndX;
                double y = atStart ? s.StartY : s.EndY;
                double z = atStart ? s.StartZ : s.EndZ;

                // The snap radius is half the post size plus 20 mm. For example, a 50 mm post
                // gives 45 mm, and posts farther away in plan are ignored.
                CreatedPostRef? post = NearestPost(x, y, s.IsLeft, posts, snapMm: piece.ShsSizeMm * 0.5 + 20d);
                // A post that is found but whose joint fails does not stop the end: control falls
                // through to shortening.
                if (post is { } p && KneeRailPostCutCreator.TryCutAtObject(beam, p.BeamId, x, y, z))
                {
                    native++;
                    return;
                }

                // No joint: shorten the rail end to the post face.
                if (!KneeRailCalculator.TryPostFaceCut(
                        s,
                        atStart,
                        piece.ShsSizeMm,
                        out double cutX,
                        out double cutY,
                        out double cutZ,
                        out double _,
                        out double _,
                        out double _))
                {
                    return;
                }

                double cutMm = KneeRailCalculator.ShortenToVerticalFaceMm(s, atStart, cutX, cutY, cutZ);
                double lenMm = s.LengthMm;
                // Skips cuts that are too small or that would leave the rail under 10 mm long. For
                // example, a rail of 800 mm accepts cuts from 0.5 to 790 mm.
                if (cutMm < 0.5 || cutMm > lenMm - 10d)
                {
                    return;
                }

                double planeAngleDeg = KneeRailCalculator.PostFaceCutAngleOnYDeg(s);
                var shorten = new BeamShortening(end, cutMm);
                // The feature is attached to the beam first, and its straight-cut flag and Y angle
                // are set afterwards.
                beam.AddFeature(shorten);
                shorten.CutStraight = 0;
                shorten.AngleOnY = planeAngleDeg;
                fallback++;
            }

            // The start end is handled before the end end. Each uses its own flag on the piece.
            CutOne(piece.CutStartAtPost, atStart: true, end: Beam.eEnd.kStart);
            CutOne(piece.CutEndAtPost, atStart: false, end: Beam.eEnd.kEnd);
            return (native, fallback);
        }

        /// <summary>Within a posts list of one side (left/right), find the post whose plan centreline is closest to (x, y).</summary>
        private static CreatedPostRef? NearestPost(
            double x,
            double y,
            bool isLeft,
            IReadOnlyList<CreatedPostRef> posts,
            double snapMm)
        {
            CreatedPostRef? best = null;
            // Starting at the snap radius means only posts within that plan distance can win.
            // Because the comparison is <=, a later post at the same distance replaces an earlier
            // one.
            double bestD = snapMm;
            foreach (CreatedPostRef p in posts)
            {
                // Posts on the other side and posts without a beam id are never candidates.
                if (p.IsLeft != isLeft || p.BeamId.IsNull())
                {
                    continue;
                }

                // Distance in plan only; the height difference is ignored.
                double d = Math.Sqrt(Math.Pow(p.CenterX - x, 2) + Math.Pow(p.CenterY - y, 2));
                if (d <= bestD)
                {
                    bestD = d;
                    best = p;
                }
            }

            return best;
        }

        /// <summary>Vertical legs are oriented along WCS Y; horizontal or sloped rails along WCS Z.</summary>
        private static Vector3d ResolveOrientation(Point3d start, Point3d end)
        {
            double dx = end.x - start.x;
            double dy = end.y - start.y;
            double dz = end.z - start.z;
            double planLen = Math.Sqrt(dx * dx + dy * dy);
            // For example, dx=0.5, dy=0, dz=-400 gives a vertical leg and the Y axis. A segment
            // with both plan length and rise under 1 mm gets Z.
            bool verticalDownLeg = planLen < 1d && Math.Abs(dz) > 1d;
            return verticalDownLeg ? Vector3d.kYAxis : Vector3d.kZAxis;
        }

        private static void BindProfile(StraightBeam beam, ResolvedChs resolved)
        {
            // With both type and name present, ChangeProfile is tried first and a return code of 0
            // means success. Otherwise the joined type+name key is tried, and finally the
            // candidate's ProfName. Without type and name, only ProfName is tried.
            if (!string.IsNullOrWhiteSpace(resolved.SectionType) && !string.IsNullOrWhiteSpace(resolved.SectionName))
            {
                int rc = -999;
                try
                {
                    rc = beam.ChangeProfile(resolved.SectionType, resolved.SectionName);
                }
                catch (Exception ex)
                {
                    // A ChangeProfile exception does not fall back. It fails the candidate at
                    // once, unlike a non-zero return code.
                    throw new InvalidOperationException(
                        $"ChangeProfile('{resolved.SectionType}' / '{resolved.SectionName}') threw: {ex.Message}");
                }

                if (rc == 0)
                {
                    return;
                }

                try
                {
                    // Success here only means the property was accepted. LooksLike337 checks
                    // afterwards what was actually bound.
                    beam.ProfName = resolved.SectionType + ProfileKeySeparator + resolved.SectionName;
                    return;
                }
                catch
                {
                    // Fall through to ProfName fallback below.
                }
            }

            try
            {
                beam.ProfName = resolved.ProfName;
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(
                    "ProfName='" + resolved.ProfName + "' failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Reads the section name, then the profile name, then the run name of the profile type,
        /// and returns true at the first that contains 33.7. Reading failures count as empty and
        /// are never thrown.
        /// </summary>
        private static bool LooksLike337(StraightBeam beam, out string whyNot)
        {
            whyNot = null;
            string sectionName = SafeGet(() => beam.ProfSectionName);
            string profName = SafeGet(() => beam.ProfName);
            string sectionType = SafeGet(() => beam.ProfSectionType);

            if (LooksLike337Name(sectionName) || LooksLike337Name(profName))
            {
                return true;
            }

            try
            {
                using ProfileType? pt = beam.GetProfType();
                if (pt != null)
                {
                    string rn = string.Empty;
                    try
                    {
                        rn = pt.RunName?.Trim() ?? string.Empty;
                    }
                    catch
                    {
                        // Keep going; probe-only check.
                    }

                    if (LooksLike337Name(rn))
                    {
                        return true;
                    }
                }
            }
            catch
            {
                // Diagnostic only.
            }

            // Filled only on rejection. On success it stays null.
            whyNot = $"section='{sectionType}/{sectionName}' prof='{profName}'";
            return false;
        }

        private static bool LooksLike337Name(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return false;
            }

            // A case-insensitive substring test that accepts either decimal separator. For
            // example, "Ch33,7x3" matches.
            return name.IndexOf("33.7", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("33,7", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Collects the candidates with duplicates removed and returns them in probing order.
        /// </summary>
        private static IReadOnlyList<ResolvedChs> BuildCandidates(SectionDefaults sections)
        {
            var list = new List<ResolvedChs>();

            void Add(string prof, string type, string name)
            {
                // A candidate needs either a profile name or both a type and a name. A candidate
                // with only a profile name is kept and is bound through ProfName alone.
                if (string.IsNullOrWhiteSpace(prof) && (string.IsNullOrWhiteSpace(type) || string.IsNullOrWhiteSpace(name)))
                {
                    return;
                }

                if (list.Any(c =>
                        c.ProfName.Equals(prof, StringComparison.OrdinalIgnoreCase)
                        && c.SectionType.Equals(type, StringComparison.OrdinalIgnoreCase)
                        && c.SectionName.Equals(name, StringComparison.OrdinalIgnoreCase)))
                {
                    return;
                }

                if (string.IsNullOrWhiteSpace(prof) && !string.IsNullOrWhiteSpace(type) && !string.IsNullOrWhiteSpace(name))
                {
                    prof = type + ProfileKeySeparator + name;
                }

                list.Add(new ResolvedChs(prof, type, name));
            }

            Add(
                sections.KneeRailProfileName,
                sections.KneeRailSectionType,
                sections.KneeRailSectionSize);

            Add("CHS33.7x3", "CircularHollow BS EN10210-2 1990", "Ch33.7x3");
            Add("CircularHollow BS EN10210-2 1990#@§@#Ch33.7x3", "CircularHollow BS EN10210-2 1990", "Ch33.7x3");
            Add("CHS33.7x3.2", "CircularHollow BS EN10210-2 1990", "Ch33.7x3.2");

            // Four names across four groups make sixteen catalogue lookups. A failed lookup is
            // skipped.
            foreach (string nameCandidate in new[] { "CHS33.7x3", "Ch33.7x3", "CHS33.7x3.2", "Ch33.7x3.2" })
            {
                foreach (string group in new[] { "R", "O", "P", "W" })
                {
                    try
                    {
                        using ProfileName? pn = ProfilesManager.GetFirstProfileName(nameCandidate, group);
                        if (pn == null || string.IsNullOrWhiteSpace(pn.Name))
                        {
                            continue;
                        }

                        string type = string.Empty;
                        // If the section class cannot be read, the type stays empty and the
                        // searched text is used as the name. With an empty type, BindProfile goes
                        // straight to ProfName.
                        string name = nameCandidate;
                        try
                        {
                            using ProfileType? pt = ProfilesManager.GetProfileType(pn);
                            if (pt != null)
                            {
                                pt.GetSectionClass(out string st, out string sn);
                                if (!string.IsNullOrWhiteSpace(st))
                                {
                                    type = st.Trim();
                                }

                                if (!string.IsNullOrWhiteSpace(sn))
                                {
                                    name = sn.Trim();
                                }
                            }
                        }
                        catch
                        {
                            // Inference below is enough.
                        }

                        Add(pn.Name.Trim(), type, name);
                    }
                    catch
                    {
                        // Candidate not installed; keep walking.
                    }
                }
            }

            return list;
        }

        private static string ResolveSafeSeed()
        {
            // Returns the default profile of the first group that has one. If none has one, the
            // literal CHS 33.7 name is used as the seed.
            foreach (string group in new[] { "R", "O", "P", "W", "I" })
            {
                try
                {
                    using ProfileName? pn = ProfilesManager.GetProfTypeAsDefault(group);
                    if (pn != null && !string.IsNullOrWhiteSpace(pn.Name))
                    {
                        return pn.Name.Trim();
                    }
                }
                catch
                {
                    // Try next group.
                }
            }

            return "CHS33.7x3";
        }

        private static string Describe(StraightBeam beam)
        {
            string profName = SafeGet(() => beam.ProfName);
            string sType = SafeGet(() => beam.ProfSectionType);
            string sName = SafeGet(() => beam.ProfSectionName);
            return $"{profName} [{sType} / {sName}]";
        }

        /// <summary>
        /// Turns both a null result and an exception into an empty string, and trims everything
        /// else.
        /// </summary>
        private static string SafeGet(Func<string> getter)
        {
            try
            {
                return getter()?.Trim() ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        private static void EnsureAcadLayersExist()
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            // With no active document, the layer step is skipped and beam creation still goes
            // ahead.
            if (doc == null)
            {
                return;
            }

            var db = doc.Database;
            // The document is locked for the layer transaction, and the transaction is committed
            // only if EnsureLayers does not throw.
            using (doc.LockDocument())
            using (var tr = db.TransactionManager.StartTransaction())
            {
                LayerHelper.EnsureLayers(db, tr);
                tr.Commit();
            }
        }

        /// <summary>
        /// Both ways of setting the layer are tried, each on its own. A failure in one does not
        /// stop the other.
        /// </summary>
        private static void TrySetLayer(StraightBeam beam, string layerName)
        {
            try
            {
                beam.Layer = layerName;
            }
            catch
            {
                // Not fatal.
            }

            try
            {
                beam.SetLayer(layerName, true);
            }
            catch
            {
                // Not fatal.
            }
        }

        /// <summary>
        /// Null arguments become empty strings, so the Equals calls in BuildCandidates and the
        /// blank checks in BindProfile never see null.
        /// </summary>
        private sealed class ResolvedChs
        {
            public ResolvedChs(string profName, string sectionType, string sectionName)
            {
                ProfName = profName ?? string.Empty;
                SectionType = sectionType ?? string.Empty;
                SectionName = sectionName ?? string.Empty;
            }

            public string ProfName { get; }

            public string SectionType { get; }

            public string SectionName { get; }

            public string Describe()
            {
                return $"{ProfName} [{SectionType} / {SectionName}]";
            }
        }
    }
}
