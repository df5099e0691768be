/*
 * Runs a background loop that delivers the journal's open print jobs to each configured printer
 * and keeps a per-printer status of online state, open job count and last error. Starten launches
 * the loop once. Each pass reads the open counts, sends up to 50 jobs to printers that have work,
 * probes idle printers only when the status interval is due, and puts a printer into growing
 * backoff after a failure. The loop and callers of Status share the status dictionary, so every
 * access locks it. Anstossen wakes the loop early, and DisposeAsync cancels it and waits for it to
 * end.
 */
using System.Net.Sockets;
using Telriro.Core.Daten;

namespace Telriro.Core.Druck;

/// <summary>
/// Stellt die Druck-Aufträge aus dem Journal den Druckern zu: jeden Drucker der Reihe
/// nach, mit wachsender Pause, solange er nicht erreichbar ist. Offen gebliebene Aufträge
/// bleiben im Journal und werden im nächsten Durchlauf wieder aufgenommen.
/// Die Verbindung wird je Auftrag geöffnet und geschlossen.
/// </summary>
public sealed class DruckDienst : IAsyncDisposable
{
    private readonly Journal _journal;
    private readonly IReadOnlyList<Drucker> _drucker;
    private readonly IDruckerVerbindung _verbindung;
    private readonly TimeProvider _zeit;
    /// <summary>
    /// One entry per printer Id, filled in the constructor; Setzen and StatusAktualisieren replace
    /// entries with record copies while holding a lock on this dictionary.
    /// </summary>
    private readonly Dictionary<string, DruckerStatus> _status = [];
    /// <summary>
    /// Starts at zero, so the loop waits out its one-second timeout unless Anstossen has released
    /// it; each release ends one wait early.
    /// </summary>
    private readonly SemaphoreSlim _weck = new(0);
    private readonly CancellationTokenSource _stopp = new();
    private Task? _schleife;
    /// <summary>
    /// Makes the first StatusAktualisieren call raise StatusGeaendert even if nothing differs from
    /// the snapshot.
    /// </summary>
    private bool _ersterStatus = true;

    /// <summary>
    /// After a failed attempt, backoff starts at MinPause and doubles with each further failure up
    /// to MaxPause.
    /// </summary>
    public TimeSpan MinPause { get; init; } = TimeSpan.FromSeconds(2);
    public TimeSpan MaxPause { get; init; } = TimeSpan.FromSeconds(15);
    /// <summary>
    /// How often printers without open jobs are probed for reachability.
    /// </summary>
    public TimeSpan Statusintervall { get; init; } = TimeSpan.FromSeconds(10);

    public DruckDienst(Journal journal, IReadOnlyList<Drucker> drucker, IDruckerVerbindung verbindung, TimeProvider? zeit = null)
    {
        _journal = journal;
        _drucker = drucker;
        _verbindung = verbindung;
        _zeit = zeit ?? TimeProvider.System;
        foreach (var d in drucker)
        {
            // Every printer starts offline, with zero open jobs and no error, until the first pass
            // updates it.
            _status[d.Id] = new(d, false, 0, null);
        }
    }

    /// <summary>Beim ersten Durchlauf und bei jeder Statusänderung.</summary>
    public event Action<IReadOnlyList<DruckerStatus>>? StatusGeaendert;
    public event Action<Exception>? Fehler;

    public IReadOnlyList<DruckerStatus> Status
    {
        // Snapshot in printer-list order, copied under the lock so the loop cannot replace entries
        // mid-read.
        get { lock (_status) return [.. _drucker.Select(d => _status[d.Id])]; }
    }

    public void Starten()
    {
        // The ??= keeps repeated calls from starting a second loop.
        _schleife ??= Task.Run(() => SchleifeAsync(_stopp.Token));
    }

    public void Anstossen() => _weck.Release();

    public async ValueTask DisposeAsync()
    {
        // Cancel first, then await the loop, so the token source and semaphore are disposed only
        // after it has stopped; its cancellation exception is swallowed.
        await _stopp.CancelAsync().ConfigureAwait(false);
        if (_schleife is not null)
        {
            try { await _schleife.ConfigureAwait(false); }
            catch (OperationCanceledException) { }
        }
        _stopp.Dispose();
        _weck.Dispose();
    }

