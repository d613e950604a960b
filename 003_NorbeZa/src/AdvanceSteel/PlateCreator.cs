/*
 * Builds folded stair plates for Advance Steel: each tread, landing and optional top tread becomes
 * a flat deck plate plus an optional leaned front riser and rear upstand, each set committed in
 * its own model transaction so one bad set does not undo the others. The sets are kept in memory
 * so a later pass can pair the lower set's upstand with the upper set's riser by nosing position
 * and join them with anti-rattle bolts. It then sweeps every plate for round holes.
 * CreateFlatPlates drives the run and returns counts, collected failure messages and the tread
 * deck plates for numbering.
 */
using System;
using System.Collections.Generic;
using Autodesk.AdvanceSteel.CADAccess;
using Autodesk.AdvanceSteel.CADLink.Database;
using Autodesk.AdvanceSteel.Geometry;
using Autodesk.AdvanceSteel.Modelling;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using NorbeZa.Calculations;
using NorbeZa.Configuration;
using NorbeZa.Models;
using System.Linq;

namespace NorbeZa.AdvanceSteel;

public static class PlateCreator
{
    /// <summary>
    /// One plate per part (deck / front riser / rear upstand), each set in its own transaction.
    /// </summary>
   public static (int PlateCount, int TreadFlats, int LandingPlates, int BoltCount,
                       IReadOnlyList<string> FailureMessages,
                       IReadOnlyList<CreatedTreadDeckRef> TreadDeckPlates)
    CreateFlatPlates(IReadOnlyList<FoldedTreadSpec> treads, IReadOnlyList<FoldedLandingSpec> landings,
                     SectionDefaults sections, FoldedTreadSpec? topTread = null)
    {
        // The top tread is optional; the other inputs must not be null.
        ArgumentNullException.ThrowIfNull(treads);
        ArgumentNullException.ThrowIfNull(landings);
        ArgumentNullException.ThrowIfNull(sections);

        // Runs once, before any plate is committed, because CommitFace assigns these layers to
        // each plate.
        EnsureAcadLayersExist();

        // created counts individual plates (1 to 3 per set), while treadSets and landingSets count
        // whole sets.
        int created = 0;
        int treadSets = 0;
        int landingSets = 0;
        var failures = new List<string>();
        var sets     = new List<CreatedSet>();

        // Track the body plate of every tread for the numbering pass afterwards.
        var treadDeck = new List<CreatedTreadDeckRef>();

        // A throw for one tread is caught and recorded, and the loop moves on; sets already
        // committed stay in the model.
        foreach (FoldedTreadSpec tread in treads)
        {
            try
            {
                // Assigned inside the lambda; if Execute throws, the catch runs and set is never
                // read.
                CreatedSet set = null!;
                // each tread set in its own transaction
                ModelTransaction.Execute(() =>
                {
                    set = CreateSeparatePlateSet(
                        tread.NosingX, tread.NosingYLeft, tread.NosingZ,
                        tread.DirX, tread.DirY,
                        tread.DeckLengthMm, tread.WidthMm, tread.ThicknessMm,
                        tread.FrontRiserHeightMm, tread.RearUpstandHeightMm, tread.FoldAngleDegrees,
                        sections, isLanding: false);
                });
                treadSets++;
                // Only bodies with a real object id are handed to numbering, keyed by the tread's
                // own Index.
                if (!set.BodyId.IsNull())
                    treadDeck.Add(new CreatedTreadDeckRef(set.BodyId, tread.Index));
                created += set.PlateCount;
                sets.Add(set);
            }
            catch (Exception ex)
            {
                failures.Add($"tread {tread.Index}: {ex.Message}");
            }
        }

        // Landing bodies are counted and kept for bolting, but are not added to the tread deck
        // list.
        foreach (FoldedLandingSpec landing in landings)
        {
            try
            {
                CreatedSet set = null!;
                ModelTransaction.Execute(() =>
                {
                    set = CreateSeparatePlateSet(
                        landing.StartX, landing.YLeft, landing.ZTop,
                        landing.DirX, landing.DirY,
                        landing.DeckLengthMm, landing.WidthMm, landing.ThicknessMm,
                        landing.FrontRiserHeightMm, landing.RearUpstandHeightMm, landing.FoldAngleDegrees,
                        sections, isLanding: true);
                });
                landingSets++;
                created += set.PlateCount;
                sets.Add(set);
            }
            catch (Exception ex)
            {
                failures.Add("landing: " + ex.Message);
            }
        }

        // The top tread is built with a rear upstand height of 0, so it never gets an upstand and
        // can only be the upper (riser) end of a bolt pair.
        if (topTread is not null)
        {
            try
            {
                CreatedSet set = null!;
                ModelTransaction.Execute(() =>
                {
                    set = CreateSeparatePlateSet(
                        topTread.NosingX, topTread.NosingYLeft, topTread.NosingZ,
                        topTread.DirX, topTread.DirY,
                        topTread.DeckLengthMm, topTread.WidthMm, topTread.ThicknessMm,
                        topTread.FrontRiserHeightMm, 0, topTread.FoldAngleDegrees,
                        sections, isLanding: false);
                });
                treadSets++;
                created += set.PlateCount;
                sets.Add(set);
                if (!set.BodyId.IsNull())
                    treadDeck.Add(new CreatedTreadDeckRef(set.BodyId, topTread.Index));
            }
            catch (Exception ex)
            {
                failures.Add("top tread: " + ex.Message);
            }
        }

        // Throws only when no plate at all was made; partial success returns normally with its
        // failure messages.
        if (created == 0)
        {
            string why = failures.Count > 0 ? failures[0] : "unknown plate error";
            throw new InvalidOperationException(
                "Advance Steel plate API failed while creating first plate (" + why + ").");
        }

        // Anti-rattle bolts join the rear upstand of one set to the front riser of the next.
        int boltCount = 0;
        if (sections.CreateTreadAntiRattleBolts)
        {
            // A negative rear overhang falls back to 15 mm, and a non-positive bolt diameter falls
            // back to 8 mm.
            double rearOv = sections.RearOverhangMm >= 0 ? sections.RearOverhangMm : 15;
            double boltDia = sections.TreadAntiRattleBoltDiameterMm > 0 ? sections.TreadAntiRattleBoltDiameterMm : 8;
            foreach (TreadAntiRattleBoltSpec bolt in TreadAntiRattleCalculator.Build(treads, landings, topTread, rearOv, boltDia))
            {
                // lower set's upstand and upper set's riser
                Autodesk.AdvanceSteel.Modelling.Plate? lower = sets.FirstOrDefault(s =>
                    s.Upstand is not null && s.HasUpstand &&
                    Math.Abs(s.FrontX - bolt.LowerFrontX) < 0.5 &&
                    Math.Abs(s.FrontY - bolt.LowerFrontY) < 0.5 &&
                    Math.Abs(s.Z - bolt.LowerZ) < 0.5)?.Upstand;
                // Sets are matched on nosing X/Y/Z within 0.5 mm, and the first match wins. A set
                // must actually have the face (HasUpstand / HasRiser) as well as a non-null plate.
                Autodesk.AdvanceSteel.Modelling.Plate? upper = sets.FirstOrDefault(s =>
                    s.Riser is not null && s.HasRiser &&
                    Math.Abs(s.FrontX - bolt.UpperFrontX) < 0.5 &&
                    Math.Abs(s.FrontY - bolt.UpperFrontY) < 0.5 &&
                    Math.Abs(s.Z - bolt.UpperZ) < 0.5)?.Riser;

                // A bolt with no matching pair is skipped silently and not counted or reported.
                if (lower is null || upper is null) continue;

                try
                {
                    FinitRectScrewBoltPattern? connection = null;
                    // A non-positive hole tolerance falls back to 1.0 mm; the same rule is used
                    // again for the sweep below.
                    double holeTol = sections.TreadAntiRattleHoleToleranceMm > 0
                        ? sections.TreadAntiRattleHoleToleranceMm : 1.0;
                    ModelTransaction.Execute(() =>
                    {
                        connection = BoltCreator.ConnectTreadAntiRattle(
                            lower, upper, bolt,
                            holeToleranceMm: holeTol,
                            standard: sections.TreadAntiRattleBoltStandard,
                            grade: sections.TreadAntiRattleBoltGrade,
                            assembly: sections.TreadAntiRattleBoltAssembly,
                            coating: sections.TreadAntiRattleBoltCoating,
                            screwLengthMm: sections.TreadAntiRattleScrewLengthMm);
                    });
                    // A null connection is skipped without counting a bolt and without a failure
                    // message.
                    if (connection is null) continue;

                    // Round holes are forced in a separate transaction after the connection exists.
                    ModelTransaction.Execute(() =>
                    {
                        // Runs after the connecting transaction has finished, so the connection
                        // already exists when its holes are reshaped.
                        BoltCreator.ForceRoundHoles(
                            connection, bolt.DiameterMm, holeTol, lower, upper);
                    });

                    boltCount++;
                }
                catch (Exception ex)
                {
                    // Log but don't fail the whole stair - plates without anchors
                    // are acceptable (timber deck screws/adhesive can still hold)
                    failures.Add(
                        $"anti-rattle M8 ISO 10642 CSK at X={bolt.X:0}: {ex.Message}");
                }
            }

            // ForceRoundHoles vertex sweep on every emitted plate (one transaction).
            if (sections.CreateTreadAntiRattleBolts && sets.Count > 0)
            {
                // This sweep covers every plate of every set, bolted or not, in a single
                // transaction.
                double sweepTol = sections.TreadAntiRattleHoleToleranceMm > 0
                    ? sections.TreadAntiRattleHoleToleranceMm : 1.0;
                try
                {
                    ModelTransaction.Execute(() =>
                    {
                        foreach (CreatedSet set in sets)
                        {
                            // Riser and upstand may be null when their height was 0; those entries
                            // are skipped.
                            foreach (Autodesk.AdvanceSteel.Modelling.Plate? part in new[] { set.Body, set.Riser, set.Upstand })
                            {
                                if (part is not null)
                                    BoltCreator.ForceRoundHolesOnPlate(part, boltDia, sweepTol);
                            }
                        }
                    });
                }
                catch (Exception ex)
                {
                    // A sweep failure is only recorded; bolts already counted stay in boltCount.
                    failures.Add("anti-rattle round-hole sweep: " + ex.Message);
                }
            }
        }

        // TreadDeckPlates holds tread and top-tread bodies only.
        return (created, treadSets, landingSets, boltCount, failures, treadDeck);
    }

