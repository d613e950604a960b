using System.Text.Json.Serialization;

namespace NorbeZa.Configuration
{

    /// <summary>
    /// Top handrail lock — rail heights, run-off, downturn and mitre settings.
    /// </summary>
    public sealed class NorlatraHandrailLock
    {
        /// <summary>How far above the pitch line the rail sits, mm.</summary>
        public double HeightAbovePitchMm { get; set; }
        /// <summary>How far above the top landing surface the level run of the handrail sits, mm.</summary>
        public double HeightOnLandingMm { get; set; }
        /// <summary>Run-off past each end of the rail, mm.</summary>
        public double RunoffMm { get; set; }
        /// <summary>Vertical drop of the run-off, mm.</summary>
        public double DownturnMm { get; set; }
        /// <summary>
        /// Like the values above, this has no initialiser and stays 0 when the lock file omits it.
        /// </summary>
        public double KnuckleClearanceMm { get; set; }
    
        /// <summary>
        /// Mitre below is created up front, so it is null only if the file gives null explicitly.
        /// </summary>
        public string ProfileName { get; set; } = "";

        /// <summary>Mitre template applied across the rail.</summary>
        public NorlatraHandrailMitreLock Mitre { get; set; } = new NorlatraHandrailMitreLock();
    }

    /// <summary>
    /// Handrail mitre lock settings.
    /// </summary>
    public sealed class NorlatraHandrailMitreLock
    {
        public string RuleName { get; set; } = "FitterJoint2";

        /// <summary>Weld gap measured along the bisect, mm.</summary>
        public double GapMm { get; set; }

        /// <summary>Bisecting-line distance from the mitre apex to the plate's far edge, mm.</summary>
        public double BisectingLineMm { get; set; }

        public bool UpgradeToPrimary { get; set; } = true;
        public string Rule { get; set; } = "";
    }

}
