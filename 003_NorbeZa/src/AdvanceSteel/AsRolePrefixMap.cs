/*
 * Maps a member's role string to a pair of title-block prefixes: a lower-case single-part prefix
 * and an upper-case assembly prefix. Resolve first returns empty prefixes for excluded or blank
 * roles. Otherwise it cleans the role and maps an alias key through AstorAliases, then tries an
 * exact ByRole lookup, then the underscore-to-space form, then the longest ByRole key found inside
 * it as a whole phrase. Only when all of these miss does it guess from plate/vertical flags and
 * the section name. The other helpers build display labels, map CSV titles back to alias keys and
 * list alias pairs, all reading the same two static case-insensitive tables.
 */
using System.Collections.Generic;
using System.Linq;

namespace NorbeZa.AdvanceSteel;

/// <summary>
/// Single-beam AS title block prefix.
/// </summary>
public static class AsRolePrefixMap
{
    /// <summary>
    /// Label that DisplayLabel returns when the role normalises to an empty key.
    /// </summary>
    public const string NoRoleDisplay = "(no role)";

    /// <summary>
    /// Passes no section hint, so the geometry fallback can never pick tie or cold-rolled prefixes
    /// here and a non-plate, non-vertical member falls back to ("p", "P").
    /// </summary>
    public static (string Single, string Assembly) Resolve(
        string? role,
        bool isPlate,
        bool isVerticalBeam)
        => Resolve(role, isPlate, isVerticalBeam, null);

    public static (string Single, string Assembly) Resolve(
        string? role,
        bool isPlate,
        bool isVerticalBeam,
        string? sectionHint)
    {
        // The exclusion test sees the raw role, before any trimming or '#' stripping.
        if (AsExistingRole.IsExcluded(role))
            return ("", "");

        var key = NormalizeRoleKey(role);
        // Normalising the already-normalised key again catches cases the first pass leaves behind,
        // e.g. "None#2" becomes "None" and then "". Blank roles give empty prefixes, whereas
        // unknown roles fall through to the geometry guess.
        if (IsBlankRole(key))
            return ("", "");

        // Alias keys are swapped for their role name, e.g. "purlin" becomes "Cold Rolled Purlin",
        // which ByRole maps to ("s", "S").
        if (AstorAliases.TryGetValue(key, out var roleKey))
            key = roleKey;

        if (!string.IsNullOrEmpty(key) && ByRole.TryGetValue(key, out var prefixes))
            return Normalize(prefixes.Single, prefixes.Assembly);

        // CSV role may arrive as "AD_Rung Ladder Rung" – match on the longest whole phrase.
        var lookup = RoleLookupKey(key);
        // The lookup form turns underscores into spaces, so a non-alias key such as
        // "Cold_Rolled_Purlin_Cleat" becomes "Cold Rolled Purlin Cleat" and resolves to ("clt",
        // "CLT"). The length floor keeps one- and two-letter fragments out of both this lookup and
        // the phrase scan.
        if (lookup.Length >= 3 && ByRole.TryGetValue(lookup, out prefixes))
            return Normalize(prefixes.Single, prefixes.Assembly);

        // Scans every ByRole key and keeps the longest one that appears as a whole phrase. For "X
        // Railing Post Landing", both "Railing Post" and "Railing Post Landing" match, and the
        // longer one gives ("hpm", "HPM"). An equal-length later match does not replace the
        // earlier one.
        if (lookup.Length >= 3)
        {
            string? best = null;
            foreach (var entry in ByRole)
            {
                if (ContainsWholePhrase(lookup, entry.Key))
                {
                    if (best is null || entry.Key.Length > best.Length)
                        best = entry.Key;
                }
            }

            if (best != null)
                return Normalize(ByRole[best].Single, ByRole[best].Assembly);
        }

        // Reached for any non-blank, non-excluded role that no table lookup or phrase match
        // recognised.
        return ResolveFromGeometry(isPlate, isVerticalBeam, sectionHint);
    }

