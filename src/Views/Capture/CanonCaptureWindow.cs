/*
 * Builds a single tethering window around one camera service instance. The constructor assembles
 * every control in code, subscribes to the service's StateChanged and CaptureDownloaded events,
 * and starts a 50 ms timer that pulls the latest live-view JPEG. Each state change goes through
 * SyncUi, which rereads the service's properties and refreshes the chips, shutter look, status
 * pill and filmstrip. Setting chips read their value and option list through SettingFor and write
 * through SetSettingAsync, either from a menu or one step per wheel event. Open keeps at most one
 * window alive through a static field, and closing runs Teardown, which stops the timer,
 * unsubscribes and disposes the bitmaps the window created.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using JalraVex.AppCore;
using JalraVex.Localization;
using JalraVex.Services.Capture;

namespace JalraVex.Views.Capture;

/// <summary>
/// Canon CCAPI tethering: live view, F-number / shutter / ISO /
/// white-balance settings, shutter, and a session "last shots" filmstrip.
/// </summary>
public sealed class CanonCaptureWindow : Window
{
    /// <summary>
    /// Window currently shown by Open, or null. The Closed handler that Open attaches clears it, so
    /// the next Open builds a fresh window.
    /// </summary>
    private static CanonCaptureWindow? _open;

    /// <summary>
    /// Each window creates and owns its own service instance; Teardown stops its live view when the
    /// window closes.
    /// </summary>
    private readonly CanonCcapiService _cam = new();
    private readonly AppState _state;

    private readonly Image _live;
    private readonly Panel _notConnected;
    private readonly Border _modelPill;
    private readonly TextBlock _modelText;
    private readonly ToggleButton _autoTray;
    private readonly Border _statusPill;
    private readonly TextBlock _statusText;
    private readonly ScrollViewer _filmstripScroll;
    private readonly StackPanel _filmstrip;
    private readonly StackPanel _settingsStrip;
    private readonly TextBlock _isoChip, _avChip, _tvChip, _wbChip;
    private readonly Button _shutter;
    private readonly Border _shutterFill;
    private readonly Button _liveToggle;
    private readonly Button _lastThumbBtn;
    private readonly Image _lastThumb;
    private readonly RadioButton _photoMode, _videoMode;
    /// <summary>
    /// Started in the constructor at Background priority and stopped in Teardown.
    /// </summary>
    private DispatcherTimer? _previewTimer;
    /// <summary>
    /// The frame array last decoded. PumpPreview compares by reference, so a new frame is detected
    /// only when the service hands out a different array instance, not by content.
    /// </summary>
    private byte[]? _lastDecoded;
    /// <summary>
    /// Paths already turned into filmstrip cells. RebuildFilmstrip walks the service's full
    /// CapturedPaths on every SyncUi, and this set keeps each path from getting a second cell.
    /// </summary>
    private readonly HashSet<string> _filmPaths = new();

    private CanonCaptureWindow()
    {
        _state = AppState.Shared;
        Title = Loc.T("Canon Camera");
        Width = 1000; Height = 700; MinWidth = 640; MinHeight = 460;
        Background = Brushes.Black;

        _live = new Image { Stretch = Stretch.Uniform };
        _notConnected = BuildNotConnected();
        _modelText = Chip();
        _modelPill = Pill(_modelText);
        _modelPill.IsVisible = false;
        // The initial state comes from the static AutoTrayEnabled flag, so every window reading it
        // starts with the same choice.
        _autoTray = new ToggleButton
        {
            IsChecked = CanonCcapiService.AutoTrayEnabled, Background = Brushes.Transparent,
            Content = Icon("sf.tray.and.arrow.down", 16, Brushes.White),
        };
        ToolTip.SetTip(_autoTray, Loc.T("Add downloaded shots to the tray automatically"));
        // Subscribed after the initializer sets IsChecked, so the initial value does not trigger a
        // write back to AutoTrayEnabled.
        _autoTray.IsCheckedChanged += OnAutoTrayToggle;
        _statusText = Chip();
        _statusPill = Pill(_statusText);
        _statusPill.IsVisible = false;
        _statusPill.HorizontalAlignment = HorizontalAlignment.Center;
        _statusPill.VerticalAlignment = VerticalAlignment.Bottom;
        _statusPill.Margin = new Thickness(12);

        _isoChip = Chip(); _avChip = Chip(); _tvChip = Chip(); _wbChip = Chip();
        // The id strings given to SettingChip ("iso", "av", "tv", "wb") are what SettingFor and
        // SetSettingAsync receive; the label is display text only.
        _settingsStrip = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 6, IsVisible = false, VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                SettingChip("ISO", "iso", _isoChip), SettingChip("F", "av", _avChip),
                SettingChip(Loc.T("Shutter"), "tv", _tvChip), SettingChip("WB", "wb", _wbChip),
            },
        };

        // The inner shape that UpdateShutterLook resizes: a 62-unit disc inside the 72-unit ring,
        // or a 32-unit square while recording.
        _shutterFill = new Border { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        _shutter = new Button
        {
            Width = 72, Height = 72, Padding = new Thickness(0), CornerRadius = new CornerRadius(36),
            Background = Brushes.Transparent, BorderBrush = Brushes.White, BorderThickness = new Thickness(3),
            HorizontalContentAlignment = HorizontalAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center,
            Content = _shutterFill,
        };
        ToolTip.SetTip(_shutter, Loc.T("Shutter"));
        _shutter.Click += OnShutterClicked;
        // IconBtn takes a parameterless Action, so the routed handler is adapted with a null
        // sender and a fresh RoutedEventArgs.
        _liveToggle = IconBtn("sf.video.fill", 18, () => OnLiveToggle(null, new RoutedEventArgs()));
        ToolTip.SetTip(_liveToggle, Loc.T("Live view on/off"));
        _lastThumb = new Image { Width = 56, Height = 56, Stretch = Stretch.UniformToFill };
        // Hidden until OnCaptureDownloaded decodes a first shot into _lastThumb.
        _lastThumbBtn = new Button { IsVisible = false, Padding = new Thickness(0), Content = _lastThumb };
        ToolTip.SetTip(_lastThumbBtn, Loc.T("Add to tray"));
        _lastThumbBtn.Click += OnShowLastShotClicked;

        // Both segments share a GroupName, so checking one unchecks the other. Both raise
        // IsCheckedChanged, which is why each handler restyles but only the newly checked one
        // updates the shutter.
        _photoMode = new RadioButton { Classes = { "segment" }, GroupName = "canonMode", IsChecked = true, Content = ModeContent("sf.camera.fill", Loc.T("Photo")) };
        _videoMode = new RadioButton { Classes = { "segment" }, GroupName = "canonMode", Content = ModeContent("sf.video.fill", Loc.T("Movie")) };
        _photoMode.IsCheckedChanged += OnModeChanged;
        _videoMode.IsCheckedChanged += OnVideoModeChanged;

        _filmstrip = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Margin = new Thickness(8) };
        _filmstripScroll = new ScrollViewer
        {
            IsVisible = false, Content = _filmstrip, Background = Dim(25),
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
        };

        var connectBtn = IconBtn("sf.gearshape", 16, OnConnectClicked);
        ToolTip.SetTip(connectBtn, Loc.T("Connect…"));
        var closeBtn = IconBtn("sf.xmark.circle.fill", 16, OnCloseRequested);
        // DockPanel docks children in order, so closeBtn, added first, takes the far right, with
        // connectBtn and _autoTray to its left; the last, undocked child fills the remaining
        // width.
        var topBar = new DockPanel { Margin = new Thickness(10, 6) };
        DockPanel.SetDock(closeBtn, Dock.Right);
        DockPanel.SetDock(connectBtn, Dock.Right);
        DockPanel.SetDock(_autoTray, Dock.Right);
        topBar.Children.Add(closeBtn);
        topBar.Children.Add(connectBtn);
        topBar.Children.Add(_autoTray);
        topBar.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Children = { _modelPill, _settingsStrip } });

        // Star columns on both sides keep the shutter in the Auto middle column centred whatever
        // the widths of the left and right content.
        var controls = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,*"), Margin = new Thickness(12, 8) };
        var leftCtl = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, VerticalAlignment = VerticalAlignment.Center, Children = { _lastThumbBtn, _liveToggle } };
        var modes = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center, Children = { _photoMode, _videoMode } };
        Grid.SetColumn(_shutter, 1);
        Grid.SetColumn(modes, 2);
        controls.Children.Add(leftCtl);
        controls.Children.Add(_shutter);
        controls.Children.Add(modes);

        // Panel draws children in order, so _notConnected, added last, overlays both the live
        // image and the status pill.
        var stage = new Panel { Children = { _live, _statusPill, _notConnected } };
        // The filmstrip is docked to the bottom before the controls, so it sits at the very bottom
        // with the controls above it; stage, undocked and last, fills the rest.
        Content = new DockPanel { Children = { Top(topBar), Bottom(_filmstripScroll), Bottom(controls), stage } };

        StyleModeSegments();
        SyncAutoTrayLook();
        // This first SyncUi runs before the events are hooked, so the window starts from the
        // service's current properties.
        SyncUi();
        _cam.StateChanged += OnStateChanged;
        _cam.CaptureDownloaded += OnCaptureDownloaded;
        // Each tick only reads LatestLiveJpeg; PumpPreview skips decoding when the array is
        // unchanged, so idle ticks do little work.
        _previewTimer = new DispatcherTimer(TimeSpan.FromMilliseconds(50), DispatcherPriority.Background, OnPreviewTick);
        _previewTimer.Start();
        KeyDown += OnWindowKeyDown;
        Closed += OnClosedEvent;
        // OnInitialized runs on Opened, despite its name, so the connect prompt appears once the
        // window is shown.
        Opened += OnInitialized;
    }

    private static Control Bottom(Control c) { DockPanel.SetDock(c, Dock.Bottom); return c; }

    /// <summary>
    /// Used in place of the private constructor; a second call brings the existing window forward
    /// instead of making another.
    /// </summary>
    public static void Open(Window owner)
    {
        if (_open is not null) { _open.Activate(); return; }
        _open = new CanonCaptureWindow();
        _open.Closed += (_, _) => _open = null;
        _open.Show(owner);
    }

    /// <summary>
    /// Shared by the gear button, the overlay's Connect button and the Opened handler. A null
    /// result means the dialog was dismissed. After a successful ConnectAsync, live view starts
    /// unless it is already running, and SyncUi runs whether or not the connect succeeded.
    /// </summary>
    private async System.Threading.Tasks.Task ConnectFlow()
    {
        var conn = await CanonConnectDialog.ShowAsync(this);
        if (conn is null) return;
        if (await _cam.ConnectAsync(conn.Value.Host, conn.Value.Port) && !_cam.IsLiveViewActive)
            await _cam.StartLiveViewAsync();
        SyncUi();
    }

    /// <summary>
    /// Runs on the UI thread from the dispatcher timer. _lastDecoded is set before decoding and the
    /// old bitmap is disposed only after the new one decodes, so a corrupt frame is tried once and
    /// the previous image stays on screen.
    /// </summary>
    private void PumpPreview()
    {
        var frame = _cam.LatestLiveJpeg;
        if (frame is null || ReferenceEquals(frame, _lastDecoded)) return;
        _lastDecoded = frame;
        try
        {
            using var ms = new MemoryStream(frame);
            var bmp = new Bitmap(ms);
            (_live.Source as Bitmap)?.Dispose();
            _live.Source = bmp;
        }
        catch { /* keep the previous frame on a bad decode */ }
    }

    /// <summary>
    /// Posts rather than calling SyncUi directly, so controls are touched only on the UI thread,
    /// whichever thread raises StateChanged.
    /// </summary>
    private void OnStateChanged() => Dispatcher.UIThread.Post(SyncUi);

    private void OnCaptureDownloaded(string path) => Dispatcher.UIThread.Post(() =>
    {
        // The tray add happens before any decode, so files that cannot be shown as a bitmap still
        // reach the tray.
        if (CanonCcapiService.AutoTrayEnabled) _state.AddBrowsableToTray(path);
        // Show the new shot as a thumbnail: inline in the control strip and as
        // the last in the filmstrip.
        try
        {
            // The file is read fully first, so no file handle is held during the decode.
            using var ms = new MemoryStream(File.ReadAllBytes(path));
            (_lastThumb.Source as Bitmap)?.Dispose();
            // Cleared with the dispose, so a shot that does not decode (a RAW file) leaves an empty
            // thumbnail rather than a disposed bitmap on screen.
            _lastThumb.Source = null;
            _lastThumb.Source = new Bitmap(ms);
            _lastThumbBtn.IsVisible = true;
        }
        catch { /* unreadable file — skip */ }
        // SyncUi then rebuilds the filmstrip, which picks up the new path if CapturedPaths already
        // holds it.
        SyncUi();
    });

    /// <summary>
    /// Rereads every displayed value from the service each time, so calling it again with no state
    /// change redraws the same look.
    /// </summary>
    private void SyncUi()
    {
        bool connected = _cam.IsConnected;
        _notConnected.IsVisible = !connected;
        // The model pill needs both a connection and a Device.
        _modelPill.IsVisible = connected && _cam.Device is not null;
        _settingsStrip.IsVisible = connected;

        if (_cam.Device is { } device)
        {
            // A negative BatteryLevel shows no percentage, and appending null leaves the name
            // unchanged: name "Name" with level 80 gives "Name  80%", with -1 just "Name".
            string? battery = _cam.BatteryLevel >= 0 ? $"  {_cam.BatteryLevel}%" : null;
            _modelText.Text = device.ProductName + battery;
        }

        // Missing values show an em dash rather than an empty chip.
        _isoChip.Text = _cam.Iso ?? "—";
        _avChip.Text = _cam.Aperture ?? "—";
        _tvChip.Text = _cam.Shutter ?? "—";
        _wbChip.Text = _cam.WhiteBalance ?? "—";

        // The shutter is clickable only while connected and not capturing.
        _shutter.IsEnabled = connected && !_cam.IsCapturing;
        UpdateShutterLook();

        // Yellow (255, 204, 0) while live view runs, white otherwise.
        if (_liveToggle.Content is PathIcon lv)
            lv.Foreground = _cam.IsLiveViewActive ? new SolidColorBrush(Color.FromRgb(255, 204, 0)) : Brushes.White;

        // A null or empty Status hides the pill, which also hides messages that ShowSettingMenu or
        // OnShowLastShotClicked wrote directly, at the next SyncUi.
        if (_cam.Status is { Length: > 0 } status)
        {
            _statusText.Text = status;
            _statusPill.IsVisible = true;
        }
        else _statusPill.IsVisible = false;

        RebuildFilmstrip();
    }

    /// <summary>
    /// Only appends. This method never removes a cell, so a path dropped from CapturedPaths keeps
    /// its thumbnail.
    /// </summary>
    private void RebuildFilmstrip()
    {
        foreach (var path in _cam.CapturedPaths)
        {
            // HashSet.Add returns false for a path that already has a cell.
            if (!_filmPaths.Add(path)) continue;
            // Files that fail to read or decode, such as RAW files, get a camera icon instead of
            // an image.
            Control thumb;
            try
            {
                using var ms = new MemoryStream(File.ReadAllBytes(path));
                thumb = new Image { Source = new Bitmap(ms), Width = 80, Height = 80, Stretch = Stretch.UniformToFill };
            }
            catch { thumb = Icon("sf.camera.fill", 28, Dim(153)); }
            var cell = new Border
            {
                Width = 80, Height = 80, CornerRadius = new CornerRadius(6), ClipToBounds = true,
                Background = Dim(51),
                Child = thumb,
            };
            _filmstrip.Children.Add(cell);
        }
        // The strip appears once it holds at least one cell.
        _filmstripScroll.IsVisible = _filmstrip.Children.Count > 0;
    }

    /// <summary>
    /// Movie recording shows a red 32-unit rounded square. Movie idle shows a red 62-unit disc,
    /// round because radius 31 is half its size. Photo mode shows a white disc that turns to
    /// alpha-170 grey while capturing.
    /// </summary>
    private void UpdateShutterLook()
    {
        bool movie = _videoMode.IsChecked == true;
        bool recording = _cam.IsMovieRecording;
        var red = new SolidColorBrush(Color.FromRgb(229, 57, 53));
        if (movie && recording)
        {
            // Stop-record square.
            _shutterFill.Background = red;
            _shutterFill.Width = _shutterFill.Height = 32;
            _shutterFill.CornerRadius = new CornerRadius(5);
        }
        else if (movie)
        {
            _shutterFill.Background = red;
            _shutterFill.Width = _shutterFill.Height = 62;
            _shutterFill.CornerRadius = new CornerRadius(31);
        }
        else
        {
            _shutterFill.Background = _cam.IsCapturing ? Dim(170) : Brushes.White;
            _shutterFill.Width = _shutterFill.Height = 62;
            _shutterFill.CornerRadius = new CornerRadius(31);
        }
        // Don't allow switching modes while recording.
        _photoMode.IsEnabled = !recording;
        _videoMode.IsEnabled = !recording;
    }

    /// <summary>Draws the selected photo/video segment's content black and the
    /// unselected one's white.</summary>
    private void StyleModeSegments()
    {
        StyleSeg(_photoMode);
        StyleSeg(_videoMode);
    }

    /// <summary>
    /// Expects the StackPanel built by ModeContent; any other content is left as is.
    /// </summary>
    private static void StyleSeg(RadioButton rb)
    {
        var fg = rb.IsChecked == true ? Brushes.Black : Brushes.White;
        if (rb.Content is not StackPanel sp) return;
        foreach (var child in sp.Children)
        {
            if (child is PathIcon icon) icon.Foreground = fg;
            else if (child is TextBlock tb) tb.Foreground = fg;
        }
    }

    /// <summary>
    /// Both children start white, and StyleSeg later recolours them by IsChecked.
    /// </summary>
    private static Control ModeContent(string iconKey, string text)
    {
        var sp = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5, VerticalAlignment = VerticalAlignment.Center };
        sp.Children.Add(Icon(iconKey, 13, Brushes.White));
        sp.Children.Add(new TextBlock { Text = text, Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center });
        return sp;
    }

    /// <summary>
    /// Yellow while auto-tray is on and white when off, the same colours as the live-view toggle.
    /// </summary>
    private void SyncAutoTrayLook()
    {
        if (_autoTray.Content is PathIcon icon)
            icon.Foreground = _autoTray.IsChecked == true
                ? new SolidColorBrush(Color.FromRgb(255, 204, 0))
                : Brushes.White;
    }

    /// <summary>
    /// Runs from Closed. After unsubscribing, later service events no longer post SyncUi to this
    /// window.
    /// </summary>
    private void Teardown()
    {
        _previewTimer?.Stop();
        _cam.StateChanged -= OnStateChanged;
        _cam.CaptureDownloaded -= OnCaptureDownloaded;
        _cam.StopLiveView();
        (_live.Source as Bitmap)?.Dispose();
        (_lastThumb.Source as Bitmap)?.Dispose();
        // Filmstrip bitmaps are found by pattern; icon cells for undecodable files hold no Bitmap
        // and are skipped.
        foreach (var cell in _filmstrip.Children)
            if (cell is Border { Child: Image { Source: Bitmap shot } }) shot.Dispose();
    }

    // ---- UI building ------------------------------------------------

    private Panel BuildNotConnected()
    {
        var connectBtn = new Button
        {
            Content = Loc.T("Connect…"),
            Padding = new Thickness(18, 9),
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        // Runs the same ConnectFlow as the gear button.
        connectBtn.Click += async (_, _) => await ConnectFlow();
        var stack = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            Spacing = 14,
            MaxWidth = 460,
            Children =
            {
                Icon("sf.camera.fill", 56, Dim(170)),
                new TextBlock { Text = Loc.T("No Canon camera connected"), Foreground = Brushes.White, FontSize = 18, FontWeight = FontWeight.SemiBold, HorizontalAlignment = HorizontalAlignment.Center },
                new TextBlock
                {
                    Text = Loc.T("On the camera: Menu → Network → enable CCAPI / Wi-Fi. Put this Mac on the same network (or the camera's hotspot), then enter the camera's IP."),
                    Foreground = Dim(204), FontSize = 12, TextWrapping = Avalonia.Media.TextWrapping.Wrap, TextAlignment = Avalonia.Media.TextAlignment.Center,
                },
                connectBtn,
            },
        };
        // Dim the feed behind the panel.
        var panel = new Panel { Background = new SolidColorBrush(Color.FromArgb(204, 0, 0, 0)) };
        panel.Children.Add(stack);
        return panel;
    }

    private static Control Top(Control c) { DockPanel.SetDock(c, Dock.Top); return c; }

    private static TextBlock Chip() =>
        new() { Foreground = Brushes.White, FontSize = 13, FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center };

    /// <summary>A control-strip chip: "label value" as a compact button — click it
    /// for the camera's options, or scroll over it to step through them.</summary>
    private Button SettingChip(string label, string id, TextBlock value)
    {
        var inner = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 5,
            Children =
            {
                new TextBlock { Text = label, Foreground = Dim(170), FontSize = 11, VerticalAlignment = VerticalAlignment.Center },
                value,
            },
        };
        var btn = new Button
        {
            Background = new SolidColorBrush(Color.FromArgb(102, 0, 0, 0)),
            BorderThickness = new Thickness(0),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(10, 5),
            Content = inner,
        };
        // Loc.T fills {0} with the chip label.
        ToolTip.SetTip(btn, Loc.T("{0} — click to choose, or scroll to step", label));
        btn.Click += (_, _) => ShowSettingMenu(btn, id);
        // A wheel delta of zero or upward steps forward one option, and downward steps back.
        // Handled keeps the wheel event from reaching parent controls.
        btn.PointerWheelChanged += (_, e) =>
        {
            _ = StepSetting(id, e.Delta.Y >= 0 ? 1 : -1);
            e.Handled = true;
        };
        return btn;
    }

    /// <summary>
    /// An empty option list shows a status message instead of an empty menu. Otherwise each option
    /// becomes a menu item, with the current one marked by the checkmark geometry when that
    /// resource exists, and a click sends the option to the camera. The chip text changes only when
    /// SyncUi next runs.
    /// </summary>
    private void ShowSettingMenu(Control anchor, string id)
    {
        var (current, options) = _cam.SettingFor(id);
        if (options.Count == 0)
        {
            _statusText.Text = Loc.T("Camera reported no options for this setting");
            _statusPill.IsVisible = true;
            return;
        }
        var menu = new MenuFlyout();
        foreach (var option in options)
        {
            var item = new MenuItem { Header = option };
            if (option == current && Application.Current!.TryGetResource("sf.checkmark", null, out var check)
                && check is StreamGeometry geo)
                item.Icon = new PathIcon { Data = geo, Width = 10, Height = 10 };
            item.Click += async (_, _) => await _cam.SetSettingAsync(id, option);
            menu.Items.Add(item);
        }
        menu.ShowAt(anchor);
    }

    /// <summary>
    /// Moves one place through the list, clamped at both ends. For options [100, 200, 400], current
    /// "200" and dir +1: i=1, next=2, so it sends "400". At "400", another +1 clamps to 2 and sends
    /// nothing. A null or unlisted current counts as index 0.
    /// </summary>
    private async System.Threading.Tasks.Task StepSetting(string id, int dir)
    {
        var (current, options) = _cam.SettingFor(id);
        if (options.Count == 0) return;
        int i = current is null ? -1 : options.IndexOf(current);
        if (i < 0) i = 0;
        int next = System.Math.Clamp(i + dir, 0, options.Count - 1);
        if (next != i) await _cam.SetSettingAsync(id, options[next]);
    }

    /// <summary>
    /// A radius of 999 exceeds half of any pill height, giving fully rounded ends.
    /// </summary>
    private static Border Pill(Control content) => new()
    {
        Background = new SolidColorBrush(Color.FromArgb(136, 0, 0, 0)),
        CornerRadius = new CornerRadius(999),
        Padding = new Thickness(10, 5),
        VerticalAlignment = VerticalAlignment.Center,
        Child = content,
    };

    private Button IconBtn(string key, double size, Action onClick)
    {
        var btn = new Button
        {
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(6),
            Content = Icon(key, size, Brushes.White),
        };
        btn.Click += (_, _) => onClick();
        return btn;
    }

    /// <summary>
    /// A missing or non-geometry resource leaves Data unset, giving a blank icon of the requested
    /// size rather than an exception.
    /// </summary>
    private static PathIcon Icon(string key, double size, IBrush? brush = null)
    {
        var icon = new PathIcon { Width = size, Height = size };
        if (Application.Current!.TryGetResource(key, null, out var res) && res is StreamGeometry geo)
            icon.Data = geo;
        if (brush is not null)
            icon.Foreground = brush;
        return icon;
    }

    /// <summary>
    /// Light grey, 0xC0 per channel, with the given alpha; Dim(170) is about two-thirds opaque.
    /// </summary>
    private static SolidColorBrush Dim(byte a) => new(Color.FromArgb(a, 0xC0, 0xC0, 0xC0));

    // ---- Events --------------------------------------------------

    private void OnCloseRequested() => Close();
    /// <summary>
    /// async void to fit IconBtn's Action parameter.
    /// </summary>
    private async void OnConnectClicked() => await ConnectFlow();
    private void OnModeChanged(object? s, RoutedEventArgs e)
    {
        StyleModeSegments();
        if (_photoMode.IsChecked == true) UpdateShutterLook();
    }
    private void OnVideoModeChanged(object? s, RoutedEventArgs e)
    {
        StyleModeSegments();
        if (_videoMode.IsChecked == true) UpdateShutterLook();
    }

    /// <summary>
    /// In movie mode the click toggles recording based on IsMovieRecording; in photo mode it calls
    /// TriggerShutterAsync with true. UpdateShutterLook runs after the await, so the shape follows
    /// the new recording state without waiting for a StateChanged.
    /// </summary>
    private async void OnShutterClicked(object? s, RoutedEventArgs e)
    {
        if (_videoMode.IsChecked == true)
        {
            // Movie mode: start or stop recording.
            if (_cam.IsMovieRecording) await _cam.StopMovieAsync();
            else await _cam.StartMovieAsync();
        }
        else
        {
            await _cam.TriggerShutterAsync(true);
        }
        UpdateShutterLook();
    }

    /// <summary>
    /// Does not recolour the icon; SyncUi does that.
    /// </summary>
    private async void OnLiveToggle(object? s, RoutedEventArgs e)
    {
        if (_cam.IsLiveViewActive) _cam.StopLiveView();
        else await _cam.StartLiveViewAsync();
    }

    /// <summary>
    /// Works regardless of the auto-tray setting; with no captured path the click does nothing.
    /// </summary>
    private void OnShowLastShotClicked(object? s, RoutedEventArgs e)
    {
        if (_cam.LastCapturedPath is { } path)
        {
            _state.AddBrowsableToTray(path);
            _statusText.Text = Loc.T("Added to tray");
            _statusPill.IsVisible = true;
        }
    }

    private void OnAutoTrayToggle(object? s, RoutedEventArgs e)
    {
        // OnCaptureDownloaded reads this static flag for each shot, so the change applies to the
        // next download.
        CanonCcapiService.AutoTrayEnabled = _autoTray.IsChecked == true;
        SyncAutoTrayLook();
    }

    private void OnWindowKeyDown(object? s, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
            Close();
    }

    /// <summary>
    /// Teardown is tied to Closed, so it runs however the window is closed.
    /// </summary>
    private void OnClosedEvent(object? s, EventArgs e) => Teardown();

    private void OnPreviewTick(object? s, EventArgs e) => PumpPreview();

    /// <summary>
    /// Prompts for a connection only if the service is not connected yet.
    /// </summary>
    private async void OnInitialized(object? s, EventArgs e)
    {
        if (!_cam.IsConnected)
            await ConnectFlow();
    }
}
