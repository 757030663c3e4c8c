/*
 * Tells the user a newer release exists, building the message from the given update details and
 * AppVersion.Full. Download opens the download page in the default browser and closes the dialog,
 * while Later or Escape just close it.
 */
using System;
using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Input;
using BuildingSketcher2.Core;
using BuildingSketcher2.Resources;

namespace BuildingSketcher2.Dialogs;

public partial class UpdateAvailableDialog : Window
{
    private const string DownloadPageUrl = "https://www.vendor.example/download/";

    public UpdateAvailableDialog(UpdateInfo update)
    {
        InitializeComponent();

        // Build is appended only when it holds an int, e.g. Version 2.2 with Build 90 gives "2.2
        // (Build 90)", otherwise just "2.2".
        var newVersion = update.Build is int build
            ? $"{update.Version} (Build {build})"
            : update.Version;
        MessageText.Text = string.Format(Strings.UpdateAvailable_Message, AppVersion.Full, newVersion);

        DownloadButton.Click += (_, _) =>
        {
            OpenUrl(DownloadPageUrl);
            Close();
        };
        LaterButton.Click += (_, _) => Close();

        KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape) Close();
        };
    }

    private static void OpenUrl(string url)
    {
        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch { }
    }
}
