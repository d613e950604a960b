/*
 * Holds the job metadata for one drawing and moves it between sources. It can build the metadata
 * from custom drawing properties, falling back to values parsed from the DWG file name. It can
 * merge one instance into another and save or load it as camel-case JSON in a project root. It
 * also derives a file-safe export base name. FirstNonEmpty, GetProp and Prefer treat blank and
 * placeholder strings as missing, but MergeField treats only blank strings as missing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace DaldeVex.ProjectSupport;

/// <summary>Projektmetadata för export och jobbmapp.</summary>
public sealed class DaldeVexProjectMetadata
{
    /// <summary>
    /// TryLoad and Save share these options. The file therefore uses camel-case keys, and null
    /// optional fields are left out of it.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
    };

    public string JobNumber { get; set; } = string.Empty;
    public string JobName { get; set; } = string.Empty;
    public string SiteName { get; set; } = string.Empty;
    public string Client { get; set; } = string.Empty;
    public string Customer { get; set; } = string.Empty;
    public string JobDescription { get; set; } = string.Empty;
    public string Project { get; set; } = string.Empty;
    public string DrawnBy { get; set; } = string.Empty;
    public string CheckedBy { get; set; } = string.Empty;
    /// <summary>
    /// Null means no known path. Save then leaves the key out of the JSON.
    /// </summary>
    public string? SourceDwgPath { get; set; }
    /// <summary>
    /// UTC timestamp in round-trip ("o") format. PreferIncoming, FromCustomProperties and Save each
    /// set it.
    /// </summary>
    public string? UpdatedUtc { get; set; }

    /// <summary>
    /// Example: JobNumber "AB12", JobName "Hall", Client empty and Customer "Acme" give the title
    /// "Hall - Acme" and the result "AB12_Hall - Acme". If only SiteName "Kiruna" is set, it fills
    /// both parts and gives "Kiruna - Kiruna". If all name fields are empty, the name is the
    /// literal "Job".
    /// </summary>
    public string ExportBaseName()
    {
        var name = FirstNonEmpty(JobName, JobDescription, SiteName, "Job");
        var customer = FirstNonEmpty(Client, Customer, SiteName, string.Empty);
        var title = string.IsNullOrWhiteSpace(customer) ? name : $"{name} - {customer}";
        if (!string.IsNullOrWhiteSpace(JobNumber))
        {
            // A number made only of invalid file-name characters becomes "Job" through
            // SanitizeSegment.
            var num = SanitizeSegment(JobNumber.Trim());
            if (!string.IsNullOrWhiteSpace(num))
                return num + "_" + SanitizeSegment(title);
        }

        return SanitizeSegment(title);
    }

    /// <summary>
    /// When onlyIfEmpty is true, only blank fields are filled. When it is false, any non-blank
    /// incoming value overwrites. Unlike PreferIncoming, placeholder values such as "TBC" are
    /// copied, and UpdatedUtc is left unchanged.
    /// </summary>
    public void MergeFrom(DaldeVexProjectMetadata other, bool onlyIfEmpty)
    {
        JobNumber = MergeField(JobNumber, other.JobNumber, onlyIfEmpty);
        JobName = MergeField(JobName, other.JobName, onlyIfEmpty);
        SiteName = MergeField(SiteName, other.SiteName, onlyIfEmpty);
        Client = MergeField(Client, other.Client, onlyIfEmpty);
        Customer = MergeField(Customer, other.Customer, onlyIfEmpty);
        JobDescription = MergeField(JobDescription, other.JobDescription, onlyIfEmpty);
        Project = MergeField(Project, other.Project, onlyIfEmpty);
        DrawnBy = MergeField(DrawnBy, other.DrawnBy, onlyIfEmpty);
        CheckedBy = MergeField(CheckedBy, other.CheckedBy, onlyIfEmpty);
        // In either mode, a null incoming path keeps the current one.
        if (!onlyIfEmpty || string.IsNullOrWhiteSpace(SourceDwgPath))
            SourceDwgPath = other.SourceDwgPath ?? SourceDwgPath;
    }

    /// <summary>
    /// Inkommande metadata (t.ex. DaldeVex Jobbinformation) vinner per fält när den
    /// innehåller ett verkligt värde — även om cachen redan har ett gissat värde
    /// från DWG-filnamnet. Platshållarvärden räknas inte som verkliga värden.
    /// </summary>
    public void PreferIncoming(DaldeVexProjectMetadata incoming)
    {
        JobNumber = Prefer(incoming.JobNumber, JobNumber);
        JobName = Prefer(incoming.JobName, JobName);
        SiteName = Prefer(incoming.SiteName, SiteName);
        Client = Prefer(incoming.Client, Client);
        Customer = Prefer(incoming.Customer, Customer);
        JobDescription = Prefer(incoming.JobDescription, JobDescription);
        Project = Prefer(incoming.Project, Project);
        DrawnBy = Prefer(incoming.DrawnBy, DrawnBy);
        CheckedBy = Prefer(incoming.CheckedBy, CheckedBy);
        // Any non-null incoming path wins, even an empty string.
        SourceDwgPath = incoming.SourceDwgPath ?? SourceDwgPath;
        // The stamp is updated even when no field changed.
        UpdatedUtc = DateTime.UtcNow.ToString("o");
    }

    /// <summary>
    /// A winning incoming value is trimmed. The existing value is returned as it is.
    /// </summary>
    private static string Prefer(string incoming, string existing) =>
        !string.IsNullOrWhiteSpace(incoming) && !IsPlaceholder(incoming)
            ? incoming.Trim()
            : existing;

    /// <summary>
    /// The name stem must be letters followed by digits, then a hyphen, en dash or em dash with
    /// optional spaces, then the rest. For example, "AB1234 - Warehouse.dwg" gives JobNumber
    /// "AB1234" and JobName "Warehouse". "1234 - Warehouse" or "Warehouse" return null.
    /// </summary>
    public static DaldeVexProjectMetadata? TryParseDwgFileName(string? dwgPath)
    {
        if (string.IsNullOrWhiteSpace(dwgPath))
            return null;
        var stem = Path.GetFileNameWithoutExtension(dwgPath).Trim();
        if (string.IsNullOrWhiteSpace(stem))
            return null;

        var m = Regex.Match(stem, @"^([A-Za-z]+\d+)\s*[-–—]\s*(.+)$");
        if (!m.Success)
            return null;

        return new DaldeVexProjectMetadata
        {
            JobNumber = m.Groups[1].Value.Trim(),
            JobName = m.Groups[2].Value.Trim(),
            SourceDwgPath = dwgPath
        };
    }

    public static DaldeVexProjectMetadata FromCustomProperties(IReadOnlyDictionary<string, string> props, string? dwgPath = null)
    {
        // If the name does not match, the fallback carries only the path, so every file-derived
        // value below is empty. Only JobNumber and JobName can ever come from the file name.
        var fromFile = TryParseDwgFileName(dwgPath) ?? new DaldeVexProjectMetadata { SourceDwgPath = dwgPath };

        // For each field, the property keys are tried in the listed order, and the first usable
        // value wins. Otherwise the file-name value is used, and failing that, empty.
        var jobNumber = FirstNonEmpty(
            GetProp(props, "Job No", "Job number", "Job Number", "JobNo"),
            fromFile.JobNumber);
        var jobName = FirstNonEmpty(
            GetProp(props, "Job description", "Project", "Job", "Job name"),
            fromFile.JobName);
        var site = FirstNonEmpty(
            GetProp(props, "Adress Site", "Address Site", "Site", "Site address"),
            fromFile.SiteName);
        // Client and Customer search the same keys in different orders. So when both "Cliant" and
        // "Customer" are set, the two fields hold different values.
        var client = FirstNonEmpty(
            GetProp(props, "Cliant", "Client", "Customer"),
            fromFile.Client);
        var customer = FirstNonEmpty(
            GetProp(props, "Customer", "Cliant", "Client"),
            fromFile.Customer);
        // "Job description" is tried first here and also for jobName, so the two fields often end
        // up equal.
        var desc = FirstNonEmpty(
            GetProp(props, "Job description", "Project"),
            fromFile.JobDescription);
        var project = FirstNonEmpty(
            GetProp(props, "Project"),
            fromFile.Project);
        var drawn = FirstNonEmpty(
            GetProp(props, "Drawn", "Drawn by"),
            fromFile.DrawnBy);
        var check = FirstNonEmpty(
            GetProp(props, "Check", "Checked", "Checked by"),
            fromFile.CheckedBy);

        return new DaldeVexProjectMetadata
        {
            JobNumber = jobNumber,
            JobName = jobName,
            SiteName = site,
            Client = client,
            Customer = customer,
            JobDescription = desc,
            Project = project,
            DrawnBy = drawn,
            CheckedBy = check,
            SourceDwgPath = dwgPath ?? fromFile.SourceDwgPath,
            UpdatedUtc = DateTime.UtcNow.ToString("o")
        };
    }

    /// <summary>
    /// Returns false when the file is missing, reading or parsing throws, or the JSON is a literal
    /// null. metadata is then null. Keys missing from the file keep their initializer defaults
    /// (empty strings).
    /// </summary>
    public static bool TryLoad(string projectRoot, out DaldeVexProjectMetadata? metadata)
    {
        metadata = null;
        var file = Path.Combine(projectRoot, "daldevex_job.json");
        if (!File.Exists(file))
            return false;
        try
        {
            var json = File.ReadAllText(file);
            metadata = JsonSerializer.Deserialize<DaldeVexProjectMetadata>(json, JsonOptions);
            return metadata is not null;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Stamps UpdatedUtc on this instance before serializing, then overwrites any existing file.
    /// </summary>
    public void Save(string projectRoot)
    {
        Directory.CreateDirectory(projectRoot);
        UpdatedUtc = DateTime.UtcNow.ToString("o");
        var json = JsonSerializer.Serialize(this, JsonOptions);
        File.WriteAllText(Path.Combine(projectRoot, "daldevex_job.json"), json);
    }

    /// <summary>
    /// Key order has priority over dictionary order. Dictionary keys are trimmed and compared
    /// case-insensitively, so " job no " matches "Job No". A blank or placeholder value is skipped,
    /// and the search goes on to later entries and keys.
    /// </summary>
    private static string GetProp(IReadOnlyDictionary<string, string> props, params string[] keys)
    {
        foreach (var key in keys)
        {
            foreach (var kv in props)
            {
                if (!string.Equals(kv.Key.Trim(), key, StringComparison.OrdinalIgnoreCase))
                    continue;
                if (string.IsNullOrWhiteSpace(kv.Value) || IsPlaceholder(kv.Value))
                    continue;
                return kv.Value.Trim();
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// This is an exact match after trimming and is case-sensitive. "x" and "X" are both listed,
    /// but "tbc" is not a placeholder.
    /// </summary>
    private static bool IsPlaceholder(string v) =>
        v.Trim() is "n/a" or "N/A" or "TBC" or "-" or "?" or "X" or "x" or "—";

    private static string MergeField(string current, string incoming, bool onlyIfEmpty)
    {
        if (!onlyIfEmpty)
            return string.IsNullOrWhiteSpace(incoming) ? current : incoming;
        return string.IsNullOrWhiteSpace(current) ? incoming : current;
    }

    /// <summary>
    /// Returns empty if every value is blank or a placeholder. ExportBaseName passes "Job" as its
    /// last value so its name part is never empty.
    /// </summary>
    private static string FirstNonEmpty(params string[] values)
    {
        foreach (var v in values)
        {
            if (!string.IsNullOrWhiteSpace(v) && !IsPlaceholder(v))
                return v.Trim();
        }

        return string.Empty;
    }

    /// <summary>
    /// Splits on invalid file-name characters and joins the pieces with "_", dropping empty pieces.
    /// For example, "A/B" gives "A_B", "A//B" gives "A_B" and "/A/" gives "A". A value that cleans
    /// to nothing gives "Job".
    /// </summary>
    private static string SanitizeSegment(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return "Job";
        var cleaned = string.Join("_", value.Split(Path.GetInvalidFileNameChars(), StringSplitOptions.RemoveEmptyEntries)).Trim();
        return string.IsNullOrWhiteSpace(cleaned) ? "Job" : cleaned;
    }
}
