/*
 * Reads Tally XML text into the offline LocalStore in one pass, after stripping control characters
 * that would make the XML parse fail. Every TALLYMESSAGE element is visited, and its direct GROUP,
 * LEDGER and VOUCHER children are imported in that order. A case-insensitive set of ledger names,
 * seeded from the store, is shared by all three phases: ledgers already present are skipped, and
 * ledgers named only by vouchers are created as placeholders. Only unparseable XML throws;
 * failures on single items are collected in Errors, and vouchers that cannot be balanced are
 * skipped.
 */
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace QualaVel.Offline;

/// <summary>
/// One-shot initial import from a Tally ExportMaster / Tally Sync XML file:
/// groups → ledgers (with opening balances) → vouchers/transactions, into
/// the offline store.
///
/// Tolerant parse: handles the LEDGERENTRIES.LIST / ALLLEDGERENTRIES.LIST
/// shapes, YYYYMMDD dates, and the control characters Tally sprinkles into
/// LedgerName fields.
/// </summary>
public static class TallyXmlImport
{
    public sealed record Result(int Groups, int Ledgers, int Vouchers, int Skipped,
                                List<string> Errors);

    public static Result Import(LocalStore store, string xmlText)
    {
        var errors = new List<string>();
        XDocument doc;
        try { doc = XDocument.Parse(Sanitize(xmlText)); }
        catch (Exception ex) { throw new InvalidOperationException("Could not parse Tally XML: " + ex.Message); }

        int g = 0, l = 0, v = 0, skipped = 0;
        // Names match without regard to case, so "Cash" and "CASH" count as one ledger for
        // skipping and placeholder creation.
        var knownLedgers = new HashSet<string>(store.LedgerNames(), StringComparer.OrdinalIgnoreCase);

        // Tally wraps everything in TALLYMESSAGE elements; walk all of them.
        foreach (var msg in doc.Descendants().Where(e => e.Name.LocalName.Equals("TALLYMESSAGE", StringComparison.OrdinalIgnoreCase)))
        {
            // ---- GROUPS ------------------------------------------------
            foreach (var grp in msg.Elements().Where(e => e.Name.LocalName.Equals("GROUP", StringComparison.OrdinalIgnoreCase)))
            {
                // A NAME attribute wins over a NAME child element; groups are upserted even when
                // they already exist, unlike ledgers.
                var name = Attr(grp, "NAME") ?? Child(grp, "NAME");
                if (string.IsNullOrWhiteSpace(name)) continue;
                var parent = Child(grp, "PARENT");
                try { store.UpsertGroup(name, NatureOf(parent), parent ?? ""); g++; }
                catch (Exception ex) { errors.Add($"Group {name}: {ex.Message}"); }
            }

            // ---- LEDGERS -----------------------------------------------
            foreach (var led in msg.Elements().Where(e => e.Name.LocalName.Equals("LEDGER", StringComparison.OrdinalIgnoreCase)))
            {
                var name = Attr(led, "NAME") ?? Child(led, "NAME");
                if (string.IsNullOrWhiteSpace(name)) continue;
                // Ledgers already in the store are neither updated nor overwritten; each one only
                // adds to the skipped count.
                if (knownLedgers.Contains(name)) { skipped++; continue; }
                var opening = ParseAmt(Child(led, "OPENINGBALANCE"));
                var parent = Child(led, "PARENT") ?? "Current Assets";
                var gstin = Child(led, "PARTYGSTIN") ?? Child(led, "GSTIN") ?? "";
                try
                {
                    // The sign of the Tally opening balance sets the side: -1000 is stored as 1000
                    // Dr and 1000 as 1000 Cr, and 0 becomes Dr.
                    store.UpsertLedger(name, parent, Math.Abs(opening), opening > 0 ? "Cr" : "Dr", gstin, "");
                    knownLedgers.Add(name);
                    l++;
                }
                catch (Exception ex) { errors.Add($"Ledger {name}: {ex.Message}"); }
            }

            // ---- VOUCHERS ----------------------------------------------
            foreach (var vch in msg.Elements().Where(e => e.Name.LocalName.Equals("VOUCHER", StringComparison.OrdinalIgnoreCase)))
            {
                var vtype = Attr(vch, "VCHTYPE") ?? Child(vch, "VOUCHERTYPENAME") ?? "Journal";
                var rawDate = Child(vch, "DATE") ?? "";
                // An eight-character value is split 4-2-2 into yyyy-MM-dd, a longer value keeps
                // its first ten characters, and anything shorter or missing falls back to today's
                // date.
                var date = rawDate.Length == 8
                    ? $"{rawDate[..4]}-{rawDate[4..6]}-{rawDate[6..8]}"
                    : (rawDate.Length >= 10 ? rawDate[..10] : DateTime.Today.ToString("yyyy-MM-dd"));
                var vno = Child(vch, "VOUCHERNUMBER") ?? "";
                var narration = Child(vch, "NARRATION") ?? "";

                var lines = new List<EntryDraft>();
                // Descendants is used, so entry lists nested anywhere in the voucher are
                // collected, in either list shape.
                foreach (var le in vch.Descendants().Where(e =>
                    e.Name.LocalName.Equals("ALLLEDGERENTRIES.LIST", StringComparison.OrdinalIgnoreCase) ||
                    e.Name.LocalName.Equals("LEDGERENTRIES.LIST", StringComparison.OrdinalIgnoreCase)))
                {
                    var lname = Child(le, "LEDGERNAME");
                    if (string.IsNullOrWhiteSpace(lname)) continue;
                    var amt = ParseAmt(Child(le, "AMOUNT"));
                    // Tally: negative amount = debit, positive = credit.
                    lines.Add(new EntryDraft
                    {
                        Ledger = lname,
                        Debit = amt < 0 ? Math.Round(-amt, 2) : 0,
                        Credit = amt > 0 ? Math.Round(amt, 2) : 0
                    });
                }
                // A voucher with no named entry lines is dropped without adding to the skipped
                // count or to errors.
                if (lines.Count == 0) continue;

                // Ensure referenced ledgers exist (some vouchers reference
                // ledgers the master export didn't carry).
                try
                {
                    // Placeholder ledgers go under "Current Assets" with a zero Dr opening, and a
                    // failure here skips the whole voucher.
                    foreach (var ln in lines.Select(x => x.Ledger).Distinct(StringComparer.OrdinalIgnoreCase))
                        if (!knownLedgers.Contains(ln)) { store.UpsertLedger(ln, "Current Assets", 0, "Dr", "", ""); knownLedgers.Add(ln); }
                }
                catch (Exception ex) { skipped++; errors.Add($"Voucher {vno}: {ex.Message}"); continue; }

                var dr = lines.Sum(x => x.Debit); var cr = lines.Sum(x => x.Credit);
                // A difference of up to 1.00 either way is absorbed by a Suspense line: Dr 100.50
                // against Cr 100.00 gives diff 0.50, so a 0.50 credit to "Suspense A/c" is added;
                // a difference of 2.00 skips the voucher.
                if (Math.Round(dr - cr, 2) != 0)
                {
                    var diff = Math.Round(dr - cr, 2);
                    if (Math.Abs(diff) <= 1.0)
                    {
                        if (diff > 0) lines.Add(new EntryDraft { Ledger = "Suspense A/c", Credit = diff });
                        else lines.Add(new EntryDraft { Ledger = "Suspense A/c", Debit = -diff });
                        try { if (!knownLedgers.Contains("Suspense A/c")) { store.UpsertLedger("Suspense A/c", "Current Liabilities", 0, "Cr", "", ""); knownLedgers.Add("Suspense A/c"); } }
                        catch (Exception ex) { skipped++; errors.Add($"Voucher {vno}: {ex.Message}"); continue; }
                    }
                    else { skipped++; errors.Add($"Voucher {vno}: unbalanced (Dr {dr:0.00} / Cr {cr:0.00}) — skipped"); continue; }
                }

                try
                {
                    // Party and Amount are not set on the imported voucher, only type, number,
                    // date, narration and lines.
                    store.SaveVoucher(new VoucherDraft { VoucherType = vtype, VoucherNo = vno, Date = date, Narration = narration, Lines = lines });
                    v++;
                }
                catch (Exception ex) { skipped++; errors.Add($"Voucher {vno}: {ex.Message}"); }
            }
        }

        return new Result(g, l, v, skipped, errors);
    }

