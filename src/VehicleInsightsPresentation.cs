/*
 * Condenses a prior visit's recommendations and private comments into a snapshot and decides
 * whether to show it. Build drops recommendations with blank labels, trims keys and labels, and
 * keeps the first of any labels that match case-insensitively. A fingerprint joins the visit id,
 * date, recommendation pairs and comments with control-character separators. ShouldOpen opens a
 * snapshot that has content unless its fingerprint matches the dismissed one, so a dismissal lasts
 * only until the content changes.
 */
using System.Globalization;

namespace MelreVo;

/// <summary>
/// A vehicle's settled prior-visit memory. A history opened for another visit produces a different snapshot.
/// </summary>
public sealed record VehicleInsightsSnapshot(
    int VisitOrderId,
    string VisitDate,
    IReadOnlyList<OrderRecommendationResult> Recommendations,
    string PrivateComments,
    string Fingerprint)
{
    public bool HasRecommendations => Recommendations.Count > 0;
    public bool HasPrivateComments => !string.IsNullOrWhiteSpace(PrivateComments);
    public bool HasContent => HasRecommendations || HasPrivateComments;
}

public static class VehicleInsightsPresentation
{
    public static VehicleInsightsSnapshot Build(OrderSummary visit, VehicleOrderDetailResult detail)
    {
        var recommendations = (detail.Recommendations ?? Array.Empty<OrderRecommendationResult>())
            .Where(item => !string.IsNullOrWhiteSpace(item.ItemLabel))
            .Select(item => new OrderRecommendationResult(item.ItemKey.Trim(), item.ItemLabel.Trim()))
            .DistinctBy(item => item.ItemLabel, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        var comments = (detail.PrivateComments ?? "").Trim();
        // Date precedence: the detail's closed date, then the visit's closed date, then the visit
        // date, then the literal "Previous visit".
        var visitDate = FirstNonBlank(detail.ClosedAt, visit.ClosedAt, visit.Date, "Previous visit");
        var fingerprint = string.Join(
            '\u001F',
            visit.Id.ToString(CultureInfo.InvariantCulture),
            visitDate,
            string.Join('\u001E', recommendations.Select(item => item.ItemKey + "=" + item.ItemLabel)),
            comments);
        return new VehicleInsightsSnapshot(visit.Id, visitDate, recommendations, comments, fingerprint);
    }

    /// <summary>
    /// A null dismissed fingerprint never equals a built fingerprint, so any snapshot with content
    /// opens.
    /// </summary>
    public static bool ShouldOpen(VehicleInsightsSnapshot snapshot, string? dismissedFingerprint)
        => snapshot.HasContent && !string.Equals(snapshot.Fingerprint, dismissedFingerprint, StringComparison.Ordinal);

    private static string FirstNonBlank(params string?[] values) => values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim() ?? "";
}
