/*
 * Vehicle profile completion, spec lookup and offline cache warming, each backed by the local
 * store when one is configured. Profile completion builds a locally completed record first and
 * returns it only when the server call fails in a way IsOfflineReadyFailure accepts. Spec lookup
 * makes at most two network attempts, then falls back to a cached raw response stored under the
 * same action and profile key. Snapshot warming writes each section into that response cache in
 * the same ok/data envelope the spec reader parses.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
namespace MelreVo;
public sealed partial class TechApiClient : ITechApiClient
{
    public async Task<VehicleSummary> CompleteVehicleProfileAsync(VehicleSummary vehicle, string year, string make, string model, string trim, string engine, string driveType, string vin, CancellationToken cancellationToken = default)
    {
        // Built before the server call so the offline branch can return it. DisplayName keeps only
        // non-blank parts, so year "2015", make "Ford" and model "" give "2015 Ford". A blank
        // driveType or vin keeps the vehicle's current value; any other value is trimmed and
        // uppercased.
        var completedVehicle = vehicle with
        {
            DisplayName = string.Join(" ", new[]{year,make,model}.Where(value=>!string.IsNullOrWhiteSpace(value))),
            Year=year,
            Make=make,
            Model=model,
            Trim=trim,
            Engine=engine,
            DriveType=string.IsNullOrWhiteSpace(driveType)?vehicle.DriveType:driveType.Trim().ToUpperInvariant(),
            Vin=string.IsNullOrWhiteSpace(vin)?vehicle.Vin:vin.Trim().ToUpperInvariant(),
            RequiresProfileCompletion=false,
            ProfileResolutionStatus="confirmed"
        };
        try
        {
            // The payload sends the normalized driveType but the vin exactly as passed in.
            var savedVehicle=await PostAsync<VehicleSummary>("complete_vehicle_profile", new
            {
                vehicleId=vehicle.Id,
                year,
                make,
                model,
                trim,
                engine,
                driveType=completedVehicle.DriveType,
                vin
            }, cancellationToken);
            if(localStore!=null)
            {
                // The server save has already succeeded, so local cache failures are logged and
                // swallowed rather than failing the call. CancellationToken.None keeps caller
                // cancellation from abandoning these local writes halfway.
                try
                {
                    await localStore.ApplySavedVehicleProfileAsync(SnapshotScopeKey(),savedVehicle,CancellationToken.None);
                    await localStore.CacheVehicleProfileAsync(savedVehicle,CancellationToken.None);
                }
                catch(Exception cacheEx)
                {
                    FileLogger.Error("Vehicle profile saved on server, but local vehicle cache refresh failed.",cacheEx);
                }
            }
            return savedVehicle;
        }
        catch(Exception offlineEx) when(IsOfflineReadyFailure(offlineEx))
        {
            // Only failures that IsOfflineReadyFailure accepts reach this branch; all others
            // propagate. Unlike the online path, errors from the local store here are not caught.
            if(localStore!=null)
            {
                await localStore.ApplySavedVehicleProfileAsync(SnapshotScopeKey(),completedVehicle,CancellationToken.None);
                await localStore.CacheVehicleProfileAsync(completedVehicle,CancellationToken.None);
            }
            return completedVehicle;
        }
    }
    public async Task<VehicleSpecsResult> GetVehicleSpecsAsync(int vehicleId, CancellationToken cancellationToken = default)
    {
        // BaseUrl loses trailing slashes and ApiPath gains a leading one if it lacks it. With
        // ApiPath "api" and vehicle 7 the URL ends "/api?action=vehicle_specs&vehicle_id=7". The
        // action text, including the id, is also the cache key.
        var root = settings.BaseUrl.TrimEnd('/');
        var path = settings.ApiPath.StartsWith('/') ? settings.ApiPath : "/" + settings.ApiPath;
        var action = $"vehicle_specs&vehicle_id={vehicleId}";
        using var poll = EnterForegroundFitmentRequest(action);
        var url = root + path + "?action=" + action;
        var profileKey=await ProfileKeyForActionAsync(action,cancellationToken);
        JsonDocument? document = null;
        var servedFromLocalCache = false;
        Exception? networkError = null;
        // A second attempt runs only when the first fails with a native auth failure and the token
        // refresh reports success. Any other failure, or any failure on the second attempt, leaves
        // the loop.
        for(var attempt = 0; attempt < 2; attempt++)
        {
            var timer = Stopwatch.StartNew();
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, url);
                AddAuth(request);
                using var response = await http.SendAsync(request, cancellationToken);
                await EnsureNativeApiSuccessAsync(response, url, cancellationToken);
                MarkOnlineAfterNetworkSuccess();
                var raw = await response.Content.ReadAsStringAsync(cancellationToken);
                // The parsed document is kept only after ThrowIfApiError passes. An API-level
                // error therefore goes to the catch like a network error, and the raw text is
                // cached for 365 days only once it is valid.
                var parsed = JsonDocument.Parse(raw);
                ThrowIfApiError(parsed.RootElement);
                document = parsed;
                if(localStore!=null)
                    await localStore.CacheResponseAsync(action,profileKey,raw,TimeSpan.FromDays(365),cancellationToken);
                ReportIfSlow("GET",action,url,timer);
                break;
            }
            catch (Exception ex)
            {
                ReportApiError("GET",action,url,timer,ex);
                MarkConnectivityFailure(ex,action);
                networkError = ex;
                FileLogger.Error($"GET vehicle specs failed. Attempt={attempt + 1}; Url={url}", ex);
                if(attempt == 0 && IsNativeAuthFailure(ex) && await RefreshLoginTokenAsync(cancellationToken))
                    continue;
                break;
            }
        }
        // Reached when no network attempt produced a document. The cached text is checked with
        // ThrowIfApiError again, and its exception propagates instead of being treated as a miss.
        if(document == null && localStore!=null)
        {
            var cached = await localStore.TryGetCachedResponseAsync(action,profileKey,cancellationToken);
            if(!string.IsNullOrWhiteSpace(cached))
            {
                var raw = cached;
                document = JsonDocument.Parse(raw);
                ThrowIfApiError(document.RootElement);
                servedFromLocalCache = true;
            }
        }
        // Prefers the last network error so callers see the real cause rather than the generic
        // message.
        if(document == null)
            throw networkError ?? new InvalidOperationException("Vehicle specs were not returned.");
        // The document is disposed before throwing because nothing else will release it on this
        // path.
        if(!document.RootElement.TryGetProperty("data", out var data))
        {
            document.Dispose();
            throw new InvalidOperationException("Vehicle specs were not returned.");
        }
        // Missing fields fall back to defaults: vehicle name "Vehicle", strings empty, oil basis
        // "unknown". hasPartFitments counts only a JSON true, so a string "true" reads as false.
        var vehicle = data.TryGetProperty("vehicle", out var vehicleText) ? vehicleText.GetString() ?? "Vehicle" : "Vehicle";
        var plate = data.TryGetProperty("plate", out var plateText) ? plateText.GetString() ?? "" : "";
        var vin = data.TryGetProperty("vin", out var vinText) ? vinText.GetString() ?? "" : "";
        var customerName = data.TryGetProperty("customerName", out var customerNameText) ? customerNameText.GetString() ?? "" : "";
        var cards = data.TryGetProperty("cards", out var cardsElement)
            ? ReadCardsFromElement(cardsElement)
            : Array.Empty<ActionCard>();
        var oilCapacity = ReadNullableDecimal(data, "oilCapacityQuarts");
        var oilCapacityWithFilter = ReadNullableDecimal(data, "oilCapacityWithFilterQuarts");
        var oilCapacityWithoutFilter = ReadNullableDecimal(data, "oilCapacityWithoutFilterQuarts");
        var oilCapacityFilterAllowance = ReadNullableDecimal(data, "oilFilterAllowanceQuarts");
        var oilCapacityIncludesFilter = ReadNullableBoolean(data, "oilCapacityIncludesFilter");
        var oilCapacityBasis = data.TryGetProperty("oilCapacityBasis", out var oilCapacityBasisElement) ? oilCapacityBasisElement.GetString() ?? "unknown" : "unknown";
        var vehicleSpecs = new VehicleSpecsResult(vehicle, plate, vin, customerName, cards, oilCapacity, oilCapacityWithFilter, oilCapacityWithoutFilter, oilCapacityFilterAllowance, oilCapacityIncludesFilter, oilCapacityBasis, ReadStringArray(data, "oilViscosities"),
            data.TryGetProperty("hasPartFitments", out var hasFitments) && hasFitments.ValueKind == JsonValueKind.True,
            ReadSpecSections(data))
        {
            FromLocalResponseCache = servedFromLocalCache
        };
        // Disposed only after every value has been read from data into the result.
        document.Dispose();
        return vehicleSpecs;
    }
    /// <summary>
    /// Fetches the vehicle's service snapshot and keeps each of its sections in the local response
    /// cache under the section's own request, so those requests answer while the server is away.
    /// </summary>
    public async Task WarmVehicleServiceSnapshotAsync(int vehicleId, CancellationToken cancellationToken)
    {
        // Without a local store there is nowhere to keep sections, so nothing is fetched.
        if (localStore is null)
        {
            return;
        }

        var snapshot = await FetchUncachedPayloadAsync<VehicleServiceSnapshotResult>(Action("vehicle_service_snapshot", ("vehicle_id", vehicleId)), cancellationToken);
        // A null Sections list is treated as empty. Each section is wrapped as {ok: true, data},
        // the shape GetVehicleSpecsAsync checks with ThrowIfApiError and reads through "data". It
        // is stored under the section's own action and profile key.
        foreach (var section in snapshot.Sections ?? [])
        {
            await localStore.CacheResponseAsync(section.Action, await ProfileKeyForActionAsync(section.Action, cancellationToken), JsonSerializer.Serialize(new { ok = true, data = section.Data }), TimeSpan.FromDays(365), cancellationToken);
        }
    }
    /// <summary>
    /// Returns null both when no local snapshot loads and when no vehicle in it has this id.
    /// </summary>
    private async Task<VehicleSummary?> GetLocalVehicleAsync(int vehicleId, CancellationToken cancellationToken)
    {
        var snapshot = await LoadLocalSnapshotAsync(cancellationToken);
        return snapshot?.Vehicles.FirstOrDefault(item => item.Id == vehicleId);
    }
}
