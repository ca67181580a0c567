namespace MelreVo;

// Immutable transaction record used to represent terminal batch entries.
public sealed record DejavooOpenBatchTransaction(
  string TransactionNumber,
  string ReferenceId,
  string CardType,
  string Last4,
  string TransactionType,
  decimal Amount,
  string SettlementStatus,
  string SettlementStatusDetail,
  string Application);
