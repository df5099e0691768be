using System.Globalization;
using System.Text.RegularExpressions;

namespace Telriro.Core.Katalog;

/// <summary>
/// Eine Variante einer Gruppe: eine Größe oder Sorte mit der Nummer am Kassensystem.
/// </summary>
public sealed record Variante(string Bezeichnung, Artikel Artikel);

public sealed record ArtikelGruppe(
    string Name,
    string Kategorie,
    int Position,
    IReadOnlyList<Variante> Varianten)
{
    /// <summary>
    /// Eine Gruppe hat Größen, wenn sie mehrere Varianten hat oder ihre einzige
    /// Variante eine Größe trägt – "Krügerl Rot 0,7" ist zugleich Artikelnummer
    /// und Größe. Eine solche Gruppe zeigt eine Auswahl.
    /// </summary>
    public bool HatGroessen => Varianten.Count > 1 || Varianten[0].Bezeichnung.Length > 0;
}

/// <summary>
/// Fasst Artikel zu Kacheln zusammen. Eine Kachel ist das, was gemeint ist – nicht
/// die einzelne Artikelnummer. "Krügerl Rot 0,5" und "Krügerl Rot 0,7" sind zwei
/// Artikel, aber eine Kachel mit zwei Größen.
/// </summary>
public static partial class Gruppen
{
    /// <summary>
    /// Die Größe ist der letzte Wortteil: "0,5 l", "0,33 l", "0,2 l", "Flasche", "Glas".
    /// Der Bindestrich in "Rot-Cola" darf nicht als Trennung zählen.
    /// </summary>
    [GeneratedRegex(@"^(?<name>.+?)\s+(?<groesse>\d+[.,]\d+\s*l|Flasche|Glas)$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex GroessenMuster();

    public static IReadOnlyList<ArtikelGruppe> Bilden(IEnumerable<Artikel> artikel)
    {
        var gruppen = new List<(string Schluessel, string Name, List<Variante> Varianten, Artikel Erster)>();

        foreach (var a in artikel.OrderBy(a => a.Position).ThenBy(a => a.Nummer))
        {
            var treffer = GroessenMuster().Match(a.Name.Trim());
            var (name, groesse) = treffer.Success
                ? (treffer.Groups["name"].Value.Trim(), Normalisieren(treffer.Groups["groesse"].Value))
                : (a.Name.Trim(), string.Empty);

            // Artikel derselben Kategorie mit derselben Grundbezeichnung sind eine Gruppe.
            // Die Kategorie gehört zum Schlüssel, sonst fiele "Bier" im Getränke-Bereich
            // mit einem gleichnamigen im Essen-Bereich zusammen.
            var schluessel = a.Kategorie.ToUpperInvariant() + "|" + name.ToUpperInvariant();
            var i = gruppen.FindIndex(g => g.Schluessel == schluessel && g.Varianten.All(v => v.Bezeichnung.Length > 0));

            // Eine Gruppe nimmt eine weitere Variante nur als Größe entgegen, und nur,
            // wenn alle ihre Varianten Größen sind.
            if (i >= 0 && groesse.Length > 0 && gruppen[i].Varianten.All(v => v.Bezeichnung.Length > 0))
            {
                gruppen[i].Varianten.Add(new(groesse, a));
                continue;
            }

            // Sonst beginnt der Artikel eine eigene Kachel.
            gruppen.Add((schluessel, name, [new(groesse, a)], a));
        }

        return gruppen
            .Select(g => new ArtikelGruppe(g.Name, g.Erster.Kategorie, g.Erster.Position,
                g.Varianten.OrderBy(v => Rang(v.Bezeichnung)).ToList()))
            .ToList();
    }

    /// <summary>"0.5l", "0.5 L" und "0,5 l" sind dieselbe Größe.</summary>
    private static string Normalisieren(string groesse)
    {
        var g = groesse.Trim();
        if (g.Equals("flasche", StringComparison.OrdinalIgnoreCase)) return "Flasche";
        if (g.Equals("glas", StringComparison.OrdinalIgnoreCase)) return "Glas";
        return g.TrimEnd('l', 'L').Trim().Replace('.', ',') + " l";
    }

    /// <summary>Kleine Größen zuerst, dann Glas, Flasche zuletzt.</summary>
    private static decimal Rang(string bezeichnung)
    {
        if (bezeichnung.Equals("Flasche", StringComparison.Ordinal)) return 1000;
        return decimal.TryParse(bezeichnung.Replace(" l", "").Replace(',', '.'),
            NumberStyles.Number, CultureInfo.InvariantCulture, out var liter) ? liter : 500;
    }
}
