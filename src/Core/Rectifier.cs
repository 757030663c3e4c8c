/*
 * Turns a four-cornered region of a bitmap into an upright image by mapping each output pixel back
 * into the source through an inverted homography and blending the four nearest source pixels.
 * Corners must first be put in TL, TR, BR, BL order with OrderCorners, since ComputeOutputSize and
 * Rectify index them by position. Crop is separate and copies a clamped pixel rectangle through a
 * canvas.
 */
using SkiaSharp;

namespace BuildingSketcher2.Core;

/// <summary>
/// Perspective-Rektifikation eines Quadrants mittels Homografie und bilinearer Interpolation.
/// </summary>
public static class Rectifier
{
    /// <summary>
    /// Ordnet vier PDF-Quadecken in Reihenfolge TL, TR, BR, BL.
    /// Sichtbare (untere) Seite hat hoeheres Y (PDF-Raum, oben-links Ursprung).
    /// </summary>
    public static SKPoint[] OrderCorners(SKPoint[] corners)
    {
        // The two points with the smallest Y form the top edge and the rest the bottom, each then
        // sorted left to right. For example, (10,5),(90,8),(95,80),(5,85) gives TL (10,5), TR
        // (90,8), BR (95,80), BL (5,85). With fewer than four points the indexing below throws.
        SKPoint[] byY = corners.OrderBy(p => p.Y).ToArray();
        SKPoint[] top2 = byY.Take(2).OrderBy(p => p.X).ToArray();
        SKPoint[] bot2 = byY.Skip(2).OrderBy(p => p.X).ToArray();

        // The bottom pair is reversed so the order runs clockwise around the quad.
        return [top2[0], top2[1], bot2[1], bot2[0]];
    }

    /// <summary>
    /// Ausgabegroesse: Mittelwert der gegenueberliegenden Kantenlaengen.
    /// </summary>
    public static (int Width, int Height) ComputeOutputSize(SKPoint[] orderedCorners)
    {
        SKPoint tl = orderedCorners[0];
        SKPoint tr = orderedCorners[1];
        SKPoint br = orderedCorners[2];
        SKPoint bl = orderedCorners[3];

        double topEdge = Distance(tl, tr);
        double bottomEdge = Distance(bl, br);
        double leftEdge = Distance(tl, bl);
        double rightEdge = Distance(tr, br);

        // Averaging opposite edges evens out perspective shortening, so top 100 and bottom 110
        // give a width of 105. Math.Round rounds halves to even, so 102.5 becomes 102, and Max
        // keeps a degenerate quad at least 1×1.
        var w = (int)Math.Round((topEdge + bottomEdge) / 2.0);
        var h = (int)Math.Round((leftEdge + rightEdge) / 2.0);
        w = Math.Max(w, 1);
        h = Math.Max(h, 1);
        return (w, h);
    }

