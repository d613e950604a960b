using System;
using System.Collections.Generic;
using System.Linq;

namespace NorbeZa.AdvanceSteel
{
    /// <summary>
    /// Fast numbering: group by category (waves) and write in variable chunks.
    /// </summary>
    public static class AsNumberingWaves
    {
        /// <summary>AS model numbering — CAD selection does not give GetReprId() on the filer solid.</summary>
        public const bool UseCadWindowSelection = false;

        public const int CadExtentsChunk = 40;
        public const int AsOpenChunk = 5;
        public const int WriteChunk = 5;
        public const int FragileWriteChunk = 1;
        /// <summary>
        /// Two CAD extents chunks: 2 × 40 = 80 parts.
        /// </summary>
        public const int SkipCadExtentsCount = 2 * CadExtentsChunk;

        /// <summary>Tiny batches when building boundary reps — CRASHSAVE_3 if a wave crashes.</summary>
        public const int SpecialOpenChunk = 1;

        /// <summary>
        /// Holes/modification features are slow to extract; small batches keep huge connection plates
        /// from blowing stack/heap when converting to CAD (previous crash path).
        /// </summary>
        public const int HoleFeatureChunk = 8;

        /// <summary>GetFeatures is the most common native crash path on huge plates — never call it during numbering.</summary>
        public static readonly bool AllowHoleGetFeatures = false;

        /// <summary>GetBalancepoint/GetLocation crashed on large B4 members during open/location prep.</summary>
        public static readonly bool AllowGetBalancepoint = false;

        /// <summary>Unfiltered ModelObjectIds() crashed with access violation 0xC0000005 on huge AS models.</summary>
        public static readonly bool AllowUnfilteredModelIds = false;

        /// <summary>
        /// AsNumberingBoltCollector.Collect walks bolt graphs and crashes on huge jobs (ReadLine / 0xc0000005).
        /// Anchor holes already live on their parent plates — never call this from SA2.
        /// </summary>
        public static readonly bool AllowNumberingBoltCollect = false;

        /// <summary>
        /// ShopGraphLocationDialogForAS.get_CurrentPart → getPartFromShopGraphNumbering()
        /// crashes on BaseStructure conversion — never call that property from numbering.
        /// </summary>
        public static readonly bool AllowShopGraphLookup = false;

        public static string WaveName(NumberingCategory cat) =>
            NumberingCategoryMatcher.DisplayName(cat);

        /// <summary>True for assemblies with their own Main Part.</summary>
        public static bool AllowEqualPartsReset(NumberingCategory cat) =>
            cat == NumberingCategory.Columns
            || cat == NumberingCategory.PrimaryBeams
            || cat == NumberingCategory.Bracing
            || cat == NumberingCategory.BasePlates
            || cat == NumberingCategory.OtherSteel;

        /// <summary>
        /// Huge GNM plates often AV on small FilerObject writes every 5 parts.
        /// Write numbering + identity per part, then one WriteToDb + markChanged at the end.
        /// </summary>
        public static bool IsFragileWrite(NumberingCategory cat) =>
            cat == NumberingCategory.Cleats
            || cat == NumberingCategory.TopCapsDecking
            || cat == NumberingCategory.Ties
            || cat == NumberingCategory.TimberDeck
            || cat == NumberingCategory.Fixings;

        /// <summary>
        /// Fragile categories write one part per chunk. All others write five.
        /// </summary>
        public static int WriteChunkFor(NumberingCategory cat) =>
            IsFragileWrite(cat) ? FragileWriteChunk : WriteChunk;

        /// <summary>
        /// Waves come out in WriteOrder, and categories with no parts produce no wave. Parts keep
        /// their plan order inside a wave. An empty plan returns an empty list. OtherSteel can
        /// appear twice: once in its own slot, and again as the trailing catch-all wave.
        /// </summary>
        public static IReadOnlyList<(NumberingCategory Category, IReadOnlyList<T> Parts)> Group<T>(
            IReadOnlyList<T> plan,
            Func<T, NumberingCategory> categoryOf)
        {
            // ToDictionary throws on duplicate keys, so each category may appear only once in
            // WriteOrder.
            var buckets = WriteOrder.ToDictionary(c => c, _ => new List<T>());
            var other = new List<T>();
            foreach (var part in plan)
            {
                var cat = categoryOf(part);
                if (buckets.TryGetValue(cat, out var bucket))
                    bucket.Add(part);
                else
                    other.Add(part);
            }

            var waves = new List<(NumberingCategory, IReadOnlyList<T>)>();
            foreach (var cat in WriteOrder)
            {
                if (buckets[cat].Count > 0)
                    waves.Add((cat, buckets[cat]));
            }

            // Parts whose category is not in WriteOrder are written last under the OtherSteel
            // label. This is a separate wave from the OtherSteel bucket above.
            if (other.Count > 0)
                waves.Add((NumberingCategory.OtherSteel, other));
            return waves;
        }

        /// <summary>
        /// A null or empty list yields no chunks, and a size of 0 or less is treated as 1. The last
        /// chunk may be short: 12 items at size 5 give chunks of 5, 5 and 2. Each chunk is a fresh
        /// array, so it does not alias the source list.
        /// </summary>
        public static IEnumerable<IReadOnlyList<T>> Chunk<T>(IReadOnlyList<T> items, int size)
        {
            if (items == null || items.Count == 0)
                yield break;
            var q = Math.Max(1, size);
            for (int i = 0; i < items.Count; i += q)
            {
                int n = Math.Min(q, items.Count - i);
                var arr = new T[n];
                for (int j = 0; j < n; j++)
                    arr[j] = items[i + j];
                yield return arr;
            }
        }

        /// <summary>Single clear line for CAD prompt history (OSNAP-safe).</summary>
        public static string ProblemLine(string stage, int done, int total, Exception ex)
        {
            // ex must be non-null. Only a null Message is guarded, and only one level of inner
            // exception is reported.
            var msg = (ex.Message ?? "").Trim();
            if (ex.InnerException is { } inner)
                msg = $"{msg} | inner {inner.GetType().Name}: {(inner.Message ?? "").Trim()}";
            return $"{stage}: {ex.GetType().Name}: {msg} ({done}/{total} in this group). "
                 + "CAD stayed open — copy this line so we can fix it. Successful groups keep their marks.";
        }

        /// <summary>
        /// Each category must be listed exactly once, because Group builds a dictionary keyed by
        /// this array.
        /// </summary>
        public static readonly NumberingCategory[] WriteOrder =
        {
            NumberingCategory.Columns,
            NumberingCategory.PrimaryBeams,
            NumberingCategory.OtherSteel,
            NumberingCategory.Secondaries,
            NumberingCategory.Ties,
            NumberingCategory.Bracing,
            NumberingCategory.BasePlates,
            NumberingCategory.EndPlates,
            NumberingCategory.TopCapsDecking,
            NumberingCategory.TimberDeck,
            NumberingCategory.Cleats,
            NumberingCategory.PlatesMisc,
            NumberingCategory.Fixings
        };
    }
}
