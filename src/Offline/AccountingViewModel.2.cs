using System;
using System.Collections.Generic;
using FiniteSuite.Core;

namespace QualaVel.Offline;

public sealed record ImportOutcome(bool Ok, string Message, List<string> Errors);

public sealed class EntryRowVM : ObservableObject
{
    /// <summary>
    /// Changed fires only when Set reports a real change, and only for Ledger, Debit and Credit.
    /// Narration edits never raise it.
    /// </summary>
    private string _ledger; public string Ledger { get => _ledger; set { if (Set(ref _ledger, value)) Changed?.Invoke(); } }
    private double _debit;  public double Debit  { get => _debit;  set { if (Set(ref _debit, value)) Changed?.Invoke(); } }
    private double _credit; public double Credit { get => _credit; set { if (Set(ref _credit, value)) Changed?.Invoke(); } }
    private string _narration; public string Narration { get => _narration; set => Set(ref _narration, value); }
    public event Action? Changed;
}
