using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using JalraVex.AppCore;
using JalraVex.Localization;
using JalraVex.Models;
using JalraVex.Services.Faces;
using JalraVex.Services.Pilot;

namespace JalraVex.Views.AirFaces;

/// <summary>
/// Open-guard for Face Lab. It needs a signed-in Pilot account, so we surface
/// the login prompt up front rather than dropping users into an empty window
/// that can't help them. One window at a time.
/// </summary>
public static class FaceLab
{
    private static FaceLabWindow? _open;
    /// <summary>
    /// Guards against subscribing the login handler more than once across repeated opens.
    /// </summary>
    private static bool _loginHooked;
    /// <summary>The window of the latest open; the login prompt shows over it.</summary>
    private static Window? _owner;

    public static void OpenFor(MediaAsset? asset, Window owner)
    {
        // Only photos open Face Lab; null and other media types are ignored silently.
        if (asset is null || asset.Type != AssetType.Photo) return;
        if (asset.IsRemote)
        {
            // Remote assets have no local file to detect faces in, so only a status message is
            // shown.
            AppState.Shared.StatusMessage = Loc.T("Face Lab works on local photos — download the original first");
            return;
        }

        // Hook the face service's login request once, so later detection
        // attempts that need a login can show the prompt.
        _owner = owner;
        if (!_loginHooked)
        {
            _loginHooked = true;
            // The handler is attached once and reads the owner of the latest call, so a prompt
            // never goes to a window closed since the first call.
            FaceState.Shared.PilotLoginRequired += () =>
                Avalonia.Threading.Dispatcher.UIThread.Post(() => ShowLoginAlert(_owner!));
        }

        // Without a Pilot connection the window never opens; only the sign-in prompt appears.
        if (!AppState.Shared.PilotConnected)
        {
            ShowLoginAlert(owner);
            return;
        }

        // Kick detection off unless faces are already known for this file.
        if (!FaceState.Shared.HasFacesDetectedFor(asset.FilePath))
            FaceState.Shared.DetectFacesInAsset(asset, true);

        // An open window switches to the new asset instead of a second window being created.
        if (_open is { } existing)
        {
            existing.ShowAsset(asset);
            existing.Activate();
            return;
        }
        _open = new FaceLabWindow(asset);
        _open.Closed += (_, _) => _open = null;
        _open.Show(owner);
    }

    // Small centred modal window with one OK button.
    private static void ShowLoginAlert(Window owner)
    {
        var ok = new Button
        {
            Content          = Loc.T("OK"),
            Padding          = new Thickness(22, 5),
            IsDefault        = true,
            HorizontalAlignment = HorizontalAlignment.Center
        };

        var alert = new Window
        {
            Title                = Loc.T("Face Lab"),
            Width                = 340,
            SizeToContent        = SizeToContent.Height,
            CanResize            = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new StackPanel
            {
                Margin = new Thickness(20),
                Spacing = 12,
                Children =
                {
                    new TextBlock
                    {
                        Text = Loc.T("Sign in to Pilot"),
                        FontSize = 14, FontWeight = FontWeight.SemiBold
                    },
                    new TextBlock
                    {
                        Text = Loc.T("Face detection runs against your Pilot people catalog. Connect to Pilot in the sidebar, then try again."),
                        FontSize = 12, TextWrapping = TextWrapping.Wrap
                    },
                    ok
                }
            }
        };
        ok.Click += (_, _) => alert.Close();
        // Shown modally over the owner and not awaited, so OpenFor returns straight away.
        alert.ShowDialog(owner);
    }
}
