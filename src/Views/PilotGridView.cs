using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using JalraVex.AppCore;
using JalraVex.Services;

namespace JalraVex.Views;

// Story grid for the Pilot tab: fixed-size tiles wrap into lines that scroll
// vertically, so many stories can be browsed on screen. Built in code. Covers
// load ASYNC after the grid renders so the list paints immediately.
public sealed class PilotGridView : UserControl
{
    // Shared cover-image fetch: one HttpClient (connection reuse) + a small
    // concurrency gate, instead of a brand-new unbounded HttpClient per cover.
    private static readonly HttpClient Http = new();
    // At most 8 cover fetches at once.
    private static readonly SemaphoreSlim CoverGate = new(8);

    private readonly AppState _state = AppState.Shared;
    private readonly WrapPanel _grid = new() { Orientation = Orientation.Horizontal,
        HorizontalAlignment = HorizontalAlignment.Left };
    private readonly TextBlock _header = new() { FontSize = 13, FontWeight = FontWeight.SemiBold,
        Margin = new Avalonia.Thickness(14, 10, 14, 2) };
    private readonly ScrollViewer _scroll;
    /// <summary>
    /// Cells whose cover has not started loading; entries are removed once a fetch is started, so
    /// each cover is requested at most once per rebuild.
    /// </summary>
    private readonly List<(Control Cell, string Url, Image Target)> _pendingCovers = new();

