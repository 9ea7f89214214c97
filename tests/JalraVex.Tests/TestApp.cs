using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(JalraVex.Tests.TestApp))]

namespace JalraVex.Tests;

/// <summary>Starts the program's own App headless for the window tests.</summary>
public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
