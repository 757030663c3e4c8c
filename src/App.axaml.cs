/*
 * Application class: loads the styles of App.axaml, applies the stored language and opens the main
 * window once the framework has started.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using BuildingSketcher2.Core;
using BuildingSketcher2.Views;

namespace BuildingSketcher2;

public partial class App : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        ApplyLanguage(AppSettings.Current.Language);
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            desktop.MainWindow = new MainWindow();
        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>Sets the UI culture that Strings and the Licence dialog read; none keeps the system's.</summary>
    public static void ApplyLanguage(string? language)
    {
        if (string.IsNullOrEmpty(language)) return;
        CultureInfo.CurrentUICulture = CultureInfo.DefaultThreadCurrentUICulture = new CultureInfo(language);
    }
}
