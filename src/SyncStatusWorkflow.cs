using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;

namespace MelreVo;

/// <summary>
/// Dashboard card list: five summary cards first, then one card per conflict.
/// </summary>
public sealed class SyncStatusWorkflow : ObservableViewModel
{
    public ObservableCollection<ActionCard> Cards { get; } = new();

        /// <summary>
        /// Clears everything, conflict cards included, before adding the five summary cards.
        /// </summary>
        public void RenderSummary(
            SyncPendingSummary summary,
            bool isOffline,
            Brush green,
            Brush orange,
            Brush red,
            Brush blue,
            Brush slate)
        {
            Cards.Clear();
            // Orange when any order is pending, green when none are.
            Cards.Add(Card("sync-pending-orders", "Pending Orders", $"{summary.PendingOrders}",
                $"{summary.ClosedOfflineOrders} closed / {summary.OpenOfflineOrders} open",
                summary.PendingOrders > 0 ? orange : green, "\uE946"));
            Cards.Add(Card("sync-oldest", "Oldest Pending", summary.OldestPendingText, "Saved work", slate));
            Cards.Add(Card("sync-events", "Outbox Events",
                summary.PendingEvents > 0 ? $"{summary.PendingEvents} · {summary.PendingActionsText}" : "0 · No queued changes",
                "Saved changes", blue));
            Cards.Add(Card("sync-conflicts", "Unconfirmed work",
                $"{summary.ConflictOrders}",
                summary.ConflictOrders == 0 ? "No unconfirmed work" : "Some saved work could not be confirmed",
                summary.ConflictOrders > 0 ? red : green));
            Cards.Add(Card("sync-now", "Refresh", "Refresh workstation data.", "Refresh", red, "\uE895"));
        }

        /// <summary>
        /// Appends without clearing. Calling it twice without RenderSummary duplicates the conflict
        /// cards.
        /// </summary>
        public async Task LoadConflictsAsync(ITechApiClient api, Brush conflictAccent, CancellationToken cancellationToken)
        {
            foreach (var conflict in await api.GetSyncConflictsAsync(cancellationToken))
            {
                // Every conflict card shares one Id. The conflict itself rides in Payload. The
                // time is shown in local short date and time.
                Cards.Add(new ActionCard
                {
                    Id = "sync-conflict",
                    Title = "Saved work could not be confirmed",
                    Subtitle = "The saved work remains available on this workstation.",
                    Meta = $"Saved work · retry {conflict.RetryCount} · {conflict.UpdatedUtc.ToLocalTime():g}",
                    Icon = "\uE783",
                    Accent = conflictAccent,
                    Payload = conflict
                });
            }
        }

        public void Clear() => Cards.Clear();

        private static ActionCard Card(string id, string title, string subtitle, string meta, Brush accent, string icon = "\uE946") => new()
        {
            Id = id,
            Title = title,
            Subtitle = subtitle,
            Meta = meta,
            Accent = accent,
            Icon = icon
        };
}
