/*
 * Builds one printer row for the admin printer list: five text fields, a test-print button and a
 * delete button in a seven-column grid, with a status line underneath. The fields and the status
 * bind to the printer item in the row's DataContext. Both commands are reached through
 * ViewModelBefehl on the enclosing UserControl and receive the row item as their parameter.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Media;
using Path = Avalonia.Controls.Shapes.Path;

namespace Telriro.App.Views;

/// <summary>
/// Admin-Maske als UserControl (kein Dialog). Listet die Drucker mit ihren
/// Einstellungen, startet einen Testdruck und löscht einen Drucker.
/// </summary>
public sealed partial class AdminView : UserControl
{
    /// <summary>Zeile eines Druckers: fünf Eingabefelder, Testdruck, Löschen und ein Hinweis.</summary>
    private static Control DruckerZeileErstellen()
    {
        var raster = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("120,180,*,90,90,150,60")
        };

        // TextBox.Text binds two-way by default, so edits in these boxes write straight back into
        // the printer item.
        raster.Children.Add(Feld("Id", 0));
        raster.Children.Add(Feld("Name", 1));
        raster.Children.Add(Feld("Host", 2));
        raster.Children.Add(Feld("Port", 3));
        raster.Children.Add(Feld("Zeichen", 4));

        var testdruck = new Button
        {
            MinHeight = 44,
            Margin = new Thickness(3, 0, 3, 0),
            Content = "Testdruck"
        };
        testdruck.Classes.Add("aktion");
        Grid.SetColumn(testdruck, 5);
        testdruck.Bind(Button.CommandProperty, ViewModelBefehl("TestdruckCommand"));
        // Because the fields write into this same item, the test print uses the values currently
        // typed into the row.
        testdruck.Bind(Button.CommandParameterProperty, new Binding());
        raster.Children.Add(testdruck);

        var kreuz = new Path
        {
            Data = Geometry.Parse("M 0,0 L 12,12 M 12,0 L 0,12"),
            StrokeThickness = 2.5,
            StrokeLineCap = PenLineCap.Round,
            Width = 12,
            Height = 12
        };
        // The cross takes its stroke from the Warnung resource, resolved from its place in the
        // tree.
        kreuz.Bind(Shape.StrokeProperty, kreuz.GetResourceObservable("Warnung"));

        var loeschen = new Button { Content = kreuz };
        loeschen.Classes.Add("rund");
        Grid.SetColumn(loeschen, 6);
        ToolTip.SetTip(loeschen, "Drucker löschen");
        loeschen.Bind(Button.CommandProperty, ViewModelBefehl("DruckerLoeschenCommand"));
        loeschen.Bind(Button.CommandParameterProperty, new Binding());
        raster.Children.Add(loeschen);

        var hinweis = new TextBlock { Margin = new Thickness(6, 2, 0, 0) };
        hinweis.Classes.Add("hinweis");
        hinweis.Bind(TextBlock.TextProperty, new Binding("Status"));
        // IsNotNull hides the line only while Status is null; an empty string still leaves a blank
        // line visible.
        hinweis.Bind(Visual.IsVisibleProperty, new Binding("Status") { Converter = ObjectConverters.IsNotNull });

        // Stacking keeps the hint under the fields, and a hidden hint takes no layout space.
        var zeile = new StackPanel { Margin = new Thickness(0, 4, 0, 4) };
        zeile.Children.Add(raster);
        zeile.Children.Add(hinweis);
        return zeile;
    }

    /// <summary>
    /// Creates a text box in the given column, bound by path to the row item.
    /// </summary>
    private static TextBox Feld(string pfad, int spalte)
    {
        var feld = new TextBox();
        Grid.SetColumn(feld, spalte);
        feld.Bind(TextBox.TextProperty, new Binding(pfad));
        return feld;
    }

    /// <summary>
    /// Reads the command from the nearest UserControl's DataContext rather than from the printer
    /// item.
    /// </summary>
    private static Binding ViewModelBefehl(string befehl) => new($"DataContext.{befehl}")
    {
        RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
    };
}
