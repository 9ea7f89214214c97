using Avalonia.Controls;
using Avalonia.Media;
using JalraVex.AppCore;
using JalraVex.Models;

namespace JalraVex.Views;

/// <summary>
/// Live view of the send log (<see cref="AppState.SendLog"/>), with status
/// icons and colours via <see cref="Converters"/>.
/// </summary>
public partial class SendLogWindow : Window
{
    private readonly AppState _state = AppState.Shared;

    public SendLogWindow()
    {
        InitializeComponent();
        LogItems.ItemsSource = _state.SendLog;
        System.Collections.Specialized.NotifyCollectionChangedEventHandler onChange = (_, _) => Sync();
        _state.SendLog.CollectionChanged += onChange;
        // The shared log outlives the window, so the handler leaves with it.
        Closed += (_, _) => _state.SendLog.CollectionChanged -= onChange;
        ClearButton.Click += (_, _) => _state.SendLog.Clear();
        // Events fire only on later changes, so this covers entries logged before the window
        // opened.
        Sync();
    }

    private void Sync()
    {
        bool any = _state.SendLog.Count > 0;
        // The placeholder and scroller share one Panel, and exactly one is shown.
        EmptyState.IsVisible = !any;
        LogScroller.IsVisible = any;
    }
}
