/*
 * Builds one print-route grid row in code: a category choice, printer-id and slip-title boxes, a
 * per-piece checkbox and a round delete button. The row controls bind to the route item itself, while
 * the category list and the delete command come from the enclosing view's DataContext through
 * ViewModelBinding.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Path = Avalonia.Controls.Shapes.Path;

namespace Telriro.App.Views;

public sealed partial class AdminView : UserControl
{
    private static Control AusgabeZeileErstellen()
    {
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("140,160,*,110,60"),
            Margin = new Thickness(0, 4, 0, 4)
        };

        var category = new ComboBox();
        category.Bind(ItemsControl.ItemsSourceProperty, ViewModelBinding("KategorieCodes"));
        category.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("Kategorie"));
        row.Children.Add(category);

        var printer = new TextBox();
        Grid.SetColumn(printer, 1);
        printer.Bind(TextBox.TextProperty, new Binding("DruckerId"));
        row.Children.Add(printer);

        var description = new TextBox();
        Grid.SetColumn(description, 2);
        description.Bind(TextBox.TextProperty, new Binding("Titel"));
        row.Children.Add(description);

        var perPiece = new CheckBox { HorizontalAlignment = HorizontalAlignment.Center };
        Grid.SetColumn(perPiece, 3);
        perPiece.Bind(ToggleButton.IsCheckedProperty, new Binding("JeStueck"));
        row.Children.Add(perPiece);

        var delete = new Button();
        Grid.SetColumn(delete, 4);
        delete.Classes.Add("rund");
        ToolTip.SetTip(delete, "Ausgabe löschen");
        delete.Bind(Button.CommandProperty, ViewModelBinding("AusgabeLoeschenCommand"));
        // An empty Binding passes the row's own route item as the parameter, which tells the
        // shared command which entry to delete.
        delete.Bind(Button.CommandParameterProperty, new Binding());

        var cross = new Path
        {
            Data = Geometry.Parse("M 0,0 L 12,12 M 12,0 L 0,12"),
            StrokeThickness = 2.5,
            StrokeLineCap = PenLineCap.Round,
            Width = 12,
            Height = 12
        };
        // The stroke tracks the Warnung resource, resolved from the path's place in the tree.
        cross.Bind(Shape.StrokeProperty, cross.GetResourceObservable("Warnung"));
        delete.Content = cross;
        row.Children.Add(delete);

        return row;
    }

    /// <summary>
    /// Reads from the nearest UserControl's DataContext, because each row's own DataContext is a
    /// single route, not the view model.
    /// </summary>
    private static Binding ViewModelBinding(string property) => new($"DataContext.{property}")
    {
        RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
    };
}
