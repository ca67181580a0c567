namespace MelreVo;

/// <summary>
/// Reads what a VIN itself says when the server cannot decode it: the model year (10th character)
/// and the manufacturer (the world manufacturer identifier, its first characters). It knows no oil
/// or part data, so the specs carry the vehicle identity alone.
/// </summary>
public static class LocalVinReferenceCatalog
{
    /// <summary>
    /// Year codes in order from 1980; the cycle repeats every 30 years.
    /// </summary>
    private const string YearCodes = "ABCDEFGHJKLMNPRSTVWXY123456789";

    /// <summary>
    /// Longest prefix wins, so "JTH" (Lexus) is found before "JT" (Toyota).
    /// </summary>
    private static readonly (string Prefix, string Make)[] Manufacturers =
    [
        ("JTH", "Lexus"), ("JTJ", "Lexus"), ("2T2", "Lexus"), ("1G4", "Buick"), ("1G6", "Cadillac"),
        ("1GY", "Cadillac"), ("1GT", "GMC"), ("1GK", "GMC"), ("2GT", "GMC"), ("3GT", "GMC"),
        ("1G1", "Chevrolet"), ("1GC", "Chevrolet"), ("1GN", "Chevrolet"), ("2G1", "Chevrolet"),
        ("3GC", "Chevrolet"), ("3GN", "Chevrolet"), ("KL", "Chevrolet"), ("1J4", "Jeep"), ("1J8", "Jeep"),
        ("1C4", "Jeep"), ("1C6", "Ram"), ("3C6", "Ram"), ("3C7", "Ram"), ("1C3", "Chrysler"), ("2C3", "Chrysler"),
        ("2C4", "Chrysler"), ("1B3", "Dodge"), ("2B3", "Dodge"), ("2D", "Dodge"), ("1LN", "Lincoln"),
        ("5LM", "Lincoln"), ("1F", "Ford"), ("2F", "Ford"), ("3F", "Ford"), ("19X", "Honda"), ("5J6", "Honda"),
        ("1HG", "Honda"), ("2HG", "Honda"), ("JHM", "Honda"), ("JHL", "Honda"), ("19U", "Acura"),
        ("JH4", "Acura"), ("5J8", "Acura"), ("1N", "Nissan"), ("3N", "Nissan"), ("5N1", "Nissan"),
        ("JN", "Nissan"), ("4T", "Toyota"), ("5TD", "Toyota"), ("5TF", "Toyota"), ("2T", "Toyota"), ("JT", "Toyota"),
        ("1VW", "Volkswagen"), ("3VW", "Volkswagen"), ("WVW", "Volkswagen"), ("WVG", "Volkswagen"),
        ("WBA", "BMW"), ("WBS", "BMW"), ("5UX", "BMW"), ("WDD", "Mercedes-Benz"), ("WDC", "Mercedes-Benz"),
        ("W1K", "Mercedes-Benz"), ("W1N", "Mercedes-Benz"), ("4JG", "Mercedes-Benz"), ("WAU", "Audi"),
        ("WA1", "Audi"), ("KMH", "Hyundai"), ("5NP", "Hyundai"), ("5NM", "Hyundai"), ("KNA", "Kia"),
        ("KND", "Kia"), ("5XY", "Kia"), ("JM", "Mazda"), ("JF", "Subaru"), ("4S3", "Subaru"), ("4S4", "Subaru"),
        ("5YJ", "Tesla"), ("7SA", "Tesla"), ("YV", "Volvo"), ("JA", "Mitsubishi"), ("SAL", "Land Rover"),
        ("SAJ", "Jaguar"), ("WP0", "Porsche"), ("WP1", "Porsche"), ("ZFA", "Fiat")
    ];

    public static VehicleSpecsResult Decode(VehicleSummary vehicle)
    {
        var vin = (vehicle.Vin ?? "").Trim().ToUpperInvariant();
        var year = FirstNonBlank(vehicle.Year, ModelYear(vin)?.ToString(System.Globalization.CultureInfo.InvariantCulture));
        var make = FirstNonBlank(vehicle.Make, Manufacturer(vin));
        var name = FirstNonBlank(vehicle.DisplayName, string.Join(" ", new[] { year, make, vehicle.Model ?? "" }.Where(part => part.Length > 0)));
        IReadOnlyList<SpecDetailRow> identity =
        [
            new SpecDetailRow("Vehicle", name),
            new SpecDetailRow("Plate", (vehicle.Plate ?? "").Trim()),
            new SpecDetailRow("VIN", vin),
            new SpecDetailRow("Model year", year.Length == 0 ? "Not found" : year, "From the VIN"),
            new SpecDetailRow("Manufacturer", make.Length == 0 ? "Not found" : make, "From the VIN"),
            new SpecDetailRow("Source", "Local VIN reference", "The server decode was unavailable; oil and part data were not looked up")
        ];
        return new VehicleSpecsResult(
            name,
            (vehicle.Plate ?? "").Trim(),
            vin,
            (vehicle.CustomerName ?? "").Trim(),
            [],
            null,
            null,
            null,
            null,
            null,
            "",
            [],
            false,
            new Dictionary<string, IReadOnlyList<SpecDetailRow>> { ["spec-vehicle"] = identity });
    }

    /// <summary>
    /// The 10th character gives the year within a 30-year cycle; a letter in the 7th position
    /// places it in the later cycle (2010 on), a digit in the earlier one. A year more than one past
    /// the current one falls back a cycle.
    /// </summary>
    private static int? ModelYear(string vin)
    {
        if (!ProductNavigationPolicy.LooksLikeVin(vin))
        {
            return null;
        }

        var index = YearCodes.IndexOf(vin[9]);
        if (index < 0)
        {
            return null;
        }

        var year = 1980 + index + (char.IsLetter(vin[6]) ? 30 : 0);
        return year > DateTime.Today.Year + 1 ? year - 30 : year;
    }

    private static string Manufacturer(string vin) =>
        vin.Length < 3
            ? ""
            : Manufacturers
                .Where(entry => vin.StartsWith(entry.Prefix, StringComparison.Ordinal))
                .OrderByDescending(entry => entry.Prefix.Length)
                .Select(entry => entry.Make)
                .FirstOrDefault() ?? "";

    private static string FirstNonBlank(params string?[] values) =>
        values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim() ?? "";
}
