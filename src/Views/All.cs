using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace JalraVex.Views;

/// <summary>Small building blocks for code-built windows (ReviewWindow's empty state).</summary>
public static class All
{
    /// <summary>A themed icon from the sf.* geometry resources.</summary>
    public static PathIcon Icon(string key, double size)
    {
        Application.Current!.TryGetResource(key, null, out var data);
        return new PathIcon { Data = data as Geometry, Width = size, Height = size, HorizontalAlignment = HorizontalAlignment.Center };
    }

    public static TextBlock Title(string text) =>
        new() { Text = text, FontSize = 20, FontWeight = FontWeight.SemiBold, HorizontalAlignment = HorizontalAlignment.Center };

    public static TextBlock Muted(string text) =>
        new() { Text = text, FontSize = 13, Opacity = 0.6, HorizontalAlignment = HorizontalAlignment.Center };
}
