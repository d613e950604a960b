/*
 * Builds the licence file paths under the user's local application data folder. Every path
 * property goes through LicenseDir, so each access creates the folder when it is missing and
 * callers never have to create it before writing.
 */
namespace DaldeVex.License;

/// <summary>Licence files under %LOCALAPPDATA%\DaldeVex\license\ (the folder is created on first use).</summary>
public static class LicensePaths
{
    public static string LicenseDir
    {
        get
        {
            // SpecialFolderOption.Create makes sure the base folder exists, and CreateDirectory
            // then adds DaldeVex\license or does nothing if it is already there.
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "DaldeVex", "license");
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    public static string EntitlementPath => Path.Combine(LicenseDir, "entitlement.json");
    public static string StatusPath => Path.Combine(LicenseDir, "status.json");
    public static string CloudConfigPath => Path.Combine(LicenseDir, "cloud.json");
    public static string MachineIdPath => Path.Combine(LicenseDir, "machine_id.txt");
    public static string UiMetaPath => Path.Combine(LicenseDir, "ui_meta.json");
}
