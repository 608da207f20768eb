/*
 * One point-of-sale cart line; only Qty and LineTotalText are set through the base Set helper, and
 * the rest are plain auto-properties.
 */
using FiniteSuite.Core;

namespace QualaVel.Offline;

public sealed class PosCartLine : ObservableObject
{
    public string Sku { get; set; } = "";
    public string Name { get; set; } = "";
    public double Price { get; set; }
    public double GstRate { get; set; }
    private int _qty; public int Qty { get => _qty; set => Set(ref _qty, value); }
    private string _lineTotalText = ""; public string LineTotalText { get => _lineTotalText; set => Set(ref _lineTotalText, value); }
}
