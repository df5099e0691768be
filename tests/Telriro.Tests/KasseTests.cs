/*
 * Drives the checkout through MainViewModel commands on demo services from TestHilfe. It checks
 * receipt lines, totals, tendered-amount suggestions, change, the pager dialog, saving, stock
 * limits and layout persistence, by reading the view-model text properties and afterwards the
 * journal. The Kasse tests depend on the demo catalogue's order: the first food group's main
 * variant is a 4,50 € bread with a 3,00 € plate deposit, and the second variant of the first wine
 * group is a 5,90 € wine with a 2,00 € glass deposit. KernTests below checks the core types
 * Bestellung, Rechner, Gruppen, Katalog, Bestand, KatalogCsv and Raster directly, comparing the
 * new values their operations return.
 */
using Avalonia.Headless.XUnit;
using Telriro.App.ViewModels;
using Telriro.Core.Bestellungen;
using Telriro.Core.Daten;
using Telriro.Core.Katalog;

namespace Telriro.Tests;

/// <summary>Die Kassenjobs über MainViewModel und AppDienste auf dem echten Journal.</summary>
public class KasseTests
{
    /// <summary>
    /// Returns the view model with the two variants the Kasse tests tap. Both catalogue sections
    /// are null-forgiven, so a demo catalogue without a food or wine group, or with fewer than two
    /// wine variants, fails right here.
    /// </summary>
    private static (MainViewModel Vm, VarianteVm Brot, VarianteVm Wein) Kasse(App.Dienste.AppDienste dienste)
    {
        var vm = new MainViewModel(dienste);
        return (vm, vm.Essen!.Gruppen[0].Haupt, vm.Weine!.Gruppen[0].Varianten[1]);
    }

    [AvaloniaFact]
    public async Task Bestellen_mit_Pfand_bezahlen_und_mit_Pager_abschliessen()
    {
        // await using disposes the demo services, including the journal, when the test ends.
        await using var dienste = TestHilfe.Demo();
        var (vm, brot, wein) = Kasse(dienste);

        // Two taps on the same variant merge into one position of quantity 2, and each bread
        // brings its plate deposit.
        vm.TippenCommand.Execute(brot);
        vm.TippenCommand.Execute(brot);
        vm.TippenCommand.Execute(wein);
        // Picks the return key for the glass deposit so that it offsets the glass charged with the
        // wine; Single throws unless the demo offers exactly one such key.
        vm.PfandBuchenCommand.Execute(vm.PfandArtikel.Single(p => p.Zurueck && p.Bezeichnung.StartsWith("Pfand Glas")));

        Assert.Equal(2, brot.Menge);
        // Only three lines remain because the charged glass and the returned glass cancel out, so
        // no glass line is shown.
        Assert.Equal(["Käsebrot", "Grüner Veltliner 0,25 l", "Pfand Teller"], vm.Zeilen.Select(z => z.Name));
        // 2 × 4,50 + 5,90 + 2 × 3,00 Teller; Glas: 1 mit dem Wein, 1 zurück → 0
        Assert.Equal("20,90 €", vm.SummeText);
        // The first suggestion is the exact amount, followed by round amounts above 20,90 €.
        Assert.Equal(["Passend", "25 €", "30 €", "40 €"], vm.GegebenVorschlaege.Select(g => g.Text));

        // Index 1 is the 25 € suggestion, so the change is 25,00 − 20,90 = 4,10 €.
        vm.GegebenWaehlenCommand.Execute(vm.GegebenVorschlaege[1]);
        Assert.Equal("4,10 €", vm.RueckgeldText);
        Assert.True(vm.HatRueckgeld);

        // Mit Essen und ohne Pager fragt die Kasse erst nach dem Pager.
        vm.AbschliessenCommand.Execute(null);
        Assert.True(vm.PagerOffen);
        // Pager digits are entered as separate keys; "0" then "7" is stored as pager 7, as the
        // journal check at the end confirms.
        vm.PagerTasteCommand.Execute("0");
        vm.PagerTasteCommand.Execute("7");
        vm.PagerOkCommand.Execute(null);

        // After a successful save the message names the saved number, the next receipt number
        // advances, and the order, the pager and the quantities on the tiles are all reset.
        Assert.Equal("Nr. 1 gespeichert – wird gedruckt", vm.Meldung);
        Assert.Equal("Nr. 2", vm.BonnummerText);
        Assert.True(vm.IstLeer);
        Assert.Null(vm.Pager);
        Assert.Equal(0, brot.Menge);
        // LetzteBons(10) must hold exactly one receipt, carrying number 1, pager 7 and the 20,90
        // total computed above.
        var bon = Assert.Single(dienste.LetzteBons(10));
        Assert.Equal((1, 7, 20.90m), (bon.Nummer, bon.Pager, bon.Gesamt));
    }

