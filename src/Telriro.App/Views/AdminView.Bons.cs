/*
 * Builds one order row for the admin order list in code. The row is a bordered grid that shows the
 * title, a cancelled marker, the time, the short order text and the amount, followed by reprint
 * and cancel buttons. The display values bind to the order item that is the row's DataContext.
 * Every command, and the IstChef flag, is read from the enclosing UserControl's DataContext
 * through AnsichtBindung. Each button passes the row item itself as its command parameter, so the
 * shared view-model commands know which order to act on.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Telriro.App.ViewModels;

namespace Telriro.App.Views;

public sealed partial class AdminView : UserControl
{
    // Zeile einer Bestellung in der Admin-Liste.
    private static Control ErstelleBestellZeile()
    {
        // Resolves the path against the DataContext of the nearest UserControl ancestor. This is
        // how view-model members are reached from inside a row whose own DataContext is a single
        // order.
        static Binding AnsichtBindung(string pfad) => new Binding("DataContext." + pfad)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
        };

        var rahmen = new Border
        {
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(6, 8, 6, 8),
        };
        // The brush follows the Rand resource, looked up from the border's place in the tree, so
        // it changes when that resource changes.
        rahmen.Bind(Border.BorderBrushProperty, rahmen.GetResourceObservable("Rand"));
        // Cancelled orders are dimmed as a whole: the converter turns IstStorniert into the
        // opacity of the border and of everything inside it.
        rahmen.Bind(Visual.OpacityProperty, new Binding("IstStorniert") { Converter = Werte.StorniertDeckkraft });

        // The star column takes whatever width the three fixed columns and the Auto column, sized
        // to the buttons, leave over, and it holds the order text.
        var raster = new Grid { ColumnDefinitions = new ColumnDefinitions("200,110,*,110,Auto") };
        rahmen.Child = raster;

        var kopf = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        raster.Children.Add(kopf);

        var nummer = new TextBlock { FontSize = 17, FontWeight = FontWeight.ExtraBold };
        nummer.Bind(TextBlock.TextProperty, new Binding("Titel"));
        kopf.Children.Add(nummer);

        var storniert = new TextBlock { Text = "storniert", FontSize = 13, FontWeight = FontWeight.Bold };
        storniert.Bind(TextBlock.ForegroundProperty, storniert.GetResourceObservable("Warnung"));
        // The storniert label appears under the title only while IstStorniert is true.
        storniert.Bind(Visual.IsVisibleProperty, new Binding("IstStorniert"));
        kopf.Children.Add(storniert);

        var abholung = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(abholung, 1);
        abholung.Bind(TextBlock.TextProperty, new Binding("Zeit"));
        abholung.Classes.Add("hinweis");
        raster.Children.Add(abholung);

        var bestellt = new TextBlock
        {
            FontSize = 15,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 12, 0),
        };
        Grid.SetColumn(bestellt, 2);
        // Bon.Kurz is a nested path into the order. Long texts end in an ellipsis instead of
        // running into the amount column.
        bestellt.Bind(TextBlock.TextProperty, new Binding("Bon.Kurz"));
        raster.Children.Add(bestellt);

        var summe = new TextBlock
        {
            FontSize = 16,
            FontWeight = FontWeight.Bold,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 0, 14, 0),
        };
        Grid.SetColumn(summe, 3);
        summe.Bind(TextBlock.TextProperty, new Binding("Betrag"));
        raster.Children.Add(summe);

        var aktionen = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        Grid.SetColumn(aktionen, 4);
        raster.Children.Add(aktionen);

        var abholschein = new Button { Content = "Abholschein" };
        abholschein.Classes.Add("aktion");
        abholschein.Classes.Add("klein");
        abholschein.Bind(Button.CommandProperty, AnsichtBindung("NachdruckAbholscheinCommand"));
        // The empty Binding hands the row's order object to the command; the other two buttons do
        // the same.
        abholschein.Bind(Button.CommandParameterProperty, new Binding());
        aktionen.Children.Add(abholschein);

        var alleZettel = new Button { Content = "Alle Zettel" };
        alleZettel.Classes.Add("aktion");
        alleZettel.Classes.Add("klein");
        alleZettel.Bind(Button.CommandProperty, AnsichtBindung("NachdruckAlleCommand"));
        alleZettel.Bind(Button.CommandParameterProperty, new Binding());
        aktionen.Children.Add(alleZettel);

        var stornieren = new Button { MinWidth = 110 };
        stornieren.Classes.Add("aktion");
        stornieren.Classes.Add("klein");
        stornieren.Classes.Add("gefahr");
        // The scharf class is added while StornoScharf is true and removed otherwise, so the
        // item's state can change the button's style.
        stornieren.BindClass("scharf", new Binding("StornoScharf"), null);
        stornieren.Bind(ContentControl.ContentProperty, new Binding("StornoText"));
        stornieren.Bind(Visual.IsVisibleProperty, new Binding("Stornierbar"));
        // Visibility comes from the order, but enabling comes from the view model's IstChef, so
        // the button can be visible yet disabled while IstChef is false.
        stornieren.Bind(InputElement.IsEnabledProperty, AnsichtBindung("IstChef"));
        stornieren.Bind(Button.CommandProperty, AnsichtBindung("StornierenCommand"));
        stornieren.Bind(Button.CommandParameterProperty, new Binding());
        aktionen.Children.Add(stornieren);

        return rahmen;
    }
}
