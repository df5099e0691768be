/*
 * BuildKarte builds one tile
 * control in code that serves both dishes and groups by switching visibility through bindings.
 */
using System;
using System.IO;
using System.Net.Http;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Telriro.App.ViewModels;

namespace Telriro.App;

public sealed partial class App : Avalonia.Application
{
    private static Control BuildKarte()
    {
        var panel = new Panel();
        // The height follows the KartenHoehe resource through an observable, so a change to that
        // resource resizes the tile.
        panel.Bind(Layoutable.HeightProperty, panel.GetResourceObservable("KartenHoehe"));

        // The dish button and the group border share one Panel and overlap; Einzeln and
        // HatGroessen decide which of them is visible.
        var artikelKnopf = new Button();
        panel.Children.Add(artikelKnopf);
        artikelKnopf.Classes.Add("karte");
        artikelKnopf.BindClass("ausverkauft", new Binding("Haupt.Ausverkauft"), null);
        artikelKnopf.Bind(Visual.IsVisibleProperty, new Binding("Einzeln"));
        // The tile's data context is the item, so the command is looked up on the enclosing
        // window's data context and receives the item's Haupt as its parameter.
        artikelKnopf.Bind(Button.CommandProperty, new Binding("DataContext.TippenCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) }
        });
        artikelKnopf.Bind(Button.CommandParameterProperty, new Binding("Haupt"));

        var inhalt = new Grid { RowDefinitions = new RowDefinitions("*,Auto") };
        artikelKnopf.Content = inhalt;

        var name = new TextBlock();
        inhalt.Children.Add(name);
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        name.Classes.Add("kartenname");

        // The price column takes the spare width, while the remaining-stock and badge boxes size
        // to their text at the right edge.
        var fuss = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto") };
        inhalt.Children.Add(fuss);
        Grid.SetRow(fuss, 1);

        var preis = new TextBlock();
        fuss.Children.Add(preis);
        preis.Bind(TextBlock.TextProperty, new Binding("Haupt.Preis"));
        preis.Classes.Add("kartenpreis");
        preis.VerticalAlignment = VerticalAlignment.Bottom;

        var rest = new Border();
        fuss.Children.Add(rest);
        Grid.SetColumn(rest, 1);
        rest.Classes.Add("rest");
        rest.Bind(Visual.IsVisibleProperty, new Binding("Haupt.HatRest"));
        rest.Margin = new Thickness(0, 0, 6, 0);
        var restText = new TextBlock();
        rest.Child = restText;
        restText.Bind(TextBlock.TextProperty, new Binding("Haupt.RestText"));

        var badge = new Border();
        fuss.Children.Add(badge);
        Grid.SetColumn(badge, 2);
        badge.Classes.Add("badge");
        badge.Bind(Visual.IsVisibleProperty, new Binding("Haupt.Gewaehlt"));
        var badgeText = new TextBlock();
        badge.Child = badgeText;
        badgeText.Bind(TextBlock.TextProperty, new Binding("Haupt.Menge"));

        // It is added after the other content and spans both rows, so when Haupt.Ausverkauft is true
        // the sold-out overlay is drawn over the whole tile.
        var ausverkauft = new Border();
        inhalt.Children.Add(ausverkauft);
        Grid.SetRowSpan(ausverkauft, 2);
        ausverkauft.Classes.Add("ausverkauft");
        ausverkauft.Bind(Visual.IsVisibleProperty, new Binding("Haupt.Ausverkauft"));
        ausverkauft.Child = new TextBlock { Text = "AUSVERKAUFT" };

        var gruppe = new Border();
        panel.Children.Add(gruppe);
        gruppe.Classes.Add("karte");
        gruppe.Bind(Visual.IsVisibleProperty, new Binding("HatGroessen"));

        var gruppenInhalt = new Grid { RowDefinitions = new RowDefinitions("*,Auto") };
        gruppe.Child = gruppenInhalt;

        var kopf = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            VerticalAlignment = VerticalAlignment.Top
        };
        gruppenInhalt.Children.Add(kopf);

        var punkt = new Ellipse { Width = 10, Height = 10 };
        kopf.Children.Add(punkt);
        punkt.Bind(Shape.FillProperty, new Binding("Farbe"));
        punkt.VerticalAlignment = VerticalAlignment.Center;

        var gruppenName = new TextBlock();
        kopf.Children.Add(gruppenName);
        gruppenName.Bind(TextBlock.TextProperty, new Binding("Name"));
        gruppenName.Classes.Add("kartenname");

        var varianten = new ItemsControl();
        gruppenInhalt.Children.Add(varianten);
        Grid.SetRow(varianten, 1);
        varianten.Bind(ItemsControl.ItemsSourceProperty, new Binding("Varianten"));
        varianten.Margin = new Thickness(0, 8, 0, 0);
        // Each variant list gets its panel from BuildKachelPanel, and each VarianteVm item gets
        // a fresh control from BuildArtikelKachel, which ignores the data arguments.
        varianten.ItemsPanel = new FuncTemplate<Panel?>(BuildKachelPanel);
        varianten.ItemTemplate = new FuncDataTemplate<VarianteVm>((_, _) => BuildArtikelKachel());

        return panel;
    }
}
