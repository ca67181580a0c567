/*
 * Checks a vehicle identification number and reports whether it needs review without blocking
 * work. Evaluate trims and upper-cases the input and rejects anything that is not 17 letters or
 * digits, with I, O and Q excluded. It then converts each character to a number through
 * TryTransliterate, weights it by position, and compares the sum modulo 11 with the ninth
 * character. The result carries both the flags and a message for the user.
 */
using System.Globalization;

namespace MelreVo;

public sealed record VinReviewResult(
    string Vin,
    bool HasVin,
    bool HasValidFormat,
    bool CheckDigitMatches,
    string ExpectedCheckDigit,
    string Message)
{
    /// <summary>
    /// A missing VIN is not flagged; only a present VIN with a bad format or a wrong check digit
    /// needs review.
    /// </summary>
    public bool NeedsReview => HasVin && (!HasValidFormat || !CheckDigitMatches);
}

public static class VinReviewPolicy
{
    /// <summary>
    /// The weight at index 8 is 0, so the check digit itself never contributes to the sum it is
    /// compared against.
    /// </summary>
    private static readonly int[] PositionWeights = [8, 7, 6, 5, 4, 3, 2, 10, 0, 9, 8, 7, 6, 5, 4, 3, 2];

    public static VinReviewResult Evaluate(string? value)
    {
        var normalized = (value ?? "").Trim().ToUpperInvariant();
        if (normalized.Length == 0)
            return new VinReviewResult("", false, false, false, "", "No VIN was provided.");
        if (normalized.Length != 17 || !normalized.All(character => character is
                (>= 'A' and <= 'Z') and not ('I' or 'O' or 'Q') or
                (>= '0' and <= '9')))
            return new VinReviewResult(normalized, true, false, false, "",
                "VIN format needs review. Work can continue; verify the 17 characters on the dashboard or door-jamb label when possible.");

        var sum = 0;
        for (var index = 0; index < normalized.Length; index++)
        {
            if (!TryTransliterate(normalized[index], out var characterValue))
                return new VinReviewResult(normalized, true, false, false, "",
                    "VIN format needs review.");
            sum += characterValue * PositionWeights[index];
        }

        var remainder = sum % 11;
        // Example: a sum of 351 leaves remainder 10, so the expected digit is X; a sum of 345
        // leaves 4.
        var expected = remainder == 10
            ? "X"
            : remainder.ToString(CultureInfo.InvariantCulture);
        // Index 8 is the ninth character, which is where the check digit sits.
        var matches = string.Equals(normalized[8].ToString(), expected, StringComparison.Ordinal);
        return new VinReviewResult(
            normalized,
            true,
            true,
            matches,
            expected,
            matches
                ? "VIN check digit verified."
                : "VIN check digit does not match. Work can continue; verify the VIN on the dashboard or door-jamb label when possible.");
    }

    private static bool TryTransliterate(char character, out int value)
    {
        if (character is >= '0' and <= '9')
        {
            value = character - '0';
            return true;
        }
        // Letters map to the values 1 through 9 in repeating groups; an unmapped character yields
        // -1 and false.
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
