using Avalonia;
using JalraVex.Localization;
using JalraVex.Services;
using System;

namespace JalraVex;
class Program
{
    // Initialization code. Don't use any Avalonia, third-party APIs or any
    // SynchronizationContext-reliant code before AppMain is called: things aren't initialized
    // yet and stuff might break.
    [STAThread]
    public static void Main(string[] args)
    {
        // On a fresh Linux account ~/.config or ~/Pictures may not exist yet; GetFolderPath then
        // returns "" and settings, logs and the library would land in the working directory.
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create);
        Environment.GetFolderPath(Environment.SpecialFolder.MyPictures, Environment.SpecialFolderOption.Create);
        // Früh auf FTX_UI_LANG reagieren — vor jeglichem Avalonia-Fenster.
        // Fehler werden bewusst still geschluckt.
        try
        {
            // Env-Var hat Vorrang (deterministisch für Tests/Tools), sonst Settings-Datei.
            string? lang = Environment.GetEnvironmentVariable("FTX_UI_LANG");
            // An empty variable counts as unset and falls back to the settings file.
            if (string.IsNullOrEmpty(lang))
            {
                lang = SettingsService.Load().UiLanguage;
            }
            Loc.Initialize(lang);
        }
        catch
        {
        }

        // --- Single-instance activation -------------------------------------------------------
        // When we are launched AGAIN with a pilot-web callback `jalravex://…` while we're already
        // running, the new process hands its argument over to the running one and exits, so the
        // callback arrives in the window the user already has open.
        string? activationUrl = SingleInstanceActivation.FindActivationUrl(args);
        bool primary = SingleInstanceActivation.TryBecomePrimary();
        if (!primary)
        {
            // A secondary instance without a callback URL, or whose hand-off fails within 3000 ms,
            // falls through and opens its own window instead of exiting.
            if (activationUrl != null && SingleInstanceActivation.SendToPrimary(activationUrl, 3000))
                return;                                            // the running instance takes over
        }

        // Only the primary listens, so a second window never competes for callbacks.
        if (primary)
        {
            // The listener runs off the UI thread, so callbacks are posted to the dispatcher; a
            // URL arriving before the app starts waits in the dispatcher queue.
            SingleInstanceActivation.StartListener(url =>
                Avalonia.Threading.Dispatcher.UIThread.Post(() => PilotWebAuth.HandleCallback(url)));
        }

        BuildAvaloniaApp()
            .StartWithClassicDesktopLifetime(args);

    }
    // Avalonia configuration, don't remove; also used by visual designer.
    public static AppBuilder BuildAvaloniaApp()
    {
        var builder = AppBuilder.Configure<App>()
            .UsePlatformDetect();
        var native = new AvaloniaNativePlatformOptions();
        // AvaloniaNativePlatformOptions only affects the native (macOS) backend; modes are tried
        // in order, so OpenGl falls back to Software, and FTX_RENDER=software skips OpenGl
        // entirely.
        native.RenderingMode = Environment.GetEnvironmentVariable("FTX_RENDER") == "software"
            ? new[] { AvaloniaNativeRenderingMode.Software }
            : new[] { AvaloniaNativeRenderingMode.OpenGl, AvaloniaNativeRenderingMode.Software };
        return builder.With(native).WithInterFont().LogToTrace();
    }
}
