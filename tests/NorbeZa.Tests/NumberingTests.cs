/*
 * Numbers a small saved steel frame and checks the marks, labels, reports and files that the
 * numbering commands produce. MakeModel writes nine parts and saves the drawing. Each test then
 * calls a command method or a service method and reads back the part marks, the MText on the
 * numbering layers, the printed output and the files beside the drawing. The private RunCore
 * method and the static BrowserRequest field are reached by reflection to supply the options a
 * window would otherwise hand over. XDG_DATA_HOME points at a folder inside the test directory for
 * the life of each test, so saved numbering options do not leak between tests.
 */
using System.Reflection;
using Autodesk.AdvanceSteel.ConstructionTypes;
using Autodesk.AdvanceSteel.Geometry;
using NorbeZa.AdvanceSteel;
using NorbeZa.Commands;
using NorbeZa.Diagnostics;

namespace NorbeZa.Tests;

/// <summary>
/// 3D numbering, labels, numbering health and diagnosis, the model browser's work and APDIAG,
/// run through the command methods (or the first method past a WPF window) on a saved stand-in drawing.
/// </summary>
public sealed class NumberingTests : TestDrawing
{
    /// <summary>
    /// The previous value is kept for Dispose; if it was unset, setting it back to null removes the
    /// variable again.
    /// </summary>
    private readonly string? _xdg = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

    public NumberingTests() : base("Numbering")
    {
        // numbering_options.cfg lives in LOCALAPPDATA: an empty one per test, so the defaults apply.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(_dir, "appdata")).FullName);
    }

