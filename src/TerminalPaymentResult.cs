namespace MelreVo;

/// <summary>
/// One answer from a payment terminal request. AttemptId 0 means the attempt is not known yet,
/// so the next poll looks it up by request key. Card details, the surcharge split and
/// RecoveredPriorAttempt default to empty, zero and false.
/// </summary>
public sealed record TerminalPaymentResult(
    bool Ok,
    int AttemptId,
    string Status,
    decimal Amount,
    string Message,
    string Reference,
    string AuthCode,
    int TerminalId,
    string TerminalName,
    string CardBrand = "",
    string AccountLast4 = "",
    string TerminalPaymentType = "",
    decimal BaseAmount = 0m,
    decimal SurchargeAmount = 0m,
    decimal SurchargePercent = 0m,
    bool RecoveredPriorAttempt = false);
