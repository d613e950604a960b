/*
 * Builds right-handed orientation frames for handrail fittings from tube directions and optional
 * hints, and checks how a frame lines up with a direction. Each frame is stored in Axes as three
 * unit vectors, X, Y and Z. The sleeve and elbow builders first reduce the access hint through
 * AccessOnTube. They then score candidate frames by their set-screw direction, which is -Y:
 * sleeves try four quarter turns about X, and elbows try both signs of each tube direction. The
 * FOH builders work in the horizontal plane and keep world up as one of the axes. A zero-length
 * input normalises to (0,0,0), so each builder substitutes a default axis.
 */
namespace NorbeZa.Talnevel;

public static class TalnevelFittingAxes
{
    /// <summary>
    /// Sleeve axes: X along the supplied direction, then rolled about X in quarter
    /// turns so the set screw points up and toward the supplied access hint.
    /// </summary>
    public static Axes SleeveAlongRail(double dirX, double dirY, double dirZ = 0, double accessX = 0, double accessY = 0, double accessZ = 0)
    {
        var axisX = Unit(dirX, dirY, dirZ);
        // A zero direction leaves Unit at (0,0,0), so the tube falls back to world X.
        if (Len(axisX) < 1e-9) axisX = (1, 0, 0);

        // AccessOnTube removes the tube component from the hint, so access is a unit vector
        // perpendicular to axisX.
        var access = AccessOnTube(axisX, accessX, accessY, accessZ);
        // Y starts opposite the access, so the initial set screw (-Y) points at the access.
        var baseYZ = Unit(-access.ax, -access.ay, -access.az);
        if (Len(baseYZ) < .2 || System.Math.Abs(Dot(baseYZ, axisX)) > .95)
        {
            // Fallback is a horizontal normal to the tube; a vertical tube uses world Y crossed
            // with it instead.
            baseYZ = Cross((0, 0, 1), axisX);
            if (Len(baseYZ) < 1e-9) baseYZ = Cross((0, 1, 0), axisX);
            baseYZ = Unit(baseYZ);
        }

        // Z = X × Y keeps the frame right-handed.
        var vertical = Cross(axisX, baseYZ);
        // In the degenerate case Y and Z are rebuilt from a world axis and made perpendicular
        // again.
        if (Len(vertical) < 1e-9)
        {
            vertical = Cross(axisX, (0, 0, 1));
            if (Len(vertical) < 1e-9) vertical = Cross(axisX, (0, 1, 0));
            vertical = Unit(vertical);
            baseYZ = Unit(Cross(vertical, axisX));
            vertical = Unit(Cross(axisX, baseYZ));
        }
        else vertical = Unit(vertical);

        var start = new Axes(axisX.x, axisX.y, axisX.z, baseYZ.x, baseYZ.y, baseYZ.z, vertical.x, vertical.y, vertical.z);
        // With no hint on a tube along world X, the start screw points down (score 3) and the half
        // turn points it up (score 10), so the half turn is returned.
        return RollAroundX(start, access);
    }

    /// <summary>
    /// Elbow axes from the two tube directions. Both signs of each direction are tried
    /// and the set with the best-scoring set-screw direction is kept.
    /// </summary>
    public static Axes ElbowSockets(double d1x, double d1y, double d1z, double d2x, double d2y, double d2z, double accessX = 0, double accessY = 0, double accessZ = 0)
    {
        // With a zero tube direction nothing is projected: a non-zero hint is used as its unit
        // vector, and an empty hint yields world Y rather than down.
        var access = AccessOnTube((0, 0, 0), accessX, accessY, accessZ);

        Axes best = default;
        var bestScore = double.NegativeInfinity;
        foreach (var s1 in new[] { 1.0, -1.0 })
        foreach (var s2 in new[] { 1.0, -1.0 })
        {
            var axes = ElbowSocketsXz(s1 * d1x, s1 * d1y, s1 * d1z, s2 * d2x, s2 * d2y, s2 * d2z);
            var score = ScoreElbow(axes, access);
            // Negating both directions keeps the plane normal, so sign pairs tie on score; the
            // bonus makes (+,+) beat (-,-), and the flipped normal of (+,-) wins over (+,+) only
            // when its screw scores more than 0.2 higher.
            if (s1 > 0) score += .2;
            if (s2 > 0) score += .2;
            if (score > bestScore)
            {
                bestScore = score;
                best = axes;
            }
        }
        return best;
    }

