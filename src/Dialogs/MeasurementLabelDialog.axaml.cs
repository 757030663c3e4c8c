/*
 * Asks for a measurement label in one text box, prefilled by the caller, and closes with the
 * chosen value in Result. OK and Enter both go through Confirm, and Cancel sets Result to null.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using BuildingSketcher2.Resources;

namespace BuildingSketcher2.Dialogs;

/// <summary>
/// Dialog zur Eingabe einer benutzerdefinierten Bemaßungs-Bezeichnung.
/// Liefert <see cref="Result"/> = eingegebener Text (getrimmt) bzw. die Standard-Bezeichnung,
/// wenn das Feld leer blieb, und <c>null</c>, wenn der Dialog abgebrochen wurde.
/// </summary>
public partial class MeasurementLabelDialog : Window
{
    public string? Result { get; private set; }

    public MeasurementLabelDialog(string prefill = "")
    {
        InitializeComponent();
        LabelBox.Text = prefill;
        OkButton.Click += OnOk;
        CancelButton.Click += OnCancel;
        LabelBox.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter) Confirm();
            // Escape closes without assigning Result, so it stays null because Result is only set
            // right before closing.
            if (e.Key == Key.Escape) Close();
        };
        Opened += (_, _) => LabelBox.Focus();
    }

    private void OnOk(object? sender, RoutedEventArgs e) => Confirm();

    private void OnCancel(object? sender, RoutedEventArgs e)
    {
        Result = null;
        Close();
    }

    private void Confirm()
    {
        // For example, input "   " yields the default label, while "  Wall A " becomes "Wall A".
        Result = string.IsNullOrWhiteSpace(LabelBox.Text)
            ? Strings.MeasurementLabel_DefaultLabel
            : LabelBox.Text.Trim();
        Close();
    }
}
