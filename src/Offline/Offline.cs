using System;
using System.Collections.Generic;

namespace QualaVel.Offline;

/// <summary>A POS sale as stored locally (enough to print + show in Recent).</summary>
public sealed record PosReceipt(
    long    LocalId,
    string  ReceiptNo,
    string  Dt,
    double  Subtotal,
    double  Tax,
    double  Total,
    string  PayMode,
    List<PosReceiptLine> Lines);

/// <summary>One row of the Recent receipts list (DataGrid-bound).</summary>
public sealed record PosRecentRow(
    string  ReceiptNo,
    string  Dt,
    double  Total,
    string  PayMode,
    int     SyncState)
{
    /// <summary>Amount formatted as rupees.</summary>
    public string TotalText => Money.Inr(Total);
    /// <summary>
    /// Only SyncState 1 shows "Synced"; every other value, including 0 or an unknown code, shows
    /// "Local".
    /// </summary>
    public string SyncLabel => SyncState == 1 ? "Synced" : "Local";
}

/// <summary>One row of the Reports → Ledger statement (DataGrid-bound). Running = signed balance.</summary>
public sealed record LedgerStmtRow(
    string  Date,
    string  VoucherType,
    string  VoucherNo,
    string  Party,
    double  Debit,
    double  Credit,
    double  Running);

/// <summary>The four Home totals cards.</summary>
public sealed record Totals(long Groups, long Ledgers, long Vouchers, long Pending);

/// <summary>A voucher being composed on the Journal page.</summary>
public sealed class VoucherDraft
{
    public string VoucherType { get; set; } = "Journal";
    /// <summary>
    /// Set when the draft is created, so a draft left open past midnight keeps the earlier day's
    /// date.
    /// </summary>
    public string Date        { get; set; } = DateTime.Today.ToString("yyyy-MM-dd");
    public string? VoucherNo  { get; set; }
    public string? Party      { get; set; }
    public string? Narration  { get; set; }
    /// <summary>
    /// Starts as an empty list, so a new draft can take lines without a null check.
    /// </summary>
    public List<EntryDraft> Lines { get; set; } = new();
}

/// <summary>One debit/credit leg.</summary>
public sealed class EntryDraft
{
    public string Ledger     { get; set; } = "";
    /// <summary>
    /// Debit and Credit both start at 0, and nothing here stops one leg from holding both.
    /// </summary>
    public double Debit      { get; set; }
    public double Credit     { get; set; }
    public string? Narration { get; set; }
    public string? BillRef   { get; set; }
}
