/*
 * Holds one facade survey: the loaded photo, its rectified, cropped and calibrated bitmaps, the
 * horizontal and vertical scales, and the editing and pane-visibility state. The size and distance
 * values read the crop when there is one, otherwise the rectified image. The vertical scale falls
 * back to the horizontal one while it is zero or less. Nothing is measured until the horizontal
 * scale is positive, so results stay 0 before then. Only AddMeasurement and RemoveMeasurement set
 * IsModified; the other setters leave it unchanged.
 */
using SkiaSharp;

namespace BuildingSketcher2.Core;

public class Project
{
    #region Source Data

    /// <summary>Original image as loaded from disk.</summary>
    public SKBitmap? SourceImage { get; set; }
    public string?   SourceImagePath { get; set; }

    /// <summary>
    /// Perspective-transformed version of the source image.
    /// </summary>
    public SKBitmap? RectifiedImage { get; set; }

    /// <summary>
    /// Crop result based on <see cref="RectifiedImage"/>.
    /// </summary>
    public SKBitmap? CroppedImage { get; set; }

    /// <summary>
    /// Crop bounds in <see cref="RectifiedImage"/> coordinates (px).
    /// </summary>
    public SKRectI? CropRect { get; set; }

    /// <summary>
    /// Calibrated version of the image.
    /// </summary>
    public SKBitmap? CalibratedImage { get; set; }

    #endregion

    #region Calibration metadata

    /// <summary>Horizontal reference length in METERS.</summary>
    public double ReferenceLengthM    { get; set; }

    /// <summary>Horizontal pixels per meter.</summary>
    public double PixelsPerMeterH     { get; set; }

    /// <summary>
    /// Vertical reference length in METERS.
    /// </summary>
    public double ReferenceLengthMV   { get; set; }

    /// <summary>
    /// Vertical pixels per meter.
    /// </summary>
    public double PixelsPerMeterV     { get; set; }

    /// <summary>True when H and V pixel-per-meter ratios differ.</summary>
    public bool   IsNonUniformScale   { get; set; }

    #endregion

    #region Derived values
    /// <summary>Alias of <see cref="PixelsPerMeterH"/>.</summary>
    public double PixelsPerMeter      => PixelsPerMeterH;

    /// <summary>
    /// These flags only test for null or a positive value, so they do not check that the images or
    /// scales agree with one another.
    /// </summary>
    public bool IsRectified  => RectifiedImage != null;
    /// <summary>
    /// Only the horizontal scale counts, so a project with just a vertical scale set is still
    /// treated as uncalibrated.
    /// </summary>
    public bool IsCalibrated => PixelsPerMeterH > 0;
    public bool IsCropped    => CroppedImage != null;

    /// <summary>
    /// The cropped version when a crop has been applied, otherwise the
    /// full rectified image. Null until <see cref="IsRectified"/> is true.
    /// </summary>
    public SKBitmap? ActiveRectifiedImage => CroppedImage ?? RectifiedImage;

    /// <summary>Real-world facade width = rectified pixel width ÷ horizontal PPM.</summary>
    public double FacadeWidthM  => ActiveRectifiedImage is { } b && IsCalibrated ? b.Width  / PixelsPerMeterH                              : 0;

    /// <summary>Real-world facade height = rectified pixel height ÷ vertical PPM (falls back to horizontal if V unset).</summary>
    public double FacadeHeightM => ActiveRectifiedImage is { } b && IsCalibrated ? b.Height / (PixelsPerMeterV > 0 ? PixelsPerMeterV : PixelsPerMeterH) : 0;

    /// <summary>
    /// Euclidean metric distance between two pixel points, scaling dx by the
    /// horizontal and dy by the vertical pixels per meter.
    /// </summary>
    public double ComputeDistanceM(SKPoint p1, SKPoint p2)
    {
        // Returns 0 instead of throwing, so callers see a zero distance until calibration is done.
        if (!IsCalibrated) return 0;
        double hScale = PixelsPerMeterH;
        // Example: with H = 100 and V = 50, the points (0,0) and (300,100) give dx = 3 and dy = 2,
        // so the distance is √13 ≈ 3.61 m.
        double vScale = PixelsPerMeterV > 0 ? PixelsPerMeterV : PixelsPerMeterH;
        double dx = (p2.X - p1.X) / hScale;
        double dy = (p2.Y - p1.Y) / vScale;
        return Math.Sqrt(dx * dx + dy * dy);
    }

    #endregion

    #region UI State

    /// <summary>
    /// These start as empty arrays, not null, so callers can read Length without checking for null
    /// first.
    /// </summary>
    public SKPoint[] Corners { get; set; } = [];
    public SKPoint[] ReferencePoints  { get; set; } = [];
    public SKPoint[] ReferencePointsV { get; set; } = [];
    public int ModelScale { get; set; } = 50;

    /// <summary>
    /// True when the project has unsaved changes.
    /// </summary>
    public bool IsModified { get; set; }

    /// <summary>
    /// Adds a measurement and marks the project as modified.
    /// </summary>
    public void AddMeasurement(Measurement m)
    {
        Measurements.Add(m);
        IsModified = true;
    }

    /// <summary>Removes a measurement and marks the project as modified.</summary>
    public void RemoveMeasurement(Measurement m)
    {
        // List.Remove returns false when the item is absent, but IsModified is set to true either
        // way.
        Measurements.Remove(m);
        IsModified = true;
    }

    /// <summary>
    /// Full path of the project file on disk. Null when the project has never been saved.
    /// </summary>
    public string? ProjectFilePath { get; set; }

    /// <summary>
    /// The list itself is public, so calling Add or Remove on it directly does not set IsModified;
    /// use AddMeasurement and RemoveMeasurement to keep that flag correct.
    /// </summary>
    public List<Measurement>      Measurements { get; } = [];
    public List<Layer>            Layers        { get; } = [];
    #endregion

    #region View visibility

    /// <summary>
    /// All four panes start out visible.
    /// </summary>
    public bool SourcePaneVisible     { get; set; } = true;
    public bool RectifiedPaneVisible  { get; set; } = true;
    public bool CroppedPaneVisible    { get; set; } = true;
    public bool CalibratedPaneVisible { get; set; } = true;

    #endregion
}
