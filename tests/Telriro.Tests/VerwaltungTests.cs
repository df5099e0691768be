/*
 * Runs the administration jobs through AdminViewModel and MainViewModel on demo services: PIN
 * setup and entry, daily statistics with CSV export, receipt listing and cancelling, and editing
 * of articles, printers and outputs. Further tests check the field validation of the editing
 * types, PinHash, and the journal queries on a journal opened directly. Verkaufen saves orders
 * through the checkout, and each AdminViewModel is created after the sales it should show.
 */
using System.Text;
using Avalonia.Headless.XUnit;
using Telriro.App.ViewModels;
using Telriro.Core.Bestellungen;
using Telriro.Core.Daten;
using Telriro.Core.Katalog;

namespace Telriro.Tests;

/// <summary>Die Jobs der Verwaltung über AdminViewModel und MainViewModel auf AppDienste.</summary>
public class VerwaltungTests
{
    /// <summary>
    /// Taps the variants and closes the order, choosing no pager if the dialog opens, so each call
    /// saves exactly one receipt.
    /// </summary>
    private static void Verkaufen(MainViewModel vm, params VarianteVm[] varianten)
    {
        foreach (var v in varianten) vm.TippenCommand.Execute(v);
        vm.AbschliessenCommand.Execute(null);
        if (vm.PagerOffen) vm.PagerOhneCommand.Execute(null);
    }

    [AvaloniaFact]
    public async Task PIN_setzen_pruefen_und_nur_Statistik_oeffnen()
    {
        await using var dienste = TestHilfe.Demo();
        var vm = new MainViewModel(dienste);
        vm.VerwaltungOeffnenCommand.Execute(null);          // ohne PIN sofort offen
        var admin = vm.Admin!;
        admin.NeueAdminPin = "123";
        admin.SpeichernCommand.Execute(null);
        // A three-digit PIN is rejected and nothing is saved.
        Assert.Equal("Nicht gespeichert: PINs brauchen mindestens 4 Ziffern", admin.Meldung);
        admin.NeueAdminPin = "1234";
        admin.NeueStatistikPin = "5678";
        admin.SpeichernCommand.Execute(null);
        // The PIN is stored as a salted hash that matches "1234", and neither the hash nor the
        // salt contains the plain digits.
        Assert.True(dienste.Stammdaten.AdminPin!.Passt("1234"));
        Assert.DoesNotContain("1234", dienste.Stammdaten.AdminPin.Hash + dienste.Stammdaten.AdminPin.Salz);
        admin.SchliessenCommand.Execute(null);
        Assert.False(vm.HatAdmin);

        // Local helper that types a PIN digit by digit and then confirms it.
        void Pin(string pin) { foreach (var z in pin) vm.PinZifferCommand.Execute(z.ToString()); vm.PinOkCommand.Execute(null); }
        vm.VerwaltungOeffnenCommand.Execute(null);
        Assert.True(vm.PinOffen);
        // A wrong PIN keeps the dialog open with a message and opens no administration.
        Pin("9999");
        Assert.Equal(("PIN falsch", true, false), (vm.Meldung, vm.PinOffen, vm.HatAdmin));
        // The statistics PIN opens a restricted admin: choosing the article tab leaves statistics
        // active, while the receipts tab is allowed.
        Pin("5678");
        Assert.True(vm.Admin!.NurStatistik);
        vm.Admin.TabWaehlenCommand.Execute("artikel");
        Assert.True(vm.Admin.StatistikAktiv);
        vm.Admin.TabWaehlenCommand.Execute("bons");
        Assert.True(vm.Admin.BonsAktiv);
        vm.Admin.SchliessenCommand.Execute(null);

        vm.VerwaltungOeffnenCommand.Execute(null);
        // "‹" deletes the typed 7, so only "1234" is checked, and the admin PIN grants full
        // rights.
        vm.PinZifferCommand.Execute("7");
        vm.PinZifferCommand.Execute("‹");
        Pin("1234");
        Assert.True(vm.Admin!.IstChef);
    }

