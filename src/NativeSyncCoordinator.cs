/*
 * Runs a device's sync against an API client that is obtained from a factory, and reports the
 * outcome as one status line. A full run replays queued offline work, then pulls authoritative
 * data, optionally refreshes cache versions and reference data, and finally reads what is still
 * pending. The single-call helpers each fetch one of these pieces separately.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace MelreVo
{
    public sealed record NativeSyncExecutionResult(
        SyncReplayResult Replay,
        OperationalSyncResult Operational,
        SyncPendingSummary Pending,
        bool IsOffline)
    {
        /// <summary>
        /// Checks run in a fixed priority, so the first match wins: with 2 pending orders the
        /// result is "2 offline order(s) waiting to sync." even if the replay synced records or the
        /// client is offline.
        /// </summary>
        public string StatusMessage(bool showResult)
        {
            if (Pending.PendingOrders > 0)
            {
                return $"{Pending.PendingOrders} offline order(s) waiting to sync.";
            }

            if (Replay.Synced > 0)
            {
                return Replay.Message;
            }

            if (Operational.Records > 0)
            {
                return Operational.Message;
            }

            if (IsOffline)
            {
                return "Offline mode. Local data is active.";
            }

            return showResult ? "Sync complete. Local data is current." : "Online";
        }
    }

    public sealed class NativeSyncCoordinator
    {
        /// <summary>
        /// The factory is called by each public method, so every call uses whatever client it
        /// returns at that moment.
        /// </summary>
        private readonly Func<ITechApiClient> api;
        private readonly CancellationToken cancellationToken;

        public NativeSyncCoordinator(Func<ITechApiClient> api, CancellationToken cancellationToken)
        {
            this.api = api;
            this.cancellationToken = cancellationToken;
        }

        public Task<NativeSyncSnapshot> RefreshSnapshotAsync()
        {
            return api().SyncSnapshotAsync(cancellationToken);
        }

        public Task<SyncPendingSummary> GetPendingSummaryAsync()
        {
            return api().GetPendingSyncSummaryAsync(cancellationToken);
        }

        /// <summary>
        /// Refreshes customers and repair dates but does not force the full operational refresh
        /// that RunAsync requests.
        /// </summary>
        public Task<OperationalSyncResult> RepairAuthoritativeDataAsync()
        {
            return api().SyncAuthoritativeDataAsync(
                cancellationToken,
                refreshCustomers: true,
                refreshRepairDates: true,
                forceFullOperationalRefresh: false);
        }

        public async Task<NativeSyncExecutionResult> RunAsync(bool refreshCacheVersions)
        {
            // One client is kept for the whole run, so every step and the IsOfflineMode flag come
            // from the same instance.
            var currentApi = api();
            var replay = await currentApi.ReplayPendingSyncAsync(cancellationToken);
            // The same flag fills both refresh arguments after the token.
            var operational = await currentApi.SyncAuthoritativeDataAsync(
                cancellationToken,
                refreshCacheVersions,
                refreshCacheVersions,
                forceFullOperationalRefresh: true);

            if (refreshCacheVersions)
            {
                await currentApi.RefreshCacheVersionsAsync(cancellationToken, true);
                await currentApi.RefreshLocalReferenceDataAsync(cancellationToken);
            }

            // Read last, so the counts reflect what is left after the replay and sync.
            var pending = await currentApi.GetPendingSyncSummaryAsync(cancellationToken);
            return new NativeSyncExecutionResult(replay, operational, pending, currentApi.IsOfflineMode);
        }
    }
}
