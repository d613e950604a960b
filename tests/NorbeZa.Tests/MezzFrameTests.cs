/*
 * Places a mezzanine frame from a job file into a saved drawing without opening the command's
 * window, then checks the drawing by layer and object type. The job JSON is read with the
 * command's own serializer options, and MezzGridCalculator turns it into a member plan. Place then
 * runs the placement steps in order: erase the stored last run when replacing, create the members
 * while a capture records new handles, place the grid text, then store the handle set and the job.
 * The update test relies on that stored run, and the refusal test drives the real PlaceFromJob
 * with scripted answers.
 */
using System.Reflection;
using System.Text.Json;
using NorbeZa.AdvanceSteel;
using NorbeZa.Mezz3D;

namespace NorbeZa.Tests;

/// <summary>
/// APMEZZ3DPLACE / APMEZZ3DUPDATE past Mezz3DCommands.PlaceCore (it names MezzLiveWindow, a WPF
/// type): the job file read as the command reads it, then the calls PlaceCore makes, in its order.
/// </summary>
public sealed class MezzFrameTests() : TestDrawing("MezzFrame")
{
    /// <summary>The job file as APMEZZ3DPLACE reads it (its own JSON options).</summary>
    private static MezzGridInput ReadJob(string path)
    {
        // JsonOptions is non-public, so reflection fetches it so the test parses the job with the
        // command's exact settings. If the method is renamed or given parameters, GetMethod
        // returns null and the null-forgiving operator turns that into a NullReferenceException
        // rather than an assertion failure.
        var options = (JsonSerializerOptions)typeof(Mezz3DCommands)
            .GetMethod("JsonOptions", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, null)!;
        // Only well-formed job files reach this helper; the JSON text "null" would yield null
        // here, which the refusal test leaves to the command instead.
        return JsonSerializer.Deserialize<MezzGridInput>(File.ReadAllText(path), options)!;
    }

    /// <summary>What PlaceCore does once its checks pass: replace last, create, grid text, store the run.</summary>
    private static (MezzFrameCreator.PlaceResult Result, int Labels) Place(Document doc, MezzGridInput input)
    {
        // A plan with no members carries only a message, for example "Wall rectangle too small".
        // Asserting NotEmpty makes such a job fail here instead of quietly placing nothing.
        var calc = MezzGridCalculator.Build(input);
        Assert.NotEmpty(calc.Members);
        // The stored run is erased before the capture starts, so the handles the capture collects
        // belong only to this placement.
        if (input.ReplaceLast)
            MezzLastRunStore.EraseStored(doc);

        // The capture is disposed when Place returns, but Finish is read inside the union below,
        // while the capture is still open.
        using var capture = new CadCreatedHandleCapture(doc);
        var result = MezzFrameCreator.Create(input, calc);
        var textHandles = new List<string>();
        int labels = MezzGridTextPlacer.Place(doc, input, calc, textHandles);
        // Three handle sources overlap: creator results, grid text and captured handles. A
        // case-insensitive set counts a handle once even if two sources report it in different
        // letter case.
        var all = new HashSet<string>(result.EntityHandles.Concat(textHandles).Concat(capture.Finish()),
            StringComparer.OrdinalIgnoreCase);
        // Blank handles are dropped so the stored run holds only real entity handles.
        all.RemoveWhere(string.IsNullOrWhiteSpace);
        MezzLastRunStore.Save(doc, all.ToList());
        // The job is stored beside the handles; LoadJob later gives the update test its starting
        // input.
        MezzLastRunStore.SaveJob(doc, input);
        return (result, labels);
    }

    /// <summary>
    /// Layer names are compared exactly, and only StraightBeam objects on that layer are kept.
    /// </summary>
    private static List<StraightBeam> Beams(Document doc, string layer) =>
        ModelSpace(doc).Where(o => o.Layer == layer).Select(o => o.Obj).OfType<StraightBeam>().ToList();