    [AvaloniaFact]
    public async Task Bonzeilen_Pfandtasten_Rueckgaengig_und_Leeren()
    {
        await using var dienste = TestHilfe.Demo();
        var (vm, brot, wein) = Kasse(dienste);
        vm.TippenCommand.Execute(brot);
        // Plus and Minus act on a receipt line; going from quantity 2, two Minus presses remove
        // the line and leave the order empty.
        vm.PlusCommand.Execute(vm.Zeilen[0]);
        Assert.Equal(2, vm.Zeilen[0].Menge);
        vm.MinusCommand.Execute(vm.Zeilen[0]);
        vm.MinusCommand.Execute(vm.Zeilen[0]);
        Assert.True(vm.IstLeer);

        vm.TippenCommand.Execute(wein);
        vm.TippenCommand.Execute(brot);
        // Entfernen nimmt die ganze Position; auf Pfandzeilen wirkt es nicht.
        vm.EntfernenCommand.Execute(vm.Zeilen.Single(z => z.Name == "Pfand Teller"));
        // After the wine, Zeilen[1] is the bread; removing it also takes away its plate line,
        // which leaves the wine and its glass.
        vm.EntfernenCommand.Execute(vm.Zeilen[1]);
        Assert.Equal(["Grüner Veltliner 0,25 l", "Pfand Glas"], vm.Zeilen.Select(z => z.Name));

        // Minus auf einer berechneten Pfandzeile bucht eine Rückgabe: die Zeile verschwindet.
        vm.MinusCommand.Execute(vm.Zeilen[1]);
        // A single line is left because the charged glass and the booked return cancel out.
        Assert.Single(vm.Zeilen);
        // With no charged glass left to offset, the return key now adds a separate line at index 1
        // that is flagged Zurueck.
        vm.PfandBuchenCommand.Execute(vm.PfandArtikel.Single(p => p.Zurueck && p.Bezeichnung.StartsWith("Pfand Glas")));
        var zurueck = vm.Zeilen[1];
        Assert.Equal(("Zurück: Pfand Glas", true), (zurueck.Name, zurueck.Zurueck));
        // Plus on the return line adds one more return, so the Minus press, the key and this Plus
        // make three returned glasses.
        vm.PlusCommand.Execute(zurueck);
        Assert.Equal("1,90 €", vm.SummeText);    // 5,90 + 2,00 − 3 × 2,00 Pfand

        // Each undo reverts the most recent step. Undoing the Plus and the key leaves only the
        // return from Minus, so the total is 5,90 + 2,00 − 2,00 = 5,90 €.
        vm.RueckgaengigCommand.Execute(null);
        vm.RueckgaengigCommand.Execute(null);
        Assert.Equal("5,90 €", vm.SummeText);

        // The first Leeren only arms a confirmation; the order is cleared only when Leeren is
        // pressed twice with no change in between.
        vm.LeerenCommand.Execute(null);
        Assert.True(vm.LeerenBestaetigen);
        vm.TippenCommand.Execute(brot);          // jede Änderung entschärft
        Assert.False(vm.LeerenBestaetigen);
        vm.LeerenCommand.Execute(null);
        // Second press in a row, so this one clears the order.
        vm.LeerenCommand.Execute(null);
        Assert.True(vm.IstLeer);
    }

    [AvaloniaFact]
    public async Task Gegeben_ueber_Ziffern_fehlt_und_wird_bei_Aenderung_geloescht()
    {
        await using var dienste = TestHilfe.Demo();
        var (vm, brot, _) = Kasse(dienste);
        vm.TippenCommand.Execute(brot);          // 4,50 + 3,00 Teller
        // The key sequence ends at 5,00 €, because "‹" removes the last digit and the following
        // "0" puts it back.
        foreach (var t in new[] { "0", "5", "00", "‹", "0" })
            vm.GegebenZifferCommand.Execute(t);
        Assert.Equal("gegeben 5,00 €", vm.GegebenText);
        // The order costs 7,50 €, so tendering 5,00 € leaves 2,50 € missing, shown with "fehlt"
        // and with RueckgeldFehlt set.
        Assert.Equal("fehlt 2,50 €", vm.RueckgeldText);
        Assert.True(vm.RueckgeldFehlt);

        // Any change to the order discards the tendered amount, so the change display falls back
        // to the dash.
        vm.TippenCommand.Execute(brot);
        Assert.Equal("–", vm.RueckgeldText);
        Assert.False(vm.HatRueckgeld);
    }

