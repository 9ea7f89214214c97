using Avalonia.Data.Converters;
using Avalonia.Media;
using JalraVex.Models;

namespace JalraVex.Views;

/// <summary>
/// Shared inline converters for pick/reject thumbnail chrome (overlay bar + corner badges):
/// verdict-colored fills that go dimmed (translucent black) otherwise, icon opacity by verdict.
/// </summary>
public static class PickChrome
{
    /// <summary>
    /// One shared instance per brush; every converter hands back these same objects.
    /// </summary>
    private static readonly IBrush Pick = new SolidColorBrush(Color.FromRgb(0x34, 0xC7, 0x59));
    private static readonly IBrush Reject = new SolidColorBrush(Color.FromRgb(0xE5, 0x39, 0x35));
    /// <summary>
    /// Alpha 102 of 255 is about 40% opaque black, so a bar or badge without the matching verdict
    /// reads as dimmed rather than vanishing.
    /// </summary>
    private static readonly IBrush Idle = new SolidColorBrush(Color.FromArgb(102, 0, 0, 0));

    /// <summary>
    /// Each fill lights only for its own verdict, so a rejected photo shows the pick bar dimmed and
    /// the reject bar red.
    /// </summary>
    public static readonly IValueConverter PickFill =
        new FuncValueConverter<PickStatus, IBrush>(s => s == PickStatus.Pick ? Pick : Idle);

    public static readonly IValueConverter RejectFill =
        new FuncValueConverter<PickStatus, IBrush>(s => s == PickStatus.Reject ? Reject : Idle);

    /// <summary>
    /// Full opacity only for the matching verdict; any other status, including Reject, leaves the
    /// pick icon at 0.7.
    /// </summary>
    public static readonly IValueConverter PickIconOpacity =
        new FuncValueConverter<PickStatus, double>(s => s == PickStatus.Pick ? 1.0 : 0.7);

    public static readonly IValueConverter RejectIconOpacity =
        new FuncValueConverter<PickStatus, double>(s => s == PickStatus.Reject ? 1.0 : 0.7);

    // Verdict checks off the model property, for visibility bindings.
    public static readonly IValueConverter IsFlagged =
        new FuncValueConverter<PickStatus, bool>(s => s != PickStatus.None);
    /// <summary>
    /// IsFlagged is true for both Pick and Reject, while these two split them apart.
    /// </summary>
    public static readonly IValueConverter IsPick =
        new FuncValueConverter<PickStatus, bool>(s => s == PickStatus.Pick);
    public static readonly IValueConverter IsReject =
        new FuncValueConverter<PickStatus, bool>(s => s == PickStatus.Reject);

    /// <summary>Badge fill: pick → green, reject → red; otherwise transparent (no dot). Bound to
    /// a <see cref="PickStatus"/>.</summary>
    public static readonly IValueConverter DotFill =
        new FuncValueConverter<PickStatus, IBrush>(s => s switch
        {
            PickStatus.Reject => Reject,
            PickStatus.Pick => Pick,
            _ => Brushes.Transparent,
        });
}
