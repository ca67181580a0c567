namespace MelreVo;

/// <summary>
/// Answers the catalog lists the counter asks for again and again (vehicle catalog steps and
/// service products) from memory, and loads the next ones in the background while the operator
/// is still choosing. Requests for the same list share one load; a failed load is forgotten so the
/// next request tries again. Background loads wait for a short quiet period after user activity.
/// </summary>
public sealed class NativePrefetchService
{
    private const int MaxPrefetchedBranches = 12;
    private static readonly TimeSpan QuietPeriod = TimeSpan.FromMilliseconds(750);

    private readonly ITechApiClient api;
    private readonly ConcurrentDictionary<string, Task<IReadOnlyList<VehicleCatalogOption>>> vehicleCatalog = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, Task<IReadOnlyList<ProductSummary>>> serviceProducts = new(StringComparer.OrdinalIgnoreCase);
    private int? pricingFleetAccountId;
    private long lastUserActivityTicks = DateTime.UtcNow.Ticks;
    private bool wasOnline = true;

    public NativePrefetchService(ITechApiClient api)
    {
        this.api = api;
    }

    /// <summary>
    /// Trims, lower-cases and turns spaces and dashes into underscores, so "Shop Service Fee",
    /// "shop-service-fee" and "SHOP_SERVICE_FEE" all give "shop_service_fee".
    /// </summary>
    public static string NormalizeServiceCategory(string? category) =>
        (category ?? "").Trim().ToLowerInvariant().Replace('-', '_').Replace(' ', '_');

    public void RecordUserActivity()
    {
        Interlocked.Exchange(ref lastUserActivityTicks, DateTime.UtcNow.Ticks);
    }

    /// <summary>
    /// Product prices depend on the fleet account, so the API is told too and cached product lists
    /// are kept per account.
    /// </summary>
    public void SetPricingFleetAccount(int? fleetAccountId)
    {
        pricingFleetAccountId = fleetAccountId;
        api.SetPricingFleetAccount(fleetAccountId);
    }

    public Task<IReadOnlyList<ProductSummary>> GetServiceProductsAsync(string category, int? vehicleId, CancellationToken cancellationToken)
    {
        var normalized = NormalizeServiceCategory(category);
        var key = $"{pricingFleetAccountId}|{normalized}|{vehicleId}";
        return Shared(serviceProducts, key, () => api.GetServiceProductsAsync(normalized, vehicleId, cancellationToken));
    }

    public Task<IReadOnlyList<VehicleCatalogOption>> GetVehicleCatalogOptionsAsync(string step, string make, string model, string year, CancellationToken cancellationToken)
    {
        var key = CatalogKey(step, make, model, year, null);
        return Shared(vehicleCatalog, key, () => api.GetVehicleCatalogOptionsAsync(step, make, model, year, cancellationToken));
    }

    public Task<IReadOnlyList<VehicleCatalogOption>> GetVehicleCatalogOptionsAsync(string step, string make, string model, string year, string engine, CancellationToken cancellationToken)
    {
        var key = CatalogKey(step, make, model, year, engine);
        return Shared(vehicleCatalog, key, () => api.GetVehicleCatalogOptionsAsync(step, make, model, year, engine, cancellationToken));
    }

    public void PrefetchVehicleCatalogBranches(string step, IReadOnlyList<VehicleCatalogOption> options, string make, string model, string year, CancellationToken cancellationToken)
    {
        PrefetchBranches(step, options, make, model, year, null, cancellationToken);
    }

    public void PrefetchVehicleCatalogBranches(string step, IReadOnlyList<VehicleCatalogOption> options, string make, string model, string year, string engine, CancellationToken cancellationToken)
    {
        PrefetchBranches(step, options, make, model, year, engine, cancellationToken);
    }

    /// <summary>
    /// Loads the root catalog lists (years and makes) so the first vehicle screen opens at once.
    /// </summary>
    public void WarmVehicleCatalogCache(CancellationToken cancellationToken)
    {
        RunInBackground(async () =>
        {
            await GetVehicleCatalogOptionsAsync("year", "", "", "", "", cancellationToken);
            await GetVehicleCatalogOptionsAsync("make", "", "", "", cancellationToken);
        }, "vehicle catalog warmup", cancellationToken);
    }

    /// <summary>
    /// Asks the API for the oil choices of a quick sale so its response cache is warm when the
    /// oil screen opens; a null capacity means unknown.
    /// </summary>
    public void PrefetchQuickSale(decimal? quarts, CancellationToken cancellationToken)
    {
        RunInBackground(() => api.GetOilViscositiesAsync(quarts, cancellationToken), "quick sale", cancellationToken);
    }

