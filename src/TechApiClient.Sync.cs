using System.Globalization;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace MelreVo;

/// <summary>
/// The local snapshot, the data syncs, the replay of queued work and the offline copies of
/// server orders (shadows) that a terminal payment hands back to the server.
/// </summary>
public sealed partial class TechApiClient : ITechApiClient
{
    /// <summary>
    /// The server's answer to an open invoice snapshot of a local continuation.
    /// </summary>
    private sealed record InvoiceSnapshotAcknowledgement(int OrderId, bool Accepted, bool ClosedShadowMatched = false);

    /// <summary>
    /// Customers, vehicles, open orders and fleet accounts of the store, kept locally for searches
    /// while the server is away.
    /// </summary>
    public async Task<NativeSyncSnapshot> SyncSnapshotAsync(CancellationToken cancellationToken)
    {
        var snapshot = await FetchUncachedPayloadAsync<NativeSyncSnapshot>("sync_snapshot", cancellationToken);
        if (localStore is not null)
        {
            await localStore.SaveOfflineSnapshotAsync(SnapshotScopeKey(), snapshot, cancellationToken);
        }

        return snapshot;
    }

    public Task<OperationalSyncResult> SyncOperationalDataAsync(CancellationToken cancellationToken) =>
        SyncAuthoritativeDataAsync(cancellationToken);

    /// <summary>
    /// Asks the server to bring this store's operational data up to date, then refreshes the
    /// local snapshot when customers were refreshed.
    /// </summary>
    public async Task<OperationalSyncResult> SyncAuthoritativeDataAsync(CancellationToken cancellationToken, bool refreshCustomers = false, bool refreshRepairDates = false, bool forceFullOperationalRefresh = false)
    {
        var result = await PostAsync<OperationalSyncResult>("sync_operational_data", new
        {
            refreshCustomers,
            refreshRepairDates,
            forceFullOperationalRefresh
        }, cancellationToken);
        if (refreshCustomers && localStore is not null)
        {
            await SyncSnapshotAsync(cancellationToken);
        }

        return result;
    }

    /// <summary>
    /// What waits on this workstation: offline orders, outbox commands and open conflicts. With no
    /// local store nothing can wait.
    /// </summary>
    public Task<SyncPendingSummary> GetPendingSyncSummaryAsync(CancellationToken cancellationToken) =>
        localStore is null
            ? Task.FromResult(new SyncPendingSummary(0, 0, 0, 0, "None"))
            : localStore.GetPendingSummaryAsync(cancellationToken);

    public Task<SyncReplayResult> ReplayPendingSyncAsync(CancellationToken cancellationToken) =>
        SyncPendingOutboxAsync(null, cancellationToken);

    public Task<IReadOnlyList<SyncConflict>> GetSyncConflictsAsync(CancellationToken cancellationToken) =>
        localStore is null
            ? Task.FromResult<IReadOnlyList<SyncConflict>>(Array.Empty<SyncConflict>())
            : localStore.LoadSyncConflictsAsync(cancellationToken);

    public Task ResolveSyncConflictAsync(long conflictId, string resolution, string note, CancellationToken cancellationToken) =>
        RequireLocalStore().ResolveSyncConflictAsync(conflictId, resolution, note, cancellationToken);

    public Task<OfflineOrderPayload> CreateOfflineShadowOrderAsync(OfflineOrderShadowRequest request, CancellationToken cancellationToken) =>
        RequireLocalStore().CreateOfflineShadowOrderAsync(request, cancellationToken);

    /// <summary>
    /// The write revision of the last queued command; an offline copy made now counts the
    /// commands at or below it as already shown. Null without a local store.
    /// </summary>
    public async Task<long?> CaptureOrderOutboxWatermarkAsync(CancellationToken cancellationToken) =>
        localStore is null ? null : await localStore.CaptureOutboxWatermarkAsync(cancellationToken);

    /// <summary>
    /// Keeps the visible state of a server order, with the change about to be sent, in the local
    /// response cache under that order.
    /// </summary>
    public async Task PersistVisibleOrderMirrorAsync(VisibleOrderMirror mirror, CancellationToken cancellationToken)
    {
        if (localStore is null)
        {
            return;
        }

        var action = Action("visible_order_mirror", ("order_id", mirror.Order.OriginServerOrderId));
        await localStore.CacheResponseAsync(action, await ProfileKeyForActionAsync(action, cancellationToken), JsonSerializer.Serialize(mirror, jsonOptions), TimeSpan.FromDays(365), cancellationToken);
    }

