using System;
using Autodesk.AdvanceSteel.CADAccess;
using Autodesk.AdvanceSteel.Modelling;

namespace NorbeZa.AdvanceSteel;

/// <summary>
/// Shared within-run key for identical stock (flats, structurals, plates) so only the first
/// of each profile keeps a live Balloon / part label.
///
/// <para>Plates use material + coating + <see cref="EqualPartMarking.PlateSizeKey"/> only
/// (role intentionally omitted so Stringer central-plate, Base top, Riser end-plate, etc.
/// that share one thickness merge into one cut mark).</para>
/// </summary>
public static class AsEqualPartKey
{
    /// <summary>
    /// The key always starts with the normalised section. The role argument is not appended in any
    /// branch. Beams add profile type and name, material, description, coating and length. Other
    /// non-plate parts round length and width to whole millimetres and thickness to two decimals,
    /// e.g. 1200.4, 80.6 and 9.996 give "1200|81|10". Math.Round uses banker's rounding, so 80.5
    /// gives 80.
    /// </summary>
    public static string Build(FilerObject fo, string section, string role,
        string? material, string? coating,
        double lengthMm, double widthMm, double thickMm)
    {
        var b = new System.Text.StringBuilder();
        b.Append(Norm(section));
        b.Append('|');

        if (fo is Beam beamFo)
        {
            b.Append(Norm(SafeProp(() => beamFo.ProfSectionType)));
            b.Append('|');
            b.Append(Norm(SafeProp(() => beamFo.ProfSectionName)));
            b.Append('|');
            b.Append(Norm(material));
            b.Append('|');
            b.Append(Norm(SafeProp(() => beamFo.MaterialDescription)));
            b.Append('|');
            b.Append(Norm(coating));
            // Same profile + material can be multiple cuts (e.g., Newel two lengths).
            b.Append("|L").Append(Math.Round(lengthMm).ToString("0"));
        }
        else if (fo is Plate)
        {
            b.Append(Norm(material));
            b.Append('|');
            b.Append(Norm(coating));
            b.Append('|');
            b.Append(EqualPartMarking.PlateSizeKey(lengthMm, widthMm, thickMm));
        }
        else
        {
            b.Append(Norm(material));
            b.Append('|');
            b.Append(Norm(coating));
            b.Append('|');
            b.Append(Math.Round(lengthMm).ToString("0"));
            b.Append('|');
            b.Append(Math.Round(widthMm).ToString("0"));
            b.Append('|');
            b.Append(Math.Round(thickMm, 2).ToString("0.##"));
        }

        return b.ToString();
    }

    /// <summary>
    /// Blank becomes "-", so missing and whitespace-only values group together. Upper-casing stops
    /// case from splitting groups.
    /// </summary>
    private static string Norm(string? s) =>
        string.IsNullOrWhiteSpace(s) ? "-" : s.Trim().ToUpperInvariant();

    private static string SafeProp(Func<string?> get)
    {
        try { return get() ?? ""; } catch { return ""; }
    }
}
