/*
 * Binds the list to the shared state's view assets and turns pointer presses into selection,
 * display-mode and pick-status changes on that state. A single row press selects, extends a range
 * with Shift or toggles, while a double press selects only that asset and opens it. Pick and
 * reject presses flip the asset's status and refilter the list when a status filter is on.
 */
using Avalonia.Controls;
using Avalonia.Input;
using JalraVex.AppCore;
using JalraVex.Models;

namespace JalraVex.Views;

public partial class UnifiedListView : UserControl
{
    private readonly AppState _state = AppState.Shared;

    public UnifiedListView()
    {
        InitializeComponent();
        ListItems.ItemsSource = _state.ViewAssets;
    }

    private void OnRowPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not Border { DataContext: MediaAsset asset }) return;
        // The rows can't take focus, so the view takes it: keys typed next reach the hotkeys, not the search box.
        Focus();

        // Checked before the modifier branches, so Shift or Alt on a double press changes the
        // display mode instead of the selection.
        if (e.ClickCount >= 2)
        {
            _state.Select(asset, toggle: false);
            if (e.KeyModifiers.HasFlag(KeyModifiers.Alt))
                _state.DisplayMode = DisplayMode.Edit;
            else if (e.KeyModifiers.HasFlag(KeyModifiers.Shift))
            {
                // Shift+Double-Click: Full + colour palette
                _state.DisplayMode     = DisplayMode.Full;
                _state.ShowColorPalette = true;
            }
            else
                _state.DisplayMode = DisplayMode.Full;
        }
        else if (e.KeyModifiers.HasFlag(KeyModifiers.Shift))
        {
            _state.SelectRangeTo(asset);
        }
        else
        {
            // Select mode makes plain clicks toggle too, so several rows can be chosen without a
            // modifier key.
            bool toggle = e.KeyModifiers.HasFlag(KeyModifiers.Control)
                       || e.KeyModifiers.HasFlag(KeyModifiers.Meta)
                       || _state.IsSelectMode;

            _state.Select(asset, toggle);
        }
    }

    private void OnPickToggle(object? sender, PointerPressedEventArgs e)
    {
        // Marked handled first, even for an unexpected sender, so handlers further up the route
        // don't also act on the press.
        e.Handled = true;
        if (sender is not Control { DataContext: MediaAsset item }) return;
        TogglePick(item, PickStatus.Pick);
    }

    private void OnRejectToggle(object? sender, PointerPressedEventArgs e)
    {
        e.Handled = true;
        if (sender is not Control { DataContext: MediaAsset item }) return;
        TogglePick(item, PickStatus.Reject);
    }

    private void TogglePick(MediaAsset item, PickStatus status)
    {
        // Pressing the same mark again clears it: Pick on a Pick asset gives None, while Pick on a
        // Reject asset gives Pick.
        item.PickStatus = item.PickStatus == status ? PickStatus.None : status;

        // With a picks or rejects filter active, a changed status can move the asset in or out of
        // the shown list.
        if (_state.ShowPicksOnly || _state.ShowRejectsOnly)
            _state.RebuildViewAssets();
    }
}
