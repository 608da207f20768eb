using QualaVel.Offline;

namespace QualaVel.Tests;

public sealed class PosTests : TempCompanyData
{
    /// <summary>
    /// Books with two products in the active company's catalogue, as a sync leaves them.
    /// </summary>
    private static AccountingViewModel BooksWithProducts()
    {
        var vm = NewBooks();
        var store = ActiveStore();
        store.UpsertPosProduct("TEA-250", "Assam Tea 250g", "Grocery", 120, 5, 40);
        store.UpsertPosProduct("MUG-01", "Ceramic Mug", "Kitchen", 250, 12, 15);
        vm.RefreshCommand.Execute(null);
        return vm;
    }

    private static PosProduct Product(AccountingViewModel vm, string sku) => vm.PosProductsList.Single(p => p.Sku == sku);

    [Fact]
    public void CartMergesLinesAndChargeWritesReceiptAndTakesStock()
    {
        var vm = BooksWithProducts();
        vm.PosChargeCommand.Execute(null);
        Assert.Equal("Add something to the sale first.", vm.Status);

        vm.PosAddCommand.Execute(Product(vm, "TEA-250"));
        vm.PosAddCommand.Execute(Product(vm, "TEA-250"));
        vm.PosAddCommand.Execute(Product(vm, "MUG-01"));
        vm.PosMinusCommand.Execute(vm.PosCart[1]);

        var line = Assert.Single(vm.PosCart);
        Assert.Equal((2, "252.00"), (line.Qty, line.LineTotalText));
        Assert.Equal("GST 12.00    ·    Total  252.00", vm.PosTotalsText);

        vm.PosChargeCommand.Execute(null);

        Assert.Empty(vm.PosCart);
        Assert.Contains("Assam Tea 250g x2", vm.PosReceiptText);
        Assert.Contains("TOTAL (Cash)".PadRight(22) + "252.00".PadLeft(10), vm.PosReceiptText);
        Assert.Equal(38, Product(vm, "TEA-250").Stock);
        Assert.Equal("1 receipt(s) awaiting sync", vm.PosPendingText);
        Assert.Equal(("252.00", "Local"), (vm.PosRecentRows[0].TotalText, vm.PosRecentRows[0].SyncLabel));
    }

    [Fact]
    public void TillOpensOnceAndClosesOnCashSalesOnly()
    {
        var vm = BooksWithProducts();
        vm.TillFloat = "500";
        vm.PosOpenTillCommand.Execute(null);
        Assert.True(vm.PosTillOpen);
        vm.PosOpenTillCommand.Execute(null);
        Assert.Equal("A till session is already open — close it first.", vm.Status);

        vm.PosAddCommand.Execute(Product(vm, "TEA-250"));
        vm.PosChargeCommand.Execute(null);
        vm.PosPayMode = "Card";
        vm.PosAddCommand.Execute(Product(vm, "MUG-01"));
        vm.PosChargeCommand.Execute(null);
        Assert.Equal("Till open · float 500.00 · sales 406.00", vm.PosTillText);

        vm.CountedCash = "600";
        vm.PosCloseTillCommand.Execute(null);

        Assert.Equal("Till closed. Expected 626.00, counted 600.00 (−26.00).", vm.Status);
        Assert.True(vm.PosTillClosed);
        Assert.Equal("", vm.CountedCash);
    }
}