    [AvaloniaFact]
    public async Task Ohne_Pager_speichern_und_Fehler_behaelt_die_Bestellung()
    {
        // Not await using, because the test disposes the services itself halfway through so that
        // saving fails.
        var dienste = TestHilfe.Demo();
        var (vm, brot, wein) = Kasse(dienste);
        vm.TippenCommand.Execute(wein);
        vm.AbschliessenCommand.Execute(null);    // ohne Essen: kein Pager-Dialog
        Assert.False(vm.PagerOffen);
        // The drinks-only order was saved at once as number 1, so the next number is 2.
        Assert.Equal("Nr. 2", vm.BonnummerText);

        // Bread is food, so closing opens the pager dialog, which is then cancelled.
        vm.TippenCommand.Execute(brot);
        vm.AbschliessenCommand.Execute(null);
        vm.PagerAbbrechenCommand.Execute(null);
        vm.PagerOeffnenCommand.Execute(null);    // abgebrochen: der Pager allein speichert nichts
        // Confirming the pager without any digits after the cancel does not save the order.
        vm.PagerOkCommand.Execute(null);
        Assert.False(vm.IstLeer);

        await dienste.DisposeAsync();             // das Journal ist zu: Speichern scheitert
        vm.AbschliessenCommand.Execute(null);
        // Choosing no pager attempts the save on the closed journal.
        vm.PagerOhneCommand.Execute(null);
        Assert.StartsWith("Nicht gespeichert, nichts gedruckt: ", vm.Meldung);
        Assert.True(vm.MeldungIstFehler);
        // A failed save keeps everything: the next number stays at 2 and the bread tile still
        // shows quantity 1.
        Assert.Equal("Nr. 2", vm.BonnummerText);
        Assert.Equal(1, brot.Menge);
    }

    [AvaloniaFact]
    public async Task Bestand_setzen_begrenzt_Verkauf_zaehlt_ab_und_ausverkauft_sperrt()
    {
        await using var dienste = TestHilfe.Demo();
        var (vm, brot, wein) = Kasse(dienste);
        // In stock mode a tap on a tile opens the stock editor for that item instead of adding it
        // to the order.
        vm.BestandModusUmschaltenCommand.Execute(null);
        vm.TippenCommand.Execute(brot);
        Assert.True(vm.BestandOffen);
        // "unbegrenzt" is what the editor shows before any digit is entered, meaning no limit is
        // set.
        Assert.Equal("unbegrenzt", vm.BestandEingabeAnzeige);
        vm.BestandZifferCommand.Execute("2");
        // Sets the bread stock to 2.
        vm.BestandUebernehmenCommand.Execute(null);
        // Tapping the wine moves the editor to it, and Ausverkauft marks the wine as sold out.
        vm.TippenCommand.Execute(wein);
        vm.BestandAusverkauftCommand.Execute(null);
        vm.BestandModusUmschaltenCommand.Execute(null);
        // Stock changes reach the tiles through dispatcher jobs, so the queue is run before the
        // tiles are checked.
        TestHilfe.Abarbeiten();
        Assert.Equal(("noch 2", true), (brot.RestText, wein.Ausverkauft));

        vm.TippenCommand.Execute(wein);
        Assert.Equal("Grüner Veltliner 0,25 l ist ausverkauft", vm.Meldung);
        vm.TippenCommand.Execute(brot);
        vm.TippenCommand.Execute(brot);
        // The third tap would exceed the stock of 2, so it is refused with a message and the
        // quantity stays at 2.
        vm.TippenCommand.Execute(brot);
        Assert.Equal("Von Käsebrot sind nur noch 2 da", vm.Meldung);
        vm.MeldungSchliessenCommand.Execute(null);
        vm.PlusCommand.Execute(vm.Zeilen[0]);   // + am Bon hält dieselbe Grenze
        Assert.Equal("Von Käsebrot sind nur noch 2 da", vm.Meldung);
        Assert.Equal(2, brot.Menge);

        vm.PagerOeffnenCommand.Execute(null);   // Pager vorab gewählt: kein Dialog beim Abschließen
        vm.PagerTasteCommand.Execute("3");
        vm.PagerOkCommand.Execute(null);
        // Closing sells both remaining bread; with the pager already chosen, no dialog opens.
        vm.AbschliessenCommand.Execute(null);
        TestHilfe.Abarbeiten();
        // Selling the whole count marks the bread sold out on the tile and in the stock service.
        Assert.True(brot.Ausverkauft);
        Assert.True(dienste.Bestand.IstAusverkauft(brot.Artikel.Nummer));

        vm.BestandModusUmschaltenCommand.Execute(null);
        vm.TippenCommand.Execute(wein);
        // Setting the wine to unlimited lifts its sold-out state.
        vm.BestandUnbegrenztCommand.Execute(null);
        TestHilfe.Abarbeiten();
        Assert.False(wein.Ausverkauft);
    }

