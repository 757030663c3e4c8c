/*
 * Builds one row of a list in code: a four-column grid holding a gray caption, a flat select
 * button, and small rename and delete buttons. BuildElementRow creates the grid, adds each
 * child, places it in its column, styles it and binds its text, content or command. CreateBinding turns each
 * property descriptor into a compiled binding that reads that one property, so the row updates
 * whenever the bound item raises a change. The caption has a fixed width and the two icon buttons
 * have fixed widths, so the select button takes whatever width is left.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Core;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using BuildingSketcher2.Core;
using BuildingSketcher2.Resources;

namespace BuildingSketcher2.Views;

public partial class MainWindow : Window
{
    private partial class RowViews
    {
        public static Control BuildElementRow()
        {
            // The caption column is 65 px and the two icon columns are 24 px each, so the 22 px
            // buttons fit inside them; the star column gives all remaining width to the select
            // button.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(new GridLength(65, GridUnitType.Pixel)),
                    new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                    new ColumnDefinition(new GridLength(24, GridUnitType.Pixel)),
                    new ColumnDefinition(new GridLength(24, GridUnitType.Pixel)),
                },
                Margin = new Thickness(6, 1, 6, 1),
            };

            var label = new TextBlock();
            grid.Children.Add(label);
            Grid.SetColumn(label, 0);
            // The caption text comes from a binding, and CharacterEllipsis cuts long text with an
            // ellipsis so it stays within the 65 px column.
            label.Bind(TextBlock.TextProperty, new Binding(nameof(Polyline.TypeText)));
            label.FontSize = 11;
            label.VerticalAlignment = VerticalAlignment.Center;
            // The colour is ARGB, so alpha FF makes this an opaque gray.
            label.Foreground = new ImmutableSolidColorBrush(0xFF808080u);
            label.TextTrimming = TextTrimming.CharacterEllipsis;

            var selectButton = new Button();
            grid.Children.Add(selectButton);
            Grid.SetColumn(selectButton, 1);
            selectButton.Bind(ContentControl.ContentProperty, new Binding(nameof(Polyline.Name)));
            // An alpha byte of 00 makes the background fully transparent, and with a zero border
            // and left alignment the button shows as plain text.
            selectButton.Background = new ImmutableSolidColorBrush(0x00FFFFFFu);
            selectButton.BorderThickness = new Thickness(0, 0, 0, 0);
            selectButton.HorizontalContentAlignment = HorizontalAlignment.Left;
            selectButton.FontSize = 11;
            ToolTip.SetTip(selectButton, Strings.Panel_SelectElementTooltip);
            // Content and command use separate bindings, so each one refreshes on its own.
            selectButton.Bind(Button.CommandProperty, new Binding(nameof(Polyline.SelectCommand)));

            var renameButton = new Button();
            grid.Children.Add(renameButton);
            Grid.SetColumn(renameButton, 2);
            renameButton.Content = "✏";
            renameButton.FontSize = 10;
            renameButton.Width = 22;
            renameButton.Height = 20;
            renameButton.Padding = new Thickness(2, 1, 2, 1);
            renameButton.HorizontalContentAlignment = HorizontalAlignment.Center;
            ToolTip.SetTip(renameButton, Strings.Panel_RenameTooltip);
            // The rename action comes from a bound command rather than a handler, so the row holds
            // no logic of its own.
            renameButton.Bind(Button.CommandProperty, new Binding(nameof(Polyline.RenameCommand)));

            var deleteButton = new Button();
            grid.Children.Add(deleteButton);
            Grid.SetColumn(deleteButton, 3);
            deleteButton.Content = "✕";
            deleteButton.FontSize = 10;
            deleteButton.Width = 22;
            deleteButton.Height = 20;
            deleteButton.Padding = new Thickness(2, 1, 2, 1);
            deleteButton.HorizontalContentAlignment = HorizontalAlignment.Center;
            ToolTip.SetTip(deleteButton, Strings.Panel_DeleteElementTooltip);
            deleteButton.Bind(Button.CommandProperty, new Binding(nameof(Polyline.DeleteCommand)));

            return grid;
        }

        /// <summary>
        /// The path has a single property step with an INotifyPropertyChanged accessor, so the
        /// target updates when the source raises PropertyChanged for that property.
        /// </summary>
        private static CompiledBindingExtension CreateBinding(IPropertyInfo property) =>
            new CompiledBindingExtension(
                new CompiledBindingPathBuilder(1)
                    .Property(property, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                    .Build());
    }
}
