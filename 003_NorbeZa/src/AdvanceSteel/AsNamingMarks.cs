/*
 * Reads, resolves and writes Advance Steel part marks (single, assembly or main part, preliminary)
 * on an AtomicElement. Reads go through AsNumberingSnapshot. The Resolve methods keep an issued
 * mark that is already on the element; otherwise they build one from the role's prefix and the
 * native prefix and number properties, which are read by reflection, and return empty when the
 * result is still not issued. ApplyMarks opens the element by ObjectId and hands one Plan to
 * AsNumberingWriter, taking the numbering mode from the element's role. SplitMark,
 * CombinePrefixNumber and FirstIssued are the string helpers that split and join prefix and digit
 * parts.
 */
using System;
using System.Linq;
using System.Reflection;
using Autodesk.AdvanceSteel.ConstructionTypes;
using Autodesk.AdvanceSteel.CADAccess;
using Autodesk.AdvanceSteel.CADLink.Database;
using Autodesk.AdvanceSteel.Modelling;

namespace NorbeZa.AdvanceSteel;

public static class AsNamingMarks
{
    /// <summary>Main part (assembly) mark from native props — trust these, not NC/AS_Number_Part alone.</summary>
    public static string ReadAssemblyMark(AtomicElement atom)
        => AsNumberingSnapshot.ReadMainMark(atom);

    public static string ReadPreliminaryMark(AtomicElement atom) =>
        AsNumberingSnapshot.Read(atom).PreliminaryPartMark;

    public static string ReadSingleMark(AtomicElement atom) =>
        AsNumberingSnapshot.Read(atom).SinglePartMark;

    public static string ResolveAssemblyMark(
        AtomicElement atom,
        string role,
        bool isPlate,
        bool isVerticalBeam)
    {
        // An issued mark already on the element is returned as it is, so a part that is already
        // numbered keeps its mark.
        var existing = ReadAssemblyMark(atom);
        if (AsNumberingRules.HasIssuedMark(existing))
            return existing;

        // Only the assembly half of the role map is used. It becomes the last fallback inside
        // CombinePrefixNumber when MainPartPrefix is blank or a placeholder.
        var (_, assPref) = AsRolePrefixMap.Resolve(role, isPlate, isVerticalBeam);
        // A property that is missing on the element's runtime type reads as empty through
        // ReadProp. The digits therefore come from MainPartNumber, and from MainPartPositionNumber
        // when MainPartNumber gives none.
        var computed = CombinePrefixNumber(
            assPref,
            "",
            ReadProp(atom, "MainPartPrefix"),
            ReadProp(atom, "MainPartNumber"),
            ReadProp(atom, "MainPartPositionNumber"),
            "",
            "");
        // A combination that AsNumberingRules does not treat as issued is reported as empty rather
        // than as a partial mark.
        return AsNumberingRules.HasIssuedMark(computed) ? computed : "";
    }

    public static string ResolveSingleMark(
        AtomicElement atom,
        string role,
        bool isPlate,
        bool isVerticalBeam)
    {
        var existing = ReadSingleMark(atom);
        if (AsNumberingRules.HasIssuedMark(existing))
            return existing;

        // Same path as the assembly case, but using the single-part prefix and the SinglePart*
        // properties.
        var (singlePref, _) = AsRolePrefixMap.Resolve(role, isPlate, isVerticalBeam);
        var computed = CombinePrefixNumber(
            singlePref,
            "",
            ReadProp(atom, "SinglePartPrefix"),
            ReadProp(atom, "SinglePartNumber"),
            ReadProp(atom, "SinglePartPositionNumber"),
            "",
            "");
        return AsNumberingRules.HasIssuedMark(computed) ? computed : "";
    }

    /// <summary>Assembly mark copied from the single mark, in upper case.</summary>
    public static string AssemblyFromSingle(string singleMark)
    {
        // Null and whitespace-only input both give empty; otherwise " tw1 " becomes "TW1".
        singleMark = (singleMark ?? "").Trim();
        return singleMark.Length == 0 ? "" : singleMark.ToUpperInvariant();
    }

