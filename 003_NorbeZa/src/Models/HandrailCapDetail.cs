namespace NorbeZa.Models;

/// <summary>
/// One top-mount cap on a handrail post: a 5 mm plate under the rail on the post centre and a
/// vertical Ø16 pin from the plate up to the CHS. Made only by
/// <c>HandrailCapPlateCalculator.Build</c>; all points are world coordinates.
/// </summary>
public sealed record HandrailCapDetail
{
    internal HandrailCapDetail()
    {
    }

    public bool IsLeft { get; init; }

    /// <summary>Post centre in plan.</summary>
    public double PostX { get; init; }
    public double PostY { get; init; }

    /// <summary>Plate centre on its mid-plane, on the post axis.</summary>
    public double PlateX { get; init; }
    public double PlateY { get; init; }
    public double PlateZ { get; init; }
    /// <summary>Top face of the plate on the post axis.</summary>
    public double PlateTopZ { get; init; }
    /// <summary>Plate size along the rail and across it; 1 mm or less means 50.</summary>
    public double PlateAlongMm { get; init; }
    public double PlateAcrossMm { get; init; }

    /// <summary>Unit rail direction (uphill on a rake); the plate's first plane axis.</summary>
    public double DirX { get; init; }
    public double DirY { get; init; }
    public double DirZ { get; init; }
    /// <summary>Horizontal unit vector across the rail; the plate's second plane axis.</summary>
    public double AcrossX { get; init; }
    public double AcrossY { get; init; }
    public double AcrossZ { get; init; }
    /// <summary>Unit plate normal, pointing up toward the rail.</summary>
    public double PerpX { get; init; }
    public double PerpY { get; init; }
    public double PerpZ { get; init; }

    /// <summary>Where the post top meets the plate underside, on the post axis.</summary>
    public double CutX { get; init; }
    public double CutY { get; init; }
    public double CutZ { get; init; }

    /// <summary>Pin system line: top on the rail axis, bottom on the plate mid-plane.</summary>
    public double PinTopX { get; init; }
    public double PinTopY { get; init; }
    public double PinTopZ { get; init; }
    public double PinBottomX { get; init; }
    public double PinBottomY { get; init; }
    public double PinBottomZ { get; init; }

    /// <summary>From the pin top down to the rail underside, along the pin.</summary>
    public double PinShortenAtRailMm { get; init; }
    /// <summary>From the pin bottom up to the plate top face, along the pin.</summary>
    public double PinShortenAtPlateMm { get; init; }
}
