/*
 * Records a distance between two points, with a label, pixel and metre values and a visibility
 * flag; Label, DistanceM (with ValueText) and ModelScaleText raise change notification.
 */
using Avalonia;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using SkiaSharp;

namespace BuildingSketcher2.Core;

public partial class Measurement : ObservableObject
{
    [ObservableProperty] private string _label = "";
    public SKPoint Point1 { get; set; }
    public SKPoint Point2 { get; set; }
    public double DistancePx { get; set; }
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ValueText))] private double _distanceM;
    public bool IsVisible { get; set; } = true;

    /// <summary>
    /// For example, DistanceM 0 and DistancePx 123.456 give "123.5 px".
    /// </summary>
    public string ValueText => DistanceM > 0
        ? $"{DistanceM:F3} m"
        : $"{DistancePx:F1} px";

    [ObservableProperty] private string _modelScaleText = "—";

    public ICommand? RenameCommand { get; set; }
    public ICommand? DeleteCommand { get; set; }
}
