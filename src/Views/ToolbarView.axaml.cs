/*
 * Code-behind for the toolbar that also serves as the window's title bar. The constructor wires
 * the mode radio buttons, the thumbnail slider, the search box and the command buttons to the
 * shared AppState. It also subscribes to AppState.PropertyChanged, so the mode buttons, the pilot
 * dot and the selection-dependent buttons follow state changes made anywhere. Window commands find
 * their host through TopLevel.GetTopLevel when clicked, and do nothing unless that host is a
 * MainWindow or Window. Left presses on empty toolbar space drag or maximize the window, and
 * IsInteractiveSource decides which presses count as empty space.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Avalonia.VisualTree;
using JalraVex.AppCore;
using JalraVex.Localization;
using JalraVex.Models;
using JalraVex.Services;
using JalraVex.Views.AirFaces;
using JalraVex.Views.Capture;
using JalraVex.Views.Pilot;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace JalraVex.Views;

public partial class ToolbarView : UserControl
{
    /// <summary>
    /// All state reads, writes and subscriptions in this control go through the single
    /// AppState.Shared instance.
    /// </summary>
    readonly AppState _state = AppState.Shared;
    readonly Dictionary<Control, double> _naturalWidth = new();
    Control[] _toolbarOrder = Array.Empty<Control>();
    Control[] _overflowOrder = Array.Empty<Control>();
    Control[] _fixedClusters = Array.Empty<Control>();
    bool _applyingOverflow;
    bool _overflowScheduled;

    public ToolbarView()
    {
        InitializeComponent();

        // Platform-native title bar: reserve room for the inset traffic lights
        // on macOS, leave room for the caption buttons elsewhere.
        ToolbarRoot.Margin = OperatingSystem.IsMacOS() ? new Thickness(78, 0, 12, 0) : new Thickness(12, 0, 150, 0);

        // Mode segmented control — each RadioButton is wired independently
        // (radio semantics give free mutual exclusion).
        SegGrid.IsCheckedChanged += (_, _) => SetMode(SegGrid, DisplayMode.Grid);
        // IsCheckedChanged fires on both the check and the uncheck transition, so SetMode gets the
        // button itself along with its mode.
        SegList.IsCheckedChanged += (_, _) => SetMode(SegList, DisplayMode.List);
        SegEdit.IsCheckedChanged += (_, _) => SetMode(SegEdit, DisplayMode.Edit);
        SegFull.IsCheckedChanged += (_, _) => SetMode(SegFull, DisplayMode.Full);

        // PropertyChanged fires for every Avalonia property on the slider, so only Value changes
        // are forwarded; dragging to 180 sets ThumbnailSize to 180.
        ThumbSlider.PropertyChanged += (_, e) =>
        {
            if (e.Property == RangeBase.ValueProperty)
                _state.ThumbnailSize = ThumbSlider.Value;
        };

        // Mode changes from any source, not only these buttons, resync the toolbar through
        // SyncFromState.
        _state.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(AppState.DisplayMode))
                SyncFromState();
            if (e.PropertyName == nameof(AppState.PilotConnected))
                PilotDot.IsVisible = _state.PilotConnected;
        };

        // Only a MainWindow host offers the folder picker; under any other top level the click
        // does nothing.
        OpenFolderButton.Click += async (_, _) =>
        {
            if (TopLevel.GetTopLevel(this) is MainWindow w)
                await w.PickAndOpenFolderAsync();
        };
        TrayButton.Click += (_, _) => _state.AddSelectionToTray();
        AddToLibraryButton.Click += async (_, _) => await LibraryService.AddSelectionAsync();

        // A new two-entry flyout is built on every click, and each entry opens its capture window
        // owned by the current window.
        CameraButton.Click += (_, _) =>
        {
            if (TopLevel.GetTopLevel(this) is not Avalonia.Controls.Window owner)
                return;
            var menu = new MenuFlyout();
            var item = new MenuItem { Header = Loc.T("Webcam…") };
            item.Click += (_, _) => CaptureWindow.Open(owner);
            var canon = new MenuItem { Header = Loc.T("Canon (Wi-Fi)…") };
            canon.Click += (_, _) => CanonCaptureWindow.Open(owner);
            menu.Items.Add(item);
            menu.Items.Add(canon);
            menu.ShowAt(CameraButton);
        };
        SidebarToggle.Click += (_, _) =>
        {
            if (TopLevel.GetTopLevel(this) is MainWindow w)
                w.ToggleSidebar();
        };
        DetailToggle.Click += (_, _) =>
            (TopLevel.GetTopLevel(this) as MainWindow)?.ToggleDetailPanel();

        // Die Toolbar dient als Titelleiste: Linksklick auf freie Fläche zieht
        // das Fenster, Doppelklick maximiert bzw. stellt wieder her. Buttons,
        // Slider, Eingabefelder und ComboBoxen behalten ihre Klicks.
        ToolbarRoot.PointerPressed += (s, e) =>
        {
            // Only left-button presses move or maximize the window; other buttons fall through
            // untouched.
            if (!e.GetCurrentPoint(ToolbarRoot).Properties.IsLeftButtonPressed)
                return;
            // e.Source is the innermost element that was hit, so IsInteractiveSource walks up from
            // it to catch presses on a button's inner text or icon.
            if (e.Source is Control c && IsInteractiveSource(c))
                return;
            if (TopLevel.GetTopLevel(this) is Avalonia.Controls.Window w)
            {
                // ClickCount 2 toggles between Maximized and Normal; any other count, including a
                // triple click, starts BeginMoveDrag.
                if (e.ClickCount == 2)
                    w.WindowState = w.WindowState == Avalonia.Controls.WindowState.Maximized
                        ? Avalonia.Controls.WindowState.Normal : Avalonia.Controls.WindowState.Maximized;
                else
                    w.BeginMoveDrag(e);
            }
        };
        PilotButton.Click += (_, _) =>
        {
            if (TopLevel.GetTopLevel(this) is Avalonia.Controls.Window w)
                new SendToPilotWindow().Show(w);
        };
        InspectButton.Click += (_, _) =>
        {
            // Uses the first selected asset in Assets order; after each selection change the
            // button is enabled only for exactly one selection.
            var asset = _state.Assets.FirstOrDefault(a => a.IsSelected);
            if (asset is null)
                return;
            if (TopLevel.GetTopLevel(this) is not Avalonia.Controls.Window w)
                return;
            new RawMetadataWindow(asset).Show(w);
        };
        _state.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(AppState.SelectionVersion))
            {
                // With 3 assets selected, Add to Library is enabled but Inspect is disabled; with
                // 0 selected, both are disabled.
                InspectButton.IsEnabled = _state.SelectedAssetCount == 1;
                AddToLibraryButton.IsEnabled = _state.SelectedAssetCount > 0;
                SyncEditTools();
                SyncReviewCounts();
            }
        };

        WireEditTools();
        WireSortAndFilters();

        SearchBox.TextChanged += (_, _) =>
        {
            // Null text is mapped to an empty string, so AppState.SearchText never receives null.
            _state.SearchText = SearchBox.Text ?? "";
            SearchClearBtn.IsVisible = !string.IsNullOrEmpty(SearchBox.Text);
        };
        SearchClearBtn.Click += (_, _) =>
        {
            // Setting the text fires TextChanged above, which pushes the empty search to state and
            // hides this button.
            SearchBox.Text = "";
            SearchBox.Focus();
        };
        // Escape leert eine nicht-leere Suche und verbraucht die Taste.
        SearchBox.KeyDown += (_, e) =>
        {
            // When the search is already empty, Escape is left unhandled so it can still reach
            // other handlers.
            if (e.Key != Key.Escape || string.IsNullOrEmpty(SearchBox.Text))
                return;
            SearchBox.Text = "";
            e.Handled = true;
        };

        InitOverflow();
    }

    // ---- Sort / Kind / Rating chips + select mode + picks + review ----

    void WireSortAndFilters()
    {
        SortBtn.Click += (_, _) => OpenSortMenu();
        KindBtn.Click += (_, _) => OpenKindMenu();
        RatingBtn.Click += (_, _) => OpenRatingMenu();
        ColorFilterBtn.Click += (_, _) => OpenColorMenu();
        SelectModeBtn.Click += (_, _) =>
        {
            // Leaving select mode also clears the selection; entering it keeps whatever was
            // selected.
            _state.IsSelectMode = !_state.IsSelectMode;
            if (!_state.IsSelectMode)
                _state.ClearSelection();
            SyncFilterIcons();
        };
        ReviewBtn.Click += (_, _) => StartReview();
        ExportBtn.Click += (_, _) => OpenExportMenu();
        PickSetBtn.Click += (_, _) => _state.SetPickOnSelection(PickStatus.Pick);
        RejectSetBtn.Click += (_, _) => _state.SetPickOnSelection(PickStatus.Reject);
        // Picks-only and rejects-only are separate flags toggled independently, so both can be on
        // at once.
        PicksBtn.Click += (_, _) => { _state.ShowPicksOnly = !_state.ShowPicksOnly; SyncFilterIcons(); };
        RejectsBtn.Click += (_, _) => { _state.ShowRejectsOnly = !_state.ShowRejectsOnly; SyncFilterIcons(); };
        FaceLabBtn.Click += (_, _) => OpenFaceLab();
        // Initial sync so the icons match the current state before any click.
        SyncFilterIcons();
    }

    /// <summary>
    /// Writes the metadata of every selected local asset back to its file
    /// and reports the result in the status line.
    /// </summary>
    public async Task SaveMetadataAsync()
    {
        // Remote assets are skipped; with 4 selected and 1 remote, 3 files are written.
        var targets = _state.Assets.Where(a => a.IsSelected && !a.IsRemote).ToList();
        if (targets.Count == 0)
            return;
        int ok = 0;
        // Writes run one at a time, and a false result counts as a failure without stopping the
        // loop.
        foreach (var a in targets)
            if (await MetadataWriter.WriteAsync(a))
                ok++;
        // All succeeded gives the count message with the suffix "" for 1 and "s" otherwise; a
        // partial result, such as 2 of 3, gives the ok/total message instead.
        _state.StatusMessage = ok == targets.Count
            ? Loc.T("Saved metadata to {0} file{1}", ok, ok == 1 ? "" : "s")
            : Loc.T("Saved {0}/{1} — see log", ok, targets.Count);
    }

    /// <summary>Opens the people (face) pane for the first selected item.</summary>
    public void OpenFaceLab()
    {
        // With nothing selected, asset is null and is passed to FaceLab.OpenFor unchanged.
        var asset = _state.Assets.FirstOrDefault(a => a.IsSelected);
        if (TopLevel.GetTopLevel(this) is Avalonia.Controls.Window w)
            FaceLab.OpenFor(asset, w);
    }

    /// <summary>
    /// Klicks in Control-Quellen (Buttons, Slider, Eingabefelder, ComboBoxen)
    /// nie als Fenster-Ziehen werten.
    /// </summary>
    static bool IsInteractiveSource(Control c)
    {
        // Walks from the source up to the visual root; RadioButton and ToggleButton derive from
        // Button, so they match as well.
        for (Visual? v = c; v != null; v = v.GetVisualParent())
        {
            if (v is Button or Slider or TextBox or ComboBox)
                return true;
        }
        // Reaching the root without a match means the press landed on empty toolbar space.
        return false;
    }

    /// <summary>Checkable menu row — the icon column shows a check mark when active.</summary>
    static MenuItem Checked(string header, bool isChecked, Action onClick)
    {
        var item = new MenuItem { Header = header };
        if (isChecked)
        {
            // Unchecked rows get no icon, so only active rows show the check-mark geometry taken
            // from the application resources.
            Application.Current!.TryGetResource("sf.checkmark", null, out var geo);
            item.Icon = new PathIcon { Data = (Avalonia.Media.StreamGeometry)geo!, Width = 10, Height = 10 };
        }
        // Each call builds a new item, so the handler runs the onClick passed to that call.
        item.Click += (_, _) => onClick();
        return item;
    }
}
