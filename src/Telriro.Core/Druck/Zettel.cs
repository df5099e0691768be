/*
 * Turns a saved order into printable slips, and also builds the test page and the daily summary,
 * as byte sequences from chained EscPos builder calls. Fuer always puts the pickup slip first,
 * then adds output slips per group of plan entries. The private helpers Abholschein and
 * Ausgabezettel lay out one slip each. The text helper Zeile pads or truncates label/value pairs
 * to the printer's column count for the daily summary.
 */
using System.Globalization;

namespace Telriro.Core.Druck;

/// <summary>
/// Baut aus einer ausgelösten Bestellung die Zettel für die Drucker – reine
/// Funktion, damit sie ohne angeschlossenen Drucker prüfbar bleiben.
/// </summary>
public static class Zettel
{
    /// <summary>
    /// Alle Zettel einer Bestellung in Druckreihenfolge. Zuerst der Abholschein,
    /// dann je Empfänger (Drucker + Titel + <see cref="Ausgabe.JeStueck"/>) die
    /// Ausgabezettel; ohne <see cref="Ausgabe.JeStueck"/> gehen die Artikel als
    /// Sammelzettel in einen Auftrag.
    /// </summary>
    public static IReadOnlyList<DruckZettel> Fuer(
        Daten.GespeicherteBestellung b, DruckPlan plan, bool[,]? logo = null)
    {
        // The pickup slip is added before any grouping, so the returned list is never empty, even
        // when no position matches an output.
        var zettel = new List<DruckZettel>
        {
            Abholschein(b, plan, logo),
        };

        // Plan entries sharing printer, title and per-piece flag collapse into one group whose
        // categories are pooled, so two entries for the same printer and title yield a single
        // slip.
        foreach (var gruppe in plan.Ausgaben.GroupBy(a => (a.DruckerId, a.Titel, a.JeStueck)))
        {
            var kategorien = gruppe.Select(a => a.Kategorie)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Deposit positions never reach an output slip; positions whose category no entry
            // names are printed on no output slip.
            var passend = b.Positionen.Where(p => !p.IstPfand && kategorien.Contains(p.Kategorie)).ToList();
            if (passend.Count == 0)
            {
                // A group without matching positions produces no slip at all rather than an empty
                // one.
                continue;
            }

            if (gruppe.Key.JeStueck)
            {
                // Je Stück wird jede Einheit einzeln gedruckt (5 Stück = 5 Zettel);
                // sonst wird die Menge in einem Zettel gesammelt.
                foreach (var p in passend)
                {
                    // A quantity of 0 or less produces no slips for that position.
                    for (var n = 0; n < p.Menge; n++)
                    {
                        // Each per-piece slip carries quantity 1 with the amount hidden, so only
                        // the name is printed.
                        zettel.Add(new DruckZettel(
                            gruppe.Key.DruckerId,
                            $"{gruppe.Key.Titel} #{b.Nummer} – {p.Name}",
                            Ausgabezettel(b, gruppe.Key.Titel, [(p.Name, 1)], false)));
                    }
                }
            }
            else
            {
                // Positions with the same name are merged and their quantities summed, e.g. Pommes
                // ×2 and Pommes ×1 become "3 x Pommes", sorted by name.
                var zeilen = passend.GroupBy(p => p.Name)
                    .OrderBy(g => g.Key)
                    .Select(g => (g.Key, g.Sum(p => p.Menge)))
                    .ToList();
                zettel.Add(new DruckZettel(
                    gruppe.Key.DruckerId,
                    $"{gruppe.Key.Titel} #{b.Nummer}",
                    Ausgabezettel(b, gruppe.Key.Titel, zeilen, true)));
            }
        }

        return zettel;
    }

    /// <summary>Testseite mit Zeichenraster zum Prüfen des Breitenteilers.</summary>
    public static byte[] Testseite(Drucker d, string version, DateTimeOffset zeit)
    {
        // The digit row has exactly d.Zeichen characters, so a wrapped or clipped last digit shows
        // that the configured width does not match the paper.
        return EscPos.Neu()
            .Ausrichten(Ausrichtung.Mitte)
            .Groesse(2, 2).Fett(true).Zeile("Testdruck")
            .Groesse(1, 1).Fett(false).Zeile(d.Name).Zeile($"{d.Host}:{d.Port}")
            .Vorschub(1)
            .Ausrichten(Ausrichtung.Links)
            .Zeile("Umlaute: äöü ÄÖÜ ß – Euro: 12,50 €")
            .Zeile(new string('-', d.Zeichen))
            .Zeile(string.Concat(Enumerable.Range(0, d.Zeichen).Select(i => (char)('0' + (i % 10)))))
            .Vorschub(1)
            .Ausrichten(Ausrichtung.Mitte)
            .Zeile("Telriro " + version)
            .Zeile(zeit.ToString("dd.MM.yyyy HH:mm"))
            .Schneiden(3)
            .Bytes();
    }

