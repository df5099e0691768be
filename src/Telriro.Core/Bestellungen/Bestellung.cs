using System.Collections.Immutable;
using Telriro.Core.Katalog;

namespace Telriro.Core.Bestellungen;

/// <summary>Eine Zeile der Bonübersicht: Artikel, Menge und zugehöriges Pfand; <see cref="Summe"/> ohne Pfand.</summary>
public sealed record Position(Artikel Artikel, int Menge, Artikel? Pfand)
{
    public decimal Summe => Artikel.Preis * Menge;
}

/// <summary>
/// Eine Zeile des Pfandblocks. Nimmt der Kunde dasselbe Pfand zu mehreren
/// Positionen mit, fasst der Block es trotzdem in EINE Zeile zusammen.
/// </summary>
public sealed record PfandZeile(Artikel Pfand, int Menge)
{
    public decimal Summe => Pfand.Preis * Menge;
}

/// <summary>
/// Die Bestellung als <b>unveränderlicher Wert</b>. Jede Änderung liefert eine neue Bestellung,
/// die ihren Vorgänger am Knoten hält; <see cref="LetzteRueckgaengig"/> führt zu ihm zurück.
///
/// Die Gesamtformel:
///   Warenwert = SUM(Artikel.Preis×Menge), Pfandwert = SUM(Pfand.Preis×Menge),
///   Gesamt = Warenwert + Pfandwert.
///
/// Das Pfand setzt sich zusammen aus dem Pfand der Positionen und dem direkt gebuchten Pfand
/// (Pfand-Artikel und "Pfand zurück").
/// </summary>
public sealed class Bestellung
{
    public static Bestellung Leer { get; } = new(
        ImmutableList<Position>.Empty,
        ImmutableDictionary<Artikel, int>.Empty, null);

    private readonly ImmutableList<Position> _positionen;
    /// <summary>Das direkt gebuchte Pfand, unabhängig von den Positionen.</summary>
    private readonly ImmutableDictionary<Artikel, int> _pfandHand;
    /// <summary>
    /// Der Vorgänger am Knoten — für <see cref="LetzteRueckgaengig"/>. Am Knoten, nicht neben der
    /// Bestellung: so braucht kein Aufrufer einen zweiten Pfad, um sie wiederherzustellen, und
    /// der Undo-Knopf weiß immer, wohin es zurückgeht.
    /// </summary>
    private readonly Bestellung? _vorher;

    private Bestellung(ImmutableList<Position> positionen,
                       ImmutableDictionary<Artikel, int> pfandHand, Bestellung? vorher)
    {
        _positionen = positionen;
        _pfandHand = pfandHand;
        _vorher = vorher;
    }

    public IReadOnlyList<Position> Positionen => _positionen;

    /// <summary>
    /// Der Pfandblock: das Pfand der Positionen und das direkt gebuchte Pfand in einer Tabelle,
    /// je Pfand EINE Zeile. Zeilen mit Menge 0 entfallen.
    /// </summary>
    public IReadOnlyList<PfandZeile> PfandZeilen
    {
        get
        {
            var je = new Dictionary<Artikel, int>();
            foreach (var p in _positionen.Where(p => p.Pfand is not null))
                je[p.Pfand!] = je.GetValueOrDefault(p.Pfand!) + p.Menge;
            foreach (var (pfand, menge) in _pfandHand)
                je[pfand] = je.GetValueOrDefault(pfand) + menge;
            // Kategorie, dann Nummer.
            return je.Where(kv => kv.Value != 0)
                     .OrderBy(kv => kv.Key.Kategorie).ThenBy(kv => kv.Key.Nummer)
                     .Select(kv => new PfandZeile(kv.Key, kv.Value))
                     .ToList();
        }
    }

    /// <summary>Nichts im Checkout, kein Pfand.</summary>
    public bool IstLeer => _positionen.IsEmpty && PfandZeilen.Count == 0;

    /// <summary>Warenwert — Artikel ohne Pfand.</summary>
    public decimal Warenwert => _positionen.Sum(p => p.Summe);

    /// <summary>Pfandwert: Summe aller Zeilen des Pfandblocks.</summary>
    public decimal Pfandwert => PfandZeilen.Sum(z => z.Summe);

    public decimal Gesamt => Warenwert + Pfandwert;

    public Bestellung Hinzufuegen(Artikel artikel, Katalog.Katalog katalog)
    {
        // Ein Pfand ist kein Artikel: es wird direkt als Pfand gebucht und erscheint nur im Pfandblock.
        if (katalog.IstPfand(artikel)) return PfandBuchen(artikel, 1);

        var i = _positionen.FindIndex(p => p.Artikel == artikel);
        var neu = i >= 0
            ? _positionen.SetItem(i, _positionen[i] with { Menge = _positionen[i].Menge + 1 })
            : _positionen.Add(new Position(artikel, 1, katalog.PfandFuer(artikel)));
        return new Bestellung(neu, _pfandHand, this);
    }

    /// <summary>
    /// "Pfand zurück": bucht eine Einheit des Pfands ab, weil der Kunde die Flasche mitbringt;
    /// der Pfandwert sinkt entsprechend.
    /// </summary>
    public Bestellung PfandZurueck(Artikel pfand) => PfandBuchen(pfand, -1);

    private Bestellung PfandBuchen(Artikel pfand, int delta)
    {
        var menge = _pfandHand.GetValueOrDefault(pfand) + delta;
        var neu = menge == 0 ? _pfandHand.Remove(pfand) : _pfandHand.SetItem(pfand, menge);
        return new Bestellung(_positionen, neu, this);
    }

    /// <summary>Minus: eine Einheit weg; bei 1 die Position ganz raus.</summary>
    public Bestellung Verringern(int artikelNummer)
    {
        var i = _positionen.FindIndex(p => p.Artikel.Nummer == artikelNummer);
        if (i < 0) return this;
        var p = _positionen[i];
        var neu = p.Menge > 1
            ? _positionen.SetItem(i, p with { Menge = p.Menge - 1 })
            : _positionen.RemoveAt(i);
        return new Bestellung(neu, _pfandHand, this);
    }

    /// <summary>Trash: die ganze Position weg. Ohne Treffer: dieselbe Bestellung.</summary>
    public Bestellung Entfernen(int artikelNummer)
    {
        var neu = _positionen.RemoveAll(p => p.Artikel.Nummer == artikelNummer);
        return neu.Count == _positionen.Count ? this : new Bestellung(neu, _pfandHand, this);
    }

    /// <summary>
    /// Die letzte Änderung rückgängig: der Vorgänger am Knoten. Von der leeren
    /// Bestellung aus bleibt sie leer.
    /// </summary>
    public Bestellung LetzteRueckgaengig() => _vorher ?? Leer;
}
