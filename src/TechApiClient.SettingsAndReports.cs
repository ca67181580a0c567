/*
 * Handles order creation, technician sign-in, settings and report reads for the technician API
 * client, choosing between server calls and an optional encrypted local store. Settings and
 * recommendation reads return null or an empty list on any failure. Sign-in, report totals and oil
 * pricing fall back to the local store after certain server failures, and only when a local store
 * exists. Report totals merge any server summary with locally saved orders. Oil pricing is saved
 * locally after each successful server read, so offline mode and later fallbacks return the last
 * copy received.
 */
using System.Globalization;

namespace MelreVo;

public sealed partial class TechApiClient : ITechApiClient
{
    public async Task<OrderCreateResult> CreateOrderAsync(CustomerSummary customer, FleetAccountSummary? fleetAccount, int? odometer, CancellationToken cancellationToken)
    {
        // Failures from PostAsync are not caught here, so they reach the caller.
        return await PostAsync<OrderCreateResult>("create_order", BuildCreateOrderRequest(customer, fleetAccount, odometer), cancellationToken);
    }

    public async Task<VehicleSummary?> GetVehicleByIdAsync(int vehicleId, CancellationToken cancellationToken)
    {
        // Reads only the local snapshot and makes no server call; the result is null when there is
        // no snapshot or no vehicle has that id.
        var snapshot = await LoadLocalSnapshotAsync(cancellationToken);
        return snapshot?.Vehicles.FirstOrDefault(v => v.Id == vehicleId);
    }

    public async Task<CustomerSummary?> GetOfflineCustomerAsync(int customerId, CancellationToken cancellationToken)
    {
        // Without a local store the result is null. Otherwise the lookup is limited to the current
        // SnapshotScopeKey.
        return localStore is null
            ? null
            : await localStore.FindCustomerAsync(SnapshotScopeKey(), customerId, cancellationToken);
    }

    public async Task<LoginResult> LoginAsync(string pin, CancellationToken cancellationToken)
    {
        try
        {
            var result = await PostAsync<LoginResult>("login", new TechLoginRequest(pin), cancellationToken);
            if (result.Success)
            {
                // A success reply with a blank token calls Logout and is turned into a failure, so
                // it is never returned as a signed-in result.
                if (string.IsNullOrWhiteSpace(result.Token))
                {
                    Logout();
                    result.Success = false;
                    result.Message = $"Sign-in completed but {AppBranding.ShopName} did not return an active technician session.";
                }
                else
                {
                    await AfterSuccessfulLoginAsync(cancellationToken);
                    return result;
                }
            }
            return result;
        }
        catch (HttpRequestException) when (localStore is not null)
        {
            // Only network errors reach the offline attempt, and only when a local store exists;
            // any other exception propagates.
            FileLogger.Warning("Server login unavailable. Attempting encrypted local login.");
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested && localStore is not null)
        {
            // A cancellation while the caller's token is still live is treated as a timeout. A
            // cancellation the caller asked for is not caught.
            FileLogger.Warning("Server login timed out. Attempting encrypted local login.");
        }

        // Reached only after a server failure, so a locally cached PIN can still sign in then. A
        // PIN carries no user name, so only an entry cached under a blank name matches it.
        if (localStore is not null && await localStore.TryLoginOfflineAsync("", pin, cancellationToken) is { Success: true } offline)
        {
            await AfterSuccessfulLoginAsync(cancellationToken);
            return offline;
        }

        // Reached only when a local store exists but the cached PIN did not sign in.
        return new LoginResult(false, $"{AppBranding.ShopName} is offline and this PIN is not cached locally.");
    }

    public async Task<IReadOnlyList<ManufacturerMaintenanceRecommendation>> GetRecommendedMaintenanceAsync(VehicleSummary vehicle, CancellationToken cancellationToken)
    {
        return await GetRecommendedMaintenanceAsync(vehicle.Id, cancellationToken);
    }

    public async Task<IReadOnlyList<ManufacturerMaintenanceRecommendation>> GetRecommendedMaintenanceAsync(int vehicleId, CancellationToken cancellationToken)
    {
        try
        {
            // The id is formatted invariantly and escaped, so vehicle 42 requests
            // "vehicle_recommendations&vehicle_id=42".
            var recommendations = await GetAsync<ManufacturerMaintenanceRecommendation[]>($"vehicle_recommendations&vehicle_id={Uri.EscapeDataString(vehicleId.ToString(CultureInfo.InvariantCulture))}", cancellationToken);
            return recommendations ?? Array.Empty<ManufacturerMaintenanceRecommendation>();
        }
        catch
        {
            // Every exception, cancellation included, gives an empty list, so callers never see an
            // error from this read.
            return Array.Empty<ManufacturerMaintenanceRecommendation>();
        }
    }

