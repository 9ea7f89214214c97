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
