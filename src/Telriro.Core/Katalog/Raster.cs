namespace Telriro.Core.Katalog;

/// <summary>Die Belegung der Artikel-Felder: ein Raster mit fester Spaltenzahl.</summary>
public static class Raster
{
    /// <summary>Belegt das Raster mit <paramref name="artikel"/>: jeder Artikel an
    /// seine <c>Position</c>, bei einer Kollision auf den nächsten freien Platz
    /// dahinter; Artikel ohne Position (0) füllen danach, nach <c>Nummer</c>
    /// sortiert, die ersten freien Plätze. Der Rest wird mit Leerfeldern aufgefüllt;
    /// das Raster hat mindestens <paramref name="mindestZeilen"/> Zeilen und bei
    /// Bedarf weitere.</summary>
    public static IReadOnlyList<Artikel?> Belegen(IEnumerable<Artikel> artikel, int spalten, int mindestZeilen = 0)
    {
        if (spalten < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(spalten));
        }
        var sortiert = artikel
            .OrderBy(a => a.Position <= 0 ? int.MaxValue : a.Position)
            .ThenBy(a => a.Nummer)
            .ToList();
        var plaetze = new Dictionary<int, Artikel>();
        foreach (var a in sortiert)
        {
            var platz = a.Position > 0 ? a.Position : 1;
            while (plaetze.ContainsKey(platz)) 
            {
                platz++;
            }
            plaetze[platz] = a;
        }
        var höchster = plaetze.Count == 0 ? 0 : plaetze.Keys.Max();
        var zeilen = Math.Max(mindestZeilen, (höchster + spalten - 1) / spalten);

        return [.. Enumerable.Range(1, zeilen * spalten).Select(p => plaetze.GetValueOrDefault(p))];
    }
}
