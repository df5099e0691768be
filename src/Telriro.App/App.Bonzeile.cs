/*
 * Builds the visual pieces for list items in code: a receipt row with name, hint, quantity stepper
 * and amount, and a status pill for a printer item. Each part binds to its own item's properties
 * by name. The stepper buttons instead reach up to the enclosing window's data context for their
 * commands and pass the row's item as the parameter. Data templates wrap the builders so that
 * every DruckerAnzeige or PfandTaste item gets a fresh control tree, with the look left to style
 * classes.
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
    private static Control BonzeileErstellen()
    {
        var zeile = new Border();
        zeile.Classes.Add("bonzeile");

        // The texts take the leftover width of column 0, since they get no Grid.SetColumn. The
        // stepper and the amount size to their content in columns 1 and 2.
        var raster = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
            RowDefinitions = new RowDefinitions("Auto,Auto"),
        };
        zeile.Child = raster;

        var texte = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        raster.Children.Add(texte);

        var titel = new TextBlock { FontSize = 17, FontWeight = FontWeight.Bold, TextWrapping = TextWrapping.Wrap };
        titel.Bind(TextBlock.TextProperty, new Binding("Name"));
        texte.Children.Add(titel);

        var hinweis = new TextBlock { FontSize = 13 };
        hinweis.Bind(TextBlock.TextProperty, new Binding("Info"));
        // The foreground comes from a resource observable rather than a one-time lookup, so the
        // colour follows changes to the "Text2" resource.
        hinweis.Bind(TextBlock.ForegroundProperty, hinweis.GetResourceObservable("Text2"));
        texte.Children.Add(hinweis);

        var stepper = new Border { Margin = new Thickness(10, 0, 10, 0) };
        stepper.Classes.Add("stepper");
        Grid.SetColumn(stepper, 1);
        raster.Children.Add(stepper);

        var knoepfe = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        stepper.Child = knoepfe;

        // The insertion order sets the left-to-right layout: minus, quantity, plus, then remove.
        knoepfe.Children.Add(StepperKnopf("−", "MinusCommand"));

        var menge = new TextBlock
        {
            FontSize = 17,
            FontWeight = FontWeight.ExtraBold,
            MinWidth = 26,
            TextAlignment = TextAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        menge.Bind(TextBlock.TextProperty, new Binding("Menge"));
        knoepfe.Children.Add(menge);

        knoepfe.Children.Add(StepperKnopf("+", "PlusCommand"));
        knoepfe.Children.Add(StepperKnopf("×", "EntfernenCommand"));

        var betrag = new TextBlock
        {
            FontSize = 17,
            FontWeight = FontWeight.ExtraBold,
            MinWidth = 80,
            TextAlignment = TextAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
        };
        betrag.Bind(TextBlock.TextProperty, new Binding("Summe"));
        Grid.SetColumn(betrag, 2);
        raster.Children.Add(betrag);

        return zeile;
    }

    /// <summary>
    /// The row's DataContext is the item itself, so the command is looked up on the nearest
    /// ancestor Window's DataContext. The empty binding passes the item as CommandParameter, which
    /// lets one command serve every row. Outside a Window, the command binding finds no source.
    /// </summary>
    private static Button StepperKnopf(string zeichen, string befehl)
    {
        var knopf = new Button { Content = zeichen };
        knopf.Classes.Add("rund");
        knopf.Bind(Button.CommandProperty, new Binding($"DataContext.{befehl}")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) },
        });
        knopf.Bind(Button.CommandParameterProperty, new Binding());
        return knopf;
    }

    /// <summary>
    /// The template only matches DruckerAnzeige items. The builder ignores its arguments because
    /// the bindings resolve through the DataContext that the presenter sets.
    /// </summary>
    private static IDataTemplate DruckerAnzeigeVorlage() =>
        new FuncDataTemplate<DruckerAnzeige>((_, _) => DruckerPilleErstellen());

    private static Control DruckerPilleErstellen()
    {
        var pille = new Border();
        pille.Classes.Add("pille");
        // The "fehler" class is toggled on the pill and on its dot while Fehler is true, so styles
        // can recolour both.
        pille.BindClass("fehler", new Binding("Fehler"), null!);

        var inhalt = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7 };
        pille.Child = inhalt;

        var punkt = new Ellipse { Width = 8, Height = 8, VerticalAlignment = VerticalAlignment.Center };
        punkt.Classes.Add("punkt");
        punkt.BindClass("fehler", new Binding("Fehler"), null!);
        inhalt.Children.Add(punkt);

        var name = new TextBlock { FontSize = 14, FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center };
        name.Bind(TextBlock.TextProperty, new Binding("Text"));
        inhalt.Children.Add(name);

        return pille;
    }

    private static IDataTemplate PfandTasteVorlage() =>
        new FuncDataTemplate<PfandTaste>((_, _) => ErstellePfandTaste());
}
