using System.ComponentModel;
using JalraVex.Models;
using JalraVex.Services;

namespace JalraVex.AppCore;

/// <summary>
/// Writes every pick/reject/clear of a library asset into its file (XMP Label) as it happens,
/// whichever view made it. Values read from the file itself are set before an asset joins the
/// library, or under <see cref="Loading"/>, so reading never writes back.
/// </summary>
public static class PickingEngine
{
    /// <summary>Set while values read from a file are put on its asset, so they aren't written back.</summary>
    [ThreadStatic] internal static bool Loading;

    public static void Attach(AppState state)
    {
        foreach (var a in state.Assets) a.PropertyChanged += OnAssetChanged;
        state.Assets.CollectionChanged += (_, e) =>
        {
            if (e.OldItems is not null) foreach (MediaAsset a in e.OldItems) a.PropertyChanged -= OnAssetChanged;
            if (e.NewItems is not null) foreach (MediaAsset a in e.NewItems) a.PropertyChanged += OnAssetChanged;
        };
    }

    private static void OnAssetChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(MediaAsset.PickStatus) && sender is MediaAsset a && !Loading)
            _ = MetadataWriter.WritePickStatusAsync(a, a.PickStatus);
    }
}
