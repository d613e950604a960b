/*
 * Creates Advance Steel FinitRectScrewBoltPattern objects that bolt or screw plates and beams
 * together, one method per joint kind, and then reworks their holes and catalog data. Each
 * placement method resolves a fastener kit through RequireUkKit, which throws unless the kit's
 * standard is a UK library member. It then builds the pattern from two world points and two axis
 * vectors, writes it to the database, connects it to the parts in shop and stamps it through
 * StampCatalog. The batch methods PlaceLadderStringerBolts and PlaceTreadRsaFixings open parts by
 * object id inside ModelTransaction.Execute and turn exceptions into error strings. The hole
 * helpers reopen each pattern, feature or part by id and rewrite hole definitions, hole features
 * and the pattern hole type to round, swallowing failures of individual steps.
 */
using NorbeZa.Calculations;
using NorbeZa.Models;
using NorbeZa.Support;
using Autodesk.AdvanceSteel.CADAccess;
using Autodesk.AdvanceSteel.CADLink.Database;
using Autodesk.AdvanceSteel.ConstructionTypes;
using Autodesk.AdvanceSteel.Connection;
using Autodesk.AdvanceSteel.Contours;
using Autodesk.AdvanceSteel.Geometry;
using Autodesk.AdvanceSteel.Modelling;

namespace NorbeZa.AdvanceSteel;

/// <summary>
/// All members are static methods and constants, so calls share no state beyond the Advance Steel
/// database they write to.
/// </summary>
public static class BoltCreator
{
    /// <summary>
    /// Defaults for the optional parameters. The placement methods pass them through RequireUkKit,
    /// and the resolved kit's standard, grade and assembly then replace them.
    /// </summary>
    public const string DefaultStandard = "SET";
    public const string DefaultGrade = "8.8";
    public const string DefaultAssembly = "Standard";
    public const double DefaultDiameterMm = 10;

    /// <summary>
    /// Clearance added to the screw diameter to size the hole: the default 10 mm screw gets a 12 mm
    /// hole.
    /// </summary>
    public const double DefaultHoleToleranceMm = 2;

    /// <summary>
    /// Anti-rattle screw defaults, used by ConnectTreadAntiRattle and as the fallback standard in
    /// ApplyFloorCskCatalog and TrySetAntiRattleStandard.
    /// </summary>
    public const string AntiRattleStandard = "CSK Screw EN ISO 10642";
    public const string AntiRattleCoating = "BZP";
    public const string UkSetStandard = "SET";
    /// <summary>
    /// Contains "Setless", which IsFloorCskSetless matches, so kits that keep this standard take
    /// the countersunk path in AddSetScrewsOnPlate.
    /// </summary>
    public const string FloorFixingStandard = "CSK Screw EN ISO 10642-Setless";
    public const string FloorFixingAssembly = "noNaW";
    public const string FloorFixingCoating = "BZP";
    /// <summary>
    /// Finished hole 14 = screw 12 + tolerance 2. AddRoundHolesOnPlate maps any hole from 13.5 to
    /// 14.5 mm back to this 12 mm screw.
    /// </summary>
    public const double FloorFixingScrewDiaMm = 12;
    public const double FloorFixingHoleToleranceMm = 2;
    public const double FloorFixingFinishedHoleDiaMm = 14;
    public const double FloorFixingGripIncreaseMm = 0;
    public const double FloorFixingScrewLengthMm = 75;

    /// <summary>
    /// Wall bracket sizes follow the same rule: a 5 mm screw plus 2 mm tolerance gives a 7 mm hole.
    /// </summary>
    public const double WallBracketScrewDiaMm = 5;
    public const double WallBracketHoleToleranceMm = 2;
    public const double WallBracketFinishedHoleDiaMm = 7;
    public const double WallBracketGripIncreaseMm = 20;

    /// <summary>Apply Steel Bolts column + ItemNo / short-tag stamps.</summary>
    public static void StampCatalog(
        FinitRectScrewBoltPattern? pattern,
        string? layerName,
        FastenerCatalog.Spec spec,
        bool includeInBom = true)
    {
        // Every caller in this class runs this after Connect, so the stamps land on a pattern
        // already in the database. A null pattern or spec throws ArgumentNullException before
        // anything is changed.
        ArgumentNullException.ThrowIfNull(pattern);
        ArgumentNullException.ThrowIfNull(spec);
        // The kit's screw length is applied only for BOM entries with a positive length, and a
        // rejected assignment is swallowed. Because this runs after the placement methods' own
        // length locks, a positive kit length replaces any length set earlier.
        if (includeInBom && spec.LengthMm > 0)
        {
            try { pattern.ScrewLength = spec.LengthMm; }
            catch { /* lock later */ }
        }

        // A null or blank layer name becomes "Stair Bolts". When includeInBom is false, the item
        // number and the "bo" short tag are passed as null.
        AsElementProps.StampBolt(
            pattern,
            string.IsNullOrWhiteSpace(layerName) ? "Stair Bolts" : layerName,
            includeInBom,
            includeInBom ? spec.ItemNumber : null,
            includeInBom ? "bo" : null);
    }

    /// <summary>Throws when the resolved fixing is not a UK AS library standard (protects Steel Bolts / COFFEE column).</summary>
    public static FastenerCatalog.Spec RequireUkKit(
        double screwDiaMm,
        string? standard,
        bool capThroughFlange = false,
        bool foh = false)
    {
        // Resolve picks the kit from the diameter and the requested standard; capThroughFlange and
        // foh only steer that lookup. For example, AddSetScrewsOnPlate passes capThroughFlange
        // true for a 16 mm screw when ignoreMaxGap is false.
        var spec = FastenerCatalog.Resolve(screwDiaMm, standard, capThroughFlange, foh);
        // The check is made on the resolved kit's standard, not the requested one. Every caller in
        // this class calls this before writing anything, and within this class only the batch
        // methods catch the exception.
        if (!FastenerCatalog.IsUkLibraryStandard(spec.AstorStandard))
            throw new InvalidOperationException(
                $"Fixing is not a UK Advance Steel library member: {spec.AstorStandard}");
        return spec;
    }

    /// <summary>Fin plate → SHS post — two-bolt SET pattern. Returns 1 when placed, else 0.</summary>
    public static int ConnectFinPlateToShs(
        StraightBeam post,
        Plate finPlate,
        HandrailPostSpec spec,
        double diameterMm = DefaultDiameterMm,
        double holeToleranceMm = DefaultHoleToleranceMm,
        string standard = DefaultStandard,
        string grade = DefaultGrade,
        string assembly = DefaultAssembly)
    {
        // Null parts or spec throw, while a spec that cannot give a two-bolt column returns 0.
        ArgumentNullException.ThrowIfNull(post);
        ArgumentNullException.ThrowIfNull(finPlate);
        ArgumentNullException.ThrowIfNull(spec);

        // Only the first two entries of BoltHolesYz are used; any further holes are ignored.
        if (spec.BoltHolesYz.Count < 2) return 0;

        // The kit's standard, grade and assembly replace the arguments, but the diameter argument
        // is kept for ScrewDiameter.
        var fixing = RequireUkKit(diameterMm, standard);
        standard = fixing.AstorStandard;
        grade = fixing.Grade;
        assembly = fixing.Assembly;

        var topHole = spec.BoltHolesYz[0];
        var botHole = spec.BoltHolesYz[1];
        // The two holes are ordered by Z so the pattern runs from the lower hole to the upper one.
        // Example: holes at Z 40 and Z -60 give low -60, high 40 and a spacing of 100. With equal
        // Z the second entry becomes low and the spacing of 0 stops placement below.
        var low = topHole.Z >= botHole.Z ? botHole : topHole;
        var high = topHole.Z >= botHole.Z ? topHole : botHole;
        var pStart = HandrailPostCreator.FinWorldPoint(spec, high.Y, high.Z);
        var pEnd = HandrailPostCreator.FinWorldPoint(spec, low.Y, low.Z);
        var vSpacing = Math.Abs(high.Z - low.Z);
        // Holes less than 1 mm apart in Z are treated as one position, so nothing is placed.
        if (vSpacing < 1.0) return 0;

        // The horizontal axis is global Y unless the spec has a plan frame. With a frame, the run
        // direction is normalised (a zero-length run falls back to (1, 0)) and
        // StairPlanMath.WidthVec turns it into the cross direction. Example: a run of (3, 4)
        // normalises to (0.6, 0.8) before WidthVec.
        var plateHorizontalCross = Vector3d.kYAxis;
        if (spec.HasPlanFrame)
        {
            double rx = spec.RunDirX, ry = spec.RunDirY;
            double rlen = Math.Sqrt(rx * rx + ry * ry);
            if (rlen < 1e-9) { rx = 1; ry = 0; rlen = 1; }
            rx /= rlen; ry /= rlen;
            var (cx, cy) = StairPlanMath.WidthVec(rx, ry);
            plateHorizontalCross = new Vector3d(cx, cy, 0);
        }

        // The lower point goes first and the upper point second, with global Z as the second axis.
        // Nx 1, Ny 2 and Dy equal to the hole spacing describe one column of two bolts.
        var pattern = new FinitRectScrewBoltPattern(
            pEnd,
            pStart,
            plateHorizontalCross,
            Vector3d.kZAxis)
        {
            Nx = 1,
            Ny = 2,
            Dy = vSpacing,
            ScrewDiameter = diameterMm,
            Standard = standard,
            Grade = grade,
            BoltAssembly = assembly,
            HoleTolerance = holeToleranceMm,
            IsInverted = true,
            IgnoreMaxGap = true
        };

        // The pattern is written to the database before Connect, the same order every placement
        // method here follows.
        pattern.WriteToDb();
        pattern.Connect(new FilerObject[] { post, finPlate },
            AtomicElement.eAssemblyLocation.kInShop);
        // Shop location, inversion and the max-gap flag are set again after Connect. Each setter
        // is wrapped on its own, so a rejected value neither blocks the others nor stops the
        // method returning 1.
        try { pattern.AssemblyLocation = AtomicElement.eAssemblyLocation.kInShop; } catch { /* ignore */ }
        try { pattern.IsInverted = true; } catch { /* ignore */ }
        try { pattern.IgnoreMaxGap = true; } catch { /* ignore */ }
        // Stamped on "Stair Bolts" with the resolved kit, which also sets the kit's screw length
        // when it is positive.
        StampCatalog(pattern, "Stair Bolts", fixing);
        return 1;
    }

