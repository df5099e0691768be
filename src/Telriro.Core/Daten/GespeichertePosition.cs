namespace Telriro.Core.Daten;

/// <summary>
/// Eine Position der ausgelösten Bestellung – Artikel, Menge und Einzelpreis
/// einzeln gespeichert.
/// </summary>
public sealed record GespeichertePosition(
    int ArtikelNummer, string Name, string Kategorie, decimal Einzelpreis, int Menge, bool IstPfand)
{
    /// <summary>Summe der Position (Einzelpreis × Menge).</summary>
    public decimal Summe => Einzelpreis * Menge;
}
