using NorbeZa.Models;

namespace NorbeZa.Calculations;

/// <summary>
/// Counts and faults from <see cref="HandrailCapPlateCalculator.AuditInterfaces"/>. The totals
/// count raking caps only; faults are listed for every cap.
/// </summary>
public sealed class HandrailCapInterfaceAudit
{
    public IReadOnlyList<string> Faults { get; init; } = Array.Empty<string>();
    public int PostTopTotal { get; init; }
    public int PostTopFitted { get; init; }
    public int PinBottomTotal { get; init; }
    public int PinBottomFitted { get; init; }
    public int PinTopTotal { get; init; }
    public int PinTopFitted { get; init; }
    /// <summary>Largest height of a raking post top above its plate underside (0 when none).</summary>
    public double ProjectionAbovePlateMm { get; init; }
}

/// <summary>
/// Top-mount handrail caps: a 5 mm plate on each post centre, its top face 60 mm clear under the
/// CHS and parallel to it, and a vertical Ø16 pin from the plate to the rail. On a rake the post
/// top and the pin bottom are cut on the cap plane and the pin top against the CHS; on a level
/// rail both pin ends are shortened square.
/// </summary>
public static class HandrailCapPlateCalculator
{
    public const double PlateThicknessMm = 5.0;
    public const double ClearUnderRailMm = 60.0;
    public const double PinDiameterMm = 16.0;

    /// <summary>|DirZ| above this (about 0.3°) counts as a raking rail.</summary>
    public const double RakeDirZTolerance = 0.005;

    /// <summary>How far in plan the rail axis may pass from the post centre (half an SHS50).</summary>
    public const double PlanToleranceMm = 25.0;

    /// <summary>Interfaces that miss by more than this are faults.</summary>
    public const double FitToleranceMm = 0.5;

    private const double MinPostLengthMm = 20.0;

    /// <summary>
    /// One cap per post on a top-mounted side that has a rail over it. Posts without a rail
    /// overhead, or too short to reach the plate, get none.
    /// </summary>
    public static IReadOnlyList<HandrailCapDetail> Build(
        IReadOnlyList<HandrailPostSpec> posts,
        IReadOnlyList<HandrailSegment> rails,
        bool leftTopMount,
        bool rightTopMount,
        double chsOuterDiameterMm)
    {
        ArgumentNullException.ThrowIfNull(posts);
        ArgumentNullException.ThrowIfNull(rails);
        if (!leftTopMount && !rightTopMount) return Array.Empty<HandrailCapDetail>();

        double r = (chsOuterDiameterMm > 0 ? chsOuterDiameterMm : TopHandrailCalculator.DefaultChsOuterDiameterMm) * 0.5;
        double kTop = r + ClearUnderRailMm;
        double kMid = kTop + PlateThicknessMm * 0.5;
        double kBottom = kTop + PlateThicknessMm;

        var caps = new List<HandrailCapDetail>();
        foreach (HandrailPostSpec post in posts)
        {
            if (post.IsLeft ? !leftTopMount : !rightTopMount) continue;

            // The highest rail over the post: a loop return that ends on the post at knee height
            // is not the rail the cap carries.
            int index = FindRailOver(rails, post.IsLeft, post.CenterX, post.CenterY, double.NaN, out double railZ);
            if (index < 0) continue;

            HandrailSegment seg = rails[index];
            (double ux, double uy, double uz) = Unit(seg.EndX - seg.StartX, seg.EndY - seg.StartY, seg.EndZ - seg.StartZ);
            if (uz < 0) (ux, uy, uz) = (-ux, -uy, -uz);
            double plan = Math.Sqrt(ux * ux + uy * uy);
            double ax = -uy / plan, ay = ux / plan;
            // The plate normal u × across points up for any rail that is not vertical.
            (double nx, double ny, double nz) = Unit(-uz * ay, uz * ax, ux * ay - uy * ax);
            if (nz < 0) (nx, ny, nz) = (-nx, -ny, -nz);

            // Offsets measured square to the rail become vertical offsets on the post axis by 1/nz.
            double plateTopZ = railZ - kTop / nz;
            double plateZ = railZ - kMid / nz;
            double undersideZ = railZ - kBottom / nz;
            if (undersideZ <= post.PostBottomZ + MinPostLengthMm) continue;

            double shs = post.ShsSizeMm > 1 ? post.ShsSizeMm : HandrailPostCalculator.DefaultShsSizeMm;
            caps.Add(new HandrailCapDetail
            {
                IsLeft = post.IsLeft,
                PostX = post.CenterX,
                PostY = post.CenterY,
                PlateX = post.CenterX,
                PlateY = post.CenterY,
                PlateZ = plateZ,
                PlateTopZ = plateTopZ,
                // On a rake the plate is longer so that its plan covers the post.
                PlateAlongMm = shs / nz,
                PlateAcrossMm = shs,
                DirX = ux,
                DirY = uy,
                DirZ = uz,
                AcrossX = ax,
                AcrossY = ay,
                AcrossZ = 0,
                PerpX = nx,
                PerpY = ny,
                PerpZ = nz,
                CutX = post.CenterX,
                CutY = post.CenterY,
                CutZ = undersideZ,
                PinTopX = post.CenterX,
                PinTopY = post.CenterY,
                PinTopZ = railZ,
                PinBottomX = post.CenterX,
                PinBottomY = post.CenterY,
                PinBottomZ = plateZ,
                PinShortenAtRailMm = r / nz,
                PinShortenAtPlateMm = PlateThicknessMm * 0.5 / nz,
            });
        }

        return caps;
    }

