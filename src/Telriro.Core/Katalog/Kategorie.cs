/*
 * Defines the sales categories, each with a display colour and optionally the code of the deposit
 * category it points to.
 */
namespace Telriro.Core.Katalog;

public sealed record Kategorie(string Code, string Name, string Farbe, string? PfandCode = null, bool IstPfand = false);

public static class Standard
{
    /// <summary>
    /// Each PfandCode used here, PE and PG, names an entry of this same list that is flagged
    /// IstPfand.
    /// </summary>
    public static readonly IReadOnlyList<Kategorie> Kategorien =
    [
        new("E", "Essen", "#5d7a3a", "PE"),
        new("G", "Getränke", "#8a2f45", "PG"),
        new("VK", "Verkauf", "#1f5f6b"),
        new("PG", "Pfand Getränke", "#6b6257", IstPfand: true),
        new("PE", "Pfand Essen", "#6b6257", IstPfand: true),
    ];
}
