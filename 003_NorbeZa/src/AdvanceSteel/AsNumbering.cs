namespace NorbeZa.AdvanceSteel;

/// <summary>
/// default(AsNumberingMode) is UniqueLocation, because it is the zero member.
/// </summary>
public enum AsNumberingMode
{
    UniqueLocation,
    EqualFabricationPart,
    ParentAssemblyChild,
    Ignored,
    /// <summary>The whole assembly carries one mark, the assembly (main-part) mark.</summary>
    WholeAssemblyOneMark,
    AssemblyMark = WholeAssemblyOneMark
}

public enum NumberingHealthSeverity
{
    Pass,
    Warning,
    Error
}
