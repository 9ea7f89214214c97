/*
 * Lays out the shared state's view assets as rows of thumbnail cells. The column count follows the
 * control width and the chosen thumbnail size. RecalcCellSize republishes the effective cell size
 * on width or size changes, but it rebuilds rows only when the column count changes. Collection
 * changes rebuild after an 80 ms debounce. After each rebuild and after scrolling (debounced to
 * 120 ms), assets in realized rows are reported to ThumbnailService so their thumbnails come
 * first. Pointer presses on cells drive selection, display mode and a context menu, whose actions
 * work on the selected assets captured when it opened.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using JalraVex.AppCore;
using JalraVex.Localization;
using JalraVex.Models;
using JalraVex.Services;

namespace JalraVex.Views;

/// <summary>
/// Unified grid view.
/// </summary>
public partial class UnifiedGridView : UserControl
{
    /// <summary>
    /// The app-wide state instance: selection, display mode and metadata changes made here are seen
    /// by everything else reading it.
    /// </summary>
    private readonly AppState _state = AppState.Shared;
    /// <summary>
    /// Column count last used to chunk rows; it stays 1 until a width has been measured, and
    /// RecalcCellSize compares against it to decide whether rows must be rebuilt.
    /// </summary>
    private int _cols = 1;

    public UnifiedGridView()
    {
        InitializeComponent();

        // The column count depends on the available width, so every resize recomputes it.
        GridItems.SizeChanged += (_, _) =>
        {
            RecalcCellSize();
        };

        // Only a thumbnail size change affects the layout; other state properties are ignored
        // here.
        _state.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(AppState.ThumbnailSize)) RecalcCellSize();
        };
        // Debounced so that a burst of adds or removes leads to a single rebuild.
        _state.ViewAssets.CollectionChanged += (_, _) =>
        {
            ScheduleRebuild();
        };

        // Scroll events from the inner scroll viewer bubble up to the grid, and Direct also covers
        // events raised on the grid itself.
        GridItems.AddHandler(ScrollViewer.ScrollChangedEvent,
            (_, _) => SchedulePrioritizeViewport(), RoutingStrategies.Direct | RoutingStrategies.Bubble);

        // Before the first layout the bounds width is zero, so this returns early and the first
        // rebuild uses one column until SizeChanged corrects it.
        RecalcCellSize();
        RebuildRows();
    }

    private DispatcherTimer? _rebuildTimer;
    private void ScheduleRebuild()
    {
        // The timer is created once and stops itself in its tick, so it fires once per burst
        // instead of repeating.
        _rebuildTimer ??= new DispatcherTimer(TimeSpan.FromMilliseconds(80), DispatcherPriority.Background,
            (_, _) => { _rebuildTimer!.Stop(); RebuildRows(); });
        // Stopping and then starting restarts the 80 ms countdown, so only the last call of a
        // burst leads to a rebuild.
        _rebuildTimer.Stop();
        _rebuildTimer.Start();
    }

    /// <summary>
    /// Chunks the flat asset list into rows of _cols items, with the last row holding the
    /// remainder; for example, 10 assets in 4 columns give rows of 4, 4 and 2.
    /// </summary>
    private void RebuildRows()
    {
        var assets = _state.ViewAssets;
        // Guards the division and the step size against a zero column count.
        var cols = Math.Max(1, _cols);
        var rows = new List<MediaAsset[]>(assets.Count / cols + 1);
        for (int i = 0; i < assets.Count; i += cols)
        {
            int n = Math.Min(cols, assets.Count - i);
            var row = new MediaAsset[n];
            for (int j = 0; j < n; j++) row[j] = assets[i + j];
            rows.Add(row);
        }
        // A new list replaces the items source wholesale, so the rows are regenerated from the new
        // chunks.
        GridItems.ItemsSource = rows;
        PrioritizeViewport();
    }

    private DispatcherTimer? _viewportTimer;
    private void SchedulePrioritizeViewport()
    {
        _viewportTimer ??= new DispatcherTimer(TimeSpan.FromMilliseconds(120), DispatcherPriority.Background,
            (_, _) => { _viewportTimer!.Stop(); PrioritizeViewport(); });
        _viewportTimer.Stop();
        _viewportTimer.Start();
    }

    /// <summary>
    /// Each realized row container has a row array as its data context; every asset in those rows
    /// is touched and prioritized, and their ids then become the visible set for the thumbnail
    /// service.
    /// </summary>
    private void PrioritizeViewport()
    {
        var visibleIds = new List<Guid>();
        foreach (var gridRow in GridItems.GetRealizedContainers())
        {
            // Containers whose data context is not a row array are skipped.
            if (gridRow.DataContext is not MediaAsset[] row) continue;
            foreach (var asset in row)
            {
                ThumbnailService.TouchResident(asset);
                ThumbnailService.Prioritize(asset);
                visibleIds.Add(asset.Id);
            }
        }
        ThumbnailService.SetGridVisible(visibleIds);
    }

    /// <summary>
    /// Worked example: a width of 1024 gives viewW 1000, and with a thumbnail size of 200, cols =
    /// floor(1012 / 220) = 4. Then size = floor(964 / 4 - 8) = 233, which is under the cap of 240,
    /// so cells are 233 wide.
    /// </summary>
    private void RecalcCellSize()
    {
        var viewW = GridItems.Bounds.Width - 24;
        // Before layout, or when the view is narrower than its margin, the previous size and
        // columns are kept.
        if (viewW <= 0) return;
        var desired = _state.ThumbnailSize;
        const double gap = 12;
        const double padding = 8;
        int cols = Math.Max(1, (int)Math.Floor((viewW + gap) / (desired + padding + gap)));
        double size = Math.Floor((viewW - (cols - 1) * gap) / cols - padding);
        // Caps the growth to 40 above the desired size so that cells don't balloon when a wide
        // view fits few columns.
        size = Math.Min(size, desired + 40);
        if (size <= 0) return;
        _state.EffectiveCellSize = size;
        // A size-only change just updates EffectiveCellSize; rows are re-chunked only when the
        // number of columns differs.
        if (cols != _cols)
        {
            _cols = cols;
            RebuildRows();
        }
    }

    /// <summary>
    /// Delegates to the toolbar named "Toolbar" in the hosting window; if the view is not in a
    /// Window or that control is not found, nothing happens.
    /// </summary>
    private async Task ExportMetadataFromMenuAsync(string format)
    {
        if (TopLevel.GetTopLevel(this) is Window window &&
            window.FindControl<ToolbarView>("Toolbar") is { } toolbar)
        {
            await toolbar.ExportMetadataAsync(format);
        }
    }

    // ── Pointer routing ────────────────────────────────────────────

    private void OnCellPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only presses on cell borders bound to an asset are handled.
        if (sender is not Border { DataContext: MediaAsset asset } border) return;
        // The cells can't take focus, so the view takes it: keys typed next reach the hotkeys, not the search box.
        Focus();

        // A right-click on an already selected asset keeps the current multi-selection; otherwise
        // that asset is selected first so the menu includes it.
        if (e.GetCurrentPoint(border).Properties.IsRightButtonPressed)
        {
            if (!asset.IsSelected) _state.Select(asset);
            OpenAssetContextMenu(border);
            e.Handled = true;
            return;
        }

        // The double-click check comes before the modifier checks. Alt opens Edit mode, Shift
        // opens Full mode with the color palette, and any other double-click opens Full mode.
        if (e.ClickCount >= 2)
        {
            _state.Select(asset);
            if (e.KeyModifiers.HasFlag(KeyModifiers.Alt))
            {
                _state.DisplayMode = DisplayMode.Edit;
                return;
            }
            if (e.KeyModifiers.HasFlag(KeyModifiers.Shift))
            {
                _state.DisplayMode = DisplayMode.Full;
                _state.ShowColorPalette = true;
                return;
            }
            _state.DisplayMode = DisplayMode.Full;
            return;
        }

        // Shift on a single click extends the selection from the anchor up to this asset.
        if (e.KeyModifiers.HasFlag(KeyModifiers.Shift))
        {
            _state.SelectRangeTo(asset);
            return;
        }

        // Ctrl, Meta (Cmd on macOS) or select mode adds to the selection instead of replacing it.
        bool additive = e.KeyModifiers.HasFlag(KeyModifiers.Control)
                     || e.KeyModifiers.HasFlag(KeyModifiers.Meta)
                     || _state.IsSelectMode;
        _state.Select(asset, additive: additive);
    }

    private void OnPickToggle(object? sender, PointerPressedEventArgs e)
    {
        // Marked handled first so the press does not bubble on to parent handlers.
        e.Handled = true;
        if (sender is Control { DataContext: MediaAsset asset })
            TogglePick(asset, PickStatus.Pick);
    }

    private void OnRejectToggle(object? sender, PointerPressedEventArgs e)
    {
        e.Handled = true;
        if (sender is Control { DataContext: MediaAsset asset })
            TogglePick(asset, PickStatus.Reject);
    }

    private void TogglePick(MediaAsset asset, PickStatus status)
    {
        // Toggles the status: setting the same status again clears it to None, while a different
        // status replaces the current one.
        asset.PickStatus = asset.PickStatus == status ? PickStatus.None : status;
        // Under a picks or rejects filter, the view list must be rebuilt so the changed asset
        // shows up or drops out.
        if (_state.ShowPicksOnly || _state.ShowRejectsOnly)
            _state.RebuildViewAssets();
    }

    private void OpenAssetContextMenu(Control anchor)
    {
        // Taken from all assets, not just the visible ones; every menu action below uses this list
        // as it was when the menu opened.
        var targets = _state.Assets.Where(a => a.IsSelected).ToList();
        if (targets.Count == 0) return;

        var menu = new ContextMenu();

        var quickLook = new MenuItem { Header = Loc.T("Quick Look") };
        quickLook.Click += (_, _) => _state.DisplayMode = DisplayMode.Full;
        menu.Items.Add(quickLook);

        menu.Items.Add(new Separator());

        var addTray = new MenuItem { Header = Loc.T("Add to Tray") };
        addTray.Click += (_, _) => _state.AddSelectionToTray();
        menu.Items.Add(addTray);

        menu.Items.Add(new Separator());

        var addLibrary = new MenuItem { Header = Loc.T("Add to Library") };
        addLibrary.Click += async (_, _) => await LibraryService.AddAsync(targets);
        menu.Items.Add(addLibrary);

        menu.Items.Add(new Separator());

        var exportCsv = new MenuItem { Header = Loc.T("Export Metadata (CSV)…") };
        exportCsv.Click += async (_, _) => await ExportMetadataFromMenuAsync("csv");
        menu.Items.Add(exportCsv);

        var exportJson = new MenuItem { Header = Loc.T("Export Metadata (JSON)…") };
        exportJson.Click += async (_, _) => await ExportMetadataFromMenuAsync("json");
        menu.Items.Add(exportJson);

        menu.Items.Add(new Separator());

        var atMenu = new MenuItem
        {
            Header = targets.Count > 1
                ? Loc.T("Apply Template to {0}…", targets.Count)
                : Loc.T("Apply Template")
        };
        foreach (var template in TemplateStorage.LoadAll())
        {
            var captured = template;
            var item = new MenuItem { Header = $"{template.Name}  ·  {template.Summary}" };
            item.Click += async (_, _) => await ApplyTemplateAsync(captured, targets);
            atMenu.Items.Add(item);
        }
        // The separator is added only when at least one template item exists above it.
        if (atMenu.Items.Count > 0)
            atMenu.Items.Add(new Separator());
        var manageTemplates = new MenuItem { Header = Loc.T("Manage Templates...") };
        manageTemplates.Click += (_, _) =>
        {
            if (TopLevel.GetTopLevel(this) is Window window)
                Views.Templates.TemplateManagerWindow.Open(window);
        };
        atMenu.Items.Add(manageTemplates);
        var saveAs = new MenuItem { Header = Loc.T("Save Current as Template…") };
        // The template is built from the first selected target only.
        saveAs.Click += async (_, _) => await SaveTemplateFromAsync(targets[0]);
        atMenu.Items.Add(saveAs);
        menu.Items.Add(atMenu);

        menu.Items.Add(new Separator());

        var rateMenu = new MenuItem { Header = Loc.T("Rate / Label") };
        // Zero stars is shown as "No Rating"; values from 1 to 5 are shown as that many stars.
        for (int stars = 0; stars <= 5; stars++)
        {
            // A for loop shares one variable across iterations, so without this copy every item's
            // handler would apply the final value, 6.
            int captured = stars;
            var item = new MenuItem { Header = stars == 0 ? Loc.T("No Rating") : new string('★', stars) };
            item.Click += (_, _) =>
            {
                foreach (var target in targets)
                {
                    target.Rating = captured;
                    // Marked dirty so that a later metadata flush writes the change.
                    target.IsMetadataDirty = true;
                }
            };
            rateMenu.Items.Add(item);
        }

        rateMenu.Items.Add(new Separator());
        // The array index doubles as the ColorLabel value and the LabelColors index, so the order
        // must match both; index 0 gets no color icon.
        var labels = new[] { "No Label", "Red", "Orange", "Yellow", "Green", "Cyan", "Blue", "Purple", "Pink" };
        for (int i = 0; i < labels.Length; i++)
        {
            int idx = i;
            var item = new MenuItem { Header = Loc.T(labels[i]) };
            if (idx > 0)
            {
                item.Icon = new Avalonia.Controls.Shapes.Ellipse
                {
                    Width = 10, Height = 10,
                    Fill = new Avalonia.Media.SolidColorBrush(Converters.LabelColors[idx])
                };
            }
            item.Click += (_, _) =>
            {
                foreach (var target in targets)
                {
                    target.ColorLabel = (ColorLabel)idx;
                    target.IsMetadataDirty = true;
                }
            };
            rateMenu.Items.Add(item);
        }

        menu.Items.Add(rateMenu);

        menu.Items.Add(new Separator());

        menu.Items.Add(new MenuItem { Header = Loc.T("Tag People in this Photo…"), IsEnabled = false });

        var crop = new MenuItem { Header = Loc.T("Crop") };
        crop.Click += (_, _) => EditingActions.ToggleCrop();
        menu.Items.Add(crop);

        var autoFix = new MenuItem { Header = Loc.T("Auto-Adjust") };
        autoFix.Click += async (_, _) => await EditingActions.AutoAdjustAsync();
        menu.Items.Add(autoFix);

        menu.Items.Add(new Separator());

        // File actions are enabled only when at least one target is local; reveal shows the first
        // local one and trash passes only the local ones.
        bool canAct = targets.Any(t => !t.IsRemote);

        var rename = new MenuItem { Header = Loc.T("Batch Rename…"), IsEnabled = canAct };
        rename.Click += (_, _) =>
        {
            if (TopLevel.GetTopLevel(this) is Window owner)
                new BatchRenameWindow().ShowDialog(owner);
        };
        menu.Items.Add(rename);

        var reveal = new MenuItem
        {
            Header = OperatingSystem.IsMacOS() ? Loc.T("Show in Finder") : Loc.T("Show in Explorer"),
            IsEnabled = canAct
        };
        reveal.Click += (_, _) => RevealInFileManager(targets.First(t => !t.IsRemote));
        menu.Items.Add(reveal);

        var trash = new MenuItem { Header = Loc.T("Move to Trash"), IsEnabled = canAct };
        trash.Click += (_, _) => MoveToTrash(targets.Where(t => !t.IsRemote).ToList());
        menu.Items.Add(trash);

        menu.Open(anchor);
    }

    /// <summary>Also the Delete command of the photo view (AppState.DeletePicture).</summary>
    internal static void MoveToTrash(List<MediaAsset> targets)
    {
        var state = AppState.Shared;
        foreach (var asset in targets)
        {
            if (TrashService.MoveToTrash(asset.FilePath))
            {
                state.Tray.Remove(asset);
                state.Assets.Remove(asset);
                state.ForgetFromSelectionOrder(asset);
                ThumbnailService.Unregister(asset);
            }
        }
        state.TotalAssetCount   = state.Assets.Count;
        state.RebuildViewAssets();
        state.SelectedAssetCount = state.Assets.Count(a => a.IsSelected);
        // Bumping the version tells anything keyed on it that the selection changed, even if the
        // selected count stayed the same.
        state.SelectionVersion++;
    }

    /// <summary>
    /// Remote assets are skipped. Metadata is read before applying so the template works on loaded
    /// fields, and all dirty metadata is then flushed once for the whole batch.
    /// </summary>
    private async Task ApplyTemplateAsync(MetadataTemplate template, List<MediaAsset> targets)
    {
        foreach (var asset in targets)
        {
            if (asset.IsRemote) continue;
            if (!asset.MetadataLoaded)
                await MetadataService.ReadMetadataAsync(asset);
            template.Apply(asset);
        }
        await _state.FlushDirtyMetadataAsync();
        _state.SelectionVersion++;
        // The count reported covers only the local targets that were actually processed.
        _state.ScanMessage = Loc.T("Applied '{0}' to {1} photo(s)", template.Name, targets.Count(t => !t.IsRemote));
    }

    private async Task SaveTemplateFromAsync(MediaAsset asset)
    {
        if (TopLevel.GetTopLevel(this) is not Window owner) return;
        // Metadata must be loaded before the template is snapshotted from the asset.
        if (!asset.MetadataLoaded)
            await MetadataService.ReadMetadataAsync(asset);
        var name = await Views.Templates.TemplateNamePrompt.AskAsync(owner,
            Loc.T("Save as Template"),
            Loc.T("Save the current IPTC fields as a reusable template."));
        // A null name means the prompt was cancelled, so nothing is saved.
        if (name == null) return;
        TemplateStorage.Save(MetadataTemplate.FromAsset(asset, name));
        _state.ScanMessage = Loc.T("Template '{0}' saved", name);
    }

    /// <summary>
    /// On macOS, `open -R` reveals the file in Finder, and on Windows, explorer /select highlights
    /// it; on other systems nothing happens. Launch failures are swallowed so that a menu click
    /// never throws.
    /// </summary>
    internal static void RevealInFileManager(MediaAsset asset)
    {
        try
        {
            if (OperatingSystem.IsMacOS())
                System.Diagnostics.Process.Start("/usr/bin/open", ["-R", asset.FilePath]);
            else if (OperatingSystem.IsWindows())
                System.Diagnostics.Process.Start(
                    new System.Diagnostics.ProcessStartInfo("explorer.exe", $"/select,\"{asset.FilePath}\""));
        }
        catch (Exception) { }
    }
}
