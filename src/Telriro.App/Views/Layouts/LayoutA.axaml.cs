using Avalonia.Controls;

namespace Telriro.App.Views.Layouts;

/// <summary>
/// Layout A: Kopf oben, Bestellspalte rechts (452 px breit), daneben
/// scrollbar die Gruppen ESSEN, WEINE sowie FLASCHEN · VERKAUF · PFAND.
/// </summary>
public sealed partial class LayoutA : UserControl
{
    public LayoutA()
    {
        InitializeComponent(true);
    }
}
