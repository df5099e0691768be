/*
 * Avalonia user control whose visual content is defined entirely by its AXAML markup.
 */
namespace Telriro.App.Views.Layouts;

using Avalonia.Controls;

public sealed partial class LayoutC : UserControl
{
    public LayoutC()
    {
        // Loads the paired AXAML markup into this control.
        InitializeComponent();
    }
}