    /// <summary>FOH standing post: X up, Y along the run, Z to the side toward the perpendicular hint.</summary>
    public static Axes FohPostStanding(double runX, double runY, double perpX = 0, double perpY = 0)
    {
        var up = Unit(0, 0, 1);
        var along = Unit(runX, runY, 0);
        if (Len(along) < 1e-9) along = Unit(1, 0, 0);
        var side = Unit(Cross(up, along));

        var away = Unit(perpX, perpY, 0);
        // A zero hint skips the flip; otherwise along and side are both negated, so Z faces the
        // hint and up × along still equals side. Run (1,0) gives side (0,1,0), and hint (0,-1)
        // flips this to along (-1,0,0) and side (0,-1,0).
        if (Len(away) >= .2 && Dot(side, away) < 0)
        {
            along = Unit(-along.x, -along.y, -along.z);
            side = Unit(-side.x, -side.y, -side.z);
        }

        return new Axes(up.x, up.y, up.z, along.x, along.y, along.z, side.x, side.y, side.z);
    }

    /// <summary>FOH glass clamp: X into the glass, Z up.</summary>
    public static Axes FohGlassClamp(double intoGlassX, double intoGlassY)
    {
        var up = Unit(0, 0, 1);
        var bore = Unit(intoGlassX, intoGlassY, 0);
        if (Len(bore) < 1e-9) bore = Unit(1, 0, 0);
        // Y = up × bore, so bore × Y gives back up and the frame stays right-handed.
        var side = Unit(Cross(up, bore));
        return new Axes(bore.x, bore.y, bore.z, side.x, side.y, side.z, up.x, up.y, up.z);
    }

    public static Axes FohSaddleOrCover(double runX, double runY)
    {
        var up = Unit(0, 0, 1);
        var along = Unit(runX, runY, 0);
        if (Len(along) < 1e-9) along = (1, 0, 0);
        // Run (1,0) gives Y (-1,0,0) and X (0,1,0): Y points back down the run and X = Y × up.
        var axis = Unit(-along.x, -along.y, -along.z);
        var side = Unit(Cross(axis, up));
        return new Axes(side.x, side.y, side.z, axis.x, axis.y, axis.z, up.x, up.y, up.z);
    }

    /// <summary>
    /// Set-screw direction of a sleeve: -Y of its axes.
    /// </summary>
    public static (double x, double y, double z) SleeveScrew(Axes a) => (-a.Yx, -a.Yy, -a.Yz);

    /// <summary>
    /// Set-screw direction of an elbow: -Y of its axes.
    /// </summary>
    public static (double x, double y, double z) ElbowScrew(Axes a) => (-a.Yx, -a.Yy, -a.Yz);

    public static bool Parallel(Axes a, double dx, double dy, double dz, char axis, double minDot = .95)
    {
        var n = Unit(dx, dy, dz);
        // Any character other than X or Y selects Z.
        var vector = axis is 'X' or 'x' ? (a.Xx, a.Xy, a.Xz) : axis is 'Y' or 'y' ? (a.Yx, a.Yy, a.Yz) : (a.Zx, a.Zy, a.Zz);
        // The dot is absolute, so a direction opposite the chosen axis also counts as parallel.
        return System.Math.Abs(Dot(n, vector)) >= minDot;
    }

    /// <summary>
    /// Unlike Parallel, the dot is signed, so dir must point the same way; a zero vector on either
    /// side gives 0 and fails any positive minDot.
    /// </summary>
    public static bool Faces((double x, double y, double z) dir, double dx, double dy, double dz, double minDot = .95)
        => Dot(Unit(dir), Unit(dx, dy, dz)) >= minDot;

    private static Axes ElbowSocketsXz(double d1x, double d1y, double d1z, double d2x, double d2y, double d2z)
    {
        var xAxis = Unit(d1x, d1y, d1z);
        if (Len(xAxis) < 1e-9) xAxis = (1, 0, 0);

        var yAxis = Unit(d2x, d2y, d2z);
        if (Len(yAxis) < 1e-9) yAxis = (0, 0, -1);

        // Normal of the plane of the two tubes; parallel tubes fall back to a world axis crossed
        // with X.
        var zAxis = Cross(yAxis, xAxis);
        if (Len(zAxis) < 1e-9)
        {
            zAxis = Cross((0, 1, 0), xAxis);
            if (Len(zAxis) < 1e-9) zAxis = Cross((0, 0, 1), xAxis);
        }

        zAxis = Unit(zAxis);
        // The normal is stored as Y and the in-plane perpendicular as Z, so the elbow screw (-Y)
        // is normal to the tube plane.
        var inPlane = Unit(Cross(xAxis, zAxis));
        return new Axes(xAxis.x, xAxis.y, xAxis.z, zAxis.x, zAxis.y, zAxis.z, inPlane.x, inPlane.y, inPlane.z);
    }

