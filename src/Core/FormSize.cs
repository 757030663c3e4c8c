/*
 * Immutable pair of width and height values with value-based equality.
 */
namespace BuildingSketcher2.Core;

public record FormSize(double WidthM, double HeightM);
