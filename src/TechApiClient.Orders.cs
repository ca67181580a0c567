/*
 * Sends the workstation's order calls to the server and handles the cases the server cannot. Each
 * request is either read through a cached path, read through an uncached path, or posted as a
 * change. Negative order ids are handled entirely by the local store, and RequireLocalStore throws
 * if none is open. Cached lookups rebuild the same action string as the network call so both use
 * one cache key. Line changes and discounts on server orders go through
 * PostOrQueueOrderChangeAsync, which queues the body when the server is unreachable and still
 * throws. Voids, refunds and recall payments are staged in the local end-of-day ledger before
 * posting and confirmed afterwards.
 */
using System.Globalization;
using System.Text.Json;

namespace MelreVo;

/// <summary>
/// Orders, quotes, invoice lines, discounts and order recall. A negative order id names an order
/// kept only on this workstation; those go to the local store's offline order instead of the
/// server.
/// </summary>
public sealed partial class TechApiClient : ITechApiClient
{
    /// <summary>
    /// A fleet account created offline has a negative id; the server then needs the client key it
    /// was queued under.
    /// </summary>
    private static object BuildCreateOrderRequest(CustomerSummary? customer, FleetAccountSummary? fleetAccount, int? odometer) => new
    {
        customerId = customer?.Id,
        fleetAccountId = fleetAccount is { Id: > 0 } ? fleetAccount.Id : (int?)null,
        fleetAccountClientKey = fleetAccount is { Id: < 0 } ? fleetAccount.ClientKey : "",
        odometer
    };

    /// <summary>
    /// The body comes from BuildCreateOrderRequest. A fleet account with Id 7 sends fleetAccountId
    /// 7 and an empty client key. One with Id -3 sends a null id and its ClientKey. No fleet
    /// account sends null and an empty key.
    /// </summary>
    public Task<OrderCreateResult> CreateQuickOrderAsync(int? odometer, CancellationToken cancellationToken, CustomerSummary? customer = null, FleetAccountSummary? fleetAccount = null) =>
        PostAsync<OrderCreateResult>("create_quick_order", BuildCreateOrderRequest(customer, fleetAccount, odometer), cancellationToken);

    /// <summary>
    /// Every call makes a new startKey with NewRequestKey("start"), so two calls never share a key
    /// even when their other values match.
    /// </summary>
    public Task<OrderCreateResult> StartOrderAsync(int vehicleId, int? customerId, int? odometer, bool isWalkIn, int? fleetAccountId, CancellationToken cancellationToken) =>
        PostAsync<OrderCreateResult>("start_order", new
        {
            vehicleId,
            customerId,
            odometer,
            isWalkIn,
            fleetAccountId,
            startKey = NewRequestKey("start")
        }, cancellationToken);

    /// <summary>
    /// There is no local branch here, so orders kept only on this workstation are not part of this
    /// list.
    /// </summary>
    public Task<IReadOnlyList<OpenOrderSummary>> GetOpenOrdersAsync(CancellationToken cancellationToken) =>
        GetListAsync<OpenOrderSummary>("open_orders", cancellationToken);

    /// <summary>
    /// The query is trimmed before it goes into the action, so " smith " and "smith" ask for the
    /// same thing.
    /// </summary>
    public Task<IReadOnlyList<OpenOrderSummary>> GetQuotesAsync(string query, CancellationToken cancellationToken) =>
        GetListAsync<OpenOrderSummary>(Action("quotes", ("query", query.Trim())), cancellationToken);

    /// <summary>
    /// Searching, the cached lookup and the refresh all build their action here. The action string
    /// is the cache key, so they must match exactly or TryGetCachedSearchOrdersAsync would never
    /// find what the others kept.
    /// </summary>
    private static string OrderSearchAction(string mode, string query, string period, int page, int pageSize) =>
        Action("order_search", ("mode", mode), ("query", query.Trim()), ("period", period), ("page", page), ("page_size", pageSize));

    /// <summary>
    /// This makes the same call as RefreshSearchOrdersCacheAsync. The two names mark what the
    /// caller intends; the request is identical.
    /// </summary>
    public Task<IReadOnlyList<OrderSummary>> SearchOrdersAsync(string mode, string query, string period, int page, int pageSize, CancellationToken cancellationToken) =>
        GetListAsync<OrderSummary>(OrderSearchAction(mode, query, period, page, pageSize), cancellationToken);

