using System.Text.Json;
using FiniteSuite.Core;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace QualaVel.Tests;

/// <summary>
/// Starts the cloud stand-in on a free loopback port for one test class.
/// </summary>
public sealed class CloudStubHost : IAsyncLifetime
{
    private WebApplication? _app;

    public AppDescriptor App { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        _app = await CloudStub.Server.StartAsync();
        App = new("QualaVel", _app.Urls.First());
    }

    public async Task DisposeAsync() => await _app!.DisposeAsync();
}

public sealed class CloudTests(CloudStubHost cloud) : TempCompanyData, IClassFixture<CloudStubHost>
{
    private static Task SignIn(ApiClient api, string password = "demo1234") =>
        api.PostJsonAsync("/api/login", new { email = "demo@qualavel.test", password });

    private static async Task<List<JsonElement>> Records(ApiClient api, string module) =>
        (await api.GetJsonAsync($"/api/records/{module}")).GetProperty("records").EnumerateArray().ToList();

    [Fact]
    public async Task SessionCookieGatesTheRecords()
    {
        var api = new ApiClient(cloud.App);
        Assert.True((await Assert.ThrowsAsync<ApiException>(() => api.GetJsonAsync("/api/records/invoices"))).IsAuth);
        Assert.True((await Assert.ThrowsAsync<ApiException>(() => SignIn(api, "wrong"))).IsAuth);

        await SignIn(api);
        Assert.NotEmpty(await Records(api, "invoices"));

        api.ClearSession();
        Assert.True((await Assert.ThrowsAsync<ApiException>(() => api.GetJsonAsync("/api/records/invoices"))).IsAuth);
    }

    [Fact]
    public async Task RecordIsCreatedEditedAndDeleted()
    {
        var api = new ApiClient(cloud.App);
        await SignIn(api);
        // Bodies are built as MainViewModel.SaveRecordAsync builds them from the editor's boxes.
        var created = await api.PostJsonAsync("/api/records/vendors", new Dictionary<string, object?> { ["name"] = "Shree Agencies", ["city"] = "Nashik" });
        var id = created.GetProperty("record").GetProperty("id").GetRawText();

        await api.PutJsonAsync($"/api/records/vendors/{id}", new Dictionary<string, object?> { ["name"] = "Shree Agencies", ["city"] = "Pune" });
        var edited = Assert.Single(await Records(api, "vendors"), r => r.GetProperty("id").GetRawText() == id);
        Assert.Equal("Pune", edited.GetProperty("city").GetString());

        await api.DeleteAsync($"/api/records/vendors/{id}");
        Assert.DoesNotContain(await Records(api, "vendors"), r => r.GetProperty("id").GetRawText() == id);
        var gone = await Assert.ThrowsAsync<ApiException>(() => api.DeleteAsync($"/api/records/vendors/{id}"));
        Assert.False(gone.IsAuth);
        Assert.Equal("Record not found.", gone.Message);
    }

