/*
 * Supplies the sync-status view and the card list behind it. RenderSummary clears the list and
 * adds five fixed cards from a pending-sync summary, choosing accent brushes from the counts.
 * LoadConflictsAsync appends one card per conflict returned by the API, so it must run after
 * RenderSummary or its cards are cleared.
 */
using System.Collections.ObjectModel;
using System.Windows.Controls;

namespace MelreVo;

public partial class SyncStatusView : UserControl
{
    public SyncStatusView() => InitializeComponent();
}

public sealed class SyncStatusWorkflow : ObservableViewModel
{
    public ObservableCollection<ActionCard> Cards { get; } = [];

    /// <summary>
    /// Pending orders above zero use orange and conflicts above zero use red, otherwise green: 3
    /// pending and 0 conflicts give an orange first card and a green review card reading "No
    /// conflicts" unless LastError has text.
    /// </summary>
    public void RenderSummary(SyncPendingSummary summary, bool isOffline, System.Windows.Media.Brush green, System.Windows.Media.Brush orange, System.Windows.Media.Brush red, System.Windows.Media.Brush blue, System.Windows.Media.Brush slate)
    {
        Cards.Clear();
        Cards.Add(Card("sync-pending-orders", "Pending Orders", $"{summary.PendingOrders}", $"{summary.ClosedOfflineOrders} closed / {summary.OpenOfflineOrders} open", summary.PendingOrders > 0 ? orange : green));
        Cards.Add(Card("sync-oldest", "Oldest Pending", summary.OldestPendingText, "Local queue", slate));
        Cards.Add(Card("sync-events", "Outbox Events", $"{summary.PendingEvents}", "Local activity log", blue));
        Cards.Add(Card("sync-conflicts", "Needs Review", $"{summary.ConflictOrders}", string.IsNullOrWhiteSpace(summary.LastError) ? "No conflicts" : summary.LastError, summary.ConflictOrders > 0 ? red : green));
        Cards.Add(Card("sync-now", "Sync Now", "Replay offline orders and refresh local lookup data.", isOffline ? "Try online" : "Online", red, "\uE895"));
    }

    /// <summary>
    /// Every conflict card shares the Id "sync-conflict" and carries the conflict as Payload, so
    /// only the payload tells them apart; a code such as a_b is shown as "a b".
    /// </summary>
    public async Task LoadConflictsAsync(ITechApiClient api, System.Windows.Media.Brush conflictAccent, CancellationToken cancellationToken)
    {
        var conflicts = await api.GetSyncConflictsAsync(cancellationToken);
        foreach (var item in conflicts)
        {
            Cards.Add(new()
            {
                Id = "sync-conflict",
                Title = item.ConflictCode.Replace('_', ' '),
                Subtitle = item.Message,
                Meta = $"{item.EntityType} · retry {item.RetryCount} · {item.UpdatedUtc.ToLocalTime():g}",
                Icon = "\uE783",
                Accent = conflictAccent,
                Payload = item
            });
        }
    }

    public void Clear() => Cards.Clear();

    private static ActionCard Card(string id, string title, string subtitle, string meta, System.Windows.Media.Brush accent, string icon = "\uE946") =>
        new()
        {
            Id = id,
            Title = title,
            Subtitle = subtitle,
            Meta = meta,
            Accent = accent,
            Icon = icon
        };
}
