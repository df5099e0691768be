/*
 * Keeps a point-of-sale order journal in one SQLite file: orders with their line items, a
 * print-job queue, archived history rows and JSON settings. Oeffnen opens one unpooled connection,
 * sets WAL, full sync and foreign keys, and runs the migrations before any instance exists. Every
 * public method takes the shared lock, so commands on the connection run one at a time. Writes
 * that span several rows (completing an order, reprinting, archiving) each run in one transaction.
 * Money enters and leaves as decimal euros and is stored as integer cents through Cent and Euro.
 */
using System.Globalization;
using System.Text.Json;
using Telriro.Core.Bestellungen;
using Telriro.Core.Druck;
using Microsoft.Data.Sqlite;

namespace Telriro.Core.Daten;

/// <summary>
/// Journal der Bestellungen — SQLite im WAL-Modus, synchron abgesichert.
/// Öffnen legt die Datei samt Schema beim ersten Mal an und migriert bestehende;
/// jeder Schritt ist eine Transaktion.
///
/// Die Tabelle druckauftrag ist die Schlange der Druckaufträge: jeder Zettel
/// einer Bestellung ein Auftrag, atomar mit der Bestellung angelegt.
/// Ob ein Drucker den Zettel bekommen hat, steht hier.
/// </summary>
public sealed class Journal : IDisposable
{
    // Schema 3: die Historie — archivierte Positionen vergangener Tage.
    // Schema 4: storniert — der Bon bleibt, zählt aber nicht mehr in der Statistik.
    private const int SchemaVersion = 4;

    /// <summary>
    /// Web defaults (camelCase names, case-insensitive reading) are used by both Lesen and
    /// Schreiben, so stored settings round-trip with the same rules.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// The single connection for the instance's whole lifetime; all access goes through _lock.
    /// </summary>
    private readonly SqliteConnection _db;
    /// <summary>
    /// Every public method locks this. The private helpers NaechsteNummer(tx), Startnummer,
    /// AuftraegeAnlegen and Befehl expect the caller to already hold it.
    /// </summary>
    private readonly object _lock = new();

    /// <summary>
    /// Private, so instances come only from Oeffnen and always hold an open, migrated connection.
    /// </summary>
    private Journal(SqliteConnection db) => _db = db;