    [Fact]
    public async Task SyncPushesTheBooksAndPullsLedgersAndCatalogue()
    {
        var api = new ApiClient(cloud.App);
        await SignIn(api);
        var vm = NewBooks(api);
        ImportTally(vm, "<ENVELOPE><TALLYMESSAGE><GROUP NAME=\"Retail Debtors\"><PARENT>Sundry Debtors</PARENT></GROUP></TALLYMESSAGE></ENVELOPE>");
        AddLedger(vm, "Acme Traders", "Retail Debtors", 2500);
        EnterVoucher(vm, "Sales", DateTime.Today, ("Acme Traders", 800, 0), ("Sales", 0, 800));
        Assert.True(vm.Pending > 0);

        await vm.SyncNowAsync();

        Assert.StartsWith("Synced", vm.Status);
        Assert.Equal(0, vm.Pending);
        Assert.Equal("Synced", Assert.Single(vm.DayBookRows).SyncLabel);
        var group = Assert.Single(await Records(api, "ledger_groups"), g => g.GetProperty("name").GetString() == "Retail Debtors");
        Assert.Equal(("Sundry Debtors", "Assets"), (group.GetProperty("group_name").GetString(), group.GetProperty("nature_type").GetString()));
        var ledger = Assert.Single(await Records(api, "ledgers"), l => l.GetProperty("name").GetString() == "Acme Traders");
        Assert.Equal("Retail Debtors", ledger.GetProperty("group_name").GetString());
        var voucher = Assert.Single(await Records(api, "vouchers"));
        var voucherNo = voucher.GetProperty("voucher_no").GetString();
        var entries = (await Records(api, "voucher_entries")).Where(e => e.GetProperty("voucher_no").GetString() == voucherNo).ToList();
        Assert.Equal(["Acme Traders", "Sales"], entries.Select(e => e.GetProperty("ledger").GetString()));
        Assert.Contains(vm.LedgerList, l => l.Name == "HDFC Current A/c" && l.SyncLabel == "Synced");
        Assert.Equal(3, vm.PosProductsList.Count);

        vm.PosAddCommand.Execute(vm.PosProductsList.Single(p => p.Sku == "MUG-01"));
        vm.PosChargeCommand.Execute(null);
        Assert.Equal("1 receipt(s) awaiting sync", vm.PosPendingText);
        await vm.SyncNowAsync();

        Assert.Equal("All receipts synced", vm.PosPendingText);
        Assert.Equal("Synced", vm.PosRecentRows[0].SyncLabel);
        Assert.Equal(14, vm.PosProductsList.Single(p => p.Sku == "MUG-01").Stock);
    }

    [Fact]
    public async Task SyncKeepsWhatTheCloudRefusesQueued()
    {
        var api = new ApiClient(cloud.App);
        var vm = NewBooks(api);
        ActiveStore().UpsertPosProduct("LOCAL-1", "Shop Bag", "Misc", 10, 5, 100);
        vm.RefreshCommand.Execute(null);
        vm.PosAddCommand.Execute(Assert.Single(vm.PosProductsList));
        vm.PosChargeCommand.Execute(null);
        var pending = vm.Pending;

        await vm.SyncNowAsync();

        Assert.Equal("Sync: Session expired — sign in to sync.", vm.Status);
        Assert.Equal(pending, vm.Pending);

        await SignIn(api);
        await vm.SyncNowAsync();

        Assert.Equal(0, vm.Pending);
        Assert.Equal("1 receipt(s) awaiting sync", vm.PosPendingText);
    }

    [Fact]
    public async Task SyncKeepsAVoucherWhoseLinesTheCloudRefusedQueued()
    {
        var refuseLines = true;
        await using var app = CloudStub.Server.Create(["--urls", "http://127.0.0.1:0"]);
        app.Use(async (ctx, next) =>
        {
            if (refuseLines && ctx.Request.Path == "/api/records/voucher_entries")
                await Results.Json(new { error = "Try again later." }, statusCode: 503).ExecuteAsync(ctx);
            else await next();
        });
        await app.StartAsync();
        var api = new ApiClient(new("QualaVel", app.Urls.First()));
        await SignIn(api);
        var vm = NewBooks(api);
        EnterVoucher(vm, "Receipt", DateTime.Today, ("Cash", 300, 0), ("Sales", 0, 300));

        await vm.SyncNowAsync();

        Assert.Equal("Local", Assert.Single(vm.DayBookRows).SyncLabel);

        refuseLines = false;
        await vm.SyncNowAsync();

        Assert.Equal("Synced", Assert.Single(vm.DayBookRows).SyncLabel);
        Assert.Equal(2, (await Records(api, "voucher_entries")).Count);
    }

    [Fact]
    public async Task ProbeReadsOfflineThenOnline()
    {
        var vm = NewBooks();
        await vm.ProbeConnectivityAsync();
        Assert.Equal("Offline", vm.SyncStatus);

        vm = NewBooks(new ApiClient(cloud.App));
        await vm.ProbeConnectivityAsync();
        Assert.Equal("Online", vm.SyncStatus);
    }

    [Fact]
    public async Task UpdateCheckReportsTheNewerVersion()
    {
        var info = await new UpdateService(cloud.App, "1.0.0").CheckAsync();
        Assert.Equal(new UpdateInfo(true, "1.1.0", "https://downloads.example.com/qualavel/QualaVel-1.1.0.msi"), info);
    }
}
