using System.Net;
using System.Net.Sockets;
using FiniteSuite.Core;
using Microsoft.Data.Sqlite;
using QualaVel.Offline;

// Every test moves the process-wide data folder, so none may run beside another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QualaVel.Tests;

/// <summary>
/// Base for tests of the offline books: each test gets its own empty data folder (the company
/// registry lives under LocalApplicationData, which XDG_DATA_HOME moves on Linux).
/// </summary>
public abstract class TempCompanyData : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("qualavel-").FullName;

    protected TempCompanyData() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dir);

    /// <summary>
    /// A client for a loopback port where nothing listens, as when the cloud can't be reached.
    /// </summary>
    protected static ApiClient UnreachableApi()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return new(new("QualaVel", $"http://127.0.0.1:{port}"));
    }

    /// <summary>
    /// The view-model as AccountingWindow makes it.
    /// </summary>
    protected static AccountingViewModel NewBooks(ApiClient? api = null) => new(api ?? UnreachableApi());

    /// <summary>
    /// The active company's store, opened as the view-model opens it, for what only a sync or an
    /// import would otherwise bring in.
    /// </summary>
    protected static LocalStore ActiveStore() => new(new CompanyRegistry().ActiveDbPath);

    /// <summary>
    /// Imports a Tally export written to this test's data folder, as the Import button does.
    /// </summary>
    protected ImportOutcome ImportTally(AccountingViewModel vm, string xml)
    {
        var path = Path.Combine(_dir, "export.xml");
        File.WriteAllText(path, xml);
        return vm.ImportTallyXml(path);
    }

    /// <summary>
    /// Types entry lines into the voucher grid as a user does, a new row for each after the first.
    /// </summary>
    protected static void TypeLines(AccountingViewModel vm, params (string Ledger, double Debit, double Credit)[] lines)
    {
        foreach (var (ledger, debit, credit) in lines)
        {
            if (!string.IsNullOrEmpty(vm.Lines[^1].Ledger)) vm.AddLineCommand.Execute(null);
            var row = vm.Lines[^1];
            row.Ledger = ledger;
            row.Debit = debit;
            row.Credit = credit;
        }
    }

    /// <summary>
    /// Fills the voucher form and presses Save.
    /// </summary>
    protected static void EnterVoucher(AccountingViewModel vm, string type, DateTime date,
        params (string Ledger, double Debit, double Credit)[] lines)
    {
        vm.VoucherType = type;
        vm.VoucherDate = date;
        TypeLines(vm, lines);
        vm.SaveVoucherCommand.Execute(null);
    }

    /// <summary>
    /// Fills the new-ledger form and presses Save.
    /// </summary>
    protected static void AddLedger(AccountingViewModel vm, string name, string group, double opening = 0, string openingType = "Dr")
    {
        vm.NewLedgerName = name;
        vm.NewLedgerGroup = group;
        vm.NewLedgerOpening = opening;
        vm.NewLedgerOpeningType = openingType;
        vm.SaveLedgerCommand.Execute(null);
    }

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
        Directory.Delete(_dir, true);
    }
}
