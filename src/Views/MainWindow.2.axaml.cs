/*
 * Code-behind for the main window: it builds the view model, keeps the properties panel in step
 * with the selected image pane, and answers menu clicks by opening file, folder, settings and
 * measure dialogs and passing the results to the view model. Pane and element property changes all
 * lead to RefreshProperties, and most handlers call it after a view-model action so the panel
 * shows the new state. A confirmed measure dialog becomes a ChangeMeasureCommand run through the
 * view model's Execute. Interpretation reads corners from a row and applies them, either for one
 * row followed by its dialog or for every eligible row of the selected pane.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Platform.Storage;
using BuildingSketcher2.Resources;
using BuildingSketcher2.ViewModels;

namespace BuildingSketcher2.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();

        var vm = new MainViewModel();
        // The view model becomes the DataContext only after InitializeComponent, so the XAML
        // bindings resolve against it once it is set.
        DataContext = vm;

        SetupAccelerators(vm);

        // Wire property panel bindings whenever the selected pane changes.
        vm.PropertyChanged += (_, e) =>
        {
            // Only SelectedPane changes raised after this subscription rewire the panel; other
            // property names are ignored.
            if (e.PropertyName == nameof(MainViewModel.SelectedPane))
                WireSelectedPaneProperties(vm.SelectedPane);
        };

        // Set the initial mode indicator in the status bar.
        UpdateModeIndicator(InputMode.SourceEdit);
    }

    /// <summary>
    /// Moves the change subscriptions from the panes in _panes to the newly selected pane, so the
    /// panel follows one pane at a time.
    /// </summary>
    private void WireSelectedPaneProperties(ImagePane? pane)
    {
        // Unhook previous pane's PropertyChanged
        foreach (var p in _panes)
        {
            // Handlers are removed before new ones are added, so selecting the same pane twice
            // never leaves it subscribed twice.
            p.PropertyChanged -= OnPanePropertyChanged;
            p.Element.PropertyChanged -= OnPanePropertyChanged;
        }

        // When no pane is selected, the first previously watched pane stays watched; this needs
        // _panes to hold at least one pane.
        _panes = pane == null ? new[] { _panes[0] } : new[] { pane };

        foreach (var p in _panes)
        {
            // Both the pane and its Element are watched, because a change on either one affects
            // what the properties panel shows.
            p.PropertyChanged += OnPanePropertyChanged;
            p.Element.PropertyChanged += OnPanePropertyChanged;
        }

        RefreshProperties();
    }

    private void OnPanePropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        => RefreshProperties();

    // =========================================================================
    // Menu handlers
    // =========================================================================

    /// <summary>Fires when a measure/picture row is selected — show the properties dialog.</summary>
    internal void OnRowSelected(MeasurementRow row)
    {
        // Rows that lack a dialog or have no properties are ignored, and the selection is left
        // unchanged.
        if (row.HasDialog && row.HasProperties)
        {
            _viewModel.SelectedRow = row;
            ShowMeasureProperties();
        }
    }

    private void ShowMeasureProperties()
    {
        if (_viewModel.SelectedRow == null) return;
        // The task is discarded, so the caller returns at once while the dialog stays open.
        _ = ShowMeasureDialogAsync(_viewModel.SelectedRow);
    }

    private async System.Threading.Tasks.Task ShowMeasureDialogAsync(MeasurementRow row)
    {
        // Checked again because ShowMeasureProperties can be reached from interpretation without
        // the caller testing these flags.
        if (!row.HasDialog || !row.HasProperties) return;

        var dlg = new MeasurePropertiesWindow(row);
        // A null result (window closed) and false are both treated as a cancel, and nothing is
        // changed.
        var result = await dlg.ShowDialog<bool?>(this);
        if (result != true) return;

        // Apply via the undo stack
        var cmd = new Commands.ChangeMeasureCommand(
            row, dlg.SelectedFacade, dlg.ModelLength,
            dlg.DefaultModelLength, dlg.ModelLengthIsOverridden,
            _viewModel.SelectedPane!);
        // The dialog's facade and length values, plus the pane, go into one command; the
        // SelectedPane! operator assumes a pane is selected at this point.
        _viewModel.Execute(cmd);
        RefreshProperties();
    }

    private async void OnOpenImage(object? sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = Strings.Dialog_OpenImageTitle,
            AllowMultiple = false,
            Filters = new System.Collections.Generic.List<FileDialogFilter>
            {
                new()
                {
                    Name = Strings.Dialog_OpenImageFilter,
                    Extensions = new System.Collections.Generic.List<string>
                    {
                        "jpg","jpeg","png","bmp","gif","tif","tiff","pbi"
                    }
                },
                new() { Name = Strings.Dialog_AllFiles, Extensions = new() { "*" } }
            }
        };

        var paths = await dialog.ShowAsync(this);
        // A null result or an empty array both mean the user cancelled.
        if (paths == null || paths.Length == 0) return;

        try
        {
            // Only the first path is used, since AllowMultiple is false; if LoadImage throws,
            // RefreshProperties is skipped and the message goes to the status bar.
            _viewModel.LoadImage(paths[0]);
            RefreshProperties();
        }
        catch (Exception ex)
        {
            // Show inline in the status bar rather than a dialog box
            _viewModel.PixelInfo = $"✕ {ex.Message}";
        }
    }

    private async void OnSaveProject(object? sender, RoutedEventArgs e)
    {
        var dialog = new SaveFileDialog
        {
            Title = Strings.Dialog_SaveProjectTitle,
            DefaultExtension = "bsk2",
            Filters = new System.Collections.Generic.List<FileDialogFilter>
            {
                new() { Name = Strings.Dialog_ProjectFilter,         Extensions = ["bsk2"] },
                new() { Name = Strings.Dialog_ExportFilter, Extensions = ["bsk"] },   // read-only; saving as bsk not recommended
                new() { Name = Strings.Dialog_AllFiles,          Extensions = ["*"] }
            }
        };

        var path = await dialog.ShowAsync(this);
        // A null path means the dialog was cancelled and nothing is saved.
        if (path == null) return;

        _viewModel.SaveProject(path);
    }

    /// <summary>Opens a native folder picker to select an export directory.</summary>
    private async void OnExport(object? sender, RoutedEventArgs e)
    {
        var folders = await StorageProvider.OpenFolderPickerAsync(
            new FolderPickerOpenOptions
            {
                Title = Strings.Dialog_ExportFolderTitle,
                AllowMultiple = false
            });

        // The picker can return an empty list on cancel; LocalPath turns the first folder's URI
        // into a file-system path for ExportFiles.
        if (folders.Count >= 1)
            _viewModel.ExportFiles(folders[0].Path.LocalPath);
    }

    private async void OnOpenProject(object? sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = Strings.Dialog_OpenProjectTitle,
            AllowMultiple = false,
            Filters = new System.Collections.Generic.List<FileDialogFilter>
            {
                new() { Name = Strings.Dialog_ProjectFilter,         Extensions = ["bsk2"] },
                new() { Name = Strings.Dialog_ExportFilter, Extensions = ["bsk"] },  // legacy export files
                new() { Name = Strings.Dialog_AllFiles,          Extensions = ["*"] }
            }
        };

        var paths = await dialog.ShowAsync(this);
        if (paths == null || paths.Length == 0) return;

        // Either .bsk2 or legacy .bsk files can be picked here; the first chosen path is loaded.
        _viewModel.LoadProject(paths[0]);
        RefreshProperties();
    }

    private void OnClear(object? sender, RoutedEventArgs e)
    {
        _viewModel.Clear();
        RefreshProperties();
    }

    private void OnUndo(object? sender, RoutedEventArgs e)
    {
        _viewModel.Undo();
        RefreshProperties();
    }

    private void OnRedo(object? sender, RoutedEventArgs e)
    {
        _viewModel.Redo();
        RefreshProperties();
    }

    private void OnCreateRectangle(object? sender, RoutedEventArgs e)
    {
        _viewModel.CreateRectangle();
        RefreshProperties();
    }

    // =========================================================================
    // About
    // =========================================================================

    /// <summary>Opens the About dialog.</summary>
    private async void OnAbout(object? sender, RoutedEventArgs e)
    {
        var dlg = new AboutWindow();
        await dlg.ShowDialog(this);
    }

    /// <summary>Opens the Settings dialog to change UI color.</summary>
    private async void OnSettings(object? sender, RoutedEventArgs e)
    {
        // The handler stops unless the window's DataContext is a MainViewModel.
        if (DataContext is not MainViewModel vm) return;

        var dlg = new SettingsWindow();
        vm.Settings.BackgroundColor        = _viewModel.Settings.BackgroundColor;
        vm.Settings.PairGroupColor         = _viewModel.Settings.PairGroupColor;
        vm.Settings.DefaultPageSize        = _viewModel.Settings.DefaultPageSize;
        vm.Settings.AutoAdvanceFindResult  = _viewModel.Settings.AutoAdvanceFindResult;
        // The dialog is filled with the current values before it opens, so it starts from them
        // rather than from its own defaults.
        dlg.BackgroundColor        = _viewModel.Settings.BackgroundColor;
        dlg.PairGroupColor         = _viewModel.Settings.PairGroupColor;
        dlg.AutoAdvanceFindResult  = _viewModel.Settings.AutoAdvanceFindResult;
        dlg.DefaultPageSize        = _viewModel.Settings.DefaultPageSize;
        var result = await dlg.ShowDialog<bool?>(this);
        // The values are written back only on an explicit true result; a closed or cancelled
        // dialog leaves the settings as they were.
        if (result == true)
        {
            _viewModel.Settings.BackgroundColor       = dlg.BackgroundColor;
            _viewModel.Settings.PairGroupColor        = dlg.PairGroupColor;
            _viewModel.Settings.AutoAdvanceFindResult = dlg.AutoAdvanceFindResult;
            _viewModel.Settings.DefaultPageSize       = dlg.DefaultPageSize;
        }
    }

    /// <summary>Closes the application.</summary>
    private void OnExit(object? sender, RoutedEventArgs e) => Close();

    /// <summary>Interprets the clicked row element and forwards to the constraint system.</summary>
    private void InterpretRow(object? sender, RoutedEventArgs e)
    {
        // Only menu items whose DataContext is a MeasurementRow trigger interpretation.
        if (sender is MenuItem mi && mi.DataContext is MeasurementRow row)
            InterpretAndShowProperties(row);
    }

    /// <summary>
    /// Runs interpretation on a single row (source from DXF and/or BSK geometry)
    /// then opens and refreshes the properties dialog.
    /// </summary>
    private void InterpretAndShowProperties(MeasurementRow row)
    {
        // GetCornersFromDxf inspects both pair elements internally —
        // no caller logic needed here.
        var (src, view) = row.GetCornersFromDxf();
        // The corners are applied and the panel is refreshed before the dialog opens, so the
        // dialog shows the interpreted values.
        row.ApplyCorners(src, view);
        RefreshProperties();

        // Open the properties dialog so the user can confirm/correct
        _viewModel.SelectedRow = row;
        // The dialog opens only if the row has both a dialog and properties, because
        // ShowMeasureDialogAsync checks these flags.
        ShowMeasureProperties();
    }

    // =========================================================================
    // Interpret / constraint
    // =========================================================================

    /// <summary>
    /// Runs interpretation on all measurement rows in the current pane
    /// and refreshes the properties dialog.
    /// </summary>
    private void OnInterpret(object? sender, RoutedEventArgs e) => InterpretAll();

    private void InterpretAll()
    {
        var p = _viewModel.SelectedPane;
        // With no pane selected, nothing is interpreted and the panel is not refreshed.
        if (p == null) return;

        // OfType keeps only MeasurementRow items from Rows, and any other row types are skipped.
        foreach (var row in p.Rows.OfType<MeasurementRow>())
        {
            if (!row.HasProperties)
                continue;

            var (src, view) = row.GetCornersFromDxf();
            row.ApplyCorners(src, view);
        }

        // The panel is refreshed once after all rows are updated rather than after each row.
        RefreshProperties();
    }
}
