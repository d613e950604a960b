/*
 * Places connection hardware on a mezzanine grid in the Advance Steel model. Each secondary end is
 * matched to the nearest primary in plan, and opposite ends meeting on one primary are paired so
 * they share a web bolt pattern; the rest get a single cleat. Cleats are placed in chunks of
 * transactions, and a failed chunk is retried one joint at a time so that errors are logged per
 * joint. Secondaries are then grouped into bays, which get mid-span hole patterns and tie rods
 * between alternate neighbours. Every created id becomes a handle that goes to the caller's
 * callback and to the returned Result, together with counts and error messages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NorbeZa.AdvanceSteel;
using Autodesk.AdvanceSteel.CADAccess;
using Autodesk.AdvanceSteel.CADLink.Database;
using Autodesk.AdvanceSteel.Geometry;
using Autodesk.AdvanceSteel.Modelling;
using AsPoint3d = Autodesk.AdvanceSteel.Geometry.Point3d;
using AsVector3d = Autodesk.AdvanceSteel.Geometry.Vector3d;

namespace NorbeZa.Mezz3D
{
    /// <summary>
    /// Places cleats and bolt patterns at both ends of every secondary, and
    /// mid-span holes plus tie rods between the secondaries of each bay.
    /// </summary>
    public static class MezzPurlinJointCreator
    {
        // Max plan distance (mm) from a secondary end to a primary / paired end.
        private const double NodeTolMm = 8.0;

        /// <summary>
        /// Prefixes passed to AsElementProps.Apply for cleat and tie-rod elements.
        /// </summary>
        private const string PrefixCleat = "clt";
        private const string PrefixTie = "tie";
        /// <summary>
        /// Number of joints handled by one ModelTransaction in the batched paths; the last chunk
        /// takes whatever remains.
        /// </summary>
        private const int PlaceChunk = 8;

        /// <summary>
        /// Preconditions: primaries, secondaries and input must be non-null; trackHandle may be
        /// null. Cleats are done first and then bay holes and tie rods, and failures in one stage
        /// do not stop the other.
        /// </summary>
        public static Result Place(
            IReadOnlyList<(MezzMemberLine Line, ObjectId Id)> primaries,
            IReadOnlyList<(MezzMemberLine Line, ObjectId Id)> secondaries,
            MezzGridInput input,
            Action<string> trackHandle)
        {
            // trackHandle is not checked, because track calls it with ?.Invoke.
            ArgumentNullException.ThrowIfNull(primaries);
            ArgumentNullException.ThrowIfNull(secondaries);
            ArgumentNullException.ThrowIfNull(input);

            var handles = new List<string>();
            var errors = new List<string>();
            int cleats = 0, bolts = 0, ties = 0, holes = 0;

            // One recipe, from input.SecondarySection, drives every cleat; mid-span holes and tie
            // rods look up a recipe from each member's own section instead.
            MezzPurlinCleatRecipe recipe = MezzPurlinCleatCatalog.RecipeFor(input.SecondarySection);
            // A cleat joins a secondary to a primary, so cleats are placed only when both member
            // kinds and cleats are all enabled.
            bool anyCleat = input.PlaceCleats && input.PlaceSecondaries && input.PlacePrimaries;
            bool wantTies = input.PlaceTieRods && input.PlaceSecondaries;

            string cleatDwg = MezzPurlinCleatCatalog.SpecialPartDwgPath(recipe.CleatCode);
            string cleatBlock = MezzPurlinCleatCatalog.SpecialPartBlockName(recipe.CleatCode);
            // The block is imported only when cleats are wanted and the catalog gives a drawing
            // path. An import failure is logged and placement goes on, because PlaceCleatBody
            // falls back to plates whenever the special part cannot be created.
            if (anyCleat && cleatDwg != null)
            {
                try { AcadBlockImport.EnsureFromDwg(cleatDwg, cleatBlock, true); }
                catch (Exception ex)
                {
                    errors.Add($"Cleat special part {cleatBlock}: {ex.Message}");
                    cleatDwg = null;
                }
            }

            // Turns an id into a handle, drops blank handles, and records it locally and with the
            // caller. Any exception is swallowed so that tracking cannot abort placement.
            void track(ObjectId id)
            {
                try
                {
                    string h = AcadHandle(id);
                    if (string.IsNullOrWhiteSpace(h)) return;
                    handles.Add(h);
                    trackHandle?.Invoke(h);
                }
                catch { /* handle-only net */ }
            }

            // ----- Cleats + bolts --------------------------------------------
            if (anyCleat)
            {
                // One job per secondary end that found a primary; pairs and the unpaired list
                // refer to jobs by their index in this list.
                var jobs = new List<(MezzMemberLine Line, MezzMemberLine PriLine,
                    ObjectId SecondaryId, ObjectId PrimaryId, Point3d Node, bool AtStart,
                    AsVector3d OutUnit, int PriIdx)>();
                foreach (var (sec, secId) in secondaries)
                {
                    foreach (bool atStart in new[] { true, false })
                    {
                        // The start end uses (X1,Y1,Z1) and the far end uses (X2,Y2,Z2).
                        Point3d node = atStart
                            ? new Point3d(sec.X1, sec.Y1, sec.Z1)
                            : new Point3d(sec.X2, sec.Y2, sec.Z2);
                        // An end with no primary within NodeTolMm is logged and gets no job, so no
                        // cleat is placed there.
                        if (!TryFindPrimary(primaries, node, out var pri, out var priId, out int priIdx))
                        {
                            errors.Add($"Cleat @ ({node.x:0},{node.y:0}): no primary");
                            continue;
                        }
                        // This is the plan direction from the node into the secondary, with Z
                        // dropped. For a secondary from (0,0) to (5000,0), the start end gets
                        // (1,0,0) and the far end gets (-1,0,0).
                        AsVector3d outUnit = Unit(sec.X2 - sec.X1, sec.Y2 - sec.Y1, 0);
                        if (!atStart) outUnit = Neg(outUnit);
                        jobs.Add((sec, pri, secId, priId, node, atStart, outUnit, priIdx));
                    }
                }

                // The catalog receives each job's plan position, direction and primary index, and
                // returns index pairs into jobs matched within NodeTolMm.
                var pairs = MezzPurlinCleatCatalog.BackToBackPairs(
                    jobs.Select(j => new MezzPurlinCleatCatalog.PurlinEndMark(
                        j.Node.x, j.Node.y, j.OutUnit.x, j.OutUnit.y, j.PriIdx)).ToList(),
                    NodeTolMm);

                // Any job that appears in a pair is kept out of single-cleat placement below.
                var paired = new HashSet<int>();
                foreach (var (a, b) in pairs)
                {
                    paired.Add(a);
                    paired.Add(b);
                }

                var pairList = pairs.ToList();
                // Pairs go in steps of PlaceChunk. For example, 19 pairs give chunks of 8, 8 and
                // 3, because take is clipped to what remains.
                for (int pi = 0; pi < pairList.Count; pi += PlaceChunk)
                {
                    int take = Math.Min(PlaceChunk, pairList.Count - pi);
                    // When the chunk returns false, nothing has been counted or tracked yet, so
                    // each pair is redone in its own transaction and logs its own error.
                    if (!TryPlaceBackToBackChunk(jobs, pairList, pi, take, recipe,
                            input.PrimarySection, cleatBlock, track, errors, ref cleats, ref bolts))
                    {
                        for (int k = 0; k < take; k++)
                        {
                            PlaceOneBackToBack(jobs, pairList[pi + k], recipe,
                                input.PrimarySection, cleatBlock, track, errors, ref cleats, ref bolts);
                        }
                    }
                }

                // Jobs left out of every pair get a single cleat, using the same chunk-then-retry
                // scheme.
                var unpaired = new List<int>();
                for (int i = 0; i < jobs.Count; i++)
                    if (!paired.Contains(i)) unpaired.Add(i);
                for (int i = 0; i < unpaired.Count; i += PlaceChunk)
                {
                    int take = Math.Min(PlaceChunk, unpaired.Count - i);
                    if (!TryPlaceUnpairedChunk(jobs, unpaired, i, take, recipe,
                            input.PrimarySection, cleatBlock, track, errors, ref cleats, ref bolts))
                    {
                        for (int k = 0; k < take; k++)
                        {
                            PlaceOneUnpaired(jobs[unpaired[i + k]], recipe,
                                input.PrimarySection, cleatBlock, track, errors, ref cleats, ref bolts);
                        }
                    }
                }
            }

            // ----- Tie rods + mid-span holes ---------------------------------
            if (wantTies)
            {
                // Secondaries whose BayKey matches, meaning the same rounded span along their own
                // direction, form one bay.
                foreach (var bay in secondaries.GroupBy(s => BayKey(s.Line)))
                {
                    var members = bay.ToList();
                    if (members.Count == 0) continue;

                    // All hole patterns of a bay share one transaction. Counts and ids are
                    // collected inside it and applied only after Execute returns, so a bay that
                    // throws adds no holes and tracks nothing.
                    try
                    {
                        int thisDots = 0;
                        var dotIds = new List<ObjectId>();
                        ModelTransaction.Execute(() =>
                        {
                            foreach (var (sec, secId) in members)
                            {
                                // Members whose id does not open as a StraightBeam are skipped
                                // without an error.
                                if (DatabaseManager.Open(secId) is not StraightBeam beam) continue;
                                var dotId = PlaceMidSpanHoles(beam, sec);
                                if (!dotId.IsNull())
                                {
                                    dotIds.Add(dotId);
                                    thisDots++;
                                }
                            }
                        });
                        foreach (var did in dotIds) track(did);
                        holes += thisDots;
                    }
                    catch (Exception ex)
                    {
                        errors.Add($"Tie holes bay {bay.Key}: {ex.Message}");
                    }

                    // Tie rods are still attempted when the bay's holes failed. Each rod has its
                    // own transaction and try, so one failure is logged with its pair indices and
                    // the rest go on.
                    var ordered = OrderAcrossBay(members);
                    // The catalog yields index pairs into the bay's members sorted across the bay.
                    foreach (var (a, b) in MezzPurlinCleatCatalog.EveryOtherAdjacentPairs(ordered.Count))
                    {
                        try
                        {
                            // The rod id stays null when PlaceTieRodPair declines the pair, and
                            // such a pair is neither tracked nor counted.
                            ObjectId rodId = null;
                            ModelTransaction.Execute(() =>
                            {
                                rodId = PlaceTieRodPair(ordered[a].Line, ordered[b].Line);
                            });
                            if (!rodId.IsNull())
                            {
                                track(rodId);
                                ties++;
                            }
                        }
                        catch (Exception ex)
                        {
                            errors.Add($"Tie rod bay {bay.Key} pair {a}-{b}: {ex.Message}");
                        }
                    }
                }
            }

            return new Result(cleats, bolts, ties, holes, handles, errors);
        }

        /// <summary>
        /// Places one chunk of unpaired jobs, starting at offset, in a single transaction. Results
        /// are buffered and tracked or counted only after the whole transaction returns. Any
        /// exception returns false with the counters untouched, so the caller's per-item retry
        /// cannot double count.
        /// </summary>
        private static bool TryPlaceUnpairedChunk(
            List<(MezzMemberLine Line, MezzMemberLine PriLine, ObjectId SecondaryId, ObjectId PrimaryId,
                  Point3d Node, bool AtStart, AsVector3d OutUnit, int PriIdx)> jobs,
            List<int> unpaired, int offset, int take, MezzPurlinCleatRecipe recipe,
            string primarySection, string cleatBlock,
            Action<ObjectId> track, List<string> errors, ref int cleats, ref int bolts)
        {
            var placed = new List<(ObjectId Cleat, ObjectId Extra, ObjectId MainPat, ObjectId SecPat, int NBolts)>();
            try
            {
                ModelTransaction.Execute(() =>
                {
                    for (int k = 0; k < take; k++)
                    {
                        var job = jobs[unpaired[offset + k]];
                        // A member that fails to open throws, which sends the whole chunk to the
                        // per-item path; the error is logged there.
                        if (DatabaseManager.Open(job.SecondaryId) is not StraightBeam secondary
                            || DatabaseManager.Open(job.PrimaryId) is not StraightBeam primary)
                            throw new InvalidOperationException("Could not open secondary/primary.");
                        placed.Add(PlaceEndCleat(secondary, primary, job.Line, job.PriLine,
                            job.Node, job.AtStart, recipe, primarySection, cleatBlock));
                    }
                });
            }
            catch { return false; }

            foreach (var p in placed)
            {
                // Only the cleat body adds to the cleat count; Extra is the second fallback plate
                // and is null for a special part.
                if (IdOk(p.Cleat)) { track(p.Cleat); cleats++; }
                if (IdOk(p.Extra)) { track(p.Extra); }
                if (IdOk(p.MainPat)) { track(p.MainPat); }
                if (IdOk(p.SecPat)) { track(p.SecPat); }
                bolts += p.NBolts;
            }
            return true;
        }

        /// <summary>
        /// Per-item path for one unpaired end: its own transaction and its own error entry, giving
        /// the end and the plan position rounded to whole units.
        /// </summary>
        private static void PlaceOneUnpaired(
            (MezzMemberLine Line, MezzMemberLine PriLine, ObjectId SecondaryId, ObjectId PrimaryId,
                Point3d Node, bool AtStart, AsVector3d OutUnit, int PriIdx) job,
            MezzPurlinCleatRecipe recipe, string primarySection, string cleatBlock,
            Action<ObjectId> track, List<string> errors, ref int cleats, ref int bolts)
        {
            try
            {
                // Ids are copied out of the closure so that tracking runs after Execute has
                // returned.
                ObjectId cleatId = null, extraId = null, mainPat = null, secPat = null;
                int nBolts = 0;
                ModelTransaction.Execute(() =>
                {
                    if (DatabaseManager.Open(job.SecondaryId) is not StraightBeam secondary
                        || DatabaseManager.Open(job.PrimaryId) is not StraightBeam primary)
                        throw new InvalidOperationException("Could not open secondary/primary.");
                    var placed = PlaceEndCleat(secondary, primary, job.Line, job.PriLine,
                        job.Node, job.AtStart, recipe, primarySection, cleatBlock);
                    cleatId = placed.Cleat;
                    extraId = placed.Extra;
                    mainPat = placed.MainPat;
                    secPat = placed.SecPat;
                    nBolts = placed.NBolts;
                });
                if (IdOk(cleatId)) { track(cleatId); cleats++; }
                if (IdOk(extraId)) { track(extraId); }
                if (IdOk(mainPat)) { track(mainPat); }
                if (IdOk(secPat)) { track(secPat); }
                bolts += nBolts;
            }
            catch (Exception ex)
            {
                errors.Add($"Cleat {(job.AtStart ? "start" : "end")} @ ({job.Node.x:0},{job.Node.y:0}): {ex.Message}");
            }
        }

        /// <summary>
        /// Same chunk scheme as the unpaired version, applied to back-to-back pairs. The primary,
        /// primary line and node are all taken from job A of each pair.
        /// </summary>
        private static bool TryPlaceBackToBackChunk(
            List<(MezzMemberLine Line, MezzMemberLine PriLine, ObjectId SecondaryId, ObjectId PrimaryId,
                  Point3d Node, bool AtStart, AsVector3d OutUnit, int PriIdx)> jobs,
            List<(int A, int B)> pairs, int offset, int take, MezzPurlinCleatRecipe recipe,
            string primarySection, string cleatBlock,
            Action<ObjectId> track, List<string> errors, ref int cleats, ref int bolts)
        {
            var placed = new List<(ObjectId C1, ObjectId C2, ObjectId X1, ObjectId X2,
                ObjectId MainPat, ObjectId S1, ObjectId S2, int NBolts)>();
            try
            {
                ModelTransaction.Execute(() =>
                {
                    for (int k = 0; k < take; k++)
                    {
                        var (a, b) = pairs[offset + k];
                        var ja = jobs[a];
                        var jb = jobs[b];
                        if (DatabaseManager.Open(ja.SecondaryId) is not StraightBeam secA
                            || DatabaseManager.Open(jb.SecondaryId) is not StraightBeam secB
                            || DatabaseManager.Open(ja.PrimaryId) is not StraightBeam primary)
                            throw new InvalidOperationException("Could not open back-to-back members.");
                        placed.Add(PlaceBackToBack(secA, secB, primary,
                            ja.Line, jb.Line, ja.PriLine, ja.Node, recipe,
                            primarySection, cleatBlock, ja.AtStart, jb.AtStart));
                    }
                });
            }
            catch { return false; }

            foreach (var p in placed)
            {
                // Each of the two cleat bodies in a pair counts as one cleat.
                if (IdOk(p.C1)) { track(p.C1); cleats++; }
                if (IdOk(p.C2)) { track(p.C2); cleats++; }
                if (IdOk(p.X1)) { track(p.X1); }
                if (IdOk(p.X2)) { track(p.X2); }
                if (IdOk(p.MainPat)) { track(p.MainPat); }
                if (IdOk(p.S1)) { track(p.S1); }
                if (IdOk(p.S2)) { track(p.S2); }
                bolts += p.NBolts;
            }
            return true;
        }

        /// <summary>
        /// Per-pair retry path; an exception logs a single error that gives job A's node position.
        /// </summary>
        private static void PlaceOneBackToBack(
            List<(MezzMemberLine Line, MezzMemberLine PriLine, ObjectId SecondaryId, ObjectId PrimaryId,
                  Point3d Node, bool AtStart, AsVector3d OutUnit, int PriIdx)> jobs,
            (int A, int B) pair, MezzPurlinCleatRecipe recipe,
            string primarySection, string cleatBlock,
            Action<ObjectId> track, List<string> errors, ref int cleats, ref int bolts)
        {
            var (a, b) = pair;
            try
            {
                var ja = jobs[a];
                var jb = jobs[b];
                ObjectId c1 = null, c2 = null, x1 = null, x2 = null, mainPat = null, s1 = null, s2 = null;
                int nBolts = 0;
                ModelTransaction.Execute(() =>
                {
                    if (DatabaseManager.Open(ja.SecondaryId) is not StraightBeam secA
                        || DatabaseManager.Open(jb.SecondaryId) is not StraightBeam secB
                        || DatabaseManager.Open(ja.PrimaryId) is not StraightBeam primary)
                        throw new InvalidOperationException("Could not open back-to-back members.");
                    var placed = PlaceBackToBack(secA, secB, primary,
                        ja.Line, jb.Line, ja.PriLine, ja.Node, recipe, primarySection, cleatBlock,
                        ja.AtStart, jb.AtStart);
                    c1 = placed.C1;
                    c2 = placed.C2;
                    x1 = placed.X1;
                    x2 = placed.X2;
                    mainPat = placed.MainPat;
                    s1 = placed.S1;
                    s2 = placed.S2;
                    nBolts = placed.NBolts;
                });
                if (IdOk(c1)) { track(c1); cleats++; }
                if (IdOk(c2)) { track(c2); cleats++; }
                if (IdOk(x1)) { track(x1); }
                if (IdOk(x2)) { track(x2); }
                if (IdOk(mainPat)) { track(mainPat); }
                if (IdOk(s1)) { track(s1); }
                if (IdOk(s2)) { track(s2); }
                bolts += nBolts;
            }
            catch (Exception ex)
            {
                errors.Add($"Cleat back-to-back @ ({jobs[a].Node.x:0},{jobs[a].Node.y:0}): {ex.Message}");
            }
        }

        // ------------------------------------------------------------------
        // Single secondary placement: cleat body + web and purlin bolts
        // ------------------------------------------------------------------
        private static (ObjectId Cleat, ObjectId Extra, ObjectId MainPat, ObjectId SecPat, int NBolts) PlaceEndCleat(
            StraightBeam secondary, StraightBeam primary,
            MezzMemberLine line, MezzMemberLine priLine, Point3d node,
            bool atStart, MezzPurlinCleatRecipe recipe,
            string primarySection, string cleatBlock)
        {
            // This recomputes the same outward direction that the job stored in OutUnit.
            AsVector3d out2 = Unit(line.X2 - line.X1, line.Y2 - line.Y1, 0);
            if (!atStart) out2 = Neg(out2);

            // Note the returned names: the fourth value is the block Y axis, which serves as the
            // direction across the primary web, and the fifth is the global Z axis.
            var (cleatFiler, cleatId, fold, along, across) = PlaceCleatBody(
                line, priLine, node, out2, recipe, primarySection, cleatBlock);

            // HoleZs gives two hole heights from the node height. Taking min and max makes lo lie
            // below hi whatever order the catalog returns.
            var zs = MezzPurlinCleatCatalog.HoleZs(node.z, recipe);
            double zLo = Math.Min(zs[0], zs[1]);
            double zHi = Math.Max(zs[0], zs[1]);

            // The web pattern clamps the cleat to the primary and the purlin pattern clamps the
            // cleat to the secondary. Both use the same two hole heights.
            var mainPat = PlaceWebBolts(fold, along, across, zLo, zHi, recipe,
                new[] { cleatFiler, primary });
            var secPat = PlacePurlinBolts(fold, out2, across, zLo, zHi, recipe, cleatFiler, secondary);

            // The returned count is the fixed 2 patterns requested, whether or not each pattern
            // connected.
            return (cleatFiler.GetObjectId(), cleatId, mainPat, secPat, 2);
        }

        // ------------------------------------------------------------------
        // Back-to-back: two cleat bodies sharing one web bolt pattern
        // ------------------------------------------------------------------
        private static (ObjectId C1, ObjectId C2, ObjectId X1, ObjectId X2,
            ObjectId MainPat, ObjectId S1, ObjectId S2, int NBolts) PlaceBackToBack(
            StraightBeam secA, StraightBeam secB, StraightBeam primary,
            MezzMemberLine lineA, MezzMemberLine lineB, MezzMemberLine priLine,
            Point3d node, MezzPurlinCleatRecipe recipe,
            string primarySection, string cleatBlock,
            bool atStartA, bool atStartB)
        {
            AsVector3d outA = Unit(lineA.X2 - lineA.X1, lineA.Y2 - lineA.Y1, 0);
            if (!atStartA) outA = Neg(outA);
            AsVector3d outB = Unit(lineB.X2 - lineB.X1, lineB.Y2 - lineB.Y1, 0);
            if (!atStartB) outB = Neg(outB);

            // Both bodies sit at the same node on the same primary, and only A's frame is used for
            // the shared web pattern.
            var (cleatA, idA, foldA, alongA, ax) = PlaceCleatBody(
                lineA, priLine, node, outA, recipe, primarySection, cleatBlock);

            var (cleatB, idB, foldB, _, _) = PlaceCleatBody(
                lineB, priLine, node, outB, recipe, primarySection, cleatBlock);

            var zs = MezzPurlinCleatCatalog.HoleZs(node.z, recipe);
            double zLo = Math.Min(zs[0], zs[1]);
            double zHi = Math.Max(zs[0], zs[1]);

            // One web pattern goes through cleat A, the primary and cleat B, so the two ends share
            // bolts through the primary web.
            var mainPat = PlaceWebBolts(foldA, alongA, ax, zLo, zHi, recipe,
                new[] { cleatA, primary, cleatB });
            // Both purlin patterns use A's up vector. PlaceCleatBody always returns the global Z
            // axis there, so it is the same for B.
            var sA = PlacePurlinBolts(foldA, outA, ax, zLo, zHi, recipe, cleatA, secA);
            var sB = PlacePurlinBolts(foldB, outB, ax, zLo, zHi, recipe, cleatB, secB);

            // C1 and C2 are the cleat bodies; X1 and X2 are the second fallback plates, which are
            // null when special parts were inserted.
            return (cleatA.GetObjectId(), cleatB.GetObjectId(), idA, idB, mainPat, sA, sB, 2);
        }

        // ------------------------------------------------------------------
        // Cleat steel body (special part, L-plate fallback)
        // ------------------------------------------------------------------
        private static (FilerObject Filer, ObjectId Id, AsPoint3d Fold, AsVector3d Along, AsVector3d Across)
            PlaceCleatBody(MezzMemberLine line, MezzMemberLine priLine, Point3d node,
                AsVector3d along, MezzPurlinCleatRecipe recipe,
                string primarySection, string cleatBlock)
        {
            // Only the plan components of the primary direction and of along reach the catalog,
            // which builds the cleat's local frame from these directions, the web face offset, the
            // recipe depth, the mirroring flag and the backmark.
            AsVector3d priDir = Unit(priLine.X2 - priLine.X1, priLine.Y2 - priLine.Y1, 0);
            AsVector3d up = AsVector3d.kZAxis;
            double offA = MezzPurlinCleatCatalog.WebFaceOffsetMm(primarySection);
            var axes = MezzPurlinCleatCatalog.SpecialPartAxesAt(node.x, node.y, node.z,
                along.x, along.y, priDir.x, priDir.y, offA, recipe.DepthMm,
                line.Mirrored, recipe.MainBackmarkMm);
            // The frame origin is the fold point. It serves as the insertion point and as the
            // reference for every bolt position.
            var fold = new AsPoint3d(axes.Ox, axes.Oy, axes.Oz);
            var xAxis = new AsVector3d(axes.Xx, axes.Xy, axes.Xz);
            var yAxis = new AsVector3d(axes.Yx, axes.Yy, axes.Yz);
            var zAxis = new AsVector3d(axes.Zx, axes.Zy, axes.Zz);
            var insertion = fold;

            var specialPart = TryCreateSpecialPart(fold, xAxis, yAxis, zAxis, cleatBlock);
            if (specialPart != null)
            {
                try
                {
                    // Property and layer failures are ignored, because the part has already been
                    // written to the database.
                    AsElementProps.Apply(specialPart, "Cold_Rolled_Floorbeam_Cleat",
                        "ColdRolled", "Galvanised", "Mezz Cleats", PrefixCleat, recipe.CleatCode);
                    AsElementProps.TrySetLayer(specialPart, "Mezz Cleats");
                }
                catch { /* insert still in scene */ }

                return (specialPart, null, insertion, yAxis, up);
            }

            // The fallback builds two plates from the same fold: one leg along the secondary and
            // one across it, using the frame's Y axis.
            var (platePrimary, plateSecondary) = CreateFallbackLPlates(insertion, along, yAxis, up, recipe);
            return (platePrimary, plateSecondary.GetObjectId(), insertion, yAxis, up);
        }

        // ------------------------------------------------------------------
        // Bolt patterns
        // ------------------------------------------------------------------
        private static ObjectId PlaceWebBolts(
            AsPoint3d origin, AsVector3d across, AsVector3d up,
            double zLo, double zHi,
            MezzPurlinCleatRecipe recipe, FilerObject[] parts)
        {
            // Each bolt end is first moved MainBackmarkMm along across, then raised by (target z −
            // origin.z) along up. With up equal to Z, an origin at z 3000 and a zLo of 2950 move
            // down by 50.
            var lo = Add(Add(origin, across, recipe.MainBackmarkMm), up, zLo - origin.z);
            var hi = Add(Add(origin, across, recipe.MainBackmarkMm), up, zHi - origin.z);
            return ConnectTwoBolts(lo, hi, across, recipe, parts, invert: true);
        }

        private static ObjectId PlacePurlinBolts(
            AsPoint3d fold, AsVector3d along, AsVector3d up,
            double zLo, double zHi,
            MezzPurlinCleatRecipe recipe, FilerObject cleat, StraightBeam secondary)
        {
            // Purlin bolts sit GaugeAlongPurlinMm from the fold into the secondary; a gauge of 40
            // puts them 40 mm along the outward direction.
            var panelOrigin = Add(fold, along, recipe.GaugeAlongPurlinMm);
            var lo = Add(panelOrigin, up, zLo - fold.z);
            var hi = Add(panelOrigin, up, zHi - fold.z);
            return ConnectTwoBolts(lo, hi, along, recipe, new[] { cleat, secondary }, invert: false);
        }

        // ------------------------------------------------------------------
        // Special part (cleat block inserted from DWG)
        // ------------------------------------------------------------------

        private static SpecialPart TryCreateSpecialPart(
            AsPoint3d origin, AsVector3d blockX, AsVector3d blockY, AsVector3d blockZ,
            string blockName)
        {
            // A blank block name returns null, which sends the caller to the plate fallback.
            if (string.IsNullOrWhiteSpace(blockName)) return null;

            // The axes are normalised before they build the placement matrix.
            var ux = Unit(blockX.x, blockX.y, blockX.z);
            var uy = Unit(blockY.x, blockY.y, blockY.z);
            var uz = Unit(blockZ.x, blockZ.y, blockZ.z);

            var matrix = new Matrix3d();
            matrix.SetCoordSystem(origin, ux, uy, uz);

            try
            {
                // A failure anywhere in creating, assigning the block or writing returns null,
                // which also triggers the fallback.
                var sp = new SpecialPart(matrix);
                sp.SetBlock(blockName, 1.0);
                sp.WriteToDb();
                return sp;
            }
            catch { return null; }
        }

        private static (Plate Primary, Plate Secondary) CreateFallbackLPlates(
            AsPoint3d fold, AsVector3d along, AsVector3d across, AsVector3d up,
            MezzPurlinCleatRecipe recipe)
        {
            // The leg height covers the bolt rows plus an end distance above and below; row
            // centres of 60 and an end distance of 30 give 120.
            double foldFaceH = recipe.RowCentresMm + 2.0 * recipe.BeamEndDistMm;
            // The plate centre lies half the recipe depth below the fold, in global Z.
            var foldCentre = new AsPoint3d(fold.x, fold.y, (fold.z - recipe.DepthMm * 0.5));

            // The first leg runs MainBackmarkMm + 40 across the primary, with its thickness toward
            // the secondary. The second leg runs GaugeAlongPurlinMm + 35 along the secondary, with
            // its thickness across. Both start at the fold centre, which makes an L.
            var primary = CreateRectPlate(foldCentre, across, up, along,
                recipe.MainBackmarkMm + 40.0, foldFaceH, recipe.ThicknessMm, lengthFromOrigin: true);
            AsElementProps.Apply(primary, "Cold_Rolled_Floorbeam_Cleat",
                AsElementProps.PlateGrade(null), "Galvanised", "Mezz Cleats", PrefixCleat, recipe.CleatCode);
            AsElementProps.TrySetLayer(primary, "Mezz Cleats");

            var secondary = CreateRectPlate(foldCentre, along, up, across,
                recipe.GaugeAlongPurlinMm + 35.0, foldFaceH, recipe.ThicknessMm, lengthFromOrigin: true);
            AsElementProps.Apply(secondary, "Cold_Rolled_Floorbeam_Cleat",
                AsElementProps.PlateGrade(null), "Galvanised", "Mezz Cleats", PrefixCleat, recipe.CleatCode);
            AsElementProps.TrySetLayer(secondary, "Mezz Cleats");
            return (primary, secondary);
        }

        /// <summary>
        /// Builds a rectangular plate in the plane spanned by lengthDir and heightDir. The height
        /// is always centred on origin, and the length either starts at origin or is centred on it.
        /// </summary>
        private static Plate CreateRectPlate(
            AsPoint3d origin, AsVector3d lengthDir, AsVector3d heightDir, AsVector3d thicknessDir,
            double lengthMm, double heightMm, double thickMm, bool lengthFromOrigin)
        {
            var u = Unit(lengthDir.x, lengthDir.y, lengthDir.z);
            var v = Unit(heightDir.x, heightDir.y, heightDir.z);
            // Corner(a, i) returns origin + a·u + i·v.
            Point3d Corner(double a, double i)
                => new Point3d(origin.x + u.x * a + v.x * i,
                               origin.y + u.y * a + v.y * i,
                               origin.z + u.z * a + v.z * i);
            var tDir = Unit(thicknessDir.x, thicknessDir.y, thicknessDir.z);
            var nPlane = Cross(u, v);
            // Parallel length and height directions span no plane, so the method throws instead of
            // building a flat-less plate.
            if (nPlane.GetLength() < 1e-9) throw new InvalidOperationException("Cleat plate axes degenerate.");
            nPlane = nPlane.Normalize();
            // v is flipped when the plane normal u×v points away from thicknessDir, so the plate's
            // plane faces the requested thickness side.
            if (Dot(nPlane, tDir) < 0) { v = Neg(v); _ = Cross(u, v).Normalize(); }
            // For a length of 100, lengthFromOrigin gives the range 0..100; otherwise the range is
            // −50..50.
            double u0 = lengthFromOrigin ? 0.0 : -lengthMm * 0.5;
            double u1 = lengthFromOrigin ? lengthMm : lengthMm * 0.5;
            double v0 = -heightMm * 0.5;
            double v1 = heightMm * 0.5;
            var pts = new[] { Corner(u0, v0), Corner(u1, v0), Corner(u1, v1), Corner(u0, v1) };
            var plate = new Plate(new Autodesk.AdvanceSteel.Geometry.Plane(pts[0], u, v), pts);
            // The thickness is never set below 1.
            plate.Thickness = Math.Max(1.0, thickMm);
            plate.WriteToDb();
            plate.Portioning = 1;
            return plate;
        }

        // ------------------------------------------------------------------
        // Bolt pattern — construct, connect, stamp
        // ------------------------------------------------------------------
        private static ObjectId ConnectTwoBolts(
            AsPoint3d lo, AsPoint3d hi, AsVector3d alongPlate,
            MezzPurlinCleatRecipe recipe, FilerObject[] parts, bool invert)
        {
            var axis = Unit(alongPlate.x, alongPlate.y, alongPlate.z);
            if (axis.GetLength() < 1e-9) axis = AsVector3d.kXAxis;

            // The bolt kit is looked up by the recipe's diameter; its standard, grade and assembly
            // fill the pattern.
            var kit = BoltCreator.RequireUkKit(recipe.BoltDiameterMm, "SET", false, false);

            // One column of BoltRows bolts, spaced RowCentresMm apart, set out from lo to hi. The
            // pattern's X axis is the plate direction and its Y axis is global Z.
            var pattern = new FinitRectScrewBoltPattern(lo, hi, axis, AsVector3d.kZAxis)
            {
                Nx = 1,
                Ny = recipe.BoltRows,
                Dy = recipe.RowCentresMm,
                ScrewDiameter = recipe.BoltDiameterMm,
                Standard = kit.AstorStandard,
                Grade = kit.Grade,
                BoltAssembly = kit.Assembly,
                HoleTolerance = recipe.HoleToleranceMm,
                IsInverted = invert,
                IgnoreMaxGap = true,
            };
            // The pattern is written before Connect, which needs it in the database.
            pattern.WriteToDb();

            // Connect the pattern to the parts.
            try { pattern.Connect(parts, Autodesk.AdvanceSteel.ConstructionTypes.AtomicElement.eAssemblyLocation.kInShop); }
            catch { return null; }
            // These properties are set again after connecting; each setter is optional and its
            // failure is ignored.
            try { pattern.AssemblyLocation = Autodesk.AdvanceSteel.ConstructionTypes.AtomicElement.eAssemblyLocation.kInShop; }
            catch { /* optional */ }
            try { pattern.IsInverted = invert; } catch { }
            try { pattern.IgnoreMaxGap = true; } catch { }
            try { BoltCreator.StampCatalog(pattern, "Mezz Bolts", kit, true); } catch { }

            try { return pattern.GetObjectId(); }
            catch { return null; }
        }

        /// <summary>
        /// Makes a pattern produce plain holes of the given diameter. It works on the object
        /// reopened from the database when it can, and otherwise on the caller's wrapper.
        /// </summary>
        private static void StyleHoleOnly(FinitRectScrewBoltPattern pattern, double holeDiaMm)
        {
            var live = pattern;
            try
            {
                if (DatabaseManager.Open(pattern.GetObjectId()) is FinitRectScrewBoltPattern st)
                    live = st;
            }
            catch { /* keep caller wrapper */ }

            // Representation and all BOM, numbering and collision-check usage flags are zeroed,
            // and each setter is guarded on its own.
            try { live.ReprMode = 0; } catch { }
            try { live.CompoundReprMode = 0; } catch { }
            try { live.SinglePartUsedForBOM = 0; } catch { }
            try { live.SinglePartUsedForCollisionCheck = 0; } catch { }
            try { live.SinglePartUsedForNumbering = 0; } catch { }
            try { live.HolesUsedForNumbering = 0; } catch { }
            try { live.MainPartUsedForBOM = 0; } catch { }
            try { live.MainPartUsedForNumbering = 0; } catch { }

            // Up to four hole definitions are rewritten as normal holes of holeDiaMm. The loop
            // stops at the first index that throws.
            for (int i = 0; i < 4; i++)
            {
                try
                {
                    var hd = live.GetHoleDefinition(i);
                    hd.ChangedByUser = 2;
                    hd.HoleType = Autodesk.AdvanceSteel.Contours.Hole.eHoleType.kNormal;
                    hd.HoleUsedForNumbering = false;
                    hd.SunkDepth = 0;
                    hd.HeadDiameter = 0;
                    hd.HoleDiameter = holeDiaMm;
                    live.SetHoleDefinition(i, hd);
                }
                catch { break; }
            }
        }

        // ------------------------------------------------------------------
        // Mid-span holes and tie rods between every other adjacent pair of
        // secondaries in a bay.
        // ------------------------------------------------------------------

        /// <summary>
        /// Hole-only bolt pattern on the secondary web at mid-span.
        /// </summary>
        private static ObjectId PlaceMidSpanHoles(StraightBeam beam, MezzMemberLine line)
        {
            // The holes go at the plan midpoint of the member, at its start height Z1.
            var mid = new Point3d(
                (line.X1 + line.X2) * 0.5,
                (line.Y1 + line.Y2) * 0.5,
                line.Z1);
            AsVector3d lineUnit = Unit(line.X2 - line.X1, line.Y2 - line.Y1, 0);
            var recipe = MezzPurlinCleatCatalog.RecipeFor(line.Section);
            var zs = MezzPurlinCleatCatalog.HoleZs(mid.z, recipe);
            double zLo = Math.Min(zs[0], zs[1]);
            double zHi = Math.Max(zs[0], zs[1]);

            var lo = new AsPoint3d(mid.x, mid.y, zLo);
            var hi = new AsPoint3d(mid.x, mid.y, zHi);

            // The hole diameter passed below is 12 + 2 = 14.
            const double kCoarseDb = 12.0;
            const double kBoltToleranceMm = 2.0;
            var pattern = new FinitRectScrewBoltPattern(lo, hi, lineUnit, AsVector3d.kZAxis)
            {
                Nx = 1,
                Ny = recipe.BoltRows,
                Dy = recipe.RowCentresMm,
                ScrewDiameter = kCoarseDb,
                Standard = "SET",
                Grade = "8.8",
                BoltAssembly = "Standard",
                HoleTolerance = kBoltToleranceMm,
                IsInverted = true,
                IgnoreMaxGap = true,
            };
            pattern.WriteToDb();

            // Connect is not guarded here. An exception reaches the bay's catch in Place and drops
            // the hole count for that whole bay.
            pattern.Connect(new FilerObject[] { beam },
                Autodesk.AdvanceSteel.ConstructionTypes.AtomicElement.eAssemblyLocation.kInShop);
            try { pattern.AssemblyLocation = Autodesk.AdvanceSteel.ConstructionTypes.AtomicElement.eAssemblyLocation.kInShop; }
            catch { }
            try { pattern.IsInverted = true; } catch { }
            try { pattern.IgnoreMaxGap = true; } catch { }

            StyleHoleOnly(pattern, kCoarseDb + kBoltToleranceMm);

            // The hole pattern is stamped without a BOM entry, an item number or a prefix.
            AsElementProps.StampBolt(pattern, "Mezz Bolts", includeInBom: false, itemNumber: null, prefix: null);
            return pattern.GetObjectId();
        }

        /// <summary>
        /// Sorts members by the offset of their midpoints along the perpendicular to the first
        /// member. If the first member runs along X from (0,0), across is (0,1); midpoints at y =
        /// 3000, 0 and 1500 sort as 0, 1500, 3000. Members on the other side get a negative offset
        /// and come first.
        /// </summary>
        private static List<(MezzMemberLine Line, ObjectId Id)> OrderAcrossBay(
            IReadOnlyList<(MezzMemberLine Line, ObjectId Id)> members)
        {
            if (members.Count == 0) return new List<(MezzMemberLine, ObjectId)>();
            var first = members[0].Line;
            AsVector3d fwd = Unit(first.X2 - first.X1, first.Y2 - first.Y1, 0);
            var across = Unit(-fwd.y, fwd.x, 0);
            return members
                .Select(m => (m, t: (((m.Line.X1 + m.Line.X2) * 0.5 - first.X1) * across.x)
                              + (((m.Line.Y1 + m.Line.Y2) * 0.5 - first.Y1) * across.y)))
                .OrderBy(x => x.t)
                .Select(x => x.m)
                .ToList();
        }

        /// <summary>
        /// The rod runs between the plan midpoints of a and b. Both ends take the lower hole height
        /// computed from a's Z1 and a's section.
        /// </summary>
        private static ObjectId PlaceTieRodPair(MezzMemberLine a, MezzMemberLine b)
        {
            var recipe = MezzPurlinCleatCatalog.RecipeFor(a.Section);
            double lowerZ = MezzPurlinCleatCatalog.LowerHoleZ(a.Z1, recipe);
            var endA = new Point3d((a.X1 + a.X2) * 0.5, (a.Y1 + a.Y2) * 0.5, lowerZ);
            var endB = new Point3d((b.X1 + b.X2) * 0.5, (b.Y1 + b.Y2) * 0.5, lowerZ);
            var rodUnit = Unit(endB.x - endA.x, endB.y - endA.y, 0);
            double centreDistMm = Math.Sqrt(
                (endB.x - endA.x) * (endB.x - endA.x) + (endB.y - endA.y) * (endB.y - endA.y));
            // Members whose midpoints are under 50 apart get no rod, and null is returned.
            if (centreDistMm < 50) return null;

            // Extend both endA equally so the rod reaches the catalogue length.
            double requiredLengthMm = MezzPurlinCleatCatalog.TieRodLengthMm(centreDistMm);
            // The catalog excess is split evenly between the two ends; a centre distance of 1500
            // and a required length of 1600 extend each end by 50. A shorter catalog length
            // extends by 0 and never trims.
            double extendMm = Math.Max(0, requiredLengthMm - centreDistMm) * 0.5;
            var start = new Point3d(
                endA.x - rodUnit.x * extendMm,
                endA.y - rodUnit.y * extendMm,
                lowerZ);
            var end = new Point3d(
                endB.x + rodUnit.x * extendMm,
                endB.y + rodUnit.y * extendMm,
                lowerZ);

            // Catalog-only tie rod; no CHS fallback.
            var beam = TryBirthTieRod(start, end);
            // When no candidate profile binds, the method throws and the caller logs the error
            // against this pair.
            if (beam == null)
                throw new InvalidOperationException(
                    "Could not bind Kingspan UK tie rod KSP TR (Advance Steel GBR library). CHS is not used.");

            // The beam is written only after its profile has been checked.
            beam.WriteToDb();
            AsElementProps.Apply(beam,
                "Cold_Rolled_Tie", "ColdRolled", "Galvanised",
                "Mezz Ties", PrefixTie, "KSP TR");
            AsElementProps.TrySetLayer(beam, "Mezz Ties");
            return beam.GetObjectId();
        }

        /// <summary>
        /// Tries each candidate that passes the library check, in three ways: a beam built from the
        /// name and section joined by the separator string, an IPE200 beam switched with
        /// ChangeProfile, and an IPE200 beam whose ProfName is set. A beam is accepted only when
        /// TieLooksBound agrees, and any exception moves on to the next attempt.
        /// </summary>
        private static StraightBeam TryBirthTieRod(AsPoint3d start, AsPoint3d end)
        {
            foreach (var (name, section) in MezzPurlinCleatCatalog.TieRodProfileCandidates)
            {
                if (!MezzPurlinCleatCatalog.IsUkLibraryTieRod(name, section)) continue;

                try
                {
                    var b = new StraightBeam(name + "#@§@#" + section, start, end, AsVector3d.kZAxis);
                    if (TieLooksBound(b, section)) return b;
                }
                catch { /* next */ }

                try
                {
                    var b = new StraightBeam("IPE200", start, end, AsVector3d.kZAxis);
                    var rc = b.ChangeProfile(name, section);
                    if (rc == 0 && TieLooksBound(b, section)) return b;
                }
                catch { /* next */ }

                try
                {
                    var b = new StraightBeam("IPE200", start, end, AsVector3d.kZAxis);
                    b.ProfName = name + "#@§@#" + section;
                    if (TieLooksBound(b, section)) return b;
                }
                catch { /* next */ }
            }

            return null;
        }

        /// <summary>
        /// Each profile property is read under its own guard. The beam must pass one of three
        /// library checks. Then, with spaces removed and case ignored, the combined names must
        /// contain the wanted section or one of the fixed tokens; a wanted name "A B" is matched as
        /// "AB".
        /// </summary>
        private static bool TieLooksBound(StraightBeam beam, string wantName)
        {
            try
            {
                string secName = "", secType = "", profName = "";
                try { secName = (beam.ProfSectionName ?? "").Trim(); } catch { }
                try { secType = (beam.ProfSectionType ?? "").Trim(); } catch { }
                try { profName = (beam.ProfName ?? "").Trim(); } catch { }

                if (!MezzPurlinCleatCatalog.IsUkLibraryTieRod(secType, secName)
                    && !MezzPurlinCleatCatalog.IsUkLibraryTieRod(secType, wantName)
                    && !MezzPurlinCleatCatalog.IsUkLibraryTieRod("", profName))
                    return false;

                string want = wantName.Replace(" ", "", StringComparison.OrdinalIgnoreCase);
                string have = (secName + " " + profName + " " + secType)
                    .Replace(" ", "", StringComparison.OrdinalIgnoreCase);
                return have.Contains(want, StringComparison.OrdinalIgnoreCase)
                    || have.Contains("KSPTR", StringComparison.OrdinalIgnoreCase)
                    || have.Contains("KINGTR12", StringComparison.OrdinalIgnoreCase)
                    || have.Contains("THREADEDROD12", StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        private static bool TryFindPrimary(
            IReadOnlyList<(MezzMemberLine Line, ObjectId Id)> primaries,
            Point3d node,
            out MezzMemberLine line, out ObjectId id, out int index)
        {
            // Defaults for a miss: the first primary or a blank line with the Primary role, a null
            // id and index −1.
            line = primaries.Count > 0 ? primaries[0].Line : new MezzMemberLine { Role = "Primary" };
            id = null;
            index = -1;
            // best starts at NodeTolMm, so only primaries within tolerance count. Distances of 3
            // and 6 pick the 3; a single distance of 9 gives no hit. Because the test is <=, equal
            // distances go to the later primary.
            double best = NodeTolMm;
            bool hit = false;
            for (int i = 0; i < primaries.Count; i++)
            {
                var (m, mid) = primaries[i];
                double d = DistPointToSeg(node.x, node.y, m.X1, m.Y1, m.X2, m.Y2);
                if (d <= best)
                {
                    best = d;
                    line = m;
                    id = mid;
                    index = i;
                    hit = true;
                }
            }
            return hit;
        }

        /// <summary>
        /// Projects both ends onto the member's own unit direction and rounds the results to whole
        /// units. (0,0)–(6000,0) and (0,1500)–(6000,1500) both give (0,6000). The same span drawn
        /// from (6000,y) to (0,y) gives (−6000,0), a different key. Members shorter than 1 give
        /// (0,0).
        /// </summary>
        private static (long Lo, long Hi) BayKey(MezzMemberLine line)
        {
            double dx = line.X2 - line.X1, dy = line.Y2 - line.Y1;
            double len = Math.Sqrt(dx * dx + dy * dy);
            if (len < 1) return (0, 0);
            double ux = dx / len, uy = dy / len;
            double a = line.X1 * ux + line.Y1 * uy;
            double b = line.X2 * ux + line.Y2 * uy;
            long lo = (long)Math.Round(Math.Min(a, b));
            long hi = (long)Math.Round(Math.Max(a, b));
            return (lo, hi);
        }

        // ------------------------------------------------------------------
        // Tiny utilities
        // ------------------------------------------------------------------
        private static bool IdOk(ObjectId id)
        {
            // An id whose null check throws is treated as unusable.
            try { return !id.IsNull(); }
            catch { return false; }
        }

        /// <summary>
        /// Converts through the old id into an AutoCAD ObjectId and returns its handle text, or
        /// null when the id is null or any step throws.
        /// </summary>
        private static string AcadHandle(ObjectId id)
        {
            try
            {
                if (id.IsNull()) return null;
                var dbid = new Autodesk.AutoCAD.DatabaseServices.ObjectId(id.AsOldId());
                if (dbid.IsNull) return null;
                return dbid.Handle.ToString();
            }
            catch { return null; }
        }

        /// <summary>
        /// For example, (3,4,0) gives (0.6,0.8,0). Near-zero input returns the X axis rather than
        /// dividing by zero.
        /// </summary>
        private static AsVector3d Unit(double x, double y, double z)
        {
            double len = Math.Sqrt(x * x + y * y + z * z);
            if (len < 1e-9) return AsVector3d.kXAxis;
            return new AsVector3d(x / len, y / len, z / len);
        }

        private static AsVector3d Neg(AsVector3d v)
            => new AsVector3d(-v.x, -v.y, -v.z);

        private static AsVector3d Cross(AsVector3d a, AsVector3d b)
            => new AsVector3d(
                a.y * b.z - a.z * b.y,
                a.z * b.x - a.x * b.z,
                a.x * b.y - a.y * b.x);

        private static double Dot(AsVector3d a, AsVector3d b)
            => a.x * b.x + a.y * b.y + a.z * b.z;

        /// <summary>
        /// Moves p by s times v, so v must be a unit vector for s to be a distance.
        /// </summary>
        private static AsPoint3d Add(AsPoint3d p, AsVector3d v, double s)
            => new AsPoint3d(p.x + v.x * s, p.y + v.y * s, p.z + v.z * s);

        /// <summary>
        /// Clamps the projection to the segment ends. For the segment (0,0)–(10,0) and the point
        /// (15,3), t = 1.5 is clamped to 1, giving the closest point (10,0) and a distance of √34 ≈
        /// 5.83.
        /// </summary>
        private static double DistPointToSeg(
            double px, double py, double x1, double y1, double x2, double y2)
        {
            double dx = x2 - x1, dy = y2 - y1;
            double len2 = dx * dx + dy * dy;
            // A degenerate segment is treated as a point.
            if (len2 < 1e-9) return Math.Sqrt((px - x1) * (px - x1) + (py - y1) * (py - y1));
            double t = ((px - x1) * dx + (py - y1) * dy) / len2;
            t = Math.Clamp(t, 0, 1);
            double cx = x1 + t * dx, cy = y1 + t * dy;
            return Math.Sqrt((px - cx) * (px - cx) + (py - cy) * (py - cy));
        }

        /// <summary>
        /// BoltPatterns is the sum of the per-joint NBolts values. Handles are in creation order,
        /// and Errors holds one message per failed step.
        /// </summary>
        public sealed record Result(
            int Cleats,
            int BoltPatterns,
            int TieRods,
            int MidSpanHoles,
            IReadOnlyList<string> Handles,
            IReadOnlyList<string> Errors);
    }
}
