/*
 * Lets the user pick a layer colour, starting from the current one. Result holds the choice as
 * "#RRGGBB" after OK, and stays null on Cancel or Escape.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;

namespace BuildingSketcher2.Dialogs;

public partial class ColorPickerDialog : Window
{
    public string? Result { get; private set; }

    public ColorPickerDialog() : this("#2196F3") { }

    public ColorPickerDialog(string currentHex)
    {
        InitializeComponent();
        // An unreadable current colour starts the picker at blue.
        Picker.Color = Color.TryParse(currentHex, out var color) ? color : Colors.Blue;
        OkButton.Click += (_, _) =>
        {
            var c = Picker.Color;
            Result = $"#{c.R:X2}{c.G:X2}{c.B:X2}";
            Close();
        };
        CancelButton.Click += (_, _) => Close();
        KeyDown += (_, e) => { if (e.Key == Key.Escape) Close(); };
    }
}