    /// <summary>Tagesabschluss aus der Statistik.</summary>
    public static byte[] Tagesabschluss(
        Daten.TagesStatistik t, int zeichen, string version, DateTimeOffset zeit)
    {
        // German culture gives weekday names and decimal commas, e.g. 1234.5 formats as "1.234,50
        // €".
        var d = CultureInfo.GetCultureInfo("de-DE");
        var b = EscPos.Neu()
            .Ausrichten(Ausrichtung.Mitte)
            .Groesse(2, 2).Fett(true).Zeile("Tagesabschluss")
            .Groesse(1, 1).Zeile(t.Tag.ToString("dddd, dd.MM.yyyy", d)).Fett(false)
            .Vorschub(1)
            .Ausrichten(Ausrichtung.Links)
            .Zeile(Zeile("Bestellungen", t.Bestellungen.ToString(d), zeichen))
            .Zeile(Zeile("Stück", t.Artikel.Sum(a => a.Menge).ToString(d), zeichen))
            .Fett(true)
            .Zeile(Zeile("Umsatz (ohne Pfand)", t.Umsatz.ToString("#,##0.00 €", d), zeichen))
            .Fett(false)
            .Zeile(Zeile("Pfand-Saldo", t.PfandSaldo.ToString("#,##0.00 €", d), zeichen))
            .Zeile(new string('-', zeichen));
        foreach (var a in t.Artikel)
        {
            // The quantity is right-aligned in four columns so article names line up.
            b = b.Zeile(Zeile($"{a.Menge,4} x {a.Name}", a.Umsatz.ToString("#,##0.00 €", d), zeichen));
        }

        return b.Zeile(new string('-', zeichen))
            .Ausrichten(Ausrichtung.Mitte)
            .Zeile("gedruckt " + zeit.ToString("dd.MM.yyyy HH:mm", d))
            .Zeile("Telriro " + version)
            .Schneiden(3)
            .Bytes();
    }

    /// <summary>Abholschein: Nummer + Pager + Zeit + Kopfzeilen, an die Theke geheftet.</summary>
    private static DruckZettel Abholschein(
        Daten.GespeicherteBestellung b, DruckPlan plan, bool[,]? logo)
    {
        var e = EscPos.Neu().Ausrichten(Ausrichtung.Mitte);
        if (logo is not null)
        {
            // The raster logo sits above the header lines only when one is supplied.
            e = e.Rasterbild(logo).Vorschub(1);
        }

        foreach (var z in plan.Kopfzeilen)
        {
            e = e.Zeile(z);
        }

        e = e.Vorschub(1)
            .Zeile("Abholschein")
            .Groesse(3, 3).Fett(true).Zeile(b.Nummer.ToString())
            .Groesse(1, 1).Fett(false);
        // The pager line appears only when the order has a pager number.
        if (b.Pager is { } pager)
        {
            e = e.Fett(true).Groesse(2, 2).Zeile("Pager " + pager)
                .Groesse(1, 1).Fett(false);
        }

        e = e.Vorschub(1).Zeile(b.Zeit.ToString("dd.MM.yyyy HH:mm")).Schneiden(3);

        // The job title repeats the pager so the print job can be told apart without its bytes.
        var titel = $"Abholschein #{b.Nummer}" + (b.Pager is { } p ? $" (Pager {p})" : "");
        return new DruckZettel(plan.AbholscheinDrucker, titel, e.Bytes());
    }

    /// <summary>Ausgabezettel: Titel, Nummer, Pager und die Artikelzeilen.</summary>
    private static byte[] Ausgabezettel(
        Daten.GespeicherteBestellung b, string titel, IEnumerable<(string Name, int Menge)> zeilen,
        bool mengeZeigen)
    {
        var e = EscPos.Neu()
            .Ausrichten(Ausrichtung.Mitte)
            .Fett(true).Zeile(titel.ToUpperInvariant()).Fett(false)
            .Groesse(2, 2).Fett(true).Zeile("Nr. " + b.Nummer)
            .Groesse(1, 1).Fett(false);
        if (b.Pager is { } pager)
        {
            e = e.Fett(true).Zeile("Pager " + pager).Fett(false);
        }

        // Item lines use double height for readability at the counter; size is reset before the
        // time line.
        e = e.Vorschub(1).Ausrichten(Ausrichtung.Links).Groesse(1, 2);
        foreach (var (name, menge) in zeilen)
        {
            e = e.Zeile(mengeZeigen ? $"{menge} x {name}" : name);
        }

        return e.Groesse(1, 1)
            .Vorschub(1)
            .Ausrichten(Ausrichtung.Mitte)
            .Zeile(b.Zeit.ToString("HH:mm"))
            .Schneiden(3)
            .Bytes();
    }

    /// <summary>Linksbündiger Name, rechtsbündiger Wert auf <paramref name="zeichen"/> Spalten.</summary>
    private static string Zeile(string links, string rechts, int zeichen)
    {
        // Needs at least one space between the parts; otherwise the left text is cut. E.g. width
        // 20, "Umsatz (ohne Pfand)" (19) and "12,50 €" (7): 27 > 20, so 11 characters are kept,
        // giving "Umsatz (ohn. 12,50 €" at exactly 20.
        if (links.Length + rechts.Length + 1 > zeichen)
        {
            return links[..Math.Max(0, zeichen - rechts.Length - 2)] + ". " + rechts;
        }

        // Pads with spaces to fill the width, e.g. 10 + 7 characters at width 20 leaves 3 spaces.
        return links + new string(' ', zeichen - links.Length - rechts.Length) + rechts;
    }
}
