/*
 * Builds, in code, the row of article tiles and the receipt-line template. The panel sets the
 * tiles out in one row of equal cells. Each tile is a button bound to its article item, and
 * tapping it runs the window's command with that item as the parameter.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Telriro.App.ViewModels;

namespace Telriro.App;

public sealed partial class App : Application
{
    private static Panel BuildKachelPanel()
    {
        // With Rows fixed at 1 and no Columns set, every tile shares a single row of equal-width
        // cells, so adding articles narrows each tile.
        return new UniformGrid { Rows = 1 };
    }

    private static Control BuildArtikelKachel()
    {
        var button = new Button();
        button.Classes.Add("chip");
        // The "gewaehlt" and "ausverkauft" classes switch on and off with the item's flags, so
        // styles can target those states.
        button.BindClass("gewaehlt", new Binding("Gewaehlt"), null);
        button.BindClass("ausverkauft", new Binding("Ausverkauft"), null);
        // The tile's own DataContext is the article, so this binding climbs to the enclosing
        // Window and reads the command from the Window's DataContext.
        button.Bind(Button.CommandProperty, new Binding("DataContext.TippenCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(Window)
            }
        });
        // A binding with no path passes the whole article as the command parameter.
        button.Bind(Button.CommandParameterProperty, new Binding());

        var inhalt = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
        button.Content = inhalt;

        var name = new TextBlock
        {
            FontSize = 11,
            FontWeight = FontWeight.SemiBold,
            Opacity = 0.75,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        name.Bind(TextBlock.TextProperty, new Binding("Bezeichnung"));
        inhalt.Children.Add(name);

        // Price and sold-out text overlap in one Panel cell, and their opposite IsVisible bindings
        // show exactly one of them.
        var preisBereich = new Panel();
        inhalt.Children.Add(preisBereich);

        var preis = new TextBlock
        {
            FontSize = 15,
            FontWeight = FontWeight.ExtraBold,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        preis.Bind(TextBlock.TextProperty, new Binding("Preis"));
        preis.Bind(Visual.IsVisibleProperty, new Binding("!Ausverkauft"));
        preisBereich.Children.Add(preis);

        var ausverkauft = new TextBlock
        {
            Text = "aus",
            FontSize = 13,
            FontWeight = FontWeight.ExtraBold,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        ausverkauft.Bind(Visual.IsVisibleProperty, new Binding("Ausverkauft"));
        preisBereich.Children.Add(ausverkauft);

        var bestand = new TextBlock
        {
            FontSize = 10,
            FontWeight = FontWeight.Bold,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        bestand.Bind(TextBlock.TextProperty, new Binding("RestText"));
        bestand.Bind(Visual.IsVisibleProperty, new Binding("HatRest"));
        inhalt.Children.Add(bestand);

        return button;
    }

    private static IDataTemplate BuildBonZeileTemplate()
    {
        // The lambda ignores both arguments, so every receipt line gets its content from
        // BonzeileErstellen alone.
        return new FuncDataTemplate<BonZeile>((zeile, _) => BonzeileErstellen());
    }
}
