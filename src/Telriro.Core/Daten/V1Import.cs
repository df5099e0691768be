/*
 * Copies the old file-based store into the journal once: the catalogue CSV, the two role printers,
 * the two pins and the daily receipt files, then raises the journal's start number and saves the
 * merged master data. Ausfuehren sets the order; each helper reads one file and falls back to the
 * current master data, to null or to zero when that file is missing. The completion marker is
 * written last, so a run that throws before it can simply be started again; after it, every call
 * returns ImportBericht.Nichts.
 */
using System.Globalization;
using Telriro.Core.Druck;
using Telriro.Core.Katalog;

namespace Telriro.Core.Daten;

/// <summary>
/// Übernimmt den Bestand der alten Ablage (<c>produkte.csv</c>,
/// <c>printer.csv</c>, <c>pins.txt</c>, <c>bonnummer.csv</c>, Tages-Bons). Die alten Dateien
/// bleiben wo sie sind: es ist der einzige Weg zurück.
/// </summary>
public static class V1Import
{
    /// <summary>
    /// Journal key whose presence marks the import as done; the value stored is the ISO 8601 time
    /// of the run.
    /// </summary>
    private const string Erledigt = "import_v1";

    public static bool SchonErledigt(Journal journal) => journal.Lesen<string>(Erledigt) is not null;

    public static ImportBericht Ausfuehren(string v1Ordner, Journal journal, DateTimeOffset jetzt)
    {
        // A missing folder also returns the empty report without writing the marker, so the import
        // runs again once the folder exists.
        if (SchonErledigt(journal) || !Directory.Exists(v1Ordner))
            return ImportBericht.Nichts;

        var warnungen = new List<string>();
        var stamm = Stammdaten.Laden(journal);

        // Without produkte.csv the catalogue already in the master data is kept unchanged.
        var katalog = stamm.Katalog;
        var produkte = Path.Combine(v1Ordner, "produkte.csv");
        if (File.Exists(produkte))
        {
            using var leser = new StreamReader(produkte);
            var import = KatalogCsv.Lesen(leser, stamm.Kategorien);
            katalog = import.Katalog;
            warnungen.AddRange(import.Warnungen.Select(w => $"produkte.csv {w}"));
        }

        var drucker = DruckerLesen(Path.Combine(v1Ordner, "printer.csv"), stamm.Drucker, warnungen);
        // A pin that the file does not supply stays null here, and the saved master data then
        // keeps the pin it already had.
        var (adminPin, statistikPin) = PinsLesen(Path.Combine(v1Ordner, "pins.txt"));
        var (bons, tage, alteHoechste) = BonsUebernehmen(v1Ordner, journal, warnungen);

        // Nie unter der höchsten noch vorhandenen Bon-Nummer: sonst zählte das Gerät nach der
        // Umstellung wieder bei 1.
        var merker = NummerLesen(Path.Combine(v1Ordner, "bonnummer.csv"));
        // Example: highest old receipt 57 and bonnummer.csv holding 40 gives 58; if the file holds
        // 60 the result is 60.
        var naechste = Math.Max(alteHoechste + 1, merker);
        journal.StartnummerMindestens(naechste);

        (stamm with
        {
            Artikel = katalog.Artikel,
            Drucker = drucker,
            AdminPin = adminPin ?? stamm.AdminPin,
            StatistikPin = statistikPin ?? stamm.StatistikPin,
        }).Speichern(journal);
        journal.Schreiben(Erledigt, jetzt.ToString("o", CultureInfo.InvariantCulture));

        return new ImportBericht(
            katalog.Artikel.Count,
            drucker.Count(d => d.Host != "127.0.0.1"),
            bons,
            tage,
            journal.NaechsteNummer(),
            warnungen);
    }