    /// <summary>
    /// Reads only the local copy of an earlier search; nothing is sent. No copy gives null, so
    /// the caller asks the server.
    /// </summary>
    public async Task<IReadOnlyList<OrderSummary>> TryGetCachedSearchOrdersAsync(string mode, string query, string period, int page, int pageSize, CancellationToken cancellationToken)
    {
        // With no local store open there is no copy to read, so this counts as a miss.
        if (localStore is null)
        {
            // The declared type is non-nullable, but callers must still check for null, because a
            // miss returns null.
            return null!;
        }

        // The action is built exactly as SearchOrdersAsync builds it, so the lookup hits the
        // answer that call kept.
        var action = OrderSearchAction(mode, query, period, page, pageSize);
        // The kept answer is found by the action string together with the profile key for that
        // action. The profile key is awaited first and passed into the lookup.
        var cached = await localStore.TryGetCachedResponseAsync(action, await ProfileKeyForActionAsync(action, cancellationToken), cancellationToken);
        // A missing, empty or whitespace-only copy counts as no copy, so the caller falls back to
        // the server.
        if (string.IsNullOrWhiteSpace(cached))
        {
            return null!;
        }

        // The parsed document is disposed when the method returns, after the list has been read.
        using var document = JsonDocument.Parse(cached);
        // A kept answer that holds an API error goes through ThrowIfApiError before anything is
        // read, so it is not mistaken for an empty result.
        ThrowIfApiError(document.RootElement);
        return ReadList<OrderSummary>(document.RootElement);
    }

    /// <summary>
    /// Always asks the server and replaces the local copy with its answer.
    /// </summary>
    public Task<IReadOnlyList<OrderSummary>> RefreshSearchOrdersCacheAsync(string mode, string query, string period, int page, int pageSize, CancellationToken cancellationToken) =>
        GetListAsync<OrderSummary>(OrderSearchAction(mode, query, period, page, pageSize), cancellationToken);

    /// <summary>
    /// Both the cached and the fresh vehicle-order reads use this builder, so they address the same
    /// action.
    /// </summary>
    private static string VehicleOrdersAction(int vehicleId, int customerId, int page, int pageSize) =>
        Action("vehicle_orders", ("vehicle_id", vehicleId), ("customer_id", customerId), ("page", page), ("page_size", pageSize));

    /// <summary>
    /// This goes through GetListAsync, the same path that SearchOrdersAsync uses.
    /// </summary>
    public Task<IReadOnlyList<OrderSummary>> GetVehicleOrdersAsync(int vehicleId, int customerId, int page, int pageSize, CancellationToken cancellationToken) =>
        GetListAsync<OrderSummary>(VehicleOrdersAction(vehicleId, customerId, page, pageSize), cancellationToken);

    /// <summary>
    /// This is the same action as GetVehicleOrdersAsync, sent through GetUncachedListAsync instead.
    /// </summary>
    public Task<IReadOnlyList<OrderSummary>> GetVehicleOrdersFreshAsync(int vehicleId, int customerId, int page, int pageSize, CancellationToken cancellationToken) =>
        GetUncachedListAsync<OrderSummary>(VehicleOrdersAction(vehicleId, customerId, page, pageSize), cancellationToken);

    /// <summary>
    /// The detail action carries all three ids, and both detail reads share it.
    /// </summary>
    private static string VehicleOrderDetailAction(int vehicleId, int customerId, int orderId) =>
        Action("vehicle_order_detail", ("vehicle_id", vehicleId), ("customer_id", customerId), ("order_id", orderId));

    /// <summary>
    /// This goes through FetchPayloadAsync, like the order totals read.
    /// </summary>
    public Task<VehicleOrderDetailResult> GetVehicleOrderDetailAsync(int vehicleId, int customerId, int orderId, CancellationToken cancellationToken) =>
        FetchPayloadAsync<VehicleOrderDetailResult>(VehicleOrderDetailAction(vehicleId, customerId, orderId), cancellationToken);

    /// <summary>
    /// This is the same action as GetVehicleOrderDetailAsync, sent through
    /// FetchUncachedPayloadAsync.
    /// </summary>
    public Task<VehicleOrderDetailResult> GetVehicleOrderDetailFreshAsync(int vehicleId, int customerId, int orderId, CancellationToken cancellationToken) =>
        FetchUncachedPayloadAsync<VehicleOrderDetailResult>(VehicleOrderDetailAction(vehicleId, customerId, orderId), cancellationToken);

    public async Task<IReadOnlyList<InvoiceLine>> GetOrderItemsAsync(int orderId, CancellationToken cancellationToken)
    {
        // A negative id means the order exists only in the local store, so its lines never leave
        // the workstation.
        if (orderId < 0)
        {
            // RequireLocalStore throws InvalidOperationException when no store is open, instead of
            // returning an empty list.
            return await RequireLocalStore().LoadOfflineOrderLinesAsync(orderId, cancellationToken);
        }

        // Zero and positive ids go to the server.
        return await GetListAsync<InvoiceLine>(Action("order_items", ("order_id", orderId)), cancellationToken);
    }

