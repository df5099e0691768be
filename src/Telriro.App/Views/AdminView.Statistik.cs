/*
 * Supplies two data templates for the admin view: a switch button and a metric row with a bar.
 * Neither template uses its arguments; the item that the items control assigns as DataContext
 * feeds every binding. The switch button calls TagAuswaehlenCommand on the enclosing UserControl's
 * DataContext and passes its own item. ErstelleWerttext places the metric row's text cells,
 * setting a font only when one is given.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace Telriro.App.Views;

public sealed partial class AdminView : UserControl
{
    /// <summary>
    /// Vorlage für einen Umschaltknopf einer Ansicht.
    /// </summary>
    public static FuncDataTemplate<object> Ansichtsknopfvorlage { get; } =
        new((_, _) => ErstelleAnsichtsknopf());

    /// <summary>
    /// Vorlage für eine Kennzahlzeile mit Balken.
    /// </summary>
    public static FuncDataTemplate<object> Kennzahlzeilenvorlage { get; } =
        new((_, _) => ErstelleKennzahlzeile());

    private static Control ErstelleAnsichtsknopf()
    {
        var knopf = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 3, 0, 3),
            CornerRadius = new CornerRadius(12)
        };
        knopf.Classes.Add("tab");
        // The aktiv class is on while the item's Gewaehlt is true, which marks the chosen entry.
        knopf.BindClass("aktiv", new Binding("Gewaehlt"), null);
        knopf.Bind(ContentControl.ContentProperty, new Binding("Text"));
        knopf.Bind(Button.CommandProperty, new Binding("DataContext.TagAuswaehlenCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(UserControl)
            }
        });
        // The item itself is the parameter, which tells the command which entry was picked.
        knopf.Bind(Button.CommandParameterProperty, new Binding());
        return knopf;
    }

    private static Control ErstelleKennzahlzeile()
    {
        var zeile = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,140,80,340,120"),
            Height = 40
        };

        zeile.Children.Add(ErstelleWerttext("Bezeichnung", 0, 16, FontWeight.SemiBold));

        // Null for size and weight leaves those values to the hinweis class style.
        var hinweis = ErstelleWerttext("Hinweis", 1, null, null);
        hinweis.Classes.Add("hinweis");
        zeile.Children.Add(hinweis);

        zeile.Children.Add(ErstelleWerttext("Anzahl", 2, 16, FontWeight.ExtraBold));

        var balken = new Border
        {
            Height = 14,
            CornerRadius = new CornerRadius(7),
            Opacity = 0.85,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        Grid.SetColumn(balken, 3);
        balken.Bind(Border.BackgroundProperty, balken.GetResourceObservable("Akzent"));
        // The width is taken directly from Balkenbreite, and the left alignment makes the bar grow
        // from the left edge of its column.
        balken.Bind(Layoutable.WidthProperty, new Binding("Balkenbreite"));
        zeile.Children.Add(balken);

        var umsatz = ErstelleWerttext("Umsatz", 4, 16, FontWeight.Bold);
        umsatz.HorizontalAlignment = HorizontalAlignment.Right;
        zeile.Children.Add(umsatz);

        return zeile;
    }

    private static TextBlock ErstelleWerttext(string pfad, int spalte, double? schriftgroesse, FontWeight? schriftstaerke)
    {
        var text = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(6, 0, 6, 0)
        };
        // Sets font size and weight only when given, because a local value takes precedence over
        // style setters such as the hinweis class.
        if (schriftgroesse is double groesse)
        {
            text.FontSize = groesse;
        }
        if (schriftstaerke is FontWeight staerke)
        {
            text.FontWeight = staerke;
        }
        Grid.SetColumn(text, spalte);
        text.Bind(TextBlock.TextProperty, new Binding(pfad));
        return text;
    }
}
