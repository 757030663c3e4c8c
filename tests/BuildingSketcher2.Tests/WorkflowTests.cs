/*
 * The click jobs through MainWindowViewModel, with its dialog hooks answered as the window's
 * dialogs would answer them: rectify, crop, calibrate, measure, layers and drawing.
 */
using Avalonia.Headless.XUnit;
using BuildingSketcher2.Core;
using BuildingSketcher2.Resources;
using BuildingSketcher2.ViewModels;
using SkiaSharp;
using Xunit;

namespace BuildingSketcher2.Tests;

/// <summary>
/// Drives the main window's view model headlessly, the way a user would: it writes a blank PNG,
/// loads it, and then runs each editing mode with pane clicks. The dialog hooks are replaced with
/// lambdas that return fixed answers, so every step runs without a window. The helpers build on one
/// another in order (Rectified, then Calibrated, then Measured), and each test starts from the
/// state it needs. The tests then check pane bitmap sizes, calibration scales, and the measurement,
/// layer and element collections.
/// </summary>
public class WorkflowTests
{
    /// <summary>
    /// Points are sent in the given order, because each mode reads its clicks as a sequence, such
    /// as corner order or start then end.
    /// </summary>
    private static void Click(ImagePane pane, params SKPoint[] points)
    {
        foreach (var p in points) pane.ClickCommand.Execute(p);
    }

    /// <summary>A 200×150 photo rectified with corners at (10,10)-(110,60).</summary>
    internal static MainWindowViewModel Rectified()
    {
        // A fresh temp subdirectory per call keeps the image files of separate view models from
        // colliding.
        var path = Path.Combine(Directory.CreateTempSubdirectory("bs2-img-").FullName, "facade.png");
        using (var bmp = new SKBitmap(200, 150))
        using (var file = File.OpenWrite(path))
            bmp.Encode(file, SKEncodedImageFormat.Png, 100);
        var vm = new MainWindowViewModel();
        vm.LoadSourceImage(path);
        vm.StartSetCornersCommand.Execute(null);
        // The corners go clockwise from top-left and span 100 × 50 px of the photo, which is the
        // size the rectified bitmap is expected to have.
        Click(vm.SourcePane, new(10, 10), new(110, 10), new(110, 60), new(10, 60));
        return vm;
    }

    /// <summary>Cropped to 100×50; 100 px across are 2 m, 40 px up are vLength m.</summary>
    internal static MainWindowViewModel Calibrated(bool nonUniform = false, double? vLength = null)
    {
        var vm = Rectified();
        vm.StartCropCommand.Execute(null);
        // Cropping the whole 100 × 50 rectified image keeps pixel distances the same for the
        // reference clicks below.
        Click(vm.RectifiedPane, new(0, 0), new(100, 50));
        // The lengths are queued in dialog order: 2.0 m for the horizontal line, then vLength for
        // the vertical one.
        Reference(vm, nonUniform, 2.0, vLength);
        return vm;
    }

    /// <summary>Reference over the 100 px across the cropped pane, then over 40 px up if nonUniform.</summary>
    private static void Reference(MainWindowViewModel vm, bool nonUniform, params double?[] lengths)
    {
        // Task.FromResult returns completed tasks, so awaits inside the commands continue inline
        // and the results are in place when Execute returns.
        vm.ShowScaleModeDialogAsync = () => Task.FromResult<bool?>(nonUniform);
        var answers = new Queue<double?>(lengths);
        // Dequeue throws if the reference dialog is asked more times than there are lengths.
        vm.ShowReferenceDialogAsync = _ => Task.FromResult(answers.Dequeue());
        vm.StartReferenceCommand.Execute(null);
        // This horizontal line is 100 px long; at 2 m it gives 50 px/m.
        Click(vm.CroppedPane, new(0, 10), new(100, 10));
        // This vertical line is 40 px long; at 1 m it gives 40 px/m.
        if (nonUniform) Click(vm.CroppedPane, new(10, 0), new(10, 40));
    }

    /// <summary>Calibrated, with a 1 m measurement "Door" from (0,0) to (30,40).</summary>
    internal static MainWindowViewModel Measured()
    {
        var vm = Calibrated();
        vm.ShowMeasurementLabelDialogAsync = _ => Task.FromResult<string?>("Door");
        vm.StartMeasureCommand.Execute(null);
        // The click points are 50 px apart (a 30-40-50 triangle), so at 50 px/m the measurement is
        // 1 m.
        Click(vm.CalibratedPane, new(0, 0), new(30, 40));
        return vm;
    }

    [AvaloniaFact]
    public void FourCornerClicksRectifyTheSourceImage()
    {
        var vm = Rectified();
        // Only the clicked quad is kept, 100 × 50, not the whole warped photo.
        Assert.Equal((100, 50), (vm.RectifiedPane.Bitmap!.Width, vm.RectifiedPane.Bitmap.Height));
        Assert.Contains(vm.RectifiedPane, vm.VisiblePanes);
    }