    public static Journal Oeffnen(string pfad)
    {
        // GetFullPath turns a bare file name into a path under the current directory. The empty
        // check covers a root path, for which GetDirectoryName yields null.
        var verzeichnis = Path.GetDirectoryName(Path.GetFullPath(pfad));
        if (!string.IsNullOrEmpty(verzeichnis))
            Directory.CreateDirectory(verzeichnis);

        // With pooling off, Dispose really closes the file instead of parking the connection in a
        // pool that would keep the database and its WAL files open.
        var db = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = pfad,
            Pooling = false,
        }.ToString());
        db.Open();
        try
        {
            // foreign_keys is a per-connection setting in SQLite, so it must be set on every open;
            // without it the REFERENCES clauses on position and druckauftrag are not enforced.
            // synchronous=FULL syncs to disk on each commit.
            Ausfuehren(db, "PRAGMA journal_mode=WAL; PRAGMA synchronous=FULL; PRAGMA foreign_keys=ON;");
            Migrieren(db);
        }
        catch
        {
            db.Dispose();
            throw;
        }
        return new Journal(db);
    }

    /// <summary>Nächste Bestellnummer, atomar vergeben.</summary>
    public int NaechsteNummer()
    {
        // Only reads the number and reserves nothing; Abschliessen computes its own inside its
        // transaction, so the two agree only if no order is completed in between.
        lock (_lock) return NaechsteNummer(tx: null);
    }

    /// <summary>Startnummer auf mindestens den angegebenen Wert hochsetzen.</summary>
    public void StartnummerMindestens(int nummer)
    {
        lock (_lock)
        {
            // Only ever raises the start number. With 100 stored, a call with 50 returns here and
            // a call with 200 stores "200". With nothing stored, Startnummer reports 1, so any
            // value of 2 or more is written.
            if (nummer <= Startnummer(tx: null)) return;
            // Stored as invariant integer text, which Startnummer parses with int.TryParse.
            using var cmd = Befehl(tx: null, """
                INSERT INTO einstellung(schluessel, wert) VALUES('startnummer', $w)
                ON CONFLICT(schluessel) DO UPDATE SET wert = excluded.wert
                """);
            cmd.Parameters.AddWithValue("$w", nummer.ToString(CultureInfo.InvariantCulture));
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Trägt die angenommene Bestellung dauerhaft ein, unter ihrer neuen Nummer.
    /// Der Bon entsteht aus dem zurückgegebenen Eintrag — nicht aus der Bestellung.
    /// </summary>
    public GespeicherteBestellung Abschliessen(
        Bestellung bestellung,
        int? pager,
        DateTimeOffset zeit) => Abschliessen(bestellung, pager, zeit, _ => []);

    /// <summary>
    /// Wie die einfache Form, samt Druckzetteln. Die Zettel entstehen erst
    /// mit der vergebenen Nummer — sie muss auf Zettel und Bon gleich lauten — und
    /// werden in derselben Transaktion als Druckaufträge angelegt.
    /// </summary>
    public GespeicherteBestellung Abschliessen(
        Bestellung bestellung,
        int? pager,
        DateTimeOffset zeit,
        Func<GespeicherteBestellung, IReadOnlyList<DruckZettel>> zettel)
    {
        // Rejected before the lock is taken or the database is touched.
        if (bestellung.IstLeer)
            throw new InvalidOperationException("Leere Bestellung kann nicht abgeschlossen werden.");

        // Flattens the order into a snapshot: article lines first, then deposit lines with
        // IstPfand true. Rows are inserted in this order, and Laden reads them back in it by id.
        // Name, category and price are copied, so the stored rows keep the values of this moment.
        var positionen = bestellung.Positionen
            .Select(p => new GespeichertePosition(
                p.Artikel.Nummer,
                p.Artikel.Name,
                p.Artikel.Kategorie,
                p.Artikel.Preis,
                p.Menge,
                IstPfand: false))
            .Concat(bestellung.PfandZeilen.Select(z => new GespeichertePosition(
                z.Pfand.Nummer,
                z.Pfand.Name,
                z.Pfand.Kategorie,
                z.Pfand.Preis,
                z.Menge,
                IstPfand: true)))
            .ToList();

        lock (_lock)
        {
            // Number assignment, order row, positions and print jobs share one transaction under
            // the lock. Either all of them land or none, and no other journal write can take the
            // same number in between.
            using var tx = _db.BeginTransaction();
            var nummer = NaechsteNummer(tx);

            using (var cmd = Befehl(tx, """
                INSERT INTO bestellung(nummer, zeit, tag, pager, gesamt_cent, pfand_cent)
                VALUES($n, $z, $t, $p, $g, $pf)
                """))
            {
                cmd.Parameters.AddWithValue("$n", nummer);
                // The round-trip format "O" keeps the offset; Laden and Letzte parse it back with
                // DateTimeOffset.Parse.
                cmd.Parameters.AddWithValue("$z", zeit.ToString("O", CultureInfo.InvariantCulture));
                // The day is taken from zeit in its own offset, as yyyy-MM-dd text that sorts
                // chronologically. Tage and Statistik key on this column.
                cmd.Parameters.AddWithValue("$t", zeit.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
                // AddWithValue needs DBNull.Value to store SQL NULL when there is no pager.
                cmd.Parameters.AddWithValue("$p", (object?)pager ?? DBNull.Value);
                // Totals come from the order itself and are not recomputed from the positions.
                cmd.Parameters.AddWithValue("$g", Cent(bestellung.Gesamt));
                cmd.Parameters.AddWithValue("$pf", Cent(bestellung.Pfandwert));
                cmd.ExecuteNonQuery();
            }

            foreach (var p in positionen)
            {
                using var cmd = Befehl(tx, """
                    INSERT INTO position(bestellung, artikel_nr, name, kategorie, preis_cent, menge, ist_pfand)
                    VALUES($b, $a, $n, $k, $p, $m, $f)
                    """);
                cmd.Parameters.AddWithValue("$b", nummer);
                cmd.Parameters.AddWithValue("$a", p.ArtikelNummer);
                cmd.Parameters.AddWithValue("$n", p.Name);
                cmd.Parameters.AddWithValue("$k", p.Kategorie);
                cmd.Parameters.AddWithValue("$p", Cent(p.Einzelpreis));
                cmd.Parameters.AddWithValue("$m", p.Menge);
                cmd.Parameters.AddWithValue("$f", p.IstPfand ? 1 : 0);
                cmd.ExecuteNonQuery();
            }

            // The returned record reuses the snapshot list. The zettel callback receives it with
            // its final number, so slips and receipt show the same number.
            var gespeichert = new GespeicherteBestellung(
                nummer, zeit, pager, bestellung.Gesamt, bestellung.Pfandwert, positionen);
            // If the callback throws or an insert fails, tx is disposed without Commit and
            // everything rolls back, so the number stays free.
            AuftraegeAnlegen(tx, nummer, zettel(gespeichert), zeit);
            tx.Commit();
            return gespeichert;
        }
    }

    /// <summary>
    /// Legt die Zettel eines Bons neu an — die Kasse druckt nach. Jeder Zettel
    /// wird ein neuer Auftrag.
    /// </summary>
    public void Nachdrucken(int nummer, IReadOnlyList<DruckZettel> zettel, DateTimeOffset zeit)
    {
        lock (_lock)
        {
            using var tx = _db.BeginTransaction();
            // For a number without an order, the foreign key on druckauftrag makes the insert fail
            // and the transaction rolls back. An empty list commits nothing.
            AuftraegeAnlegen(tx, nummer, zettel, zeit);
            tx.Commit();
        }
    }

    /// <summary>Offene Aufträge eines Druckers, älteste zuerst.</summary>
    public IReadOnlyList<OffenerAuftrag> OffeneAuftraege(string druckerId, int max = 50)
    {
        lock (_lock)
        {
            // Only status 'offen' is read. Failed attempts stay 'offen' (see
            // AuftragFehlgeschlagen), so they come back here in id order, which is creation order.
            // The index ix_druckauftrag_offen (status, drucker, id) matches this filter and
            // ordering.
            using var cmd = Befehl(tx: null, """
                SELECT id, bestellung, drucker, titel, daten, versuche, erstellt, letzter_fehler
                FROM druckauftrag WHERE status = 'offen' AND drucker = $d ORDER BY id LIMIT $max
                """);
            cmd.Parameters.AddWithValue("$d", druckerId);
            cmd.Parameters.AddWithValue("$max", max);
            using var reader = cmd.ExecuteReader();
            var liste = new List<OffenerAuftrag>();
            while (reader.Read())
                liste.Add(new OffenerAuftrag(
                    reader.GetInt64(0), reader.GetInt32(1), reader.GetString(2),
                    reader.GetString(3), (byte[])reader.GetValue(4), reader.GetInt32(5),
                    DateTimeOffset.Parse(reader.GetString(6), CultureInfo.InvariantCulture),
                    reader.IsDBNull(7) ? null : reader.GetString(7)));
            return liste;
        }
    }

    /// <summary>Anzahl offener Aufträge je Drucker.</summary>
    public IReadOnlyDictionary<string, int> OffeneJeDrucker()
    {
        lock (_lock)
        {
            // Printers without open jobs are absent from the dictionary, not present with 0.
            using var cmd = Befehl(tx: null, """
                SELECT drucker, COUNT(*) FROM druckauftrag WHERE status = 'offen' GROUP BY drucker
                """);
            using var reader = cmd.ExecuteReader();
            var je = new Dictionary<string, int>();
            while (reader.Read()) je[reader.GetString(0)] = reader.GetInt32(1);
            return je;
        }
    }

    /// <summary>
    /// A successful print: status gedruckt, print time stored, one attempt counted. An earlier
    /// error text stays, because null leaves that column unchanged.
    /// </summary>
    public void AuftragGedruckt(long id, DateTimeOffset zeit) =>
        AuftragSetzen(id, "gedruckt", fehler: null, gedruckt: zeit, mitVersuch: true);

    /// <summary>
    /// A failure keeps the job 'offen', so OffeneAuftraege returns it again. It records the message
    /// and counts the attempt.
    /// </summary>
    public void AuftragFehlgeschlagen(long id, string fehler) =>
        AuftragSetzen(id, "offen", fehler, gedruckt: null, mitVersuch: true);

    /// <summary>
    /// Removes the job from the queue without counting an attempt; error text and print time are
    /// left as they are.
    /// </summary>
    public void AuftragVerwerfen(long id) =>
        AuftragSetzen(id, "verworfen", fehler: null, gedruckt: null, mitVersuch: false);

    private void AuftragSetzen(long id, string status, string? fehler, DateTimeOffset? gedruckt, bool mitVersuch)
    {
        lock (_lock)
        {
            // COALESCE makes a null argument keep the current value, so letzter_fehler is never
            // cleared once set. An unknown id updates zero rows without any error.
            using var cmd = Befehl(tx: null, """
                UPDATE druckauftrag SET status = $s, letzter_fehler = COALESCE($f, letzter_fehler),
                    gedruckt = COALESCE($g, gedruckt), versuche = versuche + $v WHERE id = $id
                """);
            cmd.Parameters.AddWithValue("$s", status);
            cmd.Parameters.AddWithValue("$f", (object?)fehler ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$g", gedruckt is { } g
                ? g.ToString("O", CultureInfo.InvariantCulture) : DBNull.Value);
            cmd.Parameters.AddWithValue("$v", mitVersuch ? 1 : 0);
            cmd.Parameters.AddWithValue("$id", id);
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// The caller holds the lock and passes an open transaction. Each slip becomes one row with
    /// status 'offen', 0 attempts and the given time as erstellt.
    /// </summary>
    private void AuftraegeAnlegen(
        SqliteTransaction tx, int bestellung, IReadOnlyList<DruckZettel> zettel, DateTimeOffset zeit)
    {
        foreach (var z in zettel)
        {
            using var cmd = Befehl(tx, """
                INSERT INTO druckauftrag(bestellung, drucker, titel, daten, status, versuche, erstellt)
                VALUES($b, $d, $t, $daten, 'offen', 0, $e)
                """);
            cmd.Parameters.AddWithValue("$b", bestellung);
            cmd.Parameters.AddWithValue("$d", z.DruckerId);
            cmd.Parameters.AddWithValue("$t", z.Titel);
            cmd.Parameters.AddWithValue("$daten", z.Daten);
            cmd.Parameters.AddWithValue("$e", zeit.ToString("O", CultureInfo.InvariantCulture));
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>Eine gespeicherte Bestellung — zum Nachdruck; null wenn es keinen Bon dieser Nummer gibt.</summary>
    public GespeicherteBestellung? Laden(int nummer)
    {
        lock (_lock)
        {
            // The header fields are read inside the first using block, so its reader is disposed
            // before the positions query runs.
            DateTimeOffset zeit;
            int? pager;
            decimal gesamt;
            decimal pfand;
            using (var cmd = Befehl(tx: null, "SELECT zeit, pager, gesamt_cent, pfand_cent FROM bestellung WHERE nummer = $n"))
            {
                cmd.Parameters.AddWithValue("$n", nummer);
                using var reader = cmd.ExecuteReader();
                // An unknown number returns null without querying positions.
                if (!reader.Read()) return null;

                zeit = DateTimeOffset.Parse(reader.GetString(0), CultureInfo.InvariantCulture);
                pager = reader.IsDBNull(1) ? null : reader.GetInt32(1);
                // Cents back to euros, e.g. 1250 becomes 12.50m.
                gesamt = Euro(reader.GetInt64(2));
                pfand = Euro(reader.GetInt64(3));
            }

            // ORDER BY id restores insertion order: articles first, then deposit lines, as
            // Abschliessen wrote them.
            using var posCmd = Befehl(tx: null, """
                SELECT artikel_nr, name, kategorie, preis_cent, menge, ist_pfand
                FROM position WHERE bestellung = $n ORDER BY id
                """);
            posCmd.Parameters.AddWithValue("$n", nummer);
            using var posReader = posCmd.ExecuteReader();
            var positionen = new List<GespeichertePosition>();
            while (posReader.Read())
                positionen.Add(new GespeichertePosition(
                    posReader.GetInt32(0),
                    posReader.GetString(1),
                    posReader.GetString(2),
                    Euro(posReader.GetInt64(3)),
                    posReader.GetInt32(4),
                    posReader.GetInt32(5) == 1));

            return new GespeicherteBestellung(nummer, zeit, pager, gesamt, pfand, positionen);
        }
    }

    /// <summary>Alle Tage mit Bons — aus Bestellungen und Historie zusammen, neuester zuerst.</summary>
    public IReadOnlyList<DateOnly> Tage()
    {
        lock (_lock)
        {
            // UNION removes days that appear in both tables. Because the text is yyyy-MM-dd, DESC
            // puts the newest day first. Days that hold only cancelled receipts are still listed.
            using var cmd = Befehl(tx: null, "SELECT tag FROM bestellung UNION SELECT tag FROM historie ORDER BY tag DESC");
            using var reader = cmd.ExecuteReader();
            var tage = new List<DateOnly>();
            while (reader.Read())
                tage.Add(DateOnly.ParseExact(reader.GetString(0), "yyyy-MM-dd", CultureInfo.InvariantCulture));
            return tage;
        }
    }

    /// <summary>Zahlen und Ranking eines Tages — aus Bestellungen und Historie zusammen.</summary>
    public TagesStatistik Statistik(DateOnly tag)
    {
        // Same text format as the stored tag column.
        var t = tag.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        lock (_lock)
        {
            // Stornierte Bons stehen noch da — zählen aber nicht mit.
            int anzahl;
            // Counts non-cancelled orders plus the distinct receipts in history. History holds one
            // row per position, so a receipt is identified by zeit and bon joined with '#'. A
            // receipt with three history rows counts once; history has no cancel flag, so archived
            // receipts always count.
            using (var cmd = Befehl(tx: null, """
                SELECT (SELECT COUNT(*) FROM bestellung WHERE tag = $t AND storniert = 0)
                     + (SELECT COUNT(DISTINCT zeit || '#' || bon) FROM historie WHERE tag = $t)
                """))
            {
                cmd.Parameters.AddWithValue("$t", t);
                anzahl = Convert.ToInt32(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
            }

            long pfand;
            // Deposit total in cents over positions of non-cancelled orders plus history. UNION
            // ALL keeps identical rows, which must both count. COALESCE gives 0 instead of NULL on
            // a day without deposit lines.
            using (var cmd = Befehl(tx: null, """
                SELECT COALESCE(SUM(preis_cent * menge), 0) FROM (
                    SELECT b.tag AS tag, p.artikel_nr, p.name, p.kategorie, p.preis_cent, p.menge, p.ist_pfand
                    FROM position p JOIN bestellung b ON b.nummer = p.bestellung
                    WHERE b.storniert = 0
                    UNION ALL
                    SELECT tag, artikel_nr, name, kategorie, preis_cent, menge, ist_pfand FROM historie)
                WHERE tag = $t AND ist_pfand = 1
                """))
            {
                cmd.Parameters.AddWithValue("$t", t);
                pfand = Convert.ToInt64(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
            }

            var artikel = new List<ArtikelStatistik>();
            // Article ranking without deposit lines. Grouping by number, name and category puts an
            // article whose name or category changed into separate rows. Sorted by quantity,
            // descending, with ties broken by name.
            using (var cmd = Befehl(tx: null, """
                SELECT artikel_nr, name, kategorie, SUM(menge), SUM(preis_cent * menge) FROM (
                    SELECT b.tag AS tag, p.artikel_nr, p.name, p.kategorie, p.preis_cent, p.menge, p.ist_pfand
                    FROM position p JOIN bestellung b ON b.nummer = p.bestellung
                    WHERE b.storniert = 0
                    UNION ALL
                    SELECT tag, artikel_nr, name, kategorie, preis_cent, menge, ist_pfand FROM historie)
                WHERE tag = $t AND ist_pfand = 0
                GROUP BY artikel_nr, name, kategorie
                ORDER BY SUM(menge) DESC, name
                """))
            {
                cmd.Parameters.AddWithValue("$t", t);
                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                    artikel.Add(new ArtikelStatistik(
                        reader.GetInt32(0),
                        reader.GetString(1),
                        reader.GetString(2),
                        reader.GetInt32(3),
                        Euro(reader.GetInt64(4))));
            }

            // Turnover is the sum of article revenue, not the stored gesamt_cent. For example, 3 ×
            // 2.50 plus 1 × 4.00 gives 11.50, with deposit reported separately.
            return new TagesStatistik(tag, anzahl, artikel.Sum(a => a.Umsatz), Euro(pfand), artikel);
        }
    }

    /// <summary>Die letzten Bons, neueste zuerst — zur Korrektur von Erfassungsfehlern.</summary>
    public IReadOnlyList<BonEintrag> Letzte(int anzahl)
    {
        lock (_lock)
        {
            // The summary has the form "2× name, 1× name" with deposit lines left out. Cancelled
            // orders are included and flagged. An order with only deposit lines yields NULL, which
            // the reader turns into "".
            using var cmd = Befehl(tx: null, """
                SELECT b.nummer, b.zeit, b.pager, b.gesamt_cent, b.storniert,
                       (SELECT group_concat(p.menge || '× ' || p.name, ', ')
                        FROM position p WHERE p.bestellung = b.nummer AND p.ist_pfand = 0)
                FROM bestellung b ORDER BY b.nummer DESC LIMIT $n
                """);
            // SQLite treats a negative LIMIT as no limit.
            cmd.Parameters.AddWithValue("$n", anzahl);
            using var reader = cmd.ExecuteReader();
            var liste = new List<BonEintrag>();
            while (reader.Read())
                liste.Add(new BonEintrag(
                    reader.GetInt32(0),
                    DateTimeOffset.Parse(reader.GetString(1), CultureInfo.InvariantCulture),
                    reader.IsDBNull(2) ? null : reader.GetInt32(2),
                    Euro(reader.GetInt64(3)),
                    reader.GetInt32(4) == 1,
                    reader.IsDBNull(5) ? "" : reader.GetString(5)));
            return liste;
        }
    }

    /// <summary>
    /// Storniert einen Bon: seine Umsätze fallen aus der Statistik. Der Bon selbst
    /// bleibt im Journal stehen.
    /// </summary>
    public void Stornieren(int nummer)
    {
        lock (_lock)
        {
            // Only sets the flag; positions and print jobs stay. Calling it again on the same
            // number still matches the row and succeeds.
            using var cmd = Befehl(tx: null, "UPDATE bestellung SET storniert = 1 WHERE nummer = $n");
            cmd.Parameters.AddWithValue("$n", nummer);
            // ExecuteNonQuery returns the number of changed rows; 0 means there is no order with
            // this number.
            if (cmd.ExecuteNonQuery() == 0)
                throw new InvalidOperationException($"Bon {nummer} gibt es nicht.");
        }
    }

    /// <summary>Der Sicherungslauf: aktuelle Kopie in eine temporäre Datei, dann an ihren Platz verschoben.</summary>
    public void Sichern(string zielDatei)
    {
        var verzeichnis = Path.GetDirectoryName(Path.GetFullPath(zielDatei));
        if (!string.IsNullOrEmpty(verzeichnis))
            Directory.CreateDirectory(verzeichnis);

        // The copy goes to zielDatei + ".tmp" first, so an existing backup is replaced only by a
        // complete copy. The lock keeps journal writes out while the online backup runs.
        var tmp = zielDatei + ".tmp";
        lock (_lock)
        {
            // Pooling is off so that leaving this block really closes the temporary file before
            // File.Move.
            using (var dest = new SqliteConnection(new SqliteConnectionStringBuilder
            {
                DataSource = tmp,
                Pooling = false,
            }.ToString()))
            {
                dest.Open();
                _db.BackupDatabase(dest);
            }
            // Replaces any previous backup at the target.
            File.Move(tmp, zielDatei, overwrite: true);
        }
    }

    /// <summary>
    /// Schreibt Positionen vergangener Bons in die Historie, alle in einer Transaktion.
    /// </summary>
    public void HistorieAnlegen(IEnumerable<(DateOnly Tag, string Zeit, int Bon, GespeichertePosition Position)> zeilen)
    {
        lock (_lock)
        {
            // All rows or none: an exception from the enumeration or from an insert skips Commit
            // and rolls back.
            using var tx = _db.BeginTransaction();

            foreach (var (tag, zeit, bon, p) in zeilen)
            {
                using var cmd = Befehl(tx, """
                    INSERT INTO historie(tag, zeit, bon, artikel_nr, name, kategorie, preis_cent, menge, ist_pfand)
                    VALUES($t, $z, $b, $a, $n, $k, $p, $m, $f)
                    """);
                cmd.Parameters.AddWithValue("$t", tag.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
                // zeit is stored exactly as passed. Statistik identifies receipts by zeit and bon,
                // so rows of one receipt must carry the same string.
                cmd.Parameters.AddWithValue("$z", zeit);
                cmd.Parameters.AddWithValue("$b", bon);
                cmd.Parameters.AddWithValue("$a", p.ArtikelNummer);
                cmd.Parameters.AddWithValue("$n", p.Name);
                cmd.Parameters.AddWithValue("$k", p.Kategorie);
                cmd.Parameters.AddWithValue("$p", Cent(p.Einzelpreis));
                cmd.Parameters.AddWithValue("$m", p.Menge);
                cmd.Parameters.AddWithValue("$f", p.IstPfand ? 1 : 0);
                cmd.ExecuteNonQuery();
            }

            tx.Commit();
        }
    }

    /// <summary>Einstellung aus der Datenbank — null wenn noch keine gespeichert wurde.</summary>
    public T? Lesen<T>(string schluessel)
    {
        // With no stored value, the result is default(T): null for reference and nullable types,
        // but 0 or false for plain value types.
        lock (_lock)
        {
            using var cmd = Befehl(tx: null, "SELECT wert FROM einstellung WHERE schluessel = $s");
            cmd.Parameters.AddWithValue("$s", schluessel);
            return cmd.ExecuteScalar() is string json
                ? JsonSerializer.Deserialize<T>(json, Json)
                : default;
        }
    }

    public void Schreiben<T>(string schluessel, T wert)
    {
        lock (_lock)
        {
            // Upsert: an existing key is overwritten with the new JSON, serialized with the same
            // options as Lesen.
            using var cmd = Befehl(tx: null, """
                INSERT INTO einstellung(schluessel, wert) VALUES($s, $w)
                ON CONFLICT(schluessel) DO UPDATE SET wert = excluded.wert
                """);
            cmd.Parameters.AddWithValue("$s", schluessel);
            cmd.Parameters.AddWithValue("$w", JsonSerializer.Serialize(wert, Json));
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Closes the connection without taking the lock.
    /// </summary>
    public void Dispose() => _db.Dispose();

    /// <summary>
    /// The next number is the larger of the highest stored number plus one and the start number.
    /// With a maximum of 41 and a start of 100, the result is 100; with a maximum of 150, it is
    /// 151; with an empty table and no start number, it is 1. Cancelled orders stay in the table,
    /// so their numbers are never reused.
    /// </summary>
    private int NaechsteNummer(SqliteTransaction? tx)
    {
        using var cmd = Befehl(tx, "SELECT COALESCE(MAX(nummer), 0) + 1 FROM bestellung");
        var journal = Convert.ToInt32(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
        return Math.Max(journal, Startnummer(tx));
    }

    private int Startnummer(SqliteTransaction? tx)
    {
        using var cmd = Befehl(tx, "SELECT wert FROM einstellung WHERE schluessel = 'startnummer'");
        // A missing or non-integer value counts as 1.
        return cmd.ExecuteScalar() is string s && int.TryParse(s, CultureInfo.InvariantCulture, out var n)
            ? n
            : 1;
    }

    /// <summary>
    /// Binds the command to tx; a null tx is used for work outside a transaction.
    /// Microsoft.Data.Sqlite requires commands to carry the connection's open transaction, and all
    /// calls run under the lock.
    /// </summary>
    private SqliteCommand Befehl(SqliteTransaction? tx, string sql)
    {
        var cmd = _db.CreateCommand();
        cmd.CommandText = sql;
        cmd.Transaction = tx;
        return cmd;
    }

    /// <summary>
    /// Schema anlegen oder auf die aktuelle Version heben. Jeder Schritt ist sein eigener
    /// Stand und eine Transaktion; begonnen wird an der Stelle, an der die Datei steht.
    /// </summary>
    private static void Migrieren(SqliteConnection db)
    {
        using (var cmd = db.CreateCommand())
        {
            cmd.CommandText = "PRAGMA user_version";
            // A new, empty file reports user_version 0.
            var version = Convert.ToInt32(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
            // Refuses a file from a newer schema rather than working on unknown tables.
            if (version > SchemaVersion)
                throw new InvalidOperationException(
                    $"Datenbank ist neuer (Schema {version}) als diese Version der App ({SchemaVersion}).");

            // Each step has its own BEGIN/COMMIT and sets user_version inside it. An interrupted
            // migration therefore leaves the file at the last finished step, and the next open
            // resumes there. A new file runs through all four steps.
            if (version < 1)
                Ausfuehren(db, """
                    BEGIN;
                    CREATE TABLE bestellung(
                      nummer INTEGER PRIMARY KEY,
                      zeit TEXT NOT NULL,
                      tag TEXT NOT NULL,
                      pager INTEGER,
                      gesamt_cent INTEGER NOT NULL,
                      pfand_cent INTEGER NOT NULL);
                    CREATE INDEX ix_bestellung_tag ON bestellung(tag);
                    CREATE TABLE position(
                      id INTEGER PRIMARY KEY AUTOINCREMENT,
                      bestellung INTEGER NOT NULL REFERENCES bestellung(nummer),
                      artikel_nr INTEGER NOT NULL,
                      name TEXT NOT NULL,
                      kategorie TEXT NOT NULL,
                      preis_cent INTEGER NOT NULL,
                      menge INTEGER NOT NULL,
                      ist_pfand INTEGER NOT NULL);
                    CREATE INDEX ix_position_bestellung ON position(bestellung);
                    CREATE TABLE einstellung(schluessel TEXT PRIMARY KEY, wert TEXT NOT NULL);
                    PRAGMA user_version = 1;
                    COMMIT;
                    """);

            // Adds the print queue. The index orders open jobs per printer by id for
            // OffeneAuftraege.
            if (version < 2)
                Ausfuehren(db, """
                    BEGIN;
                    CREATE TABLE druckauftrag(
                      id INTEGER PRIMARY KEY AUTOINCREMENT,
                      bestellung INTEGER NOT NULL REFERENCES bestellung(nummer),
                      drucker TEXT NOT NULL,
                      titel TEXT NOT NULL,
                      daten BLOB NOT NULL,
                      status TEXT NOT NULL,
                      versuche INTEGER NOT NULL,
                      erstellt TEXT NOT NULL,
                      gedruckt TEXT,
                      letzter_fehler TEXT);
                    CREATE INDEX ix_druckauftrag_offen ON druckauftrag(status, drucker, id);
                    PRAGMA user_version = 2;
                    COMMIT;
                    """);

            if (version < 3)
                // Die Historie: Positionen vergangener Tage, dauerhaft.
                Ausfuehren(db, """
                    BEGIN;
                    CREATE TABLE historie(
                      tag TEXT NOT NULL,
                      zeit TEXT NOT NULL,
                      bon INTEGER NOT NULL,
                      artikel_nr INTEGER NOT NULL,
                      name TEXT NOT NULL,
                      kategorie TEXT NOT NULL,
                      preis_cent INTEGER NOT NULL,
                      menge INTEGER NOT NULL,
                      ist_pfand INTEGER NOT NULL);
                    CREATE INDEX ix_historie_tag ON historie(tag);
                    PRAGMA user_version = 3;
                    COMMIT;
                    """);

            // DEFAULT 0 marks every existing order as not cancelled.
            if (version < 4)
                // Stornierte Bons bleiben stehen, zählen aber nicht mehr.
                Ausfuehren(db, """
                    BEGIN;
                    ALTER TABLE bestellung ADD COLUMN storniert INTEGER NOT NULL DEFAULT 0;
                    PRAGMA user_version = 4;
                    COMMIT;
                    """);
        }
    }

    /// <summary>
    /// Runs every statement in sql, which lets the migrations pass a whole script in one call.
    /// </summary>
    private static void Ausfuehren(SqliteConnection db, string sql)
    {
        using var cmd = db.CreateCommand();
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Rounds half away from zero: 12.345 becomes 1234.5 and then 1235 cents; -0.005 becomes -1.
    /// Euro is exact division by 100.
    /// </summary>
    private static long Cent(decimal euro) => (long)Math.Round(euro * 100m, MidpointRounding.AwayFromZero);
    private static decimal Euro(long cent) => cent / 100m;
}
