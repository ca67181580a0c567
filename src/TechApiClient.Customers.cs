/*
 * Customer, vehicle, reward and fleet-account calls of the API client, each sent as a named action
 * with query parameters or as a posted body. Customer, vehicle and fleet-account searches go to
 * the server first. When a failure passes the exception filter and a local store exists, they are
 * answered by filtering the local snapshot through MatchesLookup, and the original exception is
 * rethrown if there is no snapshot. Creating customers or fleet accounts, and changing plates,
 * save a local record while offline and queue an outbox entry with the same body for a later
 * replay. Vehicle saves that reach the server pass through PostVehicleAsync, which mirrors the
 * result into the local vehicle cache. Every fallback requires that the token is not cancelled, so
 * a cancellation always propagates.
 */
using System.Globalization;
using System.Text.Json;

namespace MelreVo;

/// <summary>
/// Customers, vehicles, fleet accounts and rewards. Searches fall back to the store's local
/// snapshot when the server cannot be reached.
/// </summary>
public sealed partial class TechApiClient : ITechApiClient
{
    /// <summary>
    /// requireFresh skips the local copy; otherwise a server failure is answered from the last
    /// copy of the same search, then from the local snapshot's vehicles.
    /// </summary>
    public async Task<IReadOnlyList<VehicleSummary>> SearchVehiclesAsync(string lookup, string state, CancellationToken cancellationToken, bool resolvePlate = false, int? fleetAccountId = null, bool requireFresh = false, bool savedOnly = false, bool includeOpenOrderStatus = true, bool allowHistory = false)
    {
        // Only the lookup is trimmed; a null fleetAccountId is passed through as a null parameter.
        var action = Action(
            "vehicle_search",
            ("lookup", lookup.Trim()),
            ("state", state),
            ("resolve_plate", resolvePlate),
            ("fleet_account_id", fleetAccountId),
            ("saved_only", savedOnly),
            ("include_open_order_status", includeOpenOrderStatus),
            ("allow_history", allowHistory));
        try
        {
            // requireFresh only chooses the uncached reader here; the catch filter below also
            // turns off the snapshot fallback for it.
            return requireFresh
                ? await GetUncachedListAsync<VehicleSummary>(action, cancellationToken)
                : await GetListAsync<VehicleSummary>(action, cancellationToken);
        }
        catch (Exception ex) when (!requireFresh && localStore is not null && !cancellationToken.IsCancellationRequested && IsOfflineReadyFailure(ex))
        {
            // A fallback happens only with a local store, an uncancelled token and a failure that
            // IsOfflineReadyFailure accepts; any other failure propagates unchanged.
            var snapshot = await LoadLocalSnapshotAsync(cancellationToken);
            if (snapshot is null)
            {
                // A bare throw rethrows the server failure with its stack trace when there is no
                // snapshot to answer from.
                throw;
            }

            FileLogger.Warning("Vehicle search answered from the local snapshot. Reason=" + ex.Message);
            // The snapshot search honours only the fleet id and the lookup text; state,
            // resolvePlate, savedOnly, includeOpenOrderStatus and allowHistory are ignored. A
            // null, zero or negative fleetAccountId applies no fleet filter, while 12 keeps only
            // vehicles whose FleetAccountId is 12.
            return snapshot.Vehicles
                .Where(vehicle => fleetAccountId is not > 0 || vehicle.FleetAccountId == fleetAccountId)
                .Where(vehicle => MatchesLookup(lookup, vehicle.Plate, vehicle.Vin, vehicle.DisplayName, vehicle.CustomerName))
                .ToArray();
        }
    }

    /// <summary>
    /// Case-insensitive substring match against any of the given fields after trimming the lookup.
    /// A blank lookup matches every record and null fields never match, so "abc" matches the plate
    /// "XABC1" but not a vehicle whose fields are all null.
    /// </summary>
    private static bool MatchesLookup(string lookup, params string?[] values)
    {
        var text = lookup.Trim();
        return text.Length == 0 || values.Any(value => value?.Contains(text, StringComparison.OrdinalIgnoreCase) == true);
    }

