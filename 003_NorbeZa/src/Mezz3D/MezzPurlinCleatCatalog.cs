using System.IO;
using System.Text.RegularExpressions;
using NorbeZa.Models;

namespace NorbeZa.Mezz3D;

/// <summary>Standard Parallel Cleat (Purlin Cleat) for MEZZ - the bolted joint between purlins
/// meeting back to back over a primary: one pair of holes on each purlin web, a cleat special
/// part per joint, and a tie rod between purlins. The cleat block and plate depth are driven
/// by the purlin web depth (150..300).</summary>
public static class MezzPurlinCleatCatalog
{
    /// <summary>Clear gap between a cleat and the web face - drawing note: 1 mm gap between
    /// cleat and web.</summary>
    public const double WebFaceClearanceMm = 1.0;

    /// <summary>First/last hole in-from-end of cleat and purlin flange (drawing, both = 30).</summary>
    public const double PurlinHoleEndDistMm = 30.0;

    /// <summary>Default hole tolerance of the cleat recipes.</summary>
    public const double DefaultHoleToleranceMm = 2.0;

    /// <summary>Purlins are tied by a single M12 tie rod. Rod length is computed as
    /// centres + an allowance (see <see cref="TieRodLengthMm"/>).</summary>
    public const double TieRodDiameterMm = 12.0;

    /// <summary>Tie rod end hole - 12 standard + 2 oversize.</summary>
    public const double TieRodHoleToleranceMm = 2.0;

    /// <summary>Kingspan UK library tie rod - Rod Accessories type_entity + Threaded Rod 12 code.</summary>
    public const string TieRodSectionType = "KSP Rod Accessories";
    public const string TieRodSectionName = "KSP TR";
    public const string TieRodItemNumber = "KSP TR";

    /// <summary>Kingspan UK library cleat - PC250W3B special part block name (not a profile type).</summary>
    public const string DefaultSpecialPartBlock = "KSB PC250W3B";

    /// <summary>
    /// Keys are normalised section codes, matched case-insensitively. Values are upper-cased cleat
    /// refs.
    /// </summary>
    private static Dictionary<string, string>? _csvMap;
    private static bool _csvTried;

    /// <summary>Kingspan special parts folder.</summary>
    public static string SpecialPartFolder =>
        System.IO.Path.Combine("D:\\00.Mater Data Location\\data\\advance_steel\\special_parts", "kingspan");