    [Fact]
    public void PlaceFromJob_6x4mAt3m_ColumnsAtGrid_BeamsWithJobSections_PlatesAndBolts_RunStored()
    {
        var doc = SavedDrawing();
        string jobPath = Mezz3DCommands.JobFilePath;
        // The job path sits in the saved drawing's project folder under Calculation, so the
        // drawing has to be saved before JobFilePath is read.
        Assert.Equal(Path.Combine(_dir, "Mezz_Project", "Calculation", "APMEZZ3D_job.json"), jobPath);
        File.Copy(Path.Combine(DataDir(), "APMEZZ3D_job.json"), jobPath);

        var (result, labels) = Place(doc, ReadJob(jobPath));

        // 5700 x 3700 clear (150 mm off each wall): 2 primary bays x 1 secondary bay, 3 x 2 grid points.
        Assert.Empty(result.Errors);
        // Worked grid: a 6000 x 4000 wall less 150 each side gives columns at x 150, 3000 and 5850
        // and at y 150 and 3850. That is 3 x 2 = 6 columns, and 2 primary spans on each of the 2 y
        // lines gives 4 primaries. Plates, caps and joints are one per column.
        Assert.Equal((6, 4, 11, 6, 6, 6, 6), (result.Columns, result.Primaries, result.Secondaries,
            result.BasePlates, result.TopCaps, result.BaseJoints, result.CapJoints));

        var columns = Beams(doc, "Mezz Columns");
        Assert.Equal(6, columns.Count);
        Assert.All(columns, c => Assert.Equal("SHS120X5", c.ProfSectionName, ignoreCase: true));
        // Order() sorts the tuples by x and then by y, so the expected list is in that order
        // whatever order the columns were created in.
        Assert.Equal(new[] { (150, 150), (150, 3850), (3000, 150), (3000, 3850), (5850, 150), (5850, 3850) },
            columns.Select(c => ((int)Math.Round(c.GetPointAtStart().x), (int)Math.Round(c.GetPointAtStart().y))).Order());
        Assert.All(columns, c => Assert.Equal((0, 3000), (c.GetPointAtStart().z, c.GetPointAtEnd().z)));

        var primaries = Beams(doc, "Mezz Beams");
        Assert.Equal(4, primaries.Count);
        Assert.All(primaries, b => Assert.Equal("UB305X102X25", b.ProfSectionName, ignoreCase: true));
        Assert.All(primaries, b => Assert.Equal(3000, b.GetPointAtStart().z));
        var purlins = Beams(doc, "Mezz Purlins");
        Assert.Equal(11, purlins.Count);
        Assert.All(purlins, b => Assert.Equal("KSB KS2506013", b.ProfSectionName));

        var all = ModelSpace(doc);
        var basePlates = all.Where(o => o.Layer == "Mezz Base plates").Select(o => o.Obj).OfType<Plate>().ToList();
        Assert.Equal(6, basePlates.Count);
        // Length and width are rounded because they are derived doubles; the thickness of 12 is
        // compared exactly.
        Assert.All(basePlates, p => Assert.Equal((300, 300, 12), (Math.Round(p.Length), Math.Round(p.Width), p.Thickness)));
        // Floor fixings: M12 on the plates' top face, 4 holes a plate less the one under the column
        // on each of the 4 corner plates (their plates sit inboard of the column).
        var fixings = all.Select(o => o.Obj).OfType<FinitRectScrewBoltPattern>()
            .Where(b => b.ScrewDiameter == 12 && b.GetCenterPoint().z == 12).ToList();
        // 6 plates x 4 holes = 24, less the 4 corner holes, gives 20.
        Assert.Equal(20, fixings.Count);
        // 150 is half the 300 mm plate, so each fixing must lie within the footprint of some base
        // plate.
        Assert.All(fixings, b => Assert.Contains(basePlates, p =>
            Math.Abs(b.GetCenterPoint().x - p.CenterPoint.x) < 150 && Math.Abs(b.GetCenterPoint().y - p.CenterPoint.y) < 150));
        Assert.All(all.Where(o => o.Obj is FinitRectScrewBoltPattern), o => Assert.Equal("Mezz Bolts", o.Layer));
        Assert.True(labels > 0);
        // The placer's returned count must equal the MText found on the text layer, so it counts
        // only labels it actually created.
        Assert.Equal(labels, all.Count(o => o.Obj is MText && o.Layer == "AP-Mezz-Text"));

        // The store holds every entity of the run, and the job for APMEZZ3DUPDATE / APMEZZ3DLIVE.
        Assert.Equal(all.Select(o => o.Handle).Order(), MezzLastRunStore.Load(doc).Order());
        // The stored job keeps the job's own casing, unlike the section names read back from the
        // beams, which are compared ignoring case.
        Assert.Equal("UB305x102x25", MezzLastRunStore.LoadJob(doc)!.PrimarySection);
    }

