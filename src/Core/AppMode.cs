/*
 * Lists the modes the application can be in; Idle is the default (zero) value.
 */
namespace BuildingSketcher2.Core;

/// <summary>
/// Current application mode.
/// </summary>
public enum AppMode
{
    Idle,
    Corners,
    Reference,
    ReferenceV,
    Measure,
    Crop,
    Draw,
    Edit,
}
