/*
 * String constants for hollow-section families and section names in the UK profile database.
 * Families act as section types and the short strings as section names, the same type-and-name
 * form that TopHandrailCreator passes to ChangeProfile.
 */
namespace NorbeZa.Support;

/// <summary>Hollow-section profile families and section names from the UK profile database.</summary>
public static class GbrHollowProfiles
{
    public const string SquareWarm10210 = "Sections_square_cold BS EN10210-2 1990";
    public const string SquareCold10219 = "Sections_square_cold BS EN10219-2 1997";
    public const string CelsiusShs = "UK Advance Celsius SHS";
    /// <summary>
    /// Same section-type string that TopHandrailCreator uses for its CHS top-rail candidates.
    /// </summary>
    public const string ChsWarm10210 = "CircularHollow BS EN10210-2 1990";
    public const string ChsCold10219 = "CircularHollow BS EN10219-2 1997";
    public const string Shs50x25 = "SHS50X2.5";
    public const string ShsCf50x25 = "SHScf50X2.5";
    public const string ShsC50x4 = "SHSc50x4";
    public const string Ch48x26 = "Ch48.3x2.6";
    public const string Cc48x2 = "Cc48.3x2";
    public const string Ch48x32 = "Ch48.3x3.2";
    public const string Ch33x3 = "Ch33.7x3";
}
