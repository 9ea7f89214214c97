using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data.Converters;
using Avalonia.Media;
using Avalonia.Styling;
using JalraVex.AppCore;

namespace JalraVex.Models;

/// <summary>
/// Value converters and colour tables shared by the XAML views (used as
/// <c>{x:Static m:Converters.Name}</c>), plus the state hub for bindings that need it.
/// </summary>
public static class Converters
{
    /// <summary>Colour of each <see cref="ColorLabel"/>, indexed by its value (None first).</summary>
    public static readonly Color[] LabelColors =
    {
        Colors.Transparent,
        Color.FromRgb(0xFF, 0x3B, 0x30), // Red
        Color.FromRgb(0xFF, 0x95, 0x00), // Orange
        Color.FromRgb(0xFF, 0xCC, 0x00), // Yellow
        Color.FromRgb(0x34, 0xC7, 0x59), // Green
        Color.FromRgb(0x32, 0xAD, 0xE6), // Cyan
        Color.FromRgb(0x00, 0x7A, 0xFF), // Blue
        Color.FromRgb(0xAF, 0x52, 0xDE), // Purple
        Color.FromRgb(0xFF, 0x2D, 0x55), // Pink
    };

    private static readonly Color Accent = Color.FromRgb(0x00, 0x7A, 0xFF);

    /// <summary>The state hub, for bindings such as the grid cell size.</summary>
    public static AppState State => AppState.Shared;

    /// <summary>The brush stored under <paramref name="key"/> (a Color resource becomes a brush);
    /// the accent blue when the key is missing.</summary>
    public static IBrush Brush(IResourceHost host, string key)
    {
        if (host.TryGetResource(key, host is IThemeVariantHost tv ? tv.ActualThemeVariant : null, out var value))
        {
            if (value is IBrush b) return b;
            if (value is Color c) return new SolidColorBrush(c);
        }
        return new SolidColorBrush(Accent);
    }

    /// <summary>A brush from the application resources, or the fallback colour.</summary>
    private static IBrush AppBrush(string key, Color fallback)
    {
        var app = Application.Current;
        if (app != null && app.TryGetResource(key, app.ActualThemeVariant, out var value))
        {
            if (value is IBrush b) return b;
            if (value is Color c) return new SolidColorBrush(c);
        }
        return new SolidColorBrush(fallback);
    }

    private static Geometry? AppGeometry(string key) =>
        Application.Current is { } app ? Views.SfSymbolCatalog.Geometry(key, app) : null;

    /// <summary>IsSelected → accent ring or none.</summary>
    public static readonly IValueConverter SelectionRing = new FuncValueConverter<bool, IBrush>(
        selected => selected ? AppBrush("FtxAccentBrush", Accent) : Brushes.Transparent);

    /// <summary>Thumbnail → a plain plate behind the icon while no thumbnail is loaded.</summary>
    public static readonly IValueConverter ThumbPlate = new FuncValueConverter<object?, IBrush>(
        thumb => thumb == null ? AppBrush("FtxControlBgBrush", Color.FromArgb(0x1F, 0x80, 0x80, 0x80)) : Brushes.Transparent);

    /// <summary>ColorLabel → its dot colour.</summary>
    public static readonly IValueConverter LabelDot = new FuncValueConverter<ColorLabel, IBrush>(
        label => new SolidColorBrush(LabelColors[(int)label]));

    /// <summary>ColorLabel → shown unless None.</summary>
    public static readonly IValueConverter LabelVisible = new FuncValueConverter<ColorLabel, bool>(
        label => label != ColorLabel.None);

    /// <summary>Rating 0–5 → "★★★"; empty for 0.</summary>
    public static readonly IValueConverter RatingStars = new FuncValueConverter<int, string>(
        rating => new string('★', Math.Clamp(rating, 0, 5)));