    [AvaloniaFact]
    public async Task Layoutwahl_bleibt_ueber_den_Neustart()
    {
        var ordner = TestHilfe.NeuerOrdner();
        // The first services instance chooses layout C and is disposed before a second instance
        // opens the same folder, so the choice must come from the saved data.
        await using (var dienste = TestHilfe.Demo(ordner))
            new MainViewModel(dienste).LayoutWaehlenCommand.Execute(new LayoutWahl(Layout.C, "C", "Marktplatz"));
        await using var wieder = TestHilfe.Demo(ordner);
        Assert.Equal(Layout.C, new MainViewModel(wieder).Layout);

        // FarbsatzSetzen swaps the first merged resource dictionary of the application; layout B
        // is expected to load the dark palette file.
        App.App.FarbsatzSetzen(Layout.B);
        var farben = (Avalonia.Controls.ResourceDictionary)Avalonia.Application.Current!.Resources;
        Assert.EndsWith("Dunkel.axaml", ((Avalonia.Markup.Xaml.Styling.ResourceInclude)farben.MergedDictionaries[0]).Source!.ToString());
        // Puts back layout A's palette so that later tests in the same headless app do not start
        // with the dark one.
        App.App.FarbsatzSetzen(Layout.A);
    }
}

/// <summary>Die Regeln im Kern, auf denen die Kasse steht.</summary>
public class KernTests
{
    /// <summary>
    /// Fixtures: the fifth argument is the sort position and the sixth is MitPfand. Bread (E) takes
    /// a plate from PE and wine (G) takes a glass from PG, while juice has no deposit because
    /// MitPfand is false.
    /// </summary>
    private static readonly Artikel Brot = new(1, "Brot", 4.5m, "E", 1, true);
    private static readonly Artikel Wein = new(2, "Wein 0,25 l", 5m, "G", 1, true);
    private static readonly Artikel Saft = new(3, "Saft", 3m, "G", 2, false);
    private static readonly Artikel Teller = new(8, "Teller", 3m, "PE", 1, false);
    private static readonly Artikel Glas = new(9, "Glas", 2m, "PG", 1, false);
    private static readonly Katalog Katalog = new([Brot, Wein, Saft, Glas, Teller], Standard.Kategorien);

    [Fact]
    public void Bestellung_fasst_zusammen_haelt_den_Pfandblock_und_geht_zurueck()
    {
        // Each Hinzufuegen returns a new Bestellung; a repeated article merges into its position,
        // and the catalogue supplies the deposit that goes with it.
        var b = Bestellung.Leer.Hinzufuegen(Wein, Katalog).Hinzufuegen(Brot, Katalog).Hinzufuegen(Wein, Katalog)
            .Hinzufuegen(Glas, Katalog).Hinzufuegen(Saft, Katalog);
        // Positions keep the order in which articles were first added. The directly booked glass
        // becomes no position of its own and shows up only in the deposit block.
        Assert.Equal([(Wein, 2, (Artikel?)Glas), (Brot, 1, Teller), (Saft, 1, null)],
            b.Positionen.Select(p => (p.Artikel, p.Menge, p.Pfand)));
        // Ein Pfand je Art, Kategorie vor Nummer; das direkt gebuchte Glas zählt mit.
        Assert.Equal([(Teller, 1), (Glas, 3)], b.PfandZeilen.Select(z => (z.Pfand, z.Menge)));
        // Goods are 2 × 5 + 4,50 + 3 = 17,50, deposits are 1 × 3 plate + 3 × 2 glass = 9, and the
        // total is 26,50.
        Assert.Equal((17.5m, 9m, 26.5m), (b.Warenwert, b.Pfandwert, b.Gesamt));

        // Removing the wine drops both of its glasses and leaves only the one booked directly.
        var ohneWein = b.Entfernen(Wein.Nummer);
        Assert.Equal([(Teller, 1), (Glas, 1)], ohneWein.PfandZeilen.Select(z => (z.Pfand, z.Menge)));
        // Removing an unknown article number returns the very same instance.
        Assert.Same(ohneWein, ohneWein.Entfernen(99));
        // Verringern on a position of quantity 1 removes that position.
        Assert.Single(ohneWein.Verringern(Saft.Nummer).Positionen);
        // Undo returns the earlier instance itself, not an equal copy.
        Assert.Same(b, ohneWein.LetzteRueckgaengig());

        // Rückgabe ohne Kauf: negativer Pfand, die Bestellung ist nicht leer.
        var rueckgabe = Bestellung.Leer.PfandZurueck(Glas);
        Assert.Equal((false, -2m), (rueckgabe.IstLeer, rueckgabe.Gesamt));
        // Two return steps are followed by three undos; the third undo runs on the empty order and
        // leaves it empty.
        Assert.True(rueckgabe.PfandZurueck(Glas).LetzteRueckgaengig().LetzteRueckgaengig().LetzteRueckgaengig().IstLeer);
        // A bought glass and a returned glass cancel each other, so the order counts as empty.
        Assert.True(Bestellung.Leer.Hinzufuegen(Glas, Katalog).PfandZurueck(Glas).IstLeer);
    }

