/*
 * Supplies the secondary Sigma section codes and maps free-form designations onto one canonical
 * "KS" form. Sizes returns the shop list with a built-in fallback, Normalize canonicalises input,
 * and Contains compares normalised input against each normalised list entry. ResolveOrDefault
 * combines both and returns the canonical code or DefaultCode, and because Contains calls Sizes,
 * the list is fetched again on every check.
 */
using NorbeZa.Support;

namespace NorbeZa.Mezz3D
{
    /// <summary>
    /// Secondary Sigma sizes for mezz 3D, read from the <c>AS_SEC_BEAM_SIZES_SIGMA</c> list.
    /// </summary>
    public static class MezzSigmaCatalog
    {
        public const string DefaultCode = "KS2506013";

        public static string ShopListPath => Path.Combine(DaldeVexPaths.PurlinDir, "AS_SEC_BEAM_SIZES_SIGMA.txt");

        /// <summary>Built-in sizes used when the shop list is missing or empty.</summary>
        public static readonly string[] EmbeddedFallback =
        {
            "KS2506013", "KS2256013", "KS2007018",
            "KS1506012", "KS1506015", "KS1507012", "KS1507015", "KS1507016", "KS1507018",
            "KS1756012", "KS1756015",
            "KS2006012", "KS2006015", "KS2007012", "KS2007014", "KS2007015", "KS2007016", "KS2007020",
            "KS22510014", "KS22510015", "KS22510018", "KS22510020", "KS2256015",
            "KS22510024", "KS25010014", "KS25010015", "KS25010018", "KS25010020",
            "KS27510014", "KS27510015", "KS27510018", "KS27510020", "KS27510024",
            "KS30010014", "KS30010015", "KS30010018", "KS30010020", "KS30010024",
        };

        public static IReadOnlyList<string> Sizes()
        {
            var list = LispSettingsStore.ReadListFile(ShopListPath, EmbeddedFallback);
            if (list.Count == 0)
            {
                // The reader can still return an empty list, so the built-in sizes are added here
                // to keep the result non-empty.
                list.AddRange(EmbeddedFallback);
            }

            return list;
        }

        public static string Normalize(string? designation)
        {
            // Example: " kos 2506013 " becomes "KOS2506013", loses "KOS", then gains "KS" to give
            // "KS2506013".
            var s = (designation ?? string.Empty).Trim().ToUpperInvariant().Replace(" ", "", StringComparison.Ordinal);
            if (s.StartsWith("KOS", StringComparison.Ordinal))
            {
                s = s.Substring(3);
            }

            // Runs after the KOS strip, so "KOSKSB..." loses both prefixes.
            if (s.StartsWith("KSB", StringComparison.Ordinal))
            {
                s = s.Substring(3);
            }

            // Empty input stays empty rather than becoming a bare "KS".
            if (s.Length > 0 && !s.StartsWith("KS", StringComparison.Ordinal))
            {
                s = "KS" + s;
            }

            return s;
        }

        public static bool Contains(string? designation)
        {
            var d = Normalize(designation);
            // Blank or null input never matches, even if the list held an empty entry.
            if (d.Length == 0)
            {
                return false;
            }

            foreach (var s in Sizes())
            {
                if (string.Equals(Normalize(s), d, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        public static string ResolveOrDefault(string? designation)
        {
            // Null, blank or unlisted input yields DefaultCode, so callers always receive a code.
            return Contains(designation) ? Normalize(designation) : DefaultCode;
        }
    }
}
