using System;
using System.IO;
using System.Text.Json;
using NorbeZa.AdvanceSteel;

namespace DaldeVex.ProjectSupport;

/// <summary>
/// The project folder of a saved drawing (<c>&lt;dwg dir&gt;/&lt;stem&gt;_Project/</c>): creates its
/// folders and manifest, and loads and saves its job metadata.
/// </summary>
public sealed class DaldeVexProjectLink
{
    /// <summary>
    /// Output folders beside the four work folders, as DaldeVexProjectEnsure lists them; drawing
    /// processes plot into these by name.
    /// </summary>
    private static readonly string[] OutputSubfolders =
        { "DXF", "NC", "PDF GA", "PDF Fab", "Details", "DWG 3D", "IFC" };

    public string ProjectRoot { get; init; } = string.Empty;
    public string DwgPath { get; init; } = string.Empty;
    public string DwgDirectory { get; init; } = string.Empty;
    public string BomFolder { get; init; } = string.Empty;
    public string CostingFolder { get; init; } = string.Empty;
    public string CalculationFolder { get; init; } = string.Empty;
    public string DesignerFolder { get; init; } = string.Empty;

    /// <summary>
    /// Creates the project root, its BOM, Costing, Calculation and Designer folders and the output
    /// folders, and writes the project manifest with the kit version. An unchanged manifest is not
    /// rewritten.
    /// </summary>
    public void EnsureFolders(string version)
    {
        if (string.IsNullOrWhiteSpace(ProjectRoot))
            throw new InvalidOperationException("Project link has no project root.");

        Directory.CreateDirectory(ProjectRoot);
        foreach (string folder in new[] { BomFolder, CostingFolder, CalculationFolder, DesignerFolder })
        {
            if (!string.IsNullOrWhiteSpace(folder))
                Directory.CreateDirectory(folder);
        }

        foreach (string name in OutputSubfolders)
            Directory.CreateDirectory(Path.Combine(ProjectRoot, name));

        string manifest = Path.Combine(ProjectRoot, DaldeVexProjectPaths.ManifestFileName);
        string json = JsonSerializer.Serialize(
            new { version, dwgPath = DwgPath },
            new JsonSerializerOptions { WriteIndented = true });
        if (!File.Exists(manifest) || File.ReadAllText(manifest) != json)
            File.WriteAllText(manifest, json);
    }

    /// <summary>The project's saved job metadata; false when there is none or it cannot be read.</summary>
    public bool TryLoadMetadata(out DaldeVexProjectMetadata? metadata)
        => DaldeVexProjectMetadata.TryLoad(ProjectRoot, out metadata);

    public void SaveMetadata(DaldeVexProjectMetadata metadata)
    {
        ArgumentNullException.ThrowIfNull(metadata);
        metadata.Save(ProjectRoot);
    }
}
