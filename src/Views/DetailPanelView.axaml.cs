/*
 * Side panel that binds the shared AppState's tray and export destinations to two lists, keeping
 * each list's empty placeholder, scroller and header in step through CollectionChanged handlers.
 * Two buttons flip AppState's auto-send and auto-clear flags and recolor themselves, and switching
 * auto-send on starts a tray send through SendService. Destinations are created or edited in a
 * modal DestinationEditorWindow, and toggled, moved or removed from row buttons or a right-click
 * menu. Every change goes back through AppState, and row handlers take their item from the
 * sender's DataContext.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;
using JalraVex.AppCore;
using JalraVex.Localization;
using JalraVex.Models;
using JalraVex.Services;

namespace JalraVex.Views;

public partial class DetailPanelView : UserControl
{
    /// <summary>
    /// The shared instance, so the tray and destinations shown here are the ones AppState.Shared
    /// holds.
    /// </summary>
    private readonly AppState _state = AppState.Shared;

    public DetailPanelView()
    {
        InitializeComponent();

        TrayItems.ItemsSource = _state.Tray;
        // Every add, remove or clear reruns SyncTray. The direct call after it sets the starting
        // state, because the tray may already hold items.
        _state.Tray.CollectionChanged += (_, _) => SyncTray();
        SyncTray();

        DestItems.ItemsSource = _state.Destinations;
        _state.Destinations.CollectionChanged += (_, _) => SyncDestinations();
        SyncDestinations();
        AddDestinationButton.Click += async (_, _) => await OpenDestinationEditorAsync(null);

        SendTrayButton.Click += (_, _) =>
        {
            // The flag flips before SyncAutoSend so the color shows the new value. Only the switch
            // from off to on starts a send, and that task is not awaited.
            _state.AutoSendEnabled = !_state.AutoSendEnabled;
            SyncAutoSend();
            if (_state.AutoSendEnabled) SendService.SendTrayAsync(auto: true);
        };
        SyncAutoSend();

        ClearTrayButton.Click += (_, _) => { _state.AutoClearTray = !_state.AutoClearTray; SyncAutoClear(); };
        // Tunnel routing sees the press on its way down. A right press empties the tray and is
        // marked handled, while a left press goes on to Click and toggles the flag.
        ClearTrayButton.AddHandler(InputElement.PointerPressedEvent, (_, e) =>
        {
            if (e.GetCurrentPoint(null).Properties.IsRightButtonPressed)
            {
                _state.Tray.Clear();
                e.Handled = true;
            }
        }, RoutingStrategies.Tunnel);
        SyncAutoClear();

        SendLogButton.Click += (_, _) =>
        {
            // Opens non-modally, owned by the hosting window. Nothing opens when the view is not
            // inside a Window.
            if (TopLevel.GetTopLevel(this) is Window w)
                new SendLogWindow().Show(w);
        };
    }

    private void SyncDestinations()
    {
        DestEmpty.IsVisible = _state.Destinations.Count == 0;
        DestScroller.IsVisible = _state.Destinations.Count > 0;
    }

    /// <summary>
    /// A null existing means create, so the result is added. Otherwise the result is saved over the
    /// edited one. A cancelled dialog returns null and changes nothing.
    /// </summary>
    private async Task OpenDestinationEditorAsync(ExportDestination? existing)
    {
        if (TopLevel.GetTopLevel(this) is not Window win) return;
        var dlg = new DestinationEditorWindow(existing);
        var result = await dlg.ShowDialog<ExportDestination?>(win);
        if (result is null) return;
        if (existing is null) _state.AddDestination(result);
        else _state.SaveDestination(result);
    }

    private void OnDestToggleClick(object? sender, RoutedEventArgs e)
    {
        if (sender is Button { DataContext: ExportDestination d })
        {
            d.IsEnabled = !d.IsEnabled;
            _state.SaveDestination(d);
            // Enabling a destination can flush a tray that is waiting.
            FlushTrayIfAutoSend(d);
        }
        e.Handled = true;
    }

    private void FlushTrayIfAutoSend(ExportDestination d)
    {
        // Example: auto-send on, three items in the tray, destination just switched on sends now.
        // If the destination was just switched off, nothing is sent.
        if (d.IsEnabled && _state.AutoSendEnabled && _state.Tray.Count > 0)
            SendService.SendTrayAsync(auto: true);
    }

    private void OnDestEditClick(object? sender, RoutedEventArgs e)
    {
        if (sender is Button { DataContext: ExportDestination d }) _ = OpenDestinationEditorAsync(d);
        e.Handled = true;
    }

    private void OnDestDeleteClick(object? sender, RoutedEventArgs e)
    {
        if (sender is Button { DataContext: ExportDestination d }) _state.RemoveDestination(d);
        e.Handled = true;
    }

    private void OnDestRowPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not Border { DataContext: ExportDestination d }) return;

        // Any double press opens the editor, before the right-button check is reached.
        if (e.ClickCount >= 2)
        {
            _ = OpenDestinationEditorAsync(d);
            return;
        }

        if (!e.GetCurrentPoint(null).Properties.IsRightButtonPressed) return;

        // A fresh menu is built on each right press, so its labels match the destination's current
        // state.
        var menu = new ContextMenu();

        var toggle = new MenuItem { Header = d.IsEnabled ? Loc.T("Stop") : Loc.T("Activate") };
        toggle.Click += (_, _) =>
        {
            d.IsEnabled = !d.IsEnabled;
            _state.SaveDestination(d);
            FlushTrayIfAutoSend(d);
        };
        menu.Items.Add(toggle);

        var edit = new MenuItem { Header = Loc.T("Edit…") };
        edit.Click += (_, _) => _ = OpenDestinationEditorAsync(d);
        menu.Items.Add(edit);

        // Disabled at SortOrder 0, where the row cannot move higher.
        var up = new MenuItem { Header = Loc.T("Move Up"), IsEnabled = d.SortOrder > 0 };
        up.Click += (_, _) => _state.MoveDestinationUp(d);
        menu.Items.Add(up);

        menu.Items.Add(new Separator());

        var remove = new MenuItem { Header = Loc.T("Remove") };
        remove.Click += (_, _) => _state.RemoveDestination(d);
        menu.Items.Add(remove);

        menu.Open(sender as Control);
        e.Handled = true;
    }

    private void SyncAutoSend()
    {
        // Green when auto-send is on, red when it is off.
        SendTrayButton.Background = new Avalonia.Media.SolidColorBrush(
            _state.AutoSendEnabled
                ? Avalonia.Media.Color.FromRgb(52, 199, 89)
                : Avalonia.Media.Color.FromRgb(224, 62, 62));
        ToolTip.SetTip(SendTrayButton, _state.AutoSendEnabled
            ? Loc.T("Auto-Send ON — photos added to the tray send immediately")
            : Loc.T("Auto-Send OFF — send manually with the toolbar paperplane"));
    }

    private void SyncAutoClear()
    {
        ClearTrayButton.Background = _state.AutoClearTray
            ? new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.FromRgb(52, 199, 89))
            : new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.FromArgb(0x66, 128, 128, 128));
        ToolTip.SetTip(ClearTrayButton, _state.AutoClearTray
            ? Loc.T("Auto-clear sent items: ON (right-click to clear now)")
            : Loc.T("Auto-clear sent items: OFF (right-click to clear now)"));
    }

    private void SyncTray()
    {
        bool has = _state.Tray.Count > 0;
        TrayEmpty.IsVisible = !has;
        TrayScroller.IsVisible = has;

        // With 3 items, the count goes to Loc.T as a format argument, giving "SELECTION (3)".
        TrayHeader.Text = has
            ? Loc.T("SELECTION ({0})", _state.Tray.Count)
            : Loc.T("SELECTION");
    }

    private void OnTrayRowPressed(object? sender, PointerPressedEventArgs e)
    {
        // Not marked handled, so the press still travels on after the asset is selected.
        if (sender is Border { DataContext: MediaAsset a })
            _state.Select(a);
    }

    private void OnTrayRemoveClick(object? sender, RoutedEventArgs e)
    {
        if (sender is Button { DataContext: MediaAsset a })
            _state.RemoveFromTray(a);
        // Marked handled even when the DataContext is not a MediaAsset.
        e.Handled = true;
    }
}
