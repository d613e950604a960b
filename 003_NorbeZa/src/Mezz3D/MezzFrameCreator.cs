/*
 * Builds a steel frame with decking in the active Advance Steel model from a computed member grid:
 * columns, primary beams, secondary purlins, base plates, top caps with packers, joints, purlin
 * cleats and ties, and deck boards. Create resolves each section designation once into a
 * ResolvedProfile with ordered alternates. It then walks the rotated grid members, wrapping each
 * creation in ModelTransaction.Execute and turning exceptions into error strings instead of
 * stopping. Later passes rely on state gathered in the first pass: columns keyed by rounded plan
 * XY, and the lists of primaries, secondaries, base plates and caps. Every created entity's
 * AutoCAD handle is collected, so the returned PlaceResult reports counts, profile descriptions,
 * errors and handles, while the same profile helpers back TryApplyDesignationToExistingBeam for
 * rebinding an existing beam.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AdvanceSteel.CADAccess;
using Autodesk.AdvanceSteel.CADLink.Database;
using NorbeZa.AdvanceSteel;
using Autodesk.AdvanceSteel.Geometry;
using Autodesk.AdvanceSteel.Modelling;
using Autodesk.AdvanceSteel.Profiles;

namespace NorbeZa.Mezz3D;

public static class MezzFrameCreator
{
    /// <summary>
    /// Joins a section type and a section name into one profile key, as in every "type + separator
    /// + name" ProfName built below; ResolveBirthSeed and BindProfile both test for it to tell a
    /// composed key from a bare catalog name.
    /// </summary>
    private const string ProfileKeySeparator = "#@§@#";
    private const string MaterialS355 = "S355";
    private const string MaterialColdRolled = "ColdRolled";
    private const string CoatingGalvanised = "Galvanised";
    /// <summary>
    /// Type text every UB candidate falls back to; ResolveBirthSeed matches it exactly, while a
    /// catalog class equal to UkUbRunName or "UB" is ignored in favour of this text.
    /// </summary>
    private const string UkUbTypeNameText = "Universal Beam BS EN10210-2 1990";
    private const string UkUbRunName = "UK Universal Beam";
    /// <summary>
    /// Default type for catalog hits and fixed candidates in ResolveSigma, and the type text named
    /// in CreateBeam's unbound-purlin error.
    /// </summary>
    private const string SigmaSbsUsrTypeNameText = "Usr Kingspan SBS - Sigma Sections";
    private const string SigmaOffsiteTypeNameText = "Kingspan Offsite Sigma Section";
    private const string MultibeamTypeNameText = "KSP Multibeam Section";
    /// <summary>
    /// Used by ResolveSecondaryPurlin and ResolveSigma when the secondary designation is null or
    /// blank.
    /// </summary>
    private const string DefaultSigmaCode = "KS2506013";

    /// <summary>
    /// Works in passes over shared local state: members (columns, beams, base plates, caps), then
    /// base joints, then cap joints, then purlin cleats and ties, then deck boards. Each item has
    /// its own try block, so one failure becomes an error string and the rest still place. Code
    /// before the member loop, such as layer setup, rotation mapping, library loading and profile
    /// resolution, sits outside any try, so its exceptions leave Create.
    /// </summary>
    public static PlaceResult Create(MezzGridInput input, MezzGridResult grid)
    {
        ArgumentNullException.ThrowIfNull(input);
        ArgumentNullException.ThrowIfNull(grid);

        EnsureAcadLayersExist();

        // Deck boards are computed from the grid before it is rotated, then grid and boards both
        // go through MezzPlanRotation with the same input, so the boards stay aligned with the
        // rotated frame.
        var boards = input.PlaceDecking
            ? MezzDeckingCalculator.Build(input, grid)
            : Array.Empty<MezzDeckBoard>();

        // Rotate the frame and deck into the plan orientation.
        grid = MezzPlanRotation.MapGrid(grid, input);
        boards = MezzPlanRotation.MapBoards(boards, input);

        // Each designation is resolved once; every beam of that role reuses the result, and its
        // Describe text is returned in the PlaceResult.
        var primary = ResolveUbLike(input.PrimarySection, "I");
        var secondary = ResolveSecondaryPurlin(input.SecondarySection);
        var column = ResolveShs(input.ColumnSection);
        // Per-kind counters for the result; nCleats, nTies and nMidHoles are assigned by the
        // purlin pass rather than incremented.
        var nCol = 0;
        var nPri = 0;
        var nSec = 0;
        var nBp = 0;
        var nCap = 0;
        var nPacker = 0;
        var nDeck = 0;
        var nJoint = 0;
        var nCapJoint = 0;
        var nCleats = 0;
        var nTies = 0;
        var nMidHoles = 0;
        var errors = new List<string>();
        // Set on the first failing Secondary, so the loop skips every later Secondary instead of
        // logging one error per purlin.
        var secFailed = false;

        // Columns by grid XY, used by the joint passes.
        var columnsByXy = new Dictionary<(long x, long y), ObjectId>();
        // Filled in grid order during the member loop; CreateTopCap reads primaries as it stands
        // when each cap is made, and the purlin pass reads both lists afterwards.
        var primaries = new List<(MezzMemberLine Member, ObjectId BeamId)>();
        var secondaries = new List<(MezzMemberLine Member, ObjectId BeamId)>();
        var basePlates = new List<(MezzMemberLine Member, ObjectId PlateId)>();
        var caps = new List<(MezzMemberLine Member, ObjectId PlateId)>();

        // The library is loaded once. A placeholder for INT orientation with this column section,
        // plate size and thickness is ensured now, and the base joint pass repeats this for each
        // plate's own orientation before looking it up.
        var baked = MezzBasePlateLibrary.Load();
        MezzBasePlateLibrary.EnsureEntryPlaceholder(
            baked,
            input.ColumnSection,
            input.BasePlateSizeMm,
            input.BasePlateThicknessMm,
            "INT");

        // Handles of everything created.
        var createdHandles = new List<string>();
        // Null or blank handles, which AcadHandle returns on any failure, are dropped, so
        // EntityHandles holds only non-blank handle strings.
        void TrackHandle(string h)
        {
            if (!string.IsNullOrWhiteSpace(h))
            {
                createdHandles.Add(h);
            }
        }

        void TrackId(ObjectId id) => TrackHandle(AcadHandle(id));

        // Collects the weld id when it is set, plus any extra CAD handles the joint result
        // carries; CadHandles may be null.
        void TrackJoint(MezzBasePlateJointCreator.JointResult jr)
        {
            if (!jr.WeldId.IsNull())
            {
                TrackId(jr.WeldId);
            }

            if (jr.CadHandles is null)
            {
                return;
            }

            foreach (var h in jr.CadHandles)
            {
                TrackHandle(h);
            }
        }

        // Records the handles of every entity appended to the active database while place runs.
        // This includes objects made inside joint and bolt code that returns no ids. The capture
        // is disposed even when place throws. In that case the exception propagates before the
        // captured handles are tracked.
        void PlaceWithObjectCapture(Action place)
        {
            IReadOnlyList<string> extra;
            using (var capture = new CadCreatedHandleCapture(
                       Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument))
            {
                place();
                extra = capture.Finish();
            }

            foreach (var x in extra)
            {
                TrackHandle(x);
            }
        }

        // Assigns rather than adds the cleat, tie and hole counts and appends the pass's own
        // errors. It runs inside PlaceWithObjectCapture (see the call below), so objects the joint
        // code makes without reporting are tracked as well.
        void PlaceAndTrackPurlinCleatsAndTies()
        {
            var r = MezzPurlinJointCreator.Place(
                primaries,
                secondaries,
                input,
                TrackHandle);
            nCleats = r.Cleats;
            nTies = r.TieRods;
            nMidHoles = r.MidSpanHoles;
            errors.AddRange(r.Errors);
        }

        // Members are handled in grid order. A TopCap only sees primaries created before it, so
        // Primary members must come ahead of TopCap members for caps to find the beams to splice
        // against and bolt through.
        foreach (var m in grid.Members)
        {
            // Skip further secondaries once one has failed.
            if (secFailed && string.Equals(m.Role, "Secondary", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            try
            {
                // Base plates and caps are handled outside the switch because they need follow-up
                // work after their transaction and are remembered for the joint passes.
                if (string.Equals(m.Role, "BasePlate", StringComparison.OrdinalIgnoreCase))
                {
                    // Declared outside the lambda so the ids outlive the transaction and reach the
                    // round-hole step and the base joint pass.
                    ObjectId? plateId = null;
                    var patternIds = new List<ObjectId>();
                    ModelTransaction.Execute(() =>
                    {
                        var created = CreateBasePlate(m, input);
                        plateId = created.PlateId;
                        patternIds = created.PatternIds;
                        nBp++;
                        if (plateId is not null)
                        {
                            var plateIdNonNull = plateId;
                            TrackId(plateIdNonNull);
                            foreach (var x in patternIds)
                            {
                                TrackId(x);
                            }
                        }
                    });

                    // Finalize fixing round holes after the plate transaction has closed.
                    try
                    {
                        if (plateId is not null)
                        {
                            BoltCreator.FinalizeFloorFixingRoundHoles(plateId, patternIds);
                        }
                    }
                    catch (System.Exception ex)
                    {
                        // A round-hole failure is logged, but the plate is still queued for its
                        // base joint below.
                        errors.Add(
                            $"BasePlate round holes @ ({m.X1:0},{m.Y1:0}): {ex.Message}");
                    }

                    if (plateId is not null)
                    {
                        var matPlateId = plateId;
                        basePlates.Add((m, matPlateId));
                    }

                    continue;
                }

                // Caps receive the primaries created so far, which CreateTopCap uses for packer
                // depths and for bolting through beams; a packer is counted only when the cap
                // builds one.
                if (string.Equals(m.Role, "TopCap", StringComparison.OrdinalIgnoreCase))
                {
                    ObjectId? capId = null;
                    var capPatternIds = new List<ObjectId>();
                    ModelTransaction.Execute(() =>
                    {
                        var created = CreateTopCap(m, input, primaries);
                        capId = created.CapId;
                        capPatternIds = created.PatternIds;
                        var packerId = created.PackerId;
                        nCap++;
                        if (capId is not null)
                        {
                            var capIdNonNull = capId;
                            TrackId(capIdNonNull);
                            foreach (var x in capPatternIds)
                            {
                                TrackId(x);
                            }
                        }

                        if (packerId is not null)
                        {
                            TrackId(packerId);
                            nPacker++;
                        }
                    });
                    if (capId is not null)
                    {
                        var matCapId = capId;
                        caps.Add((m, matCapId));
                    }

                    continue;
                }

                // Case-sensitive match, unlike the BasePlate, TopCap and Secondary checks: a role
                // such as "column", or any unknown text, falls through and creates nothing, with
                // no error.
                ModelTransaction.Execute(() =>
                {
                    switch (m.Role)
                    {
                        case "Column":
                        {
                            // Columns use the Y axis as orientation vector and system-axis
                            // justification; primaries and purlins use Z with upper-system
                            // justification.
                            var colId = CreateBeam(m, column, Vector3d.kYAxis, "Mezz Columns", "Column",
                                MaterialS355, null, Beam.eRefAxis.kSysSys);
                            columnsByXy[XyKey(m.X1, m.Y1)] = colId;
                            TrackId(colId);
                            nCol++;
                            break;
                        }
                        case "Primary":
                        {
                            var beamId = CreateBeam(m, primary, Vector3d.kZAxis, "Mezz Beams",
                                "Horizontal_Beam", MaterialS355, null, Beam.eRefAxis.kUpperSys);
                            primaries.Add((m, beamId));
                            TrackId(beamId);
                            nPri++;
                            break;
                        }
                        case "Secondary":
                        {
                            // Purlins pass the member's Mirrored flag through to the
                            // cross-section. CreateBeam throws for a Secondary whose material or
                            // profile does not bind, and the catch below turns that into
                            // secFailed.
                            var beamId = CreateBeam(
                                m,
                                secondary,
                                Vector3d.kZAxis,
                                "Mezz Purlins",
                                "Cold_Rolled_Floorbeam",
                                MaterialColdRolled,
                                CoatingGalvanised,
                                Beam.eRefAxis.kUpperSys,
                                m.Mirrored);
                            secondaries.Add((m, beamId));
                            TrackId(beamId);
                            nSec++;
                            break;
                        }
                    }
                });
            }
            catch (System.Exception ex)
            {
                // Errors carry the role and the start point rounded to whole units, for example
                // "Primary @ (1500,0): message".
                errors.Add($"{m.Role} @ ({m.X1:0},{m.Y1:0}): {ex.Message}");
                if (string.Equals(m.Role, "Secondary", StringComparison.OrdinalIgnoreCase))
                {
                    secFailed = true;
                }
            }
        }

        // Base joints: library template first, direct attach to the base plate otherwise.
        foreach (var (m, plateId) in basePlates)
        {
            try
            {
                // The plate is centred on the member start (X1,Y1), but its column is looked up at
                // the member end (X2,Y2); the cap pass below uses the start point instead.
                if (!columnsByXy.TryGetValue(XyKey(m.X2, m.Y2), out var colId) || colId is null)
                {
                    errors.Add($"Base joint @ ({m.X2:0},{m.Y2:0}): no column");
                    continue;
                }

                // A blank orientation is read as "INT", the same value used for the up-front
                // placeholder.
                var orient = string.IsNullOrWhiteSpace(m.Orientation) ? "INT" : m.Orientation;
                MezzBasePlateLibrary.EnsureEntryPlaceholder(
                    baked, input.ColumnSection, input.BasePlateSizeMm, input.BasePlateThicknessMm, orient);
                var usedTemplate = false;
                // With a library entry for this section, size, thickness and orientation, the
                // joint comes from its template drawing; a template result that is not Ok falls
                // through to the direct attach with no error logged.
                if (MezzBasePlateLibrary.TryFind(
                        baked,
                        input.ColumnSection,
                        input.BasePlateSizeMm,
                        input.BasePlateThicknessMm,
                        orient,
                        out var entry,
                        out var dwgPath))
                {
                    MezzBasePlateJointCreator.JointResult? tmpl = null;
                    // tmpl is set inside the transaction lambda; the null-forgiving use below
                    // relies on Execute having run it.
                    ModelTransaction.Execute(() =>
                        tmpl = MezzBasePlateJointCreator.TryAttachFromTemplate(
                            colId,
                            entry!.TemplateName,
                            dwgPath));

                    if (tmpl!.Ok)
                    {
                        nJoint++;
                        usedTemplate = true;
                    }
                }

                if (!usedTemplate)
                {
                    MezzBasePlateJointCreator.JointResult? jr = null;
                    // Direct attach reopens column and plate in a fresh transaction, under an
                    // object capture, so bolts and welds the joint code makes are tracked.
                    PlaceWithObjectCapture(() =>
                        ModelTransaction.Execute(() =>
                        {
                            var colBeam = DatabaseManager.Open(colId) as StraightBeam;
                            var plateEnt = DatabaseManager.Open(plateId) as Plate;
                            jr = colBeam is null || plateEnt is null
                                ? new MezzBasePlateJointCreator.JointResult(false, "open-fail", "Could not open column/plate")
                                : MezzBasePlateJointCreator.AttachPlateToColumn(
                                    colBeam,
                                    plateEnt,
                                    input.BasePlateThicknessMm,
                                    6.0);
                        }));
                    if (jr!.Ok)
                    {
                        nJoint++;
                        TrackJoint(jr!);
                    }
                    else
                    {
                        errors.Add($"Base joint {orient} @ ({m.X2:0},{m.Y2:0}): {jr!.Detail}");
                    }
                }
            }
            catch (System.Exception ex)
            {
                errors.Add($"Base joint @ ({m.X2:0},{m.Y2:0}): {ex.Message}");
            }
        }

        // Cap joints: attach each cap plate to the top of its column.
        foreach (var (m, plateId) in caps)
        {
            try
            {
                // A cap with no column at its start point is skipped without an error message,
                // unlike the base joint pass.
                if (!columnsByXy.TryGetValue(XyKey(m.X1, m.Y1), out var colId) || colId is null)
                {
                    continue;
                }

                MezzBasePlateJointCreator.JointResult? jr = null;
                PlaceWithObjectCapture(() =>
                    ModelTransaction.Execute(() =>
                    {
                        var colBeam = DatabaseManager.Open(colId) as StraightBeam;
                        var plateEnt = DatabaseManager.Open(plateId) as Plate;
                        // The 12.0 matches the fixed cap thickness in CreateTopCap, so the two
                        // change together; the column top shortening is derived from the primary
                        // section.
                        jr = colBeam is null || plateEnt is null
                            ? new MezzBasePlateJointCreator.JointResult(false, "open-fail", "Could not open column/cap")
                            : MezzBasePlateJointCreator.AttachCapPlateToColumn(
                                colBeam,
                                plateEnt,
                                12.0,
                                6.0,
                                MezzTopCapCalculator.ColumnTopShortenMm(input.PrimarySection));
                    }));
                if (jr!.Ok)
                {
                    nCapJoint++;
                    TrackJoint(jr!);
                }
                else
                {
                    errors.Add($"Cap joint @ ({m.X1:0},{m.Y1:0}): {jr!.Detail}");
                }
            }
            catch (System.Exception ex)
            {
                errors.Add($"Cap joint @ ({m.X1:0},{m.Y1:0}): {ex.Message}");
            }
        }

        // Reset before the optional pass, so the counts read zero when neither cleats nor tie rods
        // are requested or no purlin exists.
        nCleats = 0;
        nTies = 0;
        nMidHoles = 0;
        if (input.PlaceCleats || input.PlaceTieRods)
        {
            // Skipped when no purlin was created.
            if (secondaries.Count > 0)
            {
                try
                {
                    PlaceWithObjectCapture(PlaceAndTrackPurlinCleatsAndTies);
                }
                catch (System.Exception ex)
                {
                    errors.Add("Purlin cleats/ties: " + ex.Message);
                }
            }
        }

        // Each deck board gets its own transaction and try block; a failure is reported with the
        // board's product key.
        foreach (var board in boards)
        {
            try
            {
                ObjectId? deckId = null;
                ModelTransaction.Execute(() =>
                {
                    deckId = CreateDeckBoard(board);
                    // CreateDeckBoard returns null for an unrotated board under 1 unit in either
                    // direction; such boards are neither tracked nor counted.
                    if (deckId is not null && !deckId.IsNull())
                    {
                        TrackId(deckId);
                    }
                });
                if (deckId is not null && !deckId.IsNull())
                {
                    nDeck++;
                }
            }
            catch (System.Exception ex)
            {
                errors.Add("Decking " + board.ProductKey + ": " + ex.Message);
            }
        }

        // Counts, profile descriptions and the error list go through the constructor; handles and
        // the purlin-pass counts are set through init properties.
        return new PlaceResult(nCol, nPri, nSec, nBp, nCap, nPacker, nDeck, nJoint, nCapJoint,
            primary.Describe(), secondary.Describe(), column.Describe(), errors)
        {
            EntityHandles = createdHandles,
            Cleats = nCleats,
            TieRods = nTies,
            MidSpanHoles = nMidHoles,
        };
    }

    /// <summary>
    /// Rounds plan coordinates to whole units for dictionary keys, e.g. (1234.6, 99.4) becomes
    /// (1235, 99), so nearly equal points from different members match.
    /// </summary>
    private static (long x, long y) XyKey(double x, double y)
    {
        return ((long)Math.Round(x), (long)Math.Round(y));
    }

    /// <summary>AutoCAD document handle, or null if the entity is not open.</summary>
    private static string? AcadHandle(ObjectId id)
    {
        // Quick path first: the Advance Steel id's old id becomes an AutoCAD ObjectId whose Handle
        // gives the string. If that throws or is null, the object is opened and its representation
        // id, or its own object id, is converted instead. Any exception at any stage yields null,
        // which TrackHandle drops.
        try
        {
            if (id.IsNull())
            {
                return null;
            }

            try
            {
                var addr = new Autodesk.AutoCAD.DatabaseServices.ObjectId(id.AsOldId());
                if (!addr.IsNull)
                {
                    return addr.Handle.ToString();
                }
            }
            catch
            {
                // fall through
            }

            var obj = DatabaseManager.Open(id);
            if (obj is null)
            {
                return null;
            }

            var reprId = DatabaseManager.GetReprId(obj);
            if (reprId.IsNull())
            {
                try
                {
                    reprId = obj.GetObjectId();
                }
                catch
                {
                    return null;
                }
            }

            if (reprId.IsNull())
            {
                return null;
            }

            var adr = new Autodesk.AutoCAD.DatabaseServices.ObjectId(reprId.AsOldId());
            return adr.IsNull ? null : adr.Handle.ToString();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Maps a role to the short prefix passed to AsElementProps.Apply; the match is case-sensitive
    /// and unknown roles give null. The plate creators pass their prefixes directly instead.
    /// </summary>
    private static string? PrefixForMezzRole(string? role)
    {
        return role switch
        {
            "Column" => "c",
            "Primary" => "p",
            "Secondary" => "s",
            "BasePlate" => "bp",
            "TopCap" => "ep",
            "Packer" => "pk",
            "Cleat" => "clt",
            "Tie" => "tie",
            "Decking" => "tk",
            _ => null,
        };
    }

    /// <summary>
    /// Creates one straight beam. It is constructed with a birth seed profile; the resolved
    /// profile, justification and layer are then applied before and again after WriteToDb. Element
    /// properties and end shortening follow, and a Secondary is checked for material and profile
    /// binding, throwing if either did not take.
    /// </summary>
    private static ObjectId CreateBeam(
        MezzMemberLine m,
        ResolvedProfile profile,
        Vector3d orient,
        string layer,
        string modelRoleKey,
        string material,
        string? coating,
        Beam.eRefAxis refAxis,
        bool mirrored = false)
    {
        var p0 = new Point3d(m.X1, m.Y1, m.Z1);
        var p1 = new Point3d(m.X2, m.Y2, m.Z2);
        // The constructor needs a profile name accepted at creation; ResolveBirthSeed picks one,
        // and BindProfile then replaces it with the wanted section.
        var beam = new StraightBeam(ResolveBirthSeed(profile), p0, p1, orient);
        BindProfile(beam, profile);
        ApplyJustification(beam, refAxis, mirrored);
        TrySetLayer(beam, layer);
        beam.WriteToDb();
        BindProfile(beam, profile);       // re-bind on the DB-resident object
        // Justification and layer are set again on the database-resident beam, and the layer once
        // more after AsElementProps.Apply, which also receives the layer name.
        ApplyJustification(beam, refAxis, mirrored);
        TrySetLayer(beam, layer);

        var mat = AsElementProps.Apply(beam, modelRoleKey, material, coating, layer, PrefixForMezzRole(m.Role));
        TrySetLayer(beam, layer);

        // Shortening is added after properties are applied, from the member's start and end
        // values.
        ApplyBeamShortening(beam, m.ShortenStartMm, m.ShortenEndMm);

        // Only purlins are checked: a column or primary whose material apply failed is kept, while
        // a purlin throws with the material and description read back, for the member loop to log.
        if (!mat && string.Equals(m.Role, "Secondary", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                $"Material not set (want Steel → Cold Rolled / ColdRolled). Got '{SafeMaterial(beam)}' / desc='{SafeMaterialDescription(beam)}' after profile '{profile.Describe()}'.");
        }

        if (string.Equals(m.Role, "Secondary", StringComparison.OrdinalIgnoreCase)
            && !LooksLikeBoundSigmaOrKnown(beam, profile.SectionName))
        {
            throw new InvalidOperationException(
                $"Sigma profile not bound in Advance Steel DB. Tried '{profile.Describe()}'. Use Beam dialog TypeNameText '{SigmaSbsUsrTypeNameText}' / '{profile.SectionName}' (not the UI RunName).");
        }

        return beam.GetObjectId();
    }

    /// <summary>
    /// Adds a straight-cut shortening at each end whose value exceeds 0.5; values of 0.5 or less,
    /// zero and negatives add no feature.
    /// </summary>
    private static void ApplyBeamShortening(StraightBeam beam, double startMm, double endMm)
    {
        ArgumentNullException.ThrowIfNull(beam);

        if (startMm > 0.5)
        {
            var b1 = new BeamShortening(Beam.eEnd.kStart, startMm)
            {
                CutStraight = 1,
            };
            beam.AddFeature(b1);
        }

        if (endMm > 0.5)
        {
            var b2 = new BeamShortening(Beam.eEnd.kEnd, endMm)
            {
                CutStraight = 1,
            };
            beam.AddFeature(b2);
        }
    }

    /// <summary>
    /// Reads the material description for error text only; any exception while reading gives an
    /// empty string.
    /// </summary>
    private static string SafeMaterialDescription(StraightBeam beam)
    {
        try
        {
            return (beam.MaterialDescription ?? string.Empty).Trim();
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Picks the profile name used to construct a beam, in three tiers. A verified catalog name is
    /// used directly unless its type is blank, the run name or a Usr type. An unverified composed
    /// key is used only for the listed hollow, UB, Multibeam and Offsite families. Otherwise the
    /// default profile of the first class letter that answers is used, with ResolveSafeSeed as the
    /// last resort.
    /// </summary>
    private static string ResolveBirthSeed(ResolvedProfile profile)
    {
        if (profile.Verified && !string.IsNullOrWhiteSpace(profile.ProfName) && !IsUnsafeSigmaBirthType(profile.SectionType))
        {
            return profile.ProfName.Trim();
        }

        // Example: the first SHS candidate's ProfName is the square cold type + separator +
        // "SHS120X5"; it holds the separator and its type contains "Sections_square", so it is
        // returned unchanged.
        if (!string.IsNullOrWhiteSpace(profile.ProfName)
            && profile.ProfName.Contains(ProfileKeySeparator, StringComparison.Ordinal)
            && !IsUnsafeSigmaBirthType(profile.SectionType)
            && (profile.SectionType.Contains("Sections_square", StringComparison.OrdinalIgnoreCase)
                || profile.SectionType.Contains("Sections_rectangular", StringComparison.OrdinalIgnoreCase)
                || profile.SectionType.Contains("Sections_circular", StringComparison.OrdinalIgnoreCase)
                || profile.SectionType.Equals(UkUbTypeNameText, StringComparison.OrdinalIgnoreCase)
                || profile.SectionType.Contains("Multibeam", StringComparison.OrdinalIgnoreCase)
                || profile.SectionType.Contains("Offsite Sigma", StringComparison.OrdinalIgnoreCase)))
        {
            return profile.ProfName;
        }

        // Purlin-like profiles, detected by an unsafe or Sigma type or "KS" in the section name,
        // try open-section class letters first; the rest try I, H and W first.
        var typed = IsUnsafeSigmaBirthType(profile.SectionType)
                    || profile.SectionType.Contains("Sigma", StringComparison.OrdinalIgnoreCase)
                    || profile.SectionName.Contains("KS", StringComparison.OrdinalIgnoreCase)
            ? new[] { "Z", "C", "U", "S", "P", "I", "H", "W" }
            : new[] { "I", "H", "W", "Z", "C" };
        foreach (var t in typed)
        {
            try
            {
                using var name = ProfilesManager.GetProfTypeAsDefault(t);
                if (name is not null && !string.IsNullOrWhiteSpace(name.Name))
                {
                    return name.Name.Trim();
                }
            }
            catch
            {
                // try next model family
            }
        }

        // Reached only when no class letter yields a default profile name.
        return ResolveSafeSeed(profile);
    }

    private static string SafeMaterial(StraightBeam beam)
    {
        try
        {
            return (beam.Material ?? string.Empty).Trim();
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Sets reference axis, zero offsets, zero rotation and mirroring, each in its own try, so a
    /// setter the beam rejects does not stop the rest.
    /// </summary>
    private static void ApplyJustification(Beam beam, Beam.eRefAxis refAxis, bool mirrored)
    {
        try
        {
            beam.RefAxis = refAxis;
        }
        catch
        {
            // best effort
        }

        // Keep the local offset at nominal 0.
        try
        {
            beam.Offsets = new Vector2d(0.0, 0.0);
        }
        catch
        {
            // best effort
        }

        try
        {
            beam.Angle = 0.0;
        }
        catch
        {
            // best effort
        }

        try
        {
            // The one-argument overload is tried first; if it throws, the two-argument overload is
            // tried with false.
            beam.SetCrossSectionMirrored(mirrored);
        }
        catch
        {
            try
            {
                beam.SetCrossSectionMirrored(mirrored, false);
            }
            catch
            {
                // best effort
            }
        }
    }

    /// <summary>
    /// Builds one flat plate at the board's top Z. Rotated boards use their four given corners in
    /// order; others are normalized to a min/max rectangle. Thickness is at least 1, and properties
    /// are applied after WriteToDb.
    /// </summary>
    private static ObjectId? CreateDeckBoard(MezzDeckBoard board)
    {
        var z = board.TopZMm;
        Point3d[] pts;
        if (board.Rotated)
        {
            pts =
            [
                new Point3d(board.X0, board.Y0, z),
                new Point3d(board.X1, board.Y1, z),
                new Point3d(board.C2X, board.C2Y, z),
                new Point3d(board.C3X, board.C3Y, z),
            ];
        }
        else
        {
            var minX = Math.Min(board.X0, board.X1);
            var maxX = Math.Max(board.X0, board.X1);
            var minY = Math.Min(board.Y0, board.Y1);
            var maxY = Math.Max(board.Y0, board.Y1);
            // For example X0 = 100 and X1 = 100.5 give a width of 0.5, so the board is skipped and
            // null returned.
            if (maxX - minX < 1.0 || maxY - minY < 1.0)
            {
                return null;
            }

            pts =
            [
                new Point3d(minX, minY, z),
                new Point3d(maxX, minY, z),
                new Point3d(maxX, maxY, z),
                new Point3d(minX, maxY, z),
            ];
        }

        var plate = new Plate(
            new Plane(pts[0], Vector3d.kXAxis, Vector3d.kYAxis),
            pts);
        plate.Thickness = Math.Max(1.0, board.ThicknessMm);
        TrySetLayer(plate, "Mezz Decking");
        plate.WriteToDb();
        // Deck and cap plates set Portioning 0; base plates and packers set 1.
        plate.Portioning = 0;
        AsElementProps.Apply(plate, "Timber", "Timber", null, "Mezz Decking");
        TrySetLayer(plate, "Mezz Decking");
        return plate.GetObjectId();
    }

    /// <summary>
    /// Builds a square base plate centred on the member start and turned by the plan angle, then a
    /// bolt pattern. Holes are computed in the plate's unrotated local frame, mapped back into plan
    /// and placed on the plate's top face.
    /// </summary>
    private static (ObjectId? PlateId, List<ObjectId> PatternIds) CreateBasePlate(MezzMemberLine m, MezzGridInput input)
    {
        var half = input.BasePlateSizeMm * 0.5;
        var z = m.Z1;
        var ox = m.X1;
        var oy = m.Y1;
        var deg = input.PlanRotationDeg;
        // Offsets from the plate centre are rotated by the plan angle, so the corners stay square
        // to the rotated grid.
        Point3d Corner(double dx, double dy)
        {
            var (rx, ry) = MezzPlanRotation.RotateOffset(dx, dy, deg);
            return new Point3d(ox + rx, oy + ry, z);
        }

        var pts = new[] { Corner(-half, -half), Corner(half, -half), Corner(half, half), Corner(-half, half) };
        var plate = new Plate(
            new Plane(pts[0], Vector3d.kXAxis, Vector3d.kYAxis),
            pts);
        plate.Thickness = Math.Max(1.0, input.BasePlateThicknessMm);
        TrySetLayer(plate, "Mezz Base plates");
        plate.WriteToDb();
        plate.Portioning = 1;
        AsElementProps.Apply(
            plate,
            "Baseplate",
            AsElementProps.PlateGrade(null),
            null,
            "Mezz Base plates",
            "bp");
        TrySetLayer(plate, "Mezz Base plates");

        // A zero or negative hole diameter or edge distance falls back to 14 or 35.
        var dia = input.HoleDiaMm > 0 ? input.HoleDiaMm : 14.0;
        var edge = input.HoleEdgeMm > 0 ? input.HoleEdgeMm : 35.0;
        // The column's outer size is parsed from its designation, for laying out holes around the
        // column.
        var cond = MezzBasePlateHoleCalculator.ParseShsOuterMm(input.ColumnSection);
        // The direction to the member end is rotated by minus the plan angle, bringing it into the
        // plate's local axes; at angle 0 it is simply (X2 - X1, Y2 - Y1).
        var (vx, vy) = MezzPlanRotation.RotateOffset(m.X2 - ox, m.Y2 - oy, -deg);
        var holes = MezzBasePlateHoleCalculator.Build(0.0, 0.0, input.BasePlateSizeMm, vx, vy, cond, edge, dia);
        // No holes means no bolt pattern; the plate id is returned with an empty list.
        if (holes.Count == 0)
        {
            return (plate.GetObjectId(), new List<ObjectId>());
        }

        // Bolt points sit on the top face: start Z plus the same clamped thickness, e.g. Z1 = 0
        // and thickness 20 give 20.
        var baseZ = z + Math.Max(1.0, input.BasePlateThicknessMm);
        var mapped = new List<(double x, double y, double z)>(holes.Count);
        foreach (var h in holes)
        {
            var (rx, ry) = MezzPlanRotation.RotateOffset(h.X, h.Y, deg);
            mapped.Add((ox + rx, oy + ry, baseZ));
        }

        // Rotated unit X and Y vectors give the pattern axes, so bolts line up with the plate
        // edges.
        var (ax0, ay0) = MezzPlanRotation.RotateOffset(1.0, 0.0, deg);
        var (ax1, ay1) = MezzPlanRotation.RotateOffset(0.0, 1.0, deg);
        var axis0 = new Vector3d(ax0, ay0, 0.0);
        var axis1 = new Vector3d(ax1, ay1, 0.0);
        var patternIds = new List<ObjectId>();
        BoltCreator.AddMultifixM12OnPlate(
            plate,
            mapped,
            axis0,
            axis1,
            "Mezz Bolts",
            patternIds);
        return (plate.GetObjectId(), patternIds);
    }

    /// <summary>
    /// Builds a top cap plate beside the column, an optional packer, and one bolt set per layout
    /// hole. The layout's along axis is the rotated plan X, and the plate centre sits
    /// PlateAlongFromColumnMm from the column along it.
    /// </summary>
    private static (ObjectId? CapId, List<ObjectId> PatternIds, ObjectId? PackerId) CreateTopCap(
        MezzMemberLine m,
        MezzGridInput input,
        IReadOnlyList<(MezzMemberLine Member, ObjectId BeamId)> primaries)
    {
        var alongLen = MezzTopCapCalculator.AlongMm(input.BasePlateSizeMm);
        var colSec = MezzBasePlateHoleCalculator.ParseShsOuterMm(input.ColumnSection);
        var acrossLen = MezzTopCapCalculator.AcrossMm(colSec);
        // Fixed cap thickness; the cap joint pass passes the same 12.0.
        const double thick = 12.0;
        var z = m.Z1;
        var colX = m.X1;
        var colY = m.Y1;
        var deg = input.PlanRotationDeg;

        var layout = MezzTopCapCalculator.BuildLayout(alongLen, acrossLen, colSec, m.Orientation);
        var plateOff = layout.PlateAlongFromColumnMm;

        // dAlong is measured from the plate centre, so plateOff is added before rotating; packer
        // corners use this helper too, while holes are measured from the column and skip it.
        Point3d Corner(double dAlong, double dAcross)
        {
            var (rx, ry) = MezzPlanRotation.RotateOffset(plateOff + dAlong, dAcross, deg);
            return new Point3d(colX + rx, colY + ry, z);
        }

        var hLong = alongLen * 0.5;
        var hAcross = acrossLen * 0.5;
        var pts = new[]
        {
            Corner(-hLong, -hAcross),
            Corner(hLong, -hAcross),
            Corner(hLong, hAcross),
            Corner(-hLong, hAcross),
        };
        var capPlate = new Plate(
            new Plane(pts[0], Vector3d.kXAxis, Vector3d.kYAxis),
            pts);
        capPlate.Thickness = Math.Max(1.0, thick);
        TrySetLayer(capPlate, "Mezz Column plates");
        capPlate.WriteToDb();
        capPlate.Portioning = 0;
        AsElementProps.Apply(
            capPlate,
            "Endplate",
            AsElementProps.PlateGrade(null),
            null,
            "Mezz Column plates",
            "ep");
        TrySetLayer(capPlate, "Mezz Column plates");

        var holeList = layout.HolesFromColumn;
        var (hx, hy) = MezzPlanRotation.RotateOffset(1.0, 0.0, deg);
        var (vx, vy) = MezzPlanRotation.RotateOffset(0.0, 1.0, deg);
        var axis0 = new Vector3d(hx, hy, 0.0);
        var axis1 = new Vector3d(vx, vy, 0.0);
        var patternIds = new List<ObjectId>();
        // Built in the same order as primaries, so an index from IndexOfBeamForHole also picks the
        // matching beam id.
        var primaryPieces = new List<MezzMemberLine>(primaries.Count);
        foreach (var (mem, _) in primaries)
        {
            primaryPieces.Add(mem);
        }

        // Finds the primary pieces on each side of the column along the rotated X; each side's
        // depth comes from its own section, or from input.PrimarySection when that piece is
        // missing or has no section.
        var (lo, hi) = MezzTopCapCalculator.SpliceBeamsAtColumn(primaryPieces, colX, colY, hx, hy);
        var fallbackSection = input.PrimarySection ?? "";
        var loDepth = MezzTopCapCalculator.BeamDepthMm(
            lo?.Section is { Length: > 0 } loSection ? loSection : fallbackSection);
        var hiDepth = MezzTopCapCalculator.BeamDepthMm(
            hi?.Section is { Length: > 0 } hiSection ? hiSection : fallbackSection);

        // BuildHalfPacker may return null, in which case no packer plate is made and packerId
        // stays null.
        var packer = MezzTopCapCalculator.BuildHalfPacker(
            alongLen,
            acrossLen,
            m.Orientation,
            loDepth,
            hiDepth);
        Plate? packerPlate = null;
        ObjectId? packerId = null;
        if (packer is { } pk)
        {
            var packerPts = new[]
            {
                Corner(pk.AlongMinMm, -pk.AcrossHalfMm),
                Corner(pk.AlongMaxMm, -pk.AcrossHalfMm),
                Corner(pk.AlongMaxMm, pk.AcrossHalfMm),
                Corner(pk.AlongMinMm, pk.AcrossHalfMm),
            };
            packerPlate = new Plate(
                new Plane(packerPts[0], Vector3d.kXAxis, Vector3d.kYAxis),
                packerPts);
            packerPlate.Thickness = Math.Max(1.0, pk.ThicknessMm);
            TrySetLayer(packerPlate, "Mezz Column plates");
            packerPlate.WriteToDb();
            packerPlate.Portioning = 1;
            AsElementProps.Apply(
                packerPlate,
                "Plate",
                AsElementProps.PlateGrade(null),
                null,
                "Mezz Column plates",
                "pk");
            TrySetLayer(packerPlate, "Mezz Column plates");
            packerId = packerPlate.GetObjectId();
        }

        foreach (var h in holeList)
        {
            var (rx, ry) = MezzPlanRotation.RotateOffset(h.AlongMm, h.AcrossMm, deg);
            var px = colX + rx;
            var py = colY + ry;
            var beamIdx = MezzTopCapCalculator.IndexOfBeamForHole(primaryPieces, px, py);
            // Parts a bolt passes through besides the cap: the primary over the hole when it opens
            // as a StraightBeam, and the packer when the hole lies on it. An empty list is passed
            // as null.
            var clash = new List<FilerObject>(2);
            if (beamIdx >= 0)
            {
                try
                {
                    if (DatabaseManager.Open(primaries[beamIdx].BeamId) is StraightBeam sb)
                    {
                        clash.Add(sb);
                    }
                }
                catch
                {
                    // beam not available; bolt the cap plate only
                }
            }

            if (packerPlate is not null
                && packer is { } pkHole
                && MezzTopCapCalculator.HoleOnPacker(h, pkHole))
            {
                clash.Add(packerPlate);
            }

            // One call per hole, each with a single point.
            BoltCreator.AddCapPlateM16SetOnPlate(
                capPlate,
                new[]
                {
                    (px, py, z),
                },
                axis0,
                axis1,
                clash.Count > 0 ? clash : null,
                patternIds);
        }

        return (capPlate.GetObjectId(), patternIds, packerId);
    }

    /// <summary>
    /// Tries each candidate, primary first and then alternates: ChangeProfile(type, name) returning
    /// 0 with a bound-looking read-back, else ProfName set to type + separator + name. A second
    /// pass sets each candidate's own ProfName. Blank and run-name types are skipped; if nothing
    /// binds, the beam keeps its current profile and no error is raised here.
    /// </summary>
    private static void BindProfile(StraightBeam beam, ResolvedProfile resolved)
    {
        foreach (var candidate in EnumerateCandidates(resolved))
        {
            if (string.IsNullOrWhiteSpace(candidate.SectionType)
                || string.IsNullOrWhiteSpace(candidate.SectionName))
            {
                continue;
            }

            var key = candidate.SectionType.Trim();
            var name = candidate.SectionName.Trim();
            if (IsUiOnlySigmaRunName(key))
            {
                continue;
            }

            try
            {
                // A zero return alone is not trusted; the bound names are read back through
                // ProfileLooksBound.
                if (beam.ChangeProfile(key, name) == 0 && ProfileLooksBound(beam, name))
                {
                    return;
                }
            }
            catch
            {
                // try older setters below
            }

            try
            {
                // Second route for the same candidate: the composed key string, checked the same
                // way.
                beam.ProfName = key + ProfileKeySeparator + name;
                if (ProfileLooksBound(beam, name))
                {
                    return;
                }
            }
            catch
            {
                // next candidate
            }
        }

        // Last resort: explicit profile key only when it is already STD-like (not UI "Run").
        foreach (var candidate in EnumerateCandidates(resolved))
        {
            // Second pass: each candidate's stored ProfName, which for catalog hits is the
            // catalog's own name.
            if (string.IsNullOrWhiteSpace(candidate.ProfName))
            {
                continue;
            }

            if (IsUiOnlySigmaRunName(candidate.SectionType))
            {
                continue;
            }

            if (!candidate.Verified && candidate.ProfName.Contains(ProfileKeySeparator, StringComparison.Ordinal)
                && IsUiOnlySigmaRunName(candidate.SectionType))
            {
                continue;
            }

            try
            {
                beam.ProfName = candidate.ProfName.Trim();
                if (ProfileLooksBound(beam, candidate.SectionName))
                {
                    return;
                }
            }
            catch
            {
                // next
            }
        }
    }

    /// <summary>
    /// Rebinds an existing STD beam to the same profile families as <see cref="CreateBeam"/> (UK UB, SHS, Sigma/Multibeam purlins).
    /// </summary>
    public static bool TryApplyDesignationToExistingBeam(StraightBeam beam, string designation, out string boundAs)
    {
        // Returns false for a null beam or blank designation, when resolution gives neither type
        // nor name, or when the bind does not read back; boundAs stays empty then, and otherwise
        // holds DescribeBound's text.
        boundAs = string.Empty;
        if (beam is null || string.IsNullOrWhiteSpace(designation))
        {
            return false;
        }

        var resolved = ResolveDesignation(designation.Trim());
        if (string.IsNullOrWhiteSpace(resolved.SectionName)
            && string.IsNullOrWhiteSpace(resolved.SectionType))
        {
            return false;
        }

        BindProfile(beam, resolved);
        if (!ProfileLooksBound(beam, resolved.SectionName))
        {
            return false;
        }

        boundAs = DescribeBound(beam);
        return true;
    }

    public static string ResolveDesignationDescribe(string designation)
    {
        // Exposes the resolved profile's Describe text without touching any beam.
        return ResolveDesignation(designation).Describe();
    }

    /// <summary>
    /// A hollow-section designation, or one containing SHS, RHS or SHC, resolves as a square
    /// section. One starting "KS" (Sigma "KSB …", Multibeam "KSPM…") resolves as a secondary
    /// purlin. Everything else is treated as UB-like with class hint "I".
    /// </summary>
    private static ResolvedProfile ResolveDesignation(string designation)
    {
        if (MezzProfileNames.IsHollowSectionDesignation(designation)
            || designation.Contains("SHS", StringComparison.OrdinalIgnoreCase)
            || designation.Contains("RHS", StringComparison.OrdinalIgnoreCase)
            || designation.Contains("SHC", StringComparison.OrdinalIgnoreCase))
        {
            return ResolveShs(designation);
        }

        if (designation.StartsWith("KS", StringComparison.OrdinalIgnoreCase))
        {
            return ResolveSecondaryPurlin(designation);
        }

        return ResolveUbLike(designation, "I");
    }

    /// <summary>
    /// Returns the bound section name when readable and non-blank, else the full ProfName, and
    /// empty on any exception.
    /// </summary>
    private static string DescribeBound(StraightBeam beam)
    {
        try
        {
            var sectionName = string.Empty;
            try { sectionName = (beam.ProfSectionName ?? string.Empty).Trim(); }
            catch { }
            var full = (beam.ProfName ?? string.Empty).Trim();
            if (!string.IsNullOrWhiteSpace(sectionName))
            {
                return sectionName;
            }

            return full;
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// A bind counts when the wanted name shows up in the beam's names and those names are not a
    /// mixed or doubled profile.
    /// </summary>
    private static bool ProfileLooksBound(StraightBeam beam, string wantName)
    {
        return LooksLikeBoundSigmaOrKnown(beam, wantName) && HasUsableSection(beam);
    }

    /// <summary>
    /// Rejects an empty profile, a ProfName naming both SHS and Universal Beam, and a doubled UB
    /// name.
    /// </summary>
    private static bool HasUsableSection(StraightBeam beam)
    {
        try
        {
            var sec = string.Empty;
            try { sec = (beam.ProfSectionName ?? string.Empty).Trim(); } catch { }
            var full = (beam.ProfName ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(sec) && string.IsNullOrWhiteSpace(full))
            {
                return false;
            }

            // Mixed SHS/UB families or a doubled UB name are not a valid bind.
            if (full.Contains("SHS", StringComparison.OrdinalIgnoreCase)
                && full.Contains("Universal Beam", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // Example: a ProfName holding "UB200X100X20UB" matches, because a second "UB" follows
            // the size.
            if (System.Text.RegularExpressions.Regex.IsMatch(
                    full,
                    @"UB\d+X\d+X[\d.]+UB",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase))
            {
                return false;
            }

            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// True only for this exact run-name text, trimmed and ignoring case; BindProfile and
    /// ResolveSigma's Add skip that type, and ResolveSigma swaps it for the Usr type when the
    /// catalog reports it.
    /// </summary>
    private static bool IsUiOnlySigmaRunName(string? sectionType)
    {
        if (string.IsNullOrWhiteSpace(sectionType))
        {
            return false;
        }

        return sectionType.Trim().Equals("Kingspan SBS - Sigma Sections", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Blank types, the run name and types starting "Usr " or "Usr_" count as unsafe, so
    /// ResolveBirthSeed and ResolveSafeSeed avoid constructing a beam with them.
    /// </summary>
    private static bool IsUnsafeSigmaBirthType(string? sectionType)
    {
        if (string.IsNullOrWhiteSpace(sectionType))
        {
            return true;
        }

        var t = sectionType.Trim();
        return IsUiOnlySigmaRunName(t)
               || t.StartsWith("Usr ", StringComparison.OrdinalIgnoreCase)
               || t.StartsWith("Usr_", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Case-insensitive containment of the wanted name in ProfName or section name. A blank wanted
    /// name passes whenever ProfName is non-blank. A name starting "KSB " also matches on its
    /// remainder, e.g. "KSB KS200" matches a beam whose name holds "KS200".
    /// </summary>
    private static bool LooksLikeBoundSigmaOrKnown(StraightBeam beam, string wantName)
    {
        try
        {
            var full = (beam.ProfName ?? string.Empty).Trim();
            var sec = string.Empty;
            try
            {
                sec = (beam.ProfSectionName ?? string.Empty).Trim();
            }
            catch
            {
                // optional
            }

            if (string.IsNullOrWhiteSpace(full) && string.IsNullOrWhiteSpace(sec))
            {
                return false;
            }

            var w = (wantName ?? string.Empty).Trim();
            if (w.Length == 0)
            {
                return !string.IsNullOrWhiteSpace(full);
            }

            return full.Contains(w, StringComparison.OrdinalIgnoreCase)
                   || sec.Contains(w, StringComparison.OrdinalIgnoreCase)
                   || (w.StartsWith("KSB ", StringComparison.OrdinalIgnoreCase)
                       && (full.Contains(w[4..], StringComparison.OrdinalIgnoreCase)
                           || sec.Contains(w[4..], StringComparison.OrdinalIgnoreCase)));
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Yields the primary candidate, then its alternates in order, which is the order BindProfile
    /// tries them.
    /// </summary>
    private static IEnumerable<ResolvedProfile> EnumerateCandidates(ResolvedProfile resolved)
    {
        yield return resolved;
        foreach (var alt in resolved.Alternates)
        {
            yield return alt;
        }
    }

    /// <summary>
    /// Builds UB candidates: normalized and standard names under the UB type first, then for each
    /// size form and class hint any catalog hit with its reported class and section, plus a UB-type
    /// twin with the normalized section. The first entry is the result and the rest its alternates;
    /// if every name and lookup is blank, ordered is empty and indexing it throws.
    /// </summary>
    private static ResolvedProfile ResolveUbLike(string designation, string preferClass)
    {
        var normalized = MezzProfileNames.NormalizeUkUbSectionName(designation);
        var standardName = MezzProfileNames.ToUkUbStandardName(designation);
        var ordered = new List<ResolvedProfile>();

        // Skips blank values and any type and name pair already present, ignoring case, so
        // repeated lookups add no duplicates.
        void Add(string? type, string? name)
        {
            if (string.IsNullOrWhiteSpace(type) || string.IsNullOrWhiteSpace(name))
            {
                return;
            }

            if (ordered.Any(c =>
                    c.SectionType.Equals(type, StringComparison.OrdinalIgnoreCase)
                    && c.SectionName.Equals(name, StringComparison.OrdinalIgnoreCase)))
            {
                return;
            }

            ordered.Add(new ResolvedProfile(type + ProfileKeySeparator + name, type, name));
        }

        Add(UkUbTypeNameText, normalized);
        Add(UkUbTypeNameText, standardName);

        var sizesToProbe = new[] { normalized, standardName, designation?.Trim() ?? "" };
        foreach (var sz in sizesToProbe)
        {
            if (string.IsNullOrWhiteSpace(sz))
            {
                continue;
            }

            // The preferred class is tried first; when it is "I" it is simply tried twice.
            foreach (var wantClass in new[] { preferClass, "I", "W", "B", "H" })
            {
                try
                {
                    using var name = ProfilesManager.GetFirstProfileName(sz, wantClass);
                    if (name is null || string.IsNullOrWhiteSpace(name.Name))
                    {
                        continue;
                    }

                    var type = UkUbTypeNameText;
                    var secName = normalized;
                    try
                    {
                        using var pt = ProfilesManager.GetProfileType(name);
                        pt.GetSectionClass(out var cls, out var sec);
                        // A catalog class equal to the UB run name or "UB" is not used as the
                        // type; the UB type text is kept instead.
                        if (!string.IsNullOrWhiteSpace(cls) && !cls.Trim().Equals(UkUbRunName, StringComparison.OrdinalIgnoreCase)
                            && !cls.Trim().Equals("UB", StringComparison.OrdinalIgnoreCase))
                        {
                            type = cls.Trim();
                        }

                        if (!string.IsNullOrWhiteSpace(sec))
                        {
                            secName = sec.Trim();
                        }
                    }
                    catch
                    {
                        // keep defaults
                    }

                    Add(type, secName);
                    Add(UkUbTypeNameText, MezzProfileNames.NormalizeUkUbSectionName(secName));
                }
                catch
                {
                    // try next class hint
                }
            }
        }

        var primary = ordered[0] with { Alternates = ordered.Skip(1).ToList() };
        return primary;
    }

    /// <summary>
    /// Routes to Multibeam or Sigma. Spaces and underscores are removed and case raised; text
    /// starting "KSPM", or starting "M" plus a digit with at least eight characters, is Multibeam.
    /// Example: "KSP M17512" becomes "KSPM17512", then "M17512" once "KSP" is dropped.
    /// </summary>
    private static ResolvedProfile ResolveSecondaryPurlin(string designation)
    {
        var d = (designation ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(d))
        {
            d = DefaultSigmaCode;
        }

        var up = d.ToUpperInvariant().Replace(" ", string.Empty, StringComparison.Ordinal).Replace("_", string.Empty, StringComparison.Ordinal);
        if (up.StartsWith("KSPM", StringComparison.Ordinal)
            || (up.StartsWith("M", StringComparison.Ordinal) && up.Length >= 8 && char.IsDigit(up[1])))
        {
            var mCode = up.StartsWith("KSPM", StringComparison.Ordinal) ? up[3..] : up;
            if (!mCode.StartsWith("M", StringComparison.Ordinal))
            {
                mCode = "M" + mCode;
            }

            return ResolveMultibeam(mCode);
        }

        return ResolveSigma(d);
    }

    /// <summary>
    /// Candidates in order: type + separator + "KSP " + code, type + separator + code, the two bare
    /// names, then catalog hits; the first is the result. Example: "M17512" gives the tagged name
    /// "KSP M17512".
    /// </summary>
    private static ResolvedProfile ResolveMultibeam(string mCode)
    {
        var code = mCode.Trim().ToUpperInvariant().Replace(" ", string.Empty, StringComparison.Ordinal);
        if (code.StartsWith("KSP", StringComparison.Ordinal))
        {
            code = code[3..];
        }

        if (!code.StartsWith("M", StringComparison.Ordinal))
        {
            code = "M" + code;
        }

        var shortWithTag = "KSP " + code;
        var type = MultibeamTypeNameText;
        var candidates = new List<ResolvedProfile>
        {
            new(type + ProfileKeySeparator + shortWithTag, type, shortWithTag),
            new(type + ProfileKeySeparator + code, type, code),
            new(shortWithTag, type, shortWithTag),
            new(code, type, code),
        };

        // Catalog hits are appended with no duplicate check, after the four fixed candidates.
        AddProfileLookups(candidates, type, shortWithTag, new[] { shortWithTag, code, mCode });
        return candidates[0] with { Alternates = candidates.Skip(1).ToList() };
    }

    /// <summary>
    /// Normalizes the code, builds catalog and fixed candidates, ranks them and returns the best
    /// with the rest as alternates.
    /// </summary>
    private static ResolvedProfile ResolveSigma(string designation)
    {
        var trimmed = (designation ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(trimmed))
        {
            trimmed = DefaultSigmaCode;
        }

        // Example: "KSB 200" becomes "KSB200", drops "KSB" to "200", gains "KS" to "KS200", and
        // gives the short names "KSB KS200" and "KOS KS200".
        var normalized = trimmed.ToUpperInvariant().Replace(" ", string.Empty, StringComparison.Ordinal);
        if (normalized.StartsWith("KOS", StringComparison.Ordinal))
        {
            normalized = normalized[3..].TrimStart();
        }

        if (normalized.StartsWith("KSB", StringComparison.Ordinal))
        {
            normalized = normalized[3..].TrimStart();
        }

        if (!normalized.StartsWith("KS", StringComparison.Ordinal))
        {
            normalized = "KS" + normalized;
        }

        var shortSigma = "KSB " + normalized;
        var shortOffsite = "KOS " + normalized;
        var ordered = new List<ResolvedProfile>();

        void Add(string type, string? shortName, string? profName = null, bool verified = false)
        {
            if (string.IsNullOrWhiteSpace(type) || string.IsNullOrWhiteSpace(shortName))
            {
                return;
            }

            if (IsUiOnlySigmaRunName(type))
            {
                return;
            }

            if (ordered.Any(c =>
                    c.SectionType.Equals(type, StringComparison.OrdinalIgnoreCase)
                    && c.SectionName.Equals(shortName, StringComparison.OrdinalIgnoreCase)))
            {
                return;
            }

            var key = string.IsNullOrWhiteSpace(profName)
                ? type + ProfileKeySeparator + shortName
                : profName.Trim();

            ordered.Add(new ResolvedProfile(key, type, shortName, verified));
        }

        // Each size form is looked up under ten class letters; hits become verified candidates
        // whose ProfName is the catalog name.
        var sizes = new[] { shortSigma, shortOffsite, normalized, trimmed, "KSB" + normalized, "KOS" + normalized };
        foreach (var size in sizes)
        {
            if (string.IsNullOrWhiteSpace(size))
            {
                continue;
            }

            foreach (var wantClass in new[] { "Z", "C", "U", "S", "P", "H", "I", "W", "B", "O" })
            {
                try
                {
                    using var name = ProfilesManager.GetFirstProfileName(size, wantClass);
                    if (name is null || string.IsNullOrWhiteSpace(name.Name))
                    {
                        continue;
                    }

                    var type = SigmaSbsUsrTypeNameText;
                    var sectionName = shortSigma;
                    try
                    {
                        using var pt = ProfilesManager.GetProfileType(name);
                        pt.GetSectionClass(out var cls, out var sec);
                        if (!string.IsNullOrWhiteSpace(cls))
                        {
                            type = cls.Trim();
                        }

                        if (!string.IsNullOrWhiteSpace(sec))
                        {
                            sectionName = sec.Trim();
                        }
                    }
                    catch
                    {
                        // keep USR/UD defaults; prefer catalog ProfName as BirthSeed
                    }

                    // A catalog class equal to the run name is replaced by the Usr type, since Add
                    // would otherwise drop it.
                    if (IsUiOnlySigmaRunName(type))
                    {
                        type = SigmaSbsUsrTypeNameText;
                    }

                    Add(type, sectionName, name.Name.Trim(), verified: true);
                }
                catch
                {
                    // try next hint
                }
            }
        }

        // Fixed unverified candidates under both Usr type spellings and then the Offsite type, all
        // with composed keys; these always add at least one entry, so ordered is never empty.
        foreach (var type in new[] { SigmaSbsUsrTypeNameText, "Usr Kingspan SBS - Sigma Sections-" })
        {
            Add(type, shortSigma);
            Add(type, normalized);
        }

        Add(SigmaOffsiteTypeNameText, shortOffsite);
        Add(SigmaOffsiteTypeNameText, normalized);

        if (ordered.Count == 0)
        {
            Add(SigmaSbsUsrTypeNameText, shortSigma);
        }

        // Sorted by RankSigmaProfile, lowest value first.
        ordered.Sort((a, b) => RankSigmaProfile(a).CompareTo(RankSigmaProfile(b)));
        var primary = ordered[0] with { Alternates = ordered.Skip(1).ToList() };
        return primary;
    }

    /// <summary>
    /// Negated score, so higher scores sort first: verified +100, Usr type +40, "KSB " name +20,
    /// Offsite type +5. Example: a verified Usr "KSB KS200" ranks -160, the same unverified -60,
    /// and an Offsite "KOS KS200" -5.
    /// </summary>
    private static int RankSigmaProfile(ResolvedProfile p)
    {
        var score = 0;
        if (p.Verified)
        {
            score += 100;
        }

        if (p.SectionType.StartsWith("Usr ", StringComparison.OrdinalIgnoreCase))
        {
            score += 40;
        }

        if (p.SectionName.StartsWith("KSB ", StringComparison.OrdinalIgnoreCase))
        {
            score += 20;
        }

        if (p.SectionType.Contains("Offsite", StringComparison.OrdinalIgnoreCase))
        {
            score += 5;
        }

        return -score;
    }

    /// <summary>
    /// Appends a candidate per catalog hit for every size and class letter, using the catalog's
    /// class and section when readable and the given defaults otherwise; an exception skips only
    /// that combination.
    /// </summary>
    private static void AddProfileLookups(
        List<ResolvedProfile> candidates,
        string defaultType,
        string defaultName,
        IEnumerable<string> sizes)
    {
        foreach (var size in sizes)
        {
            if (string.IsNullOrWhiteSpace(size))
            {
                continue;
            }

            foreach (var wantClass in new[] { "Z", "C", "U", "S", "P", "H", "I", "W" })
            {
                try
                {
                    using var name = ProfilesManager.GetFirstProfileName(size, wantClass);
                    if (name is null || string.IsNullOrWhiteSpace(name.Name))
                    {
                        continue;
                    }

                    var type = defaultType;
                    var sectionName = defaultName;
                    try
                    {
                        using var pt = ProfilesManager.GetProfileType(name);
                        pt.GetSectionClass(out var cls, out var sec);
                        if (!string.IsNullOrWhiteSpace(cls))
                        {
                            type = cls.Trim();
                        }

                        if (!string.IsNullOrWhiteSpace(sec))
                        {
                            sectionName = sec.Trim();
                        }
                    }
                    catch
                    {
                        // fall back to defaults
                    }

                    candidates.Add(new ResolvedProfile(name.Name.Trim(), type, sectionName));
                }
                catch
                {
                    // wrong class for platform
                }
            }
        }
    }

    /// <summary>
    /// A blank designation defaults to 120x120x5.0. The first candidate is the square cold type
    /// plus the API name; catalog hits for three size spellings and six class letters follow as
    /// alternates, with no duplicate check.
    /// </summary>
    private static ResolvedProfile ResolveShs(string designation)
    {
        var trimmed = (designation ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(trimmed))
        {
            trimmed = "120x120x5.0";
        }

        var apiName = ToShsApiName(trimmed);
        var type = "Sections_square_cold BS EN10210-2 1990";
        var candidates = new List<ResolvedProfile>
        {
            new(type + ProfileKeySeparator + apiName, type, apiName),
            new(apiName, type, apiName),
        };

        foreach (var size in new[] { apiName, trimmed, trimmed.Replace("x", "X", StringComparison.OrdinalIgnoreCase) })
        {
            foreach (var wantClass in new[] { "H", "W", "O", "P", "R", "C" })
            {
                try
                {
                    using var name = ProfilesManager.GetFirstProfileName(size, wantClass);
                    if (name is null || string.IsNullOrWhiteSpace(name.Name))
                    {
                        continue;
                    }

                    var ptype = type;
                    var sectionName = apiName;
                    try
                    {
                        using var pt = ProfilesManager.GetProfileType(name);
                        pt.GetSectionClass(out var cls, out var sec);
                        if (!string.IsNullOrWhiteSpace(cls))
                        {
                            ptype = cls.Trim();
                        }

                        if (!string.IsNullOrWhiteSpace(sec))
                        {
                            sectionName = sec.Trim();
                        }
                    }
                    catch
                    {
                        // defaults
                    }

                    candidates.Add(new ResolvedProfile(name.Name.Trim(), ptype, sectionName));
                }
                catch
                {
                    // wrong class family
                }
            }
        }

        var primary = candidates[0] with { Alternates = candidates.Skip(1).ToList() };
        return primary;
    }

    /// <summary>
    /// Example: "SHS 120x120x5.0" is upper-cased, loses "SHS" and spaces to "120X120X5.0", splits
    /// into 120, 120 and 5.0, drops the ".0" and returns "SHS120X5". Only the first size part is
    /// kept, so a rectangular input keeps one side.
    /// </summary>
    public static string ToShsApiName(string designation)
    {
        var d = designation.Trim().ToUpperInvariant()
            .Replace("SHS", string.Empty, StringComparison.Ordinal)
            .Replace(" ", string.Empty, StringComparison.Ordinal);
        var parts = d.Split('X', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length >= 3)
        {
            var spec = parts[0];
            var t = parts[2];
            if (t.EndsWith(".0", StringComparison.Ordinal))
            {
                t = t[..^2];
            }

            return "SHS" + spec + "X" + t;
        }

        // With fewer than three parts the cleaned text gets "SHS" in front, e.g. "120X5" becomes
        // "SHS120X5".
        return d.StartsWith("SHS", StringComparison.Ordinal) ? d : "SHS" + d;
    }

    /// <summary>
    /// Last birth-seed fallback: unsafe types get "IPE200", others their composed type and name, or
    /// ProfName when either is blank.
    /// </summary>
    private static string ResolveSafeSeed(ResolvedProfile profile)
    {
        if (IsUnsafeSigmaBirthType(profile.SectionType))
        {
            // Keep birth-time family valid; BindProfile replaces it afterwards.
            return "IPE200";
        }

        if (!string.IsNullOrWhiteSpace(profile.SectionType) && !string.IsNullOrWhiteSpace(profile.SectionName))
        {
            return profile.SectionType + ProfileKeySeparator + profile.SectionName;
        }

        return profile.ProfName;
    }

    /// <summary>
    /// Sets the layer both by property and by SetLayer, each in its own try, so either route can
    /// take effect.
    /// </summary>
    private static void TrySetLayer(StraightBeam beam, string layerName)
    {
        try
        {
            beam.Layer = layerName;
        }
        catch
        {
            // best effort
        }

        try
        {
            beam.SetLayer(layerName, true);
        }
        catch
        {
            // best effort
        }
    }

    private static void TrySetLayer(Plate plate, string layerName)
    {
        try
        {
            plate.Layer = layerName;
        }
        catch
        {
            // best effort
        }

        try
        {
            plate.SetLayer(layerName, true);
        }
        catch
        {
            // best effort
        }
    }

    /// <summary>
    /// Ensures the layers exist in the active drawing before anything is placed, under a document
    /// lock and its own committed transaction; with no active document it does nothing.
    /// </summary>
    private static void EnsureAcadLayersExist()
    {
        var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        if (doc is null)
        {
            return;
        }

        var db = doc.Database;
        using (doc.LockDocument())
        using (var t = db.TransactionManager.StartTransaction())
        {
            LayerHelper.EnsureLayers(db, t);
            t.Commit();
        }
    }

    /// <summary>
    /// Counts per placed kind, Describe text of the three resolved profiles and the collected error
    /// messages; BaseJoints counts template and direct attaches together.
    /// </summary>
    public sealed record PlaceResult(
        int Columns,
        int Primaries,
        int Secondaries,
        int BasePlates,
        int TopCaps,
        int Packers,
        int Decking,
        int BaseJoints,
        int CapJoints,
        string PrimaryProfile,
        string SecondaryProfile,
        string ColumnProfile,
        IReadOnlyList<string> Errors)
    {
        /// <summary>
        /// CAD handles of every entity created.
        /// </summary>
        public IReadOnlyList<string> EntityHandles { get; init; } = Array.Empty<string>();

        /// <summary>
        /// Set from the purlin pass; zero when that pass did not run.
        /// </summary>
        public int Cleats { get; init; }
        public int TieRods { get; init; }
        public int MidSpanHoles { get; init; }
    }

    /// <summary>
    /// A profile candidate: ProfName is what gets set on a beam, SectionType and SectionName feed
    /// ChangeProfile and the name checks, and Verified marks a catalog hit from ResolveSigma.
    /// </summary>
    private sealed record ResolvedProfile(
        string ProfName,
        string SectionType,
        string SectionName,
        bool Verified = false)
    {
        /// <summary>
        /// Fallbacks in try order; only the top-level result carries them, since
        /// EnumerateCandidates does not recurse.
        /// </summary>
        public IReadOnlyList<ResolvedProfile> Alternates { get; init; } = Array.Empty<ResolvedProfile>();

        /// <summary>
        /// Example: ProfName "SHS120X5" with type T and name N prints "SHS120X5 [T / N]"; a blank
        /// ProfName prints just "T / N".
        /// </summary>
        public string Describe()
        {
            return string.IsNullOrWhiteSpace(ProfName)
                ? SectionType + " / " + SectionName
                : $"{ProfName} [{SectionType} / {SectionName}]";
        }
    }
}
