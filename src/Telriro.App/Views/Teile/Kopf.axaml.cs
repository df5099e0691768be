/*
 * A user control with a ZeigeTabs flag, registered as an Avalonia styled property that defaults to
 * false, so XAML can set, bind or style it.
 */
using Avalonia;
using Avalonia.Controls;

namespace Telriro.App.Views.Teile;

public sealed partial class Kopf : UserControl
{
    // Blendet die Bereichs-Tabs ein.
    public static readonly StyledProperty<bool> ZeigeTabsProperty =
        AvaloniaProperty.Register<Kopf, bool>(nameof(ZeigeTabs), defaultValue: false);

    /// <summary>
    /// Reads and writes the styled property, so values from bindings or styles are what this
    /// returns.
    /// </summary>
    public bool ZeigeTabs
    {
        get => GetValue(ZeigeTabsProperty);
        set => SetValue(ZeigeTabsProperty, value);
    }

    public Kopf() => InitializeComponent();
}
