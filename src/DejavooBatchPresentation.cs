using System.Globalization;

namespace MelreVo;

public static class DejavooBatchPresentation
{
    /// <summary>
    /// One ledger row: the transaction beside the terminal that holds it, its text trimmed.
    /// </summary>
    public static DejavooBatchLedgerRow CreateRow(DejavooOpenBatchTerminal terminal, DejavooOpenBatchTransaction transaction) =>
        new(
            terminal.TerminalId,
            (terminal.TerminalName ?? "").Trim(),
            (transaction.TransactionNumber ?? "").Trim(),
            (transaction.ReferenceId ?? "").Trim(),
            (transaction.CardType ?? "").Trim(),
            (transaction.Last4 ?? "").Trim(),
            (transaction.TransactionType ?? "").Trim(),
            transaction.Amount,
            (transaction.SettlementStatus ?? "").Trim(),
            (transaction.SettlementStatusDetail ?? "").Trim(),
            (transaction.Application ?? "").Trim());

    /// <summary>
    /// The refresh time in this workstation's local time, e.g. "Refreshed 3/14/2024 2:05 PM"; no
    /// time reads "Not refreshed", and a time that does not parse is shown as the server sent it.
    /// </summary>
    public static string RefreshedText(string? refreshedAt)
    {
        var text = (refreshedAt ?? "").Trim();
        if (text.Length == 0)
        {
            return "Not refreshed";
        }

        return DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var refreshed)
            ? "Refreshed " + refreshed.ToLocalTime().ToString("g", CultureInfo.CurrentCulture)
            : "Refreshed " + text;
    }
}
