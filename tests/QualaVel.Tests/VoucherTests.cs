/*
 * These tests drive the accounting view-model as a user would, each in the fresh data folder set
 * up by TempCompanyData and with a client that cannot reach the cloud. They check saving and
 * refusing vouchers, the Day Book, the trial balance, the entry grid's rounding and the Day Book
 * date filter.
 */
using QualaVel.Offline;

namespace QualaVel.Tests;

public sealed class VoucherTests : TempCompanyData
{
    [Fact]
    public void BalancedVoucherReachesDayBookAndTrialBalance()
    {
        var vm = NewBooks();
        vm.VoucherType = "Payment";
        vm.VoucherNo = "P-1";
        TypeLines(vm, ("Rent", 1500, 0), ("Cash", 0, 1500));
        Assert.True(vm.IsBalanced);

        vm.SaveVoucherCommand.Execute(null);

        Assert.StartsWith("Saved Payment voucher (2 lines)", vm.Status);
        var row = Assert.Single(vm.DayBookRows);
        Assert.Equal(("Payment", "P-1", 1500.0, "Local"), (row.VoucherType, row.VoucherNo, row.Amount, row.SyncLabel));
        Assert.Contains(vm.TrialRows, t => t.Ledger == "Rent" && t.Debit == 1500);
        Assert.Contains(vm.TrialRows, t => t.Ledger == "Cash" && t.Credit == 1500);
        Assert.Contains("✓ balanced", vm.TrialTotals);
        // The form is ready for the next voucher: one blank line.
        Assert.Equal("", vm.VoucherNo);
        Assert.Null(Assert.Single(vm.Lines).Ledger);
    }

    [Fact]
    public void VoucherWithOneLineOrOutOfBalanceIsRefused()
    {
        var vm = NewBooks();
        EnterVoucher(vm, "Journal", DateTime.Today, ("Rent", 500, 0));
        Assert.Equal("Add at least two ledger lines (a debit and a credit).", vm.Status);

        // The refused voucher leaves its Rent line in the grid, so this adds a second row: Dr 500
        // against Cr 400.
        EnterVoucher(vm, "Journal", DateTime.Today, ("Cash", 0, 400));
        Assert.Equal("Voucher is out of balance (Dr 500.00 vs Cr 400.00).", vm.Status);
        Assert.Empty(vm.DayBookRows);
        Assert.Equal(2, vm.Lines.Count);
    }

    [Fact]
    public void EntryGridRoundsTheBalanceAndKeepsOneLine()
    {
        var vm = NewBooks();
        // In doubles, 0.1 + 0.2 is 0.30000000000000004, not 0.3, so IsBalanced being true means
        // totals are compared after rounding to two places.
        TypeLines(vm, ("Rent", 0.1, 0), ("Power", 0.2, 0), ("Cash", 0, 0.3));
        Assert.True(vm.IsBalanced);
        Assert.Equal("Dr 0.30 = Cr 0.30", vm.BalanceText);

        // ToList copies the rows first, since removing from Lines while looping over it would
        // throw.
        foreach (var line in vm.Lines.ToList()) vm.RemoveLineCommand.Execute(line);

        Assert.Null(Assert.Single(vm.Lines).Ledger);
        Assert.False(vm.IsBalanced);
        Assert.Equal("Dr 0.00 = Cr 0.00", vm.BalanceText);
    }

    [Fact]
    public void DayBookKeepsToTheChosenDates()
    {
        var vm = NewBooks();
        var today = DateTime.Today;
        // Amounts are 120, 110 and 100 at 20, 10 and 0 days back, so the 15-to-5-days window holds
        // only the 110 voucher.
        foreach (var days in new[] { 20, 10, 0 })
            EnterVoucher(vm, "Receipt", today.AddDays(-days), ("Cash", 100 + days, 0), ("Sales", 0, 100 + days));
        Assert.Equal(3, vm.DayBookRows.Count);

        vm.FromDate = today.AddDays(-15);
        vm.ToDate = today.AddDays(-5);

        Assert.Equal(110, Assert.Single(vm.DayBookRows).Amount);
    }
}