    /// <summary>
    /// GetOrderTotalsAsync and GetCachedOrderTotalsAsync both use this builder, which keeps their
    /// cache key the same.
    /// </summary>
    private static string OrderTotalsAction(int orderId) => Action("order_totals", ("order_id", orderId));

    /// <summary>
    /// A local order's totals are calculated from its saved lines. A server order's answer is
    /// kept, so GetCachedOrderTotalsAsync can show it while the server is away.
    /// </summary>
    public async Task<OrderTotalsResult> GetOrderTotalsAsync(int orderId, CancellationToken cancellationToken)
    {
        // For order -5, the order is loaded from the local store and its totals are calculated
        // here; the server is not asked.
        if (orderId < 0)
        {
            // A missing local order throws rather than returning empty totals.
            var order = await RequireLocalStore().LoadOfflineOrderAsync(orderId, cancellationToken)
                ?? throw new InvalidOperationException("The order was not found.");
            // OfflineOrderAccounting.Calculate works out the totals from the loaded order.
            return OfflineOrderAccounting.Calculate(order);
        }

        // Zero and positive ids go to the server.
        return await FetchPayloadAsync<OrderTotalsResult>(OrderTotalsAction(orderId), cancellationToken);
    }

    /// <summary>
    /// The last totals the server gave for the order, or null when none were kept.
    /// </summary>
    public async Task<OrderTotalsResult> GetCachedOrderTotalsAsync(int orderId, CancellationToken cancellationToken)
    {
        // Unlike GetOrderTotalsAsync, this does not branch on the sign of the id. It only reads
        // what was kept under the action for that id.
        if (localStore is null)
        {
            return null!;
        }

        // The action is rebuilt with OrderTotalsAction so the key matches the one
        // GetOrderTotalsAsync used.
        var action = OrderTotalsAction(orderId);
        // The lookup uses the same action-plus-profile-key pair as the cached search lookup.
        var cached = await localStore.TryGetCachedResponseAsync(action, await ProfileKeyForActionAsync(action, cancellationToken), cancellationToken);
        // A blank or missing copy returns null, meaning no totals were kept.
        if (string.IsNullOrWhiteSpace(cached))
        {
            return null!;
        }

        // The document is disposed once the payload has been read from it.
        using var document = JsonDocument.Parse(cached);
        // A kept error answer is thrown here rather than read as totals.
        ThrowIfApiError(document.RootElement);
        return ReadPayload<OrderTotalsResult>(document.RootElement);
    }

    /// <summary>
    /// The identity read has no local branch, so a negative id is sent to the server as it is.
    /// </summary>
    public Task<OrderIdentitySummary> GetOrderIdentityAsync(int orderId, CancellationToken cancellationToken) =>
        FetchPayloadAsync<OrderIdentitySummary>(Action("order_identity", ("order_id", orderId)), cancellationToken);

    /// <summary>
    /// The checklist takes no order id and is the same for every order.
    /// </summary>
    public Task<InspectionChecklistSettings> GetInspectionChecklistAsync(CancellationToken cancellationToken) =>
        FetchPayloadAsync<InspectionChecklistSettings>("inspection_checklist", cancellationToken);

    /// <summary>
    /// Inspection results are read through the cached list path.
    /// </summary>
    public Task<IReadOnlyList<OrderInspectionResult>> GetOrderInspectionAsync(int orderId, CancellationToken cancellationToken) =>
        GetListAsync<OrderInspectionResult>(Action("order_inspection", ("order_id", orderId)), cancellationToken);

    /// <summary>
    /// This goes through the cached payload path.
    /// </summary>
    public Task<OrderCloseoutDetails> GetOrderCloseoutDetailsAsync(int orderId, CancellationToken cancellationToken) =>
        FetchPayloadAsync<OrderCloseoutDetails>(Action("order_closeout_details", ("order_id", orderId)), cancellationToken);

    /// <summary>
    /// This is the same action as GetOrderCloseoutDetailsAsync, but it always goes to the server
    /// without the cache.
    /// </summary>
    public Task<OrderCloseoutDetails> GetAuthoritativeOrderCloseoutDetailsAsync(int orderId, CancellationToken cancellationToken) =>
        FetchUncachedPayloadAsync<OrderCloseoutDetails>(Action("order_closeout_details", ("order_id", orderId)), cancellationToken);

