/*
 * Maps grid geometry from local plan coordinates into world XY by rotating it about the perimeter
 * start corner through PlanRotationDeg, with counter-clockwise as positive. Angles are first
 * normalized to (-180, 180]. When the result is effectively zero, the mapping methods return their
 * inputs unchanged, as the same instances. MapGrid and MapBoards apply MapMember and MapBoard to
 * each item, copying all other fields, and Z values are never rotated.
 */
using System;
using System.Collections.Generic;

namespace NorbeZa.Mezz3D;

/// <summary>
///   Rotates the host grid in plan (world XY) about the perimeter start corner
///   (<see cref="MezzGridInput.WallX1"/>, <see cref="MezzGridInput.WallY1"/>).
/// </summary>
public static class MezzPlanRotation
{
    /// <summary>Rotation pivot in world XY — the perimeter start corner.</summary>
    public static (double X, double Y) Pivot(MezzGridInput input)
    {
        ArgumentNullException.ThrowIfNull(input);
        return (input.WallX1, input.WallY1);
    }

    /// <summary>
    /// 360 and -360 normalize to 0, so they count as no rotation; the threshold is 1e-9 degrees.
    /// </summary>
    public static bool HasRotation(MezzGridInput? input) =>
        input != null && Math.Abs(NormalizeDeg(input.PlanRotationDeg)) > 1e-9;

    /// <summary>Normalise degrees to (-180, 180].</summary>
    public static double NormalizeDeg(double deg)
    {
        // NaN or infinite input is treated as no rotation.
        if (double.IsNaN(deg) || double.IsInfinity(deg))
            return 0;
        // C# % keeps the sign of the dividend: -450 gives -90, 270 becomes -90, 540 gives 180,
        // which stays, and -180 becomes 180.
        deg %= 360.0;
        if (deg > 180.0) deg -= 360.0;
        if (deg <= -180.0) deg += 360.0;
        return deg;
    }

    /// <summary>Heading of the segment direction (<paramref name="dx"/>,<paramref name="dy"/>) in degrees.</summary>
    public static double DegreesFromDelta(double dx, double dy)
    {
        // A zero-length delta has no direction and reports 0.
        if (Math.Abs(dx) + Math.Abs(dy) < 1e-9)
            return 0;
        // Atan2 gives the angle from +X: (0, 1) gives 90 and (-1, 0) gives 180.
        return NormalizeDeg(Math.Atan2(dy, dx) * (180.0 / Math.PI));
    }

    /// <summary>Rotate a planar offset (mm) by <paramref name="rotationDeg"/> (CCW positive).</summary>
    public static (double X, double Y) RotateOffset(double dx, double dy, double rotationDeg)
    {
        double deg = NormalizeDeg(rotationDeg);
        if (Math.Abs(deg) < 1e-12)
            return (dx, dy);

        double rad = deg * (Math.PI / 180.0);
        double c = Math.Cos(rad);
        double s = Math.Sin(rad);
        // This is the standard 2D rotation matrix: (1, 0) rotated by 90 becomes about (0, 1).
        return (dx * c - dy * s, dx * s + dy * c);
    }

    public static (double X, double Y) ToWorld(
        double localX,
        double localY,
        double pivotX,
        double pivotY,
        double rotationDeg)
    {
        double deg = NormalizeDeg(rotationDeg);
        if (Math.Abs(deg) < 1e-12)
            return (localX, localY);

        double rad = deg * (Math.PI / 180.0);
        double c = Math.Cos(rad);
        double s = Math.Sin(rad);
        // The point is rotated relative to the pivot: pivot (100, 0), point (200, 0) and 90
        // degrees give about (100, 100).
        double dx = localX - pivotX;
        double dy = localY - pivotY;
        return (pivotX + dx * c - dy * s,
            pivotY + dx * s + dy * c);
    }

    public static (double X, double Y) ToWorld(double localX, double localY, MezzGridInput input)
    {
        ArgumentNullException.ThrowIfNull(input);
        (double px, double py) = Pivot(input);
        return ToWorld(localX, localY, px, py, input.PlanRotationDeg);
    }

