/*
 * Loads a JSON catalogue of drawing processes into option records and looks them up by id. Load
 * requires a top-level options array, builds each row through Read, which uses Required for
 * mandatory text, and rejects duplicate ids, an empty list, or a list lacking either kind. Any
 * broken rule stops the whole load with an exception.
 */
using System.Text.Json;
using System.Linq;

namespace NorbeZa.Calculations;

public enum DrawingProcessKind
{
    Ga,
    Fab
}

/// <summary>
/// One catalogue-backed drawing process.
/// </summary>
public sealed record DrawingProcessOption(
        string Id,
        DrawingProcessKind Kind,
        string Title,
        string Detail,
        string ProcessGroup,
        int ProcessId,
        bool NeedsSelection,
        string OutputFolder)
{
    /// <summary>
    /// Joins group and id into command text; group A with id 12 gives the command name followed by
    /// " A 12 ", ending in a space.
    /// </summary>
    public string CommandLine =>
        $"_AstM4CommDetailingProc_ {ProcessGroup} {ProcessId} ";
}

/// <summary>
/// Reads the exported Advance Steel drawing process catalogue.
/// </summary>
public sealed class DrawingProcessCatalog
{
    public const string DefaultPath =
        @"D:\00.Mater Data Location\data\advance_steel\drawing_processes\DaldeVex_Drawing_Processes.json";

    public IReadOnlyList<DrawingProcessOption> Options { get; }

    private DrawingProcessCatalog(IReadOnlyList<DrawingProcessOption> options) => Options = options;

    /// <summary>
    /// A null, empty or whitespace path falls back to DefaultPath; a missing file throws before any
    /// parsing.
    /// </summary>
    public static DrawingProcessCatalog Load(string? path = null)
    {
        string source = string.IsNullOrWhiteSpace(path) ? DefaultPath : path;
        if (!File.Exists(source))
            throw new FileNotFoundException("Drawing process catalogue is missing.", source);

        using var doc = JsonDocument.Parse(File.ReadAllText(source));
        if (!doc.RootElement.TryGetProperty("options", out JsonElement rows) ||
            rows.ValueKind != JsonValueKind.Array)
            throw new InvalidDataException("Drawing process catalogue has no options array.");

        var options = new List<DrawingProcessOption>();
        // Ids are compared ignoring case, so "ga1" and "GA1" count as duplicates, matching the
        // comparison Find uses.
        var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (JsonElement row in rows.EnumerateArray())
        {
            var option = Read(row);
            if (!ids.Add(option.Id))
                throw new InvalidDataException($"Duplicate drawing option '{option.Id}'.");
            options.Add(option);
        }

        if (options.Count == 0)
            throw new InvalidDataException("Drawing process catalogue is empty.");
        if (!options.Any(o => o.Kind == DrawingProcessKind.Ga))
            throw new InvalidDataException("Drawing process catalogue has no GA option.");
        if (!options.Any(o => o.Kind == DrawingProcessKind.Fab))
            throw new InvalidDataException("Drawing process catalogue has no fabrication option.");

        return new DrawingProcessCatalog(options);
    }

    public DrawingProcessOption? Find(string id) =>
        Options.FirstOrDefault(o => string.Equals(o.Id, id, StringComparison.OrdinalIgnoreCase));

    private static DrawingProcessOption Read(JsonElement row)
    {
        string id = Required(row, "id");
        string rawKind = Required(row, "kind");
        // Enum.TryParse also accepts numeric text: "1" parses as Fab, while "5" parses to an
        // undefined value that the pattern test rejects.
        if (!Enum.TryParse(rawKind, true, out DrawingProcessKind kind) ||
            kind is not (DrawingProcessKind.Ga or DrawingProcessKind.Fab))
            throw new InvalidDataException($"Drawing option '{id}' has kind '{rawKind}'.");

        string group = Required(row, "processGroup");
        if (!row.TryGetProperty("processId", out JsonElement pidElement) ||
            pidElement.ValueKind != JsonValueKind.Number)
            throw new InvalidDataException($"Drawing option '{id}' has no process id.");
        // GetInt32 throws for numbers that are fractional or outside the Int32 range, such as 2.5.
        int pid = pidElement.GetInt32();
        if (pid <= 0)
            throw new InvalidDataException($"Drawing option '{id}' has process id {pid}.");

        // Only a literal JSON true sets the flag; a missing property, false, or the string "true"
        // all give false.
        bool needsSelection = row.TryGetProperty("needsSelection", out JsonElement se) &&
                              se.ValueKind == JsonValueKind.True;

        // Title goes through Required and is trimmed, while detail and outputFolder are optional,
        // untrimmed, and become empty strings when absent or JSON null.
        return new DrawingProcessOption(
            id,
            kind,
            Required(row, "title"),
            row.TryGetProperty("detail", out JsonElement detail) ? detail.GetString() ?? "" : "",
            group,
            pid,
            needsSelection,
            row.TryGetProperty("outputFolder", out var folder) ? folder.GetString() ?? "" : "");
    }

    /// <summary>
    /// Rejects a missing, non-string or whitespace-only value, then returns it trimmed.
    /// </summary>
    private static string Required(JsonElement row, string name)
    {
        if (!row.TryGetProperty(name, out JsonElement value) || value.ValueKind != JsonValueKind.String)
            throw new InvalidDataException($"Drawing option is missing '{name}'.");
        string? text = value.GetString();
        if (string.IsNullOrWhiteSpace(text))
            throw new InvalidDataException($"Drawing option has a blank '{name}'.");
        return text.Trim();
    }
}
