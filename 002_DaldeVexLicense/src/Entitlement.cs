/*
 * Carries a seat entitlement mapped from JSON by System.Text.Json, with the snake_case key names
 * fixed by the attributes. Every text field starts as an empty string, so a file that leaves a key
 * out still gives a usable object. Schema starts at 1 and GraceDays at 0 when they are absent. The
 * UTC times stay as strings and are not parsed here.
 */
using System.Text.Json.Serialization;

namespace DaldeVex.License;

/// <summary>Signed named-seat entitlement stored in <see cref="LicensePaths.EntitlementPath"/>.</summary>
public sealed class Entitlement
{
    [JsonPropertyName("schema")] public int Schema { get; set; } = 1;
    [JsonPropertyName("email")] public string Email { get; set; } = "";
    [JsonPropertyName("seat_id")] public string SeatId { get; set; } = "";
    [JsonPropertyName("org_id")] public string OrgId { get; set; } = "";
    [JsonPropertyName("product")] public string Product { get; set; } = "";
    [JsonPropertyName("status")] public string Status { get; set; } = "";
    [JsonPropertyName("issued_utc")] public string IssuedUtc { get; set; } = "";
    [JsonPropertyName("last_check_utc")] public string LastCheckUtc { get; set; } = "";
    [JsonPropertyName("subscription_until_utc")] public string SubscriptionUntilUtc { get; set; } = "";
    [JsonPropertyName("grace_days")] public int GraceDays { get; set; }
    [JsonPropertyName("activation_code")] public string ActivationCode { get; set; } = "";
    [JsonPropertyName("signature")] public string Signature { get; set; } = "";
}
