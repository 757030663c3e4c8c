/*
 * Code-behind for the main window that connects its view model to dialogs, file pickers and menus.
 * When a view model becomes the DataContext, the window hands it delegates for each dialog and for
 * opening images, opening and saving projects and exporting, so the view model can ask the user
 * for input through them. A PropertyChanged handler on the view model rewrites the properties
 * panel text when the project changes. Opening a project through the picker and saving one both
 * record the path with RecentProjectsManager and rebuild the recent-projects menu. On first open
 * the window can show a welcome dialog, then start an update check in the background.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using BuildingSketcher2.Resources;
using BuildingSketcher2.ViewModels;
using BuildingSketcher2.Core;
using BuildingSketcher2.Dialogs;
using BuildingSketcher2.Export;
using SkiaSharp;
using System;
using System.IO;
using System.Threading.Tasks;

namespace BuildingSketcher2.Views
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Casting a null DataContext yields null despite the null-forgiving operator, which is why
        /// callers test the result for null; a DataContext of any other type makes the cast throw.
        /// </summary>
        private MainWindowViewModel ViewModel => (MainWindowViewModel)DataContext!;

        public MainWindow()
        {
            InitializeComponent();
            Icon = new WindowIcon(Avalonia.Platform.AssetLoader.Open(new Uri("avares://BuildingSketcher2/Assets/icon.png")));

            // Delegate wiring lives in OnDataContextChanged rather than here, so it runs whenever
            // a view model is assigned.
            DataContextChanged += OnDataContextChanged;
            KeyDown += (_, e) =>
            {
                if (e.Key == Avalonia.Input.Key.Escape)
                {
                    ViewModel?.CancelModeCommand.Execute(null);
                    // Marking the key handled stops Escape from being processed further once the
                    // mode is cancelled.
                    e.Handled = true;
                }
            };

            Opened += OnOpened;

            // The panes show in one row, each through its own viewport and zoom toolbar, and the
            // three lists of the properties panel show their items through the row views.
            PanesItemsControl.ItemsPanel = SingleRowItemsPanel;
            PanesItemsControl.ItemTemplate = new FuncDataTemplate<ImagePane>((_, _) => CreatePaneContent());
            MeasurementItemsControl.ItemTemplate = new FuncDataTemplate<Measurement>((_, _) => RowViews.BuildMeasurementRow());
            LayerItemsControl.ItemTemplate = new FuncDataTemplate<Layer>((_, _) => RowViews.BuildLayerRow());
            ElementItemsControl.ItemTemplate = new FuncDataTemplate<Polyline>((_, _) => RowViews.BuildElementRow());

            // The view model is created after InitializeComponent, once the handlers above are in
            // place, so setting it wires the dialogs and callbacks.
            DataContext = new MainWindowViewModel();
        }

        /// <summary>
        /// The welcome flag is saved before the dialog is shown, so it is not shown again even if
        /// the app closes while it is open; the update check starts only after the welcome dialog
        /// is closed.
        /// </summary>
        private async void OnOpened(object? sender, EventArgs e)
        {
            var settings = AppSettings.Current;
            if (!settings.HasShownWelcome)
            {
                settings.HasShownWelcome = true;
                settings.Save();
                await new WelcomeDialog().ShowDialog(this);
            }

            if (settings.CheckForUpdates)
            {
                // The task is discarded rather than awaited, so OnOpened finishes while the check
                // runs; exceptions are caught inside the method.
                _ = CheckForUpdateInBackgroundAsync();
            }
        }

        /// <summary>
        /// A null result means nothing is shown, and any exception from the check or the dialog is
        /// swallowed, so a failed check never reaches the user.
        /// </summary>
        private async Task CheckForUpdateInBackgroundAsync()
        {
            try
            {
                var info = await UpdateChecker.CheckForUpdateAsync();
                if (info == null) return;

                await new UpdateAvailableDialog(info).ShowDialog(this);
            }
            catch { }
        }

        private void OnDataContextChanged(object? sender, EventArgs e)
        {
            var vm = ViewModel;
            if (vm is null) return;

            vm.ShowScaleModeDialogAsync   = ShowScaleModeDialogAsync;
            vm.ShowReferenceDialogAsync   = ShowReferenceDialogAsync;
            vm.ShowMeasurementLabelDialogAsync = ShowMeasurementLabelDialogAsync;
            vm.ShowLayerNameDialogAsync   = ShowLayerNameDialogAsync;
            vm.ShowColorPickerDialogAsync = ShowColorPickerDialogAsync;
            vm.ShowFormSizeDialogAsync    = ShowFormSizeDialogAsync;
            vm.ShowElementNameDialogAsync = ShowElementNameDialogAsync;
            vm.OpenImageCallback          = OpenImageAsync;
            vm.OpenProjectCallback        = OpenProjectAsync;
            vm.SaveProjectCallback        = SaveProjectAsync;
            vm.ExportCallback             = ExportAsync;
            vm.PropertyChanged += (_, args) =>
            {
                // A null PropertyName conventionally signals that all properties changed, so it
                // refreshes the panel the same way a Project change does.
                if (args.PropertyName is nameof(MainWindowViewModel.Project) or null)
                    UpdatePropertiesPanel();
            };

            // Builds the recent-projects menu as soon as a view model is available, since item
            // clicks call into it.
            RefreshRecentProjectsMenu();
        }

        /// <summary>
        /// Rebuilds the menu from scratch each call; with no stored paths it shows a single
        /// disabled placeholder item instead.
        /// </summary>
        private void RefreshRecentProjectsMenu()
        {
            RecentProjectsMenu.Items.Clear();
            var paths = RecentProjectsManager.GetAll();

            if (paths.Count == 0)
            {
                RecentProjectsMenu.Items.Add(new MenuItem { Header = Strings.Menu_NoRecentProjects, IsEnabled = false });
                return;
            }

            foreach (var path in paths)
            {
                var fileName = System.IO.Path.GetFileName(path);
                var item = new MenuItem { Header = fileName };
                // The header shows only the file name, so the full path goes in the tooltip to
                // tell apart same-named projects in different folders.
                ToolTip.SetTip(item, path);
                // Unlike OpenProjectAsync, loading from this menu does not call
                // RecentProjectsManager.Add or rebuild the menu.
                item.Click += (_, _) => ViewModel.LoadProject(path);
                RecentProjectsMenu.Items.Add(item);
            }
        }

        /// <summary>
        /// Each panel line falls back to a default string when its data is missing: facade size and
        /// calibration need IsCalibrated, and the scale needs ModelScale above zero, so 0 or a
        /// negative value shows the default.
        /// </summary>
        private void UpdatePropertiesPanel()
        {
            var vm = ViewModel;
            if (vm is null) return;

            var project = vm.Project;

            PropSourceSize.Text = project.SourceImage != null
                ? string.Format(Strings.Panel_SourceSizeFormat, project.SourceImage.Width,  project.SourceImage.Height)
                : Strings.Panel_SourceDefault;

            var rectImg = project.ActiveRectifiedImage;
            PropRectSize.Text = rectImg != null
                ? string.Format(Strings.Panel_RectSizeFormat, rectImg.Width, rectImg.Height)
                : Strings.Panel_RectDefault;

            // A uniform calibration shows one pixels-per-metre value (the horizontal one), while a
            // non-uniform one shows horizontal and vertical separately.
            PropCalibrated.Text = project.IsCalibrated
                ? project.IsNonUniformScale
                    ? string.Format(Strings.Panel_CalibratedNonUniformFormat, project.PixelsPerMeterH, project.PixelsPerMeterV)
                    : string.Format(Strings.Panel_CalibratedUniformFormat,    project.PixelsPerMeterH)
                : Strings.Panel_CalibratedNo;

            PropFacade.Text = project.IsCalibrated
                ? string.Format(Strings.Panel_FacadeFormat, project.FacadeWidthM, project.FacadeHeightM)
                : Strings.Panel_FacadeDefault;

            PropScale.Text = project.ModelScale > 0
                ? string.Format(Strings.Panel_ScaleFormat, project.ModelScale)
                : Strings.Panel_ScaleDefault;
        }

        /// <summary>
        /// Each dialog helper opens its dialog modally over this window, waits for it to close and
        /// returns whatever the dialog left in Result.
        /// </summary>
        private async Task<bool?> ShowScaleModeDialogAsync()
        {
            var dlg = new ReferenceScaleModeDialog();
            await dlg.ShowDialog(this);
            return dlg.Result;
        }

        private async Task<double?> ShowReferenceDialogAsync(string prompt)
        {
            var dlg = new ReferenceDialog(prompt);
            await dlg.ShowDialog(this);
            return dlg.Result;
        }

        private async Task<string?> ShowMeasurementLabelDialogAsync(string prefill)
        {
            var dlg = new MeasurementLabelDialog(prefill);
            await dlg.ShowDialog(this);
            return dlg.Result;
        }

        private async Task<string?> ShowLayerNameDialogAsync(string prefill)
        {
            var dlg = new LayerNameDialog(prefill);
            await dlg.ShowDialog(this);
            return dlg.Result;
        }

        private async Task<string?> ShowColorPickerDialogAsync(string currentHex)
        {
            var dlg = new ColorPickerDialog(currentHex);
            await dlg.ShowDialog(this);
            return dlg.Result;
        }

        private async Task<FormSize?> ShowFormSizeDialogAsync()
        {
            var dlg = new FormSizeDialog();
            await dlg.ShowDialog(this);
            return dlg.Result;
        }

        private async Task<string?> ShowElementNameDialogAsync(string prefill)
        {
            // Element names reuse the layer name dialog and only change its title.
            var dlg = new LayerNameDialog(prefill, title: Strings.ElementName_Title);
            await dlg.ShowDialog(this);
            return dlg.Result;
        }

        private async Task OpenImageAsync()
        {
            // Without a storage provider there is no picker to show, so the request quietly does
            // nothing.
            var storageProvider = TopLevel.GetTopLevel(this)?.StorageProvider;
            if (storageProvider == null) return;

            var files = await storageProvider.OpenFilePickerAsync(new Avalonia.Platform.Storage.FilePickerOpenOptions
            {
                Title = Strings.FilePicker_OpenImageTitle,
                FileTypeFilter = new[]
                {
                    new Avalonia.Platform.Storage.FilePickerFileType(Strings.FilePicker_ImagesFilter)
                    {
                        Patterns = new[] { "*.jpg", "*.jpeg", "*.png", "*.bmp", "*.tif", "*.tiff" }
                    },
                    Avalonia.Platform.Storage.FilePickerFileTypes.All
                },
                AllowMultiple = false
            });

            if (files.Count > 0)
            {
                // TryGetLocalPath returns null for files with no local file-system path; such a
                // pick is ignored without a message.
                var path = files[0].TryGetLocalPath();
                if (path != null) ViewModel.LoadSourceImage(path);
            }
        }

        private async Task OpenProjectAsync()
        {
            var storageProvider = TopLevel.GetTopLevel(this)?.StorageProvider;
            if (storageProvider == null) return;

            var files = await storageProvider.OpenFilePickerAsync(new Avalonia.Platform.Storage.FilePickerOpenOptions
            {
                Title = Strings.FilePicker_OpenProjectTitle,
                FileTypeFilter = new[]
                {
                    new Avalonia.Platform.Storage.FilePickerFileType(Strings.FilePicker_ProjectFilter)
                    {
                        Patterns = new[] { "*.json" }
                    },
                    Avalonia.Platform.Storage.FilePickerFileTypes.All
                },
                AllowMultiple = false
            });

            if (files.Count > 0)
            {
                var path = files[0].TryGetLocalPath();
                if (path != null)
                {
                    // The recent list is updated only after LoadProject returns, so an exception
                    // from it skips both the recording and the menu rebuild.
                    ViewModel.LoadProject(path);
                    RecentProjectsManager.Add(path);
                    RefreshRecentProjectsMenu();
                }
            }
        }

        private async Task SaveProjectAsync()
        {
            var vm = ViewModel;
            string? savedPath = null;

            // A project that already has a file path is written straight back to it with no
            // picker, like a plain Save.
            if (vm.Project.ProjectFilePath != null)
            {
                ProjectSerializer.Save(vm.Project, vm.Project.ProjectFilePath);
                vm.StatusMessage     = string.Format(Strings.Status_ProjectSaved, System.IO.Path.GetFileName(vm.Project.ProjectFilePath));
                RecentProjectsManager.Add(vm.Project.ProjectFilePath);
                RefreshRecentProjectsMenu();
                savedPath = vm.Project.ProjectFilePath;
            }
            else
            {
                var storageProvider = TopLevel.GetTopLevel(this)?.StorageProvider;
                if (storageProvider == null) return;

                // The suggested name comes from the source image, e.g. a photo at
                // C:\photos\house.jpg suggests house, with json appended as the default extension.
                var defaultName = vm.Project.SourceImagePath != null
                    ? System.IO.Path.GetFileNameWithoutExtension(vm.Project.SourceImagePath)
                    : "project";

                var file = await storageProvider.SaveFilePickerAsync(new Avalonia.Platform.Storage.FilePickerSaveOptions
                {
                    Title               = Strings.FilePicker_SaveProjectTitle,
                    DefaultExtension    = "json",
                    SuggestedFileName   = defaultName,
                    FileTypeChoices     = new[]
                    {
                        new Avalonia.Platform.Storage.FilePickerFileType(Strings.FilePicker_ProjectFilter)
                        {
                            Patterns = new[] { "*.json" }
                        }
                    }
                });

                // A cancelled picker returns null, leaving savedPath null so the save counter
                // below is not touched.
                if (file != null)
                {
                    var path = file.TryGetLocalPath();
                    if (path != null)
                    {
                        ProjectSerializer.Save(vm.Project, path);
                        vm.StatusMessage = string.Format(Strings.Status_ProjectSaved, System.IO.Path.GetFileName(path));
                        RecentProjectsManager.Add(path);
                        RefreshRecentProjectsMenu();
                        savedPath = path;
                    }
                }
            }

            // The counter counts only saves that happened, whether to the existing path or a newly
            // picked one, and is persisted right away.
            if (savedPath != null)
            {
                vm.UpdateTitle();
                var settings = AppSettings.Current;
                settings.SaveCount++;
                settings.Save();

                // The reminder appears on every fifth save: at counts 5, 10, 15 and so on.
                if (settings.SaveCount % 5 == 0)
                    await new SaveReminderDialog(savedPath).ShowDialog(this);
            }
        }

        private async Task ExportAsync()
        {
            var vm = ViewModel;
            // Exporting requires a rectified project; otherwise only a status message is set and
            // no dialog opens.
            if (!vm.Project.IsRectified)
            {
                vm.StatusMessage = Strings.Status_NothingToExport;
                return;
            }

            // The default folder and base name both prefer the project file, then the source
            // image, e.g. a project at D:\jobs\a.json gives folder D:\jobs and base name a, while
            // a project with neither path gives no folder and export.
            string? defaultFolder = vm.Project.ProjectFilePath is not null
                ? Path.GetDirectoryName(vm.Project.ProjectFilePath)
                : vm.Project.SourceImagePath is not null
                    ? Path.GetDirectoryName(vm.Project.SourceImagePath)
                    : null;

            string baseName = vm.Project.ProjectFilePath is not null
                ? Path.GetFileNameWithoutExtension(vm.Project.ProjectFilePath)
                : vm.Project.SourceImagePath is not null
                    ? Path.GetFileNameWithoutExtension(vm.Project.SourceImagePath)
                    : "export";

            var dlg = new ExportDialog(defaultFolder, baseName, vm.Project.ModelScale);
            await dlg.ShowDialog(this);

            var options = dlg.Result;
            if (options == null) return;

            // The chosen scale is written to the project before any file is written, so it stays
            // changed even if the export later fails.
            vm.Project.ModelScale = options.ModelScale;
            vm.UpdateModelScaleTexts();
            UpdatePropertiesPanel();

            // Folder creation sits outside the try block, so a failure here leaves ExportAsync as
            // an exception instead of becoming a status message.
            Directory.CreateDirectory(options.OutputFolder);
            // Each format appends its own extension to this shared path, so all outputs land side
            // by side with one base name.
            var basePath = Path.Combine(options.OutputFolder, options.BaseFilename);

            try
            {
                // PNG output is skipped without notice when there is no active rectified image,
                // even if it was requested.
                if (options.ExportPng && vm.Project.ActiveRectifiedImage != null)
                {
                    var pngPath = basePath + ".png";
                    SaveBitmapPng(vm.Project.ActiveRectifiedImage, pngPath);
                }

                if (options.ExportSvg)
                    SvgExporter.Export(vm.Project, basePath + ".svg");

                // Stays empty unless DXF is exported, in which case the validation text is
                // appended after a separator in the status line.
                string validateMsg = "";
                if (options.ExportDxf)
                {
                    var dxfPath = basePath + ".dxf";
                    DxfExporter.Export(vm.Project, dxfPath);
                    validateMsg = " | " + DxfExporter.Validate(dxfPath);
                }

                vm.StatusMessage = string.Format(Strings.Status_ExportComplete, options.OutputFolder, validateMsg);
            }
            catch (Exception ex)
            {
                // Any writer failure ends up in the status bar; files already written by earlier
                // steps stay on disk.
                vm.StatusMessage = string.Format(Strings.Status_ExportFailed, ex.Message);
            }
        }

        /// <summary>
        /// Wraps the bitmap in an SKImage, encodes it as PNG and writes it through File.Create,
        /// which creates or overwrites the target; the using declarations dispose the stream, data
        /// and image when the method ends.
        /// </summary>
        private static void SaveBitmapPng(SKBitmap bitmap, string path)
        {
            using var image = SKImage.FromBitmap(bitmap);
            using var data  = image.Encode(SKEncodedImageFormat.Png, 100);
            using var fs    = File.Create(path);
            data.SaveTo(fs);
        }

        private void OnExit(object? sender, RoutedEventArgs e) => Close();

        /// <summary>
        /// Opens the settings dialog modally over the main window.
        /// </summary>
        private async void OnSettings(object? sender, RoutedEventArgs e)
        {
            await new SettingsDialog().ShowDialog(this);
        }

        private async void OnAbout(object? sender, RoutedEventArgs e)
        {
            await new AboutDialog().ShowDialog(this);
        }
    }
}
