/*
 * Immutable payment-method record whose terminal link and display fields default to none or empty
 * strings.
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
