/*
 * Saving a project as JSON with PNG sidecars and loading it back.
 */
using BuildingSketcher2.Core;
using SkiaSharp;
using Xunit;

namespace BuildingSketcher2.Tests;

/// <summary>
/// Round-trips a project through ProjectSerializer.Save and Load in a temporary folder, checking
/// image size, scale settings, layers, polylines and measurements, then saves again without the
/// image and checks that Load returns none.
/// </summary>
public class ProjectSerializerTests
{
    [Fact]
    public void SavedProjectLoadsBackWithLayersPolylinesAndMeasurements()
    {
        var dir = Directory.CreateTempSubdirectory("bs2-ser-").FullName;
        // Unequal H and V densities with IsNonUniformScale set show that both values and the flag
        // are stored separately.
        var project = new Project
        {
            RectifiedImage = new SKBitmap(40, 30),
            PixelsPerMeterH = 100, PixelsPerMeterV = 80, IsNonUniformScale = true, ModelScale = 100,
        };
        var layer = new Layer { Name = "Windows", ColorHex = "#FF0000" };
        var line = new Polyline { ElementType = DrawElementType.Rectangle, IsClosed = true };
        line.Points.AddRange([new SKPoint(1, 2), new SKPoint(10, 2), new SKPoint(10, 8), new SKPoint(1, 8)]);
        layer.Polylines.Add(line);
        project.Layers.Add(layer);
        project.AddMeasurement(new Measurement
        {
            Label = "M1", Point1 = new SKPoint(0, 0), Point2 = new SKPoint(3, 4), DistancePx = 5, DistanceM = 0.05,
        });

        var path = Path.Combine(dir, "facade.json");
        ProjectSerializer.Save(project, path);
        var loaded = ProjectSerializer.Load(path);

        Assert.Equal((40, 30), (loaded.RectifiedImage!.Width, loaded.RectifiedImage.Height));
        Assert.Equal((100.0, 80.0, true, 100), (loaded.PixelsPerMeterH, loaded.PixelsPerMeterV, loaded.IsNonUniformScale, loaded.ModelScale));
        var l = Assert.Single(loaded.Layers);
        Assert.Equal(("Windows", "#FF0000"), (l.Name, l.ColorHex));
        var p = Assert.Single(l.Polylines);
        Assert.Equal((DrawElementType.Rectangle, true), (p.ElementType, p.IsClosed));
        // Compares all four corners in order, not only the count.
        Assert.Equal(line.Points, p.Points);
        var m = Assert.Single(loaded.Measurements);
        // Point1 is (0, 0), the default SKPoint, so only Point2 shows that measurement points
        // survive.
        Assert.Equal(("M1", new SKPoint(3, 4), 5.0, 0.05), (m.Label, m.Point2, m.DistancePx, m.DistanceM));

        // Saved again without the image, the file loads without it.
        loaded.RectifiedImage = null;
        ProjectSerializer.Save(loaded, path);
        Assert.Null(ProjectSerializer.Load(path).RectifiedImage);
        // Removes the temporary folder together with the files saved beside the JSON.
        Directory.Delete(dir, true);
    }
}
