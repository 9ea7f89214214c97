namespace JalraVex.Services.Vocabulary;

/// <summary>Role of a vocabulary node.</summary>
public enum VocabFlag { Preferred, Synonym, Excluded, Intermediate, Insert, EndElement }

/// <summary>How a picked term is written as keywords; the values are combo indexes.</summary>
public enum VocabPolicyMode { Term = 0, Path = 1, PathSynEnd = 2, PathSynAlong = 3 }

/// <summary>One node of a vocabulary tree; ParentId 0 marks a root.</summary>
public sealed class VocabTerm
{
    public int Id { get; init; }
    public int ParentId { get; init; }
    public string Term { get; init; } = "";
    public VocabFlag Flag { get; init; }

    /// <summary>The flag in its pack-file spelling (S, E, I; P for the rest).</summary>
    public string RawFlag => Flag switch
    {
        VocabFlag.Synonym => "S",
        VocabFlag.Excluded => "E",
        VocabFlag.Intermediate => "I",
        _ => "P",
    };

    /// <summary>Only preferred terms and synonyms can be written to a photo.</summary>
    public bool IsWritable => Flag is VocabFlag.Preferred or VocabFlag.Synonym;
}

/// <summary>Header of a vocabulary pack.</summary>
public sealed class VocabInfo
{
    public int Id { get; init; }
    public string Name { get; init; } = "";
    public string Version { get; init; } = "";
    public string? Copyright { get; init; }
    public string Locale { get; init; } = "en";
}