    [AvaloniaFact]
    public async Task Statistik_zeigt_den_Tag_und_exportiert_CSV()
    {
        await using var dienste = TestHilfe.Demo();
        var vm = new MainViewModel(dienste);
        var brot = vm.Essen!.Gruppen[0].Haupt;
        var oel = vm.Verkauf!.Gruppen[0].Haupt;
        Verkaufen(vm, brot, brot, oel);
        Verkaufen(vm, brot);
        var admin = new AdminViewModel(dienste, nurStatistik: false);

        var heute = DateOnly.FromDateTime(DateTime.Now);
        Assert.Equal([heute], admin.TagListe.Where(t => t.Gewaehlt).Select(t => t.Tag));
        // Two orders with 3 bread and 1 oil: 3 × 4,50 + 12,00 = 25,50 € in sales, and 3 plates ×
        // 3,00 = 9,00 € in deposits.
        Assert.Equal(("2", "4", "25,50 €", "9,00 €"), (admin.BestellungenText, admin.StueckText, admin.UmsatzText, admin.PfandText));
        // Bar width scales with the count against the largest row, 320 for 3 and 320/3 for 1.
        Assert.Equal([("Käsebrot", "Essen", 3, "13,50 €", 320.0), ("Kernöl", "Verkauf", 1, "12,00 €", 320.0 / 3)],
            admin.StatistikZeilen.Select(z => (z.Bezeichnung, z.Hinweis, z.Anzahl, z.Umsatz, z.Balkenbreite)));

        admin.ExportierenCommand.Execute(null);
        // The saved path follows the "Gespeichert: " prefix of the message; the file is deleted
        // after it is read.
        var pfad = admin.Meldung!["Gespeichert: ".Length..];
        Assert.Equal(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments, Environment.SpecialFolderOption.Create),
            Path.GetDirectoryName(pfad));
        var bytes = File.ReadAllBytes(pfad);
        File.Delete(pfad);
        // The file starts with a UTF-8 byte order mark, then semicolon-separated rows with CRLF
        // line ends and decimal commas.
        Assert.Equal([0xEF, 0xBB, 0xBF], bytes[..3]);
        Assert.Equal("Artikel;Kategorie;Stück;Umsatz\r\nKäsebrot;Essen;3;13,50\r\nKernöl;Verkauf;1;12,00\r\n"
                     + "Summe;;4;25,50\r\nPfand-Saldo;;;9,00\r\n", Encoding.UTF8.GetString(bytes[3..]));
    }

    [AvaloniaFact]
    public async Task Bons_listen_und_mit_zwei_Tippern_stornieren()
    {
        await using var dienste = TestHilfe.Demo();
        var vm = new MainViewModel(dienste);
        var brot = vm.Essen!.Gruppen[0].Haupt;
        Verkaufen(vm, brot);
        Verkaufen(vm, brot, brot);
        // A statistics-only admin cannot cancel: two taps leave the receipt unarmed.
        var nurStatistik = new AdminViewModel(dienste, nurStatistik: true);
        nurStatistik.StornierenCommand.Execute(nurStatistik.Bons[0]);
        nurStatistik.StornierenCommand.Execute(nurStatistik.Bons[0]);
        Assert.False(nurStatistik.Bons[0].StornoScharf);

        var admin = new AdminViewModel(dienste, nurStatistik: false);
        // Receipts are listed newest first.
        Assert.Equal(["Nr. 2", "Nr. 1"], admin.Bons.Select(b => b.Titel));
        Assert.Equal(("2× Käsebrot", "15,00 €"), (admin.Bons[0].Bon.Kurz, admin.Bons[0].Betrag));
        // The first tap arms a receipt; tapping another receipt moves the arming to it, and a
        // second tap on the armed one cancels it.
        admin.StornierenCommand.Execute(admin.Bons[1]);
        admin.StornierenCommand.Execute(admin.Bons[0]);
        Assert.Equal((false, "Wirklich stornieren?"), (admin.Bons[1].StornoScharf, admin.Bons[0].StornoText));
        admin.StornierenCommand.Execute(admin.Bons[0]);
        Assert.True(admin.Bons[0].IstStorniert);
        Assert.False(admin.Bons[0].Stornierbar);
        // Statistics leave out the cancelled receipt, so one order at 4,50 € remains.
        Assert.Equal(("1", "4,50 €"), (admin.BestellungenText, admin.UmsatzText));
    }

    [AvaloniaFact]
    public async Task Artikel_anlegen_speichern_und_die_Kasse_zeigt_ihn_sofort()
    {
        await using var dienste = TestHilfe.Demo();
        var vm = new MainViewModel(dienste);
        var admin = new AdminViewModel(dienste, nurStatistik: false);
        var vorher = dienste.Stammdaten;

        admin.ArtikelNeuCommand.Execute(null);
        var neu = admin.Artikel[0];
        // A new article is inserted at the top of the list with a suggested number.
        Assert.Equal("903", neu.Nummer);
        (neu.Name, neu.Preis, neu.Kategorie) = ("Strudel", "3,80", "e");
        // A second draft gets both an invalid price and the same number. The price error is
        // reported first, and the duplicate number only once the price is valid.
        admin.ArtikelNeuCommand.Execute(null);
        admin.Artikel[0].Preis = "x";
        admin.Artikel[0].Nummer = "903";
        admin.SpeichernCommand.Execute(null);
        Assert.Equal("Nicht gespeichert: „Neuer Artikel“: Preis „x“ ungültig", admin.Meldung);
        admin.Artikel[0].Preis = "1";
        admin.SpeichernCommand.Execute(null);
        Assert.Equal("Nicht gespeichert: Artikelnummer 903 ist doppelt", admin.Meldung);
        // Failed saves leave the Stammdaten as the same instance.
        Assert.Same(vorher, dienste.Stammdaten);

        // Removes the faulty draft and the only bottle article before saving.
        admin.ArtikelLoeschenCommand.Execute(admin.Artikel[0]);
        admin.ArtikelLoeschenCommand.Execute(admin.Artikel.Single(a => a.Name == "Sekt Flasche"));
        admin.SpeichernCommand.Execute(null);
        Assert.Equal("Gespeichert. Die Kasse nutzt die neuen Daten sofort.", admin.Meldung);
        // After the dispatcher queue runs, the checkout lists the new food group with its price
        // and drops the bottle section.
        TestHilfe.Abarbeiten();
        Assert.Contains(vm.Essen!.Gruppen, g => g.Name == "Strudel" && g.Haupt.Artikel.Preis == 3.8m);
        Assert.Null(vm.Flaschen);
    }

    [AvaloniaFact]
    public async Task Drucker_und_Ausgaben_bearbeiten_und_pruefen()
    {
        await using var dienste = TestHilfe.Demo();
        var admin = new AdminViewModel(dienste, nurStatistik: false);
        // A new printer gets the next free id.
        admin.DruckerNeuCommand.Execute(null);
        Assert.Equal("drucker3", admin.Drucker[2].Id);
        admin.Drucker[2].Host = "127.0.0.1";
        admin.AusgabeNeuCommand.Execute(null);
        admin.Ausgaben[3].DruckerId = "theke";
        // Ids are compared in lower case, so "KASSE" clashes with the existing printer; every
        // error is joined with " · " into one message.
        admin.Drucker[1].Id = "KASSE";
        admin.SpeichernCommand.Execute(null);
        Assert.Equal("Nicht gespeichert: Drucker-Kürzel „kasse“ ist doppelt · Ausgabe „Küche“: Drucker „kueche“ gibt es nicht · "
                     + "Ausgabe „Ausgabe“: Drucker „theke“ gibt es nicht", admin.Meldung);

        // The second printer takes the new printer's id, and the new printer is deleted, so
        // "drucker3" now names the second printer.
        admin.Drucker[1].Id = "drucker3";
        admin.DruckerLoeschenCommand.Execute(admin.Drucker[2]);
        admin.Ausgaben[3].DruckerId = "drucker3";
        admin.Ausgaben[3].JeStueck = true;
        admin.AusgabeLoeschenCommand.Execute(admin.Ausgaben[2]);
        // Header lines are trimmed, and empty ones are dropped.
        admin.Kopfzeile1 = " Lindenhof ";
        admin.Kopfzeile2 = "";
        admin.SpeichernCommand.Execute(null);

        var plan = dienste.Stammdaten.Plan;
        Assert.Equal(["kasse", "drucker3"], dienste.Stammdaten.Drucker.Select(d => d.Id));
        // "*" marks an output with JeStueck set.
        Assert.Equal(["G>kasse", "VK>kasse", "G>drucker3*"], plan.Ausgaben.Select(a => $"{a.Kategorie}>{a.DruckerId}{(a.JeStueck ? "*" : "")}"));
        Assert.Equal(["Lindenhof"], plan.Kopfzeilen);
        // The renamed printer keeps its display name "Küche".
        Assert.Equal(["Kasse", "Küche"], dienste.DruckerStatus.Select(s => s.Drucker.Name));
    }

    [Fact]
    public void ArtikelBearbeiten_prueft_jedes_Feld()
    {
        // Local helper that returns the validation message, or null when TryArtikel succeeds.
        string? Fehler(string nummer, string name, string preis, string kategorie) =>
            new ArtikelBearbeiten { Nummer = nummer, Name = name, Preis = preis, Kategorie = kategorie }
                .TryArtikel(out _, out var f) ? null : f;
        Assert.Equal("„Brot“: Nummer ungültig", Fehler("0", "Brot", "1", "E"));
        Assert.Equal("Artikel 5: Name fehlt", Fehler("5", " ", "1", "E"));
        Assert.Equal("„Brot“: Preis „-1“ ungültig", Fehler("5", "Brot", "-1", "E"));
        Assert.Equal("„Brot“: Preis 30000.00 unplausibel", Fehler("5", "Brot", "30000.00", "E"));
        Assert.Equal("„Brot“: Kategorie fehlt", Fehler("5", "Brot", "1", ""));
        // Fields are trimmed, "3,50 €" parses with its comma and currency sign, the category is
        // upper-cased and an unparsable position becomes 0.
        var ok = new ArtikelBearbeiten { Nummer = " 5 ", Name = " Brot ", Preis = "3,50 €", Kategorie = " vk", Position = "x", MitPfand = true };
        Assert.True(ok.TryArtikel(out var artikel, out _));
        Assert.Equal(new Artikel(5, "Brot", 3.5m, "VK", 0, true), artikel);
    }

    [Fact]
    public void DruckerBearbeiten_prueft_jedes_Feld()
    {
        string? Fehler(string id, string host, string port, string zeichen) =>
            new DruckerBearbeiten { Id = id, Name = "K", Host = host, Port = port, Zeichen = zeichen }.TryDrucker(out _, out var f) ? null : f;
        Assert.Equal("Drucker „K“: Kürzel fehlt", Fehler(" ", "h", "9100", "48"));
        Assert.Equal("Drucker „K“: Adresse fehlt", Fehler("k", "", "9100", "48"));
        // Ports above 65535 and fewer than 16 characters per line are rejected.
        Assert.Equal("Drucker „K“: Port ungültig", Fehler("k", "h", "65536", "48"));
        Assert.Equal("Drucker „K“: Zeichen je Zeile 16–80", Fehler("k", "h", "9100", "15"));
        // The id is trimmed and lower-cased, and the port is trimmed before parsing.
        Assert.True(new DruckerBearbeiten { Id = " Bar ", Name = "Bar", Host = "h", Port = " 9101 ", Zeichen = "80" }.TryDrucker(out var d, out _));
        Assert.Equal(new Telriro.Core.Druck.Drucker("bar", "Bar", "h", 9101, 80), d);
    }

    [Fact]
    public void PinHash_prueft_und_salzt_jedes_Mal_neu()
    {
        var a = PinHash.Aus("4711");
        Assert.True(a.Passt("4711"));
        Assert.False(a.Passt("4712"));
        // Each call draws a new salt, so the same PIN gives a different hash.
        Assert.NotEqual(a.Hash, PinHash.Aus("4711").Hash);
    }

    [Fact]
    public void Journal_Statistik_ohne_Stornierte_mit_Historie_Letzte_und_Tage()
    {
        // Opens a journal directly on a new database file, without the app services.
        using var journal = Journal.Oeffnen(Path.Combine(TestHilfe.NeuerOrdner(), "j.db"));
        var brot = new Artikel(1, "Brot", 4m, "E", 1, true);
        var teller = new Artikel(8, "Teller", 3m, "PE", 1, false);
        var katalog = new Katalog([brot, teller], Standard.Kategorien);
        var tag = new DateTimeOffset(2026, 8, 1, 12, 0, 0, TimeSpan.Zero);
        // Three orders saved as numbers 1 to 3: number 1 with pager 3, number 2 five minutes
        // later, number 3 on the next day.
        journal.Abschliessen(Bestellung.Leer.Hinzufuegen(brot, katalog), 3, tag);
        journal.Abschliessen(Bestellung.Leer.Hinzufuegen(brot, katalog).Hinzufuegen(brot, katalog), null, tag.AddMinutes(5));
        journal.Abschliessen(Bestellung.Leer.Hinzufuegen(brot, katalog), null, tag.AddDays(1));
        // History rows for a day with key K1 and one row on an earlier day; the quantity of −1
        // with the deposit flag is a returned plate.
        journal.HistorieAnlegen([(new DateOnly(2026, 8, 1), "K1", 7, new GespeichertePosition(1, "Brot", "E", 4m, 2, false)),
                                 (new DateOnly(2026, 8, 1), "K1", 7, new GespeichertePosition(8, "Teller", "PE", 3m, -1, true)),
                                 (new DateOnly(2026, 7, 30), "K2", 7, new GespeichertePosition(1, "Brot", "E", 4m, 1, false))]);
        journal.Stornieren(1);

        // Number 1 is cancelled and left out. Number 2 (2 × 4) plus the history bread (2 × 4) give
        // 2 orders and 16 in sales, and deposits are 2 × 3 − 3 = 3.
        var s = journal.Statistik(new DateOnly(2026, 8, 1));
        Assert.Equal((2, 16m, 3m), (s.Bestellungen, s.Umsatz, s.PfandSaldo));
        Assert.Equal([("Brot", 4, 16m)], s.Artikel.Select(a => (a.Name, a.Menge, a.Umsatz)));
        // Tage lists every day that has data, newest first, including days that hold only history.
        Assert.Equal([new DateOnly(2026, 8, 2), new DateOnly(2026, 8, 1), new DateOnly(2026, 7, 30)], journal.Tage());

        // Letzte returns the newest receipts first with a short text; the last entry of Letzte(5)
        // is the cancelled number 1.
        var letzte = journal.Letzte(2);
        Assert.Equal([(3, false, "1× Brot"), (2, false, "2× Brot")], letzte.Select(b => (b.Nummer, b.Storniert, b.Kurz)));
        Assert.True(journal.Letzte(5)[^1].Storniert);
        // Cancelling a number the journal does not have throws.
        Assert.Throws<InvalidOperationException>(() => journal.Stornieren(99));
    }
}
