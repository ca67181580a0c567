/*
 * Sorts oil products into four supply-type strings. Free text is matched against known aliases,
 * and when a product's own field gives no match, its Id is matched against known prefixes instead.
 * Label and Rank pass any input through Normalize first, then map the result to display text or a
 * sort order.
 */
namespace MelreVo
{
    /// <summary>
    /// First-party source taxonomy for oil fitments.
    /// </summary>
    public static class OilSupplyTypePolicy
    {
        public const string Bottled = "bottled";
        public const string Bulk = "bulk";
        public const string CustomerProvided = "customer_provided";
        public const string Unknown = "unknown";

        public static string Normalize(string value)
        {
            var normalized = value?.Trim().ToLowerInvariant();
            // Null input stays null here and falls to the discard, so it returns Unknown; "
            // Non-Bottled " becomes "non-bottled" and maps to Bulk.
            return normalized switch
            {
                Bottled => Bottled,
                Bulk or "non_bottled" or "non-bottled" => Bulk,
                CustomerProvided or "customer-provided" => CustomerProvided,
                _ => Unknown
            };
        }

        public static string FromProduct(ProductSummary product)
        {
            string normalized = Normalize(product.OilSupplyType);
            // An empty or unrecognised OilSupplyType on the product falls back to classifying its
            // Id.
            return normalized != Unknown ? normalized : FromProductReference(product.Id);
        }

        public static string FromProductReference(string productReference)
        {
            string id = (productReference ?? string.Empty).Trim().ToLowerInvariant();
            if (id == "customer-provided-oil") return CustomerProvided;
            // These Bulk prefixes also begin with "oil-", so they must be checked before the
            // generic "oil-" Bottled rule below.
            if (id.StartsWith("oil-offering-", System.StringComparison.Ordinal) ||
                id.StartsWith("oil-fitment-dexos-", System.StringComparison.Ordinal) ||
                id.StartsWith("oil-type-", System.StringComparison.Ordinal)) return Bulk;
            if (id.StartsWith("owner-oil-", System.StringComparison.Ordinal) ||
                id.StartsWith("oil-", System.StringComparison.Ordinal)) return Bottled;
            return Unknown;
        }

        public static string Label(string supplyType)
            => Normalize(supplyType) switch
            {
                Bottled => "Bottled Oil",
                Bulk => "Bulk / Non-bottled Oil",
                CustomerProvided => "Customer-provided Oil",
                _ => "Unclassified Oil"
            };

        /// <summary>
        /// Normalize returns only the four constants, so the discard catches only CustomerProvided,
        /// which ranks after Unknown.
        /// </summary>
        public static int Rank(string supplyType)
            => Normalize(supplyType) switch
            {
                Bottled => 10,
                Bulk => 20,
                Unknown => 30,
                _ => 40
            };
    }
}
