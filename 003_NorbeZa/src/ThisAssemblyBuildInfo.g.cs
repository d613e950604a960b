namespace NorbeZa;

/// <summary>
/// Build stamp values used by <see cref="BuildInfo"/>.
/// </summary>
internal static class ThisAssemblyBuildDate
{
    public static readonly string Value = "2026-11-01T14:27:52Z";
}

internal static class ThisAssemblyGitCommit
{
    public static readonly string Value = "unknown";
}
