/*
 * Shows a licence text read from the app's Avalonia assets in a window that closes on its button
 * or Escape. The constructor fills the text block once through LoadLicense. LoadLicense picks the
 * German file when the UI language code is "de" and the English file otherwise, and retries with
 * English if the German read throws. Any final failure is shown as a formatted error message in
 * place of the licence.
 */
using System;
using System.IO;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform;
using BuildingSketcher2.Resources;

namespace BuildingSketcher2.Dialogs;

public partial class LicenseDialog : Window
{
    public LicenseDialog()
    {
        InitializeComponent();
        LicenseText.Text = LoadLicense();
        CloseButton.Click += (_, _) => Close();
        KeyDown += (_, e) => { if (e.Key == Key.Escape) Close(); };
    }

    /// <summary>Liest die zur aktuellen UI-Sprache passende Lizenzdatei (DE bzw. Fallback EN) aus den Assets.</summary>
    private static string LoadLicense()
    {
        var fileName = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "de"
            ? "LICENSE_DE.txt"
            : "LICENSE_EN.txt";
        try
        {
            return ReadLicenseAsset(fileName);
        }
        catch (Exception) when (fileName != "LICENSE_EN.txt")
        {
            try { return ReadLicenseAsset("LICENSE_EN.txt"); }
            catch (Exception ex2) { return string.Format(Strings.License_LoadFailed, ex2.Message); }
        }
        catch (Exception ex)
        {
            // This is reached only when the English file failed on the first try, so no second
            // attempt is made.
            return string.Format(Strings.License_LoadFailed, ex.Message);
        }
    }

    private static string ReadLicenseAsset(string fileName)
    {
        using var stream = AssetLoader.Open(new Uri($"avares://BuildingSketcher2/Assets/{fileName}"));
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }
}