    private static IReadOnlyList<Drucker> DruckerLesen(string pfad, IReadOnlyList<Drucker> vorgabe, List<string> warnungen)
    {
        if (!File.Exists(pfad)) return vorgabe;

        // Eine Zeile je Rollendrucker, Reihenfolge Kasse, Küche; ohne Adresse steht 0.0.0.0.
        var felder = File.ReadAllLines(pfad).Skip(1).Select(z => z.Trim()).ToList();
        (string id, string name)[] rollen = [("kasse", "Kasse"), ("kueche", "Küche")];

        var ergebnis = new List<Drucker>();
        // Always returns exactly two printers, cashier first, kitchen second; lines after the
        // second are ignored.
        for (var i = 0; i < rollen.Length; i++)
        {
            var zeile = i < felder.Count ? felder[i] : string.Empty;
            var (id, name) = rollen[i];

            if (zeile.Length == 0 || zeile == "0.0.0.0")
            {
                warnungen.Add($"printer.csv: {name} ohne Adresse – bitte in den Einstellungen setzen");
                // An existing printer with the same id keeps its settings; only without one is a
                // loopback default created.
                ergebnis.Add(vorgabe.FirstOrDefault(d => d.Id == id)
                             ?? new Drucker(id, name, "127.0.0.1", 9100, 48));
                continue;
            }

            // A line is host or host:port; a missing or unparsable port becomes 9100.
            var teile = zeile.Split(':');
            var port = teile.Length > 1 && int.TryParse(teile[1], out var p) ? p : 9100;
            ergebnis.Add(new Drucker(id, name, teile[0], port, 48));
        }
        return ergebnis;
    }

    private static (PinHash? Admin, PinHash? Statistik) PinsLesen(string pfad)
    {
        if (!File.Exists(pfad)) return (null, null);

        // Admin pin first, statistics pin second, separated by semicolons; a blank part gives
        // null.
        var teile = File.ReadAllText(pfad).Trim().Split(';');
        PinHash? Hash(int i) => i < teile.Length && teile[i].Trim().Length > 0 ? PinHash.Aus(teile[i].Trim()) : null;
        return (Hash(0), Hash(1));
    }

    private static int NummerLesen(string pfad)
    {
        if (!File.Exists(pfad)) return 0;
        // The first line is skipped; unparsable lines count as 0, so the result is the largest
        // number found, or 0.
        return File.ReadAllLines(pfad).Skip(1).Select(z => z.Trim())
            .Select(z => int.TryParse(z, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : 0)
            .DefaultIfEmpty(0).Max();
    }

    /// <summary>
    /// Liefert die Zahl der übernommenen Bons und Tage und die höchste Bon-Nummer, die schon vergeben war.
    /// </summary>
    private static (int Bons, int Tage, int HoechsteNummer) BonsUebernehmen(string ordner, Journal journal, List<string> warnungen)
    {
        var ergebnis = new List<(DateOnly Tag, string Kasse, int Nummer, GespeichertePosition Pos)>();

        // Sorted by file name with ordinal comparison, so dated names are read in order.
        var tagesdateien = Directory.EnumerateFiles(ordner, "*-bons.csv").OrderBy(f => f, StringComparer.Ordinal);
        foreach (var datei in tagesdateien)
        {
            var zeile = 0;
            foreach (var roh in File.ReadLines(datei))
            {
                zeile++;
                var teile = KatalogCsv.ZeileTeilen(roh);
                // Any row with fewer than ten fields or an unreadable date, number, price or
                // article number is skipped and reported.
                if (teile.Count < 10
                    || !DateOnly.TryParseExact(teile[0], "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var tag)
                    || !int.TryParse(teile[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out var nummer)
                    || !KatalogCsv.TryPreis(teile[4], out var preis)
                    || !int.TryParse(teile[7], NumberStyles.Integer, CultureInfo.InvariantCulture, out var artikelNummer))
                {
                    warnungen.Add($"{Path.GetFileName(datei)} Zeile {zeile}: nicht lesbar – übersprungen");
                    continue;
                }

                var kategorie = teile[5].Trim().ToUpperInvariant();
                // A credited row gets -1 instead of 1 in the fifth field.
                var gutgeschrieben = teile[9].Trim().Equals("True", StringComparison.OrdinalIgnoreCase);

                ergebnis.Add((
                    tag,
                    teile[1],
                    nummer,
                    new GespeichertePosition(
                        artikelNummer,
                        teile[3],
                        kategorie,
                        preis,
                        gutgeschrieben ? -1 : 1,
                        kategorie == "PG" || kategorie == "PE")));
            }
        }

        journal.HistorieAnlegen(ergebnis);

        // Receipts are counted as distinct day, till and number triples, so three rows of receipt
        // 12 at one till on one day count once.
        return (
            ergebnis.Select(e => (e.Tag, e.Kasse, e.Nummer)).Distinct().Count(),
            ergebnis.Select(e => e.Tag).Distinct().Count(),
            ergebnis.Select(e => e.Nummer).DefaultIfEmpty(0).Max());
    }
}
