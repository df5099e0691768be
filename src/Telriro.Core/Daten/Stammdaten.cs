using System.Text.Json.Serialization;
using Telriro.Core.Druck;
using Telriro.Core.Katalog;

namespace Telriro.Core.Daten;

/// <summary>
/// Was die Einstellungen ändern: der Katalog (Artikel und Kategorien), die Drucker und ihr
/// Anschluss, die Pins, der gemeinsame Drucksatz. Kassenstatistiken und Bon-Historie wachsen
/// mit der Laufzeit und haben deshalb ihre eigenen, getrennt gespeicherten Bereiche in der Datenbank.
/// </summary>
public sealed record Stammdaten(
    IReadOnlyList<Artikel> Artikel,
    IReadOnlyList<Kategorie> Kategorien,
    IReadOnlyList<Drucker> Drucker,
    DruckPlan Plan,
    PinHash? AdminPin,
    PinHash? StatistikPin)
{
    public const string Schluessel = "stammdaten";

    /// <summary>Was gilt, solange nichts gespeichert ist.</summary>
    public static Stammdaten Leer { get; } = new(
        Array.Empty<Artikel>(),
        Standard.Kategorien,
        [new("kasse", "Kasse", "127.0.0.1", 9100, 48), new("kueche", "Küche", "127.0.0.1", 9100, 48)],
        DruckPlan.WieBisher,
        null,
        null);

    public static Stammdaten Laden(Journal journal) => journal.Lesen<Stammdaten>(Schluessel) ?? Leer;
    public void Speichern(Journal journal) => journal.Schreiben(Schluessel, this);

    [JsonIgnore]
    public Katalog.Katalog Katalog => new(Artikel, Kategorien);
}