    /// <summary>
    /// Photo lists are always fetched fresh.
    /// </summary>
    public Task<IReadOnlyList<OrderPhotoSummary>> GetOrderPhotosAsync(int orderId, CancellationToken cancellationToken) =>
        GetUncachedListAsync<OrderPhotoSummary>(Action("order_photos", ("order_id", orderId)), cancellationToken);

    /// <summary>
    /// The image comes as Base64 text in the answer.
    /// </summary>
    public Task<byte[]> GetOrderPhotoImageAsync(int photoId, CancellationToken cancellationToken) =>
        FetchUncachedPayloadAsync<byte[]>(Action("order_photo_image", ("photo_id", photoId)), cancellationToken);

    /// <summary>
    /// A local order takes the new customer, vehicle, mileage or fleet account in its own saved
    /// copy. For a server order that cannot be reached the change is queued for the replay and
    /// answered locally, so the screen keeps it.
    /// </summary>
    public async Task<OrderCreateResult> AttachOrderContextAsync(int orderId, int? customerId, int? vehicleId, CancellationToken cancellationToken, int? odometer = null, bool updateVehicleOwner = false, int? fleetAccountId = null, string fleetAccountClientKey = "", bool updateFleetAccount = false, bool clearVehicle = false, int? expectedVehicleCustomerId = null)
    {
        // A negative id changes only the local copy. updateVehicleOwner, fleetAccountClientKey and
        // expectedVehicleCustomerId are not passed to the local store.
        if (orderId < 0)
        {
            return await RequireLocalStore().ApplyOfflineInvoiceAccountAssignmentAsync(
                orderId,
                updateFleetAccount,
                fleetAccountId,
                customerId,
                clearVehicle,
                vehicleId,
                odometer,
                cancellationToken);
        }

        // The body is built once, so the object that is posted and the object queued after a
        // failed post are the same.
        var body = new
        {
            orderId,
            customerId,
            vehicleId,
            odometer,
            updateVehicleOwner,
            fleetAccountId,
            fleetAccountClientKey,
            updateFleetAccount,
            clearVehicle,
            expectedVehicleCustomerId
        };
        // Only connectivity failures are caught, and only with a store open and no cancellation.
        // Server rejections and cancellation reach the caller.
        try
        {
            return await PostAsync<OrderCreateResult>("attach_order_context", body, cancellationToken);
        }
        catch (Exception ex) when (localStore is not null && !cancellationToken.IsCancellationRequested && IsConnectivityFailure(ex))
        {
            // The change is queued under type "attach_order_context" for entity "order", keyed by
            // the id in invariant text. For example, order 1234 is keyed "1234".
            await EnqueueOutboxAsync("attach_order_context", "order", orderId.ToString(CultureInfo.InvariantCulture), body, cancellationToken);
            FileLogger.Warning("Order context saved locally; it syncs when the server is back. Reason=" + ex.Message);
            // Unlike PostOrQueueOrderChangeAsync, this returns a result instead of rethrowing. The
            // result echoes the order id with an empty text field, zero and the saved-locally
            // message.
            return new OrderCreateResult(orderId, "", 0m, Message: "Saved on this workstation. It syncs when the server is back.");
        }
    }

    /// <summary>
    /// Price impact is always fetched fresh.
    /// </summary>
    public Task<OrderPriceImpactResult> GetOrderPriceImpactAsync(int orderId, CancellationToken cancellationToken) =>
        FetchUncachedPayloadAsync<OrderPriceImpactResult>(Action("order_price_impact", ("order_id", orderId)), cancellationToken);

    /// <summary>
    /// A caller-supplied clientMutationId is sent unchanged, so a retry with the same id carries
    /// the same key; a blank id gets a new one. There is no local branch, and a zero or negative id
    /// is never queued.
    /// </summary>
    public Task<OrderCreateResult> AddItemAsync(int orderId, string name, decimal quantity, decimal price, bool taxable, string category, bool quantityLocked, bool priceLocked, CancellationToken cancellationToken, string pricingMode = "", string pricingDetail = "", decimal? baseQuarts = null, decimal? basePrice = null, decimal? extraQuartPrice = null, int? stockItemId = null, string productReference = "", bool persistEnteredPricing = false, string pricingBrand = "", string oilType = "", string viscosity = "", string receiptLabel = "", string clientMutationId = "", string listKey = "") =>
        PostOrQueueOrderChangeAsync("add_item", orderId, new
        {
            orderId,
            name,
            quantity,
            price,
            taxable,
            category,
            quantityLocked,
            priceLocked,
            pricingMode,
            pricingDetail,
            baseQuarts,
            basePrice,
            extraQuartPrice,
            stockItemId,
            productReference,
            persistEnteredPricing,
            pricingBrand,
            oilType,
            viscosity,
            receiptLabel,
            clientMutationId = string.IsNullOrWhiteSpace(clientMutationId) ? NewRequestKey("add-item") : clientMutationId,
            listKey
        }, cancellationToken);

