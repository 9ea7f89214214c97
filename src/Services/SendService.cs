/*
 * Sends the tray's media to each enabled destination in turn, one file at a time, and reports each
 * step to the Send Log and the scan message. SendTrayAsync picks the items and destinations, marks
 * the items Sending and hands each destination to the folder, FTP or Pilot sender. All three
 * senders add to one shared failed set, so a file that fails at any destination ends as Failed. A
 * static busy flag stops runs from overlapping, and a deferred flag replays one automatic run
 * afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using FluentFTP;
using Avalonia.Threading;
using JalraVex.Models;

namespace JalraVex.Services;

public static class SendService
{
    /// <summary>
    /// Set from just before the first file is marked Sending until the finally block ends; nothing
    /// is awaited between the check and the set.
    /// </summary>
    private static bool _busy;
    // a tray change that landed mid-send: one follow-up pass runs when the
    // current one ends
    private static bool _pendingAuto;

    // Send the tray to every enabled destination. Per-file results land in
    // the Send Log; failed files stay in the tray, successful ones clear
    // (per setting).
    //
    // auto: from the tray watcher — fresh items only, no empty-log noise,
    // and no overlapping runs. A manual send that arrives while busy is
    // logged as refused.
    public static async Task SendTrayAsync(bool auto = false)
    {
        var state = AppCore.AppState.Shared;
        if (_busy)
        {
            // Any number of auto requests during a run collapse into one follow-up, because the
            // flag is a bool.
            if (auto) { _pendingAuto = true; return; }
            state.AddSendLog(new SendLogEntry(DateTime.Now, "—", "Send", false,
                "A send is already running — wait or check connectivity"));
            return;
        }
        // Auto runs skip items already Sent, so new and previously failed files get another try; a
        // manual send resends the whole tray, Sent items included.
        var items = auto
            ? state.Tray.Where(a => a.SendStatus != SendStatus.Sent).ToList()
            : state.Tray.ToList();
        var targets = state.Destinations.Where(d => d.IsEnabled).ToList();
        if (items.Count == 0 || targets.Count == 0)
        {
            // An auto run that has items but no enabled destination still falls through and logs
            // the refusal.
            if (auto && items.Count == 0) return;   // watcher tick, nothing new
            var why = items.Count == 0 ? "Tray is empty" : "No enabled destination";
            state.ScanMessage = why;
            state.AddSendLog(new SendLogEntry(DateTime.Now, "—", "Send", false, why));
            _ = ClearMessageSoonAsync(state);
            return;
        }
        state.AddSendLog(new SendLogEntry(DateTime.Now,
            $"{items.Count} file{(items.Count > 1 ? "s" : "")}",
            $"{targets.Count} destination{(targets.Count > 1 ? "s" : "")}", true, "send started"));

        _busy = true;
        state.IsScanning = true;
        // Shared by every destination sender; an item is added once it fails anywhere, and
        // membership here decides its final status below.
        var failed = new HashSet<MediaAsset>();
        foreach (var a in items) a.SendStatus = SendStatus.Sending;
        try
        {
            // Destinations run one after another, in list order, not in parallel.
            foreach (var dest in targets)
            {
                switch (dest.Type)
                {
                    case DestinationType.Folder: await SendToFolderAsync(dest, items, failed, state); break;
                    case DestinationType.Ftp: await SendToFtpAsync(dest, items, failed, state); break;
                    case DestinationType.PilotMiniDam:
                    case DestinationType.PilotDam: await SendToPilotAsync(dest, items, failed, state); break;
                }
            }
        }
        finally
        {
            // Runs even if a sender throws, so no item is left in Sending; final status, tray
            // removal and the summary are applied together on the UI thread.
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                foreach (var a in items)
                    a.SendStatus = failed.Contains(a) ? SendStatus.Failed : SendStatus.Sent;
                if (state.AutoClearTray)
                    foreach (var a in items.Where(a => !failed.Contains(a))) state.Tray.Remove(a);
                state.IsScanning = false;
                // For example, 5 items with 2 failed shows "Sent 3, 2 failed"; with none failed
                // and 2 destinations it shows "Sent 5 to 2 destinations".
                state.ScanMessage = failed.Count != 0
                    ? $"Sent {items.Count - failed.Count}, {failed.Count} failed"
                    : $"Sent {items.Count} to {targets.Count} destination{(targets.Count > 1 ? "s" : "")}";
            });
            _ = ClearMessageSoonAsync(state);
            // The busy flag is cleared before the queued follow-up starts, otherwise that
            // follow-up would see a run in progress and only queue itself again.
            _busy = false;
            if (_pendingAuto) { _pendingAuto = false; _ = SendTrayAsync(true); }
        }
    }

    private static async Task SendToFolderAsync(ExportDestination dest, List<MediaAsset> items, HashSet<MediaAsset> failed, AppCore.AppState state)
    {
        // one file at a time: each processed copy is written into the
        // destination folder, and a processed temp is deleted once copied
        var done = 0;
        foreach (var a in items)
        {
            ExportResult? prep = null;
            try
            {
                // done is the number of files already attempted for this destination, passed to
                // the preparer.
                prep = await ExportProcessor.PrepareAsync(a, dest, done);
                await Task.Run(() =>
                {
                    // The subfolder is used only when it is enabled and named; an enabled but
                    // empty name falls back to the folder itself.
                    var subDir = dest.CreateSubfolder && dest.SubfolderName.Length > 0 ? Path.Combine(dest.FolderPath, dest.SubfolderName) : dest.FolderPath;
                    Directory.CreateDirectory(subDir);
                    File.Copy(prep.Path, Path.Combine(subDir, prep.FileName), overwrite: true);
                    // The sidecar is copied under the prepared file's name with an .xmp extension,
                    // e.g. photo.jpg gives photo.xmp, and then its temp is removed.
                    if (prep.SidecarPath is { } xmp) { File.Copy(xmp, Path.Combine(subDir, Path.ChangeExtension(prep.FileName, ".xmp")), overwrite: true); File.Delete(xmp); }
                    // The temp is deleted after a successful copy; if the copy throws, the catch
                    // below deletes it.
                    if (prep.IsTemp) File.Delete(prep.Path);
                });
                state.AddSendLog(new SendLogEntry(DateTime.Now,
                    prep.FileName + " (" + prep.Summary + ")",
                    dest.Name, true, null));
            }
            catch (Exception ex)
            {
                // Cleanup is best effort and swallows its own errors, so the original failure is
                // the one that gets logged.
                if (prep is { IsTemp: true }) try { File.Delete(prep.Path); } catch { }
                if (prep?.SidecarPath is { } sidecar) try { File.Delete(sidecar); } catch { }
                failed.Add(a);
                state.AddSendLog(new SendLogEntry(DateTime.Now, a.Filename, dest.Name, false, ex.Message));
            }
            done++;
            await Progress(state, $"{dest.Name}: {done}/{items.Count}");
        }
    }

    private static async Task SendToFtpAsync(ExportDestination dest, List<MediaAsset> items, HashSet<MediaAsset> failed, AppCore.AppState state)
    {
        AsyncFtpClient? client = null;
        try
        {
            client = new AsyncFtpClient(dest.FtpHost, dest.FtpUsername, dest.FtpPassword, dest.FtpPort);
            // Timeouts are in milliseconds: 15 s to connect and 30 s per read on the control
            // channel, 15 s and 60 s for the data connection.
            client.Config.ConnectTimeout = 15000;
            client.Config.ReadTimeout = 30000;
            client.Config.DataConnectionConnectTimeout = 15000;
            client.Config.DataConnectionReadTimeout = 60000;
            // AutoConnect returns no profile (rather than throwing) when nothing answers.
            if (await client.AutoConnect() is null) throw new IOException($"no FTP server answered at {dest.FtpHost}:{dest.FtpPort}");
            // A trailing slash is stripped so paths join with one slash: /photos/ with subfolder
            // Day1 gives /photos/Day1/name.jpg, and an empty remote path gives /name.jpg.
            var base_ = string.IsNullOrWhiteSpace(dest.FtpRemotePath) ? "" : dest.FtpRemotePath.TrimEnd('/');
            var done = 0;
            var remoteBase = dest.CreateSubfolder && dest.SubfolderName.Length > 0 ? base_ + "/" + dest.SubfolderName : base_;
            foreach (var a in items)
            {
                ExportResult? prep = null;
                try
                {
                    prep = await ExportProcessor.PrepareAsync(a, dest, done);
                    // No verification after upload is requested, and only a Failed status counts
                    // as failure; any other status is logged as sent.
                    var status = await client.UploadFile(prep.Path, remoteBase + "/" + prep.FileName,
                        FtpRemoteExists.Overwrite, createRemoteDir: true, verifyOptions: FtpVerify.None);
                    if (prep.SidecarPath is { } xmp)
                    {
                        await client.UploadFile(xmp, remoteBase + "/" + Path.ChangeExtension(prep.FileName, ".xmp"), FtpRemoteExists.Overwrite, createRemoteDir: true);
                        File.Delete(xmp);
                    }
                    if (prep.IsTemp)
                        try { File.Delete(prep.Path); } catch { }
                    if (status == FtpStatus.Failed)
                    {
                        failed.Add(a);
                        state.AddSendLog(new SendLogEntry(DateTime.Now, a.Filename, dest.Name, false, "FTP upload failed"));
                    }
                    else
                        state.AddSendLog(new SendLogEntry(DateTime.Now, prep.FileName + " (" + prep.Summary + ")", dest.Name, true, null));
                }
                catch (Exception ex)
                {
                    // An upload that throws leaves no processed temp behind either.
                    if (prep is { IsTemp: true }) try { File.Delete(prep.Path); } catch { }
                    if (prep?.SidecarPath is { } sidecar) try { File.Delete(sidecar); } catch { }
                    failed.Add(a);
                    state.AddSendLog(new SendLogEntry(DateTime.Now, a.Filename, dest.Name, false, ex.Message));
                }
                done++;
                await Progress(state, $"{dest.Name}: {done}/{items.Count}");
            }
        }
        catch (Exception ex)
        {
            // Reached when connecting fails or an exception escapes the per-file loop; every item
            // of this destination is then marked failed, even one already uploaded.
            foreach (var a in items) failed.Add(a);
            state.AddSendLog(new SendLogEntry(DateTime.Now, $"({items.Count} files)", dest.Name, false, "Connection failed: " + ex.Message));
        }
        finally
        {
            if (client is not null)
            {
                try { await client.Disconnect(); } catch { }
                client.Dispose();
            }
        }
    }

    private static async Task SendToPilotAsync(ExportDestination dest, List<MediaAsset> items, HashSet<MediaAsset> failed, AppCore.AppState state)
    {
        // Without a Pilot session nothing is attempted, and all items fail for this destination
        // with a single log line.
        if (!state.PilotConnected)
        {
            foreach (var a in items) failed.Add(a);
            state.AddSendLog(new SendLogEntry(DateTime.Now, $"({items.Count} files)", dest.Name, false, "Not signed in to Pilot"));
            await Progress(state, dest.Name + ": not signed in to Pilot");
            return;
        }
        // The destination's own company id wins; otherwise the session's default company is used.
        var companyId = dest.PilotCompanyId ?? state.PilotDefaultCompanyId;
        var done = 0;
        foreach (var a in items)
        {
            MediaAsset uploadAsset = a;
            string? tempLocal = null;
            try
            {
                if (a.IsRemote)
                {
                    // Remote assets are downloaded first and uploaded from a new local asset that
                    // carries over only the file details and the IPTC fields listed here.
                    tempLocal = await ExportProcessor.DownloadRemoteAsync(a);
                    uploadAsset = new MediaAsset { FilePath = tempLocal, Filename = a.Filename, FileExtension = a.FileExtension, Type = a.Type, FileSize = new FileInfo(tempLocal).Length, LastModified = a.LastModified, Created = a.Created,
                        IptcObjectName = a.IptcObjectName, IptcCaption = a.IptcCaption, IptcHeadline = a.IptcHeadline, IptcByline = a.IptcByline, IptcCredit = a.IptcCredit,
                        IptcCopyright = a.IptcCopyright, IptcSource = a.IptcSource, IptcCity = a.IptcCity, IptcCountryName = a.IptcCountryName };
                }
                var result = await PilotApiClient.UploadAssetAsync(uploadAsset, companyId, dest.PilotCollectionId, dest.PilotRouting);
                if (!result.Success) failed.Add(a);
                state.AddSendLog(new SendLogEntry(DateTime.Now, a.Filename, dest.Name, result.Success, result.Error));
            }
            catch (Exception ex)
            {
                failed.Add(a);
                state.AddSendLog(new SendLogEntry(DateTime.Now, a.Filename, dest.Name, false, ex.Message));
            }
            finally
            {
                // The downloaded copy is deleted whether the upload succeeded, failed or threw.
                if (tempLocal is not null) try { File.Delete(tempLocal); } catch { }
            }
            done++;
            await Progress(state, $"{dest.Name}: {done}/{items.Count}");
        }
    }

    /// <summary>
    /// Returns the dispatcher operation as a Task, so each sender awaits the message update before
    /// moving on.
    /// </summary>
    private static Task Progress(AppCore.AppState state, string message)
        => Dispatcher.UIThread.InvokeAsync(() => state.ScanMessage = "Sending → " + message).GetTask();

    /// <summary>
    /// Waits 4 s, then clears the message only if no send is running, so a new run's progress text
    /// is not wiped.
    /// </summary>
    private static async Task ClearMessageSoonAsync(AppCore.AppState state)
    {
        await Task.Delay(4000);
        await Dispatcher.UIThread.InvokeAsync(() => { if (!state.IsScanning) state.ScanMessage = null; });
    }
}
