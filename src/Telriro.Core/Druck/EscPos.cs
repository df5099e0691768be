using System.Text;

namespace Telriro.Core.Druck;

/// <summary>Erzeugt EPSON-ESC/POS-Daten für Thermodrucker. Reiner Bytepuffer ohne E/A; den Versand an den Drucker übernimmt eine andere Schicht.</summary>
public sealed class EscPos
{
	private const byte Esc = 0x1B;
	private const byte Gs = 0x1D;
	private const byte Lf = 0x0A;

	/// <summary>Nummer der Code-Seite PC858 (westeuropäisch mit Euro-Zeichen) für ESC t.</summary>
	private const byte CodepagePc858 = 0x13;

	private EscPos(byte[] bytes)
	{
		_bytes = bytes;
	}

	/// <summary>Neuer Datenstrom: initialisiert den Drucker (ESC @) und wählt die Code-Seite PC858 (ESC t).</summary>
	public static EscPos Neu()
	{
		return new EscPos([])
			.Roh(Esc, (byte) '@')
			.Roh(Esc, (byte) 't', CodepagePc858);
	}

	/// <summary>Stellt die Ausrichtung (ESC a): Links, Mitte oder Rechts.</summary>
	public EscPos Ausrichten(Ausrichtung a)
	{
		return Roh(Esc, (byte) 'a', (byte) a);
	}

	/// <summary>Schaltet den Fettdruck (ESC E).</summary>
	public EscPos Fett(bool an)
	{
		return Roh(Esc, (byte) 'E', (byte) (an ? 1 : 0));
	}

	/// <summary>
	/// Stellt die Zeichengröße über <c>GS !</c>: Breite und Höhe je 1 bis 8.
	/// </summary>
	public EscPos Groesse(int breite, int hoehe)
	{
		if (breite is < 1 or > 8 || hoehe is < 1 or > 8)
			throw new ArgumentOutOfRangeException(nameof(breite));
		return Roh(Gs, (byte) '!', (byte) ((breite - 1 << 4) | (hoehe - 1)));
	}

	/// <summary>Fügt Text in der Code-Seite PC858 an.</summary>
	public EscPos Text(string text)
	{
		return Roh(Kodieren(text));
	}

	/// <summary>Fügt Text und einen Zeilenvorschub (<c>LF</c>) an.</summary>
	public EscPos Zeile(string text = "")
	{
		return Text(text).Roh(Lf);
	}

	/// <summary>Schiebt das Papier mit <c>ESC d</c> um die angegebene Zeilenzahl vor.</summary>
	public EscPos Vorschub(int zeilen)
	{
		return Roh(Esc, (byte) 'd', (byte) System.Math.Clamp(zeilen, 0, 255));
	}

	/// <summary>Schiebt vor und schneidet den Bon teilweise ab (GS V B).</summary>
	public EscPos Schneiden(int vorschub = 3)
	{
		return Roh(Gs, (byte) 'V', (byte) 'B', (byte) System.Math.Clamp(vorschub, 0, 255));
	}

	/// <summary>
	/// Druckt ein Schwarz/Weiß-Rasterbild (GS v 0); ein Datenbyte je acht Spalten, MSB zuerst.
	/// </summary>
	public EscPos Rasterbild(bool[,] punkte)
	{
		var zeilen = punkte.GetLength(0);
		var spalten = punkte.GetLength(1);
		var bytesBreit = (spalten + 7) / 8;
		var daten = new byte[bytesBreit * zeilen];
		for (var z = 0; z < zeilen; z++)
			for (var s = 0; s < spalten; s++)
				if (punkte[z, s])
					daten[z * bytesBreit + s / 8] |= (byte) (0x80 >> s % 8);
		return Roh(Gs, (byte) 'v', (byte) '0', 0x00,
			(byte) (bytesBreit & 0xFF), (byte) (bytesBreit >> 8),
			(byte) (zeilen & 0xFF), (byte) (zeilen >> 8))
			.Roh(daten);
	}

	/// <summary>Roher Bytepuffer zum Versand an den Drucker.</summary>
	public byte[] Bytes()
	{
		return (byte[]) _bytes.Clone();
	}

	/// <summary>CP858-Kodierung; nicht darstellbare Zeichen werden zu Fragezeichen.</summary>
	private static readonly Encoding Cp858 = LadeCodepage();

	/// <summary>Wandelt einen Text in CP858 um; Zeichen ohne Darstellung werden durch Fragezeichen ersetzt.</summary>
	public static byte[] Kodieren(string text)
	{
		// Typografische Zeichen ohne CP858-Entsprechung durch einfache ersetzen.
		return Cp858.GetBytes(text.Replace('…', '.').Replace('–', '-')
			.Replace('„', '"').Replace('“', '"'));
	}

	/// <summary>Registriert die Codepages und lädt CP858.</summary>
	private static Encoding LadeCodepage()
	{
		Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
		return Encoding.GetEncoding(858, new EncoderReplacementFallback("?"),
			DecoderFallback.ReplacementFallback);
	}

	private readonly byte[] _bytes;

	/// <summary>Hängt Bytes an und gibt einen neuen Datenstrom zurück.</summary>
	private EscPos Roh(params byte[] mehr)
	{
		var neu = new byte[_bytes.Length + mehr.Length];
		System.Buffer.BlockCopy(_bytes, 0, neu, 0, _bytes.Length);
		System.Buffer.BlockCopy(mehr, 0, neu, _bytes.Length, mehr.Length);
		return new EscPos(neu);
	}
}
