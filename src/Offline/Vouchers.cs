namespace QualaVel.Offline;

/// <summary>
/// One double-entry line with its debit and credit amounts, an optional
/// narration and an optional bill reference.
/// </summary>
public sealed record EntryLine(
    string  Ledger,
    double  Debit,
    double  Credit,
    string? Narration,
    string? BillRef);

/// <summary>
/// One voucher list row, with Date kept as text.
/// </summary>
public sealed record VoucherRow(
    long   Id,
    string VoucherType,
    string VoucherNo,
    string Date,
    string? Party,
    string? Narration,
    double Amount,
    int    SyncState)
{
    /// <summary>
    /// Same rule as Ledger.SyncLabel: only SyncState 1 reads Synced, and every other value reads
    /// Local.
    /// </summary>
    public string SyncLabel => SyncState == 1 ? "Synced" : "Local";
}

/// <summary>
/// One ledger row of the Trial Balance with its group and its debit and
/// credit totals.
/// </summary>
public sealed record TrialRow(
    string Ledger,
    string Group,
    double Debit,
    double Credit);
