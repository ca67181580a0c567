namespace MelreVo;

/// <summary>
/// Counts from one pass over the server's inventory outbox. Nothing requires Applied plus Failed
/// to equal Attempted.
/// </summary>
public sealed record InventorySyncResult(int Attempted, int Applied, int Failed);
