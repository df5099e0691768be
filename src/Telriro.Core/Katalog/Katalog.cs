namespace Telriro.Core.Katalog;

/// <summary>Die vollständige Artikelliste des Standes samt ihrer Kategorien – einmal aufbereitet, ohne Datei­zugriff beim Buchen.</summary>
public sealed class Katalog
{
    private readonly Dictionary<string, Kategorie> _kategorien;

    public Katalog(IEnumerable<Artikel> artikel, IEnumerable<Kategorie> kategorien)
    {
        Artikel = [.. artikel];
        Kategorien = [.. kategorien];
        _kategorien = Kategorien.ToDictionary(k => k.Code, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Alle Artikel in der Reihenfolge der Quelldatei.</summary>
    public IReadOnlyList<Artikel> Artikel { get; }

    /// <summary>Die Warengruppen in der übergebenen Reihenfolge.</summary>
    public IReadOnlyList<Kategorie> Kategorien { get; }

    /// <summary>Liefert die Kategorie mit diesem Code – oder <see langword="null"/>.</summary>
    public Kategorie? KategorieVon(string code) => _kategorien.GetValueOrDefault(code);

    /// <summary>Ob dieser Artikel selbst eine Pfand-Position ist.</summary>
    public bool IstPfand(Artikel artikel) => KategorieVon(artikel.Kategorie)?.IstPfand == true;

    /// <summary>Die Artikel einer Kategorie in Anzeigereihenfolge: <c>Position</c> aufsteigend, bei gleicher Position die <c>Nummer</c>.</summary>
    public IEnumerable<Artikel> In(string kategorie) => Artikel
        .Where(a => string.Equals(a.Kategorie, kategorie, StringComparison.OrdinalIgnoreCase))
        .OrderBy(a => a.Position)
        .ThenBy(a => a.Nummer);

    /// <summary>Die Pfand-Position, die zu diesem Artikel gehört – oder <see langword="null"/>, wenn er keinen Pfand hat.</summary>
    public Artikel? PfandFuer(Artikel artikel)
    {
        if (!artikel.MitPfand)
        {
            return null;
        }
        var kategorie = KategorieVon(artikel.Kategorie)?.PfandCode;
        return kategorie is null ? null : In(kategorie).FirstOrDefault();
    }

    /// <summary>Alle Artikel, deren Kategorie ein Pfand ist – der Vorrat für den Pfand-Strip.</summary>
    public IEnumerable<Artikel> PfandArtikel() => Artikel
        .Where(IstPfand)
        .OrderBy(a => a.Kategorie)
        .ThenBy(a => a.Position);

    /// <summary>Ein leerer Katalog – solange noch keine Datei eingelesen wurde.</summary>
    public static Katalog Leer { get; } = new([], Standard.Kategorien);
}
