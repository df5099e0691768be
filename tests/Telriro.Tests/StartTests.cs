/*
 * Opens the main window headlessly on demo services and puts a food item, a wine, a deposit return
 * and a tendered amount on the order. It then switches through every layout and every admin tab,
 * checking that the matching view appears and still shows both items. TestHilfe.BindingFehler
 * records binding warnings the whole time, and if any were logged the test fails with the distinct
 * messages.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using Telriro.App.ViewModels;
using Telriro.App.Views;

namespace Telriro.Tests;

/// <summary>Die App startet, zeigt alle sechs Layouts und die Verwaltung ohne Binding-Fehler.</summary>
public class StartTests
{
    [AvaloniaFact]
    public async Task Alle_Layouts_und_die_Verwaltung_binden_ohne_Fehler()
    {
        await using var dienste = TestHilfe.Demo();
        var vm = new MainViewModel(dienste);
        var fenster = new MainWindow { DataContext = vm };
        fenster.Show();
        // Clears anything logged while the window was created, so only warnings from the actions
        // below count.
        TestHilfe.BindingFehler.Leeren();

        // Etwas auf dem Bon, damit die Bonzeilen, Gegeben-Tasten und Badges entstehen.
        var wein = vm.Weine!.Gruppen[0].Varianten[1];
        vm.TippenCommand.Execute(vm.Essen!.Gruppen[0].Haupt);
        vm.TippenCommand.Execute(wein);
        vm.PfandBuchenCommand.Execute(vm.PfandArtikel.First(p => p.Zurueck));
        vm.GegebenWaehlenCommand.Execute(vm.GegebenVorschlaege[1]);

        foreach (var wahl in vm.Layouts)
        {
            vm.LayoutWaehlenCommand.Execute(wahl);
            TestHilfe.Abarbeiten();
            fenster.UpdateLayout();
            var layout = fenster.FindControl<ContentControl>("LayoutHost")!.Content as UserControl;
            Assert.NotNull(layout);
            // Each layout's view type name contains the short code of its choice.
            Assert.Contains(wahl.Kurz, layout!.GetType().Name);
            // Jede Ansicht zeigt die Kacheln und den Bon mit beiden Artikeln.
            Assert.Contains(fenster.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == "Käsebrot");
            Assert.Contains(fenster.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == "Grüner Veltliner 0,25 l");
        }

        // Saves the order without a pager before opening the administration, so the receipt and
        // statistics tabs have data to show.
        vm.AbschliessenCommand.Execute(null);
        vm.PagerOhneCommand.Execute(null);
        vm.VerwaltungOeffnenCommand.Execute(null);
        TestHilfe.Abarbeiten();
        foreach (var tab in new[] { "statistik", "bons", "artikel", "drucker", "einstellungen" })
        {
            vm.Admin!.TabWaehlenCommand.Execute(tab);
            TestHilfe.Abarbeiten();
            fenster.UpdateLayout();
            Assert.Single(fenster.GetVisualDescendants().OfType<AdminView>());
        }

        Assert.True(TestHilfe.BindingFehler.Meldungen.Count == 0,
            string.Join("\n", TestHilfe.BindingFehler.Meldungen.Distinct()));
        fenster.Close();
    }
}
