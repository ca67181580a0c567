/*
 * Fetches API payloads by action name, combining a local response cache with up to two HTTP GET
 * attempts. FetchPayloadAsync may answer from the cache first, and otherwise requests the network
 * and stores the raw body. If every attempt fails, it falls back to whatever cached body exists.
 * FetchVehicleSpecsAsync follows the same request, retry and fallback path but builds a
 * VehicleSpecsResult field by field. Both hold a foreground fitment scope for the whole call, and
 * ForegroundFitmentRequestScope releases it exactly once on dispose.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;

namespace MelreVo;

public sealed partial class TechApiClient : ITechApiClient
{
    private static readonly TimeSpan ForegroundFitmentQuietPeriod = TimeSpan.FromMilliseconds(750);
    private static readonly TimeSpan CacheVersionCheckInterval = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan CacheFirstBackgroundRefreshInterval = TimeSpan.FromSeconds(20);

    /// <summary>
    /// Responses may come wrapped in an envelope: when the root has a "data" property, only that
    /// element is deserialized, otherwise the whole root is. A null deserialization result throws
    /// instead of returning null.
    /// </summary>
    private async Task<T> FetchPayloadAsync<T>(string action, CancellationToken cancellationToken)
    {
        // The using declaration runs the scope's Dispose on every exit from the method, including
        // thrown errors, so the foreground exit is never skipped.
        using var foreground = EnterForegroundFitmentRequest(action);
        // The revision is captured before any request and passed to CacheResponseAsync, tying the
        // stored body to the identity that was current when the call began.
        var identityRevision = localStore?.VehicleIdentityRevision;
        var baseUrl = settings.BaseUrl.TrimEnd('/');
        var apiPath = settings.ApiPath.StartsWith('/') ? settings.ApiPath : "/" + settings.ApiPath;
        // For example, BaseUrl "B/" and ApiPath "p" give "B/p?action=X". The action is appended
        // unescaped, so a caller can embed extra query parameters in it.
        var url = baseUrl + apiPath + "?action=" + action;
        var profileKey = await ProfileKeyForActionAsync(action, cancellationToken);

        // The cache-first path needs a local store; without one every action goes straight to the
        // network.
        if (IsCacheFirstAction(action) && localStore is not null)
        {
            var cacheTimer = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                var cachedRaw = await localStore.TryGetCachedResponseAsync(action, profileKey, cancellationToken);
                if (!string.IsNullOrWhiteSpace(cachedRaw))
                {
                    if (!IsSyncManagedReferenceAction(action))
                    {
                        // The background refresh is scheduled before the cached body is parsed, so
                        // a stored body that fails to parse still gets a refresh queued.
                        RefreshCacheFirstActionInBackground(action, profileKey);
                    }
                    // A parse error, API error or null payload here falls into the catch below and
                    // then to the network path, not to the caller.
                    using var cachedDocument = JsonDocument.Parse(cachedRaw);
                    ThrowIfApiError(cachedDocument.RootElement);
                    var root = cachedDocument.RootElement;
                    var data = root.TryGetProperty("data", out var cachedData) ? cachedData : cachedDocument.RootElement;
                    var cachedPayload = data.Deserialize<T>(jsonOptions)
                        ?? throw new InvalidOperationException("Cached API response was empty.");
                    cacheTimer.Stop();
                    ReportCacheTiming("hit", action, cacheTimer.ElapsedMilliseconds);
                    return cachedPayload;
                }
                cacheTimer.Stop();
                ReportCacheTiming("miss", action, cacheTimer.ElapsedMilliseconds);
            }
            catch (Exception ex)
            {
                cacheTimer.Stop();
                ReportCacheTiming("error", action, cacheTimer.ElapsedMilliseconds);
                // Cache-first must never block the repair floor. If the cache
                // cannot be read, the normal network path below still has the
                // ability to recover or produce a clear operator error.
                FileLogger.Warning("Cache-first payload read skipped. Action=" + action + "; Reason=" + ex.Message);
            }
        }

        // Holds the most recent network failure so the final throw can report it when no cached
        // body is available.
        Exception? lastError = null;

        // The loop makes at most two attempts. A second attempt happens only when the first fails
        // with an auth failure and the token refresh returns true; any other failure breaks out
        // after one attempt.
        for (var attempt = 0; attempt < 2; attempt++)
        {
            var requestTimer = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, url);
                AddAuth(request);

                using var response = await http.SendAsync(request, cancellationToken);
                await EnsureNativeApiSuccessAsync(response, url, cancellationToken);
                MarkOnlineAfterNetworkSuccess();

                var raw = await response.Content.ReadAsStringAsync(cancellationToken);
                using var document = JsonDocument.Parse(raw);
                ThrowIfApiError(document.RootElement);

                // Caching happens inside the try, so a failed cache write is handled like a failed
                // request. It also runs before deserialization, so the raw body is stored even if
                // converting it to T later throws.
                if (localStore is not null)
                {
                    await localStore.CacheResponseAsync(
                        action,
                        profileKey,
                        raw,
                        cancellationToken: cancellationToken,
                        expectedVehicleIdentityRevision: identityRevision);
                    if (IsCacheFirstAction(action))
                    {
                        // The refresh time is keyed as profileKey + "::" + action, the same
                        // pairing the cache lookups use.
                        cacheFirstRefreshes[profileKey + "::" + action] = DateTimeOffset.UtcNow;
                    }
                }

                var root = document.RootElement;
                var data = root.TryGetProperty("data", out var envelopeData)
                    ? envelopeData
                    : document.RootElement;
                ReportIfSlow("GET", action, url, requestTimer);
                return data.Deserialize<T>(jsonOptions) ?? throw new InvalidOperationException("API returned an empty response.");
            }
            catch (Exception ex)
            {
                ReportApiError("GET", action, url, requestTimer, ex);
                MarkConnectivityFailure(ex, action);
                lastError = ex;
                FileLogger.Error($"GET payload {action} failed. Attempt={attempt + 1}; Url={url}", ex);
                // Trace: attempt 0 fails auth and the refresh returns true, so the loop continues
                // to attempt 1. If attempt 1 then fails, the attempt == 0 check is false and the
                // loop breaks.
                if (attempt == 0 && IsNativeAuthFailure(ex) && await RefreshLoginTokenAsync(cancellationToken))
                {
                    continue;
                }

                break;
            }
        }

        // This fallback applies to every action, not only cache-first ones. It has no catch, so a
        // corrupt or error-bearing cached body throws its own exception instead of lastError.
        if (localStore is not null)
        {
            var cachedRaw = await localStore.TryGetCachedResponseAsync(action, profileKey, cancellationToken);
            if (!string.IsNullOrWhiteSpace(cachedRaw))
            {
                using var cachedDocument = JsonDocument.Parse(cachedRaw);
                ThrowIfApiError(cachedDocument.RootElement);
                var root = cachedDocument.RootElement;
                var data = root.TryGetProperty("data", out var cachedData) ? cachedData : cachedDocument.RootElement;
                return data.Deserialize<T>(jsonOptions) ?? throw new InvalidOperationException("Cached API response was empty.");
            }
        }

        throw lastError ?? new InvalidOperationException("API request failed.");
    }

    /// <summary>
    /// The vehicle id is part of the action string, so each vehicle gets its own URL and its own
    /// cache entry.
    /// </summary>
    private async Task<VehicleSpecsResult> FetchVehicleSpecsAsync(int vehicleId, CancellationToken cancellationToken)
    {
        var baseUrl = settings.BaseUrl.TrimEnd('/');
        var apiPath = settings.ApiPath.StartsWith('/') ? settings.ApiPath : "/" + settings.ApiPath;
        var action = $"vehicle_specs&vehicle_id={vehicleId}";
        using var foreground = EnterForegroundFitmentRequest(action);
        var url = baseUrl + apiPath + "?action=" + action;
        var profileKey = await ProfileKeyForActionAsync(action, cancellationToken);

        // The document outlives the loop because the result is read from it afterwards, so it is
        // disposed by hand rather than with using.
        JsonDocument? document = null;
        Exception? lastError = null;

        for (var attempt = 0; attempt < 2; attempt++)
        {
            var timer = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, url);
                AddAuth(request);

                using var response = await http.SendAsync(request, cancellationToken);
                await EnsureNativeApiSuccessAsync(response, url, cancellationToken);
                MarkOnlineAfterNetworkSuccess();
                var raw = await response.Content.ReadAsStringAsync(cancellationToken);
                // The document is not in a using block: if ThrowIfApiError rejects it, it is
                // disposed before rethrowing; if not, ownership passes to document.
                var parsed = JsonDocument.Parse(raw);
                try
                {
                    ThrowIfApiError(parsed.RootElement);
                }
                catch
                {
                    parsed.Dispose();
                    throw;
                }
                document = parsed;
                if (localStore is not null)
                {
                    // Unlike FetchPayloadAsync, no expected identity revision is passed with this
                    // cache write.
                    await localStore.CacheResponseAsync(
                        action,
                        profileKey,
                        raw,
                        cancellationToken: cancellationToken);
                }
                ReportIfSlow("GET", action, url, timer);
                // Success leaves the loop at once; document being non-null is what skips the cache
                // fallback below.
                break;
            }
            catch (Exception ex)
            {
                ReportApiError("GET", action, url, timer, ex);
                MarkConnectivityFailure(ex, action);
                lastError = ex;
                FileLogger.Error($"GET vehicle specs failed. Attempt={attempt + 1}; Url={url}", ex);
                if (attempt == 0 && IsNativeAuthFailure(ex) && await RefreshLoginTokenAsync(cancellationToken))
                {
                    continue;
                }

                break;
            }
        }

        if (document is null && localStore is not null)
        {
            var cachedRaw = await localStore.TryGetCachedResponseAsync(action, profileKey, cancellationToken);
            if (!string.IsNullOrWhiteSpace(cachedRaw))
            {
                document = JsonDocument.Parse(cachedRaw);
                ThrowIfApiError(document.RootElement);
            }
        }

        // Reached with a null document only when every attempt failed and there was no usable
        // cached body.
        if (document is null)
        {
            throw lastError ?? new InvalidOperationException("Vehicle specs were not returned.");
        }

        // A body without a "data" property is rejected here, whereas FetchPayloadAsync would fall
        // back to the whole root.
        if (!document.RootElement.TryGetProperty("data", out var data))
        {
            document.Dispose();
            throw new InvalidOperationException("Vehicle specs were not returned.");
        }

        // Missing fields get fixed defaults: "Vehicle" for the name, "unknown" for the oil
        // capacity basis and empty strings elsewhere. hasPartFitments is true only when the JSON
        // value is the literal true.
        var result = new VehicleSpecsResult(
            data.TryGetProperty("vehicle", out var vehicle) ? vehicle.GetString() ?? "Vehicle" : "Vehicle",
            data.TryGetProperty("plate", out var plate) ? plate.GetString() ?? "" : "",
            data.TryGetProperty("vin", out var vin) ? vin.GetString() ?? "" : "",
            data.TryGetProperty("customerName", out var customerName) ? customerName.GetString() ?? "" : "",
            data.TryGetProperty("cards", out var cards) ? ReadCardsFromElement(cards) : Array.Empty<ActionCard>(),
            ReadNullableDecimal(data, "oilCapacityQuarts"),
            ReadNullableDecimal(data, "oilCapacityWithFilterQuarts"),
            ReadNullableDecimal(data, "oilCapacityWithoutFilterQuarts"),
            ReadNullableDecimal(data, "oilFilterAllowanceQuarts"),
            ReadNullableBoolean(data, "oilCapacityIncludesFilter"),
            data.TryGetProperty("oilCapacityBasis", out var basis) ? basis.GetString() ?? "unknown" : "unknown",
            ReadStringArray(data, "oilViscosities"),
            data.TryGetProperty("hasPartFitments", out var hasPartFitments) && hasPartFitments.ValueKind == JsonValueKind.True,
            ReadSpecSections(data));
        document.Dispose();
        return result;
    }

    /// <summary>
    /// Delegates entirely to ReadList, so vehicle summaries are read the same way as other list
    /// payloads.
    /// </summary>
    private IReadOnlyList<VehicleSummary> ExtractVehicles(JsonElement root) => ReadList<VehicleSummary>(root);

    /// <summary>
    /// Returned by EnterForegroundFitmentRequest so that a using block pairs each enter with
    /// exactly one ExitForegroundFitmentRequest.
    /// </summary>
    private sealed class ForegroundFitmentRequestScope : IDisposable
    {
        private TechApiClient? currentOwner;

        public ForegroundFitmentRequestScope(TechApiClient owner)
        {
            currentOwner = owner;
        }

        public void Dispose()
        {
            // Interlocked.Exchange clears the owner atomically, so a repeated or concurrent
            // Dispose finds null and does not exit a second time.
            Interlocked.Exchange(ref currentOwner, null)?.ExitForegroundFitmentRequest();
        }
    }
}
