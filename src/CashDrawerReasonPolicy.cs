/*
 * Validates a free-text reason for a manual drawer opening. It yields the fixed code
 * "manual_entry" with a cleaned label and note, or a message for the user.
 */
using System;
using System.Linq;

namespace MelreVo;

public static class CashDrawerReasonPolicy
{
    public static bool TryNormalize(
        string? reason,
        out string code,
        out string normalizedLabel,
        out string normalizedNote,
        out string validationMessage)
    {
        string sanitized = new string((reason ?? "")
            .Where(character => !char.IsControl(character) || char.IsWhiteSpace(character))
            .ToArray());
        // For example, "\ta  b\n" loses its outer whitespace and its space run collapses, giving
        // "a b". At three characters it just passes the minimum. The result is cut to 160
        // characters.
        normalizedLabel = string.Join(" ", sanitized.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        if (normalizedLabel.Length > 160)
        {
            normalizedLabel = normalizedLabel[..160].TrimEnd();
        }
        normalizedNote = normalizedLabel;

        if (normalizedLabel.Length < 3)
        {
            code = "";
            validationMessage = "Enter a reason for opening the cash drawer (at least 3 characters).";
            return false;
        }

        code = "manual_entry";
        validationMessage = "";
        return true;
    }
}
