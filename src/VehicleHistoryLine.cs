namespace MelreVo;

/// <summary>
/// One saved item line of a vehicle's service history: date, item, invoice and amount, with the
/// category, quantity, viscosity and product reference that let a past oil or filter be offered
/// again. Text defaults to "", the odometer to null.
/// </summary>
public sealed record VehicleHistoryLine
{
    public string Date { get; init; } = "";
    public string Item { get; init; } = "";
    public string InvoiceNumber { get; init; } = "";
    public decimal Amount { get; init; }
    public string Category { get; init; } = "";
    public decimal Quantity { get; init; }
    public string Viscosity { get; init; } = "";
    public string ProductReference { get; init; } = "";
    public int? Odometer { get; init; }
}

/// <summary>
/// One completed order in the vehicle history grid, with its item lines; AmountText is already
/// formatted for display.
/// </summary>
public sealed record VehicleHistoryOrderRow(
    string InvoiceNumber,
    string Date,
    string AmountText,
    IReadOnlyList<VehicleHistoryLine> Lines);
