using System;
using System.Collections.Generic;
using System.Globalization;

namespace QualaVel.Offline;

// View / pure records of the offline store.

/// <summary>One line of a financial statement, with precomputed INR text for binding.</summary>
public sealed record StmtLine(string Name, double Amount)
{
    public string AmountText => Money.Inr(Amount);
}

/// <summary>Left/Right statement structure (P&amp;L, Balance Sheet) with the underlying totals.</summary>
public sealed record Financials(List<StmtLine> Left, List<StmtLine> Right, double Net,
                                double LeftTotal, double RightTotal)
{
    /// <summary>
    /// Rounding the difference to 2 places keeps floating-point residue, such as 0.004, from
    /// marking the statement unbalanced.
    /// </summary>
    public bool Balanced => Math.Round(LeftTotal - RightTotal, 2) == 0;
    public double Total => Math.Max(LeftTotal, RightTotal);
}

/// <summary>INR formatting for the offline views — Indian digit grouping (no rupee symbol).</summary>
public static class Money
{
    /// <summary>
    /// en-IN groups digits in lakhs, so 1234567.5 prints as "12,34,567.50".
    /// </summary>
    private static readonly CultureInfo In = CultureInfo.GetCultureInfo("en-IN");
    public static string Inr(double v) => v.ToString("#,##0.00", In);
}

/// <summary>Offline POS line arithmetic: base = price·qty less the discount
/// (clamped 0–50), GST computed on the discounted base. Pure/testable.</summary>
public static class PosCalc
{
    public static (double Base, double Tax, double Total) Line(double price, double qty,
                                                                double gstRate, double discPct)
    {
        var disc = Math.Clamp(discPct, 0, 50);
        // Discount outside 0–50 is clamped, and tax is taken on the already-rounded base. Example:
        // price 1000, qty 2, discount 60 becomes 50, so base 1000.00, 18% GST 180.00, total
        // 1180.00.
        var b = Math.Round(price * qty * (1 - disc / 100), 2);
        var t = Math.Round(b * gstRate / 100, 2);
        return (b, t, Math.Round(b + t, 2));
    }
}

public sealed record PosProduct(string Sku, string Name, string Category,
                                double Price, double GstRate, double Stock)
{
    public string PriceText => Money.Inr(Price);          // "1,200.00"
    /// <summary>
    /// The cast truncates fractional stock, so 2.7 shows as 2.
    /// </summary>
    public string Detail => $"{Sku} · GST {GstRate}% · {(int)Stock} in stock";
}
public sealed record PosTillRow(long Id, string OpenedAt, double OpeningCash, double CashSales, double TotalSales);
public sealed record PosReceiptLine(string Sku, string Item, double Qty, double Price,
                                    double GstRate, double Amount, double Tax, double Total);
