/*
 * Runs a one-at-a-time review dialog over a ReviewSession, which holds all of its state. Every
 * button and key handler calls one session method and then Sync, which redraws the counter,
 * tallies, undo state, flag badge and photo from the session. For the photo, Sync shows the
 * asset's thumbnail at once, decodes the full image on the thread pool, and posts it back to the
 * UI thread only if the same asset is still current. On close the window disposes the bitmap it
 * owns, selects the last reviewed asset in the shared app state and rebuilds the view's asset
 * list.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using JalraVex.AppCore;
using JalraVex.Localization;
using JalraVex.Models;
using JalraVex.Services;

namespace JalraVex.Views
{
    /// <summary>"Ausmisten" dialog — review assets one by one: pick, reject, rate, clear the flag
    /// or undo, by button or keyboard.</summary>
    public sealed class ReviewWindow : Window
    {
        private readonly ReviewSession _session;
        private readonly Image _photo;
        private readonly TextBlock _position, _tallies;
        private readonly PathIcon _statusBadge;            // check / xmark overlay for the current flag
        private readonly Button _undoBtn;
        private readonly Panel _photoArea;
        private readonly Border _photoFrame;
        private readonly StackPanel _emptyState;
        /// <summary>
        /// Path of the asset being shown or decoded. Sync uses it to skip reloading when the asset
        /// has not changed, and pending decodes compare against it to detect that the user has
        /// moved on.
        /// </summary>
        private string _loadedPath;
        private Bitmap _currentBitmap;                      // owned full-size decode — disposed on swap/close

        public ReviewWindow(ReviewSession session)
        {
            _session = session;
            Width = 920;
            Height = 640;
            MinWidth = 640;
            MinHeight = 480;
            Title = "Ausmisten";
            Background = new SolidColorBrush(Color.FromArgb(210, 0, 0, 0), 1);

            // Captured for the local ResourceGeometry helper, which resolves the icon geometries
            // of the big buttons.
            Application app = Application.Current;

            // ── Photo area ─────────────────
            _photo = new Image { Stretch = Stretch.Uniform };
            // The third child is an empty text that Sync fills with the final pick/reject summary.
            // Sync finds it by index 2, so the order of these children matters.
            _emptyState = new StackPanel
            {
                Spacing = 10,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Children = { All.Icon("sf.photo.on.rectangle.angled", 46), All.Title("Alle Assets bewertet"), All.Muted("") },
            };
            // Panel stacks its children, so the selection frame is drawn on top of the photo.
            _photoArea = new Panel { Children = { _photo, (_photoFrame = AppState.OuterSelectionFrame()) } };

            // ── Chrome: close / undo top bar, centered pick/reject block ──
            _position = new TextBlock { Text = "—", FontSize = 16, VerticalAlignment = VerticalAlignment.Center };
            _position.FontWeight = FontWeight.Medium;

            _statusBadge = new PathIcon { Width = 96, Height = 96, IsVisible = false };
            _tallies = new TextBlock { Text = "✓ 0   ✗ 0", FontSize = 18, VerticalAlignment = VerticalAlignment.Center };
            _tallies.FontWeight = FontWeight.Medium;

            Button closeBtn = new Button { Content = "Schließen" };
            closeBtn.Click += (_, _) => Close();
            closeBtn.Height = 52;
            closeBtn.Padding = new Thickness(16, 0, 16, 0);
            _undoBtn = new Button { Content = "Zurücksetzen" };
            _undoBtn.Click += (_, _) => { _session.Undo(); Sync(); };
            _undoBtn.Height = 52;
            _undoBtn.Padding = new Thickness(16, 0, 16, 0);

            // The two star columns take equal widths, which keeps the position counter in the Auto
            // column centered however wide the close/undo buttons are. The third column stays
            // empty.
            var topBar = new Grid
            {
                ColumnDefinitions = { new ColumnDefinition(GridLength.Star),
                                       new ColumnDefinition(GridLength.Auto),
                                       new ColumnDefinition(GridLength.Star) },
                Margin = new Thickness(22, 20, 22, 8),
            };
            var leftSide = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center, Children = { closeBtn, _undoBtn } };
            Grid.SetColumn(leftSide, 0);
            var navRow = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center, Children = { _position } };
            Grid.SetColumn(navRow, 1);
            topBar.Children.Add(leftSide);
            topBar.Children.Add(navRow);

            Button rejectBtn = Big("Ablehnen", "sf.xmark.circle.fill", Color.FromArgb(191, 229, 57, 53), () => { _session.Reject(); Sync(); });
            Button pickBtn = Big("Picken", "sf.checkmark.circle.fill", Color.FromArgb(191, 52, 199, 89), () => { _session.Pick(); Sync(); });
            var decide = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 14,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Children = { rejectBtn, _statusBadge, pickBtn },
            };

            var bottomBar = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 32,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(22, 8, 22, 22),
                Children = { decide, _tallies },
            };

            // Top bar and bottom bar size to their content, and the middle row takes all remaining
            // height for the photo.
            var root = new Grid
            {
                RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Star), new RowDefinition(GridLength.Auto) },
            };
            Grid.SetRow(topBar, 0);
            Grid.SetRow(_photoArea, 1);
            // The photo area and the empty state share row 1. Sync makes exactly one of them
            // visible.
            Grid.SetRow(_emptyState, 1);
            Grid.SetRow(bottomBar, 2);
            root.Children.Add(topBar);
            root.Children.Add(_photoArea);
            root.Children.Add(_emptyState);
            root.Children.Add(bottomBar);

            Content = root;

            KeyDown += OnKey;
            Closed += (_, _) =>
            {
                ThumbnailService.SetFocusAsset("review", null);  // don't leave a stale prefetch focus behind
                _currentBitmap?.Dispose();  // the full-size bitmap this window owns
                _loadedPath = null!;  // a decode still in flight then finds itself stale and disposes its bitmap
                MediaAsset cur = _session.CurrentAsset;
                if (cur != null)
                {
                    AppState.Shared.Select(cur, false);
                }
                AppState.Shared.RebuildViewAssets();
            };
            // Initial render, so the first asset and the counters are filled in before the window
            // is shown.
            Sync();

            StreamGeometry ResourceGeometry(string key)
            {
                // The return value is not checked. If the key is absent, data is null and the cast
                // yields a null geometry, so the icon draws nothing.
                app.TryGetResource(key, null, out object data);
                return (StreamGeometry)data;
            }

            // Builds a large colored action button. Its click runs the supplied action, and each
            // caller passes a session call followed by Sync.
            Button Big(string label, string iconKey, Color color, Action action)
            {
                var icon = new PathIcon { Data = ResourceGeometry(iconKey), Width = 20, Height = 20, Foreground = Brushes.White };
                var text = new TextBlock { Text = label, FontSize = 20, FontWeight = FontWeight.Bold, Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center };
                var button = new Button
                {
                    Height = 64,
                    CornerRadius = new CornerRadius(18),
                    BorderThickness = new Thickness(0),
                    Background = new SolidColorBrush(color, 1),
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    HorizontalContentAlignment = HorizontalAlignment.Center,
                    Content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Children = { icon, text } },
                };
                button.Click += (_, _) => action();
                ButtonTint.Solid(button, color);
                return button;
            }
        }

        /// <summary>
        /// Each handled key makes one session call and then falls through to the shared tail, which
        /// marks the event handled and resyncs. Keys not listed return early without setting
        /// Handled, so they keep propagating.
        /// </summary>
        private void OnKey(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.Left: case Key.Up: _session.Prev(); break;
                case Key.Right: case Key.Down: _session.Next(); break;
                // Top-row digits and numpad digits map to the same ratings, 0 through 5.
                case Key.D0: _session.SetRating(0); break;
                case Key.D1: _session.SetRating(1); break;
                case Key.D2: _session.SetRating(2); break;
                case Key.D3: _session.SetRating(3); break;
                case Key.D4: _session.SetRating(4); break;
                case Key.D5: _session.SetRating(5); break;
                case Key.NumPad0: _session.SetRating(0); break;
                case Key.NumPad1: _session.SetRating(1); break;
                case Key.NumPad2: _session.SetRating(2); break;
                case Key.NumPad3: _session.SetRating(3); break;
                case Key.NumPad4: _session.SetRating(4); break;
                case Key.NumPad5: _session.SetRating(5); break;
                case Key.Space: _session.Pick(); break;
                case Key.X: _session.Reject(); break;
                case Key.Z: _session.Undo(); break;
                case Key.U: _session.ClearFlag(); break;
                // Returns instead of breaking, so Sync does not run on a window that is closing.
                case Key.Escape: Close(); return;
                default: return;
            }
            e.Handled = true;
            Sync();
        }

        private void Sync()
        {
            // CurrentIndex is zero-based, so index 0 of 12 assets shows "1 / 12". An empty session
            // shows a dash.
            _position.Text = _session.IsEmpty ? "—" : $"{_session.CurrentIndex + 1} / {_session.Count}";
            _tallies.Text = $"✓ {_session.PickCount}   ✗ {_session.RejectCount}";
            _undoBtn.IsEnabled = _session.CanUndo;
            // Dimmed in addition to being disabled, so the inactive state is clearly visible.
            _undoBtn.Opacity = _session.CanUndo ? 1.0 : 0.4;

            MediaAsset asset = _session.CurrentAsset;
            // Keeps the thumbnail prefetch focus on the asset being reviewed. A null asset clears
            // it once everything is reviewed.
            ThumbnailService.SetFocusAsset("review", asset);
            _photoArea.IsVisible = asset != null;
            _emptyState.IsVisible = asset == null;
            if (asset == null)
            {
                // With 3 picks and 1 reject, the localized format yields "3 Picks · 1 Rejects".
                if (_emptyState.Children[2] is TextBlock summary)
                {
                    summary.Text = Loc.T("{0} Picks · {1} Rejects", _session.PickCount, _session.RejectCount);
                }
                return;
            }

            var app = Application.Current;
            // Only Pick and Reject show a badge. Any other status hides it.
            switch (asset.PickStatus)
            {
                case PickStatus.Pick:
                    app.TryGetResource("sf.checkmark.circle.fill", null, out var checkData);
                    _statusBadge.Data = (StreamGeometry)checkData;
                    _statusBadge.Foreground = new SolidColorBrush(Color.FromArgb(217, 52, 199, 89), 1);
                    _statusBadge.IsVisible = true;
                    break;
                case PickStatus.Reject:
                    app.TryGetResource("sf.xmark.circle.fill", null, out var xmarkData);
                    _statusBadge.Data = (StreamGeometry)xmarkData;
                    _statusBadge.Foreground = new SolidColorBrush(Color.FromArgb(217, 229, 57, 53), 1);
                    _statusBadge.IsVisible = true;
                    break;
                default:
                    _statusBadge.IsVisible = false;
                    break;
            }

            // When Sync runs without the asset changing, for example after a rating change on the
            // same asset, the current photo and any decode in flight are kept. Only the badge and
            // counters above are refreshed.
            if (_loadedPath == asset.FilePath)
            {
                return;
            }

            _loadedPath = asset.FilePath;
            // Show the thumbnail instantly, then swap in the full-size decode once it's ready.
            _photo.Source = asset.Thumbnail;
            // A local copy, so the UI-thread check compares against the path this decode was
            // started for rather than the field's later value.
            string path = asset.FilePath;
            _ = Task.Run(async () =>
            {
                // A null result leaves the thumbnail on screen as the final image.
                string usablePath = await ThumbnailService.EnsureDecodablePathAsync(asset);
                if (usablePath == null)
                {
                    return;
                }

                // Runs on the thread pool, so the UI thread is not blocked. A null bitmap also
                // leaves the thumbnail in place.
                Bitmap bmp = ImageDecoder.DecodeOriented(usablePath, 2048);
                if (bmp == null)
                {
                    return;
                }

                // The image control and the bitmap fields belong to the UI thread, so the result
                // is applied there. This is also where the staleness check is race-free against
                // Sync.
                Dispatcher.UIThread.Post(() =>
                {
                    if (_loadedPath != path)
                    {
                        bmp.Dispose();  // navigated away while this decode was in flight — don't leak the bitmap or stomp the current photo
                        return;
                    }

                    // The previous full-size decode is released before it is replaced. The
                    // thumbnail set in Sync is not disposed, because this window does not own it.
                    _currentBitmap?.Dispose();
                    _currentBitmap = bmp;
                    _photo.Source = bmp;
                });
            });
        }
    }
}
