/*
 * Backs the offline accounting and point-of-sale screens by binding WPF-style properties and
 * commands to a per-company LocalStore, with a SyncEngine built on the same store and the
 * ApiClient. The constructor opens the active company's store, then creates the commands, and only
 * then runs RefreshAll, which reloads ledgers, groups, the day book, trial balance, statements and
 * POS state. Most commands follow one pattern: call the store inside try/catch, then refresh the
 * bound collections, then write a message to Status. Switching or creating a company swaps both
 * the store and the sync engine before reloading everything. EntryRowVM rows report debit, credit
 * and ledger edits back through their Changed event so the Dr/Cr balance stays current.
 */
using System.IO;
using System.Collections.ObjectModel;
using System.Windows.Input;
using FiniteSuite.Core;

namespace QualaVel.Offline;

/// <summary>
/// View-model for the offline accounting screens — talks only to the local SQLite store.
/// No network calls in the hot path; the SyncEngine reconciles separately.
/// </summary>
public sealed class AccountingViewModel : ObservableObject
{
    /// <summary>
    /// Kept only to be handed to each new SyncEngine that LoadActiveCompany creates.
    /// </summary>
    private readonly ApiClient _api;

    /// <summary>
    /// Decides which company is active and where its database lives; it is created once and is
    /// never replaced.
    /// </summary>
    private readonly CompanyRegistry _registry;
    /// <summary>
    /// Assigned in LoadActiveCompany, which the constructor calls first; nearly every loader
    /// dereferences it, so nothing may read it before that call.
    /// </summary>
    private LocalStore _store = null!;
    private SyncEngine _sync = null!;

    /// <summary>
    /// The order matters: LoadActiveCompany must set _store before RefreshAll runs, and NewLine
    /// seeds one blank entry row. The pattern-matched lambdas ignore any command parameter of the
    /// wrong type instead of throwing.
    /// </summary>
    public AccountingViewModel(ApiClient api)
    {
        _api = api;
        _registry = new CompanyRegistry();
        LoadActiveCompany();
        NewLine();
        RefreshCommand = new RelayCommand(RefreshAll);
        SaveVoucherCommand = new RelayCommand(SaveVoucher);
        AddLineCommand = new RelayCommand(NewLine);
        RemoveLineCommand = new RelayCommand(o => RemoveLine(o as EntryRowVM));
        SaveLedgerCommand = new RelayCommand(SaveLedger);
        SyncCommand = new RelayCommand(async () => await SyncNowAsync());
        SwitchCompanyCommand = new RelayCommand(o => { if (o is CompanyRegistry.Company c) SwitchCompany(c.Id); });
        CreateCompanyCommand = new RelayCommand(CreateCompany);
        PosOpenTillCommand = new RelayCommand(PosOpenTill);
        PosCloseTillCommand = new RelayCommand(PosCloseTill);
        PosAddCommand = new RelayCommand(o => { if (o is PosProduct p) PosAdd(p); });
        PosPlusCommand = new RelayCommand(o => { if (o is PosCartLine l) PosBump(l, 1); });
        PosMinusCommand = new RelayCommand(o => { if (o is PosCartLine l) PosBump(l, -1); });
        PosChargeCommand = new RelayCommand(PosCharge);
        VoucherDate = DateTime.Today;
        RefreshAll();
    }

    // --- POS -------------------------------------------------------------
    public ObservableCollection<PosProduct> PosProductsList { get; } = new();
    /// <summary>
    /// Cart lines are unique by Sku; PosAdd raises Qty on an existing line rather than adding a
    /// second one.
    /// </summary>
    public ObservableCollection<PosCartLine> PosCart { get; } = new();
    public ObservableCollection<PosRecentRow> PosRecentRows { get; } = new();
    public string[] PosPayModes { get; } = { "Cash", "UPI", "Card" };

    private string _posSearch = "";
    /// <summary>
    /// Each change to the search text re-queries the store for the product list.
    /// </summary>
    public string PosSearch { get => _posSearch; set { if (Set(ref _posSearch, value)) LoadPosProducts(); } }

    private string _posTillText = "Till closed";
    public string PosTillText { get => _posTillText; set => Set(ref _posTillText, value); }
    private bool _posTillOpen;
    /// <summary>
    /// PosTillClosed is computed, so its change is raised by hand whenever the open flag flips.
    /// </summary>
    public bool PosTillOpen { get => _posTillOpen; set { if (Set(ref _posTillOpen, value)) OnPropertyChanged(nameof(PosTillClosed)); } }
    public bool PosTillClosed => !_posTillOpen;

