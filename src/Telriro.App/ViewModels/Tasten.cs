using Telriro.Core.Katalog;

namespace Telriro.App.ViewModels;

/// <summary>Ein Pfand-Feld — die Platzierung „Zurück" ist eine Variante.</summary>
public sealed record PfandTaste(Artikel Pfand, bool Zurueck, string Bezeichnung, string BetragText);

/// <summary>Ein Schein- oder Reserve-Feld — die aktive Münze ist kein Feld mehr.</summary>
public sealed record GegebenTaste(decimal Betrag, string Text);

/// <summary>Eine Drucker-Zeile — Anzeige statt bunter Kreise.</summary>
public sealed record DruckerAnzeige(string Name, bool Online, int Offen, string Text)
{
    public static DruckerAnzeige Aus(Telriro.Core.Druck.DruckerStatus s) => new(
        s.Drucker.Name,
        s.Online,
        s.Offen,
        s.Online
            ? s.Offen > 0 ? $"{s.Drucker.Name} · {s.Offen} offen" : s.Drucker.Name
            : s.Offen > 0 ? $"{s.Drucker.Name} offline · {s.Offen} warten" : s.Drucker.Name + " offline");

    /// <summary>Fehlerstreifen rot — „Fehler" und „Aus" sind gleich sichtbar.</summary>
    public bool Fehler => !Online;
}
