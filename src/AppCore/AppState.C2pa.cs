using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using JalraVex.Localization;
using JalraVex.Models;
using JalraVex.Services;
using JalraVex.Services.C2pa;

namespace JalraVex.AppCore;

public partial class AppState
{
    /// <summary>The selected photo's Content Credentials for the status bar; null hides the line.</summary>
    [ObservableProperty] private string? _statusC2pa;

    /// <summary>
    /// Reads the photo's C2PA manifest into its C2pa* fields (once per session, through
    /// C2paManager.ReadIntoAsync) and shows signer and status while it is still the photo shown.
    /// </summary>
    public async Task ShowC2paAsync(MediaAsset? asset)
    {
        _c2paShown = asset;
        StatusC2pa = null;
        if (asset is null || asset.IsRemote) return;
        try { await C2paManager.ReadIntoAsync(asset); }
        catch (Exception ex) { FtxLog.Warn($"[C2PA] read failed for {asset.Filename}: {ex.Message}"); return; }
        // A slower read for a photo that is no longer the one shown must not overwrite the line.
        if (!ReferenceEquals(_c2paShown, asset)) return;
        StatusC2pa = asset.C2paHasManifest
            ? $"C2PA: {Loc.T(asset.C2paStatus.Label())}" + (asset.C2paSigner is { } signer ? $" · {signer}" : "")
            : null;
    }

    private MediaAsset? _c2paShown;
}
