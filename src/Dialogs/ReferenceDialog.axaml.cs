/*
 * Asks for a positive length and exposes it as Result. OK and Enter both run TryConfirm, which
 * closes only on a valid value, while Cancel and Escape close with Result left null.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using BuildingSketcher2.Resources;
using System;
using System.Globalization;

namespace BuildingSketcher2.Dialogs;

public partial class ReferenceDialog : Window
{
    /// <summary>Введённая длина; null, если пользователь отменил.</summary>
    public double? Result { get; private set; }

    public ReferenceDialog(string? prompt = null)
    {
        InitializeComponent();
        PromptText.Text = prompt ?? Strings.Reference_DefaultPrompt;

        OkButton.Click += OnOk;
        CancelButton.Click += OnCancel;
        LengthBox.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter) TryConfirm();
            if (e.Key == Key.Escape) Close();
        };

        Opened += (_, _) => LengthBox.Focus();
    }

    void OnOk(object? sender, RoutedEventArgs e) => TryConfirm();
    void OnCancel(object? sender, RoutedEventArgs e) { Result = null; Close(); }

    void TryConfirm()
    {
        // Commas become dots so either decimal mark parses under the invariant culture: "2,5"
        // becomes "2.5" and yields 2.5.
        var txt = (LengthBox.Text ?? "").Replace(',', '.');
        // Zero and negative values fail the v > 0 check.
        if (double.TryParse(txt, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) && v > 0)
        {
            Result = v;
            Close();
        }
        else
        {
            // Bad input keeps the dialog open and adds the has-error style class to the box.
            LengthBox.Classes.Add("has-error");
        }
    }
}
