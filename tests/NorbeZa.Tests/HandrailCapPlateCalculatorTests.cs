using NorbeZa.Calculations;
using NorbeZa.Models;

namespace NorbeZa.Tests;

/// <summary>
/// Top-mount cap plates and Ø16 pins on a made-up stair: LH rail rising 3 in 4 (cos 0.8) from
/// X 0 to 3000, then a level landing rail at Z 3150 to X 4000, with a knee-height loop return
/// ending on the landing post. CHS 42.4, so the rail radius is 21.2.
/// </summary>
public sealed class HandrailCapPlateCalculatorTests
{
    private const double R = 21.2;

    private static readonly HandrailSegment[] Rails =
    {
        Seg("Flight", true, 0, 0, 900, 3000, 0, 3150),
        Seg("Landing", true, 3000, 0, 3150, 4000, 0, 3150),
        Seg("TopReturn", true, 4300, 0, 2600, 3500, 0, 2600),
        Seg("Flight", false, 0, 1000, 900, 3000, 1000, 3150),
    };

    private static readonly HandrailPostSpec[] Posts =
    {
        Post(true, 1000, 0),
        Post(true, 3500, 0),
        Post(true, 6000, 0),
        Post(false, 1000, 1000),
    };

    private static IReadOnlyList<HandrailCapDetail> BuildLeftTopMount() =>
        HandrailCapPlateCalculator.Build(Posts, Rails, leftTopMount: true, rightTopMount: false, chsOuterDiameterMm: 42.4);

    [Fact]
    public void Build_CapsOnlyTopMountPostsUnderARail_AndPinFindsTheTopRailNotTheLoopReturn()
    {
        var caps = BuildLeftTopMount();

        Assert.Equal(new[] { 1000.0, 3500.0 }, caps.Select(c => c.PostX));
        Assert.All(caps, c => Assert.True(c.IsLeft));
        Assert.Equal(1, HandrailCapPlateCalculator.IndexOfRailForPin(caps[1], Rails));
        Assert.Equal(0, HandrailCapPlateCalculator.IndexOfRailForPin(caps[0], Rails));
        Assert.Empty(HandrailCapPlateCalculator.Build(Posts, Rails, false, false, 42.4));
    }

    [Fact]
    public void Build_LevelRail_FlatPlate60ClearUnderTheChs_PinShortenedSquareToBothFaces()
    {
        var cap = BuildLeftTopMount()[1];

        Assert.False(HandrailCapPlateCalculator.IsRaking(cap.DirZ));
        Assert.False(HandrailCapPlateCalculator.CutTopAgainstRail(cap.DirZ));
        Assert.Equal(1.0, cap.PerpZ, 9);
        Assert.Equal(3150 - R - 60, cap.PlateTopZ, 6);
        Assert.Equal(3500, cap.PlateX, 6);
        Assert.Equal(50, cap.PlateAlongMm, 6);
        // Pin from the rail axis, shortened to the CHS underside and to the plate top face.
        Assert.Equal(3150, cap.PinTopZ, 6);
        Assert.Equal(3150 - R, cap.PinTopZ - cap.PinShortenAtRailMm, 6);
        Assert.Equal(cap.PlateTopZ, cap.PinBottomZ + cap.PinShortenAtPlateMm, 6);
        // The post stops on the 5 mm plate's underside.
        Assert.Equal(R + 60 + 5, HandrailCapPlateCalculator.PostSolidShortenMm(cap, 3500, 0, 3150, 0), 6);
        Assert.Equal(0, HandrailCapPlateCalculator.PostSolidShortenMm(null, 3500, 0, 3150, 0));
        Assert.Equal((0.0, 0.0), HandrailCapPlateCalculator.PlateFaceCutAngles(
            0, 0, -1, cap.AcrossX, cap.AcrossY, cap.AcrossZ, cap.PerpX, cap.PerpY, cap.PerpZ));
    }

    [Fact]
    public void Build_RakingRail_PlateFollowsTheRake_PostAndPinCutOnTheCapPlane()
    {
        var cap = BuildLeftTopMount()[0];
        double railZ = 900 + 1000 * 0.75;

        Assert.True(HandrailCapPlateCalculator.IsRaking(cap.DirZ));
        Assert.True(HandrailCapPlateCalculator.CutTopAgainstRail(cap.DirZ));
        Assert.Equal(0.6, cap.DirZ, 9);
        Assert.Equal(0.8, cap.PerpZ, 9);
        // 60 clear square to the rail is 75 on the vertical pin.
        Assert.Equal(railZ - (R + 60) / 0.8, cap.PlateTopZ, 6);
        Assert.Equal(75, cap.PinTopZ - cap.PinShortenAtRailMm - (cap.PinBottomZ + cap.PinShortenAtPlateMm), 6);
        Assert.Equal(50 / 0.8, cap.PlateAlongMm, 6);
        Assert.Equal(railZ - (R + 65) / 0.8, HandrailCapPlateCalculator.UndersideAxisZ(cap), 6);
        Assert.Equal(HandrailCapPlateCalculator.UndersideAxisZ(cap), cap.CutZ, 6);
        Assert.Equal(25 * 0.75, HandrailCapPlateCalculator.RakePostTopExtensionMm(cap, 25), 6);
        Assert.Equal(0, HandrailCapPlateCalculator.RakePostTopExtensionMm(BuildLeftTopMount()[1], 25));

        var (onY, onZ) = HandrailCapPlateCalculator.PlateFaceCutAngles(
            0, 0, -1, cap.AcrossX, cap.AcrossY, cap.AcrossZ, cap.PerpX, cap.PerpY, cap.PerpZ);
        Assert.Equal(Math.Atan2(3, 4) * 180 / Math.PI, Math.Abs(onY), 6);
        Assert.Equal(0, onZ, 6);
    }

    [Fact]
    public void AuditInterfaces_BuiltCapsFit_MovedPartsAreFaults()
    {
        var caps = BuildLeftTopMount();

        var ok = HandrailCapPlateCalculator.AuditInterfaces(caps);
        Assert.Empty(ok.Faults);
        Assert.Equal((1, 1, 1, 1, 1, 1), (ok.PostTopTotal, ok.PostTopFitted, ok.PinBottomTotal, ok.PinBottomFitted, ok.PinTopTotal, ok.PinTopFitted));
        Assert.Equal(0, ok.ProjectionAbovePlateMm, 6);

        var rake = caps[0];
        var bad = HandrailCapPlateCalculator.AuditInterfaces(new[]
        {
            rake with { CutZ = rake.CutZ + 4, PinBottomZ = rake.PinBottomZ + 3 },
            caps[1] with { PinShortenAtRailMm = 0 },
        });
        Assert.Equal(3, bad.Faults.Count);
        Assert.Equal((1, 0, 0, 1), (bad.PostTopTotal, bad.PostTopFitted, bad.PinBottomFitted, bad.PinTopFitted));
        Assert.Equal(4, bad.ProjectionAbovePlateMm, 6);
        Assert.Contains(bad.Faults, f => f.StartsWith("LH cap (3500,0): Ø16 pin top"));
    }

    private static HandrailSegment Seg(string kind, bool left, double x0, double y0, double z0, double x1, double y1, double z1) =>
        new() { Kind = kind, IsLeft = left, StartX = x0, StartY = y0, StartZ = z0, EndX = x1, EndY = y1, EndZ = z1 };

    private static HandrailPostSpec Post(bool left, double x, double y) =>
        new() { IsLeft = left, CenterX = x, CenterY = y, PostBottomZ = 0, PostTopZ = 3000, ShsSizeMm = 50, ShsWallMm = 4 };
}