    public static MezzMemberLine MapMember(MezzMemberLine m, MezzGridInput input)
    {
        ArgumentNullException.ThrowIfNull(m);
        ArgumentNullException.ThrowIfNull(input);
        // Without a rotation the same instance is returned, not a copy.
        if (!HasRotation(input))
            return m;

        (double ax, double ay) = ToWorld(m.X1, m.Y1, input);
        (double bx, double by) = ToWorld(m.X2, m.Y2, input);
        // Only the plan endpoints are rotated; Z1, Z2, Orientation and the other fields are copied
        // unchanged.
        return new MezzMemberLine
        {
            Role = m.Role,
            X1 = ax,
            Y1 = ay,
            Z1 = m.Z1,
            X2 = bx,
            Y2 = by,
            Z2 = m.Z2,
            Mirrored = m.Mirrored,
            Orientation = m.Orientation,
            Section = m.Section,
        };
    }

    public static MezzGridResult MapGrid(MezzGridResult grid, MezzGridInput input)
    {
        ArgumentNullException.ThrowIfNull(grid);
        ArgumentNullException.ThrowIfNull(input);
        // An unrotated or empty grid is returned as the same object.
        if (!HasRotation(input) || grid.Members.Count == 0)
            return grid;

        List<MezzMemberLine> mapped = new(grid.Members.Count);
        foreach (MezzMemberLine m in grid.Members)
            mapped.Add(MapMember(m, input));

        return new MezzGridResult
        {
            Members = mapped,
            BayXMm = grid.BayXMm,
            BayYMm = grid.BayYMm,
            GridLenMm = grid.GridLenMm,
            GridWidMm = grid.GridWidMm,
            InternalColumnLoadKn = grid.InternalColumnLoadKn,
            TotalMezzLoadKn = grid.TotalMezzLoadKn,
            Message = grid.Message,
        };
    }

    /// <summary>
    /// Corners are taken in order (X0,Y0), (X1,Y0), (X1,Y1), (X0,Y1) around the rectangle, so after
    /// mapping X0/Y0 and X1/Y1 hold two adjacent corners, not opposite ones; C2 and C3 hold the
    /// other two and Rotated is set to flag this layout.
    /// </summary>
    public static MezzDeckBoard MapBoard(MezzDeckBoard board, MezzGridInput input)
    {
        ArgumentNullException.ThrowIfNull(board);
        ArgumentNullException.ThrowIfNull(input);
        if (!HasRotation(input))
            return board;

        (double ax, double ay) = ToWorld(board.X0, board.Y0, input);
        (double bx, double by) = ToWorld(board.X1, board.Y0, input);
        (double cx, double cy) = ToWorld(board.X1, board.Y1, input);
        (double dx, double dy) = ToWorld(board.X0, board.Y1, input);

        // The mapped board is an oriented quad; all four rotated corners are kept.
        return new MezzDeckBoard
        {
            ProductKey = board.ProductKey,
            ProductName = board.ProductName,
            X0 = ax,
            Y0 = ay,
            X1 = bx,
            Y1 = by,
            TopZMm = board.TopZMm,
            ThicknessMm = board.ThicknessMm,
            RowIndex = board.RowIndex,
            ColIndex = board.ColIndex,
            Rotated = true,
            C2X = cx,
            C2Y = cy,
            C3X = dx,
            C3Y = dy,
        };
    }

    public static IReadOnlyList<MezzDeckBoard> MapBoards(IReadOnlyList<MezzDeckBoard> boards, MezzGridInput input)
    {
        ArgumentNullException.ThrowIfNull(boards);
        ArgumentNullException.ThrowIfNull(input);
        // The input list itself is returned when there is nothing to rotate or it is empty.
        if (!HasRotation(input) || boards.Count == 0)
            return boards;

        List<MezzDeckBoard> mapped = new(boards.Count);
        foreach (MezzDeckBoard b in boards)
            mapped.Add(MapBoard(b, input));
        return mapped;
    }
}
