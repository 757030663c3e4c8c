/*
 * Writes a project as a self-contained SVG sized in image pixels. The rectified image is embedded
 * as a base64 PNG data URI, and a frame, optional metre captions, measurements and visible
 * geometry layers are drawn on top. SVG's Y-down axis matches the image's, so unlike the DXF
 * export coordinates are written as stored, with no scaling or flipping. Elements are written in
 * painting order, so later ones cover earlier ones, and F1 formats coordinates with one invariant
 * decimal.
 */
using System.Globalization;
using System.Xml;
using BuildingSketcher2.Core;

namespace BuildingSketcher2.Export;

/// <summary>
/// Exports project geometry to SVG format.
/// Features: base64 PNG background, scale annotation text, <c>&lt;line&gt;&lt;/line&gt;</c> measurement lines.
/// </summary>
public static class SvgExporter
{
    public static void Export(Project project, string outputPath)
    {
        // Without a rectified image there is nothing to size the document by, so export stops with
        // an exception before the output file is created.
        var bitmap = project.ActiveRectifiedImage
            ?? throw new InvalidOperationException(Resources.Strings.Error_NoRectifiedImageToExport);

        int W = bitmap.Width;
        int H = bitmap.Height;

        // Stroke and font sizes scaled to image
        double sw = Math.Max(1, Math.Min(W, H) / 400.0);
        // The stroke width is a 400th of the shorter side but at least 1. A 2000×1200 px image
        // gives 3, which makes the fonts 24 and 18.
        string strokeAttr = F1(sw);
        string fontSize = F1(sw * 8);
        string metaFont = F1(sw * 6);

        // Embed the rectified image as base64 PNG
        string imgBase64;
        // The bitmap is encoded to PNG in memory, and the bytes become a data URI, so the SVG
        // needs no side file.
        using var skImg = SkiaSharp.SKImage.FromBitmap(bitmap);
        using var skData = skImg.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100);
        imgBase64 = "data:image/png;base64," + Convert.ToBase64String(skData.ToArray());

        var settings = new XmlWriterSettings
        {
            Indent = true,
            IndentChars = "  ",
            Encoding = System.Text.Encoding.UTF8,
            OmitXmlDeclaration = false
        };

        // The using declaration disposes the writer when the method ends, which flushes and closes
        // the file.
        using var writer = XmlWriter.Create(outputPath, settings);

        writer.WriteStartDocument();
        // The root element is in the SVG namespace, with the xlink prefix declared for the image's
        // xlink:href.
        writer.WriteStartElement("svg", "http://www.w3.org/2000/svg");
        writer.WriteAttributeString("xmlns", "xlink", null, "http://www.w3.org/1999/xlink");
        writer.WriteAttributeString("width", W.ToString());
        writer.WriteAttributeString("height", H.ToString());
        // Width, height and viewBox share the pixel size, so one user unit is one image pixel and
        // stored pixel coordinates need no conversion.
        writer.WriteAttributeString("viewBox", $"0 0 {W} {H}");

        // Embedded base64 PNG (rectified image) as background
        writer.WriteStartElement("image");
        // The image is written first, so every later element paints over the photo.
        writer.WriteAttributeString("x", "0");
        writer.WriteAttributeString("y", "0");
        writer.WriteAttributeString("width", W.ToString());
        writer.WriteAttributeString("height", H.ToString());
        // xlink:href carries the data URI built above.
        writer.WriteAttributeString("xlink", "href",
            "http://www.w3.org/1999/xlink", imgBase64);
        writer.WriteEndElement();

        // Outer boundary rectangle
        writer.WriteStartElement("rect");
        // The frame has no fill, so the image beneath stays visible.
        writer.WriteAttributeString("x", "0");
        writer.WriteAttributeString("y", "0");
        writer.WriteAttributeString("width", W.ToString());
        writer.WriteAttributeString("height", H.ToString());
        writer.WriteAttributeString("fill", "none");
        writer.WriteAttributeString("stroke", "#000000");
        writer.WriteAttributeString("stroke-width", strokeAttr);
        writer.WriteEndElement();

