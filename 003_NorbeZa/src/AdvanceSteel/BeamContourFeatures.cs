using Autodesk.AdvanceSteel.Contours;
using Autodesk.AdvanceSteel.ConstructionTypes;
using Autodesk.AdvanceSteel.Geometry;
using Autodesk.AdvanceSteel.Modelling;

namespace NorbeZa.AdvanceSteel;

/// <summary>
/// Adds round through-holes and slots to a post or stringer broadside. The primary path is a
/// <see cref="BeamMultiContourNotch"/> with <b>BoringOut</b> set. If creating that part fails,
/// each method falls back to a simpler construction: square boring contours, then
/// connection holes per broadside.
/// </summary>
public static class BeamContourFeatures
{
    /// <summary>
    /// Drills one <b>round</b> hole at each <paramref name="centres"/> point, given as absolute
    /// x, y and z coordinates. A round contour notch with <c>BoringOut</c> punches the bore out.
    /// If that part cannot be created, a square boring notch is tried, then one connection hole
    /// per broadside.
    /// </summary>
    /// <returns>Number of holes placed.</returns>
    public static int AddRoundPassThroughHoles(
        StraightBeam beam,
        IReadOnlyList<(double t, double c, double z)> centres,
        Vector3d alongRail,
        Vector3d faceUp,
        double holeDiaMm,
        double shsSizeMm = 50.0)
    {
        ArgumentNullException.ThrowIfNull(beam);
        ArgumentNullException.ThrowIfNull(centres);
        // Diameters under 5 mm and an empty list return 0 before the beam is touched.
        if (holeDiaMm < 5.0 || centres.Count == 0)
        {
            return 0;
        }

        // Unit returns a zero vector for near-zero input, so the length test swaps in world X and
        // the notch never gets a zero direction.
        Vector3d along = Unit(alongRail);
        if (along.GetLength() < 1e-9)
        {
            along = Vector3d.kXAxis;
        }

        Vector3d up = Unit(faceUp);
        if (up.GetLength() < 1e-9)
        {
            up = Vector3d.kZAxis;
        }

        int placed = 0;
        // Tuple items are used as absolute x, y, z. Each centre adds 1 for a bored or square
        // notch, or 0 to 2 from the connection-hole fallback, so the total can exceed
        // centres.Count.
        foreach (var (t, c, z) in centres)
        {
            placed += AddOneRoundThroughBothWalls(beam, t, c, z, along, up, holeDiaMm, shsSizeMm);
        }

        return placed;
    }

    /// <summary>
    /// Adds a rectangular kick-plate slot centred at <c>slotCenterZ</c>. One BoringOut contour
    /// notch straddling the post is tried first; if it cannot be created, one narrow notch per
    /// broadside wall is used instead.
    /// </summary>
    public static int AddKickPlateSlot(
        StraightBeam beam,
        double postX,
        double postY,
        double slotCenterZ,
        Vector3d alongRail,
        double heightMm,
        double widthMm,
        double shsSizeMm = 50.0)
    {
        ArgumentNullException.ThrowIfNull(beam);
        // Slots under 10 mm tall or 4 mm wide return 0 without creating anything.
        if (heightMm < 10.0 || widthMm < 4.0)
        {
            return 0;
        }

        Vector3d along = Unit(alongRail);
        if (along.GetLength() < 1e-9)
        {
            along = Vector3d.kXAxis;
        }

        // The slot direction is always world Z, whatever the rail slope.
        Vector3d up = Vector3d.kZAxis;
        Point3d center = new(postX, postY, slotCenterZ);

        // Preferred: ONE slot part straddling BOTH broadside walls. If creating it throws,
        // fall through to the two-wall narrow-rect path below.
        try
        {
            // Only an exception from this constructor reaches the fallback. Each later step is
            // guarded on its own, so 1 is returned once the notch object exists.
            var slot = new BeamMultiContourNotch(beam, Beam.eEnd.kEndStart, center, along, up, heightMm, widthMm);
            try { slot.BoringOut = 1; } catch { /* optional */ }
            try { slot.SetUseGap(false); } catch { /* optional */ }
            try { beam.AddFeature(slot); } catch { /* optional */ }
            try { slot.WriteToDb(); } catch { /* optional */ }
            return 1;
        }
        catch
        {
            return AddKickPlateSlotPerWall(beam, postX, postY, slotCenterZ, along, heightMm, widthMm, shsSizeMm);
        }
    }

    /// <summary>
    /// One round hole spanning BOTH broadside walls.
    /// Primary: a <c>BoringOut=1</c> <b>round contour notch</b> sized to the bore.
    /// Fallbacks: a square boring notch, then the connection hole per broadside.
    /// </summary>
    private static int AddOneRoundThroughBothWalls(
        StraightBeam beam,
        double x,
        double y,
        double z,
        Vector3d along,
        Vector3d up,
        double holeDiaMm,
        double shsSizeMm)
    {
        // The single-size overload gets the radius, e.g. a 20 mm hole gives r = 10.
        double r = holeDiaMm * 0.5;
        Point3d c = new(x, y, z);

        // Primary: BoringOut = 1 round contour (EXACT bore size).
        try
        {
            var hole = new BeamMultiContourNotch(beam, Beam.eEnd.kEndStart, c, along, up, r);
            try { hole.BoringOut = 1; } catch { /* optional */ }
            try { hole.SetUseGap(false); } catch { /* optional */ }
            try { hole.ContourType = Autodesk.AdvanceSteel.CADAccess.FilerObject.eContourTypes.kCntRound; } catch { /* optional */ }
            try { beam.AddFeature(hole); } catch { /* optional */ }
            try { hole.WriteToDb(); } catch { /* optional */ }
            return 1;
        }
        catch
        {
            // Fallback: square boring notch, then connection hole per broadside.
            int placed = AddSquareThroughBothWalls(beam, x, y, z, along, up, holeDiaMm);
            // A 0 from the square notch triggers the connection holes, which may add 0, 1 or 2.
            return placed > 0 ? placed : AddConnectionHolesPerWall(beam, x, y, z, along, up, holeDiaMm, shsSizeMm);
        }
    }

