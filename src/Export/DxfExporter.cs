/*
 * Writes a project as an ASCII DXF drawing. It first derives metres-per-pixel factors and the
 * scaled image height, then emits the HEADER, a LAYER table and an ENTITIES section in that order,
 * so layer names used by entities are declared before them. Points go through Flip, which scales
 * pixels to metres and turns the image's Y-down axis into CAD's Y-up axis with the origin at the
 * image's bottom-left. Ln writes each DXF group code and value on its own line, and F formats
 * numbers with a fixed invariant decimal point.
 */
using System.Globalization;
using System.Text;
using BuildingSketcher2.Core;

namespace BuildingSketcher2.Export;

/// <summary>
/// Exports project geometry to DXF (AutoCAD) format.
/// Output: IMAGE frame + REFERENCE + MEASUREMENTS + geometry layers.
/// </summary>
public static class DxfExporter
{
    /// <summary>
    /// Invariant culture keeps '.' as the decimal separator whatever the user's locale, which the
    /// DXF text format needs.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public static void Export(Project project, string outputPath)
    {
        var bitmap = project.ActiveRectifiedImage;

        // Scale factors: image pixels → meters (or 1 if not calibrated)
        double scaleH = project.IsCalibrated ? 1.0 / project.PixelsPerMeterH : 1.0;
        // Converts pixels to metres: 200 px/m gives 0.005 m per pixel. A non-positive vertical
        // density falls back to the horizontal one, and an uncalibrated project keeps a factor of
        // 1, so its output stays in pixels.
        double scaleV = project.IsCalibrated
            ? 1.0 / (project.PixelsPerMeterV > 0 ? project.PixelsPerMeterV : project.PixelsPerMeterH)
            : 1.0;

        // The scaled image height is the origin of the Y flip. With no image it is 0, so flipped Y
        // values become the negated scaled pixel Y.
        double imgH = bitmap != null ? bitmap.Height * scaleV : 0;

        // Collect layer list for DXF LAYER table
        var dxfLayers = new List<(string name, int color)>
        {
            ("IMAGE",        7), // white
            ("REFERENCE",    1), // red
            ("MEASUREMENTS", 3), // green
        };
        // Only visible geometry layers get table entries, matching the entity loop below, which
        // skips hidden layers. ToAciColor reduces each colour to a primary AutoCAD colour index.
        foreach (var layer in project.Layers)
            if (layer.IsVisible) dxfLayers.Add((layer.Name, ToAciColor(layer.ColorHex)));

        // Encoding.ASCII writes any non-ASCII character in labels or layer names as '?'.
        using var sw = new StreamWriter(outputPath, append: false, Encoding.ASCII);

        // HEADER + TABLES
        Ln(sw, "  0", "SECTION", "  2", "HEADER");
        // $ACADVER declares the drawing-format version in the header variable section.
        Ln(sw, "  9", "$ACADVER", "  1", "AC1009");
        Ln(sw, "  0", "ENDSEC");

        Ln(sw, "  0", "SECTION", "  2", "TABLES");
        // Group 70 on the TABLE gives the number of LAYER records that follow, so it is taken from
        // dxfLayers.Count.
        Ln(sw, "  0", "TABLE", "  2", "LAYER", " 70", $"{dxfLayers.Count}");
        // Each layer record holds group 2 for the name, 70 for flags (0), 62 for the colour index
        // and 6 for the linetype.
        foreach (var (lName, lColor) in dxfLayers)
            Ln(sw, "  0", "LAYER", "  2", lName, " 70", "0", " 62", $"{lColor}", "  6", "CONTINUOUS");
        Ln(sw, "  0", "ENDTAB");
        Ln(sw, "  0", "ENDSEC");

        // Everything up to the final ENDSEC is drawing geometry.
        Ln(sw, "  0", "SECTION", "  2", "ENTITIES");

        // --- IMAGE boundary rectangle on IMAGE layer ---
        if (bitmap != null)
        {
            // The frame runs counter-clockwise from the origin, so the image covers (0,0) to
            // (imgW, imgH) in CAD space.
            double imgW = bitmap.Width * scaleH;
            Line(sw, "IMAGE", 0,    0,    imgW, 0);
            Line(sw, "IMAGE", imgW, 0,    imgW, imgH);
            Line(sw, "IMAGE", imgW, imgH, 0,    imgH);
            Line(sw, "IMAGE", 0,    imgH, 0,    0);
        }

        // --- Reference scale line on REFERENCE layer ---
        if (project.ReferencePoints.Length == 2)
        {
            // Only an exact pair of points forms the reference line. For example, with 200 px/m
            // and a 1000 px tall image (imgH 5 m), pixel (100, 50) maps to (0.5, 4.75).
            var (rx1, ry1) = Flip(project.ReferencePoints[0], scaleH, scaleV, imgH);
            var (rx2, ry2) = Flip(project.ReferencePoints[1], scaleH, scaleV, imgH);
            Line(sw, "REFERENCE", rx1, ry1, rx2, ry2);
        }

        // The text height equals 10 pixels in output units, so 200 px/m gives 0.05 m and an
        // uncalibrated project gets 10. The 0.01 floor applies only above 1000 px/m.
        double textH = Math.Max(0.01, Math.Min(scaleH, scaleV) * 10);

        // --- Measurements on MEASUREMENTS layer ---
        foreach (var m in project.Measurements)
        {
            if (!m.IsVisible) continue;
            var (mx1, my1) = Flip(m.Point1, scaleH, scaleV, imgH);
            var (mx2, my2) = Flip(m.Point2, scaleH, scaleV, imgH);
            Line(sw, "MEASUREMENTS", mx1, my1, mx2, my2);

            // A zero or negative distance leaves only the label; otherwise the text reads like "A:
            // 2.350 m".
            string measLabel = m.DistanceM > 0
                ? $"{m.Label}: {m.DistanceM.ToString("F3", Inv)} m"
                : m.Label;
            // The TEXT insertion point is placed at the segment midpoint, so the label starts
            // there rather than being centred on it.
            Text(sw, "MEASUREMENTS", (mx1 + mx2) / 2, (my1 + my2) / 2, textH, measLabel);
        }

        // --- Geometry layers ---
        foreach (var layer in project.Layers)
        {
            if (!layer.IsVisible) continue;
            // Each polyline takes the first matching branch: circle, true arc, polyline with arc
            // tiles, then plain polyline.
            foreach (var poly in layer.Polylines)
            {
                // Circle: emit native CIRCLE entity
                if (poly.ArcRadius > 0 && poly.ElementType == DrawElementType.Circle)
                {
                    double cx = poly.ArcCenter.X * scaleH;
                    double cy = imgH - poly.ArcCenter.Y * scaleV;
                    // The radius is scaled by scaleH alone, here and for the arcs and tiles below.
                    double cr = poly.ArcRadius * scaleH;
                    Ln(sw, "  0", "CIRCLE", "  8", layer.Name, " 10", F(cx), " 20", F(cy), " 40", F(cr));
                }
                else if (poly.ArcRadius > 0 && poly.ElementType == DrawElementType.Arc)
                {
                    double cx = poly.ArcCenter.X * scaleH;
                    double cy = imgH - poly.ArcCenter.Y * scaleV; // flip Y

                    // Image space is Y-down, DXF is Y-up: negate angles to convert between the two
                    double dxfR  = poly.ArcRadius * scaleH;
                    // DXF arcs run counter-clockwise from code 50 to code 51, in degrees. Negating
                    // the angles mirrors the Y axis and swaps the ends, so start+sweep becomes the
                    // DXF start: start 0 with sweep π/2 gives 270 to 0. C#'s % keeps the sign,
                    // hence the +360 and the second % to land in [0, 360).
                    double dxfS  = (-(poly.ArcStartAngle + poly.ArcSweepAngle) * 180.0 / Math.PI % 360 + 360) % 360;
                    double dxfE  = (-poly.ArcStartAngle * 180.0 / Math.PI % 360 + 360) % 360;
                    Ln(sw, "  0", "ARC", "  8", layer.Name,
                        " 10", F(cx), " 20", F(cy), " 40", F(dxfR),
                        " 50", F(dxfS), " 51", F(dxfE));
                }
                else if (poly.FormArcs.Count > 0 && poly.Points.Count >= 2)
                {
                    // Form polyline with arc tiles: flat segments + ARC entities
                    var arcFromIdx = poly.FormArcs.ToDictionary(fa => fa.FromIdx);
                    // Marks each segment index covered by a tile. A tile from FromIdx 2 to ToIdx 4
                    // marks segments 2 and 3 (points 2→3 and 3→4), and those get no LINE because
                    // the tile's ARC replaces them.
                    var arcSegments = new HashSet<int>();
                    foreach (var fa in poly.FormArcs)
                        for (int i = fa.FromIdx; i < fa.ToIdx; i++) arcSegments.Add(i);

                    int ptCount = poly.Points.Count;
                    for (int i = 0; i < ptCount - 1; i++)
                    {
                        if (!arcSegments.Contains(i))
                        {
                            var (x1, y1) = Flip(poly.Points[i],   scaleH, scaleV, imgH);
                            var (x2, y2) = Flip(poly.Points[i+1], scaleH, scaleV, imgH);
                            Line(sw, layer.Name, x1, y1, x2, y2);
                        }
                    }
                    // Closing segment
                    if (poly.IsClosed && ptCount >= 3 && !arcSegments.Contains(ptCount - 1))
                    {
                        // Index ptCount - 1 stands for the closing segment from the last point
                        // back to the first, so a tile reaching that index suppresses the closing
                        // line.
                        var (cx1, cy1) = Flip(poly.Points[ptCount - 1], scaleH, scaleV, imgH);
                        var (cx2, cy2) = Flip(poly.Points[0],           scaleH, scaleV, imgH);
                        Line(sw, layer.Name, cx1, cy1, cx2, cy2);
                    }

                    // ARC entities for each tile
                    foreach (var fa in poly.FormArcs)
                    {
                        // Each tile is converted like the true arc above, from its own center,
                        // radius and angles rather than from the points it replaces.
                        double cx = fa.Center.X * scaleH;
                        double cy = imgH - fa.Center.Y * scaleV;
                        double r  = fa.Radius * scaleH;
                        double dxfS = (-(fa.StartAngle + fa.SweepAngle) * 180.0 / Math.PI % 360 + 360) % 360;
                        double dxfE = (-fa.StartAngle * 180.0 / Math.PI % 360 + 360) % 360;
                        Ln(sw, "  0", "ARC", "  8", layer.Name,
                            " 10", F(cx), " 20", F(cy), " 40", F(r),
                            " 50", F(dxfS), " 51", F(dxfE));
                    }
                }
                else
                {
                    // A plain polyline gets one LINE per consecutive point pair, so fewer than two
                    // points emit nothing.
                    for (int i = 0; i < poly.Points.Count - 1; i++)
                    {
                        var (x1, y1) = Flip(poly.Points[i],   scaleH, scaleV, imgH);
                        var (x2, y2) = Flip(poly.Points[i+1], scaleH, scaleV, imgH);
                        Line(sw, layer.Name, x1, y1, x2, y2);
                    }

                    // Close polygon
                    if (poly.IsClosed && poly.Points.Count >= 3)
                    {
                        // ^1 is the last point. Closing needs three points, since with two it
                        // would retrace the same segment.
                        var (cx1, cy1) = Flip(poly.Points[^1],  scaleH, scaleV, imgH);
                        var (cx2, cy2) = Flip(poly.Points[0],   scaleH, scaleV, imgH);
                        Line(sw, layer.Name, cx1, cy1, cx2, cy2);
                    }
                }
            }
        }

        // Closes the ENTITIES section; EOF is written as the final group.
        Ln(sw, "  0", "ENDSEC");
        Ln(sw, "  0", "EOF");
    }

