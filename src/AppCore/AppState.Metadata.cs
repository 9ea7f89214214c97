using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using JalraVex.Models;
using JalraVex.Services;

namespace JalraVex.AppCore;

public partial class AppState
{
    // Flushes run one after another, so two never write the same file at once.
    private Task _flushChain = Task.CompletedTask;
    private bool _exitHooked;

    /// <summary>Raised after an asset's fields were (re)loaded or replaced as a whole.</summary>
    public event Action<MediaAsset>? MetadataLoadedChanged;

    public void NotifyMetadataLoaded(MediaAsset asset)
    {
        asset.MetadataLoaded = true;
        MetadataLoadedChanged?.Invoke(asset);
    }

    /// <summary>
    /// Writes every dirty local asset: the standard fields through MetadataWriter, custom values
    /// through CustomFieldService. A failed write leaves the asset dirty for the next flush.
    /// </summary>
    public Task FlushDirtyMetadataAsync()
    {
        // A file held for an outside change waits for the user's answer (ExternalChangeGuard).
        var dirty = Assets.Where(a => a.IsMetadataDirty && !a.IsRemote && !ExternalChangeGuard.IsHeld(a)).ToList();
        if (dirty.Count == 0) return _flushChain;
        // Cleared up front so a second flush (focus loss right after Cmd+S) doesn't write again.
        foreach (var a in dirty) a.IsMetadataDirty = false;
        var cfg = SettingsService.Load().IptcPanelConfig ?? new IptcPanelConfig();
        if (!_exitHooked)
        {
            _exitHooked = true;
            // A flush started while the main window closes must reach the files before exit.
            AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { _flushChain.Wait(TimeSpan.FromSeconds(30)); } catch (AggregateException) { } };
        }
        // The writes run off the UI thread so they finish even after the window has closed.
        _flushChain = _flushChain.ContinueWith(_ => Task.Run(() => WriteAllAsync(dirty, cfg))).Unwrap();
        return _flushChain;
    }

    private static async Task WriteAllAsync(List<MediaAsset> dirty, IptcPanelConfig cfg)
    {
        foreach (var a in dirty)
        {
            bool ok = await MetadataWriter.WriteAsync(a);
            if (ok && cfg.CustomFields.Count > 0 && a.CustomValues.Count > 0)
                ok = await CustomFieldService.WriteAsync(a, cfg, new Dictionary<string, string>(a.CustomValues));
            if (!ok) a.IsMetadataDirty = true;
        }
    }
}
