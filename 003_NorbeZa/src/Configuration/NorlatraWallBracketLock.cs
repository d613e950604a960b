/*
 * Holds wall bracket plate sizes, which all default to 0, a Kind label, and screw and hole
 * settings. Values omitted from JSON keep these initializers.
 */
using System.Text.Json.Serialization;

namespace NorbeZa.Configuration
{

    /// <summary>
    /// Wall-fixing bracket lock — plate geometry and screw settings.
    /// </summary>
    public sealed class NorlatraWallBracketLock
    {
        /// <summary>Drawn circle diameter. Width = Height on the polygon.</summary>
        public double DiskDiameterMm { get; set; } = 0;
        public double PlateThicknessMm { get; set; } = 0;
        public double ArmWidthMm { get; set; } = 0;
        public double KnuckleMm { get; set; } = 0;

        public string Kind { get; set; } = "Drawn";

        public double ScrewDiameterMm { get; set; } = 5;

        public string ScrewStandard { get; set; } = "CSK Screw EN ISO 10642-Setless";
        public string ScrewGrade { get; set; } = "8.8";
        public string ScrewAssembly { get; set; } = "noNaW";
        public string ScrewCoating { get; set; } = "BZP";

        /// <summary>
        /// Inverted defaults to true and GripLengthIncreaseMm to 20 here, whereas the floor fixing
        /// lock defaults them to false and 0.
        /// </summary>
        public bool Inverted { get; set; } = true;
        public bool HolesRound { get; set; } = true;
        public double HoleToleranceMm { get; set; } = 2;
        public double GripLengthIncreaseMm { get; set; } = 20;
        public string Rule { get; set; } = "";
    }
    

}