    private string _tillFloat = "0";
    public string TillFloat { get => _tillFloat; set => Set(ref _tillFloat, value); }
    private string _countedCash = "";
    public string CountedCash { get => _countedCash; set => Set(ref _countedCash, value); }

    private string _posPhone = "";
    public string PosPhone { get => _posPhone; set => Set(ref _posPhone, value); }
    private string _posPayMode = "Cash";
    public string PosPayMode { get => _posPayMode; set => Set(ref _posPayMode, value); }
    private string _posTotalsText = "Total  0.00";
    public string PosTotalsText { get => _posTotalsText; set => Set(ref _posTotalsText, value); }
    private string _posReceiptText = "";
    public string PosReceiptText { get => _posReceiptText; set => Set(ref _posReceiptText, value); }

    private string _posPendingText = "";
    public string PosPendingText { get => _posPendingText; set => Set(ref _posPendingText, value); }

    public ICommand PosOpenTillCommand { get; }
    public ICommand PosCloseTillCommand { get; }
    public ICommand PosAddCommand { get; }
    public ICommand PosPlusCommand { get; }
    public ICommand PosMinusCommand { get; }
    public ICommand PosChargeCommand { get; }

    /// <summary>
    /// Replaces the product list with the store's matches for the current search text.
    /// </summary>
    private void LoadPosProducts()
    {
        PosProductsList.Clear();
        foreach (var p in _store.PosProducts(PosSearch)) PosProductsList.Add(p);
    }

    /// <summary>
    /// Rebuilds every POS read-out from the store: till banner, pending-receipt count, the 15 most
    /// recent receipts and the product list. With a pending count of 3, the text reads "3
    /// receipt(s) awaiting sync".
    /// </summary>
    private void LoadPosState()
    {
        var till = _store.PosActiveTill();
        PosTillOpen = till is not null;
        PosTillText = till is not null ? $"Till open · float {Money.Inr(till.OpeningCash)} · sales {Money.Inr(till.TotalSales)}" : "Till closed";
        var pending = _store.PosPendingCount();
        PosPendingText = pending == 0 ? "All receipts synced" : $"{pending} receipt(s) awaiting sync";
        PosRecentRows.Clear();
        foreach (var r in _store.PosRecent(15)) PosRecentRows.Add(r);
        LoadPosProducts();
    }

    private void PosOpenTill()
    {
        // Float text that does not parse opens the till with 0; for example "abc" gives 0. A store
        // exception becomes the Status text.
        try { _store.PosOpenTill(double.TryParse(TillFloat, out var f) ? f : 0); Status = "Till opened."; }
        catch (Exception ex) { Status = ex.Message; }
        // Runs even after a failure, so the till banner always shows what the store actually
        // holds.
        LoadPosState();
    }

    private void PosCloseTill()
    {
        try
        {
            // The store returns expected, counted and their difference. A difference of -40 is
            // shown as "−" followed by 40, and zero or above gets "+".
            var (expected, counted, diff) = _store.PosCloseTill(double.TryParse(CountedCash, out var c) ? c : 0);
            Status = $"Till closed. Expected {Money.Inr(expected)}, counted {Money.Inr(counted)} ({(diff >= 0 ? "+" : "−")}{Money.Inr(Math.Abs(diff))}).";
            CountedCash = "";
        }
        catch (Exception ex) { Status = ex.Message; }
        LoadPosState();
    }

    private void PosAdd(PosProduct p)
    {
        // Adding a product already in the cart adds one to that line's quantity; a new Sku starts
        // at quantity 1.
        var line = PosCart.FirstOrDefault(l => l.Sku == p.Sku);
        if (line is not null) line.Qty += 1;
        else PosCart.Add(new PosCartLine { Sku = p.Sku, Name = p.Name, Price = p.Price, GstRate = p.GstRate, Qty = 1 });
        RecalcPos();
    }

    /// <summary>
    /// A minus that takes Qty to 0 or below removes the line. For example, Qty 1 with delta -1
    /// gives 0 and the row is dropped.
    /// </summary>
    private void PosBump(PosCartLine l, int delta)
    {
        l.Qty += delta;
        if (l.Qty <= 0) PosCart.Remove(l);
        RecalcPos();
    }

