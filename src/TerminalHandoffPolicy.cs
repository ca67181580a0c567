/*
 * Supports sending terminal payments around a handoff: an exception for a terminal that is no
 * longer assigned to the store, records for progress and wait outcomes, and a rule deciding
 * whether a send may proceed after a handoff.
 */
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MelreVo;

public sealed class TerminalAssignmentChangedException : InvalidOperationException
{
    private const string AssignmentRejectionText =
        "selected payment terminal is not assigned to this store";

    /// <summary>
    /// A null or whitespace message is replaced by a default sentence; any other message is
    /// trimmed.
    /// </summary>
    public TerminalAssignmentChangedException(string message) : base(
        string.IsNullOrWhiteSpace(message)
            ? "The selected payment terminal is no longer assigned to this store."
            : message.Trim())
    {
    }

    /// <summary>
    /// Requires both status 422 and a message containing the rejection phrase, ignoring case; a 422
    /// with other text does not match.
    /// </summary>
    public static bool Matches(HttpStatusCode statusCode, string? message) =>
        statusCode == HttpStatusCode.UnprocessableEntity &&
        !string.IsNullOrWhiteSpace(message) &&
        message.Contains(AssignmentRejectionText, StringComparison.OrdinalIgnoreCase);
}

public sealed record TerminalPaymentProgress(
    TerminalPaymentProgressStage Stage,
    string TerminalName,
    string Message);

public sealed record TerminalPaymentWaitResult(
    TerminalPaymentResult Payment,
    bool TimedOut,
    bool NeedsVerification = false);

public static class TerminalHandoffPolicy
{
    /// <summary>
    /// All three must hold: the handoff reattached, the server order id is positive (null or 0
    /// fails), and the snapshots compare equal with ==.
    /// </summary>
    public static bool CanSendAfterHandoff(
        bool reattached,
        int? serverOrderId,
        PaymentCalculationSnapshot before,
        PaymentCalculationSnapshot after) =>
        reattached && serverOrderId.HasValue && serverOrderId.Value > 0 && before == after;
}