    [AvaloniaFact]
    public void CropAndUniformCalibrationGiveTheCalibratedPane()
    {
        var vm = Calibrated();
        Assert.Equal((100, 50), (vm.CroppedPane.Bitmap!.Width, vm.CroppedPane.Bitmap.Height));
        Assert.Equal((50.0, 50.0, false), (vm.Project.PixelsPerMeterH, vm.Project.PixelsPerMeterV, vm.Project.IsNonUniformScale));
        Assert.NotNull(vm.CalibratedPane.Bitmap);

        // Unfinished corner clicks are dropped when crop starts, and a crop past the right edge
        // keeps the last column.
        vm.StartSetCornersCommand.Execute(null);
        Click(vm.SourcePane, new(10, 10), new(110, 10));
        vm.StartCropCommand.Execute(null);
        // The rectified image is 100 px wide, so x 120–130 keeps a single column, and the height
        // is 40 − 10 = 30.
        Click(vm.RectifiedPane, new(120, 10), new(130, 40));
        Assert.Equal((1, 30), (vm.CroppedPane.Bitmap!.Width, vm.CroppedPane.Bitmap.Height));
    }

    [AvaloniaFact]
    public void NonUniformCalibrationKeepsSeparateScalesAndCancelFallsBackToUniform()
    {
        var vm = Calibrated(nonUniform: true, vLength: 1.0);
        Assert.Equal((50.0, 40.0, true), (vm.Project.PixelsPerMeterH, vm.Project.PixelsPerMeterV, vm.Project.IsNonUniformScale));

        // A null vertical answer is expected to leave the uniform 50 px/m on both axes and still
        // produce a calibrated bitmap.
        var cancelled = Calibrated(nonUniform: true, vLength: null);
        Assert.Equal((50.0, 50.0, false), (cancelled.Project.PixelsPerMeterH, cancelled.Project.PixelsPerMeterV, cancelled.Project.IsNonUniformScale));
        Assert.NotNull(cancelled.CalibratedPane.Bitmap);
    }

    [AvaloniaFact]
    public void MeasuringAddsARowThatFollowsTheCalibrationAndDeletes()
    {
        var vm = Measured();

        var row = Assert.Single(vm.MeasurementsView);
        // The expected text is formatted the same way, so the check holds under any culture's
        // decimal separator.
        Assert.Equal(("Door", $"{1.0:F3} m"), (row.Label, row.ValueText));
        // Recalibrating 100 px as 4 m gives 25 px/m, so the same 50 px line now reads 2 m.
        Assert.PropertyChanged(row, nameof(Measurement.ValueText), () => Reference(vm, false, 4.0));
        Assert.Equal($"{2.0:F3} m", row.ValueText);
        row.DeleteCommand!.Execute(row);
        Assert.Empty(vm.Project.Measurements);
        Assert.Empty(vm.MeasurementsView);
    }

    [AvaloniaFact]
    public void LayersMoveHideAndDeleteKeepOrderAndActiveLayer()
    {
        var vm = Calibrated();
        var names = new Queue<string?>(["A", "B"]);
        vm.ShowLayerNameDialogAsync = _ => Task.FromResult(names.Dequeue());
        vm.AddLayerCommand.Execute(null);
        vm.AddLayerCommand.Execute(null);
        // Calibrated starts with no layers in the view, so the two new layers are at indexes 0 and
        // 1 in creation order.
        var (a, b) = (vm.LayersView[0], vm.LayersView[1]);
        Assert.True(b.IsActive);

        b.MoveUpCommand!.Execute(null);
        Assert.Equal([b, a], vm.Project.Layers);
        a.ToggleVisibilityCommand!.Execute(null);
        Assert.False(a.IsVisible);
        // Deleting the active layer should make the remaining layer active.
        b.DeleteCommand!.Execute(null);
        Assert.Equal([a], vm.LayersView);
        Assert.True(a.IsActive);
        Assert.Equal("A", vm.ActiveLayerName);
    }

    [AvaloniaFact]
    public void DrawingARectangleAndAGothicWindowAddsElementsThatDelete()
    {
        // This is turned off so that the gothic window is placed with one click and takes its size
        // from the form-size dialog.
        AppSettings.Current.FormSizeTwoPoint = false;
        var vm = Calibrated();
        vm.ShowLayerNameDialogAsync = _ => Task.FromResult<string?>("Windows");
        vm.AddLayerCommand.Execute(null);

        vm.StartDrawRectangleCommand.Execute(null);
        Click(vm.CalibratedPane, new(10, 10), new(30, 40));
        vm.ShowFormSizeDialogAsync = () => Task.FromResult<FormSize?>(new FormSize(0.4, 0.6));
        vm.StartDrawFormGothicWindowCommand.Execute(null);
        Click(vm.CalibratedPane, new SKPoint(50, 45));

        Assert.Equal([Strings.ElementType_Rectangle, Strings.ElementType_GothicWindow], vm.ElementsView.Select(e => e.TypeText));
        var gothic = vm.ElementsView[1];
        // A height of 0.6 m at 50 px/m is 30 px, checked to within 1 px.
        Assert.Equal(30f, gothic.Points.Max(p => p.Y) - gothic.Points.Min(p => p.Y), 1f);
        gothic.DeleteCommand!.Execute(null);
        // LayersView[0] is the "Windows" layer, and only the rectangle should remain in it.
        Assert.Single(vm.LayersView[0].Polylines);
        Assert.Single(vm.ElementsView);
    }
}