    public static bool IsRaking(double dirZ) => Math.Abs(dirZ) > RakeDirZTolerance;

    /// <summary>On a rake the pin top is cut against the CHS and its bottom on the plate.</summary>
    public static bool CutTopAgainstRail(double dirZ) => IsRaking(dirZ);

    /// <summary>
    /// How much to take off a level-capped post so its top meets the plate underside; 0 without a
    /// cap or when the post already stops below it.
    /// </summary>
    public static double PostSolidShortenMm(HandrailCapDetail? cap, double cx, double cy, double topZ, double bottomZ)
    {
        if (cap is null) return 0;
        double underside = FaceZAt(cap, cx, cy, -PlateThicknessMm * 0.5);
        if (double.IsNaN(underside)) return 0;
        return Math.Clamp(topZ - underside, 0, Math.Max(0, topZ - bottomZ));
    }

    /// <summary>
    /// How far a raking post runs above the plate underside on its axis, so that its uphill face
    /// still reaches the plate before the cut: half the SHS times the slope.
    /// </summary>
    public static double RakePostTopExtensionMm(HandrailCapDetail? cap, double halfShs)
    {
        if (cap is null || !IsRaking(cap.DirZ) || cap.PerpZ <= 1e-9) return 0;
        double slope = Math.Sqrt(cap.PerpX * cap.PerpX + cap.PerpY * cap.PerpY) / cap.PerpZ;
        return Math.Max(0, halfShs) * slope;
    }

    /// <summary>Z of the plate underside on the post axis (NaN without a cap).</summary>
    public static double UndersideAxisZ(HandrailCapDetail? cap) =>
        cap is null ? double.NaN : FaceZAt(cap, cap.PostX, cap.PostY, -PlateThicknessMm * 0.5);

    /// <summary>
    /// Index in <paramref name="segments"/> of the rail whose axis passes through the pin top,
    /// or -1.
    /// </summary>
    public static int IndexOfRailForPin(HandrailCapDetail cap, IReadOnlyList<HandrailSegment> segments)
    {
        ArgumentNullException.ThrowIfNull(cap);
        ArgumentNullException.ThrowIfNull(segments);
        int index = FindRailOver(segments, cap.IsLeft, cap.PinTopX, cap.PinTopY, cap.PinTopZ, out double z);
        return index >= 0 && Math.Abs(z - cap.PinTopZ) <= 2.0 ? index : -1;
    }

