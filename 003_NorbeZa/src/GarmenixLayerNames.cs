/*
 * Pairs each AutoCAD layer name for generated stair, mezzanine, FOH and glass steelwork with a
 * colour index, held in a short constant with the same name plus a Color suffix. The constants are
 * grouped by family, and apart from MezzGridText every name starts with its family word. Two pairs
 * of name constants hold identical strings, so each pair addresses one layer, and their colours
 * are kept equal. Of the code shown, only TopHandrailCreator reads these values, using Handrail
 * when it places top-rail beams.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;

namespace NorbeZa;

/// <summary>
/// Single source of truth for AutoCAD layer names and colour indexes used by
/// generated stair steelwork and exports. Keeping the strings in one place
/// prevents typos that would leave objects on layer 0.
/// </summary>
public static class GarmenixLayerNames
{
    // Stair structure
    public const string Stringers = "Stair Stringers";
    /// <summary>
    /// Stringers, handrail and handrail posts share colour 5 but sit on separate layers, so each
    /// family can still be hidden or frozen on its own.
    /// </summary>
    public const short StringersColor = 5;
    /// <summary>
    /// TopHandrailCreator tries to assign this layer to each top-rail beam it creates, before and
    /// after WriteToDb, and passes it to AsElementProps, so changing the string moves those beams
    /// to another layer.
    /// </summary>
    public const string Handrail = "Stair Handrail";
    public const short HandrailColor = 5;
    public const string StairHandrailPosts = "Stair Handrail posts";
    public const short StairHandrailPostsColor = 5;
    public const string Treads = "Stair Treads";
    public const short TreadsColor = 4;
    public const string Landings = "Stair Landings";
    public const short LandingsColor = 4;
    public const string Rsa = "Stair RSA";
    public const short RsaColor = 1;

    /// <summary>Stair intermediate landing member/frame.</summary>
    public const string StairLandingFrame = "Stair Landing frame";
    /// <summary>
    /// The landing frame takes colour 1, unlike the Landings layer at 4, so frame members show in a
    /// different colour from landing parts.
    /// </summary>
    public const short StairLandingFrameColor = 1;

    /// <summary>Stair columns / brace posts.</summary>
    public const string StairColumns = "Stair Columns";
    public const short StairColumnsColor = 5;

    /// <summary>Stair bracing members.</summary>
    public const string StairBracing = "Stair Bracing";
    public const short StairBracingColor = 5;

    /// <summary>Stair column plates.</summary>
    public const string StairColumnPlates = "Stair Column plates";
    public const short StairColumnPlatesColor = 1;

    /// <summary>Stair fixing tabs / gussets.</summary>
    public const string StairFixingTabs = "Stair Fixing tabs";
    public const short StairFixingTabsColor = 1;

    /// <summary>Stair generic base plates.</summary>
    public const string StairBasePlates = "Stair Base plates";
    /// <summary>
    /// Holds the same string and colour as BasePlates in the annotation group, and both constants
    /// resolve to one layer, so a change to either value should be made to both.
    /// </summary>
    public const short StairBasePlatesColor = 7;

    /// <summary>Stair handrail base plate.</summary>
    public const string StairHandrailBasePlates = "Stair Handrail base plates";
    public const short StairHandrailBasePlatesColor = 1;

    /// <summary>Stair handrail brackets.</summary>
    public const string StairHandrailBrackets = "Stair Handrail brackets";
    public const short StairHandrailBracketsColor = 5;

    /// <summary>Stair knee rail.</summary>
    public const string StairKneeRail = "Stair Knee rail";
    public const short StairKneeRailColor = 5;

    /// <summary>Stair bolt positions.</summary>
    public const string StairBolts = "Stair Bolts";
    /// <summary>
    /// Stair bolts use colour 8, the same index as MezzBolts, the construction and solids layers,
    /// and most FOH layers.
    /// </summary>
    public const short StairBoltsColor = 8;

    // Schematic / drawing annotation
    public const string BasePlates = "Stair Base plates";
    public const short BasePlatesColor = 7;
    public const string Construction = "Stair Construction";
    public const short ConstructionColor = 8;
    public const string Solids = "Stair Solids";
    public const short SolidsColor = 8;
    public const string Nosings = "Stair Nosings";
    public const short NosingsColor = 2;
    public const string RsaAudit = "Stair RSA Audit";
    public const short RsaAuditColor = 4;
    public const string HandrailAudit = "Stair Handrail Audit";
    public const short HandrailAuditColor = 4;

    // Mezz family
    public const string MezzColumns = "Mezz Columns";
    public const short MezzColumnsColor = 5;
    public const string MezzBasePlates = "Mezz Base plates";
    public const short MezzBasePlatesColor = 7;
    public const string MezzColumnPlates = "Mezz Column plates";
    public const short MezzColumnPlatesColor = 1;
    public const string MezzBolts = "Mezz Bolts";
    public const short MezzBoltsColor = 8;
    public const string MezzBeams = "Mezz Beams";
    public const short MezzBeamsColor = 150;
    public const string MezzPurlins = "Mezz Purlins";
    public const short MezzPurlinsColor = 4;
    public const string MezzCleats = "Mezz Cleats";
    public const short MezzCleatsColor = 1;
    public const string MezzTies = "Mezz Ties";
    public const short MezzTiesColor = 6;
    public const string MezzDecking = "Mezz Decking";
    public const short MezzDeckingColor = 40;
    public const string MezzBoarding = "Mezz Decking"; // Boarding reuses the decking layer.
    /// <summary>
    /// Must stay equal to MezzDeckingColor, because both constants name one layer, which carries a
    /// single colour.
    /// </summary>
    public const short MezzBoardingColor = 40;
    public const string MezzHandrail = "Mezz Handrail";
    /// <summary>
    /// The handrail, posts, top, mid and kick-plate layers all share colour 192, while the joints
    /// and pallet-gate layers use 6.
    /// </summary>
    public const short MezzHandrailColor = 192;
    public const string MezzHandrailPosts = "Mezz Handrail posts";
    public const short MezzHandrailPostsColor = 192;
    public const string MezzHandrailTop = "Mezz Handrail top";
    public const short MezzHandrailTopColor = 192;
    public const string MezzHandrailMid = "Mezz Handrail mid";
    public const short MezzHandrailMidColor = 192;
    public const string MezzKickPlate = "Mezz Kick plate";
    public const short MezzKickPlateColor = 192;
    public const string MezzHandrailJoints = "Mezz Handrail joints";
    public const short MezzHandrailJointsColor = 6;
    public const string MezzPalletGate = "Mezz Pallet gate";
    public const short MezzPalletGateColor = 6;
    /// <summary>
    /// Unlike the other Mezz layers, this name does not start with the family word, and it is used
    /// exactly as written.
    /// </summary>
    public const string MezzGridText = "AP-Mezz-Text";
    public const short MezzGridTextColor = 3;

    // FOH
    public const string FohHandrail = "FOH Handrail";
    public const short FohHandrailColor = 8;
    public const string FohPosts = "FOH Posts";
    public const short FohPostsColor = 8;
    public const string FohBasePlates = "FOH Base plates";
    public const short FohBasePlatesColor = 8;
    public const string FohClamps = "FOH Clamps";
    /// <summary>
    /// Clamps are the only FOH layer not on colour 8; they use 1.
    /// </summary>
    public const short FohClampsColor = 1;
    public const string FohSaddles = "FOH Saddles";
    public const short FohSaddlesColor = 8;
    public const string FohCovers = "FOH Covers";
    public const short FohCoversColor = 8;
    public const string FohElbows = "FOH Elbows";
    public const short FohElbowsColor = 8;
    public const string FohCaps = "FOH Caps";
    public const short FohCapsColor = 8;

    // Mezz security glass
    public const string MezzGlass = "Mezz Glass";
    public const short MezzGlassColor = 3;

    // Mezz stainless hardware, distinct from MezzBolts.
    public const string MezzStainless = "Mezz Stainless";
    public const short MezzStainlessColor = 8;
    /// <summary>
    /// FohBolts sits in this block with the stainless hardware rather than in the FOH group, and
    /// shares colour 8 with MezzStainless.
    /// </summary>
    public const string FohBolts = "FOH Bolts";
    public const short FohBoltsColor = 8;
}