    /// <summary>
    /// Sums each line's base and tax from PosCalc.Line, writes each line's own total, then rebuilds
    /// the footer. An empty cart gives GST and Total of zero.
    /// </summary>
    private void RecalcPos()
    {
        double subtotal = 0, tax = 0;
        foreach (var l in PosCart)
        {
            var (b, t, _) = PosCalc.Line(l.Price, l.Qty, l.GstRate, 0);
            l.LineTotalText = Money.Inr(b + t);
            subtotal += b; tax += t;
        }
        // Only the grand total is rounded to two places here; the per-line figures go to Money.Inr
        // as they are.
        PosTotalsText = $"GST {Money.Inr(tax)}    ·    Total  {Money.Inr(Math.Round(subtotal + tax, 2))}";
    }

    private void PosCharge()
    {
        // Stops with a message before any store call when the cart is empty.
        if (PosCart.Count == 0) { Status = "Add something to the sale first."; return; }
        try
        {
            // Each cart line goes to the store as (Sku, quantity as double), together with the
            // chosen pay mode and phone.
            var rcpt = _store.PosCheckout(PosCart.Select(l => (l.Sku, (double)l.Qty)).ToList(), PosPayMode, PosPhone, 0);
            // The cart and phone are cleared only after checkout returns, so a failed checkout
            // leaves the sale on screen; the pay mode stays selected.
            PosCart.Clear(); PosPhone = ""; RecalcPos();
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("        " + rcpt.ReceiptNo);
            // Keeps the first 19 characters of the receipt's Dt and replaces each T with a space.
            sb.AppendLine("   " + rcpt.Dt.Substring(0, 19).Replace("T", " "));
            sb.AppendLine("--------------------------------");
            // The item text is padded to 22 and then cut at 22, and the amount is right-aligned in
            // 10, so each row is 32 characters wide, the same as the dashed rules. Longer item
            // names are truncated.
            foreach (var l in rcpt.Lines) sb.AppendLine($"{(l.Item + " x" + ((int)l.Qty)).PadRight(22).Substring(0, 22)}{Money.Inr(l.Total).PadLeft(10)}");
            sb.AppendLine("--------------------------------");
            sb.AppendLine("Subtotal".PadRight(22) + Money.Inr(rcpt.Subtotal).PadLeft(10));
            sb.AppendLine("GST".PadRight(22) + Money.Inr(rcpt.Tax).PadLeft(10));
            sb.AppendLine($"TOTAL ({rcpt.PayMode})".PadRight(22) + Money.Inr(rcpt.Total).PadLeft(10));
            sb.AppendLine(); sb.AppendLine("  Saved offline — syncs later");
            PosReceiptText = sb.ToString();
            Status = "Charged " + Money.Inr(rcpt.Total) + " — " + rcpt.ReceiptNo;
        }
        catch (Exception ex) { Status = ex.Message; }
        // Refreshes the till totals, pending count and recent receipts whether or not the charge
        // succeeded.
        LoadPosState();
    }
    // --- Voucher entry form -----------------------------------------------
    public ObservableCollection<Ledger> LedgerList { get; } = new();
    public ObservableCollection<LedgerGroup> GroupList { get; } = new();
    public ObservableCollection<string> LedgerNames { get; } = new();
    public ObservableCollection<VoucherRow> DayBookRows { get; } = new();
    public ObservableCollection<TrialRow> TrialRows { get; } = new();
    public ObservableCollection<StmtLine> BsLiabilities { get; } = new();
    public ObservableCollection<StmtLine> BsAssets { get; } = new();
    public ObservableCollection<StmtLine> PlExpenses { get; } = new();
    public ObservableCollection<StmtLine> PlIncome { get; } = new();
    /// <summary>
    /// Entry rows of the voucher form; NewLine and RemoveLine keep at least one row present.
    /// </summary>
    public ObservableCollection<EntryRowVM> Lines { get; } = new();

    public string[] VoucherTypes { get; } = { "Payment", "Receipt", "Contra", "Journal", "Sales", "Purchase", "Debit Note", "Credit Note" };
    public string[] OpeningTypes { get; } = { "Dr", "Cr" };