    /// <summary>
    /// Warms the API's response cache for the oil flow of a vehicle whose specs just loaded: the
    /// viscosity list, then oil and filter products for each matched viscosity.
    /// </summary>
    public void PrefetchVehicleServiceFlow(int vehicleId, decimal? quarts, List<string> viscosities, CancellationToken cancellationToken)
    {
        var matched = viscosities.Where(viscosity => !string.IsNullOrWhiteSpace(viscosity)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        RunInBackground(async () =>
        {
            await api.GetOilViscositiesAsync(quarts, cancellationToken);
            foreach (var viscosity in matched)
            {
                await api.GetOilProductsAsync(viscosity, quarts, vehicleId, cancellationToken);
                await api.GetFilterProductsAsync(viscosity, vehicleId, cancellationToken);
            }
        }, "vehicle service flow", cancellationToken);
    }

    public void ClearProductCache()
    {
        serviceProducts.Clear();
    }

    public void ClearVehicleCatalogCache()
    {
        vehicleCatalog.Clear();
    }

    /// <summary>
    /// On the first call after the connection comes back, lists kept while offline (which may be
    /// local fallbacks) are dropped and the root catalog is loaded again from the server.
    /// </summary>
    public async Task ReportOnlineRecoveredAsync()
    {
        var online = api.ConnectionState == NativeConnectionState.Online;
        var recovered = online && !wasOnline;
        wasOnline = online;
        if (!recovered)
        {
            return;
        }

        FileLogger.Info("Connection recovered; cached catalog and product lists were refreshed.");
        ClearProductCache();
        ClearVehicleCatalogCache();
        try
        {
            await GetVehicleCatalogOptionsAsync("make", "", "", "", CancellationToken.None);
        }
        catch (Exception exception)
        {
            FileLogger.Warning("Vehicle catalog reload after recovery skipped: " + exception.Message);
        }
    }

    /// <summary>
    /// For each visible option (at most MaxPrefetchedBranches), loads the step that choosing it
    /// would open next: the first of make, model, year, engine and drive still unknown.
    /// </summary>
    private void PrefetchBranches(string step, IReadOnlyList<VehicleCatalogOption> options, string make, string model, string year, string? engine, CancellationToken cancellationToken)
    {
        var branches = options.Take(MaxPrefetchedBranches).ToArray();
        RunInBackground(async () =>
        {
            foreach (var option in branches)
            {
                var value = (string field) => string.IsNullOrWhiteSpace(field) ? option.Title : field;
                var nextMake = step.Equals("make", StringComparison.OrdinalIgnoreCase) ? value(option.Make) : FirstNonBlank(option.Make, make);
                var nextModel = step.Equals("model", StringComparison.OrdinalIgnoreCase) ? value(option.Model) : FirstNonBlank(option.Model, model);
                var nextYear = step.Equals("year", StringComparison.OrdinalIgnoreCase) ? value(option.Year) : FirstNonBlank(option.Year, year);
                var nextEngine = step.Equals("engine", StringComparison.OrdinalIgnoreCase) ? value(option.Engine) : FirstNonBlank(option.Engine, engine ?? "");
                var nextStep = nextMake.Length == 0 ? "make"
                    : nextModel.Length == 0 ? "model"
                    : nextYear.Length == 0 ? "year"
                    : nextEngine.Length == 0 ? "engine"
                    : engine is null ? null : "drive";
                if (nextStep is null)
                {
                    continue;
                }

                await WaitForQuietAsync(cancellationToken);
                if (engine is null)
                {
                    await GetVehicleCatalogOptionsAsync(nextStep, nextMake, nextModel, nextYear, cancellationToken);
                }
                else
                {
                    await GetVehicleCatalogOptionsAsync(nextStep, nextMake, nextModel, nextYear, nextEngine, cancellationToken);
                }
            }
        }, "vehicle catalog " + step + " branches", cancellationToken);
    }

    private static Task<T> Shared<T>(ConcurrentDictionary<string, Task<T>> cache, string key, Func<Task<T>> load)
    {
        var task = cache.GetOrAdd(key, _ => load());
        // A failed or cancelled load leaves the cache, so the next request loads again.
        _ = task.ContinueWith(
            completed => cache.TryRemove(new KeyValuePair<string, Task<T>>(key, completed)),
            CancellationToken.None,
            TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
        return task;
    }

    private async Task WaitForQuietAsync(CancellationToken cancellationToken)
    {
        while (DateTime.UtcNow.Ticks - Interlocked.Read(ref lastUserActivityTicks) < QuietPeriod.Ticks)
        {
            await Task.Delay(QuietPeriod, cancellationToken);
        }
    }

    private void RunInBackground(Func<Task> work, string name, CancellationToken cancellationToken)
    {
        _ = Task.Run(async () =>
        {
            try
            {
                await WaitForQuietAsync(cancellationToken);
                await work();
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
            }
            catch (Exception exception)
            {
                FileLogger.Warning("Prefetch of " + name + " skipped: " + exception.Message);
            }
        }, cancellationToken);
    }

    private static string CatalogKey(string step, string make, string model, string year, string? engine) =>
        string.Join("|", step.Trim(), make.Trim(), model.Trim(), year.Trim(), engine?.Trim() ?? "\u0000");

    private static string FirstNonBlank(string? first, string second) =>
        (string.IsNullOrWhiteSpace(first) ? second : first).Trim();
}
