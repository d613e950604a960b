using System;
using System.Collections.Generic;

namespace NorbeZa.AdvanceSteel;

/// <summary>
/// AS admin-db material keys.
///
/// <para>Steel grades are plain names; non-steel families use
/// <c>&lt;family&gt;#@§@#&lt;Run_Name&gt;</c>.</para>
/// </summary>
public static class AsMaterialKeys
{
    /// <summary>AS admin-db Qp row <c>Key</c> separator (same as connectors).</summary>
    public const string KeySeparator = "#@§@#";

    /// <summary>Qp row Key / plain steel grades — S275 or S355.</summary>
    public const string S275 = "S275";

    /// <summary>Qp row Key / plain steel grades — S275 or S355.</summary>
    public const string S355 = "S355";

    /// <summary>Cold rolled flat / strip — Qp "grade"/Key (AS profile name), not Run_Name.</summary>
    public const string ColdRolledKey = "ColdRolled";

    /// <summary>Legacy Run_Name for cold rolled — Steel#@§@#Cold Rolled (older imports only).</summary>
    public const string ColdRolledRunName = "Cold Rolled";

    /// <summary>Coating family row name (hot-dip galvanise).</summary>
    public const string Galvanised = "Galvanised";

    /// <summary>Timber family row name (Chipboard).</summary>
    public const string Timber = "Timber";

    /// <summary>A2 / Stainless 304 row Key.</summary>
    public const string Stainless304 = "1.4301";

    /// <summary>Row Run_Name for A2 304 ("1.4301" is the Key, not the Run_Name).</summary>
    public const string Stainless304RunName = "304";

    /// <summary>Toughened glass guards / balustrade material.</summary>
    public const string Glass = "Glass";

    /// <summary>Acrylic guards material.</summary>
    public const string Plastic = "Plastic";

    /// <summary>Carriage cleat profile section — AS file section type.</summary>
    public const string FlatBarSectionType = "Flat nach DIN";

    /// <summary>Carriage cleat stock size name for dual-stringer riser strip.</summary>
    public const string FlatBarFl80x10 = "FL80X10";

    /// <summary>Full Qp Key for the FL80X10 profile row (AS admin-db).</summary>
    public const string FlatBarFl80x10ProfName =
        FlatBarSectionType + KeySeparator + FlatBarFl80x10;

    /// <summary>
    /// Qp row name for AS deck counterbore-screw sets — used as the a_assembly text role
    /// and as the <c>"SET"</c> card when switching screw patterns.
    /// </summary>
    public const string SetKey = "SET";

    /// <summary>Qp row Key — countersunk screw ISO 10642 assembly (non-setless).</summary>
    public const string CskScrewIso10642Key = "CSK Screw EN ISO 10642";

    /// <summary>Qp row Run_Name for ISO 10642 CSK M10 (observed in demo template).</summary>
    public const string CskScrewIso10642RunName = "Countersunk Screw ISO 10642";

    /// <summary>Qp row Key — countersunk screw ISO 10642 <b>setless</b> assembly.</summary>
    public const string CskScrewIso10642SetlessKey = "CSK Screw EN ISO 10642-Setless";

    /// <summary>Qp row Run_Name — Setless CSK assembly.</summary>
    public const string CskScrewIso10642SetlessRunName = "Countersunk Screw ISO 10642-Setless";

    /// <summary>Setless assembly key.</summary>
    public const string SetlessAssemblyKey = "noNaW";

    /// <summary>Setless assembly name.</summary>
    public const string SetlessAssemblyRunName = "Setless";

    /// <summary>AS coating row name for bright zinc plated bolt caps.</summary>
    public const string CoatingBzp = "BZP";

