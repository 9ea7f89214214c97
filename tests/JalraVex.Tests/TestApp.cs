using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(JalraVex.Tests.TestApp))]
// One AppState.Shared and one UI thread for every test: window tests replace the shared state, so
// tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace JalraVex.Tests;

/// <summary>Starts the program's own App headless for the window tests.</summary>
public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

/// <summary>Paths and ports the tests share.</summary>
public static class TestEnv
{
    /// <summary>A stand-in under stubs/ of this checkout.</summary>
    public static string Stub(string relative, [System.Runtime.CompilerServices.CallerFilePath] string here = "") =>
        Path.GetFullPath(Path.Combine(Path.GetDirectoryName(here)!, "..", "..", "stubs", relative));

    /// <summary>A loopback port nothing listens on right now.</summary>
    public static int FreePort()
    {
        var l = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        l.Start();
        int port = ((System.Net.IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    /// <summary>Runs exiftool (Debian) and returns what it printed, trimmed.</summary>
    public static string ExifTool(params string[] args)
    {
        var psi = new System.Diagnostics.ProcessStartInfo("exiftool") { RedirectStandardOutput = true };
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = System.Diagnostics.Process.Start(psi)!;
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return output.Trim();
    }
}
