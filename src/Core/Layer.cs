/*
 * Describes a named, coloured drawing layer with visibility and active flags and the polylines it
 * contains. ColorHex is the stored colour; ColorBrush and SkiaColor parse it again on every read,
 * and its setter raises notifications for these derived properties. Changing IsActive notifies
 * RowBackground through the generated hook.
 */
using System.Collections.Generic;
using System.Windows.Input;
using Avalonia.Data;
using Avalonia;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using SkiaSharp;

namespace BuildingSketcher2.Core;

public partial class Layer : ObservableObject
{
    [ObservableProperty] private string _name = "Layer";
    [ObservableProperty] private bool _isVisible = true;
    [ObservableProperty] private bool _isActive;
    
    private string _colorHex = "#2196F3";
    public string ColorHex
    {
        get => _colorHex;
        set
        {
            // SetProperty returns false for an unchanged value, so the derived notifications fire
            // only on a real change.
            if (SetProperty(ref _colorHex, value))
            {
                OnPropertyChanged(nameof(ColorBrush));
                OnPropertyChanged(nameof(SkiaColor));
                OnPropertyChanged(nameof(RowBackground));
            }
        }
    }

    public SolidColorBrush ColorBrush
    {
        get
        {
            // Any parse failure falls back to blue instead of throwing.
            try { return new SolidColorBrush(Color.Parse(_colorHex)); }
            catch { return new SolidColorBrush(Colors.Blue); }
        }
    }
    
    public SKColor SkiaColor
    {
        get
        {
            // Copies all four channels, alpha included, with the same blue fallback.
            try { var c = Color.Parse(_colorHex); return new SKColor(c.R, c.G, c.B, c.A); }
            catch { return SKColors.Blue; }
        }
    }

    /// <summary>
    /// A plain List, so adding or removing polylines raises no change notification.
    /// </summary>
    public List<Polyline> Polylines { get; } = new();
    
    /// <summary>Brush shown when this layer row is active (pale tint), else transparent.</summary>
    public IBrush RowBackground => IsActive
        ? new SolidColorBrush(Color.FromArgb(40, 0, 102, 204))
        : Brushes.Transparent;

    /// <summary>
    /// RowBackground is computed from IsActive, so it has to be re-announced whenever IsActive
    /// changes.
    /// </summary>
    partial void OnIsActiveChanged(bool value) => OnPropertyChanged(nameof(RowBackground));

    public ICommand? RenameCommand { get; set; }
    public ICommand? DeleteCommand { get; set; }
    public ICommand? MoveUpCommand { get; set; }
    public ICommand? MoveDownCommand { get; set; }
    public ICommand? ToggleVisibilityCommand { get; set; }
    public ICommand? ChangeColorCommand { get; set; }
    public ICommand? SelectCommand { get; set; }
}
