/*
 * Builds, in code, the buttons that data templates show for deposit entries, given-amount entries
 * and area tabs. Each button's data context is its own entry, so a path-less binding hands the
 * entry itself to the command as its parameter. The command is fetched through FensterBefehl from
 * the enclosing Window's DataContext, while texts, colour, visibility and the "aktiv" class follow
 * the entry's properties through bindings.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Telriro.App.ViewModels;

namespace Telriro.App;

public sealed partial class App : Avalonia.Application
{
    /// <summary>
    /// Pfand-Taste: Bezeichnung fett, darunter gedämpft der Betrag; Höhe aus der
    /// Ressource "PfandHoehe". Befehl vom MainViewModel des Fensters, Parameter ist der Eintrag.
    /// </summary>
    internal static Control ErstellePfandTaste()
    {
        var taste = new Button();
        taste.Classes.Add("pfand");
        // Binding to the resource observable rather than reading the value once lets the height
        // follow later changes to "PfandHoehe".
        taste.Bind(Layoutable.HeightProperty, taste.GetResourceObservable("PfandHoehe"));
        // The command lives on the window's view model, not on the entry, so it is reached by
        // walking up to the ancestor Window; outside a Window the binding finds no source.
        taste.Bind(Button.CommandProperty, FensterBefehl("PfandBuchenCommand"));
        // An empty Binding targets the DataContext itself, so the clicked entry becomes the
        // command parameter.
        taste.Bind(Button.CommandParameterProperty, new Binding());

        var bezeichnung = new TextBlock { FontSize = 15, FontWeight = FontWeight.Bold };
        bezeichnung.Bind(TextBlock.TextProperty, new Binding("Bezeichnung"));
        var betrag = new TextBlock { FontSize = 15, FontWeight = FontWeight.SemiBold, Opacity = 0.7 };
        betrag.Bind(TextBlock.TextProperty, new Binding("BetragText"));

        taste.Content = new StackPanel { Children = { bezeichnung, betrag } };
        return taste;
    }

    /// <summary>Vorlage für die Tasten des gegebenen Betrags.</summary>
    internal static IDataTemplate GegebenVorlage() =>
        new FuncDataTemplate<GegebenTaste>((_, _) => ErstelleGegebenTaste());

    /// <summary>
    /// The template lambda ignores the item because every value arrives through bindings on the
    /// DataContext the template host assigns.
    /// </summary>
    private static Control ErstelleGegebenTaste()
    {
        var taste = new Button();
        taste.Classes.Add("gegeben");
        taste.Bind(ContentControl.ContentProperty, new Binding("Text"));
        taste.Bind(Button.CommandProperty, FensterBefehl("GegebenWaehlenCommand"));
        taste.Bind(Button.CommandParameterProperty, new Binding());
        return taste;
    }

    /// <summary>Vorlage für die Bereichs-Tabs: Farbpunkt, Name und Zähler-Badge.</summary>
    internal static IDataTemplate BereichVorlage() =>
        new FuncDataTemplate<BereichVm>((_, _) => ErstelleBereichTab());

    private static Control ErstelleBereichTab()
    {
        var tab = new Button();
        tab.Classes.Add("tab");
        // The "aktiv" style class is added while Aktiv is true and removed when it turns false.
        tab.BindClass("aktiv", new Binding("Aktiv"), null);
        tab.Bind(Button.CommandProperty, FensterBefehl("BereichWaehlenCommand"));
        tab.Bind(Button.CommandParameterProperty, new Binding());

        var punkt = new Ellipse { Width = 10, Height = 10, VerticalAlignment = VerticalAlignment.Center };
        punkt.Bind(Shape.FillProperty, new Binding("Farbe"));

        var name = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        name.Bind(TextBlock.TextProperty, new Binding("Name"));

        var anzahl = new TextBlock();
        anzahl.Bind(TextBlock.TextProperty, new Binding("Anzahl"));
        var badge = new Border { Child = anzahl };
        badge.Classes.Add("badge");
        // The count badge is hidden whenever HatAnzahl is false, so a tab without a count shows
        // only dot and name.
        badge.Bind(Visual.IsVisibleProperty, new Binding("HatAnzahl"));

        tab.Content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Children = { punkt, name, badge }
        };
        return tab;
    }

    /// <summary>Bindet an einen Befehl des MainViewModel im DataContext des Fensters.</summary>
    private static Binding FensterBefehl(string befehl) => new("DataContext." + befehl)
    {
        RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) }
    };
}
