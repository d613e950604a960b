namespace NorbeZa.Support;

/// <summary>Pure rules for DaldeVex AutoLISP block imports (unit-testable without Autodesk assemblies).</summary>
public static class AcadBlockImportRules
{
    /// <summary>
    /// Returns whether the import path must reload entities from the DaldeVex .dwg file.
    /// </summary>
    public static bool ShouldReloadFromDwg(bool blockExists, int entityCount, bool refreshIfExists) =>
        !blockExists || refreshIfExists || entityCount <= 0;

    /// <summary>
    /// When refreshing, erase the existing block definition before populating it again
    /// so stale entities from a previous pad size are never inserted.
    /// </summary>
    public static bool PreferEraseThenInsert(bool eraseDefinitionSucceeded) => eraseDefinitionSucceeded;
}