    /// <summary>
    /// VIN and plate are trimmed but not uppercased here, unlike the VIN and plate update calls
    /// below.
    /// </summary>
    public Task<VehicleSummary> DecodeVehicleAsync(string vin, string plate, CancellationToken cancellationToken) =>
        FetchPayloadAsync<VehicleSummary>(Action("decode_vehicle", ("vin", vin.Trim()), ("plate", plate.Trim())), cancellationToken);

    /// <summary>
    /// Keeps the older signature by passing an empty engine to the full overload.
    /// </summary>
    public Task<IReadOnlyList<VehicleCatalogOption>> GetVehicleCatalogOptionsAsync(string step, string make, string model, string year, CancellationToken cancellationToken) =>
        GetVehicleCatalogOptionsAsync(step, make, model, year, "", cancellationToken);

    public Task<IReadOnlyList<VehicleCatalogOption>> GetVehicleCatalogOptionsAsync(string step, string make, string model, string year, string engine, CancellationToken cancellationToken) =>
        GetListAsync<VehicleCatalogOption>(
            Action("vehicle_catalog_options", ("step", step), ("make", make), ("model", model), ("year", year), ("engine", engine)),
            cancellationToken);

    public async Task<IReadOnlyList<CustomerSummary>> SearchCustomersAsync(string query, CancellationToken cancellationToken)
    {
        try
        {
            // The fallback below matches the query against display name, phone and email only.
            return await GetListAsync<CustomerSummary>(Action("customer_search", ("query", query.Trim())), cancellationToken);
        }
        catch (Exception ex) when (localStore is not null && !cancellationToken.IsCancellationRequested && IsOfflineReadyFailure(ex))
        {
            var snapshot = await LoadLocalSnapshotAsync(cancellationToken);
            if (snapshot is null)
            {
                throw;
            }

            FileLogger.Warning("Customer search answered from the local snapshot. Reason=" + ex.Message);
            return snapshot.Customers
                .Where(customer => MatchesLookup(query, customer.DisplayName, customer.Phone, customer.Email))
                .ToArray();
        }
    }

    public async Task<CustomerSummary> GetCustomerAsync(int customerId, CancellationToken cancellationToken)
    {
        // A negative id is a customer that exists only on this workstation. It is never sent to
        // the server, and a miss throws. Zero and positive ids go to the server.
        if (customerId < 0)
        {
            return await GetOfflineCustomerAsync(customerId, cancellationToken)
                ?? throw new InvalidOperationException("The customer was not found on this workstation.");
        }

        try
        {
            return await FetchPayloadAsync<CustomerSummary>(Action("customer", ("customer_id", customerId)), cancellationToken);
        }
        catch (Exception ex) when (localStore is not null && !cancellationToken.IsCancellationRequested && IsOfflineReadyFailure(ex))
        {
            // The fallback looks up this single customer by id; if it is missing, the server
            // failure is rethrown.
            var local = await GetOfflineCustomerAsync(customerId, cancellationToken);
            if (local is null)
            {
                throw;
            }

            FileLogger.Warning("Customer answered from the local snapshot. Reason=" + ex.Message);
            return local;
        }
    }

    public async Task<IReadOnlyList<VehicleSummary>> GetCustomerVehiclesAsync(int customerId, CancellationToken cancellationToken, int? fleetAccountId = null, string search = "", int limit = 0, int offset = 0)
    {
        // A limit or offset of zero or less is sent as null instead of a number.
        var action = Action(
            "customer_vehicles",
            ("customer_id", customerId),
            ("fleet_account_id", fleetAccountId),
            ("search", search.Trim()),
            ("limit", limit > 0 ? limit : null),
            ("offset", offset > 0 ? offset : null));
        try
        {
            return await GetListAsync<VehicleSummary>(action, cancellationToken);
        }
        catch (Exception ex) when (localStore is not null && !cancellationToken.IsCancellationRequested && IsOfflineReadyFailure(ex))
        {
            var snapshot = await LoadLocalSnapshotAsync(cancellationToken);
            if (snapshot is null)
            {
                throw;
            }

            // The offline filter keeps the customer's vehicles, applies the same fleet rule as the
            // vehicle search, and matches search against plate, VIN and display name. It then
            // skips offset rows, where a negative offset counts as zero. With offset 20 and limit
            // 10, the 21st to 30th matches are returned.
            IEnumerable<VehicleSummary> vehicles = snapshot.Vehicles
                .Where(vehicle => vehicle.CustomerId == customerId)
                .Where(vehicle => fleetAccountId is not > 0 || vehicle.FleetAccountId == fleetAccountId)
                .Where(vehicle => MatchesLookup(search, vehicle.Plate, vehicle.Vin, vehicle.DisplayName))
                .Skip(Math.Max(0, offset));
            // Without a positive limit, every match after the offset is returned.
            return (limit > 0 ? vehicles.Take(limit) : vehicles).ToArray();
        }
    }

