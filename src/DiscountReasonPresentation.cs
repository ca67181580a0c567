using System.Text.RegularExpressions;

namespace MelreVo;

public static class DiscountReasonPresentation
{
    /// <summary>
    /// The store's discount reasons: spaces collapsed, blanks dropped and each kept once (ignoring
    /// case), in the store's order.
    /// </summary>
    public static IReadOnlyList<string> Normalize(IEnumerable<string>? reasons) =>
        (reasons ?? [])
            .Select(reason => Regex.Replace(reason ?? "", @"\s+", " ").Trim())
            .Where(reason => reason.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

    /// <summary>
    /// A discount picks its reason from the store's list when there is one; a coupon, or a store
    /// without reasons, takes a typed reason.
    /// </summary>
    public static bool UseDropdown(string? mode, IReadOnlyList<string> reasons) =>
        string.Equals((mode ?? "").Trim(), "discount", StringComparison.OrdinalIgnoreCase) && reasons.Count > 0;
}
