using Autodesk.AdvanceSteel.CADAccess;
using Autodesk.AdvanceSteel.ConstructionHelper;
using Autodesk.AdvanceSteel.Geometry;
using NorbeZa.AdvanceSteel;
using NorbeZa.AdvanceSteel.CameraOutput;
using NorbeZa.Calculations;
using NorbeZa.Commands;

namespace NorbeZa.Tests;

/// <summary>
/// GA and stair camera setup, the query catalogues, camera preparation for Cam2Model and the
/// drawing processes behind APSDRAWINGS' window. Catalogues from data/GaCamera are placed in a temp working
/// directory under the Windows path the code names (a relative file name on Linux).
/// </summary>
public sealed class GaCameraTests() : TestDrawing("GaCamera", workInDir: true)
{
    private void Place(string dataFile, string windowsPath) => File.Copy(Path.Combine(DataDir(), dataFile), windowsPath);

    private Document NewDrawing(string name = "Cams.dwg") => AcApp.DocumentManager.Add(Path.Combine(_dir, name));

    private static Autodesk.AutoCAD.DatabaseServices.ObjectId AcadId(Document doc, FilerObject fo)
    {
        Assert.True(doc.Database.TryGetObjectId(new Handle(Convert.ToInt64(fo.Handle, 16)), out var id));
        return id;
    }

    [Fact]
    public void GaSetup_CreatesLayersAndCameras_SecondRunAddsNone()
    {
        Document doc = NewDrawing();
        var commands = new GaSetupCommands();

        commands.SetupGaCameras();
        commands.SetupGaCameras();

        List<Camera> cams = Parts<Camera>();
        Assert.Equal(23, cams.Count);
        Assert.Equal(23, cams.Select(c => c.Description).Distinct().Count());
        Assert.Contains("Created 0 camera(s), skipped 23 existing.", _out.ToString());
        Camera plan = cams.Single(c => c.Description == "GARMENIX-CAM-Mezz-Plan");
        Point3d at = plan.GetCenterPoint();
        Assert.Equal(("Cameras Mezz", 50.0, 0.0, 0.0, 8000.0), (plan.Layer, plan.Scale, at.x, at.y, at.z));
        // The rear elevation looks along -Y, so its screen X runs along -X (not mirrored).
        cams.Single(c => c.Description == "GARMENIX-CAM-Mezz-Elev-Rear").CS.GetCoordSystem(out _, out var rearX, out _, out _);
        Assert.Equal(-1.0, rearX.x, 6);
        using var tr = doc.Database.TransactionManager.StartTransaction();
        var layers = (LayerTable)tr.GetObject(doc.Database.LayerTableId, OpenMode.ForRead);
        Assert.All(new[] { "Cameras", "Cameras Mezz", "Cameras Stair", "DaldeVex Title", "DaldeVex Accent" },
            l => Assert.True(layers.Has(l), l));
    }

    [Fact]
    public void StairSetup_CreatesEightCameras_SharedWithTheGaSet()
    {
        NewDrawing();
        var commands = new GaSetupCommands();

        commands.SetupStairCameras();
        commands.SetupStairCameras();
        Assert.Equal(8, Parts<Camera>().Count);
        Assert.All(Parts<Camera>(), c => Assert.Equal("Cameras Stair", c.Layer));

        commands.SetupGaCameras();
        Assert.Equal(23, Parts<Camera>().Count);
        string output = _out.ToString();
        Assert.Contains("Created 0 camera(s), skipped 8 existing.", output);
        Assert.Contains("Created 15 camera(s), skipped 8 existing.", output);
    }

    [Fact]
    public void QueryCatalogues_PrintTheirEntries()
    {
        Place("ga_queries.json", GaSetupCommands.CatalogPath);
        Place("stair_queries.json", GaSetupCommands.StairCatalogPath);
        NewDrawing();
        var commands = new GaSetupCommands();

        commands.ShowQueryCatalogue();
        commands.ShowStairQueryCatalogue();

        string output = _out.ToString();
        Assert.Contains("=== GARMENIX GA Queries ===\n  GARMENIX-GA-Mezz-Frame\n    Mezz columns and beams\n  GARMENIX-GA-Mezz-Decking\n", output);
        Assert.Contains("  GARMENIX-SET-Mezz-GA (2 cameras)\n", output);
        Assert.Contains("=== GARMENIX Stair Queries ===\n  GARMENIX-GA-Stair-Stringers\n", output);
        Assert.Contains("  GARMENIX-SET-Stair-GA (1 cameras)\n", output);
    }

    [Fact]
    public void QueryCatalogue_Missing_SaysSoWithItsPath()
    {
        NewDrawing();

        new GaSetupCommands().ShowQueryCatalogue();

        Assert.Contains("APSGAQUERIES: catalogue missing:\n  " + GaSetupCommands.CatalogPath + "\n", _out.ToString());
        Assert.DoesNotContain("Camera sets:", _out.ToString());
    }

    /// <summary>A saved drawing with an unstyled camera, a styled one, a "None"-typed one and a beam.</summary>
    private (Document Doc, Camera Plain, Camera Styled, Camera None, StraightBeam Beam) CameraModel()
    {
        Document doc = NewDrawing();
        var cs = new Matrix3d(new Point3d(0, 0, 5000), Vector3d.kXAxis, Vector3d.kYAxis, Vector3d.kZAxis);
        var plain = new Camera(cs) { Description = "plain" };
        var styled = new Camera(cs) { Description = "styled", DetailStyle = 31000, DetailStyleLocation = 1, CameraType = "Detail" };
        var none = new Camera(cs) { Description = "none", CameraType = "None" };
        var beam = new StraightBeam("UB305x165x40", new Point3d(0, 0, 0), new Point3d(5000, 0, 0), Vector3d.kZAxis);
        foreach (FilerObject fo in new FilerObject[] { plain, styled, none, beam })
            fo.WriteToDb();
        doc.Database.SaveAs(doc.Name, DwgVersion.Current);
        return (doc, plain, styled, none, beam);
    }