    /// <summary>
    /// A local order can be paid once it is open and none of its server order's queued context
    /// changes is still waiting.
    /// </summary>
    public async Task<bool> IsOfflineShadowPaymentReadyAsync(int orderId, CancellationToken cancellationToken)
    {
        if (localStore is null || await localStore.LoadOfflineOrderAsync(orderId, cancellationToken) is not { } order)
        {
            return false;
        }

        return string.Equals(order.Status, "open", StringComparison.OrdinalIgnoreCase) &&
               !await ShadowHasUnsettledOrderCommandsAsync(localStore, order, cancellationToken);
    }

    /// <summary>
    /// Hands a local continuation back to its server order before a terminal charge: the
    /// continuation is replayed, and the handoff is offered only when the server's order then
    /// holds exactly the visible lines, context and totals. Null means the local copy stays in
    /// charge.
    /// </summary>
    public async Task<OnlineShadowHandoff> TryHandoffOfflineShadowForTerminalAsync(int orderId, IReadOnlyList<OfflineOrderShadowLine> visibleLines, CancellationToken cancellationToken)
    {
        if (localStore is null || isOfflineMode ||
            await localStore.LoadOfflineOrderAsync(orderId, cancellationToken) is not { OriginServerOrderId: > 0 } order ||
            !OnlineShadowHandoffPolicy.VisibleMatches(order, visibleLines))
        {
            return null!;
        }

        await SyncPendingOutboxAsync(orderId, cancellationToken);
        var replayed = await localStore.LoadOfflineOrderAsync(orderId, cancellationToken) ?? order;
        var serverOrderId = order.OriginServerOrderId!.Value;
        var identity = await GetOrderIdentityAsync(serverOrderId, cancellationToken);
        if (!OnlineShadowHandoffPolicy.ContextMatches(replayed, identity))
        {
            return null!;
        }

        var lines = await GetOrderItemsAsync(serverOrderId, cancellationToken);
        var totals = await FetchUncachedPayloadAsync<OrderTotalsResult>(OrderTotalsAction(serverOrderId), cancellationToken);
        var itemIds = OnlineShadowHandoffPolicy.Match(replayed, lines, totals);
        return itemIds is null
            ? null!
            : new OnlineShadowHandoff(orderId, serverOrderId, replayed.UpdatedUtc, totals, itemIds);
    }

    /// <summary>
    /// Retires the local copy only when it is unchanged since the handoff was offered.
    /// </summary>
    public async Task<bool> CompleteOfflineShadowHandoffAsync(OnlineShadowHandoff handoff, CancellationToken cancellationToken)
    {
        if (localStore is null ||
            await localStore.LoadOfflineOrderAsync(handoff.LocalOrderId, cancellationToken) is not { } order ||
            order.OriginServerOrderId != handoff.ServerOrderId ||
            order.UpdatedUtc != handoff.LocalUpdatedUtc)
        {
            return false;
        }

        // The server order's queued line changes that the copy's watermark proves it already
        // shows are settled first, so they are not sent again once the copy is retired.
        await localStore.MarkProvenShadowCommandsCapturedAsync(new ServerProfile(), order, cancellationToken);
        return await localStore.RetireSyncedOpenShadowAsync(order, cancellationToken);
    }

    private static async Task<bool> ShadowHasUnsettledOrderCommandsAsync(LocalSecureStore? store, OfflineOrderPayload order, CancellationToken cancellationToken) =>
        store is not null &&
        order.OriginServerOrderId is > 0 &&
        await store.HasUnsettledOrderContextAsync(order.OriginServerOrderId.Value, cancellationToken);

    /// <summary>
    /// Commands whose replay could apply an item change twice when the first answer was lost;
    /// they are sent only to a backend that applies them idempotently.
    /// </summary>
    private static bool IsProtectedItemAction(string commandType) =>
        commandType is "add_item_idempotent" or "update_item_idempotent" or "delete_item_idempotent"
            or "update_metric_oil_package_idempotent" or "delete_metric_oil_package_idempotent";

    /// <summary>
    /// An order-context command that names no order cannot be replayed safely; it stays queued
    /// for review.
    /// </summary>
    private static bool HasAmbiguousContextOrder(LocalOutboxCommand item) =>
        item.CommandType.Equals("attach_order_context", StringComparison.OrdinalIgnoreCase) &&
        (!int.TryParse(item.AggregateId, NumberStyles.None, CultureInfo.InvariantCulture, out var orderId) || orderId <= 0);

    private static bool IsValidSnapshotAcknowledgement(JsonElement response) =>
        response.ValueKind == JsonValueKind.Object &&
        response.TryGetProperty("orderId", out var orderId) &&
        orderId.TryGetInt32(out var id) && id > 0 &&
        response.TryGetProperty("accepted", out var accepted) &&
        accepted.ValueKind == JsonValueKind.True;

