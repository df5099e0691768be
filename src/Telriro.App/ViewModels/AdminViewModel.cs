/*
 * Holds the admin view model over the drafts of articles, printers and print routes, that
 * fills them from the service's master data and writes them back. Each draft keeps raw text-box
 * strings and only turns into a core record in its Try method, so input is checked at save time
 * rather than while typing. Speichern runs every draft through validation, gathers all errors, and
 * hands one new master-data record to the service only if none were found. Statistik is the shared
 * state behind all day-figure texts and bars. Tab selects the visible panel, and Meldung with
 * MeldungIstFehler is the single status line that every action overwrites.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Telriro.App.Dienste;
using Telriro.Core.Daten;
using Telriro.Core.Druck;
using Telriro.Core.Katalog;

namespace Telriro.App.ViewModels;

/// <summary>Verwaltungsoberfläche: Tagesstatistik, Bons, Stammdaten, Drucker und Einstellungen.</summary>
public sealed partial class AdminViewModel : ObservableObject
{
    /// <summary>
    /// Dates, counts and money are always formatted with German conventions, whatever the system
    /// culture is.
    /// </summary>
    static readonly CultureInfo De = CultureInfo.GetCultureInfo("de-DE");

    readonly IBestellDienst _dienst;

    /// <summary>
    /// Days and master data are loaded first, then the receipts; the first listed day is selected
    /// only if any exist, so otherwise Statistik stays null and the texts show their empty values.
    /// </summary>
    public AdminViewModel(IBestellDienst dienst, bool nurStatistik)
    {
        _dienst = dienst;
        NurStatistik = nurStatistik;
        Tage = dienst.Tage();
        Laden(dienst.Stammdaten);
        SicherungZusatz = dienst.Einstellung("sicherung_zusatz", string.Empty);
        BonsLaden();
        if (Tage.Count > 0)
        {
            TagWaehlen(Tage[0]);
        }
    }

    /// <summary>Geschützter Start mit zwei PINs: nur Statistik, alles Weitere zu.</summary>
    public bool NurStatistik { get; }

    /// <summary>
    /// Inverse of NurStatistik, so the view can bind to either flag.
    /// </summary>
    public bool IstChef => !NurStatistik;

    /// <summary>
    /// The notifications switch the Aktiv flags along with Tab; a value not in the list shows no
    /// panel at all.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatistikAktiv), nameof(ArtikelAktiv),
        nameof(DruckerAktiv), nameof(EinstellungenAktiv), nameof(BonsAktiv))]
    public partial string Tab { get; set; } = "statistik";

    public bool StatistikAktiv => Tab == "statistik";
    public bool ArtikelAktiv => Tab == "artikel";
    public bool DruckerAktiv => Tab == "drucker";
    public bool EinstellungenAktiv => Tab == "einstellungen";
    public bool BonsAktiv => Tab == "bons";

    [ObservableProperty] public partial TagesStatistik? Statistik { get; set; }
    [ObservableProperty] public partial DateOnly? GewaehlterTag { get; set; }
    [ObservableProperty][NotifyPropertyChangedFor(nameof(HatMeldung))]
    public partial string? Meldung { get; set; }
    [ObservableProperty] public partial bool MeldungIstFehler { get; set; }
    public bool HatMeldung => Meldung != null;

    /// <summary>
    /// The texts and bars are computed from Statistik, not stored, so each one must be announced
    /// again when it changes.
    /// </summary>
    partial void OnStatistikChanged(TagesStatistik? value)
    {
        foreach (var name in new[] { nameof(BestellungenText), nameof(UmsatzText), nameof(PfandText),
                     nameof(StueckText), nameof(StatistikZeilen) })
        {
            OnPropertyChanged(name);
        }
    }

    /// <summary>
    /// TagListe is rebuilt on each read, so this notification refreshes every Gewaehlt flag.
    /// </summary>
    partial void OnGewaehlterTagChanged(DateOnly? value) => OnPropertyChanged(nameof(TagListe));

    /// <summary>Versionsanzeige.</summary>
    public string Version => AppInfo.Anzeige;

    public IReadOnlyList<DateOnly> Tage { get; }
    public IReadOnlyList<string> KategorieCodes { get; private set; } = [];

    public ObservableCollection<ArtikelBearbeiten> Artikel { get; } = [];
    public ObservableCollection<DruckerBearbeiten> Drucker { get; } = [];
    public ObservableCollection<AusgabeBearbeiten> Ausgaben { get; } = [];

    // ---- Tagesauswertung ------------------------------------------------

    public IReadOnlyList<TagAuswahl> TagListe => Tage
        .Select(t => new TagAuswahl(t, t.ToString("ddd dd.MM.yyyy", De), GewaehlterTag == t))
        .ToList();

    /// <summary>
    /// Shows "–" while no statistics are loaded; the money texts show "0,00 €" instead.
    /// </summary>
    public string BestellungenText => Statistik?.Bestellungen.ToString(De) ?? "–";

    public string UmsatzText => Geld(Statistik?.Umsatz ?? 0m);

    public string PfandText => Geld(Statistik?.PfandSaldo ?? 0m);

    /// <summary>
    /// Total quantity over all articles, or 0 without statistics.
    /// </summary>
    public string StueckText => (Statistik?.Artikel.Sum(a => a.Menge) ?? 0).ToString(De);

    /// <summary>Balken: breitester ist voll, der Rest proportional darunter.</summary>
    public IReadOnlyList<StatistikZeile> StatistikZeilen
    {
        get
        {
            // An empty list is returned both for missing statistics and for a day with no
            // articles, which also keeps Max from running on an empty sequence.
            if (Statistik == null || Statistik.Artikel.Count == 0)
            {
                return [];
            }

            // The largest quantity gets the full 320-unit bar and the others scale with it: with
            // max 40, a quantity of 10 gives 80.0. The max == 0 case avoids dividing by zero.
            var max = Statistik.Artikel.Max(a => a.Menge);
            return Statistik.Artikel
                .Select(a => new StatistikZeile(a.Name, KategorieName(a.Kategorie), a.Menge, Geld(a.Umsatz),
                    max == 0 ? 0 : 320.0 * a.Menge / max))
                .ToList();
        }
    }

    [RelayCommand]
    void TagWaehlen(DateOnly tag)
    {
        GewaehlterTag = tag;
        // The day is set first, so the list highlight updates even before the statistics arrive.
        Statistik = _dienst.Statistik(tag);
    }

    [RelayCommand]
    void TagAuswaehlen(TagAuswahl tag) => TagWaehlen(tag.Tag);

    /// <summary>
    /// Writes a semicolon-separated file with a header, one row per article, a sum row and a
    /// deposit row, using German decimal commas. Only I/O and access errors are caught and shown;
    /// any other exception propagates.
    /// </summary>
    [RelayCommand]
    void Exportieren()
    {
        if (Statistik == null)
        {
            return;
        }

        try
        {
            var csv = new System.Text.StringBuilder("Artikel;Kategorie;Stück;Umsatz\r\n");
            foreach (var a in Statistik.Artikel)
            {
                // Semicolons in names become commas so the columns cannot shift, e.g. "Brot;
                // dunkel" is written as "Brot, dunkel".
                csv.Append(CultureInfo.InvariantCulture,
                    $"{a.Name.Replace(';', ',')};{KategorieName(a.Kategorie)};{a.Menge};{a.Umsatz.ToString("0.00", De)}\r\n");
            }

            csv.Append(CultureInfo.InvariantCulture,
                $"Summe;;{Statistik.Artikel.Sum(a => a.Menge)};{Statistik.Umsatz.ToString("0.00", De)}\r\n");
            csv.Append(CultureInfo.InvariantCulture,
                $"Pfand-Saldo;;;{Statistik.PfandSaldo.ToString("0.00", De)}\r\n");

            // The file goes into the user's documents folder, named by the day, so exporting the
            // same day again overwrites the earlier file.
            var pfad = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments, Environment.SpecialFolderOption.Create),
                $"Telriro-Statistik-{Statistik.Tag:yyyy-MM-dd}.csv");
            // utf8bom: Excel liest deutsche Umlaute sonst als Müll.
            File.WriteAllText(pfad, csv.ToString(), new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
            Melden($"Gespeichert: {pfad}", fehler: false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Melden($"Export fehlgeschlagen: {ex.Message}", fehler: true);
        }
    }

    [RelayCommand]
    async Task TagesabschlussDrucken()
    {
        // Without a selected day there is nothing to print, so no message is shown either.
        if (GewaehlterTag is not { } tag)
        {
            return;
        }

        Melden("Tagesabschluss wird gedruckt …", fehler: false);
        // A null result means success; any other value is the error text shown to the user.
        var err = await _dienst.TagesabschlussDruckenAsync(tag);
        Melden(err == null ? $"Tagesabschluss {tag:dd.MM.yyyy} gedruckt" : $"Druck fehlgeschlagen: {err}",
            fehler: err != null);
    }

    // ---- Bon-Verwaltung ---------------------------------------------------

    void BonsLaden()
    {
        // Takes the latest 50 receipts from the service and formats time and total for display;
        // this list is rebuilt rather than updated in place.
        Bons = _dienst.LetzteBons(50)
            .Select(b => new BonZeileAdmin(b, b.Zeit.ToString("dd.MM. HH:mm", De), Geld(b.Gesamt)))
            .ToList();
    }

    [ObservableProperty]
    public partial IReadOnlyList<BonZeileAdmin> Bons { get; set; } = [];

    [RelayCommand]
    void NachdruckAbholschein(BonZeileAdmin bon) => Nachdruck(bon, nurAbholschein: true);

    [RelayCommand]
    void NachdruckAlle(BonZeileAdmin bon) => Nachdruck(bon, nurAbholschein: false);

    /// <summary>
    /// Any exception is reported with the action and receipt number before it is shown, so the
    /// admin screen stays open after a failed reprint.
    /// </summary>
    void Nachdruck(BonZeileAdmin bon, bool nurAbholschein)
    {
        try
        {
            _dienst.Nachdrucken(bon.Bon.Nummer, nurAbholschein);
            Melden($"Bon {bon.Bon.Nummer}: {(nurAbholschein ? "Abholschein" : "alle Zettel")} in der Druckwarteschlange",
                fehler: false);
        }
        catch (Exception ex)
        {
            ErrorReporting.Melden(ex, new Dictionary<string, object?>
            {
                ["aktion"] = "Nachdruck",
                ["bon"] = bon.Bon.Nummer,
            });
            Melden($"Nachdruck fehlgeschlagen: {ex.Message}", fehler: true);
        }
    }

    [RelayCommand]
    void Stornieren(BonZeileAdmin bon)
    {
        // Cancelling is blocked in statistics-only mode and for receipts that are already
        // cancelled.
        if (NurStatistik || bon.Bon.Storniert)
        {
            return;
        }

        // Cancelling takes two taps: the first arms this row and disarms all others, so at most
        // one row is armed; only a second tap on the armed row cancels.
        if (!bon.StornoScharf)
        {
            // Erstes Tippen: scharf schalten, beim zweiten kommt es durch.
            foreach (var b in Bons)
            {
                b.StornoScharf = false;
            }

            bon.StornoScharf = true;
            return;
        }

        // After cancelling, the receipts and the selected day's figures are reloaded, so the
        // cancelled receipt drops out of the totals at once.
        _dienst.Stornieren(bon.Bon.Nummer);
        BonsLaden();
        if (GewaehlterTag is { } tag)
        {
            Statistik = _dienst.Statistik(tag);
        }

        Melden($"Bon {bon.Bon.Nummer} storniert – zählt nicht mehr in der Statistik", fehler: false);
    }

    [RelayCommand]
    void JetztSichern()
    {
        try
        {
            // The extra backup setting is stored before Sichern runs; line breaks in the result
            // are joined with " · " to fit the one-line message.
            _dienst.EinstellungSetzen("sicherung_zusatz", SicherungZusatz.Trim());
            Melden($"Gesichert: {_dienst.Sichern().Replace("\n", " · ")}", fehler: false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or Microsoft.Data.Sqlite.SqliteException)
        {
            Melden($"Sicherung fehlgeschlagen: {ex.Message}", fehler: true);
        }
    }

    // ---- Stammdaten -------------------------------------------------------

    [RelayCommand]
    void ArtikelNeu()
    {
        // Vorschlag: die Nummer nach der höchsten vorhandenen.
        var naechste = Artikel
            .Select(a => int.TryParse(a.Nummer, out var n) ? n : 0)
            .DefaultIfEmpty(0)
            .Max() + 1;
        // The new row goes to the top of the list. Its number is the highest parsable number plus
        // one, with unparsable numbers counting as 0: numbers 12, 15 and "x" give 16, and an empty
        // list gives 1.
        Artikel.Insert(0, new ArtikelBearbeiten
        {
            Nummer = naechste.ToString(De),
            Name = "Neuer Artikel",
            Preis = "0,00",
            Kategorie = "E",
            Position = "99",
        });
    }

    [RelayCommand]
    void ArtikelLoeschen(ArtikelBearbeiten artikel) => Artikel.Remove(artikel);

    [RelayCommand]
    void DruckerNeu()
    {
        // The Id counts from the current number of rows, so two printers give "drucker3";
        // Speichern reports an Id that clashes with an existing one as a duplicate.
        Drucker.Add(new DruckerBearbeiten
        {
            Id = "drucker" + (Drucker.Count + 1),
            Name = "Neuer Drucker",
            Host = "192.168.100.",
            Port = "9100",
            Zeichen = "48",
        });
    }

    [RelayCommand]
    void DruckerLoeschen(DruckerBearbeiten d) => Drucker.Remove(d);

    [RelayCommand]
    void AusgabeNeu()
    {
        // Routes to the first printer, or to "kasse" when there is none; Speichern reports a
        // printer Id that does not exist.
        Ausgaben.Add(new AusgabeBearbeiten { Kategorie = "G", DruckerId = Drucker.FirstOrDefault()?.Id ?? "kasse", Titel = "Ausgabe" });
    }

    [RelayCommand]
    void AusgabeLoeschen(AusgabeBearbeiten a) => Ausgaben.Remove(a);

    [RelayCommand]
    async Task Testdruck(DruckerBearbeiten d)
    {
        // An invalid row shows its error in its own status and is not printed; the status belongs
        // to that one row.
        if (!d.TryDrucker(out var drucker, out var err))
        {
            d.Status = err;
            return;
        }

        d.Status = "druckt …";
        var fehler = await _dienst.TestdruckAsync(drucker);
        d.Status = fehler == null ? "Testseite gedruckt" : $"Fehler: {fehler}";
    }

    [RelayCommand]
    void Speichern()
    {
        // All errors from articles, printers, routes, pickup printer and PINs are collected first,
        // so the user sees several problems at once.
        var fehler = new List<string>();

        var artikel = new List<Artikel>();
        foreach (var a in Artikel)
        {
            if (a.TryArtikel(out var art, out var f))
            {
                artikel.Add(art);
            }
            else
            {
                fehler.Add(f!);
            }
        }

        // Duplicates are searched only among the articles that passed validation.
        foreach (var doppelt in artikel.GroupBy(a => a.Nummer).Where(g => g.Count() > 1))
        {
            fehler.Add($"Artikelnummer {doppelt.Key} ist doppelt");
        }

        var drucker = new List<Drucker>();
        foreach (var d in Drucker)
        {
            if (d.TryDrucker(out var dr, out var f))
            {
                drucker.Add(dr);
            }
            else
            {
                fehler.Add(f!);
            }
        }

        foreach (var doppelt in drucker.GroupBy(d => d.Id).Where(g => g.Count() > 1))
        {
            fehler.Add($"Drucker-Kürzel „{doppelt.Key}“ ist doppelt");
        }

        var ausgaben = Ausgaben
            .Select(a => new Ausgabe(a.Kategorie.Trim().ToUpperInvariant(), a.DruckerId.Trim(), a.Titel.Trim(), a.JeStueck))
            .ToList();
        // Routes are checked against the valid printers only, so a route to a printer whose row
        // failed validation is also reported as missing.
        foreach (var a in ausgaben.Where(a => drucker.All(d => d.Id != a.DruckerId)))
        {
            fehler.Add($"Ausgabe „{a.Titel}“: Drucker „{a.DruckerId}“ gibt es nicht");
        }

        var stamm = _dienst.Stammdaten;
        // The stored pickup printer is kept if it is still among the valid printers; otherwise the
        // first valid one is used, and the result is null only when there is none.
        var abholDrucker = drucker.Any(d => d.Id == stamm.Plan.AbholscheinDrucker)
            ? stamm.Plan.AbholscheinDrucker
            : drucker.FirstOrDefault()?.Id;
        if (abholDrucker == null)
        {
            fehler.Add("Mindestens ein Drucker wird gebraucht (für den Abholschein)");
        }

        // PINs: nur prüfen, wenn eine neue eingetippt wurde – sonst bleibt die alte.
        if (NeueAdminPin.Length is > 0 and < 4 || NeueStatistikPin.Length is > 0 and < 4)
        {
            // Only the length is checked: 3 characters fail, 4 pass, and an empty field keeps the
            // stored PIN.
            fehler.Add("PINs brauchen mindestens 4 Ziffern");
        }

        if (fehler.Count > 0)
        {
            // At most the first four errors are shown so the message stays on one line.
            Melden($"Nicht gespeichert: {string.Join(" · ", fehler.Take(4))}", fehler: true);
            return;
        }


        // Blank header lines are dropped and the rest trimmed, so a blank first line and a filled
        // second one give a single header line.
        var kopfzeilen = new[] { Kopfzeile1, Kopfzeile2 }
            .Where(z => z.Trim().Length > 0).Select(z => z.Trim()).ToList();
        var plan = new DruckPlan(abholDrucker!, kopfzeilen, ausgaben);

        // The with copy keeps every other master-data field, such as the categories, as loaded; a
        // new PIN is stored only as its hash.
        var s = stamm with
        {
            Artikel = artikel,
            Drucker = drucker,
            Plan = plan,
            AdminPin = NeueAdminPin.Length > 0 ? PinHash.Aus(NeueAdminPin) : stamm.AdminPin,
            StatistikPin = NeueStatistikPin.Length > 0 ? PinHash.Aus(NeueStatistikPin) : stamm.StatistikPin,
        };
        try
        {
            // The backup setting is written before the master data, so it stays saved even if the
            // following save throws.
            _dienst.EinstellungSetzen("sicherung_zusatz", SicherungZusatz.Trim());
            _dienst.StammdatenSpeichern(s);
            // The PIN fields are cleared only after a successful save, so a failed save keeps what
            // was typed.
            NeueAdminPin = NeueStatistikPin = string.Empty;
            Melden("Gespeichert. Die Kasse nutzt die neuen Daten sofort.", fehler: false);
        }
        catch (Exception ex)
        {
            ErrorReporting.Melden(ex, new Dictionary<string, object?> { ["aktion"] = "Stammdaten speichern" });
            Melden($"Speichern fehlgeschlagen: {ex.Message}", fehler: true);
        }
    }

    [RelayCommand]
    void TabWaehlen(string tab)
    {
        // In statistics-only mode any tab other than statistics and receipts is silently ignored.
        if (NurStatistik && tab is not ("statistik" or "bons"))
        {
            return;
        }

        if (tab == "bons")
        {
            // The receipts are reloaded each time their tab opens, so cancellations and new sales
            // show up.
            BonsLaden();
        }

        Tab = tab;
    }

    /// <summary>
    /// Does nothing when no handler is attached to Geschlossen.
    /// </summary>
    [RelayCommand]
    void Schliessen() => Geschlossen?.Invoke();

    /// <summary>Blendet die Meldung aus.</summary>
    [RelayCommand]
    void MeldungSchliessen() => Meldung = null;

    public event Action? Geschlossen;

    [ObservableProperty] public partial string Kopfzeile1 { get; set; } = string.Empty;
    [ObservableProperty] public partial string Kopfzeile2 { get; set; } = string.Empty;

    /// <summary>Leer heißt: bleibt wie ist.</summary>
    [ObservableProperty] public partial string NeueAdminPin { get; set; } = string.Empty;
    [ObservableProperty] public partial string NeueStatistikPin { get; set; } = string.Empty;

    /// <summary>
    /// Stored under the key "sicherung_zusatz" both by JetztSichern and by Speichern.
    /// </summary>
    [ObservableProperty] public partial string SicherungZusatz { get; set; } = string.Empty;

    // ---- Stammdaten laden -------------------------------------------------

    void Laden(Stammdaten s)
    {
        // Articles are sorted by category, then by position; printers and routes keep their stored
        // order.
        KategorieCodes = s.Kategorien.Select(k => k.Code).ToList();
        Artikel.Clear();
        foreach (var a in s.Artikel.OrderBy(a => a.Kategorie).ThenBy(a => a.Position))
        {
            Artikel.Add(ArtikelBearbeiten.Aus(a));
        }

        Drucker.Clear();
        foreach (var d in s.Drucker)
        {
            Drucker.Add(DruckerBearbeiten.Aus(d));
        }

        Ausgaben.Clear();
        foreach (var a in s.Plan.Ausgaben)
        {
            Ausgaben.Add(new AusgabeBearbeiten
            {
                Kategorie = a.Kategorie,
                DruckerId = a.DruckerId,
                Titel = a.Titel,
                JeStueck = a.JeStueck,
            });
        }

        // Only the first two header lines are loaded, and a missing one becomes an empty string.
        Kopfzeile1 = s.Plan.Kopfzeilen.ElementAtOrDefault(0) ?? string.Empty;
        Kopfzeile2 = s.Plan.Kopfzeilen.ElementAtOrDefault(1) ?? string.Empty;
    }

    /// <summary>
    /// There is a single message slot, so every call replaces the previous text and its error flag.
    /// </summary>
    void Melden(string text, bool fehler)
    {
        Meldung = text;
        MeldungIstFehler = fehler;
    }

    /// <summary>
    /// Falls back to the raw code when no category carries that code.
    /// </summary>
    string KategorieName(string code) =>
        _dienst.Stammdaten.Kategorien.FirstOrDefault(k => k.Code == code)?.Name ?? code;

    /// <summary>
    /// 1234.5 is formatted as "1.234,50 €".
    /// </summary>
    static string Geld(decimal betrag) => betrag.ToString("#,##0.00 €", De);
}