    public PilotGridView()
    {
        _scroll = new ScrollViewer { Content = _grid, Padding = new Avalonia.Thickness(10) };
        var dock = new DockPanel();
        DockPanel.SetDock(_header, Dock.Top);
        dock.Children.Add(_header);
        dock.Children.Add(_scroll);
        Content = dock;

        // Load covers for tiles that scroll into view (see PumpVisibleCovers).
        _scroll.ScrollChanged += (_, _) => PumpVisibleCovers();

        // Polling fallback for the scroll trigger. Runs at Background priority so
        // it never contends with layout/render.
        var scrollPoll = new DispatcherTimer(TimeSpan.FromMilliseconds(300), DispatcherPriority.Background,
            (_, _) => PumpVisibleCovers());
        scrollPoll.Start();

        // Any change to the list rebuilds every tile and drops cover fetches that have not started
        // yet.
        _state.PilotCatalogCovers.CollectionChanged += (_, _) => Rebuild();
        _state.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(AppState.PilotActiveCatalogName)
                or nameof(AppState.PilotIsLoading)) Rebuild();
        };
        Rebuild();
    }

    private void Rebuild()
    {
        var count = _state.PilotCatalogCovers.Count;
        _header.Text = _state.PilotIsLoading
            ? Localization.Loc.T("{0} — loading…", _state.PilotActiveCatalogName ?? "")
            : Localization.Loc.T("{0} · {1} stories", _state.PilotActiveCatalogName ?? "", count);

        // Fetches already running still finish and set their old Image, which is no longer in the
        // tree.
        _grid.Children.Clear();
        _pendingCovers.Clear();

        // Fixed-width tile (~the thumbnails-pane width), so the grid WRAPS into
        // many lines that scroll vertically.
        const double width = 196;   // ~the thumbnails-pane width (tile+margins ≈ pane width)
        const double imgH = 140;
        foreach (var st in _state.PilotCatalogCovers)
        {
            var img = new Image { Stretch = Stretch.Uniform, StretchDirection = StretchDirection.DownOnly };
            var imgBox = new Border
            {
                Width = width,
                Height = imgH,
                CornerRadius = new CornerRadius(4),
                ClipToBounds = true,
                Background = new SolidColorBrush(Color.FromArgb(20, 128, 128, 128)),
                Child = img,
            };
            // Tile cell: image + name + count.
            var st2 = st;
            // The cell's 6 margin on each side means each tile takes 212 of layout width.
            var cell = new StackPanel { Width = width + 4, Spacing = 3, Margin = new Avalonia.Thickness(6) };
            cell.Children.Add(imgBox);
            cell.Children.Add(new TextBlock
            {
                Text = st.Name,
                FontSize = 11,
                FontWeight = FontWeight.Medium,
                TextTrimming = TextTrimming.CharacterEllipsis,
                HorizontalAlignment = HorizontalAlignment.Center,
            });
            cell.Children.Add(new TextBlock
            {
                Text = Localization.Loc.T("{0} assets", st.AssetCount) + (st.Date != null ? " · " + st.Date : ""),
                FontSize = 9,
                Foreground = new SolidColorBrush(Color.FromArgb(153, 128, 128, 128)),
                HorizontalAlignment = HorizontalAlignment.Center,
            });
            // Only a left press opens the story; the returned task is discarded, so its failures
            // are not observed here.
            cell.PointerPressed += (_, e) =>
            {
                if (e.GetCurrentPoint(cell).Properties.IsLeftButtonPressed)
                    _ = _state.PilotLoadStoryAsync(st2);
            };
            cell.Cursor = new Cursor(StandardCursorType.Hand);

            _grid.Children.Add(cell);
            // Tiles without a cover URL keep the grey placeholder background.
            if (st.CoverThumbUrl is { } url) _pendingCovers.Add((cell, url, img));
        }

        // Kick the viewport pump once the grid has real bounds.
        Dispatcher.UIThread.Post(PumpVisibleCovers, DispatcherPriority.Background);
    }

    // ---- Lazy cover loading -----------------------------------------------
    // Loading every cover at once floods the API, the decode thread and the
    // fetch gate, so the covers that matter wait behind the rest. Load a cover
    // only when its cell is near the viewport instead.

    // Load covers for tiles inside the (padded) visible viewport. Called on
    // scroll + a 300ms poll + once after each rebuild (initial view). Cheap when
    // everything's loaded; covers below the fold just wait until scrolled in.
    private void PumpVisibleCovers()
    {
        // Empty list makes the scroll events and the 300 ms poll return immediately.
        if (_pendingCovers.Count == 0) return;
        var viewTop = _scroll.Offset.Y;
        var viewBottom = viewTop + _scroll.Viewport.Height;
        // One viewport of lookahead so covers arrive before they're on screen.
        var pad = Math.Max(_scroll.Viewport.Height, 300.0);
        // Walks backwards so RemoveAt does not shift entries not yet visited.
        for (int i = _pendingCovers.Count - 1; i >= 0; i--)
        {
            var (cell, url, target) = _pendingCovers[i];
            var b = cell.Bounds;
            // Cells with no height have not been arranged, so their position cannot be compared
            // with the viewport yet.
            if (b.Height <= 0) continue;          // not laid out yet
            // Lookahead is uneven: half a pad above the view, a full pad below it. With a 600 high
            // viewport at offset 0, cells from -300 to 1200 qualify.
            if (b.Bottom < viewTop - pad / 2 || b.Top > viewBottom + pad) continue; // not near view
            _pendingCovers.RemoveAt(i);
            _ = LoadUrlIntoAsync(url, target);
        }
    }

    private static async Task LoadUrlIntoAsync(string url, Image target)
    {
        // Waiting happens before the download, so at most 8 downloads and decodes run together;
        // the rest queue here.
        await CoverGate.WaitAsync();
        try
        {
            var bytes = await Http.GetByteArrayAsync(url);
            // Decoding runs on the thread pool so large images do not stall the UI thread.
            var bmp = await Task.Run(() => new Bitmap(new MemoryStream(bytes)));
            // Image.Source may only be set on the UI thread.
            await Dispatcher.UIThread.InvokeAsync(() => target.Source = bmp);
        }
        catch (Exception ex)
        {
            // Any download or decode failure is only logged; the tile keeps its placeholder and is
            // not retried.
            Console.WriteLine("[PilotGrid] cover failed: " + ex.GetType().Name + ": " + ex.Message);
        } // cover is optional
        finally { CoverGate.Release(); }
    }
}
