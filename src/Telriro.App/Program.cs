using Avalonia;
using Velopack;

namespace Telriro.App;

internal static class Program
{
    /// <summary>Start: Velopack-Hooks, Fehlermeldung, dann Avalonia („--demo“ liest die App).</summary>
    [STAThread]
    public static int Main(string[] args)
    {
        VelopackApp.Build().Run();
        using var fehlerMeldung = ErrorReporting.Init();
        if (args.Contains("--bugsink-test"))
            return ErrorReporting.Testfehler();
        return BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UsePlatformDetect().WithInterFont().LogToTrace();
}