    /// <summary>
    /// There is no offline fallback; any failure reaches the caller.
    /// </summary>
    public Task<VehicleAssociationResult> DeleteCustomerVehicleAsync(int customerId, int vehicleId, CancellationToken cancellationToken) =>
        PostAsync<VehicleAssociationResult>("delete_customer_vehicle", new { customerId, vehicleId }, cancellationToken);

    /// <summary>
    /// Offline, the customer is queued under a new client key; the replay creates it on the
    /// server and links the local copy to the server's record.
    /// </summary>
    public async Task<CustomerSummary> CreateCustomerAsync(string firstName, string lastName, string phone, string email, string address, CancellationToken cancellationToken, string city = "", string state = "", string postalCode = "", bool autoEmailReceipt = false)
    {
        // The key is made before the try so that the server body, the local record and the outbox
        // entry all carry the same client key.
        var clientKey = NewRequestKey("customer");
        var body = new { firstName, lastName, phone, email, address, city, state, postalCode, autoEmailReceipt, clientKey };
        try
        {
            // The server's answer is normalised through OrderInputPolicy.UppercaseCustomer before
            // it is returned.
            return UppercaseCustomer(await PostAsync<CustomerSummary>("create_customer", body, cancellationToken));
        }
        catch (Exception ex) when (localStore is not null && !cancellationToken.IsCancellationRequested && IsOfflineReadyFailure(ex))
        {
            // The local copy is saved under the current snapshot scope and is uppercased the same
            // way as a server answer, so callers see one form either way.
            var local = UppercaseCustomer(await localStore.SaveOfflineCustomerAsync(
                SnapshotScopeKey(),
                clientKey,
                firstName,
                lastName,
                phone,
                email,
                address,
                city,
                state,
                postalCode,
                autoEmailReceipt,
                cancellationToken));
            // The outbox entry is queued only after the local save has succeeded. If that save
            // throws, nothing is queued and the exception escapes the catch block.
            await EnqueueOutboxAsync("create_customer", "customer", clientKey, body, cancellationToken);
            FileLogger.Warning("Customer saved locally; it syncs when the server is back. Reason=" + ex.Message);
            return local;
        }
    }

    private static CustomerSummary UppercaseCustomer(CustomerSummary customer) => OrderInputPolicy.UppercaseCustomer(customer);

    /// <summary>
    /// Updates have no offline fallback, so any failure propagates. Only the returned customer is
    /// uppercased.
    /// </summary>
    public async Task<CustomerSummary> UpdateCustomerAsync(int customerId, string firstName, string lastName, string phone, string email, string address, string city, string state, string postalCode, CancellationToken cancellationToken, bool autoEmailReceipt = false) =>
        UppercaseCustomer(await PostAsync<CustomerSummary>("update_customer", new
        {
            customerId,
            firstName,
            lastName,
            phone,
            email,
            address,
            city,
            state,
            postalCode,
            autoEmailReceipt
        }, cancellationToken));

