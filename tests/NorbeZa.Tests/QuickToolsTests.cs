using NorbeZa.Commands;
using NorbeZa.Support;

namespace NorbeZa.Tests;

/// <summary>
/// APSSPART, the 2D generator launchers and APSQUICK through their command methods on a fresh
/// stand-in drawing. The Windows paths the code names are relative file names here, so each test
/// runs in its own temporary working directory.
/// </summary>
public sealed class QuickToolsTests() : TestDrawing("QuickTools", workInDir: true)
{
    public override void Dispose()
    {
        AcApp.SetSystemVariable("BLOCKEDITOR", 0);
        AcApp.SetSystemVariable("REFEDITNAME", "");
        base.Dispose();
    }

    /// <summary>The catalogue where the code looks; 16149B's DWG is a stand-in drawing holding a point.</summary>
    private string WriteCatalog()
    {
        string catalog = Path.GetFullPath(SpecialPartLibrary.CatalogPath);
        string folder = Path.GetDirectoryName(catalog)!;
        Directory.CreateDirectory(folder);
        File.Copy(Path.Combine(DataDir(), "catalog.json"), catalog);
        using var block = new Database(true, true);
        block.AddToModelSpace(new DBPoint(new Autodesk.AutoCAD.Geometry.Point3d(0, 0, 0)));
        block.SaveAs(Path.Combine(folder, "16149B.dwg"), DwgVersion.Current);
        return folder;
    }

    private static List<(SpecialPart Part, string Layer)> SpecialParts(Document doc) =>
        ModelSpace(doc).Where(o => o.Obj is SpecialPart).Select(o => ((SpecialPart)o.Obj, o.Layer)).ToList();

    [Fact]
    public void SpecialPart_UnknownSkuGetsMessage_KnownSkuPlacedWithCommandRoleMaterialAndLayer()
    {
        WriteCatalog();
        var doc = AcApp.DocumentManager.Add();
        var cmd = new SpecialPartCommands();

        string unknown = Run(cmd.Place, "NOSUCH-SKU");
        Assert.Contains("APSSPART: no DWG for 'NOSUCH-SKU'. Check Master Data special_parts\\catalog.json.", unknown);
        Assert.Empty(SpecialParts(doc));

        string placed = Run(cmd.Place, "16149B", "1000,2000,0");
        Assert.Contains("Insertion point for 16149B (16149B.dwg)", placed);
        Assert.Contains("APSSPART: placed 16149B  16149B.dwg", placed);
        var (part, layer) = Assert.Single(SpecialParts(doc));
        Assert.Equal("16149B", part.BlockName);
        Assert.Equal("HR_Fitting", part.Role);
        Assert.Contains("S275", part.Material);
        Assert.Equal("Mezz Handrail joints", layer);
        Assert.Equal("16149B", part.ItemNumber);
        var origin = part.GetCenterPoint();
        Assert.Equal((1000.0, 2000.0, 0.0), (origin.x, origin.y, origin.z));
    }

    [Fact]
    public void SpecialPart_QuestionMarkListsHandrailSkusOnly_UnreadableDwgReportsInsertFailed()
    {
        string folder = WriteCatalog();
        File.WriteAllBytes(Path.Combine(folder, "25SPI.dwg"), new byte[] { 0x41, 0x43, 0x31, 0x30, 0x33, 0x32, 0 });
        var doc = AcApp.DocumentManager.Add();
        var cmd = new SpecialPartCommands();

        string list = Run(cmd.Place, "?");
        Assert.Contains("Handrail SKUs in Master Data (2):", list);
        Assert.Contains("25SPI                  FH Brundle  25SPI.dwg", list);
        Assert.DoesNotContain("WB-100", list);
        Assert.Contains("Catalog: " + SpecialPartLibrary.CatalogPath, list);

        string failed = Run(cmd.Place, "25spi", "0,0,0");
        Assert.Contains("APSSPART: insert failed for " + Path.Combine(Path.GetFullPath(folder), "25SPI.dwg"), failed);
        Assert.Empty(SpecialParts(doc));
    }

    [Fact]
    public void GeneratorLaunchers_WarnInBlockEditorAndRefedit_QueueLoadedDialog_ElseNotLoaded()
    {
        string lsp = Path.Combine(DaldeVexPaths.ColumnDir, "AS_COLUMN.lsp");
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(lsp))!);
        File.WriteAllText(lsp, "(defun ASC:command-body () (princ))\n");
        AcApp.SetSystemVariable("BLOCKEDITOR", 1);
        AcApp.SetSystemVariable("REFEDITNAME", "FRAME-XREF");
        var doc = AcApp.DocumentManager.Add();
        var cmd = new GeneratorUiCommands();

        string column = Run(cmd.GarmenixColumn);
        Assert.Contains("2D Column: Block Editor is open", column);
        Assert.Contains("2D Column: REFEDIT is active (FRAME-XREF)", column);
        string form = Assert.Single(doc.PendingCommands);
        Assert.Contains("(vl-catch-all-apply 'load (list \"" + lsp.Replace('\\', '/') + "\"))", form);
        Assert.Contains("(ASC:command-body)", form);
        doc.PendingCommands.Clear();

        AcApp.SetSystemVariable("BLOCKEDITOR", 0);
        AcApp.SetSystemVariable("REFEDITNAME", "");
        foreach (var (run, tool, file) in new (Action, string, string)[]
        {
            (cmd.GarmenixBeam, "Primary Beam", Path.Combine(DaldeVexPaths.BeamDir, "AS_BEAM.lsp")),
            (cmd.GarmenixPurlin, "Secondary Purlin", Path.Combine(DaldeVexPaths.PurlinDir, "AS_SEC_BEAM.lsp")),
            (cmd.GarmenixBrace, "2D Brace", Path.Combine(DaldeVexPaths.BraceDir, "AS_BRACE.lsp")),
        })
        {
            string text = Run(run);
            Assert.DoesNotContain("Block Editor", text);
            Assert.Contains($"{tool}: LISP dialog not loaded. Type APSRELOAD, then try again.\n  Missing: {file}", text);
        }
        Assert.Empty(doc.PendingCommands);
    }

    [Fact]
    public void QuickTools_QueuesApstoolbar()
    {
        var doc = AcApp.DocumentManager.Add();
        string text = Run(new QuickToolsCommands().GarmenixQuick);
        Assert.Contains("DaldeVex Quick Tools", text);
        Assert.Equal("APSTOOLBAR ", Assert.Single(doc.PendingCommands));
    }
}
