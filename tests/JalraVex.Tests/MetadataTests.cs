/*
 * Round-trips metadata through real JPEG files, with no in-memory shortcut. Each test makes a
 * fresh 64×48 JPEG with NewJpeg, writes fields with MetadataWriter or CustomFieldService, and
 * reads them into a new asset through ReadBack. The report test passes an asset that was never
 * written straight to MetadataReportService. The two UI tests drive UnifiedEditView and
 * RawMetadataWindow headless, and Until polls while pumping the Avalonia dispatcher. The
 * batch-form test uses the process-wide AppState.Shared, so it resets selection and assets first
 * and hides the view when done.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using JalraVex.AppCore;
using JalraVex.Models;
using JalraVex.Services;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using JalraVex.Views;
using SkiaSharp;
using Xunit;

namespace JalraVex.Tests;

/// <summary>Write → read round trips through MetadataWriter / MetadataService / CustomFieldService
/// (exiftool from Debian), the dirty flush and the report.</summary>
public class MetadataTests
{
    /// <summary>
    /// Each call gets its own GUID-named folder, so several photos with the same name never
    /// collide, and the report test can write its output files beside the image. MetadataLoaded is
    /// not set here; tests set it when empty fields should count as cleared rather than unknown.
    /// </summary>
    internal static MediaAsset NewJpeg(string name = "photo")
    {
        var dir = Path.Combine(Path.GetTempPath(), "jvx-meta-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, name + ".jpg");
        // The bitmap is filled with one colour and encoded at quality 80; the bytes are copied out
        // before the SKData and bitmap are disposed at the end of the block.
        using (var bmp = new SKBitmap(64, 48))
        {
            bmp.Erase(SKColors.SteelBlue);
            using var data = bmp.Encode(SKEncodedImageFormat.Jpeg, 80);
            File.WriteAllBytes(path, data.ToArray());
        }
        return new MediaAsset { FilePath = path, Filename = name + ".jpg", FileExtension = "jpg" };
    }

    /// <summary>
    /// Copies only path, name and extension into a fresh asset, so every metadata value the
    /// assertions see came from the file through ReadMetadataAsync and none from the object that
    /// was written.
    /// </summary>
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
        // The values cover a non-ASCII city, a keyword list holding a number and a hierarchical
        // subject with both | and ; separators; each must come back unchanged.
        a.IptcHeadline = "Harbour at dawn";
        a.IptcCity = "Zürich";
        a.IptcUrgency = "3";
        a.IptcObjectCycle = "a";
        a.IptcKeywords = "boat, sea, 2024";
        a.IptcHierarchicalSubject = "Places|Harbour; People";
        // Rating and PickStatus are written together with the IPTC fields and are expected back as
        // 4 and Pick.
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
        // Reading the path again also checks the headline, so clearing the keywords must not wipe
        // other fields.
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
        // This write must add the credit and the colour label while the caption and keywords
        // already in the file stay as they were.
        Assert.True(await MetadataWriter.WriteAsync(blank));
        var r = await ReadBack(a);
        Assert.Equal("Kept caption", r.IptcCaption);
        Assert.Equal("kept", r.IptcKeywords);
        Assert.Equal("Agency", r.IptcCredit);
        Assert.Equal(ColorLabel.Green, r.ColorLabel);
        // Neither write set a pick status, so it reads back as None.
        Assert.Equal(PickStatus.None, r.PickStatus);

        // A grid-menu rating and label waiting to be written outlast a read (IPTC mode) and reach the file.
        var graded = new MediaAsset { FilePath = a.FilePath, Filename = a.Filename, FileExtension = "jpg", Rating = 2, ColorLabel = ColorLabel.Red, IsMetadataDirty = true };
        // Rating 2 and Red are set with IsMetadataDirty before the read. They must survive it
        // rather than be replaced by the file's values (the Green label written above), while the
        // file's caption still loads.
        await MetadataService.ReadMetadataAsync(graded);
        Assert.True(await MetadataWriter.WriteAsync(graded));
        var g = await ReadBack(a);
        // A single tuple assertion checks that the pending grade reached disk and that the caption
        // survived.
        Assert.Equal((2, ColorLabel.Red, "Kept caption"), (g.Rating, g.ColorLabel, g.IptcCaption));
    }

    [Fact]
    public async Task CustomFields_RoundTrip_TextAndList()
    {
        var cfg = new IptcPanelConfig();
        // One text definition and one list definition; the values are keyed by each definition's
        // Id, not by its label.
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
        // The orphan key is the ftx tag derived from the removed label, with the space in "Shot
        // Number" turned into an underscore.
        Assert.Equal("A-17", orphaned.Orphans["ftx:Shot_Number"]);
    }

    [Fact]
    public void Report_CsvAndJson_HoldValues_AndSkipHiddenFields()
    {
        var a = NewJpeg();
        // The headline holds a comma and double quotes, to exercise escaping in both formats.
        a.IptcHeadline = "Team, \"A\"";
        a.IptcCity = "Oslo";
        a.Rating = 2;
        var cfg = new IptcPanelConfig();
        // Hiding the city field is expected to drop both its column header and its value from the
        // reports.
        cfg.SetStandardVisible("city", false);
        var dir = Path.GetDirectoryName(a.FilePath)!;

        MetadataReportService.WriteCsv(Path.Combine(dir, "r.csv"), new[] { a }, cfg);
        var csv = File.ReadAllText(Path.Combine(dir, "r.csv"));
        // CSV wraps the value in quotes and doubles each inner quote: Team, "A" becomes "Team,
        // ""A""".
        Assert.Contains("\"Team, \"\"A\"\"\"", csv);
        Assert.DoesNotContain("Oslo", csv);
        Assert.DoesNotContain(",City,", csv);

        MetadataReportService.WriteJson(Path.Combine(dir, "r.json"), new[] { a }, cfg);
        var json = File.ReadAllText(Path.Combine(dir, "r.json"));
        // JSON escapes the quotes with backslashes instead, and writes values as strings, so the
        // rating appears as "2", not 2.
        Assert.Contains("\"Headline\": \"Team, \\\"A\\\"\"", json);
        Assert.Contains("\"Rating\": \"2\"", json);
        Assert.DoesNotContain("Oslo", json);
    }

    /// <summary>
    /// Polls up to 200 times at 25 ms (about five seconds) and runs pending UI-thread jobs before
    /// each wait, so dispatcher-posted continuations can progress. It returns silently on timeout
    /// and leaves failure to the caller's assertions. The final RunJobs flushes work queued during
    /// the last delay.
    /// </summary>
    internal static async Task Until(Func<bool> done)
    {
        for (int i = 0; i < 200 && !done(); i++) { Dispatcher.UIThread.RunJobs(); await Task.Delay(25); }
        Dispatcher.UIThread.RunJobs();
    }

    [AvaloniaFact]
    public async Task BatchForm_ShowsMixed_EmptyApplyChangesNothing_ApplyWritesAll()
    {
        // AppState.Shared is process-wide, so any selection and assets left by other tests are
        // cleared before this test fills them.
        var state = AppState.Shared;
        state.ClearSelection();
        state.Assets.Clear();
        var photos = new[] { NewJpeg("b1"), NewJpeg("b2"), NewJpeg("b3") };
        photos[0].MetadataLoaded = true;
        photos[0].IptcCity = "Oslo";
        Assert.True(await MetadataWriter.WriteAsync(photos[0]));
        // Only b1 carries a City. Replacing it with a fresh unread asset means the view must read
        // all three files from disk before it can tell that City differs.
        photos[0] = new MediaAsset { FilePath = photos[0].FilePath, Filename = "b1.jpg", FileExtension = "jpg" };
        foreach (var p in photos) state.Assets.Add(p);
        // Byte snapshots let the test prove later that an empty apply rewrote no file.
        var before = photos.Select(p => File.ReadAllBytes(p.FilePath)).ToList();

        var view = new UnifiedEditView();
        new Window { Content = view, Width = 1200, Height = 900 }.Show();
        // Additive selection builds a three-photo selection, which the view shows as batch editing
        // ("Editing 3 photos").
        foreach (var p in photos) state.Select(p, additive: true);
        // The form is rebuilt once the three files are read: only City differs between them.
        TextBox[] Mixed() => view.GetLogicalDescendants().OfType<TextBox>().Where(b => b.Watermark == "⟨Mixed⟩").ToArray();
        await Until(() => Mixed().Length > 0);
        Assert.Contains(view.GetLogicalDescendants().OfType<TextBlock>(), t => t.Text == "Editing 3 photos");
        // Single() also asserts that City is the only mixed field.
        var city = Mixed().Single();

        // Cmd+S with nothing staged applies nothing and leaves the files alone.
        Assert.False(UnifiedEditView.ActiveBatchApply!());
        // Flushing runs any pending writes, so the byte comparison would catch any file the empty
        // apply changed.
        await state.FlushDirtyMetadataAsync();
        Assert.Equal(before, photos.Select(p => File.ReadAllBytes(p.FilePath)).ToList());

        city.Text = "Bergen";
        // RunJobs lets the text change reach the form's staged edits before apply is called.
        Dispatcher.UIThread.RunJobs();
        Assert.True(UnifiedEditView.ActiveBatchApply!());
        await state.FlushDirtyMetadataAsync();
        foreach (var p in photos) Assert.Equal("Bergen", (await ReadBack(p)).IptcCity);
        view.IsVisible = false;   // as in grid mode: the view stops following the selection
        state.Assets.Clear();
    }

    [AvaloniaFact]
    public async Task RawMetadataWindow_ListsTheFilesTags()
    {
        var a = NewJpeg("raw");
        a.IptcHeadline = "Raw headline";
        Assert.True(await MetadataWriter.WriteAsync(a));
        // The window reads the file's tags by itself. Until waits for "Headline" to appear in its
        // one SelectableTextBlock, where each tag is listed with its group in brackets.
        var win = new RawMetadataWindow(a);
        win.Show();
        var text = win.GetLogicalDescendants().OfType<SelectableTextBlock>().Single();
        await Until(() => text.Text!.Contains("Headline"));
        Assert.Contains("[XMP-photoshop] Headline", text.Text);
        Assert.Contains("Raw headline", text.Text);
    }
}
