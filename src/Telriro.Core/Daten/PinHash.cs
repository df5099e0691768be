using System.Security.Cryptography;

namespace Telriro.Core.Daten;

/// <summary>
/// Die Pins wurden früher im Klartext gehalten (/opt/gastro/data/pins.txt). Das reicht zum Sperren
/// einer Tastatur, aber nicht für ein Netzwerk: gespeichert wird nur, was zum Prüfen fehlt.
/// SHA-256 wäre schnell genug, um eine vierstellige Zahl in Millisekunden durchzuprobieren;
/// PBKDF2 mit 100.000 Runden macht die Prüfung absichtlich langsam. Der Vergleich läuft zeitkonstant.
/// </summary>
public sealed record PinHash(string Salz, string Hash)
{
    private const int Runden = 100_000;

    public static PinHash Aus(string pin)
    {
        var salz = RandomNumberGenerator.GetBytes(16);
        return new PinHash(Convert.ToBase64String(salz), Convert.ToBase64String(Ableiten(pin, salz)));
    }

    public bool Passt(string pin) =>
        CryptographicOperations.FixedTimeEquals(Ableiten(pin, Convert.FromBase64String(Salz)), Convert.FromBase64String(Hash));

    private static byte[] Ableiten(string pin, byte[] salz)
        => Rfc2898DeriveBytes.Pbkdf2(pin, salz, Runden, HashAlgorithmName.SHA256, 32);
}