    /// <summary>Mezz cleat → SHS — FinitRectScrewBoltPattern. Returns 1 when placed, else 0.</summary>
    public static int ConnectMezzCleatBolts(
        Plate cleat,
        MezzCleatSpec spec,
        double diameterMm = 16.0,
        double holeToleranceMm = 2.0,
        string standard = DefaultStandard,
        string grade = DefaultGrade,
        string assembly = DefaultAssembly)
    {
        // Uses the same two-hole flow as ConnectFinPlateToShs, but the cleat is the only connected
        // part and both holes are then made slotted.
        ArgumentNullException.ThrowIfNull(cleat);
        ArgumentNullException.ThrowIfNull(spec);

        if (spec.BoltHolesYz.Count < 2) return 0;

        // The default diameter here is 16 mm. As above, only the standard, grade and assembly come
        // from the kit.
        var fixing = RequireUkKit(diameterMm, standard);
        standard = fixing.AstorStandard;
        grade = fixing.Grade;
        assembly = fixing.Assembly;

        var topHole = spec.BoltHolesYz[0];
        var botHole = spec.BoltHolesYz[1];
        var low = topHole.Z >= botHole.Z ? botHole : topHole;
        var high = topHole.Z >= botHole.Z ? topHole : botHole;
        // The spacing is checked before the world points are computed, so an unusable spec returns
        // 0 without calling MezzCleatCreator.
        var vSpacing = Math.Abs(high.Z - low.Z);
        if (vSpacing < 1.0) return 0;

        var pStart = MezzCleatCreator.CleatWorldPoint(spec, high.Y, high.Z);
        var pEnd = MezzCleatCreator.CleatWorldPoint(spec, low.Y, low.Z);

        // The cross axis is global Y, or the plan-frame width vector derived exactly as in
        // ConnectFinPlateToShs.
        var plateHorizontalCross = Vector3d.kYAxis;
        if (spec.HasPlanFrame)
        {
            double rx = spec.RunDirX, ry = spec.RunDirY;
            double rlen = Math.Sqrt(rx * rx + ry * ry);
            if (rlen < 1e-9) { rx = 1; ry = 0; rlen = 1; }
            rx /= rlen; ry /= rlen;
            var (cx, cy) = StairPlanMath.WidthVec(rx, ry);
            plateHorizontalCross = new Vector3d(cx, cy, 0);
        }

        var pattern = new FinitRectScrewBoltPattern(pEnd, pStart, plateHorizontalCross, Vector3d.kZAxis)
        {
            Nx = 1,
            Ny = 2,
            Dy = vSpacing,
            ScrewDiameter = diameterMm,
            Standard = standard,
            Grade = grade,
            BoltAssembly = assembly,
            HoleTolerance = holeToleranceMm,
            IsInverted = true,
            IgnoreMaxGap = true
        };

        pattern.WriteToDb();
        // Only the cleat is passed to Connect.
        pattern.Connect(new FilerObject[] { cleat }, AtomicElement.eAssemblyLocation.kInShop);
        try { pattern.AssemblyLocation = AtomicElement.eAssemblyLocation.kInShop; } catch { /* ignore */ }

        // Slotted holes sized to the cleat slot length.
        try
        {
            // Indices 0 and 1 match the two bolts from Ny 2. Each hole gets the screw diameter
            // plus tolerance as its width, and a slot length of SlotLengthMm minus that width,
            // clamped at 0. Example: 16 mm with 2 mm tolerance gives 18 mm holes; a 60 mm slot
            // gives SlotLength 42, and a slot shorter than 18 gives 0.
            for (int hi = 0; hi < 2; hi++)
            {
                var hd = pattern.GetHoleDefinition(hi);
                // ChangedByUser is set to 2 before the other fields, as ApplyRoundHoleDefinitions
                // also does with the values 1 and 2.
                hd.ChangedByUser = 2;
                hd.HoleType = Hole.eHoleType.kSlottedHole;
                hd.HoleDiameter = diameterMm + holeToleranceMm;
                hd.SlotLength = Math.Max(0, spec.SlotLengthMm - (diameterMm + holeToleranceMm));
                pattern.SetHoleDefinition(hi, hd);
            }
            // The driven construction and connection-means updates run only if both hole
            // definitions were set. A failure anywhere in this block leaves the remaining holes
            // unchanged, but the bolts stay placed and the method still returns 1.
            pattern.UpdateDrivenConstruction();
            pattern.UpdateYourselfAsConnectionMeans();
        }
        catch { /* ignore */ }

        StampCatalog(pattern, "Stair Bolts", fixing);
        return 1;
    }

    /// <summary>Bolted-both mezz cleat heads → stringer (M16 SET). Other fixing kinds return 0.</summary>
    public static int ConnectMezzCleatStringerBolts(
        Plate cleat,
        MezzCleatSpec spec,
        double diameterMm = 16.0,
        double holeToleranceMm = 2.0,
        string standard = DefaultStandard,
        string grade = DefaultGrade,
        string assembly = DefaultAssembly)
    {
        ArgumentNullException.ThrowIfNull(cleat);
        ArgumentNullException.ThrowIfNull(spec);
        // Only BoltedBolted head fixings get stringer bolts; every other FixingKind returns 0
        // before the kit is resolved.
        if (spec.FixingKind != MezzHeadFixingKind.BoltedBolted)
            return 0;
        if (spec.BoltHolesYz.Count < 2)
            return 0;

        var fixing = RequireUkKit(diameterMm, standard);
        standard = fixing.AstorStandard;
        grade = fixing.Grade;
        assembly = fixing.Assembly;

        var topHole = spec.BoltHolesYz[0];
        var botHole = spec.BoltHolesYz[1];
        var low = topHole.Z >= botHole.Z ? botHole : topHole;
        var high = topHole.Z >= botHole.Z ? topHole : botHole;
        var vSpacing = Math.Abs(high.Z - low.Z);
        if (vSpacing < 1.0) return 0;

        // Both bolts share one Y in the cleat's coordinates, offset 25 mm from the weld face:
        // towards +Y for a left cleat and towards -Y for a right one. Example: WeldFaceY 100 gives
        // 125 on the left and 75 on the right.
        double yThrough = spec.IsLeft ? spec.WeldFaceY + 25.0 : spec.WeldFaceY - 25.0;
        var pStart = MezzCleatCreator.CleatWorldPoint(spec, yThrough, high.Z);
        var pEnd = MezzCleatCreator.CleatWorldPoint(spec, yThrough, low.Z);

        // Unlike the cleat-to-post bolts, the horizontal axis is the run direction itself (global
        // X without a plan frame), not the width vector.
        var plateHorizontalCross = Vector3d.kXAxis;
        if (spec.HasPlanFrame)
        {
            double rx = spec.RunDirX, ry = spec.RunDirY;
            double rlen = Math.Sqrt(rx * rx + ry * ry);
            if (rlen < 1e-9) { rx = 1; ry = 0; rlen = 1; }
            plateHorizontalCross = new Vector3d(rx / rlen, ry / rlen, 0);
        }

        // IsInverted is the negation of IsLeft, so left and right cleats get opposite bolt
        // orientations. Unlike the other two-bolt methods, inversion and max-gap are not set again
        // after Connect.
        var pattern = new FinitRectScrewBoltPattern(pEnd, pStart, plateHorizontalCross, Vector3d.kZAxis)
        {
            Nx = 1,
            Ny = 2,
            Dy = vSpacing,
            ScrewDiameter = diameterMm,
            Standard = standard,
            Grade = grade,
            BoltAssembly = assembly,
            HoleTolerance = holeToleranceMm,
            IsInverted = !spec.IsLeft,
            IgnoreMaxGap = true
        };

        pattern.WriteToDb();
        pattern.Connect(new FilerObject[] { cleat }, AtomicElement.eAssemblyLocation.kInShop);
        try { pattern.AssemblyLocation = AtomicElement.eAssemblyLocation.kInShop; } catch { /* ignore */ }

        StampCatalog(pattern, "Stair Bolts", fixing);
        return 1;
    }

