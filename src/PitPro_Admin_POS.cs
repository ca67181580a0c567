/*
 * Immutable result records for point-of-sale admin operations, most pairing an outcome flag or
 * value with a message.
 */
using System.Collections.Generic;

namespace MelreVo;

/// <summary>
/// When omitted, SentAt is an empty string and SentCount is zero.
/// </summary>
public sealed record ReceiptEmailResult(bool Ok, string Message, string Email, string SentAt = "", int SentCount = 0);
public sealed record AutoPrintReceiptResult(bool Enabled, string Message);
public sealed record OilSelectionSequenceResult(string OilSelectionSequence, string Message);
public sealed record OrderReceiptNotesResult(bool Ok, string Message, string ReceiptNotes);
/// <summary>
/// Recommendations defaults to null, not an empty list, so readers must check for null.
/// </summary>
public sealed record OrderCloseoutResult(bool Ok, string Message, string ReceiptNotes, IReadOnlyList<OrderInspectionResult> InspectionResults, string PrivateComments = "", IReadOnlyList<OrderRecommendationResult>? Recommendations = null);
public sealed record FeedbackResult(bool Ok, string Message);
public sealed record FeedbackThreadsResult(IReadOnlyList<FeedbackThreadSummary> Threads, int UnreadCount);
