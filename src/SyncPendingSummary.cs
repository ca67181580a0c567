namespace MelreVo;

/// <summary>
/// Conflict count, error text and the pending-actions text are optional, so callers may omit them.
/// </summary>
public sealed record SyncPendingSummary(int PendingOrders, int OpenOfflineOrders, int ClosedOfflineOrders, int PendingEvents, string OldestPendingText, int ConflictOrders = 0, string LastError = "", string PendingActionsText = "");
