using NorbeZa.Models;

namespace NorbeZa.Calculations;

/// <summary>
/// Produces the 2D plate outline and hole coordinates for the fixing down-tabs at
/// the bottom front of the stair. Geometry lives here so the AutoCAD model writer
/// just draws the polyline it is given, and can be tested without AutoCAD.
/// The outer corners are tagged for filleting; the weld face stays flush at
/// <see cref="FixingDownTabSpec.WeldFaceY"/>.
/// </summary>
public static class FixingDownTabCalculator
{
    /// <summary>Default square plate size.</summary>
    public const double DefaultSizeMm = 60.0;
    public const double DefaultThicknessMm = 10.0;
    public const double DefaultFilletRadiusMm = 15.0;
    public const double DefaultHoleDiameterMm = 14.0;
    public const double DefaultHoleOffsetFromWeldMm = 30.0;
    public const double DefaultHoleOffsetFromSideMm = 30.0;

    /// <summary>
    /// Left and right tab outlines for the bottom front floor end. Returns an empty
    /// list when the layout has no nosings, so callers never invent geometry.
    /// </summary>
    public static IReadOnlyList<FixingDownTabSpec> Build(
        NosingLayout layout,
        double stringerThicknessMm = 10.0,
        double bottomFrontPastNoseMm = 70.0,
        double sizeMm = DefaultSizeMm,
        double thicknessMm = DefaultThicknessMm,
        double filletRadiusMm = DefaultFilletRadiusMm,
        double holeDiameterMm = DefaultHoleDiameterMm,
        double holeOffsetFromWeldMm = DefaultHoleOffsetFromWeldMm,
        double holeOffsetFromSideMm = DefaultHoleOffsetFromSideMm)
    {
        ArgumentNullException.ThrowIfNull(layout);
        // This check runs before the argument checks, so with no nosings even invalid sizes return
        // an empty list rather than throw.
        if (layout.LeftNosings.Count == 0) return [];
        if (stringerThicknessMm <= 0) throw new ArgumentOutOfRangeException(nameof(stringerThicknessMm));
        if (bottomFrontPastNoseMm < 0) throw new ArgumentOutOfRangeException(nameof(bottomFrontPastNoseMm));
        if (sizeMm <= 0) throw new ArgumentOutOfRangeException(nameof(sizeMm));
        if (thicknessMm <= 0) throw new ArgumentOutOfRangeException(nameof(thicknessMm));
        // Both fillets sit on the same free edge, so 2r must stay below the size. The defaults of
        // 15 and 60 leave 30 mm of straight edge between them.
        if (filletRadiusMm < 0 || filletRadiusMm * 2 >= sizeMm)
            throw new ArgumentOutOfRangeException(nameof(filletRadiusMm));

        // Both tabs take X from the first left nosing. With a nosing at X 1000 and the default 70,
        // xFront is 930 and the plate spans 930 to 990.
        double xFront = layout.LeftNosings[0].X - bottomFrontPastNoseMm;
        double yLeft = layout.InsertionY;
        // The right outline runs towards -Y from this edge, so both plates stay inside the stair
        // width.
        double yRight = layout.InsertionY + layout.StairWidthMm;
        // The plates sit at the layout's insertion level.
        double ffl = layout.InsertionZ;

        // Corners as authored (counter-clockwise). One tab sits at the left edge of
        // the span; the other mirrors it at the right edge.
        var leftOutline = new[]
        {
            new FixingTabOutlinePoint(xFront,             yLeft),
            new FixingTabOutlinePoint(xFront + sizeMm,    yLeft),
            new FixingTabOutlinePoint(xFront + sizeMm,    yLeft + sizeMm),
            new FixingTabOutlinePoint(xFront,             yLeft + sizeMm),
        };
        var rightOutline = new[]
        {
            new FixingTabOutlinePoint(xFront,             yRight),
            new FixingTabOutlinePoint(xFront,             yRight - sizeMm),
            new FixingTabOutlinePoint(xFront + sizeMm,    yRight - sizeMm),
            new FixingTabOutlinePoint(xFront + sizeMm,    yRight),
        };

        return
        [
            MakeSpec(isLeft: true,  rightOutline, weldFaceY: yRight, ffl, sizeMm, thicknessMm, filletRadiusMm,
                holeDiameterMm, holeOffsetFromWeldMm, holeOffsetFromSideMm, xFront),
            MakeSpec(isLeft: false, leftOutline,  weldFaceY: yLeft,  ffl, sizeMm, thicknessMm, filletRadiusMm,
                holeDiameterMm, holeOffsetFromWeldMm, holeOffsetFromSideMm, xFront),
        ];
    }

    /// <summary>
    /// The two filleted corners, taken from <see cref="FixingDownTabSpec.FilletVertexIndices"/>
    /// into <see cref="FixingDownTabSpec.OutlineXy"/>, or else the two corners farthest
    /// from the weld face.
    /// </summary>
    public static IReadOnlyList<FixingTabOutlinePoint> FreeEdgeCorners(FixingDownTabSpec spec)
    {
        ArgumentNullException.ThrowIfNull(spec);
        if (spec.OutlineXy.Count == 0) return [];
        // Every in-range listed index is used, not only the first two. Out-of-range indices are
        // skipped, and fewer than two valid ones fall back to the geometric choice.
        if (spec.FilletVertexIndices.Count >= 2)
        {
            var byIndex = new List<FixingTabOutlinePoint>();
            foreach (short i in spec.FilletVertexIndices)
                if (i >= 0 && i < spec.OutlineXy.Count) byIndex.Add(spec.OutlineXy[i]);
            if (byIndex.Count >= 2) return byIndex;
        }
        // On a square plate, exactly two corners share the greatest distance from the weld face.
        return spec.OutlineXy.OrderByDescending(p => Math.Abs(p.Y - spec.WeldFaceY)).Take(2).ToArray();
    }

    private static FixingDownTabSpec MakeSpec(
        bool isLeft,
        FixingTabOutlinePoint[] outline,
        double weldFaceY,
        double ffl,
        double sizeMm,
        double thicknessMm,
        double filletRadiusMm,
        double holeDiameterMm,
        double holeOffsetFromWeldMm,
        double holeOffsetFromSideMm,
        double xFront)
    {
        (double, double)? hole = null;
        // A zero or negative diameter leaves HoleCenterXy null.
        if (holeDiameterMm > 0 && outline.Length >= 3)
        {
            // Hole sits at the centroid of the plate corners.
            double x = outline.Average(p => p.X);
            double y = outline.Average(p => p.Y);
            hole = (x, y);
        }

        // Tag the two corners farthest from the weld face as fillets, so the writer
        // rounds only the free edges and leaves the weld face flush.
        short[] filletCorners = outline
            .Select((p, i) => (p, i))
            .OrderByDescending(t => Math.Abs(t.p.Y - weldFaceY))
            .Take(2)
            .Select(t => (short)t.i)
            .ToArray();

        return new FixingDownTabSpec
        {
            IsLeft = isLeft,
            ThicknessMm = thicknessMm,
            FilletRadiusMm = filletRadiusMm,
            FilletVertexIndices = filletCorners,
            OutlineXy = outline,
            FflZ = ffl,
            WeldFaceY = weldFaceY,
            HoleCenterXy = hole,
            HoleDiameterMm = holeDiameterMm,
        };
    }
}
