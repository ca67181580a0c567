using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace MelreVo;

/// <summary>
/// Result of creating or updating an order; the optional item fields stay null or empty unless a
/// single line was touched, so callers must check ItemId or Item before use.
/// </summary>
public sealed record OrderCreateResult(
    int OrderId,
    string OrderNumber,
    decimal Total,
    int? ItemId = null,
    string Message = "",
    string OpenedAt = "",
    decimal? ItemLineTotal = null,
    string InvoiceNumber = "",
    bool DiscountReset = false,
    InvoiceLine Item = null
);

/// <summary>
/// Payments is null when none are given, and PaymentStatus defaults to "approved" even when Ok is
/// false.
/// </summary>
public sealed record PaymentResult(
    bool Ok, string Message, decimal Total, string PaymentMethod = "", string Reference = "",
    string AuthCode = "", string TerminalName = "", string TerminalStatus = "", string ProcessorReference = "",
    string PaymentStatus = "approved",
    IReadOnlyList<PaymentLineResult> Payments = null, string CashierName = "", string PitName = "", OrderIdentitySummary Identity = null,
    bool AutoEmailReceiptEnabled = false, bool AutoEmailReceiptSent = false,
    string AutoEmailReceiptEmail = "", string AutoEmailReceiptMessage = ""
);