    [Fact]
    public void Cam2ModelPrep_FromPickFile_StylesUnsetCameras_RewritesFile()
    {
        var m = CameraModel();
        string pickFile = Path.Combine(_dir, Cam2ModelCommands.PickFileName);
        File.WriteAllLines(pickFile, new[] { m.Plain.Handle, m.Styled.Handle, m.Beam.Handle, "zz" });

        new Cam2ModelCommands().Prep();

        Assert.Equal((28150, 2, "Overview"), (m.Plain.DetailStyle, m.Plain.DetailStyleLocation, m.Plain.CameraType));
        Assert.Equal((31000, 1, "Detail"), (m.Styled.DetailStyle, m.Styled.DetailStyleLocation, m.Styled.CameraType));
        Assert.Equal(new[] { m.Plain.Handle, m.Styled.Handle }, File.ReadAllLines(pickFile));
        Assert.Contains("2 camera(s), 1 already had a style, 1 set to AP Model Space. 1 had no type, set to Overview.", _out.ToString());
    }

    [Fact]
    public void Cam2ModelPrep_ImpliedSelectionWinsOverPickFile()
    {
        var m = CameraModel();
        string pickFile = Path.Combine(_dir, Cam2ModelCommands.PickFileName);
        File.WriteAllLines(pickFile, new[] { m.Plain.Handle });
        m.Doc.Editor.SetImpliedSelection(new[] { AcadId(m.Doc, m.None), AcadId(m.Doc, m.Beam) });

        new Cam2ModelCommands().Prep();

        Assert.Equal((28150, "Overview"), (m.None.DetailStyle, m.None.CameraType));
        Assert.Equal((0, ""), (m.Plain.DetailStyle, m.Plain.CameraType));
        Assert.Equal(new[] { m.None.Handle }, File.ReadAllLines(pickFile));
        Assert.Equal(new[] { AcadId(m.Doc, m.None) }, m.Doc.Editor.SelectImplied().Value.GetObjectIds());
    }

    /// <summary>APSDRAWINGS past its window: the saved project, the catalogue where the code looks, the chosen option run.</summary>
    private (Document Doc, DrawingProcessCatalog Catalog, CameraOutputRequest Request) BehindDrawingsWindow()
    {
        var m = CameraModel();
        Place("drawing_processes.json", DrawingProcessCatalog.DefaultPath);
        Assert.True(DaldeVexProjectEnsure.TryEnsureSavedProject(m.Doc, m.Doc.Editor, out var paths));
        var catalog = DrawingProcessCatalog.Load();
        return (m.Doc, catalog, CameraOutputRequest.FromProjectPaths(paths, m.Doc.Database.Filename));
    }

    [Fact]
    public void Drawings_ChosenGaOption_QueuesItsProcess_CreatesOutputFolder()
    {
        var (doc, catalog, request) = BehindDrawingsWindow();
        DrawingProcessOption option = catalog.Find("GA-A1")!;

        CameraOutputResult result = CameraOutputPipeline.Execute(doc, doc.Editor, option, request);

        string folder = Path.Combine(_dir, "Cams_Project", "PDF GA");
        Assert.Equal((false, true, "_AstM4CommDetailingProc_ GA 1 "), (result.Handled, result.Success, result.QueuedCommandLine));
        Assert.Equal("Queued Advance Steel drawing process GA 1; plot the PDFs into " + folder + ".", result.Summary);
        Assert.True(Directory.Exists(folder));
    }

    [Fact]
    public void Drawings_OptionNeedingSelection_RefusedWithoutCameras_QueuedWithThem()
    {
        var (doc, catalog, request) = BehindDrawingsWindow();
        DrawingProcessOption option = catalog.Find("ga-stair")!;

        CameraOutputResult refused = CameraOutputPipeline.Execute(doc, doc.Editor, option, request);
        doc.Editor.SetImpliedSelection(new[] { AcadId(doc, Parts<Camera>()[0]) });
        CameraOutputResult queued = CameraOutputPipeline.Execute(doc, doc.Editor, option, request);

        Assert.Equal((true, false, null), (refused.Handled, refused.Success, refused.QueuedCommandLine));
        Assert.Equal("Stair GA cameras needs the cameras: select them in the model, then run APSDRAWINGS again.", refused.Summary);
        Assert.Equal("_AstM4CommDetailingProc_ GA 3 ", queued.QueuedCommandLine);
        Assert.Contains("for 1 selected object(s)", queued.Summary);
    }

    [Theory]
    [InlineData("""{"options":[{"id":"f1","kind":"Fab","title":"Parts","processGroup":"Fab","processId":2}]}""",
        "Drawing process catalogue has no GA option.")]
    [InlineData("""{"options":[{"id":"GA-1","kind":"Ga","title":"GA","processGroup":"GA","processId":1},{"id":"ga-1","kind":"Fab","title":"Parts","processGroup":"Fab","processId":2}]}""",
        "Duplicate drawing option 'ga-1'.")]
    public void DrawingCatalogue_Bad_IsRefusedWithItsMessage(string json, string message)
    {
        string path = Path.Combine(_dir, "processes.json");
        File.WriteAllText(path, json);

        var ex = Assert.Throws<InvalidDataException>(() => DrawingProcessCatalog.Load(path));

        Assert.Equal(message, ex.Message);
    }
}