    private static CreatedSet CreateSeparatePlateSet(
        double nosingX, double yLeft, double nosingZ,
        double dirX, double dirY,
        double deckLengthMm, double widthMm, double thicknessMm,
        double frontRiserHeightMm, double rearUpstandHeightMm, double foldAngleDegrees,
        SectionDefaults sections, bool isLanding)
    {
        // A riser height of 0 is allowed and simply gives no riser; the rear upstand height is not
        // checked here, because only a value above 0 creates one.
        if (deckLengthMm <= 0 || widthMm <= 0 || thicknessMm <= 0 || frontRiserHeightMm < 0)
            throw new InvalidOperationException(
                $"Invalid plate set (deck={deckLengthMm}, width={widthMm}, t={thicknessMm}, riser={frontRiserHeightMm}).");

        // Normalises the going direction; a zero vector falls back to +X. For example, (3,4) gives
        // dl 5 and a direction of (0.6,0.8).
        double dl = Math.Sqrt(dirX * dirX + dirY * dirY);
        if (dl < 1e-9) { dirX = 1; dirY = 0; dl = 1; }
        dirX /= dl; dirY /= dl;
        // Going direction rotated 90° anticlockwise in plan: (0.6,0.8) gives across (-0.8,0.6).
        // Width is laid out along this from the left edge.
        double ax = -dirY, ay = dirX;

        // Maps local (along going, across, z) to world coordinates, with the nosing's left corner
        // as the origin.
        Point3d At(double alongGoing, double alongAcross, double z)
            => new(
                nosingX + dirX * alongGoing + ax * alongAcross,
                yLeft + dirY * alongGoing + ay * alongAcross,
                z);

        // Deck, riser and upstand share the same sheet thickness.
        double plateThickness = thicknessMm;
        // Landing and tread sets differ only in layer and role here; the material grade is the
        // same.
        string layerName = isLanding ? "Stair Landings" : "Stair Treads";
        string role      = isLanding ? "LandingPlate"   : "StepFrame";
        string material  = AsElementProps.PlateGrade();

        // The deck plate is centred half its length along the going and half its width across, at
        // nosing height.
        Point3d bodyCentre = At(deckLengthMm * 0.5, widthMm * 0.5, nosingZ);
        var bodyPlane = new Plane(bodyCentre, new Vector3d(dirX, dirY, 0.0), new Vector3d(ax, ay, 0.0));
        var body = new Plate(bodyPlane, bodyCentre, deckLengthMm, widthMm) { Thickness = plateThickness };
        // The deck gets portioning 0, while the riser and upstand faces get 1.
        CommitFace(body, layerName, role, material, portioning: 0.0);

        int made = 1;
        Plate? riser = null;
        if (frontRiserHeightMm > 0)
        {
            // Converts the wanted vertical rise into the slant length of a face leaned by the fold
            // angle.
            double riserLength = TreadFoldGeometry.FaceLengthForVertical(frontRiserHeightMm, foldAngleDegrees);
            riser = AddLeanedFace(nosingX, yLeft, nosingZ, dirX, dirY, ax, ay,
                widthMm, plateThickness, riserLength, leanDown: true,
                foldAngleDegrees, layerName, role, material);
            made++;
        }

        bool hasRearUpstand = rearUpstandHeightMm > 0;
        Autodesk.AdvanceSteel.Modelling.Plate? upstand = null;
        if (hasRearUpstand)
        {
            double upstandLength = TreadFoldGeometry.FaceLengthForVertical(rearUpstandHeightMm, foldAngleDegrees);
            // Rear upstand anchors at the back of the deck (deckLengthMm along going).
            double rearEdgeAlongGoing = deckLengthMm;
            upstand = AddLeanedFace(
                nosingX + dirX * rearEdgeAlongGoing,
                yLeft   + dirY * rearEdgeAlongGoing,
                nosingZ, dirX, dirY, ax, ay,
                widthMm, plateThickness, upstandLength, leanDown: false,
                foldAngleDegrees, layerName, role, material);
            made++;
        }

        // FrontX/FrontY/Z record the nosing position, which is what the bolt pass matches against.
        return new CreatedSet
        {
            FrontX = nosingX,
            FrontY = yLeft,
            Z = nosingZ,
            PlateCount = made,
            Body = body,
            BodyId = body.GetObjectId(),
            Riser = riser,
            Upstand = upstand,
            HasRiser = frontRiserHeightMm > 0,
            HasUpstand = hasRearUpstand,
        };
    }

