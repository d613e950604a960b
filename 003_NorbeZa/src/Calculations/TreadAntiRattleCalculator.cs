using System;
using System.Collections.Generic;
using System.Linq;
using NorbeZa.Models;

namespace NorbeZa.Calculations;

/// <summary>
/// Stops attached treads rattling: one bolt through the rear upstand of a tread
/// into the front riser of the piece that stands on it. Pure geometry.
/// </summary>
public static class TreadAntiRattleCalculator
{
    /// <summary>Clearance through-hole diameter in the upstand.</summary>
    public const double DefaultDiameterMm = 8.0d;

    public const double DefaultHoleToleranceMm = 1.0d;

    /// <summary>Match window when pairing a tread with the piece whose front
    /// edge sits on its rear upstand.</summary>
    public const double MatchTolMm = 3.0d;

    /// <summary>
    /// Emits one bolt per tread that has a rear upstand and a piece with a front
    /// riser standing on it. The bolt sits at the centre of the upstand face.
    /// </summary>
    public static IReadOnlyList<TreadAntiRattleBoltSpec> Build(
        IReadOnlyList<FoldedTreadSpec> treads,
        IReadOnlyList<FoldedLandingSpec> landings,
        FoldedTreadSpec topTread,
        double rearOverhangMm = 15.0d,
        double diameterMm = DefaultDiameterMm)
    {
        // topTread may be null, but treads and landings may not; empty lists just give no bolts.
        ArgumentNullException.ThrowIfNull(treads);
        ArgumentNullException.ThrowIfNull(landings);

        // A negative overhang would put the search point beyond the deck end, so it is rejected
        // rather than clamped.
        if (rearOverhangMm < 0d)
        {
            throw new ArgumentOutOfRangeException(nameof(rearOverhangMm));
        }

        // A diameter under 4mm is silently replaced by the default 8mm. For example, 0 or 3 both
        // become 8 instead of throwing.
        if (diameterMm < 4.0d)
        {
            diameterMm = DefaultDiameterMm;
        }

        var pieces = new List<Piece>();
        foreach (FoldedTreadSpec t in treads)
        {
            pieces.Add(new Piece(t.NosingX, t.NosingYLeft, t.NosingZ, t.DirX, t.DirY,
                t.DeckLengthMm, t.WidthMm, t.ThicknessMm, t.FoldAngleDegrees,
                t.RearUpstandHeightMm, t.FrontRiserHeightMm));
        }

        // Landings join the same pool as treads, so a landing can be either the lower piece or the
        // piece above.
        foreach (FoldedLandingSpec l in landings)
        {
            pieces.Add(new Piece(l.StartX, l.YLeft, l.ZTop, l.DirX, l.DirY,
                l.DeckLengthMm, l.WidthMm, l.ThicknessMm, l.FoldAngleDegrees,
                l.RearUpstandHeightMm, l.FrontRiserHeightMm));
        }

        // The top tread gets upstand 0, so it never gets a bolt of its own and can only be matched
        // as the piece above.
        if (topTread is not null)
        {
            pieces.Add(new Piece(topTread.NosingX, topTread.NosingYLeft, topTread.NosingZ,
                topTread.DirX, topTread.DirY, topTread.DeckLengthMm, topTread.WidthMm,
                topTread.ThicknessMm, topTread.FoldAngleDegrees, 0d, topTread.FrontRiserHeightMm));
        }

        var bolts = new List<TreadAntiRattleBoltSpec>();
        // An upstand of 1mm or less counts as none.
        foreach (Piece tread in pieces.Where(p => p.UpstandH > 1d))
        {
            // Rear upstand top edge sits this far back from the tread's front edge.
            double rearTopProj = tread.DeckLength - rearOverhangMm;

            // The piece that stands ON this one has its front edge right where
            // this tread's rear upstand is.
            double nextFrontX = tread.FrontX + (tread.DirX * rearTopProj);
            // Example: front (0,0), dir (1,0), deck 250, overhang 15 gives a search point of
            // (235,0).
            double nextFrontY = tread.FrontY + (tread.DirY * rearTopProj);
            // X and Y are each checked within 3mm, so the window is square. The nearest match by
            // X+Y distance wins, and ties keep pool order because OrderBy is stable. The candidate
            // must have a riser over 1mm.
            Piece? above = pieces.Where(p =>
                    p.RiserH > 1d &&
                    Math.Abs(p.FrontX - nextFrontX) <= MatchTolMm &&
                    Math.Abs(p.FrontY - nextFrontY) <= MatchTolMm)
                .OrderBy(p => Math.Abs(p.FrontX - nextFrontX) + Math.Abs(p.FrontY - nextFrontY))
                .Select(p => (Piece?)p)
                .FirstOrDefault();
            // No piece above means no bolt, not an error.
            if (above is null)
            {
                continue;
            }
            (double cx, double cy, double cz) = UpstandCentre(tread);

            Piece upper = above.Value;
            bolts.Add(new TreadAntiRattleBoltSpec
            {
                X = cx,
                Y = cy,
                Z = cz,
                DirX = tread.DirX,
                DirY = tread.DirY,
                LowerFrontX = tread.FrontX,
                LowerFrontY = tread.FrontY,
                LowerZ = tread.Z,
                UpperFrontX = upper.FrontX,
                UpperFrontY = upper.FrontY,
                UpperZ = upper.Z,
                DiameterMm = diameterMm,
            });
        }

        return bolts;
    }