    private string _voucherType = "Payment";
    public string VoucherType { get => _voucherType; set => Set(ref _voucherType, value); }
    private DateTime _voucherDate = DateTime.Today;
    public DateTime VoucherDate { get => _voucherDate; set => Set(ref _voucherDate, value); }
    private string _voucherNo = "";
    public string VoucherNo { get => _voucherNo; set => Set(ref _voucherNo, value); }
    private string _party = "";
    public string Party { get => _party; set => Set(ref _party, value); }
    private string _narration = "";
    public string Narration { get => _narration; set => Set(ref _narration, value); }

    private string _newLedgerName = "";
    public string NewLedgerName { get => _newLedgerName; set => Set(ref _newLedgerName, value); }
    private string _newLedgerGroup = "Sundry Debtors";
    public string NewLedgerGroup { get => _newLedgerGroup; set => Set(ref _newLedgerGroup, value); }
    private double _newLedgerOpening;
    public double NewLedgerOpening { get => _newLedgerOpening; set => Set(ref _newLedgerOpening, value); }
    private string _newLedgerOpeningType = "Dr";
    public string NewLedgerOpeningType { get => _newLedgerOpeningType; set => Set(ref _newLedgerOpeningType, value); }
    private string _newLedgerGstin = "";
    public string NewLedgerGstin { get => _newLedgerGstin; set => Set(ref _newLedgerGstin, value); }

    private string _status = "";
    public string Status { get => _status; set => Set(ref _status, value); }
    private string _balanceText = "Dr 0.00 = Cr 0.00";
    public string BalanceText { get => _balanceText; set => Set(ref _balanceText, value); }
    private bool _isBalanced;
    public bool IsBalanced { get => _isBalanced; set => Set(ref _isBalanced, value); }

    private string _companyName = "My Company";
    public string CompanyName { get => _companyName; set => Set(ref _companyName, value); }
    private string _syncStatus = "Offline";
    public string SyncStatus { get => _syncStatus; set => Set(ref _syncStatus, value); }
    private int _pending;
    /// <summary>
    /// PendingText is derived from this value, so its change is raised too.
    /// </summary>
    public int Pending { get => _pending; set { if (Set(ref _pending, value)) OnPropertyChanged(nameof(PendingText)); } }
    public string PendingText => Pending == 0 ? "All synced" : $"{Pending} pending sync";

    private string _trialTotals = "";
    public string TrialTotals { get => _trialTotals; set => Set(ref _trialTotals, value); }
    private string _bsSummary = "";
    public string BsSummary { get => _bsSummary; set => Set(ref _bsSummary, value); }
    private string _plSummary = "";
    public string PlSummary { get => _plSummary; set => Set(ref _plSummary, value); }

    public ICommand RefreshCommand { get; }
    public ICommand SaveVoucherCommand { get; }
    public ICommand AddLineCommand { get; }
    public ICommand RemoveLineCommand { get; }
    public ICommand SaveLedgerCommand { get; }
    public ICommand SyncCommand { get; }
    public ICommand SwitchCompanyCommand { get; }
    public ICommand CreateCompanyCommand { get; }
    // --- Multi-company -----------------------------------------------------
    public ObservableCollection<CompanyRegistry.Company> Companies { get; } = new();

    /// <summary>
    /// Read from the registry on each access, so RefreshCompanies raises its change by hand.
    /// </summary>
    public string ActiveCompanyName => _registry.Active.Name;
    public CompanyRegistry.Company SelectedCompany
    {
        get => _registry.Active;
        // Null, or the company already active, does nothing; any other choice triggers a full
        // switch.
        set { if (value is not null && value.Id != _registry.Active.Id) SwitchCompany(value.Id); }
    }

    private string _newCompanyName = "";
    public string NewCompanyName { get => _newCompanyName; set => Set(ref _newCompanyName, value); }

    /// <summary>
    /// Opens the store at the registry's active database path and builds a sync engine on it,
    /// replacing the previous pair. It does not reload data, so callers follow it with RefreshAll.
    /// </summary>
    private void LoadActiveCompany()
    {
        _store = new LocalStore(_registry.ActiveDbPath);
        _sync = new SyncEngine(_store, _api);
        RefreshCompanies();
    }

    private void RefreshCompanies()
    {
        Companies.Clear();
        foreach (var c in _registry.Companies) Companies.Add(c);
        OnPropertyChanged(nameof(ActiveCompanyName));
        OnPropertyChanged(nameof(SelectedCompany));
    }

