/*
 * Holds the License Cloud connection settings read from JSON. When a key is absent they default to
 * enabled, an empty base address and a 5000 ms timeout.
 */
using System.Text.Json.Serialization;

namespace DaldeVex.License;

/// <summary>License Cloud settings read from <see cref="LicensePaths.CloudConfigPath"/>.</summary>
public sealed class CloudConfig
{
    [JsonPropertyName("api_base")] public string ApiBase { get; set; } = "";
    [JsonPropertyName("enabled")] public bool Enabled { get; set; } = true;
    [JsonPropertyName("timeout_ms")] public int TimeoutMs { get; set; } = 5000;
}
