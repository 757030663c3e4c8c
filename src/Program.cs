/*
 * Entry point: builds the Avalonia application for the desktop and runs it with a classic
 * lifetime, so the main window's closing ends the program.
 */
using Avalonia;

namespace BuildingSketcher2;

internal static class Program
{
    [STAThread]
    public static void Main(string[] args) =>
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UsePlatformDetect().LogToTrace();
}
