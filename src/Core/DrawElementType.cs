/*
 * Names the kinds of drawable elements and the window opening shapes for form elements; Unknown
 * and None are the zero default values.
 */
namespace BuildingSketcher2.Core;

/// <summary>
/// Types of drawable elements in the User Drawing layer.
/// </summary>
public enum DrawElementType
{
    Unknown,
    Line,
    Rectangle,
    Polygon,
    Circle,
    Arc,
    Form,
}

/// <summary>
/// Types of window openings that can be placed as form elements.
/// </summary>
public enum FormType
{
    None,
    RectangularWindow,
    WindowWithArc,
    RomanWindow,
    GothicWindow,
}
