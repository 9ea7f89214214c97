using System;
using System.IO;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using JalraVex.AppCore;
using JalraVex.Localization;
using JalraVex.Services;
using JalraVex.Services.C2pa;

namespace JalraVex;

public class App : Application
{
    /// <summary>C2PA tool status text. "Checking…" until
    /// the startup verification finishes.</summary>
    public static string C2paStartupStatus { get; private set; } = "Checking…";

    /// <summary>Appends a crash record to error.log in the application data folder.
    /// Never throws.</summary>
    internal static void DumpCrash(string source, object? ex)
    {
        try { File.AppendAllText(

            ErrorLogPath(),
            $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{source}] {ex}\n\n"); } catch { }
    }

    /// <summary>error.log in the application data folder, which is created when missing.</summary>
    internal static string ErrorLogPath()
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "JalraVex");
        Directory.CreateDirectory(dir);
        return Path.Combine(dir, "error.log");
    }

    private bool _shuttingDown;
    /// <summary>Flush dirty rating/label edits before the window goes away — on close
    /// we cancel the shutdown, save, then shut down for real.</summary>
    private void OnShutdownRequested(object? sender, ShutdownRequestedEventArgs e)
    {
        // Set just before the second Shutdown call, so the ShutdownRequested it raises goes
        // through instead of being cancelled again, which would loop forever.
        if (_shuttingDown) return;
        // Only a classic desktop lifetime has a Shutdown to call again later.
        if (sender is not IClassicDesktopStyleApplicationLifetime desktop) return;

        // Cancel this first request; the real shutdown happens after the flush below.
        e.Cancel = true;
        Dispatcher.UIThread.InvokeAsync(async () =>
        {
            // A failed flush is swallowed so the app still closes; those edits are lost.
            try { await JalraVex.AppCore.AppState.Shared.FlushDirtyMetadataAsync(); }
            catch { }
            _shuttingDown = true;
            desktop.Shutdown();
        });
    }

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
        // The shared control styles (segment pills, toolbar buttons, sidebar, IPTC fields) are
        // added after FluentTheme so they override it.
        CompiledAvaloniaXaml.wj.elc(
            Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.CreateRootServiceProviderV3(null), Styles);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        Name = "JalraVex";

        // ── Global crash net ───────────────────────────────────────────────

        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            DumpCrash("AppDomain", e.ExceptionObject);
        };

        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            DumpCrash("UnobservedTask", e.Exception);
            // Marks the exception as observed once it has been logged.
            e.SetObserved();
        };

        Dispatcher.UIThread.UnhandledException += (_, e) =>
        {
            // Marking it handled stops a UI-thread exception from ending the process.
            e.Handled = true; // keep the app alive; log instead of dying
            Console.WriteLine($"[FTX] UNHANDLED: {e.Exception}");
            try
            {
                File.AppendAllText(
                    ErrorLogPath(),
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {e.Exception}\n\n");
            }
            catch { }
            AppState.Shared.StatusMessage = "Error: " + e.Exception.Message;
        };

        SkinService.ApplyFromSettings(); // user skin folders → DynamicResource bindings

        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.MainWindow = new MainWindow();
            AppState.Shared.RestorePilotSession();
            // Must follow creating the window, since it sets that window's own flow direction.
            if (Loc.IsRtl) desktop.MainWindow.FlowDirection =
                        Avalonia.Media.FlowDirection.RightToLeft;
            desktop.ShutdownRequested += OnShutdownRequested;

            // Register the URL scheme and handle a callback link passed as a
            // command-line argument.
            PilotWebAuth.RegisterWindowsScheme();
            var args = desktop.Args;
            if (args != null && args.Length > 0)
            {
                // Only the first argument with this scheme is used; the match ignores case.
                var url = System.Linq.Enumerable.FirstOrDefault(args, s =>
                    s.StartsWith("jalravex-port://", StringComparison.OrdinalIgnoreCase));
                // Post queues the callback, so it runs after this startup method has finished.
                if (url != null)
                    Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                        PilotWebAuth.HandleCallback(url));
            }
        }

        // C2PA: clear leftover work files, verify the bundled tool, then provision (after the
        // saved Pilot session is back, since enrolment needs the sign-in).
        _ = Task.Run(async () =>
        {
            C2paManager.SweepWorkRoot();
            // Written from a pool thread; readers see "Checking…" until this completes.
            C2paStartupStatus = await C2paManager.VerifyToolAsync();
            await C2paProvisioner.EnsureProvisionedAsync();
        });

        // Protocol activation delivers the callback link.
        if (TryGetFeature(typeof(IActivatableLifetime)) is IActivatableLifetime activatable)
        {
            activatable.Activated += (_, e) =>
            {
                if (e is ProtocolActivatedEventArgs p)
                    Dispatcher.UIThread.Post(() =>
                        PilotWebAuth.HandleCallback(p.Uri.ToString()));
            };
        }

        base.OnFrameworkInitializationCompleted();
    }
}
