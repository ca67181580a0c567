/*
 * Turns any text into a lowercase token of letters and digits joined by hyphens, and returns
 * "item" when nothing usable remains.
 */
using System.Collections.Generic;

namespace MelreVo;

public static class AutomationIdentity
{
    public static string Sanitize(string? value)
    {
        string lower = (value ?? "").Trim().ToLowerInvariant();
        List<char> chars = new(lower.Length);
        bool pendingHyphen = false;
        foreach (char ch in lower)
        {
            if (char.IsLetterOrDigit(ch))
            {
                // A run of non-alphanumeric characters becomes a single hyphen, and never a
                // leading or trailing one: "  A//B! " gives "a-b".
                if (pendingHyphen && chars.Count > 0)
                    chars.Add('-');

                chars.Add(ch);
                pendingHyphen = false;
            }
            else
            {
                pendingHyphen = true;
            }
        }

        return chars.Count == 0
            ? "item"
            : new string(chars.ToArray());
    }
}