    /// <summary>
    /// Prints the first 40 lines of the written file to the console and reports the file size. Any
    /// exception, such as a missing file, comes back as an error string instead of being thrown.
    /// </summary>
    public static string Validate(string dxfPath)
    {
        try
        {
            var head = File.ReadLines(dxfPath).Take(40).ToList();
            Console.WriteLine($"=== DXF header ({dxfPath}) ===");
            head.ForEach(Console.WriteLine);
            Console.WriteLine("=== end ===");
            var info = new FileInfo(dxfPath);
            // N0 groups thousands using the current culture, for example "12,345 bytes".
            return $"DXF written: {info.Length:N0} bytes";
        }
        catch (Exception ex) { return $"DXF error: {ex.Message}"; }
    }

    // --- DXF primitives ---

    private static void Line(StreamWriter sw, string layer,
        double x1, double y1, double x2, double y2)
    {
        // LINE takes its start point from codes 10/20 and its end point from 11/21; no Z codes are
        // written.
        Ln(sw, "  0", "LINE", "  8", layer,
            " 10", F(x1), " 20", F(y1),
            " 11", F(x2), " 21", F(y2));
    }

    /// <summary>
    /// Code 40 is the text height in drawing units and code 1 is the string itself, written
    /// unchanged.
    /// </summary>
    private static void Text(StreamWriter sw, string layer,
        double x, double y, double height, string text)
    {
        // DXF TEXT entity: insertion point (x,y), height, and text content
        Ln(sw, "  0", "TEXT", "  8", layer,
            " 10", F(x), " 20", F(y),
            " 40", F(height),
             "  1", text);
    }

