using System.Text.Json.Serialization;

namespace NorbeZa.Configuration
{

    /// <summary>
    /// Handrail post lock — SHS tube, fin plate and bolt template dimensions.
    /// </summary>
    public sealed class NorlatraHandrailPostLock
    {
        /// <summary>SHS outer side — mm.</summary>
        public double ShsSizeMm { get; set; }
        /// <summary>SHS wall thickness — mm.</summary>
        public double ShsWallMm { get; set; }

        /// <summary>Distance from each end of the lock along the run — mm.</summary>
        public double EndInsetMm { get; set; }
        /// <summary>Fin metal length along the run — mm.</summary>
        public double FinAlongMm { get; set; }
        /// <summary>Fin metal height — mm.</summary>
        public double FinHeightMm { get; set; }
        /// <summary>Fin metal thickness — mm.</summary>
        public double FinThicknessMm { get; set; }

        /// <summary>How far the fin's underside drops below the nose — mm.</summary>
        public double FinBelowNoseMm { get; set; } = 0;

        /// <summary>Fin drop on a rake — mm.</summary>
        public double RakeFinDropMm { get; set; }
        /// <summary>Clearance above FFL — mm.</summary>
        public double ClearanceAboveFflMm { get; set; }
        /// <summary>Bolt template edge distance — mm.</summary>
        public double BoltEdgeMm { get; set; }
        /// <summary>Bolt template pitch — mm.</summary>
        public double BoltPitchMm { get; set; }
        /// <summary>Bolt diameter — mm.</summary>
        public double BoltDiameterMm { get; set; }
        /// <summary>Max post centres / span — mm.</summary>
        public double MaxCentresMm { get; set; }

        /// <summary>
        /// Only these bolt values and the strings have defaults. Every dimension above,
        /// FinBelowNoseMm included, stays 0 unless the lock file sets it. MaxCentresMm at 0 is not
        /// replaced here, unlike the Part M post spacing.
        /// </summary>
        public string BoltStandard { get; set; } = "SET";
        public string BoltGrade { get; set; } = "8.8";

        /// <summary>Which side of the post the fin wraps around. Empty = caller supplies per-instance.</summary>
        public string PlateFace { get; set; } = "";
        public string Rule { get; set; } = "";
    }
    

}
