/*
 * Immutable per-terminal open-batch outcome; SettlementTotal is nullable and Transactions defaults
 * to null when omitted.
 */
namespace MelreVo;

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
    IReadOnlyList<DejavooOpenBatchTransaction>? Transactions = null);
