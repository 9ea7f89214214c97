using Avalonia.Controls;
using Avalonia.Media;

namespace JalraVex.Views;

/// <summary>Looks up the <c>sf.*</c> icon geometries (Theme/SfSymbols.axaml) by key.</summary>
public static class SfSymbolCatalog
{
    /// <summary>The geometry stored under <paramref name="key"/>, or null when the key is unknown.</summary>
    public static Geometry? Geometry(string key, IResourceHost host) =>
        host.TryGetResource(key, null, out var value) ? value as Geometry : null;
}
