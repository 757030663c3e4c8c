using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using BuildingSketcher2.Core;
using BuildingSketcher2.Resources;
using System;
using System.Diagnostics;

namespace BuildingSketcher2.Dialogs;

public partial class AboutDialog : Window
{
    public AboutDialog()
    {
        InitializeComponent();
        VersionText.Text    = AppVersion.Full;
        // The upper year comes from the local clock, so the range stays current without edits.
        CopyrightText.Text  = $"© 2025–{DateTime.Now.Year} Ralsara, TelraVan";

        WebsiteLink.Tapped += (_, _) => OpenUrl("https://ralsara.example");
        EmailLink  .Tapped += (_, _) => OpenUrl("mailto:info@ralsara.example");
        CoffeeLink .Tapped += (_, _) => OpenUrl("https://buymeacoffee.com/ralsara");

        LicenseButton.Click += async (_, _) =>
        {
            var dlg = new LicenseDialog();
            // Opens the licence window modally over this one.
            await dlg.ShowDialog(this);
        };

        OkButton.Click += (_, _) => Close();

        KeyDown += (_, e) =>
        {
            if (e.Key == Avalonia.Input.Key.Enter || e.Key == Avalonia.Input.Key.Escape)
                Close();
        };
    }

    private static void OpenUrl(string url)
    {
        // UseShellExecute lets the OS choose the handler for web and mailto links. Any failure is
        // swallowed, so a tap never raises.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch { /* ignore if no browser available */ }
    }
}
