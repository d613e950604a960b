/*
 * Pairs three measured stringer distances with their expected values and checks them against one
 * tolerance.
 */
namespace NorbeZa.Calculations;

public readonly record struct StringerDepthAudit(
    double NoseToTopPerpMm,
    double NoseToBottomPerpMm,
    double TopToBottomPerpMm,
    double ExpectedNoseUpMm,
    double ExpectedNoseDownMm,
    double ExpectedDepthMm)
{
    /// <summary>
    /// The bound is inclusive, so a difference of exactly tolMm still passes; a single miss fails.
    /// </summary>
    public bool Passes(double tolMm = 1.0) =>
        System.Math.Abs(NoseToTopPerpMm - ExpectedNoseUpMm) <= tolMm &&
        System.Math.Abs(NoseToBottomPerpMm - ExpectedNoseDownMm) <= tolMm &&
        System.Math.Abs(TopToBottomPerpMm - ExpectedDepthMm) <= tolMm;
}
