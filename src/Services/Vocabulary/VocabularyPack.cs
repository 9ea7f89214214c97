/*
 * Holds a hierarchical keyword vocabulary as a flat list of terms linked by parent id. The
 * constructor builds three lookup tables from that list: by id, by parent id and by normalized
 * text. Every query reads those tables instead of rescanning the list. FromJson and ToJson use a
 * compact format with a "pack": 1 marker and one-letter term keys. Resolve, PathOf and VisiblePath
 * combine to turn a term into its displayable ancestry, and Normalize supplies the shared match
 * key used by the index and all text searches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;
using System.Text.Json;

namespace JalraVex.Services.Vocabulary;

/// <summary>
/// A hierarchical keyword vocabulary: terms with parent links and flags, indexed by id,
/// by parent and by normalized text, with JSON import and export.
/// </summary>
public sealed class VocabularyPack
{
    public VocabInfo Vocab { get; }
    public IReadOnlyList<VocabTerm> Terms { get; }

    /// <summary>
    /// If two terms share an id, the later one wins here, but both stay in Terms and in the parent
    /// and text tables.
    /// </summary>
    private readonly Dictionary<int, VocabTerm> _byId = new();
    /// <summary>
    /// Keyed by ParentId; terms whose parent is 0 are the roots returned by Roots.
    /// </summary>
    private readonly Dictionary<int, List<VocabTerm>> _children = new();
    /// <summary>
    /// Each key maps to a list because distinct terms can normalize alike, e.g. "Café" and "cafe"
    /// both become "cafe".
    /// </summary>
    private readonly Dictionary<string, List<VocabTerm>> _byNormalized = new();

    private VocabularyPack(VocabInfo vocab, List<VocabTerm> terms)
    {
        Vocab = vocab;
        Terms = terms;
        foreach (var t in terms)
        {
            _byId[t.Id] = t;
            if (!_children.TryGetValue(t.ParentId, out var kids))
                _children[t.ParentId] = kids = new();
            kids.Add(t);
            var key = Normalize(t.Term);
            if (!_byNormalized.TryGetValue(key, out var bucket))
                _byNormalized[key] = bucket = new();
            bucket.Add(t);
        }
    }

    // ---- Construction -------------------------------------------------------------

    public static VocabularyPack Create(VocabInfo vocab, List<VocabTerm> terms)
        => new(vocab, terms);

    public static VocabularyPack Load(string path)
        => FromJson(File.ReadAllText(path));

    // ---- Interchange --------------------------------------------------------------

    public string ToJson()
    {
        using var ms = new MemoryStream();
        using (var w = new Utf8JsonWriter(ms))
        {
            w.WriteStartObject();
            // The version marker that FromJson requires; any other value is rejected on load.
            w.WriteNumber("pack", 1);
            w.WriteStartObject("vocab");
            w.WriteNumber("id", Vocab.Id);
            w.WriteString("name", Vocab.Name);
            w.WriteString("version", Vocab.Version);
            if (Vocab.Copyright is null) w.WriteNull("copyright"); else w.WriteString("copyright", Vocab.Copyright);
            w.WriteString("locale", Vocab.Locale);
            w.WriteEndObject();
            w.WriteStartArray("terms");
            foreach (var t in Terms)
            {
                w.WriteStartObject();
                w.WriteNumber("i", t.Id);
                w.WriteNumber("p", t.ParentId);
                w.WriteString("t", t.Term);
                w.WriteString("f", t.RawFlag);
                w.WriteEndObject();
            }
            w.WriteEndArray();
            w.WriteEndObject();
        }
        // The writer's using block ends first so its output is flushed into the stream before the
        // bytes are read.
        return Encoding.UTF8.GetString(ms.ToArray());
    }

    public static VocabularyPack FromJson(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        // A missing "pack" or a value other than 1 throws InvalidDataException, before any other
        // part of the document is read.
        if (!root.TryGetProperty("pack", out var pv) || pv.GetInt32() != 1)
            throw new InvalidDataException("Not a Vocabulary Pack v1 file");

        var v = root.GetProperty("vocab");
        var vocab = new VocabInfo
        {
            Id = v.TryGetProperty("id", out var vid) ? vid.GetInt32() : 0,
            Name = Str(v, "name") ?? "",
            Version = Str(v, "version") ?? "",
            Copyright = Str(v, "copyright"),
            Locale = Str(v, "locale") ?? "en",
        };
        var terms = new List<VocabTerm>();
        foreach (var e in root.GetProperty("terms").EnumerateArray())
        {
            // Only "S", "E" and "I" map to special flags; a missing, non-string or unknown flag
            // loads as Preferred.
            VocabFlag f = (Str(e, "f") ?? "") switch
            {
                "S" => VocabFlag.Synonym,
                "E" => VocabFlag.Excluded,
                "I" => VocabFlag.Intermediate,
                _ => VocabFlag.Preferred,
            };
            terms.Add(new VocabTerm
            {
                Id = e.GetProperty("i").GetInt32(),
                ParentId = e.GetProperty("p").GetInt32(),
                Term = e.GetProperty("t").GetString() ?? "",
                Flag = f,
            });
        }
        return new VocabularyPack(vocab, terms); // constructor rebuilds the index
    }

    /// <summary>
    /// Returns null both when the key is absent and when its value is not a JSON string, such as a
    /// number or null.
    /// </summary>
    internal static string? Str(JsonElement e, string key)
        => e.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    // ---- Queries -----------------------------------------------------------------

    public VocabTerm? ById(int id) => _byId.GetValueOrDefault(id);

    public IReadOnlyList<VocabTerm> ChildrenOf(int id)
        => _children.TryGetValue(id, out var kids) ? kids : [];

    public IReadOnlyList<string> SynonymsOf(int id)
        => ChildrenOf(id).Where(c => c.Flag == VocabFlag.Synonym).Select(c => c.Term).ToList();

    /// <summary>A synonym resolves to its parent term; any other node resolves to itself.</summary>
    public VocabTerm Resolve(VocabTerm node)
        => node.Flag == VocabFlag.Synonym && _byId.TryGetValue(node.ParentId, out var t) ? t : node;

    public IReadOnlyList<VocabTerm> PathOf(VocabTerm node)
    {
        var path = new List<VocabTerm>();
        // Each step looks up the parent; a failed lookup sets cur to null, which ends the loop,
        // and the 64 cap stops a parent cycle from looping forever. For example, term 7 with
        // parent 3, whose parent is 0, yields [3, 7] after the reverse.
        for (var cur = node; cur != null && path.Count < 64; _byId.TryGetValue(cur.ParentId, out cur))
            path.Add(cur);
        path.Reverse();
        return path;
    }

    /// <summary>
    /// Only an exact match on the normalized text counts, so "cafe" finds "Café" but "caf" finds
    /// nothing.
    /// </summary>
    public IReadOnlyList<VocabTerm> FindTerms(string query)
        => _byNormalized.TryGetValue(Normalize(query), out var bucket) ? bucket : [];

    public IEnumerable<VocabTerm> FindByPrefix(string prefix)
    {
        var np = Normalize(prefix);
        // An empty or whitespace-only prefix yields nothing rather than every term.
        if (np.Length == 0) yield break;
        foreach (var t in Terms)
            if (Normalize(t.Term).StartsWith(np, StringComparison.Ordinal))
                yield return t;
    }
    // ---- Tree queries ----------------------------------------------------------

    /// <summary>Root terms of the vocabulary tree (children of 0).</summary>
    public IReadOnlyList<VocabTerm> Roots => ChildrenOf(0);

    /// <summary>The path of the resolved node, with Synonym and Excluded entries dropped.</summary>
    public IReadOnlyList<VocabTerm> VisiblePath(VocabTerm node)
        => PathOf(Resolve(node)).Where(n => n.Flag is not (VocabFlag.Synonym or VocabFlag.Excluded)).ToList();

    /// <summary>The visible path's terms joined by the separator.</summary>
    public string Breadcrumb(VocabTerm node, string separator = " › ")
        => string.Join(separator, VisiblePath(node).Select(n => n.Term));

    /// <summary>
    /// Picker search: prefix matches before substring matches, preferred terms first
    /// within each group; non-writable terms are skipped.
    /// </summary>
    public IReadOnlyList<VocabTerm> Search(string query, int limit = 50)
    {
        var np = Normalize(query);
        if (np.Length == 0) return Array.Empty<VocabTerm>();

        // OrderBy is stable, so terms of equal rank keep their order from Terms.
        int Rank(VocabTerm t) => t.Flag == VocabFlag.Preferred ? 0 : 1; // preferred first
        var prefix = new List<VocabTerm>();
        var contains = new List<VocabTerm>();
        foreach (var t in Terms)
        {
            if (!t.IsWritable) continue;
            var n = Normalize(t.Term);
            if (n.StartsWith(np, StringComparison.Ordinal)) prefix.Add(t);
            else if (n.Contains(np, StringComparison.Ordinal)) contains.Add(t);
        }
        // The limit applies after concatenation, so prefix matches can use up all of it before any
        // substring match appears.
        return prefix.OrderBy(Rank).Concat(contains.OrderBy(Rank)).Take(limit).ToList();
    }
    // ---- Normalization -----------------------------------------------------------

    /// <summary>Lowercase, accent-folded, whitespace-collapsed match key.</summary>
    public static string Normalize(string term)
    {
        // Lowercasing and then decomposing separates accents into non-spacing marks, which the
        // loop drops, so "Café" becomes "cafe".
        var decomposed = term.ToLowerInvariant().Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(decomposed.Length);
        foreach (var c in decomposed)
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c)
                != System.Globalization.UnicodeCategory.NonSpacingMark)
                sb.Append(c);
        // A null separator splits on any whitespace, so "  New   York " becomes "new york".
        return string.Join(' ', sb.ToString().Split((char[])null!, StringSplitOptions.RemoveEmptyEntries));
    }
}