    private static Axes RollAroundX(Axes a, (double ax, double ay, double az) access)
    {
        var best = a;
        var bestScore = double.NegativeInfinity;
        for (var i = 0; i < 4; i++)
        {
            var score = ScoreSleeve(a, access);
            if (score > bestScore)
            {
                bestScore = score;
                best = a;
            }

            // Each turn maps (Y, Z) to (Z, -Y); the unrotated frame is scored first, and strict >
            // keeps the earliest of tied turns.
            a = QuarterAroundX(a);
        }
        return best;
    }

    /// <summary>Quarter turn of the axes around X.</summary>
    private static Axes QuarterAroundX(Axes a)
        => new(a.Xx, a.Xy, a.Xz, a.Zx, a.Zy, a.Zz, -a.Yx, -a.Yy, -a.Yz);

    private static double ScoreSleeve(Axes a, (double ax, double ay, double az) access)
    {
        var screw = SleeveScrew(a);
        // An upward screw weighs 10 against 3 for the access, so pointing up beats pointing at the
        // hint.
        return 10 * System.Math.Max(0, screw.z) + 3 * System.Math.Max(0, Dot(Unit(screw), access));
    }

    private static double ScoreElbow(Axes a, (double ax, double ay, double az) access)
    {
        var s = ElbowScrew(a);
        // Elbows weigh the access at 10 and up at 1, the reverse of sleeves.
        return 10 * System.Math.Max(0, Dot(Unit(s), access)) + System.Math.Max(0, s.z);
    }

    private static (double ax, double ay, double az) AccessOnTube((double x, double y, double z) along, double accessX, double accessY, double accessZ)
    {
        var a = Unit(accessX, accessY, accessZ);
        // The component along the tube is removed only when along is unit-length, not for the zero
        // vector ElbowSockets passes.
        if (Len(along) > 0.5)
            a = (a.x - along.x * Dot(a, along), a.y - along.y * Dot(a, along), a.z - along.z * Dot(a, along));
        // The remaining length is the sine of the hint's angle to the tube, so hints within about
        // 11.5 degrees of the tube, and empty hints, fall through.
        if (Len(a) >= .2) return Unit(a);

        var down = (0.0, 0.0, -1.0);
        if (Len(along) > 0.5)
        {
            down = (down.Item1 - along.x * Dot(down, along), down.Item2 - along.y * Dot(down, along), down.Item3 - along.z * Dot(down, along));
            if (Len(down) >= .2) return Unit(down);
        }

        // Near-vertical tubes leave too little of down, so a horizontal side vector is used; a
        // vertical or absent tube gives world Y.
        var side = Cross((0, 0, 1), Len(along) > 0.5 ? along : (1.0, 0.0, 0.0));
        return Len(side) < 1e-9 ? (0, 1, 0) : Unit(side);
    }

    public readonly record struct Axes(double Xx, double Xy, double Xz, double Yx, double Yy, double Yz, double Zx, double Zy, double Zz);

    private static (double x, double y, double z) Unit(double x, double y, double z)
    {
        var m = System.Math.Sqrt(x * x + y * y + z * z);
        // Near-zero vectors become (0,0,0) instead of dividing by zero; callers test Len against
        // small thresholds to catch this.
        return m < 1e-12 ? (0, 0, 0) : (x / m, y / m, z / m);
    }

    private static (double x, double y, double z) Unit((double x, double y, double z) v) => Unit(v.x, v.y, v.z);
    private static double Len((double x, double y, double z) v) => System.Math.Sqrt(v.x * v.x + v.y * v.y + v.z * v.z);
    private static double Dot((double x, double y, double z) a, (double x, double y, double z) b) => a.x * b.x + a.y * b.y + a.z * b.z;
    private static (double x, double y, double z) Cross((double x, double y, double z) a, (double x, double y, double z) b)
        => (a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
}