    public async Task<PreferredBrandSettings?> GetPreferredBrandSettingsAsync(CancellationToken cancellationToken)
    {
        try
        {
            return await GetAsync<PreferredBrandSettings?>("admin_preferred_brand_settings", cancellationToken);
        }
        catch
        {
            // Any exception, cancellation included, gives null, which callers cannot tell apart
            // from a server reply of null. The three settings reads below behave the same way.
            return null;
        }
    }

    public async Task<StickerDesignSettings?> GetStickerDesignSettingsAsync(CancellationToken cancellationToken)
    {
        try
        {
            return await GetAsync<StickerDesignSettings?>("admin_sticker_design_settings", cancellationToken);
        }
        catch
        {
            return null;
        }
    }

    public async Task<StickerOilMappingSettings?> GetStickerOilMappingSettingsAsync(CancellationToken cancellationToken)
    {
        try
        {
            return await GetAsync<StickerOilMappingSettings?>("admin_sticker_oil_mappings", cancellationToken);
        }
        catch
        {
            return null;
        }
    }

    public async Task<StoreWorkflowSettings?> GetStoreWorkflowSettingsAsync(CancellationToken cancellationToken)
    {
        try
        {
            return await GetAsync<StoreWorkflowSettings?>("admin_store_workflow_settings", cancellationToken);
        }
        catch
        {
            return null;
        }
    }

    public Task<ShiftSummary?> GetShiftSummaryAsync(CancellationToken cancellationToken)
        => LoadReportSummaryAsync("shift_summary", cancellationToken);

    public Task<ShiftSummary?> GetDailyTotalsAsync(CancellationToken cancellationToken)
        => LoadReportSummaryAsync("daily_totals", cancellationToken);

    /// <summary>
    /// Used for both shift summary and daily totals; the action name only picks the server endpoint
    /// and labels the log line.
    /// </summary>
    private async Task<ShiftSummary?> LoadReportSummaryAsync(string action, CancellationToken cancellationToken)
    {
        ShiftSummary? remote = null;
        Exception? remoteFailure = null;
        try
        {
            remote = await FetchPayloadAsync<ShiftSummary>(action, cancellationToken);
        }
        catch (Exception ex) when (localStore is not null && !cancellationToken.IsCancellationRequested && IsOfflineReadyFailure(ex))
        {
            // The failure is kept so it can be rethrown later if no data exists at all, and so the
            // summary can be marked as local.
            remoteFailure = ex;
            FileLogger.Warning($"Using encrypted local transactions for {action}. Reason={ex.Message}");
        }

        if (localStore is null)
        {
            // Without a local store, a server summary is returned as it is. Otherwise the caught
            // failure is rethrown, or a generic error if none was caught.
            return remote ?? throw (remoteFailure ?? new InvalidOperationException("Daily totals are unavailable."));
        }

        var localOrders = await localStore.LoadLocalReportOrdersAsync(cancellationToken);
        // An error is raised only when neither source has data; local orders alone are enough to
        // build a summary.
        if (remote is null && localOrders.Count == 0)
        {
            throw remoteFailure ?? new InvalidOperationException("Daily totals are unavailable and no local transactions were found.");
        }

        // Remote may be null here, so Reconcile must work from local orders only, measured against
        // the current local time.
        var summary = OfflineReportSummaryReconciler.Reconcile(remote, localOrders, DateTimeOffset.Now);
        // Marked as a local summary when offline mode is on or the server call failed. Only a
        // clean online fetch is returned unmarked.
        return !isOfflineMode && remoteFailure is null
            ? summary
            : summary with { IsOfflineLocalSummary = true };
    }

    public async Task<VehicleHistoryReportResult?> GetVehicleHistoryAsync(int vehicleId, int? customerId, CancellationToken cancellationToken)
    {
        // Sent as an anonymous object; customerId can be null.
        var request = new { vehicleId, customerId };
        return await PostAsync<VehicleHistoryReportResult?>("vehicle_history", request, cancellationToken);
    }

    public async Task<OilPricingAdminSettings?> GetOilPricingSettingsAsync(CancellationToken cancellationToken)
    {
        // In offline mode the cache is read directly and the server is not tried.
        if (isOfflineMode && localStore is not null)
        {
            return await localStore.LoadOilPricingSettingsAsync(SnapshotScopeKey(), cancellationToken);
        }

        try
        {
            var settings = await GetPayloadAsync<OilPricingAdminSettings>("admin_oil_pricing_settings", cancellationToken);
            if (localStore is not null)
            {
                // Each successful fetch replaces the cached copy under the current scope key.
                await localStore.SaveOilPricingSettingsAsync(SnapshotScopeKey(), settings, cancellationToken);
            }
            return settings;
        }
        catch (Exception ex) when (localStore is not null && !cancellationToken.IsCancellationRequested && IsOfflineReadyFailure(ex))
        {
            FileLogger.Warning($"Using encrypted local oil pricing. Reason={ex.Message}");
            // Same cache as the offline-mode path, so it returns whatever the last successful
            // fetch saved.
            return await localStore.LoadOilPricingSettingsAsync(SnapshotScopeKey(), cancellationToken);
        }
    }
}
