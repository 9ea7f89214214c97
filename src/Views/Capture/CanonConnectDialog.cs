/*
 * Modal dialog that asks for a camera host and port and hands them back to the caller. ShowAsync
 * builds the window, awaits ShowDialog against the owner, then reads the private _result that the
 * button handlers set just before closing. Connect stores a result only when the IP box is not
 * blank. Cancel, or closing the window any other way, leaves it null, so a null return means no
 * connection was requested.
 */
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Layout;
using JalraVex.Localization;

namespace JalraVex.Views.Capture;

public sealed class CanonConnectDialog : Window
{
    public readonly record struct Result(string Host, int Port);
    /// <summary>
    /// Stays null unless Connect is pressed with an IP entered; ShowAsync returns it once the
    /// dialog closes.
    /// </summary>
    private Result? _result;
    private readonly TextBox _ip;
    private readonly TextBox _port;

    public static async Task<Result?> ShowAsync(Window owner)
    {
        var d = new CanonConnectDialog();
        await d.ShowDialog(owner);
        return d._result;
    }

    public CanonConnectDialog()
    {
        Title = Loc.T("Connect to Canon");
        // Width is fixed and height follows the content, so the layout below decides how tall the
        // window is.
        Width = 440; SizeToContent = SizeToContent.Height; CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        _ip = new TextBox { Watermark = Loc.T("e.g. 192.168.1.2"), Width = 240 };
        _port = new TextBox { Text = "8080", Width = 80 };

        var go = new Button { Content = Loc.T("Connect"), IsDefault = true, Padding = new(16, 7) };
        go.Click += (_, _) =>
        {
            // A blank or whitespace-only IP keeps the dialog open and stores nothing.
            if (string.IsNullOrWhiteSpace(_ip.Text)) return;
            // The host is trimmed, and a port that does not parse falls back to 8080: "9000" gives
            // 9000, while "80a" or an empty box gives 8080. Any integer that parses is kept as
            // typed.
            _result = new Result(_ip.Text.Trim(), int.TryParse(_port.Text, out var p) ? p : 8080);
            Close();
        };
        var cancel = new Button { Content = Loc.T("Cancel"), IsCancel = true, Padding = new(16, 7) };
        cancel.Click += (_, _) => { _result = null; Close(); };

        // Quick-connect shortcuts to common Canon hotspot/AP addresses
        var quick = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        foreach (var ip in new[] { "192.168.1.1", "192.168.0.1", "192.168.0.2" })
        {
            var b = new Button { Content = ip, Padding = new(8, 4), FontSize = 11 };
            // Each button captures its own loop value, so clicking it fills the IP box with that
            // address and leaves the port unchanged.
            b.Click += (_, _) => _ip.Text = ip;
            quick.Children.Add(b);
        }

        var row1 = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, VerticalAlignment = VerticalAlignment.Center,
            Children = { new TextBlock { Text = Loc.T("Camera IP"), Width = 70, VerticalAlignment = VerticalAlignment.Center }, _ip } };
        var row2 = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, VerticalAlignment = VerticalAlignment.Center,
            Children = { new TextBlock { Text = Loc.T("Port"), Width = 70, VerticalAlignment = VerticalAlignment.Center }, _port } };

        Content = new StackPanel { Margin = new Avalonia.Thickness(18), Spacing = 12,
            Children =
            {
                new TextBlock { Text = Loc.T("Connect to a Canon camera over Wi-Fi (CCAPI)."), FontWeight = Avalonia.Media.FontWeight.SemiBold },
                row1, row2,
                new TextBlock { Text = Loc.T("Quick connect (camera hotspot):"), FontSize = 11, Foreground = Avalonia.Media.Brushes.Gray },
                quick,
                new TextBlock { Text = Loc.T("On the camera: Menu → Network → enable CCAPI / Wi-Fi, join the same network (or the camera's hotspot), then enter the IP shown under Connection info."),
                    FontSize = 11, Foreground = Avalonia.Media.Brushes.Gray, TextWrapping = Avalonia.Media.TextWrapping.Wrap },
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, HorizontalAlignment = HorizontalAlignment.Right, Children = { cancel, go } },
            },
        };
        // Focus waits until the IP box is attached to the visual tree, so typing can start there
        // as soon as the window appears.
        _ip.AttachedToVisualTree += (_, _) => _ip.Focus();
    }
}
