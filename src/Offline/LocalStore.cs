/*
 * Keeps a local SQLite database of account groups, ledgers, double-entry vouchers and
 * point-of-sale data, and serves both the bookkeeping screens and a sync routine from it. Every
 * public method opens its own short-lived pooled connection through Open, which turns on WAL
 * journaling and foreign keys. The constructor must finish creating the schema before any other
 * call. Group, ledger and voucher writes leave rows with sync_state 0; the Unsynced methods read
 * those rows, and MarkSynced or MarkPosReceiptSynced sets them to 1 with the remote key. Reports
 * rebuild balances on each call from signed opening balances (Dr positive, Cr negative) plus
 * summed voucher entries, and checkout writes receipt, lines, stock and till totals in one
 * transaction.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;

namespace QualaVel.Offline
{
    /// <summary>
    /// Desktop books store: an offline SQLite database holding the normalized chart of accounts and
    /// the voucher day-book. It is synced with QualaVel Cloud. Mirrors the cloud accounting schema
    /// (ledger_groups, ledgers, vouchers, voucher_entries) so account sync maps 1:1 and each voucher
    /// can be sent as a single Tally-style transaction.
    /// Dates are ISO "yyyy-MM-dd".
    /// </summary>
    public sealed class LocalStore
    {
        /// <summary>
        /// Seed list of (group name, nature) pairs that SeedGroupsIfEmpty inserts into an empty
        /// ledger_groups table. The nature strings must match the exact "Liabilities", "Assets",
        /// "Income" and "Expenses" values that BalanceSheet and ProfitAndLoss filter on, because
        /// those comparisons are case-sensitive.
        /// </summary>
        private static readonly (string Name, string Nature)[] StandardGroups =
        {
            ("Capital Account","Liabilities"),("Reserves & Surplus","Liabilities"),("Loans (Liability)","Liabilities"),
            ("Secured Loans","Liabilities"),("Unsecured Loans","Liabilities"),("Current Liabilities","Liabilities"),
            ("Duties & Taxes","Liabilities"),("Provisions","Liabilities"),("Sundry Creditors","Liabilities"),
            ("Fixed Assets","Assets"),("Investments","Assets"),("Current Assets","Assets"),("Stock-in-Hand","Assets"),
            ("Deposits (Asset)","Assets"),("Loans & Advances (Asset)","Assets"),("Sundry Debtors","Assets"),
            ("Cash-in-Hand","Assets"),("Bank Accounts","Assets"),
            ("Sales Accounts","Income"),("Direct Incomes","Income"),("Indirect Incomes","Income"),
            ("Purchase Accounts","Expenses"),("Direct Expenses","Expenses"),("Indirect Expenses","Expenses"),
        };

        /// <summary>
        /// The only table names MarkSynced accepts, since it splices the name into its SQL text.
        /// Ordinal comparison means "Ledgers" or "voucher_entries" is rejected with
        /// ArgumentException.
        /// </summary>
        private static readonly HashSet<string> SyncTables = new(StringComparer.Ordinal) { "ledger_groups", "ledgers", "vouchers" };

        /// <summary>
        /// Connection string built once in the constructor and reused by Open, so every connection
        /// draws from the same pool.
        /// </summary>
        private readonly string _cs;
        /// <summary>
        /// Full path of the database file, fixed at construction.
        /// </summary>
        public string DbPath { get; }

        /// <summary>
        /// A null path places the database under the user's local application data folder. Init
        /// then builds the schema and seed data before the instance can be used.
        /// </summary>
        public LocalStore(string? path = null)
        {
            DbPath = path ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                          "SeldaNo", "erp", "company.db");
            // SQLite creates the database file but not its parent folder, so the directory must
            // exist before the first Open.
            Directory.CreateDirectory(Path.GetDirectoryName(DbPath)!);
            _cs = new SqliteConnectionStringBuilder { DataSource = DbPath, Pooling = true }.ToString();
            Init();
        }

        /// <summary>
        /// Returns an already opened connection that the caller owns and must dispose.
        /// </summary>
        private SqliteConnection Open()
        {
            var c = new SqliteConnection(_cs);
            c.Open();
            using var pragma = c.CreateCommand();
            // foreign_keys is a per-connection setting in SQLite, so it is applied on every open.
            // Without it, the ON DELETE CASCADE clauses would not fire and DeleteVoucher would
            // leave its entries behind. WAL mode lets readers proceed while another connection
            // writes.
            pragma.CommandText = "PRAGMA journal_mode=WAL; PRAGMA foreign_keys=ON;";
            pragma.ExecuteNonQuery();
            return c;
        }

        /// <summary>
        /// Runs once from the constructor. Every statement uses IF NOT EXISTS, so opening an
        /// existing database leaves its tables and data untouched.
        /// </summary>
        private void Init()
        {
            using var c = Open();
            using var cmd = c.CreateCommand();
            cmd.CommandText = @"
CREATE TABLE IF NOT EXISTS meta (key TEXT PRIMARY KEY, value TEXT);
CREATE TABLE IF NOT EXISTS ledger_groups (
  id INTEGER PRIMARY KEY AUTOINCREMENT,
  name TEXT NOT NULL UNIQUE,
  nature TEXT NOT NULL DEFAULT 'Assets',
  parent_group TEXT,
  remote_id INTEGER,
  sync_state INTEGER NOT NULL DEFAULT 0,
  updated_at TEXT NOT NULL DEFAULT ''
);
CREATE TABLE IF NOT EXISTS ledgers (
  id INTEGER PRIMARY KEY AUTOINCREMENT,
  name TEXT NOT NULL UNIQUE,
  group_name TEXT NOT NULL DEFAULT 'Current Assets',
  opening_balance REAL NOT NULL DEFAULT 0,
  opening_type TEXT NOT NULL DEFAULT 'Dr',
  gstin TEXT,
  notes TEXT,
  remote_id INTEGER,
  sync_state INTEGER NOT NULL DEFAULT 0,
  updated_at TEXT NOT NULL DEFAULT ''
);
CREATE TABLE IF NOT EXISTS vouchers (
  id INTEGER PRIMARY KEY AUTOINCREMENT,
  voucher_type TEXT NOT NULL DEFAULT 'Journal',
  voucher_no TEXT,
  voucher_date TEXT NOT NULL,
  party TEXT,
  narration TEXT,
  total_debit REAL NOT NULL DEFAULT 0,
  total_credit REAL NOT NULL DEFAULT 0,
  remote_id INTEGER,
  sync_state INTEGER NOT NULL DEFAULT 0,
  updated_at TEXT NOT NULL DEFAULT ''
);
CREATE TABLE IF NOT EXISTS voucher_entries (
  id INTEGER PRIMARY KEY AUTOINCREMENT,
  voucher_local_id INTEGER NOT NULL REFERENCES vouchers(id) ON DELETE CASCADE,
  ledger TEXT NOT NULL,
  debit REAL NOT NULL DEFAULT 0,
  credit REAL NOT NULL DEFAULT 0,
  narration TEXT,
  bill_ref TEXT
);
CREATE INDEX IF NOT EXISTS ix_entries_voucher ON voucher_entries(voucher_local_id);
CREATE INDEX IF NOT EXISTS ix_entries_ledger ON voucher_entries(ledger);
CREATE INDEX IF NOT EXISTS ix_vouchers_date ON vouchers(voucher_date);
CREATE TABLE IF NOT EXISTS pos_products (
  sku TEXT PRIMARY KEY, name TEXT NOT NULL, category TEXT,
  price REAL NOT NULL DEFAULT 0, gst_rate REAL NOT NULL DEFAULT 18, stock REAL NOT NULL DEFAULT 0);
CREATE TABLE IF NOT EXISTS pos_receipts (
  id INTEGER PRIMARY KEY AUTOINCREMENT, receipt_no TEXT NOT NULL, dt TEXT NOT NULL,
  subtotal REAL NOT NULL DEFAULT 0, tax REAL NOT NULL DEFAULT 0, total REAL NOT NULL DEFAULT 0,
  payment_mode TEXT, phone TEXT, discount_pct REAL NOT NULL DEFAULT 0,
  sync_state INTEGER NOT NULL DEFAULT 0, remote_no TEXT);
CREATE TABLE IF NOT EXISTS pos_lines (
  id INTEGER PRIMARY KEY AUTOINCREMENT,
  receipt_local_id INTEGER NOT NULL REFERENCES pos_receipts(id) ON DELETE CASCADE,
  sku TEXT, item TEXT, qty REAL, price REAL, gst_rate REAL, amount REAL, tax REAL, total REAL);
CREATE TABLE IF NOT EXISTS pos_till (
  id INTEGER PRIMARY KEY AUTOINCREMENT, opened_at TEXT, closed_at TEXT,
  opening_cash REAL NOT NULL DEFAULT 0, cash_sales REAL NOT NULL DEFAULT 0,
  total_sales REAL NOT NULL DEFAULT 0, closing_cash REAL NOT NULL DEFAULT 0,
  status TEXT NOT NULL DEFAULT 'Open');
";
            // The whole script runs through one ExecuteNonQuery, which Microsoft.Data.Sqlite
            // executes statement by statement.
            cmd.ExecuteNonQuery();
            // Seeding must follow table creation and reuses this connection. The meta check below
            // opens its own connections through GetMeta and SetMeta.
            SeedGroupsIfEmpty(c);
            // A stored company name is never overwritten; only a missing key gets the default.
            if (GetMeta("company_name") == null) SetMeta("company_name", "My Company");
        }

        /// <summary>
        /// Adds the standard groups only when ledger_groups has no rows at all. Deleting or
        /// renaming some groups therefore does not bring the originals back on the next start.
        /// </summary>
        private void SeedGroupsIfEmpty(SqliteConnection c)
        {
            using (var cnt = c.CreateCommand())
            {
                cnt.CommandText = "SELECT COUNT(*) FROM ledger_groups";
                if (Convert.ToInt64(cnt.ExecuteScalar()) > 0) return;
            }
            var now = NowIso();
            // One transaction covers the whole seed list. If an insert throws, the transaction is
            // disposed without Commit and rolls back, leaving the table empty so the next start
            // seeds again.
            using var tx = c.BeginTransaction();
            foreach (var (name, nature) in StandardGroups)
            {
                using var cmd = c.CreateCommand();
                cmd.Transaction = tx;
                // OR IGNORE lets a duplicate name skip the UNIQUE constraint instead of failing.
                // Seeded rows start with sync_state 0, so they are offered for upload, and
                // parent_group is stored as an empty string rather than NULL.
                cmd.CommandText = "INSERT OR IGNORE INTO ledger_groups(name,nature,parent_group,sync_state,updated_at) VALUES(@n,@t,'',0,@u)";
                cmd.Parameters.AddWithValue("@n", name);
                cmd.Parameters.AddWithValue("@t", nature);
                cmd.Parameters.AddWithValue("@u", now);
                cmd.ExecuteNonQuery();
            }
            tx.Commit();
        }

        /// <summary>
        /// UTC timestamp to whole seconds with a literal Z, laid out as yyyy-MM-ddTHH:mm:ssZ.
        /// Invariant culture keeps digits and separators fixed, which PosCheckout relies on when it
        /// cuts the receipt number out by position.
        /// </summary>
        public static string NowIso() => DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss'Z'", CultureInfo.InvariantCulture);

        // ---------- meta ----------
        public string? GetMeta(string key)
        {
            using var c = Open(); using var cmd = c.CreateCommand();
            cmd.CommandText = "SELECT value FROM meta WHERE key=@k"; cmd.Parameters.AddWithValue("@k", key);
            // A missing key makes ExecuteScalar return null, and a stored NULL value comes back as
            // DBNull; the as-cast turns both into null.
            return cmd.ExecuteScalar() as string;
        }
        public void SetMeta(string key, string value)
        {
            using var c = Open(); using var cmd = c.CreateCommand();
            // Upsert on the primary key: a new key is inserted and an existing key has its value
            // replaced in place.
            cmd.CommandText = "INSERT INTO meta(key,value) VALUES(@k,@v) ON CONFLICT(key) DO UPDATE SET value=@v";
            cmd.Parameters.AddWithValue("@k", key); cmd.Parameters.AddWithValue("@v", value);
            cmd.ExecuteNonQuery();
        }

        // ---------- ledger groups ----------
        public List<LedgerGroup> Groups()
        {
            using var c = Open(); using var cmd = c.CreateCommand();
            // Sorted by nature, then name, so groups of one nature appear together alphabetically.
            cmd.CommandText = "SELECT id,name,nature,parent_group,remote_id,sync_state FROM ledger_groups ORDER BY nature,name";
            using var r = cmd.ExecuteReader(); var list = new List<LedgerGroup>();
            // A NULL parent_group is read as an empty string. A NULL remote_id stays null, marking
            // a group that has no remote key yet.
            while (r.Read()) list.Add(new LedgerGroup(r.GetInt64(0), r.GetString(1), r.GetString(2), r.IsDBNull(3) ? "" : r.GetString(3),
                r.IsDBNull(4) ? null : r.GetInt64(4), r.GetInt32(5)));
            return list;
        }
        /// <summary>
        /// Inserts a group or updates the one with the same name. Because name is the conflict key,
        /// a group cannot be renamed here: a new name creates a second group.
        /// </summary>
        public long UpsertGroup(string name, string nature, string? parent)
        {
            using var c = Open(); using var cmd = c.CreateCommand();
            // Any update resets sync_state to 0 so the row is uploaded again, even if nature and
            // parent did not change. RETURNING id yields the row id on both the insert and the
            // update path.
            cmd.CommandText = @"INSERT INTO ledger_groups(name,nature,parent_group,sync_state,updated_at)
            VALUES(@n,@t,@p,0,@u)
            ON CONFLICT(name) DO UPDATE SET nature=@t,parent_group=@p,sync_state=0,updated_at=@u
            RETURNING id";
            cmd.Parameters.AddWithValue("@n", name); cmd.Parameters.AddWithValue("@t", nature);
            // A null parent is stored as an empty string, matching the seeded rows.
            cmd.Parameters.AddWithValue("@p", parent ?? ""); cmd.Parameters.AddWithValue("@u", NowIso());
            return Convert.ToInt64(cmd.ExecuteScalar());
        }

        // ---------- ledgers ----------
        public List<Ledger> Ledgers()
        {
            using var c = Open(); using var cmd = c.CreateCommand();
            // Alphabetical by name; notes are not read back here.
            cmd.CommandText = "SELECT id,name,group_name,opening_balance,opening_type,gstin,remote_id,sync_state FROM ledgers ORDER BY name";
            using var r = cmd.ExecuteReader(); var list = new List<Ledger>();
            // A NULL gstin is read as an empty string, and a NULL remote_id stays null.
            while (r.Read()) list.Add(new Ledger(r.GetInt64(0), r.GetString(1), r.GetString(2), r.GetDouble(3), r.GetString(4),
                r.IsDBNull(5) ? "" : r.GetString(5), r.IsDBNull(6) ? null : r.GetInt64(6), r.GetInt32(7)));
            return list;
        }
        public List<string> LedgerNames()
        {
            using var c = Open(); using var cmd = c.CreateCommand();
            // Names only, in the same alphabetical order as Ledgers.
            cmd.CommandText = "SELECT name FROM ledgers ORDER BY name";
            using var r = cmd.ExecuteReader(); var list = new List<string>();
            while (r.Read()) list.Add(r.GetString(0));
            return list;
        }
        /// <summary>
        /// Same name-keyed upsert as UpsertGroup: an update rewrites every field, resets sync_state
        /// to 0 and keeps the existing id. Null gstin or notes are stored as empty strings.
        /// openingType is stored as given; the reports treat only "Cr" (any case) as credit and
        /// anything else as debit.
        /// </summary>
        public long UpsertLedger(string name, string group, double opening, string openingType, string? gstin, string? notes = "")
        {
            using var c = Open(); using var cmd = c.CreateCommand();
            cmd.CommandText = @"INSERT INTO ledgers(name,group_name,opening_balance,opening_type,gstin,notes,sync_state,updated_at)
            VALUES(@n,@g,@o,@ot,@gst,@nt,0,@u)
            ON CONFLICT(name) DO UPDATE SET group_name=@g,opening_balance=@o,opening_type=@ot,gstin=@gst,notes=@nt,sync_state=0,updated_at=@u
            RETURNING id";
            cmd.Parameters.AddWithValue("@n", name); cmd.Parameters.AddWithValue("@g", group);
            cmd.Parameters.AddWithValue("@o", opening); cmd.Parameters.AddWithValue("@ot", openingType);
            cmd.Parameters.AddWithValue("@gst", gstin ?? ""); cmd.Parameters.AddWithValue("@nt", notes ?? ""); cmd.Parameters.AddWithValue("@u", NowIso());
            return Convert.ToInt64(cmd.ExecuteScalar());
        }
        /// <summary>
        /// Removes only the ledger row. voucher_entries name their ledger as plain text with no
        /// foreign key, so existing entries remain. TrialBalance then lists them under
        /// "(unposted)", and GroupTotals counts them in "Current Assets".
        /// </summary>
        public void DeleteLedger(long id)
        {
            using var c = Open(); using var cmd = c.CreateCommand();
            cmd.CommandText = "DELETE FROM ledgers WHERE id=@id"; cmd.Parameters.AddWithValue("@id", id); cmd.ExecuteNonQuery();
        }

        // ---------- vouchers ----------
        public long SaveVoucher(VoucherDraft v)
        {
            // Totals come from the raw line amounts, before any rounding.
            var dr = v.Lines.Sum(l => l.Debit);
            var cr = v.Lines.Sum(l => l.Credit);
            // The balance test rounds the difference to two decimals, so tiny floating errors
            // pass. For example, Dr 100.004 against Cr 100.00 differs by 0.004, which rounds to 0
            // and is accepted; a gap of 0.01 is rejected.
            if (Math.Round(dr - cr, 2) != 0) throw new InvalidOperationException($"Voucher is out of balance (Dr {dr:0.00} vs Cr {cr:0.00}).");
            // Runs after the balance test, so dr and cr are already equal to the cent. Testing dr
            // alone therefore rejects a voucher whose lines are all zero.
            if (Math.Round(dr, 2) == 0) throw new InvalidOperationException("Voucher has no amounts.");
            // Header and lines share one transaction. If any insert throws, disposing tx without
            // Commit rolls back, so no header is left without its entries.
            using var c = Open(); using var tx = c.BeginTransaction();
            long vid;
            using (var cmd = c.CreateCommand())
            {
                cmd.Transaction = tx;
                // The header gets rounded totals and sync_state 0, which queues it for
                // UnsyncedVouchers. voucher_no has no UNIQUE constraint in the schema and is
                // stored as given.
                cmd.CommandText = @"INSERT INTO vouchers(voucher_type,voucher_no,voucher_date,party,narration,total_debit,total_credit,sync_state,updated_at)
                VALUES(@vt,@vn,@vd,@pa,@na,@td,@tc,0,@u) RETURNING id";
                // Optional text fields are stored as empty strings rather than NULL.
                cmd.Parameters.AddWithValue("@vt", v.VoucherType); cmd.Parameters.AddWithValue("@vn", v.VoucherNo ?? "");
                cmd.Parameters.AddWithValue("@vd", v.Date); cmd.Parameters.AddWithValue("@pa", v.Party ?? "");
                cmd.Parameters.AddWithValue("@na", v.Narration ?? ""); cmd.Parameters.AddWithValue("@td", Math.Round(dr, 2));
                cmd.Parameters.AddWithValue("@tc", Math.Round(cr, 2)); cmd.Parameters.AddWithValue("@u", NowIso());
                // RETURNING id gives the new local id, which every line below uses as
                // voucher_local_id.
                vid = Convert.ToInt64(cmd.ExecuteScalar());
            }
            foreach (var line in v.Lines)
            {
                using var cmd = c.CreateCommand();
                cmd.Transaction = tx;
                // Ledger names are stored as text without checking that such a ledger exists. Each
                // line amount is rounded separately from the header totals.
                cmd.CommandText = "INSERT INTO voucher_entries(voucher_local_id,ledger,debit,credit,narration,bill_ref) VALUES(@v,@l,@d,@c,@n,@b)";
                cmd.Parameters.AddWithValue("@v", vid); cmd.Parameters.AddWithValue("@l", line.Ledger);
                cmd.Parameters.AddWithValue("@d", Math.Round(line.Debit, 2)); cmd.Parameters.AddWithValue("@c", Math.Round(line.Credit, 2));
                cmd.Parameters.AddWithValue("@n", line.Narration ?? ""); cmd.Parameters.AddWithValue("@b", line.BillRef ?? "");
                cmd.ExecuteNonQuery();
            }
            tx.Commit();
            return vid;
        }
        /// <summary>
        /// The voucher's entries go with it through ON DELETE CASCADE, which works only because
        /// Open enables foreign keys on this connection.
        /// </summary>
        public void DeleteVoucher(long id)
        {
            using var c = Open(); using var cmd = c.CreateCommand();
            cmd.CommandText = "DELETE FROM vouchers WHERE id=@id"; cmd.Parameters.AddWithValue("@id", id); cmd.ExecuteNonQuery();
        }
        /// <summary>
        /// Dates are ISO text, so string comparison orders them correctly. Both ends are inclusive:
        /// equal from and to dates return that single day. Results run newest first, with later ids
        /// first within a day.
        /// </summary>
        public List<VoucherRow> DayBook(string fromDate, string toDate)
        {
            using var c = Open(); using var cmd = c.CreateCommand();
            cmd.CommandText = @"SELECT id,voucher_type,voucher_no,voucher_date,party,narration,total_debit,sync_state
            FROM vouchers WHERE voucher_date>=@f AND voucher_date<=@t ORDER BY voucher_date DESC, id DESC";
            cmd.Parameters.AddWithValue("@f", fromDate); cmd.Parameters.AddWithValue("@t", toDate);
            using var r = cmd.ExecuteReader(); var list = new List<VoucherRow>();
            // Only total_debit is read; the stored credit total is not returned.
            while (r.Read()) list.Add(new VoucherRow(r.GetInt64(0), r.GetString(1), r.IsDBNull(2) ? "" : r.GetString(2), r.GetString(3),
                r.IsDBNull(4) ? "" : r.GetString(4), r.IsDBNull(5) ? "" : r.GetString(5), r.GetDouble(6), r.GetInt32(7)));
            return list;
        }
        /// <summary>
        /// ORDER BY id returns lines in the order SaveVoucher inserted them. An unknown voucher id
        /// gives an empty list.
        /// </summary>
        public List<EntryLine> VoucherLines(long voucherId)
        {
            using var c = Open(); using var cmd = c.CreateCommand();
            cmd.CommandText = "SELECT ledger,debit,credit,narration,bill_ref FROM voucher_entries WHERE voucher_local_id=@v ORDER BY id";
            cmd.Parameters.AddWithValue("@v", voucherId); using var r = cmd.ExecuteReader(); var list = new List<EntryLine>();
            while (r.Read()) list.Add(new EntryLine(r.GetString(0), r.GetDouble(1), r.GetDouble(2), r.IsDBNull(3) ? "" : r.GetString(3), r.IsDBNull(4) ? "" : r.GetString(4)));
            return list;
        }

        // ---------- reports ----------
        public List<TrialRow> TrialBalance()
        {
            using var c = Open();
            // Maps each ledger name to its signed opening balance and group. Keys compare
            // case-insensitively when entry names are matched to ledgers.
            var meta = new Dictionary<string, (double ob, string grp)>(StringComparer.OrdinalIgnoreCase);
            using (var cmd = c.CreateCommand())
            {
                cmd.CommandText = "SELECT name,group_name,opening_balance,opening_type FROM ledgers";
                using var r = cmd.ExecuteReader();
                while (r.Read())
                {
                    var ob = r.GetDouble(2);
                    // Cr openings become negative so one signed number holds the balance: 500 Cr
                    // is kept as -500, and any other type stays positive.
                    var s = string.Equals(r.GetString(3), "Cr", StringComparison.OrdinalIgnoreCase) ? -ob : ob;
                    meta[r.GetString(0)] = (s, r.GetString(1));
                }
            }
            var agg = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            using (var cmd = c.CreateCommand())
            {
                // Returns each ledger name's net movement as debits minus credits.
                cmd.CommandText = "SELECT ledger, COALESCE(SUM(debit),0)-COALESCE(SUM(credit),0) FROM voucher_entries GROUP BY ledger";
                using var r = cmd.ExecuteReader();
                while (r.Read()) agg[r.GetString(0)] = r.GetDouble(1);
            }
            // Union of existing ledgers and names that appear in entries, so entries pointing at a
            // missing ledger still show up.
            var names = new HashSet<string>(meta.Keys, StringComparer.OrdinalIgnoreCase);
            foreach (var k in agg.Keys) names.Add(k);
            var outp = new List<TrialRow>();
            // Names are sorted with the default string comparer.
            foreach (var n in names.OrderBy(x => x))
            {
                // Example: an opening of 500 Cr (-500) plus entries netting +200 gives a closing
                // balance of -300.
                double closing = (meta.TryGetValue(n, out var m) ? m.ob : 0.0) + (agg.TryGetValue(n, out var a) ? a : 0.0);
                closing = Math.Round(closing, 2);
                // Defined ledgers always appear, even at zero. Names found only in entries are
                // skipped once they net to zero.
                if (closing == 0 && !meta.ContainsKey(n)) continue;
                var grp = meta.TryGetValue(n, out var mm) ? mm.grp : "(unposted)";
                // A positive closing goes in the debit column and a negative one in the credit
                // column, so -300 shows as 0 Dr and 300 Cr.
                outp.Add(new TrialRow(n, grp, closing >= 0 ? closing : 0, closing < 0 ? -closing : 0));
            }
            return outp;
        }

        /// <summary>
        /// Returns the signed opening balance, one row per entry with a running balance, and the
        /// signed closing balance. The name must match exactly, because SQLite's = compares text
        /// case-sensitively by default. An unknown ledger gets an opening of 0 plus any entries
        /// that carry the name.
        /// </summary>
        public (double opening, List<LedgerStmtRow> lines, double closing) LedgerStatement(string ledger)
        {
            using var c = Open();
            double opening = 0;
            using (var cmd = c.CreateCommand())
            {
                cmd.CommandText = "SELECT opening_balance,opening_type FROM ledgers WHERE name=@n";
                cmd.Parameters.AddWithValue("@n", ledger);
                using var r = cmd.ExecuteReader();
                if (r.Read()) opening = string.Equals(r.GetString(1), "Cr", StringComparison.OrdinalIgnoreCase) ? -r.GetDouble(0) : r.GetDouble(0);
            }
            var rows = new List<LedgerStmtRow>();
            // run stays unrounded across rows, and only the stored row value is rounded, so
            // rounding does not accumulate. Example: an opening of -1000 followed by a debit of
            // 400 gives -600.
            double run = opening;
            using (var cmd = c.CreateCommand())
            {
                // Entries are joined to their voucher for date, type, number and party, and
                // ordered by date and then voucher id so the running balance follows chronological
                // order.
                cmd.CommandText = @"SELECT v.voucher_date,v.voucher_type,v.voucher_no,e.debit,e.credit,v.party
                FROM voucher_entries e JOIN vouchers v ON v.id=e.voucher_local_id
                WHERE e.ledger=@n ORDER BY v.voucher_date, v.id";
                cmd.Parameters.AddWithValue("@n", ledger);
                using var r = cmd.ExecuteReader();
                while (r.Read())
                {
                    var d = r.GetDouble(3); var cr = r.GetDouble(4);
                    run += d - cr;
                    rows.Add(new LedgerStmtRow(r.GetString(0), r.GetString(1), r.IsDBNull(2) ? "" : r.GetString(2),
                        r.IsDBNull(5) ? "" : r.GetString(5), d, cr, Math.Round(run, 2)));
                }
            }
            return (Math.Round(opening, 2), rows, Math.Round(run, 2));
        }

        /// <summary>Closing balance and nature per ledger group: positive = Dr, negative = Cr.</summary>
        public List<(string Grp, string Nature, double Amount)> GroupTotals()
        {
            using var c = Open();
            // Maps each group name to its nature, taken from ledger_groups.
            var nature = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            using (var g = c.CreateCommand())
            {
                g.CommandText = "SELECT name,nature FROM ledger_groups";
                using var r = g.ExecuteReader(); while (r.Read()) nature[r.GetString(0)] = r.GetString(1);
            }
            var lgroup = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var closing = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            using (var l = c.CreateCommand())
            {
                l.CommandText = "SELECT name,group_name,opening_balance,opening_type FROM ledgers";
                using var r = l.ExecuteReader();
                while (r.Read())
                {
                    // Records each ledger's group and signed opening balance, using the same
                    // Cr-negative rule as TrialBalance.
                    lgroup[r.GetString(0)] = r.GetString(1);
                    closing[r.GetString(0)] = string.Equals(r.GetString(3), "Cr", StringComparison.OrdinalIgnoreCase) ? -r.GetDouble(2) : r.GetDouble(2);
                }
            }
            using (var a = c.CreateCommand())
            {
                a.CommandText = "SELECT ledger, COALESCE(SUM(debit),0)-COALESCE(SUM(credit),0) FROM voucher_entries GROUP BY ledger";
                using var r = a.ExecuteReader();
                while (r.Read())
                {
                    var n = r.GetString(0);
                    // Entry movements are added to the opening balance; names with entries but no
                    // ledger row start from 0.
                    closing[n] = (closing.TryGetValue(n, out var prev) ? prev : 0.0) + r.GetDouble(1);
                }
            }
            var byGroup = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            var order = new List<string>();
            // Rolls ledger balances up into their groups.
            foreach (var kv in closing)
            {
                // A name with no ledger row is counted under "Current Assets".
                var grp = lgroup.TryGetValue(kv.Key, out var gr) ? gr : "Current Assets";
                // order records each group the first time it is met, so results follow the
                // enumeration order of closing and are not sorted.
                if (!byGroup.ContainsKey(grp)) order.Add(grp);
                byGroup[grp] = (byGroup.TryGetValue(grp, out var cur) ? cur : 0.0) + kv.Value;
            }
            // A group name missing from ledger_groups is reported with nature "Assets". Only
            // groups that hold at least one ledger or entry name are returned; empty groups do not
            // appear.
            return order.Select(g => (g, nature.TryGetValue(g, out var n) ? n : "Assets", Math.Round(byGroup[g], 2))).ToList();
        }

        /// <summary>Balance Sheet: Liabilities = Capital+Reserves+Loans+CurrentLiab; Assets = Fixed+Investments+CurrentAssets. Net Profit adds to liabilities.</summary>
        public Financials BalanceSheet()
        {
            var totals = GroupTotals();
            // Liability groups normally carry credit (negative) balances, so the sign is flipped
            // to show them as positive. Groups that net to zero are dropped.
            var liab = totals.Where(x => x.Nature == "Liabilities").Select(x => new StmtLine(x.Grp, Math.Round(-x.Amount, 2))).Where(x => x.Amount != 0).ToList();
            var ass = totals.Where(x => x.Nature == "Assets").Select(x => new StmtLine(x.Grp, Math.Round(x.Amount, 2))).Where(x => x.Amount != 0).ToList();
            // Income groups are credit-heavy, so negating them gives a positive figure. Example:
            // income at -1000 and expenses at 600 give a net profit of 400.
            double income = Math.Round(totals.Where(x => x.Nature == "Income").Sum(x => -x.Amount), 2);
            double exp = Math.Round(totals.Where(x => x.Nature == "Expenses").Sum(x => x.Amount), 2);
            double np = Math.Round(income - exp, 2);
            // A profit becomes a line on the liability side and a loss a line on the asset side;
            // in the example, Net Profit 400 joins the liabilities. Groups whose nature is none of
            // the four strings are left out of every total.
            if (np > 0) liab.Add(new StmtLine("Net Profit", np)); else if (np < 0) ass.Add(new StmtLine("Net Loss", -np));
            // Arguments go in this order: liability lines, asset lines, net profit, then the
            // liability and asset totals.
            return new Financials(liab, ass, np, Math.Round(liab.Sum(x => x.Amount), 2), Math.Round(ass.Sum(x => x.Amount), 2));
        }

        /// <summary>Profit &amp; Loss for the ledger period to date: Expenses left, Income right; net profit if credits exceed debits, loss if debits exceed credits.</summary>
        public Financials ProfitAndLoss()
        {
            var totals = GroupTotals();
            // Expense groups carry debit (positive) balances and keep their sign; zero groups are
            // dropped.
            var left = totals.Where(x => x.Nature == "Expenses").Select(x => new StmtLine(x.Grp, Math.Round(x.Amount, 2)))
                             .Where(x => x.Amount != 0).ToList();
            // Income groups are negated to show positive, as in BalanceSheet.
            var right = totals.Where(x => x.Nature == "Income").Select(x => new StmtLine(x.Grp, Math.Round(-x.Amount, 2)))
                              .Where(x => x.Amount != 0).ToList();
            double rightSum = Math.Round(right.Sum(x => x.Amount), 2);
            double leftSum = Math.Round(left.Sum(x => x.Amount), 2);
            // Example: income of 1000 and expenses of 600 give a net profit of 400.
            double np = Math.Round(rightSum - leftSum, 2);
            // The balancing line goes on the side with the smaller total. A profit of 400 is added
            // to the expense side, bringing both sides to 1000; a loss is added to the income
            // side.
            if (np > 0) left.Add(new StmtLine("Net Profit", np)); else if (np < 0) right.Add(new StmtLine("Net Loss", -np));
            return new Financials(left, right, np, Math.Round(left.Sum(x => x.Amount), 2), Math.Round(right.Sum(x => x.Amount), 2));
        }

        // ---------- sync plumbing ----------
        public Totals Counts()
        {
            using var c = Open(); long g = Scalar(c, "SELECT COUNT(*) FROM ledger_groups"), l = Scalar(c, "SELECT COUNT(*) FROM ledgers"),
                                    v = Scalar(c, "SELECT COUNT(*) FROM vouchers");
            // pending adds the unsynced rows of all three synced tables together. POS receipts are
            // counted separately by PosPendingCount.
            var pending = Scalar(c, "SELECT COUNT(*) FROM ledgers WHERE sync_state=0") + Scalar(c, "SELECT COUNT(*) FROM vouchers WHERE sync_state=0") + Scalar(c, "SELECT COUNT(*) FROM ledger_groups WHERE sync_state=0");
            return new Totals(g, l, v, pending);
        }
        /// <summary>
        /// Runs a single-value query on the caller's connection. COUNT(*) always yields a number,
        /// so the conversion never receives null here.
        /// </summary>
        private static long Scalar(SqliteConnection c, string sql) { using var cmd = c.CreateCommand(); cmd.CommandText = sql; return Convert.ToInt64(cmd.ExecuteScalar()); }

        /// <summary>
        /// Ledgers with sync_state 0, meaning new or edited since their last MarkSynced. A NULL
        /// gstin is read as an empty string.
        /// </summary>
        public List<(long Id, string Name, string Group, double Opening, string OpeningType, string Gstin)> UnsyncedLedgers()
        {
            using var c = Open(); using var cmd = c.CreateCommand();
            cmd.CommandText = "SELECT id,name,group_name,opening_balance,opening_type,COALESCE(gstin,'') FROM ledgers WHERE sync_state=0";
            using var r = cmd.ExecuteReader(); var list = new List<(long, string, string, double, string, string)>();
            while (r.Read()) list.Add((r.GetInt64(0), r.GetString(1), r.GetString(2), r.GetDouble(3), r.GetString(4), r.GetString(5)));
            return list;
        }
        /// <summary>
        /// Groups with sync_state 0, which on a fresh database includes every seeded group. A NULL
        /// parent is read as an empty string.
        /// </summary>
        public List<(long Id, string Name, string Nature, string Parent)> UnsyncedGroups()
        {
            using var c = Open(); using var cmd = c.CreateCommand();
            cmd.CommandText = "SELECT id,name,nature,COALESCE(parent_group,'') FROM ledger_groups WHERE sync_state=0";
            using var r = cmd.ExecuteReader(); var list = new List<(long, string, string, string)>();
            while (r.Read()) list.Add((r.GetInt64(0), r.GetString(1), r.GetString(2), r.GetString(3)));
            return list;
        }
        /// <summary>
        /// Unsynced voucher headers, each paired with its entry lines.
        /// </summary>
        public List<(long Id, VoucherRow Hdr, List<EntryLine> Lines)> UnsyncedVouchers()
        {
            using var c = Open(); var hdrs = new List<VoucherRow>();
            using (var cmd = c.CreateCommand())
            {
                cmd.CommandText = "SELECT id,voucher_type,voucher_no,voucher_date,party,narration,total_debit,sync_state FROM vouchers WHERE sync_state=0";
                using var r = cmd.ExecuteReader();
                while (r.Read()) hdrs.Add(new VoucherRow(r.GetInt64(0), r.GetString(1), r.IsDBNull(2) ? "" : r.GetString(2), r.GetString(3),
                    r.IsDBNull(4) ? "" : r.GetString(4), r.IsDBNull(5) ? "" : r.GetString(5), r.GetDouble(6), r.GetInt32(7)));
            }
            // Runs after the header reader is disposed. VoucherLines opens a separate connection
            // for each voucher while c is still open, and each voucher's id appears both as Id and
            // inside Hdr.
            return hdrs.Select(h => (h.Id, h, VoucherLines(h.Id))).ToList();
        }
        /// <summary>
        /// Marks one row of ledger_groups, ledgers or vouchers as synced and stores its remote key;
        /// a null remoteId writes NULL. An id that does not exist updates nothing and raises no
        /// error.
        /// </summary>
        public void MarkSynced(string table, long id, long? remoteId)
        {
            // SQL parameters cannot stand for a table name, so the name is checked against
            // SyncTables before it is concatenated.
            if (table == null || !SyncTables.Contains(table)) throw new ArgumentException("Unknown sync table: " + table, nameof(table));
            using var c = Open(); using var cmd = c.CreateCommand();
            cmd.CommandText = "UPDATE " + table + " SET sync_state=1, remote_id=@r WHERE id=@id";
            cmd.Parameters.AddWithValue("@r", (object?)remoteId ?? DBNull.Value); cmd.Parameters.AddWithValue("@id", id);
            cmd.ExecuteNonQuery();
        }
        /// <summary>Inserts a remote ledger as synced, or copies its remote id onto a matching synced local row (by name) without marking it dirty.</summary>
        public void MergeRemoteLedger(long remoteId, string name, string group, double opening, string otype, string gstin)
        {
            // Writes one remote ledger into the local table in a single statement.
            using var c = Open(); using var cmd = c.CreateCommand();
            // A new name is inserted already synced (sync_state 1) with its remote key, so it is
            // not uploaded back. On a name conflict, the WHERE clause skips rows with pending
            // local edits (sync_state 0), which keep their local values and stay queued. An
            // already synced row gets only remote_id; the remote group, opening balance and gstin
            // are not applied to it.
            cmd.CommandText = @"INSERT INTO ledgers(name,group_name,opening_balance,opening_type,gstin,remote_id,sync_state,updated_at)
            VALUES(@n,@g,@o,@ot,@gst,@r,1,@u)
            ON CONFLICT(name) DO UPDATE SET remote_id=@r, sync_state=1
            WHERE ledgers.sync_state=1";
            cmd.Parameters.AddWithValue("@n", name); cmd.Parameters.AddWithValue("@g", group);
            cmd.Parameters.AddWithValue("@o", opening); cmd.Parameters.AddWithValue("@ot", otype);
            // Notes are not written, so a newly inserted remote ledger gets NULL notes.
            cmd.Parameters.AddWithValue("@gst", gstin ?? ""); cmd.Parameters.AddWithValue("@r", remoteId); cmd.Parameters.AddWithValue("@u", NowIso());
            cmd.ExecuteNonQuery();
        }

        // ---------================================================================---------
        // POS — offline products, SKU billing, till, sync to cloud
        // ---------================================================================---------
        public List<PosProduct> PosProducts(string filter = "")
        {
            using var c = Open(); using var cmd = c.CreateCommand();
            // Matches sku, name or category as a substring; SQLite LIKE ignores case for ASCII
            // letters. Returns at most 400 rows, ordered by category and then name.
            cmd.CommandText = "SELECT sku,name,COALESCE(category,''),price,gst_rate,stock FROM pos_products WHERE sku LIKE @f OR name LIKE @f OR category LIKE @f ORDER BY category,name LIMIT 400";
            // A null or empty filter becomes "%%", which matches every product by sku or name.
            cmd.Parameters.AddWithValue("@f", "%" + (filter ?? "").Trim() + "%");
            using var r = cmd.ExecuteReader(); var list = new List<PosProduct>();
            while (r.Read()) list.Add(new PosProduct(r.GetString(0), r.GetString(1), r.GetString(2), r.GetDouble(3), r.GetDouble(4), r.GetDouble(5)));
            return list;
        }
        /// <summary>
        /// Upsert keyed on sku. An update overwrites stock with the given value instead of
        /// adjusting it, and a null category is stored as an empty string.
        /// </summary>
        public void UpsertPosProduct(string sku, string name, string category, double price, double gst, double stock)
        {
            using var c = Open(); using var cmd = c.CreateCommand();
            cmd.CommandText = @"INSERT INTO pos_products(sku,name,category,price,gst_rate,stock) VALUES(@s,@n,@c,@p,@g,@k)
            ON CONFLICT(sku) DO UPDATE SET name=@n,category=@c,price=@p,gst_rate=@g,stock=@k";
            cmd.Parameters.AddWithValue("@s", sku); cmd.Parameters.AddWithValue("@n", name);
            cmd.Parameters.AddWithValue("@c", category ?? ""); cmd.Parameters.AddWithValue("@p", price);
            cmd.Parameters.AddWithValue("@g", gst); cmd.Parameters.AddWithValue("@k", stock);
            cmd.ExecuteNonQuery();
        }

        /// <summary>Open (Open status) till session, or null.</summary>
        public PosTillRow? PosActiveTill()
        {
            using var c = Open(); using var cmd = c.CreateCommand();
            // If several rows are Open, the newest by id is returned.
            cmd.CommandText = "SELECT id,opened_at,opening_cash,cash_sales,total_sales FROM pos_till WHERE status='Open' ORDER BY id DESC LIMIT 1";
            using var r = cmd.ExecuteReader();
            return r.Read() ? new PosTillRow(r.GetInt64(0), r.GetString(1), r.GetDouble(2), r.GetDouble(3), r.GetDouble(4)) : null;
        }
        /// <summary>
        /// Refuses to start a second session while one is Open. The check and the insert run on
        /// separate connections.
        /// </summary>
        public void PosOpenTill(double openingCash)
        {
            if (PosActiveTill() != null) throw new InvalidOperationException("A till session is already open — close it first.");
            using var c = Open(); using var cmd = c.CreateCommand();
            // cash_sales and total_sales start at their column default of 0 and grow through
            // PosCheckout.
            cmd.CommandText = "INSERT INTO pos_till(opened_at,opening_cash,status) VALUES(@o,@f,'Open')";
            cmd.Parameters.AddWithValue("@o", NowIso()); cmd.Parameters.AddWithValue("@f", openingCash);
            cmd.ExecuteNonQuery();
        }
        /// <summary>Closes open session. Returns (expected, counted, diff).</summary>
        public (double expected, double counted, double diff) PosCloseTill(double counted)
        {
            var t = PosActiveTill() ?? throw new InvalidOperationException("No open till session.");
            // Expected drawer cash is opening cash plus cash-mode sales; other payment modes count
            // in total_sales but not here. Example: an opening of 1000 and cash sales of 2500 give
            // an expected 3500.
            double expected = Math.Round(t.OpeningCash + t.CashSales, 2);
            using var c = Open(); using var cmd = c.CreateCommand();
            cmd.CommandText = "UPDATE pos_till SET status='Closed', closed_at=@d, closing_cash=@cc WHERE id=@id";
            cmd.Parameters.AddWithValue("@d", NowIso()); cmd.Parameters.AddWithValue("@cc", counted); cmd.Parameters.AddWithValue("@id", t.Id);
            cmd.ExecuteNonQuery();
            // diff is counted minus expected, so a count of 3480 against 3500 reports -20. Only
            // the counted figure is stored on the till row.
            return (expected, counted, Math.Round(counted - expected, 2));
        }

        /// <summary>SKU lines = (sku, qty). Saves receipt, decrements stock (allowed negative), updates till, sync_state=0.</summary>
        public PosReceipt PosCheckout(List<(string Sku, double Qty)> lines, string payMode, string phone, double discPct)
        {
            // An empty basket is rejected before any connection opens.
            if (lines.Count == 0) throw new InvalidOperationException("Add at least one line.");
            // Everything up to Commit runs in one transaction. An unknown SKU or any failed write
            // rolls back, leaving stock, receipts and till totals unchanged.
            using var c = Open(); using var tx = c.BeginTransaction();
            var stamp = NowIso();
            // Builds the receipt number from the fixed stamp layout. Characters 2 to 9
            // ("yy-MM-dd") lose their dashes and characters 11 to 18 ("HH:mm:ss") lose their
            // colons, giving "W-yyMMdd-HHmmss" at one-second resolution.
            string no = "W-" + stamp.Substring(2, 8).Replace("-", "") + "-" + stamp.Substring(11, 8).Replace(":", "");
            var prepared = new List<PosReceiptLine>();
            double subAmt = 0, taxAmt = 0;
            foreach (var (sku, qty) in lines)
            {
                using var p = c.CreateCommand();
                p.Transaction = tx;
                // Price and GST rate are read from the product row at checkout and copied onto the
                // line, so later price edits do not change saved receipts.
                p.CommandText = "SELECT name,price,gst_rate FROM pos_products WHERE sku=@s LIMIT 1";
                p.Parameters.AddWithValue("@s", sku);
                // The reader is disposed at the end of each iteration, before the next product
                // lookup.
                using var pr = p.ExecuteReader();
                if (!pr.Read()) throw new InvalidOperationException("Unknown product: " + sku);
                // PosCalc.Line gets unit price, quantity, GST rate and the receipt-wide discount
                // percent, and returns the line amount, tax and total, which are stored as
                // returned.
                var (amtL, taxL, total) = PosCalc.Line(pr.GetDouble(1), qty, pr.GetDouble(2), discPct);
                // Subtotal and tax are summed unrounded and rounded only when stored or returned.
                subAmt += amtL; taxAmt += taxL;
                prepared.Add(new PosReceiptLine(sku, pr.GetString(0), qty, pr.GetDouble(1), pr.GetDouble(2), amtL, taxL, total));
            }
            // The grand total is the rounded sum of the unrounded subtotal and tax.
            double grand = Math.Round(subAmt + taxAmt, 2);
            long rid;
            using (var h = c.CreateCommand())
            {
                h.Transaction = tx;
                // sync_state 0 queues the receipt for UnsyncedPosReceipts.
                h.CommandText = @"INSERT INTO pos_receipts(receipt_no,dt,subtotal,tax,total,payment_mode,phone,discount_pct,sync_state)
                VALUES(@no,@dt,@s,@t,@g,@p,@ph,@d,0) RETURNING id";
                h.Parameters.AddWithValue("@no", no); h.Parameters.AddWithValue("@dt", stamp);
                h.Parameters.AddWithValue("@s", Math.Round(subAmt, 2)); h.Parameters.AddWithValue("@t", Math.Round(taxAmt, 2));
                h.Parameters.AddWithValue("@g", grand); h.Parameters.AddWithValue("@p", payMode);
                h.Parameters.AddWithValue("@ph", phone ?? ""); h.Parameters.AddWithValue("@d", discPct);
                rid = Convert.ToInt64(h.ExecuteScalar());
            }
            foreach (var L in prepared)
            {
                using (var i = c.CreateCommand())
                {
                    i.Transaction = tx;
                    i.CommandText = @"INSERT INTO pos_lines(receipt_local_id,sku,item,qty,price,gst_rate,amount,tax,total)
                VALUES(@r,@s,@i,@q,@pr,@g,@a,@t,@tt)";
                    i.Parameters.AddWithValue("@r", rid); i.Parameters.AddWithValue("@s", L.Sku);
                    i.Parameters.AddWithValue("@i", L.Item); i.Parameters.AddWithValue("@q", L.Qty);
                    i.Parameters.AddWithValue("@pr", L.Price); i.Parameters.AddWithValue("@g", L.GstRate);
                    i.Parameters.AddWithValue("@a", L.Amount); i.Parameters.AddWithValue("@t", L.Tax); i.Parameters.AddWithValue("@tt", L.Total);
                    i.ExecuteNonQuery();
                }
                using (var d = c.CreateCommand())
                {
                    d.Transaction = tx;
                    // Stock is reduced with no floor, so selling more than is on hand leaves stock
                    // negative.
                    d.CommandText = "UPDATE pos_products SET stock = stock - @q WHERE sku = @s";
                    d.Parameters.AddWithValue("@q", L.Qty); d.Parameters.AddWithValue("@s", L.Sku);
                    d.ExecuteNonQuery();
                }
            }
            using (var tt = c.CreateCommand())
            {
                tt.Transaction = tx;
                // Adds the grand total to every till row with status Open. If none is open, the
                // update touches no rows and the sale is still saved. Only a payment mode spelled
                // exactly "Cash" also raises cash_sales, which PosCloseTill uses for expected
                // cash.
                tt.CommandText = @"UPDATE pos_till SET total_sales = total_sales + @g" +
                                  (payMode == "Cash" ? ", cash_sales = cash_sales + @g" : "") +
                                  " WHERE status='Open'";
                tt.Parameters.AddWithValue("@g", grand);
                tt.ExecuteNonQuery();
            }
            tx.Commit();
            // The returned receipt carries the rounded totals and the lines prepared above.
            return new PosReceipt(rid, no, stamp, Math.Round(subAmt, 2), Math.Round(taxAmt, 2), grand, payMode, prepared);
        }

        public List<PosRecentRow> PosRecent(int limit = 15)
        {
            using var c = Open(); using var cmd = c.CreateCommand();
            // limit is an int, so concatenating it can only add a number to the SQL. The newest
            // receipts come first.
            cmd.CommandText = "SELECT receipt_no,dt,total,COALESCE(payment_mode,''),sync_state FROM pos_receipts ORDER BY id DESC LIMIT " + limit;
            using var r = cmd.ExecuteReader(); var list = new List<PosRecentRow>();
            while (r.Read()) list.Add(new PosRecentRow(r.GetString(0), r.GetString(1), r.GetDouble(2), r.GetString(3), r.GetInt32(4)));
            return list;
        }

        /// <summary>Un-synced POS receipts, with local (id) and the rebuilt PosReq-shaped lines.</summary>
        public List<(long Id, List<(string Sku, double Qty)> Lines, string PayMode, string Phone, double DiscPct)> UnsyncedPosReceipts()
        {
            // Works in two passes: first the headers, then each receipt's lines on the same
            // connection once the header reader is closed.
            using var c = Open(); var rs = new List<(long, string, string, double)>();
            using (var cmd = c.CreateCommand())
            {
                // Oldest first by id. A NULL payment mode is returned as "Cash" and a NULL phone
                // as an empty string.
                cmd.CommandText = "SELECT id,COALESCE(payment_mode,'Cash'),COALESCE(phone,''),discount_pct FROM pos_receipts WHERE sync_state=0 ORDER BY id";
                using var r = cmd.ExecuteReader();
                while (r.Read()) rs.Add((r.GetInt64(0), r.GetString(1), r.GetString(2), r.GetDouble(3)));
            }
            var list = new List<(long, List<(string, double)>, string, string, double)>();
            foreach (var (rid, pay, ph, disc) in rs)
            {
                var lines = new List<(string, double)>();
                using (var cmd = c.CreateCommand())
                {
                    // Only sku and qty are rebuilt per line. The stored prices, tax and totals are
                    // not returned, so each entry carries SKUs and quantities plus payment mode,
                    // phone and discount.
                    cmd.CommandText = "SELECT sku,qty FROM pos_lines WHERE receipt_local_id=@r"; cmd.Parameters.AddWithValue("@r", rid);
                    using var r = cmd.ExecuteReader(); while (r.Read()) lines.Add((r.GetString(0), r.GetDouble(1)));
                }
                list.Add((rid, lines, pay, ph, disc));
            }
            return list;
        }
        /// <summary>
        /// Marks the receipt as synced and stores the remote number, or NULL when none is given. An
        /// unknown id changes nothing.
        /// </summary>
        public void MarkPosReceiptSynced(long rid, string? remoteNo)
        {
            using var c = Open(); using var cmd = c.CreateCommand();
            cmd.CommandText = "UPDATE pos_receipts SET sync_state=1, remote_no=@n WHERE id=@id";
            cmd.Parameters.AddWithValue("@n", (object?)remoteNo ?? DBNull.Value); cmd.Parameters.AddWithValue("@id", rid);
            cmd.ExecuteNonQuery();
        }
        public long PosPendingCount()
        {
            // Counts receipts still waiting for sync; they are not part of the pending figure from
            // Counts.
            using var c = Open(); return Scalar(c, "SELECT COUNT(*) FROM pos_receipts WHERE sync_state=0");
        }

    }
}