    /// <summary>
    /// Angles in degrees for a BeamShortening whose end face lies in a plane with normal n, on a
    /// beam with axis a and orientation y: the tilt of the face about the beam's Y axis and about
    /// its Z axis (right-hand rule; 0, 0 is a square cut).
    /// </summary>
    public static (double AngleOnY, double AngleOnZ) PlateFaceCutAngles(
        double axisX, double axisY, double axisZ,
        double yX, double yY, double yZ,
        double normalX, double normalY, double normalZ)
    {
        (double xx, double xy, double xz) = Unit(axisX, axisY, axisZ);
        double d = yX * xx + yY * xy + yZ * xz;
        (double yx, double yy, double yz) = Unit(yX - d * xx, yY - d * xy, yZ - d * xz);
        double zx = xy * yz - xz * yy, zy = xz * yx - xx * yz, zz = xx * yy - xy * yx;
        (double nx, double ny, double nz) = Unit(normalX, normalY, normalZ);

        double onX = nx * xx + ny * xy + nz * xz;
        double onY = nx * yx + ny * yy + nz * yz;
        double onZ = nx * zx + ny * zy + nz * zz;
        // The face normal's sign is free; keep it along the beam.
        if (onX < 0) (onX, onY, onZ) = (-onX, -onY, -onZ);
        if (double.IsNaN(onX) || onX < 1e-9) return (0, 0);

        const double deg = 180.0 / Math.PI;
        return (Math.Atan2(-onZ, onX) * deg, Math.Atan2(onY, onX) * deg);
    }

    /// <summary>
    /// Checks how each cap's parts meet: post top on the plate underside, pin bottom on the plate
    /// top face, pin top on the CHS underside 60 mm above that face.
    /// </summary>
    public static HandrailCapInterfaceAudit AuditInterfaces(IReadOnlyList<HandrailCapDetail>? caps)
    {
        if (caps is null || caps.Count == 0) return new HandrailCapInterfaceAudit();

        var faults = new List<string>();
        int raking = 0, postFitted = 0, pinBottomFitted = 0, pinTopFitted = 0;
        double projection = 0;
        foreach (HandrailCapDetail cap in caps)
        {
            bool rake = IsRaking(cap.DirZ);
            if (rake) raking++;
            string tag = $"{(cap.IsLeft ? "LH" : "RH")} cap ({cap.PostX:0},{cap.PostY:0})";
            if (cap.PerpZ <= 1e-6)
            {
                faults.Add(tag + ": plate does not face up to the rail");
                continue;
            }

            double postAbove = cap.CutZ - FaceZAt(cap, cap.CutX, cap.CutY, -PlateThicknessMm * 0.5);
            bool postFits = PlanDistance(cap.CutX, cap.CutY, cap.PostX, cap.PostY) <= 2.0
                            && Math.Abs(postAbove) <= FitToleranceMm;

            double topFace = FaceZAt(cap, cap.PinBottomX, cap.PinBottomY, PlateThicknessMm * 0.5);
            double pinBottomGap = cap.PinBottomZ + cap.PinShortenAtPlateMm - topFace;
            bool pinBottomFits = Math.Abs(pinBottomGap) <= FitToleranceMm
                                 && Math.Abs(cap.PlateTopZ - FaceZAt(cap, cap.PostX, cap.PostY, PlateThicknessMm * 0.5)) <= FitToleranceMm
                                 && OnPlate(cap, cap.PinBottomX, cap.PinBottomY);

            double railUnderside = FaceZAt(cap, cap.PinTopX, cap.PinTopY, PlateThicknessMm * 0.5 + ClearUnderRailMm);
            double pinTopGap = cap.PinTopZ - cap.PinShortenAtRailMm - railUnderside;
            bool pinTopFits = Math.Abs(pinTopGap) <= FitToleranceMm;

            if (!postFits) faults.Add($"{tag}: post top {postAbove:+0.#;-0.#;0} mm from the plate underside");
            if (!pinBottomFits) faults.Add($"{tag}: Ø16 pin bottom {pinBottomGap:+0.#;-0.#;0} mm from the plate top face");
            if (!pinTopFits) faults.Add($"{tag}: Ø16 pin top {pinTopGap:+0.#;-0.#;0} mm from the rail underside");
            if (PlanDistance(cap.PinTopX, cap.PinTopY, cap.PinBottomX, cap.PinBottomY) > FitToleranceMm)
                faults.Add(tag + ": Ø16 pin is not vertical");

            if (!rake) continue;
            if (postFits) postFitted++;
            if (pinBottomFits) pinBottomFitted++;
            if (pinTopFits) pinTopFitted++;
            projection = Math.Max(projection, postAbove);
        }

        return new HandrailCapInterfaceAudit
        {
            Faults = faults,
            PostTopTotal = raking,
            PostTopFitted = postFitted,
            PinBottomTotal = raking,
            PinBottomFitted = pinBottomFitted,
            PinTopTotal = raking,
            PinTopFitted = pinTopFitted,
            ProjectionAbovePlateMm = projection,
        };
    }

