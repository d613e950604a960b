using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace NorbeZa.Support;

/// <summary>One special part of the Master Data catalogue: its SKU, supplier and block DWG.</summary>
/// <param name="File">DWG file as the catalogue names it, relative to the catalogue folder.</param>
/// <param name="Path">Full path of the DWG.</param>
/// <param name="BlockName">Block defined by the DWG (the file name without extension unless given).</param>
public sealed record SpecialPartEntry(string Sku, string Supplier, string File, string Path, string BlockName);

/// <summary>
/// Master Data special-part catalogue (<c>special_parts\catalog.json</c>). The file is kept by the
/// company; its form is
/// <c>{ "parts": [ { "sku": "16149B", "name": "Sleeve", "supplier": "FH Brundle", "file": "16149B.dwg", "block": "16149B" } ] }</c>
/// where sku and file are required and the others optional.
/// </summary>
public static class SpecialPartLibrary
{
    private const string SpecialPartsFolder = @"D:\00.Mater Data Location\data\advance_steel\special_parts";

    public static string CatalogPath => System.IO.Path.Combine(SpecialPartsFolder, "catalog.json");

    /// <summary>
    /// Catalogue entries of the handrail systems (the SKUs <see cref="HandrailCatalog.SupplierOf"/>
    /// knows), ordered by SKU. Empty when the catalogue is missing.
    /// </summary>
    public static IReadOnlyList<SpecialPartEntry> ListHandrail() =>
        Load()
            .Select(p => p.Entry)
            .Where(e => HandrailCatalog.SupplierOf(e.Sku).Length > 0)
            .OrderBy(e => e.Sku, StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// <summary>
    /// The entry whose SKU, name, block or file name equals <paramref name="skuOrText"/> (ignoring
    /// case, in that order), or else the only entry whose SKU or name contains it. Null when nothing
    /// matches, the match is ambiguous, or its DWG is not on disk.
    /// </summary>
    public static SpecialPartEntry? Resolve(string skuOrText)
    {
        string text = (skuOrText ?? "").Trim();
        if (text.Length == 0)
            return null;

        var parts = Load();
        bool Is(string? value) => string.Equals(value?.Trim(), text, StringComparison.OrdinalIgnoreCase);
        bool Has(string? value) => value?.Contains(text, StringComparison.OrdinalIgnoreCase) == true;

        SpecialPartEntry? hit =
            parts.FirstOrDefault(p => Is(p.Entry.Sku)).Entry
            ?? parts.FirstOrDefault(p => Is(p.Name)).Entry
            ?? parts.FirstOrDefault(p => Is(p.Entry.BlockName)).Entry
            ?? parts.FirstOrDefault(p => Is(System.IO.Path.GetFileNameWithoutExtension(p.Entry.File))).Entry;
        if (hit is null)
        {
            var partial = parts.Where(p => Has(p.Entry.Sku) || Has(p.Name)).Take(2).ToList();
            if (partial.Count == 1)
                hit = partial[0].Entry;
        }

        return hit is not null && System.IO.File.Exists(hit.Path) ? hit : null;
    }

    private static List<(SpecialPartEntry Entry, string? Name)> Load()
    {
        var list = new List<(SpecialPartEntry, string?)>();
        string catalog = CatalogPath;
        if (!System.IO.File.Exists(catalog))
            return list;

        string folder = System.IO.Path.GetDirectoryName(catalog) ?? "";
        using var doc = JsonDocument.Parse(System.IO.File.ReadAllText(catalog));
        if (!doc.RootElement.TryGetProperty("parts", out JsonElement rows) || rows.ValueKind != JsonValueKind.Array)
            return list;

        foreach (JsonElement row in rows.EnumerateArray())
        {
            string? sku = Text(row, "sku");
            string? file = Text(row, "file");
            // A row without a SKU or a file cannot be placed and is skipped.
            if (sku is null || file is null)
                continue;
            string supplier = Text(row, "supplier") ?? HandrailCatalog.SupplierOf(sku);
            string block = Text(row, "block") ?? System.IO.Path.GetFileNameWithoutExtension(file);
            string path = System.IO.Path.GetFullPath(System.IO.Path.Combine(folder, file));
            list.Add((new SpecialPartEntry(sku, supplier, file, path, block), Text(row, "name")));
        }

        return list;
    }

    /// <summary>Trimmed string value, or null when absent, not a string or blank.</summary>
    private static string? Text(JsonElement row, string name) =>
        row.TryGetProperty(name, out JsonElement v) && v.ValueKind == JsonValueKind.String
            && !string.IsNullOrWhiteSpace(v.GetString())
            ? v.GetString()!.Trim()
            : null;
}
