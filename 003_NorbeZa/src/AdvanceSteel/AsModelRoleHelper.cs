/*
 * Holds Advance Steel role key strings, sets the Role of beams, plates and other elements, and
 * maps Mezz member roles to those keys. Every TrySetRole overload does nothing for a null element
 * or a blank key, trims the key, and ignores any exception thrown by the setter, so callers get no
 * signal of failure. The AtomicElement overload picks the beam or plate overload from the runtime
 * type and otherwise sets Role directly. ForMezzMemberRole returns an empty string for an unknown
 * role, which the setters then skip as blank.
 */
using Autodesk.AdvanceSteel.ConstructionTypes;
using Autodesk.AdvanceSteel.Modelling;

namespace NorbeZa.AdvanceSteel
{
    /// <summary>
    /// Advance Steel <see cref="ConstructionElement.Role"/> is a <strong>localised string key</strong>
    /// into the ASRole.mnu resource (for example Horizontal_Beam, Baseplate, Cold_Rolled).
    /// </summary>
    public static class AsModelRoleHelper
    {
        // ASRole.mnu keys.
        public const string Beam = "Horizontal_Beam";
        public const string Column = "Column";
        public const string ColdRolled = "Cold_Rolled";
        public const string ColdRolledFloorBeam = "Cold_Rolled_Floorbeam";
        public const string ColdRolledFloorBeamCleat = "Cold_Rolled_Floorbeam_Cleat";
        public const string ColdRolledTie = "Cold_Rolled_Tie";
        public const string Purlin = "Purlin";
        public const string BasePlate = "Baseplate";
        public const string EndPlate = "Endplate";
        public const string Plate = "Plate";
        public const string Cleat = "Cleat";
        public const string FinPlate = "Fin_Plate";
        public const string Angle = "Angle";
        public const string Stringer = "Stringer";
        public const string HandrailTop = "HR_HandRail";
        public const string HandrailMid = "HR_MidRail";
        public const string HandrailPost = "HR_Post";
        public const string HandRail = "Hand_Rail";
        public const string HandrailPart = "HR_Fitting";
        public const string LandingPlate = "LandingPlate";
        public const string TabPlate = "Tab_Plate";
        public const string StepFrame = "StepFrame";
        public const string Bolt = "Bolt";
        public const string Timber = "Timber";

        public static void TrySetRole(StraightBeam? beam, string? roleKey)
        {
            if (beam == null || string.IsNullOrWhiteSpace(roleKey))
                return;
            // A key such as " Column " is stored as "Column".
            try { beam.Role = roleKey.Trim(); } catch { }
        }

        public static void TrySetRole(Autodesk.AdvanceSteel.Modelling.Plate? plate, string? roleKey)
        {
            if (plate == null || string.IsNullOrWhiteSpace(roleKey))
                return;
            try { plate.Role = roleKey.Trim(); } catch { }
        }

        public static void TrySetRole(ConstructionElement? element, string? roleKey)
        {
            if (element == null || string.IsNullOrWhiteSpace(roleKey))
                return;
            try { element.Role = roleKey.Trim(); } catch { }
        }

        public static void TrySetRole(AtomicElement? element, string? roleKey)
        {
            if (element == null || string.IsNullOrWhiteSpace(roleKey))
                return;

            // The runtime type chooses the typed overload, so an element passed as AtomicElement
            // is handled like a directly typed beam or plate.
            if (element is StraightBeam sb)
                TrySetRole(sb, roleKey);
            else if (element is Autodesk.AdvanceSteel.Modelling.Plate pl)
                TrySetRole(pl, roleKey);
            else
                try { element.Role = roleKey.Trim(); } catch { }
        }

        /// <summary>Map Tekla-style Mezz member roles to Advance Steel localised keys.</summary>
        public static string ForMezzMemberRole(string mezzRole)
        {
            // Matching is exact and case-sensitive: "Secondary" gives "Cold_Rolled_Floorbeam",
            // "Packer" gives "Plate", and "primary" gives an empty string.
            return mezzRole switch
            {
                "Column" => Column,
                "Primary" => Beam,
                "Secondary" => ColdRolledFloorBeam,
                "Cleat" => ColdRolledFloorBeamCleat,
                "Tie" => ColdRolledTie,
                "BasePlate" => BasePlate,
                "TopCap" => EndPlate,
                "Packer" => Plate,
                "Decking" => Timber,
                _ => string.Empty
            };
        }
    }
}
