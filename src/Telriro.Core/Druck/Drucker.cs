namespace Telriro.Core.Druck;

/// <summary>Ein Drucker im Netzwerk.</summary>
/// <param name="Id">Schlüssel, unter dem ihn die Profile und Kategorien nennen.</param>
/// <param name="Name">Name für den Nutzer („Hauptküche").</param>
/// <param name="Host">IP-Adresse oder Hostname.</param>
/// <param name="Port">RAW-Port, über den der Drucker Daten ohne Protokollhülle annimmt.</param>
/// <param name="Zeichen">Zeichen je Zeile im verwendeten Papierformat (58- oder 80-mm-Drucker).</param>
public sealed record Drucker(
	string Id,
	string Name,
	string Host,
	int Port = 9100,
	int Zeichen = 48);

/// <summary>Wohin ein Teil des Bestellscheins geht: welche Positionen der Kategorie, zu welchem Drucker.</summary>
/// <param name="Kategorie">Kategorie, deren Positionen hierher gehören.</param>
/// <param name="DruckerId">Id des Zieldruckers.</param>
/// <param name="Titel">Überschrift dieses Teils, etwa „Küche".</param>
/// <param name="JeStueck">Ob die Positionen je Stück einzeln ausgegeben werden.</param>
public sealed record Ausgabe(
	string Kategorie,
	string DruckerId,
	string Titel,
	bool JeStueck = false);

/// <summary>Was auf welchem Drucker ausgegeben wird.</summary>
/// <param name="AbholscheinDrucker">Id des Druckers für den Abholschein.</param>
/// <param name="Kopfzeilen">Zusätzliche Kopfzeilen des Abholscheins, je eine Druckzeile.</param>
/// <param name="Ausgaben">Zielordnung je Kategorie, z.B. Getränke/Verkauf nach Kasse und Essen nach Küche.</param>
public sealed record DruckPlan(
	string AbholscheinDrucker,
	IReadOnlyList<string> Kopfzeilen,
	IReadOnlyList<Ausgabe> Ausgaben)
{
	/// <summary>Die bisherige Verteilung: Getränke und Verkauf an die Kasse, Essen an die Küche.</summary>
	public static DruckPlan WieBisher { get; } = new(
		"kasse",
		["Musterbar", "www.musterbar.example"],
		[
			new Ausgabe("G", "kasse", "Getränke"),
			new Ausgabe("VK", "kasse", "Verkauf"),
			new Ausgabe("E", "kueche", "Küche", true)
		]);
}

/// <summary>Ein fertig aufbereiteter Druckjob für einen Drucker.</summary>
/// <param name="DruckerId">Zieldrucker.</param>
/// <param name="Titel">Bezeichnung des Druckjobs.</param>
/// <param name="Daten">Roher ESC/POS-Bytepuffer, bereit zum Versand an den Drucker.</param>
public sealed record DruckZettel(string DruckerId, string Titel, byte[] Daten);
