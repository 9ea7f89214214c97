using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace JalraVex.Services.Vocabulary;

/// <summary>
/// Reads a tab-indented controlled-vocabulary text file (Lightroom / Photo Mechanic / CVKC export):
/// one term per line, one tab per level, "{term}" a synonym of the term above it, "[term]" an
/// intermediate (category) node that is not written on its own.
/// </summary>
public static class CvkcTextParser
{
    public static VocabularyPack Parse(byte[] data, string name)
    {
        var text = Decode(data);
        var terms = new List<VocabTerm>();
        // parents[d] is the id of the last term seen at depth d.
        var parents = new List<int>();
        int nextId = 1;
        foreach (var rawLine in text.Split('\n'))
        {
            var line = rawLine.TrimEnd('\r');
            int depth = 0;
            while (depth < line.Length && line[depth] == '\t') depth++;
            var body = line[depth..].Trim();
            if (body.Length == 0) continue;
            // A line indented deeper than one level below the previous one hangs from the deepest
            // known parent.
            depth = Math.Min(depth, parents.Count);

            var flag = VocabFlag.Preferred;
            if (body.Length > 2 && body[0] == '{' && body[^1] == '}') { flag = VocabFlag.Synonym; body = body[1..^1].Trim(); }
            else if (body.Length > 2 && body[0] == '[' && body[^1] == ']') { flag = VocabFlag.Intermediate; body = body[1..^1].Trim(); }
            if (body.Length == 0) continue;

            var term = new VocabTerm { Id = nextId++, ParentId = depth == 0 ? 0 : parents[depth - 1], Term = body, Flag = flag };
            terms.Add(term);
            // Synonyms never become parents.
            if (flag == VocabFlag.Synonym) continue;
            if (parents.Count > depth) parents.RemoveRange(depth, parents.Count - depth);
            parents.Add(term.Id);
        }
        return VocabularyPack.Create(new VocabInfo { Name = name, Version = "", Locale = "en" }, terms);
    }

    // UTF-8 (with or without BOM) or UTF-16 with BOM; bytes that are not valid UTF-8 are read as
    // Latin-1, the encoding of older exports.
    private static string Decode(byte[] data)
    {
        if (data.Length >= 2 && ((data[0] == 0xFF && data[1] == 0xFE) || (data[0] == 0xFE && data[1] == 0xFF)))
            return new StreamReader(new MemoryStream(data), true).ReadToEnd();
        try { return new UTF8Encoding(false, true).GetString(data).TrimStart('\uFEFF'); }
        catch (DecoderFallbackException) { return Encoding.Latin1.GetString(data); }
    }
}