    [Fact]
    public void Update_ReplacesLastFrame_FirstObjectsErased_NewFrameAtNewHeight_OtherObjectsKept()
    {
        var doc = SavedDrawing();
        // This beam is written before the first placement, so it is not in the stored run and must
        // survive the replace.
        var other = new StraightBeam("UB305x165x40", new(0, 10000, 0), new(5000, 10000, 0), new(0, 0, 1));
        other.WriteToDb();
        Place(doc, ReadJob(Path.Combine(DataDir(), "APMEZZ3D_job.json")));
        // The first run's handles are kept so the test can later show none of them remain after
        // the update.
        var first = MezzLastRunStore.Load(doc);
        int firstCount = ModelSpace(doc).Count;

        // APMEZZ3DUPDATE: the stored job, a Live window edit (FFL 3541 -> TOS 3500), replace last forced on.
        var job = MezzLastRunStore.LoadJob(doc)!;
        job.ApplyLive(true, true, true, true, true, true, true, true, true, "", "", "", null, 3541, null, null);
        // With ReplaceLast set, Place erases the stored run before creating the raised frame.
        job.ReplaceLast = true;
        Place(doc, job);

        var now = ModelSpace(doc);
        Assert.DoesNotContain(now, o => first.Contains(o.Handle, StringComparer.OrdinalIgnoreCase));
        // The same count shows the new frame has as many entities as the erased one; only its
        // height changed.
        Assert.Equal(firstCount, now.Count);
        Assert.Contains(now, o => o.Obj == other);
        var columns = Beams(doc, "Mezz Columns");
        Assert.Equal(6, columns.Count);
        Assert.All(columns, c => Assert.Equal(3500, c.GetPointAtEnd().z));
        Assert.All(Beams(doc, "Mezz Beams"), b => Assert.Equal(3500, b.GetPointAtStart().z));
        // The store holds every entity except the unrelated beam, hence one fewer than model
        // space.
        Assert.Equal(now.Count - 1, MezzLastRunStore.Load(doc).Count);
    }

    [Fact]
    public void JobFile_Refusals()
    {
        var doc = SavedDrawing();
        string jobPath = Mezz3DCommands.JobFilePath;
        // When json is null the file is left as it is (absent on the first call). Otherwise the
        // file is overwritten, and the command runs with the given answer lines.
        string Job(string? json, params string?[] lines)
        {
            if (json != null)
                File.WriteAllText(jobPath, json);
            return Run(new Mezz3DCommands().PlaceFromJob, lines);
        }
        Assert.Contains("job file not found", Job(null));
        Assert.Contains("could not read job JSON", Job("{ \"WallX2\": 6000, "));
        Assert.Contains("empty job", Job("null"));
        // The "*cancel*" answer ends the rotation prompt, which is only reached once the job
        // parses.
        Assert.Contains("cancelled — no rotation direction", Job("{ \"WallX2\": 6000 }", "*cancel*"));

        // What PlaceCore's checks (it names the WPF Live window) rest on, before anything is erased
        // or created. A given FFL wins over the job's TopZMm 3000: FFL 2541 less the 41 mm set-down is 2500.
        var job = ReadJob(Path.Combine(DataDir(), "APMEZZ3D_job.json"));
        job.FflMm = 2541;
        Assert.Equal(2500, MezzHeightStack.Resolve(job).PrimaryTosMm);
        // A wall rectangle within twice the wall clearance plans nothing.
        var small = MezzGridCalculator.Build(new MezzGridInput { WallX2 = 300, WallY2 = 4000, TopZMm = 3000 });
        Assert.Empty(small.Members);
        Assert.StartsWith("Wall rectangle too small", small.Message);
        // None of the refused runs or the plan checks wrote anything to the drawing.
        Assert.Empty(ModelSpace(doc));
    }

