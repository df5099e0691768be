/*
 * Immutable receipt line holding ready-made display values.
 */
using Avalonia.Media;

namespace Telriro.App.ViewModels;

/// <summary>Eine Zeile des Bons.</summary>
public sealed record BonZeile(
    int Nummer, string Name, string Info, int Menge, string Summe,
    IBrush Farbe, bool IstPfand, bool Zurueck)
{
    /// <summary>
    /// Menge 2 renders as "2×".
    /// </summary>
    public string MengeText => $"{Menge}×";
}