    /// <summary>Normalised lookup string for AS_role_db (underscores → spaces, Floorbeam → Floor Beam).</summary>
    public static string RoleLookupKey(string? role)
    {
        // Shares the '#' stripping and the "-"/"None" blanking with Resolve, so those inputs give
        // an empty lookup key.
        var key = NormalizeRoleKey(role);
        if (key.Length == 0) return "";

        key = key.Replace('_', ' ').Trim();
        key = key
            .Replace("Floorbeam", "Floor Beam", System.StringComparison.OrdinalIgnoreCase);
        // Repeats until no double space is left, so "Tab__Plate" becomes "Tab  Plate" and then
        // "Tab Plate".
        while (key.Contains("  ", System.StringComparison.Ordinal))
            key = key.Replace("  ", " ", System.StringComparison.Ordinal);

        return key;
    }

    private static bool ContainsWholePhrase(string hay, string needle)
    {
        if (string.IsNullOrWhiteSpace(hay) || string.IsNullOrWhiteSpace(needle))
            return false;

        // Tries every occurrence, moving on one character each time, so a first hit buried inside
        // a word does not hide a later whole-word hit: in "Barn Bar", "Bar" is rejected at index 0
        // and accepted at index 5.
        for (var idx = hay.IndexOf(needle, System.StringComparison.OrdinalIgnoreCase);
             idx >= 0;
             idx = hay.IndexOf(needle, idx + 1, System.StringComparison.OrdinalIgnoreCase))
        {
            // A match counts only if the characters on both sides are absent or not letters or
            // digits. So "Angle" matches in "Angle-1" but "Bar" does not match in "Barrier".
            var beforeOk = idx == 0 || !char.IsLetterOrDigit(hay[idx - 1]);
            var end = idx + needle.Length;
            var afterOk = end == hay.Length || !char.IsLetterOrDigit(hay[end]);
            if (beforeOk && afterOk)
                return true;
        }

        return false;
    }

    public static string NormalizeRoleKey(string? role)
    {
        // Null becomes an empty string. A lone "-" or "None" in any case counts as no role.
        var key = (role ?? string.Empty).Trim();
        if (key == "-" || key.Equals("None", System.StringComparison.OrdinalIgnoreCase))
            return "";

        // Only a '#' after the first character cuts the key, so "Beam #3" becomes "Beam" while
        // "#3" stays as it is.
        var hash = key.IndexOf('#');
        if (hash > 0)
            key = key.Substring(0, hash).Trim();

        return key;
    }

    /// <summary>
    /// Blank means empty after normalisation, which covers null, whitespace, "-", "None" and
    /// suffixed forms such as "- #1".
    /// </summary>
    public static bool IsBlankRole(string? role)
        => NormalizeRoleKey(role).Length == 0;

    public static (string Single, string Assembly) ResolveFromGeometry(
        bool isPlate,
        bool isVerticalBeam,
        string? sectionHint)
    {
        // The order of checks matters: the plate flag beats the vertical flag, and the section
        // name is read only for members that are neither.
        if (isPlate) return ("pl", "PL");
        if (isVerticalBeam) return ("c", "C");

        var section = (sectionHint ?? "").Trim();
        // Tie is tested before cold-rolled, so "Kingspan Tie Bar" gets ("tie", "TIE") rather than
        // ("s", "S").
        if (LooksLikeTie(section)) return ("tie", "TIE");
        if (LooksLikeColdRolled(section)) return ("s", "S");
        return ("p", "P");
    }

    public static bool LooksLikeColdRolled(string? section)
    {
        var s = (section ?? "").Trim();
        if (s.Length == 0) return false;
        // These are plain substring or prefix tests that ignore case, so any section starting with
        // "KS", or containing "Zed" anywhere, counts as cold-rolled.
        return s.Contains("Kingspan", System.StringComparison.OrdinalIgnoreCase)
               || s.Contains("Sigma", System.StringComparison.OrdinalIgnoreCase)
               || s.Contains("KSB", System.StringComparison.OrdinalIgnoreCase)
               || s.StartsWith("KS", System.StringComparison.OrdinalIgnoreCase)
               || s.Contains("Cold", System.StringComparison.OrdinalIgnoreCase)
               || s.Contains("Zed", System.StringComparison.OrdinalIgnoreCase)
               || s.Contains("Z-purl", System.StringComparison.OrdinalIgnoreCase);
    }