    /// <summary>
    /// Creates a vehicle without an order; it shares PostCreateVehicleAsync with the order variant.
    /// </summary>
    public Task<VehicleSummary> CreateVehicleAsync(int customerId, string lookup, int? odometer, string licensePlate, string state, CancellationToken cancellationToken, VehicleSummary? manualVehicle = null, bool isWalkIn = false, bool isDealerPlate = false, IReadOnlyList<int>? confirmedVehicleIds = null) =>
        PostCreateVehicleAsync(null, customerId, lookup, odometer, licensePlate, state, cancellationToken, manualVehicle, isWalkIn, isDealerPlate, confirmedVehicleIds);

    /// <summary>
    /// Same body as CreateVehicleAsync, with the order id filled in.
    /// </summary>
    public Task<VehicleSummary> CreateVehicleForOrderAsync(int orderId, int customerId, string lookup, int? odometer, string licensePlate, string state, CancellationToken cancellationToken, VehicleSummary? manualVehicle = null, bool isWalkIn = false, bool isDealerPlate = false, IReadOnlyList<int>? confirmedVehicleIds = null) =>
        PostCreateVehicleAsync(orderId, customerId, lookup, odometer, licensePlate, state, cancellationToken, manualVehicle, isWalkIn, isDealerPlate, confirmedVehicleIds);

    /// <summary>
    /// A vehicle created outside an order sends a null order.
    /// </summary>
    private Task<VehicleSummary> PostCreateVehicleAsync(int? orderId, int customerId, string lookup, int? odometer, string licensePlate, string state, CancellationToken cancellationToken, VehicleSummary? manualVehicle, bool isWalkIn, bool isDealerPlate, IReadOnlyList<int>? confirmedVehicleIds) =>
        PostVehicleAsync("create_vehicle", new
        {
            orderId,
            customerId,
            lookup,
            odometer,
            licensePlate,
            state,
            manualVehicle,
            isWalkIn,
            isDealerPlate,
            confirmedVehicleIds = confirmedVehicleIds ?? Array.Empty<int>(),
            clientRequestKey = NewRequestKey("vehicle")
        }, cancellationToken);

    /// <summary>
    /// A vehicle the server saved is also kept in the local vehicle cache; a cache failure is only
    /// logged because the server already holds the vehicle.
    /// </summary>
    private async Task<VehicleSummary> PostVehicleAsync(string action, object body, CancellationToken cancellationToken)
    {
        // A server failure propagates before the cache is touched, so the local cache only ever
        // receives vehicles the server returned.
        var saved = await PostAsync<VehicleSummary>(action, body, cancellationToken);
        if (localStore is not null)
        {
            try
            {
                // CancellationToken.None keeps a caller's cancellation from skipping the cache
                // update after the server has already saved the vehicle.
                await localStore.ApplySavedVehicleProfileAsync(SnapshotScopeKey(), saved, CancellationToken.None);
                await localStore.CacheVehicleProfileAsync(saved, CancellationToken.None);
            }
            catch (Exception cacheEx)
            {
                FileLogger.Error("Vehicle saved on server, but local vehicle cache refresh failed.", cacheEx);
            }
        }

        return saved;
    }

    /// <summary>
    /// A new vehicle for a local order is saved as that order's vehicle creation draft under the
    /// vehicle's customer; the replay creates it on the server before the order. It comes back
    /// with its local (negative) id.
    /// </summary>
    public async Task<VehicleSummary> SaveOfflineVehicleForOrderAsync(int orderId, VehicleSummary vehicle, CancellationToken cancellationToken)
    {
        // Throws when no local store is configured, before any scope or customer lookup.
        var store = RequireLocalStore();
        // The sign-in scope is required because the draft is filed under it.
        var scope = CurrentEodScopeOrNull()
            ?? throw new InvalidOperationException("Sign in to this store before a vehicle can be saved offline.");
        // The vehicle's customer is recorded as a reference string: 42 gives "server:42", a
        // negative id gives "local:" plus that local customer's client key, and 0 gives "walkin".
        var customerReference = vehicle.CustomerId switch
        {
            > 0 => "server:" + vehicle.CustomerId.ToString(CultureInfo.InvariantCulture),
            < 0 => "local:" + (await store.FindCustomerAsync(SnapshotScopeKey(), vehicle.CustomerId, cancellationToken))?.ClientKey,
            _ => "walkin"
        };
        // Every call attaches a draft with a fresh "vehicle" request key.
        var draft = await store.AttachOfflineVehicleDraftAsync(orderId, vehicle, scope, cancellationToken, NewRequestKey("vehicle"), customerReference);
        // The returned vehicle carries the draft's local vehicle id in place of its own id.
        return draft.Vehicle with { Id = draft.LocalVehicleId };
    }

