/*
 * Treats a non-null product as priced when flagged, locked or positive-priced.
 */
namespace MelreVo;

public static class ProductPricePolicy
{
    public static bool IsConfigured(ProductSummary product)
    {
        // A zero price still counts when either flag is set.
        return product is not null && (product.PriceConfigured || product.Price > 0m || product.PriceLocked);
    }
}
