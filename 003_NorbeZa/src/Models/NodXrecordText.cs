using System.Collections.Generic;
using System.Linq;

namespace NorbeZa.Models;

/// <summary>
/// Long text stored in XRECORD lines is written as 250-char chunks, and readers join the
/// chunks back before decoding.
/// </summary>
public static class NodXrecordText
{
    public const int MaxChunkChars = 250;

    /// <summary>Fixed-width chunks of <paramref name="text"/> in order (the last one short);
    /// empty for empty input.</summary>
    public static IReadOnlyList<string> Split(string text)
    {
        // Null is treated as empty and produces no chunks.
        var value = text ?? "";
        if (value.Length == 0)
            return System.Array.Empty<string>();

        if (value.Length <= MaxChunkChars)
            return new[] { value };

        // The capacity is the chunk count. For example, 600 chars gives chunks of 250, 250 and
        // 100.
        var parts = new List<string>(value.Length / MaxChunkChars + 1);
        for (int offset = 0; offset < value.Length; offset += MaxChunkChars)
        {
            // The last chunk takes the remainder, so concatenating the chunks in order rebuilds
            // the text exactly.
            int take = System.Math.Min(MaxChunkChars, value.Length - offset);
            parts.Add(value.Substring(offset, take));
        }

        return parts;
    }

    /// <summary>Concatenates non-empty chunk values in the order given.</summary>
    public static string Join(IEnumerable<string> parts) =>
        parts == null ? "" : string.Concat(parts.Where(p => !string.IsNullOrEmpty(p)));
}