    /// <summary>
    /// The vehicle saved offline for a local order, from the order's creation draft; null when the
    /// order holds no such vehicle.
    /// </summary>
    public async Task<VehicleSummary> GetOfflineOrderVehicleAsync(int orderId, CancellationToken cancellationToken)
    {
        // Returns null when there is no local store or signed-in scope, when the order cannot be
        // loaded, or when the order's vehicle id is not negative, meaning it was not saved
        // offline.
        if (localStore is null || CurrentEodScopeOrNull() is not { } scope ||
            await localStore.LoadOfflineOrderAsync(orderId, cancellationToken) is not { VehicleId: < 0 } order)
        {
            return null!;
        }

        // Drafts are keyed by the order's origin: OriginServerOrderId 57 gives "server:57", and an
        // order with no positive origin id uses "local:" plus its local order key.
        var orderKey = order.OriginServerOrderId is > 0
            ? "server:" + order.OriginServerOrderId.Value.ToString(CultureInfo.InvariantCulture)
            : "local:" + order.LocalOrderKey;
        // Each draft's JSON is deserialized and the first whose LocalVehicleId equals the order's
        // vehicle id is taken; a draft that deserializes to null is skipped by the
        // null-conditional check.
        var draft = (await localStore.LoadVehicleCreationDraftsAsync(scope, orderKey, cancellationToken))
            .Select(intent => JsonSerializer.Deserialize<OfflineVehicleOrderDraft>(intent.DraftJson))
            .FirstOrDefault(saved => saved?.LocalVehicleId == order.VehicleId);
        return draft is null ? null! : draft.Vehicle with { Id = draft.LocalVehicleId };
    }

    /// <summary>
    /// The VIN is trimmed and uppercased before sending, and the saved result refreshes the local
    /// cache through PostVehicleAsync.
    /// </summary>
    public Task<VehicleSummary> UpdateVehicleVinAsync(VehicleSummary vehicle, string vin, CancellationToken cancellationToken) =>
        PostVehicleAsync("update_vehicle_vin", new { vehicleId = vehicle.Id, vin = vin.Trim().ToUpperInvariant() }, cancellationToken);

    /// <summary>
    /// Sends only the vehicle id and the flag; the server's returned vehicle is cached.
    /// </summary>
    public Task<VehicleSummary> UpdateVehicleCarfaxReportingAsync(VehicleSummary vehicle, bool enabled, CancellationToken cancellationToken) =>
        PostVehicleAsync("update_vehicle_carfax_reporting", new { vehicleId = vehicle.Id, enabled }, cancellationToken);

    /// <summary>
    /// The identifier value is trimmed and sent with the fleet account it belongs to.
    /// </summary>
    public Task<VehicleSummary> UpdateVehicleIdentifierAsync(VehicleSummary vehicle, int fleetAccountId, string value, CancellationToken cancellationToken) =>
        PostVehicleAsync("update_vehicle_identifier", new { vehicleId = vehicle.Id, fleetAccountId, value = value.Trim() }, cancellationToken);

    /// <summary>
    /// Both whole vehicle records are posted together with the caller's same-vehicle decision.
    /// </summary>
    public Task<VehicleSummary> ResolveCarfaxVehicleIdentityAsync(VehicleSummary sourceVehicle, VehicleSummary candidate, bool samePhysicalVehicle, CancellationToken cancellationToken) =>
        PostVehicleAsync("resolve_carfax_vehicle_identity", new { sourceVehicle, candidate, samePhysicalVehicle }, cancellationToken);

