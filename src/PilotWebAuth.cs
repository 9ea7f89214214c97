/*
 * Signs the app in to Pilot through the system browser and a custom URL scheme. OpenBrowserLogin
 * opens a login page that is told to call back on Scheme. The callback URL is later handed to
 * HandleCallback, which stores the token, fetches the profile on a background task and publishes
 * the session to AppState on the UI thread. On unpackaged Windows builds, RegisterWindowsScheme
 * writes per-user registry keys so the OS launches this executable with the callback URL as its
 * argument.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Web;
using Avalonia.Threading;
using JalraVex.Services;
using JalraVex.AppCore;

namespace JalraVex
{
    public static class PilotWebAuth
    {
        public const string Scheme = "jalravex-port";

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetCurrentPackageFullName(ref int packageFullNameLength, char[] packageFullName);

        public static void OpenBrowserLogin()
        {
            var platform = OperatingSystem.IsWindows() ? "JalraVex Windows" : "FTX Port macOS";
            var dev = OperatingSystem.IsWindows() ? "web" : "macos";
            var url = $"https://auth.example/webhooks/ftx-auth.php?callback_scheme={Uri.EscapeDataString(Scheme)}&app={Uri.EscapeDataString("JalraVex Port")}&device_name={Uri.EscapeDataString(platform)}&platform={dev}";
            try
            {
                // UseShellExecute makes the URL open in the default browser instead of being run
                // as a program path; a launch failure only updates the status message.
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                AppState.Shared.StatusMessage = "Could not open browser: " + ex.Message;
            }
        }

        public static void HandleCallback(string url)
        {
            Uri uri;
            try
            {
                uri = new Uri(url);
            }
            catch
            {
                // Malformed URLs are dropped silently.
                return;
            }

            if (!uri.Scheme.Equals(Scheme, StringComparison.OrdinalIgnoreCase)) return;
            if (uri.Host != "auth") return;

            NameValueCollection q = HttpUtility.ParseQueryString(uri.Query);
            string token = q["token"];
            string userName = q["user_name"];
            // A missing or empty token ends handling; user_name may still be null here.
            if (string.IsNullOrEmpty(token)) return;

            AppState.Shared.StatusMessage = "Connecting to Pilot…";
            PilotApiClient.Token = token;

            Task.Run(async () =>
            {
                try
                {
                    PilotApiClient.MeResult me = await PilotApiClient.GetMeAsync();
                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        // The display name falls back to user_name from the callback, then to
                        // "Connected".
                        AppState.Shared.SetPilotSession(me.DisplayName ?? userName ?? "Connected",
                            token, me.Companies);
                        AppState.Shared.StatusMessage = "Connected to Pilot as " + (me.DisplayName ?? userName);
                    });
                }
                catch (Exception ex)
                {
                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        // If the profile fetch fails, the session is still set with the token and
                        // an empty company list.
                        AppState.Shared.SetPilotSession(userName ?? "Connected", token, new List<PilotCompany>());
                        AppState.Shared.StatusMessage = "Connected to Pilot (profile fetch failed: " + ex.Message + ")";
                    });
                }
            });
        }

        public static bool IsPackaged
        {
            get
            {
                if (!OperatingSystem.IsWindows()) return false;
                try
                {
                    int len = 0;
                    // The call uses a zero length and a null buffer; any result other than 15700
                    // counts as packaged, and a throwing call counts as unpackaged.
                    return GetCurrentPackageFullName(ref len, null) != 15700;
                }
                catch
                {
                    return false;
                }
            }
        }

        public static void RegisterWindowsScheme()
        {
            if (!OperatingSystem.IsWindows()) return;
            if (IsPackaged) return;

            try
            {
                string exe = Environment.ProcessPath ?? "";
                // Nothing is registered if the process path is unknown.
                if (exe.Length == 0) return;

                using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + Scheme);
                key.SetValue("", "URL:JalraVex Port Pilot Auth");
                // The empty "URL Protocol" value marks the key as a URL protocol handler.
                key.SetValue("URL Protocol", "");
                using var shell = key.CreateSubKey(@"shell\open\command");
                // The shell replaces %1 with the full callback URL, so it reaches the app as one
                // quoted argument; any registry error is ignored.
                shell.SetValue("", "\"" + exe + "\" \"%1\"");
            }
            catch
            {
                // ignore
            }
        }
    }
}