    public static bool LooksLikeTie(string? section)
    {
        var s = (section ?? "").Trim();
        if (s.Length == 0) return false;
        // After the trim, "TB" matches only at the start or with a space on each side. A name
        // ending in " TB" therefore does not match on that token.
        return s.Contains("Tie Bar", System.StringComparison.OrdinalIgnoreCase)
               || s.Contains("Tie Bars", System.StringComparison.OrdinalIgnoreCase)
               || s.Contains(" TB ", System.StringComparison.OrdinalIgnoreCase)
               || s.StartsWith("TB", System.StringComparison.OrdinalIgnoreCase);
    }

    public static string DisplayLabel(string? roleKey)
    {
        // Excluded roles get a fixed label before normalisation, as they do in Resolve.
        if (AsExistingRole.IsExcluded(roleKey)) return "Existing — Excluded";

        var key = NormalizeRoleKey(roleKey);
        if (key.Length == 0) return NoRoleDisplay;

        // Alias keys show their role name, e.g. "Gusset" shows "Gusset Plate". Any other non-blank
        // key, known or not, is shown as its normalised self.
        if (AstorAliases.TryGetValue(key, out var altKey))
            return altKey;

        return key;
    }

    /// <summary>
    /// Map an alias or CSV title to the alias key stored on objects.
    /// </summary>
    public static string ResolveToAsKey(string? input)
    {
        // Matching runs in three steps: the input as an alias key, then as an alias's role name,
        // then as a ByRole name that some alias points to. The last two compare the trimmed input,
        // not the normalised one.
        var t = (input ?? string.Empty).Trim();
        if (t.Length == 0) return "";

        var normalized = NormalizeRoleKey(t);
        if (AstorAliases.ContainsKey(normalized))
            return normalized;

        foreach (var kv in AstorAliases)
        {
            // Several aliases can share a role name (three point to "Cold Rolled Tie"), so the
            // first alias the loop reaches is returned.
            if (t.Equals(kv.Value, System.StringComparison.OrdinalIgnoreCase))
                return kv.Key;
        }

        foreach (var kv in ByRole)
        {
            if (t.Equals(kv.Key, System.StringComparison.OrdinalIgnoreCase))
            {
                foreach (var pair in AstorAliases)
                {
                    if (pair.Value.Equals(kv.Key, System.StringComparison.OrdinalIgnoreCase))
                        return pair.Key;
                }
            }
        }

        // Input matching nothing is returned normalised, e.g. "Rafter #1" gives "Rafter".
        return normalized;
    }

