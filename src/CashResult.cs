/*
 * Immutable result pairing a success flag and message with an optional transaction id and
 * operation key.
 */
namespace MelreVo;

public sealed record CashResult(bool Ok, string Message, int TransactionId = 0, string OperationKey = "");