    /// <summary>
    /// Centre of the upstand face panel: half its face length past the deck end,
    /// half the tread width across.
    /// </summary>
    public static (double X, double Y, double Z) UpstandCentre(
        double nosingX,
        double nosingZ,
        double deckLengthMm,
        double yLeft,
        double widthMm,
        double upstandH,
        double foldAngleDegrees,
        double dirX = 1d,
        double dirY = 0d)
    {
        // A zero-length direction falls back to +X. Other directions are normalised, so scaled
        // inputs give the same point.
        double dirLen = Math.Sqrt((dirX * dirX) + (dirY * dirY));
        if (dirLen < 1e-9)
        {
            dirX = 1d;
            dirY = 0d;
            dirLen = 1d;
        }

        dirX /= dirLen;
        dirY /= dirLen;
        (double wx, double wy) = StairPlanMath.WidthVec(dirX, dirY);

        double verticalLeanFromVertical = TreadFoldGeometry.LeanFromVerticalRadians(foldAngleDegrees);
        double midHeightFaceLength = TreadFoldGeometry.FaceLengthForVertical(
            upstandH,
            foldAngleDegrees);
        // Moving half the face length up the leaning face pulls the point back toward the front by
        // sin(lean). Example: fold 60, upstand 40 gives lean 30° and face 46.19, so the point is
        // 11.55 back and 20 up. The height is always half the upstand unless the cosine was
        // clamped.
        double midProj = deckLengthMm - (Math.Sin(verticalLeanFromVertical) * midHeightFaceLength * 0.5d);
        double midZ = nosingZ + (Math.Cos(verticalLeanFromVertical) * midHeightFaceLength * 0.5d);
        // The bolt sits at half the width along the WidthVec direction from the Y-left edge.
        double halfW = widthMm * 0.5d;

        return (
            nosingX + (dirX * midProj) + (wx * halfW),
            yLeft + (dirY * midProj) + (wy * halfW),
            midZ);
    }

    // Convenience for the tuple-based caller path in Build().
    private static (double X, double Y, double Z) UpstandCentre(Piece tread) =>
        UpstandCentre(
            tread.FrontX,
            tread.Z,
            tread.DeckLength,
            tread.FrontY,
            tread.Width,
            tread.UpstandH,
            tread.Fold,
            tread.DirX,
            tread.DirY);

    /// <summary>
    /// Common shape for treads, landings and the top tread, so any of them can pair with any other.
    /// </summary>
    private readonly record struct Piece(
        double FrontX,
        double FrontY,
        double Z,
        double DirX,
        double DirY,
        double DeckLength,
        double Width,
        double Thickness,
        double Fold,
        double UpstandH,
        double RiserH);
}
