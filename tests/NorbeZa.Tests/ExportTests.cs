using System.Text.RegularExpressions;
using Autodesk.AdvanceSteel.CADAccess;
using Autodesk.AdvanceSteel.Geometry;
using NorbeZa.Commands;
using NorbeZa.Ifc;

namespace NorbeZa.Tests;

/// <summary>APEXPORT past its window: ExportCommands.Export with a choice, on a model made on the stand-ins.</summary>
public sealed class ExportTests : TestDrawing
{
    /// <summary>A saved drawing with a column, a beam, a brace, an existing beam, a plate and a bolt pattern; their handles by name.</summary>
    private Dictionary<string, string> MakeModel(out Document doc)
    {
        doc = SavedDrawing("Frame.dwg");
        var o = new Point3d(0, 0, 0);
        var parts = new Dictionary<string, FilerObject>
        {
            ["column"] = new StraightBeam("UC203x203x60", o, new Point3d(0, 0, 3000), Vector3d.kXAxis) { Role = "Column" },
            ["beam"] = new StraightBeam("UB305x165x40", new Point3d(0, 0, 3000), new Point3d(5000, 0, 3000), Vector3d.kZAxis) { Role = "Beam" },
            ["brace"] = new StraightBeam("SHS50X4", o, new Point3d(5000, 0, 3000), Vector3d.kYAxis) { Role = "Bracing" },
            ["existing"] = new StraightBeam("UB305x165x40", new Point3d(0, 2000, 0), new Point3d(5000, 2000, 0), Vector3d.kZAxis) { Role = "Existing" },
            ["plate"] = new Plate(new Plane(o, Vector3d.kXAxis, Vector3d.kYAxis), o, 300, 300) { Thickness = 15, Role = "Base Plate" },
            ["bolts"] = new FinitRectScrewBoltPattern(new Point3d(-75, 0, 0), new Point3d(75, 0, 0), Vector3d.kXAxis, Vector3d.kYAxis)
                { Nx = 2, Ny = 2, Dy = 150, ScrewDiameter = 16 },
        };
        foreach (FilerObject part in parts.Values)
            part.WriteToDb();
        doc.Database.SaveAs(doc.Name, DwgVersion.Current);
        return parts.ToDictionary(p => p.Key, p => p.Value.Handle);
    }

    /// <summary>IFC products by their Tag (the part's handle): the entity names written for it.</summary>
    private static Dictionary<string, List<string>> Products(string ifcPath)
    {
        var products = new Dictionary<string, List<string>>();
        foreach (string line in File.ReadAllLines(ifcPath))
        {
            Match m = Regex.Match(line, @"^#\d+=(IFCCOLUMN|IFCBEAM|IFCMEMBER|IFCPLATE|IFCMECHANICALFASTENER)\(.*,'([0-9A-F]+)',(\$,\$,)?\.[A-Z]+\.\);$");
            if (m.Success)
                (products.TryGetValue(m.Groups[2].Value, out var kinds) ? kinds : products[m.Groups[2].Value] = new()).Add(m.Groups[1].Value);
        }
        return products;
    }

    [Fact]
    public void Export_WritesOneIfcElementPerPart_CopiesDrawing_QueuesNativeFormats()
    {
        var h = MakeModel(out Document doc);
        string folder = Path.Combine(_dir, "out");

        string ifc = ExportCommands.Export(doc, new IfcExportChoice
        {
            Existing = false,
            WriteDwg = true,
            OutputFolder = folder,
            NativeCommands = new[] { "_AstM4CommAstorToCIS2New" },
        });

        var products = Products(ifc);
        Assert.Equal(new[] { "IFCCOLUMN" }, products[h["column"]]);
        Assert.Equal(new[] { "IFCBEAM" }, products[h["beam"]]);
        Assert.Equal(new[] { "IFCMEMBER" }, products[h["brace"]]);
        Assert.Equal(new[] { "IFCPLATE" }, products[h["plate"]]);
        Assert.Equal(new[] { "IFCMECHANICALFASTENER" }, products[h["bolts"]]);
        Assert.False(products.ContainsKey(h["existing"]));
        Assert.Equal(5, products.Count);
        Assert.Contains("FILE_SCHEMA(('IFC4'));", File.ReadAllText(ifc));
        Assert.True(File.Exists(Path.Combine(folder, "Frame.dwg")));
        Assert.Equal("_AstM4CommAstorToCIS2New ", doc.PendingCommands.Dequeue());
    }

    [Fact]
    public void Export_TicksLeaveOutTheirGroups_ExistingBeatsRole()
    {
        var h = MakeModel(out Document doc);

        string ifc = ExportCommands.Export(doc, new IfcExportChoice
        {
            Beams = false,
            Plates = false,
            Bolts = false,
            OutputFolder = _dir,
        });

        var products = Products(ifc);
        Assert.Equal(new[] { h["column"], h["brace"], h["existing"] }.OrderBy(x => x), products.Keys.OrderBy(x => x));
        // The existing part is let through by its own tick although the Beams tick is off.
        Assert.Equal(new[] { "IFCBEAM" }, products[h["existing"]]);
        Assert.Empty(doc.PendingCommands);
    }

    [Fact]
    public void Export_PlateTypeIsAnIfc4Member_EmptyPropertyValueIsNull()
    {
        var h = MakeModel(out Document doc);

        string text = File.ReadAllText(ExportCommands.Export(doc, new IfcExportChoice { OutputFolder = _dir }));

        // IfcPlateTypeEnum has no PLATE; an unnumbered part's empty Mark goes out as $, not IFCLABEL($).
        Assert.Matches(@"IFCPLATE\(.*'" + h["plate"] + @"',\.NOTDEFINED\.\);", text);
        Assert.DoesNotContain("IFCLABEL($)", text);
        Assert.Contains("IFCPROPERTYSINGLEVALUE('Mark',$,$,$)", text);
    }
}
