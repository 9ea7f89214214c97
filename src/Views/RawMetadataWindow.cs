/*
 * Read-only window that shows exiftool's full tag dump for an asset's file. The dump runs on a
 * worker thread, so the window opens at once with a placeholder and the result is posted back to
 * the UI thread. Remote assets and a missing exiftool get a message instead of a dump.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using JalraVex.Localization;
using JalraVex.Models;
using JalraVex.Services;

namespace JalraVex.Views;

/// <summary>Every tag exiftool finds in the asset's file, grouped ("exiftool -a -G1 -s").</summary>
public sealed class RawMetadataWindow : Window
{
    public RawMetadataWindow(MediaAsset asset)
    {
        Title = Loc.T("RAW Metadata — {0}", asset.Filename);
        Width = 760; Height = 640;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var text = new SelectableTextBlock
        {
            Text = Loc.T("Reading…"), FontSize = 11, Margin = new Thickness(12),
            FontFamily = new FontFamily("Menlo,Consolas,monospace"),
        };
        Content = new ScrollViewer { Content = text, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto };
        KeyDown += (_, e) => { if (e.Key == Avalonia.Input.Key.Escape) Close(); };
        _ = Task.Run(() =>
        {
            // This runs off the UI thread, so the text block is touched only through
            // Dispatcher.UIThread.Post.
            var dump = asset.IsRemote ? Loc.T("Remote item: no local file.") : Dump(asset.FilePath);
            Dispatcher.UIThread.Post(() => text.Text = dump);
        });
    }

    private static string Dump(string path)
    {
        if (ThumbnailService.ExifToolPath is not { } exiftool)
        {
            MetadataWriter.ReportMissingTool();
            return Loc.T("exiftool is missing — no metadata can be read.");
        }
        try
        {
            using var p = Process.Start(new ProcessStartInfo(exiftool)
            {
                CreateNoWindow = true, UseShellExecute = false,
                RedirectStandardOutput = true, RedirectStandardError = true,
                ArgumentList = { "-a", "-G1", "-s", path },
            });
            if (p == null) return Loc.T("could not start exiftool");
            // Standard error is drained asynchronously while standard output is read to its end,
            // so neither pipe can fill up and stall exiftool.
            var errTask = p.StandardError.ReadToEndAsync();
            var output = p.StandardOutput.ReadToEnd();
            // The wait is capped at 30 seconds, and any error text is appended after the normal
            // output.
            p.WaitForExit(30_000);
            return output + errTask.Result;
        }
        catch (Exception ex) { return ex.Message; }
    }
}
