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

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
        Directory.Delete(_dir, true);
    }
}
