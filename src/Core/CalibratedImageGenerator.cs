/*
 * Overlays a metre grid on a copy of a bitmap, leaving the source unchanged; the returned bitmap
 * belongs to the caller.
 */
using SkiaSharp;

namespace BuildingSketcher2.Core;

public static class CalibratedImageGenerator
{
    /// <summary>
    /// source ビットマップのコピーに等倍グリッドを描きます（赤、不透明度 50%）。
    /// 原点は左上、水平/垂直は別々の濃度を許可。座標系は画像の実ピクセル座標。
    /// </summary>
    public static SKBitmap Generate(SKBitmap source, double pixelsPerMeterH, double pixelsPerMeterV)
    {
        var result = source.Copy();

        using var canvas = new SKCanvas(result);
        using var gridPaint = new SKPaint
        {
            Color = new SKColor(200, 0, 0, 120),
            StrokeWidth = 1f,
            IsAntialias = false,
        };

        float hStep = (float)pixelsPerMeterH;
        float vStep = (float)pixelsPerMeterV;

        // Lines start one step in, never at 0: a step of 100 on a 350-pixel-wide image draws x =
        // 100, 200 and 300. A zero or negative step draws no lines in that direction.
        if (hStep > 0f)
            for (float x = hStep; x < result.Width; x += hStep)
                canvas.DrawLine(x, 0f, x, result.Height, gridPaint);

        if (vStep > 0f)
            for (float y = vStep; y < result.Height; y += vStep)
                canvas.DrawLine(0f, y, result.Width, y, gridPaint);

        canvas.Flush();
        return result;
    }
}
