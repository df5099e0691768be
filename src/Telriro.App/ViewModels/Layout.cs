namespace Telriro.App.ViewModels;

/// <summary>Welches der sechs Verkaufs-Layouts gewählt ist.</summary>
public enum Layout { A, B, C, D, E, F }
