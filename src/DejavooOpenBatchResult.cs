/*
 * Immutable records holding an open-batch snapshot: a refresh stamp and optional per-terminal
 * results with counts, an optional settlement total and transactions.
 */
namespace MelreVo;

public sealed record DejavooOpenBatchResult(
    string RefreshedAt,
    IReadOnlyList<DejavooOpenBatchTerminal>? Terminals = null);

public sealed record DejavooOpenBatchTerminal(
    int TerminalId,
    string TerminalName,
    string Environment,
    bool Ok,
    string Message,
    int TransactionCount,
    decimal? SettlementTotal,
    bool SummaryAvailable,
    string SummaryMessage,
    IReadOnlyList<DejavooOpenBatchTransaction>? Transactions = null,
    string Processor = "dejavoo")
{
    /// <summary>
    /// Only "valor", in any letter case, maps to "Valor"; any other value falls back to "Dejavoo".
    /// </summary>
    public string ProcessorName =>
        string.Equals(Processor, "valor", StringComparison.OrdinalIgnoreCase)
            ? "Valor"
            : "Dejavoo";
}