    /// <summary>
    /// Same-side rail whose plan line passes within <see cref="PlanToleranceMm"/> of (x, y):
    /// the one nearest <paramref name="preferZ"/> at that point, or the highest when it is NaN.
    /// Vertical pieces are skipped. Returns the index and the rail axis Z there, or -1.
    /// </summary>
    private static int FindRailOver(
        IReadOnlyList<HandrailSegment> rails, bool isLeft, double x, double y, double preferZ, out double zAt)
    {
        int best = -1;
        double bestScore = double.MaxValue, bestInside = double.MinValue;
        zAt = double.NaN;
        for (int i = 0; i < rails.Count; i++)
        {
            HandrailSegment s = rails[i];
            if (s.IsLeft != isLeft) continue;
            double dx = s.EndX - s.StartX, dy = s.EndY - s.StartY;
            double plan2 = dx * dx + dy * dy;
            if (plan2 < 1.0) continue;
            double planLen = Math.Sqrt(plan2);
            double along = ((x - s.StartX) * dx + (y - s.StartY) * dy) / planLen;
            if (along < -1.0 || along > planLen + 1.0) continue;
            double off = Math.Abs((x - s.StartX) * dy - (y - s.StartY) * dx) / planLen;
            if (off > PlanToleranceMm) continue;

            double t = Math.Clamp(along / planLen, 0, 1);
            double z = s.StartZ + (s.EndZ - s.StartZ) * t;
            double score = double.IsNaN(preferZ) ? -z : Math.Abs(z - preferZ);
            // Where two rails meet over a post (a knuckle) the one the post sits further into wins.
            double inside = Math.Min(along, planLen - along);
            if (best < 0 || score < bestScore - FitToleranceMm
                || (score <= bestScore + FitToleranceMm && inside > bestInside))
            {
                best = i;
                bestScore = score;
                bestInside = inside;
                zAt = z;
            }
        }

        return best;
    }

    /// <summary>
    /// Z at plan (x, y) of the plane parallel to the plate at <paramref name="offsetMm"/> along
    /// its normal from the mid-plane.
    /// </summary>
    private static double FaceZAt(HandrailCapDetail cap, double x, double y, double offsetMm)
    {
        if (cap.PerpZ <= 1e-9) return double.NaN;
        double qx = cap.PlateX + cap.PerpX * offsetMm;
        double qy = cap.PlateY + cap.PerpY * offsetMm;
        double qz = cap.PlateZ + cap.PerpZ * offsetMm;
        return qz - (cap.PerpX * (x - qx) + cap.PerpY * (y - qy)) / cap.PerpZ;
    }

    private static bool OnPlate(HandrailCapDetail cap, double x, double y)
    {
        double along = cap.PlateAlongMm > 1 ? cap.PlateAlongMm : 50;
        double across = cap.PlateAcrossMm > 1 ? cap.PlateAcrossMm : 50;
        double dx = x - cap.PlateX, dy = y - cap.PlateY;
        double dirPlan = Math.Sqrt(cap.DirX * cap.DirX + cap.DirY * cap.DirY);
        double a = dirPlan > 1e-9 ? Math.Abs(dx * cap.DirX + dy * cap.DirY) / dirPlan : 0;
        double c = Math.Abs(dx * cap.AcrossX + dy * cap.AcrossY);
        // The plan of the plate is shortened along the rail by the rake.
        return a <= along * dirPlan * 0.5 + FitToleranceMm && c <= across * 0.5 + FitToleranceMm;
    }

    private static double PlanDistance(double x0, double y0, double x1, double y1) =>
        Math.Sqrt((x1 - x0) * (x1 - x0) + (y1 - y0) * (y1 - y0));

    private static (double X, double Y, double Z) Unit(double x, double y, double z)
    {
        double len = Math.Sqrt(x * x + y * y + z * z);
        return len < 1e-12 ? (double.NaN, double.NaN, double.NaN) : (x / len, y / len, z / len);
    }
}
