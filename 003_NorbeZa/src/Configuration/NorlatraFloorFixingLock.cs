/*
 * Holds countersunk-screw floor fixing settings: size, standard, grade, coating, hole and fitting
 * location. Values omitted from JSON keep these initializers.
 */
using System.Text.Json.Serialization;

namespace NorbeZa.Configuration
{

    /// <summary>
    /// Floor fixing lock — CSK screw, hole and assembly settings.
    /// </summary>
    public sealed class NorlatraFloorFixingLock
    {
        public bool Inverted { get; set; } = false;
        public double GripLengthIncreaseMm { get; set; } = 0;
        public double DiameterMm { get; set; } = 12;
        public string Standard { get; set; } = "CSK Screw EN ISO 10642-Setless";
        public string Grade { get; set; } = "8.8";
        public string Assembly { get; set; } = "noNaW";
        public string Coating { get; set; } = "BZP";
        public bool HolesRound { get; set; } = true;
        public double HoleToleranceMm { get; set; } = 2;
        /// <summary>
        /// The default 14 equals DiameterMm 12 plus HoleToleranceMm 2, but it is stored, not
        /// computed.
        /// </summary>
        public double FinishedHoleDiaMm { get; set; } = 14;
        public double ScrewLengthMm { get; set; } = 75;
        public string AssemblyLocation { get; set; } = "Site";
        public string Rule { get; set; } = "";
    }

}