    /// <summary>
    /// A failure propagates: the screen keeps the visible invoice in a local copy of the order
    /// when the server cannot be reached. The change is queued for the replay unless the caller
    /// opts out.
    /// </summary>
    public Task<OrderCreateResult> UpdateItemAsync(int orderId, int itemId, decimal quantity, decimal price, bool taxable, CancellationToken cancellationToken, string pricingMode = "", string pricingDetail = "", decimal? baseQuarts = null, decimal? basePrice = null, decimal? extraQuartPrice = null, bool persistEnteredPricing = false, string pricingBrand = "", string oilType = "", string viscosity = "", bool manualInvoiceEdit = false, bool queueOnConnectivityFailure = true, bool reapplyRewards = false) =>
        PostOrQueueOrderChangeAsync("update_item", orderId, new
        {
            orderId,
            itemId,
            quantity,
            price,
            taxable,
            pricingMode,
            pricingDetail,
            baseQuarts,
            basePrice,
            extraQuartPrice,
            persistEnteredPricing,
            pricingBrand,
            oilType,
            viscosity,
            manualInvoiceEdit,
            reapplyRewards,
            clientMutationId = NewRequestKey("update-item")
        }, cancellationToken, queueOnConnectivityFailure);

    /// <summary>
    /// This method has its own local branch, while UpdateItemAsync does not; it accepts the same
    /// server-side switches as UpdateItemAsync.
    /// </summary>
    public Task<OrderCreateResult> UpdateMetricOilPackageAsync(int orderId, int itemId, decimal quantity, bool taxable, decimal baseQuarts, decimal basePrice, decimal extraQuartPrice, string pricingDetail, string pricingBrand, string oilType, string viscosity, CancellationToken cancellationToken, bool manualInvoiceEdit = false, bool queueOnConnectivityFailure = true, bool reapplyRewards = false)
    {
        // A negative id updates the package in the local store, and manualInvoiceEdit and
        // reapplyRewards are not passed there.
        if (orderId < 0)
        {
            // The local store receives taxable after the three price values, which is a different
            // order from the method's own parameters.
            return RequireLocalStore().UpdateOfflineMetricOilPackageAsync(
                orderId,
                itemId,
                quantity,
                baseQuarts,
                basePrice,
                extraQuartPrice,
                taxable,
                pricingDetail,
                pricingBrand,
                oilType,
                viscosity,
                cancellationToken);
        }

        // A server order goes through the shared post-or-queue path, and
        // queueOnConnectivityFailure lets the caller turn queuing off.
        return PostOrQueueOrderChangeAsync("update_metric_oil_package", orderId, new
        {
            orderId,
            itemId,
            quantity,
            taxable,
            baseQuarts,
            basePrice,
            extraQuartPrice,
            pricingDetail,
            pricingBrand,
            oilType,
            viscosity,
            manualInvoiceEdit,
            reapplyRewards,
            clientMutationId = NewRequestKey("update-metric-oil")
        }, cancellationToken, queueOnConnectivityFailure);
    }

    /// <summary>
    /// Each call gets a new mutation key. Negative ids are not handled locally and are never
    /// queued.
    /// </summary>
    public Task<OrderCreateResult> DeleteItemAsync(int orderId, int itemId, CancellationToken cancellationToken) =>
        PostOrQueueOrderChangeAsync("delete_item", orderId, new { orderId, itemId, clientMutationId = NewRequestKey("delete-item") }, cancellationToken);

    /// <summary>
    /// This follows the same pattern as DeleteItemAsync, but for a metric oil package line.
    /// </summary>
    public Task<OrderCreateResult> DeleteMetricOilPackageAsync(int orderId, int itemId, CancellationToken cancellationToken) =>
        PostOrQueueOrderChangeAsync("delete_metric_oil_package", orderId, new { orderId, itemId, clientMutationId = NewRequestKey("delete-metric-oil") }, cancellationToken);

    /// <summary>
    /// A bulk action on a local order is done by the store. A server order is posted directly and
    /// is never queued.
    /// </summary>
    public Task<OrderCreateResult> ApplyInvoiceBulkActionAsync(int orderId, string action, CancellationToken cancellationToken) =>
        orderId < 0
            ? RequireLocalStore().ApplyOfflineInvoiceBulkActionAsync(orderId, action, cancellationToken)
            : PostAsync<OrderCreateResult>("invoice_bulk_action", new { orderId, action }, cancellationToken);