    /// <summary>
    /// Places one anti-rattle screw through a lower upstand and an upper riser. Returns the
    /// pattern, or null when the spec diameter is under 4 mm.
    /// </summary>
    public static FinitRectScrewBoltPattern? ConnectTreadAntiRattle(
        Plate lowerUpstand,
        Plate upperRiser,
        TreadAntiRattleBoltSpec spec,
        double holeToleranceMm = 1.0,
        string standard = AntiRattleStandard,
        string grade = DefaultGrade,
        string assembly = DefaultAssembly,
        string coating = AntiRattleCoating,
        double screwLengthMm = 0)
    {
        ArgumentNullException.ThrowIfNull(lowerUpstand);
        ArgumentNullException.ThrowIfNull(upperRiser);
        ArgumentNullException.ThrowIfNull(spec);
        // Diameters below 4 mm return null before any kit lookup or database write.
        if (spec.DiameterMm < 4) return null;
        // The kit replaces the standard, grade, assembly and coating. The standard is then mapped
        // through ResolveAntiRattleStandard, and blank kit values fall back to the class defaults.
        var fixing = RequireUkKit(spec.DiameterMm, standard);
        standard = fixing.AstorStandard;
        grade = fixing.Grade;
        assembly = fixing.Assembly;
        coating = fixing.Coating;

        standard = AsMaterialKeys.ResolveAntiRattleStandard(standard);
        if (string.IsNullOrWhiteSpace(grade)) grade = DefaultGrade;
        if (string.IsNullOrWhiteSpace(assembly)) assembly = DefaultAssembly;
        // A blank coating falls back to AntiRattleCoating; a non-blank one is mapped through
        // ResolveBzpCoating.
        if (string.IsNullOrWhiteSpace(coating)) coating = AntiRattleCoating;
        else coating = AsMaterialKeys.ResolveBzpCoating(coating);

        // The spec direction is normalised, with zero length falling back to (1, 0). WidthVec then
        // gives the cross direction, used both as the pattern axis and to place the end points.
        double ux = spec.DirX, uy = spec.DirY;
        double ulen = Math.Sqrt(ux * ux + uy * uy);
        if (ulen < 1e-9) { ux = 1; uy = 0; ulen = 1; }
        ux /= ulen; uy /= ulen;
        var (cx, cy) = StairPlanMath.WidthVec(ux, uy);
        // The two points sit half a unit either side of the spec point along the cross direction,
        // at the spec Z. Example: spec (1000, 500, 200) with cross (0, 1) gives (1000, 499.5, 200)
        // and (1000, 500.5, 200).
        var pEnd = new Point3d(spec.X - 0.5 * cx, spec.Y - 0.5 * cy, spec.Z);
        var pStart = new Point3d(spec.X + 0.5 * cx, spec.Y + 0.5 * cy, spec.Z);

        var pattern = new FinitRectScrewBoltPattern(pEnd, pStart,
            new Vector3d(cx, cy, 0), Vector3d.kZAxis)
        {
            Nx = 1,
            Ny = 1,
            ScrewDiameter = spec.DiameterMm,
            Standard = standard,
            Grade = grade,
            BoltAssembly = assembly,
            HoleTolerance = holeToleranceMm,
            BindingLengthAddition = 0,
            IsInverted = true,
            IgnoreMaxGap = true
        };
        // The catalog is applied after WriteToDb but before Connect, using the resolved standard,
        // grade, assembly and coating.
        pattern.WriteToDb();
        ApplyAntiRattleCatalog(pattern, standard, grade, assembly, spec.DiameterMm, coating);
        pattern.Connect(new FilerObject[] { lowerUpstand, upperRiser },
            AtomicElement.eAssemblyLocation.kInShop);
        try { pattern.AssemblyLocation = AtomicElement.eAssemblyLocation.kInShop; }
        catch { /* ignore */ }
        try { pattern.IsInverted = true; } catch { /* ignore */ }
        try { pattern.IgnoreMaxGap = true; } catch { /* ignore */ }
        // An explicit screw length is set only when it is positive. StampCatalog later sets the
        // kit length whenever that is positive, and that length then takes precedence.
        if (screwLengthMm > 0)
        {
            try { pattern.ScrewLength = screwLengthMm; }
            catch { /* ignore */ }
        }

        // Holes in both connected plates are forced round with the spec diameter and this method's
        // tolerance (default 1 mm), so an 8 mm screw gets 9 mm holes.
        ForceRoundHoles(pattern, spec.DiameterMm, holeToleranceMm, lowerUpstand, upperRiser);
        StampCatalog(pattern, "Stair Bolts", fixing);

        return pattern;
    }

    /// <summary>
    /// Landing column end plate → adjacent RSC stringer — FinitRectScrewBoltPattern.
    /// </summary>
    public static int ConnectLandingEndPlateToStringer(
        Plate endPlate,
        Plate stringer,
        LandingSupportColumnSpec spec,
        LandingEndPlateBoltCalculator.Column column)
    {
        ArgumentNullException.ThrowIfNull(endPlate);
        ArgumentNullException.ThrowIfNull(stringer);
        ArgumentNullException.ThrowIfNull(spec);

        // Returns 0 when the column's two Z values are within 1 mm of each other.
        double vSpacing = Math.Abs(column.ZUpper - column.ZLower);
        if (vSpacing < 1.0)
            return 0;

        // Always requests a 16 mm kit under the default standard. The pattern uses the kit's
        // diameter, standard, grade and assembly directly, with a fixed 2 mm tolerance.
        var fixing = RequireUkKit(16.0, DefaultStandard);
        // The smaller and larger Z become EndPlateWorldPoint's second coordinate, with
        // column.Along as the first. The bolts therefore run from the lower to the upper value
        // whichever field holds which.
        double yLower = Math.Min(column.ZLower, column.ZUpper);
        double yUpper = Math.Max(column.ZLower, column.ZUpper);
        var pStart = LandingSupportColumnCreator.EndPlateWorldPoint(spec, column.Along, yUpper);
        var pEnd = LandingSupportColumnCreator.EndPlateWorldPoint(spec, column.Along, yLower);

        // The horizontal axis is the normalised run direction, or global X without a plan frame; a
        // zero-length run falls back to (1, 0).
        var plateHorizontalCross = Vector3d.kXAxis;
        if (spec.HasPlanFrame)
        {
            double rx = spec.RunDirX, ry = spec.RunDirY;
            double rlen = Math.Sqrt(rx * rx + ry * ry);
            if (rlen < 1e-9) { rx = 1; ry = 0; rlen = 1; }
            plateHorizontalCross = new Vector3d(rx / rlen, ry / rlen, 0);
        }

        var pattern = new FinitRectScrewBoltPattern(pEnd, pStart, plateHorizontalCross, Vector3d.kZAxis)
        {
            Nx = 1,
            Ny = 2,
            Dy = vSpacing,
            ScrewDiameter = fixing.DiameterMm,
            Standard = fixing.AstorStandard,
            Grade = fixing.Grade,
            BoltAssembly = fixing.Assembly,
            HoleTolerance = 2.0,
            IsInverted = LandingEndPlateBoltCalculator.NutsInboardInverted(spec.IsLeft),
            IgnoreMaxGap = true
        };

        // The coating is tried right after the first write, before Connect. Inversion comes from
        // LandingEndPlateBoltCalculator.NutsInboardInverted(IsLeft), both in the initialiser and
        // after Connect.
        pattern.WriteToDb();
        TrySetBoltCoating(pattern, fixing.Coating);
        pattern.Connect(new FilerObject[] { endPlate, stringer },
            AtomicElement.eAssemblyLocation.kInShop);
        try { pattern.AssemblyLocation = AtomicElement.eAssemblyLocation.kInShop; } catch { /* ignore */ }
        try { pattern.IsInverted = LandingEndPlateBoltCalculator.NutsInboardInverted(spec.IsLeft); } catch { /* ignore */ }
        try { pattern.IgnoreMaxGap = true; } catch { /* ignore */ }
        // The kit length is locked here, and StampCatalog then sets the same length again.
        TryLockScrewLength(pattern, fixing.LengthMm);
        StampCatalog(pattern, "Stair Bolts", fixing);
        return 1;
    }

    /// <summary>
    /// Appends a pattern once, judged by List.Contains equality; null is ignored. The list is
    /// passed by ref but never reassigned, so the caller keeps the same instance.
    /// </summary>
    private static void AddDistinct(FinitRectScrewBoltPattern? p, ref List<FinitRectScrewBoltPattern> list)
    {
        if (p is null) return;
        if (!list.Contains(p)) list.Add(p);
    }

    /// <summary>Ladder rail plate → stringer bolts.</summary>
    public static (int BoltsLaid, IReadOnlyList<string> Errors) PlaceLadderStringerBolts(
        IReadOnlyList<CreatedLadderRailRef> rails,
        IReadOnlyList<CreatedStringerRef> stringers,
        IReadOnlyList<CreatedStringerRef>? frontPlates = null,
        IReadOnlyList<CreatedStringerRef>? backPlates = null)
    {
        // Returns no bolts and no errors when there are no rails, or when there are no stringers
        // and no rail spans across. Spanning rails are bolted to the front or back plates instead.
        bool anySpansAcross = rails.Any(r => r.Rail.SpansAcross);
        if (rails.Count == 0 || (stringers.Count == 0 && !anySpansAcross))
            return (0, Array.Empty<string>());

        // Stringer along-ranges and side flags are passed to
        // LandingLadderBoltCalculator.BuildHoles for the side rails.
        var stringerRanges = stringers
            .Select(s => (s.IsLeft, s.AlongMin, s.AlongMax))
            .ToList();

        int bolts = 0;
        var errors = new List<string>();

        foreach (var railRef in rails)
        {
            // Spanning rails are labelled front or back by IsLeft, and the others LH or RH. The
            // label appears only in error text.
            string label = railRef.Rail.SpansAcross
                ? (railRef.Rail.IsLeft ? "front" : "back")
                : (railRef.Rail.IsLeft ? "LH" : "RH");

            IReadOnlyList<LandingLadderBoltCalculator.Hole> holes;
            CreatedStringerRef host = default!;
            bool hostReady;
            // A spanning rail bolts to the first front plate when IsLeft, otherwise the first back
            // plate, provided that list is non-empty and its first plate id is set. Later entries
            // in the list are never tried.
            if (railRef.Rail.SpansAcross)
            {
                holes = LandingLadderBoltCalculator.BuildHolesAlongRail(railRef.Rail);
                var flankingPlates = railRef.Rail.IsLeft ? frontPlates : backPlates;
                hostReady = flankingPlates is { Count: > 0 } && !flankingPlates[0].PlateId.IsNull();
                if (hostReady) host = flankingPlates![0];
            }
            else
            {
                // A side rail bolts to the first stringer on its own side that has a plate id and
                // whose range holds every hole at least 8 mm inside each end. Example: a stringer
                // from 0 to 1000 accepts holes at 8 and 992 but not one at 5.
                holes = LandingLadderBoltCalculator.BuildHoles(railRef.Rail, stringerRanges);
                hostReady = false;
                if (holes.Count >= 2)
                {
                    foreach (var ho in stringers)
                    {
                        if (ho.IsLeft != railRef.Rail.IsLeft || ho.PlateId.IsNull()) continue;
                        if (holes.All(h => h.AlongX >= ho.AlongMin + 8.0 && h.AlongX <= ho.AlongMax - 8.0))
                        {
                            host = ho;
                            hostReady = true;
                            break;
                        }
                    }
                }
            }

            // Both failure paths record the same message and move to the next rail; no rail
            // failure stops the others.
            if (holes.Count < 2)
            {
                errors.Add($"{label} ladder rail has no stringer overlap for 2 bolts.");
                continue;
            }
            if (!hostReady)
            {
                errors.Add($"{label} ladder rail has no stringer overlap for 2 bolts.");
                continue;
            }

            // The rail and host are copied to locals for the lambda. Inside the transaction both
            // ids are reopened; if either no longer opens as a Plate, the lambda returns and the
            // rail adds 0 bolts without an error.
            try
            {
                int added = 0;
                var railCapture = railRef;
                var hostCapture = host;
                ModelTransaction.Execute(() =>
                {
                    if (DatabaseManager.Open(railCapture.PlateId) is not Plate rp) return;
                    if (DatabaseManager.Open(hostCapture.PlateId) is not Plate sp) return;
                    added = ConnectLadderRailToStringer(rp, sp, railCapture.Rail, holes);
                });
                // added is set inside the lambda and read after Execute returns. It holds the row
                // count from ConnectLadderRailToStringer, or 0.
                bolts += added;
            }
            catch (Exception ex)
            {
                // Any exception, including one from RequireUkKit, becomes a labelled error for
                // this rail.
                errors.Add($"{label} ladder bolt: {ex.Message}");
            }
        }

        // bolts sums bolt rows across all rails, not patterns.
        return (bolts, errors);
    }

