/*
 * Builds one row of the measurement list as a five-column Grid: the name in a stretching column,
 * real and model-scale values right-aligned in fixed columns, then rename and delete buttons in
 * narrow fixed columns. Every text and command comes from a binding with a bare property path, so the row holds
 * no data itself and shows whatever item becomes its data context.
 */
namespace BuildingSketcher2.Views
{
    using Avalonia;
    using Avalonia.Controls;
    using Avalonia.Data;
    using Avalonia.Layout;
    using Avalonia.Media;
    using BuildingSketcher2.Core;

    public partial class MainWindow : Window
    {
        private partial class RowViews
        {
            /// <summary>
            /// Returns a new, unattached Grid on each call; its bindings resolve only once the grid
            /// takes a data context from its host, so one is built per item.
            /// </summary>
            public static Control BuildMeasurementRow()
            {
                // Only the first column is star-sized and gets what is left after the fixed 158
                // pixels: for a 300-pixel row, minus the 6-pixel side margins, the name gets 288 −
                // 158 = 130 pixels.
                var grid = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions
                    {
                        new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                        new ColumnDefinition(new GridLength(55, GridUnitType.Pixel)),
                        new ColumnDefinition(new GridLength(55, GridUnitType.Pixel)),
                        new ColumnDefinition(new GridLength(24, GridUnitType.Pixel)),
                        new ColumnDefinition(new GridLength(24, GridUnitType.Pixel))
                    },
                    Margin = new Thickness(6, 1, 6, 1)
                };

                var nameText = new TextBlock();
                grid.Children.Add(nameText);
                Grid.SetColumn(nameText, 0);
                nameText.Bind(TextBlock.TextProperty, new Binding(nameof(Measurement.Label)));
                nameText.FontSize = 11;
                nameText.VerticalAlignment = VerticalAlignment.Center;
                // Long names end in an ellipsis instead of wrapping, which keeps the row one line
                // high.
                nameText.TextTrimming = TextTrimming.CharacterEllipsis;

                var valueText = new TextBlock();
                grid.Children.Add(valueText);
                Grid.SetColumn(valueText, 1);
                valueText.Bind(TextBlock.TextProperty, new Binding(nameof(Measurement.ValueText)));
                valueText.FontSize = 11;
                valueText.VerticalAlignment = VerticalAlignment.Center;
                // Right alignment lines up the real values across rows.
                valueText.HorizontalAlignment = HorizontalAlignment.Right;

                var modelScaleText = new TextBlock();
                grid.Children.Add(modelScaleText);
                Grid.SetColumn(modelScaleText, 2);
                modelScaleText.Bind(TextBlock.TextProperty, new Binding(nameof(Measurement.ModelScaleText)));
                modelScaleText.FontSize = 11;
                modelScaleText.VerticalAlignment = VerticalAlignment.Center;
                modelScaleText.HorizontalAlignment = HorizontalAlignment.Right;
                // The 4-pixel right margin keeps model-scale values from touching the rename
                // button in the next column.
                modelScaleText.Margin = new Thickness(0, 0, 4, 0);

                var renameButton = new Button();
                grid.Children.Add(renameButton);
                Grid.SetColumn(renameButton, 3);
                renameButton.Content = "✏";
                renameButton.FontSize = 10;
                // A 22-pixel button leaves 2 pixels of slack in its 24-pixel column.
                renameButton.Width = 22;
                renameButton.Height = 20;
                renameButton.Padding = new Thickness(2, 1, 2, 1);
                renameButton.HorizontalContentAlignment = HorizontalAlignment.Center;
                // The tooltip text is read from the resource class once, when the row is built,
                // and is not bound.
                ToolTip.SetTip(renameButton, BuildingSketcher2.Resources.Strings.Panel_RenameTooltip);
                // The command comes from the row's own item, so a click acts on that measurement,
                // and the button is disabled while the command reports it cannot execute.
                renameButton.Bind(Button.CommandProperty, new Binding(nameof(Measurement.RenameCommand)));

                var deleteButton = new Button();
                grid.Children.Add(deleteButton);
                Grid.SetColumn(deleteButton, 4);
                deleteButton.Content = "✕";
                deleteButton.FontSize = 10;
                deleteButton.Width = 22;
                deleteButton.Height = 20;
                deleteButton.Padding = new Thickness(2, 1, 2, 1);
                deleteButton.HorizontalContentAlignment = HorizontalAlignment.Center;
                ToolTip.SetTip(deleteButton, BuildingSketcher2.Resources.Strings.Panel_DeleteMeasurementTooltip);
                // Works like the rename button, but binds the item's delete command.
                deleteButton.Bind(Button.CommandProperty, new Binding(nameof(Measurement.DeleteCommand)));

                // Callers receive the Grid as the row's root control.
                return grid;
            }
        }
    }
}