    /// <summary>
    /// This is a plain post: it is not queued and has no local branch.
    /// </summary>
    public Task<OrderCreateResult> DeleteOpenOrderAsync(int orderId, CancellationToken cancellationToken) =>
        PostAsync<OrderCreateResult>("delete_open_order", new { orderId }, cancellationToken);

    /// <summary>
    /// A plain post of the order id.
    /// </summary>
    public Task<OrderCreateResult> SaveQuoteAsync(int orderId, CancellationToken cancellationToken) =>
        PostAsync<OrderCreateResult>("save_quote", new { orderId }, cancellationToken);

    /// <summary>
    /// A plain post of the order id.
    /// </summary>
    public Task<OrderCreateResult> ConvertQuoteAsync(int orderId, CancellationToken cancellationToken) =>
        PostAsync<OrderCreateResult>("convert_quote", new { orderId }, cancellationToken);

    /// <summary>
    /// The staff list goes through the cached list path.
    /// </summary>
    public Task<IReadOnlyList<OrderStaffSummary>> GetOrderStaffAsync(CancellationToken cancellationToken) =>
        GetListAsync<OrderStaffSummary>("order_staff", cancellationToken);

    /// <summary>
    /// The caller's line snapshot goes with the order id, and the server's totals are returned.
    /// </summary>
    public Task<OrderTotalsResult> PrepareInvoiceForPaymentAsync(int orderId, IReadOnlyList<InvoiceCloseItemSnapshot> invoiceSnapshot, CancellationToken cancellationToken) =>
        PostAsync<OrderTotalsResult>("prepare_invoice_for_payment", new { orderId, invoiceSnapshot }, cancellationToken);

    /// <summary>
    /// A plain post; nothing is queued if the server cannot be reached.
    /// </summary>
    public Task<OrderReceiptNotesResult> SetOrderReceiptNotesAsync(int orderId, string receiptNotes, CancellationToken cancellationToken) =>
        PostAsync<OrderReceiptNotesResult>("set_order_receipt_notes", new { orderId, receiptNotes }, cancellationToken);

    /// <summary>
    /// Notes, private comments, inspection results and recommendations all go in one request.
    /// </summary>
    public Task<OrderCloseoutResult> SetOrderCloseoutAsync(int orderId, string receiptNotes, string privateComments, IReadOnlyList<OrderInspectionResult> inspectionResults, IReadOnlyList<OrderRecommendationResult> recommendations, CancellationToken cancellationToken) =>
        PostAsync<OrderCloseoutResult>("set_order_closeout", new { orderId, receiptNotes, privateComments, inspectionResults, recommendations }, cancellationToken);

    public Task<ReceiptEmailResult> EmailReceiptAsync(int orderId, string email, CancellationToken cancellationToken) =>
        PostAsync<ReceiptEmailResult>("email_receipt", new { orderId, email = email.Trim() }, cancellationToken);

    /// <summary>
    /// A local order keeps the discount in its own saved copy.
    /// </summary>
    public Task<OrderCreateResult> ApplyDiscountAsync(int orderId, decimal amount, decimal percent, string couponCode, string label, string reason, CancellationToken cancellationToken) =>
        orderId < 0
            ? RequireLocalStore().ApplyOfflineDiscountAsync(orderId, percent, amount, couponCode, label, reason, cancellationToken)
            : PostOrQueueOrderChangeAsync("apply_discount", orderId, new { orderId, amount, percent, couponCode, label, reason, clientMutationId = NewRequestKey("apply-discount") }, cancellationToken, commandType: "apply_discount_idempotent");

    /// <summary>
    /// A server order's removal is queued as "remove_discount_idempotent" but posted as
    /// "remove_discount".
    /// </summary>
    public Task<OrderCreateResult> RemoveDiscountAsync(int orderId, CancellationToken cancellationToken) =>
        orderId < 0
            ? RequireLocalStore().RemoveOfflineDiscountAsync(orderId, cancellationToken)
            : PostOrQueueOrderChangeAsync("remove_discount", orderId, new { orderId, clientMutationId = NewRequestKey("remove-discount") }, cancellationToken, commandType: "remove_discount_idempotent");

    /// <summary>
    /// A void passes a null item and a zero amount to the ledger entry; only the request body
    /// carries the manager PIN.
    /// </summary>
    public Task<AdjustmentResult> VoidOrderAsync(int orderId, string managerPin, string reason, string clientRequestKey, CancellationToken cancellationToken) =>
        PostReversalAsync("void_order", "void", orderId, null, 0m, reason, clientRequestKey, new { orderId, managerPin, reason, clientRequestKey }, cancellationToken);

