namespace Telriro.Core.Druck;

/// <summary>Port zum Drucker — die Plattform liefert die Umsetzung.</summary>
public interface IDruckerVerbindung
{
    Task SendenAsync(Drucker drucker, byte[] daten, CancellationToken ct);

    Task<bool> ErreichbarAsync(Drucker drucker, CancellationToken ct);
}
