using NorbeZa;
using NorbeZa.Support;

namespace NorbeZa.Tests;

/// <summary>The plug-in loaded and driven by the host stand-in (AcadHost.Program.Main with a script).</summary>
public sealed class HostTests : IDisposable
{
    private readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "hosttests-" + Guid.NewGuid().ToString("N"))).FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>Runs the host on <paramref name="drawing"/> (null: a new drawing) with the script lines; returns what it printed.</summary>
    private static string Run(string? drawing, params string[] script)
    {
        TextReader oldIn = Console.In;
        TextWriter oldOut = Console.Out;
        var output = new StringWriter();
        try
        {
            Console.SetIn(new StringReader(string.Join("\n", script) + "\n"));
            Console.SetOut(output);
            Assert.Equal(0, AcadHost.Program.Main(drawing == null ? Array.Empty<string>() : new[] { drawing }));
        }
        finally
        {
            Console.SetIn(oldIn);
            Console.SetOut(oldOut);
        }
        return output.ToString();
    }

    /// <summary>An empty drawing saved in the stand-in's drawing form.</summary>
    private string SavedDrawing(string name)
    {
        string path = Path.Combine(_dir, name);
        using var db = new Database(true, true);
        db.SaveAs(path, DwgVersion.Current);
        return path;
    }

    [Fact]
    public void Load_OpeningASavedDrawingLinksItsProjectFolder_AndTerminateUnhooks()
    {
        string dwg = SavedDrawing("model.dwg");

        Run(dwg, "APSKITVER");

        string project = Path.Combine(_dir, "model_Project");
        Assert.True(Directory.Exists(Path.Combine(project, "BOM")));
        Assert.Contains(dwg.Replace("\\", "\\\\"), File.ReadAllText(Path.Combine(project, "daldevex_job.json")));

        // After the run the plug-in has been terminated: opening another saved drawing links nothing.
        string other = SavedDrawing("other.dwg");
        AcApp.DocumentManager.Open(other);
        Assert.False(Directory.Exists(Path.Combine(_dir, "other_Project")));
    }

    [Fact]
    public void KitVersion_IsPrintedByTheCommandAndReturnedByTheLispFunction()
    {
        string output = Run(null, "APSKITVER", "(APSKITVERSION)");

        Assert.Contains("DaldeVex .NET in memory: " + BuildInfo.SemanticVersion, output);
        Assert.Contains("Command: (APSKITVERSION)\n\"" + BuildInfo.SemanticVersion + "\"", output.Replace("\r", ""));
    }

    [Fact]
    public void Ribbon_EnsureReturnsItsOkText_AndApsribbonReportsWhyItFailed()
    {
        string output = Run(null, "(APSRIBBONENSURE)", "APSRIBBON");

        // The tab cannot be built without WPF, so Ensure reports it deferred (not a failure).
        Assert.Contains("\"OK deferred v" + BuildInfo.SemanticVersion, output);
        Assert.Contains("APSRIBBON failed: Could not load file or assembly 'PresentationCore", output);
    }

    [Fact]
    public void RibbonButton_QueuesItsCommandLine_AndTheHostRunsIt()
    {
        // The tab's button handler hands the button's command to AcadCommandRunner; here it is called
        // when the host first goes idle, as a click would be.
        bool ran = false;
        string[] queued = Array.Empty<string>();
        EventHandler click = null!;
        click = (_, _) =>
        {
            AcApp.Idle -= click;
            ran = AcadCommandRunner.TryRun(" APSKITVER", out _);
            queued = AcApp.DocumentManager.MdiActiveDocument.PendingCommands.ToArray();
        };
        AcApp.Idle += click;
        string output;
        try { output = Run(null, "(APSKITVERSION)"); }
        finally { AcApp.Idle -= click; }

        Assert.True(ran);
        Assert.Equal(new[] { "APSKITVER " }, queued);
        string after = output[output.IndexOf("Command: (APSKITVERSION)", StringComparison.Ordinal)..];
        Assert.Contains("Command: APSKITVER", after);
        Assert.Contains("DaldeVex .NET in memory: " + BuildInfo.SemanticVersion, after);
    }

    [Fact]
    public void UnknownCommandAndWpfCommand_PrintTheirMessages_AndTheHostGoesOn()
    {
        string output = Run(null, "FOO", "APMODELBROWSER", "APSKITVER");

        Assert.Contains("Unknown command \"FOO\".", output);
        Assert.Contains("APMODELBROWSER cannot run here: its code names a WPF type", output);
        Assert.Contains("DaldeVex .NET in memory:", output);
    }
}