    /// <summary>
    /// The item may be null. The amount, reason and request key go to both the ledger entry and the
    /// body.
    /// </summary>
    public Task<AdjustmentResult> RefundOrderAsync(int orderId, int? itemId, decimal amount, string managerPin, string reason, string clientRequestKey, CancellationToken cancellationToken) =>
        PostReversalAsync("refund_order", "refund", orderId, itemId, amount, reason, clientRequestKey, new { orderId, itemId, amount, managerPin, reason, clientRequestKey }, cancellationToken);

    /// <summary>
    /// The reversal is staged in the local end-of-day ledger before it is sent and confirmed with
    /// the server's answer, so the workstation's day report never misses one that was applied.
    /// </summary>
    private async Task<AdjustmentResult> PostReversalAsync(string action, string kind, int orderId, int? itemId, decimal amount, string reason, string clientRequestKey, object body, CancellationToken cancellationToken)
    {
        // With no end-of-day scope or no local store, nothing is staged and the request is simply
        // posted.
        var scope = CurrentEodScopeOrNull();
        LocalEodAdjustment? pending = null;
        if (localStore is not null && scope is not null)
        {
            // When no session is signed in, the ledger entry records user 0.
            pending = await localStore.StageEodReversalAsync(scope, kind, orderId, itemId, amount, reason, clientRequestKey, currentSessionResult?.UserId ?? 0, cancellationToken);
        }

        // If the post throws, the confirm step is skipped and the exception reaches the caller, so
        // the staged entry stays unconfirmed.
        var result = await PostAsync<AdjustmentResult>(action, body, cancellationToken);
        if (pending is not null && localStore is not null && scope is not null)
        {
            try
            {
                // CancellationToken.None keeps the confirm going even if the caller cancels after
                // the server has already applied the reversal.
                await localStore.ConfirmEodReversalAsync(pending, result, scope, CancellationToken.None);
            }
            catch (Exception ex)
            {
                // A ledger failure is only logged, because the server's result must still reach
                // the caller.
                FileLogger.Error($"The server applied the {kind}, but the local end-of-day ledger could not confirm it.", ex);
            }
        }

        // The server's result is returned whether or not the ledger confirm worked.
        return result;
    }

    /// <summary>
    /// Starting a recall returns the session that the later recall calls address by sessionId.
    /// </summary>
    public Task<OrderRecallSession> StartOrderRecallAsync(int orderId, CancellationToken cancellationToken) =>
        PostAsync<OrderRecallSession>("order_recall_start", new { orderId }, cancellationToken);

    /// <summary>
    /// The items go with the version the caller holds for the session.
    /// </summary>
    public Task<OrderRecallSession> UpdateOrderRecallAsync(long sessionId, int version, IReadOnlyList<OrderRecallItem> items, CancellationToken cancellationToken) =>
        PostAsync<OrderRecallSession>("order_recall_update", new { sessionId, version, items }, cancellationToken);

    /// <summary>
    /// The session is always read fresh, because it changes with each recall step.
    /// </summary>
    public Task<OrderRecallSession> GetOrderRecallAsync(long sessionId, CancellationToken cancellationToken) =>
        FetchUncachedPayloadAsync<OrderRecallSession>(Action("order_recall", ("session_id", sessionId)), cancellationToken);

    /// <summary>
    /// Authorization is a plain post and is not staged in the ledger.
    /// </summary>
    public Task<OrderRecallSession> AuthorizeOrderRecallAsync(long sessionId, string managerPin, string reason, CancellationToken cancellationToken) =>
        PostAsync<OrderRecallSession>("order_recall_authorize", new { sessionId, managerPin, reason }, cancellationToken);

    /// <summary>
    /// Collecting money goes through the ledger-staging path. Its ledger entry records methodType,
    /// not paymentMethod.
    /// </summary>
    public Task<OrderRecallSession> CollectOrderRecallAsync(long sessionId, decimal amount, int? paymentMethodId, string paymentMethod, string methodType, string reference, string managerPin, string clientRequestKey, CancellationToken cancellationToken) =>
        PostRecallSettlementAsync("order_recall_collect", "collect", sessionId, amount, methodType, reference, clientRequestKey, new
        {
            sessionId,
            amount,
            paymentMethodId,
            paymentMethod,
            methodType,
            reference,
            managerPin,
            clientRequestKey
        }, cancellationToken);

