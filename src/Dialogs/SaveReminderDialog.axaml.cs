/*
 * Shown on every fifth save: names the file just saved and repeats the support link of the
 * welcome dialog. OK, Enter or Escape close it.
 */
using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Input;

namespace BuildingSketcher2.Dialogs;

public partial class SaveReminderDialog : Window
{
    public SaveReminderDialog() : this("") { }

    public SaveReminderDialog(string savedPath)
    {
        InitializeComponent();
        PathText.Text = savedPath;

        CoffeeLink.Tapped += (_, _) => OpenUrl("https://buymeacoffee.com/vendor");
        OkButton.Click += (_, _) => Close();

        KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter || e.Key == Key.Escape) Close();
        };
    }

    private static void OpenUrl(string url)
    {
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch { }
    }
}
