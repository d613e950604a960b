using Autodesk.AdvanceSteel.CADAccess;
using Autodesk.AdvanceSteel.Modelling;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using NorbeZa.AdvanceSteel;
using NorbeZa.Calculations;
using NorbeZa.Configuration;
using NorbeZa.Models;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace NorbeZa.Tests;

/// <summary>
/// GARNEFENPLACE past StairCommands.CreateStairInModel (it names the WPF stair windows): a
/// straight 3600 mm Part M stair, top-mount both sides, so it gets an intermediate landing. The
/// handrail-posts and landing-columns stages are run with the calls and values that
/// CreateStairInModel uses, on the Advance Steel stand-in.
/// </summary>
public sealed class StairCapAndLandingColumnTests
{
    private static readonly SectionDefaults Sd = SectionDefaults.CreateBuiltIn();

    private static (StairInput Input, NosingLayout Plan, NosingLayout Developed) Stair()
    {
        var input = new StairInput
        {
            FloorToFloorHeightMm = 3600,
            StairWidthMm = 1000,
            PreferredGoingMm = 250,
            MaximumRiserMm = 190,
            LandingLengthMm = 1000,
            RegulationPreset = "Part M",
            RunKind = StairRunKind.Straight,
            RunHeading = StairRunHeading.PlusX,
            HandrailLeft = HandrailMountKind.TopMount,
            HandrailRight = HandrailMountKind.TopMount,
        };
        var geom = StairCalculator.Calculate(input);
        var plan = GeometryCalculator.BuildNosingLayout(0, 0, 0, input, geom, Sd.NosingStripWidthMm,
            FlightSplitCalculator.GetMaxRisersPerFlight(input.RegulationPreset));
        return (input, plan, GeometryCalculator.ToDeveloped(plan));
    }

