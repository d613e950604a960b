/*
 * Builds a one-line build identity from a fixed version number, fixed configuration and framework
 * labels, and a build date and commit read from separate stamp classes.
 */
namespace NorbeZa;

/// <summary>
/// Static build identity shown at plugin load.
/// </summary>
public static class BuildInfo
{
    public const string SemanticVersion = "0.22.50";

    public static string BuildDateUtc => ThisAssemblyBuildDate.Value;
    public static string Configuration => "Release";
    public static string TargetFramework => "net8.0-windows";
    public static string GitCommit => ThisAssemblyGitCommit.Value;

    public static string SummaryLine =>
        $"NorbeZa {SemanticVersion} | {Configuration} | {TargetFramework} | " +
        $"built {BuildDateUtc} UTC | git {GitCommit}";
}
