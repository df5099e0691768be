using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Telriro.App.Views.Layouts;

public sealed partial class LayoutF : UserControl
{
    public LayoutF() => InitializeComponent();
}