    public static int ConnectLadderRailToStringer(
        Plate railPlate,
        Plate stringer,
        LandingLadderRailSpec rail,
        IReadOnlyList<LandingLadderBoltCalculator.Hole> holes)
    {
        ArgumentNullException.ThrowIfNull(railPlate);
        ArgumentNullException.ThrowIfNull(stringer);
        ArgumentNullException.ThrowIfNull(rail);
        // At least two holes are needed to form a pattern.
        if (holes.Count < 2)
            return 0;

        // Holes are sorted along the rail and must be evenly spaced: the pitch is the span divided
        // by the number of gaps, and every gap must be within 0.5 mm of it. Example: 100, 250, 400
        // gives pitch 150; 100, 260, 400 has a 160 mm gap and returns 0.
        var ordered = holes.OrderBy(h => h.AlongX).ToList();
        var lo = ordered[0];
        var hi = ordered[^1];
        var rows = ordered.Count;
        double pitch = (hi.AlongX - lo.AlongX) / (rows - 1);
        // Pitches under 1 mm return 0, which also covers holes stacked at one AlongX.
        if (pitch < 1.0)
            return 0;
        for (int ri = 1; ri < ordered.Count; ri++)
        {
            if (Math.Abs(ordered[ri].AlongX - ordered[ri - 1].AlongX - pitch) > 0.5)
                return 0;
        }

        // Requests a fixed 16 mm kit under the default standard, resolved only after the holes
        // pass validation.
        var fixing = RequireUkKit(16.0, DefaultStandard);
        // Here the first constructor point is the hole with the lowest AlongX and the second is
        // the highest; each keeps its own Z.
        var pStart = LandingLadderFrameCreator.RailWorldPoint(rail, lo.AlongX, lo.Z);
        var pEnd = LandingLadderFrameCreator.RailWorldPoint(rail, hi.AlongX, hi.Z);
        // Without a plan frame the run is taken as global X. AxesForRun supplies the rung
        // direction for the pattern's first axis and the along-bolt direction for its second.
        double rx = rail.HasPlanFrame ? rail.RunDirX : 1;
        double ry = rail.HasPlanFrame ? rail.RunDirY : 0;
        var ax = LandingLadderBoltCalculator.AxesForRun(rx, ry);
        var rungDir = new Vector3d(ax.Xx, ax.Xy, ax.Xz);
        var alongBolt = new Vector3d(ax.Yx, ax.Yy, ax.Yz);

        // Ny is the hole count and Dy the validated pitch, laying one row of bolts from the first
        // point at that pitch.
        var pattern = new FinitRectScrewBoltPattern(pStart, pEnd, rungDir, alongBolt)
        {
            Nx = 1,
            Ny = rows,
            Dy = pitch,
            ScrewDiameter = fixing.DiameterMm,
            Standard = fixing.AstorStandard,
            Grade = fixing.Grade,
            BoltAssembly = fixing.Assembly,
            HoleTolerance = 2.0,
            IsInverted = LandingEndPlateBoltCalculator.NutsInboardInverted(rail.IsLeft),
            IgnoreMaxGap = true
        };

        // Follows the same sequence as ConnectLandingEndPlateToStringer: write, coating, connect,
        // settings applied again, then the length lock.
        pattern.WriteToDb();
        TrySetBoltCoating(pattern, fixing.Coating);
        pattern.Connect(new FilerObject[] { railPlate, stringer },
            AtomicElement.eAssemblyLocation.kInShop);
        try { pattern.AssemblyLocation = AtomicElement.eAssemblyLocation.kInShop; }
        catch { /* ignore */ }
        try { pattern.IsInverted = LandingEndPlateBoltCalculator.NutsInboardInverted(rail.IsLeft); }
        catch { /* ignore */ }
        try { pattern.IgnoreMaxGap = true; }
        catch { /* ignore */ }
        TryLockScrewLength(pattern, fixing.LengthMm);
        StampCatalog(pattern, "Stair Bolts", fixing);
        // Returns the number of bolts, not 1.
        return rows;
    }

    /// <summary>Tread deck → RSA — FinitRectScrewBoltPattern. Returns bolt count.</summary>
    public static int ConnectTreadDeckToRsa(
        Plate deck,
        StraightBeam rsa,
        SupportAnglePlan plan,
        double deckTopZ,
        ICollection<ObjectId>? patternIds = null)
    {
        ArgumentNullException.ThrowIfNull(deck);
        ArgumentNullException.ThrowIfNull(rsa);
        ArgumentNullException.ThrowIfNull(plan);

        // Hole centres come from TreadRsaBoltCalculator for the given deck top. Fewer than two
        // returns 0 before any kit lookup.
        var holes = TreadRsaBoltCalculator.BuildHoles(plan, deckTopZ);
        if (holes.Count < 2) return 0;

        // An 8 mm request under the anti-rattle standard; the kit values drive both placement and
        // the later catalog pass.
        var fixing = RequireUkKit(8.0, AntiRattleStandard);
        // Both directions are normalised with axis fallbacks. Inward is then flipped if needed so
        // that lead × inward points up (positive Z). Example: lead (1,0,0) and inward (0,-1,0)
        // give a cross Z of -1, so inward becomes (0,1,0).
        var lead = new Vector3d(plan.LengthDirX, plan.LengthDirY, plan.LengthDirZ);
        var inward = new Vector3d(plan.InwardX, plan.InwardY, plan.InwardZ);
        if (lead.GetLength() < 1e-9) lead = Vector3d.kXAxis; else lead = lead.Normalize();
        if (inward.GetLength() < 1e-9) inward = Vector3d.kYAxis; else inward = inward.Normalize();
        if (lead.CrossProduct(inward).z < 0.0) inward = -inward;

        var centres = new List<(double X, double Y, double Z)>(holes.Count);
        foreach (var h in holes)
            centres.Add((h.X, h.Y, h.Z));

        // When the caller passes no collection, a local list is used, so the follow-up pass still
        // sees every created pattern. When the caller passes a collection, any ids already in it
        // are processed by that pass too.
        var ids = patternIds ?? new List<ObjectId>();
        // Lead becomes the face axis and inward the shaft axis. The deck comes first in Connect,
        // the RSA is added after it, and the finished hole is the kit diameter plus 2 mm.
        int placed = AddSetScrewsOnPlate(
            deck,
            centres,
            lead,
            inward,
            screwDiaMm: fixing.DiameterMm,
            holeToleranceMm: 2.0,
            finishedHoleDiaMm: fixing.DiameterMm + 2.0,
            standard: fixing.AstorStandard,
            grade: fixing.Grade,
            assembly: fixing.Assembly,
            coating: fixing.Coating,
            isInverted: false,
            bindingLengthAdditionMm: 0,
            layerName: "Stair Bolts",
            patternIds: ids,
            alsoConnect: new FilerObject[] { rsa });

        // Each pattern is reopened and gets the anti-rattle catalog, IsInverted false, a 25 mm
        // screw length that replaces the kit length StampCatalog set, and round holes in the deck
        // and RSA. A failure on one id skips only the remaining steps for that id.
        foreach (var pid in ids)
        {
            try
            {
                if (DatabaseManager.Open(pid) is not FinitRectScrewBoltPattern fp) continue;
                ApplyAntiRattleCatalog(fp, fixing.AstorStandard,
                    fixing.Grade, fixing.Assembly, fixing.DiameterMm, fixing.Coating);
                try { fp.IsInverted = false; }
                catch { /* ignore */ }
                TryLockScrewLength(fp, 25.0);
                ForceRoundHoles(fp, fixing.DiameterMm, 2.0, deck, rsa);
            }
            catch
            {
                // tag / catalog best-effort
            }
        }

        // Returns the number of patterns AddSetScrewsOnPlate placed, one per centre.
        return placed;
    }