    private static List<FilerObject> ModelSpace(Document doc)
    {
        var list = new List<FilerObject>();
        using var tr = doc.Database.TransactionManager.StartTransaction();
        var bt = (BlockTable)tr.GetObject(doc.Database.BlockTableId, OpenMode.ForRead);
        var ms = (BlockTableRecord)tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead);
        foreach (ObjectId id in ms)
        {
            if (tr.GetObject(id, OpenMode.ForRead) is AsRepresentation { IsErased: false, AdvanceSteelObject: { } fo })
                list.Add(fo);
        }
        tr.Commit();
        return list;
    }

    [Fact]
    public void TopMountPosts_EachGetsA5mmCapPlateAndAVerticalPinUnderTheRail()
    {
        var doc = AcApp.DocumentManager.Add();
        var (input, plan, dev) = Stair();
        double off = TopHandrailCalculator.PlanOffsetForMountMm(HandrailMountKind.TopMount, 60, 42.4, 10, 10, 50);
        var all = TopHandrailCalculator.Build(dev, 900, 1000, 300, 300, 42.4, 150, off, off);
        all = TopHandrailCalculator.AppendTopMountLoopReturns(all, true, true, 42.4, 150, dev, 300, 900, 1000, 450, 33.7);
        var rails = StairPlanMapper.MapSegments(all, plan);
        var posts = StairPlanMapper.MapPosts(
            HandrailPostCalculator.Build(dev, all, input, 10, 15, 50, 4, 50, 150, 10, 1400, 0, 70, 200), plan);

        var caps = HandrailCapPlateCalculator.Build(posts, rails, true, true, 42.4);
        var (_, _, _, railRefs) = TopHandrailCreator.Create(rails, Sd);
        var made = HandrailPostCreator.Create(posts, Sd, caps);
        var (plates, pins, _, errors) = HandrailCapPlateCreator.Create(caps, Sd, railRefs, rails, made.Posts);

        Assert.Equal(posts.Count, caps.Count);
        Assert.Contains(caps, c => HandrailCapPlateCalculator.IsRaking(c.DirZ));
        Assert.Contains(caps, c => !HandrailCapPlateCalculator.IsRaking(c.DirZ));
        Assert.Equal((caps.Count, caps.Count), (plates, pins));
        Assert.Empty(errors);
        Assert.Empty(HandrailCapPlateCalculator.AuditInterfaces(caps).Faults);

        var model = ModelSpace(doc);
        var capPlates = model.OfType<Plate>().Where(p => p.Layer == "Stair Handrail base plates" && p.Thickness == 5).ToList();
        var pinBeams = model.OfType<StraightBeam>().Where(b => b.ProfName.Contains("RD16")).ToList();
        Assert.Equal(caps.Count, capPlates.Count);
        Assert.Equal(caps.Count, pinBeams.Count);
        foreach (var cap in caps)
        {
            var post = posts.Single(p => p.IsLeft == cap.IsLeft && Math.Abs(p.CenterX - cap.PostX) < 1e-6 && Math.Abs(p.CenterY - cap.PostY) < 1e-6);
            // The plate is centred on the post axis, below the rail axis above that post.
            Assert.Contains(capPlates, p => Near(p.CenterPoint.x, post.CenterX) && Near(p.CenterPoint.y, post.CenterY)
                                            && Near(p.CenterPoint.z, cap.PlateZ) && p.CenterPoint.z < post.PostTopZ - 60);
            Assert.Contains(pinBeams, b => Near(b.GetPointAtStart().x, post.CenterX) && Near(b.GetPointAtEnd().x, post.CenterX)
                                           && Near(b.GetPointAtStart().z, cap.PinTopZ) && Near(b.GetPointAtEnd().z, cap.PlateZ));
        }
    }

    [Fact]
    public void IntermediateLanding_ColumnsStandOnBasePlatesWithEndPlatesBoltedToBothFlights()
    {
        var doc = AcApp.DocumentManager.Add();
        var (_, plan, dev) = Stair();
        var stringers = StairPlanMapper.AttachStringerFrames(StringerPlateCalculator.Build(dev, 10, 250, 15, 250, 200, 70), plan);
        var (_, _, stringerRefs) = StringerPlateCreator.Create(stringers, Sd, new List<CreatedStringerRef>(), new List<CreatedStringerRef>());
        var columns = StairPlanMapper.MapColumns(
            LandingSupportColumnCalculator.Build(dev, 10, 250, 15, 80, 5, 200, 10, 220, 120, 10, endPlateBelowStringerMm: 0, atLandingEnd: false),
            plan);

        var (made, basePlates, endPlates, holdBolts, profile, errors) = LandingSupportColumnCreator.Create(columns, Sd, stringerRefs);

        Assert.Equal(2, columns.Count);
        Assert.Empty(errors);
        // Two M16 pairs per end plate: one pair into each flight's stringer at the landing split.
        Assert.Equal((2, 2, 2, 4), (made, basePlates, endPlates, holdBolts));
        Assert.Contains("SHS80X5", profile);

        var model = ModelSpace(doc);
        var shs = model.OfType<StraightBeam>().Where(b => b.Layer == "Stair Columns").ToList();
        var bps = model.OfType<Plate>().Where(p => p.Layer == "Stair Base plates").ToList();
        var eps = model.OfType<Plate>().Where(p => p.Layer == "Stair Column plates").ToList();
        foreach (var c in columns)
        {
            Assert.Contains(shs, b => Near(b.GetPointAtStart().x, c.CenterX) && Near(b.GetPointAtStart().y, c.CenterY)
                                      && Near(b.GetPointAtStart().z, c.FflZ + 10) && Near(b.GetPointAtEnd().z, c.ColumnTopZ));
            // Base plate 200 square, its mid-plane half of its 10 mm above FFL.
            Assert.Contains(bps, p => p.Vertices.All(v => Near(v.z, c.FflZ + 5)) && p.Thickness == 10
                                      && Near(p.Vertices.Max(v => v.x) - p.Vertices.Min(v => v.x), 200));
            // End plate in the vertical plane 5 mm off the stringer's inner face, up to the column top.
            Assert.Contains(eps, p => p.Vertices.All(v => Near(v.y, c.EndPlateMidY)) && Near(p.Vertices.Max(v => v.z), c.ColumnTopZ));
        }
        Assert.Equal(4, model.OfType<FinitRectScrewBoltPattern>().Count(b => b.Layer == "Stair Bolts"));
    }

    private static bool Near(double a, double b) => Math.Abs(a - b) < 0.01;
}
