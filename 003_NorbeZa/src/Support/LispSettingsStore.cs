namespace NorbeZa.Support;

/// <summary>
/// Persists dialog values as <c>key=value</c> lines so reopened dialogs show the last values.
/// </summary>
public static class LispSettingsStore
{
    /// <summary>Parse <c>key=value</c> settings lines (# and ; comments ignored).</summary>
    public static Dictionary<string, string> Load(string path)
    {
        // Keys are case-insensitive. Save lowercases them, so a load after a save finds the same
        // entries.
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (!File.Exists(path)) return map;

        foreach (var raw in File.ReadAllLines(path, System.Text.Encoding.UTF8))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line[0] == '#' || line[0] == ';') continue;
            var eq = line.IndexOf('=');
            // Lines with no '=' or a leading '=' are skipped. Only the first '=' splits, so
            // "a=b=c" gives key "a" and value "b=c".
            if (eq <= 0) continue;
            var key = line[..eq].Trim();
            var val = line[(eq + 1)..].Trim();
            // A key that is blank after trimming is dropped. A later duplicate overwrites the
            // earlier one.
            if (key.Length > 0) map[key] = val;
        }

        return map;
    }

    public static void Save(string path, IDictionary<string, string> values)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("# DaldeVex Design — dialog memory (modeless UI)");
        sb.AppendLine("# Delete this file to restore first-run defaults.");
        // Entries are written sorted, with lowercased keys and trimmed values, so the output is
        // deterministic. A null value is written as empty.
        foreach (var kv in values.OrderBy(k => k.Key, StringComparer.OrdinalIgnoreCase))
        {
            if (string.IsNullOrWhiteSpace(kv.Key)) continue;
            sb.Append(kv.Key.Trim().ToLowerInvariant());
            sb.Append('=');
            sb.AppendLine(kv.Value?.Trim() ?? "");
        }
        // UTF-8 is written without a byte-order mark.
        File.WriteAllText(path, sb.ToString(), new System.Text.UTF8Encoding(false));
    }

    /// <summary>
    /// Last write time of the settings file, so a window can tell whether it changed on disk.
    /// A path that can't be read gives <see cref="DateTime.MinValue"/>.
    /// </summary>
    public static DateTime LastWriteUtc(string path)
    {
        try { return File.GetLastWriteTimeUtc(path); }
        catch { return DateTime.MinValue; }
    }

    /// <summary>
    /// A missing key or null value returns the fallback. A stored blank value is returned as it is.
    /// </summary>
    public static string Get(IDictionary<string, string> map, string key, string fallback = "")
        => map.TryGetValue(key, out var v) && v != null ? v : fallback;

    /// <summary>One setting token per line (# and ; comments). Used for remembered selections.</summary>
    public static List<string> ReadListFile(string path, IEnumerable<string>? fallback = null)
    {
        var list = new List<string>();
        if (File.Exists(path))
        {
            foreach (var raw in File.ReadAllLines(path, System.Text.Encoding.UTF8))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line[0] == '#' || line[0] == ';') continue;
                list.Add(line);
            }
        }

        // The fallback is used only when the file yields no entries. It is never merged with them.
        if (list.Count == 0 && fallback != null)
            list.AddRange(fallback);

        return list;
    }

}
