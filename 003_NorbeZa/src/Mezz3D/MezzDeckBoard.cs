namespace NorbeZa.Mezz3D;

/// <summary>
/// One placed deck board with its product and planform corners.
/// </summary>
public sealed class MezzDeckBoard
{
    public required string ProductKey { get; init; }

    public required string ProductName { get; init; }

    public double X0 { get; init; }

    public double Y0 { get; init; }

    public double X1 { get; init; }

    public double Y1 { get; init; }

    public double TopZMm { get; init; }

    public double ThicknessMm { get; init; }

    public int RowIndex { get; init; }

    public int ColIndex { get; init; }

    public bool Rotated { get; init; }

    /// <summary>Second planform corner — with X0,Y0 and X1,Y1 defines the quad.</summary>
    public double C2X { get; init; }

    public double C2Y { get; init; }

    /// <summary>Third planform corner.</summary>
    public double C3X { get; init; }

    public double C3Y { get; init; }

    /// <summary>Board length (when rotated, the length of edge 0→1).</summary>
    public double LengthAlongJoistCrossMm
    {
        get
        {
            if (!Rotated)
            {
                // Unrotated boards are axis-aligned: length is the x extent of the corners and
                // width the y extent.
                return Math.Abs(X1 - X0);
            }

            // For example, corners (0,0) and (300,400) give a length of 500.
            return Math.Sqrt((X1 - X0) * (X1 - X0) + (Y1 - Y0) * (Y1 - Y0));
        }
    }

    /// <summary>Board width (when rotated, the distance from corner 0 to C3).</summary>
    public double WidthAlongJoistMm
    {
        get
        {
            if (!Rotated)
            {
                return Math.Abs(Y1 - Y0);
            }

            // Width is measured from corner 0 to C3, so C3 must be the corner next to corner 0,
            // not the opposite one.
            return Math.Sqrt((C3X - X0) * (C3X - X0) + (C3Y - Y0) * (C3Y - Y0));
        }
    }
}
