/*
 * Models payment tender lines and computes payment totals from an amount due, the amount already
 * applied and a keypad entry string. AppendKey and Backspace edit that entry string, and Create
 * parses it to derive tendered, remaining and change.
 */
using System.Globalization;

namespace MelreVo;

public sealed record PaymentTenderLine(int? PaymentMethodId, string PaymentMethod, string MethodType, decimal Amount, string Reference, int? TerminalId, bool IsOffline, int? TerminalAttemptId = null, string CardBrand = "", decimal BaseAmount = 0m, decimal SurchargeAmount = 0m, string TerminalPaymentType = "")
{
    /// <summary>
    /// A positive BaseAmount wins; otherwise the surcharge is removed from Amount, floored at zero.
    /// For example, Amount 10.50 with surcharge 0.50 gives 10.00.
    /// </summary>
    public decimal AppliedBaseAmount => BaseAmount > 0 ? BaseAmount : Math.Max(0, Amount - SurchargeAmount);
    /// <summary>
    /// Only card lines with a brand or terminal type get a composed title, such as "Credit Card —
    /// Visa"; all others show PaymentMethod.
    /// </summary>
    public string Title => string.Equals(MethodType, "card", StringComparison.OrdinalIgnoreCase) && (!string.IsNullOrWhiteSpace(CardBrand) || !string.IsNullOrWhiteSpace(TerminalPaymentType))
        ? $"{(!string.IsNullOrWhiteSpace(TerminalPaymentType) ? TerminalPaymentType + " Card" : PaymentMethod)}{(!string.IsNullOrWhiteSpace(CardBrand) ? " — " + CardBrand : "")}"
        : PaymentMethod;
    public string Meta => Reference;
    public string AmountText => Amount.ToString("C");
}

public sealed record PaymentCalculationSnapshot(decimal Due, decimal Applied, decimal Entry, decimal Tendered, decimal Remaining, decimal Change, bool EntryIsValid)
{
    private const decimal CompletionTolerance = 0.009m;
    public static PaymentCalculationSnapshot Empty { get; } = Create(0, 0, "");
    public decimal BalanceBeforeEntry => Math.Max(0, Due - Applied);
    /// <summary>
    /// The tolerance lets a total short by under a cent count as complete, so tendered 9.995
    /// against due 10.00 passes.
    /// </summary>
    public bool IsComplete => Tendered + CompletionTolerance >= Due;

    public static PaymentCalculationSnapshot Create(decimal due, decimal applied, string? entryText)
    {
        due = Math.Max(0m, due);
        applied = Math.Max(0m, applied);
        var valid = TryParseEntry(entryText, out var entry);
        var tendered = applied + entry;
        // Due 20, applied 5 and entry "20" give tendered 25, remaining 0 and change 5.
        return new PaymentCalculationSnapshot(due, applied, entry, tendered, Math.Max(0, due - tendered), Math.Max(0, tendered - due), valid);
    }

    public static bool TryParseEntry(string? value, out decimal amount)
    {
        var normalized = (value ?? "").Trim();
        // A blank entry is valid and counts as zero.
        if (normalized.Length == 0) { amount = 0m; return true; }
        // No sign or thousands separators are allowed, so "-5" and "1,000" fail.
        return decimal.TryParse(normalized, NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite, CultureInfo.InvariantCulture, out amount) && amount >= 0m;
    }

    public static string FormatEntry(decimal amount) => Math.Max(0m, amount).ToString("0.00", CultureInfo.InvariantCulture);
    public static string AppendKey(string? current, string key, int maximumLength = 12)
    {
        current ??= "";
        key ??= "";
        // Only a single ASCII digit or dot is accepted; anything else leaves the entry unchanged.
        if (key.Length != 1 || !char.IsAsciiDigit(key[0]) && key[0] != '.') return current;
        // A second decimal point is ignored.
        if (key[0] == '.' && current.Contains('.', StringComparison.Ordinal)) return current;
        if (current.Length >= maximumLength) return current;
        return current + key;
    }
    public static string Backspace(string? current) => string.IsNullOrEmpty(current) ? "" : current[..^1];
}
