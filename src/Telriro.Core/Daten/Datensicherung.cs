using System.Globalization;

namespace Telriro.Core.Daten;

/// <summary>
/// Datensicherung: eine Kopie des Journals in den Sicherungsordner, die
/// neuesten Sicherungen behalten, ältere löschen.
/// Dateien heißen <c>telriro-JJJJ-MM-TT.db</c>.
/// </summary>
public static class Datensicherung
{
    private const string Praefix = "telriro-";

    /// <summary>Sichert <paramref name="journal"/> in <paramref name="ordner"/>. Gibt den Dateipfad zurück.</summary>
    public static string Erstellen(Journal journal, string ordner, DateTime jetzt, int behalten = 30)
    {
        var pfad = Path.Combine(ordner, Praefix + jetzt.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ".db");
        journal.Sichern(pfad);

        var vorhanden = Directory.GetFiles(ordner, Praefix + "????-??-??.db");
        foreach (var alt in vorhanden.OrderByDescending(f => f, StringComparer.Ordinal).Skip(behalten))
        {
            File.Delete(alt);
        }

        return pfad;
    }
}
