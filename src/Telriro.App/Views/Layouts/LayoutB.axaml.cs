using Avalonia.Controls;
using Avalonia.Input;
namespace Telriro.App.Views.Layouts
{
    public sealed partial class LayoutB : UserControl
    {
        public LayoutB() => InitializeComponent();
    }
}
