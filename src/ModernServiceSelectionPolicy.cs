/*
 * Reports whether a service card already appears on the invoice by testing each line for a title,
 * special-case, category or custom-reference match; null arguments throw.
 */
namespace MelreVo;

public static class ModernServiceSelectionPolicy
{
    public static bool IsAdded(ActionCard card, IEnumerable<InvoiceLine> invoiceLines)
    {
        ArgumentNullException.ThrowIfNull(card);
        ArgumentNullException.ThrowIfNull(invoiceLines);

        var title = card.Title.Trim();
        var cardCategory = NativePrefetchService.NormalizeServiceCategory(card.Id);
        // For custom category cards the expected reference is "custom-service-root-" plus the
        // normalized category; otherwise it stays empty and can never match.
        var customReference = card.CustomServiceCategory && cardCategory.Length > 0 ? $"custom-service-root-{cardCategory}" : "";
        // A line whose display name contains a non-empty title matches first; otherwise "Oil
        // Change" wants oil in category or name without "filter" in the name, "Shop Service Fee"
        // defers to InvoiceLinePolicy, and other titles compare normalized categories or the
        // reference.
        return invoiceLines.Any(line =>
            title.Length > 0 && line.DisplayName.Contains(title, StringComparison.OrdinalIgnoreCase) ||
            (title.Equals("Oil Change", StringComparison.OrdinalIgnoreCase)
                ? (line.Category.Contains("oil", StringComparison.OrdinalIgnoreCase) ||
                   line.DisplayName.Contains("oil", StringComparison.OrdinalIgnoreCase)) &&
                  !line.DisplayName.Contains("filter", StringComparison.OrdinalIgnoreCase)
                : title.Equals("Shop Service Fee", StringComparison.OrdinalIgnoreCase)
                    ? InvoiceLinePolicy.IsShopServiceFeeLine(line)
                    : cardCategory.Length > 0 &&
                      string.Equals(NativePrefetchService.NormalizeServiceCategory(line.Category), cardCategory, StringComparison.OrdinalIgnoreCase) ||
                      customReference.Length > 0 &&
                      string.Equals(line.ProductReference, customReference, StringComparison.OrdinalIgnoreCase)));
    }
}
