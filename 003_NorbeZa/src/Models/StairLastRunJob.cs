/*
 * Stores the last insert job, made of the stair inputs plus a world insert point, as JSON and
 * copies it by a JSON round trip. It also merges values typed into the editor dock back into the
 * inputs. ApplyLiveFromEditor parses the landing text with TryParseLandingAfter and then hands
 * everything to ApplyLive, which overwrites only the values that pass its guards.
 */
using System.Globalization;
using System.Text.Json;

namespace NorbeZa.Models;

/// <summary>
/// Last AutoCAD insert job: full resolved <see cref="Input"/> plus world insert point.
/// </summary>
public sealed class StairLastRunJob
{
    public StairInput Input { get; set; } = new();

    public double InsertX { get; set; }
    public double InsertY { get; set; }
    public double InsertZ { get; set; }

    /// <summary>
    /// Shared options. Names match case-insensitively on read, and null-valued properties such as
    /// an unset LandingAfterRiser are left out on write, so they read back as null.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = false,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// Makes a deep copy by serializing and then parsing. Properties marked JsonIgnore, including
    /// the legacy handrail pair, are not carried, while the per-side mounts are. If parsing fails,
    /// a fresh default job is returned instead of null.
    /// </summary>
    public StairLastRunJob Clone() => FromJson(ToJson()) ?? new StairLastRunJob();

    public string ToJson() => JsonSerializer.Serialize(this, JsonOpts);

    /// <summary>Update input from live dock fields (UI only — does not edit or insert AutoCAD geometry).</summary>
    public void ApplyLive(
        double? floorToFloorHeightMm,
        double? stairWidthMm,
        double? preferredGoingMm,
        double? maximumRiserMm,
        double? landingLengthMm,
        int? landingAfterRiser,
        bool landingAfterAuto,
        HandrailMountKind? handrailLeft,
        HandrailMountKind? handrailRight)
    {
        // A null or non-positive dimension keeps the current value, so a cleared field does not
        // zero the input.
        if (floorToFloorHeightMm is > 0)
            Input.FloorToFloorHeightMm = floorToFloorHeightMm.Value;
        if (stairWidthMm is > 0)
            Input.StairWidthMm = stairWidthMm.Value;
        if (preferredGoingMm is > 0)
            Input.PreferredGoingMm = preferredGoingMm.Value;
        if (maximumRiserMm is > 0)
            Input.MaximumRiserMm = maximumRiserMm.Value;
        if (landingLengthMm is > 0)
            Input.LandingLengthMm = landingLengthMm.Value;

        // Unlike the dimensions, landing-after is always written. Auto clears it to null;
        // otherwise the given value replaces it, and that value may itself be null.
        Input.LandingAfterRiser = landingAfterAuto ? null : landingAfterRiser;

        if (handrailLeft is { } left)
            Input.HandrailLeft = left;
        if (handrailRight is { } right)
            Input.HandrailRight = right;
    }

    /// <summary>Parse landing field: blank or 0 = auto (null), positive int = after-riser index.</summary>
    public static bool TryParseLandingAfter(string? text, out int? value, out bool auto, out string error)
    {
        value = null;
        auto = true;
        error = string.Empty;
        if (string.IsNullOrWhiteSpace(text))
            return true;

        var trimmed = text.Trim();
        // Tries invariant culture first, then the current culture. For example, "3" gives value 3
        // with auto false, "0" gives null with auto true, and "-2" fails with the negative
        // message.
        if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n)
            && !int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out n))
        {
            error = "Landing after riser must be a whole number (or blank for auto).";
            auto = false;
            return false;
        }

        if (n < 0)
        {
            error = "Landing after riser cannot be negative.";
            auto = false;
            return false;
        }

        auto = n == 0;
        value = auto ? null : n;
        return true;
    }

    /// <summary>Apply dock strings; an invalid landing field keeps the current landing-after and returns a warning.</summary>
    public string ApplyLiveFromEditor(
        double? floorToFloorHeightMm,
        double? stairWidthMm,
        double? preferredGoingMm,
        double? maximumRiserMm,
        double? landingLengthMm,
        string? landingAfterText,
        HandrailMountKind? handrailLeft,
        HandrailMountKind? handrailRight)
    {
        // Starts from the current landing-after, treating null or non-positive as auto. A failed
        // parse therefore keeps a positive value but turns a stored zero or negative into null.
        var la = Input.LandingAfterRiser;
        var lAuto = Input.LandingAfterRiser is null or <= 0;
        var warn = string.Empty;

        if (TryParseLandingAfter(landingAfterText, out var parsedVal, out var parsedAuto, out var err))
        {
            la = parsedVal;
            lAuto = parsedAuto;
        }
        else
        {
            // The error only becomes the returned warning; the other fields are still applied.
            warn = err;
        }

        ApplyLive(floorToFloorHeightMm, stairWidthMm, preferredGoingMm, maximumRiserMm, landingLengthMm,
            la, lAuto, handrailLeft, handrailRight);
        return warn;
    }

    public static StairLastRunJob? FromJson(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return null;
        try
        {
            return JsonSerializer.Deserialize<StairLastRunJob>(json, JsonOpts);
        }
        catch
        {
            // Any deserialization exception yields null, the same as blank input.
            return null;
        }
    }
}
