/*
 * Only loads the control's XAML layout; there is no other logic here.
 */
using Avalonia.Controls;

namespace Telriro.App.Views.Teile;

public sealed partial class BestellSpalte : UserControl
{
    public BestellSpalte() => InitializeComponent();
}
