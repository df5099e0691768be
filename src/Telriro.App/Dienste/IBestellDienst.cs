/*
 * Defines the contract between the user interface and the order service. Each piece of state the
 * interface reads (catalogue, master data, stock, printer status) is a property, and most have a
 * matching change event. After the save method for master data or stock runs, the event tells the
 * interface to read the property again. Print calls do not throw on failure: they
 * return an error text, or null on success. The pickup number comes from NaechsteNummer, and
 * Abschliessen takes the order with an optional pager.
 */
using Telriro.Core.Bestellungen;
using Telriro.Core.Daten;
using Telriro.Core.Druck;
using Telriro.Core.Katalog;

namespace Telriro.App.Dienste;

/// <summary>
/// Der Vertrag zwischen der Oberfläche und dem Bestelldienst:
/// Katalog, Nummern, Druckerstatus, Einstellungen, Stammdaten, Bestand
/// und Tagesabschluss.
/// </summary>
public interface IBestellDienst
{
    /// <summary>Der aktuelle Katalog.</summary>
    Katalog Katalog { get; }

    /// <summary>Reserviert die nächste Abholnummer.</summary>
    int NaechsteNummer();

    /// <summary>Schließt die Bestellung ab und liefert die gespeicherte
    /// Bestellung.</summary>
    GespeicherteBestellung Abschliessen(Bestellung bestellung, int? pager);

    /// <summary>Alle Drucker mit ihrem Status.</summary>
    IReadOnlyList<DruckerStatus> DruckerStatus { get; }

    /// <summary>Der Druckerstatus hat sich geändert.</summary>
    event Action<IReadOnlyList<DruckerStatus>> DruckerStatusGeaendert;

    /// <summary>Liest eine Anwendungseinstellung.</summary>
    string Einstellung(string schluessel, string vorgabe);

    /// <summary>Schreibt eine Anwendungseinstellung.</summary>
    void EinstellungSetzen(string schluessel, string wert);

    /// <summary>Die Stammdaten.</summary>
    Stammdaten Stammdaten { get; }

    /// <summary>Die Stammdaten wurden geändert (Speichern) – die Oberfläche
    /// liest sie frisch.</summary>
    event Action StammdatenGeaendert;

    /// <summary>Speichert die Stammdaten.</summary>
    void StammdatenSpeichern(Stammdaten neu);

    /// <summary>Die Tage, an denen etwas für den Abschluss vorliegt.</summary>
    IReadOnlyList<DateOnly> Tage();

    /// <summary>Der Tagesbericht eines Tages.</summary>
    TagesStatistik Statistik(DateOnly tag);

    /// <summary>Druckt eine Testseite auf dem Drucker; liefert Fehlertext
    /// oder null bei Erfolg.</summary>
    Task<string?> TestdruckAsync(Drucker drucker);

    /// <summary>Druckt den Tagesabschluss des Tages; liefert Fehlertext
    /// oder null bei Erfolg.</summary>
    Task<string?> TagesabschlussDruckenAsync(DateOnly tag);

    /// <summary>
    /// The current stock. Read it again after BestandGeaendert fires, because the interface is
    /// expected to re-read it rather than keep an old copy.
    /// </summary>
    Bestand Bestand { get; }

    /// <summary>Der Bestand wurde geändert – die Oberfläche liest ihn
    /// frisch.</summary>
    event Action BestandGeaendert;

    /// <summary>
    /// Replaces the stored stock with the given object, the same way StammdatenSpeichern does for
    /// master data. BestandGeaendert is what tells the interface that the stock changed.
    /// </summary>
    void BestandSetzen(Bestand neu);

    /// <summary>Die letzten n Bons – für Stornieren/Nachdrucken.</summary>
    IReadOnlyList<BonEintrag> LetzteBons(int anzahl);

    /// <summary>Storniert den Beleg.</summary>
    void Stornieren(int nummer);

    /// <summary>Druckt den Beleg erneut – nurAbholschein druckt nur den
    /// Abholschein.</summary>
    void Nachdrucken(int nummer, bool nurAbholschein);

    /// <summary>Sichert die Daten; liefert die geschriebenen Dateien, je eine Zeile, und wirft bei Fehlern.</summary>
    string? Sichern();
}
