/*
 * The image viewport turns pointer positions into image pixel coordinates at its current zoom.
 */
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using BuildingSketcher2.Controls;
using CommunityToolkit.Mvvm.Input;
using SkiaSharp;
using Xunit;

namespace BuildingSketcher2.Tests;

public class ImageViewportTests
{
    [AvaloniaFact]
    public void ClickIsConvertedToImagePixelsAfterFitAndZoom()
    {
        var clicks = new List<SKPoint>();
        var viewport = new ImageViewport
        {
            Source = new SKBitmap(200, 100),
            ClickedCommand = new RelayCommand<SKPoint>(clicks.Add),
        };
        var window = new Window { Width = 400, Height = 300, Content = viewport };
        window.Show();

        // Fit: scale 2, the 200×200 picture centred 50 px down. Zoom in by 1.25 about the centre,
        // which shows image point (100, 50): scale 2.5.
        viewport.ZoomInCommand.Execute(null);
        window.MouseDown(new(240, 170), MouseButton.Left);
        window.MouseUp(new(240, 170), MouseButton.Left);

        var p = Assert.Single(clicks);
        Assert.Equal(116f, p.X, 0.01f);
        Assert.Equal(58f, p.Y, 0.01f);
        window.Close();
    }
}