    /// <summary>
    /// Sends the open invoice of a local continuation to its server order as one idempotent
    /// snapshot. The acknowledgement must name the same order.
    /// </summary>
    private async Task<InvoiceSnapshotAcknowledgement> DispatchProtectedInvoiceSnapshotAsync(int backendOrderId, OfflineOrderPayload originOrder, object snapshot, CancellationToken cancellationToken)
    {
        var body = JsonSerializer.SerializeToElement(snapshot, snapshot.GetType(), jsonOptions);
        var request = JsonSerializer.SerializeToElement(new
        {
            snapshot = body,
            idempotencyKey = originOrder.LocalOrderKey + ":" + originOrder.UpdatedUtc.UtcTicks.ToString(CultureInfo.InvariantCulture)
        }, jsonOptions);
        var response = await PostAsync<JsonElement>("sync_open_invoice_snapshot_idempotent", request, cancellationToken);
        if (!IsValidSnapshotAcknowledgement(response))
        {
            throw new HttpRequestException("The invoice snapshot acknowledgement was incomplete.");
        }

        var acknowledgement = response.Deserialize<InvoiceSnapshotAcknowledgement>(jsonOptions)!;
        if (acknowledgement.OrderId != backendOrderId)
        {
            throw new HttpRequestException("The invoice acknowledgement did not match its order.");
        }

        return acknowledgement;
    }

    /// <summary>
    /// A vehicle created offline for the order is created on the server from its saved request
    /// (or taken from an earlier acknowledgement) and the order is moved onto it.
    /// </summary>
    private async Task<OfflineOrderPayload> ResolveOfflineVehicleForReplayAsync(OfflineOrderPayload order, CancellationToken cancellationToken)
    {
        var store = RequireLocalStore();
        var scope = CurrentEodScopeOrNull()
            ?? throw new InvalidOperationException("Sign in to this store before its offline vehicles can sync.");
        var intent = (await store.LoadVehicleCreationDraftsAsync(scope, order.LocalOrderKey, cancellationToken)).FirstOrDefault()
            ?? throw new InvalidOperationException("The vehicle created offline for this order was not found.");
        var requestJson = intent.PreparedRequestJson ?? intent.DraftJson;
        var serverVehicleId = intent.AcknowledgedVehicleId ?? 0;
        if (serverVehicleId <= 0)
        {
            using var request = JsonDocument.Parse(requestJson);
            serverVehicleId = (await PostVehicleAsync("create_vehicle", request.RootElement.Clone(), cancellationToken)).Id;
        }

        if (!await store.ApplyAcknowledgedOfflineVehicleAsync(order.LocalOrderId, serverVehicleId, scope, intent.OperationKey, requestJson, cancellationToken))
        {
            throw new InvalidOperationException("The offline vehicle changed while it was syncing. Retry sync.");
        }

        return await store.LoadOfflineOrderAsync(order.LocalOrderId, cancellationToken)
            ?? throw new InvalidOperationException("The order was not found.");
    }

    /// <summary>
    /// The local continuation as its context should now stand on the server.
    /// </summary>
    private async Task<OfflineOrderPayload> ResolveShadowContextForVerificationAsync(OfflineOrderPayload order, CancellationToken cancellationToken) =>
        localStore is not null && await localStore.LoadOfflineOrderAsync(order.LocalOrderId, cancellationToken) is { } current
            ? current
            : order;

    /// <summary>
    /// Held invoice snapshots are released only for the store that was signed in when they were
    /// held: the scope is the SHA-256 of server, business and location.
    /// </summary>
    private string VerifiedSnapshotHoldScope()
    {
        if (CurrentEodScopeOrNull() is null)
        {
            return "";
        }

        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(SnapshotScopeKey()))).ToLowerInvariant();
    }

    /// <summary>
    /// Card sales closed while their confirmation was lost are confirmed in the local end-of-day
    /// ledger from the server's close proof of the order.
    /// </summary>
    private async Task RecoverEodSaleEvidenceAsync(CancellationToken cancellationToken)
    {
        var scope = CurrentEodScopeOrNull();
        if (localStore is null || scope is null || isOfflineMode)
        {
            return;
        }

        var intents = (await localStore.LoadPendingTerminalEodIntentsAsync(scope, cancellationToken))
            .Concat(await localStore.LoadPendingNonterminalEodIntentsAsync(scope, cancellationToken));
        foreach (var intent in intents)
        {
            var serverOrderId = intent.Invoice.OriginServerOrderId;
            if (serverOrderId <= 0)
            {
                continue;
            }

            var proof = await FetchUncachedPayloadAsync<PaymentResult>(Action("order_close_proof", ("order_id", serverOrderId)), cancellationToken);
            if (proof.Ok)
            {
                await localStore.ConfirmTerminalEodSaleAsync(serverOrderId, proof, scope, cancellationToken);
            }
        }
    }
}
