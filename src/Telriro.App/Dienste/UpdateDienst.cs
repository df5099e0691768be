using Velopack;

namespace Telriro.App.Dienste;

/// <summary>
/// Updates über Velopack: prüft die Quelle, lädt ein neues Release im Hintergrund und
/// spielt es beim nächsten Start ein. Nicht installiert (Entwicklung, Demo): nichts.
/// </summary>
public sealed class UpdateDienst(string quelle)
{
    private readonly UpdateManager _manager = new(quelle);
    private UpdateInfo? _geladen;

    /// <summary>Ein Update ist geladen; das Argument ist seine Version.</summary>
    public event Action<string>? UpdateBereit;

    public async Task PruefenAsync()
    {
        if (!_manager.IsInstalled) return;
        var info = await _manager.CheckForUpdatesAsync();
        if (info is null) return;
        await _manager.DownloadUpdatesAsync(info);
        _geladen = info;
        UpdateBereit?.Invoke(info.TargetFullRelease.Version.ToString());
    }

    /// <summary>Spielt das geladene Update ein und startet neu.</summary>
    public void JetztNeuStarten()
    {
        if (_geladen is not null) _manager.ApplyUpdatesAndRestart(_geladen.TargetFullRelease);
    }
}
