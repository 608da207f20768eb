namespace QualaVel.Offline;

public sealed record LedgerGroup(
    long   Id,
    string Name,
    string Nature,
    string? Parent,
    long?  RemoteId,
    int    SyncState);

/// <summary>
/// A ledger points to its group by name through GroupName, not by the group's numeric Id.
/// </summary>
public sealed record Ledger(
    long   Id,
    string Name,
    string GroupName,
    double Opening,
    string OpeningType,
    string? Gstin,
    long?  RemoteId,
    int    SyncState)
{
    /// <summary>
    /// Sync badge label: SyncState 1 = synced with the server; anything
    /// else means this row was created offline and is not pushed yet.
    /// </summary>
    public string SyncLabel => SyncState == 1 ? "Synced" : "Local";
}