    private static Autodesk.AdvanceSteel.Modelling.Plate AddLeanedFace(
        double originX, double originY, double originZ,
        double dirX, double dirY, double ax, double ay,
        double widthMm, double thicknessMm, double faceLengthMm,
        bool leanDown, double foldAngleDegrees,
        string layerName, string role, string material)
    {
        // sin weights the horizontal part of the face direction and cos the vertical part, so the
        // face direction stays a unit vector because the going direction is already normalised.
        double leanFromVertical = TreadFoldGeometry.LeanFromVerticalRadians(foldAngleDegrees);
        double sin = Math.Sin(leanFromVertical);
        double cos = Math.Cos(leanFromVertical);

        // A riser runs down and forward along the going; an upstand runs up and back towards the
        // nosing. With a lean of 0 the riser points straight down and its centre sits half a face
        // length below the origin.
        Vector3d faceAlongDir = leanDown
            ? new Vector3d(dirX * sin, dirY * sin, -cos)
            : new Vector3d(-dirX * sin, -dirY * sin, cos);
        var faceAcrossDir = new Vector3d(ax, ay, 0.0);

        // The across vector is horizontal, so only the along-face half-length changes the centre's
        // height.
        Point3d centre = new(
            originX + faceAlongDir.x * faceLengthMm * 0.5 + faceAcrossDir.x * widthMm * 0.5,
            originY + faceAlongDir.y * faceLengthMm * 0.5 + faceAcrossDir.y * widthMm * 0.5,
            originZ + faceAlongDir.z * faceLengthMm * 0.5);

        // The face lies along the lean direction, its width across the stair.
        var faceDir = new Plane(centre, faceAlongDir, faceAcrossDir);
        var face = new Autodesk.AdvanceSteel.Modelling.Plate(faceDir, centre, faceLengthMm, widthMm)
        {
            Thickness = thicknessMm,
        };
        // Explicit portioning of 1 for the folded faces, unlike the deck's 0.
        CommitFace(face, layerName, role, material, portioning: 1.0);
        return face;
    }

