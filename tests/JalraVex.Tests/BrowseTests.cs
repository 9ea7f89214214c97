/*
 * Headless Avalonia tests that drive the shared AppState against real temporary folders. SkiaSharp
 * writes small red/blue stills, exiftool sets or reads metadata in those files, and ffmpeg makes a
 * TIFF. Each test starts with Fresh, which resets the shared state rather than replacing it, then
 * either opens a folder or adds in-memory assets. The tests check scanning, refresh, the filtered
 * view, selection, renaming, library copies, the tray, review keys and the decoder. Where the app
 * writes files in the background, a test polls with short delays, capped at a fixed number of
 * tries, before it asserts.
 */
using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using JalraVex.AppCore;
using JalraVex.Models;
using JalraVex.Services;
using JalraVex.Views;
using SkiaSharp;
using Xunit;

namespace JalraVex.Tests;

public class BrowseTests
{
    /// <summary>
    /// Creates a unique temp folder named jalravex-browse- plus the first 8 hex digits of a new
    /// GUID; the tests leave these folders in place.
    /// </summary>
    internal static string NewFolder()
    {
        var dir = Path.Combine(Path.GetTempPath(), "jalravex-browse-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>A small still: left half red, right half blue.</summary>
    internal static string Still(string dir, string name, int w = 60, int h = 40)
    {
        using var bmp = new SKBitmap(w, h);
        using (var canvas = new SKCanvas(bmp))
        {
            // Blue fills the whole canvas, then red covers columns 0 to w/2; for the default 60x40
            // still the red half spans x 0 to 30.
            canvas.Clear(SKColors.Blue);
            canvas.DrawRect(0, 0, w / 2f, h, new SKPaint { Color = SKColors.Red });
        }
        var path = Path.Combine(dir, name);
        // A name ending in ".png" gives PNG, and any other name gives JPEG at quality 90.
        using var data = bmp.Encode(name.EndsWith(".png") ? SKEncodedImageFormat.Png : SKEncodedImageFormat.Jpeg, 90);
        File.WriteAllBytes(path, data.ToArray());
        return path;
    }

    /// <summary>The shared state (other test classes read AppState.Shared, so none is replaced)
    /// with an empty library and the view options at their defaults; views may be bound to it, so
    /// the tests using it run on the UI thread.</summary>
    private static AppState Fresh()
    {
        var s = AppState.Shared;
        s.ClearSelection();
        s.Assets.Clear();
        (s.SortField, s.SortAscending, s.FilterAssetType, s.HideSentPhotos) = (SortField.LastModified, false, null, false);
        (s.RatingFilter, s.ColorLabelFilter, s.ShowPicksOnly, s.ShowRejectsOnly, s.SearchText) = (0, ColorLabel.None, false, false, "");
        s.AutoSendEnabled = false;   // the tray watcher would send what the tests put in the tray
        s.Tray.Clear();
        return s;
    }

    /// <summary>
    /// In-memory only: the "/x/" path is not on disk, and the extension is stored without its dot,
    /// so "c.mp4" gives "mp4".
    /// </summary>
    private static MediaAsset Asset(string name, AssetType type = AssetType.Photo, long size = 0) =>
        new() { Filename = name, FilePath = "/x/" + name, FileExtension = Path.GetExtension(name).TrimStart('.'), Type = type, FileSize = size };

    [AvaloniaFact]
    public async Task Open_folder_lists_media_with_their_file_flags_and_a_pick_lands_in_the_file()
    {
        var dir = NewFolder();
        var jpg = Still(dir, "a.jpg");
        var png = Still(dir, "b.png", 30, 30);
        // Neither this text file nor the dot-prefixed .hidden.jpg appears in the library, as the
        // first assertion below shows.
        File.WriteAllText(Path.Combine(dir, "notes.txt"), "not media");
        Still(dir, ".hidden.jpg");
        TestEnv.ExifTool("-q", "-overwrite_original", "-XMP-xmp:Rating=3", "-XMP-xmp:Label=Red", jpg);

        var state = Fresh();
        PickingEngine.Attach(state);
        await state.OpenFolderAsync(dir);

        Assert.Equal(new[] { "a.jpg", "b.png" }, state.Assets.Select(a => a.Filename).OrderBy(n => n));
        Assert.Equal(2, state.ViewAssets.Count);
        Assert.Equal(2, state.TotalAssetCount);
        var a = state.Assets.Single(x => x.Filename == "a.jpg");
        // Rating and label come from the XMP written above, and 60x40 is Still's default size.
        Assert.Equal((3, ColorLabel.Red, 60, 40), (a.Rating, a.ColorLabel, a.PixelWidth, a.PixelHeight));

        // P on the selection: PickingEngine writes XMP Label=Pick, and a new scan reads it back.
        state.Select(state.Assets.Single(x => x.Filename == "b.png"));
        state.SetPickOnSelection(PickStatus.Pick);
        // Polls exiftool's bare Label value up to 100 times, 100 ms apart (about 10 s), because
        // the write is not awaited here.
        for (int i = 0; i < 100 && TestEnv.ExifTool("-s3", "-XMP-xmp:Label", png) != "Pick"; i++) await Task.Delay(100);
        // ScanFolder reads the folder anew, so this assertion checks the file rather than the
        // in-memory asset.
        Assert.Equal(PickStatus.Pick, AppState.ScanFolder(dir, new()).Single(x => x.Filename == "b.png").PickStatus);
        // The same flag again (the toolbar's second click) clears it in the file.
        state.SetPickOnSelection(PickStatus.Pick);
        // A cleared label reads back from exiftool -s3 as an empty string.
        for (int i = 0; i < 100 && TestEnv.ExifTool("-s3", "-XMP-xmp:Label", png) != ""; i++) await Task.Delay(100);
        Assert.Equal(PickStatus.None, AppState.ScanFolder(dir, new()).Single(x => x.Filename == "b.png").PickStatus);

        // A TIFF gives its size from IFD0.
        Process.Start("ffmpeg", ["-loglevel", "error", "-f", "lavfi", "-i", "color=c=red:s=30x20", "-frames:v", "1", Path.Combine(dir, "c.tif")])!.WaitForExit();
        // The `is var t` pattern always matches; it only names the scanned asset so its two
        // dimensions can be paired.
        Assert.Equal((30, 20), AppState.ScanFolder(dir, new()).Single(x => x.Filename == "c.tif") is var t ? (t.PixelWidth, t.PixelHeight) : default);
    }

    [AvaloniaFact]
    public async Task Refresh_adds_new_files_takes_outside_changes_and_holds_files_with_pending_work()
    {
        var dir = NewFolder();
        var clean = Still(dir, "clean.jpg");
        var edited = Still(dir, "edited.jpg");
        var state = Fresh();
        await state.OpenFolderAsync(dir);
        var editedAsset = state.Assets.Single(a => a.Filename == "edited.jpg");
        editedAsset.IptcHeadline = "mine";
        // Gives edited.jpg unsaved metadata of its own, which is the pending work the refresh must
        // not overwrite.
        editedAsset.IsMetadataDirty = true;

        // Both files change outside the app after the folder was read, and new.png is a file the
        // earlier scan never saw.
        TestEnv.ExifTool("-q", "-overwrite_original", "-XMP-xmp:Rating=4", clean, edited);
        Still(dir, "new.png");
        await state.RefreshCurrentFolderAddedAsync();

        // The refresh adds new.png for three assets, takes clean.jpg's outside rating of 4, and
        // holds edited.jpg at its old rating of 0.
        Assert.Equal(3, state.Assets.Count);
        Assert.Equal(4, state.Assets.Single(a => a.Filename == "clean.jpg").Rating);
        Assert.True(ExternalChangeGuard.IsHeld(editedAsset));
        Assert.Equal(0, editedAsset.Rating);

        // A held file waits for the user's answer: a flush leaves it, "keep mine" writes it.
        await state.FlushDirtyMetadataAsync();
        // "mine" is searched for across three title-like tags, so a write to any of them would
        // fail this check.
        Assert.DoesNotContain("mine", TestEnv.ExifTool("-s3", "-XMP-dc:Title", "-IPTC:ObjectName", "-XMP-photoshop:Headline", edited));
        await ExternalChangeGuard.KeepMineAsync(editedAsset);
        Assert.False(ExternalChangeGuard.IsHeld(editedAsset));
        Assert.Contains("mine", TestEnv.ExifTool("-s3", "-XMP-photoshop:Headline", edited));
    }

    [AvaloniaFact]
    public void View_filters_search_and_sort()
    {
        var state = Fresh();
        // Sizes of 100, 200 and 300 give the ascending order a, c, b.
        var b = Asset("b.jpg", size: 300);
        b.Rating = 4; b.ColorLabel = ColorLabel.Red; b.PickStatus = PickStatus.Pick; b.IptcKeywords = "harbour, boat";
        var a = Asset("a.jpg", size: 100);
        a.Rating = 2; a.PickStatus = PickStatus.Reject;
        var c = Asset("c.mp4", AssetType.Video, 200);
        c.Rating = 5; c.SendStatus = SendStatus.Sent;
        foreach (var x in new[] { b, a, c }) state.Assets.Add(x);
        var view = state.ViewAssets;
        string Names() => string.Join(",", view.Select(x => x.Filename));

        state.SortField = SortField.FileSize;
        state.SortAscending = true;
        Assert.Equal("a.jpg,c.mp4,b.jpg", Names());
        state.SortAscending = false;
        Assert.Equal("b.jpg,c.mp4,a.jpg", Names());

        state.FilterAssetType = AssetType.Photo;
        Assert.Equal("b.jpg,a.jpg", Names());
        state.FilterAssetType = null;
        // A rating filter of 4 keeps ratings of 4 and up: b (4) and c (5), but not a (2).
        state.RatingFilter = 4;
        Assert.Equal("b.jpg,c.mp4", Names());
        // c is marked Sent, so hiding sent items leaves only b.
        state.HideSentPhotos = true;
        Assert.Equal("b.jpg", Names());
        state.RatingFilter = 0;
        state.HideSentPhotos = false;
        state.ColorLabelFilter = ColorLabel.Red;
        Assert.Equal("b.jpg", Names());
        state.ColorLabelFilter = ColorLabel.None;

        // Both flag filters together show picks and rejects alike.
        state.ShowRejectsOnly = true;
        Assert.Equal("a.jpg", Names());
        state.ShowPicksOnly = true;
        Assert.Equal("b.jpg,a.jpg", Names());
        state.ShowPicksOnly = state.ShowRejectsOnly = false;

        // Upper-case text still matches b's keyword "harbour", so the search ignores case.
        state.SearchText = "HARBOUR";
        Assert.Equal("b.jpg", Names());
        // ViewAssets is one live view: the object captured before all these changes now shows the
        // search result.
        Assert.Same(view, state.ViewAssets);
    }

    [AvaloniaFact]
    public void Selection_plain_toggle_additive_range_adjacent_and_all()
    {
        var state = Fresh();
        // Five assets named 0.jpg to 4.jpg; sorting by filename ascending makes their view order
        // match the array index.
        var s = Enumerable.Range(0, 5).Select(i => Asset($"{i}.jpg")).ToArray();
        foreach (var x in s) state.Assets.Add(x);
        state.SortField = SortField.Filename;
        state.SortAscending = true;
        int[] Selected() => s.Select((x, i) => (x, i)).Where(t => t.x.IsSelected).Select(t => t.i).ToArray();

        state.Select(s[0]);
        state.Select(s[2], additive: true);
        state.Select(s[2], additive: true);      // additive never removes
        Assert.Equal(new[] { 0, 2 }, Selected());
        state.Select(s[2], toggle: true);
        Assert.Equal(new[] { 0 }, Selected());

        state.Select(s[1]);
        // A range from the anchor 1.jpg to 3.jpg selects 1 to 3, and the next range keeps that
        // anchor and replaces the selection with 0 to 1, making 0.jpg current.
        state.SelectRangeTo(s[3]);
        Assert.Equal(new[] { 1, 2, 3 }, Selected());
        state.SelectRangeTo(s[0]);               // same anchor, other direction
        Assert.Equal(new[] { 0, 1 }, Selected());
        Assert.Same(s[0], state.CurrentAsset);

        state.Select(s[4]);
        state.Select(s[1], additive: true);
        state.Select(s[3], additive: true);
        // The order follows the clicks 4, 1, 3, not the view order 1, 3, 4.
        Assert.Equal(new[] { s[4], s[1], s[3] }, state.SelectionInClickOrder());
        Assert.Equal(3, state.SelectedAssetCount);

        // One step forward leaves a single selected asset, 4.jpg; index 4 is the last, so a second
        // step stays there.
        state.SelectAdjacent(1);
        Assert.Equal(new[] { 4 }, Selected());
        state.SelectAdjacent(1);                 // clamps at the end
        Assert.Equal(new[] { 4 }, Selected());
        Assert.Equal("4.jpg", state.StatusFilename);

        // The first call selects all five, and the second clears everything, including the current
        // asset and the status filename.
        state.ToggleSelectAll();
        Assert.Equal(5, state.SelectedAssetCount);
        state.ToggleSelectAll();
        Assert.Empty(Selected());
        Assert.Null(state.CurrentAsset);
        Assert.Null(state.StatusFilename);
    }

    [AvaloniaFact]
    public async Task Batch_rename_numbers_the_selection_in_click_order_and_the_status_bar_follows()
    {
        var dir = NewFolder();
        Still(dir, "x.jpg");
        Still(dir, "y.jpg");
        var state = Fresh();
        await state.OpenFolderAsync(dir);
        // y.jpg is clicked first and x.jpg second.
        state.Select(state.Assets.Single(a => a.Filename == "y.jpg"));
        state.Select(state.Assets.Single(a => a.Filename == "x.jpg"), additive: true);

        var w = new BatchRenameWindow();
        w.Show();
        // The Rename button is found by its caption and clicked by raising its Click event
        // directly.
        w.GetLogicalDescendants().OfType<Button>().Single(b => b.Content is "Rename").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // Waits up to 100 rounds of 50 ms, running queued UI-thread jobs each round, until the
        // status bar shows the second new name.
        for (int i = 0; i < 100 && state.StatusFilename != "y_0002.jpg"; i++) { await Task.Delay(50); Dispatcher.UIThread.RunJobs(); }

        // Numbering follows click order: y.jpg becomes y_0001.jpg and x.jpg becomes y_0002.jpg,
        // and neither original name remains.
        Assert.Equal(new[] { "y_0001.jpg", "y_0002.jpg" }, Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(n => n));
        Assert.Equal(Path.Combine(dir, "y_0002.jpg"), state.CurrentAsset?.FilePath);   // x.jpg, clicked last
        Assert.Equal("y_0002.jpg", state.StatusFilename);
    }

    [AvaloniaFact]
    public async Task Add_to_library_copies_the_selection_into_todays_folder()
    {
        var dir = NewFolder();
        // Naming the photo after its unique temp folder gives a file name no other run uses, so
        // the copy path under today's folder starts out free.
        var name = Path.GetFileName(dir) + ".jpg";
        Still(dir, name);
        var state = Fresh();
        await state.OpenFolderAsync(dir);
        state.Select(state.Assets.Single());

        await LibraryService.AddSelectionAsync();

        // The copy lands under Root in a year/month/day subfolder for the current local date.
        var copied = Path.Combine(LibraryService.Root, DateTime.Now.ToString("yyyy/MM/dd"), name);
        Assert.True(File.Exists(copied));
        Assert.StartsWith("Added 1 to FTX Library", state.StatusMessage);

        // Another photo of the same name on the same day keeps the first copy.
        var first = File.ReadAllBytes(copied);
        var other = NewFolder();
        // Same name but different pixels (80x50), so the two copies can be told apart by their
        // content.
        Still(other, name, 80, 50);
        await state.OpenFolderAsync(other);
        state.Select(state.Assets.Single());
        await LibraryService.AddSelectionAsync();
        Assert.Equal(first, File.ReadAllBytes(copied));
        // The second copy gets "_2" before its extension; ChangeExtension with null strips ".jpg"
        // to build that name.
        Assert.Equal(File.ReadAllBytes(Path.Combine(other, name)), File.ReadAllBytes(Path.ChangeExtension(copied, null) + "_2.jpg"));
    }

    [AvaloniaFact]
    public async Task Tray_takes_the_selection_once_in_click_order_and_the_session_restores_it()
    {
        var dir = NewFolder();
        foreach (var n in new[] { "p.jpg", "q.jpg", "r.jpg" }) Still(dir, n);
        var state = Fresh();
        await state.OpenFolderAsync(dir);
        MediaAsset Named(string n) => state.Assets.Single(a => a.Filename == n);
        state.Select(Named("r.jpg"));
        state.Select(Named("p.jpg"), additive: true);

        // Adding twice keeps one entry per asset, in click order: r, then p.
        state.AddSelectionToTray();
        state.AddSelectionToTray();
        Assert.Equal(new[] { "r.jpg", "p.jpg" }, state.Tray.Select(a => a.Filename));
        state.RemoveFromTray(Named("r.jpg"));

        // The tray's clear badge is kept for the next start too.
        var kept = SettingsService.Load().TrayFiles;
        // Clearing the tray also empties the saved list; kept, read before the clear, is the list
        // restored below.
        state.Tray.Clear();
        Assert.Empty(SettingsService.Load().TrayFiles!);

        // Restoring the tray is not adding to it: auto-send sends nothing.
        var s = SettingsService.Load();
        s.TrayFiles = kept;
        // Writes the captured list back into settings, so RestoreSessionAsync has a tray to
        // restore.
        SettingsService.Save(s);
        int logged = state.SendLog.Count;
        // Auto-send is on only around the restore and is switched off right after, matching
        // Fresh's default.
        state.AutoSendEnabled = true;
        await state.RestoreSessionAsync();
        state.AutoSendEnabled = false;
        Assert.Equal(new[] { Named("p.jpg") }, state.Tray);
        Assert.Equal(logged, state.SendLog.Count);
        state.Tray.Clear();
    }

    [AvaloniaFact]
    public async Task Review_window_keys_pick_reject_undo_and_rate_from_the_selected_photo()
    {
        var dir = NewFolder();
        foreach (var n in new[] { "0.jpg", "1.jpg", "2.jpg" }) Still(dir, n);
        var w = new MainWindow();   // the window's own state becomes AppState.Shared
        w.Show();
        // Fresh runs after the window exists, so it resets the state the window uses.
        var state = Fresh();
        await state.OpenFolderAsync(dir);
        (state.SortField, state.SortAscending) = (SortField.Filename, true);
        // The list is taken after sorting by filename, so list[i] is i.jpg.
        var list = state.ViewAssets.ToList();
        state.Select(list[1]);
        // Ctrl+R with 1.jpg selected opens the review as a window owned by the main window,
        // starting on that photo.
        w.KeyPressQwerty(PhysicalKey.R, RawInputModifiers.Control);
        var review = w.OwnedWindows.OfType<ReviewWindow>().Single();

        review.KeyPressQwerty(PhysicalKey.Space, RawInputModifiers.None);    // pick 1, on to 2
        review.KeyPressQwerty(PhysicalKey.X, RawInputModifiers.None);        // reject 2: finished
        Assert.Equal((PickStatus.Pick, PickStatus.Reject), (list[1].PickStatus, list[2].PickStatus));
        review.KeyPressQwerty(PhysicalKey.Z, RawInputModifiers.None);        // back on 2, unflagged
        review.KeyPressQwerty(PhysicalKey.Digit4, RawInputModifiers.None);   // rated, stays on 2
        Assert.Equal((PickStatus.None, 4, true), (list[2].PickStatus, list[2].Rating, list[2].IsMetadataDirty));
        // 0.jpg comes before the starting photo, so the review never reached it.
        Assert.Equal(PickStatus.None, list[0].PickStatus);

        review.Close();
        Assert.Same(list[2], state.CurrentAsset);    // the library selects where the review ended
        w.Close();
    }

    [AvaloniaFact]
    public void Decoder_turns_exif_orientation_upright_scales_down_and_writes_the_cache_copy()
    {
        var dir = NewFolder();
        var path = Still(dir, "turned.jpg");
        // -n writes Orientation as the plain number 6 rather than its text form.
        TestEnv.ExifTool("-q", "-overwrite_original", "-Orientation=6", "-n", path);   // rotate 90° clockwise
        var cache = Path.Combine(dir, "cache", "t.jpg");

        // The headless renderer fakes bitmap sizes, so the written cache copies are measured.
        using var full = ImageDecoder.DecodeOriented(path, 400, writeJpegTo: cache);
        // A limit of 400 leaves the 60x40 still unscaled, so the cache copy is the upright 40x60.
        Assert.NotNull(full);
        using var upright = SKBitmap.Decode(cache);
        Assert.Equal((40, 60), (upright.Width, upright.Height));
        // The left (red) half of the stored pixels is the top after the turn.
        Assert.True(upright.GetPixel(20, 5).Red > 200 && upright.GetPixel(20, 55).Blue > 200);

        // A limit of 20 halves the image, so the upright copy is 20x30.
        using var small = ImageDecoder.DecodeOriented(path, 20, writeJpegTo: cache + ".small.jpg");
        using var smallCopy = SKBitmap.Decode(cache + ".small.jpg");
        Assert.Equal((20, 30), (smallCopy.Width, smallCopy.Height));
        // A missing file gives null rather than throwing an exception.
        Assert.Null(ImageDecoder.DecodeOriented(Path.Combine(dir, "missing.jpg"), 400));
    }
}
