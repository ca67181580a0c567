/*
 * Defines cash and report records, plus a helper that maps cash transaction type text to one of
 * two codes.
 */
namespace MelreVo;

public static class CashTransactionType
{
    public const string PayIn = "pay_in";
    public const string PayOut = "pay_out";

    public static string Normalize(string? value)
    {
        // Null becomes empty, and trimming, hyphen-to-underscore and lowercasing turn " Pay-In "
        // into pay_in; any other text, including empty, throws.
        return (value ?? "").Trim().Replace('-', '_').ToLowerInvariant() switch
        {
            PayIn => PayIn,
            PayOut => PayOut,
            _ => throw new ArgumentException("Cash transaction type must be pay_in or pay_out.", nameof(value)),
        };
    }
}

public sealed record ReportRangeOption(
    string Key,
    string Label,
    bool IsSelected);

public sealed record TransactionPeriodSummary(
    decimal PeriodTotal,
    int TransactionCount);

public sealed record ReportValueRow(
    string Label,
    string Value,
    string Detail = "");