    /// <summary>
    /// Picking the company that is already active returns at once and skips the reload.
    /// </summary>
    private void SwitchCompany(string id)
    {
        if (id == _registry.Active.Id) return;
        _registry.SetActive(id);
        LoadActiveCompany();
        RefreshAll();
        // Set after RefreshAll, because RefreshAll overwrites Status with the record counts.
        Status = $"Switched to '{_registry.Active.Name}'.";
    }

    private void CreateCompany()
    {
        // A blank or whitespace-only name is refused before the registry is touched.
        var name = NewCompanyName?.Trim();
        if (string.IsNullOrEmpty(name)) { Status = "Enter a company name."; return; }
        _registry.Create(name);
        NewCompanyName = "";
        // Reopens whatever the registry now reports as active, so the store follows the result of
        // Create.
        LoadActiveCompany();
        RefreshAll();
        Status = $"Created '{name}'. It's now the active company.";
    }

    /// <summary>
    /// The day book opens on the last three months; changing either bound reloads it.
    /// </summary>
    private DateTime _fromDate = DateTime.Today.AddMonths(-3);
    public DateTime FromDate { get => _fromDate; set { if (Set(ref _fromDate, value)) LoadDayBook(); } }
    private DateTime _toDate = DateTime.Today;
    public DateTime ToDate { get => _toDate; set { if (Set(ref _toDate, value)) LoadDayBook(); } }

    private string? _statementLedger;
    /// <summary>
    /// Choosing a ledger reloads its statement, and clearing the choice empties the rows and
    /// summary.
    /// </summary>
    public string? StatementLedger { get => _statementLedger; set { if (Set(ref _statementLedger, value)) LoadStatement(); } }
    public ObservableCollection<LedgerStmtRow> StatementRows { get; } = new();
    private string _statementSummary = "";
    public string StatementSummary { get => _statementSummary; set => Set(ref _statementSummary, value); }

    /// <summary>
    /// Reloads every list and report from the current _store, then sets Pending and a count summary
    /// in Status. Callers that want their own message must set Status after calling this.
    /// </summary>
    public void RefreshAll()
    {
        CompanyName = _registry.Active.Name;
        LedgerList.Clear();
        foreach (var l in _store.Ledgers()) LedgerList.Add(l);
        GroupList.Clear();
        foreach (var g in _store.Groups()) GroupList.Add(g);
        LedgerNames.Clear();
        foreach (var n in _store.LedgerNames()) LedgerNames.Add(n);
        LoadDayBook();
        LoadTrial();
        LoadStatements();
        LoadPosState();
        var totals = _store.Counts();
        Pending = (int)totals.Pending;
        Status = $"{totals.Ledgers} ledgers · {totals.Vouchers} vouchers · {totals.Groups} groups";
    }

    private void LoadStatements()
    {
        // Balance sheet
        var bs = _store.BalanceSheet();
        BsLiabilities.Clear();
        foreach (var x in bs.Left) BsLiabilities.Add(x);
        BsAssets.Clear();
        foreach (var x in bs.Right) BsAssets.Add(x);
        // The difference shown is LeftTotal minus RightTotal, and it appears only when the store
        // reports the sheet as unbalanced.
        BsSummary = $"Total  {Money.Inr(bs.Total)}    {(bs.Balanced ? "✓ balanced" : "✗ difference " + Money.Inr(bs.LeftTotal - bs.RightTotal))}";

        // P&L
        var pl = _store.ProfitAndLoss();
        PlExpenses.Clear();
        foreach (var x in pl.Left) PlExpenses.Add(x);
        PlIncome.Clear();
        foreach (var x in pl.Right) PlIncome.Add(x);
        // A negative Net is shown as a positive loss; for example, Net -1200 reads "Net Loss" with
        // 1200. Exactly zero reads "Break-even".
        var result = pl.Net > 0 ? $"Net Profit {Money.Inr(pl.Net)}" : pl.Net < 0 ? $"Net Loss {Money.Inr(-pl.Net)}" : "Break-even";
        PlSummary = $"{result}    ·    Total  {Money.Inr(pl.Total)}";
    }

    private void LoadDayBook()
    {
        DayBookRows.Clear();
        // Dates go to the store as yyyy-MM-dd strings.
        foreach (var v in _store.DayBook(FromDate.ToString("yyyy-MM-dd"), ToDate.ToString("yyyy-MM-dd")))
            DayBookRows.Add(v);
    }

