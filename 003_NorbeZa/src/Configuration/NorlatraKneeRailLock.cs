using System.Text.Json.Serialization;

namespace NorbeZa.Configuration
{

    /// <summary>
    /// Knee rail lock — rail heights and tube outer diameter.
    /// </summary>
    public sealed class NorlatraKneeRailLock
    {
        /// <summary>Height of the knee rail above the pitch line, mm.</summary>
        public double HeightAbovePitchMm { get; set; }
        /// <summary>Height of the knee rail above the landing surface, mm.</summary>
        public double HeightOnLandingMm { get; set; }
        /// <summary>Outer Ø of the rail tube, mm.</summary>
        public double OuterDiameterMm { get; set; }
    
        /// <summary>
        /// The numeric values above have no initialiser and stay 0 when the lock file omits them.
        /// </summary>
        public string Rule { get; set; } = "";
    }

}
