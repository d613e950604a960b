namespace NorbeZa.AdvanceSteel;

/// <summary>
/// default(AsNumberingMode) is UniqueLocation, because it is the zero member.
/// </summary>
public enum AsNumberingMode
{
    UniqueLocation,
    EqualFabricationPart,
    ParentAssemblyChild,
    Ignored
}

public enum NumberingCategory
{
    Columns,
    PrimaryBeams,
    Secondaries,
    BasePlates,
    EndPlates,
    Cleats,
    TopCapsDecking,
    Bracing,
    Ties,
    OtherSteel,
    PlatesMisc,
    TimberDeck,
    Fixings
}

public enum NumberingHealthSeverity
{
    Pass,
    Warning,
    Error
}
