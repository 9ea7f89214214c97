/*
 * Toolbar code-behind that turns button clicks, slider moves, search typing and pointer presses
 * into changes on the shared `_state` object, or into calls on the hosting window. It also listens
 * to `_state` property-change notifications to keep mode buttons, enable flags and a connection
 * dot in step. A metadata export resolves which assets to write and asks for a target path. It
 * loads any metadata still missing, then writes the report off the UI thread and reports the
 * outcome in `StatusMessage`. Small static helpers look up theme resources and format counts for
 * the toolbar icons and badges.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using JalraVex.AppCore;
using JalraVex.Localization;
using JalraVex.Models;

namespace JalraVex.Views;

public partial class ToolbarView : UserControl
{
    internal async System.Threading.Tasks.Task ExportMetadataAsync(string format)
    {
        // Without a hosting `Window` there is no storage provider to show a save dialog, so the
        // export does nothing.
        if (TopLevel.GetTopLevel(this) is not Window window) return;

        var assets = _state.Assets.Where(a => a.IsSelected && !a.IsRemote).ToList();
        // An empty selection falls back to the view, so a single click exports what is on screen;
        // a selection of remote items only exports nothing.
        if (!_state.Assets.Any(a => a.IsSelected))
            assets = _state.ViewAssets.Where(a => !a.IsRemote).ToList();
        // Empty happens when the view has no local items, or when every selected item is remote.
        if (assets.Count == 0)
        {
            _state.StatusMessage = Loc.T("Nothing to export");
            return;
        }

        // The current folder's last segment names the file, so `/photos/trip` with format `csv`
        // suggests `trip-metadata.csv`; with no folder open the suggestion becomes
        // `metadata-metadata.csv`.
        var folderName = Path.GetFileName(_state.CurrentFolderPath ?? "metadata");
        var picker = window.StorageProvider;
        var file = await picker.SaveFilePickerAsync(new Avalonia.Platform.Storage.FilePickerSaveOptions
        {
            Title = Loc.T("Export Metadata"),
            SuggestedFileName = folderName + "-metadata." + format,
            DefaultExtension = format,
        });
        // A cancelled dialog, or a picked file with no local path, yields null and ends the export
        // without a status message.
        var path = file?.TryGetLocalPath();
        if (path == null) return;

        try
        {
            // With no saved panel config, a default config is used, so the report still has a
            // column layout.
            var cfg = Services.SettingsService.Load().IptcPanelConfig ?? new IptcPanelConfig();
            // Rows hold the files' values: metadata never loaded is read before the export.
            foreach (var a in assets.Where(a => !a.MetadataLoaded)) await Services.MetadataService.ReadMetadataAsync(a);
            // Custom fields are read only when the config defines any. `TryAdd` leaves any value
            // already in the asset's dictionary untouched.
            foreach (var a in assets.Where(a => cfg.CustomFields.Count > 0 && !a.CustomValuesLoaded))
                foreach (var (id, v) in (await Services.CustomFieldService.ReadAsync(a, cfg)).ByFieldId) a.CustomValues.TryAdd(id, v);
            // Writing the file runs on the thread pool so a large report does not freeze the UI.
            // Any format other than `csv` produces JSON.
            await System.Threading.Tasks.Task.Run(() =>
            {
                if (format == "csv") Services.MetadataReportService.WriteCsv(path, assets, cfg);
                else Services.MetadataReportService.WriteJson(path, assets, cfg);
            });
            _state.StatusMessage = Loc.T("Exported {0} rows to {1}", assets.Count, Path.GetFileName(path));
        }
        catch (Exception ex)
        {
            // Any failure, from reading metadata or from writing, ends up as a status message
            // rather than propagating out of the handler.
            _state.StatusMessage = Loc.T("Export failed: {0}", ex.Message);
        }
    }

    /// <summary>
    /// Each segment button passes itself and its mode to `SetMode`.
    /// </summary>
    private void OnGridClick(object? s, RoutedEventArgs e) => SetMode(SegGrid!, DisplayMode.Grid);
    private void OnListClick(object? s, RoutedEventArgs e) => SetMode(SegList!, DisplayMode.List);
    private void OnEditClick(object? s, RoutedEventArgs e) => SetMode(SegEdit!, DisplayMode.Edit);
    private void OnFullClick(object? s, RoutedEventArgs e) => SetMode(SegFull!, DisplayMode.Full);

    private void OnThumbSlider(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        // The handler sees every property change on the slider; only `Value` changes are copied
        // into the thumbnail size.
        if (e.Property == RangeBase.ValueProperty)
            _state.ThumbnailSize = ThumbSlider!.Value;
    }

    private void OnStateChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A mode change made elsewhere, such as by a shortcut, is mirrored back onto the segment
        // buttons.
        if (e.PropertyName == nameof(AppState.DisplayMode)) SyncFromState();
        if (e.PropertyName == nameof(AppState.PilotConnected))
            PilotDot!.IsVisible = _state.PilotConnected;
    }

    private async void OnOpenFolderClick(object? sender, RoutedEventArgs e)
    {
        if (TopLevel.GetTopLevel(this) is MainWindow win)
            await win.PickAndOpenFolderAsync();
    }

    private void OnAddToTrayClick(object? sender, RoutedEventArgs e)
    {
        _state.AddSelectionToTray();
    }

    private void OnCameraButtonClick(object? sender, RoutedEventArgs e)
    {
        // A new flyout is built on every click, so its menu labels come from `Loc.T` at the moment
        // of opening.
        if (TopLevel.GetTopLevel(this) is not Avalonia.Controls.Window owner) return;
        var flyout = new MenuFlyout();
        var live = new MenuItem { Header = Loc.T("Webcam…") };
        live.Click += (_, _) => Capture.CaptureWindow.Open(owner);
        var canon = new MenuItem { Header = Loc.T("Canon (Wi-Fi)…") };
        canon.Click += (_, _) => Capture.CanonCaptureWindow.Open(owner);
        flyout.Items.Add(live);
        flyout.Items.Add(canon);
        flyout.ShowAt(CameraButton!);
    }

    private void OnToggleSidebar(object? sender, RoutedEventArgs e)
    {
        if (TopLevel.GetTopLevel(this) is MainWindow w) w.ToggleSidebar();
    }

    private void OnToggleDetailPanel(object? sender, RoutedEventArgs e)
    {
        if (TopLevel.GetTopLevel(this) is MainWindow w) w.ToggleDetailPanel();
    }

    private void OnDragArea(object? s, PointerPressedEventArgs e)
    {
        // Only initiate window drag when the click actually landed on this bar's own
        // background — never when the pointer originated inside a child control (e.g. the
        // search box). Borders and panels are transparent element-hit targets in Avalonia,
        // so a bare `e.Source is Control` check fires for clicks inside ANY descendant;
        // BeginMoveDrag then steals the left-click/drag and focus never reaches the input.
        if (!e.GetCurrentPoint(ToolbarRoot!).Properties.IsLeftButtonPressed) return;
        // A press that starts inside an interactive child returns here, leaving the event to that
        // control.
        if (e.Source is Control ctl && IsInteractiveSource(ctl)) return;

        if (TopLevel.GetTopLevel(this) is Window win)
        {
            // A double-click on the bar's background toggles between maximized and normal, as on a
            // native title bar.
            if (e.ClickCount == 2) win.WindowState = win.WindowState == WindowState.Maximized
                ? WindowState.Normal : WindowState.Maximized;
            else win.BeginMoveDrag(e);
        }
    }

    private void OnSendToPilot(object? sender, RoutedEventArgs e)
    {
        if (TopLevel.GetTopLevel(this) is Window owner)
            new Pilot.SendToPilotWindow().Show(owner);
    }

    private void OnOpenInspector(object? sender, RoutedEventArgs e)
    {
        // With several items selected, the first selected one in `Assets` order is used, although
        // the inspect button's enable rule below allows only one.
        var asset = _state.Assets.FirstOrDefault(a => a.IsSelected);
        if (asset == null || TopLevel.GetTopLevel(this) is not Window owner) return;
        new RawMetadataWindow(asset).Show(owner);
    }

    private void OnSelectionChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(AppState.SelectionVersion)) return;
        // Inspecting needs exactly one selected asset, while adding to the library needs at least
        // one.
        InspectButton!.IsEnabled = _state.SelectedAssetCount == 1;
        AddToLibraryButton!.IsEnabled = _state.SelectedAssetCount > 0;
        SyncEditTools();
        SyncReviewCounts();
    }

    // ---- Search ----
    private void OnSearchChanged(object? s, TextChangedEventArgs e)
    {
        // A null text is stored as an empty string, so the search filter never receives null.
        _state.SearchText = SearchBox!.Text ?? "";
        SearchClearBtn!.IsVisible = !string.IsNullOrEmpty(SearchBox!.Text);
    }

    private void OnSearchClear(object? s, RoutedEventArgs e)
    {
        SearchBox!.Text = "";
        // Focus returns to the box so the user can type a new query at once.
        SearchBox.Focus();
    }

    private void OnSearchKeyDown(object? s, KeyEventArgs e)
    {
        // Escape on an already empty box is left unhandled, so it can still reach other key
        // handlers.
        if (e.Key != Key.Escape || string.IsNullOrEmpty(SearchBox!.Text)) return;
        // Escape clears the box back to its placeholder so the toolbar returns to a neutral state.
        SearchBox.Text = "";
        e.Handled = true;
    }

    // ---- PathIcon geometry / tint helpers ----
    private static StreamGeometry? Geo(string key)
    {
        object? res = null;
        // A missing resource leaves `res` null, so the method returns null.
        Application.Current?.TryGetResource(key, null, out res);
        return (StreamGeometry?)res;
    }

    private static IBrush Accent()
    {
        // If the accent resource is missing or is not a brush, `DodgerBlue` is used instead.
        return (Application.Current?.TryGetResource("FtxAccentBrush", null, out var r) == true
            && r is IBrush ib) ? ib : Brushes.DodgerBlue;
    }

    /// <summary>Sets/clears an explicit Foreground on a PathIcon (null = reset to inherited).</summary>
    internal static void SetTint(PathIcon icon, IBrush? active)
    {
        if (active is not null) icon.Foreground = active;
        else icon.ClearValue(TemplatedControl.ForegroundProperty);
    }

    /// <summary>Compact human-readable count: 950 → "950", 12500 → "12.5k".</summary>
    internal static string Compact(int n) => n < 10000 ? n.ToString() : $"{n / 1000.0:0.#}k";

    /// <summary>
    /// Both export menu items share `ExportMetadataAsync` and differ only in the format string.
    /// </summary>
    private async void OnExportCsvClick(object? sender, RoutedEventArgs e)
    {
        await ExportMetadataAsync("csv");
    }

    private async void OnExportJsonClick(object? sender, RoutedEventArgs e)
    {
        await ExportMetadataAsync("json");
    }
}
