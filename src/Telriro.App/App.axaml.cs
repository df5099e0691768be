/*
 * Registers the data templates as application resources, then, for a desktop lifetime, starts the
 * services. With a "--demo" argument they use a temp folder; otherwise they use the standard
 * folder. It then creates the main window with its view model and, outside demo mode, starts a
 * background update check. The services are disposed synchronously on shutdown. FarbsatzSetzen
 * swaps the active theme dictionary according to the layout.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Templates;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.Styling;
using Telriro.App.Dienste;
using Telriro.App.ViewModels;
using Telriro.App.Views;

namespace Telriro.App;

public sealed partial class App : Avalonia.Application
{
    private AppDienste? _dienste;

    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        // Die Vorlagen, die die Ansichten als StaticResource nennen.
        Resources["GruppeKarte"] = new FuncDataTemplate<GruppeVm>((_, _) => BuildKarte());
        Resources["PfandKnopf"] = PfandTasteVorlage();
        Resources["BereichTab"] = BereichVorlage();
        Resources["DruckerPille"] = DruckerAnzeigeVorlage();
        Resources["BonZeileVorlage"] = BuildBonZeileTemplate();
        Resources["GegebenKnopf"] = GegebenVorlage();

        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // Args may be null; null == true is false, so missing arguments mean a normal,
            // non-demo start.
            var demo = desktop.Args?.Contains("--demo") == true;
            _dienste = demo
                ? AppDienste.DemoStarten(Path.Combine(Path.GetTempPath(), "telriro-demo"))
                : AppDienste.Starten(AppDienste.StandardOrdner());

            var vm = new MainViewModel(_dienste);
            desktop.MainWindow = new MainWindow { DataContext = vm };

            // In der Demo: kein Update.
            if (!demo)
            {
                var update = new UpdateDienst(_dienste.Einstellung("update_quelle", "https://updates.example/updates"));
                vm.UpdateDienstSetzen(update);
                // The result is discarded, so the update check runs on the thread pool and never
                // delays the window from appearing.
                _ = Task.Run(update.PruefenAsync);
            }

            // Synchron: nach dem Ereignis endet die Hauptschleife, eine Fortsetzung liefe nie mehr.
            desktop.ShutdownRequested += (_, _) =>
            {
                if (_dienste is not null)
                    _dienste.DisposeAsync().AsTask().GetAwaiter().GetResult();
            };
        }
        base.OnFrameworkInitializationCompleted();
    }

    public static void FarbsatzSetzen(Layout layout)
    {
        // Returns without effect when there is no current application.
        if (Current?.Resources is not ResourceDictionary rd) return;
        // Example: Layout.B gives "Dunkel", Layout.C gives "Warm", and every other value falls
        // back to "Hell".
        var name = layout switch { Layout.B => "Dunkel", Layout.C => "Warm", _ => "Hell" };
        // Replaces slot 0, so the theme dictionary must be the first merged dictionary; on an
        // empty list this assignment throws.
        rd.MergedDictionaries[0] = new ResourceInclude(new Uri("avares://Telriro/App.axaml"))
        { Source = new Uri($"avares://Telriro/Themes/{name}.axaml") };
    }
}