    private async Task SchleifeAsync(CancellationToken ct)
    {
        // Per printer: when its backoff ends and how long the last pause was; a printer missing
        // here has no backoff.
        var pause = new Dictionary<string, (DateTimeOffset Bis, TimeSpan Pause)>();
        // MinValue makes the first pass a status pass.
        var letzterStatus = DateTimeOffset.MinValue;
        while (!ct.IsCancellationRequested)
        {
            // Taken before the pass so StatusAktualisieren can tell whether anything changed.
            var vorher = Status;
            try
            {
                var offen = _journal.OffeneJeDrucker();
                var jetzt = _zeit.GetUtcNow();
                var statusFaellig = jetzt - letzterStatus >= Statusintervall;
                foreach (var d in _drucker)
                {
                    // A printer still in backoff is skipped entirely, neither sent to nor probed.
                    if (pause.TryGetValue(d.Id, out var p) && jetzt < p.Bis)
                    {
                        continue;
                    }
                    var drucken = offen.GetValueOrDefault(d.Id) > 0;
                    // With open jobs, the send result decides. Without them, the printer counts as
                    // fine unless a status pass is due; then a connection probe decides.
                    var ok = drucken
                        ? await AbarbeitenAsync(d, ct).ConfigureAwait(false)
                        : !statusFaellig || await PruefenAsync(d, ct).ConfigureAwait(false);
                    if (ok)
                    {
                        pause.Remove(d.Id);
                    }
                    else
                    {
                        // With the defaults, repeated failures give pauses of 2, 4, 8 and then 15
                        // seconds, because 16 is capped at MaxPause; a success removes the entry,
                        // so the next failure starts at 2 again.
                        var warten = pause.TryGetValue(d.Id, out var vorige)
                            ? TimeSpan.FromTicks(Math.Min(vorige.Pause.Ticks * 2, MaxPause.Ticks))
                            : MinPause;
                        // The pause runs from the time after the attempt, not from the start of
                        // the pass.
                        pause[d.Id] = (_zeit.GetUtcNow() + warten, warten);
                    }
                }
                if (statusFaellig)
                {
                    // Set after the printer loop, so a printer skipped for backoff during a status
                    // pass is probed only at the next interval.
                    letzterStatus = jetzt;
                }
                // Counts are read again because jobs printed in this pass have changed them.
                StatusAktualisieren(_journal.OffeneJeDrucker(), vorher);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Any other exception ends this pass early, skipping the remaining printers and
                // the status update, and is reported; the next pass runs as usual. Cancellation is
                // not caught here, so it ends the task.
                Fehler?.Invoke(ex);
            }
            try
            {
                // Waits up to one second or until Anstossen; cancellation leaves the loop.
                await _weck.WaitAsync(TimeSpan.FromSeconds(1), ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    /// <summary>Stellt bis zu 50 Aufträge eines Druckers der Reihe nach zu. <c>false</c>: der Drucker ist weg.</summary>
    private async Task<bool> AbarbeitenAsync(Drucker d, CancellationToken ct)
    {
        // At most 50 jobs per pass; the rest follow in later passes.
        foreach (var auftrag in _journal.OffeneAuftraege(d.Id, 50))
        {
            try
            {
                await _verbindung.SendenAsync(d, auftrag.Daten, ct).ConfigureAwait(false);
                // A job is marked printed only after SendenAsync has returned, and each success
                // sets the printer online.
                _journal.AuftragGedruckt(auftrag.Id, _zeit.GetUtcNow());
                Setzen(d, true, null);
            }
            catch (Exception ex) when (ex is SocketException or IOException or OperationCanceledException
                && !ct.IsCancellationRequested)
            {
                // Connection, I/O and timeout errors count as a printer failure only while the
                // loop itself is not being cancelled. The job is then marked failed, the printer
                // offline, and the remaining jobs wait for the backoff. Other exceptions propagate
                // to the loop.
                _journal.AuftragFehlgeschlagen(auftrag.Id, ex.Message);
                Setzen(d, false, ex.Message);
                return false;
            }
        }
        // Also true when the journal returned no jobs.
        return true;
    }

    private async Task<bool> PruefenAsync(Drucker d, CancellationToken ct)
    {
        var online = await _verbindung.ErreichbarAsync(d, ct).ConfigureAwait(false);
        Setzen(d, online, online ? null : "nicht erreichbar");
        return online;
    }

    private void Setzen(Drucker d, bool online, string? fehler)
    {
        lock (_status)
        {
            // The with expression keeps Offen; only StatusAktualisieren changes the counts.
            _status[d.Id] = _status[d.Id] with { Online = online, LetzterFehler = fehler };
        }
    }

    /// <summary>Zählerstand übernehmen und melden, wenn sich der Status geändert hat.</summary>
    private void StatusAktualisieren(IReadOnlyDictionary<string, int> offen, IReadOnlyList<DruckerStatus> vorher)
    {
        IReadOnlyList<DruckerStatus> jetzt;
        lock (_status)
        {
            foreach (var d in _drucker)
            {
                _status[d.Id] = _status[d.Id] with { Offen = offen.GetValueOrDefault(d.Id) };
            }
            jetzt = [.. _drucker.Select(d => _status[d.Id])];
        }
        // Record equality compares every field, so a change in online state, error text or count
        // raises the event.
        if (_ersterStatus || !jetzt.SequenceEqual(vorher))
        {
            StatusGeaendert?.Invoke(jetzt);
        }
        _ersterStatus = false;
    }
}