    /// <summary>
    /// Sends the source vehicle's id only, but the full replacement record, along with the caller's
    /// mode string.
    /// </summary>
    public Task<VehicleSummary> ReplaceOrderVehicleIdentityAsync(int orderId, VehicleSummary sourceVehicle, string mode, VehicleSummary replacement, CancellationToken cancellationToken) =>
        PostVehicleAsync("replace_order_vehicle_identity", new { orderId, sourceVehicleId = sourceVehicle.Id, mode, replacement }, cancellationToken);

    /// <summary>
    /// A plate that other vehicles of the business carry is refused with the conflicting ids;
    /// the retry names them in confirmedVehicleIds to move the plate. When the server cannot be
    /// reached the saved vehicle takes the plate and the change is queued for the replay.
    /// </summary>
    public async Task<VehicleSummary> UpdateVehiclePlateAsync(VehicleSummary vehicle, string plate, string state, CancellationToken cancellationToken, IReadOnlyList<int>? confirmedVehicleIds = null, int? fleetAccountId = null, string? identifierValue = null, bool isDealerPlate = false)
    {
        // Plate and state are normalised once, so the server call, the local copy and the queued
        // replay all use the same trimmed, uppercased values.
        var body = new
        {
            vehicleId = vehicle.Id,
            plate = plate.Trim().ToUpperInvariant(),
            state = state.Trim().ToUpperInvariant(),
            confirmedVehicleIds = confirmedVehicleIds ?? Array.Empty<int>(),
            fleetAccountId,
            identifierValue,
            isDealerPlate
        };
        try
        {
            // This fallback filters with IsConnectivityFailure rather than IsOfflineReadyFailure,
            // which the other calls in this class use.
            return await PostVehicleAsync("update_vehicle_plate", body, cancellationToken);
        }
        catch (Exception ex) when (localStore is not null && !cancellationToken.IsCancellationRequested && IsConnectivityFailure(ex))
        {
            // The local copy changes only plate, state and dealer flag; the fleet id, identifier
            // value and confirmed ids reach the server only through the replay body.
            var local = vehicle with { Plate = body.plate, PlateState = body.state, IsDealerPlate = isDealerPlate };
            await localStore.ApplySavedVehicleProfileAsync(SnapshotScopeKey(), local, cancellationToken);
            // The outbox entry is keyed by the vehicle id as invariant text, which can be a
            // negative local id.
            await EnqueueOutboxAsync("update_vehicle_plate", "vehicle", vehicle.Id.ToString(CultureInfo.InvariantCulture), body, cancellationToken);
            FileLogger.Warning("Plate change saved locally; it syncs when the server is back. Reason=" + ex.Message);
            return local;
        }
    }

    /// <summary>
    /// This overload fills the drive type from the vehicle's current value.
    /// </summary>
    public Task<VehicleSummary> CompleteVehicleProfileAsync(VehicleSummary vehicle, string year, string make, string model, string trim, string engine, string vin, CancellationToken cancellationToken) =>
        CompleteVehicleProfileAsync(vehicle, year, make, model, trim, engine, vehicle.DriveType, vin, cancellationToken);

    /// <summary>
    /// The chosen catalog option is posted whole as the engine.
    /// </summary>
    public Task<VehicleSummary> ConfirmMissingVehicleEngineAsync(VehicleSummary vehicle, VehicleCatalogOption engineOption, CancellationToken cancellationToken) =>
        PostVehicleAsync("confirm_missing_vehicle_engine", new { vehicleId = vehicle.Id, engine = engineOption }, cancellationToken);

    /// <summary>
    /// Reward status is always fetched uncached and has no offline fallback.
    /// </summary>
    public Task<RewardStatus> GetRewardStatusAsync(int customerId, int? vehicleId, int? orderId, CancellationToken cancellationToken) =>
        FetchUncachedPayloadAsync<RewardStatus>(Action("reward_status", ("customer_id", customerId), ("vehicle_id", vehicleId), ("order_id", orderId)), cancellationToken);

    /// <summary>
    /// replaceExisting is passed through to the server as given.
    /// </summary>
    public Task<RewardStatus> EnrollRewardAsync(int customerId, int? vehicleId, int programId, bool replaceExisting, int? orderId, CancellationToken cancellationToken) =>
        PostAsync<RewardStatus>("enroll_reward", new { customerId, vehicleId, programId, replaceExisting, orderId }, cancellationToken);

