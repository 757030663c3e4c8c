/*
 * Collects export settings in a modal window. The constructor seeds the boxes and wires the
 * buttons, Browse fills the folder box from the system folder picker, and Export turns the entries
 * into an ExportOptions stored in Result before closing. Result stays null unless Export is
 * pressed, so callers check it after the window closes.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using BuildingSketcher2.Resources;
using System;

namespace BuildingSketcher2.Dialogs;

public partial class ExportDialog : Window
{
    public ExportOptions? Result { get; private set; }

    public ExportDialog() : this(null, null, 50) { }

    public ExportDialog(string? defaultFolder, string? defaultFilename, int defaultScale)
    {
        InitializeComponent();
        FolderBox.Text = defaultFolder ?? "";
        FilenameBox.Text = defaultFilename ?? "export";
        ScaleBox.Text = defaultScale.ToString();
        OkButton.Click += OnOk;
        CancelButton.Click += OnCancel;
        BrowseButton.Click += OnBrowse;
    }

    private async void OnBrowse(object? sender, RoutedEventArgs e)
    {
        var topLevel = GetTopLevel(this);
        if (topLevel == null) return;
        var folder = await topLevel.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = Strings.Export_BrowseFolderTitle,
            AllowMultiple = false
        });
        // The picker returns an empty list when dismissed, and a non-local folder yields no path,
        // which clears the box so Export falls back to the desktop.
        if (folder.Count > 0)
            FolderBox.Text = folder[0].TryGetLocalPath() ?? "";
    }

    private void OnOk(object? sender, RoutedEventArgs e)
    {
        var folder = FolderBox.Text?.Trim() ?? "";
        // An all-whitespace entry trims to an empty string and is caught below.
        var filename = FilenameBox.Text?.Trim() ?? "export";
        // "abc", "0" or "-3" all become 50, while "120" stays 120.
        if (!int.TryParse(ScaleBox.Text, out var scale) || scale <= 0)
            scale = 50;
        if (string.IsNullOrEmpty(folder))
            folder = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
        if (string.IsNullOrEmpty(filename))
            filename = "export";
        // IsChecked is nullable, so only an explicit true selects a format.
        Result = new ExportOptions(folder, filename, scale, PngCheck.IsChecked == true, SvgCheck.IsChecked == true, DxfCheck.IsChecked == true);
        Close();
    }

    private void OnCancel(object? sender, RoutedEventArgs e)
    {
        Result = null;
        Close();
    }
}
