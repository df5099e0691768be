/*
 * Builds, in code, the editable row used as the item template for each article in the admin view's
 * article list. The row's DataContext is the single article item, so its text boxes and check box
 * bind straight to that item. The category choices and the delete command come from the enclosing
 * UserControl's DataContext instead.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Path = Avalonia.Controls.Shapes.Path;

namespace Telriro.App.Views
{
    public sealed partial class AdminView : UserControl
    {
        private static Control ArtikelZeileErstellen()
        {
            // The seven column widths match the header grid of the article card
            // (80,*,110,120,90,80,60), so each field sits under its header; changing one means
            // changing both.
            var artikelZeile = new Grid
            {
                Margin = new Thickness(0, 4, 0, 4),
                ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(GridLength.Parse("80")),
                    new ColumnDefinition(GridLength.Parse("1*")),
                    new ColumnDefinition(GridLength.Parse("110")),
                    new ColumnDefinition(GridLength.Parse("120")),
                    new ColumnDefinition(GridLength.Parse("90")),
                    new ColumnDefinition(GridLength.Parse("80")),
                    new ColumnDefinition(GridLength.Parse("60"))
                }
            };
            // No column is set, so the number box lands in column 0.
            artikelZeile.Children.Add(new TextBox
            {
                [!TextBox.TextProperty] = new Binding("Nummer"),
            });
            artikelZeile.Children.Add(new TextBox
            {
                [Grid.ColumnProperty] = 1,
                [!TextBox.TextProperty] = new Binding("Name"),
            });
            artikelZeile.Children.Add(new TextBox
            {
                [Grid.ColumnProperty] = 2,
                [!TextBox.TextProperty] = new Binding("Preis"),
                HorizontalContentAlignment = HorizontalAlignment.Right,
            });
            // The choices come from the view's own DataContext, found through the nearest
            // UserControl ancestor, because the row's DataContext is the article and has no
            // category list. The chosen code is written back to the article's Kategorie.
            artikelZeile.Children.Add(new ComboBox
            {
                [Grid.ColumnProperty] = 3,
                [!ItemsControl.ItemsSourceProperty] = new Binding("DataContext.KategorieCodes")
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) },
                },
                [!SelectingItemsControl.SelectedItemProperty] = new Binding("Kategorie"),
            });
            artikelZeile.Children.Add(new TextBox
            {
                [Grid.ColumnProperty] = 4,
                [!TextBox.TextProperty] = new Binding("Position"),
            });
            artikelZeile.Children.Add(new CheckBox
            {
                [Grid.ColumnProperty] = 5,
                [!ToggleButton.IsCheckedProperty] = new Binding("MitPfand"),
                HorizontalAlignment = HorizontalAlignment.Center,
            });

            // Draws an X from two diagonal strokes inside a 12 by 12 box.
            var kreuz = new Path
            {
                Data = Geometry.Parse("M 0,0 L 12,12 M 12,0 L 0,12"),
                StrokeThickness = 2.5,
                StrokeLineCap = PenLineCap.Round,
                Width = 12,
                Height = 12,
            };
            // The stroke is bound to the "Warnung" resource as an observable, so it follows that
            // resource if it changes.
            kreuz.Bind(Shape.StrokeProperty, kreuz.GetResourceObservable("Warnung"));

            // The command also comes from the view's DataContext. The empty Binding passes the
            // row's own article as the parameter, so the command knows which item to remove.
            artikelZeile.Children.Add(new Button
            {
                [Grid.ColumnProperty] = 6,
                [ToolTip.TipProperty] = "Artikel löschen",
                [!Button.CommandProperty] = new Binding("DataContext.ArtikelLoeschenCommand")
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) },
                },
                [!Button.CommandParameterProperty] = new Binding(),
                Content = kreuz,
                Classes =
                {
                    "rund"
                },
            });
            return artikelZeile;
        }
    }
}
