/*
 * Constructs a user control whose content is loaded from its XAML markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Telriro.App.Views;

public partial class MenuItemControl : UserControl
{
public MenuItemControl()
{
AvaloniaXamlLoader.Load(this);
}
}
