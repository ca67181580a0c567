using System.Collections.Generic;
using System.Linq;

namespace MelreVo;

public static class OilFilterFitmentPresentation
{
    /// <summary>
    /// Vehicle-specific oil-filter searches show only verified matches when any exist.
    /// Otherwise, and for global/manual searches, all products are returned unchanged.
    /// </summary>
    public static IReadOnlyList<ProductSummary> VisibleProducts(
        IReadOnlyList<ProductSummary> products,
        bool hasVehicleFitmentContext)
    {
        // Without a vehicle context, or with no verified product, the caller's list is returned as
        // is.
        if (!hasVehicleFitmentContext || !products.Any(product => product.FitmentVerified))
        {
            return products;
        }

        return products.Where(product => product.FitmentVerified).ToArray();
    }

    /// <summary>
    /// This checks the unfiltered list, so the notice agrees with VisibleProducts for the same
    /// input.
    /// </summary>
    public static string VehicleFitmentMessage(IReadOnlyList<ProductSummary> products)
    {
        return products.Any(product => product.FitmentVerified)
            ? "Showing verified oil-filter matches for this vehicle."
            : "No verified oil-filter specification was available. Review the fallback filters manually.";
    }
}