    [Fact]
    public void PlaceFromJob_MalformedBasePlateCatalogue_PlacesFrame_KeepsTheBadFileAside()
    {
        var doc = SavedDrawing();
        string cat = MezzBasePlateLibrary.CatalogPath();
        // The existing catalogue text is kept so the finally block can put it back.
        string? saved = File.Exists(cat) ? File.ReadAllText(cat) : null;
        const string bad = "{ \"Entries\": [ { \"Key\": \"SHS120X5|BP300x12|INT\", ";
        try
        {
            File.WriteAllText(cat, bad);
            var (result, _) = Place(doc, ReadJob(Path.Combine(DataDir(), "APMEZZ3D_job.json")));
            Assert.Equal(6, result.Columns);
            // The malformed file is set aside byte for byte under a ".bad" suffix, and placement
            // still builds all 6 columns.
            Assert.Equal(bad, File.ReadAllText(cat + ".bad"));
            // After the bad file has been moved aside, Load still returns a catalogue.
            Assert.NotNull(MezzBasePlateLibrary.Load());
        }
        finally
        {
            if (saved != null) File.WriteAllText(cat, saved);
            File.Delete(cat + ".bad");
        }
    }

    [Fact]
    public void Decking_PrimariesOff_NoBoardsNoThrow()
    {
        var job = ReadJob(Path.Combine(DataDir(), "APMEZZ3D_job.json"));
        // Secondaries are still planned without primaries, but decking yields no boards and must
        // not throw.
        job.PlacePrimaries = false;
        var grid = MezzGridCalculator.Build(job);
        Assert.Contains(grid.Members, m => m.Role == "Secondary");
        Assert.Empty(MezzDeckingCalculator.Build(job, grid));
    }

    [Fact]
    public void PlaceFromJob_CleatDwgMissing_FallbackPlates_ReachTheirBolts()
    {
        var doc = SavedDrawing();
        var (result, _) = Place(doc, ReadJob(Path.Combine(DataDir(), "APMEZZ3D_job.json")));
        Assert.True(result.Cleats > 0);
        var all = ModelSpace(doc);
        var cleats = all.Where(o => o.Layer == "Mezz Cleats").Select(o => o.Obj).OfType<Plate>().ToList();
        var checks = 0;
        foreach (var bolt in all.Select(o => o.Obj).OfType<FinitRectScrewBoltPattern>())
        {
            // Connected objects are taken at the in-shop assembly location, and a cleat plate
            // counts only if its id is among them.
            bolt.GetConnectedObjects(out var ids, Autodesk.AdvanceSteel.ConstructionTypes.AtomicElement.eAssemblyLocation.kInShop);
            foreach (var plate in cleats.Where(p => ids.Contains(p.GetObjectId())))
            {
                // Along the plate's length (its plane's first axis) the bolt lies within the plate.
                var xs = plate.Vertices.Select(v => plate.CS.ToLocal(v).x).ToList();
                // The bolt centre, in the plate's local frame, must fall within the x range of the
                // plate's own vertices.
                Assert.InRange(plate.CS.ToLocal(bolt.GetCenterPoint()).x, xs.Min(), xs.Max());
                checks++;
            }
        }
        // At least one bolt-cleat pair must have been checked, otherwise the loop's InRange
        // assertion never ran.
        Assert.True(checks > 0);
    }
}
