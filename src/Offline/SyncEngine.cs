/*
 * Pushes locally created rows that are not yet synced to the cloud API through the shared
 * LocalStore and ApiClient, then refreshes local caches from the cloud. A sync runs in a fixed
 * order: ledger groups, ledgers, vouchers with their journal lines, a pull of the cloud ledger
 * list, queued POS receipts, and finally a pull of the storefront product catalogue. A failure on
 * one row leaves that row unsynced for the next run. An auth failure while pushing stops the sync
 * at once and returns the counts so far with a sign-in message. The last_sync meta value is
 * written only when every step is reached.
 */
using FiniteSuite.Core;
using System.Text.Json;

namespace QualaVel.Offline;

/// <summary>
/// SyncEngine — pushes locally-created "offline" rows to the cloud API,
/// marks them synced, and caches the cloud ledger master so the next
/// session can start offline again.
/// </summary>
public sealed class SyncEngine
{
    private readonly LocalStore _store;
    private readonly ApiClient _api;

    public SyncEngine(LocalStore store, ApiClient api) { _store = store; _api = api; }

    public async Task<bool> IsOnlineAsync()
    {
        // Any response from the health endpoint counts as online, and so does an auth error,
        // because it still proves the server answered; any other failure reads as offline.
        try { await _api.GetJsonAsync("/api/health"); return true; }
        catch (ApiException ex) when (!ex.IsAuth) { return false; }
        catch (ApiException) { return true; }                 // reachable, needs auth
        catch { return false; }
    }

    /// <summary>
    /// Pushed adds up only groups, ledgers and vouchers, so POS receipts sent in step 4 appear in
    /// no count, and PulledLedgers is the number of cloud ledger rows merged locally.
    /// </summary>
    public sealed record SyncResult(int PushedGroups, int PushedLedgers, int PushedVouchers,
                                    int PulledLedgers, string? Error)
    { public int Pushed => PushedGroups + PushedLedgers + PushedVouchers; }

