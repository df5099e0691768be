/*
 * Parses a comma-separated article list into a Katalog and collects warnings for skipped lines.
 * The header line is split and mapped to column positions by name, ignoring case. A missing
 * required column throws, while a data line that fails to parse or repeats a number is skipped
 * with a warning naming its line. ZeileTeilen handles quoting, TryArtikel checks and converts the
 * fields, and TryPreis accepts a decimal comma.
 */
using System.Globalization;
using System.Text;

namespace Telriro.Core.Katalog;

/// <summary>
/// Warnungen holds one message for each skipped data line.
/// </summary>
public sealed record KatalogImport(Katalog Katalog, IReadOnlyList<string> Warnungen);

/// <summary>Datei-Import der Artikelliste: Komma als Trenner, Felder mit <c>"</c> quotiert.</summary>
public static class KatalogCsv
{
    /// <summary>
    /// Required columns; any further columns are ignored.
    /// </summary>
    private static readonly string[] Spalten = ["Nummer", "Typ", "Sortnummer", "Name", "Preis", "Pfand"];

    /// <summary>Liest die Artikelliste. Die erste Zeile muss die Spaltennamen enthalten, Reihenfolge egal; fehlende Spalten sind ein Fehler, unlesbare Zeilen fallen einzeln weg.</summary>
    public static KatalogImport Lesen(TextReader reader, IEnumerable<Kategorie>? kategorien = null)
    {
        var warnungen = new List<string>();
        var artikel = new List<Artikel>();
        // The first line with a given Nummer wins; later duplicates are skipped.
        var gesehen = new HashSet<int>();

        var kopfzeile = reader.ReadLine();
        if (kopfzeile is null)
        {
            // An empty input gives an empty catalog with no warnings rather than an error.
            return new(new(artikel, kategorien ?? Standard.Kategorien), warnungen);
        }
        var index = SpaltenIndex(ZeileTeilen(kopfzeile));
        var fehlend = Spalten.Where(s => !index.ContainsKey(s)).ToArray();
        if (fehlend.Length > 0)
        {
            throw new FormatException("produkte.csv: Spalten fehlen: " + string.Join(", ", fehlend));
        }

        var zeilennummer = 1;
        string? zeile;
        while ((zeile = reader.ReadLine()) is not null)
        {
            zeilennummer++;
            if (string.IsNullOrWhiteSpace(zeile))
            {
                continue;
            }
            if (!TryArtikel(ZeileTeilen(zeile), index, out var a, out var fehler))
            {
                warnungen.Add($"Zeile {zeilennummer}: {fehler} – übersprungen");
                continue;
            }
            if (!gesehen.Add(a.Nummer))
            {
                warnungen.Add($"Zeile {zeilennummer}: Nummer {a.Nummer} doppelt – übersprungen");
                continue;
            }
            artikel.Add(a);
        }
        return new(new(artikel, kategorien ?? Standard.Kategorien), warnungen);
    }

    private static Dictionary<string, int> SpaltenIndex(IReadOnlyList<string> kopf)
    {
        var index = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < kopf.Count; i++)
        {
            // Header names are trimmed; if a name appears twice, the first column keeps it.
            index.TryAdd(kopf[i].Trim(), i);
        }
        return index;
    }

    private static bool TryArtikel(IReadOnlyList<string> f, Dictionary<string, int> idx, out Artikel artikel, out string fehler)
    {
        // A line shorter than the header yields empty strings for the missing fields instead of
        // failing; the lookup itself cannot miss, because Lesen has checked all required columns.
        string Feld(string name) => idx[name] < f.Count ? f[idx[name]].Trim() : string.Empty;

        artikel = null!;
        if (!int.TryParse(Feld("Nummer"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var nummer))
        {
            // Checks run in the order Nummer, Name, Preis, Typ, and the warning reports only the
            // first failure. NumberStyles.Integer allows surrounding spaces and a leading sign.
            fehler = "Nummer „" + Feld("Nummer") + "“ ungültig"; return false;
        }
        var name = Feld("Name");
        if (name.Length == 0)
        {
            fehler = "Name leer"; return false;
        }
        if (!TryPreis(Feld("Preis"), out var preis))
        {
            fehler = "Preis „" + Feld("Preis") + "“ ungültig"; return false;
        }
        // Sortnummer leer oder unlesbar: Position 0, statt den Import zu kippen.
        if (!int.TryParse(Feld("Sortnummer"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var position))
        {
            position = 0;
        }
        // Upper-cased, so bier is stored as BIER.
        var kategorie = Feld("Typ").ToUpperInvariant();
        if (kategorie.Length == 0)
        {
            fehler = "Typ leer"; return false;
        }
        artikel = new(nummer, name, preis, kategorie, position, Wahr(Feld("Pfand")));
        fehler = string.Empty;
        return true;
    }

    /// <summary>Dezimalkomma ist zugelassen: „3,50“. Negative Preise sind ungültig.</summary>
    public static bool TryPreis(string text, out decimal preis) =>
        decimal.TryParse(text.Replace(',', '.'),
            NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingSign,
            CultureInfo.InvariantCulture, out preis)
        && preis >= 0m;

    /// <summary>
    /// Only 1, true or ja, in any case, count as true; an empty field or anything else means no
    /// deposit.
    /// </summary>
    private static bool Wahr(string text) => text is "1" || text.Equals("true", StringComparison.OrdinalIgnoreCase)
        || text.Equals("ja", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Splits on commas outside quotes and drops the quote characters; a doubled quote inside
    /// quotes gives one literal quote. For example, 7,"Cola ""light""",2 gives the fields 7, Cola
    /// "light" and 2.
    /// </summary>
    internal static IReadOnlyList<string> ZeileTeilen(string zeile)
    {
        var feld = new List<string>();
        var feldInhalt = new StringBuilder();
        var quotiert = false;
        for (var i = 0; i < zeile.Length; i++)
        {
            var zeichen = zeile[i];
            if (zeichen == '"')
            {
                if (quotiert && i + 1 < zeile.Length && zeile[i + 1] == '"')
                {
                    feldInhalt.Append('"');
                    i++;
                }
                else
                {
                    // Any other quote toggles quoting, even mid-field: ab"c,d" becomes the single
                    // field abc,d.
                    quotiert = !quotiert;
                }
            }
            else if (zeichen == ',' && !quotiert)
            {
                feld.Add(feldInhalt.ToString());
                feldInhalt.Clear();
            }
            else
            {
                feldInhalt.Append(zeichen);
            }
        }
        // The last field is added after the loop, so every line gives at least one field, and a
        // trailing comma adds an empty final field.
        feld.Add(feldInhalt.ToString());
        return feld;
    }
}
