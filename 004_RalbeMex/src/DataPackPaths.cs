namespace RalbeMex;

/// <summary>Sealed data pack under %LOCALAPPDATA%\DaldeVex\data\ (the folder is created on first use).</summary>
internal static class DataPackPaths
{
    public static string DataDir
    {
        get
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "DaldeVex", "data");
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    public static string SqlitePath => Path.Combine(DataDir, "datapack.sqlite");
    public static string VersionPath => Path.Combine(DataDir, "datapack.version");
}
