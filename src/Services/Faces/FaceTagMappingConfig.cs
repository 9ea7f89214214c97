using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace JalraVex.Services.Faces;

/// <summary>
/// Persisted settings for how, where, and under which conditions the geo-shield
/// recognition results get written back into the photo's IPTC description fields.
///
/// <para>Distinct from <see cref="FaceGeoShieldConfig"/>, which governs which IPTC
/// fields get READ as input for face matching. This config governs where the
/// shield's recognition results GO after matching.</para>
/// </summary>
public sealed class FaceTagMappingConfig
{
    /// <summary>
    /// A fixed path under the user's roaming application data folder, so each user has one settings
    /// file.
    /// </summary>
    private static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "JalraVex", "face-tag-mapping.json");

    // ── Destination toggles ──────────────────────────────────────────
    // Each toggle controls whether a particular IPTC field receives the
    // recognized names.

    /// <summary>Append names to IPTC Supplemental Categories (maxLength 32 each).</summary>
    public bool WriteToSupplementalCategories { get; set; } = true;

    /// <summary>Append names to IPTC Keywords (no length cap in IPTC4XMP).</summary>
    public bool WriteToKeywords { get; set; } = true;

    /// <summary>Write names into IPTC Title (sometimes called Object Name).</summary>
    public bool WriteToTitle { get; set; } = true;

    /// <summary>Template for Title. <c>{names}</c> = comma-space-joined full names; <c>{firstname}</c> = first-name-only comma-joined.</summary>
    public string TitleTemplate { get; set; } = "{names}";

    /// <summary>Write names into IPTC Headline.</summary>
    public bool WriteToHeadline { get; set; } = true;

    /// <summary>Template for Headline.</summary>
    public string HeadlineTemplate { get; set; } = "{names}";

    /// <summary>Write names into IPTC Caption / Description.</summary>
    public bool WriteToCaption { get; set; } = true;

    /// <summary>Template for Caption — defaults to a "Pictured: X, Y" sentence.</summary>
    public string CaptionTemplate { get; set; } = "Pictured: {names}";

    /// <summary>
    /// Write names into IPTC Special Instructions — a free-text instructions field
    /// photographers use to convey editing/handling hints to downstream users.
    /// </summary>
    public bool WriteToSpecialInstructions { get; set; }

    /// <summary>Template for Special Instructions.</summary>
    public string SpecialInstructionsTemplate { get; set; } = "Recognized faces: {names}";

    /// <summary>
    /// When on (default), only writes to a destination field if that field is currently
    /// empty — preserves manual tagging a photographer has done for specific destinations.
    /// Off lets the shield add into populated destinations.
    /// </summary>
    public bool OnlyIfEmpty { get; set; } = true;

    /// <summary>One-line summary of where matches will go.</summary>
    public string Summary
    {
        get
        {
            var dests = new List<string>();
            if (WriteToTitle)                  dests.Add("Title");
            if (WriteToHeadline)               dests.Add("Headline");
            if (WriteToCaption)                dests.Add("Caption");
            if (WriteToSupplementalCategories) dests.Add("SupCats");
            if (WriteToKeywords)               dests.Add("Keywords");
            if (WriteToSpecialInstructions)    dests.Add("Instructions");
            // The order is fixed by the checks above, not by the order of the properties. With
            // every toggle off, this reads "No fields" rather than an empty string.
            return dests.Count > 0 ? string.Join(" · ", dests) : "No fields";
        }
    }

    public static FaceTagMappingConfig Load()
    {
        try
        {
            // A missing file, unreadable JSON or an I/O error all yield a fresh default instance.
            // Load never throws and never returns null.
            if (File.Exists(FilePath))
            {
                var json = File.ReadAllText(FilePath);
                // A file holding the JSON literal null deserializes to null, so this falls back to
                // defaults. Properties missing from the file keep their initializer values, so
                // older files still load.
                return JsonSerializer.Deserialize<FaceTagMappingConfig>(json)
                       ?? new FaceTagMappingConfig();
            }
        }
        catch (Exception /* swallow — corrupt JSON shouldn't crash the app */) { }
        return new FaceTagMappingConfig();
    }

    public void Save()
    {
        try
        {
            // The per-user settings folder may not exist on first save. CreateDirectory does
            // nothing when it already exists.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            // Summary is get-only, so it is written into the file but ignored when the file is
            // read back. A failed write is dropped silently, so settings made in memory may not
            // persist.
            File.WriteAllText(FilePath,
                JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception /* best-effort */) { }
    }

    /// <summary>Resets every field to the default value declared in the initializer above.</summary>
    public void ResetToDefaults()
    {
        // Copying from a fresh instance keeps the initializers as the single source of defaults.
        // Any new setting must also be copied here, or a reset will leave it unchanged.
        var d = new FaceTagMappingConfig();
        WriteToSupplementalCategories = d.WriteToSupplementalCategories;
        WriteToKeywords               = d.WriteToKeywords;
        WriteToTitle                  = d.WriteToTitle;
        TitleTemplate                 = d.TitleTemplate;
        WriteToHeadline               = d.WriteToHeadline;
        HeadlineTemplate              = d.HeadlineTemplate;
        WriteToCaption                = d.WriteToCaption;
        CaptionTemplate               = d.CaptionTemplate;
        WriteToSpecialInstructions    = d.WriteToSpecialInstructions;
        SpecialInstructionsTemplate   = d.SpecialInstructionsTemplate;
        OnlyIfEmpty                   = d.OnlyIfEmpty;
    }

    /// <summary>
    /// Formats a template by replacing placeholders with the supplied names.
    /// <list type="bullet">
    ///   <item><c>{names}</c> → comma+space-joined full names</item>
    ///   <item><c>{firstname}</c> → comma+space-joined FIRST names only</item>
    /// </list>
    /// </summary>
    public string Format(string template, IReadOnlyList<string> names)
    {
        var full  = string.Join(", ", names);
        // Names that are empty or only spaces contribute nothing to {firstname}. Example: ["Ana
        // Ruiz", " ", "Li"] gives "Ana, Li", while {names} keeps every entry: "Ana Ruiz,  , Li".
        var first = string.Join(", ", names.Select(n => n.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "")
                                             .Where(f => !string.IsNullOrEmpty(f)));
        // {names} is replaced before {firstname}, so a name that itself contains the text
        // "{firstname}" gets expanded by the second pass. Both matches are ordinal and
        // case-sensitive, and unknown placeholders are left in the output.
        return template
            .Replace("{names}",     full,  StringComparison.Ordinal)
            .Replace("{firstname}", first, StringComparison.Ordinal);
    }
}