    /// <summary>
    /// Rektifiziert: quellenorientierte Inverse-Homografie + bilinearer Interpolation (Rueckwaertswarping).
    /// </summary>
    public static SKBitmap Rectify(SKBitmap source, SKPoint[] orderedCorners)
    {
        (int outW, int outH) = ComputeOutputSize(orderedCorners);

        // The target uses the last pixel index, outW - 1, so the corners land on the first and
        // last pixels of an outW × outH grid.
        SKPoint[] dst =
        [
            new(0, 0),
            new(outW - 1, 0),
            new(outW - 1, outH - 1),
            new(0, outH - 1),
        ];

        double[] forwardH = Homography.Compute(orderedCorners, dst);

        // Translationsanteil so anpassen, dass alle Ausgabepunkte innerhalb liegen.
        // Maps the quad's corners forward to find the least x and y they reach in output space;
        // they land on the target corners, so the shift below only takes out rounding error and
        // the result is outW × outH, whatever lies outside the quad.
        float minX = float.MaxValue, minY = float.MaxValue;
        foreach (SKPoint c in orderedCorners)
        {
            SKPoint t = Homography.TransformPoint(forwardH, c);
            if (t.X < minX) minX = t.X;
            if (t.Y < minY) minY = t.Y;
        }

        float offX = -minX;
        float offY = -minY;

        // Treating the nine values as a row-major 3×3 matrix, adding offX and offY times the
        // bottom row to the first two rows shifts every projected point by (offX, offY), which
        // moves that minimum to the origin.
        double[] shiftedH =
        [
            forwardH[0] + offX * forwardH[6], forwardH[1] + offX * forwardH[7], forwardH[2] + offX * forwardH[8],
            forwardH[3] + offY * forwardH[6], forwardH[4] + offY * forwardH[7], forwardH[5] + offY * forwardH[8],
            forwardH[6], forwardH[7], forwardH[8],
        ];

        double[] inverseH = Homography.Invert(shiftedH);

        SKBitmap working;
        // Sampling reads a Bgra8888 bitmap, so other formats are first drawn into a temporary
        // premultiplied copy. That copy is disposed after the loop, and a caller-owned source is
        // left alone.
        if (source.ColorType == SKColorType.Bgra8888)
        {
            working = source;
        }
        else
        {
            working = new SKBitmap(source.Width, source.Height, SKColorType.Bgra8888, SKAlphaType.Premul);
            using SKCanvas canvas = new(working);
            canvas.DrawBitmap(source, 0, 0);
        }

        SKBitmap result = new(outW, outH, SKColorType.Bgra8888, SKAlphaType.Premul);

        int sw = working.Width;
        int sh = working.Height;

        for (int oy = 0; oy < outH; oy++)
        {
            for (int ox = 0; ox < outW; ox++)
            {
                // Backward warping asks, for each output pixel, where it came from, so every
                // output pixel gets exactly one value and no holes appear.
                SKPoint src = Homography.TransformPoint(inverseH, new SKPoint(ox, oy));

                float sx = src.X;
                float sy = src.Y;

                int x0 = (int)Math.Floor(sx);
                int y0 = (int)Math.Floor(sy);
                int x1 = x0 + 1;
                int y1 = y0 + 1;

                float tx = sx - x0;
                float ty = sy - y0;

                // Positions outside the source are clamped to the border, so those areas repeat
                // edge pixels. tx and ty still come from the unclamped position.
                int ix0 = Math.Clamp(x0, 0, sw - 1);
                int iy0 = Math.Clamp(y0, 0, sh - 1);
                int ix1 = Math.Clamp(x1, 0, sw - 1);
                int iy1 = Math.Clamp(y1, 0, sh - 1);

                SKColor c00 = working.GetPixel(ix0, iy0);
                SKColor c10 = working.GetPixel(ix1, iy0);
                SKColor c01 = working.GetPixel(ix0, iy1);
                SKColor c11 = working.GetPixel(ix1, iy1);

                byte r = Blerp(c00.Red, c10.Red, c01.Red, c11.Red, tx, ty);
                byte g = Blerp(c00.Green, c10.Green, c01.Green, c11.Green, tx, ty);
                byte b = Blerp(c00.Blue, c10.Blue, c01.Blue, c11.Blue, tx, ty);
                byte a = Blerp(c00.Alpha, c10.Alpha, c01.Alpha, c11.Alpha, tx, ty);

                result.SetPixel(ox, oy, new SKColor(r, g, b, a));
            }
        }

        if (!ReferenceEquals(working, source))
        {
            working.Dispose();
        }

        return result;
    }

    /// <summary>
    /// Rechteckiger Ausschnitt (in Bild-Pixelkoordinaten), auf die Bildgrenzen geklemmt.
    /// </summary>
    public static SKBitmap Crop(SKBitmap bitmap, SKRectI rect)
    {
        // Left and top are clamped onto the image's last pixel, then width and height are clamped
        // between 1 and what remains. On a 100-pixel-wide bitmap, Left 80 with Width 50 yields a
        // 20-pixel-wide crop, and Left 100 or more a 1-pixel-wide one.
        int left = Math.Clamp(rect.Left, 0, bitmap.Width - 1);
        int top = Math.Clamp(rect.Top, 0, bitmap.Height - 1);
        int w = Math.Clamp(rect.Width, 1, bitmap.Width - left);
        int h = Math.Clamp(rect.Height, 1, bitmap.Height - top);

        var result = new SKBitmap(w, h, bitmap.ColorType, bitmap.AlphaType);
        using SKCanvas canvas = new(result);
        canvas.DrawBitmap(bitmap,
            new SKRect(left, top, left + w, top + h),
            new SKRect(0, 0, w, h));
        return result;
    }

    private static byte Blerp(byte v00, byte v10, byte v01, byte v11, float tx, float ty)
    {
        // The four neighbour weights sum to 1. Adding 0.5 before truncating rounds to nearest, so
        // halfway between 0 and 255 (tx 0.5, ty 0) gives 128.
        float value = v00 * (1 - tx) * (1 - ty)
                    + v10 * tx * (1 - ty)
                    + v01 * (1 - tx) * ty
                    + v11 * tx * ty;
        return (byte)Math.Clamp((int)(value + 0.5f), 0, 255);
    }

    private static double Distance(SKPoint a, SKPoint b)
    {
        double dx = b.X - a.X;
        double dy = b.Y - a.Y;
        return Math.Sqrt((dx * dx) + (dy * dy));
    }
}
