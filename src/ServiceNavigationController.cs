/*
 * Extension methods on MainWindow that run the oil change and service selection screens. The oil
 * path loads the viscosity list for the chosen quantity. It splits the vehicle's matched spec
 * viscosities into one normal-weather grade and the remaining extreme-weather grades, writes the
 * normal grade into the invoice, and renders cards with the active match queued for focus. It then
 * loads timed oil and filter product pages. The service path builds category cards, pages them to
 * fit the window and re-pages once real sizes are known, and lets owners or admins rename or hide
 * a category. All state lives in MainWindow fields, and most methods check currentScreen first, so
 * the screen name must be set before rendering.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace MelreVo;

internal static class ServiceNavigationController
{
    /// <summary>
    /// Returns without loading when the oil selection context cannot be prepared. Otherwise it
    /// fills the viscosity screen inside the busy wrapper and calls RefreshShell only after that
    /// wrapper has finished.
    /// </summary>
    internal static async Task LoadOilViscositiesAsync(this MainWindow __mainWindow)
    {
        if (!await OilSelectionFlowController.PrepareOilSelectionContextAsync(__mainWindow))
        {
            return;
        }

        await LoginStartupController.WithBusyAsync(__mainWindow, "Loading oil choices", async () =>
        {
            __mainWindow.currentScreen = "oil-viscosity";
            __mainWindow.HeaderTitle = "Oil Change";
            __mainWindow.ScreenTitle = "Select oil viscosity";
            // The weather mode goes back to normal before the subtitle is built on the next line,
            // because OilSpecSummaryText reads this flag to choose which mode it lists first.
            __mainWindow.oilExtremeWeatherSelected = false;
            __mainWindow.ScreenSubtitle = __mainWindow.OilSpecSummaryText();
            __mainWindow.showInput = false;
            __mainWindow.showInvoice = true;
            __mainWindow.CardColumns = 3;
            // The list is cleared before the awaited call whose result fills it. If
            // GetOilViscositiesAsync throws, the list stays empty.
            __mainWindow.oilViscosityProducts.Clear();
            __mainWindow.oilViscosityProducts.AddRange(await __mainWindow.api.GetOilViscositiesAsync(
                __mainWindow.selectedQuarts,
                __mainWindow.lifetime.Token));

            // This runs before the cards render, so the invoice already shows the normal-weather
            // grade when the screen appears.
            __mainWindow.ApplyNormalOilRecommendationToInvoiceProfile();
            __mainWindow.RenderOilViscosityCards();
        });
        __mainWindow.RefreshShell();
    }


    /// <summary>
    /// Reloads the viscosity list after vehicle fitment finishes, but only while that same vehicle
    /// is still selected on the viscosity screen. Unlike LoadOilViscositiesAsync, it leaves the
    /// weather mode as the user set it. It sends a null quantity when selectedQuarts is zero or
    /// less, and it logs failures as warnings instead of surfacing them.
    /// </summary>
    internal static async Task RefreshVisibleOilViscosityAfterFitmentAsync(this MainWindow __mainWindow, int vehicleId)
    {
        if (__mainWindow.currentScreen != "oil-viscosity" || __mainWindow.selectedVehicle?.Id != vehicleId)
        {
            return;
        }

        try
        {
            var viscosities = await __mainWindow.api.GetOilViscositiesAsync(
                __mainWindow.selectedQuarts > 0 ? (decimal?)__mainWindow.selectedQuarts : null,
                __mainWindow.lifetime.Token);
            // The screen and vehicle are checked again after the await. If the user navigated away
            // or switched vehicles while the request ran, the result is dropped instead of
            // overwriting another screen.
            if (__mainWindow.currentScreen != "oil-viscosity" || __mainWindow.selectedVehicle?.Id != vehicleId)
            {
                return;
            }

            __mainWindow.oilViscosityProducts.Clear();
            __mainWindow.oilViscosityProducts.AddRange(viscosities);
            __mainWindow.ScreenSubtitle = __mainWindow.OilSpecSummaryText();
            __mainWindow.ApplyNormalOilRecommendationToInvoiceProfile();
            __mainWindow.RenderOilViscosityCards();
            // With no busy wrapper or full RefreshShell here, the subtitle and every
            // weather-toggle binding are notified explicitly so the view re-reads them.
            __mainWindow.OnPropertyChanged(nameof(__mainWindow.ScreenSubtitle));
            __mainWindow.OnPropertyChanged(nameof(__mainWindow.OilNormalWeatherSelected));
            __mainWindow.OnPropertyChanged(nameof(__mainWindow.OilExtremeWeatherSelected));
            __mainWindow.OnPropertyChanged(nameof(__mainWindow.OilWeatherToggleVisibility));
            __mainWindow.OnPropertyChanged(nameof(__mainWindow.OilWeatherHint));
            __mainWindow.RefreshShell(resetViewport: false);
        }
        catch (Exception ex)
        {
            FileLogger.Warning("Visible oil choices could not refresh after vehicle fitment completed: " + ex.Message);
        }
    }


    /// <summary>
    /// Routes a completed fitment to the reload that matches the visible oil screen. Nothing
    /// happens unless the fitted vehicle is still selected and has oil specs. The choice-viscosity
    /// screen also needs a selected oil choice. Any other screen is left alone.
    /// </summary>
    internal static async Task RefreshVisibleOilSelectionAfterFitmentAsync(this MainWindow __mainWindow, int vehicleId)
    {
        if (__mainWindow.selectedVehicle?.Id != vehicleId
            || !VehicleSpecsController.HasCurrentVehicleOilSpecs(__mainWindow, vehicleId)) {
            return;
        }

        if (__mainWindow.currentScreen == "oil-viscosity") {
            await RefreshVisibleOilViscosityAfterFitmentAsync(__mainWindow, vehicleId);
        } else if (__mainWindow.currentScreen == "oil-choices") {
            await OilSelectionFlowController.LoadOilChoicesFirstAsync(__mainWindow);
        } else if (__mainWindow.currentScreen == "oil-choice-viscosity" && __mainWindow.selectedOilChoice != null) {
            await OilSelectionFlowController.LoadOilChoiceViscositiesAsync(
                __mainWindow, __mainWindow.selectedOilChoice);
        }
    }


    /// <summary>
    /// Builds the screen subtitle. Quick sale ignores vehicle specs and reports only the quantity.
    /// Otherwise the text depends on how many distinct normalized spec viscosities exist: none,
    /// exactly one, or several. With several, the active weather mode is listed first. Quantities
    /// use the "0.##" format, so 5 gives "5 qt" and 5.5 gives "5.5 qt".
    /// </summary>
    internal static string OilSpecSummaryText(this MainWindow __mainWindow)
    {
        if (__mainWindow.isQuickSaleFlow)
        {
            return __mainWindow.selectedQuarts > 0
                ? $"Quick sale quantity: {__mainWindow.selectedQuarts:0.##} qt. Choose viscosity."
                : "Quick sale: choose viscosity.";
        }

        var quantityText = __mainWindow.selectedQuarts > 0
            ? $"{__mainWindow.selectedQuarts:0.##} qt required"
            : "quantity not found";

        var viscosities = __mainWindow.NormalizedOilSpecViscosities();

        if (viscosities.Count == 0)
        {
            return $"Vehicle specs: No viscosity match found | {quantityText}.";
        }

        // Example with specs 0W-20 and 5W-30 in normal mode: the classification makes 5W-30 normal
        // and 0W-20 extreme. The result reads "Normal weather: 5W-30 | Extreme: 0W-20 | 5 qt
        // required…".
        if (viscosities.Count > 1)
        {
            var normalText = __mainWindow.OilWeatherNormalViscosityText();
            var extremeText = __mainWindow.OilWeatherExtremeViscosityText();
            var activeMode = __mainWindow.oilExtremeWeatherSelected
                ? $"Extreme weather: {extremeText}"
                : $"Normal weather: {normalText}";
            var otherMode = __mainWindow.oilExtremeWeatherSelected
                ? $"Normal: {normalText}"
                : $"Extreme: {extremeText}";

            return $"Vehicle specs: {activeMode} | {otherMode} | {quantityText}. Use the toggle to switch recommendation mode.";
        }

        return $"Vehicle specs: {viscosities[0]} | {quantityText}. Matching viscosity is marked MATCH.";
    }


    /// <summary>
    /// Normalizes each matched spec viscosity, drops values that normalize to empty, and removes
    /// case-insensitive duplicates. The first occurrence keeps its original position.
    /// </summary>
    internal static List<string> NormalizedOilSpecViscosities(this MainWindow __mainWindow)
    {
        var viscosities = new List<string>();
        foreach (var viscosity in __mainWindow.matchedOilViscosities)
        {
            var normalized = ProductNavigationPolicy.NormalizeViscosity(viscosity);
            if (normalized.Length > 0
                && !viscosities.Contains(normalized, StringComparer.OrdinalIgnoreCase))
            {
                viscosities.Add(normalized);
            }
        }

        return viscosities;
    }


    /// <summary>
    /// Zero or one distinct value all counts as normal, with no extreme group. With two or more,
    /// the normal group is the single value picked by NormalOilWeatherViscosities and every other
    /// value becomes extreme.
    /// </summary>
    internal static MainWindow.OilWeatherViscosityGroups ClassifiedOilWeatherViscosities(this MainWindow __mainWindow)
    {
        var viscosities = __mainWindow.NormalizedOilSpecViscosities();
        if (viscosities.Count <= 1)
        {
            return new MainWindow.OilWeatherViscosityGroups(viscosities, Array.Empty<string>());
        }

        var normalValues = NormalOilWeatherViscosities(viscosities);
        return new MainWindow.OilWeatherViscosityGroups(
            normalValues,
            viscosities.Where(value => !normalValues.Contains(value, StringComparer.OrdinalIgnoreCase)).ToList());
    }


    /// <summary>
    /// Picks the normal-weather grade. Input is normalized, emptied values are dropped and
    /// duplicates are removed case-insensitively. Zero or one candidate comes back unchanged; two
    /// or more always yield exactly one value. Parsed grades win over unparsed ones. Among parsed
    /// grades the highest winter weight wins, then the highest operating weight. Example: {0W-20,
    /// 5W-20, 5W-30} ties at winter 5, so operating 30 picks 5W-30. An exact tie keeps the earlier
    /// value, because the ordering is stable.
    /// </summary>
    internal static IReadOnlyList<string> NormalOilWeatherViscosities(IEnumerable<string> source)
    {
        var candidates = source
            .Select(ProductNavigationPolicy.NormalizeViscosity)
            .Where(value => value.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (candidates.Count <= 1)
        {
            return candidates;
        }

        var parsedGrades = candidates
            .Select(value => new { Value = value, Grade = TryParseOilViscosityGrade(value) })
            .Where(item => item.Grade != null)
            .ToList();
        // When no candidate parses as a grade, the value that sorts last case-insensitively is
        // taken as the one normal value.
        if (parsedGrades.Count == 0)
        {
            return candidates.OrderByDescending(value => value, StringComparer.OrdinalIgnoreCase).Take(1).ToList();
        }

        return new[]
        {
            parsedGrades
                .OrderByDescending(item => item.Grade!.Value.WinterWeight)
                .ThenByDescending(item => item.Grade!.Value.OperatingWeight)
                .Select(item => item.Value)
                .First()
        };
    }


    /// <summary>
    /// Accepts a one- or two-digit winter weight, a "W" in either case, an optional hyphen or
    /// space, and exactly two operating digits, with surrounding whitespace allowed. "10W-30" gives
    /// (10, 30) and "5w30" gives (5, 30). "0W-8" and "SAE 5W-30" give null.
    /// </summary>
    internal static MainWindow.OilViscosityGrade? TryParseOilViscosityGrade(string value)
    {
        var match = Regex.Match(value, @"^\s*(\d{1,2})W[-\s]?(\d{2})\s*$", RegexOptions.IgnoreCase);
        return match.Success
            && int.TryParse(match.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var winterWeight)
            && int.TryParse(match.Groups[2].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var operatingWeight)
                ? new MainWindow.OilViscosityGrade(winterWeight, operatingWeight)
                : null;
    }


    /// <summary>
    /// Returns the grades to highlight for the current toggle. Either mode falls back to the other
    /// group when its own group is empty. With a single spec value, extreme mode therefore still
    /// highlights that value.
    /// </summary>
    internal static IReadOnlyList<string> ActiveOilWeatherMatchViscosities(this MainWindow __mainWindow)
    {
        var groups = __mainWindow.ClassifiedOilWeatherViscosities();
        if (groups.Normal.Count == 0 && groups.Extreme.Count == 0)
        {
            return Array.Empty<string>();
        }

        return __mainWindow.oilExtremeWeatherSelected
            ? (groups.Extreme.Count > 0 ? groups.Extreme : groups.Normal)
            : (groups.Normal.Count > 0 ? groups.Normal : groups.Extreme);
    }


    internal static string OilWeatherNormalViscosityText(this MainWindow __mainWindow)
    {
        // The normal group holds at most one value, so this is a single grade or "not found".
        var values = __mainWindow.ClassifiedOilWeatherViscosities().Normal;
        return values.Count > 0 ? string.Join(", ", values) : "not found";
    }


    internal static string OilWeatherExtremeViscosityText(this MainWindow __mainWindow)
    {
        // The extreme group may hold several grades, joined as "0W-20, 5W-20". It is "not found"
        // when the spec has fewer than two values.
        var values = __mainWindow.ClassifiedOilWeatherViscosities().Extreme;
        return values.Count > 0 ? string.Join(", ", values) : "not found";
    }


    // The invoice profile starts on the vehicle's normal-weather viscosity (e.g. 0W-20) rather than an
    // extreme-weather one (e.g. 5W-30).
    internal static void ApplyNormalOilRecommendationToInvoiceProfile(this MainWindow __mainWindow)
    {
        // Only the normal group is used, whatever the toggle says. When there is no normal value,
        // selectedViscosity keeps its previous value and no notifications are raised.
        var normalViscosity = __mainWindow.ClassifiedOilWeatherViscosities()
            .Normal
            .FirstOrDefault(value => !string.IsNullOrWhiteSpace(value));
        if (string.IsNullOrWhiteSpace(normalViscosity))
        {
            return;
        }

        __mainWindow.selectedViscosity = normalViscosity;
        __mainWindow.OnPropertyChanged(nameof(__mainWindow.InvoiceViscosityText));
        __mainWindow.OnPropertyChanged(nameof(__mainWindow.InvoiceQuartsText));
        __mainWindow.OnPropertyChanged(nameof(__mainWindow.InvoiceOilSpecText));
    }


    /// <summary>
    /// Switches the recommendation mode only on the viscosity screen and only when the value really
    /// changes. Cards are re-rendered so the focus target follows the new mode. selectedViscosity
    /// is not touched, so the invoice stays on the normal grade.
    /// </summary>
    internal static void SetOilWeatherMode(this MainWindow __mainWindow, bool extreme)
    {
        if (__mainWindow.currentScreen != "oil-viscosity")
        {
            return;
        }

        if (__mainWindow.oilExtremeWeatherSelected == extreme)
        {
            return;
        }

        __mainWindow.oilExtremeWeatherSelected = extreme;
        __mainWindow.ScreenSubtitle = __mainWindow.OilSpecSummaryText();
        __mainWindow.RenderOilViscosityCards();
        __mainWindow.OnPropertyChanged(nameof(__mainWindow.ScreenSubtitle));
        __mainWindow.OnPropertyChanged(nameof(__mainWindow.OilNormalWeatherSelected));
        __mainWindow.OnPropertyChanged(nameof(__mainWindow.OilExtremeWeatherSelected));
        __mainWindow.OnPropertyChanged(nameof(__mainWindow.OilWeatherToggleVisibility));
        __mainWindow.OnPropertyChanged(nameof(__mainWindow.OilWeatherHint));
        __mainWindow.RefreshShell(resetViewport: false);
    }


    /// <summary>
    /// Rebuilds Cards from scratch. The skip card always comes first, then one card per loaded
    /// viscosity product in list order.
    /// </summary>
    internal static void RenderOilViscosityCards(this MainWindow __mainWindow)
    {
        __mainWindow.Cards.Clear();
        __mainWindow.Cards.Add(__mainWindow.MenuCard(
            "skip-oil-services",
            "Skip Oil & Filter",
            "Go directly to other services without adding oil or an oil filter.",
            "Other Services",
            __mainWindow.blue,
            "\uE72A"));

        foreach (var product in __mainWindow.oilViscosityProducts)
        {
            __mainWindow.Cards.Add(__mainWindow.ViscosityCard(product, "oil-viscosity"));
        }

        // The first card whose normalized title is among the active matches becomes the focus
        // target. pendingFocusTitle is not cleared here, so when nothing matches it keeps whatever
        // value it had before.
        var activeMatches = __mainWindow.ActiveOilWeatherMatchViscosities();
        if (activeMatches.Count > 0)
        {
            var highlight = __mainWindow.Cards.FirstOrDefault(card => activeMatches.Contains(
                ProductNavigationPolicy.NormalizeViscosity(card.Title),
                StringComparer.OrdinalIgnoreCase));
            if (highlight != null)
            {
                __mainWindow.pendingFocusTitle = highlight.Title;
            }
        }
    }


    /// <summary>
    /// Loads the oil product page for a viscosity with two sequential API calls. The first fills
    /// oilTypeProducts and the second supplies the cards. Each call and the render are timed, and
    /// each is reported under a child action of telemetryPrefix. The quantity is sent as null when
    /// selectedQuarts is zero or less.
    /// </summary>
    internal static async Task LoadOilProductsAsync(
        this MainWindow __mainWindow,
        string viscosity,
        string telemetryPrefix = "oil-viscosity")
    {
        await LoginStartupController.WithBusyAsync(__mainWindow, "Loading oil products", async () =>
        {
            __mainWindow.bottledOilProductDrilldown = false;
            var quarts = __mainWindow.selectedQuarts > 0 ? (decimal?)__mainWindow.selectedQuarts : null;

            var oilTypesTimer = Stopwatch.StartNew();
            // The fleet account is set on the API before the pricing calls that follow it. When no
            // fleet account is selected, null is passed.
            __mainWindow.api.SetPricingFleetAccount(__mainWindow.selectedFleetAccount?.Id);
            var oilTypes = await __mainWindow.api.GetOilTypeProductsAsync(
                viscosity,
                quarts,
                __mainWindow.lifetime.Token);
            oilTypesTimer.Stop();
            __mainWindow.ReportUiIfSlow(
                "oil-products",
                MainWindow.ChildTelemetryAction(telemetryPrefix, "load-oil-types"),
                oilTypesTimer.ElapsedMilliseconds);
            __mainWindow.oilTypeProducts.Clear();
            __mainWindow.oilTypeProducts.AddRange(oilTypes);

            var productsTimer = Stopwatch.StartNew();
            var oilProducts = await __mainWindow.api.GetOilProductsAsync(
                viscosity,
                quarts,
                __mainWindow.selectedVehicle?.Id,
                __mainWindow.lifetime.Token);
            productsTimer.Stop();
            __mainWindow.ReportUiIfSlow(
                "oil-products",
                MainWindow.ChildTelemetryAction(telemetryPrefix, "load-oil-products"),
                productsTimer.ElapsedMilliseconds);
            // The customer-provided oil charge is loaded before PrepareProductPage runs, so the
            // page is built with the current value.
            __mainWindow.customerProvidedOilCharge = await __mainWindow.LoadCustomerProvidedChargeAsync(
                "customer_provided_oil");

            var renderTimer = Stopwatch.StartNew();
            __mainWindow.PrepareProductPage(
                "oil-products",
                "Oil Change",
                viscosity,
                "Choose a valid service tier, or open Bottled Oil to compare configured brands and prices.",
                "oil-product",
                oilProducts,
                columns: 3,
                category: "oil");
            renderTimer.Stop();
            __mainWindow.ReportUiIfSlow(
                "oil-products",
                MainWindow.ChildTelemetryAction(telemetryPrefix, "render"),
                renderTimer.ElapsedMilliseconds);
        });
        __mainWindow.RefreshShell();
    }


    /// <summary>
    /// Loads oil filters for selectedViscosity and the product fitment vehicle, times the fetch and
    /// the render, and chooses the explanatory text from whether a fitment vehicle exists.
    /// </summary>
    internal static async Task LoadFilterProductsAsync(this MainWindow __mainWindow, string telemetryPrefix = "filter-products")
    {
        await LoginStartupController.WithBusyAsync(__mainWindow, "Loading oil filters", async () =>
        {
            var fitmentVehicleId = __mainWindow.ProductFitmentVehicleId();
            // All filter brands are requested only in quick sale, outside one-screen ordering, and
            // with no fitment vehicle. Every other case gets the preferred-brand list.
            var showAllFilterBrands = __mainWindow.isQuickSaleFlow
                && !__mainWindow.oneScreenOrderEnabled
                && !fitmentVehicleId.HasValue;
            var loadTimer = Stopwatch.StartNew();
            __mainWindow.api.SetPricingFleetAccount(__mainWindow.selectedFleetAccount?.Id);
            var filterProducts = await __mainWindow.api.GetFilterProductsAsync(
                __mainWindow.selectedViscosity,
                fitmentVehicleId,
                __mainWindow.lifetime.Token,
                showAllFilterBrands);
            loadTimer.Stop();
            __mainWindow.ReportUiIfSlow(
                "filter-products",
                MainWindow.ChildTelemetryAction(telemetryPrefix, "load-filters"),
                loadTimer.ElapsedMilliseconds);
            __mainWindow.customerProvidedFilterCharge = await __mainWindow.LoadCustomerProvidedChargeAsync(
                "customer_provided_filter");
            // The list is filtered by whether a fitment vehicle exists. That filtered list is what
            // gets both displayed and queued for the fitment audit.
            var displayFilterProducts = OilFilterFitmentPresentation.VisibleProducts(
                filterProducts,
                fitmentVehicleId.HasValue);

            var renderTimer = Stopwatch.StartNew();
            __mainWindow.PrepareProductPage(
                "filter-products",
                "Oil Filter",
                "Select oil filter",
                fitmentVehicleId.HasValue
                    ? OilFilterFitmentPresentation.VehicleFitmentMessage(filterProducts)
                    : (showAllFilterBrands
                        ? "All oil filter brands are shown. Gray ‚ö†Ô∏è cards require vehicle fitment verification."
                        : "Preferred oil filter brands are shown. Choose a vehicle to apply fitment matches; unverified cards stay gray."),
                "filter-product",
                displayFilterProducts,
                columns: 3,
                category: "oil_filter");
            __mainWindow.QueueDisplayedFitmentAudit("oil_filter", displayFilterProducts);
            renderTimer.Stop();
            __mainWindow.ReportUiIfSlow(
                "filter-products",
                MainWindow.ChildTelemetryAction(telemetryPrefix, "render"),
                renderTimer.ElapsedMilliseconds);
        });
        __mainWindow.RefreshShell();
    }


    /// <summary>
    /// A fire-and-forget entry point for callers that cannot await, such as the save handler below.
    /// As async void, any exception from ShowServiceSelectionAsync is not returned to the caller.
    /// </summary>
    internal static async void ShowServiceSelection(this MainWindow __mainWindow)
    {
        await __mainWindow.ShowServiceSelectionAsync();
    }

    /// <summary>
    /// Builds the services screen. Custom category navigation is cleared first. When isBusy is
    /// already set, the same steps run without a second busy wrapper. The two branches are
    /// identical, so a change to one must be copied to the other. After both branches, the shell
    /// refreshes once and a viewport re-check is scheduled.
    /// </summary>
    internal static async Task ShowServiceSelectionAsync(this MainWindow __mainWindow)
    {
        __mainWindow.customServiceNavigation.Clear();
        __mainWindow.productPageCustomServiceCategory = false;

        if (!__mainWindow.isBusy)
        {
            await LoginStartupController.WithBusyAsync(__mainWindow, "Loading services", async () =>
            {
                __mainWindow.currentScreen = "services";
                __mainWindow.HeaderTitle = "Services";
                __mainWindow.ScreenTitle = "Select other services";
                __mainWindow.ScreenSubtitle = "Tap a service to add or review products. Payment is available when ready.";
                __mainWindow.showInput = false;
                __mainWindow.showInvoice = true;
                __mainWindow.servicePageIndex = 0;
                __mainWindow.serviceSelectionCards.Clear();
                // Cards prepared ahead of time are used once and then discarded. Only categories
                // fetched from the API pass through NormalizeRootServiceCards; prepared cards are
                // used as they are.
                var services = __mainWindow.preparedServiceSelectionCards
                    ?? ServiceNavigationController.NormalizeRootServiceCards(await __mainWindow.api.GetServiceCategoriesAsync(
                        __mainWindow.lifetime.Token));
                __mainWindow.preparedServiceSelectionCards = null;
                foreach (var card in services)
                {
                    __mainWindow.serviceSelectionCards.Add(ServiceNavigationController.ServiceCardVisual(__mainWindow, card));
                }
                // Because this flag is set just before the call, EnsureSkidPlateRemovalServiceCard
                // returns at its first check on this path.
                __mainWindow.serviceCategoryResponseAuthoritative = true;
                ServiceNavigationController.EnsureSkidPlateRemovalServiceCard(__mainWindow);
                // The shell refresh is skipped here because the method refreshes once after the
                // branch.
                ServiceNavigationController.RenderServiceSelectionPage(__mainWindow, refreshShell: false);
            });
        }
        else
        {
            __mainWindow.currentScreen = "services";
            __mainWindow.HeaderTitle = "Services";
            __mainWindow.ScreenTitle = "Select other services";
            __mainWindow.ScreenSubtitle = "Tap a service to add or review products. Payment is available when ready.";
            __mainWindow.showInput = false;
            __mainWindow.showInvoice = true;
            __mainWindow.servicePageIndex = 0;
            __mainWindow.serviceSelectionCards.Clear();
            var services = __mainWindow.preparedServiceSelectionCards
                ?? ServiceNavigationController.NormalizeRootServiceCards(await __mainWindow.api.GetServiceCategoriesAsync(
                    __mainWindow.lifetime.Token));
            __mainWindow.preparedServiceSelectionCards = null;
            foreach (var card in services)
            {
                __mainWindow.serviceSelectionCards.Add(ServiceNavigationController.ServiceCardVisual(__mainWindow, card));
            }
            __mainWindow.serviceCategoryResponseAuthoritative = true;
            ServiceNavigationController.EnsureSkidPlateRemovalServiceCard(__mainWindow);
            ServiceNavigationController.RenderServiceSelectionPage(__mainWindow, refreshShell: false);
        }

        __mainWindow.RefreshShell();
        if (__mainWindow.oneScreenOrderEnabled)
        {
            OrderPhotosController.EnsureOrderPhotosForActiveOrder(__mainWindow);
        }
        // This runs after the shell refresh so the queued callback can compare the layout against
        // real control sizes.
        ScheduleServicePageViewportRefresh(__mainWindow);
        OpenOrderRibbonController.RefreshOpenOrderNavigatorAsync(__mainWindow);
    }


    /// <summary>
    /// Non-custom cards pass whatever their title says. A new array is returned and the input list
    /// is left unchanged.
    /// </summary>
    internal static IReadOnlyList<ActionCard> NormalizeRootServiceCards(IReadOnlyList<ActionCard> cards)
    {
        // Custom service categories show only as first-level cards; nested child names (" › ") are left out.
        return cards
            .Where(card => !card.CustomServiceCategory
                || !card.Title.Contains(" › ", StringComparison.Ordinal))
            .ToArray();
    }


    /// <summary>
    /// Computes the card grid and page size for the services screen. It uses actual window sizes
    /// when they exist and falls back to Width and Height before the first layout. Scale is the
    /// smaller of width/1600 and height/900, clamped to 0.62–1.05. For 1280×800 the scale is 0.8;
    /// for 800×600 it is 0.5, raised to 0.62.
    /// </summary>
    internal static ServiceCardPageLayout CurrentServicePageLayout(this MainWindow __mainWindow)
    {
        var width = __mainWindow.ActualWidth > 0 ? __mainWindow.ActualWidth : __mainWindow.Width;
        var height = __mainWindow.ActualHeight > 0 ? __mainWindow.ActualHeight : __mainWindow.Height;
        var scale = Math.Clamp(Math.Min(width / 1600.0, height / 900.0), 0.62, 1.05);
        var layout = ResponsiveLayoutPolicy.ResponsiveShell(width, height);
        // The measured items-control width is used only when it exceeds the minimum card width.
        // Otherwise it is estimated as the window width minus both margins, both paddings, the
        // invoice rail and its right margin when the invoice shows, and the pagination reserve,
        // never below the minimum.
        var availableCardWidth = __mainWindow.CardItemsControl?.ActualWidth > layout.MinimumCardWidth
            ? __mainWindow.CardItemsControl.ActualWidth
            : Math.Max(
                layout.MinimumCardWidth,
                width - (layout.OuterHorizontalMargin * 2) - (layout.InteractionPadding * 2)
                    - (__mainWindow.showInvoice
                        ? ResponsiveLayoutPolicy.InvoiceRailWidth(
                            __mainWindow.oneScreenOrderEnabled,
                            __mainWindow.currentScreen,
                            __mainWindow.showInvoice,
                            width) + ResponsiveLayoutPolicy.MainContentRightMargin(
                                __mainWindow.oneScreenOrderEnabled,
                                __mainWindow.currentScreen,
                                __mainWindow.showInvoice,
                                width)
                        : 0)
                    - ShellPresentationController.DefaultPaginationReservedWidth);
        // Before the first layout pass the card scroller reports zero height, so the viewport height
        // is estimated from the shell's header, footer and chrome instead.
        var chromeHeight = layout.HeaderHeight
            + layout.FooterHeight
            + (layout.CompactHeight ? 70 : 82)
            + (layout.CompactHeight ? 78 : 92);
        // The estimate is floored at 220. The measured scroller height replaces it only when that
        // height exceeds 140.
        var estimatedViewportHeight = Math.Max(220, height - chromeHeight);
        var viewportHeight = __mainWindow.CardScrollViewer is { ActualHeight: > 140 }
            ? __mainWindow.CardScrollViewer.ActualHeight
            : estimatedViewportHeight;
        return ResponsiveLayoutPolicy.ServiceCardPagination(
            __mainWindow.serviceSelectionCards.Count,
            availableCardWidth,
            viewportHeight,
            scale,
            __mainWindow.oneScreenOrderEnabled);
    }


    /// <summary>
    /// Shows the current page of service cards. It does nothing off the services screen or with no
    /// cards. The layout is stored so the deferred viewport check can tell whether anything
    /// changed. Example: 20 cards with page size 8 on page index 2 show cards 16–19. A page index
    /// of 5 with 3 pages is clamped to 2.
    /// </summary>
    internal static void RenderServiceSelectionPage(this MainWindow __mainWindow, bool refreshShell = true)
    {
        if (__mainWindow.currentScreen != "services" || __mainWindow.serviceSelectionCards.Count == 0)
        {
            return;
        }

        var layout = CurrentServicePageLayout(__mainWindow);
        __mainWindow.renderedServicePageLayout = layout;
        __mainWindow.CardColumns = layout.Columns;
        __mainWindow.servicePageIndex = Math.Clamp(__mainWindow.servicePageIndex, 0, layout.TotalPages - 1);
        __mainWindow.Cards.Clear();
        var cards = layout.RequiresPagination
            ? __mainWindow.serviceSelectionCards.Skip(__mainWindow.servicePageIndex * layout.PageSize).Take(layout.PageSize)
            : __mainWindow.serviceSelectionCards;
        foreach (var card in cards)
        {
            __mainWindow.Cards.Add(card);
        }

        ServicePaginationController.RefreshServicePaginationBindings(__mainWindow);
        if (refreshShell)
        {
            __mainWindow.RefreshShell();
        }
    }


    /// <summary>
    /// Queues at most one layout re-check at a time. The pending flag blocks further queuing until
    /// the callback runs and clears it. Loaded priority lets it run after layout, when the actual
    /// sizes used by CurrentServicePageLayout are available.
    /// </summary>
    internal static void ScheduleServicePageViewportRefresh(this MainWindow __mainWindow)
    {
        if (__mainWindow.currentScreen != "services" || __mainWindow.serviceSelectionCards.Count == 0
            || __mainWindow.serviceViewportRefreshPending)
        {
            return;
        }

        __mainWindow.serviceViewportRefreshPending = true;
        __mainWindow.Dispatcher.BeginInvoke(() =>
        {
            __mainWindow.serviceViewportRefreshPending = false;
            if (__mainWindow.currentScreen != "services" || __mainWindow.serviceSelectionCards.Count == 0)
            {
                return;
            }

            var layout = CurrentServicePageLayout(__mainWindow);
            // A full re-render happens only when the freshly computed layout differs from the one
            // stored by the last render.
            if (__mainWindow.renderedServicePageLayout != layout)
            {
                ServiceNavigationController.RenderServiceSelectionPage(__mainWindow);
            }
        }, DispatcherPriority.Loaded);
    }


    /// <summary>
    /// Applies only when the category list is not authoritative. A missing skid plate card is
    /// inserted just before the shop service fee card, and nothing is added when there is no fee
    /// card. A skid plate card placed after the fee card is moved in front of it. Example: [A, Fee,
    /// B, Skid] becomes [A, Skid, Fee, B].
    /// </summary>
    internal static void EnsureSkidPlateRemovalServiceCard(this MainWindow __mainWindow)
    {
        if (__mainWindow.serviceCategoryResponseAuthoritative)
        {
            return;
        }

        var skidPlateIndex = __mainWindow.ServiceSelectionCardIndex(IsSkidPlateRemovalServiceCard);
        var shopFeeIndex = __mainWindow.ServiceSelectionCardIndex(IsShopServiceFeeServiceCard);

        if (skidPlateIndex < 0)
        {
            if (shopFeeIndex >= 0)
            {
                // The Icon set here is replaced, because ServiceCardVisual takes the icon and
                // geometry from the category.
                __mainWindow.serviceSelectionCards.Insert(shopFeeIndex, ServiceCardVisual(__mainWindow, new ActionCard
                {
                    Id = "skid-plate-removal",
                    Title = "Skid Plate Removal",
                    Subtitle = "Optional underbody shield removal fee",
                    Meta = "Optional fee",
                    Accent = MainWindow.BrushFrom("#F59E0B"),
                    Icon = "\uE8C7"
                }));
            }

            return;
        }

        if (shopFeeIndex >= 0 && skidPlateIndex > shopFeeIndex)
        {
            var card = __mainWindow.serviceSelectionCards[skidPlateIndex];
            __mainWindow.serviceSelectionCards.RemoveAt(skidPlateIndex);
            // The fee index is looked up again after the removal. Because the removed card came
            // after the fee card, the index is unchanged.
            shopFeeIndex = __mainWindow.ServiceSelectionCardIndex(IsShopServiceFeeServiceCard);
            __mainWindow.serviceSelectionCards.Insert(Math.Max(0, shopFeeIndex), card);
        }
    }


    /// <summary>
    /// Linear scan that returns the first matching index, or -1 when no card matches.
    /// </summary>
    internal static int ServiceSelectionCardIndex(this MainWindow __mainWindow, Func<ActionCard, bool> predicate)
    {
        for (var index = 0; index < __mainWindow.serviceSelectionCards.Count; index++)
        {
            if (predicate(__mainWindow.serviceSelectionCards[index]))
            {
                return index;
            }
        }

        return -1;
    }


    internal static bool IsSkidPlateRemovalServiceCard(ActionCard card)
    {
        // A card matches by its normalized id or by its exact title, ignoring case. The title
        // check also catches the card this class inserts with the hyphenated id.
        return string.Equals(NormalizeServiceCategory(card.Id), "skid_plate_removal", StringComparison.OrdinalIgnoreCase)
            || string.Equals(card.Title, "Skid Plate Removal", StringComparison.OrdinalIgnoreCase);
    }


    internal static bool IsShopServiceFeeServiceCard(ActionCard card)
    {
        return string.Equals(NormalizeServiceCategory(card.Id), "shop_service_fee", StringComparison.OrdinalIgnoreCase)
            || string.Equals(card.Title, "Shop Service Fee", StringComparison.OrdinalIgnoreCase);
    }


    /// <summary>
    /// Returns a new card that copies the source fields, but takes the icon and icon geometry from
    /// the normalized category. Oil filter cards are recoloured red. DefaultTitle falls back to
    /// Title when it is blank. CompactText compares the raw hyphenated ids, not the normalized
    /// category.
    /// </summary>
    internal static ActionCard ServiceCardVisual(this MainWindow __mainWindow, ActionCard card)
    {
        var category = NormalizeServiceCategory(card.Id);
        var icon = ServiceIconPresentation.ServiceIcon(category);
        var accent = category == "oil_filter" ? __mainWindow.red : card.Accent;

        return new ActionCard
        {
            Id = card.Id,
            Title = card.Title,
            DefaultTitle = MainWindow.FirstNonBlank(card.DefaultTitle, card.Title),
            DisplayNameOverride = card.DisplayNameOverride,
            Subtitle = card.Subtitle,
            Meta = card.Meta,
            Icon = icon,
            IconGeometry = ServiceIconPresentation.ServiceIconGeometry(category),
            Accent = accent,
            IsSelected = card.IsSelected,
            CompactText = string.Equals(card.Id, "shop-service-fee", StringComparison.OrdinalIgnoreCase)
                || string.Equals(card.Id, "skid-plate-removal", StringComparison.OrdinalIgnoreCase),
            DirectCustomItem = card.DirectCustomItem,
            CustomServiceCategory = card.CustomServiceCategory,
            PromptForCustomName = card.PromptForCustomName,
            DirectItemPrice = card.DirectItemPrice,
            DirectItemTaxable = card.DirectItemTaxable,
            Payload = card.Payload
        };
    }


    /// <summary>
    /// With render false the product list is reloaded in place without the full shell refresh, so
    /// focus and the current footer stay as they are.
    /// </summary>
    internal static async Task ShowServiceProductsAsync(
        this MainWindow __mainWindow,
        ActionCard service,
        bool preserveCustomNavigation = false,
        bool render = true)
    {
        // A service counts as a custom category when the card says so, when its ProductSummary
        // payload has a non-empty custom category id, or when navigation is preserved inside a
        // page that is already custom.
        var customCategory = service.CustomServiceCategory
            || ((service.Payload as ProductSummary)?.CustomServiceCategoryId is { Length: > 0 })
            || (preserveCustomNavigation && __mainWindow.productPageCustomServiceCategory);
        // Opening a custom category fresh resets the navigation trail to just this service.
        // Preserving navigation keeps the trail as it is. A non-custom service empties the trail.
        if (customCategory && !preserveCustomNavigation)
        {
            __mainWindow.customServiceNavigation.Clear();
            __mainWindow.customServiceNavigation.Add(service);
        }
        else if (!customCategory)
        {
            __mainWindow.customServiceNavigation.Clear();
        }

        __mainWindow.productPageCustomServiceCategory = customCategory;
        // These values are read back by the settings overlay and used as the restored title when a
        // saved display name is blank.
        __mainWindow.productPageDefaultTitle = MainWindow.FirstNonBlank(service.DefaultTitle, service.Title);
        __mainWindow.serviceCategoryDisplayNameText = service.DisplayNameOverride;
        var requestedCategory = NormalizeServiceCategory(service.Id);
        // The wiper brand and position are kept only when the wiper page reloads itself. Every
        // other navigation clears them.
        if (__mainWindow.currentScreen == "service-products"
            && string.Equals(requestedCategory, "wiper_blade", StringComparison.OrdinalIgnoreCase)
            && string.Equals(NormalizeServiceCategory(__mainWindow.productPageCategory), requestedCategory, StringComparison.OrdinalIgnoreCase))
        {
            // Back and refresh from the position menu should preserve the current passenger/driver selection.
        }
        else
        {
            __mainWindow.selectedWiperBrandGroup = "";
            __mainWindow.selectedWiperPosition = "";
        }

        await LoginStartupController.WithBusyAsync(__mainWindow, "Loading products", async () =>
        {
            var fitmentVehicleId = __mainWindow.ProductFitmentVehicleId();
            // This path reads products through the prefetch service, not through api, so the fleet
            // account is set on prefetch first.
            __mainWindow.prefetch.SetPricingFleetAccount(__mainWindow.selectedFleetAccount?.Id);
            var products = await __mainWindow.prefetch.GetServiceProductsAsync(
                requestedCategory,
                fitmentVehicleId,
                __mainWindow.lifetime.Token);
            __mainWindow.PrepareProductPage(
                "service-products",
                service.Title,
                string.Equals(requestedCategory, "wiper_blade", StringComparison.OrdinalIgnoreCase)
                    ? "Choose wiper position"
                    : "Select product",
                string.Equals(requestedCategory, "wiper_blade", StringComparison.OrdinalIgnoreCase)
                    ? "Select Driver, Passenger, or Rear first."
                    : (!fitmentVehicleId.HasValue
                        ? "Preferred brand products are shown. Choose a vehicle to apply fitment matches; unverified cards stay gray."
                        : "Verified matches are first. Gray ‚ö†Ô∏è cards require manual fitment verification."),
                "service-product",
                products,
                columns: 3,
                category: requestedCategory);
            __mainWindow.QueueDisplayedFitmentAudit(requestedCategory, products);
        });
        // With render false, the product list is rebuilt but the shell is not refreshed.
        if (render) __mainWindow.RefreshShell();
    }


    /// <summary>
    /// Matches the role text exactly, so "Admin" in a different case is refused.
    /// </summary>
    internal static bool CanManageServiceCategoryDisplay(this MainWindow __mainWindow) =>
        __mainWindow.currentUserRole is "admin" or "owner";


    /// <summary>
    /// Opens the category settings overlay only for an owner or admin on a service products page
    /// that has a category. Hidden is reset to false each time. The display name text keeps the
    /// value set when the page loaded. Focus is queued on the dispatcher, so it runs after this
    /// handler returns.
    /// </summary>
    internal static void ServiceCategorySettings_Click(this MainWindow __mainWindow, object sender, RoutedEventArgs e)
    {
        if (!__mainWindow.CanManageServiceCategoryDisplay()
            || __mainWindow.currentScreen != "service-products"
            || string.IsNullOrWhiteSpace(__mainWindow.productPageCategory))
        {
            return;
        }

        __mainWindow.serviceCategoryHidden = false;
        __mainWindow.showServiceCategorySettingsOverlay = true;
        __mainWindow.OnPropertyChanged(nameof(__mainWindow.ServiceCategorySettingsOverlayVisibility));
        __mainWindow.OnPropertyChanged(nameof(__mainWindow.ServiceCategorySettingsDefaultText));
        __mainWindow.Dispatcher.BeginInvoke(() => __mainWindow.ServiceCategoryDisplayNameBox?.Focus(), DispatcherPriority.Input);
    }


    internal static void ServiceCategorySettingsCancel_Click(this MainWindow __mainWindow, object sender, RoutedEventArgs e)
    {
        __mainWindow.CloseServiceCategorySettings();
    }


    internal static void CloseServiceCategorySettings(this MainWindow __mainWindow)
    {
        __mainWindow.showServiceCategorySettingsOverlay = false;
        __mainWindow.OnPropertyChanged(nameof(__mainWindow.ServiceCategorySettingsOverlayVisibility));
    }


    /// <summary>
    /// Saves the category display name and hidden flag. Offline mode takes precedence in the
    /// refusal message. The field values are captured before the overlay closes. API and refresh
    /// errors are reported in the footer instead of being thrown.
    /// </summary>
    internal static async void ServiceCategorySettingsSave_Click(this MainWindow __mainWindow, object sender, RoutedEventArgs e)
    {
        if (!__mainWindow.showServiceCategorySettingsOverlay
            || !__mainWindow.CanManageServiceCategoryDisplay()
            || __mainWindow.api.IsOfflineMode)
        {
            __mainWindow.FooterRight = __mainWindow.api.IsOfflineMode
                ? "Connect to save location category settings."
                : "Owner or admin access is required.";
            return;
        }

        var category = __mainWindow.productPageCategory;
        var displayName = __mainWindow.serviceCategoryDisplayNameText.Trim();
        var hidden = __mainWindow.serviceCategoryHidden;
        __mainWindow.CloseServiceCategorySettings();
        try
        {
            ServiceCategoryDisplayResult result = null;
            await LoginStartupController.WithBusyAsync(__mainWindow, "Saving category settings", async () =>
            {
                result = await __mainWindow.api.SetServiceCategoryDisplayAsync(
                    category,
                    displayName,
                    hidden,
                    __mainWindow.lifetime.Token);
            });

            // The workflow signature is cleared before the store workflow settings are refreshed.
            __mainWindow.storeWorkflowSignature = "";
            await __mainWindow.RefreshStoreWorkflowSettingsAsync();
            __mainWindow.FooterRight = result?.Message ?? "Category display settings saved for this location.";

            // Hiding the category that is currently open sends the user back to the service list,
            // without awaiting it.
            if (hidden && __mainWindow.currentScreen == "service-products"
                && NormalizeServiceCategory(__mainWindow.productPageCategory) == NormalizeServiceCategory(category))
            {
                ShowServiceSelection(__mainWindow);
            }
            else if (!hidden && __mainWindow.currentScreen == "service-products")
            {
                // A blank display name restores the default title stored when the products page
                // opened.
                __mainWindow.ScreenTitle = displayName.Length == 0
                    ? __mainWindow.productPageDefaultTitle
                    : displayName;
                __mainWindow.RefreshShell(resetViewport: false);
            }
        }
        catch (Exception ex)
        {
            __mainWindow.FooterRight = "Category settings were not saved: " + ex.Message;
        }
    }


    /// <summary>
    /// Delegates to NativePrefetchService, so card ids and page categories are compared in the same
    /// normalized form the prefetch service uses.
    /// </summary>
    internal static string NormalizeServiceCategory(string category) =>
        NativePrefetchService.NormalizeServiceCategory(category);
}
