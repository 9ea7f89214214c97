/*
 * Shows a trim bar for one video: a filmstrip strip draws thumbnails, dims everything outside a
 * selected range and lets the user drag two gold handles. The strip stores the range only as
 * fractions of its width; the outer control multiplies them by the loaded duration to get seconds.
 * LoadVideo fetches the duration and then 20 frames on a background task and posts both back to
 * the UI thread. Each drag mirrors the seconds into AppState.Shared.EditingState, and the Trim
 * button passes them to VideoService.TrimAsync. Until a duration has arrived, both times read 0
 * and trimming does nothing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using JalraVex.AppCore;
using JalraVex.Localization;
using JalraVex.Services;

namespace JalraVex.Views
{
    /// <summary>VideoTrimBar — filmstripe mit gelben Griffen + Controls.</summary>
    public sealed class VideoTrimBar : UserControl
    {
        /// <summary>
        /// Because the selection is kept as fractions from 0 to 1, it stays valid when the control
        /// is resized and does not depend on the video length.
        /// </summary>
        private sealed class FilmstripControl : Control
        {
            private enum Drag { None, Left, Right }
            private List<Bitmap>? _frames;
            /// <summary>
            /// Records which handle a press grabbed; it is cleared on release.
            /// </summary>
            private Drag _drag = Drag.None;

            /// <summary>
            /// Raised on every move during a drag, but not by SetRange.
            /// </summary>
            public event System.Action? RangeChanged;
            public double Left { get; private set; }
            public double Right { get; private set; } = 1.0;

            public FilmstripControl()
            {
                Height = BarHeight;
                ClipToBounds = true;
                Cursor = new Cursor(StandardCursorType.SizeWestEast);
            }

            public void SetFrames(List<Bitmap> frames) { _frames = frames; InvalidateVisual(); }
            public void SetRange(double left, double right) { Left = left; Right = right; InvalidateVisual(); }

            public override void Render(DrawingContext ctx)
            {
                double w = Bounds.Width, h = Bounds.Height;
                if (w <= 0) return;
                // `_frames` is null until SetFrames is called; until then the empty strip is drawn.
                if (_frames is { Count: > 0 })
                {
                    // Each frame gets an equal share of the width; for example, a width of 400
                    // with 20 frames gives 20-pixel slots.
                    double slot = w / _frames.Count;
                    for (int i = 0; i < _frames.Count; i++)
                    {
                        Bitmap b = _frames[i];
                        // Fits the frame inside its slot while keeping its aspect ratio. For
                        // example, a 1920×1080 frame in a 20×58 slot gives min(0.0104, 0.0537) =
                        // 0.0104, so it is drawn at 20×11.25 and centred.
                        double scale = Math.Min(slot / b.Size.Width, h / b.Size.Height);
                        double dw = b.Size.Width * scale, dh = b.Size.Height * scale;
                        ctx.DrawImage(b, new Rect(i * slot + (slot - dw) / 2, (h - dh) / 2, dw, dh));
                    }
                }
                else
                {
                    ctx.FillRectangle(new SolidColorBrush(Color.FromArgb((byte)(0.2 * 255), 255, 255, 255)),
                        new Rect(0, 0, w, h), 6f);
                }
                // Converts the fractions to pixels; the areas left of x0 and right of x1 are
                // covered with 60% black.
                double x0 = Left * w, x1 = Right * w;
                var dim = new SolidColorBrush(Color.FromArgb((byte)(0.6 * 255), 0, 0, 0));
                // Math.Max keeps the widths from going negative if a handle lies outside the
                // bounds.
                ctx.FillRectangle(dim, new Rect(0, 0, Math.Max(x0, 0), h), 0);
                ctx.FillRectangle(dim, new Rect(x1, 0, Math.Max(w - x1, 0), h), 0);
                var gold = new SolidColorBrush(Gold);
                // .border(gold, 3)
                ctx.DrawRectangle(new Pen(gold, 3), new Rect(x0, 1.5, Math.Max(x1 - x0, 0), h - 3), 0f);
                // Draws a gold bar HandleWidth wide, centred on x, with grip marks in the middle.
                void Handle(double x)
                {
                    ctx.FillRectangle(gold, new Rect(x - HandleWidth / 2, 0, HandleWidth, h), 3f);
                    // Draws three 2-pixel dark marks at x − 3, x and x + 3.
                    for (int i = 0; i < 3; i++)
                        ctx.FillRectangle(new SolidColorBrush(Color.FromArgb((byte)(0.4 * 255), 0, 0, 0)),
                            new Rect(x - 3 + i * 3, h / 2 - 5, 2, 10), 0.5f);
                }
                Handle(x0);
                Handle(x1);
            }

            protected override void OnPointerPressed(PointerPressedEventArgs e)
            {
                double x = e.GetPosition(this).X, w = Bounds.Width;
                // A press within 22 pixels of a handle grabs it, and Left is tested first, so it
                // wins when the handles overlap. For example, with width 400 and Left at 0.25 (100
                // px), a press at 115 is 15 px away and grabs Left.
                _drag = Math.Abs(x - Left * w) <= 22 ? Drag.Left
                      : Math.Abs(x - Right * w) <= 22 ? Drag.Right : Drag.None;
                // Capturing the pointer keeps move events coming even when the pointer leaves the
                // strip.
                if (_drag != Drag.None) e.Pointer.Capture(this);
                // Presses away from the handles stay unhandled and pass on to other controls.
                e.Handled = _drag != Drag.None;
            }

            protected override void OnPointerMoved(PointerEventArgs e)
            {
                if (_drag == Drag.None) return;
                // Math.Max(1, …) prevents division by zero when the width is zero, and the clamp
                // keeps the fraction between 0 and 1.
                double frac = Math.Clamp(e.GetPosition(this).X / Math.Max(1, Bounds.Width), 0, 1);
                const double min = 0.02;
                // Keeps the handles at least 2% of the width apart; for example, with Right at
                // 0.5, dragging Left to 0.6 leaves it at 0.48.
                if (_drag == Drag.Left) Left = Math.Min(frac, Right - min);
                else Right = Math.Max(frac, Left + min);
                InvalidateVisual();
                RangeChanged?.Invoke();
                e.Handled = true;
            }

            protected override void OnPointerReleased(PointerReleasedEventArgs e)
            {
                // Release always ends the drag and frees the capture, whether or not a handle was
                // held.
                _drag = Drag.None;
                e.Pointer.Capture(null);
                e.Handled = true;
            }
        }

        private const double BarHeight = 58, HandleWidth = 16;
        private static readonly Color Gold = Color.FromRgb(255, 209, 0);
        private readonly FilmstripControl _strip;
        private readonly TextBlock _startLabel, _durationLabel, _endLabel;
        private readonly TextBlock _status;
        private readonly Button _trimBtn;
        private string? _path;
        private double _duration;
        /// <summary>
        /// Belongs to the most recent load and is replaced on each LoadVideo call, so an older load
        /// can tell it has been superseded.
        /// </summary>
        private CancellationTokenSource? _loadCts;

        /// <summary>
        /// Is 0 while _duration is 0; for example, Left 0.25 of a 120-second video gives 30
        /// seconds.
        /// </summary>
        public double StartSeconds => _strip.Left * _duration;
        public double EndSeconds => _strip.Right * _duration;
        /// <summary>Audible preview within [StartSeconds, EndSeconds].</summary>
        public event System.Action<double>? PlayRangeRequested;
        public event System.Action<string>? Trimmed;

        public VideoTrimBar()
        {
            _startLabel = MonoLabel(0.7);
            _durationLabel = MonoLabel(0.9, true);
            _endLabel = MonoLabel(0.7);
            _status = new TextBlock { FontSize = 10, HorizontalAlignment = HorizontalAlignment.Center, IsVisible = false };

            Background = new SolidColorBrush(Color.FromArgb(230, 0, 0, 0));
            _strip = new FilmstripControl();
            // Every drag step refreshes the labels and also writes the new times into the shared
            // editing state.
            _strip.RangeChanged += UpdateLabels;

            var playBtn = new Button
            {
                Width = 44, Height = BarHeight, Background = Brushes.Transparent,
                BorderThickness = new Thickness(0), Content = MakeIcon("sf.play.fill", 20, Brushes.White),
                HorizontalContentAlignment = HorizontalAlignment.Center,
            };
            // Playback starts at the chosen start point; the host reads the end from EndSeconds.
            playBtn.Click += (_, _) => PlayRangeRequested?.Invoke(StartSeconds);

            _trimBtn = new Button
            {
                Width = 60, Height = 24, CornerRadius = new CornerRadius(5),
                BorderThickness = new Thickness(0), HorizontalContentAlignment = HorizontalAlignment.Center,
                Content = new TextBlock { Text = Loc.T("Trim"), FontSize = 13, FontWeight = FontWeight.SemiBold,
                    Foreground = Brushes.Black },
            };
            ButtonTint.Solid(_trimBtn, Gold);
            _trimBtn.Click += async (_, _) => await PerformTrimAsync();

            var cancel = new Button
            {
                Background = Brushes.Transparent, BorderThickness = new Thickness(0),
                Padding = new Thickness(4, 2),
                Content = new TextBlock { Text = Loc.T("Cancel"), FontSize = 12,
                    Foreground = new SolidColorBrush(Color.FromArgb(179, 255, 255, 255)) },
                HorizontalAlignment = HorizontalAlignment.Center,
            };
            // Cancel only clears the shared trimming flag; the range and labels here stay as they
            // were.
            cancel.Click += (_, _) => AppState.Shared.EditingState.IsTrimming = false;

            var timeRow = new DockPanel { Margin = new Thickness(20, 6, 20, 4) };
            // The DockPanel gives its last child the remaining space, so the duration label, added
            // last, sits centred between the two docked labels.
            DockPanel.SetDock(_startLabel, Dock.Left);
            DockPanel.SetDock(_endLabel, Dock.Right);
            timeRow.Children.Add(_startLabel);
            timeRow.Children.Add(_endLabel);
            _durationLabel.HorizontalAlignment = HorizontalAlignment.Center;
            timeRow.Children.Add(_durationLabel);

            var controlsRow = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("44,12,*,12,70"),
                Margin = new Thickness(12, 0, 12, 8),
            };
            Grid.SetColumn(playBtn, 0);
            Grid.SetColumn(_strip, 2);
            var stack = new StackPanel { Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
            stack.Children.Add(_trimBtn);
            stack.Children.Add(cancel);
            Grid.SetColumn(stack, 4);
            controlsRow.Children.Add(playBtn);
            controlsRow.Children.Add(_strip);
            controlsRow.Children.Add(stack);

            var content = new StackPanel();
            content.Children.Add(timeRow);
            content.Children.Add(controlsRow);
            content.Children.Add(_status);
            Content = content;
        }

        private static TextBlock MonoLabel(double opacity, bool bold = false) => new()
        {
            FontSize = 10,
            FontWeight = bold ? FontWeight.Medium : FontWeight.Normal,
            FontFamily = new FontFamily("Menlo,Consolas,monospace"), // .monospacedDigit()
            Foreground = new SolidColorBrush(Color.FromArgb((byte)(opacity * 255), 255, 255, 255)),
            VerticalAlignment = VerticalAlignment.Center,
        };

        private static PathIcon MakeIcon(string key, double size, IBrush fg)
        {
            // Looks up the icon geometry in the application resources by key and uses it as a
            // StreamGeometry.
            Application.Current!.TryGetResource(key, null, out object? geo);
            return new PathIcon { Data = (StreamGeometry)geo!, Width = size, Height = size, Foreground = fg };
        }

        /// <summary>.task(id: videoPath) — duration, 20 filmstripe frames, start/end preset.</summary>
        public void LoadVideo(string? path)
        {
            // A call with the path already loaded returns at once, so repeated calls do not
            // restart the load.
            if (_path == path) return;
            _path = path;
            // Cancelling the previous source makes its pending continuations drop their results.
            _loadCts?.Cancel();
            var cts = _loadCts = new CancellationTokenSource();
            // Clears the old frames and range right away, so stale thumbnails never show during
            // the new load.
            _strip.SetFrames(new List<Bitmap>());
            _strip.SetRange(0, 1);
            // A zero duration makes both times 0 and keeps PerformTrimAsync from running until the
            // real duration arrives.
            _duration = 0;
            UpdateLabels();
            _status.IsVisible = false;
            _ = Task.Run(async () =>
            {
                double d = await VideoService.GetDurationAsync(path!);
                double duration = d;
                // Skips the UI update when a newer LoadVideo has already started.
                if (cts.IsCancellationRequested) return;
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    // Checked again on the UI thread, where LoadVideo cancels, so a newer load that
                    // started after the check above keeps its own duration.
                    if (cts.IsCancellationRequested) return;
                    _duration = duration;
                    var editing = AppState.Shared.EditingState;
                    // Seeds the shared state with the full video as the selected range.
                    editing.TrimDuration = duration;
                    editing.TrimStartTime = 0;
                    editing.TrimEndTime = duration;
                    UpdateLabels();
                });
                // The frame extraction receives the token, so a newer load can stop it.
                List<Bitmap> frames = await VideoService.ExtractTrimFramesAsync(path!, duration, 20, cts.Token);
                if (cts.IsCancellationRequested) return;
                // Checks cancellation again on the UI thread, so frames from a superseded load
                // never replace newer ones.
                await Dispatcher.UIThread.InvokeAsync(() => { if (!cts.IsCancellationRequested) _strip.SetFrames(frames); });
            }, cts.Token);
        }

        /// <summary>
        /// Pushes the current selection, in seconds, to the three labels and to the shared editing
        /// state; it is called on drags, on a reset and after the duration loads.
        /// </summary>
        private void UpdateLabels()
        {
            _startLabel.Text = FormatTime(StartSeconds);
            _endLabel.Text = FormatTime(EndSeconds);
            _durationLabel.Text = Loc.T("Duration: {0}", FormatTime(EndSeconds - StartSeconds));
            var editing = AppState.Shared.EditingState;
            editing.TrimStartTime = StartSeconds;
            editing.TrimEndTime = EndSeconds;
        }

        private async Task PerformTrimAsync()
        {
            // Does nothing when there is no video or its duration is not yet known.
            if (_path == null || _duration <= 0) return;
            // Disabling the button prevents a second trim from starting while one is running;
            // finally turns it back on in every case.
            _trimBtn.IsEnabled = false;
            _status.IsVisible = false;
            try
            {
                VideoService.TrimResult result =
                    await VideoService.TrimAsync(_path, StartSeconds, EndSeconds);
                // On success, trimming mode ends, a status message names the output file and its
                // length, and Trimmed hands the new path to listeners.
                AppState.Shared.EditingState.IsTrimming = false;
                AppState.Shared.StatusMessage = Loc.T(
                    "✂️ Trimmed → {0} ({1})", System.IO.Path.GetFileName(result.OutputPath),
                    FormatTime(result.Duration));
                Trimmed?.Invoke(result.OutputPath);
            }
            catch (System.Exception ex)
            {
                // Any failure is shown in red below the bar, and trimming mode stays on so the
                // user can retry.
                _status.Text = Loc.T("Error: {0}", ex.Message);
                _status.Foreground = new SolidColorBrush(Color.FromRgb(229, 57, 53));
                _status.IsVisible = true;
            }
            finally
            {
                _trimBtn.IsEnabled = true;
            }
        }

        /// <summary>
        /// Formats as m:ss.t, with tenths truncated rather than rounded; for example, 75.68 gives
        /// 1:15.6, and negative values show as 0:00.0.
        /// </summary>
        private static string FormatTime(double seconds)
        {
            if (seconds < 0) seconds = 0;
            int m = (int)seconds / 60, s = (int)seconds % 60;
            int t = (int)((seconds % 1) * 10);
            return $"{m}:{s:00}.{t}";
        }
    }
}
