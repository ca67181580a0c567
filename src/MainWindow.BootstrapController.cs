/*
 * Extension methods on MainWindow that handle header and release-details events, forward telemetry
 * calls, build the backend clients and react to backend cache invalidations.
 * ConfigureBackendClients creates the api and subscribes Api_CacheAreasChanged. That handler posts
 * to the dispatcher at Background priority and reaches HandleCacheAreasChanged. There, "response:"
 * areas trigger screen refreshes, and the other areas are sorted by keyword to clear the
 * spec/fitment, vehicle-catalog and product caches. Price-card refreshes go through
 * QueueVisiblePriceCardRefresh and DrainVisiblePriceCardRefreshAsync. The two share the pending
 * and running flags, so a new drain loop starts only when none is marked running.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;

namespace MelreVo;

internal static partial class BootstrapController
{
    /// <summary>
    /// Reacts only to a left-button double click (ClickCount 2). Marking the event handled stops
    /// further routing, and the window is set to Maximized rather than toggled, so repeating the
    /// gesture leaves it maximized.
    /// </summary>
    internal static void HeaderLogo_MouseLeftButtonDown(this MainWindow __mainWindow,
            object sender,
            System.Windows.Input.MouseButtonEventArgs e)
        {
            if (e.ChangedButton != MouseButton.Left || e.ClickCount != 2)
            {
                return;
            }

            e.Handled = true;
            __mainWindow.WindowState = WindowState.Maximized;
        }

        /// <summary>
        /// Calls the coordinator's static CardAction; the window argument is not used and only
        /// gives callers extension syntax.
        /// </summary>
        internal static string CardTelemetryAction(this MainWindow __mainWindow,
            object? parameter)
        {
            return MelreVo.UiActionTelemetryCoordinator.CardAction(parameter);
        }

        internal static void TrackUiAction(this MainWindow __mainWindow,
            string action,
            Action work)
        {
            // All tracked actions go through the one coordinator instance held by the window, so
            // it must be assigned before any tracking call.
            __mainWindow.uiActionTelemetryCoordinator.Track(action, work);
        }

        internal static async Task TrackUiActionAsync(this MainWindow __mainWindow,
            string action,
            Func<Task> work)
        {
            // Awaiting here, rather than returning the task, means the caller resumes only after
            // the coordinator's task completes.
            await __mainWindow.uiActionTelemetryCoordinator.TrackAsync(action, work);
        }

        internal static void ReportUiIfSlow(this MainWindow __mainWindow,
            string screen,
            string action,
            long elapsedMs)
        {
            __mainWindow.uiActionTelemetryCoordinator.ReportIfSlow(screen, action, elapsedMs);
        }

        internal static void ReportUiUserWaitIfNotable(this MainWindow __mainWindow,
            string action,
            long elapsedMs)
        {
            __mainWindow.uiActionTelemetryCoordinator.ReportUserWaitIfNotable(action, elapsedMs);
        }

        internal static string ChildTelemetryAction(string telemetryPrefix,
            string? childAction)
        {
            return MelreVo.UiActionTelemetryCoordinator.ChildAction(telemetryPrefix, childAction);
        }

        /// <summary>
        /// Clearing the spec/fitment cache first means nothing derived through a previous client is
        /// read through the new one. Each branch disposes any earlier update HttpClient before
        /// replacing it, so repeated calls do not leave old update clients undisposed.
        /// </summary>
        internal static void ConfigureBackendClients(this MainWindow __mainWindow)
        {
            __mainWindow.ClearSpecFitmentCache();

            // The harness branch returns early, so the networked TechApiClient and its resilient
            // HttpClient are never built during UI automation.
            if (App.IsUiAutomationTest)
            {
                // The GUI harness gets an in-process deterministic backend.
                __mainWindow.api = new MockTechApiClient(App.UiAutomationTestRunId);
                __mainWindow.api.CacheAreasChanged += __mainWindow.Api_CacheAreasChanged;
                // Prefetch is built over the api just created, so it must be rebuilt whenever api
                // is replaced.
                __mainWindow.prefetch = new NativePrefetchService(__mainWindow.api);

                // Recreate the normal update client even in the local harness
                // so configuration cleanup is owned by one lifecycle path.
                __mainWindow.updateHttpClient?.Dispose();
                // The harness only needs a short 2-second timeout because the update service never
                // performs a real installer download against it.
                __mainWindow.updateHttpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(2) };
                __mainWindow.updateService = new UpdateService(__mainWindow.updateHttpClient, __mainWindow.settings);

                FileLogger.Info("Isolated UI automation API configured. " +
                    $"Run={App.UiAutomationTestRunId}; LocalStore={__mainWindow.localStore.DatabasePath}");
                return;
            }

            // This 15-second limit applies only to API calls; update traffic uses the separate
            // client below.
            var httpClient = ResilientApiHttpClientFactory.Create(TimeSpan.FromSeconds(15));
            __mainWindow.api = new TechApiClient(httpClient, __mainWindow.settings, __mainWindow.localStore);
            __mainWindow.api.CacheAreasChanged += __mainWindow.Api_CacheAreasChanged;
            __mainWindow.prefetch = new NativePrefetchService(__mainWindow.api);

            // A per-request timeout on the main API client (15 seconds) would
            // terminate a healthy installer download mid-flight, so the update
            // client has its own (much longer) 20-minute timeout.
            __mainWindow.updateHttpClient?.Dispose();
            __mainWindow.updateHttpClient = new HttpClient { Timeout = TimeSpan.FromMinutes(20) };
            __mainWindow.updateService = new UpdateService(__mainWindow.updateHttpClient, __mainWindow.settings);
            FileLogger.Info($"Backend clients configured. BaseUrl={__mainWindow.settings.BaseUrl}; ApiPath={__mainWindow.settings.ApiPath}; Manifest={__mainWindow.settings.UpdateManifestUrl}");
        }

        internal static string FormatAppVersion()
        {
            // Version.Build is -1 when the assembly version has only two parts, so Math.Max turns
            // 2.3 into "2.3.0". The revision part is always dropped, and a missing version yields
            // "0.0.0".
            var version = typeof(MainWindow).Assembly.GetName().Version;
            return version is null
                ? "0.0.0"
                : $"{version.Major}.{version.Minor}.{Math.Max(version.Build, 0)}";
        }

        internal static string DeploymentPreviewPrefix()
        {
            // Returns an empty string outside preview builds, so callers can prepend the result
            // unconditionally.
            if (!App.IsDeploymentPreview)
            {
                return string.Empty;
            }

            string label = App.IsProductionLivePreview ? "LIVE PRODUCTION TEST" : "LOCAL TEST";
            // For example, a local preview produces "LOCAL TEST · <build id>  |  ", with the
            // separator already included for the text that follows.
            return $"{label} · {App.DeploymentPreviewBuildId}  |  ";
        }

        internal static async Task RefreshBackendVersionAsync(this MainWindow __mainWindow)
        {
            await __mainWindow.ReleaseInformationScreen.RefreshAsync();
        }

        internal static async void VersionDetails_Click(this MainWindow __mainWindow,
            object sender,
            RoutedEventArgs e)
        {
            // Refreshing before opening means the details screen shows current version data when
            // it appears.
            await __mainWindow.ReleaseInformationScreen.RefreshAsync();
            await __mainWindow.ReleaseInformationScreen.OpenAsync();
        }

        internal static void ReleaseDetailsClose_Click(this MainWindow __mainWindow,
            object sender,
            RoutedEventArgs e)
        {
            __mainWindow.ReleaseInformationScreen.Close();
        }

        internal static void ReleaseDetailsCopy_Click(this MainWindow __mainWindow,
            object sender,
            RoutedEventArgs e)
        {
            // Any clipboard failure is caught, including the clipboard being held by another
            // process. Both paths report the outcome to the details screen and to the footer, so
            // the user always gets feedback.
            try
            {
                Clipboard.SetText(__mainWindow.ReleaseInformationScreen.SupportClipboardText());
                __mainWindow.ReleaseInformationScreen.ReportCopyResult(true);
                __mainWindow.FooterRight = "Support information copied to clipboard.";
            }
            catch (Exception ex)
            {
                FileLogger.Warning("Support information could not be copied to the Windows clipboard. " + ex.Message);
                __mainWindow.ReleaseInformationScreen.ReportCopyResult(false);
                __mainWindow.FooterRight = "The Windows clipboard is unavailable. Try Copy again.";
            }
        }

        internal static void ReleaseInformationScreen_PropertyChanged(this MainWindow __mainWindow,
            object? sender,
            System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Translates the details screen's property names into the window's bound property
            // names. Both "Visibility" and "IsVisible" map to one window property.
            string binding = e.PropertyName switch
            {
                "VersionStatusText" => nameof(MainWindow.VersionStatusText),
                "Visibility" or "IsVisible" => nameof(MainWindow.ReleaseDetailsVisibility),
                "Title" => nameof(MainWindow.ReleaseDetailsTitle),
                "Components" => nameof(MainWindow.ReleaseDetailsComponents),
                "Published" => nameof(MainWindow.ReleaseDetailsPublished),
                "Notes" => nameof(MainWindow.ReleaseDetailsNotes),
                "LicensedTo" => nameof(MainWindow.ReleaseDetailsLicensedTo),
                "StoreContact" => nameof(MainWindow.ReleaseDetailsStoreContact),
                "DeviceId" => nameof(MainWindow.ReleaseDetailsDeviceId),
                "SessionDetails" => nameof(MainWindow.ReleaseDetailsSessionDetails),
                "SupportCopyGlyph" => nameof(MainWindow.ReleaseDetailsCopyGlyph),
                "SupportCopyStatus" => nameof(MainWindow.ReleaseDetailsCopyStatus),
                _ => string.Empty
            };
            // An unknown name maps to the empty string, and nothing is raised for it.
            if (binding.Length > 0)
            {
                __mainWindow.OnPropertyChanged(binding);
            }
        }

        internal static void Api_CacheAreasChanged(this MainWindow __mainWindow,
            object? sender,
            CacheAreasChangedEventArgs e)
        {
            // An empty change set is dropped here so that no dispatcher work is queued for it.
            if (e.Areas.Count == 0)
            {
                return;
            }

            // BeginInvoke moves the handling onto the UI thread at Background priority, so it runs
            // after pending input and rendering and does not block the thread that raised the
            // event.
            _ = __mainWindow.Dispatcher.BeginInvoke(new Action(() => __mainWindow.HandleCacheAreasChanged(e)), DispatcherPriority.Background);
        }

        internal static void HandleCacheAreasChanged(this MainWindow __mainWindow,
            CacheAreasChangedEventArgs e)
        {
            // The "response:" prefix is nine characters long, so area[9..] leaves only the action.
            // For example, "response:oil_products&x=1" becomes "oil_products&x=1".
            var resourceActions = e.Areas
                .Where(area => area.StartsWith("response:", StringComparison.OrdinalIgnoreCase))
                .Select(area => area[9..])
                .ToArray();
            if (resourceActions.Length > 0)
            {
                // The screen refresh is started without awaiting, so the cache-area handling below
                // continues at once.
                _ = __mainWindow.RefreshVisibleCachedScreenAsync(resourceActions);

                // Price cards are queued only when at least one changed action matches the current
                // screen together with its vehicle, fleet account, category, viscosity and quart
                // selection.
                if (resourceActions.Any(action => NativeProductRefreshPolicy.MatchesVisibleScreen(
                    action,
                    __mainWindow.currentScreen,
                    __mainWindow.ProductFitmentVehicleId(),
                    __mainWindow.selectedFleetAccount?.Id,
                    __mainWindow.productPageCategory,
                    __mainWindow.selectedViscosity,
                    __mainWindow.selectedQuarts)))
                {
                    __mainWindow.QueueVisiblePriceCardRefresh();
                }
            }

            // The remaining areas are plain keywords, which the Is*CacheArea helpers classify by
            // substring.
            var areas = e.Areas
                .Where(area => !area.StartsWith("response:", StringComparison.OrdinalIgnoreCase))
                .ToArray();

            // Global fitment/vehicle/service caches can change which rows are
            // eligible even when no price area changed. Specifications are
            // derived from those caches, so drop derivations at the shared
            // cache-write boundary before a later navigation can read them.
            if (areas.Any(IsSpecFitmentCacheArea))
            {
                __mainWindow.ClearSpecFitmentCache();
            }

            bool vehicleCatalogChanged = areas.Any(IsVehicleCatalogCacheArea);

            // Only the exact word "settings" reloads workflow settings. The same area also clears
            // the spec cache above, because IsSpecFitmentCacheArea matches "setting".
            if (areas.Contains("settings", StringComparer.OrdinalIgnoreCase))
            {
                _ = __mainWindow.RefreshStoreWorkflowSettingsAsync();
            }
            if (vehicleCatalogChanged)
            {
                __mainWindow.prefetch.ClearVehicleCatalogCache();
            }

            // For example, areas ["vehicles"] clear the spec and vehicle caches, set the vehicle
            // footer and stop here, leaving product prices alone.
            if (!areas.Any(IsPriceSensitiveCacheArea))
            {
                if (vehicleCatalogChanged)
                {
                    __mainWindow.FooterRight = "Vehicle catalog cache refreshed.";
                }
                return;
            }

            // Only the product cache and the visible cards are refreshed; invoice lines are not
            // touched, which is what the footer text tells the user.
            __mainWindow.prefetch.ClearProductCache();
            __mainWindow.QueueVisiblePriceCardRefresh();
            __mainWindow.FooterRight = "Latest catalog prices loaded for future additions. Current invoice prices were kept.";
        }

        internal static bool IsProductListCacheAction(string action)
        {
            string[] prefixes =
            [
                "oil_viscosities",
                "oil_type_products",
                "oil_products",
                "filter_products",
                "service_products",
                "service_categories"
            ];
            // A match needs the exact action or the prefix followed by "&". For example,
            // "oil_products&x=1" matches but "oil_products_extra" does not.
            return prefixes.Any(prefix => action.Equals(prefix, StringComparison.OrdinalIgnoreCase)
                || action.StartsWith(prefix + "&", StringComparison.OrdinalIgnoreCase));
        }

        internal static bool IsVisibleProductPriceScreen(this MainWindow __mainWindow)
        {
            return __mainWindow.currentScreen is "oil-viscosity" or "oil-products" or "filter-products" or "service-products" or "services";
        }

        /// <summary>
        /// Does nothing when the current screen shows no product prices. Otherwise it sets pending
        /// and starts a drain only if none is running; a running drain sees the flag and makes
        /// another pass.
        /// </summary>
        internal static void QueueVisiblePriceCardRefresh(this MainWindow __mainWindow)
        {
            if (!__mainWindow.IsVisibleProductPriceScreen())
            {
                return;
            }

            __mainWindow.visiblePriceCardRefreshPending = true;
            if (!__mainWindow.visiblePriceCardRefreshRunning)
            {
                _ = __mainWindow.DrainVisiblePriceCardRefreshAsync();
            }
        }

        internal static async Task DrainVisiblePriceCardRefreshAsync(this MainWindow __mainWindow)
        {
            // The flag is set before the first await, so a queue call arriving during the delay
            // does not start a second loop.
            __mainWindow.visiblePriceCardRefreshRunning = true;

            try
            {
                while (__mainWindow.visiblePriceCardRefreshPending && !__mainWindow.lifetime.IsCancellationRequested)
                {
                    // Coalesce rapid product invalidations without touching
                    // the user's invoice selections.
                    await Task.Delay(300, __mainWindow.lifetime.Token);
                    if (!__mainWindow.api.IsAuthenticated || !__mainWindow.IsVisibleProductPriceScreen())
                    {
                        // Leaving the price screen or losing authentication ends the loop, and the
                        // finally block then discards any pending request.
                        break;
                    }

                    // While busy or a modal overlay is shown, pending stays true and the loop
                    // waits another 300 ms before checking again.
                    if (!__mainWindow.isBusy && !__mainWindow.IsModalOverlayActive())
                    {
                        // Pending is cleared before the refresh, so an invalidation that arrives
                        // during the refresh triggers one more pass.
                        __mainWindow.visiblePriceCardRefreshPending = false;
                        await __mainWindow.RefreshVisiblePriceCardsAsync();
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception exception)
            {
                FileLogger.Warning("Visible product price refresh skipped. " + exception.Message);
            }
            finally
            {
                // Resetting both flags lets the next queue call start a fresh drain, even after a
                // failure or cancellation.
                __mainWindow.visiblePriceCardRefreshPending = false;
                __mainWindow.visiblePriceCardRefreshRunning = false;
            }
        }

        internal static bool IsPriceSensitiveCacheArea(string area)
        {
            // Matching is by substring on the trimmed, lower-cased name. For example,
            // "ProductStock" counts as price-sensitive through "product".
            string normalized = area.Trim().ToLowerInvariant();
            return normalized.Contains("price") || normalized.Contains("pricing")
                || normalized.Contains("product") || normalized.Contains("stock")
                || normalized.Contains("inventory") || normalized.Contains("brand");
        }

        internal static bool IsVehicleCatalogCacheArea(string area)
        {
            // For example, "VehicleFitment" matches, while "services" does not.
            string normalized = area.Trim().ToLowerInvariant();
            return normalized.Contains("vehicle") || normalized.Contains("fitment")
                || normalized.Contains("catalog");
        }

        internal static bool IsSpecFitmentCacheArea(string area)
        {
            string normalized = area.Trim().ToLowerInvariant();
            // Every price-sensitive or vehicle-catalog area also counts here, as do names
            // containing "setting" or "preferred". For example, "preferred_shops" clears the spec
            // cache without clearing the product cache.
            return IsPriceSensitiveCacheArea(normalized) || IsVehicleCatalogCacheArea(normalized)
                || normalized.Contains("setting") || normalized.Contains("preferred");
        }
}
