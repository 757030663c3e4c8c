/*
 * Builds the visual tree of one layer row in code: a Panel that stacks a colored Border under a
 * seven-column Grid of buttons. Every binding is created without a source, so each one resolves
 * against the row's DataContext. That context must supply the bound brushes, the name, the
 * visibility flag and the commands. The buttons only forward clicks to those commands, and the row
 * keeps no state of its own.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media.Immutable;
using BuildingSketcher2.Resources;

namespace BuildingSketcher2.Views;

public partial class MainWindow : Window
{
  private partial class RowViews
  {
    /// <summary>
    /// Creates a new tree on every call, so rows never share control instances.
    /// </summary>
    public static Control BuildLayerRow()
    {
      var root = new Panel();

      // Added before the grid, so the Panel draws it underneath. Its bound brush colors the whole
      // row and shows wherever the grid's controls leave the row uncovered, including the 6-pixel
      // side margins and the 1-pixel top and bottom margins.
      var outline = new Border();
      root.Children.Add(outline);
      outline.Bind(Border.BackgroundProperty, new Binding("RowBackground"));
      outline.HorizontalAlignment = HorizontalAlignment.Stretch;

      var grid = new Grid();
      root.Children.Add(grid);
      // Six columns are fixed: five at 22 pixels and the color column at 20. The star column takes
      // whatever is left, for the name. Example: a row 200 wide, minus the 6+6 margin, leaves 188,
      // and 188 minus the 130 fixed pixels gives the name button 58.
      grid.ColumnDefinitions = new ColumnDefinitions("22,22,20,*,22,22,22");
      grid.Margin = new Thickness(6, 1, 6, 1);

      var moveUpButton = new Button();
      grid.Children.Add(moveUpButton);
      Grid.SetColumn(moveUpButton, 0);
      moveUpButton.Content = "▲";
      moveUpButton.FontSize = 9;
      moveUpButton.Width = 20;
      moveUpButton.Height = 20;
      moveUpButton.Padding = new Thickness(1, 1, 1, 1);
      moveUpButton.HorizontalContentAlignment = HorizontalAlignment.Center;
      ToolTip.SetTip(moveUpButton, Strings.Panel_MoveUpTooltip);
      moveUpButton.Bind(Button.CommandProperty, new Binding("MoveUpCommand"));

      var moveDownButton = new Button();
      grid.Children.Add(moveDownButton);
      Grid.SetColumn(moveDownButton, 1);
      moveDownButton.Content = "▼";
      moveDownButton.FontSize = 9;
      moveDownButton.Width = 20;
      moveDownButton.Height = 20;
      moveDownButton.Padding = new Thickness(1, 1, 1, 1);
      moveDownButton.HorizontalContentAlignment = HorizontalAlignment.Center;
      ToolTip.SetTip(moveDownButton, Strings.Panel_MoveDownTooltip);
      moveDownButton.Bind(Button.CommandProperty, new Binding("MoveDownCommand"));

      var colorButton = new Button();
      grid.Children.Add(colorButton);
      Grid.SetColumn(colorButton, 2);
      colorButton.Bind(Button.BackgroundProperty, new Binding("ColorBrush"));
      // The 16-pixel size plus the 2-pixel margin on each side fills the 20-pixel column exactly.
      colorButton.Width = 16;
      colorButton.Height = 16;
      colorButton.Padding = new Thickness(0, 0, 0, 0);
      colorButton.Margin = new Thickness(2, 2, 2, 2);
      ToolTip.SetTip(colorButton, Strings.Panel_ChangeColorTooltip);
      colorButton.Bind(Button.CommandProperty, new Binding("ChangeColorCommand"));

      var selectButton = new Button();
      grid.Children.Add(selectButton);
      Grid.SetColumn(selectButton, 3);
      selectButton.Bind(ContentControl.ContentProperty, new Binding("Name"));
      // With no border and left-aligned content, the name reads like a label but still runs
      // SelectCommand when clicked.
      selectButton.Background = new ImmutableSolidColorBrush(0x00FFFFFF);
      selectButton.BorderThickness = new Thickness(0, 0, 0, 0);
      selectButton.HorizontalContentAlignment = HorizontalAlignment.Left;
      selectButton.FontSize = 11;
      ToolTip.SetTip(selectButton, Strings.Panel_SelectLayerTooltip);
      selectButton.Bind(Button.CommandProperty, new Binding("SelectCommand"));

      var visibilityButton = new Button();
      grid.Children.Add(visibilityButton);
      Grid.SetColumn(visibilityButton, 4);
      visibilityButton.FontSize = 10;
      visibilityButton.Width = 22;
      visibilityButton.Height = 20;
      visibilityButton.Padding = new Thickness(2, 1, 2, 1);
      visibilityButton.HorizontalContentAlignment = HorizontalAlignment.Center;
      ToolTip.SetTip(visibilityButton, Strings.Panel_ToggleVisibilityTooltip);
      visibilityButton.Bind(Button.CommandProperty, new Binding("ToggleVisibilityCommand"));

      // Both icons sit on top of each other in one Panel. The negated binding on the second icon
      // makes exactly one of them visible for any boolean IsVisible value.
      var visibilityIcons = new Panel();
      visibilityButton.Content = visibilityIcons;

      var visibleIcon = new TextBlock();
      visibilityIcons.Children.Add(visibleIcon);
      visibleIcon.Text = "●";
      visibleIcon.Bind(Visual.IsVisibleProperty, new Binding("IsVisible"));

      var hiddenIcon = new TextBlock();
      visibilityIcons.Children.Add(hiddenIcon);
      hiddenIcon.Text = "○";
      hiddenIcon.Bind(Visual.IsVisibleProperty, new Binding("!IsVisible"));

      var renameButton = new Button();
      grid.Children.Add(renameButton);
      Grid.SetColumn(renameButton, 5);
      renameButton.Content = "✏";
      renameButton.FontSize = 10;
      renameButton.Width = 22;
      renameButton.Height = 20;
      renameButton.Padding = new Thickness(2, 1, 2, 1);
      renameButton.HorizontalContentAlignment = HorizontalAlignment.Center;
      ToolTip.SetTip(renameButton, Strings.Panel_RenameTooltip);
      renameButton.Bind(Button.CommandProperty, new Binding("RenameCommand"));

      var deleteButton = new Button();
      grid.Children.Add(deleteButton);
      Grid.SetColumn(deleteButton, 6);
      deleteButton.Content = "✕";
      deleteButton.FontSize = 10;
      deleteButton.Width = 22;
      deleteButton.Height = 20;
      deleteButton.Padding = new Thickness(2, 1, 2, 1);
      deleteButton.HorizontalContentAlignment = HorizontalAlignment.Center;
      ToolTip.SetTip(deleteButton, Strings.Panel_DeleteLayerTooltip);
      deleteButton.Bind(Button.CommandProperty, new Binding("DeleteCommand"));

      // The caller receives the root Panel. A button whose bound command reports it cannot execute
      // is disabled by Avalonia.
      return root;
    }
  }
}
