/*
 * Avalonia user control whose constructor loads its content from the paired markup file.
 */
using Avalonia.Controls;

namespace Telriro.App.Views.Layouts;

public sealed partial class LayoutE : UserControl
{
    public LayoutE()
    {
        InitializeComponent();
    }
}
