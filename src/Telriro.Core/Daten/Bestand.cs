using System.Text.Json.Serialization;
using Telriro.Core.Bestellungen;

namespace Telriro.Core.Daten;

/// <summary>
/// Bestand je Artikelnummer: ob ausverkauft und ein optionaler Rest.
/// </summary>
public sealed record BestandEintrag(bool Ausverkauft, int? Rest);

/// <summary>
/// Der Artikelbestand, persistiert unter <see cref="Schluessel"/>.
/// </summary>
public sealed record Bestand(IReadOnlyDictionary<int, BestandEintrag> Eintraege)
{
    /// <summary>Journal-Schlüssel.</summary>
    public const string Schluessel = "bestand";

    /// <summary>Der leere Bestand – ohne Einträge ist nichts ausverkauft.</summary>
    public static Bestand Leer { get; } = new(new Dictionary<int, BestandEintrag>());

    /// <summary>Der letzte gespeicherte Bestand, oder <see cref="Leer"/>.</summary>
    public static Bestand Laden(Journal journal) => journal.Lesen<Bestand>(Schluessel) ?? Leer;

    /// <summary>Persistiert den Bestand als JSON.</summary>
    public void Speichern(Journal journal) => journal.Schreiben(Schluessel, this);

    /// <summary>Resteanzeige im Artikelkopf; Artikel ohne Limit kennen keinen Rest.</summary>
    public int? Rest(int artikel) => Eintraege.GetValueOrDefault(artikel)?.Rest;

    /// <summary>True, wenn der Artikel als ausverkauft markiert ist oder kein Rest mehr da ist.</summary>
    public bool IstAusverkauft(int artikel) =>
        Eintraege.GetValueOrDefault(artikel) is { Ausverkauft: true } or { Rest: <= 0 };

    /// <summary>True, wenn keine Einträge vorhanden sind.</summary>
    [JsonIgnore]
    public bool IstLeer => Eintraege.Count == 0;

    /// <summary>Setzt den Rest eines Artikels; ein Rest von 0 oder weniger markiert ihn als ausverkauft.</summary>
    public Bestand Setzen(int artikel, int? rest) =>
        Mit(artikel, new BestandEintrag(rest is <= 0, rest));

    /// <summary>Setzt bzw. nimmt das Ausverkauft-Kennzeichen weg.</summary>
    public Bestand AusverkauftSetzen(int artikel, bool ausverkauft) =>
        Mit(artikel, new BestandEintrag(ausverkauft, ausverkauft ? Rest(artikel) : (Rest(artikel) is > 0 ? Rest(artikel) : null)));

    /// <summary>Nimmt den Eintrag ganz weg – der Artikel wird wieder durchgängig angeboten.</summary>
    public Bestand Zuruecksetzen(int artikel)
    {
        var e = new Dictionary<int, BestandEintrag>(Eintraege);
        e.Remove(artikel);
        return new Bestand(e);
    }

    /// <summary>Bucht eine ausgelöste Bestellung ab: Reste schrumpfen, bei 0 Ausverkauft.</summary>
    public Bestand Verkauft(Bestellung bestellung)
    {
        var e = new Dictionary<int, BestandEintrag>(Eintraege);
        foreach (var position in bestellung.Positionen)
        {
            if (e.TryGetValue(position.Artikel.Nummer, out var eintrag) && eintrag.Rest is { } rest)
            {
                var neu = Math.Max(0, rest - position.Menge);
                e[position.Artikel.Nummer] = eintrag with { Rest = neu, Ausverkauft = eintrag.Ausverkauft || neu == 0 };
            }
        }

        return new Bestand(e);
    }

    private Bestand Mit(int artikel, BestandEintrag eintrag)
    {
        var e = new Dictionary<int, BestandEintrag>(Eintraege) { [artikel] = eintrag };
        return new Bestand(e);
    }
}
