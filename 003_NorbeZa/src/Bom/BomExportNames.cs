/*
 * Builds export file names from one sanitised drawing stem and one timestamp. SafeStem cleans a
 * path or title, StampNow supplies the stamp, and each name method adds a fixed suffix.
 */
using System;
using System.IO;

namespace NorbeZa.Bom;

public static class BomExportNames
{
    public static string SafeStem(string drawingPathOrTitle)
    {
        string s = (drawingPathOrTitle ?? "").Trim();
        // Only path-like or .dwg/.dxf input loses its directory and extension, so a plain title
        // such as "Rev 1.2" keeps its dot.
        if (s.IndexOfAny(new[] { '\\', '/' }) >= 0 ||
            s.EndsWith(".dwg", StringComparison.OrdinalIgnoreCase) ||
            s.EndsWith(".dxf", StringComparison.OrdinalIgnoreCase))
            s = Path.GetFileNameWithoutExtension(s);
        s = s.Trim();
        if (s.Length == 0)
            s = "Drawing";
        foreach (char c in Path.GetInvalidFileNameChars())
            s = s.Replace(c, '_');
        s = s.Replace(' ', '_');
        // Repeats until no double underscore remains, since one Replace pass turns "____" into
        // "__". "C:\jobs\Shed  A.dwg" becomes "Shed_A".
        while (s.Contains("__", StringComparison.Ordinal))
            s = s.Replace("__", "_", StringComparison.Ordinal);
        s = s.Trim('_');
        // Checked again because input made only of invalid characters or spaces trims down to
        // nothing.
        if (s.Length == 0)
            s = "Drawing";
        if (s.Length > 80)
            s = s[..80];
        return s;
    }

    /// <summary>
    /// Uses local time to the second, so two exports within one second get the same names.
    /// </summary>
    public static string StampNow() => DateTime.Now.ToString("yyyyMMdd_HHmmss");

    public static string BomHtml(string stem, string stamp) => $"{stem}_BOM_{stamp}.html";

    public static string BomCsv(string stem, string stamp) => $"{stem}_BOM_{stamp}.csv";

    public static string BomPack(string stem, string stamp) => $"{stem}_BOM_{stamp}_PACK.txt";

    public static string TopoMembers(string stem, string stamp) => $"{stem}_TOPO_{stamp}.csv";

    public static string TopoLinks(string stem, string stamp) => $"{stem}_TOPO_{stamp}_LINKS.csv";

    public static string TopoNodes(string stem, string stamp) => $"{stem}_NODES_{stamp}.csv";

    public static string TopoPack(string stem, string stamp) => $"{stem}_TOPO_{stamp}_PACK.txt";

    public static string StructuralTopologyJson(string stem, string stamp) =>
        $"{stem}_STRUCTURAL_TOPOLOGY_{stamp}.json";
}