    /// <summary>
    /// Run_Name / family path strings to try when assigning a material.
    /// </summary>
    public static IEnumerable<string> MaterialCandidates(string? material)
    {
        // The first matching family wins, in this order: cold, timber, stainless, glass, plastic,
        // then plain steel. "Cold Rolled Stainless" therefore takes the cold branch. Any name
        // containing "304" is treated as stainless. Each family ends with the caller's own text,
        // so spellings not listed are still tried.
        string m = (material ?? string.Empty).Trim();
        if (m.Length == 0) yield break;

        // Cold rolled strip (AP320 thin-flat) — modern DB row name is "ColdRolled".
        if (m.Contains("Cold", StringComparison.OrdinalIgnoreCase)
            || m.Equals(ColdRolledKey, StringComparison.OrdinalIgnoreCase))
        {
            yield return ColdRolledKey;
            yield return "Steel#@§@#Cold Rolled";
            yield return "Steel#@§@#ColdRolled";
            yield return ColdRolledRunName;
            yield return m;
            yield break;
        }
        if (m.Contains(Timber, StringComparison.OrdinalIgnoreCase)
            || m.Contains("Chipboard",   StringComparison.OrdinalIgnoreCase)
            || m.Contains("Wood",        StringComparison.OrdinalIgnoreCase))
        {
            yield return Timber;
            yield return "Timber#@§@#Timber";
            yield return m;
            yield break;
        }
        if (m.Contains("4301", StringComparison.OrdinalIgnoreCase)
            || m.Contains(Stainless304RunName, StringComparison.OrdinalIgnoreCase)
            || m.Contains("Stainless", StringComparison.OrdinalIgnoreCase))
        {
            yield return Stainless304;                       // "1.4301"
            yield return Stainless304RunName;                // "304"
            yield return "Stainless Steel";
            yield return "Stainless";
            yield return "Steel#@§@#304";
            yield return m;
            yield break;
        }
        if (m.Equals(Glass, StringComparison.OrdinalIgnoreCase)
            || m.Contains(Glass, StringComparison.OrdinalIgnoreCase))
        {
            yield return Glass;
            yield return m;
            yield break;
        }
        if (m.Equals(Plastic, StringComparison.OrdinalIgnoreCase)
            || m.Contains(Plastic, StringComparison.OrdinalIgnoreCase)
            || m.Contains("Nylon",        StringComparison.OrdinalIgnoreCase)
            || m.Contains("Polyethylene", StringComparison.OrdinalIgnoreCase))
        {
            yield return Plastic;
            yield return "Nylon";
            yield return "Polyethylene";
            yield return m;
            yield break;
        }

        // For plain steel the order is name, Steel family path, then the JR grade only for an
        // exact S355 or S275. For example, "s355" yields "s355", "Steel#@§@#s355" and "S355JR".
        yield return m;
        yield return "Steel#@§@#" + m;
        if (m.Equals(S355, StringComparison.OrdinalIgnoreCase))
            yield return "S355JR";
        if (m.Equals(S275, StringComparison.OrdinalIgnoreCase))
            yield return "S275JR";
    }

    /// <summary>Coating names to try assigning.</summary>
    public static IEnumerable<string> CoatingCandidates(string? coating)
    {
        // A zinc name or BZP puts BZP first, then the full name, then the caller's text unless it
        // is one of those two. The galvanised check runs after either branch, so "Galvanised"
        // yields "Galvanised", "Galvanised", "Galvanized" and the Steel path. Duplicates are
        // possible.
        string c = (coating ?? string.Empty).Trim();
        if (c.Length == 0) yield break;
        if (c.Contains("Zinc", StringComparison.OrdinalIgnoreCase)
            || c.Equals(CoatingBzp, StringComparison.OrdinalIgnoreCase))
        {
            yield return CoatingBzp;
            yield return "Bright Zinc Plated";
            if (!c.Equals(CoatingBzp, StringComparison.OrdinalIgnoreCase)
                && !c.Equals("Bright Zinc Plated", StringComparison.OrdinalIgnoreCase))
                yield return c;
        }
        else
        {
            yield return c;
        }
        if (c.Contains("Galvan", StringComparison.OrdinalIgnoreCase))
        {
            yield return Galvanised;
            yield return "Galvanized";
            yield return "Steel#@§@#Galvanised";
        }
    }

    /// <summary>
    /// Typical CSK screw pattern key from settings / dropdown.
    /// Normalises legacy Run_Name strings so Change key still matches Pattern.StandardName.
    /// </summary>
    public static string ResolveCskScrewStandard(string? standard)
    {
        // Blank input, or any ISO 10642 CSK name without "Setless", maps to the canonical key.
        // Anything else is returned trimmed.
        string s = (standard ?? string.Empty).Trim();
        if (s.Length == 0) return CskScrewIso10642Key;
        if (s.Equals(CskScrewIso10642Key, StringComparison.OrdinalIgnoreCase)
            || s.Equals(CskScrewIso10642RunName, StringComparison.OrdinalIgnoreCase)
            || IsIso10642CskName(s))
            return CskScrewIso10642Key;
        return s;
    }

    /// <summary>AP320 stringer antirattle — always ISO 10642 CSK (maps legacy "Set" / empty).</summary>
    public static string ResolveAntiRattleStandard(string? standard)
    {
        string s = (standard ?? string.Empty).Trim();
        if (s.Length == 0) return CskScrewIso10642Key;
        // Unlike ResolveCskScrewStandard, "SET" also maps to the ISO 10642 key here.
        if (s.Equals(SetKey, StringComparison.OrdinalIgnoreCase)
            || s.Equals(CskScrewIso10642Key, StringComparison.OrdinalIgnoreCase)
            || s.Equals(CskScrewIso10642RunName, StringComparison.OrdinalIgnoreCase)
            || IsIso10642CskName(s))
            return CskScrewIso10642Key;
        return s;
    }

