/*
 * Queries the License Cloud for the newest data pack and downloads it when the local copy differs.
 * CheckLatest reads the announced version and compares it with LocalVersion. Refresh calls
 * CheckLatest, fetches the file, checks its SHA-256 and only then swaps it in and records the
 * version. Both return an ok flag with a message instead of throwing, and every request builds its
 * own HttpClient with a clamped timeout.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RalbeMex;

/// <summary>Latest data pack as announced by GET {api_base}/v1/datapack/latest.</summary>
internal sealed class DataPackInfo
{
    [JsonPropertyName("version")] public string Version { get; set; } = "";
    [JsonPropertyName("sha256")] public string Sha256 { get; set; } = "";
    [JsonPropertyName("size")] public long Size { get; set; }
    [JsonPropertyName("file")] public string File { get; set; } = "";
}

/// <summary>
/// Fetches the sealed data pack from the License Cloud (api_base in cloud.json) and stores it as
/// served, with its version beside it. The pack is never opened or decoded here.
/// </summary>
internal static class DataPackClient
{
    public static string? LocalVersion()
    {
        // A version file without the pack, or one holding only whitespace, counts as no local
        // pack.
        if (!File.Exists(DataPackPaths.VersionPath) || !File.Exists(DataPackPaths.SqlitePath))
            return null;
        var v = File.ReadAllText(DataPackPaths.VersionPath).Trim();
        return v.Length == 0 ? null : v;
    }

    public static (bool Ok, string Message, DataPackInfo? Latest) CheckLatest(CloudConfig? cloud)
    {
        cloud ??= LicenseGuard.LoadCloudConfig();
        // A trailing slash on api_base is trimmed, so that appending /v1/... never produces a
        // double slash.
        var baseUrl = (cloud.ApiBase ?? "").TrimEnd('/');
        if (!cloud.Enabled || string.IsNullOrWhiteSpace(baseUrl))
            return (false, "License Cloud is disabled or api_base is empty in " + LicensePaths.CloudConfigPath, null);
        try
        {
            using var http = NewClient(cloud);
            // These calls block on async methods, so the caller waits for up to the configured
            // timeout.
            using var resp = http.GetAsync(baseUrl + "/v1/datapack/latest").GetAwaiter().GetResult();
            var raw = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            if (!resp.IsSuccessStatusCode)
                return (false, $"Data pack query failed: HTTP {(int)resp.StatusCode} {raw}".Trim(), null);
            var latest = JsonSerializer.Deserialize<DataPackInfo>(raw);
            if (latest is null || string.IsNullOrWhiteSpace(latest.Version))
                return (false, "Data pack query returned no version.", null);
            var local = LocalVersion();
            // Versions are compared ignoring case, and a missing local pack is shown as none.
            var msg = string.Equals(local, latest.Version, StringComparison.OrdinalIgnoreCase)
                ? $"Data pack is up to date ({latest.Version})."
                : $"Data pack {latest.Version} is available (local: {local ?? "none"}).";
            return (true, msg, latest);
        }
        catch (Exception ex)
        {
            return (false, "Cloud unreachable: " + ex.Message, null);
        }
    }

    public static (bool Ok, string Message) Refresh(CloudConfig? cloud, bool force)
    {
        cloud ??= LicenseGuard.LoadCloudConfig();
        var (ok, msg, latest) = CheckLatest(cloud);
        if (!ok || latest is null)
            return (false, msg);
        // Unless force is set, an equal version returns the up-to-date message without downloading
        // anything.
        if (!force && string.Equals(LocalVersion(), latest.Version, StringComparison.OrdinalIgnoreCase))
            return (true, msg);
        try
        {
            using var http = NewClient(cloud);
            var url = cloud.ApiBase.TrimEnd('/') + "/v1/datapack/files/" + Uri.EscapeDataString(latest.File);
            var bytes = http.GetByteArrayAsync(url).GetAwaiter().GetResult();
            var sha = Convert.ToHexString(SHA256.HashData(bytes));
            // ToHexString produces upper-case hex, so the comparison ignores case and also accepts
            // a lower-case announced hash.
            if (!string.Equals(sha, latest.Sha256, StringComparison.OrdinalIgnoreCase))
                return (false, $"Data pack {latest.Version} download failed its checksum; nothing was replaced.");

            // The bytes go to a side file first and are then moved over the pack, so a failed
            // write leaves the old pack in place. The version is written last, only after the pack
            // has been replaced.
            var tmp = DataPackPaths.SqlitePath + ".download";
            File.WriteAllBytes(tmp, bytes);
            File.Move(tmp, DataPackPaths.SqlitePath, overwrite: true);
            File.WriteAllText(DataPackPaths.VersionPath, latest.Version);
            return (true, $"Data pack {latest.Version} installed ({bytes.Length} bytes): {DataPackPaths.SqlitePath}");
        }
        catch (Exception ex)
        {
            return (false, "Data pack download failed: " + ex.Message);
        }
    }

    private static HttpClient NewClient(CloudConfig cloud) =>
        new() { Timeout = TimeSpan.FromMilliseconds(Math.Clamp(cloud.TimeoutMs, 500, 15000)) };
}
