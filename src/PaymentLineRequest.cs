namespace MelreVo;

/// <summary>
/// One tender sent with an order close. Terminal, fleet and card fields default to null, empty
/// and zero, so a plain cash or manual tender needs only the first five values.
/// </summary>
public sealed record PaymentLineRequest(
    int? PaymentMethodId,
    string PaymentMethod,
    string MethodType,
    decimal Amount,
    string Reference,
    int? TerminalId = null,
    bool IsOffline = false,
    int? FleetAccountId = null,
    int? TerminalAttemptId = null,
    string CardBrand = "",
    decimal BaseAmount = 0m,
    decimal SurchargeAmount = 0m,
    string TerminalPaymentType = "")
{
    /// <summary>
    /// The method name as reports show it: a card tender with a known brand gets the brand
    /// appended, e.g. "Credit Card — VISA"; any other tender shows its trimmed method name.
    /// </summary>
    public string DisplayPaymentMethod =>
        string.Equals(MethodType?.Trim(), "card", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(CardBrand)
            ? (PaymentMethod ?? "").Trim() + " — " + CardBrand.Trim()
            : (PaymentMethod ?? "").Trim();
}

/// <summary>
/// One recorded payment of a closed order as the server returns it. Card fields are null for
/// tenders without a card; BaseAmount is the part before any card surcharge.
/// </summary>
public sealed record PaymentLineResult
{
    public decimal Amount { get; init; }
    public decimal BaseAmount { get; init; }
    public decimal SurchargeAmount { get; init; }
    public decimal SurchargePercent { get; init; }
    public string? Processor { get; init; }
    public string? CardBrand { get; init; }
    public string? AccountLast4 { get; init; }
    public string? AuthCode { get; init; }
}
