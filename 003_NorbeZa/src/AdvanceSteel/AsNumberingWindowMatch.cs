/*
 * Decides whether an Advance Steel part lies inside a CAD window pick by comparing its filer, repr
 * and acad ids with a collection of numeric ids, and its handle, in several spellings, with a
 * collection of handle strings. Having no keys at all means the whole model is numbered.
 * NumberWholeModel and ShouldFallbackToWholeModel make the same choice from counts taken before
 * and after matching. FallbackProblemLine words the message for the case where a non-empty pick
 * matched no part.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace NorbeZa.AdvanceSteel
{
    /// <summary>
    /// Match AS parts to the CAD window selection. Empty CAD list = whole-model numbering (not "match nothing").
    /// Converted lines often map to plate/FilerObject, not REPR — match on native reprId and/or DB handle.
    /// </summary>
    public static class AsNumberingWindowMatch
    {
        /// <summary>
        /// A zero or negative count means there was no window pick, so every part is numbered.
        /// </summary>
        public static bool NumberWholeModel(int selectedCadCount) => selectedCadCount <= 0;

        /// <summary>
        /// True only when a pick existed but nothing matched. For example, 12 CAD objects with 0
        /// matches gives true, while 0 CAD objects gives false.
        /// </summary>
        public static bool ShouldFallbackToWholeModel(int selectedCadCount, int matchedAsCount) =>
            selectedCadCount > 0 && matchedAsCount <= 0;

        public static string FallbackProblemLine(int selectedCad, int listedAs, int matchedAs) =>
            $"window matched {matchedAs} of {listedAs} Advance Steel parts "
            + $"(CAD selection {selectedCad}; GetReprId is not the windowed solid). "
            + "Numbering the whole AS model instead. CAD stayed open.";

        /// <summary>
        /// Explicit CAD pick list only — ignores saved undo filer/handle picks when hotkeys run.
        /// </summary>
        public static bool Matches(
            IReadOnlyCollection<long>? cadOrFilerIds,
            IReadOnlyCollection<string>? handles,
            long filerOldId,
            long reprOldId,
            long acadOldId,
            string handle)
        {
            bool hasIdKeys = cadOrFilerIds != null && cadOrFilerIds.Count > 0;
            bool hasHandleKeys = handles != null && handles.Count > 0;
            // When both key lists are null or empty, every part matches.
            if (!hasIdKeys && !hasHandleKeys)
                return true; // CAD empty → whole build (separate from undo-pick scopes)

            if (hasIdKeys)
            {
                // Zero ids are skipped, so an unset id never matches a 0 sitting in the pick list.
                // Any one of the three ids is enough.
                if (filerOldId != 0 && ContainsLong(cadOrFilerIds!, filerOldId)) return true;
                if (reprOldId != 0 && ContainsLong(cadOrFilerIds!, reprOldId)) return true;
                if (acadOldId != 0 && ContainsLong(cadOrFilerIds!, acadOldId)) return true;
            }

            // Handle keys are checked even when id keys exist but matched nothing.
            if (hasHandleKeys && !string.IsNullOrWhiteSpace(handle))
            {
                foreach (var variant in HandleVariants(handle))
                {
                    if (ContainsHandle(handles!, variant))
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// For "0x00A3F" this yields "0x00A3F", then "00A3F" without the prefix, then "A3F" without
        /// the padding, then "A3F" and "a3f" from the parsed value, so duplicates can occur.
        /// </summary>
        public static IEnumerable<string> HandleVariants(string handle)
        {
            var raw = (handle ?? "").Trim();
            if (raw.Length == 0) yield break;
            yield return raw;

            var hex = raw;
            if (hex.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                hex = hex[2..];
            if (!string.Equals(hex, raw, StringComparison.Ordinal))
                yield return hex;

            var noPad = hex.TrimStart('0');
            if (noPad.Length == 0) yield break;
            if (!string.Equals(noPad, hex, StringComparison.Ordinal))
                yield return noPad;

            // A hex string that does not fit a long fails TryParse and gets no numeric forms.
            if (long.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var asNum) && asNum != 0)
            {
                yield return asNum.ToString("X");
                yield return asNum.ToString("x");
            }
        }

        private static bool ContainsLong(IReadOnlyCollection<long> ids, long value)
        {
            // A HashSet is probed directly through its own comparer. Other collections fall back
            // to a linear scan.
            if (ids is HashSet<long> set)
                return set.Contains(value);
            foreach (var id in ids)
            {
                if (id == value)
                    return true;
            }
            return false;
        }

        private static bool ContainsHandle(IReadOnlyCollection<string> handles, string value)
        {
            // A string HashSet compares with whatever comparer it was built with, so case may
            // matter there. The loop below ignores case, and the upper- and lower-case forms from
            // HandleVariants cover the set path.
            if (handles is HashSet<string> set)
                return set.Contains(value);
            foreach (var h in handles)
            {
                if (string.Equals(h, value, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }
    }
}
