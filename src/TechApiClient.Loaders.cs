/*
 * Loads settings, shift summaries, vehicle history, vehicle specs and a local end-of-day report,
 * each through its own private loader. Settings loaders fetch a payload by registry action, and
 * two of them pass it through a local normalizer. The shift summary and vehicle specs loaders can
 * fall back to local data when the server call fails in qualifying ways. Vehicle specs are cached
 * in the local store after each load. The end-of-day loader reads only from the local store and
 * needs a current store scope.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace MelreVo;

public sealed partial class TechApiClient : ITechApiClient
{
    /// <summary>
    /// Preferred brand and sticker oil mapping payloads are normalized locally, while sticker
    /// design and store workflow payloads are returned as fetched.
    /// </summary>
    private async Task<PreferredBrandSettings> LoadPreferredBrandSettingsAsync(CancellationToken cancellationToken) =>
        LocalPreferredBrandSettingsNormalizer.Normalize(await FetchPayloadAsync<PreferredBrandSettings>(TechActionRegistry.PreferredBrandSettings, cancellationToken));

    private async Task<StickerDesignSettings> LoadStickerDesignAsync(CancellationToken cancellationToken) =>
        await FetchPayloadAsync<StickerDesignSettings>(TechActionRegistry.StickerDesignSettings, cancellationToken);

    private async Task<StickerOilMappingSettings> LoadStickerOilMappingAsync(CancellationToken cancellationToken) =>
        LocalStickerOilMappingNormalizer.Normalize(await FetchPayloadAsync<StickerOilMappingSettings>(TechActionRegistry.StickerOilMapping, cancellationToken));

    private async Task<StoreWorkflowSettings> LoadStoreWorkflowSettingsAsync(CancellationToken cancellationToken) =>
        await FetchPayloadAsync<StoreWorkflowSettings>(TechActionRegistry.StoreWorkflowSettings, cancellationToken);

    private async Task<ShiftSummary> LoadShiftSummaryAsync(string action, CancellationToken cancellationToken)
    {
        ShiftSummary? serverSummary = null;
        Exception? serverFailure = null;
        // The filter swallows an error only when a local store exists, the token is not cancelled
        // and the error counts as offline-ready; any other error, including cancellation,
        // propagates.
        try
        {
            serverSummary = await FetchPayloadAsync<ShiftSummary>(action, cancellationToken);
        }
        catch (Exception error) when (localStore is not null &&
            !cancellationToken.IsCancellationRequested &&
            IsOfflineReadyFailure(error))
        {
            serverFailure = error;
            FileLogger.Warning($"Using encrypted local transactions for {action}. Reason={error.Message}");
        }

        if (localStore is null)
        {
            // With no local store, the server summary is returned without reconciliation.
            return serverSummary ?? throw serverFailure ?? new InvalidOperationException("Daily totals are unavailable.");
        }

        var localOrders = await localStore.LoadLocalReportOrdersAsync(cancellationToken);
        // Fails only when neither server nor local data exist, rethrowing the captured server
        // error if there was one.
        if (serverSummary is null && localOrders.Count == 0)
        {
            throw serverFailure ?? new InvalidOperationException("Daily totals are unavailable and no local transactions were found.");
        }

        // The fourth argument is true when the session's location timezone fails TryResolve, and
        // it is passed with whatever zone TryResolve produced.
        var reconciled = OfflineReportSummaryReconciler.Reconcile(
            serverSummary,
            localOrders,
            DateTimeOffset.Now,
            !LocalBusinessTimeZonePolicy.TryResolve(currentSessionResult?.LocationTimezone, out var validatedBusinessTimeZone),
            validatedBusinessTimeZone);
        // Reconciliation runs in both cases, but the summary is marked offline-local in offline
        // mode or after a server failure.
        return isOfflineMode || serverFailure is not null
            ? reconciled with { IsOfflineLocalSummary = true }
            : reconciled;
    }

    private async Task<VehicleHistoryReportResult> LoadVehicleHistoryAsync(int vehicleId, int? customerId, CancellationToken cancellationToken)
    {
        var action = TechActionRegistry.VehicleHistoryReport;
        // The action name is the first query element, so vehicle 5 with customer 9 gives
        // "?{action}&vehicle_id=5&customer_id=9"; without a customer, the last pair is left out.
        var query = new List<string> { action, $"vehicle_id={vehicleId}" };
        if (customerId.HasValue)
        {
            query.Add($"customer_id={customerId.Value}");
        }

        var url = ResolveApiUrl(action) + "?" + string.Join("&", query);
        var response = await GetCachedResponseAsync<VehicleHistoryReportResult>(url, cancellationToken);
        // VehicleId is set to the requested id whatever the response carried.
        return response with { VehicleId = vehicleId };
    }

    private async Task<VehicleSpecsResult> LoadVehicleSpecs(int vehicleId, VehicleSummary? draftVehicle, CancellationToken cancellationToken)
    {
        // Cached specs are used only without a draft vehicle; with a draft, the server is queried
        // even if specs are cached.
        if (localStore?.TryGetVehicleSpecs(vehicleId) is VehicleSpecsResult cachedSpecs &&
            draftVehicle is null)
        {
            return cachedSpecs;
        }

        VehicleSpecsResult response;
        try
        {
            response = await FetchVehicleSpecsAsync(vehicleId, cancellationToken);
        }
        catch (Exception error) when (DesktopShellPolicy.ShouldUseLocalReference(draftVehicle, error.Message))
        {
            FileLogger.Warning($"Server decode unavailable. Using local VIN reference. Reason={error.Message}");
            response = LocalVinReferenceCatalog.Decode(draftVehicle!);
        }

        // Both server results and local VIN decodes are cached under the vehicle id.
        localStore?.CacheVehicleSpecs(vehicleId, response);
        return response;
    }

    private async Task<ShiftSummary> LoadLocalEodSummaryAsync(CancellationToken cancellationToken)
    {
        if (localStore is null || CurrentEodScopeOrNull() is not { } scope)
        {
            throw new InvalidOperationException("The local sales report is unavailable for this store.");
        }

        var completedSales = await localStore.LoadCompletedEodSalesAsync(scope, cancellationToken);
        // Order references are resolved from the completed sales, so those sales must be loaded
        // first.
        var orders = await localStore.ResolveEodOrderReferencesAsync(completedSales, scope, cancellationToken);
        var adjustments = await localStore.LoadEodAdjustmentsAsync(scope, cancellationToken);
        var reportTime = DateTimeOffset.Now;
        var shiftHistory = await localStore.LoadLocalStoreShiftHistoryAsync(scope, cancellationToken);
        var paymentEvidence = await localStore.LoadTerminalPaymentEvidenceAsync(scope, cancellationToken);
        // Resolve supplies the zone used, and the last argument flags when the session timezone
        // fails validation; the historical cash count is then added to the built report.
        return LocalEodReportPolicy.Build(
            orders,
            reportTime,
            adjustments,
            shiftHistory,
            paymentEvidence,
            LocalBusinessTimeZonePolicy.Resolve(currentSessionResult?.LocationTimezone),
            !LocalBusinessTimeZonePolicy.TryResolve(currentSessionResult?.LocationTimezone, out _)) with
        {
            LocalHistoricalCashEvidenceCount = await localStore.CountRecoverableHistoricalCashSalesAsync(scope, cancellationToken)
        };
    }
}