    /// <summary>Push unsynced offline rows, then refresh the local ledger cache.</summary>
    public async Task<SyncResult> SyncAsync()
    {
        // These counters go into every SyncResult, including early returns, so a caller can see
        // partial progress when a sync stops part way.
        int pg = 0, pl = 0, pv = 0, pulled = 0;
        try
        {
            // 1) Master data first — vouchers reference ledger names.
            foreach (var (lid, name, ntype, group) in _store.UnsyncedGroups())
            {
                try
                {
                    var resp = await _api.PostJsonAsync("/api/records/ledger_groups",
                        new { name, group_name = group, nature_type = ntype });
                    // The local row keeps the server's id when RemoteId finds one; otherwise null
                    // is passed, but the row is still marked synced.
                    _store.MarkSynced("ledger_groups", lid, RemoteId(resp));
                    pg++;
                }
                catch (ApiException ex) when (ex.IsAuth) { return new(pg, pl, pv, pulled, "Session expired — sign in to sync."); }
                catch { /* leave unsynced; retry next time */ }
            }
            foreach (var (lid, name, group, opening, otype, gstin) in _store.UnsyncedLedgers())
            {
                try
                {
                    var resp = await _api.PostJsonAsync("/api/records/ledgers", new
                    {
                        name, group_name = group, opening_balance = opening,
                        opening_type = otype, gstin
                    });
                    _store.MarkSynced("ledgers", lid, RemoteId(resp));
                    pl++;
                }
                catch (ApiException ex) when (ex.IsAuth) { return new(pg, pl, pv, pulled, "Session expired — sign in to sync."); }
                catch { }
            }

            // 2) Vouchers with their journal entries (keyed by voucher_no).
            foreach (var (lid, head, lines) in _store.UnsyncedVouchers())
            {
                try
                {
                    var vresp = await _api.PostJsonAsync("/api/records/vouchers", new
                    {
                        voucher_type = head.VoucherType, voucher_no = head.VoucherNo, date = head.Date,
                        party = head.Party, narration = head.Narration,
                        amount = head.Amount, total = head.Amount,
                        tally_exported = 0, source = "desktop-offline", status = "Posted"
                    });
                    string voucherNo = head.VoucherNo;
                    // When the offline voucher has a blank number, the number the server assigned
                    // in record.voucher_no is used instead, so the journal lines below still
                    // attach to the right voucher.
                    if (string.IsNullOrWhiteSpace(voucherNo) && vresp.TryGetProperty("record", out var rec)
                        && rec.TryGetProperty("voucher_no", out var vno) && vno.ValueKind == JsonValueKind.String)
                        voucherNo = vno.GetString()!;

                    // A failed line post does not stop the loop, so the remaining lines are still
                    // sent before the voucher is judged.
                    var linesPosted = true;
                    foreach (var e in lines)
                    {
                        try
                        {
                            await _api.PostJsonAsync("/api/records/voucher_entries", new
                            {
                                voucher_no = voucherNo, ledger = e.Ledger,
                                debit = e.Debit, credit = e.Credit,
                                narration = e.Narration, bill_ref = e.BillRef
                            });
                        }
                        catch { linesPosted = false; }
                    }
                    // A voucher with a line the cloud did not take stays unsynced for the next sync.
                    if (!linesPosted) continue;
                    _store.MarkSynced("vouchers", lid, RemoteId(vresp));
                    pv++;
                }
                catch (ApiException ex) when (ex.IsAuth) { return new(pg, pl, pv, pulled, "Session expired — sign in to sync."); }
                catch { }
            }

            // 3) Pull the cloud ledger master → local cache.
            try
            {
                // The ledger pull runs after the pushes, so ledgers created offline come back with
                // their server ids; an auth error here keeps the existing cache and the sync
                // carries on.
                var json = await _api.GetJsonAsync("/api/records/ledgers");
                foreach (var row in ExtractArray(json))
                {
                    if (row.ValueKind != JsonValueKind.Object) continue;
                    var name = Str(row, "name");
                    if (string.IsNullOrWhiteSpace(name)) continue;
                    // A row with no numeric id merges with remote id 0, and a missing group or
                    // opening type falls back to "Current Assets" and "Dr".
                    _store.MergeRemoteLedger(
                        remoteId: LongOf(row, "id") ?? 0,
                        name: name,
                        group: Str(row, "group_name", "Current Assets"),
                        opening: DblOf(row, "opening_balance"),
                        otype: Str(row, "opening_type", "Dr"),
                        gstin: Str(row, "gstin"));
                    pulled++;
                }
            }
            catch (ApiException ex) when (ex.IsAuth) { /* keep offline cache */ }
            catch { }

            // 4) POS receipts queued while the desktop was offline →
            //    push as checkout orders.
            foreach (var (lid, lines, payMode, catalogue, total) in _store.UnsyncedPosReceipts())
            {
                // A receipt with no lines is marked synced without any request, so it is not
                // retried on every sync.
                if (lines.Count == 0) { _store.MarkPosReceiptSynced(lid, null); continue; }
                try
                {
                    var resp = await _api.PostJsonAsync("/api/pos/checkout", new
                    {
                        terminal_name = "Desktop Till",
                        payment_mode = payMode,
                        customer_name = catalogue,
                        total,
                        lines = lines.Select(l => new { sku = l.Sku, qty = l.Qty }).ToArray()
                    });
                    string? rno = null;
                    if (resp.ValueKind == JsonValueKind.Object
                        && resp.TryGetProperty("receipt", out var r)
                        && r.ValueKind == JsonValueKind.Object
                        && r.TryGetProperty("receipt_no", out var rn))
                        rno = rn.GetString();
                    // The receipt is marked synced even when the response has no receipt object,
                    // in which case the stored receipt number is null.
                    _store.MarkPosReceiptSynced(lid, rno);
                }
                catch (ApiException ex) when (ex.IsAuth) { return new(pg, pl, pv, pulled, "Session expired — sign in to sync."); }
                catch { /* leave unsynced; retry next sync */ }
            }

            // 5) POS catalogue ← storefront SKUs. Refresh the till's
            //    SKU/GST/stock cache on every sync — stock drifts as
            //    customers check out.
            try
            {
                // The large limit asks for the whole catalogue in one request; a failure anywhere
                // in this step leaves the already cached products as they are.
                var pjson = await _api.GetJsonAsync("/api/records/storefront_products?limit=100000");
                foreach (var row in ExtractArray(pjson))
                {
                    if (row.ValueKind != JsonValueKind.Object) continue;
                    var sku = Str(row, "sku");
                    if (string.IsNullOrWhiteSpace(sku)) continue;
                    // A product with no name uses its SKU as the name, and a gst_rate that is
                    // missing or not a number defaults to 18.0.
                    _store.UpsertPosProduct(
                        sku: sku,
                        name: Str(row, "name", sku),
                        category: Str(row, "category"),
                        price: DblOf(row, "price"),
                        gst: row.TryGetProperty("gst_rate", out var g) && g.ValueKind == JsonValueKind.Number
                                 ? g.GetDouble() : 18.0,
                        stock: DblOf(row, "stock"));
                }
            }
            catch { /* keep the last cached catalogue */ }

            // Reached only when no push step returned early on an auth error.
            _store.SetMeta("last_sync", LocalStore.NowIso());
            return new(pg, pl, pv, pulled, null);
        }
        catch (Exception ex) { return new(pg, pl, pv, pulled, ex.Message); }
    }

