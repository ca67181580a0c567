/*
 * Normalizes a VIN and reports, without throwing, whether it is present, well formed and carries a
 * matching check digit. NeedsReview is true only for a present VIN that fails one of those tests,
 * so an empty VIN never needs review. Evaluate trims and upper-cases the input, requires 17
 * characters from A–Z and 0–9 other than I, O and Q, then compares the weighted sum of
 * transliterated values modulo 11 with the ninth character.
 */
namespace MelreVo;

public sealed record VinReviewResult(
    string Vin,
    bool HasVin,
    bool HasValidFormat,
    bool CheckDigitMatches,
    string ExpectedCheckDigit,
    string Message)
{
    public bool NeedsReview => HasVin && (!HasValidFormat || !CheckDigitMatches);
}

/// <summary>
/// Advisory VIN formatting and ISO 3779 check-digit verification.
/// VIN review is intentionally non-blocking; service and fitment can continue.
/// </summary>
public static class VinReviewPolicy
{
    /// <summary>
    /// One weight per position. Index 8 holds the check digit itself, which is compared at vin[8],
    /// so its weight of 0 keeps it out of its own sum.
    /// </summary>
    private static readonly int[] PositionWeights = [8, 7, 6, 5, 4, 3, 2, 10, 0, 9, 8, 7, 6, 5, 4, 3, 2];

    public static VinReviewResult Evaluate(string? value)
    {
        // Surrounding spaces and lower-case letters are accepted, because trimming and
        // upper-casing happen before any test.
        var vin = (value ?? "").Trim().ToUpperInvariant();
        if (vin.Length == 0) return new("", false, false, false, "", "No VIN was provided.");
        var validFormat = vin.Length == 17 && vin.All(character =>
            (character is >= 'A' and <= 'Z' && character is not ('I' or 'O' or 'Q')) ||
            character is >= '0' and <= '9');
        if (!validFormat)
            return new(vin, true, false, false, "", "VIN format needs review. Work can continue; verify the 17 characters on the dashboard or door-jamb label when possible.");
        var sum = 0;
        for (var index = 0; index < vin.Length; index++)
        {
            if (!TryTransliterate(vin[index], out var characterValue))
                return new(vin, true, false, false, "", "VIN format needs review.");
            sum += characterValue * PositionWeights[index];
        }
        var remainder = sum % 11;
        // A remainder of 10 is written as the letter X, and a remainder from 0 to 9 as that digit.
        // The ninth character must match exactly, e.g. a remainder of 10 needs 'X' in that
        // position.
        var expected = remainder == 10 ? "X" : remainder.ToString(System.Globalization.CultureInfo.InvariantCulture);
        var matches = string.Equals(vin[8].ToString(), expected, StringComparison.Ordinal);
        return new(vin, true, true, matches, expected, matches
            ? "VIN check digit verified."
            : "VIN check digit does not match. Work can continue; verify the VIN on the dashboard or door-jamb label when possible.");
    }

    private static bool TryTransliterate(char character, out int value)
    {
        // Digits map to their own value and letters map through the switch. Any other character
        // yields -1, and the method returns false.
        if (character is >= '0' and <= '9') { value = character - '0'; return true; }
        value = character switch
        {
            'A' or 'J' => 1,
            'B' or 'K' or 'S' => 2,
            'C' or 'L' or 'T' => 3,
            'D' or 'M' or 'U' => 4,
            'E' or 'N' or 'V' => 5,
            'F' or 'W' => 6,
            'G' or 'P' or 'X' => 7,
            'H' or 'Y' => 8,
            'R' or 'Z' => 9,
            _ => -1
        };
        return value >= 0;
    }
}
