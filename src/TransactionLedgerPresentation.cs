/*
 * Turns order summaries into display rows for a transaction ledger, then filters and totals those
 * rows. CreateRow derives the time and date text, the transaction state and type, the employee
 * wording, a masked payment reference, card last-four text, and a tender kind with its icon
 * colours. Matches and MatchesTender filter rows by free text and by tender, and VisibleTotal sums
 * the rows' order totals. Everything is static and shares no state apart from the two generated
 * regexes.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace MelreVo;

/// <summary>
/// Keeps the source order next to its display strings, so totals come from decimal values rather
/// than from parsing TotalText.
/// </summary>
public sealed record TransactionLedgerRow(
    OrderSummary Order,
    string TimeText,
    string DateText,
    string TransactionNumber,
    string TransactionType,
    string TransactionReference,
    string State,
    string StateLabel,
    string TotalText,
    string PaymentMethod,
    string CardDetails,
    string TenderKind,
    string PaymentIcon,
    string PaymentIconBackground,
    string PaymentIconForeground,
    string Employee,
    string EmployeeRole,
    string ContextLine);

public sealed record TransactionLedgerPeriod(string Key, string Label, bool IsSelected);

public static partial class TransactionLedgerPresentation
{
    private const string MissingValue = "Not recorded";

    /// <summary>
    /// Matches 13 to 19 digits, each optionally followed by one space or hyphen, with no digit
    /// directly before or after. For example, "4111 1111 1111 1111" matches as one run.
    /// </summary>
    [GeneratedRegex(@"(?<!\d)(?:\d[ -]?){13,19}(?!\d)", RegexOptions.CultureInvariant)]
    private static partial Regex PossiblePanRegex();

    /// <summary>
    /// Captures four digits that follow a keyword such as "last 4", "ending in", "account" or
    /// "card", with up to 12 non-digit characters in between. The lookahead rejects longer digit
    /// runs, so "ending in 4242" yields 4242 but "card 42421" yields nothing.
    /// </summary>
    [GeneratedRegex(@"(?i)(?:last\s*4|ending(?:\s+in)?|account|card)[^0-9]{0,12}([0-9]{4})(?![0-9])", RegexOptions.CultureInvariant)]
    private static partial Regex ExplicitLastFourRegex();

    public static TransactionLedgerRow CreateRow(OrderSummary order)
    {
        (var time, var date) = SplitDate(order.Date);
        // A committed recall overrides the status-derived state, and that state key then selects
        // the transaction type text.
        var state = order.HasCommittedRecall
            ? "adjusted"
            : OrderHistoryPresentation.TransactionState(order.Status, order.PaymentStatus, order.RefundedTotal, order.Total);
        var cashier = Clean(order.CashierName);
        var technician = Clean(order.PitName);
        var employee = FirstNonBlank(cashier, technician, MissingValue);
        // If the technician's name equals the cashier's, ignoring case, the role is just "Cashier"
        // rather than naming the same person twice.
        var employeeRole = cashier.Length > 0
            ? (technician.Length > 0 && !string.Equals(cashier, technician, StringComparison.OrdinalIgnoreCase)
                ? $"Cashier · Tech: {technician}"
                : "Cashier")
            : technician.Length > 0 ? "Technician" : "Employee unavailable";
        var paymentMethod = FirstNonBlank(Clean(order.PaymentMethod), MissingValue);
        var reference = SafeReference(order.PaymentReference);
        // Gets the raw reference rather than the masked one, but it only ever returns a last-four
        // form or fixed text.
        var cardDetails = CardDetailsText(paymentMethod, order.PaymentReference);
        var tenderKind = TenderKind(paymentMethod);
        (var icon, var iconBackground, var iconForeground) = TenderIcon(tenderKind);
        return new TransactionLedgerRow(
            order,
            time,
            date,
            InvoiceIdentityPresentation.DisplayNumber(order.InvoiceNumber, order.OrderNumber),
            TransactionTypeText(state),
            reference,
            state,
            order.HasCommittedRecall
                ? $"Adjusted · revision {order.RecallRevision}"
                : OrderHistoryPresentation.TransactionStateLabel(
                    order.Status, order.PaymentStatus, order.RefundedTotal, order.Total),
            order.EffectiveTotal.ToString("C", CultureInfo.CurrentCulture),
            paymentMethod,
            cardDetails,
            tenderKind,
            icon,
            iconBackground,
            iconForeground,
            employee,
            employeeRole,
            Join(order.Vehicle, order.Customer));
    }

    public static string SafeReference(string value)
    {
        var cleaned = Clean(value);
        if (cleaned.Length == 0) return "";
        // Replaces each long digit run with its last four digits. For example, "Ref
        // 4111-1111-1111-1234" becomes "Ref •••• 1234".
        cleaned = PossiblePanRegex().Replace(cleaned, match =>
        {
            var digits = new string(match.Value.Where(char.IsDigit).ToArray());
            return digits.Length >= 4 ? $"•••• {digits[^4..]}" : "••••";
        });
        // Longer text is cut to 33 characters plus an ellipsis, which gives 34 characters in all.
        return cleaned.Length <= 36 ? cleaned : cleaned[..33] + "…";
    }

    public static string CardDetailsText(string paymentMethod, string paymentReference)
    {
        // Methods that are not cards get an empty string, so cash rows show no card details.
        if (!LooksLikeCard(Clean(paymentMethod))) return "";
        var reference = Clean(paymentReference);
        // An explicit last-four phrase takes precedence over a long digit run found in the same
        // reference.
        var explicitLastFour = ExplicitLastFourRegex().Match(reference);
        if (explicitLastFour.Success) return $"•••• {explicitLastFour.Groups[1].Value}";

        var pan = PossiblePanRegex().Match(reference);
        if (!pan.Success) return "Card details protected";
        var digits = new string(pan.Value.Where(char.IsDigit).ToArray());
        return digits.Length >= 4 ? $"•••• {digits[^4..]}" : "Card details protected";
    }

    public static bool Matches(TransactionLedgerRow row, string query)
    {
        var needle = Clean(query);
        // A blank query matches every row. Otherwise the query is a case-insensitive substring
        // test across the displayed fields.
        return needle.Length == 0 || new[]
            {
                row.TransactionNumber, row.TransactionType, row.TransactionReference, row.StateLabel,
                row.TotalText, row.PaymentMethod, row.CardDetails, row.Employee, row.ContextLine,
                row.DateText, row.TimeText
            }.Any(value => value.Contains(needle, StringComparison.OrdinalIgnoreCase));
    }

    public static bool Matches(TransactionLedgerRow row, string query, string tenderFilter)
        => Matches(row, query) && MatchesTender(row, tenderFilter);

    /// <summary>
    /// Any unrecognised filter value normalises to "all" and passes every row. A method such as
    /// "Cash/Card" passes both the cash and the card filter, even though TenderKind labels it
    /// "card".
    /// </summary>
    public static bool MatchesTender(TransactionLedgerRow row, string tenderFilter)
        => NormalizeTenderFilter(tenderFilter) switch
        {
            "cash" => row.PaymentMethod.Contains("cash", StringComparison.OrdinalIgnoreCase),
            "card" => LooksLikeCard(row.PaymentMethod),
            _ => true
        };

    /// <summary>
    /// Sums the decimal EffectiveTotal rather than the formatted currency text.
    /// </summary>
    public static decimal VisibleTotal(IEnumerable<TransactionLedgerRow> rows)
        => rows.Sum(row => row.Order.EffectiveTotal);

    public static string NormalizeTenderFilter(string value)
        => Clean(value).ToLowerInvariant() switch { "cash" => "cash", "card" => "card", _ => "all" };

    private static (string Time, string Date) SplitDate(string value)
    {
        var cleaned = Clean(value);
        // Tries the current culture first and falls back to the invariant culture. The "/" in
        // "MM/dd/yyyy" is a custom-format date separator, so it is replaced by the current
        // culture's separator.
        if (DateTime.TryParse(cleaned, CultureInfo.CurrentCulture,
                DateTimeStyles.AllowWhiteSpaces, out var localised)
            || DateTime.TryParse(cleaned, CultureInfo.InvariantCulture,
                DateTimeStyles.AllowWhiteSpaces, out localised))
        {
            return (
                localised.ToString("h:mm tt", CultureInfo.CurrentCulture),
                localised.ToString("MM/dd/yyyy", CultureInfo.CurrentCulture));
        }

        // Keep the saved text as the time when it cannot be parsed as a date.
        return (cleaned, "");
    }

    /// <summary>
    /// Any state other than these four, including unrecognised ones, reads as "Payment".
    /// </summary>
    private static string TransactionTypeText(string state) => state switch
    {
        "voided" => "Voided sale",
        "refunded" => "Refund",
        "partially_refunded" => "Partial refund",
        "adjusted" => "Corrected sale",
        _ => "Payment"
    };

    /// <summary>
    /// Uses substring tests, so a method such as "Gift card" or "Visa Debit" counts as a card.
    /// </summary>
    private static bool LooksLikeCard(string method)
        => method.Contains("card", StringComparison.OrdinalIgnoreCase)
            || method.Contains("visa", StringComparison.OrdinalIgnoreCase)
            || method.Contains("mastercard", StringComparison.OrdinalIgnoreCase)
            || method.Contains("amex", StringComparison.OrdinalIgnoreCase)
            || method.Contains("discover", StringComparison.OrdinalIgnoreCase)
            || method.Contains("debit", StringComparison.OrdinalIgnoreCase)
            || method.Contains("credit", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The card test runs before the cash test, so a method containing both words is classed as
    /// "card".
    /// </summary>
    private static string TenderKind(string method)
        => LooksLikeCard(method)
            ? "card"
            : method.Contains("cash", StringComparison.OrdinalIgnoreCase)
                ? "cash"
                : "other";

    private static (string Glyph, string Background, string Foreground) TenderIcon(string tenderKind)
        => tenderKind switch
        {
            "card" => ("▣", "#DBEAFE", "#1D4ED8"),
            "cash" => ("$", "#DCFCE7", "#047857"),
            _ => ("•", "#E2E8F0", "#475569")
        };

    private static string Clean(string value) => (value ?? "").Trim();

    /// <summary>
    /// Returns an empty string when every value is blank. CreateRow passes MissingValue last, so
    /// its results are never empty.
    /// </summary>
    private static string FirstNonBlank(params string[] values)
        => values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? "";

    /// <summary>
    /// Blank parts are dropped, so a missing vehicle or customer leaves no dangling separator.
    /// </summary>
    private static string Join(params string[] values)
        => string.Join(" · ", values.Select(Clean).Where(value => value.Length > 0));
}
