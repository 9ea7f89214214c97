using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using JalraVex.Models;

namespace JalraVex.Services;

/// <summary>
/// Read side of MetadataWriter: reads the same IPTC-IIM / XMP tags back with exiftool into the
/// asset's fields, rating, colour label and pick, then sets MetadataLoaded.
/// </summary>
public static class MetadataService
{
    public static async Task ReadMetadataAsync(MediaAsset asset)
    {
        if (asset.IsRemote) return;
        var exiftool = ThumbnailService.ExifToolPath;
        if (exiftool == null) { MetadataWriter.ReportMissingTool(); return; }
        var path = asset.FilePath;
        var tags = await Task.Run(() => ReadTags(exiftool, path));
        // A read that finishes after another one already filled the asset (and edits may have
        // followed) leaves it as it is.
        if (tags == null || asset.MetadataLoaded) return;
        Apply(asset, tags);
    }

    /// <summary>exiftool -j -n -G1 -a over the IPTC and XMP groups, as "Group:Tag" → list of values.</summary>
    private static Dictionary<string, List<string>>? ReadTags(string exiftool, string path)
    {
        var psi = new ProcessStartInfo(exiftool)
        {
            CreateNoWindow = true,
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            ArgumentList = { "-j", "-n", "-G1", "-a", "-IPTC:all", "-XMP:all", path },
        };
        try
        {
            using var p = Process.Start(psi);
            if (p == null) return null;
            _ = p.StandardError.ReadToEndAsync();
            var json = p.StandardOutput.ReadToEnd();
            p.WaitForExit(30_000);
            if (string.IsNullOrWhiteSpace(json)) return null;
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Array || doc.RootElement.GetArrayLength() == 0) return null;
            var result = new Dictionary<string, List<string>>(StringComparer.Ordinal);
            foreach (var prop in doc.RootElement[0].EnumerateObject())
            {
                var v = prop.Value;
                var items = v.ValueKind == JsonValueKind.Array ? v.EnumerateArray().Select(Text).ToList() : new List<string> { Text(v) };
                result[prop.Name] = items.Where(s => s.Length > 0).ToList();
            }
            return result;
        }
        catch (Exception ex)
        {
            FtxLog.Error("metadata read failed " + path, ex);
            return null;
        }
    }

    // exiftool prints number-like values as JSON numbers.
    private static string Text(JsonElement e) => e.ValueKind switch
    {
        JsonValueKind.String => e.GetString() ?? "",
        JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False => e.GetRawText(),
        _ => "",
    };

    private static void Apply(MediaAsset a, Dictionary<string, List<string>> tags)
    {
        // The XMP twin wins (it holds the full Unicode value); the IIM tag is the fallback.
        List<string> Get(params string[] keys)
        {
            foreach (var k in keys)
                if (tags.TryGetValue(k, out var v) && v.Count > 0) return v;
            return new List<string>();
        }
        string One(params string[] keys) => Get(keys).FirstOrDefault() ?? "";

        a.IptcObjectName = One("XMP-dc:Title", "IPTC:ObjectName");
        a.IptcHeadline = One("XMP-photoshop:Headline", "IPTC:Headline");
        a.IptcCaption = One("XMP-dc:Description", "IPTC:Caption-Abstract");
        a.IptcByline = One("XMP-dc:Creator", "IPTC:By-line");
        a.IptcBylineTitle = One("XMP-photoshop:AuthorsPosition", "IPTC:By-lineTitle");
        a.IptcCredit = One("XMP-photoshop:Credit", "IPTC:Credit");
        a.IptcSource = One("XMP-photoshop:Source", "IPTC:Source");
        a.IptcCopyright = One("XMP-dc:Rights", "IPTC:CopyrightNotice");
        a.IptcContact = One("IPTC:Contact");
        a.IptcCaptionWriter = One("XMP-photoshop:CaptionWriter", "IPTC:Writer-Editor");
        a.IptcCity = One("XMP-photoshop:City", "IPTC:City");
        a.IptcSublocation = One("XMP-iptcCore:Location", "IPTC:Sub-location");
        a.IptcProvinceState = One("XMP-photoshop:State", "IPTC:Province-State");
        a.IptcCountryName = One("XMP-photoshop:Country", "IPTC:Country-PrimaryLocationName");
        a.IptcCountryCode = One("XMP-iptcCore:CountryCode", "IPTC:Country-PrimaryLocationCode");
        a.IptcInstructions = One("XMP-photoshop:Instructions", "IPTC:SpecialInstructions");
        a.IptcTransmissionRef = One("XMP-photoshop:TransmissionReference", "IPTC:OriginalTransmissionReference");
        a.IptcCategory = One("XMP-photoshop:Category", "IPTC:Category");
        a.IptcUrgency = One("XMP-photoshop:Urgency", "IPTC:Urgency");
        a.IptcEditStatus = One("IPTC:EditStatus");
        a.IptcObjectCycle = One("IPTC:ObjectCycle");
        a.IptcOriginatingProgram = One("IPTC:OriginatingProgram");
        a.IptcLanguage = One("XMP-dc:Language", "IPTC:LanguageIdentifier");
        a.IptcKeywords = string.Join(", ", Get("XMP-dc:Subject", "IPTC:Keywords"));
        a.IptcSupplementalCategories = string.Join(", ", Get("IPTC:SupplementalCategories", "XMP-photoshop:SupplementalCategories"));
        a.IptcHierarchicalSubject = string.Join("; ", Get("XMP-lr:HierarchicalSubject"));

        // A rating or colour label set before the read (grid menu) waits to be written: it stays.
        if (!a.IsMetadataDirty) a.Rating = int.TryParse(One("XMP-xmp:Rating"), out var r) ? Math.Clamp(r, 0, 5) : 0;
        // One XMP Label carries Pick/Reject or the colour label.
        var label = One("XMP-xmp:Label");
        // Read from the file, so PickingEngine doesn't write it back.
        JalraVex.AppCore.PickingEngine.Loading = true;
        a.PickStatus = label.Equals("Pick", StringComparison.OrdinalIgnoreCase) ? PickStatus.Pick
                     : label.Equals("Reject", StringComparison.OrdinalIgnoreCase) ? PickStatus.Reject
                     : PickStatus.None;
        JalraVex.AppCore.PickingEngine.Loading = false;
        if (a.PickStatus == PickStatus.None && !a.IsMetadataDirty)
            a.ColorLabel = Enum.TryParse<ColorLabel>(label, true, out var c) ? c : ColorLabel.None;
        a.MetadataLoaded = true;
    }
}
