/*
 * Holds a shared template that builds a one-row grid of equal cells.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;

namespace BuildingSketcher2.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Each build makes a new grid, whose column count follows its child count.
    /// </summary>
    private static readonly ITemplate<Panel?> SingleRowItemsPanel =
        new FuncTemplate<Panel?>(() => new UniformGrid { Rows = 1 });
}
