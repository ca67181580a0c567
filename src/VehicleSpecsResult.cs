namespace MelreVo;

/// <summary>
/// The catalog specs of one vehicle. Oil capacities are in quarts and null when the catalog has
/// none; OilCapacityIncludesFilter is null when the catalog does not say. FromLocalResponseCache
/// is true when the answer came from this workstation's response cache rather than the server.
/// </summary>
public sealed record VehicleSpecsResult(
    string Vehicle,
    string Plate,
    string Vin,
    string CustomerName,
    IReadOnlyList<ActionCard> Cards,
    decimal? OilCapacityQuarts,
    decimal? OilCapacityWithFilterQuarts,
    decimal? OilCapacityWithoutFilterQuarts,
    decimal? OilFilterAllowanceQuarts,
    bool? OilCapacityIncludesFilter,
    string OilCapacityBasis,
    IReadOnlyList<string> OilViscosities,
    bool HasPartFitments,
    IReadOnlyDictionary<string, IReadOnlyList<SpecDetailRow>> Sections)
{
    public bool FromLocalResponseCache { get; init; }
}

/// <summary>
/// One verified part in the specs fitment list.
/// </summary>
public sealed record SpecFitmentItem(ProductSummary Product);

/// <summary>
/// A vehicle diagram image with its title and catalog code; ImageBytes is empty when the catalog
/// has no image.
/// </summary>
public sealed record DiagramImageResult(string Code, string Title, byte[] ImageBytes);
