namespace NorbeZa.Support;

/// <summary>
/// Handrail (NORLATRA / FOH) model catalog: part SKUs, suppliers and FOH geometric defaults.
/// </summary>
public static class HandrailCatalog
{
    public const string SystemNorlatra = "NORLATRA";

    public const string SystemFoh = "FOH";

    public const string SupplierBrundle = "FH Brundle";

    /// <summary>
    /// This is the same text as FastenerCatalog.SupplierFastech.
    /// </summary>
    public const string SupplierFastec = "Fastec (Barrett)";

    public const string SupplierKwikTuff = "Kwik Tuff";

    // --- NORLATRA — FH Brundle catalogue SKUs ---

    /// <summary>NORLATRA mid newel (25-Sect Weld Post).</summary>
    public const string NorlatraMidPost = "25SPI";

    public const string NorlatraEndPost = "25SPE";

    /// <summary>Double-wall steel rail for NORLATRA (25diam Tube 01 DW).</summary>
    public const string NorlatraTube = "160234";

    public const string NorlatraKick = "25KP02";

    public const string NorlatraSleeve = "16149B";

    public const string NorlatraElbow = "16125B";

    public const string NorlatraKickStraight = "25KCB3";

    public const string NorlatraKickCornerInternal = "25KCB1";

    /// <summary>Mid-post cap (25-Sect 01 BW Cap) — NORLATRA only.</summary>
    public const string NorlatraPostCap = "3201502";

    // --- FOH 1100 mm model ---

    public const string FohMidPost = "34.1620.486.S";

    public const string FohEndPost = "34.1610.486.S";

    public const string FohCornerPost = "34.1630.486.S";

    public const string FohGlassClamp = "34.3210.480.S";

    public const string FohElbow = "34.0610.482.S";

    public const string FohWallFlange = "34.0740.480.S";

    public const string FohSideBracket = "34.1030.480.S";

    public const string FohEndCap = "34.0850.482.S";

    public const string FohBaseCover = "34.1101.480.S";

    public const string FohWeldSaddle = "34.0140.486.S";

    public const string FohTube = "34.1900.482.S";

    public const string FohGlass = "GLASS-10-TOUGH";

    public const string FohClampRubber = "40.3212.000.R";

    public const string FohSecurityPin = "40.4010.032.R";

    public const string FohGlue = "10.9010.000.A";

    // --- FOH 1100 glass post geometry (mm) ---

    /// <summary>FOH post height.</summary>
    public const double FohPostHeightMm = 980;

    public const double FohPostOdMm = 48.3;

    public const double FohPostWallMm = 2.6;

    public const double FohRailOdMm = 48.3;

    public const double FohRailWallMm = 2.0;

    /// <summary>Glass panel thickness between the two post clamps (10 mm toughened).</summary>
    public const double FohGlassThkMm = 10.0;

    /// <summary>Max centre spacing between FOH posts.</summary>
    public const double FohMaxCentresMm = 1100.0;

    /// <summary>Minimum rail top height above FFL.</summary>
    public const double FohRailTopMinMm = 1100.0;

    /// <summary>Tube centreline above FFL at a post.</summary>
    public const double FohRailCentreAboveFflMm = 1075.85;

    /// <summary>Gap below the glass panel.</summary>
    public const double FohGlassBottomGapMm = 50.0;

    /// <summary>Gap above the glass panel.</summary>
    public const double FohGlassTopGapMm = 80.0;

    /// <summary>Clearance between the glass edge and the post.</summary>
    public const double FohGlassPostEdgeClearanceMm = 25.0;

    /// <summary>Glass clamps on each post face.</summary>
    public const int FohClampsPerPostFace = 2;

    /// <summary>Inset of the glass clamps from the post centreline.</summary>
    public static double FohGlassInsetFromPostCentreMm => 49.15;

    /// <summary>
    /// Anything that is not "FOH", including null, empty or unknown text, is handled as NORLATRA by the
    /// SKU helpers below.
    /// </summary>
    public static bool IsFoh(string system) =>
        string.Equals((system ?? "").Trim(), SystemFoh, StringComparison.OrdinalIgnoreCase);

    public static string PostSku(string system, bool isEnd, bool cornerEnds = false)
    {
        if (!IsFoh(system))
            return isEnd ? NorlatraEndPost : NorlatraMidPost;

        if (!isEnd)
            return FohMidPost;

        // cornerEnds only affects FOH end posts. NORLATRA end posts always use 25SPE.
        return cornerEnds ? FohCornerPost : FohEndPost;
    }

    public static string TubeSku(string system) =>
        IsFoh(system) ? FohTube : NorlatraTube;

    public static string ElbowSku(string system) =>
        IsFoh(system) ? FohElbow : NorlatraElbow;

    public static string SupplierOf(string sku)
    {
        var s = (sku ?? "").Trim();
        // Blank and unrecognised SKUs both return an empty supplier.
        if (s.Length == 0)
            return "";

        // FOH numeric prefixes are tested before the Brundle prefixes. A later NORLATRA SKU starting
        // with "34.", "40." or "10." would be attributed to Fastec.
        if (s.StartsWith("34.", StringComparison.Ordinal)
            || s.StartsWith("40.", StringComparison.Ordinal)
            || s.StartsWith("10.", StringComparison.Ordinal)
            || s.Equals(FohTube, StringComparison.OrdinalIgnoreCase))
        {
            return SupplierFastec;
        }

        if (s.StartsWith("GLASS", StringComparison.OrdinalIgnoreCase))
            return SupplierKwikTuff;

        // Among the NORLATRA SKUs, NorlatraTube, NorlatraSleeve and NorlatraElbow start with "16", NorlatraPostCap starts
        // with "32", and the rest start with "25".
        if (s.StartsWith("25", StringComparison.OrdinalIgnoreCase)
            || s.StartsWith("16", StringComparison.OrdinalIgnoreCase)
            || s.StartsWith("32", StringComparison.OrdinalIgnoreCase))
        {
            return SupplierBrundle;
        }

        return "";
    }
}