    // ---- json helpers --------------------------------------------------
    private static long? RemoteId(JsonElement resp)
    {
        // The server id is taken from a top-level "id" first, then from "record.id"; for example
        // {"record":{"id":42}} gives 42, and a response with neither gives null.
        if (resp.ValueKind == JsonValueKind.Object)
        {
            if (resp.TryGetProperty("id", out var id) && id.TryGetInt64(out var v)) return v;
            if (resp.TryGetProperty("record", out var rec) && rec.ValueKind == JsonValueKind.Object
                && rec.TryGetProperty("id", out var rid) && rid.TryGetInt64(out var w)) return w;
        }
        return null;
    }
    private static IEnumerable<JsonElement> ExtractArray(JsonElement json)
    {
        // A bare array is used as it is; otherwise the first array found under "records", "rows",
        // "items" or "data", in that order, is used, and anything else gives an empty sequence, so
        // a pull then changes nothing.
        if (json.ValueKind == JsonValueKind.Array) return json.EnumerateArray();
        foreach (var key in new[] { "records", "rows", "items", "data" })
            if (json.ValueKind == JsonValueKind.Object && json.TryGetProperty(key, out var arr) && arr.ValueKind == JsonValueKind.Array)
                return arr.EnumerateArray();
        return Array.Empty<JsonElement>();
    }
    private static string Str(JsonElement o, string key, string fallback = "")
    {
        // Numbers are turned into text, so {"gstin": 42} gives "42"; a missing key, a null or any
        // other kind gives the fallback.
        if (o.TryGetProperty(key, out var p))
        {
            if (p.ValueKind == JsonValueKind.String) return p.GetString() ?? fallback;
            if (p.ValueKind == JsonValueKind.Number) return p.ToString();
        }
        return fallback;
    }
    private static long? LongOf(JsonElement o, string key)
        => o.TryGetProperty(key, out var p) && p.ValueKind == JsonValueKind.Number && p.TryGetInt64(out var v) ? v : null;
    private static double DblOf(JsonElement o, string key)
    {
        if (o.TryGetProperty(key, out var p))
        {
            // A numeric string such as "12.5" is also accepted, parsed with the current culture;
            // anything that will not parse gives 0.
            if (p.ValueKind == JsonValueKind.Number && p.TryGetDouble(out var d)) return d;
            if (p.ValueKind == JsonValueKind.String && double.TryParse(p.GetString(), out var s)) return s;
        }
        return 0;
    }
}
