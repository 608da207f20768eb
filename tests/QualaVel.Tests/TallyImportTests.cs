namespace QualaVel.Tests;

public sealed class TallyImportTests : TempCompanyData
{
    private const string Export = """
        <ENVELOPE><BODY><DATA>
        <TALLYMESSAGE>
          <GROUP NAME="Retail Debtors"><PARENT>Sundry Debtors</PARENT></GROUP>
          <GROUP NAME="Trade Creditors"><PARENT>Sundry Creditors</PARENT></GROUP>
          <LEDGER NAME="Ravi Stores"><PARENT>Retail Debtors</PARENT><OPENINGBALANCE>-1,500.00</OPENINGBALANCE></LEDGER>
          <LEDGER NAME="Metro Supplies"><PARENT>Trade Creditors</PARENT><OPENINGBALANCE>2000</OPENINGBALANCE><PARTYGSTIN>27AAAAA0000A1Z5</PARTYGSTIN></LEDGER>
          <LEDGER NAME="Cash"><PARENT>Cash-in-Hand</PARENT></LEDGER>
        </TALLYMESSAGE>
        <TALLYMESSAGE>
          <VOUCHER VCHTYPE="Sales"><DATE>20260405</DATE><VOUCHERNUMBER>S-1</VOUCHERNUMBER>
            <ALLLEDGERENTRIES.LIST><LEDGERNAME>Ravi Stores</LEDGERNAME><AMOUNT>-1180.00</AMOUNT></ALLLEDGERENTRIES.LIST>
            <ALLLEDGERENTRIES.LIST><LEDGERNAME>Sales</LEDGERNAME><AMOUNT>1000.00</AMOUNT></ALLLEDGERENTRIES.LIST>
            <ALLLEDGERENTRIES.LIST><LEDGERNAME>Output GST</LEDGERNAME><AMOUNT>180.00</AMOUNT></ALLLEDGERENTRIES.LIST>
          </VOUCHER>
          <VOUCHER VCHTYPE="Receipt"><DATE>20260406</DATE><VOUCHERNUMBER>R-1</VOUCHERNUMBER>
            <LEDGERENTRIES.LIST><LEDGERNAME>Cash</LEDGERNAME><AMOUNT>-100.60</AMOUNT></LEDGERENTRIES.LIST>
            <LEDGERENTRIES.LIST><LEDGERNAME>Ravi Stores</LEDGERNAME><AMOUNT>100.00</AMOUNT></LEDGERENTRIES.LIST>
          </VOUCHER>
          <VOUCHER VCHTYPE="Receipt"><DATE>20260407</DATE><VOUCHERNUMBER>R-2</VOUCHERNUMBER>
            <LEDGERENTRIES.LIST><LEDGERNAME>Cash</LEDGERNAME><AMOUNT>-500</AMOUNT></LEDGERENTRIES.LIST>
            <LEDGERENTRIES.LIST><LEDGERNAME>Ravi Stores</LEDGERNAME><AMOUNT>450</AMOUNT></LEDGERENTRIES.LIST>
          </VOUCHER>
        </TALLYMESSAGE>
        </DATA></BODY></ENVELOPE>
        """;

    [Fact]
    public void ImportBringsGroupsLedgersAndVouchers()
    {
        var vm = NewBooks();
        AddLedger(vm, "Cash", "Cash-in-Hand", 500);

        var outcome = ImportTally(vm, Export);

        Assert.True(outcome.Ok);
        Assert.Equal("Imported 2 ledgers, 2 vouchers, 2 groups (2 skipped).", outcome.Message);
        Assert.Equal(outcome.Message, vm.Status);
        Assert.Contains("Voucher R-2: unbalanced (Dr 500.00 / Cr 450.00) — skipped", Assert.Single(outcome.Errors));
        Assert.Contains(vm.GroupList, g => g.Name == "Retail Debtors" && g.Nature == "Assets" && g.Parent == "Sundry Debtors");
        Assert.Contains(vm.GroupList, g => g.Name == "Trade Creditors" && g.Nature == "Liabilities");
        Assert.Contains(vm.LedgerList, l => l.Name == "Ravi Stores" && l.Opening == 1500 && l.OpeningType == "Dr");
        Assert.Contains(vm.LedgerList, l => l.Name == "Metro Supplies" && l.OpeningType == "Cr" && l.Gstin == "27AAAAA0000A1Z5");
        // The ledger already in the books keeps its own opening.
        Assert.Contains(vm.LedgerList, l => l.Name == "Cash" && l.Opening == 500);
        Assert.Contains(vm.LedgerList, l => l.Name == "Output GST" && l.GroupName == "Current Assets");

        vm.FromDate = new DateTime(2026, 4, 1);
        Assert.Equal(["2026-04-06", "2026-04-05"], vm.DayBookRows.Select(v => v.Date));
        Assert.Contains(vm.TrialRows, t => t.Ledger == "Output GST" && t.Credit == 180);
        Assert.Contains(vm.TrialRows, t => t.Ledger == "Suspense A/c" && t.Credit == 0.6);
        Assert.Contains("✓ balanced", vm.TrialTotals);
    }

    [Fact]
    public void MalformedXmlFailsTheImport()
    {
        var vm = NewBooks();

        var outcome = ImportTally(vm, "<ENVELOPE><TALLYMESSAGE>");

        Assert.False(outcome.Ok);
        Assert.StartsWith("Could not parse Tally XML", outcome.Message);
        Assert.Empty(vm.LedgerList);
    }
}
