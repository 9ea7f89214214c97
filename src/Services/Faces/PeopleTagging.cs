using JalraVex.Models;

namespace JalraVex.Services.Faces;

/// <summary>
/// Puts a confirmed person's name into a photo's IPTC fields as <see cref="FaceTagMappingConfig"/>
/// says (list fields get the name added, text fields get their template filled), then writes the
/// file through <see cref="FaceIptcWriter"/>.
/// </summary>
public static class PeopleTagging
{
    /// <summary>Names tagged per file in this session, in order, so templates list all of them.</summary>
    private static readonly Dictionary<string, List<string>> Tagged = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>One exiftool write at a time, so a slower earlier write cannot undo a later one.</summary>
    private static readonly SemaphoreSlim WriteGate = new(1, 1);

    /// <summary>
    /// Adds the name; the asset's fields are updated before this returns when its metadata is
    /// already loaded, and the file write finishes in the background.
    /// </summary>
    public static void AddName(MediaAsset asset, string name) => _ = AddNameAsync(asset, name);

    public static async Task<bool> AddNameAsync(MediaAsset asset, string name)
    {
        name = name.Trim();
        if (name.Length == 0 || asset.IsRemote) return false;
        // The writer replaces whole fields from the asset, so the file's own values must be read first.
        bool late = !asset.MetadataLoaded;
        if (late) await MetadataService.ReadMetadataAsync(asset);
        var cfg = FaceTagMappingConfig.Load();

        if (!Tagged.TryGetValue(asset.FilePath, out var names)) Tagged[asset.FilePath] = names = new List<string>();
        var before = names.ToList();
        if (!names.Contains(name, StringComparer.OrdinalIgnoreCase)) names.Add(name);

        if (cfg.WriteToKeywords)
            asset.IptcKeywords = FaceIptcWriter.MergeIntoList(asset.IptcKeywords, name);
        if (cfg.WriteToSupplementalCategories)
            asset.IptcSupplementalCategories = FaceIptcWriter.MergeIntoList(asset.IptcSupplementalCategories,
                name.Length > 32 ? name[..32] : name);

        // A text field is filled when it is empty, when it still holds what we wrote for the earlier
        // names, or always when "Only if empty" is off.
        string Fill(string current, string template)
        {
            bool ours = before.Count > 0 && current == cfg.Format(template, before);
            return !cfg.OnlyIfEmpty || current.Length == 0 || ours ? cfg.Format(template, names) : current;
        }
        if (cfg.WriteToTitle) asset.IptcObjectName = Fill(asset.IptcObjectName, cfg.TitleTemplate);
        if (cfg.WriteToHeadline) asset.IptcHeadline = Fill(asset.IptcHeadline, cfg.HeadlineTemplate);
        if (cfg.WriteToCaption) asset.IptcCaption = Fill(asset.IptcCaption, cfg.CaptionTemplate);
        if (cfg.WriteToSpecialInstructions)
            asset.IptcInstructions = Fill(asset.IptcInstructions, cfg.SpecialInstructionsTemplate);

        // Fields updated after AddName returned: let Face Lab re-check its roster pills.
        if (late) FaceState.Shared.NotifyClustersChanged();

        await WriteGate.WaitAsync();
        try
        {
            var ok = await FaceIptcWriter.WriteAsync(asset, cfg);
            Console.WriteLine($"[FTX-Faces] IPTC {(ok ? "written" : "NOT written")}: \"{name}\" → {asset.Filename} ({cfg.Summary})");
            return ok;
        }
        finally { WriteGate.Release(); }
    }
}
