/*
 * Avalonia user control whose markup-defined content is loaded on construction.
 */
using Avalonia.Controls;

namespace Telriro.App.Views.Layouts;

public sealed partial class LayoutF : UserControl
{
    /// <summary>
    /// InitializeComponent builds the child controls declared in the paired markup.
    /// </summary>
    public LayoutF() => InitializeComponent();
}
