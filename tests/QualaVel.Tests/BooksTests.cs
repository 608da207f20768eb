namespace QualaVel.Tests;

public sealed class BooksTests : TempCompanyData
{
    [Fact]
    public void NewCompanyStartsEmptyAndSwitchingBackShowsItsLedgers()
    {
        var vm = NewBooks();
        var first = vm.SelectedCompany;
        AddLedger(vm, "Cash", "Cash-in-Hand", 500);

        vm.CreateCompanyCommand.Execute(null);
        Assert.Equal("Enter a company name.", vm.Status);
        vm.NewCompanyName = "Branch Office";
        vm.CreateCompanyCommand.Execute(null);

        Assert.Equal("Created 'Branch Office'. It's now the active company.", vm.Status);
        Assert.Equal(("Branch Office", 2), (vm.CompanyName, vm.Companies.Count));
        Assert.Empty(vm.LedgerList);
        Assert.Empty(vm.TrialRows);

        vm.SwitchCompanyCommand.Execute(first);

        Assert.Equal(first.Name, vm.CompanyName);
        Assert.Equal("Cash", Assert.Single(vm.LedgerList).Name);
    }

    [Fact]
    public void RegistryThatCannotBeReadIsNotSavedOver()
    {
        var vm = NewBooks();
        vm.NewCompanyName = "Branch Office";
        vm.CreateCompanyCommand.Execute(null);
        var registry = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SeldaNo", "erp", "companies.json");
        var damaged = File.ReadAllText(registry).TrimEnd()[..^1];
        File.WriteAllText(registry, damaged);

        NewBooks();

        Assert.Equal(damaged, File.ReadAllText(registry));
    }

    [Fact]
    public void SavedLedgerShowsInListAndTrialBalance()
    {
        var vm = NewBooks();
        AddLedger(vm, "", "Capital Account");
        Assert.Equal("Ledger name is required.", vm.Status);

        AddLedger(vm, "Owner Capital", "Capital Account", 10000, "Cr");

        Assert.Equal("Ledger 'Owner Capital' saved offline.", vm.Status);
        var ledger = Assert.Single(vm.LedgerList);
        Assert.Equal(("Capital Account", 10000.0, "Cr", "Local"), (ledger.GroupName, ledger.Opening, ledger.OpeningType, ledger.SyncLabel));
        var row = Assert.Single(vm.TrialRows);
        Assert.Equal((0.0, 10000.0), (row.Debit, row.Credit));
        Assert.Equal("Total   Dr 0.00    Cr 10,000.00    ✗ DIFF -10,000.00", vm.TrialTotals);

        AddLedger(vm, "Cash", "Cash-in-Hand", 10000);
        Assert.Equal("Total   Dr 10,000.00    Cr 10,000.00    ✓ balanced", vm.TrialTotals);
    }

    [Fact]
    public void StatementsShowNetProfitThenNetLossWithBothSidesEqual()
    {
        var vm = NewBooks();
        AddLedger(vm, "Owner Capital", "Capital Account", 10000, "Cr");
        AddLedger(vm, "Cash", "Cash-in-Hand", 10000);
        AddLedger(vm, "Sales", "Sales Accounts");
        AddLedger(vm, "Purchases", "Purchase Accounts");
        EnterVoucher(vm, "Sales", DateTime.Today, ("Cash", 5000, 0), ("Sales", 0, 5000));
        EnterVoucher(vm, "Purchase", DateTime.Today, ("Purchases", 3000, 0), ("Cash", 0, 3000));

        Assert.Equal("Net Profit 2,000.00    ·    Total  5,000.00", vm.PlSummary);
        Assert.Contains(vm.PlExpenses, l => l.Name == "Net Profit" && l.Amount == 2000);
        Assert.Contains(vm.BsLiabilities, l => l.Name == "Net Profit" && l.Amount == 2000);
        Assert.Equal(12000, vm.BsLiabilities.Sum(l => l.Amount));
        Assert.Equal(12000, vm.BsAssets.Sum(l => l.Amount));
        Assert.Equal("Total  12,000.00    ✓ balanced", vm.BsSummary);

        EnterVoucher(vm, "Purchase", DateTime.Today, ("Purchases", 4000, 0), ("Cash", 0, 4000));

        Assert.Equal("Net Loss 2,000.00    ·    Total  7,000.00", vm.PlSummary);
        Assert.Contains(vm.PlIncome, l => l.Name == "Net Loss" && l.Amount == 2000);
        Assert.Contains(vm.BsAssets, l => l.Name == "Net Loss" && l.Amount == 2000);
        Assert.Equal(vm.PlExpenses.Sum(l => l.Amount), vm.PlIncome.Sum(l => l.Amount));
        Assert.Equal("Total  10,000.00    ✓ balanced", vm.BsSummary);
    }

    [Fact]
    public void LedgerStatementRunsFromOpeningToClosing()
    {
        var vm = NewBooks();
        AddLedger(vm, "Metro Supplies", "Sundry Creditors", 1000, "Cr");
        EnterVoucher(vm, "Payment", DateTime.Today.AddDays(-2), ("Metro Supplies", 400, 0), ("Cash", 0, 400));
        EnterVoucher(vm, "Purchase", DateTime.Today, ("Purchases", 250, 0), ("Metro Supplies", 0, 250));

        vm.StatementLedger = "Metro Supplies";

        Assert.Equal([-600.0, -850.0], vm.StatementRows.Select(r => r.Running));
        Assert.Equal("Opening 1,000.00 Cr    ·    2 entries    ·    Closing 850.00 Cr", vm.StatementSummary);
    }
}
