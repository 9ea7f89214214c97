using Avalonia.Controls;
using JalraVex.AppCore;
using JalraVex.Models;

namespace JalraVex.Views;

/// <summary>
/// Hosts the content area in Grid/List/Edit/Full mode, the pilot catalog grid, plus the empty state.
/// </summary>
public partial class ContentPanelView : UserControl
{
    private readonly AppState _state = AppState.Shared;
    private readonly UnifiedGridView _gridView = new();
    private readonly UnifiedListView _listView = new();
    private readonly UnifiedEditView _editView = new();
    private readonly PilotGridView _pilotGrid = new();

    public ContentPanelView()
    {
        InitializeComponent();
        _editView.IsVisible = _pilotGrid.IsVisible = _listView.IsVisible = _gridView.IsVisible = false;
        ModeHost.Children.Add(_gridView);
        ModeHost.Children.Add(_listView);
        ModeHost.Children.Add(_editView);
        ModeHost.Children.Add(_pilotGrid);

        _state.Assets.CollectionChanged += (_, _) => SyncMode();
        _state.PropertyChanged += (_, e) =>
        {
            // Only properties read by SyncMode trigger it; a new condition there must be added
            // here too.
            if (e.PropertyName is nameof(AppState.DisplayMode) or nameof(AppState.PilotBrowsing)
                or nameof(AppState.PilotActiveCatalogName) or nameof(AppState.PilotActiveStoryName)
                or nameof(AppState.PilotIsLoading)) SyncMode();
        };
        // The handlers fire only on later changes, so the initial state is applied here.
        SyncMode();
    }

    /// <summary>Shows the pilot grid while a catalog is browsed with no story open; otherwise
    /// the view for the current display mode, or the empty state when there are no assets.</summary>
    private void SyncMode()
    {
        // Checked before the asset count because the pilot grid shows whether or not Assets holds
        // anything.
        if (_state.PilotBrowsing && _state.PilotActiveCatalogName is not null
            && _state.PilotActiveStoryName is null)
        {
            EmptyState.IsVisible = false;
            ModeHost.IsVisible = true;
            Show(_pilotGrid);
            return;
        }
        var hasItems = _state.Assets.Count > 0;
        // Pilot stays silent while a story loads: its always-live Other root re-enumerates
        // and repopulates Assets, and the empty-collection flash of "No Photos" read as a —
        // false, but alarming — "library reset to zero" right before the grid returned.
        EmptyState.IsVisible = !hasItems && !(_state.PilotBrowsing && _state.PilotIsLoading);
        ModeHost.IsVisible = hasItems;
        if (!hasItems) { Show(null); return; }
        switch (_state.DisplayMode)
        {
            case DisplayMode.Grid: Show(_gridView); break;
            case DisplayMode.List: Show(_listView); break;
            // Edit and Full share one view; EditorVisible is set before it is shown so it appears
            // in the right state.
            case DisplayMode.Edit:
                _editView.EditorVisible = true;
                Show(_editView);
                break;
            case DisplayMode.Full:
                _editView.EditorVisible = false;
                Show(_editView);
                break;
        }
    }

    /// <summary>
    /// Makes exactly one child visible, or none when active is null.
    /// </summary>
    private void Show(Control? active)
    {
        _gridView.IsVisible = ReferenceEquals(active, _gridView);
        _listView.IsVisible = ReferenceEquals(active, _listView);
        _editView.IsVisible = ReferenceEquals(active, _editView);
        _pilotGrid.IsVisible = ReferenceEquals(active, _pilotGrid);
    }
}
