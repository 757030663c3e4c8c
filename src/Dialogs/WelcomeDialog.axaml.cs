/*
 * First-run greeting with a support link that opens in the default browser when tapped. The Get
 * Started button, Enter or Escape close it.
 */
using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace BuildingSketcher2.Dialogs;

public partial class WelcomeDialog : Window
{
    public WelcomeDialog()
    {
        InitializeComponent();

        CoffeeLink.Tapped += (_, _) => OpenUrl("https://buymeacoffee.com/vendor");
        OkButton.Click += (_, _) => Close();

        KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter || e.Key == Key.Escape) Close();
        };
    }

    private static void OpenUrl(string url)
    {
        try
        {
            // UseShellExecute lets the operating system open the URL with its default handler.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch { }
    }
}
