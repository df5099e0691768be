/*
 * Avalonia user control that adds no code and only loads its markup via InitializeComponent in the
 * constructor.
 */
using Avalonia.Controls;
namespace Telriro.App.Views.Layouts
{
    public sealed partial class LayoutB : UserControl
    {
        public LayoutB() => InitializeComponent();
    }
}
