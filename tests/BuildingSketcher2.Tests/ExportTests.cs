/*
 * SVG and DXF export of a calibrated project, and the export dialog's fall-backs.
 */
using System.Xml.Linq;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using BuildingSketcher2.Core;
using BuildingSketcher2.Dialogs;
using BuildingSketcher2.Export;
using SkiaSharp;
using Xunit;

namespace BuildingSketcher2.Tests;

/// <summary>
/// Builds one calibrated project in code and checks what DxfExporter and SvgExporter write for it,
/// reading the DXF back as code/value line pairs and the SVG as XML. The last test drives
/// ExportDialog headlessly and checks the values its Result falls back to when its fields are blank
/// or invalid.
/// </summary>
public class ExportTests
{
    /// <summary>100×50 px at 50 px/m: 2 m by 1 m, with a measurement, a circle and a quarter arc.</summary>
    private static Project CalibratedProject()
    {
        var project = new Project
        {
            RectifiedImage = new SKBitmap(100, 50), PixelsPerMeterH = 50, PixelsPerMeterV = 50,
        };
        project.AddMeasurement(new Measurement { Label = "Door", Point1 = new(0, 0), Point2 = new(30, 40), DistancePx = 50, DistanceM = 1 });
        var layer = new Layer { Name = "Walls", ColorHex = "#FF0000" };
        layer.Polylines.Add(new Polyline { ElementType = DrawElementType.Circle, ArcCenter = new(50, 25), ArcRadius = 10 });
        layer.Polylines.Add(new Polyline
        {
            ElementType = DrawElementType.Arc, ArcCenter = new(0, 50), ArcRadius = 25, ArcStartAngle = 0, ArcSweepAngle = MathF.PI / 2,
        });
        project.Layers.Add(layer);
        return project;
    }

    /// <summary>The group codes and values of the first entity of that type, in order.</summary>
    private static Dictionary<string, string> Entity(string[] lines, string type, int from = 0)
    {
        // DXF puts each group code on one line and its value on the next, and an entity opens with
        // code 0 followed by its type name. From that name on, the loop reads code/value pairs
        // until the next code 0, trimming padded codes; a repeated code keeps its last value.
        int i = Array.FindIndex(lines, from, l => l == type && lines[Array.IndexOf(lines, l, from) - 1].Trim() == "0");
        var codes = new Dictionary<string, string>();
        for (int j = i + 1; j + 1 < lines.Length && lines[j].Trim() != "0"; j += 2) codes[lines[j].Trim()] = lines[j + 1];
        return codes;
    }

    [Fact]
    public void DxfHasMetresWithYUpALayerTableAndArcAngles()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("bs2-dxf-").FullName, "f.dxf");
        DxfExporter.Export(CalibratedProject(), path);
        var lines = File.ReadAllLines(path);

        // The layer table's header also carries a LAYER line, so the search starts three lines
        // before the first Walls line to reach the entry that names the layer.
        var table = Entity(lines, "LAYER", Array.IndexOf(lines, "Walls") - 3);
        Assert.Equal("Walls", table["2"]);
        var circle = Entity(lines, "CIRCLE");
        // Code 8 is the layer, 10 and 20 the centre, 40 the radius. Centre (50, 25) px gives x =
        // 50/50 = 1 m and, flipped against the 50 px height, y = (50 − 25)/50 = 0.5 m; radius
        // 10/50 = 0.2 m.
        Assert.Equal(("Walls", "1.000000", "0.500000", "0.200000"), (circle["8"], circle["10"], circle["20"], circle["40"]));
        // Centre (0, 50) px is the bottom-left corner; the quarter turn clockwise on screen runs
        // from 270° to 0° counter-clockwise in Y-up space.
        var arc = Entity(lines, "ARC");
        double[] expected = [0, 0, 0.5, 270, 0];
        string[] codes = ["10", "20", "40", "50", "51"];
        // Parsing uses the invariant culture, and comparing to four decimals lets the float sweep
        // of π/2 miss 0° by a rounding error.
        for (int i = 0; i < codes.Length; i++)
            Assert.Equal(expected[i], double.Parse(arc[codes[i]], System.Globalization.CultureInfo.InvariantCulture), 4);
    }

    [Fact]
    public void SvgDrawsTheImageSizeMeasurementAndShapesInPixels()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("bs2-svg-").FullName, "f.svg");
        SvgExporter.Export(CalibratedProject(), path);
        var svg = XDocument.Load(path).Root!;
        XNamespace ns = svg.Name.Namespace;

        Assert.Equal("0 0 100 50", (string?)svg.Attribute("viewBox"));
        var circle = Assert.Single(svg.Descendants(ns + "circle"));
        Assert.Equal(("50.0", "25.0", "10.0", "#FF0000"), ((string?)circle.Attribute("cx"), (string?)circle.Attribute("cy"), (string?)circle.Attribute("r"), (string?)circle.Attribute("stroke")));
        // Angle 0 from centre (0, 50) at radius 25 starts at (25, 50); a quarter turn with sweep
        // flag 1 on the Y-down screen ends at (0, 75). Matching the two ends separately also
        // accepts a near-zero x printed as -0.0.
        Assert.Contains(svg.Descendants(ns + "path"), p => ((string?)p.Attribute("d"))!.StartsWith("M 25.0,50.0 A 25.0,25.0 0 0 1 ") && ((string?)p.Attribute("d"))!.EndsWith("0.0,75.0"));
        Assert.Contains(svg.Descendants(ns + "text"), t => t.Value == "Door: 1.000 m");
    }

    [AvaloniaFact]
    public void ExportDialogFallsBackForBlankFolderNameAndBadScale()
    {
        var dialog = new ExportDialog("", "  ", 50);
        dialog.FindControl<TextBox>("ScaleBox")!.Text = "-3";
        dialog.Show();
        dialog.FindControl<Button>("OkButton")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

        // The blank folder falls back to the desktop, the whitespace name to export, and the -3
        // typed into the scale field to the 50 passed to the constructor.
        Assert.Equal(new ExportOptions(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "export", 50, true, true, true), dialog.Result);
    }
}