    public static int PlaceTreadRsaFixings(
        IReadOnlyList<CreatedTreadDeckRef> decks,
        IReadOnlyList<CreatedSupportAngleRef> angles,
        double treadThicknessMm,
        IList<string> errors)
    {
        ArgumentNullException.ThrowIfNull(decks);
        ArgumentNullException.ThrowIfNull(angles);
        ArgumentNullException.ThrowIfNull(errors);
        // No angles or no decks means no work and no errors.
        if (angles.Count == 0 || decks.Count == 0) return 0;

        int bolts = 0;
        foreach (var angle in angles)
        {
            // Angles without a beam id are skipped. Each other angle pairs with the first deck
            // that has a body id and the same TreadIndex; angles with no such deck are skipped
            // without an error.
            if (angle.BeamId.IsNull()) continue;
            CreatedTreadDeckRef deck = default!;
            bool hasDeck = false;
            foreach (var d in decks)
            {
                if (d.TreadIndex != angle.Plan.TreadIndex || d.BodyId.IsNull()) continue;
                deck = d;
                hasDeck = true;
                break;
            }
            if (!hasDeck) continue;

            string sideLbl = angle.Plan.IsLeft ? "LH" : "RH";
            // ownedPatterns collects ids for this angle only, so the later passes touch just the
            // patterns placed here.
            var ownedPatterns = new List<ObjectId>();
            try
            {
                var deckCapture = deck;
                var rsaCapture = angle;
                ModelTransaction.Execute(() =>
                {
                    if (DatabaseManager.Open(deckCapture.BodyId) is not Plate p) return;
                    if (DatabaseManager.Open(rsaCapture.BeamId) is not StraightBeam b) return;
                    // The deck top is the angle's StartZ plus the tread thickness, with negative
                    // thickness clamped to 0. Example: StartZ 1200 with 6 mm gives 1206.
                    double top = rsaCapture.Plan.StartZ + Math.Max(0.0, treadThicknessMm);
                    ConnectTreadDeckToRsa(p, b, rsaCapture.Plan, top, ownedPatterns);
                });

                // When patterns were placed, two more transactions follow. First every pattern is
                // forced round twice against the deck and RSA, then every hole feature on the deck
                // and RSA is made round. Both use literal 8 mm screws with 2 mm tolerance, giving
                // 10 mm holes.
                if (ownedPatterns.Count > 0)
                {
                    ModelTransaction.Execute(() =>
                    {
                        if (DatabaseManager.Open(deckCapture.BodyId) is not Plate p) return;
                        if (DatabaseManager.Open(rsaCapture.BeamId) is not StraightBeam b) return;
                        foreach (var pid in ownedPatterns)
                        {
                            if (DatabaseManager.Open(pid) is FinitRectScrewBoltPattern fp)
                            {
                                ForceRoundHoles(fp, 8.0, 2.0, p, b);
                                ForceRoundHoles(fp, 8.0, 2.0, p, b);
                            }
                        }
                    });
                    ModelTransaction.Execute(() =>
                    {
                        // The RSA is opened here as any AtomicElement, whereas the earlier
                        // transactions required a StraightBeam.
                        if (DatabaseManager.Open(deckCapture.BodyId) is Plate p)
                            ForceRoundHolesOnPlate(p, 8.0, 2.0);
                        if (DatabaseManager.Open(rsaCapture.BeamId) is AtomicElement rsa)
                            ForceRoundHolesOnAtomic(rsa, 8.0, 2.0);
                    });
                }

                // Adds the number of pattern ids, but only if none of the transactions threw.
                bolts += ownedPatterns.Count;
            }
            catch (Exception ex)
            {
                // An exception from any of the three transactions records one error naming the
                // tread index and side, and leaves this angle's patterns out of the count.
                errors.Add($"tread {angle.Plan.TreadIndex} {sideLbl} RSA M8 CSK: {ex.Message}");
            }
        }

        return bolts;
    }

    /// <summary>Same-document only — updates feature HoleType + plate hole geometry to round (HoleTolerance may alone leave slots).</summary>
    public static void ForceRoundHolesOnPlate(
        Plate plate,
        double screwDiameterMm,
        double holeToleranceMm)
    {
        ForceRoundHolesOnAtomic(plate, screwDiameterMm, holeToleranceMm);
    }

    /// <summary>Generic atomic (plate or RSA) — round-hole fix.</summary>
    public static void ForceRoundHolesOnAtomic(
        AtomicElement part,
        double screwDiameterMm,
        double holeToleranceMm)
    {
        ArgumentNullException.ThrowIfNull(part);
        // Diameters under 1 mm are ignored.
        if (screwDiameterMm < 1.0) return;
        // The element is reopened by its object id so the change is made on the instance Open
        // returns. If reopening fails or yields another type, the passed object is used.
        var live = part;
        try
        {
            if (DatabaseManager.Open(part.GetObjectId()) is AtomicElement opened)
                live = opened;
        }
        catch { /* ignore */ }
        // Example: a 12 mm screw with 2 mm tolerance sets every hole feature on the part to a 14
        // mm round hole.
        double holeDia = screwDiameterMm + holeToleranceMm;
        AddFeaturesFromAtomic(live, f => { if (f != null) ForceRoundOnFeature(f, holeDia, Hole.eHoleType.kRoundHole); });
    }

    /// <summary>FRP bolt sizing — ConnectTreadAntiRattle / ConnectTreadDeckToRsa style.</summary>
    public static void ForceRoundHoles(
        FinitRectScrewBoltPattern pattern,
        double diameterMm,
        double holeToleranceMm,
        params FilerObject[] connectedParts)
    {
        // Only a null pattern throws; everything after this is best-effort.
        ArgumentNullException.ThrowIfNull(pattern);

        // Reopened by id, falling back to the passed instance, as in ForceRoundHolesOnAtomic.
        var livePattern = pattern;
        try
        {
            if (DatabaseManager.Open(pattern.GetObjectId()) is FinitRectScrewBoltPattern p)
                livePattern = p;
        }
        catch { /* ignore */ }

        // The steps run in order: hole definitions and features, then the pattern-level hole type,
        // then a write, then each connected part's own features. An exception from any step skips
        // all later steps.
        try
        {
            ApplyRoundHoleDefinitions(livePattern, diameterMm, holeToleranceMm, connectedParts);
            TrySetPatternHoleTypeRound(livePattern);
            try { livePattern.WriteToDb(); }
            catch { /* ignore */ }

            // Only connected parts that are AtomicElement are processed; others are skipped.
            if (connectedParts != null)
            {
                foreach (var part in connectedParts)
                {
                    if (part is AtomicElement ae)
                        ForceRoundHolesOnAtomic(ae, diameterMm, holeToleranceMm);
                }
            }
        }
        catch
        {
            // Bolt still usable via HoleTolerance.
        }
    }

    /// <summary>Rounds the holes of every floor-fixing pattern on the plate (two passes each).</summary>
    public static void ForceFloorFixingPatternHolesRound(
        ObjectId plateId,
        IReadOnlyList<ObjectId>? patternIds,
        double screwDiameterMm,
        double holeToleranceMm)
    {
        // Returns without action for diameters under 1 mm or when the id does not open as a Plate.
        if (screwDiameterMm < 1.0) return;

        if (OpenPlate(plateId) is not Plate plate)
            return;

        // Patterns come from the given ids plus those found on the plate. Each gets
        // ForceRoundHoles twice, with the plate as its connected part.
        foreach (var fp in CollectFloorFixingPatterns(plate, patternIds))
        {
            ForceRoundHoles(fp, screwDiameterMm, holeToleranceMm, plate);
            ForceRoundHoles(fp, screwDiameterMm, holeToleranceMm, plate);
        }
    }

    /// <summary>Second pass after every create so earlier fixings are not left as slots.</summary>
    public static void ForceRoundHolesOnPlateFromId(
        ObjectId plateId,
        double screwDiameterMm,
        double holeToleranceMm)
    {
        // Does nothing for diameters under 1 mm or an id that does not open as a Plate. Otherwise
        // every hole feature on the plate is rounded, whichever pattern made it.
        if (screwDiameterMm < 1.0) return;
        if (OpenPlate(plateId) is Plate plate)
            ForceRoundHolesOnPlate(plate, screwDiameterMm, holeToleranceMm);
    }

    /// <summary>Convert floor-fixing holes on a plate to round holes.</summary>
    public static void FinalizeFloorFixingRoundHoles(
        ObjectId plateId,
        IReadOnlyList<ObjectId>? patternIds,
        double screwDiameterMm = FloorFixingScrewDiaMm,
        double holeToleranceMm = FloorFixingHoleToleranceMm)
    {
        // Two separate transactions run in order: the pattern pass, then a plate-wide feature pass
        // on a freshly opened plate.
        ModelTransaction.Execute(() =>
            ForceFloorFixingPatternHolesRound(plateId, patternIds, screwDiameterMm, holeToleranceMm));

        ModelTransaction.Execute(() =>
            ForceRoundHolesOnPlateFromId(plateId, screwDiameterMm, holeToleranceMm));
    }

    /// <summary>Convert floor-fixing holes on a plate to round holes with the default M12 sizes.</summary>
    public static void FinalizeFloorFixingRoundHoles(
        ObjectId plateId,
        IReadOnlyList<ObjectId>? patternIds)
    {
        // The defaults of 12 mm and 2 mm give 14 mm holes. A two-argument call binds to this
        // overload, because C# prefers the candidate that needs no default values.
        FinalizeFloorFixingRoundHoles(
            plateId,
            patternIds,
            FloorFixingScrewDiaMm,
            FloorFixingHoleToleranceMm);
    }

    /// <summary>
    /// Forwards to FinalizeFloorFixingRoundHoles with the given sizes, so any plate's fixing holes
    /// go through the same two passes.
    /// </summary>
    public static void ConvertPlateFixingHolesToRound(
        ObjectId plateId,
        double screwDiameterMm,
        double holeToleranceMm,
        IReadOnlyList<ObjectId>? patternIds = null)
        => FinalizeFloorFixingRoundHoles(plateId, patternIds, screwDiameterMm, holeToleranceMm);

    /// <summary>
    /// Forwards to the default 12 mm overload.
    /// </summary>
    public static void ConvertFloorFixingHolesToRound(
        ObjectId plateId,
        IReadOnlyList<ObjectId>? patternIds = null)
        => FinalizeFloorFixingRoundHoles(plateId, patternIds);

