/*
 * Sends raw bytes to a printer over a fresh TCP connection for each call, and checks reachability
 * by connecting and closing again. Both paths go through VerbindenAsync, whose connect attempt is
 * limited by Verbindungslimit; the send then gets its own Schreiblimit.
 */
using System.Net.Sockets;

namespace Telriro.Core.Druck;

/// <summary>Spricht den Bondrucker roh per TCP an.</summary>
public sealed class TcpDruckerVerbindung : IDruckerVerbindung
{
    public TimeSpan Verbindungslimit { get; init; } = TimeSpan.FromSeconds(3);
    public TimeSpan Schreiblimit { get; init; } = TimeSpan.FromSeconds(10);

    public async Task SendenAsync(Drucker drucker, byte[] daten, CancellationToken ct)
    {
        using var client = await VerbindenAsync(drucker, ct).ConfigureAwait(false);
        using var zeit = CancellationTokenSource.CreateLinkedTokenSource(ct);

        // The write limit starts after connecting, so connecting and writing each get their own
        // budget; an expired limit surfaces as OperationCanceledException.
        zeit.CancelAfter(Schreiblimit);
        var stream = client.GetStream();
        await stream.WriteAsync(daten, zeit.Token).ConfigureAwait(false);
        await stream.FlushAsync(zeit.Token).ConfigureAwait(false);
        // Closing the send direction tells the printer the data is complete before the client is
        // disposed.
        client.Client.Shutdown(SocketShutdown.Send);
    }

    public async Task<bool> ErreichbarAsync(Drucker drucker, CancellationToken ct)
    {
        try
        {
            using var _ = await VerbindenAsync(drucker, ct).ConfigureAwait(false);
            return true;
        }
        catch (Exception ex) when (ex is SocketException or OperationCanceledException or IOException)
        {
            // A timeout or outer cancellation is reported as unreachable instead of being thrown.
            return false;
        }
    }

    private async Task<TcpClient> VerbindenAsync(Drucker drucker, CancellationToken ct)
    {
        var client = new TcpClient { NoDelay = true };
        try
        {
            using var zeit = CancellationTokenSource.CreateLinkedTokenSource(ct);

            zeit.CancelAfter(Verbindungslimit);
            await client.ConnectAsync(drucker.Host, drucker.Port, zeit.Token).ConfigureAwait(false);
            return client;
        }
        catch
        {
            // On failure the client is disposed here; on success the caller owns it and must
            // dispose it.
            client.Dispose();
            throw;
        }
    }
}
