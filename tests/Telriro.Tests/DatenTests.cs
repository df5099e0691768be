/*
 * Tests the data layer against real files in a new folder from TestHilfe.NeuerOrdner. The tests
 * cover the one-time takeover of old v1 CSV data, backups at start, on demand and at shutdown with
 * pruning, and opening a journal database written with an older or a newer schema. The first two
 * tests go through AppDienste as the app starts it. The third works directly on SQLite and
 * Journal.
 */
using Avalonia.Headless.XUnit;
using Microsoft.Data.Sqlite;
using Telriro.App.Dienste;
using Telriro.App.ViewModels;
using Telriro.Core.Daten;

namespace Telriro.Tests;

/// <summary>Datensicherung, einmaliger Import der alten Daten, Migration des Journals.</summary>
public class DatenTests
{
    [Fact]
    public async Task Alte_Daten_werden_beim_ersten_Start_einmal_uebernommen()
    {
        var ordner = TestHilfe.NeuerOrdner();
        var v1 = Directory.CreateDirectory(Path.Combine(ordner, "v1")).FullName;
        // Three product rows: the first uses a quoted decimal comma, and the third has a
        // non-numeric number that must be skipped.
        File.WriteAllText(Path.Combine(v1, "produkte.csv"),
            "Nummer,Typ,Sortnummer,Name,Preis,Pfand\n1,E,1,Käsebrot,\"4,50\",1\n2,G,1,Rot 0.25l,5,1\nx,G,2,Kaputt,1,0\n");
        // The second printer line has no usable address. The import still creates the kitchen
        // printer with a default host and port, and notes this in the report.
        File.WriteAllText(Path.Combine(v1, "printer.csv"), "adresse\n10.0.0.5:9101\n0.0.0.0\n");
        File.WriteAllText(Path.Combine(v1, "pins.txt"), "2468;1357\n");
        File.WriteAllText(Path.Combine(v1, "bonnummer.csv"), "nummer\n40\n");
        // Orders 41 and 42 are followed by an unreadable fourth line. Order 41 has a second line
        // whose last field is True.
        File.WriteAllText(Path.Combine(v1, "2026-07-30-bons.csv"),
            "2026-07-30,K1,41,Käsebrot,4.50,E,x,1,x,False\n2026-07-30,K1,41,Pfand Teller,3,PE,x,1,x,True\n"
            + "2026-07-30,K1,42,Käsebrot,4.50,E,x,1,x,False\nkaputt\n");

        await using (var dienste = AppDienste.Starten(ordner))
        {
            var s = dienste.Stammdaten;
            Assert.Equal(["Käsebrot", "Rot 0.25l"], s.Artikel.Select(a => a.Name));
            Assert.Equal(["kasse 10.0.0.5:9101", "kueche 127.0.0.1:9100"], s.Drucker.Select(d => $"{d.Id} {d.Host}:{d.Port}"));
            Assert.True(s.AdminPin!.Passt("2468") && s.StatistikPin!.Passt("1357"));
            // The counter file says 40, but the imported orders reach 42, so numbering continues
            // at 43.
            Assert.Equal(43, dienste.NaechsteNummer());
            var tag = Assert.Single(dienste.Tage());
            var statistik = dienste.Statistik(tag);
            // Two orders give an Umsatz of 9, the two 4.50 lines. The 3 line marked True stays out
            // of the Umsatz and appears as a saldo of -3.
            Assert.Equal((2, 9m, -3m), (statistik.Bestellungen, statistik.Umsatz, statistik.PfandSaldo));
        }
        var bericht = File.ReadAllText(Path.Combine(ordner, "import-v1.txt"));
        Assert.Contains("Artikel: 2", bericht);
        Assert.Contains("produkte.csv Zeile 4: Nummer „x“ ungültig – übersprungen", bericht);
        Assert.Contains("printer.csv: Küche ohne Adresse – bitte in den Einstellungen setzen", bericht);
        Assert.Contains("2026-07-30-bons.csv Zeile 4: nicht lesbar – übersprungen", bericht);

        // With the report deleted, a second start must neither import again (still one day) nor
        // write the report again, so the one-time marker is not the report file.
        File.Delete(Path.Combine(ordner, "import-v1.txt"));
        await using (var wieder = AppDienste.Starten(ordner))
            Assert.Single(wieder.Tage());
        Assert.False(File.Exists(Path.Combine(ordner, "import-v1.txt")));
    }