    // ---- xml helpers -----------------------------------------------------
    private static string Sanitize(string s)
        // Tally embeds &#4; (LedgerName terminator) and other C0 controls.
        => Regex.Replace(s, "[\x00-\x08\x0B\x0C\x0E-\x1F]", "");

    private static string? Attr(XElement e, string name)
        => e.Attributes().FirstOrDefault(a => a.Name.LocalName.Equals(name, StringComparison.OrdinalIgnoreCase))?.Value?.Trim();

    private static string? Child(XElement e, string name)
    {
        // Only direct children are searched, and a blank or whitespace-only value gives null, so
        // the callers' ?? fallbacks also cover empty elements.
        var c = e.Elements().FirstOrDefault(x => x.Name.LocalName.Equals(name, StringComparison.OrdinalIgnoreCase));
        var v = c?.Value?.Trim();
        return string.IsNullOrEmpty(v) ? null : v;
    }

    private static double ParseAmt(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return 0;
        // For example "₹ 1,250.00" becomes "1250.00" and parses as 1250; a leading minus is kept,
        // so "-500" stays -500, and text that still will not parse gives 0.
        var clean = Regex.Replace(raw, @"[^0-9.\-]", "");   // ₹, commas, spaces out
        return double.TryParse(clean, System.Globalization.NumberStyles.Any,
                               System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : 0;
    }

    /// <summary>Map a Tally parent-group name to a broad nature.</summary>
    private static string NatureOf(string? parent)
    {
        // The checks run in order on the lowercased name, so "Duties & Taxes" and "Sundry
        // Creditors" give Liabilities, "Sales Accounts" gives Income, and a null or unmatched
        // parent gives Assets.
        var p = (parent ?? "").ToLowerInvariant();
        if (p.Contains("liabilit") || p.Contains("capital") || p.Contains("creditor") ||
            p.Contains("loan") || p.Contains("duties") || p.Contains("provision")) return "Liabilities";
        if (p.Contains("income") || p.Contains("sales") || p.Contains("revenue")) return "Income";
        if (p.Contains("expense") || p.Contains("purchase")) return "Expenses";
        return "Assets";
    }
}
