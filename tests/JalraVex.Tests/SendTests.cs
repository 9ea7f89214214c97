/*
 * Tests sending the tray from AppState.Shared to export destinations, mostly through real files
 * and servers. One test sends to a folder with rename, resize and GPS stripping and to a local
 * pyftpdlib FTP server. Others cover an auto-send pass, an FTP server that is down, the
 * destination editor, the send log window and destination order. Photos are real JPEGs tagged by
 * exiftool with GPS and an IPTC title, so renaming and stripping can be checked on the output
 * files. Because state is shared, tests switch auto-send off and clear the tray or destinations
 * before use.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using JalraVex.AppCore;
using JalraVex.Models;
using JalraVex.Services;
using JalraVex.Views;
using SkiaSharp;
using Xunit;

namespace JalraVex.Tests;

/// <summary>Destinations, sending the tray (folder and a real FTP server from Debian's
/// python3-pyftpdlib on 127.0.0.1) and the send log.</summary>
public class SendTests
{
    /// <summary>
    /// A GUID subfolder under one common temp folder gives each caller its own empty directory.
    /// </summary>
    static string Scratch()
    {
        var dir = Path.Combine(Path.GetTempPath(), "jalravex-sendtests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>A 1200×800 JPEG carrying GPS and a title, as a tray item.</summary>
    static MediaAsset Photo(string dir, string name)
    {
        var path = Path.Combine(dir, name);
        using (var bmp = new SKBitmap(1200, 800))
        {
            bmp.Erase(SKColors.CornflowerBlue);
            using var data = bmp.Encode(SKEncodedImageFormat.Jpeg, 90);
            File.WriteAllBytes(path, data.ToArray());
        }
        // ObjectName supplies the {title} used in renamed files, and the GPS tags give stripping
        // something to remove.
        TestEnv.ExifTool("-overwrite_original", "-GPSLatitude=48.1", "-GPSLatitudeRef=N", "-GPSLongitude=11.5", "-GPSLongitudeRef=E",
             "-IPTC:ObjectName=Harbour", path);
        // Created fixes the {date} part of renamed files to 2024-05-06.
        return new MediaAsset
        {
            FilePath = path, Filename = name, FileExtension = "jpg", Type = AssetType.Photo,
            Created = new DateTime(2024, 5, 6),   // the title is read from the file
        };
    }


    /// <summary>
    /// Replaces the shared destinations with the given ones, starts the send and spins RunJobs
    /// until the task completes, so UI-thread work the send posts can run meanwhile. A last RunJobs
    /// flushes anything posted at the end.
    /// </summary>
    static async Task RunSendAsync(params ExportDestination[] dests)
    {
        var state = AppState.Shared;
        state.Destinations.Clear();
        foreach (var d in dests) state.Destinations.Add(d);
        var run = SendService.SendTrayAsync();
        while (!run.IsCompleted) Dispatcher.UIThread.RunJobs();
        await run;
        Dispatcher.UIThread.RunJobs();
    }

    [AvaloniaFact]
    public async Task Tray_goes_to_a_folder_renamed_resized_without_gps_and_to_an_ftp_server()
    {
        var dir = Scratch();
        var outDir = Path.Combine(dir, "out");
        var ftpRoot = Directory.CreateDirectory(Path.Combine(dir, "ftp")).FullName;
        int port = TestEnv.FreePort();
        // Serves ftpRoot on a free port with write access (-w) for the single user/pass account.
        using var ftp = Process.Start(new ProcessStartInfo("/usr/bin/python3",
            ["-m", "pyftpdlib", "-i", "127.0.0.1", "-p", port.ToString(), "-w", "-d", ftpRoot, "-u", "user", "-P", "pass"])
            { RedirectStandardError = true })!;
        try
        {
            // Waits up to about five seconds for the server to accept a TCP connection; on timeout
            // the test carries on regardless.
            for (int i = 0; i < 50; i++)
            {
                try { using var c = new TcpClient("127.0.0.1", port); break; } catch (SocketException) { await Task.Delay(100); }
            }
            var state = AppState.Shared;
            state.AutoSendEnabled = false;   // the tray watcher would start its own run
            state.Tray.Clear();
            // With auto-clear off, sent items stay in the tray for the status checks below.
            state.AutoClearTray = false;
            var a = Photo(dir, "a.jpg");
            var b = Photo(dir, "b.jpg");
            state.Tray.Add(a);
            state.Tray.Add(b);

            await RunSendAsync(
                new ExportDestination { Name = "Disk", Type = DestinationType.Folder, FolderPath = outDir, MaxDimension = 600,
                    StripGps = true, RenameEnabled = true, RenamePattern = "{date}_{title}_{n}", SequenceStart = 7, SignC2pa = false },
                new ExportDestination { Name = "Agency", Type = DestinationType.Ftp, FtpHost = "127.0.0.1", FtpPort = port,
                    FtpUsername = "user", FtpPassword = "pass", FtpRemotePath = "/in", SignC2pa = false });

            // The pattern "{date}_{title}_{n}" with numbering from 7 gives two files ending _7 and
            // _8.
            var sent = Directory.GetFiles(outDir).Select(Path.GetFileName).Order().ToArray();
            Assert.Equal(new[] { "2024-05-06_Harbour_7.jpg", "2024-05-06_Harbour_8.jpg" }, sent);
            // MaxDimension 600 halves the 1200×800 image to 600×400, so the aspect ratio is kept.
            using (var codec = SKCodec.Create(Path.Combine(outDir, sent[0])))
                Assert.Equal((600, 400), (codec.Info.Width, codec.Info.Height));
            // -s -G1 lists short tag names with their groups, so any remaining GPS tag would show
            // in the text.
            var tags = TestEnv.ExifTool("-s", "-G1", Path.Combine(outDir, sent[0]));
            Assert.DoesNotContain("GPS", tags);
            Assert.Contains("Harbour", tags);   // other metadata stays

            // The FTP destination has no rename or resize, so copies land under /in with their
            // original names and identical bytes.
            Assert.Equal(new[] { "a.jpg", "b.jpg" }, Directory.GetFiles(Path.Combine(ftpRoot, "in")).Select(Path.GetFileName).Order());
            Assert.Equal(File.ReadAllBytes(a.FilePath), File.ReadAllBytes(Path.Combine(ftpRoot, "in", "a.jpg")));
            Assert.All(new[] { a, b }, x => Assert.Equal(SendStatus.Sent, x.SendStatus));
            // Two photos sent to two destinations make four entries, expected to be the four
            // newest in the log.
            Assert.Equal(4, state.SendLog.Take(4).Count(e => e.Success && e.Error is null && e.Destination is "Disk" or "Agency"));
        }
        finally { ftp.Kill(); }
    }

    [AvaloniaFact]
    public async Task Photos_added_to_the_tray_together_go_out_in_one_auto_send_pass()
    {
        var dir = Scratch();
        var outDir = Path.Combine(dir, "out");
        // The files are only written to disk; the tray is later filled from the opened folder.
        Photo(dir, "a.jpg");
        Photo(dir, "b.jpg");
        var state = AppState.Shared;
        state.AutoSendEnabled = false;
        state.Tray.Clear();
        state.Destinations.Clear();
        state.Destinations.Add(new ExportDestination { Name = "Auto", Type = DestinationType.Folder, FolderPath = outDir,
            RenameEnabled = true, RenamePattern = "shot_{n}", SignC2pa = false });
        await state.OpenFolderAsync(dir);
        state.ToggleSelectAll();
        // Auto-send is switched on only after selecting everything, so the single
        // AddSelectionToTray call below is what starts it.
        state.AutoSendEnabled = true;
        try
        {
            state.AddSelectionToTray();
            // Polls for up to about ten seconds until scanning has stopped and the output folder
            // exists. Names shot_1 and shot_2 then show both photos went out in one pass with one
            // counter.
            for (int i = 0; i < 200 && (state.IsScanning || !Directory.Exists(outDir)); i++) { await Task.Delay(50); Dispatcher.UIThread.RunJobs(); }
        }
        finally { state.AutoSendEnabled = false; }
        Assert.Equal(new[] { "shot_1.jpg", "shot_2.jpg" }, Directory.GetFiles(outDir).Select(Path.GetFileName).Order());
    }

    [AvaloniaFact]
    public async Task A_down_ftp_server_fails_the_items_instead_of_marking_them_sent()
    {
        var state = AppState.Shared;
        state.AutoSendEnabled = false;
        state.Tray.Clear();
        // Auto-clear is on here so the test can check that failed items are kept despite it.
        state.AutoClearTray = true;
        var a = Photo(Scratch(), "c.jpg");
        state.Tray.Add(a);

        await RunSendAsync(
            new ExportDestination { Name = "Down", Type = DestinationType.Ftp, FtpHost = "127.0.0.1", FtpPort = TestEnv.FreePort(), FtpUsername = "u", FtpPassword = "p" });

        Assert.Equal(SendStatus.Failed, a.SendStatus);
        Assert.Contains(a, state.Tray);   // failed items stay despite auto-clear
        // Take(2) looks only at the newest entries, so an older failure from another test cannot
        // satisfy the check.
        Assert.Contains(state.SendLog.Take(2), e => e.Destination == "Down" && !e.Success && e.Error!.StartsWith("Connection failed"));
    }

    [AvaloniaFact]
    public void Editor_saves_the_typed_settings_and_the_type_chosen()
    {
        // PilotMiniDam is the type whose editor is expected to show the Pilot section.
        var dest = new ExportDestination { Type = DestinationType.PilotMiniDam };
        var win = new DestinationEditorWindow(dest);
        win.Show();
        Assert.True(win.FindControl<Border>("PilotSection")!.IsVisible);   // AirGallery shows the Pilot section
        win.FindControl<TextBox>("FName")!.Text = "Web";
        win.FindControl<TextBox>("FMaxDim")!.Text = "2048";
        win.FindControl<CheckBox>("FStripGps")!.IsChecked = true;
        // Save writes the typed values into the same destination object, with the max dimension
        // parsed to 2048.
        win.FindControl<Button>("SaveButton")!.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
        Assert.Equal(("Web", 2048, true), (dest.Name, dest.MaxDimension, dest.StripGps));
    }

    [AvaloniaFact]
    public async Task A_new_destination_starts_from_the_export_defaults_in_settings()
    {
        // The export defaults are saved to settings first. Passing null opens the editor for a new
        // destination, which should pick them up.
        var s = SettingsService.Load();
        (s.ExportDefaultFormat, s.ExportRenamePattern, s.ExportStripMetadata) = ("png", "web_{n}", true);
        SettingsService.Save(s);
        var owner = new Window();
        owner.Show();
        var win = new DestinationEditorWindow(null);
        // The ShowDialog task completes with the saved destination once Save closes the window.
        var result = win.ShowDialog<ExportDestination?>(owner);
        win.FindControl<Button>("SaveButton")!.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
        var d = (await result)!;
        // "png" maps to Png, the rename pattern also turns renaming on, and strip-metadata appears
        // as IncludeMetadata false.
        Assert.Equal((ExportFormat.Png, true, "web_{n}", false), (d.Format, d.RenameEnabled, d.RenamePattern, d.IncludeMetadata));
        owner.Close();
    }

    [AvaloniaFact]
    public void Send_log_window_lists_entries_newest_first_and_keeps_them_for_the_next_start()
    {
        var state = AppState.Shared;
        // Entries are added oldest first, so y.jpg, added last, must top both the window list and
        // the stored log.
        state.AddSendLog(new SendLogEntry(DateTime.Now, "x.jpg", "Disk", true, null));
        state.AddSendLog(new SendLogEntry(DateTime.Now, "y.jpg", "Agency", false, "Connection failed: refused"));
        var win = new SendLogWindow();
        win.Show();
        Assert.False(win.FindControl<StackPanel>("EmptyState")!.IsVisible);
        Assert.Equal("y.jpg", Assert.IsType<SendLogEntry>(win.FindControl<ItemsControl>("LogItems")!.Items[0]).Filename);
        Assert.Equal("y.jpg", SendLogStorage.Load()[0].Filename);   // written through for the next start
        win.Close();
    }

    [AvaloniaFact]
    public void Moving_a_destination_up_keeps_the_new_order_across_a_reload()
    {
        var state = AppState.Shared;
        state.Destinations.Clear();   // only these two get renumbered and saved
        var first = new ExportDestination { Name = "first-" + Guid.NewGuid() };
        var second = new ExportDestination { Name = "second-" + Guid.NewGuid() };
        // AddDestination and MoveDestinationUp are expected to save through to DestinationStorage,
        // which the check reloads.
        state.AddDestination(first);
        state.AddDestination(second);
        try
        {
            state.MoveDestinationUp(second);
            // Filtering by the unique names ignores destinations stored by other runs.
            var names = DestinationStorage.LoadAll().Select(d => d.Name).Where(n => n == first.Name || n == second.Name);
            Assert.Equal(new[] { second.Name, first.Name }, names);
        }
        finally
        {
            // Removing both keeps the test's destinations out of the shared state and the store.
            state.RemoveDestination(first);
            state.RemoveDestination(second);
        }
    }
}
