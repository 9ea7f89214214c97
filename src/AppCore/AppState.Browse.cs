using Avalonia;
using Avalonia.Controls;
using JalraVex.Localization;
using JalraVex.Models;
using JalraVex.Services;
using MetadataExtractor;
using MetadataExtractor.Formats.Exif;
using MetadataExtractor.Formats.Jpeg;
using MetadataExtractor.Formats.Png;
using MetadataExtractor.Formats.QuickTime;
using MetadataExtractor.Formats.Xmp;
using Directory = System.IO.Directory;

namespace JalraVex.AppCore;

/// <summary>Browsing: folder scan and session, the filtered/sorted view, selection, culling and tray.</summary>
public partial class AppState
{
    private CancellationTokenSource? _thumbCts;
    /// <summary>Selected assets in the order they were clicked (batch rename numbers them so).</summary>
    private readonly List<MediaAsset> _clickOrder = new();
    /// <summary>Where a Shift-click range starts: the last plain/Cmd click.</summary>
    private MediaAsset? _anchor;

    /// <summary>The asset at CurrentIndex in Assets: the most recently clicked selected one.</summary>
    public MediaAsset? CurrentAsset => CurrentIndex >= 0 && CurrentIndex < Assets.Count ? Assets[CurrentIndex] : null;
    partial void OnCurrentIndexChanged(int value) => OnPropertyChanged(nameof(CurrentAsset));

    // Every view option rebuilds the view at once.
    partial void OnSortFieldChanged(SortField value) => RebuildViewAssets();
    partial void OnSortAscendingChanged(bool value) => RebuildViewAssets();
    partial void OnFilterAssetTypeChanged(AssetType? value) => RebuildViewAssets();
    partial void OnHideSentPhotosChanged(bool value) => RebuildViewAssets();
    partial void OnRatingFilterChanged(int value) => RebuildViewAssets();
    partial void OnColorLabelFilterChanged(ColorLabel value) => RebuildViewAssets();
    partial void OnShowPicksOnlyChanged(bool value) => RebuildViewAssets();
    partial void OnShowRejectsOnlyChanged(bool value) => RebuildViewAssets();
    partial void OnSearchTextChanged(string value) => RebuildViewAssets();

    // ── Folder ────────────────────────────────────────────────────────────

