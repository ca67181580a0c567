namespace MelreVo;

/// <summary>
/// One open-batch transaction as the batch ledger lists it, beside the terminal that holds it.
/// </summary>
public sealed record DejavooBatchLedgerRow(
    int TerminalId,
    string TerminalName,
    string TransactionNumber,
    string ReferenceId,
    string CardType,
    string Last4,
    string TransactionType,
    decimal Amount,
    string SettlementStatus,
    string SettlementStatusDetail,
    string Application);
