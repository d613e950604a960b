namespace NorbeZa.Mezz3D
{
    /// <summary>
    /// Immutable per-build recipe for the <see cref="MezzPurlinCleat"/>.
    /// </summary>
    public sealed record MezzPurlinCleatRecipe
    {
        #region Construction
        /// <summary>
        /// Initializes a new instance of the <see cref="MezzPurlinCleatRecipe"/> class.
        /// </summary>
        /// <param name="SectionCode">Purlin section designation.</param>
        /// <param name="CleatCode">Cleat plate profile code.</param>
        /// <param name="DepthMm">Cleat plate depth (vertical), in mm.</param>
        /// <param name="ThicknessMm">Cleat plate thickness, in mm.</param>
        /// <param name="BoltDiameterMm">Bolt diameter, in mm.</param>
        /// <param name="HoleToleranceMm">Additional hole-tolerance allowance, in mm.
        /// Finished hole diameter = BoltDiameterMm + HoleToleranceMm.</param>
        /// <param name="BoltRows">Number of bolt rows in the cleat.</param>
        /// <param name="RowCentresMm">Centre-to-centre distance between bolt rows, in mm.</param>
        /// <param name="GaugeAlongPurlinMm">Bolt gauge along the purlin axis, in mm.</param>
        /// <param name="MainBackmarkMm">Back-mark offset from the main beam web, in mm.</param>
        /// <param name="BeamEndDistMm">End-distance from the beam end to the first bolt row, in mm.</param>
        public MezzPurlinCleatRecipe(string SectionCode,
            string CleatCode,
            int DepthMm,
            double ThicknessMm,
            double BoltDiameterMm,
            double HoleToleranceMm,
            int BoltRows,
            double RowCentresMm,
            double GaugeAlongPurlinMm,
            double MainBackmarkMm,
            double BeamEndDistMm) =>
            (this.SectionCode, this.CleatCode, this.DepthMm, this.ThicknessMm, this.BoltDiameterMm, this.HoleToleranceMm,
            this.BoltRows, this.RowCentresMm, this.GaugeAlongPurlinMm, this.MainBackmarkMm, this.BeamEndDistMm)
                    = (SectionCode, CleatCode, DepthMm, ThicknessMm, BoltDiameterMm, HoleToleranceMm,
                       BoltRows, RowCentresMm, GaugeAlongPurlinMm, MainBackmarkMm, BeamEndDistMm);

        /// <summary>
        /// Deconstructs the recipe into its constructor values.
        /// </summary>
        public void Deconstruct(out string SectionCode,
            out string CleatCode,
            out int DepthMm,
            out double ThicknessMm,
            out double BoltDiameterMm,
            out double HoleToleranceMm,
            out int BoltRows,
            out double RowCentresMm,
            out double GaugeAlongPurlinMm,
            out double MainBackmarkMm,
            out double BeamEndDistMm) =>
            (SectionCode, CleatCode, DepthMm, ThicknessMm, BoltDiameterMm, HoleToleranceMm,
            BoltRows, RowCentresMm, GaugeAlongPurlinMm, MainBackmarkMm, BeamEndDistMm)
                    = (this.SectionCode, this.CleatCode, this.DepthMm, this.ThicknessMm, this.BoltDiameterMm, this.HoleToleranceMm,
                       this.BoltRows, this.RowCentresMm, this.GaugeAlongPurlinMm, this.MainBackmarkMm, this.BeamEndDistMm);
        #endregion

        #region Public properties
        /// <summary>Gets or initializes the purlin section designation.</summary>
        public string SectionCode { get; init; }

        /// <summary>Gets or initializes the cleat plate profile code.</summary>
        public string CleatCode { get; init; }

        /// <summary>Gets or initializes the cleat plate depth (vertical), in mm.</summary>
        public int DepthMm { get; init; }

        /// <summary>Gets or initializes the cleat plate thickness, in mm.</summary>
        public double ThicknessMm { get; init; }

        /// <summary>Gets or initializes the bolt diameter, in mm.</summary>
        public double BoltDiameterMm { get; init; }

        /// <summary>Gets or initializes the additional hole-tolerance allowance, in mm.</summary>
        public double HoleToleranceMm { get; init; }

        /// <summary>Gets or initializes the number of bolt rows in the cleat.</summary>
        public int BoltRows { get; init; }

        /// <summary>Gets or initializes the centre-to-centre distance between bolt rows, in mm.</summary>
        public double RowCentresMm { get; init; }

        /// <summary>Gets or initializes the bolt gauge along the purlin axis, in mm.</summary>
        public double GaugeAlongPurlinMm { get; init; }

        /// <summary>Gets or initializes the back-mark offset from the main beam web, in mm.</summary>
        public double MainBackmarkMm { get; init; }

        /// <summary>Gets or initializes the end-distance from the beam end to the first bolt row, in mm.</summary>
        public double BeamEndDistMm { get; init; }

        /// <summary>
        /// Finished hole diameter (<c>BoltDiameterMm + HoleToleranceMm</c>), in mm.
        /// </summary>
        public double FinishedHoleDiaMm => BoltDiameterMm + HoleToleranceMm;
        #endregion
    }
}
