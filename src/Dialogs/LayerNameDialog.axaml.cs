/*
 * Asks for a layer name, with optional prefilled text and title, and exposes the trimmed name as
 * Result, or null on Cancel or Escape.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using BuildingSketcher2.Resources;

namespace BuildingSketcher2.Dialogs;

public partial class LayerNameDialog : Window
{
    public string? Result { get; private set; }

    public LayerNameDialog(string prefill = "", string? title = null)
    {
        InitializeComponent();
        // A null title falls back to the resource default.
        Title = title ?? Strings.LayerName_Title;
        NameBox.Text = prefill;
        OkButton.Click += OnOk;
        CancelButton.Click += OnCancel;
        NameBox.KeyDown += (_, e) => {
            if (e.Key == Avalonia.Input.Key.Enter) Confirm();
            if (e.Key == Avalonia.Input.Key.Escape) Close();
        };
        Opened += (_, _) => NameBox.Focus();
    }

    private void OnOk(object? sender, RoutedEventArgs e) => Confirm();
    private void OnCancel(object? sender, RoutedEventArgs e)
    {
        Result = null;
        Close();
    }
    private void Confirm()
    {
        // Blank or whitespace-only input gives null and keeps the window open; otherwise
        // surrounding spaces are trimmed, so "  Walls " becomes "Walls".
        Result = string.IsNullOrWhiteSpace(NameBox.Text) ? null : NameBox.Text.Trim();
        if (Result != null) Close();
    }
}