    /// <summary>Write single + assembly via one rule-driven plan.</summary>
    public static bool ApplyMarks(
        ObjectId id,
        string singleMark,
        string assemblyMark,
        string? preliminaryMark = null,
        bool writePreliminary = false)
    {
        // If the cast does not yield an AtomicElement, the call returns false and nothing is
        // written.
        var atom = DatabaseManager.Open(id) as AtomicElement;
        if (atom == null)
            return false;

        // The vertical-beam flag is passed as false here, while the Resolve methods take it from
        // their caller.
        var mode = AsNumberingPolicy.ForRole(atom.Role, atom is Plate, false);
        // Single and main marks are always requested. The preliminary mark is written only when
        // asked for and non-blank. IsOwnAssemblyRoot is judged from the prefix that SplitMark
        // takes from the assembly mark.
        return AsNumberingWriter.Apply(atom, new AsNumberingWriter.Plan
        {
            SingleMark = (singleMark ?? "").Trim(),
            MainPartMark = (assemblyMark ?? "").Trim(),
            PreliminaryMark = (preliminaryMark ?? "").Trim(),
            WriteSingle = true,
            WriteMain = true,
            WritePreliminary = writePreliminary && !string.IsNullOrWhiteSpace(preliminaryMark),
            Mode = mode,
            Handle = atom.Handle ?? "",
            IsOwnAssemblyRoot = OwnAssemblyRoot(assemblyMark),
        });
    }

    public static void SplitMark(string mark, out string prefix, out string number)
    {
        mark = (mark ?? string.Empty).Trim();
        var i = mark.Length;
        // Walks back over trailing digits so that i ends at the start of the numeric tail; for
        // "TW12", i ends at 2.
        while (i > 0 && char.IsDigit(mark[i - 1]))
            i--;

        // Missing parts get defaults: "12" yields prefix "p", "TW" yields number "1", and an empty
        // mark yields "p" and "1".
        prefix = i > 0 ? mark.Substring(0, i) : "p";
        number = i < mark.Length ? mark.Substring(i) : "1";
    }

    private static bool OwnAssemblyRoot(string assemblyMark)
    {
        SplitMark(assemblyMark ?? "", out var pref, out _);
        return AsNumberingRules.UsesOwnMainPartAssembly(pref);
    }

    /// <summary>Combine prefix:number props — import style TW1 when prefix + digits split across props.</summary>
    public static string CombinePrefixNumber(
        string fallbackPref,
        string existing,
        string prefA,
        string numA,
        string numB,
        string prefC,
        string numC)
    {
        // An issued existing mark skips all property combining.
        if (AsNumberingRules.HasIssuedMark(existing))
            return existing.Trim();

        // Prefix priority is prefA, then prefC, then the fallback. Blanks and placeholder marks
        // are skipped at each step.
        var pref = FirstIssued(prefA, prefC, fallbackPref);
        // Digit priority is existing when it is digits only (such as "7"), then numA, numB and
        // numC. For example, prefA "TW" with numA "" and numB "1" combines "TW" with "1".
        var digits = FirstIssued(IsDigitsOnly(existing) ? existing : "", numA, numB, numC);
        return AsNumberingRules.CombinePrefixAndNumber(pref, digits);
    }

    /// <summary>
    /// Looks up a public property by name through reflection and returns its ToString. A missing
    /// property, a null value or any exception all give empty.
    /// </summary>
    public static string ReadProp(object obj, string name)
    {
        try
        {
            var p = obj.GetType().GetProperty(name);
            if (p == null)
                return "";
            return p.GetValue(obj)?.ToString() ?? "";
        }
        catch
        {
            return "";
        }
    }

    private static bool TrySet(object target, string prop, object? value)
    {
        try
        {
            var p = target.GetType().GetProperty(prop);
            if (p == null || !p.CanWrite)
                return false;

            object? v = value;
            if (p.PropertyType == typeof(string))
                v = value?.ToString() ?? string.Empty;
            else if (p.PropertyType == typeof(int) && value is string s && int.TryParse(s, out int n))
                v = n;
            else if (p.PropertyType == typeof(int) && value is int)
                v = value;

            p.SetValue(target, v);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Returns the first value that is non-blank after trimming and is not a placeholder mark,
    /// trimmed. Returns empty when no value qualifies.
    /// </summary>
    private static string FirstIssued(params string?[] values)
    {
        foreach (var value in values)
        {
            var t = (value ?? "").Trim();
            if (t.Length == 0 || AsNumberingRules.IsPlaceholderMark(t))
                continue;
            return t;
        }

        return "";
    }

    private static bool IsDigitsOnly(string mark)
    {
        var t = (mark ?? "").Trim();
        // Blank input gives false, so an empty existing mark never counts as digits in
        // CombinePrefixNumber.
        if (t.Length == 0)
            return false;
        foreach (var c in t)
        {
            if (!char.IsDigit(c))
                return false;
        }

        return true;
    }

    private static bool IsBarePrefix(string mark)
    {
        var t = (mark ?? "").Trim();
        if (t.Length == 0)
            return true;
        foreach (var c in t)
        {
            if (char.IsDigit(c))
                return false;
        }

        return true;
    }
}
