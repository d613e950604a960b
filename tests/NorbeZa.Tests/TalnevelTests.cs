using System.Text.Json;
using NorbeZa.AdvanceSteel;
using NorbeZa.Talnevel;

namespace NorbeZa.Tests;

/// <summary>
/// APTALNEVELPLACE / APTALNEVELUPDATE past TalnevelCommands.PlaceCore (it names TalnevelLiveWindow,
/// a WPF type): the job file read as the command reads it, then the calls PlaceCore makes, in its order.
/// </summary>
public sealed class TalnevelTests() : TestDrawing("Talnevel")
{
    /// <summary>The job as APTALNEVELPLACE reads it.</summary>
    private static TalnevelInput ReadJob(string path) =>
        JsonSerializer.Deserialize<TalnevelInput>(File.ReadAllText(path),
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!;

    /// <summary>What PlaceCore does once the layout has two posts: replace last, capture, create, store the run.</summary>
    private static (TalnevelResult Layout, TalnevelCreator.PlaceResult Result, TalnevelLastRunStore.EraseOutcome Erased)
        Place(Document doc, TalnevelInput input)
    {
        TalnevelResult layout = TalnevelCalculator.Build(input);
        Assert.True(layout.Posts.Count >= 2, layout.Message);
        var erased = input.ReplaceLast ? TalnevelLastRunStore.EraseStored(doc) : default;
        using var capture = TalnevelLastRunStore.BeginCapture(doc);
        var result = TalnevelCreator.Create(input, layout);
        var handles = new HashSet<string>(capture.Finish(), StringComparer.OrdinalIgnoreCase);
        TalnevelLastRunStore.Save(doc, handles.ToList());
        TalnevelLastRunStore.SaveJob(doc, input);
        return (layout, result, erased);
    }

    private static List<T> On<T>(Document doc, string layer) =>
        ModelSpace(doc).Where(o => o.Layer == layer).Select(o => o.Obj).OfType<T>().ToList();

    private static (double X, double Y, double Z) Xyz(Autodesk.AdvanceSteel.Geometry.Point3d p) =>
        (Math.Round(p.x, 1), Math.Round(p.y, 1), Math.Round(p.z, 1));

    [Fact]
    public void PlaceFromJob_Norlatra4m_PostsAt1200_TopMidRailsAndRisers_KickPlates_FittingFallbacks_RunStored()
    {
        var doc = SavedDrawing();
        string jobPath = TalnevelCommands.JobFilePath;
        Assert.Equal(Path.Combine(_dir, "Mezz_Project", "Calculation", "APTALNEVEL_job.json"), jobPath);
        File.Copy(Path.Combine(DataDir(), "APTALNEVEL_job.json"), jobPath);

        var (layout, result, _) = Place(doc, ReadJob(jobPath));

        // 4000 mm run, loops both ends (200 mm insets): 3600 / 1500 -> 3 bays of 1200, 4 posts.
        Assert.Empty(result.Errors);
        Assert.Equal((4, 4, 3, 1, 2, 0, 4, 1), (result.Posts, result.BasePlates, result.TopRails, result.MidRails,
            result.KickPlates, result.Sleeves, result.Elbows, result.KickClamps));
        Assert.Equal(1200, layout.ActualPitchMm, 6);

        // Posts SHS 50 from the base plate (deck 3041 + 8) to 1130 above the deck.
        var posts = On<StraightBeam>(doc, "Mezz Handrail posts");
        Assert.Equal(new[] { (200.0, 0.0, 3049.0), (1400, 0, 3049), (2600, 0, 3049), (3800, 0, 3049) },
            posts.Select(p => Xyz(p.GetPointAtStart())).Order());
        Assert.All(posts, p => Assert.Equal((4171.0, "SHS50X2.5"), (p.GetPointAtEnd().z, p.ProfSectionName)));
        var plates = On<Plate>(doc, "Mezz Handrail posts");
        Assert.Equal(4, plates.Count(p => p.Thickness == 8));
        Assert.Equal(4, plates.Count(p => p.Thickness == 5));
        Assert.Equal(8, On<FinitRectScrewBoltPattern>(doc, "Mezz Bolts").Count);

        // Top rail at 1088 and mid rail at 588 above the deck, 150 mm past each end post to the risers.
        var top = On<StraightBeam>(doc, "Mezz Handrail top");
        Assert.All(top, r => Assert.Equal("Ch33.7x3", r.ProfSectionName));
        Assert.Contains(top, r => Xyz(r.GetPointAtStart()) == (50, 0, 4129) && Xyz(r.GetPointAtEnd()) == (3950, 0, 4129));
        Assert.Equal(new[] { (50.0, 0.0, 3677.0), (3950, 0, 3677) },
            top.Where(r => r.GetPointAtStart().x == r.GetPointAtEnd().x).Select(r => Xyz(r.GetPointAtStart())).Order());
        var mid = Assert.Single(On<StraightBeam>(doc, "Mezz Handrail mid"));
        Assert.Equal(((50.0, 0.0, 3629.0), (3950.0, 0.0, 3629.0)), (Xyz(mid.GetPointAtStart()), Xyz(mid.GetPointAtEnd())));

        // Kick plate post to post in 3000 mm stock; elbows and the kick clamp fall back to CHS legs and a plate.
        Assert.Equal(new[] { 600.0, 3000.0 }, On<Plate>(doc, "Mezz Kick plate").Select(p => Math.Round(p.Length)).Order());
        Assert.Equal(8, On<StraightBeam>(doc, "Mezz Handrail joints").Count);
        Assert.Single(On<Plate>(doc, "Mezz Handrail joints"));

        // The store holds every entity of the run, and the job for APTALNEVELUPDATE / APTALNEVELLIVE.
        Assert.Equal(ModelSpace(doc).Count, TalnevelLastRunStore.EraseStored(doc).Stored);
        Assert.Equal(4000, TalnevelLastRunStore.LoadJob(doc)!.X2);
    }

    [Fact]
    public void PlaceFromJob_Foh3m_CappedAt1100_ChsPosts_GlassBetweenPosts_StainlessBolts()
    {
        var doc = SavedDrawing();
        var (layout, result, _) = Place(doc, ReadJob(Path.Combine(DataDir(), "APTALNEVEL_job_foh.json")));

        // 3000 mm along Y, no loops (100 mm insets): 2800 / 1100 -> 3 bays of 933.3; no mid rail or kick.
        // The Fastec fittings need catalogue DWGs (none here): each is reported and none is counted.
        Assert.NotEmpty(result.Errors);
        Assert.All(result.Errors, e => Assert.EndsWith("FOH fitting could not be placed.", e));
        Assert.Equal((0, 0), (result.Elbows, result.KickClamps));
        Assert.Equal((4, 4, 1, 0, 0, 3), (result.Posts, result.BasePlates, result.TopRails, result.MidRails,
            result.KickPlates, result.GlassPanels));
        Assert.Equal(2800 / 3.0, layout.ActualPitchMm, 6);
        var posts = On<StraightBeam>(doc, "FOH Posts");
        Assert.Equal(new[] { 2100.0, 3033.3, 3966.7, 4900 }, posts.Select(p => Xyz(p.GetPointAtStart()).Y).Order());
        Assert.All(posts, p => Assert.Equal(("Ch48.3x2.6", 3049.0, 4021.0), (p.ProfSectionName, p.GetPointAtStart().z, p.GetPointAtEnd().z)));
        Assert.Equal(4, On<Plate>(doc, "FOH Base plates").Count);
        Assert.Equal(8, On<FinitRectScrewBoltPattern>(doc, "FOH Bolts").Count);
        var rail = Assert.Single(On<StraightBeam>(doc, "Mezz Stainless"));
        Assert.Equal(((0.0, 2100.0), (0.0, 4900.0), "Cc48.3x2"), ((rail.GetPointAtStart().x, rail.GetPointAtStart().y),
            (rail.GetPointAtEnd().x, rail.GetPointAtEnd().y), rail.ProfSectionName));
        // The FOH rail top is 1075.85 above the deck (1088 in the job is the NORLATRA value it replaces).
        Assert.Equal(3041 + 1075.85, rail.GetPointAtEnd().z, 6);
        // One 10 mm pane per bay, 49.15 mm in from each post centre.
        var glass = On<Plate>(doc, "Mezz Glass");
        Assert.Equal(3, glass.Count);
        Assert.All(glass, g => Assert.Equal((10.0, 835.0), (g.Thickness, Math.Round(g.Length))));
        // The Fastec fittings are catalogue parts only (no DWG here): the BOM counts them from the layout.
        Assert.Contains("34.3210.480.S glass clamp × 12  [FOH Clamps]", result.BomLines);
        Assert.Contains("34.0140.486.S weld saddle × 4", result.BomLines);
        Assert.True(TalnevelLastRunStore.LoadJob(doc)!.IsFoh);
    }

    [Fact]
    public void Update_ReplacesLastRun_StoredAndLeftoverErased_OtherObjectsKept_NewSpacing()
    {
        var doc = SavedDrawing();
        var other = new StraightBeam("UB305x165x40", new(0, 0, 3000), new(4000, 0, 3000), new(0, 0, 1));
        other.WriteToDb();
        Place(doc, ReadJob(Path.Combine(DataDir(), "APTALNEVEL_job.json")));
        var first = ModelSpace(doc).Select(o => o.Handle).ToHashSet();
        // A rail copied onto the run by hand (not stored) and one far away on the same layer.
        var copied = new StraightBeam("CHS33.7x3", new(500, 0, 4129), new(1500, 0, 4129), new(0, 0, 1)) { Layer = "Mezz Handrail top" };
        copied.WriteToDb();
        var far = new StraightBeam("CHS33.7x3", new(500, 5000, 4129), new(1500, 5000, 4129), new(0, 0, 1)) { Layer = "Mezz Handrail top" };
        far.WriteToDb();

        // APTALNEVELUPDATE: the stored job, a Live window edit (centres 1000), replace last forced on.
        var job = TalnevelLastRunStore.LoadJob(doc)!;
        job.ApplyLive("NORLATRA", true, true, true, true, true, true, 1000, null, null, null, null, null, null, false);
        job.ReplaceLast = true;
        var (layout, _, erased) = Place(doc, job);

        Assert.Equal((first.Count - 1, 1), (erased.Stored, erased.Leftover));
        var now = ModelSpace(doc);
        Assert.DoesNotContain(now, o => o.Obj != other && first.Contains(o.Handle));
        Assert.Contains(now, o => o.Obj == other);
        Assert.Contains(now, o => o.Obj == far);
        Assert.DoesNotContain(now, o => o.Obj == copied);
        // 3600 / 1000 -> 4 bays of 900, 5 posts.
        Assert.Equal(900, layout.ActualPitchMm, 6);
        Assert.Equal(new[] { 200.0, 1100, 2000, 2900, 3800 },
            On<StraightBeam>(doc, "Mezz Handrail posts").Select(p => Xyz(p.GetPointAtStart()).X).Order());
        Assert.Equal(1000, TalnevelLastRunStore.LoadJob(doc)!.MaxPostCentresMm);
    }

    [Fact]
    public void Refusals_JobFile_ShortRun()
    {
        var doc = SavedDrawing();
        string jobPath = TalnevelCommands.JobFilePath;
        string Job(string? json)
        {
            if (json != null)
                File.WriteAllText(jobPath, json);
            return Run(new TalnevelCommands().PlaceFromJob);
        }
        Assert.Contains("job file not found", Job(null));
        Assert.Contains("could not read job JSON", Job("{ \"X2\": 4000, "));
        Assert.Contains("empty job", Job("null"));

        // Two picks 30 mm apart: the calculator lays out nothing, and the creator refuses it.
        var job = new TalnevelInput { X1 = 0, Y1 = 0, Z1 = 3000, X2 = 30, Y2 = 0, Z2 = 3000 };
        var layout = TalnevelCalculator.Build(job);
        Assert.Empty(layout.Posts);
        Assert.Equal("Run too short (30 mm). Pick two points ≥ 50 mm apart.", layout.Message);
        Assert.Throws<InvalidOperationException>(() => TalnevelCreator.Create(job, layout));
        Assert.Empty(ModelSpace(doc));
    }

    [Fact]
    public void ApplyLive_WindowEdits_MinimumsKeepValues_LoopsOff_FohLimits()
    {
        var job = ReadJob(Path.Combine(DataDir(), "APTALNEVEL_job.json"));
        // Centres under 200 and heights under their minimums leave the values as they were.
        job.ApplyLive("norlatra", false, false, false, true, true, true, 150, null, 90, 40, 10, 15, null, null);
        Assert.True(job.ReplaceLast);
        Assert.Equal(("NORLATRA", false, false, false, false, false), (job.System, job.CreateMidRail, job.CreateKickRail,
            job.CreateLoopEnds, job.LoopLh, job.LoopRh));
        Assert.Equal((1500.0, 1088.0, 588.0, 150.0, 150.0), (job.MaxPostCentresMm, job.RailHeightAboveFflMm,
            job.MidRailHeightAboveFflMm, job.KickHeightMm, job.LoopReturnMm));
        var layout = TalnevelCalculator.Build(job);
        Assert.Equal((4, 1, 0), (layout.Posts.Count, layout.RailSegments.Count, layout.KickSegments.Count));

        // Loops on with neither end ticked loop both ends.
        job.ApplyLive("NORLATRA", true, true, true, false, false, false, 1200, null, 1100, 600, 100, 200, null, null);
        Assert.Equal((true, true, 1200.0, 1100.0, 600.0, 100.0, 200.0), (job.LoopLh, job.LoopRh, job.MaxPostCentresMm,
            job.RailHeightAboveFflMm, job.MidRailHeightAboveFflMm, job.KickHeightMm, job.LoopReturnMm));

        // FOH: centres capped at 1100, no mid rail or kick whatever is ticked, CHS 48.3 posts, corner end posts.
        job.RailHeightAboveFflMm = 1088;
        job.ApplyLive("FOH", true, true, false, true, true, true, 1500, null, null, null, null, null, null, true);
        Assert.Equal(("FOH", false, false, 1100.0, 1075.85, 48.3), (job.System, job.CreateMidRail, job.CreateKickRail,
            job.MaxPostCentresMm, job.RailHeightAboveFflMm, job.PostSizeMm));
        layout = TalnevelCalculator.Build(job);
        Assert.Equal(new[] { "34.1630.486.S", "34.1620.486.S", "34.1620.486.S", "34.1620.486.S", "34.1630.486.S" },
            layout.Posts.Select(p => p.ItemNumber));
        Assert.Empty(layout.KickSegments);
    }
}
