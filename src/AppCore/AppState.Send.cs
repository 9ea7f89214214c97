using System.Collections.ObjectModel;
using Avalonia.Threading;
using JalraVex.Models;
using JalraVex.Services;

namespace JalraVex.AppCore;

// Destinations, the send log and auto-send.
public partial class AppState
{
    /// <summary>In SortOrder; each one kept in its own file by DestinationStorage.</summary>
    public ObservableCollection<ExportDestination> Destinations { get; } = new(DestinationStorage.LoadAll());

    /// <summary>Newest first; every change is written through SendLogStorage (first 500).</summary>
    public ObservableCollection<SendLogEntry> SendLog { get; } = PersistedSendLog();

    private static ObservableCollection<SendLogEntry> PersistedSendLog()
    {
        var log = new ObservableCollection<SendLogEntry>(SendLogStorage.Load());
        log.CollectionChanged += (_, _) => SendLogStorage.Save(log);
        return log;
    }

    public void AddSendLog(SendLogEntry entry)
    {
        if (!Dispatcher.UIThread.CheckAccess()) { Dispatcher.UIThread.Post(() => AddSendLog(entry)); return; }
        SendLog.Insert(0, entry);
    }

    public void AddDestination(ExportDestination d)
    {
        d.SortOrder = Destinations.Count;
        Destinations.Add(d);
        DestinationStorage.Save(d);
    }

    public void SaveDestination(ExportDestination d)
    {
        DestinationStorage.Save(d);
        // The row's texts don't notify: replacing the item redraws it.
        int i = Destinations.IndexOf(d);
        if (i >= 0) Destinations[i] = d;
    }

    public void RemoveDestination(ExportDestination d)
    {
        Destinations.Remove(d);
        DestinationStorage.Delete(d);
        Renumber();
    }

    public void MoveDestinationUp(ExportDestination d)
    {
        int i = Destinations.IndexOf(d);
        if (i <= 0) return;
        Destinations.Move(i, i - 1);
        Renumber();
    }

    private void Renumber()
    {
        for (int i = 0; i < Destinations.Count; i++)
            if (Destinations[i].SortOrder != i) { Destinations[i].SortOrder = i; DestinationStorage.Save(Destinations[i]); }
    }

    /// <summary>The tray watcher: every tray change is kept in the session. The two tray toggles
    /// come from, and go back to, the settings file.</summary>
    private void WatchTray()
    {
        var s = SettingsService.Load();
        (AutoSendEnabled, AutoClearTray) = (s.AutoSendEnabled, s.AutoClearTray);
        Tray.CollectionChanged += (_, _) => PersistSession();
    }

    /// <summary>While auto-send is on, photos just added to the tray are sent at once, all of
    /// one addition in one pass.</summary>
    private void AutoSendAdded()
    {
        if (AutoSendEnabled) _ = SendService.SendTrayAsync(auto: true);
    }

    partial void OnAutoSendEnabledChanged(bool value) { var s = SettingsService.Load(); s.AutoSendEnabled = value; SettingsService.Save(s); }
    partial void OnAutoClearTrayChanged(bool value) { var s = SettingsService.Load(); s.AutoClearTray = value; SettingsService.Save(s); }
}
