namespace Telriro.Core.Bestellungen;

/// <summary>
/// Wechselgeld und Vorschläge für den gegebenen Betrag: "Berechnen" errechnet
/// Wechselgeld, "Vorschläge" liefert Beträge, die aufrunden.
/// </summary>
public static class Rechner
{
    private static readonly decimal[] Stufen = [5m, 10m, 20m, 50m, 100m];

    public static decimal Rueckgeld(decimal gesamt, decimal gegeben) => gegeben - gesamt;

    /// <summary>
    /// Bis zu drei runde Vorschläge, aufsteigend: je Stufe aus 5/10/20/50/100 € das nächste
    /// Vielfache oberhalb des Betrags, ohne Doppelte, davon die kleinsten.
    /// </summary>
    public static IReadOnlyList<decimal> VorschlaegeGegeben(decimal gesamt)
    {
        if (gesamt <= 0) return [];

        // Sortiert, damit der kleinste immer links steht.
        return Stufen.Select(s => (Math.Floor(gesamt / s) + 1) * s)
             .Distinct()
             .OrderBy(b => b)
             .Take(AnzahlVorschlaege)
             .ToList();
    }

    private const int AnzahlVorschlaege = 3;
}
