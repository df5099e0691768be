using System.Linq;
using System.Reflection;

namespace Telriro.App;

/// <summary>
/// Laufende Version und Build-Kennung - einzige Wahrheit: die InformationalVersion
/// des Assemblies (Commit hinter dem "+").
/// Anzeige: "v0.11.3 · a1b2c3d".
/// </summary>
internal static class AppInfo
{
    public static readonly string Version;
    public static readonly string Commit;

    /// <summary>"v0.11.3 · a1b2c3d" - ohne Commit nur "v0.11.3" (lokaler Build).</summary>
    public static string Anzeige => Commit.Length == 0 ? "v" + Version : "v" + Version + " · " + Commit;

    static AppInfo()
    {
        // MSBuild fügt hinter der Version ein "+<commit>" an (Laufzeit-Metadaten).
        var informational = typeof(AppInfo).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
                            ?? "0.0.0";
        var getrennt = informational.IndexOf('+');
        Version = getrennt >= 0 ? informational[..getrennt] : informational;
        var voll = getrennt >= 0 ? informational[(getrennt + 1)..] : string.Empty;
        Commit = voll.Length > 7 ? voll[..7] : voll;
    }

    /// <summary>
    /// Liest ein Assembly-Metadatenfeld (z. B. "SentryDsn"); leer, wenn es fehlt.
    /// </summary>
    public static string BuildMetadata(string key) =>
        typeof(AppInfo).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == key)?.Value ?? string.Empty;
}
