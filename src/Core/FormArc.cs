using SkiaSharp;

namespace BuildingSketcher2.Core;

/// <summary>
/// Analytical arc metadata: the arc's center, radius and angles
/// plus its two endpoint vertex indices.
/// </summary>
public record FormArc(
    SKPoint Center,
    float Radius,
    float StartAngle,     // radians
    float SweepAngle,     // radians — signed
    int FromIdx,          // index of the starting vertex
    int ToIdx);           // index of the ending   vertex
