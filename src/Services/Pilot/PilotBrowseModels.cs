namespace JalraVex.Services.Pilot;

/// <summary>A DAM catalog of a Pilot company; its stories are browsed in the Pilot grid.</summary>
public sealed class PilotCatalog
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public int StoryCount { get; set; }
}

/// <summary>A story inside a catalog: one tile of the Pilot grid (cover, name, count, date).</summary>
public sealed class PilotStory
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public int AssetCount { get; set; }
    public string? Date { get; set; }
    public string? CoverThumbUrl { get; set; }
}

/// <summary>One asset of a story as Pilot lists it; it becomes a remote MediaAsset.</summary>
public sealed class PilotStoryAsset
{
    public int Id { get; set; }
    public string Filename { get; set; } = "";
    public long FileSize { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public DateTime? Created { get; set; }
    public string? ThumbUrl { get; set; }
    public string? OriginalUrl { get; set; }
    public string? Caption { get; set; }
    public string? Headline { get; set; }
    public string? Byline { get; set; }
    public string? Credit { get; set; }
    public string? Copyright { get; set; }
    public string? City { get; set; }
    public string? CountryName { get; set; }
}
