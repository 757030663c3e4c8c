/*
 * Copies the shared AppSettings.Current values into the dialog's controls on construction, then
 * writes them back and calls Save only when OK is clicked; Cancel closes without touching the
 * settings.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using BuildingSketcher2.Core;

namespace BuildingSketcher2.Dialogs;

public partial class SettingsDialog : Window
{
    public SettingsDialog()
    {
        InitializeComponent();

        // Populate controls from current settings
        TwoPointCheckBox.IsChecked = AppSettings.Current.FormSizeTwoPoint;
        CheckForUpdatesCheckBox.IsChecked = AppSettings.Current.CheckForUpdates;
        // Any stored language other than "de" selects index 0, the English item.
        LanguageComboBox.SelectedIndex = AppSettings.Current.Language == "de" ? 1 : 0;
        VersionText.Text = AppVersion.Full;

        OkButton.Click += OnOk;
        CancelButton.Click += OnCancel;
    }

    private void OnOk(object? sender, RoutedEventArgs e)
    {
        // A null (indeterminate) checkbox state is stored as false.
        AppSettings.Current.FormSizeTwoPoint = TwoPointCheckBox.IsChecked ?? false;
        AppSettings.Current.CheckForUpdates = CheckForUpdatesCheckBox.IsChecked ?? false;

        // If no item is selected, the stored language stays unchanged.
        if (LanguageComboBox.SelectedItem is ComboBoxItem item)
            AppSettings.Current.Language = (string)item.Tag!;

        AppSettings.Current.Save();
        Close();
    }

    private void OnCancel(object? sender, RoutedEventArgs e) => Close();
}