    /// <summary>User symbols folder - second place a cleat DWG is looked up.</summary>
    public static string AsSymbolsFolder =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            @"Autodesk\Advance Steel 2026\GBR\Shared\Support\Symbols");

    /// <summary>Production cleat map CSV (cleat_ref, section) - used by
    /// <see cref="CleatCodeFor"/> before falling back to built-in PC codes.</summary>
    public static string CleatMapPath =>
        System.IO.Path.Combine("D:\\00.Mater Data Location\\data\\imports\\kingspan", "ksbs_sigma_v6_cleat_map.csv");

    /// <summary>Rod Accessories rod candidates in priority order - UK Kingspan library first,
    /// then other brand libraries.</summary>
    public static readonly (string TypeEntity, string Name)[] TieRodProfileCandidates = new[]
    {
        ("KSP Rod Accessories", "KSP TR"),
        ("Usr KSP Rod Accessories", "KSP TR"),
        ("Kingspan Rod Accessories", "KING TR 12"),
        ("Steadmans Rod Accessories", "STM TR 12"),
        ("Metsec Rod Accessories", "MET ThreadedRod 12"),
        ("Albion Rod Accessories", "ALB ThreadedRod 12"),
    };

    public static bool IsUkLibraryTieRod(string? sectionType, string? sectionName)
    {
        string t = (sectionType ?? "").Trim();
        string n = (sectionName ?? "").Trim();
        string all = t + " " + n;
        // Null or blank type and name join to a single space, which is rejected here.
        if (all.Length < 3)
            return false;
        // Exclusions are checked before the TR test, so a name holding TR together with any of
        // these markers is still rejected.
        if (all.Contains("CHS", StringComparison.OrdinalIgnoreCase)
            || all.Contains("Circular", StringComparison.OrdinalIgnoreCase)
            || all.Contains("21.3", StringComparison.OrdinalIgnoreCase)
            || all.Contains("26.9", StringComparison.OrdinalIgnoreCase)
            || all.Contains("Obsolete", StringComparison.OrdinalIgnoreCase)
            || all.Contains("KING AT", StringComparison.OrdinalIgnoreCase)
            || n.Equals("KSP AT", StringComparison.OrdinalIgnoreCase)
            || n.Equals("KING AT 12", StringComparison.OrdinalIgnoreCase))
            return false;
        // TR matches anywhere in the name, case-insensitively. The section type alone never
        // qualifies a rod.
        return n.Contains("TR", StringComparison.OrdinalIgnoreCase)
            || n.Contains("ThreadedRod", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>One purlin end: XY of the end node, unit direction along the purlin, and
    /// PriKey of the primary it lands on (ends only pair up on the same primary).</summary>
    public readonly record struct PurlinEndMark(double X, double Y, double AlongX, double AlongY, int PriKey = 0);

    /// <summary>
    /// Every standard recipe shares the 2 mm hole tolerance and the 30 mm end distance at both
    /// ends. Only the code, depth, bolt diameter and pitch vary.
    /// </summary>
    private static MezzPurlinCleatRecipe Base(string code, int depth, double boltDia, double pitch) =>
        new("", code, depth, 3.0, boltDia, DefaultHoleToleranceMm, 2, pitch, 130.0,
            PurlinHoleEndDistMm, PurlinHoleEndDistMm);

    public static int ParseDepthMm(string? section)
    {
        // Only the three digits straight after KS count, e.g. KS2506013 -> 250. Any other or
        // missing section gives 250.
        var m = Regex.Match(MezzSigmaCatalog.Normalize(section), @"^KS(\d{3})", RegexOptions.IgnoreCase);
        return m.Success && int.TryParse(m.Groups[1].Value,
            System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture,
            out int d)
            ? d : 250;
    }

    /// <summary>Cleat DWG block (<see cref="SpecialPartBlockName"/> = KSB + code) for a
    /// purlin section. Falls back to PC250W3B when unknown.</summary>
    public static string CleatCodeFor(string? section)
    {
        string sec = MezzSigmaCatalog.Normalize(section);
        int depth = ParseDepthMm(sec);

        // Lookup order: the depth cleat if its DWG is on disk, then the CSV cleat if its DWG is on
        // disk, then the built-in section map without a DWG check, then the depth code or
        // PC250W3B.
        if (ByDepth.TryGetValue(depth, out var depthRec)
            && SpecialPartDwgPath(depthRec.CleatCode) != null)
            return depthRec.CleatCode;

        EnsureCsv();
        if (_csvMap != null
            && _csvMap.TryGetValue(sec, out string? csvRef)
            && !string.IsNullOrWhiteSpace(csvRef))
        {
            // CSV refs are trimmed and upper-cased so the DWG lookup gets the same block name as
            // the built-in codes.
            string ck = csvRef.Trim().ToUpperInvariant();
            if (SpecialPartDwgPath(ck) != null)
                return ck;
        }

        if (SectionToCleat.TryGetValue(sec, out var mapped))
            return mapped;

        // depthRec is null when the depth is not in ByDepth, e.g. a parsed 180.
        return depthRec?.CleatCode ?? "PC250W3B";
    }

    /// <summary>Cleat recipe for one purlin section - looked up by the web depth in the
    /// code (KS250xxxx -> 250). Falls back to the most common 250 web depth.</summary>
    public static MezzPurlinCleatRecipe RecipeFor(string? section)
    {
        string sec = MezzSigmaCatalog.Normalize(section);
        int depth = ParseDepthMm(sec);
        if (!ByDepth.TryGetValue(depth, out var r))
            r = ByDepth[250];
        string cleat = CleatCodeFor(sec);
        // CleatCodeFor can return a code with no DWG on disk. In that case the depth recipe's own
        // code is used.
        if (SpecialPartDwgPath(cleat) == null)
            cleat = r.CleatCode;
        // DepthMm keeps the parsed depth even when the 250 recipe stands in for an unlisted depth,
        // so hole heights follow the section's own web.
        return r with { SectionCode = sec, CleatCode = cleat, DepthMm = depth };
    }

    /// <summary>Distance from the primary end node to the cleat face along the purlin:
    /// half the primary web thickness (6.1 when unknown) plus 1 mm clearance.</summary>
    public static double WebFaceOffsetMm(string? primarySection)
    {
        var ub = MezzUbCatalog.Resolve(primarySection);
        // Thicknesses of 0.5 or less are treated as unknown. With 6.1 the offset is 6.1 * 0.5 + 1
        // = 4.05 mm.
        double pri = ub.WebThicknessMm > 0.5 ? ub.WebThicknessMm : 6.1;
        return pri * 0.5 + WebFaceClearanceMm;
    }

    /// <summary>Flange clearance for purlin ends cutting through a primary: half the primary
    /// flange width (102 when unknown) plus 5 mm.</summary>
    public static double FlangeClearanceCutMm(string? primarySection)
    {
        var ub = MezzUbCatalog.Resolve(primarySection);
        // With an unknown flange the clearance is 102 * 0.5 + 5 = 56 mm.
        double wide = ub.FlangeWidthMm > 1.0 ? ub.FlangeWidthMm : 102.0;
        return wide * 0.5 + 5.0;
    }

    /// <summary>Distance from a primary end node to the purlin pair-hole centreline, along
    /// the purlin axis: primary-web face offset + the recipe's gauge along the purlin.</summary>
    public static double PurlinHoleFromNodeMm(string? primarySection, string? secondarySection = null) =>
        WebFaceOffsetMm(primarySection) + RecipeFor(secondarySection).GaugeAlongPurlinMm;

    /// <summary>Purlin-end cutback = flange clearance or hole position less the beam end
    /// distance - whichever reaches further.</summary>
    public static double SolidCutbackMm(string? primarySection, string? secondarySection = null)
    {
        var rec = RecipeFor(secondarySection);
        double flange = FlangeClearanceCutMm(primarySection);
        double hole = WebFaceOffsetMm(primarySection) + rec.GaugeAlongPurlinMm;
        // A beam end distance of 0.5 or less is treated as unset, and the 30 mm purlin default is
        // used.
        double holeBody = rec.BeamEndDistMm > 0.5 ? rec.BeamEndDistMm : PurlinHoleEndDistMm;
        // Cutback = where the hole line reaches, measured off the purlin node, never less
        // than the flange clearance.
        return Math.Max(flange, hole - holeBody);
    }

    /// <summary>Lower of the two hole Z's.</summary>
    public static double LowerHoleZ(double tosMm, MezzPurlinCleatRecipe recipe)
    {
        var z = HoleZs(tosMm, recipe);
        return Math.Min(z[0], z[1]);
    }

    /// <summary>Z of the two hole rows - symmetric about the web mid-height (TOS - depth/2),
    /// RowCentresMm apart; upper row first.</summary>
    public static IReadOnlyList<double> HoleZs(double tosMm, MezzPurlinCleatRecipe recipe)
    {
        // Example: TOS 3000 and depth 250 give a mid-height of 2875. With RowCentresMm 142 the
        // rows sit at 2946 and 2804.
        double wbBot = tosMm - recipe.DepthMm * 0.5; // web mid-height
        double half = recipe.RowCentresMm * 0.5;
        double z1 = wbBot + half; // upper row
        double z2 = wbBot - half; // lower row
        return new[] { z1, z2 };
    }

    /// <summary>Map cleat_ref (PC250W3B) to full block name (KSB PC250W3B).</summary>
    public static string SpecialPartBlockName(string? cleatCode)
    {
        // Null becomes PC250W3B here. Blank or whitespace input ends up as the default block
        // below.
        var t = (cleatCode ?? "PC250W3B").Trim().ToUpperInvariant();
        // Names that already carry the prefix are returned upper-cased, never prefixed twice.
        if (t.StartsWith("KSB ", StringComparison.OrdinalIgnoreCase))
            return t;
        if (string.IsNullOrWhiteSpace(cleatCode))
            return DefaultSpecialPartBlock;
        return "KSB " + t;
    }

    /// <summary>DWG of a cleat block - special part folder first, then the user symbols
    /// folder; null when neither holds it.</summary>
    public static string? SpecialPartDwgPath(string? cleatCode)
    {
        string file = SpecialPartBlockName(cleatCode) + ".dwg";
        string special = Path.Combine(SpecialPartFolder, file);
        if (File.Exists(special))
            return special;
        string symbols = Path.Combine(AsSymbolsFolder, file);
        return File.Exists(symbols) ? symbols : null;
    }

    /// <summary>Vertex axes: DWG +X = up (or down when flipped), DWG +Y = along the primary
    /// web, DWG +Z = X x Y, pointing along the purlin.</summary>
    public readonly record struct SpecialPartAxes(
        double Ox, double Oy, double Oz,
        double Xx, double Xy, double Xz,
        double Yx, double Yy, double Yz,
        double Zx, double Zy, double Zz);

    /// <summary>Part frame of a cleat special part. <paramref name="alongX" />/<paramref name="alongY" />
    /// - axis from the primary node toward the purlin; <paramref name="webAlongX" />/<paramref name="webAlongY" />
    /// - tangent along the primary web plane (perpendicular to the purlin when zero). The origin
    /// sits at <c>node + along x webFaceOffsetMm</c> at web mid-height, backed off along the
    /// web by <paramref name="webHoleBackmarkMm" />.</summary>
    public static SpecialPartAxes SpecialPartAxesAt(
        double nodeX, double nodeY, double tosMm,
        double alongX, double alongY,
        double webAlongX, double webAlongY,
        double webFaceOffsetMm, double depthMm,
        bool mirrored = false, double webHoleBackmarkMm = PurlinHoleEndDistMm)
    {
        // A zero-length purlin direction falls back to world +X so the frame is still built
        // instead of dividing by zero.
        double nLen = Math.Sqrt(alongX * alongX + alongY * alongY);
        if (nLen < 1e-9) { alongX = 1; alongY = 0; nLen = 1; }
        double ax = alongX / nLen, ay = alongY / nLen;

        double wLen = Math.Sqrt(webAlongX * webAlongX + webAlongY * webAlongY);
        // With no web tangent given, the horizontal perpendicular to the purlin is used, e.g.
        // along (1,0) gives web (0,1).
        if (wLen < 1e-9) { webAlongX = -ay; webAlongY = ax; wLen = 1; }
        double wax = webAlongX / wLen, way = webAlongY / wLen;
        // Mirroring reverses only Y. The check below then decides whether X and Z flip as well.
        if (mirrored) { wax = -wax; way = -way; }

        double ox = nodeX + ax * webFaceOffsetMm;
        double oy = nodeY + ay * webFaceOffsetMm;
        double oz = tosMm - depthMm * 0.5;

        double xx = 0.0, xy = 0.0, xz = 1.0;
        double yx = wax, yy = way, yz = 0.0;
        // Z = X x Y with X straight up works out to (-way, wax, 0), which is always horizontal.
        double zx = xy * yz - xz * yy;
        double zy = xz * yx - xx * yz;
        double zz = xx * yy - xy * yx;
        // Z must point along the purlin (toward the hole side); otherwise flip X and Z together.
        if (zx * ax + zy * ay < 0)
        {
            xx = -xx; xy = -xy; xz = -xz;
            zx = -zx; zy = -zy; zz = -zz;
        }

        // Origin backed off along the web plane by the backmark.
        ox -= webHoleBackmarkMm * yx;
        oy -= webHoleBackmarkMm * yy;

        return new SpecialPartAxes(ox, oy, oz, xx, xy, xz, yx, yy, yz, zx, zy, zz);
    }

    /// <summary>
    /// lx runs along the part X axis (vertical), ly along the web and lz along the purlin, all
    /// measured from the frame origin.
    /// </summary>
    public static (double X, double Y, double Z) LocalToWorld(
        SpecialPartAxes a, double lx, double ly, double lz) =>
        (a.Ox + lx * a.Xx + ly * a.Yx + lz * a.Zx,
         a.Oy + lx * a.Xy + ly * a.Yy + lz * a.Zy,
         a.Oz + lx * a.Xz + ly * a.Yz + lz * a.Zz);

    /// <summary>Adjacent index pairs (0,1), (2,3), ... - an odd last index stays unpaired.</summary>
    public static IReadOnlyList<(int A, int B)> EveryOtherAdjacentPairs(int count)
    {
        // Counts of 0 or 1 give no pairs. For a count of 5 the pairs are (0,1) and (2,3), and
        // index 4 is left over.
        if (count < 2) return Array.Empty<(int, int)>();
        var list = new List<(int A, int B)>(count / 2);
        for (int i = 0; i + 1 < count; i += 2) list.Add((i, i + 1));
        return list;
    }

    /// <summary>Purlin ends meeting back to back over the same primary: within
    /// <paramref name="tolMm" /> of each other, same PriKey, pointing apart. Each end is
    /// used at most once.</summary>
    public static IReadOnlyList<(int A, int B)> BackToBackPairs(IReadOnlyList<PurlinEndMark> ends, double tolMm = 8.0)
    {
        if (ends == null || ends.Count < 2) return Array.Empty<(int, int)>();
        double tol2 = tolMm * tolMm;
        var used = new bool[ends.Count];
        var list = new List<(int A, int B)>();
        for (int i = 0; i < ends.Count; i++)
        {
            if (used[i]) continue;
            int match = -1;
            // Greedy in index order: end i takes the first unused match after it, not the nearest
            // one. So input order decides the pairs when three or more ends sit within tolerance.
            for (int j = i + 1; j < ends.Count; j++)
            {
                if (used[j]) continue;
                double dx = ends[i].X - ends[j].X;
                double dy = ends[i].Y - ends[j].Y;
                // Squared distances avoid a square root. With the default 8 mm tolerance, ends
                // pair when dx*dx + dy*dy is at most 64.
                if (dx * dx + dy * dy > tol2) continue;
                if (ends[i].PriKey != ends[j].PriKey) continue;
                // A dot product of -0.5 or less means the directions are at least 120 degrees
                // apart. Ends facing the same way, or meeting at a right angle, never pair.
                if (ends[i].AlongX * ends[j].AlongX + ends[i].AlongY * ends[j].AlongY > -0.5) continue;
                match = j;
                break;
            }
            if (match >= 0)
            {
                used[i] = true;
                used[match] = true;
                list.Add((i, match));
            }
        }
        return list;
    }

    /// <summary>Loads the cleat map CSV once (cleat_ref, section per line; header skipped).</summary>
    private static void EnsureCsv()
    {
        if (_csvTried) return;
        // Set before reading, so a missing or unreadable file is tried only once per process and
        // never retried.
        _csvTried = true;
        try
        {
            string path = CleatMapPath;
            if (!File.Exists(path)) return;
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string line in File.ReadLines(path))
            {
                if (string.IsNullOrWhiteSpace(line)
                    || line.StartsWith("cleat_ref", StringComparison.OrdinalIgnoreCase))
                    continue;
                // Only the first two columns are read. Rows with fewer are skipped.
                string[] cols = line.Split(',', StringSplitOptions.None);
                if (cols.Length < 2) continue;
                string cleat = cols[0].Trim();
                string sec = MezzSigmaCatalog.Normalize(cols[1]);
                // The first row for a section wins. Later duplicates are ignored.
                if (cleat.Length == 0 || sec.Length == 0 || map.ContainsKey(sec)) continue;
                map[sec] = cleat.ToUpperInvariant();
            }
            // A file with no usable rows leaves _csvMap null, the same as a missing file.
            if (map.Count > 0) _csvMap = map;
        }
        catch
        {
            // Unreadable map: the built-in codes are used instead.
        }
    }

    /// <summary>Tie rod length (mm) from the centre-to-centre distance between purlin
    /// pair-hole centrelines: centres + 100 up to 450 mm, centres + 200 beyond; 0 when
    /// there is no span.</summary>
    public static double TieRodLengthMm(double centresMm)
    {
        // Spans under 1 mm give 0, meaning no rod.
        if (centresMm < 1.0) return 0.0;
        // The allowance steps at 450, so a span of 450 gives 550 but 451 gives 651.
        double allowance = centresMm <= 450 ? 100.0 : 200.0;
        return centresMm + allowance;
    }

    // PC ref per web depth (mm): 150 / 175 / 200 / 225 / 250 / 275 / 300.
    // Bolt dia 12 up to 200, 16 from 225; pitch varies with the depth.
    private static readonly Dictionary<int, MezzPurlinCleatRecipe> ByDepth = new()
    {
        [150] = Base("PC150W3B", 150, 12, 74),
        [175] = Base("PC175W3B", 175, 12, 99),
        [200] = Base("PC200W3B", 200, 12, 124),
        [225] = Base("PC225W3B", 225, 16, 117),
        [250] = Base("PC250W3B", 250, 16, 142),
        [275] = Base("PC275W3B", 275, 16, 167),
        [300] = Base("PC300W3B", 300, 16, 192),
    };

    /// <summary>Known KS section refs - used when neither the depth block nor the CSV map
    /// gives a cleat with a DWG on disk.</summary>
    private static readonly Dictionary<string, string> SectionToCleat =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["KS2506013"] = "PC250W3B",
            ["KS2506015"] = "PC250W3B",
            ["KS2006012"] = "PC200W3B",
            ["KS2006015"] = "PC200W3B",
            ["KS2256013"] = "PC225W3B",
            ["KS2256015"] = "PC225W3B",
            ["KS1506012"] = "PC150W3B",
            ["KS1506015"] = "PC150W3B",
        };
}