    /// <summary>IsSelected → row background in the list.</summary>
    public static readonly IValueConverter RowHighlight = new FuncValueConverter<bool, IBrush>(
        selected => selected ? new SolidColorBrush(Accent, 0.25) : Brushes.Transparent);

    /// <summary>SendStatus → the tray row's dot.</summary>
    public static readonly IValueConverter SendDot = new FuncValueConverter<SendStatus, IBrush>(status => status switch
    {
        SendStatus.Sending => AppBrush("FtxOrangeBrush", Color.FromRgb(0xFF, 0x95, 0x00)),
        SendStatus.Sent => AppBrush("FtxGreenBrush", Color.FromRgb(0x34, 0xC7, 0x59)),
        SendStatus.Failed => AppBrush("FtxRedBrush", Color.FromRgb(0xFF, 0x3B, 0x30)),
        _ => Brushes.Transparent,
    });

    /// <summary>Destination IsEnabled → green or grey light.</summary>
    public static readonly IValueConverter TrafficLight = new FuncValueConverter<bool, IBrush>(
        enabled => enabled ? AppBrush("FtxGreenBrush", Color.FromRgb(0x34, 0xC7, 0x59))
                           : new SolidColorBrush(Color.FromArgb(0x80, 0x80, 0x80, 0x80)));

    /// <summary>Destination SortOrder (0 = top) → the 1-based priority shown.</summary>
    public static readonly IValueConverter PriorityNumber = new FuncValueConverter<int, string>(
        order => (order + 1).ToString(CultureInfo.InvariantCulture));

    /// <summary>Destination type → its icon (folder, network or Pilot).</summary>
    public static readonly IValueConverter DestTypeIcon = new FuncValueConverter<object?, Geometry?>(type =>
        AppGeometry(type?.ToString() switch
        {
            "Folder" => "sf.folder.fill",
            "Ftp" => "sf.signpost.right.and.left",
            _ => "sf.paperplane.fill",
        }));

    /// <summary>Destination type → its icon colour.</summary>
    public static readonly IValueConverter DestTypeColor = new FuncValueConverter<object?, IBrush>(type =>
        type?.ToString() switch
        {
            "Folder" => AppBrush("FtxBlueBrush", Accent),
            "Ftp" => AppBrush("FtxOrangeBrush", Color.FromRgb(0xFF, 0x95, 0x00)),
            _ => AppBrush("FtxPurpleBrush", Color.FromRgb(0xAF, 0x52, 0xDE)),
        });

    /// <summary>Send log status (success flag or send status) → tick, clock or cross.</summary>
    public static readonly IValueConverter SendLogIcon = new FuncValueConverter<object?, Geometry?>(status =>
        AppGeometry(LogOutcome(status) switch
        {
            true => "sf.checkmark.circle.fill",
            null => "sf.clock.arrow.circlepath",
            false => "sf.xmark.circle.fill",
        }));

    /// <summary>Send log status → green, orange or red.</summary>
    public static readonly IValueConverter SendLogColor = new FuncValueConverter<object?, IBrush>(status =>
        LogOutcome(status) switch
        {
            true => AppBrush("FtxGreenBrush", Color.FromRgb(0x34, 0xC7, 0x59)),
            null => AppBrush("FtxOrangeBrush", Color.FromRgb(0xFF, 0x95, 0x00)),
            false => AppBrush("FtxRedBrush", Color.FromRgb(0xFF, 0x3B, 0x30)),
        });

    /// <summary>True for success, false for failure, null for still in progress.</summary>
    private static bool? LogOutcome(object? status) => status switch
    {
        bool ok => ok,
        SendStatus.Sent => true,
        SendStatus.Failed => false,
        SendStatus => null,
        _ => status?.ToString() switch
        {
            "Success" or "Sent" or "Ok" => true,
            "Sending" or "Pending" => null,
            _ => false,
        },
    };

    public static readonly IValueConverter IsNull = ObjectConverters.IsNull;
    public static readonly IValueConverter IsNotNull = ObjectConverters.IsNotNull;
}