    [AvaloniaFact]
    public void Sicherungen_beim_Start_Beenden_auf_Knopfdruck_mit_Zusatzordner_und_Aufraeumen()
    {
        var ordner = TestHilfe.NeuerOrdner();
        var sicherungen = Directory.CreateDirectory(Path.Combine(ordner, "Sicherungen")).FullName;
        // 31 stale backups plus today's makes 32. Pruning to 30 removes two of them, and the test
        // checks that the second oldest is among them.
        for (var i = 1; i <= 31; i++)
            File.WriteAllText(Path.Combine(sicherungen, $"telriro-2025-01-{i:00}.db"), "alt");
        var heute = $"telriro-{DateTime.Now:yyyy-MM-dd}.db";

        var dienste = TestHilfe.Demo(ordner);
        Assert.Equal(30, Directory.GetFiles(sicherungen).Length);
        Assert.True(File.Exists(Path.Combine(sicherungen, heute)));
        Assert.False(File.Exists(Path.Combine(sicherungen, "telriro-2025-01-02.db")));

        var zusatz = Path.Combine(ordner, "usb");
        var admin = new AdminViewModel(dienste, nurStatistik: false) { SicherungZusatz = zusatz };
        admin.JetztSichernCommand.Execute(null);
        // On success the message lists the main copy and the extra copy, joined by a middle dot.
        Assert.Equal($"Gesichert: {Path.Combine(sicherungen, heute)} · {Path.Combine(zusatz, heute)}", admin.Meldung);
        using (var kopie = Journal.Oeffnen(Path.Combine(zusatz, heute)))
            Assert.NotEmpty(Stammdaten.Laden(kopie).Artikel);

        File.WriteAllText(Path.Combine(ordner, "datei"), "");
        // A plain file where the extra folder should be makes the backup fail, and the failure
        // must show as an error message.
        admin.SicherungZusatz = Path.Combine(ordner, "datei");
        admin.JetztSichernCommand.Execute(null);
        Assert.StartsWith("Sicherung fehlgeschlagen: ", admin.Meldung);
        Assert.True(admin.MeldungIstFehler);

        // Beim Beenden wie App: synchron auf dem UI-Thread; der Zusatzordner scheitert, die Kasse nicht.
        File.Delete(Path.Combine(sicherungen, heute));
        // Disposing the services writes today's backup again, which the file deleted just before
        // proves.
        dienste.DisposeAsync().AsTask().GetAwaiter().GetResult();
        Assert.True(File.Exists(Path.Combine(sicherungen, heute)));
    }

    [Fact]
    public void Journal_hebt_altes_Schema_an_und_lehnt_neueres_ab()
    {
        var pfad = Path.Combine(TestHilfe.NeuerOrdner(), "alt.db");
        // With Pooling=False the file is released on Dispose, so Journal.Oeffnen and the later
        // connection do not meet a pooled connection that is still open.
        using (var db = new SqliteConnection($"Data Source={pfad};Pooling=False"))
        {
            db.Open();
            using var cmd = db.CreateCommand();
            // A version 1 schema: no storniert column and no queue table, and one order 5 with a
            // single 450-cent position.
            cmd.CommandText = """
                CREATE TABLE bestellung(nummer INTEGER PRIMARY KEY, zeit TEXT NOT NULL, tag TEXT NOT NULL, pager INTEGER,
                  gesamt_cent INTEGER NOT NULL, pfand_cent INTEGER NOT NULL);
                CREATE TABLE position(id INTEGER PRIMARY KEY AUTOINCREMENT, bestellung INTEGER NOT NULL, artikel_nr INTEGER NOT NULL,
                  name TEXT NOT NULL, kategorie TEXT NOT NULL, preis_cent INTEGER NOT NULL, menge INTEGER NOT NULL, ist_pfand INTEGER NOT NULL);
                CREATE TABLE einstellung(schluessel TEXT PRIMARY KEY, wert TEXT NOT NULL);
                INSERT INTO bestellung VALUES(5, '2026-07-01T12:00:00.0000000+00:00', '2026-07-01', NULL, 450, 0);
                INSERT INTO position(bestellung, artikel_nr, name, kategorie, preis_cent, menge, ist_pfand) VALUES(5, 1, 'Brot', 'E', 450, 1, 0);
                PRAGMA user_version = 1;
                """;
            cmd.ExecuteNonQuery();
        }
        // Opening migrates the file. Order 5 reads as not cancelled, 450 cents become 4.5, the
        // queue exists but is empty, and numbering continues at 6.
        using (var journal = Journal.Oeffnen(pfad))
        {
            Assert.Equal((5, false), (journal.Letzte(1)[0].Nummer, journal.Letzte(1)[0].Storniert));
            Assert.Equal(4.5m, journal.Statistik(new DateOnly(2026, 7, 1)).Umsatz);
            Assert.Empty(journal.OffeneJeDrucker());
            Assert.Equal(6, journal.NaechsteNummer());
        }
        using (var db = new SqliteConnection($"Data Source={pfad};Pooling=False"))
        {
            db.Open();
            using var cmd = db.CreateCommand();
            // Marking the file as schema 5, newer than the app's 4, must make Oeffnen refuse it.
            cmd.CommandText = "PRAGMA user_version = 5";
            cmd.ExecuteNonQuery();
        }
        var fehler = Assert.Throws<InvalidOperationException>(() => Journal.Oeffnen(pfad));
        Assert.Equal("Datenbank ist neuer (Schema 5) als diese Version der App (4).", fehler.Message);
    }
}
