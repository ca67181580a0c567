/*
 * Immutable records carry support feedback threads, their messages and remote support session
 * state, with computed properties that turn raw fields into display text such as labels, counts
 * and unread badges.
 */
using System.Globalization;

namespace MelreVo;

public sealed record FeedbackThreadSummary(
    int Id,
    string Subject,
    string Category,
    string Status,
    string StatusLabel,
    string Priority,
    string LocationName,
    string LastMessage,
    string LastMessageAt,
    int MessageCount,
    int UnreadCount)
{
    /// <summary>
    /// Underscores become spaces before title-casing, so "billing_issue" shows as "Billing Issue";
    /// a blank category falls back to "Support".
    /// </summary>
    public string CategoryLabel
        => string.IsNullOrWhiteSpace(Category)
            ? "Support"
            : CultureInfo.InvariantCulture.TextInfo.ToTitleCase(Category.Replace('_', ' '));

    public string MessageCountText
        => MessageCount == 1 ? "1 message" : $"{MessageCount} messages";

    public bool HasUnread => UnreadCount > 0;

    /// <summary>
    /// Caps badge text: 150 unread shows "99+", while 99 shows "99".
    /// </summary>
    public string UnreadText => UnreadCount > 99 ? "99+" : UnreadCount.ToString(CultureInfo.InvariantCulture);
}

public sealed record FeedbackMessage(
    int Id,
    string SenderType,
    string SenderName,
    string Body,
    string CreatedAt)
{
    public bool IsSupport => string.Equals(SenderType, "siteadmin", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A "siteadmin" sender, in any case, always gets the fixed support label whatever its name;
    /// other blank names show "Store user".
    /// </summary>
    public string AuthorLabel => IsSupport ? "PitPro POS Support" : string.IsNullOrWhiteSpace(SenderName) ? "Store user" : SenderName;
}

public sealed record FeedbackThreadResult(
    FeedbackThreadSummary Thread,
    IReadOnlyList<FeedbackMessage> Messages);

/// <summary>
/// Callers may omit the last two arguments; the expiry then defaults to 60 seconds.
/// </summary>
public sealed record RemoteSupportStatus(
    bool Ok,
    int RequestId,
    string Status,
    bool Accepted,
    bool Sharing,
    bool Terminal,
    string Message,
    string ExpiresAt,
    long FrameSequence,
    string SupportAgentName,
    string ClientToken = "",
    int ExpiresInSeconds = 60);