    /// <summary>
    /// Environment variables are process-wide; the assembly disables parallel test runs, so
    /// restoring here before the base cleanup is enough.
    /// </summary>
    public override void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _xdg);
        base.Dispose();
    }

    /// <summary>A saved drawing: two columns, two primary beams, two equal purlins, two base plates, an end plate.</summary>
    private Dictionary<string, AtomicElement> MakeModel(out Document doc)
    {
        doc = SavedDrawing("Frame.dwg");
        var o = new Point3d(0, 0, 0);
        var parts = new Dictionary<string, AtomicElement>
        {
            ["c-left"] = new StraightBeam("UC203x203x46", o, new Point3d(0, 0, 3000), Vector3d.kXAxis) { Role = "Column" },
            ["c-right"] = new StraightBeam("UC203x203x46", new Point3d(5000, 0, 0), new Point3d(5000, 0, 3000), Vector3d.kXAxis) { Role = "Column" },
            ["p-front"] = new StraightBeam("UB305x165x40", new Point3d(0, 0, 3000), new Point3d(5000, 0, 3000), Vector3d.kZAxis) { Role = "Beam" },
            ["p-back"] = new StraightBeam("UB254x146x31", new Point3d(0, 4000, 3000), new Point3d(5000, 4000, 3000), Vector3d.kZAxis) { Role = "Beam" },
            ["s-1"] = new StraightBeam("SHS50X4", new Point3d(0, 1000, 3000), new Point3d(5000, 1000, 3000), Vector3d.kZAxis) { Role = "Cold Rolled Purlin" },
            ["s-2"] = new StraightBeam("SHS50X4", new Point3d(0, 2000, 3000), new Point3d(5000, 2000, 3000), Vector3d.kZAxis) { Role = "Cold Rolled Purlin" },
            ["bp-left"] = new Plate(new Plane(o, Vector3d.kXAxis, Vector3d.kYAxis), o, 300, 300) { Thickness = 15, Role = "Base Plate" },
            ["bp-right"] = new Plate(new Plane(new Point3d(5000, 0, 0), Vector3d.kXAxis, Vector3d.kYAxis), new Point3d(5000, 0, 0), 300, 300) { Thickness = 15, Role = "Base Plate" },
            ["ep"] = new Plate(new Plane(new Point3d(0, 0, 2700), Vector3d.kYAxis, Vector3d.kZAxis), new Point3d(0, 0, 2700), 150, 250) { Thickness = 12, Role = "End Plate" },
        };
        foreach (var part in parts.Values)
            part.WriteToDb();
        // Saving to the document's own name puts the parts on disk; Number3DApply is shown below
        // to stop on an unsaved drawing.
        doc.Database.SaveAs(doc.Name, DwgVersion.Current);
        return parts;
    }

    /// <summary>
    /// The mark reads "single/assembly", so an unnumbered part shows as "/".
    /// </summary>
    private static string Marks(AtomicElement e) => $"{e.SinglePartMark}/{e.AssemblyMark}";

    private static int Labels(Document doc, string layer) => ModelSpace(doc).Count(o => o.Obj is MText && o.Layer == layer);

    /// <summary>
    /// The arguments must match RunCore's (Document, Editor, NumberingOptions) order. An exception
    /// inside it surfaces wrapped in TargetInvocationException.
    /// </summary>
    private static void RunCore(Document doc, NumberingOptions opts) =>
        typeof(AsNumberingCommands).GetMethod("RunCore", BindingFlags.NonPublic | BindingFlags.Static)!
            .Invoke(null, new object[] { doc, doc.Editor, opts });

    /// <summary>
    /// Setting the request stands for the browser window handing over its selection; the test at
    /// 595 shows Number3DBrowser takes it only once.
    /// </summary>
    private static void SetBrowserRequest(NumberingOptions? opts) =>
        typeof(AsNumberingCommands).GetField("BrowserRequest", BindingFlags.NonPublic | BindingFlags.Static)!
            .SetValue(null, opts);

    [Fact]
    public void Number3DApply_OnTheSavedDrawing_WritesMarksLabelsAndMarker()
    {
        Document doc = OpenCopy("Frame.dwg");

        new AsNumberingCommands().Number3DApply();

        var parts = Parts<AtomicElement>();
        // Marks are sorted before joining, so the expected strings do not depend on the order
        // parts are returned.
        string MarksOf(string role) => string.Join(" ", parts.Where(p => p.Role == role).Select(Marks).Order());
        Assert.Equal("c1/C1 c2/C2", MarksOf("Column"));
        Assert.Equal("p1/P1 p2/P2", MarksOf("Beam"));
        // The two purlins have the same section and length, so both get s1/S1.
        Assert.Equal("s1/S1 s1/S1", MarksOf("Cold Rolled Purlin"));
        // Plates carry the assembly mark of the column they belong to: each base plate matches its
        // column, and the end plate at x 0 goes with C1.
        Assert.Equal("bp1/C1 bp2/C2", MarksOf("Base Plate"));
        Assert.Equal("ep1/C1", MarksOf("End Plate"));
        Assert.Equal(2, Labels(doc, "AP_NUMBER_COLUMNS"));
        Assert.Equal(2, Labels(doc, "AP_NUMBER_BEAMS"));
        // The done-marker file is written in the drawing's folder, and the project folder gets its
        // BOM subfolder.
        Assert.Contains("RETURNED APASNUMBER3DAPPLY", File.ReadAllText(Path.Combine(_dir, "numbering-done.txt")));
        Assert.True(Directory.Exists(Path.Combine(_dir, "Frame_Project", "BOM")));
    }

    [Fact]
    public void Number3DApply_SecondRun_KeepsMarksAndLabels_NewColumnTakesTheNextNumber()
    {
        var p = MakeModel(out Document doc);
        new AsNumberingCommands().Number3DApply();
        // A new column top-left would sort first; the issued marks must stay where they are.
        var added = new StraightBeam("UC203x203x46", new Point3d(0, 4000, 0), new Point3d(0, 4000, 3000), Vector3d.kXAxis) { Role = "Column" };
        added.WriteToDb();

        new AsNumberingCommands().Number3DApply();

        Assert.Equal("c1/C1", Marks(p["c-left"]));
        Assert.Equal("c2/C2", Marks(p["c-right"]));
        Assert.Equal("c3/C3", Marks(added));
        Assert.Equal("s1/S1", Marks(p["s-2"]));
        // Three column labels rather than five show that the second run does not duplicate labels
        // already placed.
        Assert.Equal(3, Labels(doc, "AP_NUMBER_COLUMNS"));
        Assert.Equal(2, Labels(doc, "AP_NUMBER_BEAMS"));
    }

    [Fact]
    public void Number3DApply_ReadsTheSavedOptions_StartNumberAndNoLabels()
    {
        string cfg = NumberingOptions.SettingsPath;
        Directory.CreateDirectory(Path.GetDirectoryName(cfg)!);
        // steel_start sets the first number and labels=0 suppresses labels. The key
        // label_types_set is written as the options file would hold it.
        File.WriteAllText(cfg, "steel_start=10\nlabels=0\nlabel_types_set=1\n");
        var p = MakeModel(out Document doc);

        new AsNumberingCommands().Number3DApply();

        Assert.Equal("c10/C10", Marks(p["c-left"]));
        Assert.Equal("p11/P11", Marks(p["p-front"]));
        Assert.Equal(0, Labels(doc, "AP_NUMBER_COLUMNS") + Labels(doc, "AP_NUMBER_BEAMS"));
    }

    [Fact]
    public void Number3DApply_UnsavedDrawing_AnsweredWithEnter_StopsWithoutMarks()
    {
        // Add opens a new document that has never been saved, so the command asks about saving.
        AcApp.DocumentManager.Add();
        var column = new StraightBeam("UC203x203x46", new Point3d(0, 0, 0), new Point3d(0, 0, 3000), Vector3d.kXAxis) { Role = "Column" };
        column.WriteToDb();
        // An empty answer to that prompt ends the command before any mark is written.
        _answers.Enqueue("");

        new AsNumberingCommands().Number3DApply();

        Assert.Equal("/", Marks(column));
        Assert.Contains("drawing must be saved", _out.ToString());
    }

    /// <summary>APASNUMBER3DFULL past its window: an update run keeps an issued mark, a full renumber re-sequences it.</summary>
    [Fact]
    public void RunCore_FullRenumber_ResequencesMarksAnUpdateKeeps()
    {
        var p = MakeModel(out Document doc);
        var left = p["c-left"];
        // c-left is given mark 7 directly. An update run keeps it, so c-right takes c1; a full
        // renumber then restarts the sequence at c1 for c-left.
        left.SinglePartPrefix = "c"; left.SinglePartNumber = "7";
        left.MainPartPrefix = "C"; left.MainPartNumber = "7"; left.Assembly = "C7";
        left.WriteToDb();

        RunCore(doc, new NumberingOptions());
        Assert.Equal("c7/C7", Marks(left));
        Assert.Equal("c1/C1", Marks(p["c-right"]));

        RunCore(doc, new NumberingOptions { FullRenumber = true });
        Assert.Equal("c1/C1", Marks(left));
        Assert.Equal("c2/C2", Marks(p["c-right"]));
    }

    /// <summary>APASNUMBER3DLIST past its window: the dry run lists the plan and writes nothing.</summary>
    [Fact]
    public void RunCore_DryRun_ListsThePlanAndWritesNothing()
    {
        var p = MakeModel(out Document doc);

        // A dry run prints its plan (the "sp=c1" line) but leaves every mark blank and places no
        // labels.
        RunCore(doc, new NumberingOptions { DryRun = true });

        Assert.All(p.Values, e => Assert.Equal("/", Marks(e)));
        Assert.Equal(0, Labels(doc, "AP_NUMBER_COLUMNS"));
        Assert.Contains("sp=c1", _out.ToString());
    }

    [Fact]
    public void Number3DBrowser_NumbersOnlyTheRequestedHandles_AndTakesTheRequestOnce()
    {
        var p = MakeModel(out _);
        // Only c-right's handle is requested, so the rest of the model must stay unmarked.
        SetBrowserRequest(new NumberingOptions { SelectedHandles = new HashSet<string> { p["c-right"].Handle } });

        new AsNumberingCommands().Number3DBrowser();
        new AsNumberingCommands().Number3DBrowser();

        Assert.Equal("c1/C1", Marks(p["c-right"]));
        Assert.Equal("/", Marks(p["c-left"]));
        Assert.Equal("/", Marks(p["p-front"]));
        // Splitting on the message and skipping the first piece counts its occurrences; one
        // occurrence means the second call found no request.
        Assert.Single(_out.ToString().Split("Numbering 1 selected member handle(s)").Skip(1));
    }

    [Fact]
    public void NumberScopeCheck_PrintsPassAndWritesTheReport()
    {
        MakeModel(out _);
        new AsNumberingCommands().Number3DApply();

        new AsNumberingCommands().NumberScopeCheck();

        string report = File.ReadAllText(Path.Combine(_dir, "numbering-scope.txt"));
        Assert.Contains("PASS selection: 2 selected, 7 held", report);
        // The label counts match the two column and two primary labels a default numbering run
        // places.
        Assert.Contains("PASS labels: 2 column + 2 primary", report);
        Assert.DoesNotContain("FAIL", report);
        Assert.Contains("APASNUMSCOPECHECK done", _out.ToString());
    }

    [Fact]
    public void Label3D_PlacesLabelsFromTheMarks_CancelledKeywordPlacesNone()
    {
        MakeModel(out Document doc);
        new AsNumberingCommands().Number3DApply();
        // Labels sit at the member's height: beams at 3000, columns (0–3000) at mid height.
        double[] LabelZ(string layer) => ModelSpace(doc).Where(o => o.Layer == layer).Select(o => ((MText)o.Obj).Location.Z).ToArray();
        Assert.Equal(new[] { 3000.0, 3000.0 }, LabelZ("AP_NUMBER_BEAMS"));
        new AsLabel3DCommands().CleanLabels();
        Assert.Equal(0, Labels(doc, "AP_NUMBER_COLUMNS"));

        // Cancelling at the first prompt places no labels.
        _answers.Enqueue("*cancel*");
        new AsLabel3DCommands().Label3D();
        Assert.Equal(0, Labels(doc, "AP_NUMBER_COLUMNS"));

        // Two answers feed the prompts in turn; with them the command places all four labels
        // again.
        _answers.Enqueue("No");
        _answers.Enqueue("");
        new AsLabel3DCommands().Label3D();
        Assert.Equal(2, Labels(doc, "AP_NUMBER_COLUMNS"));
        Assert.Equal(2, Labels(doc, "AP_NUMBER_BEAMS"));
        Assert.Equal(new[] { 3000.0, 3000.0 }, LabelZ("AP_NUMBER_BEAMS"));
        // The columns run from 0 to 3000, so their labels sit at mid height, 1500.
        Assert.Equal(new[] { 1500.0, 1500.0 }, LabelZ("AP_NUMBER_COLUMNS"));
    }

    [Theory]
    [InlineData(@"\PC1 = 278 x 58")]
    [InlineData(@"\pxqc;C1 = 278 x 58")]
    [InlineData(@"{\fArial|b1|i0|c0|p34;C1} = 278 x 58")]
    [InlineData(@"\H2.5;C1\P278 x 58")]
    public void LabelText_MTextCodes_KeepTheMark(string contents)
    {
        // Each variant wraps C1 in MText format codes (paragraph breaks, paragraph settings, a
        // font group, a height), and the match must see through them.
        Assert.True(MemberLabelText.LabelMatchesMark(contents, "C1"));
    }

    [Fact]
    public void CleanLabels_ErasesTheNumberLabels()
    {
        MakeModel(out Document doc);
        new AsNumberingCommands().Number3DApply();

        new AsNumberingCommands().CleanLabels();

        Assert.Equal(0, Labels(doc, "AP_NUMBER_COLUMNS") + Labels(doc, "AP_NUMBER_BEAMS"));
        // Four labels: two on columns and two on primary beams.
        Assert.Contains("APASNUMCLEANLABELS: erased 4 label(s)", _out.ToString());
    }

    [Fact]
    public void HealthCheck_ReportsMissingAndDuplicateMarks_PassesAfterNumbering()
    {
        var p = MakeModel(out _);
        // Both columns get the same C1 mark, so health reports a duplicate against c-right, while
        // the unmarked p-front is reported as missing.
        foreach (var column in new[] { p["c-left"], p["c-right"] })
        {
            column.SinglePartPrefix = "c"; column.SinglePartNumber = "1";
            column.MainPartPrefix = "C"; column.MainPartNumber = "1"; column.Assembly = "C1";
        }

        new AsNumberingHealthCommands().HealthCheck();
        string before = _out.ToString();
        Assert.Contains($"DUP_UNIQUE  Unique P/C assembly C1 is on 2 physical objects (native equal-part grouping). Run APASNUMBER3D — expected qty 1.  handle={p["c-right"].Handle}", before);
        Assert.Contains($"NO_MARK  P/C-class object has no single or assembly mark.  handle={p["p-front"].Handle}", before);

        new AsNumberingCommands().Number3DApply();
        new AsNumberingHealthCommands().HealthCheck();
        // After a numbering run, the check passes over all nine objects.
        Assert.Contains("APASNUMHEALTH v0.22.50: PASS — 9 objects", _out.ToString());
    }

    [Fact]
    public void DiagnoseSelected_ReportsThePickedPart_EnterCancels()
    {
        var p = MakeModel(out _);
        new AsNumberingCommands().Number3DApply();
        // The first call takes the handle and an Enter. The last Enter cancels the second call, so
        // its message ends the output.
        _answers.Enqueue(p["c-right"].Handle);
        _answers.Enqueue("");
        _answers.Enqueue("");

        new AsNumberingHealthCommands().DiagnoseSelected();
        new AsNumberingHealthCommands().DiagnoseSelected();

        string text = _out.ToString();
        Assert.Contains("Main/assembly:       C2", text);
        Assert.Contains("AP numbering mode:   UniqueLocation", text);
        Assert.EndsWith("APASNUMDIAG cancelled.", text.TrimEnd());
    }

    /// <summary>The model browser behind its window: collect and group, apply a grid edit, then reset.</summary>
    [Fact]
    public void ModelBrowser_CollectsGroupedRows_AppliesEdits_ResetClearsMarksAndLabels()
    {
        var p = MakeModel(out Document doc);
        new AsNumberingCommands().Number3DApply();

        var parts = AsModelBrowserService.CollectParts();
        // With grouping on, the two equal purlins share one row with quantity 2.
        var rows = AsModelBrowserService.BuildRows(parts, true, ModelBrowserSort.Assembly);
        Assert.Equal(9, parts.Count);
        Assert.Equal(2, rows.Single(r => r.AssemblyMark == "S1").Quantity);

        var row = rows.Single(r => r.Parts.Any(x => x.Handle == p["c-right"].Handle));
        row.EditSingleMark = "c5";
        row.EditAssemblyMark = "C5";
        row.EditRole = "Beam";
        row.EditSection = "UC203x203x60";
        var result = AsModelBrowserService.ApplyAllChanges(parts, rows, doc);
        // Each counter is 1 because only one row was edited, once each for mark, section and role.
        Assert.Equal((1, 1, 1), (result.MarkChanged, result.SectionChanged, result.RoleChanged));
        Assert.Equal("c5/C5", Marks(p["c-right"]));
        // The role entered as "Beam" is stored as "Horizontal_Beam".
        Assert.Equal("Horizontal_Beam", p["c-right"].Role);
        Assert.Equal("UC203x203x60", ((StraightBeam)p["c-right"]).ProfSectionName);

        // Reset clears the marks on all nine parts, but labels are erased by a separate call.
        var reset = AsNumberingReset.Apply(parts, new ModelBrowserResetOptions());
        int erased = AsMemberLabeling.EraseLabels(doc);
        Assert.Equal(9, reset.NumbersCleared);
        Assert.All(p.Values, e => Assert.Equal("/", Marks(e)));
        Assert.True(erased > 0);
        Assert.Equal(0, Labels(doc, "AP_NUMBER_COLUMNS") + Labels(doc, "AP_NUMBER_BEAMS"));
    }

    /// <summary>The browser's Go to and label refresh skip a row whose part was deleted; painting an id twice is undone.</summary>
    [Fact]
    public void ModelBrowser_DeletedPartRow_GoToAndLabelsSkipIt_RepeatedPaintIsRestored()
    {
        var p = MakeModel(out Document doc);
        new AsNumberingCommands().Number3DApply();
        var parts = AsModelBrowserService.CollectParts();
        // Without grouping each row holds one part, so Single() can find a row by its part's
        // handle.
        var rows = AsModelBrowserService.BuildRows(parts, false, ModelBrowserSort.Assembly);
        var plate = rows.Single(r => r.Parts.Single().Handle == p["bp-left"].Handle);
        var column = rows.Single(r => r.Parts.Single().Handle == p["c-right"].Handle);
        ObjectId columnId = column.Parts[0].AcadEntityId;
        short ColumnColour()
        {
            using var tr = doc.Database.TransactionManager.StartTransaction();
            return ((Entity)tr.GetObject(columnId, OpenMode.ForRead)).Color.ColorIndex;
        }
        short original = ColumnColour();
        // The plate is deleted after the rows are built, so its row now points to a part that no
        // longer exists.
        p["bp-left"].DelFromDb();

        Assert.Equal(2, AsModelBrowserService.GoToRows(doc, new[] { plate, column }, true, true));
        // A label refresh limited to the deleted plate's row refreshes nothing.
        Assert.Equal(0, AsModelBrowserService.ApplyAllChanges(parts, new List<ModelBrowserRow>(), doc, new[] { plate }).LabelsRefreshed);

        // The same id is painted twice. ClearHighlight must still restore the colour read before
        // painting, not the red of the first paint.
        AsModelBrowserVisual.PaintIds(doc, new[] { columnId, columnId }, AsModelBrowserVisual.RedAci);
        AsModelBrowserVisual.ClearHighlight(doc);
        Assert.Equal(original, ColumnColour());
    }

    /// <summary>APMODELBROWSERSYNC behind its window: picked parts merge into the list; a picked label is ignored.</summary>
    [Fact]
    public void ModelBrowserSync_MergesPickedParts_IgnoresLabels()
    {
        var p = MakeModel(out Document doc);
        new AsNumberingCommands().Number3DApply();
        var listed = AsModelBrowserService.CollectParts().Where(x => x.Handle != p["ep"].Handle).ToList();
        string label = ModelSpace(doc).First(o => o.Obj is MText).Handle;
        // One answer line carries three handles, the last being a label, and the Enter that
        // follows ends the selection.
        _answers.Enqueue($"{p["ep"].Handle} {p["c-left"].Handle} {label}");
        _answers.Enqueue("");

        var picked = AsModelBrowserService.CollectFromAcadSelection(doc, false);
        var merged = AsModelBrowserService.MergeParts(listed, picked);

        Assert.Equal(new[] { p["ep"].Handle, p["c-left"].Handle }, picked.Select(x => x.Handle));
        // c-left was already listed and is updated; the end plate is added, so 8 listed + 1 = 9
        // parts.
        Assert.Equal((1, 1, 9), (merged.Updated, merged.Added, merged.Parts.Count));
    }

    /// <summary>APDIAG past ApDiagRecorder.Start (which names WPF's Application): the session file and its path.</summary>
    [Fact]
    public void ApDiag_WritesTheLogAndReportsItsPath()
    {
        MakeModel(out _);
        string folder = Path.Combine(_dir, "Diagnostics");
        ApDiagLog.BeginSession(folder, "test session");

        ApDiagRecorder.WritePathToCommandLine();

        // The log file name comes from ApDiagLog.FileName inside the session folder.
        string path = Path.Combine(folder, ApDiagLog.FileName);
        Assert.Contains("AP diagnostic file: " + path, _out.ToString());
        Assert.Contains("BEGIN test session", File.ReadAllText(path));
    }

    [Fact]
    public void HealthAudit_WeldedChildWithParentMark_AndBrokenPair_AreErrors()
    {
        // Three items, one finding each, in input order. A plate in ParentAssemblyChild mode with
        // mark C1 gives CHILD_STOLEN. Single mark c2 with assembly C3 gives PAIR. A marked
        // "Existing" member gives EXISTING_MARKED.
        var findings = AsNumberingHealth.Audit(new[]
        {
            new NumberingHealthItem { Handle = "A", Role = "Base Plate", Section = "PL15", SingleMark = "c1", AssemblyMark = "C1", IsPlate = true, Mode = AsNumberingMode.ParentAssemblyChild },
            new NumberingHealthItem { Handle = "B", Role = "Column", Section = "UC", SingleMark = "c2", AssemblyMark = "C3", Mode = AsNumberingMode.UniqueLocation },
            new NumberingHealthItem { Handle = "C", Role = "Existing", Section = "UB", SingleMark = "p9", AssemblyMark = "P9" },
        });

        Assert.Equal(new[] { "CHILD_STOLEN:A", "PAIR:B", "EXISTING_MARKED:C" }, findings.Select(f => $"{f.Code}:{f.Handle}"));
    }
}
