using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using JalraVex.AppCore;
using JalraVex.Models;
using JalraVex.Services;
using SkiaSharp;
using Xunit;

namespace JalraVex.Tests;

/// <summary>Write → read round trips through MetadataWriter / MetadataService / CustomFieldService
/// (exiftool from Debian), the dirty flush and the report.</summary>
public class MetadataTests
{
    internal static MediaAsset NewJpeg(string name = "photo")
    {
        var dir = Path.Combine(Path.GetTempPath(), "jvx-meta-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, name + ".jpg");
        using (var bmp = new SKBitmap(64, 48))
        {
            bmp.Erase(SKColors.SteelBlue);
            using var data = bmp.Encode(SKEncodedImageFormat.Jpeg, 80);
            File.WriteAllBytes(path, data.ToArray());
        }
        return new MediaAsset { FilePath = path, Filename = name + ".jpg", FileExtension = "jpg" };
    }

    private static async Task<MediaAsset> ReadBack(MediaAsset a)
    {
        var r = new MediaAsset { FilePath = a.FilePath, Filename = a.Filename, FileExtension = a.FileExtension };
        await MetadataService.ReadMetadataAsync(r);
        return r;
    }

    [Fact]
    public async Task WrittenFields_ReadBack_AndEmptiedKeywordsAreCleared()
    {
        var a = NewJpeg();
        a.MetadataLoaded = true;
        a.IptcHeadline = "Harbour at dawn";
        a.IptcCity = "Zürich";
        a.IptcUrgency = "3";
        a.IptcObjectCycle = "a";
        a.IptcKeywords = "boat, sea, 2024";
        a.IptcHierarchicalSubject = "Places|Harbour; People";
        a.Rating = 4;
        a.PickStatus = PickStatus.Pick;
        Assert.True(await MetadataWriter.WriteAsync(a));

        var r = await ReadBack(a);
        Assert.True(r.MetadataLoaded);
        Assert.Equal("Harbour at dawn", r.IptcHeadline);
        Assert.Equal("Zürich", r.IptcCity);
        Assert.Equal("3", r.IptcUrgency);
        Assert.Equal("a", r.IptcObjectCycle);
        Assert.Equal("boat, sea, 2024", r.IptcKeywords);
        Assert.Equal("Places|Harbour; People", r.IptcHierarchicalSubject);
        Assert.Equal(4, r.Rating);
        Assert.Equal(PickStatus.Pick, r.PickStatus);

        // Emptying every keyword of a loaded photo must reach the file.
        r.IptcKeywords = "";
        Assert.True(await MetadataWriter.WriteAsync(r));
        var cleared = await ReadBack(a);
        Assert.Equal("", cleared.IptcKeywords);
        Assert.Equal("Harbour at dawn", cleared.IptcHeadline);
    }

    [Fact]
    public async Task UnloadedAsset_EmptyFields_LeaveTheFileAlone_AndColourLabelReadsBack()
    {
        var a = NewJpeg();
        a.MetadataLoaded = true;
        a.IptcCaption = "Kept caption";
        a.IptcKeywords = "kept";
        Assert.True(await MetadataWriter.WriteAsync(a));

        // Never read: its empty caption/keywords mean "unknown", not "cleared".
        var blank = new MediaAsset { FilePath = a.FilePath, Filename = a.Filename, FileExtension = "jpg", IptcCredit = "Agency", ColorLabel = ColorLabel.Green };
        Assert.True(await MetadataWriter.WriteAsync(blank));
        var r = await ReadBack(a);
        Assert.Equal("Kept caption", r.IptcCaption);
        Assert.Equal("kept", r.IptcKeywords);
        Assert.Equal("Agency", r.IptcCredit);
        Assert.Equal(ColorLabel.Green, r.ColorLabel);
        Assert.Equal(PickStatus.None, r.PickStatus);
    }

    [Fact]
    public async Task CustomFields_RoundTrip_TextAndList()
    {
        var cfg = new IptcPanelConfig();
        cfg.CustomFields.Add(new CustomFieldDef { Label = "Shot Number" });
        cfg.CustomFields.Add(new CustomFieldDef { Label = "Crew", ValueType = "list" });
        var a = NewJpeg();
        var values = new Dictionary<string, string> { [cfg.CustomFields[0].Id] = "A-17", [cfg.CustomFields[1].Id] = "Ann, Bo" };
        Assert.True(await CustomFieldService.WriteAsync(a, cfg, values));

        var read = await CustomFieldService.ReadAsync(a, cfg);
        Assert.Equal("A-17", read.ByFieldId[cfg.CustomFields[0].Id]);
        Assert.Equal("Ann, Bo", read.ByFieldId[cfg.CustomFields[1].Id]);
        Assert.Empty(read.Orphans);

        // A definition that is gone leaves its ftx value as an orphan.
        cfg.CustomFields.RemoveAt(0);
        var orphaned = await CustomFieldService.ReadAsync(a, cfg);
        Assert.Equal("A-17", orphaned.Orphans["ftx:Shot_Number"]);
    }

    [Fact]
    public async Task Flush_WritesDirtyAssets_StandardAndCustom()
    {
        var state = AppState.Shared;
        var a = NewJpeg("flush");
        a.MetadataLoaded = true;
        a.IptcHeadline = "Flushed";
        a.IsMetadataDirty = true;
        state.Assets.Add(a);
        try
        {
            await state.FlushDirtyMetadataAsync();
            Assert.False(a.IsMetadataDirty);
            Assert.Equal("Flushed", (await ReadBack(a)).IptcHeadline);
        }
        finally { state.Assets.Remove(a); }
    }

    [Fact]
    public void Report_CsvAndJson_HoldValues_AndSkipHiddenFields()
    {
        var a = NewJpeg();
        a.IptcHeadline = "Team, \"A\"";
        a.IptcCity = "Oslo";
        a.Rating = 2;
        var cfg = new IptcPanelConfig();
        cfg.SetStandardVisible("city", false);
        var dir = Path.GetDirectoryName(a.FilePath)!;

        MetadataReportService.WriteCsv(Path.Combine(dir, "r.csv"), new[] { a }, cfg);
        var csv = File.ReadAllText(Path.Combine(dir, "r.csv"));
        Assert.Contains("\"Team, \"\"A\"\"\"", csv);
        Assert.DoesNotContain("Oslo", csv);
        Assert.DoesNotContain(",City,", csv);

        MetadataReportService.WriteJson(Path.Combine(dir, "r.json"), new[] { a }, cfg);
        var json = File.ReadAllText(Path.Combine(dir, "r.json"));
        Assert.Contains("\"Headline\": \"Team, \\\"A\\\"\"", json);
        Assert.Contains("\"Rating\": \"2\"", json);
        Assert.DoesNotContain("Oslo", json);
    }
}