    /// <summary>
    /// Returns null both when the id opens as another type and when Open throws.
    /// </summary>
    private static Plate? OpenPlate(ObjectId plateId)
    {
        try
        {
            return DatabaseManager.Open(plateId) as Plate;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Patterns from the supplied ids plus those connected to or featured on the plate.
    /// </summary>
    private static IEnumerable<FinitRectScrewBoltPattern> CollectFloorFixingPatterns(
        Plate plate,
        IReadOnlyList<ObjectId>? patternIds)
    {
        // Supplied ids come first, then patterns found on the plate, and AddDistinct keeps one
        // entry per pattern. Any FinitRectScrewBoltPattern is included whatever its standard, and
        // ids that fail to open are skipped.
        var list = new List<FinitRectScrewBoltPattern>();
        if (patternIds != null)
        {
            foreach (var oid in patternIds)
            {
                try
                {
                    if (DatabaseManager.Open(oid) is FinitRectScrewBoltPattern p)
                        AddDistinct(p, ref list);
                }
                catch { /* ignore */ }
            }
        }

        foreach (var p in PatternsConnectedToPlate(plate))
            AddDistinct(p, ref list);

        return list;
    }

    private static IEnumerable<FinitRectScrewBoltPattern> PatternsConnectedToPlate(Plate plate)
    {
        var list = new List<FinitRectScrewBoltPattern>();
        // Connected objects are read for both the in-shop and site-drill locations. Each location
        // is tried separately, so a failure on one still lets the other run.
        var locs = new[]
        {
            AtomicElement.eAssemblyLocation.kInShop,
            AtomicElement.eAssemblyLocation.kSiteDrill
        };

        foreach (var loc in locs)
        {
            try
            {
                plate.GetConnectedObjects(out var oids, loc);
                if (oids == null) continue;
                foreach (var oid in oids)
                {
                    try
                    {
                        if (DatabaseManager.Open(oid) is FinitRectScrewBoltPattern p)
                            AddDistinct(p, ref list);
                    }
                    catch { /* ignore */ }
                }
            }
            catch { /* ignore */ }
        }

        try
        {
            // The plate's feature ids are checked as well, so a pattern reachable as a feature is
            // found even when it is not listed as connected.
            var structure = plate.GetFeatures(true);
            if (structure != null)
            {
                foreach (var oid in structure)
                {
                    try
                    {
                        if (DatabaseManager.Open(oid) is FinitRectScrewBoltPattern p)
                            AddDistinct(p, ref list);
                    }
                    catch { /* ignore */ }
                }
            }
        }
        catch { /* ignore */ }

        return list;
    }

    private static void TrySetPatternHoleTypeRound(FinitRectScrewBoltPattern pattern)
    {
        try
        {
            // SetHoleType is looked up by reflection as a public instance method with one
            // parameter. The first match is invoked with kRoundHole and the loop stops; with no
            // match nothing happens, and an exception from Invoke is swallowed.
            foreach (var m in pattern.GetType().GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance))
            {
                if (!string.Equals(m.Name, "SetHoleType", StringComparison.Ordinal))
                    continue;
                if (m.GetParameters().Length != 1)
                    continue;
                m.Invoke(pattern, new object[] { Hole.eHoleType.kRoundHole });
                break;
            }
        }
        catch { /* ignore */ }
    }

    private static void ApplyAntiRattleCatalog(
        FinitRectScrewBoltPattern pattern,
        string standard,
        string grade,
        string assembly,
        double diameterMm,
        string coating)
    {
        // Each property is set independently, so a rejected value leaves the others applied: the
        // standard through its fallback list, then grade, assembly, diameter and coating.
        TrySetAntiRattleStandard(pattern, standard);
        try { pattern.Grade = grade; } catch { /* ignore */ }
        try { pattern.BoltAssembly = assembly; } catch { /* ignore */ }
        try { pattern.ScrewDiameter = diameterMm; } catch { /* ignore */ }
        TrySetBoltCoating(pattern, coating);
    }

    private static void TrySetAntiRattleStandard(
        FinitRectScrewBoltPattern pattern,
        string preferred)
    {
        // The candidates are the resolved preferred standard and AntiRattleStandard, with
        // duplicates removed ignoring case. The first assignment that reads back non-blank wins;
        // if none does, the method returns without any signal.
        foreach (var std in new[] { AsMaterialKeys.ResolveAntiRattleStandard(preferred), AntiRattleStandard }
                     .Distinct(StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                pattern.Standard = std;
                if (!string.IsNullOrWhiteSpace(pattern.Standard))
                    return;
            }
            catch
            {
                // try next candidate
            }
        }
    }

    private static void TrySetBoltCoating(
        FinitRectScrewBoltPattern pattern,
        string? coating)
    {
        // A blank coating keeps the pattern's current coating.
        if (string.IsNullOrWhiteSpace(coating)) return;

        // CoatingCandidates supplies alternatives in order. The first one the pattern accepts and
        // reads back as non-blank ends the search.
        foreach (var candidate in AsMaterialKeys.CoatingCandidates(coating))
        {
            try
            {
                pattern.Coating = candidate;
                if (!string.IsNullOrWhiteSpace(pattern.Coating))
                    return;
            }
            catch
            {
                // AS rejects some candidates — keep default coating.
            }
        }
    }

    private static void ApplyRoundHoleDefinitions(
        FinitRectScrewBoltPattern pattern,
        double diameterMm,
        double holeToleranceMm,
        FilerObject[]? connectedParts)
    {
        var roundType = Hole.eHoleType.kRoundHole;
        double holeDia = diameterMm + holeToleranceMm;

        // The pattern tolerance is set first, with the flag true. Then the hole definitions and
        // the hole features each get holeDia, the diameter plus tolerance.
        try { pattern.setHoleTolerance(holeToleranceMm, true); }
        catch { /* ignore */ }

        ConnectionHoleFeature[]? holes = null;
        try { pattern.GetHoles(ref holes); }
        catch { /* ignore */ }

        // At least 4 hole indices are tried, or more when the pattern reports more holes or more
        // connected parts are given. Example: a single bolt with 2 hole features and 2 parts still
        // tries indices 0 to 3; an index without a definition throws and is skipped.
        int count = 4;
        if (holes != null && holes.Length > count)
            count = holes.Length;
        if (connectedParts != null && connectedParts.Length > count)
            count = connectedParts.Length;

        for (int hi = 0; hi < count; hi++)
        {
            // Each index is written twice, with ChangedByUser 1 and then 2. Both writes use the
            // round type, zero sink depth, head diameter and tapping, the tolerance and the full
            // hole diameter, and mark the hole for numbering.
            foreach (var userFlag in new[] { 1, 2 })
            {
                try
                {
                    var hd = pattern.GetHoleDefinition(hi);
                    hd.ChangedByUser = userFlag;
                    hd.HoleType = roundType;
                    hd.SunkDepth = 0;
                    hd.HeadDiameter = 0;
                    hd.Tapping = 0;
                    hd.HoleTolerance = holeToleranceMm;
                    hd.HoleDiameter = holeDia;
                    hd.HoleUsedForNumbering = true;
                    pattern.SetHoleDefinition(hi, hd);
                }
                catch { /* ignore */ }
            }
        }

        // Finally every hole feature reachable from the pattern or its parts is set round at the
        // same diameter.
        foreach (var f in CollectHoleFeatures(pattern, connectedParts, holes))
            ForceRoundOnFeature(f, holeDia, roundType);
    }

    private static List<ConnectionHoleFeature> CollectHoleFeatures(
        FinitRectScrewBoltPattern pattern,
        FilerObject[]? connectedParts,
        ConnectionHoleFeature[]? patternHoles)
    {
        // Builds one list without duplicates from four sources in order: the holes the pattern
        // reported, the pattern's own features, the given parts' features, and the features of
        // objects connected to the pattern in shop. Nulls are dropped.
        var list = new List<ConnectionHoleFeature>();
        if (patternHoles != null)
        {
            foreach (var h in patternHoles)
                if (h != null && !list.Contains(h)) list.Add(h);
        }

        AddFeaturesFromAtomic(pattern, f =>
        {
            if (f != null && !list.Contains(f))
                list.Add(f);
        });

        if (connectedParts != null)
        {
            foreach (var part in connectedParts)
            {
                if (part is AtomicElement ae)
                    AddFeaturesFromAtomic(ae, f => { if (f != null && !list.Contains(f)) list.Add(f); });
            }
        }

        try
        {
            // Only the in-shop connection list is read here, unlike PatternsConnectedToPlate,
            // which also reads site-drill.
            pattern.GetConnectedObjects(out var oids, AtomicElement.eAssemblyLocation.kInShop);
            if (oids != null)
            {
                foreach (var oid in oids)
                {
                    try
                    {
                        var ae = DatabaseManager.Open(oid) as AtomicElement;
                        AddFeaturesFromAtomic(ae, f =>
                        {
                            if (f != null && !list.Contains(f))
                                list.Add(f);
                        });
                    }
                    catch { /* ignore */ }
                }
            }
        }
        catch { /* ignore */ }

        return list;
    }

    private static void AddFeaturesFromAtomic(AtomicElement? element, Action<ConnectionHoleFeature?> add)
    {
        try
        {
            // A null element yields no features. Each feature id is opened on its own and only
            // ConnectionHoleFeature objects reach add, so a failed open skips just that id.
            var featureIds = element?.GetFeatures(true);
            if (featureIds == null) return;
            foreach (var oid in featureIds)
            {
                try
                {
                    if (DatabaseManager.Open(oid) is ConnectionHoleFeature chf)
                        add(chf);
                }
                catch { /* ignore */ }
            }
        }
        catch { /* ignore */ }
    }

    private static void ForceRoundOnFeature(
        ConnectionHoleFeature feature,
        double holeDia,
        Hole.eHoleType round)
    {
        // The feature is reopened by id, falling back to the passed instance.
        var live = feature;
        try
        {
            if (DatabaseManager.Open(feature.GetObjectId()) is ConnectionHoleFeature chf)
                live = chf;
        }
        catch { /* ignore */ }

        // Every step is wrapped separately, so the type change, the sizing and the write are each
        // attempted even if an earlier one fails.
        try { live.SetHoleType(round); }
        catch { /* ignore */ }

        try
        {
            // An existing ExtendedHole loses its sink depth and head diameter and takes the new
            // diameter; any other Hole just takes the diameter.
            if (live.Hole is ExtendedHole ex)
            {
                ex.SunkDepth = 0;
                ex.HeadDiameter = 0;
                ex.Diameter = holeDia;
            }
            else if (live.Hole is Hole h)
                h.Diameter = holeDia;
        }
        catch { /* ignore */ }

        // The hole is then replaced by a plain Hole of the same diameter. When this setter
        // succeeds, the feature ends up with that new object rather than the one edited above.
        try { live.Hole = new Hole(holeDia); }
        catch { /* ignore */ }
        try { live.UsedForNumbering = true; }
        catch { /* ignore */ }
        // Changes are written back last.
        try { live.WriteToDb(); }
        catch { /* ignore */ }
    }

    public static int AddRoundHolesOnPlate(Plate plate, IReadOnlyList<(double X, double Y, double Z)> centres, double holeDiaMm)
    {
        // The screw diameter is derived from the finished hole: 13.5 to 14.5 mm maps to the 12 mm
        // floor screw, anything else to the hole minus 2, at least 1. Tolerance is the difference
        // and never negative. Examples: 14 gives 12 + 2, 18 gives 16 + 2, and 2.5 gives 1 + 1.5.
        double screwDia = holeDiaMm >= 13.5 && holeDiaMm <= 14.5 ? FloorFixingScrewDiaMm : Math.Max(1.0, holeDiaMm - 2.0);
        double holeTol = Math.Max(0, holeDiaMm - screwDia);
        // Uses the floor-fixing standard, assembly and coating with global X and Y axes and
        // ignoreMaxGap false. An 18 mm hole therefore gives a 16 mm screw that takes the
        // capThroughFlange lookup in AddSetScrewsOnPlate.
        return AddSetScrewsOnPlate(
            plate,
            centres,
            Vector3d.kXAxis,
            Vector3d.kYAxis,
            screwDiaMm: screwDia,
            holeToleranceMm: holeTol,
            finishedHoleDiaMm: holeDiaMm,
            standard: FloorFixingStandard,
            grade: DefaultGrade,
            assembly: FloorFixingAssembly,
            coating: FloorFixingCoating,
            isInverted: false,
            bindingLengthAdditionMm: 0,
            layerName: null,
            patternIds: null,
            alsoConnect: null,
            ignoreMaxGap: false);
    }

    public static int AddMultifixM12OnPlate(
        Plate plate,
        IReadOnlyList<(double X, double Y, double Z)> centres,
        ICollection<ObjectId>? patternIds = null)
    {
        // Uses global X as the face axis, global Y as the shaft axis and the default layer.
        return AddMultifixM12OnPlate(plate, centres, Vector3d.kXAxis, Vector3d.kYAxis, null, patternIds);
    }

    /// <summary>Post-base / SHS multifix M12 — FinitRectScrewBoltPattern instances.</summary>
    public static int AddMultifixM12OnPlate(
        Plate plate,
        IReadOnlyList<(double X, double Y, double Z)> centres,
        Vector3d faceU,
        Vector3d faceV,
        string? layerName = null,
        ICollection<ObjectId>? patternIds = null)
    {
        // Uses the floor-fixing kit at 12 mm with 2 mm tolerance and a 14 mm finished hole, not
        // inverted, with ignoreMaxGap false. If the resolved kit standard still contains
        // "Setless", AddSetScrewsOnPlate takes its countersunk path: catalog lookup, length locks
        // and forced round holes.
        return AddSetScrewsOnPlate(
            plate,
            centres,
            faceU,
            faceV,
            screwDiaMm: FloorFixingScrewDiaMm,
            holeToleranceMm: FloorFixingHoleToleranceMm,
            finishedHoleDiaMm: FloorFixingFinishedHoleDiaMm,
            standard: FloorFixingStandard,
            grade: DefaultGrade,
            assembly: FloorFixingAssembly,
            coating: FloorFixingCoating,
            isInverted: false,
            bindingLengthAdditionMm: 0,
            layerName: layerName,
            patternIds: patternIds,
            alsoConnect: null,
            ignoreMaxGap: false);
    }

    public static int AddTalnevelM10SetOnPlate(
        Plate plate,
        IReadOnlyList<(double X, double Y, double Z)> centres,
        Vector3d faceU,
        Vector3d faceV)
    {
        // Uses the catalog kit FastenerCatalog.SetM10x70 with 2 mm tolerance, inverted, a 50 mm
        // binding length addition, ignoreMaxGap true and the "Mezz Bolts" layer.
        return AddUkLibraryScrewsOnPlate(
            plate,
            centres,
            faceU,
            faceV,
            FastenerCatalog.SetM10x70,
            holeToleranceMm: 2.0,
            isInverted: true,
            bindingLengthAdditionMm: 50,
            layerName: "Mezz Bolts",
            patternIds: null,
            alsoConnect: null,
            ignoreMaxGap: true);
    }

    public static int AddTalnevelFohCskOnPlate(
        Plate plate,
        IReadOnlyList<(double X, double Y, double Z)> centres,
        Vector3d faceU,
        Vector3d faceV)
    {
        // Uses the same settings with FastenerCatalog.CskM10x70Stainless on the "FOH Bolts" layer.
        // AddSetScrewsOnPlate passes that layer name to FastenerCatalog.IsFohLayer when it
        // resolves the kit.
        return AddUkLibraryScrewsOnPlate(
            plate,
            centres,
            faceU,
            faceV,
            FastenerCatalog.CskM10x70Stainless,
            holeToleranceMm: 2.0,
            isInverted: true,
            bindingLengthAdditionMm: 50,
            layerName: "FOH Bolts",
            patternIds: null,
            alsoConnect: null,
            ignoreMaxGap: true);
    }

    /// <summary>UK library screw on a plate; throws when the kit is not a UK library standard.</summary>
    public static int AddUkLibraryScrewsOnPlate(
        Plate plate,
        IReadOnlyList<(double X, double Y, double Z)> centres,
        Vector3d faceU,
        Vector3d faceV,
        FastenerCatalog.Spec kit,
        double holeToleranceMm,
        bool isInverted,
        double bindingLengthAdditionMm,
        string? layerName,
        ICollection<ObjectId>? patternIds = null,
        IReadOnlyList<FilerObject>? alsoConnect = null,
        bool ignoreMaxGap = true)
    {
        ArgumentNullException.ThrowIfNull(kit);
        // The kit's own standard is checked before anything is placed; AddSetScrewsOnPlate then
        // resolves the kit again through RequireUkKit.
        if (!FastenerCatalog.IsUkLibraryStandard(kit.AstorStandard))
            throw new InvalidOperationException(
                $"Not a UK AS library fixing: {kit.AstorStandard}");

        // The finished hole is the kit diameter plus the tolerance, with a negative tolerance
        // counted as 0. Example: 10 mm and 2 mm give a 12 mm hole.
        double finishedHole = kit.DiameterMm + Math.Max(0, holeToleranceMm);
        return AddSetScrewsOnPlate(
            plate,
            centres,
            faceU,
            faceV,
            screwDiaMm: kit.DiameterMm,
            holeToleranceMm: holeToleranceMm,
            finishedHoleDiaMm: finishedHole,
            standard: kit.AstorStandard,
            grade: kit.Grade,
            assembly: kit.Assembly,
            coating: kit.Coating,
            isInverted: isInverted,
            bindingLengthAdditionMm: bindingLengthAdditionMm,
            layerName: layerName,
            patternIds: patternIds,
            alsoConnect: alsoConnect,
            ignoreMaxGap: ignoreMaxGap);
    }

    /// <summary>Cap plate — M16 SET hex through the plate and the supplied <paramref name="beams"/>.</summary>
    public static int AddCapPlateM16SetOnPlate(
        Plate plate,
        IReadOnlyList<(double X, double Y, double Z)> centres,
        Vector3d faceU,
        Vector3d faceV,
        IReadOnlyList<FilerObject> beams,
        ICollection<ObjectId>? patternIds = null)
    {
        // Uses a 16 mm screw with 2 mm tolerance and an 18 mm hole, inverted, with ignoreMaxGap
        // false, so AddSetScrewsOnPlate requests the capThroughFlange kit. The plate comes first
        // in Connect, then the beams.
        return AddSetScrewsOnPlate(
            plate,
            centres,
            faceU,
            faceV,
            screwDiaMm: 16.0,
            holeToleranceMm: 2.0,
            finishedHoleDiaMm: 18.0,
            standard: DefaultStandard,
            grade: DefaultGrade,
            assembly: DefaultAssembly,
            coating: "BZP",
            isInverted: true,
            bindingLengthAdditionMm: 0,
            layerName: "Mezz Bolts",
            patternIds: patternIds,
            alsoConnect: beams,
            ignoreMaxGap: false);
    }

    /// <summary>
    /// One hole centre per point in <paramref name="centres"/>.
    /// 1x1 <see cref="FinitRectScrewBoltPattern"/> + fastener catalog + Steel Bolts column stamps.
    /// </summary>
    /// <param name="faceU">Width along rail on the target plate (global).</param>
    /// <param name="faceV">Screw shaft / through-plate axis (global, unit).</param>
    /// <param name="screwDiaMm">Bolt diameter.</param>
    /// <param name="holeToleranceMm">Connect clearance.</param>
    /// <param name="finishedHoleDiaMm">Post-connect round hole diameter (e.g. 14 = M12+2).</param>
    /// <param name="isInverted">True when nut/head is on plate +faceV side (post base convention).</param>
    public static int AddSetScrewsOnPlate(
        Plate plate,
        IReadOnlyList<(double X, double Y, double Z)> centres,
        Vector3d faceU,
        Vector3d faceV,
        double screwDiaMm,
        double holeToleranceMm,
        double finishedHoleDiaMm,
        string standard = DefaultStandard,
        string grade = DefaultGrade,
        string assembly = DefaultAssembly,
        string coating = "BZP",
        bool isInverted = true,
        double bindingLengthAdditionMm = 0,
        string? layerName = null,
        ICollection<ObjectId>? patternIds = null,
        IReadOnlyList<FilerObject>? alsoConnect = null,
        bool ignoreMaxGap = true)
    {
        ArgumentNullException.ThrowIfNull(plate);
        ArgumentNullException.ThrowIfNull(centres);
        // No centres, or a diameter under 1 mm, returns 0 without touching the database.
        if (screwDiaMm < 1.0 || centres.Count == 0) return 0;

        // A finished hole under 1 mm is recomputed as the diameter plus the non-negative
        // tolerance.
        if (finishedHoleDiaMm < 1.0)
            finishedHoleDiaMm = screwDiaMm + Math.Max(0.0, holeToleranceMm);

        string layer = string.IsNullOrWhiteSpace(layerName) ? "Stair Bolts" : layerName!;
        // A screw within 0.51 mm of 16 mm, placed with ignoreMaxGap false, requests the
        // capThroughFlange kit, and the layer name decides the foh flag. The kit then replaces the
        // standard, grade, assembly and coating for every centre.
        bool m16Hex36 = !ignoreMaxGap && Math.Abs(screwDiaMm - 16.0) < 0.51;
        var fixing = RequireUkKit(screwDiaMm, standard, capThroughFlange: m16Hex36,
            foh: FastenerCatalog.IsFohLayer(layer));
        standard = fixing.AstorStandard;
        grade = fixing.Grade;
        assembly = fixing.Assembly;
        coating = fixing.Coating;

        // Standards that contain "Setless" switch to the countersunk path. The standard and
        // assembly are mapped to their setless forms here, and the catalog keys, length locks and
        // round holes follow for each pattern.
        bool floorCsk = IsFloorCskSetless(standard);
        if (floorCsk)
        {
            standard = AsMaterialKeys.ResolveCskSetlessStandard(standard);
            assembly = AsMaterialKeys.ResolveSetlessAssembly(assembly);
        }

        int placed = 0;
        // Places one 1x1 pattern per centre. The loop has no try, so an exception stops it with
        // the earlier patterns placed and their ids already recorded.
        foreach (var (cx, cy, cz) in centres)
        {
            var shaft = faceV;
            if (shaft.GetLength() < 1e-9) shaft = Vector3d.kYAxis;
            shaft = shaft.Normalize();
            // The end points straddle the centre along the unit shaft axis, each at half the
            // finished hole from it but at least 5 mm. Example: a 14 mm hole puts them 7 mm either
            // side; a 6 mm hole still uses 5 mm.
            double half = Math.Max(5.0, finishedHoleDiaMm * 0.5);
            var pEnd = new Point3d(
                cx - shaft.x * half,
                cy - shaft.y * half,
                cz - shaft.z * half);
            var pStart = new Point3d(
                cx + shaft.x * half,
                cy + shaft.y * half,
                cz + shaft.z * half);

            // faceU and faceV go to the constructor unnormalised; only the end points use the
            // normalised shaft.
            var pattern = new FinitRectScrewBoltPattern(pEnd, pStart, faceU, faceV)
            {
                Nx = 1,
                Ny = 1,
                ScrewDiameter = screwDiaMm,
                HoleTolerance = holeToleranceMm,
                Standard = standard,
                Grade = grade,
                BoltAssembly = assembly,
                BindingLengthAddition = bindingLengthAdditionMm,
                IsInverted = isInverted,
                IgnoreMaxGap = ignoreMaxGap
            };

            pattern.WriteToDb();
            // Countersunk patterns get the catalog pass and a length lock before Connect; other
            // patterns get only a coating attempt.
            if (floorCsk)
            {
                ApplyFloorCskCatalog(pattern, standard, grade, assembly, screwDiaMm, coating, bindingLengthAdditionMm);
                TryLockScrewLength(pattern, fixing.LengthMm);
            }
            else
                TrySetBoltCoating(pattern, coating);

            FilerObject[] connectParts;
            // The plate is always the first connected part, followed by any alsoConnect entries in
            // order.
            if (alsoConnect is { Count: > 0 })
            {
                connectParts = new FilerObject[1 + alsoConnect.Count];
                connectParts[0] = plate;
                for (int ci = 0; ci < alsoConnect.Count; ci++)
                    connectParts[ci + 1] = alsoConnect[ci];
            }
            else
            {
                connectParts = new FilerObject[] { plate };
            }

            pattern.Connect(connectParts, AtomicElement.eAssemblyLocation.kInShop);
            try { pattern.AssemblyLocation = AtomicElement.eAssemblyLocation.kInShop; }
            catch { /* ignore */ }
            try { pattern.IsInverted = isInverted; }
            catch { /* ignore */ }
            try { pattern.IgnoreMaxGap = ignoreMaxGap; }
            catch { /* ignore */ }
            // The binding length addition is applied again only when it is positive.
            if (bindingLengthAdditionMm > 0)
            {
                try { pattern.BindingLengthAddition = bindingLengthAdditionMm; }
                catch { /* ignore */ }
            }

            string fixLayer = layer;
            StampCatalog(pattern, fixLayer, fixing);
            // For countersunk patterns the kit length is locked both before and after
            // ForceRoundHoles, which writes the pattern back to the database in between. Holes are
            // rounded in every connected part.
            if (floorCsk)
            {
                TryLockScrewLength(pattern, fixing.LengthMm);
                ForceRoundHoles(pattern, screwDiaMm, holeToleranceMm, connectParts);
                TryLockScrewLength(pattern, fixing.LengthMm);
            }
            // The id is recorded only after every step for this centre has succeeded, and placed
            // counts one pattern per centre.
            if (patternIds != null)
                patternIds.Add(pattern.GetObjectId());
            placed++;
        }

        return placed;
    }

    private static bool IsFloorCskSetless(string? standard)
    {
        // Null is treated as empty, and surrounding spaces are trimmed. Both named standards
        // contain "Setless", so any standard containing that word, in any case, matches.
        var s = (standard ?? string.Empty).Trim();
        return s.Equals(FloorFixingStandard, StringComparison.OrdinalIgnoreCase)
               || s.Equals("Countersunk Screw ISO 10642-Setless", StringComparison.OrdinalIgnoreCase)
               || s.Contains("Setless", StringComparison.OrdinalIgnoreCase);
    }

    private static void ApplyFloorCskCatalog(
        FinitRectScrewBoltPattern pattern,
        string standard,
        string grade,
        string assembly,
        double diameterMm,
        string? coating,
        double bindingLengthAdditionMm)
    {
        // If an ISO 10642 setless standard key is accepted, the setless assembly candidates are
        // tried. Otherwise the anti-rattle standard list and the default assembly are used.
        if (TrySetStandardKey(pattern, AsMaterialKeys.CskSetlessStandardCandidates(standard)))
            TrySetBoltAssembly(pattern, AsMaterialKeys.SetlessAssemblyCandidates(assembly));
        else
        {
            TrySetAntiRattleStandard(pattern, AntiRattleStandard);
            try { pattern.BoltAssembly = DefaultAssembly; } catch { /* ignore */ }
        }

        // Grade, diameter, coating (null becomes "BZP") and a positive binding addition are then
        // set independently.
        try { pattern.Grade = grade; } catch { /* ignore */ }
        try { pattern.ScrewDiameter = diameterMm; } catch { /* ignore */ }
        TrySetBoltCoating(pattern, coating ?? "BZP");
        if (bindingLengthAdditionMm > 0)
        {
            try { pattern.BindingLengthAddition = bindingLengthAdditionMm; }
            catch { /* ignore */ }
        }
    }

    private static void TryLockScrewLength(FinitRectScrewBoltPattern pattern, double lengthMm)
    {
        // Lengths under 1 mm, including 0 from a kit without a length, leave the current length
        // alone; rejected values are ignored.
        if (lengthMm < 1.0) return;
        try { pattern.ScrewLength = lengthMm; }
        catch { /* ignore */ }
    }

    /// <summary>Returns true once an ISO 10642 standard key is accepted by the pattern.</summary>
    private static bool TrySetStandardKey(FinitRectScrewBoltPattern pattern, IEnumerable<string> candidates)
    {
        // Candidates are de-duplicated ignoring case and must be non-blank and pass
        // LooksLikeValvonixStandardKey. An assignment counts only if the value read back contains
        // "10642"; otherwise the next candidate is tried, and false is returned when none
        // qualifies.
        foreach (var raw in candidates.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (string.IsNullOrWhiteSpace(raw) || !AsMaterialKeys.LooksLikeValvonixStandardKey(raw)) continue;
            try
            {
                pattern.Standard = raw;
                var got = pattern.Standard;
                if (!string.IsNullOrWhiteSpace(got) && got.Contains("10642", StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            catch
            {
                // try next
            }
        }
        return false;
    }

    private static void TrySetStandard(FinitRectScrewBoltPattern pattern, IEnumerable<string> candidates)
    {
        // Tries the strict key pass first. If that fails, any non-blank candidate that reads back
        // as non-blank is accepted, and the candidates are enumerated once in each pass.
        if (TrySetStandardKey(pattern, candidates))
            return;

        foreach (var name in candidates.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (string.IsNullOrWhiteSpace(name)) continue;
            try
            {
                pattern.Standard = name;
                if (!string.IsNullOrWhiteSpace(pattern.Standard))
                    return;
            }
            catch
            {
                // try next — AS holds the first successful assignment.
            }
        }
    }

    private static void TrySetBoltAssembly(FinitRectScrewBoltPattern pattern, IEnumerable<string> candidates)
    {
        // The first non-blank candidate that the pattern accepts and reads back as non-blank ends
        // the search; if none does, nothing signals it.
        foreach (var name in candidates.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (string.IsNullOrWhiteSpace(name)) continue;
            try
            {
                pattern.BoltAssembly = name;
                if (!string.IsNullOrWhiteSpace(pattern.BoltAssembly))
                    return;
            }
            catch
            {
                // try next — AS holds the first successful assignment.
            }
        }
    }
}
