/*
 * Pure string helpers that filter and normalize typed order input: digits, decimals, plates, VINs
 * and uppercased customer names. The plate helpers share a compact form made of uppercased letters
 * and digits only. That form is used to reject lookups that start like a year followed by text,
 * and manual plates that merely repeat the vehicle's year, make and model.
 */
using System.Globalization;

namespace MelreVo;

public static class OrderInputPolicy
{
    public static string DigitsOnly(string? value) =>
        new((value ?? "").Where(char.IsDigit).ToArray());

    /// <summary>
    /// Returns 0 for empty, zero or overflowing input: "12,345 mi" gives 12345, while eleven nines
    /// exceed int and give 0.
    /// </summary>
    public static int ParseOdometerOrZero(string? value) =>
        int.TryParse(DigitsOnly(value), NumberStyles.Integer, CultureInfo.InvariantCulture, out var odometer) && odometer > 0
            ? odometer
            : 0;

    public static string NormalizePlate(string? value) =>
        new((value ?? "").Trim().ToUpperInvariant()
            .Where(ch => char.IsLetterOrDigit(ch) || ch is '-' or ' ')
            .ToArray());

    public static string NormalizePlateLookup(string? value)
    {
        var normalized = NormalizePlate(value);
        var compact = CompactIdentity(normalized);
        // The compact length must be 2 to 10; "A" or an 11-character plate gives empty text,
        // meaning no lookup.
        if (compact.Length is < 2 or > 10)
        {
            return "";
        }

        // Rejects text that starts with a year in 1886–2100 and has letters after it: "2015 HONDA"
        // compacts to 2015HONDA and returns empty, while "2015-123" has no letters after the year
        // and is kept.
        if (compact.Length > 4
            && int.TryParse(compact[..4], NumberStyles.None, CultureInfo.InvariantCulture, out var year)
            && year is >= 1886 and <= 2100
            && compact[4..].Any(char.IsLetter))
        {
            return "";
        }

        return normalized;
    }

    public static string NormalizeManualVehiclePlate(string? plate, string? year, string? make, string? model)
    {
        var normalizedPlate = NormalizePlate(plate);
        if (normalizedPlate.Length == 0)
        {
            return "";
        }

        var compactPlate = CompactIdentity(normalizedPlate);
        // Plate "2018 Ford F150" with year 2018, make Ford and model F150 compacts to the same
        // text and is dropped; an empty presentation never matches.
        var compactPresentation = CompactIdentity($"{year}{make}{model}");
        return compactPresentation.Length > 0
            && string.Equals(compactPlate, compactPresentation, StringComparison.OrdinalIgnoreCase)
            ? ""
            : normalizedPlate;
    }

    private static string CompactIdentity(string? value) =>
        new((value ?? "").Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());

    public static string Uppercase(string? value) => (value ?? "").ToUpperInvariant();

    public static CustomerSummary UppercaseCustomer(CustomerSummary customer) =>
        customer with
        {
            DisplayName = Uppercase(customer.DisplayName),
            FirstName = Uppercase(customer.FirstName),
            LastName = Uppercase(customer.LastName)
        };

    /// <summary>
    /// Drops the letters I, O and Q, which VINs do not use, and keeps at most 17 characters after
    /// filtering.
    /// </summary>
    public static string NormalizeVin(string? value) =>
        new((value ?? "").Trim().ToUpperInvariant()
            .Where(ch => char.IsLetterOrDigit(ch) && ch != 'I' && ch != 'O' && ch != 'Q')
            .Take(17)
            .ToArray());

    public static string DecimalOnly(string? value)
    {
        var cleanedValue = new string((value ?? "").Where(ch => char.IsDigit(ch) || ch == '.').ToArray());
        var firstDotIndex = cleanedValue.IndexOf('.');
        // Keeps only the first dot, so "1.2.3a" becomes "1.23".
        return firstDotIndex < 0
            ? cleanedValue
            : cleanedValue[..(firstDotIndex + 1)] +
              cleanedValue[(firstDotIndex + 1)..].Replace(".", "");
    }

    public static string SignedDecimalOnly(string? value)
    {
        var rawValue = value ?? "";
        var digits = DecimalOnly(rawValue);
        // DecimalOnly strips the minus sign, so a leading one on the raw text (after spaces) is
        // added back: " -1.5" gives "-1.5", but "1-5" gives "15".
        return rawValue.TrimStart().StartsWith("-", StringComparison.Ordinal) ? $"-{digits}" : digits;
    }
}
