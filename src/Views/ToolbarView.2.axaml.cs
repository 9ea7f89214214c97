/*
 * Sort and filter flyouts write the user's choice into the shared `_state`, and every filter
 * change calls SyncFilterIcons, which swaps toolbar icons and then recounts the review pill.
 * Edit-tool buttons forward clicks to `Services.EditingActions`. SyncEditTools shows or enables
 * each tool according to the first selected asset and the editing state, and it runs again on
 * every EditingState property change. The width-overflow code moves optional clusters between
 * `ToolbarRoot` and `OverflowPanel` in a fixed priority order, always through a single posted
 * pass. InitOverflow must run before any overflow pass, because it fills the order arrays that the
 * pass reads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Media;
using Avalonia.Threading;
using JalraVex.Localization;
using JalraVex.Models;

namespace JalraVex.Views;

/// <summary>
/// Toolbar: sort/filter flyouts, review pill, edit tools, width overflow and export.
/// </summary>
public partial class ToolbarView : UserControl
{
    private void OpenSortMenu()
    {
        // The flyout is rebuilt on every open, so each check mark reflects `_state` at the moment
        // the menu appears.
        var menu = new MenuFlyout();
        foreach (SortField field in Enum.GetValues<SortField>())
        {
            // Each lambda captures this copy, so picking an item sets that item's own field.
            SortField captured = field;
            // Checked receives the label, whether this field is the current sort, and the action
            // to run when the item is chosen.
            menu.Items.Add(Checked(EnumLabels.Label(captured), _state.SortField == captured,
                () => _state.SortField = captured));
        }
        menu.Items.Add(new Separator());
        // Exactly one of the two direction items is checked, since both read the same boolean.
        menu.Items.Add(Checked(Loc.T("Ascending"), _state.SortAscending, () => _state.SortAscending = true));
        menu.Items.Add(Checked(Loc.T("Descending"), !_state.SortAscending, () => _state.SortAscending = false));
        menu.ShowAt(SortBtn);
    }

    private void OpenKindMenu()
    {
        var menu = new MenuFlyout();
        // A null FilterAssetType means no kind filter. Every choice below also calls
        // SyncFilterIcons so the kind icon follows the new filter.
        menu.Items.Add(Checked(Loc.T("All Files"), _state.FilterAssetType is null, () =>
        {
            _state.FilterAssetType = null;
            SyncFilterIcons();
        }));
        menu.Items.Add(Checked(Loc.T("Photos Only"), _state.FilterAssetType == AssetType.Photo, () =>
        {
            _state.FilterAssetType = AssetType.Photo;
            SyncFilterIcons();
        }));
        menu.Items.Add(Checked(Loc.T("Videos Only"), _state.FilterAssetType == AssetType.Video, () =>
        {
            _state.FilterAssetType = AssetType.Video;
            SyncFilterIcons();
        }));
        menu.Items.Add(Checked(Loc.T("Documents Only"), _state.FilterAssetType == AssetType.Document, () =>
        {
            _state.FilterAssetType = AssetType.Document;
            SyncFilterIcons();
        }));
        menu.Items.Add(new Separator());
        // This flips relative to its current value and is independent of the kind chosen above, so
        // both can be active at once.
        menu.Items.Add(Checked(Loc.T("Hide sent photos"), _state.HideSentPhotos, () =>
        {
            _state.HideSentPhotos = !_state.HideSentPhotos;
            SyncFilterIcons();
        }));
        menu.ShowAt(KindBtn);
    }

    private void OpenRatingMenu()
    {
        var menu = new MenuFlyout();
        // A RatingFilter of 0 means no rating filter.
        menu.Items.Add(Checked(Loc.T("All Ratings"), _state.RatingFilter == 0, () =>
        {
            _state.RatingFilter = 0;
            SyncFilterIcons();
        }));
        // Builds items for thresholds 1 to 5. For example, r = 3 formats the label with "★★★" and
        // sets RatingFilter to 3.
        for (int i = 1; i <= 5; i++)
        {
            // A `for` loop variable is shared across iterations, so without this copy every lambda
            // would see the final value 6.
            int r = i;
            menu.Items.Add(Checked(Loc.T("{0} and up", new string('★', r)), _state.RatingFilter == r,
                () => { _state.RatingFilter = r; SyncFilterIcons(); }));
        }
        menu.ShowAt(RatingBtn);
    }

    private void OpenColorMenu()
    {
        var menu = new MenuFlyout();
        menu.Items.Add(Checked(Loc.T("All Colors"), _state.ColorLabelFilter == ColorLabel.None, () =>
        {
            _state.ColorLabelFilter = ColorLabel.None;
            SyncFilterIcons();
        }));
        menu.Items.Add(new Separator());
        // ColorLabel.None is already covered by "All Colors". The other labels use their enum name
        // as the header and a swatch taken from LabelColors at the enum's integer value.
        foreach (ColorLabel label in Enum.GetValues<ColorLabel>())
        {
            if (label == ColorLabel.None) continue;
            ColorLabel cap = label;
            var item = new MenuItem
            {
                Header = cap.ToString(),
                Icon = new Ellipse
                {
                    Width = 12,
                    Height = 12,
                    Fill = new SolidColorBrush(Converters.LabelColors[(int)cap])
                }
            };
            // These are plain items with no check mark. Choosing one sets the filter and refreshes
            // the icons.
            item.Click += (_, _) => { _state.ColorLabelFilter = cap; SyncFilterIcons(); };
            menu.Items.Add(item);
        }
        menu.ShowAt(ColorFilterBtn);
    }

    /// <summary>Filter-active state via SF Symbol icon swaps.</summary>
    private void SyncFilterIcons()
    {
        var resources = Application.Current!;
        // The kind filter counts as active when a type is chosen or sent photos are hidden.
        bool kindActive = _state.FilterAssetType is not null || _state.HideSentPhotos;
        KindIcon.Data = SfSymbolCatalog.Geometry(
            kindActive ? "sf.line.3.horizontal.decrease.circle.fill" : "sf.line.3.horizontal.decrease.circle",
            resources);
        // The active state uses the theme accent brush looked up from application resources.
        KindIcon.Foreground = kindActive ? JalraVex.Models.Converters.Brush(resources, "ThemeAccentBrush")
                                         : new SolidColorBrush(Color.FromRgb(0x58, 0x56, 0xD6));
        // The star is filled for any threshold from 1 up.
        RatingIcon.Data = SfSymbolCatalog.Geometry(_state.RatingFilter > 0 ? "sf.star.fill" : "sf.star", resources);
        RatingIcon.Foreground = new SolidColorBrush(Color.FromRgb(0xFF, 0xCC, 0x00));
        // With no colour filter the swatch is a neutral grey; otherwise LabelColors is indexed by
        // the label's enum value.
        ColorFilterIcon.Foreground = _state.ColorLabelFilter == ColorLabel.None ? new SolidColorBrush(Color.FromRgb(0x8E, 0x8E, 0x93))
                                : new SolidColorBrush(Models.Converters.LabelColors[(int)_state.ColorLabelFilter]);
        // The checkmark is filled while select mode is on.
        SelectModeIcon.Data = SfSymbolCatalog.Geometry(
            _state.IsSelectMode ? "sf.checkmark.circle.fill" : "sf.checkmark.circle", resources);
        SelectModeIcon.Foreground = _state.IsSelectMode ? JalraVex.Models.Converters.Brush(resources, "ThemeAccentBrush")
                                                        : new SolidColorBrush(Color.FromRgb(0x58, 0x56, 0xD6));
        PicksIcon.Data = SfSymbolCatalog.Geometry(_state.ShowPicksOnly ? "sf.flag.fill" : "sf.flag", resources);
        PicksIcon.Foreground = new SolidColorBrush(Color.FromRgb(0x34, 0xC7, 0x59));   // green
        RejectsIcon.Foreground = new SolidColorBrush(Color.FromRgb(0xE5, 0x39, 0x35)); // red
        // The pill counts are refreshed on every icon sync.
        SyncReviewCounts();
    }

    /// <summary>Review-pill counts, tallied from the loaded assets.</summary>
    private void SyncReviewCounts()
    {
        // Any status other than Pick or Reject is counted as unreviewed.
        int unreviewed = 0, picks = 0, rejects = 0;
        foreach (var asset in _state.Assets)
        {
            switch (asset.PickStatus)
            {
                case PickStatus.Pick: picks++; break;
                case PickStatus.Reject: rejects++; break;
                default: unreviewed++; break;
            }
        }
        SealCount.Text = MediaAsset.FormatNumber(unreviewed);
        PicksCount.Text = MediaAsset.FormatNumber(picks);
        RejectsCount.Text = MediaAsset.FormatNumber(rejects);
    }

    /// <summary>Review pill: open the full-screen culling flow on the selection.</summary>
    public void StartReview()
    {
        // Works on a snapshot of the visible assets in view order.
        var assets = _state.ViewAssets.ToList();
        if (assets.Count == 0)
        {
            _state.StatusMessage = Loc.T("No photos to review");
            return;
        }
        // Starts at the first selected asset in the view, or at index 0 when nothing there is
        // selected. The dialog opens only when the top level is a Window.
        int idx = assets.FindIndex(a => a.IsSelected);
        var session = new Models.ReviewSession(assets, idx < 0 ? 0 : idx);
        if (TopLevel.GetTopLevel(this) is Window owner)
            new ReviewWindow(session).ShowDialog(owner);
    }

    // Edit tools: click wiring to Services.EditingActions.
    private void WireEditTools()
    {
        // Every call adds another set of handlers, so this wiring belongs to a one-time setup.
        CropBtn.Click += (_, _) => Services.EditingActions.ToggleCrop();
        RotateLeftBtn.Click += (_, _) => Services.EditingActions.RotateBy(-90);
        RotateRightBtn.Click += (_, _) => Services.EditingActions.RotateBy(90);
        TrimBtn.Click += (_, _) => ToggleTrim();
        TranscribeBtn.Click += (_, _) => OpenTranscribe();
        // The returned task is discarded, so the click does not wait for the adjustment.
        AutoAdjustBtn.Click += (_, _) => _ = Services.EditingActions.AutoAdjustAsync();
        ColorsBtn.Click += (_, _) => _state.ShowColorPalette = !_state.ShowColorPalette;
        SaveCopyBtn.Click += async (_, _) =>
            await Services.EditingActions.SaveCopyAsAsync(TopLevel.GetTopLevel(this));
        ResetEditsBtn.Click += (_, _) => Services.EditingActions.ResetEdits();

        // Any EditingState property change re-syncs the tools. The immediate call sets the initial
        // state.
        _state.EditingState.PropertyChanged += (_, _) => SyncEditTools();
        SyncEditTools();
    }

    /// <summary>Enable/disable the edit tools by selection kind and edit state.</summary>
    private void SyncEditTools()
    {
        // Only the first selected asset is considered.
        var asset = _state.Assets.FirstOrDefault(a => a.IsSelected);
        // Photo tools require a local photo, so remote photos leave them disabled.
        bool photo = asset is not null && asset.Type == AssetType.Photo && !asset.IsRemote;
        bool video = asset is not null && asset.Type == AssetType.Video;
        bool localVideo = asset is not null && asset.Type == AssetType.Video && !asset.IsRemote;

        // Photo tools hide for videos; the trim/transcribe pair hides for photos.
        foreach (var b in new[] { CropBtn, AutoAdjustBtn, ColorsBtn, SaveCopyBtn, ResetEditsBtn })
            b.IsVisible = !video;
        TrimBtn.IsVisible = video;
        TranscribeBtn.IsVisible = video;

        foreach (var b in new[] { CropBtn, AutoAdjustBtn, ColorsBtn })
            b.IsEnabled = photo;
        FaceLabBtn.IsEnabled = photo;
        // Rotation applies to local photos and local videos alike.
        RotateLeftBtn.IsEnabled = photo || localVideo;
        RotateRightBtn.IsEnabled = photo || localVideo;
        TrimBtn.IsEnabled = localVideo;
        // Transcription needs a local video and an available transcription service.
        TranscribeBtn.IsEnabled = localVideo && Services.VideoService.TranscriptionAvailable;
        // The button shows its tip while disabled (ShowOnDisabled): the unavailable reason lives on it.
        ToolTip.SetTip(TranscribeBtn, Services.VideoService.TranscriptionAvailable
            ? Loc.T("Transcribe Audio (Alt+Ctrl+E)")
            : Loc.T("Transcribe Audio — {0}", Services.VideoService.TranscriptionUnavailableReason));

        // Saving a copy or resetting only makes sense once the photo carries edits.
        bool edited = _state.EditingState.HasEdits;
        SaveCopyBtn.IsEnabled = photo && edited;
        ResetEditsBtn.IsEnabled = photo && edited;
    }

    /// <summary>Toggle the trim editor, switching to Full display so the player shows.</summary>
    public void ToggleTrim()
    {
        // A remote selection blocks trimming. With no selection, the flag still toggles.
        var asset = _state.Assets.FirstOrDefault(a => a.IsSelected);
        if (asset is not null && asset.IsRemote)
            return;
        var state = _state.EditingState;
        state.IsTrimming = !state.IsTrimming;
        // Turning trim on forces Full display so the player is shown. Turning it off leaves the
        // mode unchanged.
        if (state.IsTrimming && _state.DisplayMode != DisplayMode.Full)
            _state.DisplayMode = DisplayMode.Full;
    }

    /// <summary>Open the transcription window for the selected video (⌥⌃E).</summary>
    public void OpenTranscribe()
    {
        var asset = _state.Assets.FirstOrDefault(a => a.IsSelected);
        // Opens a non-modal window owned by the toolbar's Window. Other selections do nothing.
        if (asset is not null && asset.Type == AssetType.Video && !asset.IsRemote
            && TopLevel.GetTopLevel(this) is Window owner)
            new VideoTranscriptWindow(asset).Show(owner);
    }

    private void SetMode(RadioButton source, DisplayMode mode)
    {
        // Calls where the source button is not checked are ignored, so only the checked segment
        // writes the mode.
        if (source.IsChecked == true) _state.DisplayMode = mode;
    }

    /// <summary>Show/hide clusters by the active mode, and reflect state-driven mode changes.</summary>
    private void SyncFromState()
    {
        ThumbSizeCluster.IsVisible = _state.DisplayMode == DisplayMode.Grid;
        EditToolsCluster.IsVisible = _state.DisplayMode is DisplayMode.Full or DisplayMode.Edit;
        SelectModeBtn.IsVisible = _state.DisplayMode is DisplayMode.Grid or DisplayMode.List;

        // Any mode other than Grid, List or Edit maps to the Full segment.
        var checkedSegment = _state.DisplayMode switch
        {
            DisplayMode.Grid => SegGrid,
            DisplayMode.List => SegList,
            DisplayMode.Edit => SegEdit,
            _ => SegFull,
        };
        // Writes only when the segment is not already checked, avoiding a redundant change.
        if (checkedSegment.IsChecked != true) checkedSegment.IsChecked = true;
        ScheduleOverflow(); // mode changes swap the base-visible set
    }

    // ----------------------------------------------------------- Width overflow

    private void InitOverflow()
    {
        // Display order (toolbar children + the overflow menu's) — insertion restores it.
        _toolbarOrder = ToolbarRoot.Children.OfType<Control>().ToArray();
        // Priority, lowest first — UpdateOverflow drops whole clusters in this order.
        _overflowOrder = new Control[] { FaceLabBtn, ReviewPill, SortFilterCluster };
        // Fixed clusters always count toward the needed width but never move to the overflow menu.
        _fixedClusters = new Control[] { LeftCaptureCluster, ModeSegmentsBorder, SearchCluster, ActionCluster, EditToolsCluster, ThumbSizeCluster };

        // Both resizing and the first load request a pass.
        ToolbarRoot.SizeChanged += (_, _) => ScheduleOverflow();
        Loaded += (_, _) => ScheduleOverflow();
    }

    private void ScheduleOverflow()
    {
        // Requests made before the posted pass runs are merged into that single pass.
        if (_overflowScheduled) return;
        _overflowScheduled = true;
        // Post, not inline: keeps the relayout out of the resize pass.
        Dispatcher.UIThread.Post(() => { _overflowScheduled = false; UpdateOverflow(); },
            DispatcherPriority.Render);
    }

    private void UpdateOverflow()
    {
        // Re-entry guard, because moving children inside ApplyCollapse can raise layout events
        // that request another pass.
        if (_applyingOverflow || ToolbarRoot is null || OverflowPanel is null) return;

        var collapse = new HashSet<Control>();
        // A width of 1 or less (not yet laid out) leaves the collapse set empty, so every optional
        // control returns to the bar.
        double available = ToolbarRoot.Bounds.Width;
        if (available > 1)
        {
            // Measure each optional control at its NATURAL width — while visible and still
            // in the bar. Once it sits in the overflow panel its measure shrinks and the
            // fit test would flap between "fits" and "doesn't" on every pass.
            foreach (var c in _overflowOrder)
                if (c.IsVisible && !OverflowPanel.Children.Contains(c) && c.DesiredSize.Width > 0)
                    _naturalWidth[c] = c.DesiredSize.Width;

            // Starts from an 8-unit allowance before adding cluster widths.
            double needed = 8;
            foreach (var c in _fixedClusters)
                if (c.IsVisible) needed += c.DesiredSize.Width;
            // ReviewPill counts only in Grid and List modes.
            foreach (var c in _overflowOrder)
                if (BaseVisible(c)) needed += NaturalWidth(c);

            if (needed > available)
            {
                // Once anything must overflow, the chevron button will show, so its width is added
                // first.
                needed += ChevronWidth();
                // Drops controls in priority order until the bar fits. For example, with available
                // 600 and needed 640 + 40 = 680, dropping FaceLabBtn (50) gives 630, and then
                // ReviewPill (120) gives 510, so SortFilterCluster stays.
                foreach (var c in _overflowOrder)
                {
                    if (needed <= available) break;
                    if (BaseVisible(c))
                    {
                        collapse.Add(c);
                        needed -= NaturalWidth(c);
                    }
                }
            }
        }

        _applyingOverflow = true;
        try { ApplyCollapse(collapse); }
        finally { _applyingOverflow = false; }
    }

    /// <summary>
    /// Falls back to 40 until the button has been measured.
    /// </summary>
    private double ChevronWidth() =>
        OverflowButton.DesiredSize.Width > 0 ? OverflowButton.DesiredSize.Width : 40;

    private bool BaseVisible(Control c) =>
        c != ReviewPill || _state.DisplayMode is DisplayMode.Grid or DisplayMode.List;

    /// <summary>
    /// Prefers the cached natural width, then the current desired width, then 0.
    /// </summary>
    private double NaturalWidth(Control c) =>
        _naturalWidth.TryGetValue(c, out double w) && w > 0 ? w : (c.DesiredSize.Width > 0 ? c.DesiredSize.Width : 0);

    /// <summary>Apply a collapse set: overflow controls in the ••• menu, the rest in the bar.</summary>
    private void ApplyCollapse(HashSet<Control> collapse)
    {
        foreach (var c in _overflowOrder)
        {
            bool baseVisible = BaseVisible(c);
            // A control hidden by its mode is never collapsed, even when it is in the set.
            bool shouldCollapse = baseVisible && collapse.Contains(c);
            bool inOverflow = OverflowPanel.Children.Contains(c);
            if (shouldCollapse && !inOverflow)
            {
                if (ToolbarRoot.Children.Contains(c)) ToolbarRoot.Children.Remove(c);
                InsertOrdered(OverflowPanel.Children, c);
            }
            else if (!shouldCollapse && inOverflow)
            {
                OverflowPanel.Children.Remove(c);
                InsertOrdered(ToolbarRoot.Children, c);
            }
            // Visibility always follows the mode, whichever panel now holds the control.
            c.IsVisible = baseVisible;
        }
        // The chevron shows only while the overflow menu has content.
        OverflowButton.IsVisible = OverflowPanel.Children.Count > 0;
    }

    /// <summary>Insert keeping the original left-to-right display order within the panel's children.</summary>
    private void InsertOrdered(Avalonia.Controls.Controls children, Control c)
    {
        // The control goes before the first child that came later in the original order, and is
        // appended otherwise. For example, ReviewPill returning to a bar that holds
        // SortFilterCluster lands just before it.
        int myIndex = Array.IndexOf(_toolbarOrder, c);
        int insertAt = children.Count;
        for (int i = 0; i < children.Count; i++)
        {
            // Children missing from `_toolbarOrder` get index -1, so they are never chosen as the
            // insertion point.
            if (children[i] is Control sibling && Array.IndexOf(_toolbarOrder, sibling) > myIndex)
            {
                insertAt = i;
                break;
            }
        }
        children.Insert(insertAt, c);
    }

    // ----------------------------------------------------------------- Export

    private void OpenExportMenu()
    {
        var menu = new ContextMenu();
        var photos = new MenuItem
        {
            Header = Loc.T("Export Photos…"),
            IsEnabled = false,
        };
        // The photo item stays disabled, and its tip gives the reason.
        ToolTip.SetTip(photos, Loc.T("Photo export arrives in a later build. Metadata export works now."));
        menu.Items.Add(photos);
        menu.Items.Add(new Separator());
        var csv = new MenuItem { Header = Loc.T("Export Metadata (CSV)…") };
        // The format string selects the metadata output, "csv" or "json".
        csv.Click += async (_, _) => await ExportMetadataAsync("csv");
        var json = new MenuItem { Header = Loc.T("Export Metadata (JSON)…") };
        json.Click += async (_, _) => await ExportMetadataAsync("json");
        menu.Items.Add(csv);
        menu.Items.Add(json);
        // A context menu anchored to ExportBtn, rebuilt on every open.
        menu.Open(ExportBtn);
    }
}
