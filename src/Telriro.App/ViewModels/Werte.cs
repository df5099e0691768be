using System;
using Avalonia.Data.Converters;

namespace Telriro.App.ViewModels;

/// <summary>Layout-Wahl-Eintrag für die UI (Anzeige-Name + Speicher-Kurzform).</summary>
public sealed record LayoutWahl(Layout Layout, string Kurz, string Name);

/// <summary>
/// Werte-Provider für Bindings im Avalonia-XAML.
/// Static-Properties mit Konvertern statt eigener Value-Converter-Klassen.
/// </summary>
public static class Werte
{
    /// <summary>
    /// Stornierte Einträge werden halb transparent dargestellt.
    /// </summary>
    public static FuncValueConverter<bool, double> StorniertDeckkraft { get; } = new FuncValueConverter<bool, double>(
        storniert => storniert ? 0.5 : 1.0);
}
