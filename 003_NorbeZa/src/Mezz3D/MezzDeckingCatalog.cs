/*
 * Fixed millimetre dimensions of one chipboard decking board, plus a preferred stagger of half a
 * board length and a 100 mm footprint growth value.
 */
namespace NorbeZa.Mezz3D;

/// <summary>Chipboard decking product used for mezzanine floors.</summary>
public static class MezzDeckingCatalog
{
    public const string ProductKey = "DK-CHIP-P6";
    public const string ProductName = "Unilin Standard P6 2400x600x38mm";
    public const double LengthMm = 2400.0;
    public const double WidthMm = 600.0;
    public const double ThicknessMm = 38.0;
    public const double StaggerPreferMm = 1200.0;
    public const double FootprintGrowMm = 100.0;
}