    /// <summary>
    /// A refund stages an entry with zero amount and empty method and reference; the server's
    /// session answer is recorded against it afterwards.
    /// </summary>
    public Task<OrderRecallSession> RefundOrderRecallAsync(long sessionId, string managerPin, string clientRequestKey, CancellationToken cancellationToken) =>
        PostRecallSettlementAsync("order_recall_refund", "refund", sessionId, 0m, "", "", clientRequestKey, new { sessionId, managerPin, clientRequestKey }, cancellationToken);

    /// <summary>
    /// A zero-balance commit moves no money, so it is posted without a ledger entry.
    /// </summary>
    public Task<OrderRecallSession> CommitZeroBalanceOrderRecallAsync(long sessionId, string managerPin, string reason, CancellationToken cancellationToken) =>
        PostAsync<OrderRecallSession>("order_recall_commit_zero", new { sessionId, managerPin, reason }, cancellationToken);

    /// <summary>
    /// Cancelling is a plain post that returns its own result type.
    /// </summary>
    public Task<OrderRecallCancelResult> CancelOrderRecallAsync(long sessionId, CancellationToken cancellationToken) =>
        PostAsync<OrderRecallCancelResult>("order_recall_cancel", new { sessionId }, cancellationToken);

    /// <summary>
    /// Money moved by a recall is staged in the local end-of-day ledger first and the server's
    /// answer is recorded against it.
    /// </summary>
    private async Task<OrderRecallSession> PostRecallSettlementAsync(string action, string kind, long sessionId, decimal amount, string method, string reference, string clientRequestKey, object body, CancellationToken cancellationToken)
    {
        // As with reversals, no scope or no store means nothing is staged.
        var scope = CurrentEodScopeOrNull();
        LocalEodAdjustment? pending = null;
        if (localStore is not null && scope is not null)
        {
            // The entry is staged before the post, with user 0 when no session is signed in.
            pending = await localStore.StageRecallEodIntentAsync(scope, kind, sessionId, amount, method, reference, clientRequestKey, currentSessionResult?.UserId ?? 0, cancellationToken);
        }

        // If this post throws, nothing is recorded against the staged entry.
        var session = await PostAsync<OrderRecallSession>(action, body, cancellationToken);
        if (pending is not null && localStore is not null && scope is not null)
        {
            try
            {
                // CancellationToken.None keeps the record going after the server has already moved
                // the money.
                await localStore.SaveRecallEodObservationAsync(scope, pending, session, CancellationToken.None);
            }
            catch (Exception ex)
            {
                // A ledger failure is only logged, and the session is still returned.
                FileLogger.Error($"The recall {kind} was saved on the server, but the local end-of-day ledger could not record it.", ex);
            }
        }

        return session;
    }

    /// <summary>
    /// Without a store or a current end-of-day scope this returns null; otherwise the store looks
    /// the id up within that scope.
    /// </summary>
    public async Task<int?> GetLocalOrderIdForCheckoutAsync(int orderId, CancellationToken cancellationToken) =>
        localStore is not null && CurrentEodScopeOrNull() is { } scope
            ? await localStore.FindAuthoritativeLocalOrderIdAsync(orderId, scope, cancellationToken)
            : null;

    /// <summary>
    /// Sends a change of a server order. When the server cannot be reached the same request is
    /// queued under the order (as commandType, by default the action) for the replay, and the
    /// failure still reaches the caller, which keeps the visible invoice in a local copy whose
    /// watermark then covers the queued change.
    /// </summary>
    private async Task<OrderCreateResult> PostOrQueueOrderChangeAsync(string action, int orderId, object body, CancellationToken cancellationToken, bool queueOnConnectivityFailure = true, string? commandType = null)
    {
        // Every exception that does not match the filter propagates without queuing.
        try
        {
            return await PostAsync<OrderCreateResult>(action, body, cancellationToken);
        }
        catch (Exception ex) when (queueOnConnectivityFailure && localStore is not null && orderId > 0 &&
                                   !cancellationToken.IsCancellationRequested && IsConnectivityFailure(ex))
        {
            // The queue type can differ from the posted action. apply_discount is posted but
            // queued as "apply_discount_idempotent".
            await EnqueueOutboxAsync(commandType ?? action, "order", orderId.ToString(CultureInfo.InvariantCulture), body, cancellationToken);
            // The bare throw keeps the original exception and stack, so callers see the
            // connectivity failure even after the change was queued.
            throw;
        }
    }

    /// <summary>
    /// Every local branch calls this, so a negative id with no open store fails with this message
    /// and not a null reference.
    /// </summary>
    private LocalSecureStore RequireLocalStore() =>
        localStore ?? throw new InvalidOperationException("This order is kept on the workstation, but no local store is open.");
}
