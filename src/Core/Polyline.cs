/*
 * Holds one drawn element: its points, closed flag and element type, plus centre, radius and
 * angles for arc shapes and edge and height parameters for window forms. TypeText turns the
 * element type, and for forms the form kind, into a localised label. List actions come from
 * commands assigned by the owner.
 */
using System.Collections.Generic;
using BuildingSketcher2.Resources;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using SkiaSharp;

namespace BuildingSketcher2.Core;

public partial class Polyline : ObservableObject
{
    /// <summary>
    /// Only Name raises change notification; the plain properties below, including the computed
    /// TypeText, do not notify when changed.
    /// </summary>
    [ObservableProperty] private string _name = "Element";
    public List<SKPoint> Points { get; } = new();
    public bool IsClosed { get; set; }
    public DrawElementType ElementType { get; set; }
    public List<FormArc> FormArcs { get; } = new();
    public FormType FormKind { get; set; }

    public SKPoint ArcCenter { get; set; }
    public float ArcRadius { get; set; }
    public float ArcStartAngle { get; set; }
    public float ArcSweepAngle { get; set; }

    public float FormParamLeft { get; set; }
    public float FormParamRight { get; set; }
    public float FormParamBottom { get; set; }
    public float FormParamBaseY { get; set; }
    public float FormParamApexY { get; set; }

    /// <summary>
    /// Form elements are labelled by FormKind, with unlisted kinds falling back to the generic form
    /// label; any other unlisted ElementType gets the unknown label.
    /// </summary>
    public string TypeText => ElementType switch
    {
        DrawElementType.Unknown => Strings.ElementType_Unknown,
        DrawElementType.Line => Strings.ElementType_Line,
        DrawElementType.Rectangle => Strings.ElementType_Rectangle,
        DrawElementType.Polygon => Strings.ElementType_Polygon,
        DrawElementType.Circle => Strings.ElementType_Circle,
        DrawElementType.Arc => Strings.ElementType_Arc,
        DrawElementType.Form => FormKind switch
        {
            FormType.RectangularWindow => Strings.ElementType_RectWindow,
            FormType.WindowWithArc => Strings.ElementType_ArcWindow,
            FormType.RomanWindow => Strings.ElementType_RomanWindow,
            FormType.GothicWindow => Strings.ElementType_GothicWindow,
            _ => Strings.ElementType_Form
        },
        _ => Strings.ElementType_Unknown
    };

    /// <summary>
    /// These stay null until the owner assigns them.
    /// </summary>
    public ICommand? SelectCommand { get; set; }
    public ICommand? RenameCommand { get; set; }
    public ICommand? DeleteCommand { get; set; }
}
