/*
 * Holds one picture pane's state, made up of its bitmap, its visibility and its overlay
 * collections, and passes pointer input from bound commands to handler delegates. The commands are
 * built once and call whichever handler is set at that moment, so a null handler makes the input
 * do nothing.
 */
using System;
using BuildingSketcher2.Core;
using BuildingSketcher2.Resources;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Media;
using SkiaSharp;
using System.Collections.ObjectModel;

namespace BuildingSketcher2.ViewModels;

public partial class ImagePane : ObservableObject
{
    public string Title { get; init; } = "";
    public IBrush? TitleBackground { get; init; }
    [ObservableProperty] private SKBitmap? _bitmap;
    [ObservableProperty] private bool _isVisible;

    /// <summary>
    /// Exists has no backing field, so its change is raised here. A non-null bitmap forces the pane
    /// visible, while null leaves IsVisible unchanged.
    /// </summary>
    partial void OnBitmapChanged(SKBitmap? value)
    {
        OnPropertyChanged(nameof(Exists));
        if (value != null) IsVisible = true;
    }

    public bool Exists => Bitmap != null;

    public ObservableCollection<OverlayPoint> OverlayPoints { get; } = [];
    public ObservableCollection<OverlayLine>  OverlayLines  { get; } = [];
    public ObservableCollection<OverlayArc>   OverlayArcs   { get; } = [];

    internal Action<SKPoint>? ClickHandler;

    internal Action<SKPoint>? PointerMovedHandler;

    internal Action<SKPoint>? PointerReleasedHandler;

    public IRelayCommand<SKPoint> ClickCommand { get; }
    public IRelayCommand<SKPoint> PointerMovedCommand { get; }
    public IRelayCommand<SKPoint> PointerReleasedCommand { get; }
    public System.Windows.Input.ICommand ToggleVisibilityCommand { get; }

    public ImagePane()
    {
        ClickCommand = new RelayCommand<SKPoint>(pt => ClickHandler?.Invoke(pt));
        PointerMovedCommand = new RelayCommand<SKPoint>(pt => PointerMovedHandler?.Invoke(pt));
        PointerReleasedCommand = new RelayCommand<SKPoint>(pt => PointerReleasedHandler?.Invoke(pt));
        // Hiding only clears IsVisible, so the bitmap and overlays stay in place.
        ToggleVisibilityCommand = new RelayCommand(() => IsVisible = !IsVisible);
    }
}
