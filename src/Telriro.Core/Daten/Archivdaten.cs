namespace Telriro.Core.Daten;

/// <summary>Eine abgeschlossene Bestellung mit ihren Positionen und Modifikatoren.</summary>
public sealed record GespeicherteBestellung(
    int Nummer,
    DateTimeOffset Zeit,
    int? Pager,
    decimal Gesamt,
    decimal Pfand,
    IReadOnlyList<GespeichertePosition> Positionen);

/// <summary>Verkaufte Stückzahl und Umsatz je Artikel.</summary>
public sealed record ArtikelStatistik(int ArtikelNummer, string Name, string Kategorie, int Menge, decimal Umsatz);

/// <summary>Aggregierte Auswertung eines Tages.</summary>
public sealed record TagesStatistik(
    DateOnly Tag,
    int Bestellungen,
    decimal Umsatz,
    decimal PfandSaldo,
    IReadOnlyList<ArtikelStatistik> Artikel);

/// <summary>Kurze Zeile für die Bestellübersicht.</summary>
public sealed record BonEintrag(
    int Nummer,
    DateTimeOffset Zeit,
    int? Pager,
    decimal Gesamt,
    bool Storniert,
    string Kurz);

/// <summary>Ein Auftrag der Druckerwarteschlange, der noch gedruckt wird.</summary>
public sealed record OffenerAuftrag(
    long Id,
    int Bestellung,
    string DruckerId,
    string Titel,
    byte[] Daten,
    int Versuche,
    DateTimeOffset Erstellt,
    string LetzterFehler);
