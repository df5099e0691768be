using Avalonia;
using Avalonia.Controls;
using Telriro.App.ViewModels;

namespace Telriro.App.Views;

/// <summary>
/// Die Shell: Kopfleiste mit Layout-Umschalter – und in der Mitte das eigentliche
/// Terminal. Welches der sechs Layouts (A–F) zu sehen ist, hängt am gewählten Layout.
/// </summary>
public sealed partial class MainWindow : Window
{
    private MainViewModel? _vm;

    public MainWindow()
    {
        InitializeComponent();
        DataContextChanged += (_, _) => Verbinden(DataContext as MainViewModel);
    }

    private void Verbinden(MainViewModel? vm)
    {
        if (_vm is not null) _vm.PropertyChanged -= VmGeaendert;
        _vm = vm;
        if (vm is null) return;
        vm.PropertyChanged += VmGeaendert;
        LayoutZeigen(vm.Layout);
    }

    private void VmGeaendert(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(MainViewModel.Layout) && _vm is not null)
            LayoutZeigen(_vm.Layout);
    }

    /// <summary>Die Ansichten werden von Hand in den Inhaltsbereich gesetzt.</summary>
    private void LayoutZeigen(Layout layout)
    {
        App.FarbsatzSetzen(layout);
        LayoutHost.Content = layout switch
        {
            Layout.B => new Views.Layouts.LayoutB(),
            Layout.C => new Views.Layouts.LayoutC(),
            Layout.D => new Views.Layouts.LayoutD(),
            Layout.E => new Views.Layouts.LayoutE(),
            Layout.F => new Views.Layouts.LayoutF(),
            _        => new Views.Layouts.LayoutA(),
        };
    }
}
