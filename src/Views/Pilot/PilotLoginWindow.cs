/*
 * Modal sign-in dialog that does no authentication itself. The Sign In button reveals a waiting
 * note and hands off to PilotWebAuth.OpenBrowserLogin. From then on the dialog only watches the
 * shared AppState and closes with true once PilotConnected turns true. Cancel or Escape closes it
 * with false, and the state subscription lasts exactly as long as the window.
 */
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using JalraVex.AppCore;
using JalraVex.Localization;

namespace JalraVex.Views;

/// <summary>
/// Settings > Pilot > Connect: opens the browser sign-in and waits for its
/// jalravex-port:// callback (which PilotWebAuth handles). Closes with true
/// once the session is connected, false when cancelled.
/// </summary>
public sealed class PilotLoginWindow : Window
{
    private readonly AppState _state = AppState.Shared;

    public PilotLoginWindow()
    {
        Title = Loc.T("Connect to Pilot");
        Width = 380;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        // Hidden until Sign In is clicked; an alpha of 153 out of 255 makes the grey about 60%
        // opaque.
        var waiting = new TextBlock
        {
            Text = Loc.T("Waiting for the browser sign-in…"), IsVisible = false, FontSize = 11,
            Foreground = new SolidColorBrush(Color.FromArgb(153, 128, 128, 128)), TextWrapping = TextWrapping.Wrap,
        };
        // IsDefault lets Enter start the sign-in, and each click calls OpenBrowserLogin again.
        var signIn = new Button { Content = Loc.T("Sign In with Browser"), Padding = new Thickness(16, 6), IsDefault = true };
        signIn.Click += (_, _) =>
        {
            waiting.IsVisible = true;
            PilotWebAuth.OpenBrowserLogin();
        };
        // IsCancel makes Escape press this button, so Escape also answers false.
        var cancel = new Button { Content = Loc.T("Cancel"), Padding = new Thickness(12, 6), IsCancel = true };
        cancel.Click += (_, _) => Close(false);

        Content = new StackPanel
        {
            Margin = new Thickness(20), Spacing = 12,
            Children =
            {
                new TextBlock { Text = Loc.T("Connect to your Pilot account"), FontSize = 14, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap },
                new TextBlock { Text = Loc.T("The browser opens the Pilot sign-in page — you're most likely already signed in there."), FontSize = 11, TextWrapping = TextWrapping.Wrap },
                waiting,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right,
                    Children = { cancel, signIn },
                },
            },
        };

        // Unhooked on Closed, so the long-lived shared state does not keep holding a closed window
        // or keep calling into it.
        _state.PropertyChanged += OnStateChanged;
        Closed += (_, _) => _state.PropertyChanged -= OnStateChanged;
    }

    /// <summary>
    /// Only a PilotConnected change that leaves the flag true closes the dialog; a disconnect or
    /// any other property is ignored.
    /// </summary>
    private void OnStateChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(AppState.PilotConnected) && _state.PilotConnected) Close(true);
    }
}
