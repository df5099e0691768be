using System;
using System.Collections.Generic;

namespace Telriro.App;

/// <summary>
/// Fehlermeldung an einen Sentry-kompatiblen Ingest. Es werden keine
/// personenbezogenen Daten mitgesendet (SendDefaultPii bleibt aus), keine
/// Sitzungsverfolgung und keine Performance-Telemetrie.
///
/// Aktiv nur, wenn ein Ziel vorliegt: Umgebungsvariable <c>SENTRY_DSN</c>,
/// sonst das Assembly-Metadatum "SentryDsn". Ohne Ziel bleiben alle Aufrufe wirkungslos.
/// </summary>
internal static class ErrorReporting
{
    /// <summary>Ob beim Start Sentry aktiv geschaltet wurde.</summary>
    public static bool Aktiv { get; private set; }

    /// <summary>
    /// Aktiviert Sentry, wenn ein DSN vorliegt; Release aus der App-Version, Umgebung
    /// aus dem Metadatum "SentryEnvironment" (sonst "dev"). Gibt null zurück,
    /// wenn kein Ziel vorliegt.
    /// </summary>
    public static IDisposable? Init()
    {
        var dsn = Environment.GetEnvironmentVariable("SENTRY_DSN");
        if (string.IsNullOrWhiteSpace(dsn))
            dsn = AppInfo.BuildMetadata("SentryDsn");   // released builds carry the DSN
        if (string.IsNullOrWhiteSpace(dsn))
            return null;                                 // no target → observability stays inactive
        var umgebung = AppInfo.BuildMetadata("SentryEnvironment");

        Aktiv = true;
        return Sentry.SentrySdk.Init(o =>
        {
            o.Dsn = dsn;
            o.Release = "telriro@" + AppInfo.Version;
            o.Environment = string.IsNullOrWhiteSpace(umgebung) ? "dev" : umgebung;
            o.SendDefaultPii = false;
            o.IsGlobalModeEnabled = true;
            o.AutoSessionTracking = false;
            // Kein TracesSampleRate → keine Performance-Telemetrie.
        });
    }

    /// <summary>
    /// Meldet eine aufgefangene Ausnahme mit optionalen Zusatzangaben;
    /// ohne aktives Sentry wirkungslos.
    /// </summary>
    public static void Melden(Exception ex, IReadOnlyDictionary<string, object?>? extra = null)
    {
        if (!Aktiv)
            return;
        Sentry.SentrySdk.CaptureException(ex, scope =>
        {
            if (extra is null)
                return;
            foreach (var (name, wert) in extra)
                scope.SetExtra(name, wert);
        });
    }

    /// <summary>
    /// Testfehler für den Ingest-Nachweis: löst eine Ausnahme aus, fängt sie und
    /// meldet sie über <see cref="Melden"/> mit "quelle" = "--bugsink-test". Gibt 0 zurück.
    /// </summary>
    public static int Testfehler()
    {
        try
        {
            throw new InvalidOperationException(
                "Bugsink-Testfehler aus Telriro " + AppInfo.Anzeige);
        }
        catch (InvalidOperationException ex)
        {
            Melden(ex, new Dictionary<string, object?> { ["quelle"] = "--bugsink-test" });
        }
        return 0;
    }
}
