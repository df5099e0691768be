/*
 * Runs the till screen. It turns the catalog into area, group and tile view models, holds the
 * current order, and derives the receipt lines, totals and change from it. It also drives the
 * numeric keypads for cash given, pager, PIN and stock. Every change to the order goes through
 * Aendern, which replaces the order and updates the tile and area counts. _varianten maps article
 * numbers to tiles and is shared by the rebuild, stock, count and naming code. Service events are
 * posted to the UI thread. Finishing an order that has food first asks for a pager, and only then
 * does Speichern hand the order to the service.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Telriro.App.Dienste;
using Telriro.Core.Bestellungen;
using Telriro.Core.Katalog;

namespace Telriro.App.ViewModels;

/// <summary>Die Kasse: Gerüst und Bestellfluss. Bereiche, Bon und Bezahlen.</summary>
public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Grey for deposit lines, and also the fallback in FarbeVon when a category has no colour of
    /// its own.
    /// </summary>
    private const string PfandFarbe = "#8A909C";
    /// <summary>
    /// German formatting for every amount shown: a comma for decimals and a dot for thousands, so
    /// 1234.5 becomes "1.234,50 €".
    /// </summary>
    private static readonly System.Globalization.CultureInfo De = System.Globalization.CultureInfo.GetCultureInfo("de-DE");

    private readonly IBestellDienst _dienst;
    /// <summary>
    /// Tile view models keyed by article number. Cleared and refilled by SortimentAufbauen. If the
    /// same number occurs twice, the later tile wins.
    /// </summary>
    private readonly Dictionary<int, VarianteVm> _varianten = [];

    /// <summary>
    /// Replaced whenever master data changes. Article lookups and Hinzufuegen always use the
    /// current one.
    /// </summary>
    private Katalog _katalog;

    /// <summary>
    /// Changing the order refreshes every receipt-derived property and re-evaluates whether
    /// Abschliessen can run.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Zeilen), nameof(SummeText), nameof(PfandText),
        nameof(WarenText), nameof(HatPfand), nameof(IstLeer), nameof(GegebenVorschlaege), nameof(DruckenText),
        nameof(HatEssen)), NotifyCanExecuteChangedFor(nameof(AbschliessenCommand))]
    private Bestellung _bestellung = Bestellung.Leer;
    /// <summary>
    /// Cash given as a string of cent digits with no separator, so "1250" means 12.50 €.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(RueckgeldText), nameof(HatRueckgeld), nameof(RueckgeldFehlt), nameof(GegebenText))]
    private string _gegebenEingabe = string.Empty;
    [ObservableProperty]
    private int _bonnummer;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(PagerText), nameof(HatPager))]
    private int? _pager;
    [ObservableProperty]
    private bool _pagerOffen;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(PagerEingabeAnzeige))]
    private string _pagerEingabe = string.Empty;
    /// <summary>
    /// Armed state of the two-tap "clear all". Aendern disarms it on any order change.
    /// </summary>
    [ObservableProperty]
    private bool _leerenBestaetigen;
    [ObservableProperty]
    private IReadOnlyList<DruckerAnzeige> _drucker = [];
    [ObservableProperty]
    private BereichVm? _aktiverBereich;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Essen), nameof(Weine), nameof(Flaschen), nameof(Verkauf))]
    private IReadOnlyList<BereichVm> _bereiche = [];
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HatMeldung))]
    private string? _meldung;
    [ObservableProperty]
    private bool _meldungIstFehler;
    [ObservableProperty]
    private IReadOnlyList<PfandTaste> _pfandArtikel = [];
    [ObservableProperty]
    private Layout _layout;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HatAdmin))]
    private AdminViewModel? _admin;
    [ObservableProperty]
    private bool _pinOffen;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(PinAnzeige))]
    private string _pinEingabe = string.Empty;
    [ObservableProperty]
    private bool _bestandModus;
    /// <summary>
    /// A non-null value means the stock dialog is open for this tile.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(BestandOffen), nameof(BestandTitel))]
    private VarianteVm? _bestandArtikel;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(BestandEingabeAnzeige))]
    private string _bestandEingabe = string.Empty;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HatUpdate))]
    private string? _updateVersion;

    /// <summary>
    /// Set when Abschliessen opened the pager dialog. PagerOk and PagerOhne then finish saving.
    /// </summary>
    private bool _wartetAufPager;
    private UpdateDienst? _update;

    public bool BestandOffen => BestandArtikel is not null;
    public string BestandTitel => BestandArtikel is null ? string.Empty : Anzeigename(BestandArtikel.Artikel);
    /// <summary>
    /// An empty entry means no limit.
    /// </summary>
    public string BestandEingabeAnzeige => BestandEingabe.Length == 0 ? "unbegrenzt" : $"{BestandEingabe} Stück";
    public IReadOnlyList<LayoutWahl> Layouts { get; } =
    [
        new(Layout.A, "A", "Hell & Bento"),
        new(Layout.B, "B", "Dark Pro"),
        new(Layout.C, "C", "Marktplatz"),
        new(Layout.D, "D", "Große Kacheln"),
        new(Layout.E, "E", "Bestellung links"),
        new(Layout.F, "F", "Alles sichtbar")
    ];

    /// <summary>
    /// The order of steps matters. The catalog must be loaded before SortimentAufbauen builds tiles
    /// from it, and the layout falls back to A when the stored setting doesn't parse.
    /// </summary>
    public MainViewModel(IBestellDienst dienst)
    {
        _dienst = dienst;
        _katalog = dienst.Katalog;
        _bonnummer = dienst.NaechsteNummer();
        _layout = Enum.TryParse(dienst.Einstellung("layout", nameof(Layout.A)), out Layout gewaehltes)
            ? gewaehltes : Layout.A;
        SortimentAufbauen();
        // Stock changes only update the tiles. The open order is left alone.
        dienst.BestandGeaendert += () => Dispatcher.UIThread.Post(BestandAnwenden);
        // A master-data change rebuilds the areas and clears the open order, so nothing from the
        // old catalog stays on the receipt.
        dienst.StammdatenGeaendert += () => Dispatcher.UIThread.Post(() =>
        {
            _katalog = _dienst.Katalog;
            SortimentAufbauen();
            Aendern(Bestellung.Leer);
        });
        // The initial printer state is mapped here, and every later status event replaces the
        // whole list on the UI thread.
        Drucker = [.. dienst.DruckerStatus.Select(DruckerAnzeige.Aus)];
        dienst.DruckerStatusGeaendert += s => Dispatcher.UIThread.Post(() => Drucker = [.. s.Select(DruckerAnzeige.Aus)]);
    }

    public string Version => AppInfo.Anzeige;

    /// <summary>
    /// Null when the area was never built, because hinzu skips areas that have no groups.
    /// </summary>
    public BereichVm? Essen => Bereich("essen");
    public BereichVm? Weine => Bereich("weine");
    public BereichVm? Flaschen => Bereich("flaschen");
    public BereichVm? Verkauf => Bereich("verkauf");

    // ---- Der Bon ----

    public IReadOnlyList<BonZeile> Zeilen =>
        [.. Bestellung.Positionen.Select(p => new BonZeile(p.Artikel.Nummer, Anzeigename(p.Artikel),
            Info(p.Artikel), p.Menge, Geld(p.Summe), FarbeVon(p.Artikel.Kategorie), false, false)),
         // Pfand steht am Bonende
         .. Bestellung.PfandZeilen.Select(z => new BonZeile(z.Pfand.Nummer,
            (z.Menge < 0 ? "Zurück: " : "") + PfandArt(z.Pfand),
            z.Pfand.Preis.ToString("0.00", De) + " € je Stück", Math.Abs(z.Menge),
            Geld(z.Summe), Brush.Parse(PfandFarbe), true, z.Menge < 0))];
    public bool IstLeer => Bestellung.IstLeer;
    public bool HatEssen => Bestellung.Positionen.Any(p => p.Artikel.Kategorie == "E");
    public string SummeText => Geld(Bestellung.Gesamt);
    public string WarenText => Geld(Bestellung.Warenwert);
    /// <summary>
    /// Deposit can be negative when more items come back than are charged, and it still shows
    /// because the test is for non-zero.
    /// </summary>
    public bool HatPfand => Bestellung.Pfandwert != 0m;
    public string PfandText => Geld(Bestellung.Pfandwert);

    public string DruckenText => IstLeer ? "Abholschein drucken" : $"Abholschein drucken · {SummeText}";

    public string PagerText => Pager is { } p ? $"Pager {p}" : "Pager";
    public string PagerEingabeAnzeige => PagerEingabe.Length == 0 ? "–" : PagerEingabe;
    public string BonnummerText => $"Nr. {Bonnummer}";

    /// <summary>
    /// BonnummerText is a plain computed property, so its change is raised by hand when the number
    /// changes.
    /// </summary>
    partial void OnBonnummerChanged(int value) => OnPropertyChanged(nameof(BonnummerText));

    // ---- Bezahlen ----

    public IReadOnlyList<GegebenTaste> GegebenVorschlaege => Bestellung.Gesamt is <= 0 ? [] :
        [new(Bestellung.Gesamt, "Passend"),
         .. Rechner.VorschlaegeGegeben(Bestellung.Gesamt).Select(b => new GegebenTaste(b, b.ToString("0.##", De) + " €"))];
    /// <summary>
    /// Divides the cent digits by 100, so "1250" gives 12.50 and an empty entry gives null.
    /// GegebenZiffer only adds digits and caps the entry at seven, so the largest value is
    /// 99,999.99.
    /// </summary>
    public decimal? Gegeben => GegebenEingabe.Length == 0 ? null : decimal.Parse(GegebenEingabe, System.Globalization.CultureInfo.InvariantCulture) / 100;
    public string GegebenText => Gegeben is { } g ? "gegeben " + Geld(g) : "gegeben –";
    public bool RueckgeldFehlt => Gegeben is { } g && g < Bestellung.Gesamt;
    public string RueckgeldText
    {
        get
        {
            if (Gegeben is not { } gegeben) return "–";
            // A negative result is shown as the missing amount, without its sign, after "fehlt".
            decimal r = Rechner.Rueckgeld(Bestellung.Gesamt, gegeben);
            return r < 0 ? "fehlt " + Geld(-r) : Geld(r);
        }
    }

    public bool HatRueckgeld => Gegeben is not null;
    public bool HatPager => Pager is not null;
    public bool HatMeldung => Meldung is not null;
    public bool HatAdmin => Admin != null;
    public bool HatUpdate => UpdateVersion is not null;
    /// <summary>
    /// Shows one dot per digit, so the PIN itself never appears on screen.
    /// </summary>
    public string PinAnzeige => PinEingabe.Length == 0 ? "–" : new string('•', PinEingabe.Length);

    /// <summary>
    /// Called after construction. Until then JetztAktualisieren does nothing because _update is
    /// null.
    /// </summary>
    public void UpdateDienstSetzen(UpdateDienst update)
    {
        _update = update;
        update.UpdateBereit += v => Dispatcher.UIThread.Post(() =>
        {
            UpdateVersion = v;
            Melden($"Update {v} geladen – wird beim nächsten Start eingespielt", false);
        });
    }

    [RelayCommand]
    private void JetztAktualisieren() => _update?.JetztNeuStarten();

    // ---- Die Verwaltung ----

    [RelayCommand]
    private void VerwaltungOeffnen()
    {
        var stamm = _dienst.Stammdaten;
        // With no PIN configured at all, the full administration opens straight away, without the
        // keypad.
        if (stamm.AdminPin is null && stamm.StatistikPin is null)
        {
            AdminZeigen(nurStatistik: false);
            return;
        }
        PinEingabe = string.Empty;
        PinOffen = true;
    }

    [RelayCommand]
    private void PinZiffer(string taste)
    {
        // "‹" is the backspace key on all keypads. It removes the last digit and does nothing when
        // the entry is empty.
        if (taste == "‹")
        {
            PinEingabe = PinEingabe.Length > 0 ? PinEingabe[..^1] : string.Empty;
            return;
        }
        // Taps after eight digits are ignored.
        if (PinEingabe.Length < 8)
            PinEingabe += taste;
    }

    [RelayCommand]
    private void PinAbbrechen() => PinOffen = false;

    [RelayCommand]
    private void PinOk()
    {
        var stamm = _dienst.Stammdaten;
        string eingabe = PinEingabe;
        // The entry is cleared before checking, so a wrong attempt starts the next one from empty
        // while the dialog stays open.
        PinEingabe = string.Empty;

        // The admin PIN is checked first. If both PINs are equal, the full administration wins
        // over statistics only.
        if (stamm.AdminPin?.Passt(eingabe) == true) { PinOffen = false; AdminZeigen(nurStatistik: false); }
        else if (stamm.StatistikPin?.Passt(eingabe) == true) { PinOffen = false; AdminZeigen(nurStatistik: true); }
        else Melden("PIN falsch", fehler: true);
    }

    private void AdminZeigen(bool nurStatistik)
    {
        Meldung = null;
        var vm = new AdminViewModel(_dienst, nurStatistik);
        // Closing the admin view drops it, which hides it through HatAdmin.
        vm.Geschlossen += () => Admin = null;
        Admin = vm;
    }

    // ---- Bestand ----

    [RelayCommand]
    private void BestandModusUmschalten()
    {
        BestandModus = !BestandModus;
        // While this mode is on, Tippen opens the stock dialog instead of ordering.
        if (BestandModus)
            Melden("Bestand: Artikel antippen, um Stückzahl oder „ausverkauft“ zu setzen");
    }

    private void BestandOeffnen(VarianteVm v)
    {
        // Pre-fills the current remaining count. Unlimited shows as empty.
        BestandEingabe = v.Rest?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty;
        BestandArtikel = v;
    }

    [RelayCommand]
    private void BestandZiffer(string taste)
    {
        if (taste == "‹")
            BestandEingabe = BestandEingabe.Length > 0 ? BestandEingabe[..^1] : string.Empty;
        else if (BestandEingabe.Length < 4)
            BestandEingabe = (BestandEingabe + taste).TrimStart('0');
    }

    [RelayCommand]
    private void BestandUebernehmen()
    {
        if (BestandArtikel is null) return;
        int nummer = BestandArtikel.Artikel.Nummer;
        var rest = _dienst.Bestand;
        // An empty entry lifts the limit, and any other entry sets the count. The tiles are only
        // updated by BestandAnwenden, which the constructor ties to BestandGeaendert.
        _dienst.BestandSetzen(BestandEingabe.Length == 0
            ? rest.Zuruecksetzen(nummer)
            : rest.Setzen(nummer, int.Parse(BestandEingabe, System.Globalization.CultureInfo.InvariantCulture)));
        BestandArtikel = null;
    }

    [RelayCommand]
    private void BestandAusverkauft()
    {
        if (BestandArtikel is null) return;
        // Marks the article sold out. Tippen then refuses it.
        _dienst.BestandSetzen(_dienst.Bestand.AusverkauftSetzen(BestandArtikel.Artikel.Nummer, true));
        BestandArtikel = null;
    }

    [RelayCommand]
    private void BestandUnbegrenzt()
    {
        if (BestandArtikel is null) return;
        _dienst.BestandSetzen(_dienst.Bestand.Zuruecksetzen(BestandArtikel.Artikel.Nummer));
        BestandArtikel = null;
    }

    [RelayCommand]
    private void BestandSchliessen() => BestandArtikel = null;

    /// <summary>Überträgt den Bestand auf die Kacheln. Ändert nichts an der Bestellung.</summary>
    private void BestandAnwenden()
    {
        // Copies the remaining count and sold-out flag from the current stock to every tile.
        var bestand = _dienst.Bestand;
        foreach (var v in _varianten.Values)
        {
            v.Rest = bestand.Rest(v.Artikel.Nummer);
            v.Ausverkauft = bestand.IstAusverkauft(v.Artikel.Nummer);
        }
    }

    // ---- Bestellen ----

    [RelayCommand]
    private void Tippen(VarianteVm? variante)
    {
        if (variante is null) return;
        // Im Bestand-Modus öffnet das Antippen die Bestandseingabe
        if (BestandModus) { BestandOeffnen(variante); return; }
        // Sold-out items are refused with an error message that stays until dismissed.
        if (variante.Ausverkauft)
        {
            Melden($"{Anzeigename(variante.Artikel)} ist ausverkauft", fehler: true);
            return;
        }
        // Nicht mehr bestellen, als noch da ist
        if (variante.Rest is { } rest
            && (Bestellung.Positionen.FirstOrDefault(p => p.Artikel == variante.Artikel)?.Menge ?? 0) >= rest)
        {
            // Only the article's own position counts. With Rest 3 and 3 already on the receipt,
            // the fourth tap stops here.
            Melden($"Von {Anzeigename(variante.Artikel)} sind nur noch {rest} da", fehler: true);
            return;
        }
        Aendern(Bestellung.Hinzufuegen(variante.Artikel, _katalog));
    }

    [RelayCommand]
    private void Plus(BonZeile zeile)
    {
        // A line whose number is no longer in the catalog is ignored.
        if (ArtikelMit(zeile.Nummer) is not { } artikel) return;
        // Ein Artikel hält dieselben Grenzen wie seine Kachel: ausverkauft oder der Rest schon auf dem Bon.
        if (!zeile.IstPfand && _varianten.TryGetValue(zeile.Nummer, out var kachel) && (kachel.Ausverkauft || kachel.Rest <= kachel.Menge))
        {
            Melden(kachel.Ausverkauft ? $"{Anzeigename(artikel)} ist ausverkauft" : $"Von {Anzeigename(artikel)} sind nur noch {kachel.Rest} da", fehler: true);
            return;
        }
        // Auf einer Zurück-Zeile heißt + ein weiteres Stück zurück
        Aendern(zeile.IstPfand && zeile.Zurueck
            ? Bestellung.PfandZurueck(artikel)
            : Bestellung.Hinzufuegen(artikel, _katalog));
    }

    [RelayCommand]
    private void Minus(BonZeile zeile)
    {
        if (ArtikelMit(zeile.Nummer) is not { } artikel) return;
        // For articles, minus lowers the quantity. On a deposit line it works against the
        // direction: on a return line it books one deposit item, and on a charged deposit line it
        // books one return.
        Aendern(!zeile.IstPfand ? Bestellung.Verringern(zeile.Nummer)
            : zeile.Zurueck ? Bestellung.Hinzufuegen(artikel, _katalog)
            : Bestellung.PfandZurueck(artikel));
    }

    [RelayCommand]
    private void Entfernen(BonZeile zeile)
    {
        // Deposit lines have no remove. They only change through plus and minus.
        if (!zeile.IstPfand) Aendern(Bestellung.Entfernen(zeile.Nummer));
    }

    /// <summary>
    /// Each deposit article has two keys, one to charge it and one to take it back, chosen by the
    /// Zurueck flag.
    /// </summary>
    [RelayCommand]
    private void PfandBuchen(PfandTaste taste) =>
        Aendern(taste.Zurueck ? Bestellung.PfandZurueck(taste.Pfand) : Bestellung.Hinzufuegen(taste.Pfand, _katalog));

    [RelayCommand]
    private void Rueckgaengig() => Aendern(Bestellung.LetzteRueckgaengig());

    [RelayCommand]
    private void Leeren()
    {
        // The first tap only arms. The second one clears the order and the pager.
        if (!LeerenBestaetigen) { LeerenBestaetigen = true; return; }
        Aendern(Bestellung.Leer);
        Pager = null;
    }

    [RelayCommand]
    private void BereichWaehlen(BereichVm bereich)
    {
        // Only one area is marked active at a time.
        foreach (var b in Bereiche) b.Aktiv = b == bereich;
        AktiverBereich = bereich;
    }

    [RelayCommand]
    private void GegebenWaehlen(GegebenTaste taste) =>
        GegebenEingabe = ((long)(taste.Betrag * 100)).ToString(System.Globalization.CultureInfo.InvariantCulture);

    [RelayCommand]
    private void GegebenZiffer(string taste)
    {
        if (taste == "‹")
        {
            GegebenEingabe = GegebenEingabe.Length > 0 ? GegebenEingabe[..^1] : string.Empty;
            return;
        }
        // Leading zeros are stripped, so a "0" on an empty entry keeps it empty. A digit that
        // would make the entry longer than seven is ignored.
        string v = (GegebenEingabe + taste).TrimStart('0');
        if (v.Length <= 7) GegebenEingabe = v;
    }

    [RelayCommand]
    private void PagerOeffnen()
    {
        // Pre-fills the current pager, or an empty entry when there is none.
        PagerEingabe = Pager?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty;
        PagerOffen = true;
    }

    [RelayCommand]
    private void PagerTaste(string taste)
    {
        if (taste == "‹")
            PagerEingabe = PagerEingabe.Length > 0 ? PagerEingabe[..^1] : string.Empty;
        else if (PagerEingabe.Length < 3)
            PagerEingabe = (PagerEingabe + taste).TrimStart('0');
    }

    [RelayCommand]
    private void PagerAbbrechen() => PagerOffen = _wartetAufPager = false;

    [RelayCommand]
    private void PagerOhne()
    {
        Pager = null;
        PagerOffen = false;
        if (_wartetAufPager) { _wartetAufPager = false; Speichern(); }
    }

    [RelayCommand]
    private void PagerOk()
    {
        // An empty or zero entry means no pager.
        Pager = int.TryParse(PagerEingabe, System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture, out int nr) && nr > 0 ? nr : null;
        PagerOffen = false;
        if (_wartetAufPager) { _wartetAufPager = false; Speichern(); }
    }

    private bool KannAbschliessen() => !Bestellung.IstLeer;

    // Mit Essen wird erst nach dem Pager gefragt
    [RelayCommand(CanExecute = nameof(KannAbschliessen))]
    private void Abschliessen()
    {
        // Food without a pager defers saving. The pager dialog opens, and its OK or "ohne" button
        // resumes through _wartetAufPager.
        if (HatEssen && Pager is null)
        {
            _wartetAufPager = true;
            PagerOeffnen();
            return;
        }
        Speichern();
    }

    /// <summary>
    /// On success it shows the saved number, fetches the next one, and clears the pager and order.
    /// On failure the order, pager and number stay, so the same order can be finished again.
    /// </summary>
    private void Speichern()
    {
        try
        {
            var bon = _dienst.Abschliessen(Bestellung, Pager);
            Melden($"Nr. {bon.Nummer} gespeichert – wird gedruckt");
            Bonnummer = _dienst.NaechsteNummer();
            Pager = null;
            Aendern(Bestellung.Leer);
        }
        catch (Exception e)
        {
            // The error is reported with the number that was being saved.
            ErrorReporting.Melden(e, new Dictionary<string, object?> { ["aktion"] = "Bestellung abschließen", ["nummer"] = Bonnummer });
            Melden("Nicht gespeichert, nichts gedruckt: " + e.Message, fehler: true);
        }
    }

    [RelayCommand]
    private void MeldungSchliessen() => Meldung = null;

    [RelayCommand]
    private void LayoutWaehlen(LayoutWahl wahl)
    {
        Layout = wahl.Layout;
        // Persists the choice, which the constructor reads back at the next start.
        _dienst.EinstellungSetzen("layout", wahl.Layout.ToString());
    }

    // ---- intern ----

    private void SortimentAufbauen()
    {
        // The dictionary is emptied first because GruppeAus refills it for the new tiles.
        _varianten.Clear();
        // The active area's key is remembered so the same area is selected again after the
        // rebuild, falling back to the first area.
        string? aktiv = AktiverBereich?.Schluessel;
        Bereiche = BereicheBilden();
        PfandArtikel = [.. _katalog.PfandArtikel().SelectMany(p => new[]
        {
            new PfandTaste(p, false, $"{PfandArt(p)} +", Geld(p.Preis)),
            new PfandTaste(p, true, $"{PfandArt(p)} zurück", "−" + Geld(p.Preis))
        })];
        AktiverBereich = Bereiche.FirstOrDefault(b => b.Schluessel == aktiv) ?? Bereiche.FirstOrDefault();
        // The new area instances start inactive, so the flag is set again here.
        if (AktiverBereich != null) AktiverBereich.Aktiv = true;
        // Carries the current stock over to the freshly built tiles.
        BestandAnwenden();
    }

    private void Aendern(Bestellung neu)
    {
        Bestellung = neu;
        // Any order change clears the cash given, because the change shown would no longer match
        // the total.
        GegebenEingabe = string.Empty;
        LeerenBestaetigen = false;
        // Mengen an den Kacheln nachführen
        foreach (var v in _varianten.Values)
            v.Menge = neu.Positionen.FirstOrDefault(p => p.Artikel == v.Artikel)?.Menge ?? 0;
        // An area badge is the sum of its tiles' quantities.
        foreach (var b in Bereiche)
            b.Anzahl = b.Gruppen.SelectMany(g => g.Varianten).Sum(v => v.Menge);
    }

    /// <summary>Erfolg verschwindet nach ein paar Sekunden. Fehler bleiben, bis es jemand sieht.</summary>
    private void Melden(string text, bool fehler = false)
    {
        // Errors stay until dismissed. A success message clears itself after four seconds, but
        // only if no newer message has replaced it in the meantime.
        Meldung = text;
        MeldungIstFehler = fehler;
        if (fehler) return;
        string aktuell = text;
        DispatcherTimer.RunOnce(() => { if (Meldung == aktuell) Meldung = null; }, TimeSpan.FromSeconds(4));
    }

    private IReadOnlyList<BereichVm> BereicheBilden()
    {
        var liste = new List<BereichVm>();
        // Areas with no groups are skipped, so an empty catalog category gets no area.
        void hinzu(string schluessel, string titel, string hinweis, string farbe, IEnumerable<ArtikelGruppe> gruppen)
        {
            var g = gruppen.Select(x => GruppeAus(x, Brush.Parse(farbe))).ToList();
            if (g.Count > 0) liste.Add(new BereichVm(schluessel, titel, hinweis, Brush.Parse(farbe), g));
        }

        // Die Farbe kommt aus der Kategorie, sonst gilt die feste
        string farbeEssen = _katalog.KategorieVon("E")?.Farbe ?? "#5d7a3a";
        string farbeWein = _katalog.KategorieVon("G")?.Farbe ?? "#8a2f45";
        string farbeVerkauf = _katalog.KategorieVon("VK")?.Farbe ?? "#1f5f6b";

        // Wine groups are built once and split: groups that exist only as "Flasche" go to
        // Flaschen, and all others go to Weine.
        var weineUndFlaschen = Gruppen.Bilden(_katalog.In("G")).ToList();
        hinzu("essen", "Essen", "→ Küche", farbeEssen, Gruppen.Bilden(_katalog.In("E")));
        hinzu("weine", "Weine", "Größe antippen", farbeWein, weineUndFlaschen.Where(g => !NurFlasche(g)));
        hinzu("flaschen", "Flaschen", "nur Flasche", "#9C7A2E", weineUndFlaschen.Where(NurFlasche));
        hinzu("verkauf", "Verkauf", "zum Mitnehmen", farbeVerkauf, Gruppen.Bilden(_katalog.In("VK")));
        // Alle übrigen Kategorien außer Pfand bekommen einen eigenen Bereich
        foreach (var k in _katalog.Kategorien.Where(k => !k.IstPfand &&
                k.Code is not ("E" or "G" or "VK")))
        {
            // Every other non-deposit category gets an area keyed by its lower-cased code.
            hinzu(k.Code.ToLowerInvariant(), k.Name, string.Empty, k.Farbe, Gruppen.Bilden(_katalog.In(k.Code)));
        }
        return liste;
    }

    private GruppeVm GruppeAus(ArtikelGruppe g, IBrush farbe)
    {
        // Chips nur, wenn die Gruppe mehrere Varianten hat
        bool mitChips = g.Varianten.Count > 1;
        var varianten = g.Varianten.Select(v =>
        {
            // Whole prices show without decimals: 12 becomes "12 €" and 12.5 becomes "12,50 €".
            string preis = v.Artikel.Preis.ToString(v.Artikel.Preis % 1 == 0 ? "0" : "0.00", De) + " €";
            // Without chips, the only variant's label moves into the price text, for example
            // "Flasche · 24 €".
            if (!mitChips && v.Bezeichnung.Length > 0) preis = $"{v.Bezeichnung} · {preis}";
            var vm = new VarianteVm(v.Artikel, v.Bezeichnung, preis);
            // Registers the tile so counts, stock and names can find it by article number.
            _varianten[v.Artikel.Nummer] = vm;
            return vm;
        }).ToList();
        return new GruppeVm(g.Name, farbe, varianten, mitChips);
    }

    private BereichVm? Bereich(string schluessel) => Bereiche.FirstOrDefault(b => b.Schluessel == schluessel);

    // Eine Gruppe gehört zu den Flaschen, wenn es sie nur als Flasche gibt
    internal static bool NurFlasche(ArtikelGruppe g) => g.Varianten.All(v => v.Bezeichnung == "Flasche");

    /// <summary>
    /// A linear search over the catalog. Returns null when the number is unknown.
    /// </summary>
    private Artikel? ArtikelMit(int nummer) => _katalog.Artikel.FirstOrDefault(a => a.Nummer == nummer);

    /// <summary>
    /// For an article with a variant label, the name is its group name plus the label, for example
    /// group name plus "Flasche". Otherwise it is the plain article name.
    /// </summary>
    private string Anzeigename(Artikel a) =>
        _varianten.TryGetValue(a.Nummer, out var v) && v.Bezeichnung.Length > 0
            ? Gruppen.Bilden(new[] { a })[0].Name + " " + v.Bezeichnung
            : a.Name;

    /// <summary>
    /// Food lines mention the kitchen, and all other lines show the unit price.
    /// </summary>
    private string Info(Artikel a) => a.Kategorie == "E" ? "Küche · " + Geld(a.Preis) : "je " + Geld(a.Preis);

    /// <summary>
    /// Two deposit codes have fixed names. Any other deposit uses its category name, or "Pfand" if
    /// the category is missing.
    /// </summary>
    private string PfandArt(Artikel pfand) => pfand.Kategorie switch
    {
        "PG" => "Pfand Glas",
        "PE" => "Pfand Teller",
        _ => _katalog.KategorieVon(pfand.Kategorie)?.Name ?? "Pfand"
    };

    private IBrush FarbeVon(string kategorie) =>
        Brush.Parse(_katalog.KategorieVon(kategorie)?.Farbe ?? PfandFarbe);

    /// <summary>
    /// Negative amounts keep their sign, so -2.5 becomes "-2,50 €".
    /// </summary>
    internal static string Geld(decimal betrag) => betrag.ToString("#,##0.00 €", De);
}