    /// <summary>
    /// Apply and unapply post the same shape of body and return the same result type.
    /// </summary>
    public Task<RewardApplyResult> ApplyRewardAsync(int customerId, int? vehicleId, int orderId, CancellationToken cancellationToken) =>
        PostAsync<RewardApplyResult>("apply_reward", new { customerId, vehicleId, orderId }, cancellationToken);

    public Task<RewardApplyResult> UnapplyRewardAsync(int customerId, int? vehicleId, int orderId, CancellationToken cancellationToken) =>
        PostAsync<RewardApplyResult>("unapply_reward", new { customerId, vehicleId, orderId }, cancellationToken);

    /// <summary>
    /// Fetched uncached, like the reward status.
    /// </summary>
    public Task<RewardStatus> GetRewardVisitResultAsync(int orderId, CancellationToken cancellationToken) =>
        FetchUncachedPayloadAsync<RewardStatus>(Action("reward_visit_result", ("order_id", orderId)), cancellationToken);

    public async Task<IReadOnlyList<FleetAccountSummary>> SearchFleetAccountsAsync(string query, CancellationToken cancellationToken)
    {
        try
        {
            // The fallback below needs both a snapshot and a non-null fleet account list;
            // otherwise the server failure is rethrown.
            return await GetListAsync<FleetAccountSummary>(Action("fleet_accounts", ("query", query.Trim())), cancellationToken);
        }
        catch (Exception ex) when (localStore is not null && !cancellationToken.IsCancellationRequested && IsOfflineReadyFailure(ex))
        {
            if (await LoadLocalSnapshotAsync(cancellationToken) is not { FleetAccounts: { } accounts })
            {
                throw;
            }

            FileLogger.Warning("Fleet account search answered from the local snapshot. Reason=" + ex.Message);
            // Offline matching covers the account name and contact only.
            return accounts.Where(account => MatchesLookup(query, account.Name, account.Contact)).ToArray();
        }
    }

    /// <summary>
    /// The paged search has no offline fallback, and offset and limit are sent exactly as given.
    /// </summary>
    public Task<FleetAccountPage> SearchFleetAccountsPageAsync(string query, int offset, int limit, CancellationToken cancellationToken) =>
        FetchPayloadAsync<FleetAccountPage>(Action("fleet_accounts_page", ("query", query.Trim()), ("offset", offset), ("limit", limit)), cancellationToken);

    /// <summary>
    /// No offline fallback; the detail comes only from the server.
    /// </summary>
    public Task<FleetAccountDetailResult> GetFleetAccountDetailAsync(int fleetAccountId, CancellationToken cancellationToken) =>
        FetchPayloadAsync<FleetAccountDetailResult>(Action("fleet_account_detail", ("fleet_account_id", fleetAccountId)), cancellationToken);

    /// <summary>
    /// The client key is sent alongside the id; failures propagate.
    /// </summary>
    public Task<FleetAccountDeleteResult> DeleteFleetAccountAsync(int fleetAccountId, string clientKey, CancellationToken cancellationToken) =>
        PostAsync<FleetAccountDeleteResult>("delete_fleet_account", new { fleetAccountId, clientKey }, cancellationToken);

    /// <summary>
    /// Filter fields are passed exactly as held in the criteria, including null or empty values.
    /// </summary>
    public Task<FleetOrderPage> GetFleetAccountOrdersPageAsync(int fleetAccountId, string view, int offset, int limit, FleetInvoiceFilterCriteria filter, CancellationToken cancellationToken) =>
        FetchUncachedPayloadAsync<FleetOrderPage>(
            Action(
                "fleet_account_orders",
                ("fleet_account_id", fleetAccountId),
                ("view", view),
                ("offset", offset),
                ("limit", limit),
                ("date_from", filter.DateFrom),
                ("date_to", filter.DateTo),
                ("year", filter.Year),
                ("make", filter.Make),
                ("model", filter.Model),
                ("plate_or_vin", filter.PlateOrVin)),
            cancellationToken);

