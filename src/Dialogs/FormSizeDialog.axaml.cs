/*
 * Collects a sheet width and height as positive numbers and exposes them as Result, which stays
 * null if the window closes through Cancel or Escape. Enter in either box and the OK button go
 * through the same validation, which closes the window only when both values parse.
 */
using System;
using System.Globalization;
using Avalonia.Controls;
using Avalonia.Interactivity;
using BuildingSketcher2.Core;
using BuildingSketcher2.Resources;

namespace BuildingSketcher2.Dialogs;

public partial class FormSizeDialog : Window
{
    /// <summary>
    /// Set only by TryConfirm after both fields pass; otherwise null.
    /// </summary>
    public FormSize? Result { get; private set; }

    public FormSizeDialog()
    {
        InitializeComponent();
        OkButton.Click += OnOk;
        CancelButton.Click += OnCancel;

        WidthBox.KeyDown += (_, e) =>
        {
            if (e.Key == Avalonia.Input.Key.Enter) TryConfirm();
            if (e.Key == Avalonia.Input.Key.Escape) Close();
        };
        HeightBox.KeyDown += (_, e) =>
        {
            if (e.Key == Avalonia.Input.Key.Enter) TryConfirm();
            if (e.Key == Avalonia.Input.Key.Escape) Close();
        };

        Opened += (_, _) => WidthBox.Focus();
    }

    private void OnOk(object? sender, RoutedEventArgs e) => TryConfirm();
    private void OnCancel(object? sender, RoutedEventArgs e)
    {
        Result = null;
        Close();
    }

    private void TryConfirm()
    {
        // Both fields are parsed before either is checked, so one attempt marks every invalid box
        // at once.
        var okWidth = TryParsePositive(WidthBox.Text, out var width);
        var okHeight = TryParsePositive(HeightBox.Text, out var height);
        if (!okWidth) WidthBox.Classes.Add("has-error");
        if (!okHeight) HeightBox.Classes.Add("has-error");
        if (okWidth && okHeight)
        {
            Result = new FormSize(width, height);
            Close();
        }
    }

    private static bool TryParsePositive(string? text, out double value)
    {
        value = 0;
        if (string.IsNullOrWhiteSpace(text)) return false;
        // Commas become dots and the invariant culture is used, so "2,5" reads as 2.5 whatever the
        // system locale.
        if (!double.TryParse(text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value)) return false;
        // Zero and negatives are rejected: "0" parses to 0 and returns false.
        return value > 0;
    }
}