    /// <summary>Setless deck rail / chair-height — always ISO 10642-Setless CSK.</summary>
    public static string ResolveCskSetlessStandard(string? standard)
    {
        string s = (standard ?? string.Empty).Trim();
        // Here blank input and "SET" map to the setless key, not the plain one.
        if (s.Length == 0 || s.Equals(SetKey, StringComparison.OrdinalIgnoreCase)
            || s.Equals(CskScrewIso10642SetlessKey, StringComparison.OrdinalIgnoreCase)
            || s.Equals(CskScrewIso10642SetlessRunName, StringComparison.OrdinalIgnoreCase)
            || IsIso10642CskSetlessName(s))
            return CskScrewIso10642SetlessKey;
        return s;
    }

    public static string ResolveSetlessAssembly(string? assembly)
    {
        string s = (assembly ?? string.Empty).Trim();
        if (s.Length == 0
            || s.Equals(SetlessAssemblyKey, StringComparison.OrdinalIgnoreCase)
            || s.Equals(SetlessAssemblyRunName, StringComparison.OrdinalIgnoreCase))
            return SetlessAssemblyKey;
        return s;
    }

    /// <summary>
    /// The resolved value comes first, then the canonical setless key, so the two may repeat.
    /// </summary>
    public static IEnumerable<string?> CskSetlessStandardCandidates(string? standard)
    {
        yield return ResolveCskSetlessStandard(standard);
        yield return CskScrewIso10642SetlessKey;
    }

    /// <summary>
    /// The candidate must not be null. The substring test already covers both ISO 10642 keys.
    /// </summary>
    public static bool LooksLikeValvonixStandardKey(string candidate)
        => candidate.Contains("CSK Screw EN ISO", StringComparison.OrdinalIgnoreCase)
           || candidate.Equals(CskScrewIso10642Key, StringComparison.OrdinalIgnoreCase)
           || candidate.Equals(CskScrewIso10642SetlessKey, StringComparison.OrdinalIgnoreCase);

    public static IEnumerable<string?> SetlessAssemblyCandidates(string? assembly)
    {
        yield return ResolveSetlessAssembly(assembly);
        yield return SetlessAssemblyKey;
        yield return SetlessAssemblyRunName;   // legacy pattern id "Setless"
    }

    /// <summary>
    /// Any name containing "Setless" is rejected. Otherwise it needs "10642", or a countersunk word
    /// plus "Screw". For example, "Countersunk Screw M10" matches and "CSK Bolt" does not.
    /// </summary>
    private static bool IsIso10642CskName(string s)
        => !s.Contains(SetlessAssemblyRunName, StringComparison.OrdinalIgnoreCase)
           && (s.Contains("10642", StringComparison.OrdinalIgnoreCase)
               || ((s.Contains("CSK", StringComparison.OrdinalIgnoreCase)
                    || s.Contains("Countersunk", StringComparison.OrdinalIgnoreCase)
                    || s.Contains("Countersink", StringComparison.OrdinalIgnoreCase))
                   && s.Contains("Screw", StringComparison.OrdinalIgnoreCase)));

    /// <summary>
    /// This needs "Setless" plus "10642" or a countersunk word. "Screw" is not required.
    /// </summary>
    private static bool IsIso10642CskSetlessName(string s)
        => s.Contains(SetlessAssemblyRunName, StringComparison.OrdinalIgnoreCase)
           && (s.Contains("10642", StringComparison.OrdinalIgnoreCase)
               || s.Contains("CSK", StringComparison.OrdinalIgnoreCase)
               || s.Contains("Countersunk", StringComparison.OrdinalIgnoreCase)
               || s.Contains("Countersink", StringComparison.OrdinalIgnoreCase));

    /// <summary>AP bolt coating — always Bright Zinc Plated (AS coating card "BZP").</summary>
    public static string ResolveBzpCoating(string? coating)
    {
        // Blank input or any name containing "Zinc" becomes BZP. Other coatings pass through
        // trimmed.
        string c = (coating ?? string.Empty).Trim();
        if (c.Length == 0) return CoatingBzp;
        if (c.Equals(CoatingBzp, StringComparison.OrdinalIgnoreCase)
            || c.Contains("Zinc", StringComparison.OrdinalIgnoreCase))
            return CoatingBzp;
        return c;
    }

    /// <summary>
    /// Any case-insensitive "Cold" counts. Null or blank is never cold.
    /// </summary>
    public static bool WantCold(string? want) =>
        !string.IsNullOrWhiteSpace(want)
        && (want!.Contains("Cold", StringComparison.OrdinalIgnoreCase)
            || want.Equals(ColdRolledKey, StringComparison.OrdinalIgnoreCase));
}
