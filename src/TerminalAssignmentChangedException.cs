using System.Net;

namespace MelreVo;

/// <summary>
/// Indicates that the selected Dejavoo profile is no longer assigned to the
/// signed-in store. The terminal may say that the requested amount is still
/// pending, but PitPay rejected the dispatch. Treat that condition as
/// definitive; recovery lookups can still find an older assigned attempt but
/// must never convert the mismatched card into an approval.
/// </summary>
public sealed class TerminalAssignmentChangedException : InvalidOperationException
{
    /// <summary>
    /// Matched case-insensitively as a substring, so surrounding server wording can vary without
    /// breaking detection.
    /// </summary>
    private const string AssignmentRejectionText = "selected payment terminal is not assigned to this store";

    public TerminalAssignmentChangedException(string message)
        : base(string.IsNullOrWhiteSpace(message)
            ? "The selected payment terminal is no longer assigned to this store."
            : message.Trim())
    {
    }

    /// <summary>
    /// Requires both HTTP 422 and the rejection text. A 422 without the text, or the text under
    /// another status, does not match.
    /// </summary>
    public static bool Matches(HttpStatusCode statusCode, string message) =>
        statusCode == HttpStatusCode.UnprocessableEntity &&
        !string.IsNullOrWhiteSpace(message) &&
        message.Contains(AssignmentRejectionText, StringComparison.OrdinalIgnoreCase);
}
