/*
 * Turns a precomputed handrail layout into model elements and returns counts, the profiles used,
 * bill-of-materials lines and per-item errors. The elements are posts with base plates, rails,
 * kick plates outside FOH mode, glass panels in FOH mode, and the connector fittings. Create
 * places them in a fixed order (posts, rails, kick plates, glass, connectors) and runs each
 * element inside ModelTransaction.Execute. A failure is recorded and skipped, except that creating
 * no post at all aborts the run. Post and rail creation walk lazily enumerated profile candidates,
 * and the first one that binds and passes the size check is reused for the rest of the run.
 * Catalogue fittings are tried first through SpecialPartInserter, with synthetic CHS tubes or
 * plates as the fallback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AdvanceSteel.CADAccess;
using Autodesk.AdvanceSteel.Geometry;
using Autodesk.AdvanceSteel.Modelling;
using Autodesk.AdvanceSteel.Profiles;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using NorbeZa.AdvanceSteel;
using NorbeZa.Support;
using Transaction = Autodesk.AutoCAD.DatabaseServices.Transaction;

namespace NorbeZa.Talnevel
{
    /// <summary>
    /// AS25 talnevel / handrail: posts, base plates, CHS rails, kick plates, fittings and glass
    /// panels.  Profiles are bound and validated by extents before and after WriteToDb.
    /// </summary>
    public static class TalnevelCreator
    {
        /// <summary>
        /// Joins section type and section name into one profile key. The fixed candidate strings
        /// below embed the same separator literally, so the composed-key route in BindProfile and a
        /// candidate's own ProfName produce the same string for the same section.
        /// </summary>
        private const string ProfileKeySeparator = "#@§@#";

        /// <summary>
        /// Each prefix is written twice: through AsElementProps.Apply and again through
        /// TrySetPrefix. PrefixFitting holds the same value as PrefixPost, so post and fitting
        /// elements carry one shared prefix.
        /// </summary>
        public const string PrefixPost = "hrm";
        public const string PrefixRail = "hrl";
        public const string PrefixKick = "krm";
        public const string PrefixBasePlate = "bp";
        public const string PrefixFitting = "hrm";
        public const string PrefixKickClamp = "clip";
        public const string PrefixGlass = "gls";

        /// <summary>
        /// Used as text in the FOH post failure message.
        /// </summary>
        public const string FohNativeStandingChs = "FohNativeStandingChs";

        /// <summary>
        /// Base-plate size in millimetres. The length lies across the run and the width along it.
        /// The hole inset is measured from each end of the length, so holes sit 75 − 25 = 50 mm
        /// either side of the post centre. The same inset sets the plastic cap half-size, giving a
        /// 50 × 50 cap.
        /// </summary>
        public const double BasePlateLengthMm = 150.0;
        public const double BasePlateWidthMm = 90.0;
        public const double BasePlateThicknessMm = 8.0;
        public const double BasePlateHoleEndInsetMm = 25.0;

        /// <summary>
        /// Places every part of the layout and returns a PlaceResult. It throws for a null input or
        /// layout, or when the layout has fewer than two posts; in that case the layout's own
        /// Message becomes the exception text. Every later failure is caught per item and added to
        /// the error list with an index or part code, and the loop moves on. Only the case of zero
        /// posts created aborts before the rails.
        /// </summary>
        public static PlaceResult Create(TalnevelInput input, TalnevelResult layout)
        {
            if (input == null) throw new ArgumentNullException(nameof(input));
            if (layout == null) throw new ArgumentNullException(nameof(layout));
            if (layout.Posts.Count < 2) throw new InvalidOperationException(layout.Message);

            // Layer creation runs once, before any element is written. With no active document it
            // is skipped and creation carries on.
            EnsureAcadLayersExist();

            bool fohMode = input.IsFoh;

            // The counters advance only after ModelTransaction.Execute returns without throwing,
            // so they report placed items, not layout items. BuildBom prints several of them
            // beside totals read straight from the layout.
            int postsDone = 0;
            int basePlatesDone = 0;
            int topDone = 0;
            int midDone = 0;
            int kickedDone = 0;
            int sleevesDone = 0;
            int elbowsDone = 0;
            int clipsDone = 0;
            int glassDone = 0;
            var errors = new List<string>();

            // Both stay empty when nothing of that kind was placed. Otherwise they hold the value
            // from the last success.
            string usedPostProfile = "";
            string usedRailProfile = "";

            if (fohMode)
            {
                // FOH: every post is a native standing CHS 48.3; if the DB lacks the exact
                // CHS name family, fall back to a wider CHS lookup (never SHS).
                foreach (TalnevelPostStation st in layout.Posts)
                {
                    try
                    {
                        // Post and base plate run in one Execute call, so a failure in either
                        // leaves both counters unchanged for this station and logs one post error.
                        ModelTransaction.Execute(() =>
                        {
                            CreateFohPost(st, layout);
                            CreateBasePlate(st, layout, foh: true);
                        });
                        postsDone++;
                        basePlatesDone++;
                        // In FOH mode the reported post profile is the station item number, not a
                        // profile description. CreateFohPost chooses its candidate internally and
                        // returns nothing, so no description is available here.
                        usedPostProfile = st.ItemNumber;
                    }
                    catch (Exception ex)
                    {
                        errors.Add($"post[{st.Index} {st.ItemNumber}]: {ex.Message}");
                    }
                }
            }
            else
            {
                // Cached once a candidate works. Later stations use it directly and do not fall
                // back to other candidates if it fails for them. If the first station exhausts
                // every candidate, this stays null and the next station searches the full list
                // again.
                ResolvedProfile? postRes = null;
                foreach (TalnevelPostStation st in layout.Posts)
                {
                    try
                    {
                        if (postRes != null)
                        {
                            ModelTransaction.Execute(() =>
                            {
                                CreatePost(st, postRes, layout);
                                CreateBasePlate(st, layout, foh: false);
                            });
                        }
                        else
                        {
                            var tried = new List<string>();
                            // PostCandidates is an iterator, so its catalogue lookups run only
                            // after all four fixed names have failed, and the loop stops pulling
                            // at the first success.
                            foreach (ResolvedProfile cand in PostCandidates())
                            {
                                try
                                {
                                    ModelTransaction.Execute(() =>
                                    {
                                        CreatePost(st, cand, layout);
                                        CreateBasePlate(st, layout, foh: false);
                                    });
                                    postRes = cand;
                                    break;
                                }
                                catch (Exception ex)
                                {
                                    tried.Add($"{cand.Describe()}: {ex.Message}");
                                }
                            }
                            if (postRes == null)
                            {
                                // Only the first six candidate failures are quoted, which keeps
                                // the error line bounded when the catalogue lookup yields many
                                // hits.
                                throw new InvalidOperationException(
                                    "No SHS50 post candidate worked. " + string.Join(" | ", tried.Take(6)));
                            }
                        }
                        postsDone++;
                        basePlatesDone++;
                        usedPostProfile = postRes.Describe();
                    }
                    catch (Exception ex)
                    {
                        errors.Add($"post[{st.Index}]: {ex.Message}");
                    }
                }
            }

            // Rails, kick plates, glass and fittings are attempted only once at least one post
            // exists. Each failed post has added an error, so the message carries the first post's
            // reason.
            if (postsDone == 0)
                throw new InvalidOperationException("No Talnevel posts created. " + errors.FirstOrDefault());

            // The sequence is built once but enumerated afresh by every search loop, because each
            // foreach over an iterator method starts it again from the first candidate.
            var railCandidates = fohMode ? FohRailCandidates() : RailCandidates();
            // Same caching rule as the posts: the first rail candidate that binds is reused for
            // every later segment.
            ResolvedProfile? railRes = null;
            foreach (TalnevelRailSegment seg in layout.RailSegments)
            {
                try
                {
                    if (railRes != null)
                    {
                        ModelTransaction.Execute(() => CreateRail(seg, railRes, input));
                    }
                    else
                    {
                        var tried = new List<string>();
                        foreach (ResolvedProfile cand in railCandidates)
                        {
                            try
                            {
                                ModelTransaction.Execute(() => CreateRail(seg, cand, input));
                                railRes = cand;
                                break;
                            }
                            catch (Exception ex)
                            {
                                tried.Add($"{cand.Describe()}: {ex.Message}");
                            }
                        }
                        if (railRes == null)
                        {
                            throw new InvalidOperationException(
                                (fohMode ? "No CHS 48.3 rail candidate worked. " : "No CHS 33.7 rail candidate worked. ")
                                + string.Join(" | ", tried.Take(6)));
                        }
                    }
                    // Mid and LoopMid segments count as mid rails; every other kind counts as a
                    // top rail.
                    if (seg.Kind == TalnevelRailKind.Mid || seg.Kind == TalnevelRailKind.LoopMid)
                    {
                        midDone++;
                    }
                    else
                    {
                        topDone++;
                    }
                    usedRailProfile = railRes.Describe();
                }
                catch (Exception ex)
                {
                    errors.Add($"rail[{seg.Index}:{seg.Kind}]: {ex.Message}");
                }
            }

            // Kick plates are skipped entirely in FOH mode, even when CreateKickRail is set.
            if (!fohMode && input.CreateKickRail)
            {
                foreach (TalnevelKickSegment seg in layout.KickSegments)
                {
                    try
                    {
                        ModelTransaction.Execute(() => CreateKick(seg, input));
                        kickedDone++;
                    }
                    catch (Exception ex)
                    {
                        errors.Add($"kick[{seg.Index}]: {ex.Message}");
                    }
                }
            }

            // Glass panels are placed only in FOH mode; outside it, layout.GlassPanels is not read
            // here.
            if (fohMode)
            {
                foreach (TalnevelGlassPanel g in layout.GlassPanels)
                {
                    try
                    {
                        ModelTransaction.Execute(() => CreateGlass(g));
                        glassDone++;
                    }
                    catch (Exception ex)
                    {
                        errors.Add($"glass[{g.Index}]: {ex.Message}");
                    }
                }
            }

            // Each connector is handled in its own try block, so one failure costs only that
            // connector. A kind matching no case places and counts nothing.
            foreach (TalnevelConnector c in layout.Connectors)
            {
                try
                {
                    switch (c.Kind)
                    {
                        case TalnevelConnectorKind.TubeSleeve:
                            ModelTransaction.Execute(() => CreateSleeve(c, layout));
                            // Adds the connector's Quantity, while CreateSleeve places a single
                            // fitting or fallback tube per connector.
                            sleevesDone += c.Quantity;
                            break;
                        case TalnevelConnectorKind.TubeElbow:
                            ModelTransaction.Execute(() => CreateElbow(c, layout));
                            // Elbows likewise add Quantity for one placement per connector.
                            elbowsDone += c.Quantity;
                            break;
                        case TalnevelConnectorKind.KickStraight:
                        case TalnevelConnectorKind.KickCornerInternal:
                        case TalnevelConnectorKind.KickCornerExternal:
                        {
                            // At least one clamp is made even when Quantity is zero or negative.
                            // Example: Quantity 3 gives copies 0, 1 and 2, each in its own Execute
                            // call. If copy 1 throws, copy 0 stays counted and copy 2 is never
                            // tried, because the exception leaves the loop for the outer catch.
                            int qty = Math.Max(1, c.Quantity);
                            for (int i = 0; i < qty; i++)
                            {
                                // A fresh local per iteration, so each lambda captures a fixed
                                // index instead of the shared loop variable.
                                int copy = i;
                                ModelTransaction.Execute(() => CreateKickClamp(c, copy, layout));
                                clipsDone++;
                            }
                            break;
                        }
                        case TalnevelConnectorKind.GlassClamp:
                        case TalnevelConnectorKind.WeldSaddle:
                        case TalnevelConnectorKind.EndCap:
                        case TalnevelConnectorKind.BaseCover:
                        case TalnevelConnectorKind.SmoothElbow:
                            // All five FOH kinds go through CreateFohFitting. Smooth elbows add to
                            // the elbow count; the rest add to the clamp count, which PlaceResult
                            // reports as KickClamps.
                            ModelTransaction.Execute(() => CreateFohFitting(c, layout));
                            if (c.Kind == TalnevelConnectorKind.SmoothElbow)
                                elbowsDone += c.Quantity;
                            else
                                clipsDone += c.Quantity;
                            break;
                    }
                }
                catch (Exception ex)
                {
                    // Connectors are identified by part code and note here rather than an index.
                    errors.Add($"fitting[{c.PartCode} {c.Note}]: {ex.Message}");
                }
            }

            // BuildBom receives the placed counts, so most BOM lines reflect what was written; a
            // few lines use layout totals instead.
            return new PlaceResult(
                postsDone,
                basePlatesDone,
                topDone,
                midDone,
                kickedDone,
                sleevesDone,
                elbowsDone,
                clipsDone,
                glassDone,
                usedPostProfile,
                usedRailProfile,
                BuildBom(input, layout, postsDone, basePlatesDone, topDone, midDone, kickedDone, sleevesDone, elbowsDone, clipsDone, glassDone),
                errors);
        }

        /// <summary>
        /// Builds the bill of materials as display strings, one line per item, from fixed part
        /// codes and the placed counts. FOH and non-FOH layouts produce different lists, and the
        /// FOH branch returns early.
        /// </summary>
        private static IReadOnlyList<string> BuildBom(
            TalnevelInput input,
            TalnevelResult layout,
            int posts,
            int basePlates,
            int top,
            int mid,
            int kicks,
            int sleevesPlaced,
            int elbowsPlaced,
            int extraPlaced,
            int glassPlaced)
        {
            if (input.IsFoh)
            {
                // Posts are split into mid and end by IsEnd over the layout rather than the placed
                // count, so failed posts still appear in these two lines.
                int midPosts = layout.Posts.Count(p => !p.IsEnd);
                int endPosts = layout.Posts.Count(p => p.IsEnd);
                // FohUseCornerEnds switches both the part code and the label of the end-post line.
                string capCode = input.FohUseCornerEnds ? "34.1630.486.S" : "34.1610.486.S";
                string capLabel = input.FohUseCornerEnds ? "corner posts" : "end posts";
                // Clamp quantity sums Quantity over glass-clamp connectors, and the rubber line
                // doubles it; for example, 12 clamps give 24 rubbers.
                int clampQty = layout.Connectors
                    .Where(c => c.Kind == TalnevelConnectorKind.GlassClamp)
                    .Sum(c => c.Quantity);
                // Weld saddle and base cover lines use the layout's post total. Smooth elbow and
                // end cap lines count connector entries rather than summing Quantity. Bolts are
                // two per placed post, matching the two holes CreateBasePlate sets in each plate.
                var fohBom = new List<string>
                {
                    $"34.1620.486.S mid posts CHS48.3×2.6 × {midPosts}  [{PrefixPost}]  [FOH Posts]",
                    $"{capCode} {capLabel} CHS48.3×2.6 × {endPosts}  [{PrefixPost}]  [FOH Posts]",
                    $"FOH base plate 150×90×8 × {posts}  [{PrefixBasePlate}]  [FOH Base plates]",
                    $"34.1900.482.S CHS 48.3×2.0 top/loop × {top}  [{PrefixRail}]  [Mezz Stainless]",
                    $"GLASS-10-TOUGH 10 mm toughened × {glassPlaced}  (Kwik Tuff)  [Mezz Glass]",
                    $"34.3210.480.S glass clamp × {clampQty}  [FOH Clamps]",
                    $"40.3212.000.R rubber × {clampQty * 2}  (2 / clamp)",
                    "40.4010.032.R security pin (packs)",
                    "10.9010.000.A glue",
                    $"34.0140.486.S weld saddle × {layout.Posts.Count}",
                    $"34.1101.480.S base cover × {layout.Posts.Count}",
                    $"34.0610.482.S smooth elbow × {layout.Connectors.Count(c => c.Kind == TalnevelConnectorKind.SmoothElbow)}",
                    $"34.0850.482.S end cap × {layout.Connectors.Count(c => c.Kind == TalnevelConnectorKind.EndCap)}",
                    $"{FastenerCatalog.CskM10x70Stainless.ItemNumber} {FastenerCatalog.CskM10x70Stainless.OrderDescription} × {posts * 2}  (AS GBR CSK ISO 10642, FOH Bolts)",
                };
                return fohBom;
            }

            // The post line quotes the kick slot height computed from the 150 mm base-plate
            // length, rounded to whole millimetres. The M10 set line is two per placed base plate.
            var bom = new List<string>
            {
                $"25SPI mid / 25SPE end posts 50×50×2.5 × {posts}  H=1130 holes 588/1088 slot 13×{TalnevelCalculator.KickSlotHeightMm(BasePlateLengthMm):0}  [{PrefixPost}]",
                $"25SPI base plates {BasePlateLengthMm:0}×{BasePlateWidthMm:0}×{BasePlateThicknessMm:0} × {basePlates}  [{PrefixBasePlate}]",
                $"{FastenerCatalog.SetM10x70.ItemNumber} {FastenerCatalog.SetM10x70.OrderDescription} × {basePlates * 2}  (AS GBR SET)",
                $"160234 CHS 33.7 top/loop × {top}  [{PrefixRail}]",
                $"160234 CHS 33.7 mid/loop × {mid}  [{PrefixRail}]",
                $"25KP02 kick plate × {kicks}  [{PrefixKick}]",
                $"3201502 plastic post cap 50×50×5 × {posts}  [{PrefixPost}]",
            };

            // Sleeve and elbow lines count connector entries from the layout and show the placed
            // totals, which sum Quantity, in brackets. For example, three sleeve connectors of
            // Quantity 1, all placed, give "× 3 (placed 3)". Kick clamps sum Quantity instead.
            // Each line is added only when its layout figure is above zero.
            int sleeveLines = layout.Connectors.Count(c => c.Kind == TalnevelConnectorKind.TubeSleeve);
            int elbowLines = layout.Connectors.Count(c => c.Kind == TalnevelConnectorKind.TubeElbow);
            int extraLines = layout.Connectors.Sum(c => c.Kind is TalnevelConnectorKind.KickStraight or TalnevelConnectorKind.KickCornerInternal or TalnevelConnectorKind.KickCornerExternal ? c.Quantity : 0);
            if (sleeveLines > 0) bom.Add($"16149B sleeve 89 mm × {sleeveLines} (placed {sleevesPlaced})");
            if (elbowLines > 0) bom.Add($"16125B elbow × {elbowLines} (placed {elbowsPlaced})");
            if (extraLines > 0) bom.Add($"25KCB* kick clamp × {extraLines} (placed {extraPlaced})");
            return bom;
        }

        /// <summary>
        /// Creates one SHS50 post from a given candidate. It builds a vertical beam from BottomZ to
        /// TopZ, binds the profile and checks the extents, then writes the beam, applies properties
        /// and rechecks. Finally it cuts the openings and adds the plastic cap. Any throw sends the
        /// caller on to its next candidate.
        /// </summary>
        private static void CreatePost(TalnevelPostStation st, ResolvedProfile resolved, TalnevelResult layout)
        {
            Point3d start = new Point3d(st.X, st.Y, st.BottomZ);
            Point3d end = new Point3d(st.X, st.Y, st.TopZ);
            // The constructor needs a profile name. The candidate's own name is used when present,
            // otherwise the fixed SHS50 seed, and BindProfile then sets the intended section.
            StraightBeam beam = new StraightBeam(!string.IsNullOrWhiteSpace(resolved.ProfName) ? resolved.ProfName : PostSafeSeed(), start, end, Vector3d.kYAxis);
            BindProfile(beam, resolved);

            // Checking before WriteToDb keeps a wrongly sized section from being written at all.
            if (!HasRealShs50(beam, out string? whyNot))
                throw new InvalidOperationException($"SHS50 not bound ({whyNot}).");

            // The reference axis falls back from MidMid to SysSys. If both throw, the beam keeps
            // whatever axis it had and creation carries on.
            try { beam.RefAxis = Beam.eRefAxis.kMidMid; }
            catch
            {
                try { beam.RefAxis = Beam.eRefAxis.kSysSys; } catch { }
            }

            try { beam.Offsets = new Vector2d(0.0, 0.0); } catch { }

            // The layer is applied both before and after WriteToDb, and each attempt swallows its
            // own failure.
            TrySetLayer(beam, "Mezz Handrail posts");
            beam.WriteToDb();
            TrySetLayer(beam, "Mezz Handrail posts");
            AsElementProps.Apply(beam, "HR_Post", "S275", "Galvanised", "Mezz Handrail posts",
                PrefixPost, st.ItemNumber);
            TrySetPrefix(beam, PrefixPost);

            // The same extent check runs on the written beam. Failing it throws to the caller,
            // which then tries the next candidate.
            if (!HasRealShs50(beam, out whyNot))
                throw new InvalidOperationException($"SHS50 lost after WriteToDb ({whyNot}).");

            // Contour-cut the post openings on the SHS50 body: the rail holes and, when kick
            // plates exist, the kick-plate slot.
            try { PunchPostOpenings(beam, st, layout); } catch { }

            // Plastic post cap = 5 mm thick plastic plate on top of the SHS50 post head.
            CreatePlasticPostCap(st, layout);
        }

        /// <summary>
        /// Makes a 5 mm plastic cap plate centred on the post, with corners 25 mm from the centre
        /// along the run and perpendicular directions (50 × 50 mm) and corner points at TopZ + 5.
        /// Its exceptions propagate out of CreatePost, so a cap failure makes the whole post
        /// attempt fail.
        /// </summary>
        private static void CreatePlasticPostCap(TalnevelPostStation st, TalnevelResult layout)
        {
            double ux = layout.RunDirX, uy = layout.RunDirY, px = layout.PerpX, py = layout.PerpY;
            double inset = BasePlateHoleEndInsetMm;
            double capThickness = 5.0;
            double zTop = st.TopZ + capThickness;
            // Maps local (perp, run) offsets to world points through the layout's run and
            // perpendicular directions. With run along +X and perp along +Y, Corner(-25, -25) is
            // (X − 25, Y − 25).
            Point3d Corner(double perp, double run) => new Point3d(
                st.X + (px * perp) + (ux * run),
                st.Y + (py * perp) + (uy * run),
                zTop);
            Point3d[] corners =
            {
                Corner(-inset, -inset), Corner(inset, -inset), Corner(inset, inset), Corner(-inset, inset),
            };
            var plane = new Plane(corners[0], Vector3d.kXAxis, Vector3d.kYAxis);
            Plate cap = new Plate(plane, corners);
            cap.Thickness = capThickness;
            TrySetLayer(cap, "Mezz Handrail posts");
            cap.WriteToDb();
            cap.Portioning = 0.0;
            AsElementProps.Apply(cap, "HR_Fitting", "Plastic", null, "Mezz Handrail posts",
                PrefixPost, "3201502");
            TrySetLayer(cap, "Mezz Handrail posts");
            TrySetPrefix(cap, PrefixPost);
        }

        /// <summary>
        /// Cuts round pass-through holes for the rails and, when the layout has kick plates, a
        /// kick-plate slot, all oriented by the run direction. CreatePost calls it inside an empty
        /// catch, so a failure here leaves the post placed but without openings.
        /// </summary>
        private static void PunchPostOpenings(StraightBeam beam, TalnevelPostStation st, TalnevelResult layout)
        {
            var runAxis = new Vector3d(layout.RunDirX, layout.RunDirY, 0.0);
            // The top-rail hole is always added, at the station's X and Y and the layout's
            // TopRailZ.
            var holes = new List<(double x, double y, double z)>
            {
                (st.X, st.Y, layout.TopRailZ),
            };
            // The mid-rail hole is added only when it lies more than 20 mm inside both post ends.
            // With BottomZ 0 and TopZ 1100 it accepts MidRailZ strictly between 20 and 1080, and
            // drops MidRailZ 10.
            if (layout.MidRailZ > st.BottomZ + 20.0 && layout.MidRailZ < st.TopZ - 20.0)
            {
                holes.Add((st.X, st.Y, layout.MidRailZ));
            }

            BeamContourFeatures.AddRoundPassThroughHoles(beam, holes, runAxis, Vector3d.kZAxis, 35.0, 50.0);

            if (layout.KickSegments.Count == 0)
            {
                return;
            }

            // Slot height is derived from the kick plate height, and its centre from the kick
            // bottom and that height, both through TalnevelCalculator, so the slot follows the
            // layout's kick levels.
            double slotHeight = TalnevelCalculator.KickSlotHeightMm(
                layout.KickTopZ - layout.KickBottomZ);
            double slotCenterZ = TalnevelCalculator.KickSlotCenterZ(layout.KickBottomZ, slotHeight);
            BeamContourFeatures.AddKickPlateSlot(
                beam, st.X, st.Y, slotCenterZ, runAxis, slotHeight, 13.0, 50.0);
        }

        /// <summary>
        /// Places the base plate under one post as a rectangle in the run/perpendicular frame, then
        /// adds two bolts. The foh flag switches layer, material and coating, and picks the
        /// countersunk bolt set instead of the M10 set.
        /// </summary>
        private static void CreateBasePlate(TalnevelPostStation st, TalnevelResult layout, bool foh = false)
        {
            double ux = layout.RunDirX, uy = layout.RunDirY, px = layout.PerpX, py = layout.PerpY;
            // The plate is 90 mm (BasePlateWidthMm) along the run and 150 mm (BasePlateLengthMm)
            // across it.
            double halfAlong = BasePlateWidthMm / 2.0;   // run direction (90)
            double halfAcross = BasePlateLengthMm / 2.0;   // perpendicular (150)
            double thickness = BasePlateThicknessMm;
            // Corner points sit one plate thickness above DeckTopZ.
            double zTop = st.DeckTopZ + thickness;

            Point3d Corner(double perp, double run) => new Point3d(
                st.X + (px * perp) + (ux * run),
                st.Y + (py * perp) + (uy * run),
                zTop);

            Point3d[] corners =
            {
                Corner(-halfAcross, -halfAlong), Corner(halfAcross, -halfAlong),
                Corner(halfAcross, halfAlong), Corner(-halfAcross, halfAlong),
            };

            var plane = new Plane(corners[0], Vector3d.kXAxis, Vector3d.kYAxis);
            Plate plate = new Plate(plane, corners);
            plate.Thickness = thickness;

            string bpLayer = foh ? "FOH Base plates" : "Mezz Handrail posts";
            string bpMaterial = foh ? "1.4301" : "S275";
            string? bpCoating = foh ? null : "Galvanised";
            TrySetLayer(plate, bpLayer);
            plate.WriteToDb();
            plate.Portioning = 0.0;
            AsElementProps.Apply(plate, "Baseplate", bpMaterial, bpCoating,
                bpLayer, PrefixBasePlate, null);
            TrySetLayer(plate, bpLayer);
            TrySetPrefix(plate, PrefixBasePlate);

            // Bolt points lie on the perpendicular line through the post centre at ±(75 − 25) =
            // ±50 mm. With perp along +Y they are (X, Y + 50) and (X, Y − 50).
            double holeInset = halfAcross - BasePlateHoleEndInsetMm;
            double z = zTop;
            var points = new List<(double x, double y, double z)>
            {
                (st.X + (px * holeInset), st.Y + (py * holeInset), z),
                (st.X - (px * holeInset), st.Y - (py * holeInset), z),
            };

            var perpDir = new Vector3d(px, py, 0.0);
            var runDir = new Vector3d(ux, uy, 0.0);
            // Both bolt helpers receive the same two points and the plate's perpendicular and run
            // directions.
            if (foh)
                BoltCreator.AddTalnevelFohCskOnPlate(plate, points, perpDir, runDir);
            else
                BoltCreator.AddTalnevelM10SetOnPlate(plate, points, perpDir, runDir);
        }

        /// <summary>
        /// Creates one rail between the segment's start and end points with an already chosen
        /// candidate. The beam is seeded with RailSafeSeed and then rebound. FOH rails are checked
        /// by extents (48.3 ± 10 mm) before and after writing; other rails are checked only by a
        /// 33.7 name match after writing.
        /// </summary>
        private static void CreateRail(TalnevelRailSegment seg, ResolvedProfile resolved, TalnevelInput input)
        {
            Point3d start = new Point3d(seg.X0, seg.Y0, seg.Z0);
            Point3d end = new Point3d(seg.X1, seg.Y1, seg.Z1);
            string profName = RailSafeSeed();
            Vector3d orientation = ResolveOrientation(start, end);
            StraightBeam beam = new StraightBeam(profName, start, end, orientation);
            BindProfile(beam, resolved);

            try { beam.RefAxis = Beam.eRefAxis.kMidMid; }
            catch
            {
                try { beam.RefAxis = Beam.eRefAxis.kSysSys; } catch { }
            }
            try { beam.Offsets = new Vector2d(0.0, 0.0); } catch { }

            bool fohRail = input.IsFoh;
            // For FOH rails a wrong section is rejected before WriteToDb; the non-FOH name check
            // runs only after writing.
            if (fohRail && !HasRealChsOd(beam, 48.3, out string? why483))
                throw new InvalidOperationException($"CHS 48.3 rail not bound ({why483}).");

            bool mid = seg.Kind == TalnevelRailKind.Mid || seg.Kind == TalnevelRailKind.LoopMid;
            // All FOH rails share one stainless layer. Non-FOH rails go to the mid or top layer by
            // kind, and the class follows the kind in both modes.
            string railLayer = fohRail ? "Mezz Stainless" : (mid ? "Mezz Handrail mid" : "Mezz Handrail top");
            string railClass = mid ? "HR_MidRail" : "HR_HandRail";
            string railMaterial = fohRail ? "1.4301" : "S275";
            string? railCoating = fohRail ? null : "Galvanised";
            // A blank segment item number falls back to the default rail code for the mode.
            string railItem = string.IsNullOrWhiteSpace(seg.ItemNumber) ? (fohRail ? "34.1900.482.S" : "160234") : seg.ItemNumber;
            TrySetLayer(beam, railLayer);
            beam.WriteToDb();
            TrySetLayer(beam, railLayer);
            AsElementProps.Apply(beam, railClass, railMaterial, railCoating,
                railLayer, PrefixRail, railItem);
            TrySetPrefix(beam, PrefixRail);

            if (fohRail)
            {
                if (!HasRealChsOd(beam, 48.3, out string? whyAfter))
                    throw new InvalidOperationException($"CHS 48.3 rail not bound ({whyAfter}).");
            }
            else if (!LooksLikeChs337(beam, out var why337))
                throw new InvalidOperationException($"CHS 33.7 not bound ({why337}).");
        }

        /// <summary>
        /// Creates one FOH post by trying each CHS 48.3 candidate in turn. A candidate is accepted
        /// when it binds, passes the extent check before and after WriteToDb and receives its
        /// properties. When every candidate fails, the last exception is rethrown, so the caller's
        /// error line shows the final candidate's reason.
        /// </summary>
        private static void CreateFohPost(TalnevelPostStation st, TalnevelResult layout)
        {
            Exception? last = null;
            foreach (ResolvedProfile cand in FohPostCandidates())
            {
                try
                {
                    Point3d start = new Point3d(st.X, st.Y, st.BottomZ);
                    Point3d end = new Point3d(st.X, st.Y, st.TopZ);
                    string profName = RailSafeSeed();
                    StraightBeam beam = new StraightBeam(profName, start, end, Vector3d.kYAxis);
                    BindProfile(beam, cand);

                    // Unlike CreatePost there is no SysSys fallback; a failed MidMid assignment is
                    // ignored.
                    try { beam.RefAxis = Beam.eRefAxis.kMidMid; }
                    catch { }
                    try { beam.Offsets = new Vector2d(0.0, 0.0); } catch { }

                    if (!HasRealChsOd(beam, 48.3, out string? postWhy48))
                        throw new InvalidOperationException($"CHS 48.3 post not bound ({postWhy48}).");

                    TrySetLayer(beam, "FOH Posts");
                    beam.WriteToDb();
                    TrySetLayer(beam, "FOH Posts");
                    AsElementProps.Apply(beam, "HR_Post", "1.4301", null, "FOH Posts",
                        PrefixPost, st.ItemNumber);
                    TrySetPrefix(beam, PrefixPost);

                    // A written post that no longer measures as 48.3 is deleted before throwing,
                    // so moving to the next candidate does not leave an extra beam at this
                    // station. A failure of the delete itself is ignored.
                    if (!HasRealChsOd(beam, 48.3, out postWhy48))
                    {
                        try { beam.DelFromDb(); } catch { }
                        throw new InvalidOperationException($"CHS 48.3 post lost after WriteToDb ({postWhy48}).");
                    }

                    return;
                }
                catch (Exception ex)
                {
                    last = ex;
                }
            }

            throw last ?? new InvalidOperationException(st.ItemNumber + " FOH post failed (" + FohNativeStandingChs + ").");
        }

        /// <summary>
        /// Places one glass panel as a vertical plate between the panel end points, pulled in from
        /// each post centre by the catalogue inset. With an inset of 30 mm, a panel from (0,0) to
        /// (1200,0) spans x = 30 to 1170. Runs under 10 mm are rejected before the unit direction
        /// is computed, which also keeps the division away from zero.
        /// </summary>
        private static void CreateGlass(TalnevelGlassPanel g)
        {
            double dx = g.X1 - g.X0;
            double dy = g.Y1 - g.Y0;
            double len = Math.Sqrt((dx * dx) + (dy * dy));
            if (len < 10.0) throw new InvalidOperationException("Glass panel too short.");
            double ux = dx / len, uy = dy / len;
            double inset = HandrailCatalog.FohGlassInsetFromPostCentreMm;
            double x0 = g.X0 + (ux * inset), y0 = g.Y0 + (uy * inset), x1 = g.X1 - (ux * inset), y1 = g.Y1 - (uy * inset);
            var origin = new Point3d(x0, y0, g.BottomZ);
            var normal = new Vector3d(ux, uy, 0.0);
            var plane = new Plane(origin, normal, Vector3d.kZAxis);
            Point3d[] corners =
            {
                new Point3d(x0, y0, g.BottomZ),
                new Point3d(x1, y1, g.BottomZ),
                new Point3d(x1, y1, g.TopZ),
                new Point3d(x0, y0, g.TopZ),
            };
            Plate panel = new Plate(plane, corners);
            panel.Thickness = g.ThicknessMm;
            // Portioning is set by reflection. A missing property or a throwing setter leaves the
            // panel as it is and creation continues.
            try { panel.GetType().GetProperty("Portioning")?.SetValue(panel, 0.5); } catch { }
            TrySetLayer(panel, "Mezz Glass");
            panel.WriteToDb();
            TrySetLayer(panel, "Mezz Glass");
            AsElementProps.Apply(panel, "Plate", "Glass", null, "Mezz Glass",
                PrefixGlass, g.ItemNumber);
            TrySetPrefix(panel, PrefixGlass);
        }

        /// <summary>
        /// Places one FOH fitting from the catalogue by part code. There is no synthetic fallback,
        /// so an unplaced fitting throws and is recorded as an error. The kind selects the axis
        /// rule passed on; end caps match none of the flags and get the default frame.
        /// </summary>
        private static void CreateFohFitting(TalnevelConnector c, TalnevelResult layout)
        {
            string sku = string.IsNullOrWhiteSpace(c.PartCode) ? "" : c.PartCode.Trim();
            // A blank part code places nothing and throws, so the caller does not count it.
            if (sku.Length == 0) throw new InvalidOperationException("FOH fitting has no part code.");
            bool elbow = c.Kind == TalnevelConnectorKind.SmoothElbow;
            bool clamp = c.Kind == TalnevelConnectorKind.GlassClamp;
            bool saddleOrCover = c.Kind == TalnevelConnectorKind.WeldSaddle || c.Kind == TalnevelConnectorKind.BaseCover;
            bool placed = TryPlaceSpecialFitting(c, sku, layout,
                sleeveAlongRail: false,
                elbowSockets: elbow,
                fohGlassClamp: clamp,
                fohSaddleOrCover: saddleOrCover,
                material: "1.4301",
                coating: null,
                layer: FohLayerFor(c.Kind));
            if (!placed)
                throw new InvalidOperationException(sku + " FOH fitting could not be placed.");
        }

        /// <summary>
        /// Maps each FOH connector kind to its layer; any other kind falls back to the general FOH
        /// handrail layer.
        /// </summary>
        private static string FohLayerFor(TalnevelConnectorKind kind)
        {
            return kind switch
            {
                TalnevelConnectorKind.GlassClamp => "FOH Clamps",
                TalnevelConnectorKind.WeldSaddle => "FOH Saddles",
                TalnevelConnectorKind.BaseCover => "FOH Covers",
                TalnevelConnectorKind.SmoothElbow => "FOH Elbows",
                TalnevelConnectorKind.EndCap => "FOH Caps",
                _ => "FOH Handrail",
            };
        }

        /// <summary>
        /// Creates one kick plate spanning the segment in plan between BottomZ and TopZ. A
        /// KickThicknessMm of zero or less falls back to 6 mm, and runs under 10 mm are rejected.
        /// </summary>
        private static void CreateKick(TalnevelKickSegment seg, TalnevelInput input)
        {
            double thickness = input.KickThicknessMm > 0 ? input.KickThicknessMm : 6.0;
            double dx = seg.X1 - seg.X0, dy = seg.Y1 - seg.Y0;
            double len = Math.Sqrt((dx * dx) + (dy * dy));
            if (len < 10.0) throw new InvalidOperationException("Kick plate run too short.");
            double ux = dx / len, uy = dy / len;
            double z0 = seg.BottomZ, z1 = seg.TopZ;
            var origin = new Point3d(seg.X0, seg.Y0, z0);
            var normal = new Vector3d(ux, uy, 0.0);
            var plane = new Plane(origin, normal, Vector3d.kZAxis);
            Point3d[] corners =
            {
                new Point3d(seg.X0, seg.Y0, z0), new Point3d(seg.X1, seg.Y1, z0),
                new Point3d(seg.X1, seg.Y1, z1), new Point3d(seg.X0, seg.Y0, z1),
            };
            Plate plate = new Plate(plane, corners);
            plate.Thickness = thickness;
            try { plate.GetType().GetProperty("Portioning")?.SetValue(plate, 0.5); } catch { }
            TrySetLayer(plate, "Mezz Kick plate");
            plate.WriteToDb();
            TrySetLayer(plate, "Mezz Kick plate");
            AsElementProps.Apply(plate, "Plate", "S275", "Galvanised", "Mezz Kick plate",
                PrefixKick, "25KP02");
            TrySetPrefix(plate, PrefixKick);
        }

        /// <summary>
        /// Tries the catalogue sleeve first. If that returns false, it builds a fallback tube
        /// centred on the connector, 44.5 mm each way along Dir, which is 89 mm long when Dir is a
        /// unit vector.
        /// </summary>
        private static void CreateSleeve(TalnevelConnector c, TalnevelResult layout)
        {
            if (TryPlaceSpecialFitting(c, "16149B", layout, sleeveAlongRail: true))
            {
                return;
            }

            double half = 44.5;
            var a = new Point3d(c.X - (c.DirX * half), c.Y - (c.DirY * half), c.Z - (c.DirZ * half));
            var b = new Point3d(c.X + (c.DirX * half), c.Y + (c.DirY * half), c.Z + (c.DirZ * half));
            CreateFittingChs(a, b, PrefixFitting, "16149B");
        }

        /// <summary>
        /// Tries the catalogue elbow first. Otherwise it builds two 48 mm tube legs meeting at the
        /// connector point: the first comes in along −Dir, and the second leaves along Dir2.
        /// </summary>
        private static void CreateElbow(TalnevelConnector c, TalnevelResult layout)
        {
            if (TryPlaceSpecialFitting(c, "16125B", layout, elbowSockets: true))
            {
                return;
            }

            double len = 48.0;
            var corner = new Point3d(c.X, c.Y, c.Z);
            var a = new Point3d(c.X - (c.DirX * len), c.Y - (c.DirY * len), c.Z - (c.DirZ * len));
            var b = new Point3d(c.X + (c.Dir2X * len), c.Y + (c.Dir2Y * len), c.Z + (c.Dir2Z * len));
            CreateFittingChs(a, corner, PrefixFitting, "16125B");
            CreateFittingChs(corner, b, PrefixFitting, "16125B");
        }

        /// <summary>
        /// Only copy 0 with a non-blank part code tries the catalogue part, and a success ends the
        /// call. Every other copy, and copy 0 when placement fails, becomes a plate 80 mm long
        /// along the plan Dir, 30 mm tall about the connector Z and 6 mm thick. Each copy is
        /// shifted 18 mm along Dir, so copy 2 is centred 36 mm from the connector.
        /// </summary>
        private static void CreateKickClamp(TalnevelConnector c, int copyIndex, TalnevelResult layout)
        {
            string sku = string.IsNullOrWhiteSpace(c.PartCode) ? "" : c.PartCode.Trim();
            if (copyIndex == 0 && sku.Length > 0 && TryPlaceSpecialFitting(c, sku, layout))
            {
                return;
            }

            double half = 40.0;
            double clampedThickness = 15.0;
            double ux = c.DirX, uy = c.DirY;
            double rowOffset = copyIndex * 18.0;
            double x = c.X + (ux * rowOffset), y = c.Y + (uy * rowOffset);
            double z0 = c.Z - clampedThickness, z1 = c.Z + clampedThickness;
            var origin = new Plane(new Point3d(x - (ux * half), y - (uy * half), z0), new Vector3d(ux, uy, 0.0), Vector3d.kZAxis);
            Point3d[] corners =
            {
                new Point3d(x - (ux * half), y - (uy * half), z0),
                new Point3d(x + (ux * half), y + (uy * half), z0),
                new Point3d(x + (ux * half), y + (uy * half), z1),
                new Point3d(x - (ux * half), y - (uy * half), z1),
            };
            Plate plate = new Plate(origin, corners);
            plate.Thickness = 6.0;
            try { plate.GetType().GetProperty("Portioning")?.SetValue(plate, 0.5); } catch { }
            TrySetLayer(plate, "Mezz Handrail joints");
            plate.WriteToDb();
            TrySetLayer(plate, "Mezz Handrail joints");
            AsElementProps.Apply(plate, "HR_Fitting", "S275", "Galvanised", "Mezz Handrail joints",
                PrefixKickClamp, c.PartCode);
            TrySetPrefix(plate, PrefixKickClamp);
        }

        /// <summary>
        /// Asks SpecialPartInserter to place a catalogue part at the connector point in an axis
        /// frame chosen by the flags. The flags are tested in order (sleeve, elbow, glass clamp,
        /// saddle/cover), so the first true one wins. A null material, coating or layer falls back
        /// to S275, Galvanised and the handrail joints layer. The method returns true when the
        /// inserter's result is non-null.
        /// </summary>
        private static bool TryPlaceSpecialFitting(TalnevelConnector c,
            string sku,
            TalnevelResult layout,
            bool sleeveAlongRail = false,
            bool elbowSockets = false,
            bool fohGlassClamp = false,
            bool fohSaddleOrCover = false,
            string? material = null,
            string? coating = null,
            string? layer = null)
        {
            var origin = new Point3d(c.X, c.Y, c.Z);
            Vector3d xAxis, yAxis, zAxis;
            double perpX = layout.PerpX, perpY = layout.PerpY;

            if (sleeveAlongRail)
            {
                // Sleeve axis = rail run direction.
                var a = TalnevelFittingAxes.SleeveAlongRail(c.DirX, c.DirY, c.DirZ, perpX, perpY);
                xAxis = new Vector3d(a.Xx, a.Xy, a.Xz);
                yAxis = new Vector3d(a.Yx, a.Yy, a.Yz);
                zAxis = new Vector3d(a.Zx, a.Zy, a.Zz);
            }
            else if (elbowSockets)
            {
                var a = TalnevelFittingAxes.ElbowSockets(c.DirX, c.DirY, c.DirZ, c.Dir2X, c.Dir2Y, c.Dir2Z, perpX, perpY);
                xAxis = new Vector3d(a.Xx, a.Xy, a.Xz);
                yAxis = new Vector3d(a.Yx, a.Yy, a.Yz);
                zAxis = new Vector3d(a.Zx, a.Zy, a.Zz);
            }
            else if (fohGlassClamp)
            {
                var a = TalnevelFittingAxes.FohGlassClamp(c.DirX, c.DirY);
                xAxis = new Vector3d(a.Xx, a.Xy, a.Xz);
                yAxis = new Vector3d(a.Yx, a.Yy, a.Yz);
                zAxis = new Vector3d(a.Zx, a.Zy, a.Zz);
            }
            else if (fohSaddleOrCover)
            {
                var a = TalnevelFittingAxes.FohSaddleOrCover(c.DirX, c.DirY);
                xAxis = new Vector3d(a.Xx, a.Xy, a.Xz);
                yAxis = new Vector3d(a.Yx, a.Yy, a.Yz);
                zAxis = new Vector3d(a.Zx, a.Zy, a.Zz);
            }
            else
            {
                // Default frame: x follows Dir, or its plan part when Dir is near zero. y follows
                // Dir2 when that is longer than 1e-6, otherwise Dir turned 90° in plan, so Dir
                // (1,0,0) gives y = (0,1,0). z is world Z.
                xAxis = new Vector3d(c.DirX, c.DirY, c.DirZ);
                if (xAxis.GetLength() < 1e-9) xAxis = new Vector3d(c.DirX, c.DirY, 0.0);
                var under = new Vector3d(c.Dir2X, c.Dir2Y, c.Dir2Z);
                yAxis = under.GetLength() > 1e-6 ? under : new Vector3d(-c.DirY, c.DirX, 0.0);
                zAxis = Vector3d.kZAxis;
            }

            var result = SpecialPartInserter.TryPlaceSku(
                sku,
                origin,
                xAxis,
                yAxis,
                zAxis,
                "HR_Fitting",
                material ?? "S275",
                coating ?? "Galvanised",
                layer ?? "Mezz Handrail joints",
                PrefixFitting,
                sku,
                true);

            return result != null;
        }

        /// <summary>Fallback synthetic CHS tube (used only when a catalogued fitting SKU is unavailable).</summary>
        private static void CreateFittingChs(Point3d start, Point3d end, string prefix, string code, bool foh = false)
        {
            // Tries each candidate in order and returns after the first one that writes. Unlike
            // posts and rails there is no size check, so any candidate that binds and writes is
            // accepted. If none works, the last exception is rethrown.
            Exception? last = null;
            foreach (ResolvedProfile cand in foh ? FohRailCandidates() : FittingChsCandidates())
            {
                try
                {
                    // The candidate's name seeds the constructor when present, and BindProfile
                    // then rebinds the same candidate.
                    string profName = !string.IsNullOrWhiteSpace(cand.ProfName) ? cand.ProfName! : RailSafeSeed();
                    Vector3d orientation = ResolveOrientation(start, end);
                    StraightBeam beam = new StraightBeam(profName, start, end, orientation);
                    BindProfile(beam, cand);
                    try { beam.RefAxis = Beam.eRefAxis.kMidMid; } catch { }
                    try { beam.Offsets = new Vector2d(0.0, 0.0); } catch { }

                    string railLayer = foh ? "FOH Handrail" : "Mezz Handrail joints";
                    string railMat = foh ? "1.4301" : "S275";
                    string? railCoat = foh ? null : "Galvanised";
                    TrySetLayer(beam, railLayer);
                    beam.WriteToDb();
                    TrySetLayer(beam, railLayer);
                    AsElementProps.Apply(beam, "HR_Fitting", railMat, railCoat, railLayer,
                        prefix, code);
                    TrySetPrefix(beam, prefix);
                    return;
                }
                catch (Exception ex)
                {
                    last = ex;
                }
            }

            throw last ?? new InvalidOperationException(code + " fitting CHS bind failed.");
        }

        /// <summary>
        /// Binds the candidate section in up to three ways. With both section type and name, it
        /// first tries ChangeProfile, taking a zero return as success, then assigns the composed
        /// key type + separator + name. Only when both fail, or the pair is incomplete, is the
        /// plain ProfName assigned, and only that step throws. With nothing usable the beam keeps
        /// its seed profile, and the callers' checks then judge it.
        /// </summary>
        private static void BindProfile(StraightBeam beam, ResolvedProfile resolved)
        {
            if (!string.IsNullOrWhiteSpace(resolved.SectionType) && !string.IsNullOrWhiteSpace(resolved.SectionName))
            {
                try
                {
                    if (beam.ChangeProfile(resolved.SectionType!, resolved.SectionName!) == 0)
                        return;
                }
                catch { }

                try
                {
                    beam.ProfName = resolved.SectionType + ProfileKeySeparator + resolved.SectionName;
                    return;
                }
                catch
                {
                }
            }

            if (!string.IsNullOrWhiteSpace(resolved.ProfName))
            {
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
        }

        /// <summary>
        /// Accepts the bound section as SHS50 when the largest and the middle of the three
        /// profile-extent spans both lie in 40–70 mm. Spans 50, 50, 0 give 50 and 50 and pass,
        /// while a 33.7 tube gives 33.7 and fails. A null profile type or a throwing extent read
        /// returns false, with the reason in whyNot.
        /// </summary>
        private static bool HasRealShs50(StraightBeam beam, out string? whyNot)
        {
            whyNot = null;
            // The names only feed the failure text. SafeGet keeps a throwing getter from breaking
            // the check.
            string sectionName = SafeGet(() => beam.ProfSectionName);
            string profName = SafeGet(() => beam.ProfName);
            string sectionType = SafeGet(() => beam.ProfSectionType);

            ProfileType? pt = null;
            try { pt = beam.GetProfType(); }
            catch { }

            if (pt == null)
            {
                whyNot = $"GetProfType() null ({sectionType}/{sectionName} '{profName}')";
                return false;
            }

            // The profile type is disposed when this block exits, on every path.
            using (pt)
            {
                try
                {
                    pt.GetGeomExtents(out Point3d mn, out Point3d mx);
                    double dx = Math.Abs(mx.x - mn.x), dy = Math.Abs(mx.y - mn.y), dz = Math.Abs(mx.z - mn.z);
                    double mid = Math.Max(dx, Math.Max(dy, dz));
                    double med = Median3(dx, dy, dz);
                    if (mid < 40.0 || mid > 70.0 || med < 40.0 || med > 70.0)
                    {
                        whyNot = $"extents dx={dx:0.#} dy={dy:0.#} dz={dz:0.#} ({sectionType}/{sectionName})";
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    whyNot = ex.Message;
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Name-only check: true when the section name, profile name or bound run name contains
        /// 33.7 or 33,7.
        /// </summary>
        private static bool LooksLikeChs337(StraightBeam beam, out string? whyNot)
            => LooksLikeChsName(beam, "33.7", "33,7", out whyNot);

        private static bool LooksLikeChs483(StraightBeam beam, out string? whyNot)
            => LooksLikeChsName(beam, "48.3", "48,3", out whyNot);

        /// <summary>
        /// Uses the same extent rule as HasRealShs50, with a window of the outside diameter ± 10
        /// mm. For 48.3 that is 38.3–58.3, so 42.4 and 48.3 tubes pass while 33.7 and 60.3 fail.
        /// </summary>
        private static bool HasRealChsOd(StraightBeam beam, double odMm, out string? whyNot)
        {
            whyNot = null;
            string sectionName = SafeGet(() => beam.ProfSectionName);
            string profName = SafeGet(() => beam.ProfName);
            string sectionType = SafeGet(() => beam.ProfSectionType);

            ProfileType? pt = null;
            try { pt = beam.GetProfType(); }
            catch { }

            if (pt == null)
            {
                whyNot = $"GetProfType() null ({sectionType}/{sectionName} '{profName}')";
                return false;
            }

            using (pt)
            {
                try
                {
                    pt.GetGeomExtents(out Point3d mn, out Point3d mx);
                    double dx = Math.Abs(mx.x - mn.x), dy = Math.Abs(mx.y - mn.y), dz = Math.Abs(mx.z - mn.z);
                    double mid = Math.Max(dx, Math.Max(dy, dz));
                    double med = Median3(dx, dy, dz);
                    double lo = odMm - 10.0, hi = odMm + 10.0;
                    if (mid < lo || mid > hi || med < lo || med > hi)
                    {
                        whyNot = $"extents dx={dx:0.#} dy={dy:0.#} dz={dz:0.#} want Ø{odMm:0.#} " +
                                 $"({sectionType}/{sectionName} '{profName}')";
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    whyNot = ex.Message;
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Matches either decimal form, case-insensitively, first against the section and profile
        /// names and then against the run name of the bound profile type. An exception while
        /// reading the profile type is ignored, and the check then fails with the names in whyNot.
        /// </summary>
        private static bool LooksLikeChsName(StraightBeam beam, string a, string b, out string? whyNot)
        {
            whyNot = null;
            string sectionName = SafeGet(() => beam.ProfSectionName);
            string profName = SafeGet(() => beam.ProfName);
            string sectionType = SafeGet(() => beam.ProfSectionType);
            if (NameHas(sectionName, a, b) || NameHas(profName, a, b))
                return true;

            try
            {
                using ProfileType? pt = beam.GetProfType();
                if (pt != null)
                {
                    string bound = string.Empty;
                    try { bound = pt.RunName?.Trim() ?? string.Empty; } catch { }
                    if (NameHas(bound, a, b))
                        return true;
                }
            }
            catch { }

            whyNot = $"section='{sectionType}/{sectionName}' prof='{profName}'";
            return false;
        }

        /// <summary>
        /// Plain substring test, so the digits match anywhere in the name; blank names never match.
        /// </summary>
        private static bool NameHas(string? name, string a, string b) =>
            !string.IsNullOrWhiteSpace(name) && (name.IndexOf(a, StringComparison.OrdinalIgnoreCase) >= 0
                                                 || name.IndexOf(b, StringComparison.OrdinalIgnoreCase) >= 0);

        private static bool LooksLike337Name(string? name) => NameHas(name, "33.7", "33,7");

        /// <summary>
        /// SHS50 post candidates: fixed profile names first, then catalogue lookups by size.
        /// </summary>
        private static IEnumerable<ResolvedProfile> PostCandidates()
        {
            // Fixed candidates are tried in this order. Each carries the composed key as ProfName,
            // plus its section type and name separately for ChangeProfile.
            yield return new ResolvedProfile(
                "Sections_square_cold BS EN10210-2 1990#@§@#SHS50X2.5",
                "Sections_square_cold BS EN10210-2 1990", "SHS50X2.5");
            yield return new ResolvedProfile(
                "Sections_square_cold BS EN10219-2 1997#@§@#SHScf50X2.5",
                "Sections_square_cold BS EN10219-2 1997", "SHScf50X2.5");
            yield return new ResolvedProfile(
                "UK Advance Celsius SHS#@§@#SHSc50x4",
                "UK Advance Celsius SHS", "SHSc50x4");
            yield return new ResolvedProfile(
                "Sections_square_cold BS EN10210-2 1990#@§@#SHS50X4",
                "Sections_square_cold BS EN10210-2 1990", "SHS50X4");

            // Catalogue fallback: each size is queried with GetFirstProfileName under every listed
            // shape code. Each hit is yielded with its section class when one can be read,
            // otherwise with an empty type and the size as its name. One size can yield several
            // entries under different shapes.
            foreach (string size in new[] { "SHS50X2.5", "SHScf50X2.5", "SHSc50x4", "SHS50X4" })
            {
                foreach (string shape in new[] { "H", "W", "O", "P", "R", "C" })
                {
                    ResolvedProfile? hit = null;
                    try
                    {
                        using ProfileName? pn = ProfilesManager.GetFirstProfileName(size, shape);
                        // Leaving the try through continue still disposes pn, through the using
                        // declaration.
                        if (pn == null || string.IsNullOrWhiteSpace(pn.Name))
                            continue;
                        string st = "";
                        string sn = size;
                        try
                        {
                            using (ProfileType? pt = ProfilesManager.GetProfileType(pn))
                            {
                                if (pt != null)
                                {
                                    pt.GetSectionClass(out string secType, out string secName);
                                    if (!string.IsNullOrWhiteSpace(secType)) st = secType.Trim();
                                    if (!string.IsNullOrWhiteSpace(secName)) sn = secName.Trim();
                                }
                            }
                        }
                        catch { }

                        hit = new ResolvedProfile(pn.Name.Trim(), st, sn);
                    }
                    catch { }

                    if (hit != null)
                        yield return hit;
                }
            }
        }

        /// <summary>
        /// Three fixed 48.3 sections come first, then the filtered catalogue lookup.
        /// </summary>
        private static IEnumerable<ResolvedProfile> FohPostCandidates()
        {
            yield return new ResolvedProfile("CircularHollow BS EN10210-2 1990#@§@#Ch48.3x2.6", "CircularHollow BS EN10210-2 1990", "Ch48.3x2.6");
            yield return new ResolvedProfile("CircularHollow BS EN10210-2 1990#@§@#Ch48.3x2.5", "CircularHollow BS EN10210-2 1990", "Ch48.3x2.5");
            yield return new ResolvedProfile("CircularHollow BS EN10210-2 1990#@§@#Ch48.3x3.2", "CircularHollow BS EN10210-2 1990", "Ch48.3x3.2");
            foreach (ResolvedProfile fb in Chs483LookupFallbacks())
                yield return fb;
        }

        /// <summary>
        /// Rails start with the EN10219 sections before the EN10210 ones, then use the same
        /// filtered lookup as the posts.
        /// </summary>
        private static IEnumerable<ResolvedProfile> FohRailCandidates()
        {
            yield return new ResolvedProfile("CircularHollow BS EN10219-2 1997#@§@#Cc48.3x2", "CircularHollow BS EN10219-2 1997", "Cc48.3x2");
            yield return new ResolvedProfile("CircularHollow BS EN10219-2 1997#@§@#Cc48.3x2.5", "CircularHollow BS EN10219-2 1997", "Cc48.3x2.5");
            yield return new ResolvedProfile("CircularHollow BS EN10210-2 1990#@§@#Ch48.3x2.5", "CircularHollow BS EN10210-2 1990", "Ch48.3x2.5");
            yield return new ResolvedProfile("CircularHollow BS EN10210-2 1990#@§@#Ch48.3x2.6", "CircularHollow BS EN10210-2 1990", "Ch48.3x2.6");
            yield return new ResolvedProfile("CircularHollow BS EN10210-2 1990#@§@#Ch48.3x3.2", "CircularHollow BS EN10210-2 1990", "Ch48.3x3.2");
            foreach (ResolvedProfile fb in Chs483LookupFallbacks())
                yield return fb;
        }

        /// <summary>Token lookup for CHS 48.3 — skips ghost 10210×2.0 handrail CHS.</summary>
        private static IEnumerable<ResolvedProfile> Chs483LookupFallbacks()
        {
            // Sizes are queried in the listed order, and each hit passes the exclusion test before
            // it is yielded.
            foreach (ResolvedProfile p in LookupProfileSizes("Cc48.3x2", "Cc48.3x2.5", "Ch48.3x2.6", "Ch48.3x2.5", "Ch48.3x3.2", "Ch48.3x4", "CHS48.3x2.6", "CHS48.3x3.2"))
            {
                if (!IsGhostHotFinishedChs483x20(p))
                    yield return p;
            }
        }

        /// <summary>
        /// Excludes a candidate whose combined names mention 10210 together with a 48.3 × 2.0 size
        /// in dot or comma form. An EN10210 "Ch48.3x2.0" is dropped, while an EN10219 "Cc48.3x2"
        /// passes.
        /// </summary>
        private static bool IsGhostHotFinishedChs483x20(ResolvedProfile p)
        {
            string s = $"{p.ProfName} {p.SectionType} {p.SectionName}";
            bool hot = s.IndexOf("10210", StringComparison.OrdinalIgnoreCase) >= 0;
            bool wall20 = s.IndexOf("48.3x2.0", StringComparison.OrdinalIgnoreCase) >= 0
                          || s.IndexOf("48,3x2,0", StringComparison.OrdinalIgnoreCase) >= 0;
            return hot && wall20;
        }

        /// <summary>Cross-catalog lookup for small tube sizes the live DB mixes hot/cold for.</summary>
        private static IEnumerable<ResolvedProfile> LookupProfileSizes(params string[] sizes)
        {
            // Same lookup pattern as the post catalogue fallback, with the shape codes in a
            // different order. Sizes form the outer loop, so all shapes of one size come before
            // the next size.
            foreach (string size in sizes)
            {
                foreach (string shape in new[] { "R", "O", "P", "W", "H", "C" })
                {
                    ResolvedProfile? hit = null;
                    try
                    {
                        using ProfileName? pn = ProfilesManager.GetFirstProfileName(size, shape);
                        if (pn == null || string.IsNullOrWhiteSpace(pn.Name))
                            continue;

                        string st = "";
                        string sn = size;
                        try
                        {
                            using (ProfileType? pt = ProfilesManager.GetProfileType(pn))
                            {
                                if (pt != null)
                                {
                                    pt.GetSectionClass(out string secType, out string secName);
                                    if (!string.IsNullOrWhiteSpace(secType)) st = secType.Trim();
                                    if (!string.IsNullOrWhiteSpace(secName)) sn = secName.Trim();
                                }
                            }
                        }
                        catch { }

                        hit = new ResolvedProfile(pn.Name.Trim(), st, sn);
                    }
                    catch { }

                    if (hit != null)
                        yield return hit;
                }
            }
        }

        private static IEnumerable<ResolvedProfile> RailCandidates()
        {
            // Prefer the DB-native CHS families, then GetFirstProfileName lookups
            // for 33.7×3.0 / 3.2.
            yield return new ResolvedProfile(
                "CircularHollow BS EN10210-2 1990#@§@#Ch33.7x3",
                "CircularHollow BS EN10210-2 1990", "Ch33.7x3");
            // This entry has a short ProfName but a full section type and name, so BindProfile
            // still tries ChangeProfile and the composed key before the short name.
            yield return new ResolvedProfile("CHS33.7x3", "CircularHollow BS EN10210-2 1990", "Ch33.7x3");
            yield return new ResolvedProfile(
                "CircularHollow BS EN10210-2 1990#@§@#Ch33.7x3.2",
                "CircularHollow BS EN10210-2 1990", "Ch33.7x3.2");
            yield return new ResolvedProfile(
                "CircularHollow BS EN10210-2 1990#@§@#Ch33.7x3.25",
                "CircularHollow BS EN10210-2 1990", "Ch33.7x3.25");

            // Catalogue fallback over four size spellings and four shape codes.
            foreach (string size in new[] { "CHS33.7x3", "Ch33.7x3", "CHS33.7x3.2", "Ch33.7x3.2" })
            {
                foreach (string shape in new[] { "R", "O", "P", "W" })
                {
                    ResolvedProfile? hit = null;
                    try
                    {
                        using ProfileName? pn = ProfilesManager.GetFirstProfileName(size, shape);
                        if (pn == null || string.IsNullOrWhiteSpace(pn.Name))
                            continue;
                        string st = "";
                        string sn = size;
                        try
                        {
                            using (ProfileType? pt = ProfilesManager.GetProfileType(pn))
                            {
                                if (pt != null)
                                {
                                    pt.GetSectionClass(out string secType, out string secName);
                                    if (!string.IsNullOrWhiteSpace(secType)) st = secType.Trim();
                                    if (!string.IsNullOrWhiteSpace(secName)) sn = secName.Trim();
                                }
                            }
                        }
                        catch { }

                        hit = new ResolvedProfile(pn.Name.Trim(), st, sn);
                    }
                    catch { }

                    if (hit != null)
                        yield return hit;
                }
            }
        }

        /// <summary>
        /// Fixed construction seed for posts whose candidate has no ProfName; BindProfile then
        /// replaces it.
        /// </summary>
        private static string PostSafeSeed() => "Sections_square_cold BS EN10210-2 1990#@§@#SHS50X2.5";

        /// <summary>
        /// Returns the default profile name of the first shape code that gives a non-blank one,
        /// falling back to the literal CHS33.7x3. It only seeds the beam constructor; the real
        /// section comes from BindProfile.
        /// </summary>
        private static string RailSafeSeed()
        {
            foreach (string shape in new[] { "R", "O", "P", "W", "I" })
            {
                try
                {
                    using ProfileName? pn = ProfilesManager.GetProfTypeAsDefault(shape);
                    if (pn != null && !string.IsNullOrWhiteSpace(pn.Name))
                        return pn.Name.Trim();
                }
                catch { }
            }
            return "CHS33.7x3";
        }

        /// <summary>
        /// Tube sections for synthetic fallback fittings, largest first; CreateFittingChs takes the
        /// first that writes.
        /// </summary>
        private static IEnumerable<ResolvedProfile> FittingChsCandidates()
        {
            yield return new ResolvedProfile("CircularHollow BS EN10210-2 1990#@§@#Ch48.3x3.2", "CircularHollow BS EN10210-2 1990", "Ch48.3x3.2");
            yield return new ResolvedProfile("CircularHollow BS EN10210-2 1990#@§@#Ch48.3x3", "CircularHollow BS EN10210-2 1990", "Ch48.3x3");
            yield return new ResolvedProfile("CircularHollow BS EN10210-2 1990#@§@#Ch42.4x2.5", "CircularHollow BS EN10210-2 1990", "Ch42.4x2.5");
            yield return new ResolvedProfile("CircularHollow BS EN10210-2 1990#@§@#Ch33.7x3", "CircularHollow BS EN10210-2 1990", "Ch33.7x3");
        }

        /// <summary>
        /// Picks the orientation vector: a near-vertical member (plan length under 1 mm, height
        /// change over 1 mm) gets world Y, and any other member gets world Z. (0,0,0) to (0,0,1100)
        /// gives Y, while (0,0,1100) to (2000,0,1100) gives Z.
        /// </summary>
        private static Vector3d ResolveOrientation(Point3d start, Point3d end)
        {
            double dx = end.x - start.x;
            double dy = end.y - start.y;
            double dz = end.z - start.z;
            double h = Math.Sqrt((dx * dx) + (dy * dy));
            if (h < 1.0 && Math.Abs(dz) > 1.0) return Vector3d.kYAxis;
            return Vector3d.kZAxis;
        }

        /// <summary>
        /// Sets the layer through both the Layer property and SetLayer. Each attempt is independent
        /// and ignores its own failure.
        /// </summary>
        private static void TrySetLayer(StraightBeam beam, string layer)
        {
            try { beam.Layer = layer; } catch { }
            try { beam.SetLayer(layer, true); } catch { }
        }

        private static void TrySetLayer(Plate plate, string layer)
        {
            try { plate.Layer = layer; } catch { }
            try { plate.SetLayer(layer, true); } catch { }
        }

        /// <summary>
        /// Writes the prefix to the first property, in the listed order, that exists, is writable
        /// and has type string, then stops. If one setter throws, the next name is tried. A null
        /// element or blank prefix does nothing.
        /// </summary>
        private static void TrySetPrefix(object element, string prefix)
        {
            if (element == null || string.IsNullOrWhiteSpace(prefix)) return;
            foreach (string name in new[] { "SinglePartPrefix", "PartPrefix", "Prefix" })
            {
                try
                {
                    var pi = element.GetType().GetProperty(name);
                    if (pi != null && pi.CanWrite && pi.PropertyType == typeof(string))
                    {
                        pi.SetValue(element, prefix);
                        break;
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Locks the active document, runs LayerHelper.EnsureLayers in one transaction and commits
        /// it.
        /// </summary>
        private static void EnsureAcadLayersExist()
        {
            Document? doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;

            Database db = doc.Database;
            using (doc.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                LayerHelper.EnsureLayers(db, tr);
                tr.Commit();
            }
        }

        /// <summary>
        /// Returns the trimmed value, or an empty string when the getter returns null or throws.
        /// </summary>
        private static string SafeGet(Func<string?> getter)
        {
            try { return getter()?.Trim() ?? string.Empty; }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Three compare-and-swaps leave the middle value in b. For (70, 0, 50), the first swap
        /// gives a=0, b=70, the second gives b=50, c=70, and 50 is returned.
        /// </summary>
        private static double Median3(double a, double b, double c)
        {
            if (a > b) (a, b) = (b, a);
            if (b > c) (b, c) = (c, b);
            if (a > b) (a, b) = (b, a);
            return b;
        }

        /// <summary>
        /// Candidate profile. ProfName may be null, and SectionType is empty for catalogue hits
        /// without a readable section class. Describe builds the text used in errors and in
        /// PlaceResult's profile fields.
        /// </summary>
        private sealed record ResolvedProfile(string? ProfName, string SectionType, string SectionName)
        {
            public string Describe() => !string.IsNullOrWhiteSpace(ProfName)
                ? $"{ProfName} [{SectionType} / {SectionName}]"
                : $"{SectionType} / {SectionName}";
        }

        /// <summary>
        /// Result of Create: placed counts per kind, the last post and rail profile text, the BOM
        /// lines and the per-item error messages. KickClamps also includes FOH glass clamps, weld
        /// saddles, end caps and base covers.
        /// </summary>
        public sealed record PlaceResult(
            int Posts,
            int BasePlates,
            int TopRails,
            int MidRails,
            int KickPlates,
            int Sleeves,
            int Elbows,
            int KickClamps,
            int GlassPanels,
            string PostProfile,
            string RailProfile,
            IReadOnlyList<string> BomLines,
            IReadOnlyList<string> Errors);
    }
}
