using Avalonia.Controls;

namespace Telriro.App.Views.Layouts;

/// <summary>Layout D — Tile Launcher (schlank und sauber).</summary>
public sealed partial class LayoutD : UserControl
{
    public LayoutD() => InitializeComponent();
}
