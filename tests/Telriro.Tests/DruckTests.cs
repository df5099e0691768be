/*
 * Tests printing, from the running app down to ESC/POS bytes, against a fake receipt printer.
 * DruckerAttrappe listens on a loopback TCP port and records each connection's bytes as one job.
 * Warten polls with a time limit, running Avalonia dispatcher jobs when on the UI thread, and
 * finds text in a job by encoding it with EscPos.Kodieren. The tests cover completing an order,
 * retrying while a printer is unreachable, admin test print, day close and reprint, slip routing
 * per DruckPlan, day-close line layout, raw command bytes and the journal's queue states.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Telriro.App.ViewModels;
using Telriro.Core.Bestellungen;
using Telriro.Core.Daten;
using Telriro.Core.Druck;
using Telriro.Core.Katalog;

namespace Telriro.Tests;

/// <summary>Ein Bondrucker auf einem freien Loopback-Port: sammelt jeden Auftrag mit Inhalt.</summary>
public sealed class DruckerAttrappe : IDisposable
{
    private readonly TcpListener _listener;
    /// <summary>
    /// Concurrent, because the accept loop fills the queue on a pool thread while the test thread
    /// reads it.
    /// </summary>
    private readonly ConcurrentQueue<byte[]> _auftraege = new();

    /// <summary>
    /// Port 0 lets the system pick a free port, and the actual number is read back from
    /// LocalEndpoint.
    /// </summary>
    public DruckerAttrappe(int port = 0)
    {
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        // The accept loop runs in the background for the listener's lifetime, and its task is not
        // awaited.
        _ = Task.Run(AnnehmenAsync);
    }

    public int Port { get; }

    /// <summary>
    /// Starts a listener and stops it at once, only to learn a port number that is free at that
    /// moment. Nothing listens on it afterwards.
    /// </summary>
    public static int FreierPort() { using var a = new DruckerAttrappe(); return a.Port; }

    private async Task AnnehmenAsync()
    {
        // Stopping the listener in Dispose makes the pending accept throw one of the two caught
        // exceptions, which ends the loop quietly.
        try
        {
            while (true)
            {
                // Connections are taken one at a time, and one job is every byte received until
                // the sender closes.
                using var client = await _listener.AcceptTcpClientAsync();
                using var daten = new MemoryStream();
                await client.GetStream().CopyToAsync(daten);
                // Connections that close without sending anything are not counted as jobs.
                if (daten.Length > 0) _auftraege.Enqueue(daten.ToArray());
            }
        }
        catch (Exception ex) when (ex is SocketException or ObjectDisposedException) { }
    }

    /// <summary>Wartet, bis <paramref name="anzahl"/> Aufträge da sind, und liefert sie.</summary>
    public byte[][] Erwarten(int anzahl)
    {
        Warten.Bis(() => _auftraege.Count >= anzahl);
        // Returns every job received so far, which can be more than anzahl, in arrival order.
        return [.. _auftraege];
    }

    public void Dispose() => _listener.Stop();
}

public static class Warten
{
    /// <summary>Pumpt den Dispatcher, bis die Bedingung gilt (höchstens 10 s).</summary>
    public static void Bis(Func<bool> bedingung)
    {
        var ende = DateTime.UtcNow.AddSeconds(10);
        while (!bedingung())
        {
            Assert.True(DateTime.UtcNow < ende, "Zeitüberschreitung");
            // Headless tests run on the UI thread, so queued dispatcher work only moves on if this
            // loop runs it; on any other thread the loop just sleeps.
            if (Dispatcher.UIThread.CheckAccess()) Dispatcher.UIThread.RunJobs();
            Thread.Sleep(20);
        }
    }

    /// <summary>
    /// Encoding the text the way printed text is encoded lets umlauts and € match the printer
    /// bytes.
    /// </summary>
    public static bool Enthaelt(byte[] daten, string text) =>
        daten.AsSpan().IndexOf(EscPos.Kodieren(text)) >= 0;
}

/// <summary>Drucken aus der laufenden App und die Regeln darunter.</summary>
public class DruckTests
{
    private static readonly Artikel Brot = new(1, "Käsebrot", 4.5m, "E", 1, true);
    private static readonly Artikel Wein = new(2, "Zweigelt 0,25 l", 6.5m, "G", 1, true);
    private static readonly Artikel Oel = new(3, "Kernöl", 12m, "VK", 1, false);
    private static readonly Artikel Glas = new(9, "Pfand Glas", 2m, "PG", 1, false);
    private static readonly Katalog Katalog = new([Brot, Wein, Oel, Glas], Standard.Kategorien);

    /// <summary>
    /// Both printers point at the same fake, so every slip for either printer lands in one job
    /// list.
    /// </summary>
    private static App.Dienste.AppDienste DemoMitDrucker(int port)
    {
        var dienste = TestHilfe.Demo();
        dienste.StammdatenSpeichern(dienste.Stammdaten with
        {
            Drucker = [new("kasse", "Kasse", "127.0.0.1", port, 48), new("kueche", "Küche", "127.0.0.1", port, 32)],
        });
        return dienste;
    }

    [AvaloniaFact]
    public async Task Abschliessen_druckt_Abholschein_und_Zettel_und_die_Pillen_zeigen_den_Status()
    {
        using var drucker = new DruckerAttrappe();
        await using var dienste = DemoMitDrucker(drucker.Port);
        var vm = new MainViewModel(dienste);
        // Two taps on the first food entry and one on the first wine variant; confirming pager 4
        // then prints the order.
        vm.TippenCommand.Execute(vm.Essen!.Gruppen[0].Haupt);
        vm.TippenCommand.Execute(vm.Essen.Gruppen[0].Haupt);
        vm.TippenCommand.Execute(vm.Weine!.Gruppen[0].Varianten[0]);
        vm.AbschliessenCommand.Execute(null);
        vm.PagerTasteCommand.Execute("4");
        vm.PagerOkCommand.Execute(null);

        // Four jobs: the pickup slip, one drinks slip and one kitchen slip per Käsebrot piece.
        var auftraege = drucker.Erwarten(4);
        Assert.Equal(4, auftraege.Length);
        Assert.True(Warten.Enthaelt(auftraege[0], "Abholschein") && Warten.Enthaelt(auftraege[0], "Pager 4"));
        Assert.True(Warten.Enthaelt(auftraege[1], "GETRÄNKE") && Warten.Enthaelt(auftraege[1], "1 x Grüner Veltliner 0.125 l"));
        Assert.All(auftraege[2..], a => Assert.True(Warten.Enthaelt(a, "KÜCHE") && Warten.Enthaelt(a, "Käsebrot")));
        // The status pills settle asynchronously, and each must end without an error, showing just
        // the printer name.
        Warten.Bis(() => vm.Drucker.All(d => !d.Fehler && d.Text == d.Name));
        Assert.Equal(["Kasse", "Küche"], vm.Drucker.Select(d => d.Name));
    }

    [Fact]
    public async Task DruckDienst_behaelt_Auftraege_solange_der_Drucker_fehlt_und_liefert_sie_dann()
    {
        var port = DruckerAttrappe.FreierPort();
        using var journal = Journal.Oeffnen(Path.Combine(TestHilfe.NeuerOrdner(), "j.db"));
        // With no routes, the order yields only the pickup slip, queued for kasse.
        var plan = DruckPlan.WieBisher with { Ausgaben = [] };
        journal.Abschliessen(Bestellung.Leer.Hinzufuegen(Oel, Katalog), null, DateTimeOffset.Now, b => Zettel.Fuer(b, plan));
        // A one-element array lets the event handler replace the snapshot that the waiting lambdas
        // read, and [.. s] copies it.
        var zettel = new DruckerStatus[1][];
        await using var dienst = new DruckDienst(journal, [new Drucker("kasse", "Kasse", "127.0.0.1", port)], new TcpDruckerVerbindung())
        {
            MinPause = TimeSpan.FromMilliseconds(50), MaxPause = TimeSpan.FromMilliseconds(200),
        };
        dienst.StatusGeaendert += s => zettel[0] = [.. s];
        dienst.Starten();

        Warten.Bis(() => zettel[0] is [{ Online: false, Offen: 1, LetzterFehler: not null }]);
        var offen = Assert.Single(journal.OffeneAuftraege("kasse"));
        Assert.True(offen.Versuche >= 1);

        // A listener on the same port brings the printer online, and the kept job must arrive as
        // the only delivery.
        using var drucker = new DruckerAttrappe(port);
        var auftrag = Assert.Single(drucker.Erwarten(1));
        Assert.True(Warten.Enthaelt(auftrag, "Abholschein"));
        Warten.Bis(() => zettel[0] is [{ Online: true, Offen: 0 }]);
        Assert.Empty(journal.OffeneAuftraege("kasse"));
    }

    [AvaloniaFact]
    public async Task Testdruck_Tagesabschluss_und_Nachdruck_aus_der_Verwaltung()
    {
        using var drucker = new DruckerAttrappe();
        await using var dienste = DemoMitDrucker(drucker.Port);
        // Completing one Käsebrot order with pager 5 gives two jobs, pickup and kitchen. They are
        // awaited first so that the later job indexes line up.
        var bon = dienste.Abschliessen(Bestellung.Leer.Hinzufuegen(Brot, dienste.Katalog), 5);
        drucker.Erwarten(2);
        var admin = new AdminViewModel(dienste, nurStatistik: false);

        await admin.TestdruckCommand.ExecuteAsync(admin.Drucker[0]);
        Assert.Equal("Testseite gedruckt", admin.Drucker[0].Status);
        Assert.True(Warten.Enthaelt(drucker.Erwarten(3)[2], "Testdruck"));

        // A free port refuses the connection, so the test print reports an error. Port 0 instead
        // gets a validation message that names the printer.
        admin.Drucker[1].Port = DruckerAttrappe.FreierPort().ToString();
        await admin.TestdruckCommand.ExecuteAsync(admin.Drucker[1]);
        Assert.StartsWith("Fehler: ", admin.Drucker[1].Status);
        admin.Drucker[1].Port = "0";
        await admin.TestdruckCommand.ExecuteAsync(admin.Drucker[1]);
        Assert.Equal("Drucker „Küche“: Port ungültig", admin.Drucker[1].Status);

        await admin.TagesabschlussDruckenCommand.ExecuteAsync(null);
        Assert.Equal($"Tagesabschluss {bon.Zeit:dd.MM.yyyy} gedruckt", admin.Meldung);
        Assert.True(Warten.Enthaelt(drucker.Erwarten(4)[3], "Tagesabschluss"));

        admin.NachdruckAbholscheinCommand.Execute(admin.Bons[0]);
        Assert.True(Warten.Enthaelt(drucker.Erwarten(5)[4], "Abholschein"));
        // Reprinting everything queues the order's two slips again, which takes the total from 5
        // to 7 jobs.
        admin.NachdruckAlleCommand.Execute(admin.Bons[0]);
        Assert.Equal(7, drucker.Erwarten(7).Length);
        Assert.Equal("Bon 1: alle Zettel in der Druckwarteschlange", admin.Meldung);
    }

    /// <summary>
    /// Stored order 12 with five positions. Traubensaft has the lowercase category g, and the three
    /// deposit glasses are marked as deposit.
    /// </summary>
    private static GespeicherteBestellung Gespeichert(int? pager) => new(12, new DateTimeOffset(2026, 8, 1, 18, 30, 0, TimeSpan.Zero), pager, 0m, 0m,
    [
        new(1, "Käsebrot", "E", 4.5m, 2, false), new(2, "Zweigelt 0,25 l", "G", 6.5m, 1, false),
        new(4, "Kernöl", "VK", 12m, 1, false), new(3, "Traubensaft", "g", 3m, 2, false), new(9, "Pfand Glas", "PG", 2m, 3, true),
    ]);

    [Fact]
    public void Zettel_verteilt_nach_Ausgaben_je_Stueck_und_Sammelzettel()
    {
        // Adds a PG route to kasse on top of the default routes.
        var plan = DruckPlan.WieBisher with { Ausgaben = [.. DruckPlan.WieBisher.Ausgaben, new Ausgabe("PG", "kasse", "Pfand")] };
        var zettel = Zettel.Fuer(Gespeichert(pager: 7), plan);
        // Five slips: pickup with pager, drinks (Traubensaft despite its lowercase category), the
        // Verkauf slip for Kernöl, and two kitchen slips because Käsebrot has quantity 2. The
        // deposit glasses get no slip despite the PG route.
        Assert.Equal(["kasse|Abholschein #12 (Pager 7)", "kasse|Getränke #12", "kasse|Verkauf #12",
                      "kueche|Küche #12 – Käsebrot", "kueche|Küche #12 – Käsebrot"],
            zettel.Select(z => $"{z.DruckerId}|{z.Titel}"));
        Assert.True(Warten.Enthaelt(zettel[0].Daten, "Musterbar") && Warten.Enthaelt(zettel[0].Daten, "www.musterbar.example"));
        Assert.True(Warten.Enthaelt(zettel[1].Daten, "2 x Traubensaft") && Warten.Enthaelt(zettel[1].Daten, "1 x Zweigelt 0,25 l"));
        Assert.True(Warten.Enthaelt(zettel[3].Daten, "Pager 7"));
        // Kitchen slips carry the pager but no quantity line.
        Assert.False(Warten.Enthaelt(zettel[3].Daten, "1 x"));
        // Without a pager, the pickup slip has no Pager text at all.
        Assert.False(Warten.Enthaelt(Zettel.Fuer(Gespeichert(pager: null), plan)[0].Daten, "Pager"));
    }

    [Fact]
    public void Tagesabschluss_kuerzt_lange_Namen_auf_die_Zeilenbreite()
    {
        var t = new TagesStatistik(new DateOnly(2026, 8, 1), 3, 31m, 4m,
            [new(1, "Brettljause mit Kren und Gurkerl", "E", 2, 24m), new(2, "Saft", "G", 1, 3m)]);
        var daten = Zettel.Tagesabschluss(t, 32, "v1", DateTimeOffset.Now);
        Assert.True(Warten.Enthaelt(daten, "   2 x Brettljause mit . 24,00 €"));
        Assert.True(Warten.Enthaelt(daten, "   1 x Saft" + new string(' ', 15) + "3,00 €"));
        Assert.True(Warten.Enthaelt(daten, "Bestellungen" + new string(' ', 19) + "3"));
        Assert.True(Warten.Enthaelt(daten, "Pfand-Saldo" + new string(' ', 15) + "4,00 €"));
        // The date line includes the German weekday name.
        Assert.True(Warten.Enthaelt(daten, "Samstag, 01.08.2026"));
    }

    [Fact]
    public void EscPos_Bytes_fuer_Start_Codeseite_Groesse_und_Schnitt()
    {
        var daten = EscPos.Neu().Groesse(2, 3).Text("€ä").Schneiden(3).Bytes();
        Assert.Equal([0x1B, 0x40, 0x1B, 0x74, 0x13, 0x1D, 0x21, 0x12, 0xD5, 0x84, 0x1D, 0x56, 0x42, 0x03], daten);
        // The arrow cannot be represented in the printer encoding and is expected as a question
        // mark.
        Assert.Equal([0x1B, 0x61, 0x01, 0x1B, 0x45, 0x01, 0x1B, 0x64, 0x02, (byte)'?', 0x0A],
            EscPos.Neu().Ausrichten(Ausrichtung.Mitte).Fett(true).Vorschub(2).Zeile("→").Bytes()[5..]);
        // A size factor of 9 is outside the accepted range and throws.
        Assert.Throws<ArgumentOutOfRangeException>(() => EscPos.Neu().Groesse(9, 1));
    }

    [Fact]
    public void Journal_fuehrt_die_Warteschlange_offen_gedruckt_verworfen()
    {
        using var journal = Journal.Oeffnen(Path.Combine(TestHilfe.NeuerOrdner(), "j.db"));
        var bon = journal.Abschliessen(Bestellung.Leer.Hinzufuegen(Brot, Katalog), null, DateTimeOffset.Now,
            b => Zettel.Fuer(b, DruckPlan.WieBisher));
        // Completing the order creates one open job for kasse and one for kueche.
        Assert.Equal(new Dictionary<string, int> { ["kasse"] = 1, ["kueche"] = 1 }, journal.OffeneJeDrucker());
        var kasse = journal.OffeneAuftraege("kasse")[0];
        // A failure keeps the job open, counts the attempt and keeps only the latest error text.
        journal.AuftragFehlgeschlagen(kasse.Id, "weg");
        journal.AuftragFehlgeschlagen(kasse.Id, "noch weg");
        Assert.Equal((2, "noch weg"), (journal.OffeneAuftraege("kasse")[0].Versuche, journal.OffeneAuftraege("kasse")[0].LetzterFehler));
        journal.AuftragGedruckt(kasse.Id, DateTimeOffset.Now);
        journal.AuftragVerwerfen(journal.OffeneAuftraege("kueche")[0].Id);
        // Printed and discarded jobs both leave the open set.
        Assert.Empty(journal.OffeneJeDrucker());

        // Reprinting loads the stored order and queues its slips again, two jobs for this single
        // Käsebrot order.
        journal.Nachdrucken(bon.Nummer, Zettel.Fuer(journal.Laden(bon.Nummer)!, DruckPlan.WieBisher), DateTimeOffset.Now);
        Assert.Equal(2, journal.OffeneJeDrucker().Values.Sum());
        // An empty order cannot be completed.
        Assert.Throws<InvalidOperationException>(() => journal.Abschliessen(Bestellung.Leer, null, DateTimeOffset.Now));
    }
}
