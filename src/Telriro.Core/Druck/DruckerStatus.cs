/*
 * Immutable value record of one printer's reachability, open job count and last error.
 */
namespace Telriro.Core.Druck;

public sealed record DruckerStatus(Drucker Drucker, bool Online, int Offen, string? LetzterFehler);
