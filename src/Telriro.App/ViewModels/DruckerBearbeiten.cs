/*
 * Holds one printer row and one category-to-printer row as bindable values. Aus fills a printer
 * row from a Drucker, and TryDrucker turns the typed strings back into one.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using Telriro.Core.Druck;

namespace Telriro.App.ViewModels;

/// <summary>
/// Die Felder liegen als Zeichenfolgen im Bildschirm, damit die Fehlermeldung zeigt,
/// was falsch ist, statt das Eintippen abzuweisen.
/// </summary>
public sealed partial class DruckerBearbeiten : ObservableObject
{
    [ObservableProperty] private string _id = string.Empty;
    [ObservableProperty] private string _name = string.Empty;
    [ObservableProperty] private string _host = string.Empty;
    [ObservableProperty] private string _port = "9100";
    [ObservableProperty] private string _zeichen = "48";
    [ObservableProperty] private string _status;

    /// <summary>
    /// Numbers are written with the invariant culture, so a port of 9100 shows as "9100" with no
    /// locale grouping.
    /// </summary>
    public static DruckerBearbeiten Aus(Drucker d) => new()
    {
        Id = d.Id, Name = d.Name, Host = d.Host,
        Port = d.Port.ToString(System.Globalization.CultureInfo.InvariantCulture),
        Zeichen = d.Zeichen.ToString(System.Globalization.CultureInfo.InvariantCulture)
    };

    /// <summary>
    /// The checks run in field order and stop at the first failure. On failure, drucker stays null
    /// and fehler names the printer by its untrimmed Name.
    /// </summary>
    public bool TryDrucker(out Drucker? drucker, out string fehler)
    {
        drucker = null;
        if (Id.Trim().Length == 0) { fehler = $"Drucker „{Name}“: Kürzel fehlt"; return false; }
        if (Host.Trim().Length == 0) { fehler = $"Drucker „{Name}“: Adresse fehlt"; return false; }
        // For example, " 9100 " passes after trimming, while "0" or "70000" fails the 1–65535
        // range.
        if (!int.TryParse(Port.Trim(), out var port) || port < 1 || port > 65535)
        { fehler = $"Drucker „{Name}“: Port ungültig"; return false; }
        if (!int.TryParse(Zeichen.Trim(), out var zeichen) || zeichen < 16 || zeichen > 80)
        { fehler = $"Drucker „{Name}“: Zeichen je Zeile 16–80"; return false; }
        // The code is trimmed and lower-cased, so " Kasse " becomes "kasse".
        drucker = new Drucker(Id.Trim().ToLowerInvariant(), Name.Trim(), Host.Trim(), port, zeichen);
        fehler = string.Empty;
        return true;
    }
}

public sealed partial class AusgabeBearbeiten : ObservableObject
{
    /// <summary>Welche Warengruppe.</summary>
    [ObservableProperty] private string _kategorie = string.Empty;
    [ObservableProperty] private string _druckerId = string.Empty;
    [ObservableProperty] private string _titel = string.Empty;
    [ObservableProperty] private bool _jeStueck;
}
