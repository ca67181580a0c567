/*
 * Immutable payment-method summary whose trailing values default to false, null or empty strings
 * when omitted.
 */
namespace MelreVo;

public sealed record PaymentMethodSummary(
    int Id,
    string Name,
    string MethodType,
    bool IsActive,
    bool IsValor = false,
    int? DefaultTerminalId = null,
    string TerminalName = "",
    string TerminalStatus = "",
    string DisplayLabel = "");