    private void LoadTrial()
    {
        TrialRows.Clear();
        double dr = 0, cr = 0;
        foreach (var t in _store.TrialBalance()) { TrialRows.Add(t); dr += t.Debit; cr += t.Credit; }
        // Balanced means the Dr minus Cr difference rounds to zero at two places. For example, Dr
        // 500 and Cr 450 show "✗ DIFF 50.00".
        TrialTotals = $"Total   Dr {dr:N2}    Cr {cr:N2}    {(Math.Round(dr - cr, 2) == 0 ? "✓ balanced" : "✗ DIFF " + Math.Round(dr - cr, 2).ToString("N2"))}";
    }

    private void LoadStatement()
    {
        StatementRows.Clear();
        if (string.IsNullOrWhiteSpace(StatementLedger)) { StatementSummary = ""; return; }
        // The null-forgiving operator is backed by the blank check just above.
        var (opening, rows, closing) = _store.LedgerStatement(StatementLedger!);
        foreach (var r in rows) StatementRows.Add(r);
        StatementSummary = $"Opening {Signed(opening)}    ·    {rows.Count} entries    ·    Closing {Signed(closing)}";
    }

    /// <summary>
    /// The sign chooses the side: 1500 formats as "1,500.00 Dr" under a culture that groups
    /// thousands with commas, -250 as "250.00 Cr", and zero counts as Dr.
    /// </summary>
    private static string Signed(double v) => v >= 0 ? $"{v:N2} Dr" : $"{-v:N2} Cr";

    // --- Entry lines ------------------------------------------------------
    public void NewLine()
    {
        var row = new EntryRowVM();
        // Hooks the row's edits so that any change to its ledger, debit or credit re-totals the
        // form.
        row.Changed += RecomputeBalance;
        Lines.Add(row);
        RecomputeBalance();
    }

    private void RemoveLine(EntryRowVM? row)
    {
        if (row is not null && Lines.Contains(row)) { Lines.Remove(row); RecomputeBalance(); }
        // Runs even when the row was not found, so the form never stays with zero entry rows.
        if (Lines.Count == 0) NewLine();
    }

    /// <summary>
    /// Totals every entry row's debit and credit. A voucher counts as balanced only if the two
    /// match to two places and there is a non-zero amount; all-zero rows give Dr 0 = Cr 0, which is
    /// not balanced.
    /// </summary>
    public void RecomputeBalance()
    {
        double dr = Lines.Sum(l => l.Debit);
        double cr = Lines.Sum(l => l.Credit);
        BalanceText = $"Dr {dr:N2} = Cr {cr:N2}";
        // Round-tripped to 2dp to dodge binary floating-point drift (95 - 30 - 65 !== 0).
        IsBalanced = Math.Round(dr - cr, 2) == 0 && Math.Round(dr, 2) > 0;
    }

    // --- Commands ---------------------------------------------------------
    private void SaveVoucher()
    {
        try
        {
            // Text fields that are blank become null, and only rows with a ledger and a non-zero
            // debit or credit are kept. For example, three rows where one has no ledger give a
            // two-line draft.
            var draft = new VoucherDraft
            {
                VoucherType = VoucherType,
                VoucherNo = string.IsNullOrWhiteSpace(VoucherNo) ? null : VoucherNo.Trim(),
                Date = VoucherDate.ToString("yyyy-MM-dd"),
                Party = string.IsNullOrWhiteSpace(Party) ? null : Party.Trim(),
                Narration = string.IsNullOrWhiteSpace(Narration) ? null : Narration.Trim(),
                Lines = Lines.Where(l => !string.IsNullOrWhiteSpace(l.Ledger) && (l.Debit != 0 || l.Credit != 0))
                             .Select(l => new EntryDraft
                             {
                                 Ledger = l.Ledger.Trim(),
                                 Debit = l.Debit,
                                 Credit = l.Credit,
                                 Narration = l.Narration,
                             })
                             .ToList(),
            };

            // The check counts the kept lines only, after the blank rows have been filtered out.
            if (draft.Lines.Count < 2) { Status = "Add at least two ledger lines (a debit and a credit)."; return; }
            _store.SaveVoucher(draft);
            RefreshAll();
            // Written after RefreshAll so the save message replaces the count summary.
            Status = $"Saved {draft.VoucherType} voucher ({draft.Lines.Count} lines). Stored offline.";

            // The type and date stay as they were for the next voucher; the other fields and rows
            // reset to one blank line.
            VoucherNo = "";
            Party = "";
            Narration = "";
            Lines.Clear();
            NewLine();
        }
        catch (Exception ex) { Status = ex.Message; }
    }

