using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using Telriro.Core.Daten;
using Telriro.Core.Katalog;

namespace Telriro.App.ViewModels;

/// <summary>
/// Ein Tag im Mini-Kalender: das Datum <see cref="Tag"/>, der angezeigte
/// <see cref="Text"/> und ob der Tag <see cref="Gewaehlt"/> ist.
/// </summary>
public sealed record TagAuswahl(DateOnly Tag, string Text, bool Gewaehlt);

/// <summary>
/// Eine Zeile der Bon-Historie des Admin-Vollbilds — je Bon eine Hülle mit
/// Zeit/Betrag und dem Storno mit Rückfrage.
/// </summary>
public sealed partial class BonZeileAdmin(BonEintrag bon, string zeit, string betrag) : ObservableObject
{
    public BonEintrag Bon { get; } = bon;
    public string Zeit { get; } = zeit;
    public string Betrag { get; } = betrag;
    public string Titel => $"Nr. {Bon.Nummer}" + (Bon.Pager is { } p ? $" · Pager {p}" : "");
    public bool IstStorniert => Bon.Storniert;
    public bool Stornierbar => !Bon.Storniert;

    /// <summary>Der Storno-Knopf: scharf geschaltet wird aus „Storno" die Frage
    /// „Wirklich stornieren?".</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(StornoText))]
    public partial bool StornoScharf { get; set; }
    public string StornoText => StornoScharf ? "Wirklich stornieren?" : "Storno";
}

/// <summary>
/// Eine Zeile der Statistik-Karte des Admin-Vollbilds — je Artikel Name/Kategorie,
/// Menge + Umsatz und der Mengenbalken.
/// </summary>
public sealed record StatistikZeile(string Bezeichnung, string Hinweis, int Anzahl, string Umsatz, double Balkenbreite);

/// <summary>
/// Eine Artikel-Zeile der <b>Artikel-Bearbeitung</b> im Admin-Vollbild: die Felder
/// <b>Nummer, Name, Preis, Kategorie, Position</b> + den <b>Pfand</b>-Schalter als
/// direkte Werte-Eingabe. Aus einem <see cref="Artikel"/> gefüllt
/// (<see cref="Aus"/>), ins Kernmodell geprüft zurück (<see cref="TryArtikel"/>).
/// </summary>
public sealed partial class ArtikelBearbeiten : ObservableObject
{
    [ObservableProperty]
    public partial bool MitPfand { get; set; }

    [ObservableProperty]
    private string _nummer = string.Empty;

    [ObservableProperty]
    private string _name = string.Empty;

    [ObservableProperty]
    private string _preis = string.Empty;

    [ObservableProperty]
    private string _kategorie = string.Empty;

    [ObservableProperty]
    private string _position = string.Empty;

    /// <summary>Aus einem Katalog-Artikel — Nummer und Position kulturunabhängig, der
    /// Preis im <b>deutschen</b> Dezimaltext (Komma).</summary>
    public static ArtikelBearbeiten Aus(Artikel a) => new()
    {
        Nummer = a.Nummer.ToString(CultureInfo.InvariantCulture),
        Name = a.Name,
        Preis = a.Preis.ToString("0.00", CultureInfo.GetCultureInfo("de-DE")),
        Kategorie = a.Kategorie,
        Position = a.Position.ToString(CultureInfo.InvariantCulture),
        MitPfand = a.MitPfand,
    };

    /// <summary>Die geprüfte Artikelzeile — Nummer ganz positiv, Name nicht leer, Preis
    /// gültig und höchstens 10000, Kategorie nicht leer (in Großbuchstaben übernommen),
    /// Position ganz (je Fehler eine konkrete Meldung).</summary>
    public bool TryArtikel(out Artikel? artikel, out string fehler)
    {
        artikel = null;
        if (!int.TryParse(Nummer.Trim(), out var nr) || nr <= 0)
        {
            fehler = $"„{Name}“: Nummer ungültig";
            return false;
        }
        if (Name.Trim().Length == 0)
        {
            fehler = $"Artikel {nr}: Name fehlt";
            return false;
        }
        // Der Preistext ohne Eurozeichen, die Geldprüfung.
        if (!KatalogCsv.TryPreis(Preis.Trim().Replace("€", "").Trim(), out var preis))
        {
            fehler = $"„{Name}“: Preis „{Preis}“ ungültig";
            return false;
        }
        // Plausibilitätsgrenze: ein Tippfehler (30000.00) wird hier abgewiesen.
        if (preis > 10000m)
        {
            fehler = $"„{Name}“: Preis {preis} unplausibel";
            return false;
        }
        if (Kategorie.Trim().Length == 0)
        {
            fehler = $"„{Name}“: Kategorie fehlt";
            return false;
        }
        int.TryParse(Position.Trim(), out var position);   // leer/ungültig = 0
        artikel = new Artikel(nr, Name.Trim(), preis, Kategorie.Trim().ToUpperInvariant(), position, MitPfand);
        fehler = string.Empty;
        return true;
    }
}
