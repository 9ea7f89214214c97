using Avalonia.Controls;
using Avalonia.Media;

namespace JalraVex.Views;

/// <summary>
/// Helpers to tint Avalonia Button states per-instance.
/// </summary>
public static class ButtonTint
{
    /// <summary>
    /// Solid tinted base color with 3 states: Rest (baseColor), Hover (-14%), Pressed (-28%).
    /// Also overrides foreground colors for hover and pressed to pure white.
    /// </summary>
    public static void Solid(Button b, Color baseColor)
    {
        // rest
        b.Background = new SolidColorBrush(baseColor);

        // hover / pressed derived from the same base for a single-state look
        b.Resources["ButtonBackgroundPointerOver"] = new SolidColorBrush(Scale(baseColor, 0.86));
        // Per-button resource keys override the theme lookups for this instance only; other
        // buttons keep theme colors.
        b.Resources["ButtonBackgroundPressed"] = new SolidColorBrush(Scale(baseColor, 0.72));

        // force text to pure white on hover/pressed (no gray tint)
        b.Resources["ButtonForegroundPointerOver"] = Brushes.White;
        b.Resources["ButtonForegroundPressed"] = Brushes.White;
    }

    /// <summary>
    /// White veil over control's own base (A only).
    /// </summary>
    public static void Veil(Button b, byte rest, byte hover, byte pressed)
    {
        // Only alpha varies, so rest, hover and pressed show as lighter layers over whatever sits
        // beneath.
        b.Background = new SolidColorBrush(Color.FromArgb(rest, 255, 255, 255));
        b.Resources["ButtonBackgroundPointerOver"] = new SolidColorBrush(Color.FromArgb(hover, 255, 255, 255));
        b.Resources["ButtonBackgroundPressed"] = new SolidColorBrush(Color.FromArgb(pressed, 255, 255, 255));

        // ensure text/icons turn to pure white on hover/pressed
        b.Resources["ButtonForegroundPointerOver"] = Brushes.White;
        b.Resources["ButtonForegroundPressed"] = Brushes.White;
    }

    /// <summary>
    /// Multiplies R, G and B by f and keeps alpha, so translucent bases stay translucent. The cast
    /// truncates, and f is at most 1 here, so results stay within 0..255. Example: R=200 at 0.86
    /// gives 172.
    /// </summary>
    private static Color Scale(Color c, double f)
        => Color.FromArgb(c.A, (byte)(c.R * f), (byte)(c.G * f), (byte)(c.B * f));
}
