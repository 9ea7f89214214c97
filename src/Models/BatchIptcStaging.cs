namespace JalraVex.Models
{
    /// <summary>
    /// Shared pending metadata/IPTC edits for a selection of two or more files.
    /// Reused for a new selection via <see cref="Reset"/>.
    /// </summary>
    public sealed class BatchIptcStaging
    {
        public Dictionary<string, string> Values { get; } = new(StringComparer.Ordinal);
        public List<string> Keywords { get; } = new();
        public List<string> SupplementalCategories { get; } = new();

        /// <summary>
        /// Display marker for fields whose values differ across the selection; CommonValue returns
        /// null in that case.
        /// </summary>
        public const string MixedPlaceholder = "⟨Mixed⟩";

        private readonly HashSet<string> _dirty = new(StringComparer.Ordinal);
        public bool KeywordsReplace { get; set; }
        public bool SupCatsReplace { get; set; }

        /// <summary>
        /// Only keys marked here count as edited, so a field whose value merely shows a common
        /// value is not written back.
        /// </summary>
        public void MarkDirty(string key) => _dirty.Add(key);
        public bool IsDirty(string key) => _dirty.Contains(key);
        public bool HasChanges => _dirty.Count > 0;

        public void Reset()
        {
            Values.Clear();
            Keywords.Clear();
            SupplementalCategories.Clear();
            KeywordsReplace = false;
            SupCatsReplace = false;
            _dirty.Clear();
        }

        internal static string OrEmpty(string v) => string.IsNullOrEmpty(v) ? "" : v;

        /// <summary>null when <paramref name="assets"/> disagree (render as
        /// <see cref="MixedPlaceholder"/>); otherwise the shared value.</summary>
        public static string? CommonValue(IReadOnlyList<MediaAsset> assets, Func<MediaAsset, string> get)
        {
            if (assets.Count == 0)
                return null;
            // Null and empty are treated alike, so one file with null and another with "" count as
            // agreeing.
            var first = OrEmpty(get(assets[0]));
            for (int i = 1; i < assets.Count; i++)
            {
                if (OrEmpty(get(assets[i])) != first)
                    return null;
            }
            return first;
        }

        public static bool IsMixedList(IReadOnlyList<MediaAsset> assets, Func<MediaAsset, string> get)
        {
            if (assets.Count == 0)
                return false;
            // Lists are compared as case-insensitive sets, so order and duplicates never make a
            // selection mixed.
            var first = SplitList(get(assets[0]));
            for (int i = 1; i < assets.Count; i++)
            {
                if (!first.SetEquals(SplitList(get(assets[i]))))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Example: "a, B ,,b" yields {a, B}; matching ignores case and blank entries are dropped.
        /// </summary>
        public static HashSet<string> SplitList(string? joined) =>
            (joined ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries)
                .Select(s => s.Trim())
                .Where(s => s.Length > 0)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

        /// <summary>The string a save should write back per file: the staged list as-is when
        /// <paramref name="replace"/>, else the file's existing value(s) unioned with the staged
        /// ones, sorted.</summary>
        public static string MergeList(string existingJoined, IReadOnlyList<string> staged, bool replace)
        {
            // Replace writes the staged list as given, unsorted and without deduplication.
            if (replace)
                return string.Join(", ", staged);
            var merged = SplitList(existingJoined);
            foreach (var s in staged)
                merged.Add(s);
            // Example: existing "cat, Dog" plus staged ["dog", "ant"] gives "ant, cat, Dog"; the
            // existing casing wins for duplicates.
            return string.Join(", ", merged.OrderBy(s => s, StringComparer.OrdinalIgnoreCase));
        }
    }
}
