namespace NorbeZa.Calculations;

/// <summary>
/// Standard 16 mm round bar: Astor <c>Round nach DIN</c> / <c>RD16</c>.
/// </summary>
public static class HandrailRoundBar16
{
    /// <summary>Astor type key for the round bar.</summary>
    public const string AstorTypeName = "Round nach DIN";

    public const string AstorSizeName = "RD16";

    /// <summary>
    /// Joins type and size into one combo key, e.g. "Round nach DIN" + separator + "RD16".
    /// </summary>
    public const string ProfileKeySeparator = "#@§@#";

    /// <summary>
    /// The combined type-and-size key comes before the bare size name for both Astor and EN 10060.
    /// "ROND 16" resolves to the Astor type and size.
    /// </summary>
    public static IReadOnlyList<(string ComboKey, string TypeName, string SizeName)> BindCandidates() =>
    [
        ($"{AstorTypeName}{ProfileKeySeparator}{AstorSizeName}", AstorTypeName, AstorSizeName),
        (AstorSizeName, AstorTypeName, AstorSizeName),
        ($"RoundBar EN 10060{ProfileKeySeparator}RB 16", "RoundBar EN 10060", "RB 16"),
        ("RB 16", "RoundBar EN 10060", "RB 16"),
        ("ROND 16", AstorTypeName, AstorSizeName),
    ];

    /// <summary>
    /// Matches anywhere in the name, ignoring case. Null, empty or blank names give false.
    /// </summary>
    public static bool NameLooksLikeRd16(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return false;
        if (name.IndexOf(AstorSizeName, StringComparison.OrdinalIgnoreCase) >= 0) return true;
        if (name.IndexOf("ROND 16", StringComparison.OrdinalIgnoreCase) >= 0) return true;
        if (name.IndexOf("RB 16", StringComparison.OrdinalIgnoreCase) >= 0) return true;
        if (name.IndexOf("RB16", StringComparison.OrdinalIgnoreCase) >= 0) return true;
        return false;
    }

    /// <summary>True when the type name is the display name <c>Round EN 10060</c> rather than the Astor type.</summary>
    public static bool IsDisplayNameNotAstorType(string typeName) =>
        !string.IsNullOrWhiteSpace(typeName)
        && typeName.Equals("Round EN 10060", StringComparison.OrdinalIgnoreCase);
}