    public async Task OpenFolderAsync(string path)
    {
        if (!Directory.Exists(path)) { StatusMessage = Loc.T("Folder not found: {0}", path); return; }
        PilotStopBrowsing();
        // Edits made in the folder being left are written before its assets go.
        await FlushDirtyMetadataAsync();
        IsScanning = true;
        ScanMessage = Loc.T("Scanning {0}…", Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar)));
        var found = await Task.Run(() => ScanFolder(path, new HashSet<string>()));
        ThumbnailService.ResetResident();
        Assets.Clear();
        _clickOrder.Clear();
        _anchor = null;
        foreach (var a in found) Assets.Add(a);
        CurrentFolderPath = path;
        AfterScan();
        SelectionChanged();
        PersistSession();
    }

    /// <summary>F5: lists files added since the scan and checks the known ones for outside changes.</summary>
    public async Task RefreshCurrentFolderAddedAsync()
    {
        if (CurrentFolderPath is not { } path || !Directory.Exists(path)) return;
        // Back from a Pilot story: the folder is listed anew rather than added to its assets.
        if (PilotBrowsing) { await OpenFolderAsync(path); return; }
        var known = Assets.ToDictionary(a => a.FilePath);
        IsScanning = true;
        var added = await Task.Run(() => ScanFolder(path, known.Keys.ToHashSet()));
        foreach (var a in known.Values)
        {
            if (ExternalChangeGuard.Check(a, a.IsMetadataDirty) != ExternalChangeGuard.Verdict.Refreshed) continue;
            // Changed outside with nothing pending here: show and read the new version.
            a.Thumbnail = null;
            a.MetadataLoaded = false;
            if (AssetFor(new FileInfo(a.FilePath)) is not { } disk) continue;
            PickingEngine.Loading = true;
            (a.Rating, a.ColorLabel, a.PickStatus) = (disk.Rating, disk.ColorLabel, disk.PickStatus);
            PickingEngine.Loading = false;
        }
        foreach (var a in added) Assets.Add(a);
        AfterScan();
        var held = Assets.Count(ExternalChangeGuard.IsHeld);
        StatusMessage = held > 0
            ? Loc.T("{0} new · {1} changed on disk while edited here", added.Count, held)
            : Loc.T("{0} new", added.Count);
        if (held > 0) await ResolveHeldAsync();
    }

    /// <summary>Asks, for each file ExternalChangeGuard holds, whether the disk copy or the edits
    /// made here win. Dismissing the question keeps the edits, so nothing is lost unasked.</summary>
    private async Task ResolveHeldAsync()
    {
        if (Application.Current?.ApplicationLifetime is not Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime { MainWindow: { } owner }) return;
        foreach (var a in Assets.Where(ExternalChangeGuard.IsHeld).ToList())
        {
            bool useDisk = await Views.Templates.TemplateNamePrompt.ChooseAsync(owner, Loc.T("Changed on Disk"),
                Loc.T("{0} was changed by another program while it had unsaved edits here.", a.Filename),
                Loc.T("Use Disk Version"), Loc.T("Keep My Edits"));
            if (useDisk) ExternalChangeGuard.UseDisk(a);
            else await ExternalChangeGuard.KeepMineAsync(a);
        }
    }

    /// <summary>FTX_RESTORE=1: reopens the last folder, its selected file, the tray and the view.</summary>
    public async Task RestoreSessionAsync()
    {
        var s = SettingsService.Load();
        ThumbnailSize = Math.Clamp(s.ThumbnailSize, 80, 400);
        if (s.LastFolder is { } folder && Directory.Exists(folder)) await OpenFolderAsync(folder);
        foreach (var file in s.TrayFiles ?? new List<string>())
            if (File.Exists(file) && Tray.All(t => t.FilePath != file)) AddBrowsableToTray(file, send: false);
        if (Assets.FirstOrDefault(a => a.FilePath == s.LastFile) is { } last) Select(last);
        if (Enum.TryParse<DisplayMode>(s.DisplayMode, out var mode)) DisplayMode = mode;
    }

    public void PersistSession()
    {
        var s = SettingsService.Load();
        s.LastFolder = CurrentFolderPath;
        s.LastFile = CurrentAsset?.FilePath;
        s.TrayFiles = Tray.Where(a => !a.IsRemote).Select(a => a.FilePath).ToList();
        s.ThumbnailSize = ThumbnailSize;
        s.DisplayMode = DisplayMode.ToString();
        SettingsService.Save(s);
    }

    public async Task ClearThumbnailCacheAsync()
    {
        await ThumbnailService.ClearCacheAsync();
        // The shown folder's thumbnails come back from the files.
        QueueThumbnails();
        StatusMessage = Loc.T("Thumbnail cache cleared");
    }

    private void AfterScan()
    {
        TotalAssetCount = Assets.Count;
        RebuildViewAssets();
        QueueThumbnails();
        IsScanning = false;
        ScanMessage = "";
    }

    private void QueueThumbnails()
    {
        _thumbCts?.Cancel();
        _thumbCts = new CancellationTokenSource();
        // Tray items from other folders lose their bitmaps on a folder change too.
        ThumbnailService.QueueFolder(ViewAssets.Concat(Tray).Distinct().ToList(), _thumbCts.Token);
    }

    /// <summary>The listable files directly in <paramref name="folder"/>, minus the paths in <paramref name="skip"/>.</summary>
    public static List<MediaAsset> ScanFolder(string folder, HashSet<string> skip) =>
        new DirectoryInfo(folder).EnumerateFiles()
            .Where(fi => !skip.Contains(fi.FullName))
            .Select(AssetFor).OfType<MediaAsset>().ToList();

    /// <summary>A new asset for a listable file (hidden files and unknown kinds give null).</summary>
    private static MediaAsset? AssetFor(FileInfo fi)
    {
        var ext = fi.Extension.TrimStart('.');
        if (fi.Name.StartsWith('.') || !fi.Exists || SupportedFormats.TypeOf(ext) is not { } type) return null;
        var a = new MediaAsset
        {
            FilePath = fi.FullName, Filename = fi.Name, FileExtension = ext, Type = type,
            FileSize = fi.Length, LastModified = fi.LastWriteTimeUtc,
            Created = fi.CreationTimeUtc, ImportDate = fi.CreationTimeUtc,
        };
        ReadFileFacts(a);
        return a;
    }

    /// <summary>
    /// Pixel size, capture date and the XMP rating and label (Pick, Reject or a colour) — what the
    /// grid, sort and filters need before any full metadata read.
    /// </summary>
    private static void ReadFileFacts(MediaAsset a)
    {
        if (a.Type == AssetType.Document) return;
        try
        {
            bool quarterTurn = false;
            foreach (var d in ImageMetadataReader.ReadMetadata(a.FilePath))
            {
                switch (d)
                {
                    case JpegDirectory j: a.PixelWidth = j.GetImageWidth(); a.PixelHeight = j.GetImageHeight(); break;
                    case PngDirectory p when p.TryGetInt32(PngDirectory.TagImageWidth, out var pw) && p.TryGetInt32(PngDirectory.TagImageHeight, out var ph):
                        a.PixelWidth = pw; a.PixelHeight = ph; break;
                    case QuickTimeTrackHeaderDirectory q when q.TryGetInt32(QuickTimeTrackHeaderDirectory.TagWidth, out var qw) && qw > 0 && q.TryGetInt32(QuickTimeTrackHeaderDirectory.TagHeight, out var qh):
                        a.PixelWidth = qw; a.PixelHeight = qh; break;
                    // Orientations 5–8 turn the picture a quarter, so its upright size is swapped.
                    case ExifIfd0Directory i0:
                        if (i0.TryGetInt32(ExifDirectoryBase.TagOrientation, out var turn)) quarterTurn = turn >= 5;
                        // A TIFF's pixel size stands only here (a RAW's IFD0 may be its small preview).
                        if (a.PixelWidth == 0 && a.FileExtension.ToLowerInvariant() is "tif" or "tiff"
                            && i0.TryGetInt32(ExifDirectoryBase.TagImageWidth, out var tw) && i0.TryGetInt32(ExifDirectoryBase.TagImageHeight, out var th))
                            (a.PixelWidth, a.PixelHeight) = (tw, th);
                        break;
                    case ExifSubIfdDirectory e when e.TryGetDateTime(ExifDirectoryBase.TagDateTimeOriginal, out var taken):
                        a.Created = taken; break;
                    case XmpDirectory x:
                        var props = x.GetXmpProperties();
                        if (props.TryGetValue("xmp:Rating", out var r) && int.TryParse(r, out var stars)) a.Rating = Math.Clamp(stars, 0, 5);
                        if (props.TryGetValue("xmp:Label", out var label)) ApplyLabel(a, label);
                        break;
                }
            }
            if (quarterTurn) (a.PixelWidth, a.PixelHeight) = (a.PixelHeight, a.PixelWidth);
        }
        catch (Exception) { /* unreadable header: the file is listed all the same */ }
    }

    /// <summary>XMP Label carries Pick/Reject (which win over a colour, see MetadataWriter) or a colour name.</summary>
    internal static void ApplyLabel(MediaAsset a, string label)
    {
        if (label.Equals("Pick", StringComparison.OrdinalIgnoreCase)) a.PickStatus = PickStatus.Pick;
        else if (label.Equals("Reject", StringComparison.OrdinalIgnoreCase)) a.PickStatus = PickStatus.Reject;
        else if (Enum.TryParse<ColorLabel>(label, true, out var color)) a.ColorLabel = color;
    }

    // ── View ──────────────────────────────────────────────────────────────

    /// <summary>Refills ViewAssets (same instance) from Assets: filters, search, then sort.</summary>
    public void RebuildViewAssets()
    {
        IEnumerable<MediaAsset> q = Assets;
        if (FilterAssetType is { } kind) q = q.Where(a => a.Type == kind);
        if (HideSentPhotos) q = q.Where(a => a.SendStatus != SendStatus.Sent);
        if (RatingFilter > 0) q = q.Where(a => a.Rating >= RatingFilter);
        if (ColorLabelFilter != ColorLabel.None) q = q.Where(a => a.ColorLabel == ColorLabelFilter);
        // With both flag filters on, picks and rejects show together.
        if (ShowPicksOnly || ShowRejectsOnly)
            q = q.Where(a => (ShowPicksOnly && a.PickStatus == PickStatus.Pick) || (ShowRejectsOnly && a.PickStatus == PickStatus.Reject));
        if (SearchText.Trim() is { Length: > 0 } term)
            q = q.Where(a => new[] { a.Filename, a.IptcObjectName, a.IptcHeadline, a.IptcCaption, a.IptcKeywords }
                .Any(f => f.Contains(term, StringComparison.OrdinalIgnoreCase)));
        Func<MediaAsset, IComparable> key = SortField switch
        {
            SortField.Filename => a => a.Filename,
            SortField.CaptureDate => a => a.Created,
            SortField.ImportDate => a => a.ImportDate,
            SortField.FileSize => a => a.FileSize,
            SortField.Rating => a => a.Rating,
            SortField.Dimensions => a => (long)a.PixelWidth * a.PixelHeight,
            _ => a => a.LastModified,
        };
        // Equal keys fall back to the name, so the order is stable from one rebuild to the next.
        var sorted = (SortAscending ? q.OrderBy(key) : q.OrderByDescending(key))
            .ThenBy(a => a.Filename, StringComparer.OrdinalIgnoreCase).ToList();
        ViewAssets.Clear();
        foreach (var a in sorted) ViewAssets.Add(a);
    }

    // ── Selection ─────────────────────────────────────────────────────────

    /// <summary>
    /// Plain: only this asset. toggle: flips this one, the rest stay. additive: adds this one, the
    /// rest stay.
    /// </summary>
    public void Select(MediaAsset asset, bool toggle = false, bool additive = false)
    {
        if (toggle) asset.IsSelected = !asset.IsSelected;
        else
        {
            if (!additive)
            {
                foreach (var a in Assets) a.IsSelected = false;
                _clickOrder.Clear();
            }
            asset.IsSelected = true;
        }
        _clickOrder.Remove(asset);
        if (asset.IsSelected) _clickOrder.Add(asset);
        _anchor = asset;
        SelectionChanged();
    }

    /// <summary>Shift-click: exactly the view's run from the anchor to <paramref name="asset"/>.</summary>
    public void SelectRangeTo(MediaAsset asset)
    {
        int from = _anchor is null ? -1 : ViewAssets.IndexOf(_anchor);
        int to = ViewAssets.IndexOf(asset);
        if (from < 0 || to < 0) { Select(asset); return; }
        foreach (var a in Assets) a.IsSelected = false;
        _clickOrder.Clear();
        for (int i = Math.Min(from, to); i <= Math.Max(from, to); i++)
        {
            ViewAssets[i].IsSelected = true;
            _clickOrder.Add(ViewAssets[i]);
        }
        // The clicked end becomes current; the anchor stays for the next Shift-click.
        _clickOrder.Remove(asset);
        _clickOrder.Add(asset);
        SelectionChanged();
    }

    /// <summary>Left/Right: selects the neighbour of the current asset in the view (clamped).</summary>
    public void SelectAdjacent(int delta)
    {
        if (ViewAssets.Count == 0) return;
        int i = CurrentAsset is { } cur ? ViewAssets.IndexOf(cur) : -1;
        int next = i < 0 ? (delta > 0 ? 0 : ViewAssets.Count - 1) : Math.Clamp(i + delta, 0, ViewAssets.Count - 1);
        Select(ViewAssets[next]);
    }

    /// <summary>Selects everything in the view, or clears when all of it is already selected.</summary>
    public void ToggleSelectAll()
    {
        if (ViewAssets.Count > 0 && ViewAssets.All(a => a.IsSelected)) { ClearSelection(); return; }
        foreach (var a in ViewAssets.Where(a => !a.IsSelected))
        {
            a.IsSelected = true;
            _clickOrder.Add(a);
        }
        SelectionChanged();
    }

    public void ClearSelection()
    {
        foreach (var a in Assets) a.IsSelected = false;
        _clickOrder.Clear();
        _anchor = null;
        SelectionChanged();
    }

    public List<MediaAsset> SelectionInClickOrder() =>
        _clickOrder.Where(a => a.IsSelected)
            .Concat(Assets.Where(a => a.IsSelected && !_clickOrder.Contains(a)))
            .ToList();

    public void ForgetFromSelectionOrder(MediaAsset asset)
    {
        _clickOrder.Remove(asset);
        if (_anchor == asset) _anchor = null;
    }

    /// <summary>Counts, current asset and status bar after any selection change.</summary>
    private void SelectionChanged()
    {
        SelectedAssetCount = Assets.Count(a => a.IsSelected);
        SelectionVersion++;
    }

    // Every SelectionVersion++ (selection, trash, rename) re-reads the current asset and the status bar.
    partial void OnSelectionVersionChanged(int value)
    {
        var cur = _clickOrder.LastOrDefault(a => a.IsSelected) ?? Assets.FirstOrDefault(a => a.IsSelected);
        CurrentIndex = cur is null ? -1 : Assets.IndexOf(cur);
        StatusFilename = cur?.Filename;
        StatusDimensions = cur is { PixelWidth: > 0 } ? $"{cur.PixelWidth} × {cur.PixelHeight}" : null;
        StatusFileSize = cur?.FileSizeDisplay;
        _ = ShowC2paAsync(cur);
    }

    /// <summary>A frame in the selection colour, laid over a picture; it takes no input.</summary>
    public static Border OuterSelectionFrame()
    {
        var frame = new Border { BorderThickness = new Thickness(3), CornerRadius = new CornerRadius(6), IsHitTestVisible = false };
        frame.Bind(Border.BorderBrushProperty, frame.GetResourceObservable("ThemeAccentBrush"));
        return frame;
    }

    // ── Culling ───────────────────────────────────────────────────────────

    /// <summary>P/X/U and the toolbar: the flag of every selected asset (PickingEngine writes it to the file).</summary>
    public void SetPickOnSelection(PickStatus status)
    {
        var selected = Assets.Where(a => a.IsSelected).ToList();
        // The same flag on a selection that already has it all clears it (the toolbar's second click).
        if (status != PickStatus.None && selected.Count > 0 && selected.All(a => a.PickStatus == status)) status = PickStatus.None;
        foreach (var a in selected) a.PickStatus = status;
        if (ShowPicksOnly || ShowRejectsOnly) RebuildViewAssets();
        SelectionVersion++;
    }

    // ── AppViewModel ──────────────────────────────────────────────────────

    public void NextPicture() => SelectAdjacent(1);
    public void PrevPicture() => SelectAdjacent(-1);
    public void RotateLeft() => EditingActions.RotateBy(-90);
    public void RotateRight() => EditingActions.RotateBy(90);

    public void DeletePicture()
    {
        if (CurrentAsset is { IsRemote: false } a) Views.UnifiedGridView.MoveToTrash(new List<MediaAsset> { a });
    }

    // ── Tray ──────────────────────────────────────────────────────────────

    public void AddSelectionToTray()
    {
        var add = SelectionInClickOrder().Where(a => !Tray.Contains(a)).ToList();
        foreach (var a in add) Tray.Add(a);
        StatusMessage = Loc.T("Added {0} to the tray", add.Count);
        if (add.Count > 0) AutoSendAdded();
    }

    /// <summary>A file from outside the browser (a capture, a restored tray): into the tray, and
    /// into the library too when it lies in the open folder. A restored tray is not sent.</summary>
    public void AddBrowsableToTray(string path, bool send = true)
    {
        var asset = Assets.FirstOrDefault(a => a.FilePath == path);
        if (asset is null)
        {
            if (AssetFor(new FileInfo(path)) is not { } fresh) return;
            asset = fresh;
            if (Path.GetDirectoryName(asset.FilePath) == CurrentFolderPath)
            {
                Assets.Add(asset);
                TotalAssetCount = Assets.Count;
                RebuildViewAssets();
            }
            _ = ThumbnailService.LoadThumbnailAsync(asset);
        }
        if (Tray.Contains(asset)) return;
        Tray.Add(asset);
        if (send) AutoSendAdded();
    }

    public void RemoveFromTray(MediaAsset asset) => Tray.Remove(asset);
}
