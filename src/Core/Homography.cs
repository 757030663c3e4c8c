/*
 * Computes a 3x3 projective transform from four source and destination point pairs by building an
 * 8x9 augmented linear system and solving it with Gaussian elimination. The result is a row-major
 * nine-element array that TransformPoint applies to single points, ToSKMatrix hands to Skia
 * drawing, and Invert turns into the reverse mapping. Near-zero pivots or determinants raise
 * InvalidOperationException.
 */
using System;
using BuildingSketcher2.Resources;
using SkiaSharp;

namespace BuildingSketcher2.Core;

public static class Homography
{
    /// <summary>
    /// Only the first four entries of each array are read. Each pair gives two rows from dx = (h0
    /// sx + h1 sy + h2) / (h6 sx + h7 sy + 1), multiplied out so it is linear in h0..h7, with
    /// column 8 as the right-hand side.
    /// </summary>
    public static double[] Compute(SKPoint[] src, SKPoint[] dst)
    {
        var A = new double[8, 9];
        for (var i = 0; i < 4; i++)
        {
            double sx = src[i].X;
            double sy = src[i].Y;
            double dx = dst[i].X;
            double dy = dst[i].Y;
            var r0 = i * 2;
            A[r0, 0] = sx;
            A[r0, 1] = sy;
            A[r0, 2] = 1;
            A[r0, 3] = 0;
            A[r0, 4] = 0;
            A[r0, 5] = 0;
            A[r0, 6] = -sx * dx;
            A[r0, 7] = -sy * dx;
            A[r0, 8] = dx;
            var r1 = i * 2 + 1;
            A[r1, 0] = 0;
            A[r1, 1] = 0;
            A[r1, 2] = 0;
            A[r1, 3] = sx;
            A[r1, 4] = sy;
            A[r1, 5] = 1;
            A[r1, 6] = -sx * dy;
            A[r1, 7] = -sy * dy;
            A[r1, 8] = dy;
        }

        // Forward elimination with partial pivoting: the row holding the largest magnitude in this
        // column is swapped up to limit rounding error, and a pivot below 1e-12 means the point
        // set does not fix a unique transform.
        for (var col = 0; col < 8; col++)
        {
            var maxR = col;
            var maxV = Math.Abs(A[col, col]);
            for (var r = col + 1; r < 8; r++)
            {
                var v = Math.Abs(A[r, col]);
                if (v > maxV)
                {
                    maxV = v;
                    maxR = r;
                }
            }

            if (maxR != col)
            {
                for (var k = 0; k < 9; k++) (A[col, k], A[maxR, k]) = (A[maxR, k], A[col, k]);
            }

            var pv = A[col, col];
            if (Math.Abs(pv) < 1e-12) throw new InvalidOperationException(Resources.Strings.Error_SingularMatrix);
            for (var r = col + 1; r < 8; r++)
            {
                var f = A[r, col] / pv;
                for (var k = col; k < 9; k++) A[r, k] -= f * A[col, k];
            }
        }

        var x = new double[8];
        // Back substitution from the last row upward, so each x[j] with j > i is already solved
        // when row i uses it.
        for (var i = 7; i >= 0; i--)
        {
            var s = A[i, 8];
            for (var j = i + 1; j < 8; j++) s -= A[i, j] * x[j];
            x[i] = s / A[i, i];
        }

        // h8 is fixed at 1, which removes the free overall scale of a homography.
        return [x[0], x[1], x[2], x[3], x[4], x[5], x[6], x[7], 1.0];
    }

    /// <summary>
    /// Applies H in homogeneous coordinates, dividing by w = h6 x + h7 y + h8; with the identity
    /// array, (3, 4) stays (3, 4).
    /// </summary>
    public static SKPoint TransformPoint(double[] H, SKPoint p)
    {
        var x = p.X;
        var y = p.Y;
        var den = H[6] * x + H[7] * y + H[8];
        var wx = (H[0] * x + H[1] * y + H[2]) / den;
        var wy = (H[3] * x + H[4] * y + H[5]) / den;
        return new SKPoint((float)wx, (float)wy);
    }

    /// <summary>
    /// The row-major order matches the SKMatrix constructor's scaleX, skewX, transX, skewY, scaleY,
    /// transY, persp0, persp1, persp2 order.
    /// </summary>
    public static SKMatrix ToSKMatrix(double[] H)
    {
        return new SKMatrix(
            (float)H[0], (float)H[1], (float)H[2],
            (float)H[3], (float)H[4], (float)H[5],
            (float)H[6], (float)H[7], (float)H[8]);
    }

    /// <summary>
    /// Inverse by adjugate over determinant, expanding along the first row; the result is not
    /// rescaled, so its last entry need not be 1.
    /// </summary>
    public static double[] Invert(double[] H)
    {
        var a = H[0];
        var b = H[1];
        var c = H[2];
        var d = H[3];
        var e = H[4];
        var f = H[5];
        var g = H[6];
        var h = H[7];
        var i = H[8];
        var det = a * (e * i - f * h) - b * (d * i - f * g) + c * (d * h - e * g);
        if (Math.Abs(det) < 1e-12) throw new InvalidOperationException(Resources.Strings.Error_CannotInvertDegenerate);
        var invDet = 1.0 / det;
        return
        [
            (e * i - f * h) * invDet, (c * h - b * i) * invDet, (b * f - c * e) * invDet,
            (f * g - d * i) * invDet, (a * i - c * g) * invDet, (c * d - a * f) * invDet,
            (d * h - e * g) * invDet, (b * g - a * h) * invDet, (a * e - b * d) * invDet
        ];
    }
}
