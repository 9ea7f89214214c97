/*
 * Shows a photo in a MarkerCanvas, lets the user drag a selection and, on confirm, turns that
 * selection into a one-face FaceCluster that is handed to the onAdd callback before the window
 * closes. SyncFooter keeps the Clear and Add buttons and the status line in step with the canvas
 * selection and the _processing flag, and it runs on every SelectionChanged. CommitAsync captures
 * the selection and the canvas's fitted photo rectangle on the UI thread. It then does the
 * loading, coordinate conversion, padding and JPEG encoding inside Task.Run. On failure the window
 * stays open, shows the error and enables the buttons again.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using SkiaSharp;
using JalraVex.Services.Faces;
using JalraVex.Localization;

namespace JalraVex.Views.AirFaces;

/// <summary>
/// AIR2-13 — Modal overlay for drag-marking a face the detector missed.
/// Opens on top of the photo viewer; user drags a rectangle around the face;
/// confirm crops the marked region (with padding) through
/// FaceDetectionService.CropAndEncode and hands the cluster back to the
/// caller, which appends it to the current person's page.
///
/// Coordinate-space gotcha: the visible image is letterboxed inside the
/// canvas (uniform fit), so the drag rect is captured in canvas coordinates
/// first and converted to source-pixel coordinates only inside Task.Run
/// after the upright source SKBitmap is loaded.
/// </summary>
public sealed class ManualFaceMarkerWindow : Window
{
    private readonly string _sourcePath;
    /// <summary>
    /// Called only when a cluster was built successfully, after the await, just before the window
    /// closes.
    /// </summary>
    private readonly Action<FaceCluster> _onAdd;
    private readonly MarkerCanvas _canvas;
    private readonly TextBlock _status;
    private readonly Button _clearBtn;
    private readonly Button _addBtn;
    /// <summary>
    /// Set while a commit runs; it blocks a second commit and keeps both buttons disabled in the
    /// meantime.
    /// </summary>
    private bool _processing;

    public ManualFaceMarkerWindow(string sourcePath, Action<FaceCluster> onAdd)
    {
        _canvas     = new MarkerCanvas();
        _status     = new TextBlock { FontSize = 11, Foreground = new SolidColorBrush(Color.FromArgb(153, 128, 128, 128)) };
        _status.VerticalAlignment     = Avalonia.Layout.VerticalAlignment.Center;
        _clearBtn   = new Button { Content = Loc.T("Clear"), FontSize = 11, Padding = new Thickness(12, 5), IsEnabled = false };
        _addBtn     = new Button { FontSize = 11, Padding = new Thickness(14, 5), IsEnabled = false };
        _addBtn.IsDefault = true;

        _sourcePath = sourcePath;
        _onAdd = onAdd;
        Title = Loc.T("Mark face manually");
        Width = 860; Height = 640;
        MinWidth = 720; MinHeight = 560;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        _addBtn.Content = new TextBlock { Text = Loc.T("✓ Add face"), FontSize = 11, FontWeight = FontWeight.SemiBold };
        _addBtn.Background = new SolidColorBrush(Color.FromRgb(10, 132, 255));
        _addBtn.Foreground = Avalonia.Media.Brushes.White;
        var cancelBtn = new Button { Content = Loc.T("Cancel"), FontSize = 11, Padding = new Thickness(12, 5), IsCancel = true };
        cancelBtn.Click += (_, _) => Close();

        var header = new DockPanel { Margin = new Thickness(14, 10) };
        DockPanel.SetDock(cancelBtn, Dock.Right);
        header.Children.Add(cancelBtn);
        header.Children.Add(new StackPanel
        {
            Spacing = 1,
            Children =
            {
                new TextBlock { Text = Loc.T("Mark face manually"), FontSize = 13, FontWeight = FontWeight.SemiBold },
                new TextBlock { Text = Loc.T("Drag a box around the face the detector missed. ~30% padding around the face works best."),
                                 FontSize = 11, Foreground = new SolidColorBrush(Color.FromArgb(153, 128, 128, 128)) },
            }
        });

        Control Hr() => new Avalonia.Controls.Shapes.Rectangle {
            Height = 1, Fill = new SolidColorBrush(Color.FromArgb(51, 128, 128, 128))
        };

        // SyncFooter is called directly after Clear so the buttons and status update right away.
        _clearBtn.Click += (_, _) => { _canvas.Clear(); SyncFooter(); };
        _addBtn.Click += async (_, _) => await CommitAsync();

        var footer = new DockPanel { Margin = new Thickness(14, 10) };
        var btnRow = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8 };
        btnRow.Children.Add(_clearBtn);
        btnRow.Children.Add(_addBtn);
        DockPanel.SetDock(btnRow, Dock.Right);
        footer.Children.Add(btnRow);
        footer.Children.Add(_status);

        var inner = new DockPanel();
        DockPanel.SetDock(header, Dock.Top);
        inner.Children.Add(header);
        var topRule = Hr();
        DockPanel.SetDock(topRule, Dock.Top);
        inner.Children.Add(topRule);
        DockPanel.SetDock(footer, Dock.Bottom);
        inner.Children.Add(footer);
        var bottomRule = Hr();
        DockPanel.SetDock(bottomRule, Dock.Bottom);
        inner.Children.Add(bottomRule);
        inner.Children.Add(new Border
        {
            Padding = new Thickness(12),
            Child = _canvas,
        });
        Content = inner;

        _canvas.SelectionChanged += SyncFooter;
        _canvas.Load(sourcePath);
        // The first sync runs once all handlers are wired, so the buttons start disabled and the
        // status shows the drag hint.
        SyncFooter();
    }

    private void SyncFooter()
    {
        var hasSel = _canvas.Selection.HasValue;
        // Both buttons need a selection and no commit in progress.
        _clearBtn.IsEnabled = hasSel && !_processing;
        _addBtn.IsEnabled   = hasSel && !_processing;
        _status.Text = hasSel
            ? Loc.T("Selection: {0}×{1} pt", (int)_canvas.Selection!.Value.Width,
                                                           (int)_canvas.Selection.Value.Height)
            : Loc.T("Drag a box on the photo to select the face.");
    }

    private async System.Threading.Tasks.Task CommitAsync()
    {
        // The selection and the fitted photo rect are read here on the UI thread and captured as
        // values, so the background task never touches the canvas. If either is missing, the
        // method returns without any message.
        if (_canvas.Selection is not { } displayRect) return;
        var fitOpt = _canvas.FittedRect;
        if (fitOpt is not { } fit) return;
        // A second click while a commit is busy returns here, before any state changes.
        if (_processing) return;
        _processing = true;
        SyncFooter();
        _status.Text = Loc.T("Cropping…");

        try
        {
            var cluster = await System.Threading.Tasks.Task.Run<FaceCluster>(() =>
            {
                using var srcSk = FaceDetectionService.LoadUprightBitmap(_sourcePath)
                    ?? throw new InvalidOperationException("Failed to load source pixels");
                float srcW = srcSk.Width, srcH = srcSk.Height;

                // The drag rect is in canvas coords; subtract the fitted photo
                // origin and scale by source pixels per displayed point.
                float scaleX = srcW / (float)fit.Width;
                // Example: a 4000×3000 source fitted as 800×600 at (20,10) gives a scale of 5, so
                // a drag from (120,60) to (220,160) maps to (500,250)–(1000,750) in source pixels.
                float scaleY = srcH / (float)fit.Height;
                var sk = new SKRect(
                    (float)(displayRect.X - fit.X) * scaleX,
                    (float)(displayRect.Y - fit.Y) * scaleY,
                    (float)(displayRect.Right - fit.X) * scaleX,
                    (float)(displayRect.Bottom - fit.Y) * scaleY);

                // 30% padding around the tight rect, clamped to the image.
                float padX = sk.Width * 0.3f;
                // With the 500×500 tight rect above, the padding is 150 on each side, giving a
                // padded rect of (350,100)–(1150,900). Edges are clamped to 0 and to the source
                // width and height, so the padded rect stays inside the image.
                float padY = sk.Height * 0.3f;
                var padded = new SKRect(
                    Math.Max(0f, sk.Left - padX),
                    Math.Max(0f, sk.Top - padY),
                    Math.Min(srcW, sk.Right + padX),
                    Math.Min(srcH, sk.Bottom + padY));

                // A null crop throws, and the catch below turns the exception into a status
                // message.
                var crop = FaceDetectionService.CropAndEncode(srcSk, padded, 4096, 92) ?? throw new InvalidOperationException("Failed to crop region");
                // If the resized copy of the whole photo fails, the crop bytes are stored as the
                // source image data instead.
                byte[] sku = FaceDetectionService.JpegResized(srcSk, 2048, 92) ?? crop;
                Console.WriteLine($"[FTX-Faces] ManualMarker commit: img={(int)srcW}×{(int)srcH}px " +
                                  $"tight={(int)sk.Width}×{(int)sk.Height}px @ ({(int)sk.Left},{(int)sk.Top}) " +
                                  $"padded={(int)padded.Width}×{(int)padded.Height}px cropJPEG={crop.Length}B");

                // TightBbox holds the unpadded selection and Bbox the padded one, both in upright
                // source pixels with the matching SourceImageWidth/Height. This is the form
                // FaceBBoxView maps onto its display.
                var face = new DetectedFace
                {
                    SourcePath        = _sourcePath,
                    CropData          = crop,
                    SourceImageData   = sku,
                    SourceImageWidth  = (int)srcW,
                    SourceImageHeight = (int)srcH,
                    FacePrint         = new byte[2048],
                    DetectionMethod   = "manual",
                    TightBbox         = sk,
                    Bbox              = padded,
                };
                // The id is "manual-" followed by the first 8 hex characters of a new GUID.
                return new FaceCluster
                {
                    Id                 = "manual-" + Guid.NewGuid().ToString("N")[..8],
                    Faces              = { face },
                    IdentificationSource = "manual",
                };
            });

            // This line runs after the await, back on the UI thread. _processing is left set
            // because the window closes.
            _onAdd(cluster);
            Close();
        }
        catch (Exception ex)
        {
            // Unlocks the buttons so the user can retry or change the selection; the error is set
            // after SyncFooter, which would otherwise overwrite it with the selection size.
            _processing = false;
            SyncFooter();
            _status.Text = Loc.T("Error: {0}", ex.Message);
        }
    }
}
