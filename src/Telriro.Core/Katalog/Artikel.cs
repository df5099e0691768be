namespace Telriro.Core.Katalog;

/// <summary>
/// Ein Artikel im Angebot.
/// </summary>
public sealed record Artikel(
    int Nummer,
    string Name,
    decimal Preis,
    string Kategorie,
    int Position,
    bool MitPfand);