        // Scale annotation text (if calibrated)
        if (project.IsCalibrated)
        {
            // The facade size in metres comes from the project and is shown only when the project
            // is calibrated.
            double wMeter = project.FacadeWidthM;
            double hMeter = project.FacadeHeightM;

            writer.WriteStartElement("text");
            // W / 2 is integer division, so an odd width puts the caption half a pixel left of
            // centre.
            writer.WriteAttributeString("x", (W / 2).ToString());
            writer.WriteAttributeString("y", "20");
            writer.WriteAttributeString("text-anchor", "middle");
            writer.WriteAttributeString("font-size", fontSize);
            writer.WriteAttributeString("fill", "#0000CC");
            writer.WriteString("Width: " + wMeter.ToString("F3", CultureInfo.InvariantCulture) + " m");
            writer.WriteEndElement();

            writer.WriteStartElement("text");
            // The height caption is rotated −90° about its own anchor (20, H/2), so it reads
            // bottom-to-top along the left edge.
            writer.WriteAttributeString("x", "20");
            writer.WriteAttributeString("y", (H / 2).ToString(CultureInfo.InvariantCulture));
            writer.WriteAttributeString("text-anchor", "middle");
            writer.WriteAttributeString("font-size", fontSize);
            writer.WriteAttributeString("fill", "#0000CC");
            writer.WriteAttributeString("transform", $"rotate(-90, 20, {H / 2})");
            writer.WriteString("Height: " + hMeter.ToString("F3", CultureInfo.InvariantCulture) + " m");
            writer.WriteEndElement();
        }

        // Measurement lines + labels layer
        foreach (var m in project.Measurements)
        {
            if (!m.IsVisible) continue;
            writer.WriteStartElement("line");
            writer.WriteAttributeString("x1", F1(m.Point1.X));
            writer.WriteAttributeString("y1", F1(m.Point1.Y));
            writer.WriteAttributeString("x2", F1(m.Point2.X));
            writer.WriteAttributeString("y2", F1(m.Point2.Y));
            writer.WriteAttributeString("stroke", "#FF0000");
            writer.WriteAttributeString("stroke-width", strokeAttr);
            writer.WriteEndElement();

            // The label sits sw pixels above the midpoint, 3 px for a 2000×1200 image, because
            // smaller Y is higher in SVG.
            float mx = (m.Point1.X + m.Point2.X) / 2f;
            float my = (m.Point1.Y + m.Point2.Y) / 2f;
            // A zero or negative distance leaves only the label text.
            string label = m.DistanceM > 0
                ? $"{m.Label}: {m.DistanceM.ToString("F3", CultureInfo.InvariantCulture)} m"
                : m.Label;

            writer.WriteStartElement("text");
            writer.WriteAttributeString("x", F1(mx));
            writer.WriteAttributeString("y", F1(my - sw)); // slightly above midpoint
            writer.WriteAttributeString("text-anchor", "middle");
            writer.WriteAttributeString("font-size", metaFont);
            writer.WriteAttributeString("fill", "#FF0000");
            writer.WriteString(label);
            writer.WriteEndElement();
        }

