/*
 * Builds handrail posts in the Advance Steel model. For each post spec it places a vertical square
 * hollow beam, then either shortens it under a matching flat cap or ends it at a raking cap's
 * underside. It then adds a fin plate from the spec's developed Y–Z outline and bolts the plate to
 * the post. Create first makes sure the AutoCAD layers exist and builds an ordered, de-duplicated
 * list of candidate profile bindings. On the first post it tries those candidates until one yields
 * a real ~50 mm square section, and every later post reuses that candidate. Each post runs in its
 * own ModelTransaction, so a failing post is only recorded as an error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NorbeZa.Calculations;
using NorbeZa.Configuration;
using NorbeZa.Models;
using Autodesk.AdvanceSteel.CADLink.Database;
using Autodesk.AdvanceSteel.Geometry;
using Autodesk.AdvanceSteel.Modelling;
using Autodesk.AdvanceSteel.Profiles;
using Autodesk.AutoCAD.ApplicationServices.Core;

namespace NorbeZa.AdvanceSteel
{
    /// <summary>
    /// Creates handrail posts then a separate fin plate connected with Advance bolts.
    /// </summary>
    public static class HandrailPostCreator
    {
        /// <summary>
        /// Joins a section type and a section name into one profile key string; BuildCandidates,
        /// its Add helper and ResolveSafeSeed all compose keys with it, so equal keys compare
        /// equal.
        /// </summary>
        private const string ProfileKeySeparator = "#@§@#";

        /// <summary>
        /// Returns counts, the last bound profile label, per-post error messages and references to
        /// the created beams. Created and Requested both grow only after a post succeeds, so they
        /// end equal; BoltsAdded sums what BoltCreator reports per post. A null topCuts means no
        /// post is matched to a cap.
        /// </summary>
        public static (int Created, int Requested, int BoltsAdded, string ProfileName, IReadOnlyList<string> Errors, IReadOnlyList<CreatedPostRef> Posts)
            Create(
                IReadOnlyList<HandrailPostSpec> posts,
                SectionDefaults sections,
                IReadOnlyList<HandrailCapDetail>? topCuts = null)
        {
            ArgumentNullException.ThrowIfNull(posts);
            ArgumentNullException.ThrowIfNull(sections);

            // An empty list returns all zeros without touching layers or the model.
            if (posts.Count == 0)
            {
                return (0, 0, 0, string.Empty, Array.Empty<string>(), Array.Empty<CreatedPostRef>());
            }

            // Layers are created in the active drawing before any element sets its layer; with no
            // active document this step does nothing.
            EnsureAcadLayersExist();

            IReadOnlyList<ResolvedPost> candidates = BuildCandidates(sections);

            // working stays null until one candidate succeeds; after that every post goes straight
            // to that candidate with no further probing.
            ResolvedPost? working = null;
            int created = 0;
            int requested = 0;
            int boltsAdded = 0;
            var errors = new List<string>();
            var posted = new List<CreatedPostRef>();
            // The label starts as the first candidate's description and is replaced by the
            // description read back from the beam after each successful post.
            string profileLabel = candidates.Count > 0 ? candidates[0].Describe() : string.Empty;

            foreach (var spec in posts)
            {
                string side = spec.IsLeft ? "LH" : "RH";
                string postLabel = $"{side} X={spec.CenterX:0.#}";
                try
                {
                    string? createdLabel = null;
                    int createdBolts = 0;
                    ObjectId? createdId = null;

                    if (working != null)
                    {
                        ModelTransaction.Execute(() =>
                        {
                            (string label, int bolts, var id) = CreatePostFinAndBolts(spec, working, sections, topCuts);
                            createdLabel = label;
                            createdBolts = bolts;
                            createdId = id;
                        });
                    }
                    else
                    {
                        var probeErrors = new List<string>();
                        // Candidates are tried in list order, each in its own transaction, so a
                        // throw from one (for example HasRealShs50 rejecting a 3 mm symbolic
                        // section) is recorded and the next is tried. The out values are reset
                        // before each try so they belong only to the attempt that succeeds.
                        foreach (var candidate in candidates)
                        {
                            try
                            {
                                createdLabel = null;
                                createdBolts = 0;
                                createdId = null;

                                ModelTransaction.Execute(() =>
                                {
                                    (string label, int bolts, var id) = CreatePostFinAndBolts(spec, candidate, sections, topCuts);
                                    createdLabel = label;
                                    createdBolts = bolts;
                                    createdId = id;
                                });

                                working = candidate;
                                break;
                            }
                            catch (Exception ex)
                            {
                                probeErrors.Add($"{candidate.Describe()}: {ex.Message}");
                            }
                        }

                        // When every candidate fails on this post, the message carries the first
                        // six probe failures. The outer catch records it against this post, and
                        // the next post probes again from the start of the list.
                        if (working == null)
                        {
                            throw new InvalidOperationException(
                                "No SHS50 candidate produced a real ~50×50 section. " +
                                string.Join(" | ", probeErrors.Take(6)));
                        }
                    }

                    if (!string.IsNullOrWhiteSpace(createdLabel))
                    {
                        profileLabel = createdLabel;
                    }

                    created++;
                    requested++;
                    boltsAdded += createdBolts;

                    // Only beams with a non-null ObjectId are returned as references; the counts
                    // above were already incremented either way.
                    if (createdId != null && !createdId.IsNull())
                    {
                        posted.Add(new CreatedPostRef(createdId, spec.CenterX, spec.CenterY, spec.IsLeft));
                    }
                }
                catch (Exception ex)
                {
                    // Any failure, including the exhausted probe above, becomes a per-post message
                    // such as "LH X=1250: …" and does not stop the loop.
                    errors.Add($"{postLabel}: {ex.Message}");
                }
            }

            // Partial success returns normally with its errors listed; only zero successes throws,
            // quoting the first error.
            if (created == 0)
            {
                string first = errors.Count > 0 ? errors[0] : "unknown post error";
                throw new InvalidOperationException("Advance Steel handrail post API failed. First error: " + first);
            }

            return (created, requested, boltsAdded, profileLabel, errors, posted);
        }

        // ------------------------------------------------------------------
        // POST + FIN + BOLTS
        // ------------------------------------------------------------------

        private static (string Label, int BoltsAdded, ObjectId BeamId) CreatePostFinAndBolts(
            HandrailPostSpec spec,
            ResolvedPost resolved,
            SectionDefaults sections,
            IReadOnlyList<HandrailCapDetail>? topCuts)
        {
            // Order matters: the beam must exist before its shortening feature is added, and both
            // beam and plate must exist before BoltCreator can join them.
            var (beam, label) = CreatePost(spec, resolved, sections, topCuts);

            CutPostUnderCap(beam, spec, topCuts);

            Plate plate = CreateFinPlate(spec, sections);
            int bolts = BoltCreator.ConnectFinPlateToShs(beam, plate, spec, 10.0, 2.0, "SET", "8.8", "Standard");

            return (label, bolts, beam.GetObjectId());
        }

        // ------------------------------------------------------------------
        // FIN PLATE
        // ------------------------------------------------------------------

        private static Plate CreateFinPlate(HandrailPostSpec spec, SectionDefaults sections)
        {
            // Checked before any geometry is built, so an invalid outline throws inside the post's
            // transaction and the whole post fails, not just the plate.
            if (spec.FinPlateYz.Count < 3)
            {
                throw new InvalidOperationException("Handrail fin plate needs ≥3 vertices.");
            }

            if (spec.FinPlateThicknessMm <= 0)
            {
                throw new InvalidOperationException("Fin plate thickness must be > 0.");
            }

            Point3d[] verts = BuildFinVerts(spec);

            // The plane origin is the first vertex, and the fin's across direction and world Z are
            // the in-plane axes, so the plate stands vertical and contains all its vertices.
            var plane = new Plane(verts[0], FinAcross(spec), Vector3d.kZAxis);
            var plate = new Plate(plane, verts)
            {
                Thickness = spec.FinPlateThicknessMm,
            };

            // The layer is set once before WriteToDb and again after the properties are applied;
            // each attempt ignores its own failure.
            TrySetLayer(plate, "Stair Handrail base plates");

            plate.WriteToDb();

            plate.Portioning = 0.5;

            // Material falls back to S275 when the section defaults give none; posts use the same
            // fallback.
            AsElementProps.Apply(
                plate,
                roleKey: "Fin_Plate",
                material: string.IsNullOrWhiteSpace(sections.MaterialName) ? "S275" : sections.MaterialName,
                coating: null,
                layerName: "Stair Handrail base plates",
                prefix: null,
                itemNumber: null);

            TrySetLayer(plate, "Stair Handrail base plates");
            return plate;
        }

        /// <summary>
        /// Converts each developed (Y, Z) outline point in order, so the vertex count and winding
        /// match spec.FinPlateYz.
        /// </summary>
        internal static Point3d[] BuildFinVerts(HandrailPostSpec spec)
        {
            var verts = new Point3d[spec.FinPlateYz.Count];
            for (int i = 0; i < spec.FinPlateYz.Count; i++)
            {
                var p = spec.FinPlateYz[i];
                verts[i] = FinWorldPoint(spec, p.Y, p.Z);
            }

            return verts;
        }

        /// <summary>
        /// Maps a developed Y–Z fin vertex to world coordinates, measured from the outer stringer face.
        /// </summary>
        internal static Point3d FinWorldPoint(HandrailPostSpec spec, double developedY, double z)
        {
            // With a plan frame, developed Y is measured from the stringer's outer face and laid
            // along the unit across vector from PlaneOrigin. For example, StringerOuterFaceY 100
            // and developedY 160 with across (0, 1) give a point 60 mm from the origin in +Y.
            // Without a plan frame the plate lies in a world Y–Z plane at FinPlateMidX, and
            // developedY is used directly as world Y.
            if (spec.HasPlanFrame)
            {
                var (ax, ay) = FinAcrossXY(spec);

                double alongRun = developedY - spec.StringerOuterFaceY;
                return new Point3d(
                    spec.PlaneOriginX + ax * alongRun,
                    spec.PlaneOriginY + ay * alongRun,
                    z);
            }

            return new Point3d(spec.FinPlateMidX, developedY, z);
        }

        private static Vector3d FinAcross(HandrailPostSpec spec)
        {
            // Must agree with FinWorldPoint: with no plan frame the vertices vary only in Y and Z,
            // so world Y is the in-plane across axis; otherwise the same across vector is used.
            if (!spec.HasPlanFrame)
            {
                return Vector3d.kYAxis;
            }

            var (ax, ay) = FinAcrossXY(spec);
            return new Vector3d(ax, ay, 0.0);
        }

        private static (double AcrossX, double AcrossY) FinAcrossXY(HandrailPostSpec spec)
        {
            double dx = spec.RunDirX;
            double dy = spec.RunDirY;
            // A zero-length run direction falls back to +X, so the division below never divides by
            // zero.
            double h = Math.Sqrt(dx * dx + dy * dy);
            if (h < 1e-9)
            {
                dx = 1.0;
                dy = 0.0;
                h = 1.0;
            }

            dx /= h;
            dy /= h;

            // The normalized run direction goes to StairPlanMath.WidthVec, and its result is used
            // as the fin's across direction.
            return StairPlanMath.WidthVec(dx, dy);
        }

        // ------------------------------------------------------------------
        // POST
        // ------------------------------------------------------------------

        private static (StraightBeam Beam, string Name) CreatePost(
            HandrailPostSpec spec,
            ResolvedPost resolved,
            SectionDefaults sections,
            IReadOnlyList<HandrailCapDetail>? topCuts)
        {
            // The post runs vertically at the spec centre from PostBottomZ up to PostTopZ, or to a
            // lower raking end taken from a matching cap.
            Point3d start = new Point3d(spec.CenterX, spec.CenterY, spec.PostBottomZ);
            Point3d end = new Point3d(spec.CenterX, spec.CenterY, RakingEndZ(spec, topCuts));

            // The constructor gets the candidate's ProfName, or a fixed SHS key when that is
            // blank; BindProfile then tries to bind the candidate's section over it.
            string seed = !string.IsNullOrWhiteSpace(resolved.ProfName)
                ? resolved.ProfName.Trim()
                : ResolveSafeSeed();

            var (postOrX, postOrY) = StairLookingUp.VerticalShsOrientation(spec.RunDirX, spec.RunDirY, spec.HasPlanFrame);

            Vector3d orientation = new Vector3d(postOrX, postOrY, 0);
            // A degenerate orientation is replaced by +Y, so the constructor always gets a
            // non-zero vector.
            if (orientation.GetLength() < 1e-9)
                orientation = Vector3d.kYAxis;

            var beam = new StraightBeam(seed, start, end, orientation);
            BindProfile(beam, resolved);

            // Checked before WriteToDb so a wrong profile throws before anything is written; in
            // Create that throw moves probing on to the next candidate.
            if (!HasRealShs50(beam, out string? bindFail))
            {
                throw new InvalidOperationException("SHS50x4 not bound pre-commit (" + bindFail + ").");
            }

            // The reference axis is set to centre, falling back to poly-centre, and offsets are
            // zeroed so the section sits on the post line; each failure is ignored.
            try
            {
                beam.RefAxis = Beam.eRefAxis.kCenter;
            }
            catch
            {
                try { beam.RefAxis = Beam.eRefAxis.kPolyCenter; } catch { }
            }

            try { beam.Offsets = new Vector2d(0, 0); } catch { }

            TrySetLayer(beam, "Stair Handrail posts");
            beam.WriteToDb();
            TrySetLayer(beam, "Stair Handrail posts");

            AsElementProps.Apply(
                beam,
                roleKey: "HR_Post",
                material: string.IsNullOrWhiteSpace(sections.MaterialName) ? "S275" : sections.MaterialName,
                coating: null,
                layerName: "Stair Handrail posts",
                prefix: null,
                itemNumber: null);

            // A second check after WriteToDb and AsElementProps; failing it throws just like the
            // first check.
            if (!HasRealShs50(beam, out string? whyNot))
            {
                throw new InvalidOperationException(
                    "SHS50x4 lost after WriteToDb (" + whyNot + ").");
            }

            // The returned label is read back from the beam, so it shows the profile actually
            // bound rather than the candidate's name.
            return (beam, Describe(beam));
        }

        // ------------------------------------------------------------------
        // CAP CONNECTION — shorten the post body under the cap body
        // ------------------------------------------------------------------

        private static void CutPostUnderCap(
            StraightBeam beam,
            HandrailPostSpec spec,
            IReadOnlyList<HandrailCapDetail>? topCuts)
        {
            // Only flat caps are handled here. Raking caps are handled by RakingEndZ, which lowers
            // the beam end instead, so each post gets at most one of the two treatments.
            var cap = MatchingCap(spec, topCuts);
            if (cap == null || HandrailCapPlateCalculator.IsRaking(cap.DirZ))
            {
                return;
            }

            double postLen = Math.Abs(spec.PostTopZ - spec.PostBottomZ);
            double shorten = HandrailCapPlateCalculator.PostSolidShortenMm(
                cap, spec.CenterX, spec.CenterY, spec.PostTopZ, spec.PostBottomZ);

            // Shortenings under 0.5 mm are ignored, and so are any that would leave less than 10
            // mm of post; for a 1000 mm post only 0.5 to 990 mm is applied.
            if (shorten < 0.5 || shorten > postLen - 10)
            {
                return;
            }

            // kEnd is the beam's end point, which CreatePost placed at the top Z.
            var feature = new BeamShortening(Beam.eEnd.kEnd, shorten)
            {
                CutStraight = 1,
            };

            beam.AddFeature(feature);
        }

        private static double RakingEndZ(HandrailPostSpec spec, IReadOnlyList<HandrailCapDetail>? caps)
        {
            var cap = MatchingCap(spec, caps);
            if (cap == null || !HandrailCapPlateCalculator.IsRaking(cap.DirZ))
            {
                return spec.PostTopZ;
            }

            // SHS size falls back to 50 when unset; half of it is passed to compute the top
            // extension.
            double shs = spec.ShsSizeMm > 1 ? spec.ShsSizeMm : 50;
            double inset = HandrailCapPlateCalculator.RakePostTopExtensionMm(cap, shs * 0.5);
            double axisZ = HandrailCapPlateCalculator.UndersideAxisZ(cap);
            // Worked example: an underside axis Z of 1200 plus an extension of 15 gives 1215. That
            // value is kept only if it is at least 20 mm above PostBottomZ and at least 5 mm below
            // PostTopZ; otherwise the post keeps its full height.
            double rake = axisZ + inset;

            if (rake < spec.PostBottomZ + 20 || rake > spec.PostTopZ - 5)
            {
                return spec.PostTopZ;
            }

            return rake;
        }

        private static HandrailCapDetail? MatchingCap(HandrailPostSpec spec, IReadOnlyList<HandrailCapDetail>? caps)
        {
            if (caps == null)
            {
                return null;
            }

            // Returns the first cap on the same side whose post point lies within 2 mm of the spec
            // centre (squared distance under 4).
            foreach (var c in caps)
            {
                if (c.IsLeft != spec.IsLeft)
                {
                    continue;
                }

                double dx = c.PostX - spec.CenterX;
                double dy = c.PostY - spec.CenterY;
                if (dx * dx + dy * dy < 4.0)
                {
                    return c;
                }
            }

            return null;
        }

        // ------------------------------------------------------------------
        // PROFILE — required for a true ~50 square section
        // ------------------------------------------------------------------

        private static void BindProfile(StraightBeam beam, ResolvedPost resolved)
        {
            // The first route sets type and name together. It counts only if ChangeProfile returns
            // 0 and the section passes the ~50 mm check; exceptions are swallowed so the ProfName
            // route is still tried.
            if (!string.IsNullOrWhiteSpace(resolved.SectionType) &&
                !string.IsNullOrWhiteSpace(resolved.SectionName))
            {
                try
                {
                    int rc = beam.ChangeProfile(resolved.SectionType, resolved.SectionName);
                    if (rc == 0 && HasRealShs50(beam, out _))
                    {
                        return;
                    }
                }
                catch { }
            }

            // The fallback assigns ProfName directly and discards this check's result, leaving
            // CreatePost's own HasRealShs50 call to accept or reject the beam.
            if (!string.IsNullOrWhiteSpace(resolved.ProfName))
            {
                try
                {
                    beam.ProfName = resolved.ProfName;
                    HasRealShs50(beam, out _);
                }
                catch { }
            }
        }

        /// <summary>True square ~50 mm section — rejects symbolic 3 mm square.</summary>
        private static bool HasRealShs50(StraightBeam beam, out string? whyNot)
        {
            whyNot = null;
            // These names are read only for the diagnostic message; each read yields an empty
            // string if it throws.
            string secName = SafeGet(() => beam.ProfSectionName);
            string profName = SafeGet(() => beam.ProfName);
            string secType = SafeGet(() => beam.ProfSectionType);

            ProfileType? type = null;
            try
            {
                type = beam.GetProfType();
            }
            catch { }

            if (type == null)
            {
                whyNot = $"GetProfType() null (section='{secType}/{secName}', prof='{profName}')";
                return false;
            }

            // The profile type is disposed after its extents are read, on every return path.
            using (type)
            {
                try
                {
                    type.GetGeomExtents(out Point3d min, out Point3d max);
                    double dx = Math.Abs(max.x - min.x);
                    double dy = Math.Abs(max.y - min.y);
                    double dz = Math.Abs(max.z - min.z);
                    double extent = Math.Max(dx, Math.Max(dy, dz));
                    // Largest and middle extents must both be ~50 for a square SHS50x4.
                    // A 3 mm symbolic square has extent ~3 and fails both checks.
                    double minor = Median3(dx, dy, dz);

                    // Both bounds are 40–70 inclusive. For example, extents (50, 50, 0) pass with
                    // a maximum and median of 50, while a flat (50, 4, 0) shape fails on its
                    // median of 4.
                    bool looksLike50 = extent >= 40 && extent <= 70 && minor >= 40 && minor <= 70;
                    if (!looksLike50)
                    {
                        whyNot = $"no solid SHS50 (extents dx={dx:0.#}, dy={dy:0.#}, dz={dz:0.#}; " +
                                 $"section='{secType}/{secName}' prof='{profName}')";
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    whyNot = "GetGeomExtents failed (" + ex.Message + ")";
                    return false;
                }

                return true;
            }
        }

        // ------------------------------------------------------------------
        // CANDIDATE PROFILES
        // ------------------------------------------------------------------

        private static IReadOnlyList<ResolvedPost> BuildCandidates(SectionDefaults sections)
        {
            // This order is the probe order in Create: the configured section first, then the
            // fixed SHS keys, then names found in the profiles library.
            var list = new List<ResolvedPost>();

            Add(sections.HandrailPostProfileName, sections.HandrailPostSectionType, sections.HandrailPostSectionSize);

            Add("UK Advance Celsius SHS" + ProfileKeySeparator + "SHSc50x4", "UK Advance Celsius SHS", "SHSc50x4");
            Add("Celsius SHS50x4", "", "");
            Add("SHSc50x4", "UK Advance Celsius SHS", "SHSc50x4");

            string[] nameGuesses =
            {
                "Celsius SHS50x4",
                "Celsius SHS50X4",
                "SHSc50x4",
                "SHS50x4",
                "SHS50X4",
                "SHS 50x50x4",
                "50x50x4",
            };

            string[] typeGuesses =
            {
                "H",
                "W",
                "O",
                "P",
                "R",
                "C",
            };

            // Each name guess is tried with each type letter, 7 × 6 lookups; a failed or empty
            // lookup just skips that pair.
            foreach (string guess in nameGuesses)
            {
                foreach (string type in typeGuesses)
                {
                    try
                    {
                        using ProfileName? n = ProfilesManager.GetFirstProfileName(guess, type);
                        if (n == null || string.IsNullOrWhiteSpace(n.Name))
                        {
                            continue;
                        }

                        string profName = n.Name.Trim();

                        string secType = string.Empty;
                        string secName = guess;

                        // When the profile type can be read, its section class supplies the type
                        // and name; otherwise the guess serves as the section name with an empty
                        // type.
                        try
                        {
                            using var pt = ProfilesManager.GetProfileType(n);
                            if (pt != null)
                            {
                                pt.GetSectionClass(out string onlyName, out string onlyClass);
                                if (!string.IsNullOrWhiteSpace(onlyName))
                                {
                                    secType = onlyName.Trim();
                                }

                                if (!string.IsNullOrWhiteSpace(onlyClass))
                                {
                                    secName = onlyClass.Trim();
                                }
                            }
                        }
                        catch { }

                        // The library name is added alone and, when type and name are both known,
                        // also as a composed key, giving two ways to bind the same section.
                        Add(profName, secType, secName);

                        if (!string.IsNullOrWhiteSpace(secType) && !string.IsNullOrWhiteSpace(secName))
                        {
                            Add(secType + ProfileKeySeparator + secName, secType, secName);
                        }
                    }
                    catch { }
                }
            }

            return list;

            void Add(string prof, string type, string name)
            {
                // Entries with no profile name are skipped unless both type and name are present.
                // Exact duplicates of all three fields are dropped ignoring case, and a blank
                // profile name is then filled with the composed key.
                if (string.IsNullOrWhiteSpace(prof) && (string.IsNullOrWhiteSpace(type) || string.IsNullOrWhiteSpace(name)))
                {
                    return;
                }

                if (list.Any(c =>
                    c.ProfName.Equals(prof, StringComparison.OrdinalIgnoreCase) &&
                    c.SectionType.Equals(type, StringComparison.OrdinalIgnoreCase) &&
                    c.SectionName.Equals(name, StringComparison.OrdinalIgnoreCase)))
                {
                    return;
                }

                if (string.IsNullOrWhiteSpace(prof) && !string.IsNullOrWhiteSpace(type) && !string.IsNullOrWhiteSpace(name))
                {
                    prof = type + ProfileKeySeparator + name;
                }

                list.Add(new ResolvedPost(prof, type, name));
            }
        }

        /// <summary>
        /// Fallback seed when a candidate has no profile name; it is the same key as the first
        /// fixed entry in BuildCandidates.
        /// </summary>
        private static string ResolveSafeSeed()
        {
            return "UK Advance Celsius SHS" + ProfileKeySeparator + "SHSc50x4";
        }
        private static string Describe(StraightBeam beam)
        {
            string profName = SafeGet(() => beam.ProfName);
            string secType = SafeGet(() => beam.ProfSectionType);
            string secName = SafeGet(() => beam.ProfSectionName);
            return $"{profName} [{secType} / {secName}]";
        }

        /// <summary>
        /// Sorts three values with three compare-and-swaps and returns the middle one. For (50, 0,
        /// 50), the first swap gives (0, 50, 50), the other two leave it unchanged, and 50 is
        /// returned.
        /// </summary>
        private static double Median3(double a, double b, double c)
        {
            if (a > b)
            {
                (a, b) = (b, a);
            }

            if (b > c)
            {
                (b, c) = (c, b);
            }

            if (a > b)
            {
                (a, b) = (b, a);
            }

            return b;
        }

        /// <summary>
        /// Tries both the Layer property and SetLayer, each ignoring its own failure, so the layer
        /// is set if either route works.
        /// </summary>
        private static void TrySetLayer(Plate plate, string layerName)
        {
            try
            {
                plate.Layer = layerName;
            }
            catch { }

            try
            {
                plate.SetLayer(layerName, true);
            }
            catch { }
        }

        /// <summary>
        /// The same two-step layer assignment as the plate overload, applied to a beam.
        /// </summary>
        private static void TrySetLayer(StraightBeam beam, string layerName)
        {
            try
            {
                beam.Layer = layerName;
            }
            catch { }

            try
            {
                beam.SetLayer(layerName, true);
            }
            catch { }
        }

        /// <summary>
        /// Turns a throwing or null getter into an empty string and trims any other result, so
        /// building diagnostic text cannot throw here.
        /// </summary>
        private static string SafeGet(Func<string?> get)
        {
            try
            {
                return get()?.Trim() ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Uses a plain AutoCAD transaction, separate from ModelTransaction, committed before any
        /// post is built; LayerHelper.EnsureLayers does the creation.
        /// </summary>
        private static void EnsureAcadLayersExist()
        {
            Autodesk.AutoCAD.ApplicationServices.Document? doc =
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc is null)
            {
                return;
            }

            Autodesk.AutoCAD.DatabaseServices.Database db = doc.Database;
            using Autodesk.AutoCAD.DatabaseServices.Transaction tr = db.TransactionManager.StartTransaction();
            LayerHelper.EnsureLayers(db, tr);
            tr.Commit();
        }

        /// <summary>
        /// One candidate binding: ProfName for direct assignment, SectionType and SectionName for
        /// ChangeProfile. Describe drops the bracket form when ProfName is blank.
        /// </summary>
        private sealed record ResolvedPost(string ProfName, string SectionType, string SectionName)
        {
            public string Describe()
            {
                return string.IsNullOrWhiteSpace(ProfName)
                    ? SectionType + " / " + SectionName
                    : $"{ProfName} [{SectionType} / {SectionName}]";
            }
        }
    }
}