    /// <summary>Astor role names for rack picklist (csv role column).</summary>
    public static IReadOnlyList<(string Astor, string CsvRole)> AllKnownRoles()
        => AstorAliases.Select(kv => (kv.Key, kv.Value)).OrderBy(x => x.Value, System.StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>
    /// Role name mapped to its (single, assembly) prefixes, with case ignored. Many roles share a
    /// prefix, and Normalize recases each pair on the way out.
    /// </summary>
    private static readonly Dictionary<string, (string Single, string Assembly)> ByRole =
        new(System.StringComparer.OrdinalIgnoreCase)
        {
            ["Anchor - No Standard"] = ("anc", "ANC"),
            ["Anchor Bolt"] = ("anc", "ANC"),
            ["Angle"] = ("rsa", "RSA"),
            ["Angle Bracing"] = ("br", "BR"),
            ["Angle Cleat"] = ("clt", "CLT"),
            ["Bar"] = ("bar", "BAR"),
            ["Base Plate"] = ("bp", "BP"),
            ["Beam"] = ("p", "P"),
            ["Bent Plate"] = ("fp", "FP"),
            ["Bolt"] = ("bo", "BO"),
            ["Bottom Landing"] = ("bl", "BL"),
            ["Bracket Beam"] = ("p br", "P BR"),
            ["Bracket Plate"] = ("pl br", "PL BR"),
            ["Cladding Profile"] = ("clad", "CLAD"),
            ["Cladding Screw"] = ("c screw", "C SCREW"),
            ["Cladding Sheet"] = ("c sh", "C SH"),
            ["Clip"] = ("clip", "CLIP"),
            ["Cold Rolled"] = ("s", "S"),
            ["Cold Rolled C Section"] = ("s", "S"),
            ["Cold Rolled Floor Beam"] = ("s", "S"),
            ["Cold Rolled Floor Beam Cleat"] = ("clt", "CLT"),
            ["Cold Rolled Purlin"] = ("s", "S"),
            ["Cold Rolled Purlin Cleat"] = ("clt", "CLT"),
            ["Cold Rolled Tie"] = ("tie", "TIE"),
            ["Column"] = ("c", "C"),
            ["Concrete Foundation"] = ("x", "X"),
            ["Concrete Wall"] = ("x", "X"),
            ["Countersunk hole"] = ("C/S", "C/S"),
            ["Cover"] = ("cov", "COV"),
            ["Cover Plate"] = ("cov", "COV"),
            ["Cover Plate - bottom"] = ("cov", "COV"),
            ["Cover Plate - top"] = ("cov", "COV"),
            ["Diagonal brace"] = ("br", "BR"),
            ["Elbow"] = ("elb", "ELB"),
            ["End Plate"] = ("ep", "EP"),
            ["Feature"] = ("fe", "FE"),
            ["Fin Plate"] = ("fp", "FP"),
            ["Flat"] = ("fb", "FB"),
            ["Flat Bracing"] = ("brs", "BRS"),
            ["Floor Beam Cleat"] = ("clt", "CLT"),
            ["Floor Beam Plate"] = ("s pl", "S PL"),
            ["Folded Cleat"] = ("clt", "CLT"),
            ["Folded Plate"] = ("fpl", "FPL"),
            ["Folded Profile"] = ("fpl", "FPL"),
            ["Frame"] = ("fra", "FRA"),
            ["Grabrail"] = ("grl", "GRL"),
            ["Grabrail Connector"] = ("gr c", "GR C"),
            ["Grate Tread"] = ("g tr", "G TR"),
            ["Grating"] = ("grt", "GRT"),
            ["Gusset Plate"] = ("gu", "GU"),
            ["Hand Rail"] = ("hrl", "HRL"),
            ["Hilti Anchor"] = ("hlt", "HLT"),
            ["Joist connection plate"] = ("jcp", "JCP"),
            ["Joist Diagonal Bar"] = ("jdb", "JDB"),
            ["Joist Plate 1"] = ("jpl 1", "JPL 1"),
            ["Joist Plate 2"] = ("jpl 2", "JPL 2"),
            ["Joist seat"] = ("js", "JS"),
            ["Joist Vertical Bar"] = ("jvb", "JVB"),
            ["Kick Plate"] = ("kp", "KP"),
            ["Ladder Support"] = ("lds", "LDS"),
            ["Ladderbrace"] = ("ld br", "LD BR"),
            ["Ladderconnection"] = ("ld c", "LD C"),
            ["Ladderprofile"] = ("lp", "LP"),
            ["Ladderrung"] = ("lr", "LR"),
            ["Landing Plate"] = ("kps", "KPS"),
            ["Landingrail"] = ("lgr", "LGR"),
            ["Landingrail Last"] = ("lgrl", "LGRl"),
            ["Member of Bracing, Type 1"] = ("mb1", "MB1"),
            ["Member of Bracing, Type 2"] = ("mb2", "MB2"),
            ["Mounting plate"] = ("mop", "MOP"),
            ["None"] = ("NONE", "NONE"),
            ["Nut"] = ("nu", "NU"),
            ["Plate"] = ("ep", "EP"),
            ["Purlin Cleat"] = ("clt", "CLT"),
            ["Purlin Plate"] = ("sp", "SP"),
            ["Rafter"] = ("ra", "RA"),
            ["Rail"] = ("hr", "HR"),
            ["Railing Baluster Landing"] = ("hpm", "HPM"),
            ["Railing Baluster Stair"] = ("hps", "HPS"),
            ["Railing Baseplate Landing"] = ("bpg", "BPG"),
            ["Railing Baseplate Stair"] = ("bps", "BPS"),
            ["Railing End"] = ("hre", "HRE"),
            ["Railing End Stair"] = ("hre", "HRE"),
            ["Railing Handrail Landing"] = ("hrm", "HRM"),
            ["Railing Handrail Stair"] = ("hrs", "HRS"),
            ["Railing Kickprofile Landing"] = ("krm", "KRM"),
            ["Railing Kickprofile Stair"] = ("krs", "KRS"),
            ["Railing Kneerail"] = ("nr", "NR"),
            ["Railing Kneerail Landing"] = ("nrm", "NRM"),
            ["Railing Kneerail Stair"] = ("nrs", "NRS"),
            ["Railing Post"] = ("hp", "HP"),
            ["Railing Post Landing"] = ("hpm", "HPM"),
            ["Railing Post Stair"] = ("hps", "HPS"),
            ["Reinforcing Plate"] = ("rep", "REP"),
            ["Reinforcing Section"] = ("res", "RES"),
            ["Sandwich Plate"] = ("sa", "SA"),
            ["Shear Plate"] = ("f", "F"),
            ["Shim"] = ("sh", "SH"),
            ["Shim plate"] = ("sh", "SH"),
            ["Slab"] = ("SLAB", "SLAB"),
            ["Stay"] = ("lda", "LDA"),
            ["Stay Plate"] = ("ldp", "LDP"),
            ["Step"] = ("tr", "TR"),
            ["Stiffener"] = ("sti", "STI"),
            ["Stringer"] = ("sg", "SG"),
            ["Stringer Horizontal"] = ("sg", "SG"),
            ["Stringer Vertical"] = ("sg", "SG"),
            ["T plate"] = ("tp", "TP"),
            ["T profile"] = ("t", "T"),
            ["Tab Plate"] = ("tab", "TAB"),
            ["Tie Beam"] = ("tie", "TIE"),
            ["Timber"] = ("tk", "TK"),
            ["Timber Tread"] = ("timber t", "TIMBER T"),
            ["Top Landing"] = ("board", "BOARD"),
            ["Tread frame"] = ("trf", "TRF"),
            ["Tube Brace"] = ("cbr", "CBR"),
            ["Tube Bracing"] = ("cbr", "CBR"),
            ["Vertical Bracing"] = ("br", "BR"),
        };

    /// <summary>
    /// Alias key stored on objects, mapped to a ByRole role name. Each value listed here is a
    /// ByRole key, so an alias always resolves at the first exact lookup in Resolve.
    /// </summary>
    private static readonly Dictionary<string, string> AstorAliases =
        new(System.StringComparer.OrdinalIgnoreCase)
        {
            ["Cold_Rolled"] = "Cold Rolled",
            ["Cold_Rolled_Floorbeam"] = "Cold Rolled Floor Beam",
            ["Cold_Rolled_Tie"] = "Cold Rolled Tie",
            ["Tie"] = "Cold Rolled Tie",
            ["Tie_Rod"] = "Cold Rolled Tie",
            ["Purlin"] = "Cold Rolled Purlin",
            ["Baseplate"] = "Base Plate",
            ["Endplate"] = "End Plate",
            ["Horizontal_Beam"] = "Beam",
            ["Column"] = "Column",
            ["Plate"] = "Plate",
            ["Gusset"] = "Gusset Plate",
            ["Cleat"] = "Angle Cleat",
            ["Cold_Rolled_Floorbeam_Cleat"] = "Cold Rolled Floor Beam Cleat",
            ["Fin_Plate"] = "Fin Plate",
            ["Angle"] = "Angle",
            ["Stringer"] = "Stringer",
            ["Hand_Rail"] = "Hand Rail",
            ["HR_HandRail"] = "Railing Handrail Landing",
            ["HR_MidRail"] = "Railing Kneerail Landing",
            ["HR_Post"] = "Railing Post",
            ["HR_Fitting"] = "Grabrail Connector",
            ["LandingPlate"] = "Landing Plate",
            ["Tab_Plate"] = "Tab Plate",
            ["StepFrame"] = "Tread frame",
            ["Timber"] = "Timber",
            ["Brace"] = "Diagonal brace",
            ["Vertical_Bracing"] = "Vertical Bracing",
        };

    /// <summary>
    /// Lower-cases the single prefix and upper-cases the assembly prefix, so ("C/S", "C/S") becomes
    /// ("c/s", "C/S") and ("lgrl", "LGRl") becomes ("lgrl", "LGRL"). A blank single falls back to
    /// "p", and a blank assembly is copied from the single in upper case.
    /// </summary>
    private static (string Single, string Assembly) Normalize(string? single, string? assembly)
    {
        var s = string.IsNullOrWhiteSpace(single) ? "p" : single.Trim().ToLowerInvariant();
        var a = string.IsNullOrWhiteSpace(assembly) ? s.ToUpperInvariant() : assembly.Trim().ToUpperInvariant();
        return (s, a);
    }
}
