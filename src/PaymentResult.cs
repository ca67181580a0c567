using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace MelreVo;

/// <summary>
/// Payments is null when none are given, and PaymentStatus defaults to "approved" even when Ok is
/// false. ClosedAtUtc is null when the server did not report the close time, and Error when it
/// gave no error text.
/// </summary>
public sealed record PaymentResult(
    bool Ok, string Message, decimal Total, string PaymentMethod = "", string Reference = "",
    string AuthCode = "", string TerminalName = "", string TerminalStatus = "", string ProcessorReference = "",
    string PaymentStatus = "approved",
    IReadOnlyList<PaymentLineResult> Payments = null, string CashierName = "", string PitName = "", OrderIdentitySummary Identity = null,
    bool AutoEmailReceiptEnabled = false, bool AutoEmailReceiptSent = false,
    string AutoEmailReceiptEmail = "", string AutoEmailReceiptMessage = "",
    DateTimeOffset? ClosedAtUtc = null, string? Error = null
);
