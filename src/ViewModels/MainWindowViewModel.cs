/*
 * Drives the facade workflow as a mode-based state machine. Pane click handlers collect points
 * into one shared temporary list, and once a mode has enough points a Complete method turns them
 * into corners, a crop rectangle, reference scales, a measurement or a drawing element stored in
 * Project. Each stage discards what follows it: rectifying clears crop and calibration, cropping
 * clears calibration, and loading an image resets everything. UpdateOverlays rebuilds every pane's
 * markers from Project and the temporary points, so it has to run after any change to that state.
 * Layers, measurements and elements are mirrored into observable view collections with per-item
 * commands attached here, and dialogs and file actions are reached only through delegate
 * properties the view sets; an unset dialog acts like a cancel.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BuildingSketcher2.Core;
using BuildingSketcher2.Resources;
using SkiaSharp;

namespace BuildingSketcher2.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Generated observable property; the click, move and release handlers read it to decide what a
    /// click means. It is assigned only inside SetMode, so status text and overlays always follow a
    /// mode change.
    /// </summary>
    [ObservableProperty]
    private AppMode _currentMode;

    /// <summary>
    /// Answer from the scale-mode dialog. When true, the first reference sets only the horizontal
    /// scale and a second, vertical reference is requested before calibration finishes.
    /// </summary>
    private bool _isNonUniformScale;
    /// <summary>
    /// Layer that new elements go into and whose elements ElementsView lists. Change it only
    /// through SetActiveLayer so the IsActive flags, ElementsView and the dependent header
    /// properties stay in step.
    /// </summary>
    private Layer? _activeLayer;
    /// <summary>
    /// Form kind for the current Draw session, set together with _drawElementType by
    /// StartDrawElement; PlaceForm picks its generator from it and AddPolylineToActiveLayer stamps
    /// it on the new element.
    /// </summary>
    private FormType _formType;
    /// <summary>
    /// Element currently blinking after a selection in the panel; while it is non-null,
    /// FlashPolylineAsync refuses to start a second blink.
    /// </summary>
    private Polyline? _flashingPoly;
    /// <summary>
    /// Polyline whose vertex is held in Edit mode, paired with _editIdx; null together with -1
    /// means no handle is held and pointer moves are ignored.
    /// </summary>
    private Polyline? _editPoly;

    /// <summary>
    /// The same instances that the constructor puts into AllPanes, exposed for direct binding.
    /// </summary>
    public ImagePane SourcePane => _sourcePane;
    public ImagePane RectifiedPane => _rectifiedPane;
    public ImagePane CroppedPane => _croppedPane;
    public ImagePane CalibratedPane => _calibratedPane;

    /// <summary>
    /// Read-only mirrors of pane visibility; the constructor's handler raises their change
    /// notifications whenever any pane's IsVisible changes, since nothing else would.
    /// </summary>
    public bool SourcePaneChecked => _sourcePane.IsVisible;
    public bool RectifiedPaneChecked => _rectifiedPane.IsVisible;
    public bool CroppedPaneChecked => _croppedPane.IsVisible;
    public bool CalibratedPaneChecked => _calibratedPane.IsVisible;

    /// <summary>
    /// Dialog hooks set by the view. Every caller treats a null result, or a hook left unset, as a
    /// cancel; this one gets a prompt text and returns a length in meters.
    /// </summary>
    public Func<string, Task<double?>>? ShowReferenceDialogAsync { get; set; }
    /// <summary>
    /// Returns true for separate horizontal and vertical scales; StartReferenceAsync stores that in
    /// _isNonUniformScale.
    /// </summary>
    public Func<Task<bool?>>? ShowScaleModeDialogAsync { get; set; }
    public Func<string, Task<string?>>? ShowMeasurementLabelDialogAsync { get; set; }
    public Func<string, Task<string?>>? ShowLayerNameDialogAsync { get; set; }
    public Func<string, Task<string?>>? ShowColorPickerDialogAsync { get; set; }
    /// <summary>
    /// File actions live in the view; the matching commands await them when set and do nothing
    /// otherwise.
    /// </summary>
    public Func<Task>? OpenImageCallback { get; set; }
    public Func<Task>? OpenProjectCallback { get; set; }
    public Func<Task>? SaveProjectCallback { get; set; }
    public Func<Task>? ExportCallback { get; set; }

    public string ActiveLayerName => _activeLayer?.Name ?? Strings.Common_NoLayer;

    /// <summary>
    /// Raised from the ElementsView CollectionChanged handler wired in the constructor.
    /// </summary>
    public bool HasNoElements => ElementsView.Count == 0;

    /// <summary>
    /// Raised by SetActiveLayer and by the layer handler when the active layer is renamed, because
    /// it is computed and has no backing field.
    /// </summary>
    public string ElementsSectionTitle => _activeLayer == null
        ? Strings.Panel_DrawingElementsHeader
        : string.Format(Strings.Panel_DrawingElementsOfLayerFormat, _activeLayer.Name);

    public Func<Task<FormSize?>>? ShowFormSizeDialogAsync { get; set; }
    public Func<string, Task<string?>>? ShowElementNameDialogAsync { get; set; }

    /// <summary>
    /// Replaced as a whole only in LoadProject; everywhere else the same instance is changed in
    /// place, so the code raises the Project notification by hand where bindings must re-read it.
    /// </summary>
    [ObservableProperty]
    private Project _project = new Project();

    [ObservableProperty]
    private string _statusMessage = Strings.Status_OpenImageToStart;

    [ObservableProperty]
    private string _title = Strings.Title_Default;

    /// <summary>
    /// Fixed order: source, rectified, cropped, calibrated. VisiblePanes keeps the subset that both
    /// exists and is visible, in this same order.
    /// </summary>
    public ObservableCollection<ImagePane> AllPanes { get; } = new ObservableCollection<ImagePane>();
    public ObservableCollection<ImagePane> VisiblePanes { get; } = new ObservableCollection<ImagePane>();

    /// <summary>
    /// Each pane's title background comes from the workflow stage colors, so a pane can be matched
    /// to its stage.
    /// </summary>
    private readonly ImagePane _sourcePane = new ImagePane { Title = Strings.Pane_SourceTitle, TitleBackground = WorkflowColors.Source };
    private readonly ImagePane _rectifiedPane = new ImagePane { Title = Strings.Pane_RectifiedTitle, TitleBackground = WorkflowColors.Rectified };
    private readonly ImagePane _croppedPane = new ImagePane { Title = Strings.Pane_CroppedTitle, TitleBackground = WorkflowColors.Cropped };
    private readonly ImagePane _calibratedPane = new ImagePane { Title = Strings.Pane_CalibratedTitle, TitleBackground = WorkflowColors.Calibrated };

    /// <summary>
    /// Points clicked for the current mode, shared by all modes. Its count decides when a mode
    /// completes, the Complete and cancel paths clear it, and UpdateOverlays draws it in the pane
    /// the mode belongs to.
    /// </summary>
    private readonly List<SKPoint> _tempPoints = new List<SKPoint>();

    /// <summary>
    /// MeasurementsView and LayersView mirror Project.Measurements and Project.Layers, and every
    /// add or remove here touches both. LayersView order is the drawing order in UpdateOverlays.
    /// </summary>
    public ObservableCollection<Measurement> MeasurementsView { get; } = new ObservableCollection<Measurement>();
    public ObservableCollection<Layer> LayersView { get; } = new ObservableCollection<Layer>();

    /// <summary>
    /// Element type of the current Draw session; CancelMode, GenerateElementName, SetMode's status
    /// text and AddPolylineToActiveLayer all read it.
    /// </summary>
    private DrawElementType _drawElementType = DrawElementType.Line;
    /// <summary>
    /// Index into _editPoly.Points of the held handle, or -1 when none is held.
    /// </summary>
    private int _editIdx = -1;

    /// <summary>
    /// Holds only the active layer's polylines; SetActiveLayer rebuilds it and element add and
    /// delete keep it in step.
    /// </summary>
    public ObservableCollection<Polyline> ElementsView { get; } = new ObservableCollection<Polyline>();

    public MainWindowViewModel()
    {
        // Only the source pane is switched on here; whether it appears also depends on its Exists
        // flag, which RefreshVisiblePanes checks.
        _sourcePane.IsVisible = true;

        // Event bindings for UI interactions
        _sourcePane.ClickHandler = OnSourceImageClicked;
        // Each pane hands its handler the clicked point as an SKPoint. Only the calibrated pane
        // also gets move and release, which Edit mode uses for dragging handles.
        _rectifiedPane.ClickHandler = OnRectifiedPaneClicked;
        _croppedPane.ClickHandler = OnCroppedPaneClicked;
        _calibratedPane.ClickHandler = OnCalibratedPaneClicked;
        _calibratedPane.PointerMovedHandler = OnCalibratedPaneMoved;
        _calibratedPane.PointerReleasedHandler = OnCalibratedPaneReleased;

        AllPanes.Add(_sourcePane);
        AllPanes.Add(_rectifiedPane);
        AllPanes.Add(_croppedPane);
        AllPanes.Add(_calibratedPane);

        // One handler per pane. A change to the bitmap, visibility or existence re-syncs
        // VisiblePanes; a visibility change also copies all four flags into Project and raises the
        // four Checked properties.
        foreach (var p in AllPanes)
        {
            p.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName is nameof(ImagePane.Bitmap) or nameof(ImagePane.IsVisible) or nameof(ImagePane.Exists))
                    RefreshVisiblePanes();
                if (e.PropertyName is nameof(ImagePane.IsVisible))
                {
                    SyncPaneVisibilityToProject();
                    OnPropertyChanged(nameof(SourcePaneChecked));
                    OnPropertyChanged(nameof(RectifiedPaneChecked));
                    OnPropertyChanged(nameof(CroppedPaneChecked));
                    OnPropertyChanged(nameof(CalibratedPaneChecked));
                }
            };
        }
        // Fills VisiblePanes once, since no property change has fired yet.
        RefreshVisiblePanes();

        // "No elements" placeholder
        ElementsView.CollectionChanged += (_, _) => OnPropertyChanged(nameof(HasNoElements));
    }

    // ==== UI commands ====

    private void NotifyEditCommandsCanExecuteChanged()
    {
        // These CanExecute predicates read Project.IsRectified, IsCropped, CalibratedImage and
        // _activeLayer, so call this after any of them change or buttons keep a stale enabled
        // state. CanDraw is a plain property and is raised here by hand.
        StartCropCommand.NotifyCanExecuteChanged();
        StartReferenceCommand.NotifyCanExecuteChanged();
        StartMeasureCommand.NotifyCanExecuteChanged();
        StartEditModeCommand.NotifyCanExecuteChanged();
        StartDrawLineCommand.NotifyCanExecuteChanged();
        StartDrawRectangleCommand.NotifyCanExecuteChanged();
        StartDrawPolygonCommand.NotifyCanExecuteChanged();
        StartDrawCircleCommand.NotifyCanExecuteChanged();
        StartDrawArcCommand.NotifyCanExecuteChanged();
        StartDrawFormRectWindowCommand.NotifyCanExecuteChanged();
        StartDrawFormArcWindowCommand.NotifyCanExecuteChanged();
        StartDrawFormRomanWindowCommand.NotifyCanExecuteChanged();
        StartDrawFormGothicWindowCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(CanDraw));
    }

    private void SyncPaneVisibilityToProject()
    {
        // Keeps Project's flags equal to the live panes so a saved project stores the current
        // layout. All four are copied on every visibility change, even when just one pane changed.
        Project.SourcePaneVisible = _sourcePane.IsVisible;
        Project.RectifiedPaneVisible = _rectifiedPane.IsVisible;
        Project.CroppedPaneVisible = _croppedPane.IsVisible;
        Project.CalibratedPaneVisible = _calibratedPane.IsVisible;
    }

    private void RefreshVisiblePanes()
    {
        // Target list in AllPanes order.
        var visible = AllPanes.Where(p => p.Exists && p.IsVisible).ToList();

        // Removes from the end so that RemoveAt does not shift the indexes still to be checked.
        for (int i = VisiblePanes.Count - 1; i >= 0; i--)
        {
            if (!visible.Contains(VisiblePanes[i]))
                VisiblePanes.RemoveAt(i);
        }

        // After the removals VisiblePanes is an ordered subsequence of the target, so each missing
        // pane can be inserted at the first mismatch. Example: [Source, Cropped] against [Source,
        // Rectified, Cropped]: at index 1 Cropped differs from Rectified, so Rectified is inserted
        // there. Panes that stay are never removed and re-added.
        for (int i = 0; i < visible.Count; i++)
        {
            if (i >= VisiblePanes.Count)
                VisiblePanes.Add(visible[i]);
            else if (VisiblePanes[i] != visible[i])
                VisiblePanes.Insert(i, visible[i]);
        }
    }

    [RelayCommand]
    private async Task OpenImageAsync()
    {
        if (OpenImageCallback != null)
            await OpenImageCallback();
    }

    [RelayCommand]
    private async Task OpenProjectAsync()
    {
        if (OpenProjectCallback != null)
            await OpenProjectCallback();
    }

    [RelayCommand]
    private async Task SaveProjectAsync()
    {
        if (SaveProjectCallback != null)
            await SaveProjectCallback();
    }

    [RelayCommand]
    private async Task ExportAsync()
    {
        if (ExportCallback != null)
            await ExportCallback();
    }

    [RelayCommand]
    private void StartSetCorners()
    {
        // This command has no CanExecute, so the image check runs on each call and the reason is
        // shown in the status bar.
        if (Project.SourceImage == null)
        {
            StatusMessage = Strings.Status_OpenImageFirst;
            return;
        }
        _tempPoints.Clear();
        SetMode(AppMode.Corners);
    }

    /// <summary>
    /// Enabled only once the project is cropped; the choice between uniform and non-uniform scale
    /// is asked before any point is clicked.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanStartReference))]
    private async Task StartReferenceAsync()
    {
        bool? nonUniform = null;
        if (ShowScaleModeDialogAsync != null)
            nonUniform = await ShowScaleModeDialogAsync();

        // Cancelling, or having no dialog, leaves the mode and the earlier scale untouched.
        if (nonUniform == null) // cancelled
            return;

        // Stored before SetMode because the Reference status text depends on it.
        _isNonUniformScale = nonUniform.Value;
        _tempPoints.Clear();
        SetMode(AppMode.Reference);
    }

    private bool CanStartReference() => Project.IsCropped;

    [RelayCommand(CanExecute = nameof(CanStartMeasure))]
    private void StartMeasure()
    {
        _tempPoints.Clear();
        SetMode(AppMode.Measure);
    }

    private bool CanStartMeasure() => Project.CalibratedImage != null;

    [RelayCommand(CanExecute = nameof(CanStartCrop))]
    private void StartCrop()
    {
        _tempPoints.Clear();
        SetMode(AppMode.Crop);
    }

    private bool CanStartCrop() => Project.IsRectified;

    /// <summary>
    /// In Edit mode this drops the held handle. In Draw mode it doubles as finish for lines and
    /// polygons; in every other case it discards the clicked points and returns to Idle.
    /// </summary>
    [RelayCommand]
    private void CancelMode()
    {
        if (CurrentMode == AppMode.Edit)
        {
            _editPoly = null;
            _editIdx = -1;
            SetMode(AppMode.Idle);
            return;
        }

        if (CurrentMode == AppMode.Draw)
        {
            switch (_drawElementType)
            {
                case DrawElementType.Line:
                    // A line with at least two points is saved and the method returns while still
                    // in Draw mode, so the next clicks start a new line; a second cancel with no
                    // points then leaves Draw.
                    if (_tempPoints.Count >= 2 && _activeLayer != null)
                    {
                        var line = new Polyline { Name = GenerateElementName() };
                        line.Points.AddRange(_tempPoints);
                        _tempPoints.Clear();
                        AddPolylineToActiveLayer(line);
                        StatusMessage = Strings.Status_LineSaved;
                        return;
                    }
                    break;
                case DrawElementType.Polygon:
                    // A polygon needs at least three points and is saved closed; like a line, it
                    // keeps Draw mode active.
                    if (_tempPoints.Count >= 3 && _activeLayer != null)
                    {
                        var poly = new Polyline { IsClosed = true, Name = GenerateElementName() };
                        poly.Points.AddRange(_tempPoints);
                        _tempPoints.Clear();
                        AddPolylineToActiveLayer(poly);
                        StatusMessage = Strings.Status_PolygonSaved;
                        return;
                    }
                    break;
            }
            // Too few points, no active layer, or any other element type: the partial clicks are
            // thrown away.
            _tempPoints.Clear();
            SetMode(AppMode.Idle);
            return;
        }

        _tempPoints.Clear();
        SetMode(AppMode.Idle);
    }

    [RelayCommand(CanExecute = nameof(CanStartEdit))]
    private void StartEditMode()
    {
        // Clears any handle left over from an earlier edit so the first move does nothing until a
        // vertex is picked.
        _editPoly = null;
        _editIdx = -1;
        SetMode(AppMode.Edit);
    }

    private bool CanStartEdit() => Project.CalibratedImage != null;
    /// <summary>
    /// Drawing needs both a calibrated image and an active layer, so adding, deleting or switching
    /// layers and calibrating all change this.
    /// </summary>
    private bool CanStartDraw() => _activeLayer != null && Project.CalibratedImage != null;

    /// <summary>
    /// Plain property for bindings; NotifyEditCommandsCanExecuteChanged raises its change.
    /// </summary>
    public bool CanDraw => CanStartDraw();

    /// <summary>
    /// Every draw command goes through here. Clearing the points stops a half-finished element of
    /// another type from being carried into the new one.
    /// </summary>
    private void StartDrawElement(DrawElementType type, FormType form = FormType.None)
    {
        _drawElementType = type;
        _formType = form;
        _tempPoints.Clear();
        SetMode(AppMode.Draw);
    }

    [RelayCommand(CanExecute = nameof(CanStartDraw))]
    private void StartDrawLine() => StartDrawElement(DrawElementType.Line, FormType.None);

    [RelayCommand(CanExecute = nameof(CanStartDraw))]
    private void StartDrawRectangle() => StartDrawElement(DrawElementType.Rectangle, FormType.None);

    [RelayCommand(CanExecute = nameof(CanStartDraw))]
    private void StartDrawPolygon() => StartDrawElement(DrawElementType.Polygon, FormType.None);

    [RelayCommand(CanExecute = nameof(CanStartDraw))]
    private void StartDrawCircle() => StartDrawElement(DrawElementType.Circle, FormType.None);

    [RelayCommand(CanExecute = nameof(CanStartDraw))]
    private void StartDrawArc() => StartDrawElement(DrawElementType.Arc, FormType.None);

    [RelayCommand(CanExecute = nameof(CanStartDraw))]
    private void StartDrawFormRectWindow() => StartDrawElement(DrawElementType.Form, FormType.RectangularWindow);

    [RelayCommand(CanExecute = nameof(CanStartDraw))]
    private void StartDrawFormArcWindow() => StartDrawElement(DrawElementType.Form, FormType.WindowWithArc);

    [RelayCommand(CanExecute = nameof(CanStartDraw))]
    private void StartDrawFormRomanWindow() => StartDrawElement(DrawElementType.Form, FormType.RomanWindow);

    [RelayCommand(CanExecute = nameof(CanStartDraw))]
    private void StartDrawFormGothicWindow() => StartDrawElement(DrawElementType.Form, FormType.GothicWindow);

    /// <summary>
    /// The dialog opens with an empty name. The new layer goes into both Project and the view and
    /// becomes active, which can enable the draw commands, hence the notify at the end.
    /// </summary>
    [RelayCommand]
    private async Task AddLayerAsync()
    {
        string? name = null;
        if (ShowLayerNameDialogAsync != null)
            name = await ShowLayerNameDialogAsync("");

        if (name == null) return;

        var layer = new Layer { Name = name };
        AttachLayerCommands(layer);
        Project.Layers.Add(layer);
        LayersView.Add(layer);
        SetActiveLayer(layer);
        Project.IsModified = true;
        UpdateTitle();
        NotifyEditCommandsCanExecuteChanged();
    }

    /// <summary>
    /// Commands are built here, not stored with the measurement, so LoadProject and
    /// CompleteMeasureAsync call this for every measurement they add. Rename opens the dialog with
    /// the current label.
    /// </summary>
    private void AttachMeasurementCommands(Measurement m)
    {
        m.RenameCommand = new AsyncRelayCommand(async () =>
        {
            string? name = null;
            if (ShowMeasurementLabelDialogAsync != null)
                name = await ShowMeasurementLabelDialogAsync(m.Label);
            if (name == null) return;
            m.Label = name;
            Project.IsModified = true;
            UpdateOverlays();
            UpdateTitle();
        });

        m.DeleteCommand = new RelayCommand(() => DeleteMeasurement(m));
    }

    /// <summary>
    /// Model-scale texts are refreshed as well, because the mm-or-m choice in UpdateModelScaleTexts
    /// depends on all remaining measurements.
    /// </summary>
    [RelayCommand]
    private void DeleteMeasurement(Measurement m)
    {
        Project.RemoveMeasurement(m);
        MeasurementsView.Remove(m);
        UpdateOverlays();
        UpdateModelScaleTexts();
        UpdateTitle();
    }

    [RelayCommand]
    private void ClearMeasurements()
    {
        // Iterates a copy, since RemoveMeasurement changes Project.Measurements during the loop.
        foreach (var m in Project.Measurements.ToList())
        {
            Project.RemoveMeasurement(m);
            MeasurementsView.Remove(m);
        }
        UpdateOverlays();
        UpdateModelScaleTexts();
        UpdateTitle();
    }

    // ==== Pane click handlers ====

    private void OnSourceImageClicked(SKPoint imagePoint)
    {
        // Clicks on the source pane only count while placing corners.
        if (CurrentMode != AppMode.Corners) return;

        _tempPoints.Add(imagePoint);
        UpdateOverlays();

        StatusMessage = string.Format(Strings.Status_CornerPlaced, _tempPoints.Count);

        // The fourth click completes; CompleteCorners clears the list, so a fifth point never
        // builds up.
        if (_tempPoints.Count == 4)
        {
            CompleteCorners();
        }
    }

    /// <summary>
    /// Crop takes two clicks on the rectified pane, at any two opposite corners.
    /// </summary>
    private void OnRectifiedPaneClicked(SKPoint imagePoint)
    {
        if (CurrentMode != AppMode.Crop) return;

        _tempPoints.Add(imagePoint);
        UpdateOverlays();

        if (_tempPoints.Count == 2)
        {
            CompleteCrop();
        }
        else
        {
            StatusMessage = Strings.Status_ClickSecondCropCorner;
        }
    }

    /// <summary>
    /// A plain handler for both reference modes; the first click only updates the prompt, the
    /// second measures the pixel span and asks for its real length.
    /// </summary>
    private async void OnCroppedPaneClicked(SKPoint imagePoint)
    {
        if (CurrentMode != AppMode.Reference && CurrentMode != AppMode.ReferenceV) return;

        _tempPoints.Add(imagePoint);
        UpdateOverlays();

        if (_tempPoints.Count < 2)
        {
            StatusMessage = CurrentMode == AppMode.ReferenceV ? Strings.Status_ClickSecondVerticalRef : Strings.Status_ClickSecondRef;
            return;
        }

        if (CurrentMode == AppMode.Reference)
            await CompleteReferenceHAsync();
        else
            await CompleteReferenceVAsync();
    }

    /// <summary>
    /// Calibrated-pane clicks are routed by mode: Edit picks a handle, Draw adds a point to the
    /// current element, Measure collects the two ends of a measurement.
    /// </summary>
    private async void OnCalibratedPaneClicked(SKPoint imagePoint)
    {
        if (CurrentMode == AppMode.Edit)
        {
            // find closest point across all visible layers
            Polyline? bestPoly = null;
            int bestIdx = -1;
            // Only vertices strictly closer than 10 units to the click can be picked. The nearest
            // one across all visible layers wins, and on a tie the first found in layer order
            // stays.
            float best = 10f;
            foreach (var layer in LayersView)
            {
                if (!layer.IsVisible) continue;
                foreach (var poly in layer.Polylines)
                {
                    for (int i = 0; i < poly.Points.Count; i++)
                    {
                        float d = (float)Distance(poly.Points[i], imagePoint);
                        if (d < best) { best = d; bestPoly = poly; bestIdx = i; }
                    }
                }
            }
            // With nothing in reach both are reset, so pointer moves do nothing until the next
            // click finds a vertex.
            _editPoly = bestPoly;
            _editIdx = bestIdx;
            if (_editPoly != null)
                StatusMessage = string.Format(Strings.Status_DraggingPoint, _editIdx + 1, _editPoly.Name);
            else
                StatusMessage = Strings.Status_NoPointNearby;
            return;
        }

        if (CurrentMode == AppMode.Draw)
        {
            // Without an active layer a click in Draw mode is ignored.
            if (_activeLayer == null) return;

            switch (_drawElementType)
            {
                // Lines and polygons keep growing with each click; CancelMode finishes them.
                case DrawElementType.Line:
                case DrawElementType.Polygon:
                    _tempPoints.Add(imagePoint);
                    UpdateOverlays();
                    StatusMessage = string.Format(Strings.Status_PointPlaced, _tempPoints.Count);
                    break;

                // First click is one corner, the second the opposite corner; then the rectangle is
                // built at once.
                case DrawElementType.Rectangle:
                    _tempPoints.Add(imagePoint);
                    UpdateOverlays();
                    if (_tempPoints.Count >= 2)
                    {
                        CompleteRectangle();
                    }
                    else
                    {
                        StatusMessage = Strings.Status_ClickOppositeCorner;
                    }
                    break;

                // First click is the centre, the second any point on the edge, which sets the
                // radius.
                case DrawElementType.Circle:
                    _tempPoints.Add(imagePoint);
                    UpdateOverlays();
                    if (_tempPoints.Count >= 2)
                        CompleteCircle();
                    else
                        StatusMessage = Strings.Status_ClickCircleEdge;
                    break;

                // Three clicks: start, a point the arc passes through, and end, in that order.
                case DrawElementType.Arc:
                    _tempPoints.Add(imagePoint);
                    UpdateOverlays();
                    if (_tempPoints.Count >= 3)
                        CompleteArc();
                    else if (_tempPoints.Count == 1)
                        StatusMessage = Strings.Status_ClickArcMiddle;
                    else
                        StatusMessage = Strings.Status_ClickArcEnd;
                    break;

                // Forms count their own clicks and may open a size dialog, so the work is handed
                // off.
                case DrawElementType.Form:
                    await HandleFormClickAsync(imagePoint);
                    break;
            }
            return;
        }

        // Any other mode ignores calibrated-pane clicks.
        if (CurrentMode != AppMode.Measure) return;

        _tempPoints.Add(imagePoint);
        UpdateOverlays();

        if (_tempPoints.Count == 2)
        {
            await CompleteMeasureAsync();
        }
        else
        {
            StatusMessage = Strings.Status_ClickSecondMeasurePoint;
        }
    }

    // ==== Drag editing ====

    private void OnCalibratedPaneMoved(SKPoint imagePoint)
    {
        // Each move applies the same constraint as the release, so the overlay follows the pointer
        // live.
        if (CurrentMode != AppMode.Edit || _editPoly is null || _editIdx < 0) return;
        ApplyEditConstraint(_editPoly, _editIdx, imagePoint);
        UpdateOverlays();
    }

    /// <summary>
    /// Applies constraints when moving a vertex of special elements.
    /// Circle: exactly 2 points — 0: center, 1: edge (geometry is derived).
    /// Arc: 3 points — 0: start, 1: middle, 2: end (circle through is derived).
    /// Form: handles change the form parameters.
    /// </summary>
    private static void ApplyEditConstraint(Polyline poly, int handleIdx, SKPoint newPos)
    {
        // Moving either circle handle re-derives the geometry from both. Example: centre (0,0),
        // edge (10,0); dragging the centre to (4,0) keeps the edge and gives radius 6.
        if (poly.ElementType == DrawElementType.Circle && poly.Points.Count == 2)
        {
            poly.Points[handleIdx] = newPos;
            // geometry from center (index 0) and edge (index 1)
            float r = (float)Distance(poly.Points[0], poly.Points[1]);
            poly.ArcCenter = poly.Points[0];
            poly.ArcRadius = r;
            poly.ArcStartAngle = 0f;
            poly.ArcSweepAngle = (float)(Math.PI * 2.0);
            return;
        }

        // The arc is re-fitted through its three handles. If they become collinear, GenerateArc
        // returns a polyline with no arc data, and its arc fields are copied over as they are.
        if (poly.ElementType == DrawElementType.Arc && poly.Points.Count == 3)
        {
            poly.Points[handleIdx] = newPos;
            // geometry from the 3 points
            var generated = GenerateArc(poly.Points[0], poly.Points[1], poly.Points[2]);
            poly.ArcCenter = generated.ArcCenter;
            poly.ArcRadius = generated.ArcRadius;
            poly.ArcStartAngle = generated.ArcStartAngle;
            poly.ArcSweepAngle = generated.ArcSweepAngle;
            return;
        }

        // Form handles change the form's parameters instead of a single vertex; a form whose
        // FormParamRight is 0 or less falls through to a plain vertex move.
        if (poly.ElementType == DrawElementType.Form && poly.FormParamRight > 0)
        {
            ApplyFormEditConstraint(poly, handleIdx, newPos);
            return;
        }

        poly.Points[handleIdx] = newPos;
    }

    /// <summary>
    /// The release applies the final position once more and marks the project modified; the handle
    /// is let go even if none was held.
    /// </summary>
    private void OnCalibratedPaneReleased(SKPoint imagePoint)
    {
        if (CurrentMode != AppMode.Edit) return;

        if (_editPoly != null && _editIdx >= 0)
        {
            ApplyEditConstraint(_editPoly, _editIdx, imagePoint);
            Project.IsModified = true;
            UpdateTitle();
        }

        _editPoly = null;
        _editIdx = -1;
        UpdateOverlays();
        StatusMessage = Strings.Status_EditModeHint;
    }

    // ==== Calibration logic ====

    private void CompleteCorners()
    {
        // The sorted corners replace the clicked order; UpdateOverlays labels Corners by index as
        // TL, TR, BR, BL.
        var corners = Rectifier.OrderCorners(_tempPoints.ToArray());
        Project.Corners = corners;
        _tempPoints.Clear();

        // SetMode(Idle) blanks the status text, so the message is written after it: completion, or
        // the failure that RunRectification reported.
        bool rectified = RunRectification();
        string failure = StatusMessage;
        SetMode(AppMode.Idle);
        StatusMessage = rectified ? Strings.Status_RectificationComplete : failure;
    }

    private async Task CompleteReferenceHAsync()
    {
        // Pixel span of the two clicks in cropped-pane coordinates.
        double distPx = Distance(_tempPoints[0], _tempPoints[1]);

        var prompt = _isNonUniformScale ? Strings.Reference_HorizontalPrompt : Strings.Reference_DefaultPrompt;
        double? len = null;
        if (ShowReferenceDialogAsync != null)
            len = await ShowReferenceDialogAsync(prompt);

        // Cancelling or entering zero or less ends reference mode and keeps whatever scale was
        // there before.
        if (len == null || len <= 0)
        {
            _tempPoints.Clear();
            SetMode(AppMode.Idle);
            StatusMessage = Strings.Status_ReferenceCancelled;
            return;
        }

        Project.ReferencePoints = new[] { _tempPoints[0], _tempPoints[1] };
        Project.ReferenceLengthM = len.Value;
        // Example: a 450 px span entered as 3 m gives 150 px per meter.
        Project.PixelsPerMeterH = distPx / len.Value;

        _tempPoints.Clear();

        // In non-uniform mode the horizontal scale is kept and a vertical reference is requested
        // next; calibration is not finished yet.
        if (_isNonUniformScale)
        {
            SetMode(AppMode.ReferenceV);
        }
        else
        {
            // Uniform scale copies the horizontal value to vertical.
            Project.PixelsPerMeterV = Project.PixelsPerMeterH;
            Project.IsNonUniformScale = false;
            FinishCalibration();
        }
    }

    private async Task CompleteReferenceVAsync()
    {
        // Vertical span, clicked after the horizontal reference.
        double distPx = Distance(_tempPoints[0], _tempPoints[1]);

        double? len = null;
        if (ShowReferenceDialogAsync != null)
            len = await ShowReferenceDialogAsync(Strings.Reference_VerticalPrompt);

        // Cancelling here does not abort: the scale falls back to uniform with the horizontal
        // value and calibration still finishes; the notice is written after FinishCalibration's
        // status, which would otherwise replace it.
        if (len == null || len <= 0)
        {
            _tempPoints.Clear();
            Project.PixelsPerMeterV = Project.PixelsPerMeterH;
            Project.IsNonUniformScale = false;
            FinishCalibration();
            StatusMessage = Strings.Status_VerticalRefCancelled;
            return;
        }

        Project.ReferencePointsV = new[] { _tempPoints[0], _tempPoints[1] };
        Project.ReferenceLengthMV = len.Value;
        // Example: 280 px over 2 m gives 140 px per meter vertically, next to 150 horizontally.
        Project.PixelsPerMeterV = distPx / len.Value;
        Project.IsNonUniformScale = true;

        _tempPoints.Clear();
        FinishCalibration();
    }

    /// <summary>
    /// Shared end of both reference paths: it applies the new scale to measurements, images and the
    /// UI.
    /// </summary>
    private void FinishCalibration()
    {
        // recompute lengths of existing measurements with the new calibration
        foreach (var m in Project.Measurements)
            m.DistanceM = Project.ComputeDistanceM(m.Point1, m.Point2);

        // generate calibrated image from cropped image
        if (Project.CroppedImage != null)
        {
            // The calibrated image is built from the cropped one using both scales.
            var calibrated = CalibratedImageGenerator.Generate(Project.CroppedImage, Project.PixelsPerMeterH, Project.PixelsPerMeterV);
            Project.CalibratedImage = calibrated;
            _calibratedPane.Bitmap = calibrated;
        }
        Project.IsModified = true;
        // Runs after CalibratedImage is set, because the Measure, Edit and Draw predicates check
        // it.
        NotifyEditCommandsCanExecuteChanged();

        UpdateOverlays();
        UpdateModelScaleTexts();
        UpdateTitle();

        SetMode(AppMode.Idle);
        // The status text shows one or two scales depending on the final mode.
        var scaleStr = Project.IsNonUniformScale
            ? string.Format(Strings.Status_CalibratedScaleNonUniform, Project.PixelsPerMeterH, Project.PixelsPerMeterV)
            : string.Format(Strings.Status_CalibratedScaleUniform, Project.PixelsPerMeterH);
        StatusMessage = string.Format(Strings.Status_Calibrated, scaleStr, Project.FacadeWidthM, Project.FacadeHeightM);

        // Same Project instance, so bindings that read its nested values are told to refresh by
        // hand.
        OnPropertyChanged(nameof(Project));
    }

    private async Task CompleteMeasureAsync()
    {
        // Meters come from the project's calibration and are worked out before the dialog; the
        // result can be zero or less, which the final status handles.
        double distM = Project.ComputeDistanceM(_tempPoints[0], _tempPoints[1]);
        double distPx = Distance(_tempPoints[0], _tempPoints[1]);

        string? name = null;
        if (ShowMeasurementLabelDialogAsync != null)
            name = await ShowMeasurementLabelDialogAsync("");

        // A cancelled label discards the two points and leaves Measure mode.
        if (name == null)
        {
            _tempPoints.Clear();
            SetMode(AppMode.Idle);
            StatusMessage = Strings.Status_MeasurementCancelled;
            return;
        }

        var measurement = new Measurement
        {
            Label = name,
            Point1 = _tempPoints[0],
            Point2 = _tempPoints[1],
            DistancePx = distPx,
            DistanceM = distM
        };
        // Commands are attached before the item appears in the list, so its buttons work at once.
        AttachMeasurementCommands(measurement);
        Project.AddMeasurement(measurement);
        MeasurementsView.Add(measurement);

        _tempPoints.Clear();
        UpdateOverlays();
        UpdateModelScaleTexts();
        UpdateTitle();
        SetMode(AppMode.Idle);

        // If no positive length in meters was found, the status reports the pixel length instead.
        StatusMessage = distM > 0
            ? string.Format(Strings.Status_MeasurementResultMeters, name, distM)
            : string.Format(Strings.Status_MeasurementResultPixels, name, distPx);
    }

    private void CompleteCrop()
    {
        var p1 = _tempPoints[0];
        var p2 = _tempPoints[1];
        _tempPoints.Clear();

        // Without a rectified image there is nothing to crop, so the mode just ends.
        if (Project.RectifiedImage == null)
        {
            SetMode(AppMode.Idle);
            return;
        }

        // Works for corners in any order; coordinates are cut to integers toward zero. Example:
        // (120.7, 40.2) and (20.3, 300.9) give x 20, y 40, w 100, h 260, so the rect is 20,40 to
        // 120,300.
        int x = (int)Math.Min(p1.X, p2.X);
        int y = (int)Math.Min(p1.Y, p2.Y);
        int w = (int)Math.Abs(p2.X - p1.X);
        int h = (int)Math.Abs(p2.Y - p1.Y);

        // Either side under 2 px cancels the crop and leaves the previous crop in place.
        if (w < 2 || h < 2)
        {
            SetMode(AppMode.Idle);
            StatusMessage = Strings.Status_CropTooSmall;
            return;
        }

        var rect = new SKRectI(x, y, x + w, y + h);
        Project.CroppedImage = Rectifier.Crop(Project.RectifiedImage, rect);
        Project.CropRect = rect;

        // Crop resets calibration
        Project.CalibratedImage = null;
        Project.PixelsPerMeterH = 0;
        Project.PixelsPerMeterV = 0;
        Project.IsNonUniformScale = false;
        // Reference points belong to the old crop, so both sets are emptied and their markers
        // vanish.
        Project.ReferencePoints = Array.Empty<SKPoint>();
        Project.ReferencePointsV = Array.Empty<SKPoint>();
        Project.IsModified = true;
        _croppedPane.Bitmap = Project.CroppedImage;
        _calibratedPane.Bitmap = null;
        // IsCropped and CalibratedImage both changed, which affects Reference, Measure, Edit and
        // Draw.
        NotifyEditCommandsCanExecuteChanged();
        UpdateOverlays();
        UpdateTitle();

        SetMode(AppMode.Idle);
        // Written after SetMode, which would otherwise blank it.
        StatusMessage = string.Format(Strings.Status_Cropped, Project.CroppedImage.Width, Project.CroppedImage.Height);

        OnPropertyChanged(nameof(Project));
    }

    private bool RunRectification()
    {
        // Needs a source image and exactly four corners; otherwise nothing changes. Returns whether
        // a new rectified image was made.
        if (Project.SourceImage is null) return false;
        if (Project.Corners.Length != 4) return false;

        try
        {
            Project.RectifiedImage = Rectifier.Rectify(Project.SourceImage, Project.Corners);
            // A new rectified image discards the crop and all calibration that depended on the old
            // one.
            Project.CroppedImage = null;
            Project.CropRect = null;
            Project.CalibratedImage = null;
            Project.PixelsPerMeterH = 0;
            Project.PixelsPerMeterV = 0;
            Project.IsNonUniformScale = false;
            Project.ReferencePoints = Array.Empty<SKPoint>();
            Project.ReferencePointsV = Array.Empty<SKPoint>();
            Project.IsModified = true;
            _rectifiedPane.Bitmap = Project.RectifiedImage;
            _croppedPane.Bitmap = null;
            _calibratedPane.Bitmap = null;
            NotifyEditCommandsCanExecuteChanged();
            UpdateOverlays();
            OnPropertyChanged(nameof(Project));
            return true;
        }
        catch (Exception ex)
        {
            StatusMessage = string.Format(Strings.Status_RectificationFailed, ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Clears and rebuilds the overlays of all four panes every time, from Project and from
    /// _tempPoints for the current mode; it keeps no state between calls.
    /// </summary>
    private void UpdateOverlays()
    {
        // Source pane overlays
        _sourcePane.OverlayPoints.Clear();
        _sourcePane.OverlayLines.Clear();

        // Indexed by corner position, so color and label follow the order of Project.Corners.
        var colors = new[] { SKColors.Red, SKColors.Green, SKColors.Blue, SKColors.Yellow };
        var labels = new[] { "TL", "TR", "BR", "BL" };

        for (int i = 0; i < Project.Corners.Length; i++)
        {
            _sourcePane.OverlayPoints.Add(new OverlayPoint(Project.Corners[i], labels[i], colors[i]));
        }

        // Clicks in progress are shown as orange numbered markers until the fourth completes.
        if (CurrentMode == AppMode.Corners)
        {
            for (int i = 0; i < _tempPoints.Count; i++)
            {
                _sourcePane.OverlayPoints.Add(new OverlayPoint(_tempPoints[i], (i + 1).ToString(), SKColors.Orange));
            }
        }

        // Rectified pane overlays (crop preview)
        _rectifiedPane.OverlayPoints.Clear();
        _rectifiedPane.OverlayLines.Clear();

        // The saved crop is drawn as four magenta edges on the rectified image.
        if (Project.CropRect is SKRectI cropRect)
        {
            var p1 = new SKPoint(cropRect.Left, cropRect.Top);
            var p2 = new SKPoint(cropRect.Right, cropRect.Top);
            var p3 = new SKPoint(cropRect.Right, cropRect.Bottom);
            var p4 = new SKPoint(cropRect.Left, cropRect.Bottom);
            _rectifiedPane.OverlayLines.Add(new OverlayLine(p1, p2, SKColors.Magenta));
            _rectifiedPane.OverlayLines.Add(new OverlayLine(p2, p3, SKColors.Magenta));
            _rectifiedPane.OverlayLines.Add(new OverlayLine(p3, p4, SKColors.Magenta));
            _rectifiedPane.OverlayLines.Add(new OverlayLine(p4, p1, SKColors.Magenta));
        }

        // While cropping, the clicked points are numbered, and after the second a diagonal line
        // joins them.
        if (CurrentMode == AppMode.Crop)
        {
            for (int i = 0; i < _tempPoints.Count; i++)
            {
                _rectifiedPane.OverlayPoints.Add(new OverlayPoint(_tempPoints[i], (i + 1).ToString(), SKColors.Magenta));
            }
            if (_tempPoints.Count == 2)
            {
                _rectifiedPane.OverlayLines.Add(new OverlayLine(_tempPoints[0], _tempPoints[1], SKColors.Magenta));
            }
        }

        // Cropped pane overlays (reference points)
        _croppedPane.OverlayPoints.Clear();
        _croppedPane.OverlayLines.Clear();
        // Stored horizontal reference points in cyan, joined by a line once both exist.
        foreach (var pt in Project.ReferencePoints)
        {
            _croppedPane.OverlayPoints.Add(new OverlayPoint(pt, "R", SKColors.Cyan));
        }
        if (Project.ReferencePoints.Length == 2)
        {
            _croppedPane.OverlayLines.Add(new OverlayLine(Project.ReferencePoints[0], Project.ReferencePoints[1], SKColors.Cyan));
        }

        // Vertical reference points use a lighter blue so the two references can be told apart.
        var verticalRefColor = new SKColor(135, 206, 250);
        foreach (var pt in Project.ReferencePointsV)
        {
            _croppedPane.OverlayPoints.Add(new OverlayPoint(pt, "RV", verticalRefColor));
        }
        if (Project.ReferencePointsV.Length == 2)
        {
            _croppedPane.OverlayLines.Add(new OverlayLine(Project.ReferencePointsV[0], Project.ReferencePointsV[1], verticalRefColor));
        }

        // Points clicked for the reference now in progress use the color of that reference.
        if (CurrentMode == AppMode.Reference || CurrentMode == AppMode.ReferenceV)
        {
            var color = CurrentMode == AppMode.ReferenceV ? verticalRefColor : SKColors.Cyan;
            for (int i = 0; i < _tempPoints.Count; i++)
            {
                _croppedPane.OverlayPoints.Add(new OverlayPoint(_tempPoints[i], (i + 1).ToString(), color));
            }
            if (_tempPoints.Count == 2)
            {
                _croppedPane.OverlayLines.Add(new OverlayLine(_tempPoints[0], _tempPoints[1], color));
            }
        }

        // Calibrated pane overlays (measurements)
        _calibratedPane.OverlayPoints.Clear();
        _calibratedPane.OverlayLines.Clear();
        _calibratedPane.OverlayArcs.Clear();
        // Hidden measurements are skipped; the label is drawn only at the second point.
        foreach (var m in Project.Measurements)
        {
            if (!m.IsVisible) continue;
            _calibratedPane.OverlayPoints.Add(new OverlayPoint(m.Point1, "", SKColors.LimeGreen));
            _calibratedPane.OverlayPoints.Add(new OverlayPoint(m.Point2, m.Label, SKColors.LimeGreen));
            _calibratedPane.OverlayLines.Add(new OverlayLine(m.Point1, m.Point2, SKColors.LimeGreen));
        }

        if (CurrentMode == AppMode.Measure)
        {
            for (int i = 0; i < _tempPoints.Count; i++)
            {
                _calibratedPane.OverlayPoints.Add(new OverlayPoint(_tempPoints[i], (i + 1).ToString(), SKColors.Yellow));
            }
            if (_tempPoints.Count == 2)
            {
                _calibratedPane.OverlayLines.Add(new OverlayLine(_tempPoints[0], _tempPoints[1], SKColors.Yellow));
            }
        }

        // Elements from all visible layers
        foreach (var layer in LayersView)
        {
            // Layers are drawn in LayersView order, and hidden layers are skipped.
            if (!layer.IsVisible) continue;

            foreach (var poly in layer.Polylines)
            {
                // Flash effect when selecting from the panel
                if (_flashingPoly == poly && !_flashVisible) continue;
                // During a blink the element is skipped on its off phases and drawn orange on its
                // on phases.
                var stroke = _flashingPoly == poly ? SKColors.Orange : layer.SkiaColor;

                // Circles and arcs with a positive radius are drawn as a single arc; otherwise
                // they fall through and are drawn as lines through their points.
                if (poly.ArcRadius > 0 && poly.ElementType is DrawElementType.Circle or DrawElementType.Arc)
                {
                    _calibratedPane.OverlayArcs.Add(new OverlayArc(poly.ArcCenter, poly.ArcRadius,
                        poly.ArcStartAngle, poly.ArcSweepAngle, stroke));
                    continue;
                }

                // Complex form (arches): arch - arc segment, the rest - line
                if (poly.FormArcs.Count > 0)
                {
                    // Segment indexes covered by arcs, FromIdx inclusive and ToIdx exclusive.
                    // Example: Gothic arcs (2,3) and (3,4) skip segments 2 and 3, so lines are
                    // drawn for 0-1 and 1-2 plus the closing 4-0.
                    var arcPts = new HashSet<int>();
                    foreach (var fa in poly.FormArcs)
                    {
                        for (int i = fa.FromIdx; i < fa.ToIdx; i++)
                            arcPts.Add(i);
                    }

                    int n = poly.Points.Count;
                    for (int i = 0; i < n - 1; i++)
                    {
                        if (arcPts.Contains(i)) continue;
                        _calibratedPane.OverlayLines.Add(new OverlayLine(poly.Points[i], poly.Points[i + 1], stroke));
                    }
                    // The closing segment from the last point back to the first is drawn only if
                    // no arc covers it.
                    if (poly.IsClosed && n >= 3 && !arcPts.Contains(n - 1))
                    {
                        _calibratedPane.OverlayLines.Add(new OverlayLine(poly.Points[n - 1], poly.Points[0], stroke));
                    }

                    foreach (var fa in poly.FormArcs)
                    {
                        _calibratedPane.OverlayArcs.Add(new OverlayArc(fa.Center, fa.Radius,
                            fa.StartAngle, fa.SweepAngle, stroke));
                    }
                    continue;
                }

                // Usual polyline/polygon
                for (int i = 0; i < poly.Points.Count - 1; i++)
                {
                    _calibratedPane.OverlayLines.Add(new OverlayLine(poly.Points[i], poly.Points[i + 1], stroke));
                }
                // Closed shapes with at least three points get the segment back to the first
                // point.
                if (poly.IsClosed && poly.Points.Count >= 3)
                {
                    _calibratedPane.OverlayLines.Add(new OverlayLine(poly.Points[^1], poly.Points[0], stroke));
                }
            }
        }

        // In Edit mode every vertex of the visible layers is marked, and the held handle is added
        // last in orange.
        if (CurrentMode == AppMode.Edit)
        {
            // show vertices of all visible layers
            foreach (var layer in LayersView)
            {
                if (!layer.IsVisible) continue;
                foreach (var poly in layer.Polylines)
                    foreach (var p in poly.Points)
                        _calibratedPane.OverlayPoints.Add(new OverlayPoint(p, "", layer.SkiaColor));
            }
            // active handle — highlighted in orange
            if (_editPoly != null && _editIdx >= 0)
                _calibratedPane.OverlayPoints.Add(new OverlayPoint(_editPoly.Points[_editIdx], "", SKColors.Orange));
        }

        // Preview of the element being drawn, in the active layer's color; a polygon also shows
        // its closing edge from the third point on.
        if (CurrentMode == AppMode.Draw && _activeLayer != null)
        {
            var color = _activeLayer.SkiaColor;
            for (int i = 0; i < _tempPoints.Count; i++)
            {
                _calibratedPane.OverlayPoints.Add(new OverlayPoint(_tempPoints[i], "", color));
            }
            for (int i = 0; i < _tempPoints.Count - 1; i++)
            {
                _calibratedPane.OverlayLines.Add(new OverlayLine(_tempPoints[i], _tempPoints[i + 1], color));
            }
            if (_drawElementType is DrawElementType.Polygon && _tempPoints.Count >= 3)
            {
                _calibratedPane.OverlayLines.Add(new OverlayLine(_tempPoints[^1], _tempPoints[0], color));
            }
        }
    }

    /// <summary>
    /// Sets the mode and its default status, then redraws. It does not clear _tempPoints, and
    /// callers that want a custom message set it after this call.
    /// </summary>
    private void SetMode(AppMode mode)
    {
        CurrentMode = mode;
        // Idle blanks the status, and modes without a case keep the current text.
        StatusMessage = mode switch
        {
            AppMode.Corners => Strings.Status_ClickFourCorners,
            AppMode.Reference => _isNonUniformScale ? Strings.Status_ClickTwoHorizontalRefPoints : Strings.Status_ClickTwoRefPoints,
            AppMode.ReferenceV => Strings.Status_ClickTwoVerticalRefPoints,
            AppMode.Measure => Strings.Status_ClickTwoMeasurePoints,
            AppMode.Crop => Strings.Status_ClickTwoCropCorners,
            AppMode.Idle => "",
            AppMode.Edit => Strings.Status_EditModeHint,
            AppMode.Draw => _drawElementType switch
            {
                DrawElementType.Line => string.Format(Strings.Status_DrawLine, _activeLayer?.Name),
                DrawElementType.Rectangle => string.Format(Strings.Status_DrawRectangle, _activeLayer?.Name),
                DrawElementType.Polygon => string.Format(Strings.Status_DrawPolygon, _activeLayer?.Name),
                DrawElementType.Circle => string.Format(Strings.Status_DrawCircle, _activeLayer?.Name),
                DrawElementType.Arc => string.Format(Strings.Status_DrawArc, _activeLayer?.Name),
                DrawElementType.Form => AppSettings.Current.FormSizeTwoPoint
                    ? string.Format(Strings.Status_DrawFormTwoPoint, _activeLayer?.Name)
                    : string.Format(Strings.Status_DrawFormDialog, _activeLayer?.Name),
                _ => string.Format(Strings.Status_DrawGeneric, _activeLayer?.Name)
            },
            _ => StatusMessage
        };
        // Overlays are redrawn because which temporary points appear, and where, depends on the
        // mode.
        UpdateOverlays();
    }

    public void UpdateTitle()
    {
        // Example: a modified project saved as facade.json gives "*BuildingSketcher2 — facade";
        // with no project file the image file name with its extension is used.
        string modified = Project.IsModified ? "*" : "";
        string name = Project.ProjectFilePath != null
            ? System.IO.Path.GetFileNameWithoutExtension(Project.ProjectFilePath)
            : Project.SourceImagePath != null ? System.IO.Path.GetFileName(Project.SourceImagePath)
            : Strings.Title_Untitled;
        Title = $"{modified}BuildingSketcher2 — {name}";
    }

    /// <summary>
    /// Replaces the whole session with a saved project; exceptions from loading reach the caller,
    /// since nothing here catches them.
    /// </summary>
    public void LoadProject(string jsonPath)
    {
        var proj = ProjectSerializer.Load(jsonPath);

        // The calibrated image is built again from the cropped image and the loaded scales.
        if (proj.CroppedImage != null && proj.IsCalibrated)
        {
            proj.CalibratedImage = CalibratedImageGenerator.Generate(proj.CroppedImage, proj.PixelsPerMeterH, proj.PixelsPerMeterV);
        }

        // Assigned first, since the view rebuild below and the attached commands read Project.
        Project = proj;
        MeasurementsView.Clear();
        foreach (var m in proj.Measurements)
        {
            AttachMeasurementCommands(m);
            MeasurementsView.Add(m);
        }
        LayersView.Clear();
        // Clears ElementsView and the old active layer's flag before the loaded layers come in.
        SetActiveLayer(null);
        foreach (var l in proj.Layers)
        {
            AttachLayerCommands(l);
            // Element commands need their owning layer so that delete can remove the element from
            // it.
            foreach (var p in l.Polylines) AttachPolylineCommands(p, l);
            LayersView.Add(l);
        }
        // The last layer becomes active, or none if the project has no layers.
        SetActiveLayer(LayersView.LastOrDefault());

        // Saved pane visibility (consistent with loaded images)
        bool src = proj.SourcePaneVisible;
        bool rect = proj.RectifiedPaneVisible && proj.RectifiedImage != null;
        bool crop = proj.CroppedPaneVisible && proj.CroppedImage != null;
        bool cal = proj.CalibratedPaneVisible && proj.CalibratedImage != null;

        // Bitmaps are set before visibility, and each change re-syncs VisiblePanes.
        _sourcePane.Bitmap = proj.SourceImage;
        _rectifiedPane.Bitmap = proj.RectifiedImage;
        _croppedPane.Bitmap = proj.CroppedImage;
        _calibratedPane.Bitmap = proj.CalibratedImage;
        _sourcePane.IsVisible = src;
        _rectifiedPane.IsVisible = rect;
        _croppedPane.IsVisible = crop;
        _calibratedPane.IsVisible = cal;

        NotifyEditCommandsCanExecuteChanged();
        UpdateModelScaleTexts();

        // Status is set after SetMode, which blanks it.
        SetMode(AppMode.Idle);
        StatusMessage = string.Format(Strings.Status_ProjectLoaded, System.IO.Path.GetFileName(jsonPath));
        UpdateTitle();
    }

    public void LoadSourceImage(string imagePath)
    {
        // Decode returns null for a file it cannot read; Project is then left untouched.
        var bitmap = SKBitmap.Decode(imagePath);
        if (bitmap == null)
        {
            StatusMessage = string.Format(Strings.Status_FailedToLoadImage, imagePath);
            return;
        }

        Project.SourceImage = bitmap;
        Project.SourceImagePath = imagePath;
        // The new image starts a fresh session, so the project path is cleared and the title falls
        // back to the image name.
        Project.ProjectFilePath = null;
        Project.Corners = Array.Empty<SKPoint>();
        Project.RectifiedImage = null;
        Project.CroppedImage = null;
        Project.CropRect = null;
        Project.CalibratedImage = null;
        Project.PixelsPerMeterH = 0;
        Project.PixelsPerMeterV = 0;
        Project.IsNonUniformScale = false;
        Project.ReferencePoints = Array.Empty<SKPoint>();
        Project.ReferencePointsV = Array.Empty<SKPoint>();
        Project.IsModified = true;
        // The same Project instance is kept but emptied, down to measurements and layers.
        MeasurementsView.Clear();
        Project.Measurements.Clear();
        LayersView.Clear();
        Project.Layers.Clear();
        SetActiveLayer(null);
        _sourcePane.Bitmap = bitmap;
        _rectifiedPane.Bitmap = null;
        _croppedPane.Bitmap = null;
        _calibratedPane.Bitmap = null;
        NotifyEditCommandsCanExecuteChanged();

        SetMode(AppMode.Idle);
        StatusMessage = string.Format(Strings.Status_ImageLoaded, bitmap.Width, bitmap.Height);
        UpdateTitle();

        OnPropertyChanged(nameof(Project));
    }

    // ==== Layer management ====

    private void SetActiveLayer(Layer? layer)
    {
        // Only one layer carries IsActive at a time.
        if (_activeLayer != null) _activeLayer.IsActive = false;
        _activeLayer = layer;
        if (_activeLayer != null) _activeLayer.IsActive = true;

        // ElementsView is rebuilt to list only the new active layer's polylines.
        ElementsView.Clear();
        if (_activeLayer != null)
            foreach (var p in _activeLayer.Polylines) ElementsView.Add(p);

        NotifyEditCommandsCanExecuteChanged();
        OnPropertyChanged(nameof(ActiveLayerName));
        OnPropertyChanged(nameof(ElementsSectionTitle));
    }

    /// <summary>
    /// Wires all per-layer commands, and is called for new layers and for every loaded one.
    /// </summary>
    private void AttachLayerCommands(Layer layer)
    {
        layer.SelectCommand = new RelayCommand(() => SetActiveLayer(layer));

        layer.RenameCommand = new AsyncRelayCommand(async () =>
        {
            string? name = null;
            if (ShowLayerNameDialogAsync != null) name = await ShowLayerNameDialogAsync(layer.Name);
            if (name == null) return;
            layer.Name = name;
            Project.IsModified = true;
            UpdateTitle();
        });

        layer.DeleteCommand = new RelayCommand(() =>
        {
            // If the active layer is deleted, the last of the other layers becomes active first,
            // or none.
            if (_activeLayer == layer) SetActiveLayer(LayersView.LastOrDefault(l => l != layer));
            Project.Layers.Remove(layer);
            LayersView.Remove(layer);
            Project.IsModified = true;
            UpdateOverlays();
            UpdateTitle();
            NotifyEditCommandsCanExecuteChanged();
        });

        // Moves are mirrored to the same index in Project.Layers so both lists keep one order; the
        // first item cannot move up.
        layer.MoveUpCommand = new RelayCommand(() =>
        {
            int i = LayersView.IndexOf(layer);
            if (i <= 0) return;
            LayersView.Move(i, i - 1);
            Project.Layers.Remove(layer);
            Project.Layers.Insert(i - 1, layer);
            Project.IsModified = true;
        });

        layer.MoveDownCommand = new RelayCommand(() =>
        {
            int i = LayersView.IndexOf(layer);
            // The last item cannot move down; -1 from IndexOf is also rejected.
            if (i < 0 || i >= LayersView.Count - 1) return;
            LayersView.Move(i, i + 1);
            Project.Layers.Remove(layer);
            Project.Layers.Insert(i + 1, layer);
            Project.IsModified = true;
        });

        // Toggles visibility; the PropertyChanged handler below also redraws on this change.
        layer.ToggleVisibilityCommand = new RelayCommand(() =>
        {
            layer.IsVisible = !layer.IsVisible;
            UpdateOverlays();
            Project.IsModified = true;
        });

        layer.ChangeColorCommand = new AsyncRelayCommand(async () =>
        {
            string? hex = null;
            if (ShowColorPickerDialogAsync != null) hex = await ShowColorPickerDialogAsync(layer.ColorHex);
            if (hex == null) return;
            layer.ColorHex = hex;
            Project.IsModified = true;
            UpdateOverlays();
        });

        // Visibility changes from any source redraw the overlays; renaming the active layer
        // refreshes the header texts.
        layer.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(Layer.IsVisible)) UpdateOverlays();
            if (e.PropertyName == nameof(Layer.Name) && _activeLayer == layer)
            {
                OnPropertyChanged(nameof(ActiveLayerName));
                OnPropertyChanged(nameof(ElementsSectionTitle));
            }
        };
    }

    private void AttachPolylineCommands(Polyline poly, Layer layer)
    {
        // Selecting an element makes it blink on the calibrated pane.
        poly.SelectCommand = new RelayCommand(() => FlashPolylineAsync(poly));

        poly.RenameCommand = new AsyncRelayCommand(async () =>
        {
            string? name = null;
            if (ShowElementNameDialogAsync != null) name = await ShowElementNameDialogAsync(poly.Name);
            if (name == null) return;
            poly.Name = name;
            Project.IsModified = true;
            UpdateTitle();
        });

        poly.DeleteCommand = new RelayCommand(() =>
        {
            layer.Polylines.Remove(poly);
            // ElementsView only lists the active layer, so it only changes when this element's
            // layer is active.
            if (_activeLayer == layer) ElementsView.Remove(poly);
            Project.IsModified = true;
            UpdateOverlays();
            UpdateTitle();
        });
    }

    /// <summary>
    /// Sets element type and form kind from the current Draw session; the generators do not set
    /// ElementType, and ApplyEditConstraint depends on it.
    /// </summary>
    private void AddPolylineToActiveLayer(Polyline poly)
    {
        if (_activeLayer == null) return;
        poly.ElementType = _drawElementType;
        poly.FormKind = _formType;
        AttachPolylineCommands(poly, _activeLayer);
        _activeLayer.Polylines.Add(poly);
        ElementsView.Add(poly);
        Project.IsModified = true;
        UpdateOverlays();
    }

    /// <summary>
    /// Builds a name from the type and position, e.g. a circle added to a layer that already holds
    /// two elements of any type is numbered 3.
    /// </summary>
    private string GenerateElementName()
    {
        string typeName = _drawElementType switch
        {
            DrawElementType.Line => Strings.ElementType_Line,
            DrawElementType.Rectangle => Strings.ElementType_Rectangle,
            DrawElementType.Polygon => Strings.ElementType_Polygon,
            DrawElementType.Circle => Strings.ElementType_Circle,
            DrawElementType.Arc => Strings.ElementType_Arc,
            DrawElementType.Form => _formType switch
            {
                FormType.RectangularWindow => Strings.ElementType_RectWindow,
                FormType.WindowWithArc => Strings.ElementType_ArcWindow,
                FormType.RomanWindow => Strings.ElementType_RomanWindow,
                FormType.GothicWindow => Strings.ElementType_GothicWindow,
                _ => Strings.ElementType_Form
            },
            _ => Strings.ElementType_Generic
        };
        // The number is the layer's element count plus one, across all types.
        int index = (_activeLayer?.Polylines.Count ?? 0) + 1;
        return $"{typeName} {index}";
    }

    // Element selection - brief flash
    private bool _flashVisible = true;

    /// <summary>
    /// Blinks the element, and only one blink runs at a time.
    /// </summary>
    private async Task FlashPolylineAsync(Polyline poly)
    {
        if (_flashingPoly != null) return;
        _flashingPoly = poly;
        _flashVisible = true;
        // Starting from true, six toggles 200 ms apart give hide, show, hide, show, hide, show
        // over about 1.2 s; the flags are then reset.
        for (int i = 0; i < 6; i++)
        {
            _flashVisible = !_flashVisible;
            UpdateOverlays();
            await Task.Delay(200);
        }
        _flashingPoly = null;
        _flashVisible = true;
        UpdateOverlays();
    }

    // ==== Model scale and measurement colors ====

    public void UpdateModelScaleTexts()
    {
        // A model scale of zero or less is treated as 1:1.
        int scale = Project.ModelScale > 0 ? Project.ModelScale : 1;

        // Millimetres are used when no measurement has positive meters or every positive one is
        // under 1 m at model scale. Example at 87: 12 m gives "137.9 mm"; adding 100 m (1.149 m)
        // switches all to meters, so 12 m shows "0.138 m".
        bool useMillimetres = !Project.Measurements.Any(m => m.DistanceM > 0)
            || Project.Measurements.Where(m => m.DistanceM > 0).All(m => m.DistanceM / scale < 1.0);

        foreach (var m in MeasurementsView)
        {
            // Before calibration, or without a positive length, a dash is shown.
            if (!Project.IsCalibrated || m.DistanceM <= 0)
            {
                m.ModelScaleText = "—"; continue;
            }
            double model = m.DistanceM / scale;
            m.ModelScaleText = useMillimetres ? $"{model * 1000.0:F1} mm" : $"{model:F3} m";
        }
    }

    /// <summary>
    /// Builds an axis-aligned rectangle from two opposite corners.
    /// </summary>
    private void CompleteRectangle()
    {
        if (_activeLayer == null || _tempPoints.Count < 2) return;
        var p1 = _tempPoints[0];
        var p2 = _tempPoints[1];
        _tempPoints.Clear();

        // Order: first click, then (p2.X, p1.Y), second click, then (p1.X, p2.Y), closed back to
        // the start.
        var poly = new Polyline { IsClosed = true, Name = GenerateElementName() };
        poly.Points.Add(new SKPoint(p1.X, p1.Y));
        poly.Points.Add(new SKPoint(p2.X, p1.Y));
        poly.Points.Add(new SKPoint(p2.X, p2.Y));
        poly.Points.Add(new SKPoint(p1.X, p2.Y));

        AddPolylineToActiveLayer(poly);
        StatusMessage = Strings.Status_RectangleSaved;
    }

    /// <summary>
    /// Builds a circle from the centre click and the edge click.
    /// </summary>
    private void CompleteCircle()
    {
        if (_activeLayer == null || _tempPoints.Count < 2) return;
        var center = _tempPoints[0];
        var edge = _tempPoints[1];
        var poly = GenerateCircle(center, edge);
        poly.Name = GenerateElementName();
        _tempPoints.Clear();
        AddPolylineToActiveLayer(poly);
        StatusMessage = Strings.Status_CircleSaved;
    }

    /// <summary>
    /// Builds an arc through the three clicks.
    /// </summary>
    private void CompleteArc()
    {
        if (_activeLayer == null || _tempPoints.Count < 3) return;
        var p1 = _tempPoints[0];
        var p2 = _tempPoints[1];
        var p3 = _tempPoints[2];
        var poly = GenerateArc(p1, p2, p3);
        poly.Name = GenerateElementName();
        _tempPoints.Clear();
        AddPolylineToActiveLayer(poly);
        StatusMessage = Strings.Status_ArcSaved;
    }

    /// <summary>
    /// Chooses, from a setting, between two clicks for opposite corners and one click plus a size
    /// dialog.
    /// </summary>
    private async Task HandleFormClickAsync(SKPoint imagePoint)
    {
        if (AppSettings.Current.FormSizeTwoPoint)
        {
            // two clicks - opposite corners of the form
            _tempPoints.Add(imagePoint);
            // The first click only prompts for the second.
            if (_tempPoints.Count == 1)
            {
                StatusMessage = string.Format(Strings.Status_FormSecondCorner, _activeLayer?.Name);
                UpdateOverlays();
                return;
            }

            var p1 = _tempPoints[0];
            var p2 = _tempPoints[1];
            _tempPoints.Clear();
            UpdateOverlays();

            // Example: (100,400) and (160,250) give left 100, right 160, bottom 400, top 250, so
            // the origin is (100,400) with w 60 and h 150. Bottom is the larger Y.
            float left = MathF.Min(p1.X, p2.X);
            float right = MathF.Max(p1.X, p2.X);
            float bottom = MathF.Max(p1.Y, p2.Y);
            float top = MathF.Min(p1.Y, p2.Y);
            float w = right - left;
            float h = bottom - top;
            // Points under 2 px apart in either axis cancel the form; Draw mode stays on.
            if (w < 2 || h < 2)
            {
                StatusMessage = Strings.Status_FormPointsTooClose;
                return;
            }
            PlaceForm(new SKPoint(left, bottom), w, h);
            return;
        }

        // one click - bottom-left corner, size from the dialog
        _tempPoints.Clear();
        // In single-click mode the click becomes the bottom-left origin.
        _tempPoints.Add(imagePoint);
        await CompleteFormAsync();
    }

    /// <summary>
    /// Asks the user for the form size: bottom-left point = click,
    /// size in meters → in pixels through PixelsPerMeter.
    /// </summary>
    private async Task CompleteFormAsync()
    {
        // The origin is taken and the points cleared before the dialog opens, so the marker
        // disappears while it is shown.
        if (_activeLayer == null || _tempPoints.Count < 1) return;
        var origin = _tempPoints[0];
        _tempPoints.Clear();
        UpdateOverlays();

        FormSize? size = null;
        if (ShowFormSizeDialogAsync != null)
            size = await ShowFormSizeDialogAsync();

        // Cancelling, or a width or height of zero or less, places nothing.
        if (size is null || size.WidthM <= 0 || size.HeightM <= 0)
        {
            StatusMessage = Strings.Status_FormCancelled;
            return;
        }

        // PixelsPerMeter ← meters (fallback 100 px/m)
        double ppmH = Project.PixelsPerMeterH > 0 ? Project.PixelsPerMeterH : 100.0;
        double ppmV = Project.PixelsPerMeterV > 0 ? Project.PixelsPerMeterV : 100.0;
        // Example: 1.2 m by 2.0 m at 150 px/m across and 140 px/m up gives 180 by 280 px.
        float wPx = (float)(size.WidthM * ppmH);
        float hPx = (float)(size.HeightM * ppmV);

        PlaceForm(origin, wPx, hPx);
    }

    /// <summary>
    /// Builds the form for _formType at the origin with its size in pixels, names it and adds it to
    /// the active layer.
    /// </summary>
    private void PlaceForm(SKPoint origin, float wPx, float hPx)
    {
        if (_activeLayer == null) return;
        // Any other form kind falls back to a rectangular window.
        var poly = _formType switch
        {
            FormType.RectangularWindow => GenerateRectForm(origin, wPx, hPx),
            FormType.WindowWithArc => GenerateWindowWithArc(origin, wPx, hPx),
            FormType.RomanWindow => GenerateRomanWindow(origin, wPx, hPx),
            FormType.GothicWindow => GenerateGothicWindow(origin, wPx, hPx),
            _ => GenerateRectForm(origin, wPx, hPx),
        };
        poly.Name = GenerateElementName();
        AddPolylineToActiveLayer(poly);
        StatusMessage = Strings.Status_FormPlaced;
    }

    // ==== Generators for all element types ====

    private static Polyline GenerateCircle(SKPoint center, SKPoint edge)
    {
        // Radius from centre to edge; both clicks are kept as points so Edit mode can drag them.
        float r = (float)Distance(center, edge);
        return new Polyline
        {
            IsClosed = true,
            ArcCenter = center,
            ArcRadius = r,
            ArcStartAngle = 0f,
            ArcSweepAngle = (float)(Math.PI * 2.0),
            // points: center + point on circle edge - for dragging
            Points = { center, edge },
        };
    }

    /// <summary>
    /// Fits the circle through three points and describes the arc from the first to the third
    /// passing the second.
    /// </summary>
    private static Polyline GenerateArc(SKPoint p1, SKPoint p2, SKPoint p3)
    {
        float x1 = p1.X; float y1 = p1.Y;
        float x2 = p2.X; float y2 = p2.Y;
        float x3 = p3.X; float y3 = p3.Y;

        // Twice the signed area of the triangle; near zero the points are collinear and have no
        // circle through them.
        float d = 2f * (x1 * (y2 - y3) + x2 * (y3 - y1) + x3 * (y1 - y2));
        if (Math.Abs(d) < 1e-4f)
        {
            // degenerate — just make it a polyline
            return new Polyline { Points = { p1, p2, p3 } };
        }

        // Circumcentre coordinates from the standard three-point circle formula, divided by d.
        float ux = ((x1 * x1 + y1 * y1) * (y2 - y3) + (x2 * x2 + y2 * y2) * (y3 - y1) + (x3 * x3 + y3 * y3) * (y1 - y2)) / d;
        float uy = ((x1 * x1 + y1 * y1) * (x3 - x2) + (x2 * x2 + y2 * y2) * (x1 - x3) + (x3 * x3 + y3 * y3) * (x2 - x1)) / d;

        float r = (float)Distance(new SKPoint(ux, uy), p1);
        // Angles of the three points around the centre, each in the range -π to π.
        float a1 = MathF.Atan2(y1 - uy, x1 - ux);
        float a2 = MathF.Atan2(y2 - uy, x2 - ux);
        float a3 = MathF.Atan2(y3 - uy, x3 - ux);

        // through point a2, following from a1 to a3
        float full = (float)(Math.PI * 2.0);
        // Offsets from a1 are brought into the range 0 to 2π; the added full turn covers the
        // negative remainder of C# %.
        float diff13 = ((a3 - a1) % full + full) % full;
        float diff12 = ((a2 - a1) % full + full) % full;
        // If the middle point lies inside the positive sweep from a1 to a3, that sweep is used,
        // otherwise the other way round. Example: centre (0,0), p1 (1,0), p3 (-1,0): p2 (0,1)
        // gives +π, p2 (0,-1) gives -π.
        float sweep = diff12 > 0 && diff12 < diff13 ? diff13 : diff13 - full;

        return new Polyline
        {
            ArcCenter = new SKPoint(ux, uy),
            ArcRadius = r,
            ArcStartAngle = a1,
            ArcSweepAngle = sweep,
            Points = { p1, p2, p3 },
        };
    }

    // ==== Forms: rectangular window, window with arc, Roman, Gothic ====

    /// <summary>Rectangular window — rectangle: BL, BR, TR, TL.</summary>
    private static Polyline GenerateRectForm(SKPoint o, float w, float h)
    {
        // FormParamBaseY is the top edge, h above the bottom, since Y grows downward here.
        var poly = new Polyline
        {
            IsClosed = true,
            FormKind = FormType.RectangularWindow,
            FormParamLeft = o.X,
            FormParamRight = o.X + w,
            FormParamBottom = o.Y,
            FormParamBaseY = o.Y - h,
        };
        RegenerateForm(poly);
        return poly;
    }

    /// <summary>Window with arc top: arc</summary>
    private static Polyline GenerateWindowWithArc(SKPoint o, float w, float h)
    {
        // arc rises above the straight sides by the sagitta
        float half = w / 2f;
        // sagitta = h - sqrt(h² - (w/2)²)
        float sagitta = h >= half ? h - MathF.Sqrt(h * h - half * half) : half;
        // Example: w 100, h 130: half 50, root of 16900-2500 is 120, sagitta 10, so the sides end
        // 130 above the origin and the apex sits 140 above. If h is under half, the sagitta is
        // half the width.
        var poly = new Polyline
        {
            IsClosed = true,
            FormKind = FormType.WindowWithArc,
            FormParamLeft = o.X,
            FormParamRight = o.X + w,
            FormParamBottom = o.Y,
            FormParamBaseY = o.Y - h,
            FormParamApexY = o.Y - h - sagitta,
        };
        RegenerateForm(poly);
        return poly;
    }

    /// <summary>Roman window: semicircular arch over straight sides.</summary>
    private static Polyline GenerateRomanWindow(SKPoint o, float w, float h)
    {
        // Example: w 100, h 200: the sides end 80 above the origin and the apex 50 higher, 130
        // above it.
        var poly = new Polyline
        {
            IsClosed = true,
            FormKind = FormType.RomanWindow,
            FormParamLeft = o.X,
            FormParamRight = o.X + w,
            FormParamBottom = o.Y,
            FormParamBaseY = o.Y - h * 0.4f, // straight sides take 40% of the given height
        };
        // apex half the width above the base (semicircle)
        poly.FormParamApexY = poly.FormParamBaseY - w / 2f;
        RegenerateForm(poly);
        return poly;
    }

    /// <summary>Gothic window: straight sides + pointed arch from two arcs.</summary>
    private static Polyline GenerateGothicWindow(SKPoint o, float w, float h)
    {
        // Example: w 100, h 200: the sides end 70 above the origin and the peak sits 200 above.
        var poly = new Polyline
        {
            IsClosed = true,
            FormKind = FormType.GothicWindow,
            FormParamLeft = o.X,
            FormParamRight = o.X + w,
            FormParamBottom = o.Y,
            FormParamBaseY = o.Y - h * 0.35f, // top of the straight base
            FormParamApexY = o.Y - h,          // pointed roof peak
        };
        RegenerateForm(poly);
        return poly;
    }

    /// <summary>
    /// Generates the form points from parameters.
    /// Rectangular window - 4 points, window with arc - 1 arc, Gothic - 2 arcs.
    /// </summary>
    private static void RegenerateForm(Polyline poly)
    {
        // Rebuilds the points and arcs from the stored parameters only, so editing code changes
        // the parameters and then calls this.
        float left = poly.FormParamLeft;
        float right = poly.FormParamRight;
        float bottom = poly.FormParamBottom;
        float baseY = poly.FormParamBaseY;
        float apexY = poly.FormParamApexY;

        float mid = (left + right) / 2f;

        // Roman windows ignore the stored apex and always put it half the width above the base.
        if (poly.FormKind == FormType.RomanWindow)
            apexY = baseY - (right - left) / 2f;

        var sideRight = new SKPoint(right, baseY);
        var sideLeft = new SKPoint(left, baseY);
        var apex = new SKPoint(mid, apexY);

        // Both lists are cleared so the rebuild replaces the shape rather than adding to it.
        poly.Points.Clear();
        poly.FormArcs.Clear();

        // Rectangular window: four corners, bottom-left, bottom-right, top-right, top-left, with
        // no arcs.
        if (poly.FormKind == FormType.RectangularWindow)
        {
            poly.Points.Add(new SKPoint(left, bottom));
            poly.Points.Add(new SKPoint(right, bottom));
            poly.Points.Add(new SKPoint(right, baseY));
            poly.Points.Add(new SKPoint(left, baseY));
            return;
        }

        // outline points: 0,1 bottom, 2 (sideRight), 3 (apex), 4 (sideLeft)
        poly.Points.Add(new SKPoint(left, bottom));
        poly.Points.Add(new SKPoint(right, bottom));
        poly.Points.Add(sideRight);
        poly.Points.Add(apex);
        poly.Points.Add(sideLeft);

        // Gothic: two arcs meet at the apex, each passing through a third point set by fixed
        // fractions of the width and of the rise, mirrored about the middle.
        if (poly.FormKind == FormType.GothicWindow)
        {
            // two arches: right fromIdx=2, to=3; left fromIdx=3, to=4
            float sagitta = baseY - apexY;
            var arcPointRight = new SKPoint(left + (right - left) * 0.87f, baseY - sagitta * 0.58f);
            var arcPointLeft = new SKPoint(left + (right - left) * 0.13f, baseY - sagitta * 0.58f);

            var arcR = GenerateArc(sideRight, arcPointRight, apex);
            var arcL = GenerateArc(apex, arcPointLeft, sideLeft);
            poly.FormArcs.Add(new FormArc(arcR.ArcCenter, arcR.ArcRadius, arcR.ArcStartAngle, arcR.ArcSweepAngle, 2, 3));
            poly.FormArcs.Add(new FormArc(arcL.ArcCenter, arcL.ArcRadius, arcL.ArcStartAngle, arcL.ArcSweepAngle, 3, 4));
        }
        else // WindowWithArc, RomanWindow
        {
            // Window with arc and Roman window: one arc from the right side top through the apex
            // to the left side top, covering segments 2 and 3.
            var arc = GenerateArc(sideRight, apex, sideLeft);
            poly.FormArcs.Add(new FormArc(arc.ArcCenter, arc.ArcRadius, arc.ArcStartAngle, arc.ArcSweepAngle, 2, 4));
        }
    }

    /// <summary>
    /// Moves a form handle by changing the form parameters:
    /// 0: bottom left, 1: bottom right, 2: side right, 3: apex, 4: side left.
    /// Rectangular window: handles 0..3 are its corners.
    /// </summary>
    private static void ApplyFormEditConstraint(Polyline poly, int handleIdx, SKPoint newPos)
    {
        // Changes the parameters for the held handle, clamps them to keep the shape valid, then
        // rebuilds the points.
        if (poly.FormKind == FormType.RectangularWindow)
        {
            switch (handleIdx)
            {
                case 0: poly.FormParamLeft = newPos.X; poly.FormParamBottom = newPos.Y; break;
                // Right stays at least 10 units right of left.
                case 1: poly.FormParamRight = MathF.Max(newPos.X, poly.FormParamLeft + 10f); break;
                // The top edge stays at least 1 unit above the bottom, meaning a smaller Y.
                case 2: poly.FormParamRight = MathF.Max(newPos.X, poly.FormParamLeft + 10f); poly.FormParamBaseY = MathF.Min(newPos.Y, poly.FormParamBottom - 1f); break;
                case 3: poly.FormParamLeft = newPos.X; poly.FormParamBaseY = MathF.Min(newPos.Y, poly.FormParamBottom - 1f); break;
            }
        }
        else if (poly.FormKind == FormType.RomanWindow)
        {
            switch (handleIdx)
            {
                case 0: poly.FormParamLeft = newPos.X; poly.FormParamBottom = newPos.Y; break;
                case 1: poly.FormParamRight = MathF.Max(newPos.X, poly.FormParamLeft + 10f); break;
                case 2: case 4: poly.FormParamBaseY = MathF.Min(newPos.Y, poly.FormParamBottom - 1f); break;
                // Dragging the apex moves the base so the apex stays half the width above it.
                // Example: width 100, apex dragged to y 50: the base goes to 100, or to bottom
                // minus 1 if that is higher.
                case 3:
                    // Roman apex stays half the width above the base — moving it moves the base
                    float sagitta = (poly.FormParamRight - poly.FormParamLeft) / 2f;
                    poly.FormParamBaseY = MathF.Min(newPos.Y + sagitta, poly.FormParamBottom - 1f);
                    break;
            }
            // The Roman apex is worked out again after every handle move.
            poly.FormParamApexY = poly.FormParamBaseY - (poly.FormParamRight - poly.FormParamLeft) / 2f;
        }
        else
        {
            switch (handleIdx)
            {
                case 0: poly.FormParamLeft = newPos.X; poly.FormParamBottom = newPos.Y; break;
                case 1: poly.FormParamRight = MathF.Max(newPos.X, poly.FormParamLeft + 10f); break;
                // Lowering the base pushes the apex down with it, so the apex stays at least 1
                // unit above the base.
                case 2: case 4: poly.FormParamBaseY = MathF.Min(newPos.Y, poly.FormParamBottom - 1f); poly.FormParamApexY = MathF.Min(poly.FormParamApexY, poly.FormParamBaseY - 1f); break;
                case 3: poly.FormParamApexY = MathF.Min(newPos.Y, poly.FormParamBaseY - 1f); break;
            }
        }
        // Points and arcs are rebuilt from the new parameters.
        RegenerateForm(poly);
    }

    /// <summary>
    /// Plain Euclidean distance, computed in double.
    /// </summary>
    private static double Distance(SKPoint a, SKPoint b)
    {
        double dx = b.X - a.X;
        double dy = b.Y - a.Y;
        return Math.Sqrt(dx * dx + dy * dy);
    }
}
