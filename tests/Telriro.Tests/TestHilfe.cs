/*
 * Configures the headless Avalonia app that the whole test assembly runs in. Parallel runs are
 * turned off because the tests share that app, its dispatcher and the process environment. Demo
 * services get a fresh temporary folder unless a test passes one, and BindingSink takes Avalonia's
 * log output so that binding warnings can be collected.
 */
using Avalonia;
using Avalonia.Headless;
using Avalonia.Logging;
using Avalonia.Threading;
using Telriro.App.Dienste;

[assembly: Avalonia.Headless.AvaloniaTestApplication(typeof(Telriro.Tests.TestHilfe))]
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Telriro.Tests;

/// <summary>Headless-App, Temp-Ordner und der Mitschnitt der Binding-Fehler.</summary>
public static class TestHilfe
{
    /// <summary>
    /// AfterSetup installs the sink as the logger once the platform is up, so every binding warning
    /// from then on is captured.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App.App>()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions())
        .AfterSetup(_ => Logger.Sink = BindingFehler);

    public static BindingSink BindingFehler { get; } = new();

    public static string NeuerOrdner()
    {
        // A GUID in the folder name keeps each test's data apart.
        var ordner = Path.Combine(Path.GetTempPath(), "telriro-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(ordner);
        return ordner;
    }

    /// <summary>Der Demo-Dienst auf einem frischen Ordner.</summary>
    public static AppDienste Demo(string? ordner = null) => AppDienste.DemoStarten(ordner ?? NeuerOrdner());

    /// <summary>Arbeitet die Dispatcher-Warteschlange ab (Dienst-Ereignisse, Layout).</summary>
    public static void Abarbeiten() => Dispatcher.UIThread.RunJobs();

    public sealed class BindingSink : ILogSink
    {
        private readonly List<string> _meldungen = [];

        /// <summary>
        /// Returns a copy taken under the lock, so callers can enumerate it while logging
        /// continues.
        /// </summary>
        public IReadOnlyList<string> Meldungen { get { lock (_meldungen) return [.. _meldungen]; } }

        public void Leeren() { lock (_meldungen) _meldungen.Clear(); }

        /// <summary>
        /// Only binding messages at Warning level or higher are recorded.
        /// </summary>
        public bool IsEnabled(LogEventLevel level, string area) => level >= LogEventLevel.Warning && area == LogArea.Binding;

        /// <summary>
        /// Forwards to the params overload with an empty value list.
        /// </summary>
        public void Log(LogEventLevel level, string area, object? source, string messageTemplate) =>
            Log(level, area, source, messageTemplate, []);

        public void Log(LogEventLevel level, string area, object? source, string messageTemplate, params object?[] propertyValues)
        {
            // "Value is null": ein Zwischenstand beim Umschalten, kein fehlender Name.
            if (!IsEnabled(level, area) || propertyValues.LastOrDefault() is "Value is null.") return;
            // The property values are appended to the template, separated by " | ", so each
            // message carries its details.
            lock (_meldungen) _meldungen.Add(messageTemplate + " | " + string.Join(" | ", propertyValues));
        }
    }
}