    private void SaveLedger()
    {
        try
        {
            // A whitespace-only name is refused before any store call.
            if (string.IsNullOrWhiteSpace(NewLedgerName)) { Status = "Ledger name is required."; return; }
            _store.UpsertLedger(NewLedgerName.Trim(), NewLedgerGroup, NewLedgerOpening,
                NewLedgerOpeningType, NewLedgerGstin?.Trim() ?? "", "");
            RefreshAll();
            // Uses NewLedgerName before the next line clears it. Group and opening type are left
            // as they were for the next ledger.
            Status = $"Ledger '{NewLedgerName}' saved offline.";
            NewLedgerName = "";
            NewLedgerOpening = 0;
            NewLedgerGstin = "";
        }
        catch (Exception ex) { Status = ex.Message; }
    }


    /// <summary>
    /// Import a Tally backup XML straight into the local store.
    /// </summary>
    public ImportOutcome ImportTallyXml(string path)
    {
        try
        {
            // A read failure and an import failure both land in the catch below, which returns Ok
            // false with an empty error list.
            var xml = File.ReadAllText(path);
            var res = TallyXmlImport.Import(_store, xml);
            RefreshAll();
            // The skipped count appears only when it is above zero.
            var msg = $"Imported {res.Ledgers} ledgers, {res.Vouchers} vouchers, {res.Groups} groups" +
                      (res.Skipped > 0 ? $" ({res.Skipped} skipped)" : "") + ".";
            Status = msg;
            return new ImportOutcome(true, msg, res.Errors);
        }
        catch (Exception ex)
        {
            Status = ex.Message;
            return new ImportOutcome(false, ex.Message, new List<string>());
        }
    }


    /// <summary>
    /// Checks reachability first; when offline, nothing is pushed and the local queue is left as it
    /// is. A sync that reports an Error still leaves the status at Online, because the server was
    /// reached.
    /// </summary>
    public async Task SyncNowAsync()
    {
        SyncStatus = "Checking…";
        var online = await _sync.IsOnlineAsync();
        if (!online) { SyncStatus = "Offline"; Status = "No connection — changes stay queued and will sync later."; return; }

        SyncStatus = "Syncing…";
        var r = await _sync.SyncAsync();
        // Reloads after the sync so that pulled ledgers and the new pending count show before the
        // message is set.
        RefreshAll();
        if (r.Error is not null)
        {
            SyncStatus = "Online";
            Status = "Sync: " + r.Error;
        }
        else
        {
            SyncStatus = "Online";
            Status = $"Synced — pushed {r.Pushed} ({r.PushedVouchers} vouchers), pulled {r.PulledLedgers} ledgers.";
        }
    }

    /// <summary>
    /// Sets only the online indicator and treats any exception from the check as Offline.
    /// </summary>
    public async Task ProbeConnectivityAsync()
    {
        try { var online = await _sync.IsOnlineAsync(); SyncStatus = online ? "Online" : "Offline"; }
        catch { SyncStatus = "Offline"; }
    }
}

/// <summary>
/// Outcome of ImportTallyXml: whether it succeeded, the user-facing message, and per-item errors,
/// which are empty on failure.
/// </summary>
public sealed record ImportOutcome(bool Ok, string Message, List<string> Errors);

/// <summary>
/// One editable voucher line. Changes to Ledger, Debit or Credit raise Changed, but Narration does
/// not, since it plays no part in the balance.
/// </summary>
public sealed class EntryRowVM : ObservableObject
{
    private string _ledger; public string Ledger { get => _ledger; set { if (Set(ref _ledger, value)) Changed?.Invoke(); } }
    private double _debit;  public double Debit  { get => _debit;  set { if (Set(ref _debit, value)) Changed?.Invoke(); } }
    private double _credit; public double Credit { get => _credit; set { if (Set(ref _credit, value)) Changed?.Invoke(); } }
    private string _narration; public string Narration { get => _narration; set => Set(ref _narration, value); }
    public event Action? Changed;
}
