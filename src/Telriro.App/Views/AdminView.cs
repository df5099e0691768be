/*
 * An Avalonia user control whose code only initializes its components.
 */
using Avalonia.Controls;

namespace Telriro.App.Views;

public sealed partial class AdminView : UserControl
{
    /// <summary>
    /// The components must be initialized before the control is shown.
    /// </summary>
    public AdminView() => InitializeComponent();
}
