namespace Telriro.Core.Daten;

/// <param name="Warnungen">
/// Drucker ohne Adresse, Zeilenfehler – alles, was die Besitzerin nachtragen muss.
/// Importieren ist einmalig; was hier übergeht, liest sonst niemand mehr.
/// </param>
public sealed record ImportBericht(
    int Artikel,
    int Drucker,
    int Bons,
    int Tage,
    int Startnummer,
    IReadOnlyList<string> Warnungen)
{
    public static ImportBericht Nichts { get; } = new(0, 0, 0, 0, 0, Array.Empty<string>());
}
