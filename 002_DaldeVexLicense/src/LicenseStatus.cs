namespace DaldeVex.License;

/// <summary>Result of a licence check, activation or heartbeat.</summary>
public sealed class LicenseStatus
{
    public bool Ok { get; set; }
    public string Message { get; set; } = "";
    public string Email { get; set; } = "";
    public string SeatId { get; set; } = "";
    public DateTimeOffset? CacheExpiresUtc { get; set; }
    public string Path { get; set; } = "";
    public bool FromCloud { get; set; }
}
