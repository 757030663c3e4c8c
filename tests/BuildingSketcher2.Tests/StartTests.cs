/*
 * The program's start: the main window opens with its own view model, wired as the window wires it.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using BuildingSketcher2.Core;
using BuildingSketcher2.ViewModels;
using BuildingSketcher2.Views;
using Xunit;

namespace BuildingSketcher2.Tests;

public class StartTests
{
    [AvaloniaFact]
    public void MainWindowOpensWithItsViewModel()
    {
        AppSettings.Current.CheckForUpdates = false;
        var window = new MainWindow();
        window.Show();

        var vm = Assert.IsType<MainWindowViewModel>(window.DataContext);
        var panes = window.FindControl<ItemsControl>("PanesItemsControl")!;
        Assert.Same(vm.VisiblePanes, panes.ItemsSource);
        Assert.NotNull(window.FindControl<MenuItem>("RecentProjectsMenu"));
        window.Close();
    }
}
