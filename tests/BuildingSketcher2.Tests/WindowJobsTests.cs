/*
 * Save, export and settings as the main window runs them, with its own callbacks and dialogs.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using BuildingSketcher2.Core;
using BuildingSketcher2.Dialogs;
using BuildingSketcher2.Resources;
using BuildingSketcher2.ViewModels;
using BuildingSketcher2.Views;
using Xunit;

namespace BuildingSketcher2.Tests;

/// <summary>
/// Drives MainWindow and its dialogs headlessly: saving, reopening a saved project, exporting
/// through ExportDialog, confirming SettingsDialog, the first-start welcome and the About box's
/// licence. The tests share the static AppSettings.Current and set the flags they rely on before a
/// window is built, and they run work queued on the UI dispatcher with RunJobs before asserting.
/// </summary>
public class WindowJobsTests
{
    /// <summary>
    /// Both flags are set before construction, so the window opens without a welcome dialog or
    /// update request; a given view model replaces the window's own before Show.
    /// </summary>
    private static MainWindow Open(MainWindowViewModel? vm = null)
    {
        AppSettings.Current.HasShownWelcome = true;
        AppSettings.Current.CheckForUpdates = false;
        var window = new MainWindow();
        if (vm != null) window.DataContext = vm;
        window.Show();
        return window;
    }

    /// <summary>
    /// Raising Click directly skips pointer input; RunJobs then runs whatever the handler queued on
    /// the dispatcher, so the caller can assert at once.
    /// </summary>
    private static void Click(Window dialog, string button)
    {
        dialog.FindControl<Button>(button)!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
    }

    [AvaloniaFact]
    public void SavingToTheProjectFileWritesSidecarsClearsTheStarAndHeadsTheRecentList()
    {
        var vm = WorkflowTests.Rectified();
        var path = Path.Combine(Directory.CreateTempSubdirectory("bs2-save-").FullName, "house.json");
        vm.Project.ProjectFilePath = path;
        var window = Open(vm);
        Assert.StartsWith("*", vm.Title);

        vm.SaveProjectCommand.Execute(null);

        // The sidecar name drops the extension and appends -rectified.png: house.json gives
        // house-rectified.png in the same folder.
        Assert.True(File.Exists(path) && File.Exists(Path.ChangeExtension(path, null) + "-rectified.png"));
        // After saving, the title drops the star and names the file without its extension.
        Assert.Equal("BuildingSketcher2 — house", vm.Title);
        Assert.Equal(path, RecentProjectsManager.GetAll()[0]);
        window.Close();
    }

    [AvaloniaFact]
    public void OpeningASavedProjectRestoresPanesScaleRowsAndElements()
    {
        var vm = WorkflowTests.Measured();
        // A callback returning Windows replaces the name prompt, so AddLayer runs without a
        // dialog.
        vm.ShowLayerNameDialogAsync = _ => Task.FromResult<string?>("Windows");
        vm.AddLayerCommand.Execute(null);
        vm.StartDrawRectangleCommand.Execute(null);
        vm.CalibratedPane.ClickCommand.Execute(new(10, 10));
        vm.CalibratedPane.ClickCommand.Execute(new(30, 40));
        var path = Path.Combine(Directory.CreateTempSubdirectory("bs2-open-").FullName, "house.json");
        ProjectSerializer.Save(vm.Project, path);

        var opened = new MainWindowViewModel();
        opened.LoadProject(path);

        Assert.Equal((100, 50), (opened.CalibratedPane.Bitmap!.Width, opened.CalibratedPane.Bitmap.Height));
        Assert.Contains(opened.CalibratedPane, opened.VisiblePanes);
        Assert.Equal((50.0, 50.0), (opened.Project.PixelsPerMeterH, opened.Project.PixelsPerMeterV));
        // The expected value is formatted in the current culture, so its decimal separator follows
        // the culture the tests run in.
        Assert.Equal(("Door", $"{1.0:F3} m"), (opened.MeasurementsView[0].Label, opened.MeasurementsView[0].ValueText));
        Assert.Equal("Windows", Assert.Single(opened.LayersView).Name);
        Assert.Equal(Strings.ElementType_Rectangle, Assert.Single(opened.ElementsView).TypeText);
    }

    [AvaloniaFact]
    public void ExportThroughItsDialogWritesAllFormatsAndShowsTheChosenScale()
    {
        var window = Open();
        var unrectified = (MainWindowViewModel)window.DataContext!;
        // The window's own view model has nothing rectified, so export only sets a status message
        // and opens no dialog.
        unrectified.ExportCommand.Execute(null);
        Assert.Equal(Strings.Status_NothingToExport, unrectified.StatusMessage);

        var vm = WorkflowTests.Measured();
        window.DataContext = vm;
        vm.ExportCommand.Execute(null);
        var dialog = Assert.IsType<ExportDialog>(Assert.Single(window.OwnedWindows));
        // The out subfolder does not exist yet, so the export has to create it.
        var folder = Path.Combine(Directory.CreateTempSubdirectory("bs2-export-").FullName, "out");
        dialog.FindControl<TextBox>("FolderBox")!.Text = folder;
        dialog.FindControl<TextBox>("FilenameBox")!.Text = "facade";
        dialog.FindControl<TextBox>("ScaleBox")!.Text = "100";
        Click(dialog, "OkButton");

        Assert.All(new[] { ".png", ".svg", ".dxf" }, ext => Assert.True(File.Exists(Path.Combine(folder, "facade" + ext))));
        Assert.Equal(100, vm.Project.ModelScale);
        Assert.Equal(string.Format(Strings.Panel_ScaleFormat, 100), window.FindControl<TextBlock>("PropScale")!.Text);
        // At 1:100 the 1 m measurement is 1000 mm / 100 = 10.0 mm.
        Assert.Equal("10.0 mm", vm.MeasurementsView[0].ModelScaleText);
        // The second placeholder gets an empty value and trailing spaces are trimmed, so the
        // status only has to start with the fixed leading text.
        Assert.StartsWith(string.Format(Strings.Status_ExportComplete, folder, "").TrimEnd(), vm.StatusMessage);
        window.Close();
    }

    [AvaloniaFact]
    public void SettingsOkStoresTwoPointFormsWithItsButtonsInsideTheWindow()
    {
        AppSettings.Current.FormSizeTwoPoint = false;
        var window = Open();
        var dialog = new SettingsDialog();
        dialog.ShowDialog(window);
        Dispatcher.UIThread.RunJobs();
        var ok = dialog.FindControl<Button>("OkButton")!;
        // The bottom of OK, mapped into the dialog's coordinates, must lie within its client
        // height, so the button is not cut off.
        Assert.True(ok.TranslatePoint(new(0, ok.Bounds.Height), dialog)!.Value.Y <= dialog.ClientSize.Height);

        dialog.FindControl<CheckBox>("TwoPointCheckBox")!.IsChecked = true;
        Click(dialog, "OkButton");
        Assert.True(AppSettings.Current.FormSizeTwoPoint);
        window.Close();
    }

    [AvaloniaFact]
    public void WelcomeShowsOnlyOnTheFirstStart()
    {
        // The first window shows the welcome as an owned dialog; the second then shows none, so
        // the first start must record that the welcome was shown.
        AppSettings.Current.HasShownWelcome = false;
        AppSettings.Current.CheckForUpdates = false;
        var first = new MainWindow();
        first.Show();
        Dispatcher.UIThread.RunJobs();
        Assert.IsType<WelcomeDialog>(Assert.Single(first.OwnedWindows));

        var second = new MainWindow();
        second.Show();
        Dispatcher.UIThread.RunJobs();
        Assert.Empty(second.OwnedWindows);
        first.Close();
        second.Close();
    }

    [AvaloniaFact]
    public void AboutsLicenceButtonShowsTheLicenceInTheLanguageInUse()
    {
        var about = new AboutDialog();
        about.Show();
        Click(about, "LicenseButton");
        var licence = Assert.IsType<LicenseDialog>(Assert.Single(about.OwnedWindows));
        Assert.StartsWith("BuildingSketcher2 - Licence", licence.FindControl<TextBlock>("LicenseText")!.Text);

        UpdateAndLanguageTests.InGerman(() =>
            Assert.StartsWith("BuildingSketcher2 - Lizenz", new LicenseDialog().FindControl<TextBlock>("LicenseText")!.Text));
        about.Close();
    }
}
