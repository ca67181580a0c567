namespace MelreVo;

/// <summary>
/// Pure oil-filter presentation rules. Once verified rows exist for a vehicle,
/// the picker shows only those rows instead of unverified fallbacks.
/// </summary>
public static class OilFilterFitmentPresentation
{
    /// <summary>
    /// Without vehicle context, or with no verified rows, the input list is returned as is.
    /// </summary>
    public static IReadOnlyList<ProductSummary> VisibleProducts(
        IReadOnlyList<ProductSummary> products,
        bool hasVehicleFitmentContext) =>
        hasVehicleFitmentContext && products.Any(product => product.FitmentVerified)
            ? products.Where(product => product.FitmentVerified).ToArray()
            : products;

    /// <summary>
    /// The message depends only on whether any product is verified, not on vehicle context.
    /// </summary>
    public static string VehicleFitmentMessage(
        IReadOnlyList<ProductSummary> products) =>
        products.Any(product => product.FitmentVerified)
            ? "Showing verified oil-filter matches for this vehicle."
            : "No verified oil-filter specification was available. Review the fallback filters manually.";
}
