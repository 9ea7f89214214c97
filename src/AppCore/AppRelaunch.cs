/*
 * Restarts the application in a chosen UI language by launching the current executable again with
 * FTX_UI_LANG set, then asking the desktop lifetime to shut this instance down.
 */
using System;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;

namespace JalraVex.AppCore;

public static class AppRelaunch
{
    public const string LangEnvVar = "FTX_UI_LANG";

    /// <summary>Start a new instance with the chosen UI language and close this one.</summary>
    public static void RelaunchForLanguage(string langCode)
    {
        var exe = Environment.ProcessPath;
        if (string.IsNullOrEmpty(exe)) return;
        try
        {
            var psi = new System.Diagnostics.ProcessStartInfo
            {
                FileName = exe,
                UseShellExecute = false,
                Environment = { [LangEnvVar] = string.IsNullOrEmpty(langCode) ? "system" : langCode },
            };
            System.Diagnostics.Process.Start(psi);
        }
        catch { return; }

        // Reached only if Process.Start did not throw, so a failed launch keeps this instance
        // open; the shutdown is posted to the UI thread.
        if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            Dispatcher.UIThread.Post(() => desktop.Shutdown());
    }
}