    /// <summary>
    /// A square BoringOut-1 contour notch of the hole size, centred on the given point.
    /// Returns 0 if the part cannot be created.
    /// </summary>
    private static int AddSquareThroughBothWalls(
        StraightBeam beam,
        double x,
        double y,
        double z,
        Vector3d along,
        Vector3d up,
        double holeDiaMm)
    {
        try
        {
            // The square's side equals the full diameter, so it encloses the round bore.
            var feature = new BeamMultiContourNotch(beam, Beam.eEnd.kEndStart, new Point3d(x, y, z), along, up, holeDiaMm, holeDiaMm);
            try { feature.BoringOut = 1; } catch { /* optional */ }
            try { feature.SetUseGap(false); } catch { /* optional */ }
            try { beam.AddFeature(feature); } catch { /* optional */ }
            try { feature.WriteToDb(); } catch { /* optional */ }
            return 1;
        }
        catch
        {
            return 0;
        }
    }

    private static int AddKickPlateSlotPerWall(
        StraightBeam beam,
        double postX,
        double postY,
        double slotCenterZ,
        Vector3d along,
        double heightMm,
        double widthMm,
        double shsSizeMm)
    {
        // One narrow vertical rect PER broadside face, offset along the rail on either side
        // of the post axis; the feature direction is vertical.
        double offM = Math.Max(10.0, shsSizeMm * 0.5);
        Vector3d up = Vector3d.kZAxis;
        int placed = 0;
        foreach (double side in new[] { offM, -offM })
        {
            // Only the plan components of along are used, so both notches stay at slotCenterZ.
            var center = new Point3d(postX + along.x * side, postY + along.y * side, slotCenterZ);

            try
            {
                var notch = new BeamMultiContourNotch(
                    beam, Beam.eEnd.kEndStart, center, along, up, heightMm, widthMm);
                try { notch.BoringOut = 1; } catch { /* optional */ }
                try { beam.AddFeature(notch); } catch { /* optional */ }
                try { notch.WriteToDb(); } catch { /* optional */ }
                // Each wall counts on its own. A failing wall does not stop the other, so the
                // result is 0 to 2.
                placed++;
            }
            catch
            {
            }
        }

        return placed;
    }

    /// <summary>
    /// Two ConnectionHoleBeams (back and front broadside) as the last fallback. The wall normal
    /// is the cross of along x up; holes are offset along ±along across the post. The holes are
    /// excluded from numbering.
    /// </summary>
    private static int AddConnectionHolesPerWall(
        StraightBeam beam,
        double x,
        double y,
        double z,
        Vector3d along,
        Vector3d up,
        double holeDiaMm,
        double shsSizeMm)
    {
        // across is the wall normal. If along is parallel to up, the cross product vanishes and
        // world Y is used.
        Vector3d across = Cross(along, up);
        if (across.GetLength() < 1e-9)
        {
            across = Vector3d.kYAxis;
        }

        across = Unit(across);
        double offM = Math.Max(10.0, shsSizeMm * 0.5);
        // Depth is at least 50 mm: 80 mm SHS gives 80, 40 mm gives 50.
        double depthMm = Math.Max(shsSizeMm, 50.0);
        int placed = 0;
        placed += AddOneConnectionHole(beam, x, y, z, along, offM, across, up, holeDiaMm, depthMm);
        placed += AddOneConnectionHole(beam, x, y, z, along, -offM, across, up, holeDiaMm, depthMm);
        return placed;
    }

    private static int AddOneConnectionHole(
        StraightBeam beam,
        double x,
        double y,
        double z,
        Vector3d along,
        double alongOffset,
        Vector3d across,
        Vector3d up,
        double holeDiaMm,
        double depthMm)
    {
        // This offset includes along.z, unlike the slot path.
        var position = new Point3d(x + along.x * alongOffset, y + along.y * alongOffset, z + along.z * alongOffset);
        try
        {
            Matrix3d cs = beam.GetCSAtPoint(position);
            // The third axis follows the offset sign: the +offM hole gets along, the -offM hole
            // gets its negation.
            cs.SetCoordSystem(position, across, up, alongOffset >= 0.0 ? along : new Vector3d(-along.x, -along.y, -along.z));
            var connectionHole = new ConnectionHoleBeam(beam, cs, Beam.eEnd.kEndStart);
            // This assignment is unguarded, so a failure here returns 0 for this wall.
            connectionHole.Hole = new Hole(holeDiaMm);
            try { connectionHole.SetHoleType(Hole.eHoleType.kLongHole); } catch { /* optional */ }
            try { connectionHole.Depth = depthMm; } catch { /* optional */ }
            try { connectionHole.UsedForNumbering = false; } catch { /* optional */ }
            try { beam.AddFeature(connectionHole); } catch { /* optional */ }
            try { connectionHole.WriteToDb(); } catch { /* optional */ }
            return 1;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Gives a zero vector instead of throwing; callers test its length to substitute defaults.
    /// </summary>
    private static Vector3d Unit(Vector3d v)
        => v.GetLength() < 1e-9 ? new Vector3d(0, 0, 0) : v.Normalize();

    private static Vector3d Cross(Vector3d a, Vector3d b)
        => new(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
}
