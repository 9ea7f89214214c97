/*
 * Builds a dialog that transcribes one video's audio and lets the user copy the text or store it
 * as the asset's caption. The constructor creates four content states (idle, busy, editor, error)
 * stacked in one panel, plus header and button bars. RunAsync switches between these states by
 * toggling visibility. It runs the transcription off the UI thread and streams partial text back
 * through the dispatcher. A single cancellation source, created per run, is cancelled when the
 * window closes so an in-flight transcription can stop.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using JalraVex.Localization;
using JalraVex.Models;
using JalraVex.Services;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace JalraVex.Views;

/// <summary>Transcription window for a video file. The result can be copied
/// to the clipboard or stored in the asset's caption via the
/// "Save to Caption" button.</summary>
public sealed class VideoTranscriptWindow : Window
{
    readonly MediaAsset _asset;
    readonly TextBox _editor;
    /// <summary>
    /// Idle and busy panels, the editor and the error text share one Panel, so which one the user
    /// sees depends only on their IsVisible flags.
    /// </summary>
    readonly StackPanel _idleState, _busyState;
    readonly TextBlock _busyPartial, _error, _doneBadge;
    readonly Button _copyBtn, _saveBtn;
    /// <summary>
    /// Null until the first run; RunAsync creates it and the Closed handler cancels it.
    /// </summary>
    CancellationTokenSource? _cts;

    public VideoTranscriptWindow(MediaAsset asset)
    {
        _asset = asset;
        Title = Loc.T("Video Transcription");
        Width = 560; Height = 470;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // Uses the app's FtxWindowBgBrush resource when it exists and is a brush, otherwise falls
        // back to white.
        Background = Application.Current?.TryGetResource("FtxWindowBgBrush", null, out var b) == true && b is IBrush br ? br : Brushes.White;

        var startBtn = new Button { HorizontalAlignment = HorizontalAlignment.Center, Padding = new Thickness(16, 8), CornerRadius = new CornerRadius(7), Foreground = Brushes.White };
        startBtn.Content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Children = {
            Icon("sf.mic.fill", 13, Brushes.White),
            new TextBlock { Text = Loc.T("Start Transcription"), FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center }
        }};
        // The accent tint is applied only if FtxAccent resolves to a Color; otherwise the button
        // keeps its default look with white text.
        if (Application.Current?.TryGetResource("FtxAccent", null, out var acc) == true && acc is Avalonia.Media.Color accentC) ButtonTint.Solid(startBtn, accentC);
        // The start button sits inside _idleState, which RunAsync hides straight away, so a second
        // run cannot be started from the same window.
        startBtn.Click += async (_, _) => await RunAsync();

        _idleState = new StackPanel { Spacing = 16, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Children = {
            Icon("sf.text.bubble", 40, new SolidColorBrush(Avalonia.Media.Color.FromArgb(128, 128, 128, 128))),
            new TextBlock { Text = Loc.T("Generate a transcript from this video's audio track using Whisper."), TextWrapping = TextWrapping.Wrap, MaxWidth = 400, TextAlignment = TextAlignment.Center, Foreground = new SolidColorBrush(Avalonia.Media.Color.FromArgb(179, 128, 128, 128)) },
            startBtn
        }};
        ((PathIcon)((StackPanel)_idleState).Children[0]).HorizontalAlignment = HorizontalAlignment.Center;

        _busyPartial = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(16, 8) };
        // Hidden until a run starts; the scroll viewer caps live partial text at 300 pixels so
        // long transcripts do not push the bottom bar off screen.
        _busyState = new StackPanel { IsVisible = false, Children = {
            new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(16, 8), Children = {
                new ProgressBar { IsIndeterminate = true, Width = 90, Height = 4, VerticalAlignment = VerticalAlignment.Center },
                new TextBlock { Text = Loc.T("Transcribing…"), FontSize = 11, VerticalAlignment = VerticalAlignment.Center, Foreground = new SolidColorBrush(Avalonia.Media.Color.FromArgb(179, 128, 128, 128)) }
            }},
            new ScrollViewer { Content = _busyPartial, MaxHeight = 300 }
        }};

        // Shown only after a successful run, holding the result so the user can edit it before
        // copying or saving.
        _editor = new TextBox { IsVisible = false, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(16) };
        _error = new TextBlock { IsVisible = false, Foreground = new SolidColorBrush(Avalonia.Media.Color.FromRgb(229, 57, 53)), Margin = new Thickness(16), TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center };
        _doneBadge = new TextBlock { Text = Loc.T("✓ Transcript generated"), FontSize = 11, Foreground = new SolidColorBrush(Avalonia.Media.Color.FromRgb(52, 199, 89)), VerticalAlignment = VerticalAlignment.Center, IsVisible = false };

        var closeBtn = new Button { Content = Loc.T("Close"), Padding = new Thickness(12, 5), FontSize = 11 };
        closeBtn.Click += (_, _) => Close();
        _copyBtn = new Button { Content = Loc.T("Copy to Clipboard"), Padding = new Thickness(12, 5), FontSize = 11, IsVisible = false };
        // Clipboard can be null when no top-level clipboard is available, in which case the click
        // does nothing; a null editor text is copied as an empty string.
        _copyBtn.Click += async (_, _) => { if (Clipboard is { } cp) await cp.SetTextAsync(_editor.Text ?? ""); };
        _saveBtn = new Button { Content = Loc.T("Save to Caption"), Padding = new Thickness(12, 5), FontSize = 11, FontWeight = FontWeight.SemiBold, Foreground = Brushes.White, IsVisible = false };
        if (Application.Current?.TryGetResource("FtxAccent", null, out var acc2) == true && acc2 is Avalonia.Media.Color accentC2) ButtonTint.Solid(_saveBtn, accentC2);
        _saveBtn.Click += (_, _) =>
        {
            // Writes the edited text, not the raw result, into the caption and flags the metadata
            // as changed.
            asset.IptcCaption = _editor.Text ?? "";
            asset.IsMetadataDirty = true;
            AppCore.AppState.Shared.StatusMessage = Loc.T("Transcript saved to caption for {0}", asset.Filename);
            // SelectionVersion is incremented after the caption changes, then the window closes.
            AppCore.AppState.Shared.SelectionVersion++;
            Close();
        };

        var bottomBar = new DockPanel { Margin = new Thickness(16, 10) };
        DockPanel.SetDock(_doneBadge, Dock.Left);
        bottomBar.Children.Add(_doneBadge);
        var rightButtons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right, Children = { closeBtn, _copyBtn, _saveBtn } };
        bottomBar.Children.Add(rightButtons);

        var header = new DockPanel { Margin = new Thickness(16, 14) };
        var title = new TextBlock { Text = Loc.T("Video Transcription"), FontSize = 14, FontWeight = FontWeight.SemiBold };
        var subtitle = new TextBlock { Text = asset.Filename, FontSize = 11, Foreground = new SolidColorBrush(Avalonia.Media.Color.FromArgb(153, 128, 128, 128)), VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Right };
        DockPanel.SetDock(title, Dock.Left);
        header.Children.Add(title); header.Children.Add(subtitle);

        // A plain Panel overlays its children in the same area, which is what makes the visibility
        // toggling act like switching views.
        var content = new Panel();
        content.Children.Add(_idleState);
        content.Children.Add(_busyState);
        content.Children.Add(_editor);
        content.Children.Add(_error);

        // Header and bottom bar are docked first, so the content panel added last fills the
        // remaining space.
        var root = new DockPanel();
        DockPanel.SetDock(header, Dock.Top);
        DockPanel.SetDock(bottomBar, Dock.Bottom);
        root.Children.Add(header);
        root.Children.Add(bottomBar);
        root.Children.Add(content);
        Content = root;

        // Closing the window mid-run cancels the token passed to TranscribeAsync; if no run
        // started, _cts is null and nothing happens.
        Closed += (_, _) => _cts?.Cancel();
    }

    /// <summary>
    /// Looks up a geometry resource by key and wraps it in a square PathIcon of the given size and
    /// colour.
    /// </summary>
    static PathIcon Icon(string key, double size, IBrush fg)
    {
        Application.Current!.TryGetResource(key, null, out var data);
        return new PathIcon { Data = (Geometry)data!, Width = size, Height = size, Foreground = fg };
    }

    async Task RunAsync()
    {
        // When transcription is unavailable, the idle view is replaced by the reason text and no
        // token source is created.
        if (!VideoService.TranscriptionAvailable)
        {
            _idleState.IsVisible = false;
            _error.Text = VideoService.TranscriptionUnavailableReason;
            _error.IsVisible = true;
            return;
        }
        _idleState.IsVisible = false;
        _error.IsVisible = false;
        _busyState.IsVisible = true;
        _busyPartial.Text = Loc.T("Listening to audio track…");
        // A fresh token source is made each run, so the Closed handler always cancels the current
        // one.
        _cts = new CancellationTokenSource();
        try
        {
            // Task.Run keeps the transcription work off the UI thread; partial updates may arrive
            // on a worker thread, so each one is posted to the UI thread before touching
            // _busyPartial.
            var result = await Task.Run(() => VideoService.TranscribeAsync(_asset.FilePath, partial =>
                Avalonia.Threading.Dispatcher.UIThread.Post(() => _busyPartial.Text = partial), _cts.Token));
            _busyState.IsVisible = false;
            _editor.Text = result;
            _editor.IsVisible = true;
            _doneBadge.IsVisible = true;
            // Copy and save appear only for non-empty text: a result of "" shows the empty editor
            // and the badge but no action buttons.
            _copyBtn.IsVisible = _saveBtn.IsVisible = result.Length > 0;
        }
        catch (Exception ex)
        {
            // Any failure, cancellation included, hides the busy view and shows the exception
            // message in the error text.
            _busyState.IsVisible = false;
            _error.Text = ex.Message;
            _error.IsVisible = true;
        }
    }
}