    /// <summary>
    /// Converts image pixel coordinate to DXF CAD coordinate.
    /// Scales to meters and flips Y axis (image Y-down → CAD Y-up, origin at bottom-left).
    /// </summary>
    private static (double, double) Flip(
        SkiaSharp.SKPoint pt, double scaleH, double scaleV, double imgH)
        => (pt.X * scaleH, imgH - pt.Y * scaleV);

    private static void Ln(StreamWriter sw, params string[] lines)
    {
        // DXF is a sequence of group-code/value line pairs, so callers pass them alternately and
        // each string becomes one line.
        foreach (var l in lines) sw.WriteLine(l);
    }

    /// <summary>
    /// Six decimals keep sub-millimetre precision for metre output: 0.005 becomes "0.005000".
    /// </summary>
    private static string F(double v) => v.ToString("F6", Inv);

    /// <summary>
    /// Converts hex color to an AutoCAD Color Index (red, green or blue; white if unparsable).
    /// </summary>
    private static int ToAciColor(string hexColor)
    {
        try
        {
            // Picks the dominant channel, with ties going to red and then green, so "#80C0C0"
            // gives green (3). A string that SKColor.Parse rejects lands in the catch and gives 7.
            var c = SkiaSharp.SKColor.Parse(hexColor);
            if (c.Red >= c.Green && c.Red >= c.Blue) return 1; // Red
            if (c.Green >= c.Red && c.Green >= c.Blue) return 3; // Green
            return 5; // Blue
        }
        catch { return 7; } // White
    }
}
