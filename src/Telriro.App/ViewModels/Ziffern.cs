namespace Telriro.App.ViewModels;

/// <summary>Die Tasten der Zifferndialoge; „‹“ löscht die letzte Ziffer.</summary>
public static class Ziffern
{
    public static IReadOnlyList<string> Pager { get; } = ["1", "2", "3", "4", "5", "6", "7", "8", "9", "‹", "0"];

    public static IReadOnlyList<string> Gegeben { get; } = ["1", "2", "3", "4", "5", "6", "7", "8", "9", "00", "0", "‹"];
}
