/*
 * Computes stair plan geometry in millimetres from 2D direction vectors. The width side of each
 * flight lies 90° counter-clockwise from its direction. TurnAfterLanding turns the walking
 * direction at each landing, and NextFlightOrigin places the start of the next flight relative to
 * that landing. Map and DirectionAt turn a distance along the whole run, plus a sideways offset,
 * into plan coordinates by choosing the segment that covers that distance.
 */
using System;
using System.Collections.Generic;
using NorbeZa.Models;

namespace NorbeZa.Calculations;

/// <summary>Planform maths for multi-run stairs (turn hands + landing offsets).</summary>
public static class StairPlanMath
{
    /// <summary>
    /// A left-hand perpendicular: direction (1,0) gives width vector (0,1).
    /// </summary>
    public static (double wx, double wy) WidthVec(double dirX, double dirY) => (-dirY, dirX);

    /// <summary>
    /// Right turns clockwise, so (1,0) becomes (0,-1); Left turns counter-clockwise, so (1,0)
    /// becomes (0,1).
    /// </summary>
    public static void Rotate90(StairTurnHand hand, ref double dirX, ref double dirY)
    {
        if (hand == StairTurnHand.Right)
        {
            var t = dirY;
            dirY = -dirX;
            dirX = t;
        }
        else
        {
            var t = -dirY;
            dirY = dirX;
            dirX = t;
        }
    }

    public static void TurnAfterLanding(StairRunKind kind, StairTurnHand hand, int landingIndex, int landingCount, ref double dirX, ref double dirY)
    {
        if (kind == StairRunKind.Straight) return;
        // An L-shape turns only at its first landing. A U-shape with one landing turns twice there
        // (180°), and a U-shape with several landings turns once at each.
        int n = 0;
        if (kind == StairRunKind.LShape && landingIndex == 0) n = 1;
        else if (kind == StairRunKind.UShape && landingCount <= 1) n = 2;
        else if (kind == StairRunKind.UShape) n = 1;
        for (int k = 0; k < n; k++) Rotate90(hand, ref dirX, ref dirY);
    }

    public static (double ox, double oy) NextFlightOrigin(
        StairRunKind kind,
        double landingStartX,
        double landingStartY,
        double arrivalDirX,
        double arrivalDirY,
        double landingLengthMm,
        double stairWidthMm,
        double newDirX,
        double newDirY,
        int landingCount = 1,
        StairTurnHand hand = StairTurnHand.Left)
    {
        double far = landingStartX + arrivalDirX * landingLengthMm;
        double far2 = landingStartY + arrivalDirY * landingLengthMm;

        // A single-landing U-turn starts beside the landing start: Right steps 50 mm toward the
        // negative width side, Left steps two stair widths plus 50 mm.
        if (kind == StairRunKind.UShape && landingCount <= 1)
        {
            var (pX, pY) = WidthVec(arrivalDirX, arrivalDirY);
            double ext = 50;
            if (hand == StairTurnHand.Right)
                return (landingStartX - pX * ext, landingStartY - pY * ext);
            double sideStep = 2 * stairWidthMm + ext;
            return (landingStartX + pX * sideStep, landingStartY + pY * sideStep);
        }

        if (kind == StairRunKind.LShape || (kind == StairRunKind.UShape && landingCount > 1))
        {
            var (pX, pY) = WidthVec(arrivalDirX, arrivalDirY);
            double dotNe = newDirX * pX + newDirY * pY;
            // A new direction pointing toward the width side shifts the origin one width across
            // from the far end. Otherwise the origin moves back along the arrival direction by the
            // width, capped at the landing length: width 1000 with landing 900 moves back 900.
            if (dotNe > 0.5)
                return (far + pX * stairWidthMm, far2 + pY * stairWidthMm);
            double shiftBack = Math.Min(Math.Max(stairWidthMm, 0), Math.Max(landingLengthMm, 0));
            return (far - arrivalDirX * shiftBack, far2 - arrivalDirY * shiftBack);
        }

        return (far, far2);
    }

    public static (double x, double y) Map(IReadOnlyList<StairPlanSegment> segments, double insertionX, double insertionY, double alongMm, double acrossMm)
    {
        if (segments is null || segments.Count == 0)
            return (insertionX + alongMm, insertionY + acrossMm);

        var seg = segments[0];
        // Takes the first segment whose end reaches alongMm, within 1e-6. Past every end it falls
        // to the last segment and extrapolates along it.
        for (int i = 0; i < segments.Count; i++)
        {
            if (alongMm <= segments[i].Along1 + 1e-6 || i == segments.Count - 1)
            {
                seg = segments[i];
                break;
            }
        }

        double du = alongMm - seg.Along0;
        var (pX, pY) = WidthVec(seg.DirX, seg.DirY);
        return (seg.OriginX + seg.DirX * du + pX * acrossMm, seg.OriginY + seg.DirY * du + pY * acrossMm);
    }

    public static (double dirX, double dirY) DirectionAt(IReadOnlyList<StairPlanSegment> segments, double alongMm)
    {
        // An empty list gives the +X direction, matching Map's fallback of adding alongMm to X.
        if (segments is null || segments.Count == 0)
            return (1, 0);
        for (int i = 0; i < segments.Count; i++)
        {
            if (alongMm <= segments[i].Along1 + 1e-6 || i == segments.Count - 1)
                return (segments[i].DirX, segments[i].DirY);
        }
        return (segments[^1].DirX, segments[^1].DirY);
    }
}
