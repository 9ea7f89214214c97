/*
 * Shows a live camera preview by decoding the newest JPEG frame from LocalCameraService on a UI
 * timer, and turns one button into "Take Photo" or "Record"/"Stop" depending on the photo/video
 * segment. Open keeps a single instance. Once the window is shown, cameras are enumerated, and
 * picking one saves it as preferred and starts the preview. Each saved capture goes through
 * AfterCapture, which sets the thumbnail and can add the file to the tray through AppState. The
 * _busy flag and disabled controls keep a save from overlapping another click, and closing the
 * window stops the timers and disposes the camera service and bitmaps.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Styling;
using Avalonia.Threading;
using JalraVex.AppCore;
using JalraVex.Localization;
using JalraVex.Services.Capture;

namespace JalraVex.Views.Capture;

/// <summary>
/// Capture window: live webcam preview with a photo snapshot / video record
/// toggle. A captured photo or video shows as a thumbnail with one-click
/// "add to tray", or goes to the tray automatically when auto-tray is on.
/// One instance at a time.
/// </summary>
public sealed class CaptureWindow : Window
{
    /// <summary>
    /// The single open window, which Open reuses; its Closed handler sets this back to null.
    /// </summary>
    private static CaptureWindow? _open;

    private readonly AppState _state;
    /// <summary>
    /// Owned by this window and disposed in Teardown.
    /// </summary>
    private readonly LocalCameraService _cam = new();

    private readonly ComboBox _cameraPicker;
    private readonly Image _preview;
    private readonly Border _recordPill;
    private readonly TextBlock _recordTime;
    private readonly TextBlock _status;
    private readonly RadioButton _photoMode, _videoMode;
    private readonly ToggleButton _autoTray;
    private readonly Button _capture;

    private readonly Button _thumbBtn;
    private readonly Image _thumb;

    /// <summary>
    /// Both timers are created on first use and reused after that, so switching cameras or
    /// recording again restarts the same timer.
    /// </summary>
    private DispatcherTimer? _previewTimer;
    private DispatcherTimer? _recordTimer;
    private DateTime _recordStart;
    /// <summary>
    /// The last JPEG array handed to the decoder, compared by reference so a frame the camera
    /// service has not replaced is not decoded twice.
    /// </summary>
    private byte[]? _lastDecoded;
    /// <summary>
    /// Newest capture path, used by the thumbnail button; null until something has been saved.
    /// </summary>
    private string? _lastCapturedPath;
    /// <summary>
    /// True while a photo or video is being saved, so further capture clicks return at once.
    /// </summary>
    private bool _busy;

    private CaptureWindow()
    {
        _state = AppState.Shared;
        Title = Loc.T("Capture");
        Width = 960; Height = 640; MinWidth = 560; MinHeight = 400;
        Background = Brushes.Black;

        // Hidden until enumeration; shown only when there is more than one camera to choose from.
        _cameraPicker = new ComboBox { MinWidth = 200, IsVisible = false, VerticalAlignment = VerticalAlignment.Center };
        _cameraPicker.SelectionChanged += (_, _) => OnPickCamera();
        _preview = new Image { Stretch = Stretch.Uniform };
        _recordTime = new TextBlock { Foreground = Brushes.White, FontWeight = FontWeight.SemiBold };
        _recordPill = new Border
        {
            IsVisible = false, Margin = new Thickness(12), Padding = new Thickness(10, 4),
            CornerRadius = new CornerRadius(999), Background = new SolidColorBrush(Color.FromRgb(0xE5, 0x39, 0x35)),
            HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top,
            Child = _recordTime,
        };
        _status = new TextBlock
        {
            IsVisible = false, Margin = new Thickness(12), Foreground = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Bottom,
        };
        _photoMode = Segment("sf.camera.fill", Loc.T("Photo"), true);
        _videoMode = Segment("sf.video.fill", Loc.T("Video"), false);
        // Both segments share a radio group, so switching to photo also flips the video button's
        // IsChecked, and this one handler covers both directions.
        _videoMode.IsCheckedChanged += (_, _) => UpdateCaptureButton();
        // Starts from the persisted preference; each toggle writes it back, persists it and
        // recolours the icon.
        _autoTray = new ToggleButton { IsChecked = LocalCameraService.AutoTrayEnabled, Content = Icon("sf.tray.and.arrow.down", 16) };
        ToolTip.SetTip(_autoTray, Loc.T("Add captures to the tray automatically"));
        _autoTray.IsCheckedChanged += (_, _) =>
        {
            LocalCameraService.AutoTrayEnabled = _autoTray.IsChecked == true;
            LocalCameraService.PersistPrefs();
            SyncAutoTrayLook();
        };
        _capture = new Button { Padding = new Thickness(18, 8), CornerRadius = new CornerRadius(8), MinWidth = 140 };
        _capture.Click += async (_, _) => await OnCaptureAsync();
        _thumb = new Image { Width = 56, Height = 56, Stretch = Stretch.UniformToFill };
        _thumbBtn = new Button { IsVisible = false, Padding = new Thickness(0), Content = _thumb };
        ToolTip.SetTip(_thumbBtn, Loc.T("Add to tray"));
        _thumbBtn.Click += (_, _) => AddLastToTray();

        // The star columns on each side keep the middle column (mode switch and capture button)
        // centred whatever the widths of the side groups.
        var bar = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,*"), Background = Dim(40), Height = 76 };
        var left = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(12, 0), Children = { _thumbBtn }, VerticalAlignment = VerticalAlignment.Center };
        var center = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 14, VerticalAlignment = VerticalAlignment.Center,
            Children = { new StackPanel { Orientation = Orientation.Horizontal, Children = { _photoMode, _videoMode } }, _capture },
        };
        var right = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(12, 0),
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center,
            Children = { _cameraPicker, _autoTray },
        };
        Grid.SetColumn(center, 1);
        Grid.SetColumn(right, 2);
        bar.Children.Add(left);
        bar.Children.Add(center);
        bar.Children.Add(right);
        // The bar is docked and added first, so the stage, as the DockPanel's last child, fills
        // the space above it.
        DockPanel.SetDock(bar, Dock.Bottom);
        // Panel stacks its children, so the record pill (top left) and the status text (bottom
        // centre) float over the preview.
        var stage = new Panel { Children = { _preview, _recordPill, _status } };
        Content = new DockPanel { Children = { bar, stage } };

        UpdateCaptureButton();
        SyncAutoTrayLook();
        // Cameras are looked for only once the window has been shown.
        Opened += async (_, _) => await InitCamerasAsync();
        Closed += (_, _) => Teardown();
        KeyDown += (_, e) => { if (e.Key == Key.Escape) Close(); };
    }

    public static void Open(Window owner)
    {
        if (_open is { } existing) { existing.Activate(); return; }
        _open = new CaptureWindow();
        _open.Closed += (_, _) => _open = null;
        _open.Show(owner);
    }

    // ---------------- devices ----------------

    private async System.Threading.Tasks.Task InitCamerasAsync()
    {
        SetStatus(Loc.T("Looking for cameras…"));
        // The picker gets the whole list even when it is empty; its visibility is decided by the
        // count.
        var devices = await LocalCameraService.EnumerateAsync();
        _cameraPicker.ItemsSource = devices;
        _cameraPicker.IsVisible = devices.Count > 1;
        if (devices.Count == 0) { SetStatus(Loc.T("No camera found")); return; }

        // Falls back to the first device when the saved id is absent, for example when the
        // preferred camera has been unplugged.
        var preferred = devices.Find(d => d.Id == LocalCameraService.PreferredCameraId) ?? devices[0];
        // A change of selection raises SelectionChanged, which starts the preview through
        // OnPickCamera. The next line starts it directly if the selection did not take.
        _cameraPicker.SelectedItem = preferred;
        // OnPickCamera handles the preview start once the selection lands.
        if (_cameraPicker.SelectedItem is null) StartPreview(preferred);
    }

    private void OnPickCamera()
    {
        // A null selection, or an item that is not a CamDevice, is ignored.
        if (_cameraPicker.SelectedItem is not CamDevice dev) return;
        LocalCameraService.PreferredCameraId = dev.Id;
        LocalCameraService.PersistPrefs();
        StartPreview(dev);
    }

    private void StartPreview(CamDevice dev)
    {
        // Clears the "Looking for cameras…" text or any earlier message.
        SetStatus(null);
        _cam.StartPreview(dev);
        // A 50 ms tick gives about 20 frame checks a second. Background priority keeps decoding
        // below input and rendering.
        _previewTimer ??= new DispatcherTimer(TimeSpan.FromMilliseconds(50),
            DispatcherPriority.Background, (_, _) => PumpPreview());
        _previewTimer.Start();
    }

    private void PumpPreview()
    {
        var jpeg = _cam.LatestJpeg;
        // Skips the tick when no frame exists yet or the service still holds the same array.
        if (jpeg is null || ReferenceEquals(jpeg, _lastDecoded)) return;
        // Recorded before decoding, so a frame that fails to decode is not retried on every tick.
        _lastDecoded = jpeg;
        try
        {
            using var ms = new System.IO.MemoryStream(jpeg);
            // The new bitmap is built before the old one is disposed, so a decode failure leaves
            // the previous frame on screen.
            var bmp = new Bitmap(ms);
            (_preview.Source as Bitmap)?.Dispose();
            _preview.Source = bmp;
        }
        catch { /* a dropped preview frame isn't worth surfacing */ }
    }

    // ---------------- capture ----------------

    private async System.Threading.Tasks.Task OnCaptureAsync()
    {
        if (_busy) return;
        // In video mode the same button toggles recording; StopRecordAsync sets _busy itself, and
        // StartRecord returns at once.
        if (_videoMode.IsChecked == true)
        {
            if (_cam.IsRecording) await StopRecordAsync(); else StartRecord();
            return;
        }

        _busy = true;
        _capture.IsEnabled = false;
        SetStatus(Loc.T("Saving photo…"));
        var path = await _cam.CapturePhotoAsync();
        // A null path skips the thumbnail and tray step.
        if (path is not null) AfterCapture(path, Loc.T("Photo"));
        _busy = false;
        _capture.IsEnabled = true;
    }

    private void StartRecord()
    {
        // A null result means recording did not start, and the window stays in its idle state.
        if (_cam.StartRecording() is null)
        {
            SetStatus(Loc.T("Couldn't start recording")); return;
        }
        _recordStart = DateTime.Now;
        _recordTime.Text = "0:00";
        _recordPill.IsVisible = true;
        // The camera and mode controls stay locked while recording, so the device and mode cannot
        // change mid-recording.
        _cameraPicker.IsEnabled = false;
        _photoMode.IsEnabled = false;
        _videoMode.IsEnabled = false;
        _recordTimer ??= new DispatcherTimer(TimeSpan.FromSeconds(1), DispatcherPriority.Normal, (_, _) =>
        {
            // Elapsed whole seconds as m:ss; for example 125 s gives 125 / 60 = 2 and 125 % 60 =
            // 5, shown as "2:05".
            int s = (int)(DateTime.Now - _recordStart).TotalSeconds;
            _recordTime.Text = $"{s / 60}:{s % 60:D2}";
        });
        _recordTimer.Start();
        // With _cam.IsRecording now true, the button turns into the red Stop button.
        UpdateCaptureButton();
    }

    private async System.Threading.Tasks.Task StopRecordAsync()
    {
        _busy = true;
        _capture.IsEnabled = false;
        _recordTimer?.Stop();
        _recordPill.IsVisible = false;
        SetStatus(Loc.T("Saving video…"));
        var path = await _cam.StopRecordingAsync();
        // Controls are unlocked whether or not the save succeeded.
        _cameraPicker.IsEnabled = true;
        _photoMode.IsEnabled = true;
        _videoMode.IsEnabled = true;
        if (path is not null) AfterCapture(path, Loc.T("Video"));
        else SetStatus(Loc.T("Recording failed"));
        UpdateCaptureButton();
        _busy = false;
        _capture.IsEnabled = true;
    }

    private void AfterCapture(string path, string kind)
    {
        // Kept even when the file cannot be shown as a thumbnail, so the thumbnail button and
        // auto-tray still use the newest file.
        _lastCapturedPath = path;
        try
        {
            // The file is read fully into memory, so the bitmap does not keep it open.
            using var ms = new System.IO.MemoryStream(System.IO.File.ReadAllBytes(path));
            (_thumb.Source as Bitmap)?.Dispose();
            // Cleared with the dispose, so a capture that does not decode (a video) leaves an empty
            // thumbnail rather than a disposed bitmap on screen.
            _thumb.Source = null;
            _thumb.Source = new Bitmap(ms);
            // Reached only when decoding succeeds. A video throws in the Bitmap constructor, so
            // the button keeps its earlier visibility and, if shown, now adds the video.
            _thumbBtn.IsVisible = true;
        }
        catch { }
        // Auto-tray adds the file whether or not it could be decoded.
        if (LocalCameraService.AutoTrayEnabled)
        {
            _state.AddBrowsableToTray(path);
            SetStatus(Loc.T("{0} saved + added to tray", kind));
        }
        else SetStatus(Loc.T("{0} saved: {1}", kind, System.IO.Path.GetFileName(path)));
    }

    private void AddLastToTray()
    {
        if (_lastCapturedPath is null) return;
        _state.AddBrowsableToTray(_lastCapturedPath);
        SetStatus(Loc.T("Added to tray"));
    }

    // ---------------- UI helpers ----------------

    private void UpdateCaptureButton()
    {
        // The accent brush comes from application resources, falling back to DodgerBlue when the
        // key is missing or is not a brush.
        var ft = Application.Current?.TryGetResource("FtxAccentBrush", null, out var b) == true
            ? b as IBrush ?? Brushes.DodgerBlue : Brushes.DodgerBlue;
        if (_videoMode.IsChecked == true)
        {
            if (_cam.IsRecording)
            {
                _capture.Background = new SolidColorBrush(Color.FromRgb(0xE5, 0x39, 0x35));
                _capture.Content = Row(new Rectangle { Width = 11, Height = 11, Fill = Brushes.White },
                    Loc.T("Stop"));
            }
            else
            {
                _capture.Background = ft;
                _capture.Content = Row(new Ellipse { Width = 12, Height = 12, Fill = Brushes.Red },
                    Loc.T("Record"));
            }
        }
        else
        {
            _capture.Background = ft;
            _capture.Content = Row(Icon("sf.camera.fill", 15, Brushes.White), Loc.T("Take Photo"));
        }
    }

    /// <summary>
    /// White, bold text suits the coloured capture button; Row2 below keeps the default text style
    /// for the segments.
    /// </summary>
    private static Avalonia.Controls.Control Row(Avalonia.Controls.Control glyph, string text) => new StackPanel
    {
        Orientation = Orientation.Horizontal,
        Spacing = 6,
        VerticalAlignment = VerticalAlignment.Center,
        Children =
        {
            glyph,
            new TextBlock { Text = text, Foreground = Brushes.White, FontWeight = FontWeight.SemiBold,
                            VerticalAlignment = VerticalAlignment.Center }
        }
    };

    private void SyncAutoTrayLook()
    {
        // Only a PathIcon is recoloured, which is what Icon returns: yellow when on, the theme's
        // foreground brush (or gray) when off.
        if (_autoTray.Content is PathIcon icon)
            icon.Foreground = _autoTray.IsChecked == true
                ? new SolidColorBrush(Color.FromRgb(0xFF, 0xCC, 0x00))
                : (Application.Current?.TryGetResource("SystemControlForegroundBaseHighBrush",
                        null, out var c) == true ? c as IBrush ?? Brushes.Gray : Brushes.Gray);
    }

    private void SetStatus(string? msg)
    {
        _status.Text = msg ?? "";
        // Null or empty hides the overlay instead of leaving an empty strip.
        _status.IsVisible = !string.IsNullOrEmpty(msg);
    }

    private void Teardown()
    {
        _previewTimer?.Stop();
        _recordTimer?.Stop();
        // Stops the camera service after both timers, so no tick reads from a disposed service.
        _cam.Dispose();
        (_preview.Source as Bitmap)?.Dispose();
        (_thumb.Source as Bitmap)?.Dispose();
    }

    // The tiny widgets reused by this window.
    private RadioButton Segment(string iconKey, string text, bool isDefault)
    {
        // The shared GroupName makes the photo and video segments mutually exclusive.
        var rb = new RadioButton
        {
            Classes = { "segment" },
            GroupName = "captureMode",
            IsChecked = isDefault,
            Content = Row2(Icon(iconKey, 13), text)
        };
        return rb;
    }

    private static Avalonia.Controls.Control Row2(Avalonia.Controls.Control glyph, string text) => new StackPanel
    {
        Orientation = Orientation.Horizontal,
        Spacing = 5,
        VerticalAlignment = VerticalAlignment.Center,
        Children =
        {
            glyph,
            new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center }
        }
    };

    private static PathIcon Icon(string key, double size, IBrush? brush = null)
    {
        // An unknown key leaves Data unset and gives an empty icon; Application.Current is assumed
        // to exist.
        Application.Current!.TryGetResource(key, null, out var r);
        var icon = new PathIcon { Width = size, Height = size };
        if (r is StreamGeometry g) icon.Data = g;
        if (brush is not null) icon.Foreground = brush;
        return icon;
    }

    /// <summary>
    /// For example, Dim(40) gives gray at alpha 40 of 255, about 16% opacity.
    /// </summary>
    private static SolidColorBrush Dim(byte a) => new(Color.FromArgb(a, 0x80, 0x80, 0x80));
}
