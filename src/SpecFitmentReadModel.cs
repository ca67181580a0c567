/*
 * Caches the products for one vehicle and fleet pair and groups fitment-verified products for
 * display. The cache holds a single entry under a lock: Store replaces it, Clear empties it, and
 * TryGet hits only on an exact vehicle and fleet match.
 */
using System.Globalization;

namespace MelreVo;

public sealed record SpecFitmentGroup(string Category, IReadOnlyList<SpecFitmentItem> Parts);

public sealed class CurrentSpecFitmentCache
{
    private readonly object gate = new();
    private int vehicleId;
    private int? fleetId;
    private IReadOnlyList<ProductSummary> products = [];
    /// <summary>
    /// Needed because Clear leaves the ids at 0 and null, which a request for that pair would
    /// otherwise match.
    /// </summary>
    private bool populated;

    public bool TryGet(int requestedVehicleId, int? requestedFleetId, out IReadOnlyList<ProductSummary> cached)
    {
        lock (gate)
        {
            if (populated && vehicleId == requestedVehicleId && fleetId == requestedFleetId)
            {
                cached = products;
                return true;
            }
            cached = [];
            return false;
        }
    }

    public void Store(int requestedVehicleId, int? requestedFleetId, IEnumerable<ProductSummary> values)
    {
        // Copied before taking the lock so enumerating the source does not hold the gate.
        var copy = values.ToArray();
        lock (gate)
        {
            vehicleId = requestedVehicleId;
            fleetId = requestedFleetId;
            products = copy;
            populated = true;
        }
    }

    public void Clear()
    {
        lock (gate)
        {
            vehicleId = 0;
            fleetId = null;
            products = [];
            populated = false;
        }
    }
}

public static class SpecFitmentPresentation
{
    /// <summary>
    /// Categories sort by raw key and display in title case with underscores as spaces, e.g.
    /// brake_pads becomes Brake Pads.
    /// </summary>
    public static IReadOnlyList<SpecFitmentGroup> Build(IEnumerable<ProductSummary> products)
    {
        // Products need verified fitment, a part number and a category; within a category, entries
        // equal by uppercased brand, part number and position collapse to one, preferring an
        // in-stock product since true sorts first when descending.
        return products
            .Where(p => p.FitmentVerified && !string.IsNullOrWhiteSpace(p.PartNumber) && !string.IsNullOrWhiteSpace(p.Category))
            .GroupBy(p => p.Category)
            .OrderBy(g => g.Key)
            .Select(g => new SpecFitmentGroup(
                CultureInfo.CurrentCulture.TextInfo.ToTitleCase(g.Key.Replace('_', ' ')),
                g.Select(p => new { Product = p, Brand = p.Brand.ToUpperInvariant(), PartNumber = p.PartNumber.ToUpperInvariant(), Position = p.Position.ToUpperInvariant() })
                    .GroupBy(p => (p.Brand, p.PartNumber, p.Position))
                    .Select(parts => parts.OrderByDescending(v => v.Product.InStock).Select(v => v.Product).First())
                    .OrderBy(p => p.Brand)
                    .ThenBy(p => p.PartNumber)
                    .ThenBy(p => p.Position)
                    .Select(p => new SpecFitmentItem(p))
                    .ToArray()))
            .ToArray();
    }

    public static IReadOnlyList<SpecDetailRow> BuildFluidRows(IEnumerable<SpecDetailRow> rows)
        => rows.Where(row => !string.IsNullOrWhiteSpace(row.Label) || !string.IsNullOrWhiteSpace(row.Value)).ToArray();
}
