/*
 * Runs the UI tests on Avalonia's headless platform with the program's own App (its styles and
 * theme) and Skia drawing, so the viewport's Skia rendering runs as in the program. Settings go to
 * a folder of the test run instead of the user's own.
 */
using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(BuildingSketcher2.Tests.TestApp))]

namespace BuildingSketcher2.Tests;

public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp()
    {
        var config = Path.Combine(Path.GetTempPath(), "bs2-tests-" + Environment.ProcessId);
        Directory.CreateDirectory(config);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
        Environment.SetEnvironmentVariable("APPDATA", config);
        return AppBuilder.Configure<App>()
            .UseSkia()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
    }
}