    [Fact]
    public void Rechner_schlaegt_runde_Betraege_vor()
    {
        // Only round amounts above the total are suggested, for example 7,50 → 10, 20, 50 and 10 →
        // 15, 20, 50; a total of zero gets no suggestions.
        Assert.Equal([10m, 20m, 50m], Rechner.VorschlaegeGegeben(7.5m));
        Assert.Equal([15m, 20m, 50m], Rechner.VorschlaegeGegeben(10m));
        Assert.Empty(Rechner.VorschlaegeGegeben(0m));
        // The first argument is the total and the second the tendered amount, so 5 − 6,50 = −1,50,
        // a negative value meaning money is missing.
        Assert.Equal(-1.5m, Rechner.Rueckgeld(6.5m, 5m));
    }

    [Fact]
    public void Gruppen_bilden_Groessen_Flaschen_und_trennen_Kategorien()
    {
        // Groups form per base name within one category, and size suffixes such as "0.25l" and
        // "0,125 L" are normalised into variant labels. "Rot" in category E stays apart from the G
        // group, "Rot-Cola" is not split, and "Brot Glas" gets its own group beside "Brot".
        var g = Gruppen.Bilden(
        [
            new(1, "Rot Flasche", 20m, "G", 3, false), new(2, "Rot 0.25l", 5m, "G", 2, false),
            new(3, "Rot 0,125 L", 3m, "G", 1, false), new(4, "Rot", 4m, "E", 1, false),
            new(5, "Rot-Cola", 3m, "G", 4, false), new(6, "Sekt Flasche", 25m, "G", 5, false),
            new(7, "Brot", 3m, "G", 6, false), new(8, "Brot Glas", 3m, "G", 7, false),
        ]);
        Assert.Equal(["Rot|G|0,125 l,0,25 l,Flasche", "Rot|E|", "Rot-Cola|G|", "Sekt|G|Flasche", "Brot|G|", "Brot|G|Glas"],
            g.Select(x => $"{x.Name}|{x.Kategorie}|{string.Join(",", x.Varianten.Select(v => v.Bezeichnung))}"));
        // HatGroessen is true exactly for the groups whose expected variant list above is
        // non-empty.
        Assert.Equal([true, false, false, true, false, true], g.Select(x => x.HatGroessen));
    }

    [Fact]
    public void Katalog_ordnet_und_findet_das_Pfand()
    {
        var k = new Katalog([Saft, Wein, Glas, Brot with { MitPfand = false }, Teller], Standard.Kategorien);
        // In matches the category regardless of case and orders by position, so wine (position 1)
        // comes before juice (position 2).
        Assert.Equal([Wein, Saft], k.In("g"));
        // PfandFuer finds a deposit only for an article with MitPfand set, and only if the
        // catalogue holds the deposit category for that article's category.
        Assert.Equal(Glas, k.PfandFuer(Wein));
        Assert.Null(k.PfandFuer(Saft));
        Assert.Null(k.PfandFuer(Brot with { MitPfand = false }));
        Assert.Null(new Katalog([Wein], Standard.Kategorien).PfandFuer(Wein));
        // Deposit articles come plate first, then glass, following the category order.
        Assert.Equal([Teller, Glas], k.PfandArtikel());
        Assert.True(k.IstPfand(Teller));
    }