        // Geometry layers as polyline/polygon/path elements
        foreach (var layer in project.Layers)
        {
            if (!layer.IsVisible) continue;
            foreach (var poly in layer.Polylines)
            {
                // Circle: native SVG circle, no bbox distortion
                if (poly.ArcRadius > 0 && poly.ElementType == DrawElementType.Circle)
                {
                    // The circle is centred and sized directly in pixels, and continue skips the
                    // remaining branches.
                    writer.WriteStartElement("circle");
                    writer.WriteAttributeString("cx", F1(poly.ArcCenter.X));
                    writer.WriteAttributeString("cy", F1(poly.ArcCenter.Y));
                    writer.WriteAttributeString("r",  F1(poly.ArcRadius));
                    writer.WriteAttributeString("fill", "none");
                    writer.WriteAttributeString("stroke", layer.ColorHex);
                    writer.WriteAttributeString("stroke-width", strokeAttr);
                    writer.WriteEndElement();
                    continue;
                }

                // True arc: stored with center + radius + sweep (preserves exact pixel radius)
                if (poly.ArcRadius > 0 && poly.ElementType == DrawElementType.Arc)
                {
                    // The arc endpoints come from the center and the angles: center (100,100),
                    // radius 50, start 0 and sweep π/2 give start (150,100) and end (100,150).
                    float sx = poly.ArcCenter.X + poly.ArcRadius * MathF.Cos(poly.ArcStartAngle);
                    float sy = poly.ArcCenter.Y + poly.ArcRadius * MathF.Sin(poly.ArcStartAngle);
                    float endAngle = poly.ArcStartAngle + poly.ArcSweepAngle;
                    float ex = poly.ArcCenter.X + poly.ArcRadius * MathF.Cos(endAngle);
                    float ey = poly.ArcCenter.Y + poly.ArcRadius * MathF.Sin(endAngle);
                    // largeArc is 1 when the sweep exceeds half a turn. The sweep flag is 1 for
                    // positive angles, which in Y-down space turn clockwise on screen, so the
                    // example above gets flags 0 and 1.
                    int largeArc = Math.Abs(poly.ArcSweepAngle) > Math.PI ? 1 : 0;
                    int sweep    = poly.ArcSweepAngle > 0             ? 1 : 0;
                    string d = $"M {F1(sx)},{F1(sy)} A {F1(poly.ArcRadius)},{F1(poly.ArcRadius)} 0 {largeArc} {sweep} {F1(ex)},{F1(ey)}";
                    writer.WriteStartElement("path");
                    writer.WriteAttributeString("d", d);
                    writer.WriteAttributeString("fill", "none");
                    writer.WriteAttributeString("stroke", layer.ColorHex);
                    writer.WriteAttributeString("stroke-width", strokeAttr);
                    writer.WriteEndElement();
                }
                else if (poly.FormArcs.Count > 0 && poly.Points.Count >= 2)
                {
                    // Form polyline: flat segments + arc tiles injected inline
                    var arcFromIdx = poly.FormArcs.ToDictionary(fa => fa.FromIdx);
                    // Tiles are looked up by their first point index.
                    int ptCount = poly.Points.Count;
                    var d = new System.Text.StringBuilder();
                    d.Append($"M {F1(poly.Points[0].X)},{F1(poly.Points[0].Y)}");

                    // Walks the points: a tile starting at i emits one A command to Points[ToIdx]
                    // and jumps there, otherwise an L goes to the next point. Five points with a
                    // tile 1→3 give M p0 L p1 A p3 L p4.
                    int i = 0;
                    while (i < ptCount - 1)
                    {
                        if (arcFromIdx.TryGetValue(i, out var fa))
                        {
                            // Arc path to end of tile
                            var ep = poly.Points[fa.ToIdx];
                            int largeArc = Math.Abs(fa.SweepAngle) > Math.PI ? 1 : 0;
                            int sweep    = fa.SweepAngle > 0 ? 1 : 0;
                            // The SVG arc's center is implied by the endpoints, the radius and the
                            // flags rather than taken from the tile.
                            d.Append($" A {F1(fa.Radius)},{F1(fa.Radius)} 0 {largeArc} {sweep} {F1(ep.X)},{F1(ep.Y)}");
                            i = fa.ToIdx;
                        }
                        else
                        {
                            var pt = poly.Points[i + 1];
                            d.Append($" L {F1(pt.X)},{F1(pt.Y)}");
                            i++;
                        }
                    }
                    // Z closes the path with a straight segment back to the first point.
                    if (poly.IsClosed) d.Append(" Z");

                    writer.WriteStartElement("path");
                    writer.WriteAttributeString("d", d.ToString());
                    writer.WriteAttributeString("fill", "none");
                    writer.WriteAttributeString("stroke", layer.ColorHex);
                    writer.WriteAttributeString("stroke-width", strokeAttr);
                    writer.WriteEndElement();
                }
                else if (poly.Points.Count >= 2)
                {
                    // A closed shape needs three points to become a polygon; two points stay an
                    // open polyline.
                    string tag = (poly.IsClosed && poly.Points.Count >= 3) ? "polygon" : "polyline";
                    writer.WriteStartElement(tag);
                    writer.WriteAttributeString("fill", "none");
                    writer.WriteAttributeString("stroke", layer.ColorHex);
                    writer.WriteAttributeString("stroke-width", strokeAttr);
                    string pts = string.Join(" ",
                        poly.Points.Select(p => F1(p.X) + "," + F1(p.Y)));
                    writer.WriteAttributeString("points", pts);
                    writer.WriteEndElement();
                }
            }
        }

        // Closes the svg root; WriteEndDocument then closes any elements still open.
        writer.WriteEndElement(); // svg
        writer.WriteEndDocument();
    }

    /// <summary>
    /// One decimal in invariant culture, so coordinates use '.' whatever the locale.
    /// </summary>
    private static string F1(double v) => v.ToString("F1", CultureInfo.InvariantCulture);
}
