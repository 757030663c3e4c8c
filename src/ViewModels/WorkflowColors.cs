/*
 * Holds one shared, read-only brush per workflow stage. Each brush is parsed from a hex string
 * once, when the class is first used, and callers then reuse the same brush instances.
 */
using Avalonia.Media;

namespace BuildingSketcher2.ViewModels;

/// <summary>
/// Provides workflow stage colors for the toolbar buttons and pane titles.
/// </summary>
public static class WorkflowColors
{
    public static readonly SolidColorBrush Source = new(Color.Parse("#C8E6C9"));
    public static readonly SolidColorBrush Rectified = new(Color.Parse("#BBDEFB"));
    public static readonly SolidColorBrush Cropped = new(Color.Parse("#FFE0B2"));
    public static readonly SolidColorBrush Calibrated = new(Color.Parse("#FFCDD2"));
}