    /// <summary>
    /// Offline, the account is saved locally and queued under its client key; the replay creates
    /// it and maps the key to the server's account.
    /// </summary>
    public async Task<FleetAccountSummary> CreateFleetAccountAsync(FleetAccountProfile profile, CancellationToken cancellationToken)
    {
        // Same pattern as customer creation: one client key for the server body, the local account
        // and the outbox entry.
        var clientKey = NewRequestKey("fleet");
        var body = new { profile, clientKey };
        try
        {
            return await PostAsync<FleetAccountSummary>("create_fleet_account", body, cancellationToken);
        }
        catch (Exception ex) when (localStore is not null && !cancellationToken.IsCancellationRequested && IsOfflineReadyFailure(ex))
        {
            // The local account is saved before queuing, so a failed local save leaves no outbox
            // entry behind.
            var local = await localStore.SaveLocalFleetAccountAsync(clientKey, profile, cancellationToken);
            await EnqueueOutboxAsync("create_fleet_account", "fleet_account", clientKey, body, cancellationToken);
            FileLogger.Warning("Fleet account saved locally; it syncs when the server is back. Reason=" + ex.Message);
            return local;
        }
    }

    public async Task<FleetAccountSummary> UpdateFleetAccountAsync(int fleetAccountId, string clientKey, FleetAccountProfile profile, CancellationToken cancellationToken)
    {
        var body = new { fleetAccountId, clientKey, profile };
        try
        {
            // After a successful update the server's account is upserted locally with
            // CancellationToken.None so the local copy matches the server.
            var saved = await PostAsync<FleetAccountSummary>("update_fleet_account", body, cancellationToken);
            if (localStore is not null)
            {
                await localStore.UpsertFleetAccountsAsync([saved], CancellationToken.None);
            }

            return saved;
        }
        catch (Exception ex) when (localStore is not null && !cancellationToken.IsCancellationRequested && IsOfflineReadyFailure(ex))
        {
            // The offline change is saved under the client key, even when that key is blank.
            var local = await localStore.SaveLocalFleetAccountAsync(clientKey, profile, cancellationToken);
            // The outbox key is the client key, or the account id when the key is blank: an empty
            // key with id 9 queues under "9".
            await EnqueueOutboxAsync(
                "update_fleet_account",
                "fleet_account",
                string.IsNullOrWhiteSpace(clientKey) ? fleetAccountId.ToString(CultureInfo.InvariantCulture) : clientKey,
                body,
                cancellationToken);
            FileLogger.Warning("Fleet account change saved locally; it syncs when the server is back. Reason=" + ex.Message);
            return local;
        }
    }

    /// <summary>
    /// Each call makes a fresh "fleet-payment" request key, so two calls never share a key. There
    /// is no offline fallback for payments.
    /// </summary>
    public Task<FleetAccountPaymentResult> AddFleetAccountPaymentAsync(int fleetAccountId, decimal amount, string paymentMethod, string reference, CancellationToken cancellationToken, int? serviceOrderId = null) =>
        PostAsync<FleetAccountPaymentResult>("add_fleet_account_payment", new
        {
            fleetAccountId,
            amount,
            paymentMethod,
            reference,
            serviceOrderId,
            clientRequestKey = NewRequestKey("fleet-payment")
        }, cancellationToken);

    /// <summary>
    /// The expected total is sent with the order ids; each call gets its own "fleet-batch-payment"
    /// key.
    /// </summary>
    public Task<FleetAccountPaymentResult> AddFleetAccountBatchPaymentAsync(int fleetAccountId, IReadOnlyList<int> serviceOrderIds, decimal expectedAmount, string paymentMethod, string reference, CancellationToken cancellationToken) =>
        PostAsync<FleetAccountPaymentResult>("add_fleet_account_batch_payment", new
        {
            fleetAccountId,
            serviceOrderIds,
            expectedAmount,
            paymentMethod,
            reference,
            clientRequestKey = NewRequestKey("fleet-batch-payment")
        }, cancellationToken);
}
