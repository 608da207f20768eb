using QualaVel.Offline;

namespace QualaVel.Tests;

public sealed class VoucherTests : TempCompanyData
{
    /// <summary>
    /// Types one entry line as the voucher grid does, adding a row first unless it is the first.
    /// </summary>
    private static void TypeLine(AccountingViewModel vm, string ledger, double debit, double credit)
    {
        if (!string.IsNullOrEmpty(vm.Lines[^1].Ledger)) vm.AddLineCommand.Execute(null);
        var row = vm.Lines[^1];
        row.Ledger = ledger;
        row.Debit = debit;
        row.Credit = credit;
    }

    [Fact]
    public void BalancedVoucherReachesDayBookAndTrialBalance()
    {
        var vm = NewBooks();
        vm.VoucherType = "Payment";
        vm.VoucherNo = "P-1";
        TypeLine(vm, "Rent", 1500, 0);
        TypeLine(vm, "Cash", 0, 1500);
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
}
