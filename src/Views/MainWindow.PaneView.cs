/*
 * Builds, in code, the content shown for one image pane: a header, a zoom toolbar and an image
 * viewport stacked in a dock panel. Data bindings without an explicit source resolve against the
 * data context inherited from the pane, and their paths are taken from ImagePane member names. The
 * viewport exposes its own zoom commands and lock state, so the toolbar buttons bind to the
 * viewport object itself rather than to the data context. The viewport is created first so the
 * toolbar can reference it, but it is added to the panel last so it fills the space left between
 * header and toolbar.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using BuildingSketcher2.Controls;
using BuildingSketcher2.Core;
using BuildingSketcher2.Resources;
using BuildingSketcher2.ViewModels;
using SkiaSharp;
using System.IO;

namespace BuildingSketcher2.Views;

public partial class MainWindow : Avalonia.Controls.Window
{
    /// <summary>
    /// Returns a fresh panel on each call, so every pane gets its own viewport and toolbar, with the
    /// toolbar wired to that pane's viewport alone.
    /// </summary>
    Avalonia.Controls.DockPanel CreatePaneContent()
    {
        // The panel's children take space in the order they are added: the docked header and
        // toolbar come first and the undocked viewport last.
        var panel = new Avalonia.Controls.DockPanel();

        // The indexer form with a negated property key creates a binding instead of assigning a
        // value. These bindings flow image data and overlay collections into the viewport and hand
        // clicks, pointer moves and releases back as commands on the data context.
        var viewport = new ImageViewport()
        {
            Name = "vp",
            [!ImageViewport.SourceProperty] = new Avalonia.Data.Binding(nameof(ImagePane.Bitmap)),
            [!ImageViewport.OverlayPointsSourceProperty] = new Avalonia.Data.Binding(nameof(ImagePane.OverlayPoints)),
            [!ImageViewport.OverlayLinesSourceProperty] = new Avalonia.Data.Binding(nameof(ImagePane.OverlayLines)),
            [!ImageViewport.OverlayArcsSourceProperty] = new Avalonia.Data.Binding(nameof(ImagePane.OverlayArcs)),
            [!ImageViewport.ClickedCommandProperty] = new Avalonia.Data.Binding(nameof(ImagePane.ClickCommand)),
            [!ImageViewport.PointerMovedCommandProperty] = new Avalonia.Data.Binding(nameof(ImagePane.PointerMovedCommand)),
            [!ImageViewport.PointerReleasedCommandProperty] = new Avalonia.Data.Binding(nameof(ImagePane.PointerReleasedCommand)),
        };
        // A control built in code gets no name scope of its own, so "vp" is registered here by
        // hand. Without it, looking up "vp" by name from this panel would find nothing.
        var nameScope = new Avalonia.Controls.NameScope();
        nameScope.Register("vp", viewport);
        // Attaching the scope to the panel makes it the scope that name lookups from the panel's
        // subtree resolve against.
        Avalonia.Controls.NameScope.SetNameScope(panel, nameScope);

        // The background binds to the pane's TitleBackground, and the text binds to
        // the pane's Title, so the header's colour and label follow the bound data rather than being
        // fixed here.
        var nameRow = new Avalonia.Controls.Border()
        {
            [!Avalonia.Controls.Border.BackgroundProperty] = new Avalonia.Data.Binding(nameof(ImagePane.TitleBackground)),
            CornerRadius = new Avalonia.CornerRadius(3.0, 3.0, 3.0, 3.0),
            Margin = new Avalonia.Thickness(4.0, 4.0, 4.0, 2.0),
            Padding = new Avalonia.Thickness(4.0, 3.0, 4.0, 3.0),
            Child = new Avalonia.Controls.TextBlock()
            {
                [!Avalonia.Controls.TextBlock.TextProperty] = new Avalonia.Data.Binding(nameof(ImagePane.Title)),
                FontWeight = Avalonia.Media.FontWeight.SemiBold,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            },
        };
        // Docked to the top, above both the toolbar and the viewport.
        Avalonia.Controls.DockPanel.SetDock(nameRow, Avalonia.Controls.Dock.Top);
        panel.Children.Add(nameRow);

        // Each button's Command binding sets Source to the viewport, which bypasses the inherited
        // data context. The zoom actions therefore run on this pane's viewport, and their enabled
        // state follows it.
        var toolbar = new Avalonia.Controls.StackPanel()
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            Spacing = 2.0,
            Margin = new Avalonia.Thickness(0.0, 2.0, 0.0, 2.0),
            Children =
            {
                new Avalonia.Controls.Button()
                {
                    // A plain character is used as the label, while the tooltips come from the
                    // localized string resources.
                    Content = "+",
                    [!Avalonia.Controls.Button.CommandProperty] = new Avalonia.Data.Binding(nameof(ImageViewport.ZoomInCommand)) { Source = viewport },
                    Padding = new Avalonia.Thickness(8.0, 2.0, 8.0, 2.0),
                    FontSize = 11.0,
                    [Avalonia.Controls.ToolTip.TipProperty] = Strings.Viewport_ZoomInTooltip,
                },
                new Avalonia.Controls.Button()
                {
                    Content = "−",
                    [!Avalonia.Controls.Button.CommandProperty] = new Avalonia.Data.Binding(nameof(ImageViewport.ZoomOutCommand)) { Source = viewport },
                    Padding = new Avalonia.Thickness(8.0, 2.0, 8.0, 2.0),
                    FontSize = 11.0,
                    [Avalonia.Controls.ToolTip.TipProperty] = Strings.Viewport_ZoomOutTooltip,
                },
                new Avalonia.Controls.Button()
                {
                    Content = Strings.Viewport_Fit,
                    [!Avalonia.Controls.Button.CommandProperty] = new Avalonia.Data.Binding(nameof(ImageViewport.FitCommand)) { Source = viewport },
                    Padding = new Avalonia.Thickness(8.0, 2.0, 8.0, 2.0),
                    FontSize = 11.0,
                    [Avalonia.Controls.ToolTip.TipProperty] = Strings.Viewport_FitTooltip,
                },
                new Avalonia.Controls.Button()
                {
                    [!Avalonia.Controls.Button.CommandProperty] = new Avalonia.Data.Binding(nameof(ImageViewport.ZoomLockCommand)) { Source = viewport },
                    Padding = new Avalonia.Thickness(6.0, 2.0, 6.0, 2.0),
                    [Avalonia.Controls.ToolTip.TipProperty] = Strings.Viewport_LockTooltip,
                    Content = new Avalonia.Controls.Panel()
                    {
                        Width = 14.0,
                        Height = 16.0,
                        Children =
                        {
                            new Avalonia.Controls.Viewbox()
                            {
                                // Two icons are stacked in one panel and bound to ZoomLocked with
                                // opposite sense: this one binds the plain value, the other binds
                                // it through the "!" negation. Exactly one icon is visible at a
                                // time, and the pair switches whenever the viewport's lock state
                                // changes.
                                Width = 14.0,
                                Height = 16.0,
                                [!Avalonia.Visual.IsVisibleProperty] = new Avalonia.Data.Binding(nameof(ImageViewport.ZoomLocked)) { Source = viewport },
                                Child = new Avalonia.Controls.Canvas()
                                {
                                    Width = 16.0,
                                    Height = 20.0,
                                    Children =
                                    {
                                        new Avalonia.Controls.Shapes.Rectangle()
                                        {
                                            // Each Viewbox scales its 16×20 canvas down to 14×16.
                                            // The body rectangle spans y = 9 to 20, with the
                                            // arc-shaped shackle above it. In the path, the arc
                                            // runs from (3, 5.5) to (13, 5.5) with radius 5, a
                                            // half circle over the 10-unit gap. Here the path
                                            // returns down to y = 9, closing the shackle into the
                                            // body, and both parts use one opaque colour. The
                                            // path's fill has alpha 0x00, so only its stroke
                                            // shows.
                                            [Avalonia.Controls.Canvas.LeftProperty] = 0.0,
                                            [Avalonia.Controls.Canvas.TopProperty] = 9.0,
                                            Width = 16.0,
                                            Height = 11.0,
                                            RadiusX = 2.0,
                                            RadiusY = 2.0,
                                            Fill = new Avalonia.Media.Immutable.ImmutableSolidColorBrush(Avalonia.Media.Color.FromUInt32(0xFFFF4500)),
                                        },
                                        new Avalonia.Controls.Shapes.Path()
                                        {
                                            Stroke = new Avalonia.Media.Immutable.ImmutableSolidColorBrush(Avalonia.Media.Color.FromUInt32(0xFFFF4500)),
                                            StrokeThickness = 2.5,
                                            Fill = new Avalonia.Media.Immutable.ImmutableSolidColorBrush(Avalonia.Media.Color.FromUInt32(0x00FFFFFF)),
                                            Data = Avalonia.Media.Geometry.Parse("M 3,9 V 5.5 A 5,5 0 0 1 13,5.5 V 9"),
                                        },
                                    },
                                },
                            },
                            new Avalonia.Controls.Viewbox()
                            {
                                Width = 14.0,
                                Height = 16.0,
                                [!Avalonia.Visual.IsVisibleProperty] = new Avalonia.Data.Binding("!" + nameof(ImageViewport.ZoomLocked)) { Source = viewport },
                                Child = new Avalonia.Controls.Canvas()
                                {
                                    Width = 16.0,
                                    Height = 20.0,
                                    Children =
                                    {
                                        new Avalonia.Controls.Shapes.Rectangle()
                                        {
                                            // Same geometry as the locked icon, but grey, and the
                                            // right-hand leg of the path ends at y = 1.5 instead
                                            // of dropping to 9. The shackle is left standing open
                                            // above the body, which marks the unlocked state.
                                            [Avalonia.Controls.Canvas.LeftProperty] = 0.0,
                                            [Avalonia.Controls.Canvas.TopProperty] = 9.0,
                                            Width = 16.0,
                                            Height = 11.0,
                                            RadiusX = 2.0,
                                            RadiusY = 2.0,
                                            Fill = new Avalonia.Media.Immutable.ImmutableSolidColorBrush(Avalonia.Media.Color.FromUInt32(0xFF808080)),
                                        },
                                        new Avalonia.Controls.Shapes.Path()
                                        {
                                            Stroke = new Avalonia.Media.Immutable.ImmutableSolidColorBrush(Avalonia.Media.Color.FromUInt32(0xFF808080)),
                                            StrokeThickness = 2.5,
                                            Fill = new Avalonia.Media.Immutable.ImmutableSolidColorBrush(Avalonia.Media.Color.FromUInt32(0x00FFFFFF)),
                                            Data = Avalonia.Media.Geometry.Parse("M 3,9 V 5.5 A 5,5 0 0 1 13,5.5 V 1.5"),
                                        },
                                    },
                                },
                            },
                        },
                    },
                },
            },
        };
        // Docked to the bottom, so the buttons stay below the image whatever the viewport's size.
        Avalonia.Controls.DockPanel.SetDock(toolbar, Avalonia.Controls.Dock.Bottom);
        panel.Children.Add(toolbar);

        // Added last and not docked, so it takes all the space the header and toolbar leave.
        // Adding it before either docked child would give it only part of the panel instead.
        panel.Children.Add(viewport);
        return panel;
    }
}