    [Fact]
    public void Bestand_setzt_zaehlt_ab_und_markiert_ausverkauft()
    {
        // A count of 0 already counts as sold out, AusverkauftSetzen marks an item without any
        // count, and an unknown number is not restricted.
        var b = Bestand.Leer.Setzen(1, 3).Setzen(2, 0).AusverkauftSetzen(3, true);
        Assert.Equal((false, true, true, false), (b.IstAusverkauft(1), b.IstAusverkauft(2), b.IstAusverkauft(3), b.IstAusverkauft(4)));
        // Selling two bread lowers its count from 3 to 1, which is not yet sold out.
        var verkauft = b.Verkauft(Bestellung.Leer.Hinzufuegen(Brot, Katalog).Hinzufuegen(Brot, Katalog).Hinzufuegen(Saft, Katalog));
        Assert.Equal((1, false), (verkauft.Rest(1), verkauft.IstAusverkauft(1)));
        // Selling two more from a count of 1 ends at 0, not −1, and marks the bread sold out.
        var leer = verkauft.Verkauft(Bestellung.Leer.Hinzufuegen(Brot, Katalog).Hinzufuegen(Brot, Katalog));
        Assert.Equal((0, true), (leer.Rest(1), leer.IstAusverkauft(1)));
        // Clearing the sold-out flag brings back the previous count of 3.
        Assert.Equal(3, b.AusverkauftSetzen(1, true).AusverkauftSetzen(1, false).Rest(1));
        // Zuruecksetzen removes the entry, so item 3 is no longer sold out.
        Assert.False(b.Zuruecksetzen(3).IstAusverkauft(3));
    }

    [Fact]
    public void KatalogCsv_liest_Spalten_in_jeder_Reihenfolge_und_ueberspringt_Fehler()
    {
        // Columns are found by header name. Quoted fields may contain commas and decimal commas,
        // the type "e" becomes "E", an empty Sortnummer gives 0, and "ja" reads as MitPfand true.
        var csv = "Name,Preis,Typ,Nummer,Sortnummer,Pfand\n\"Brot, dunkel\",\"3,50\",e,1,,ja\n"
                  + "Saft,x,G,2,1,0\n,1,G,3,1,0\nWein,5,G,1,2,1\nSekt,25,,4,1,0\nKäse,-1,E,5,1,0\n";
        var import = KatalogCsv.Lesen(new StringReader(csv));
        var a = Assert.Single(import.Katalog.Artikel);
        Assert.Equal(new Artikel(1, "Brot, dunkel", 3.5m, "E", 0, true), a);
        Assert.Equal(["Zeile 3: Preis „x“ ungültig – übersprungen", "Zeile 4: Name leer – übersprungen",
            "Zeile 5: Nummer 1 doppelt – übersprungen", "Zeile 6: Typ leer – übersprungen",
            "Zeile 7: Preis „-1“ ungültig – übersprungen"], import.Warnungen);

        // Missing required columns throw instead of warning, and the message lists every absent
        // column.
        var fehlt = Assert.Throws<FormatException>(() => KatalogCsv.Lesen(new StringReader("Nummer,Name,Preis\n")));
        Assert.Equal("produkte.csv: Spalten fehlen: Typ, Sortnummer, Pfand", fehlt.Message);
    }

    [Fact]
    public void Raster_belegt_Positionen_weicht_aus_und_fuellt_auf()
    {
        Artikel A(int nr, int pos) => new(nr, "A" + nr, 1m, "E", pos, false);
        // The expected list reads as positions counted from 1, with 0 meaning no position. Items 1
        // and 2 both ask for position 2: item 1 takes index 1 and item 2 moves to the next free
        // cell. Items 3 and 5 fill the remaining cells in number order, and the grid is padded to
        // 2 rows × 3 columns.
        var r = Raster.Belegen([A(5, 0), A(1, 2), A(2, 2), A(3, 0)], spalten: 3, mindestZeilen: 2);
        Assert.Equal([3, 1, 2, 5, null, null], r.Select(a => a?.Nummer));
        // Position 5 lies in the second row of three columns, so the grid grows to 6 cells.
        Assert.Equal(6, Raster.Belegen([A(1, 5)], 3).Count);
        // Zero columns throws ArgumentOutOfRangeException.
        Assert.Throws<ArgumentOutOfRangeException>(() => Raster.Belegen([], 0));
    }
}
