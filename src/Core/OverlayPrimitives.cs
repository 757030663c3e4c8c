/*
 * Immutable coloured markers for the drawing view: labelled points, line segments and arcs.
 */
using SkiaSharp;

namespace BuildingSketcher2.Core;

public record OverlayPoint(SKPoint Position, string Label, SKColor Color);

public record OverlayLine(SKPoint Start, SKPoint End, SKColor Color);

public record OverlayArc(SKPoint Center, float Radius, float StartAngle, float SweepAngle, SKColor Color);