    private static void CommitFace(
        Autodesk.AdvanceSteel.Modelling.Plate plate,
        string layerName, string role, string material,
        double? portioning)
    {
        // The layer is set before WriteToDb and again after the element properties are applied, so
        // the plate ends up on the requested layer either way.
        TrySetLayer(plate, layerName);
        plate.WriteToDb();
        // A null portioning leaves the plate's value as it is; both callers pass a value.
        if (portioning.HasValue)
            plate.Portioning = portioning.Value;
        AsElementProps.Apply(plate, role, material, layerName: layerName);
        TrySetLayer(plate, layerName);
    }

    /// <summary>AutoCAD layers used by stair props - must exist before CommitFace/SetLayer.</summary>
    private static void EnsureAcadLayersExist()
    {
        // With no active document, no layers are created and plate creation still goes ahead.
        Document? doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        if (doc is null) return;
        Autodesk.AutoCAD.DatabaseServices.Database db = doc.Database;
        using (doc.LockDocument())
        using (Autodesk.AutoCAD.DatabaseServices.Transaction tr = db.TransactionManager.StartTransaction())
        {
            LayerHelper.EnsureLayers(db, tr);
            tr.Commit();
        }
    }

    /// <summary>Layer is cosmetic; AcDbLayerTableRecord::open(forWrite) failing must not abort plate creation.</summary>
    private static void TrySetLayer(Autodesk.AdvanceSteel.Modelling.Plate plate, string layerName)
    {
        // Two layer setters are tried independently, and each failure is ignored.
        try { plate.Layer = layerName; } catch { /* layer is cosmetic */ }
        try { plate.SetLayer(layerName, true); } catch { /* layer is cosmetic */ }
    }

    /// <summary>
    /// In-memory record of one committed set, kept only for bolt matching, the hole sweep and
    /// numbering.
    /// </summary>
    private sealed class CreatedSet
    {
        public double FrontX { get; init; }
        public double FrontY { get; init; }
        public double Z { get; init; }
        public int PlateCount { get; init; }
        public Autodesk.AdvanceSteel.Modelling.Plate? Body { get; init; }
        public Autodesk.AdvanceSteel.CADLink.Database.ObjectId BodyId { get; init; }
        public Autodesk.AdvanceSteel.Modelling.Plate? Riser { get; init; }
        public Autodesk.AdvanceSteel.Modelling.Plate? Upstand { get; init; }
        public bool HasRiser { get; init; }
        public bool HasUpstand { get; init; }
    }
}
