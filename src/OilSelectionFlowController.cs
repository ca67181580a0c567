/*
 * Runs the oil-choice-first branch of an oil change. It first makes sure the selected vehicle has
 * oil specs or a capacity, then loads viscosity, oil-type and brand products together and merges
 * them into choice cards. Picking a card shows that choice's viscosity cards with prices. Picking
 * a viscosity adds one priced oil line and moves on to filters, shows a product page when several
 * products match, or adds a customer-provided oil service. State passes between the steps through
 * MainWindow fields, mainly selectedOilChoice, oilViscosityProducts, selectedQuarts and
 * customerProvidedOilCharge.
 */
using System.Globalization;
using System.Text;

namespace MelreVo;

internal static class OilSelectionFlowController
{
    internal static Task StartOilSelectionAsync(this MainWindow __mainWindow)
    {
        // Clears any choice from an earlier pass, so a later viscosity pick cannot reuse a stale
        // oil type or brand.
        __mainWindow.selectedOilChoice = null;

        // The configured sequence decides the order: choice first (type or brand, then viscosity)
        // or viscosity first.
        return OilServicePolicy.UsesOilChoiceFirst(__mainWindow.oilSelectionSequence)
            ? LoadOilChoicesFirstAsync(__mainWindow)
            : ServiceNavigationController.LoadOilViscositiesAsync(__mainWindow);
    }

    internal static async Task LoadOilChoicesFirstAsync(this MainWindow __mainWindow)
    {
        // A false result means the user was sent back to service selection, so no choice screen is
        // built.
        if (!await __mainWindow.PrepareOilSelectionContextAsync())
        {
            return;
        }

        // Keys have the form "kind:NORMALIZEDVALUE", and the comparer ignores case as well, so
        // spelling variants of one type or brand merge into one card.
        var choices = new Dictionary<string, MainWindow.OilChoiceAccumulator>(StringComparer.OrdinalIgnoreCase);
        await __mainWindow.WithBusyAsync("Loading oil choices", async () =>
        {
            // The fleet account is set before the price requests so that all three lookups are
            // priced for the same account.
            __mainWindow.api.SetPricingFleetAccount(__mainWindow.selectedFleetAccount?.Id);
            var matchedViscosities = __mainWindow.NormalizedOilSpecViscosities();
            // With no vehicle-matched viscosity, every choice built below is flagged for manual
            // verification.
            var requiresManualVerification = matchedViscosities.Count == 0;

            // A null base amount means the quantity is unknown; 0 or a negative selectedQuarts is
            // never sent as a quantity.
            decimal? carBaseAmount = __mainWindow.selectedQuarts > 0
                ? __mainWindow.selectedQuarts
                : null;
            var viscosityProductsTask = __mainWindow.api.GetOilViscositiesAsync(
                carBaseAmount,
                __mainWindow.lifetime.Token);
            var typeProductsTask = __mainWindow.api.GetOilTypeChoiceProductsAsync(
                carBaseAmount,
                cancellationToken: __mainWindow.lifetime.Token);
            var brandProductsTask = __mainWindow.api.GetOilProductsAsync(
                "",
                carBaseAmount,
                __mainWindow.selectedVehicle?.Id,
                __mainWindow.lifetime.Token);
            // The three requests run in parallel; if any one fails, WhenAll throws and no cards
            // are rendered. The awaits further down only read results that are already complete.
            await Task.WhenAll(viscosityProductsTask, typeProductsTask, brandProductsTask);

            // The viscosity list is replaced, not appended to, so repeating this screen does not
            // duplicate grades. Later screens reuse this list.
            __mainWindow.oilViscosityProducts.Clear();
            __mainWindow.oilViscosityProducts.AddRange(await viscosityProductsTask);
            __mainWindow.ApplyNormalOilRecommendationToInvoiceProfile();

            // "Own Oil" offers every configured grade plus the vehicle-matched ones, so it can be
            // chosen whatever grade the customer brings.
            AddOilChoice(
                choices,
                "customer_provided",
                "Own Oil",
                __mainWindow.oilViscosityProducts.Select(product => product.Name).Concat(matchedViscosities),
                requiresManualVerification);

            foreach (var product in await typeProductsTask)
            {
                // The card is labelled with OilType, or with the product name when OilType is
                // blank. Products that yield the same normalized label join one card and pool
                // their viscosities.
                AddOilChoice(
                    choices,
                    "type",
                    MainWindow.FirstNonBlank(product.OilType, product.Name),
                    [product.Viscosity],
                    requiresManualVerification);
            }

            AddBrandChoices(
                choices,
                await brandProductsTask,
                requiresManualVerification);

            // If the server returned no type products, the default type list is added. Each
            // default carries every non-blank configured grade and is forced into manual
            // verification, so these cards always read "VERIFY" unless a grade matches.
            if (!choices.Values.Any(choice => choice.Kind == "type"))
            {
                var viscosities = __mainWindow.oilViscosityProducts
                    .Select(product => product.Name)
                    .Where(value => !string.IsNullOrWhiteSpace(value))
                    .ToArray();
                foreach (var item in MainWindow.DefaultOilChoiceTypes)
                {
                    AddOilChoice(choices, "type", item, viscosities, true);
                }
            }

            // Cards are sorted with types first, then Own Oil, then brands, each group ordered
            // alphabetically ignoring case.
            __mainWindow.RenderOilChoiceCards(choices.Values
                .OrderBy(choice => choice.Kind switch
                {
                    "type" => 0,
                    "customer_provided" => 1,
                    _ => 2
                })
                .ThenBy(choice => choice.Value, StringComparer.OrdinalIgnoreCase)
                .Select(choice => choice.ToOption())
                .ToArray());
            // Present only to give the async lambda an await. All the work above has already
            // finished.
            await Task.CompletedTask;
        }, refreshShell: false, showReady: false);
        // The lambda skips the shell refresh, so the shell is refreshed once here after the busy
        // state ends.
        __mainWindow.RefreshShell(true);
    }

    /// <summary>
    /// Returns true when oil selection may continue. Quick sales, and vehicles with no positive id,
    /// skip all checks and return true at once.
    /// </summary>
    internal static async Task<bool> PrepareOilSelectionContextAsync(this MainWindow __mainWindow)
    {
        if (!__mainWindow.isQuickSaleFlow
            && __mainWindow.selectedVehicle?.Id is int vehicleId
            && vehicleId > 0)
        {
            if (__mainWindow.HasCurrentVehicleOilSpecs(vehicleId))
            {
                return true;
            }

            // If a spec load for this same vehicle is still running, it is awaited rather than
            // started a second time.
            if (__mainWindow.vehicleOilSpecsLoadingVehicleId == vehicleId
                && __mainWindow.vehicleOilSpecsLoadTask is { } pendingLoad
                && !pendingLoad.IsCompleted)
            {
                await __mainWindow.WithBusyAsync("Loading current vehicle oil specifications", async () =>
                {
                    await pendingLoad;
                }, refreshShell: false, showReady: false);
                if (__mainWindow.HasCurrentVehicleOilSpecs(vehicleId))
                {
                    return true;
                }
            }

            // The vehicle id is checked again inside the busy block, because the user may have
            // switched vehicles while the earlier wait ran.
            await __mainWindow.WithBusyAsync("Loading vehicle oil capacity", async () =>
            {
                if (__mainWindow.selectedVehicle?.Id == vehicleId)
                {
                    await __mainWindow.LoadSelectedVehicleOilSpecsAsync(vehicleId);
                }
            }, refreshShell: false, showReady: false);

            // Specs loaded for a vehicle that is no longer selected must not drive oil selection,
            // so the flow restarts from service selection.
            if (__mainWindow.selectedVehicle?.Id != vehicleId)
            {
                __mainWindow.FooterRight = "Vehicle changed while specifications were loading. Select Oil Change again for the current vehicle.";
                __mainWindow.ShowServiceSelection();
                return false;
            }

            // The engine variant is confirmed only when both capacity and viscosity are missing.
            // If the user confirms a different variant, the selected vehicle is replaced and its
            // fitment is loaded.
            if (__mainWindow.selectedQuarts <= 0 && __mainWindow.matchedOilViscosities.Count == 0)
            {
                var correctedVehicle = await __mainWindow.TryConfirmCatalogEngineVariantAsync(__mainWindow.selectedVehicle!);
                if (correctedVehicle is not null)
                {
                    __mainWindow.selectedVehicle = correctedVehicle;
                    await __mainWindow.WithBusyAsync("Loading confirmed vehicle fitment", async () =>
                    {
                        await __mainWindow.LoadSelectedVehicleOilSpecsAsync(correctedVehicle.Id);
                    }, refreshShell: false, showReady: false);
                }
            }

            // Without a capacity the invoice cannot be priced per quart, so the user must enter
            // one. Cancelling ends the flow.
            if (__mainWindow.selectedQuarts <= 0)
            {
                var manualCapacity = await __mainWindow.ShowManualOilCapacityPromptAsync();
                if (manualCapacity is null)
                {
                    __mainWindow.FooterRight = "Oil selection canceled. Enter the vehicle capacity when you are ready.";
                    __mainWindow.ShowServiceSelection();
                    return false;
                }

                __mainWindow.selectedQuarts = manualCapacity.Value;
                // Marks the quantity as manual, so later oil lines do not attach vehicle-catalog
                // specification text.
                __mainWindow.selectedOilCapacityFromVehicleCatalog = false;
                // Match changing vehicle selection: a manual-only quantity is not attached to that vehicle's catalog capacity.
                __mainWindow.selectedOilCapacityWithoutFilterQuarts = null;
                __mainWindow.selectedOilFilterAllowanceQuarts = null;
                __mainWindow.selectedOilCapacityIncludesFilter = null;
                // The invoice labels that read these fields are re-raised so their bindings show
                // the manual quantity at once.
                __mainWindow.OnPropertyChanged(nameof(MainWindow.InvoiceCapacityLabel));
                __mainWindow.OnPropertyChanged(nameof(MainWindow.InvoiceQuartsText));
                __mainWindow.OnPropertyChanged(nameof(MainWindow.InvoiceOilSpecText));
                __mainWindow.OnPropertyChanged(nameof(MainWindow.InvoiceFilterAllowanceVisibility));
                __mainWindow.FooterRight = $"Manual oil capacity {__mainWindow.selectedQuarts:0.##} qt applies only to this invoice.";
            }
        }

        return true;
    }

    /// <summary>
    /// Replaces the card grid with the choice screen. A "Skip" card always comes first, followed by
    /// one card per choice in the order given.
    /// </summary>
    internal static void RenderOilChoiceCards(
        this MainWindow __mainWindow,
        IReadOnlyList<MainWindow.OilChoiceOption> choices)
    {
        __mainWindow.currentScreen = "oil-choices";
        __mainWindow.HeaderTitle = "Oil Change";
        __mainWindow.ScreenTitle = "Select oil type or brand";
        // The subtitle uses the normalized spec viscosities, but the green highlighting below uses
        // the active weather-match list, so the two can differ.
        __mainWindow.ScreenSubtitle = __mainWindow.NormalizedOilSpecViscosities().Count > 0
            ? "All configured choices are shown. Green choices carry a vehicle-matched viscosity."
            : "All configured choices are shown. Vehicle viscosity was not found, so manual verification is required.";
        __mainWindow.showInput = false;
        __mainWindow.showInvoice = true;
        __mainWindow.CardColumns = 3;
        __mainWindow.Cards.Clear();

        __mainWindow.Cards.Add(ProductPageController.MenuCard(
            __mainWindow,
            "skip-oil-services",
            "Skip Oil & Filter",
            "Go directly to other services without adding oil or an oil filter.",
            "Other Services",
            __mainWindow.blue,
            "\uE72A"));

        foreach (var choice in choices)
        {
            var activeMatches = __mainWindow.ActiveOilWeatherMatchViscosities();
            // Only grades found in both the choice and the active match list count. For example, a
            // choice with 0W-20 and 5W-30 against an active list of 5W-30 gives Meta "MATCHED
            // VISCOSITY · 5W-30", a green accent and a preselected card.
            var matches = choice.AvailableViscosities
                .Where(value => activeMatches.Contains(value, StringComparer.OrdinalIgnoreCase))
                .ToArray();
            var exact = matches.Length > 0;
            var all = choice.AvailableViscosities.Count == 0
                ? "No configured grade"
                : string.Join(", ", choice.AvailableViscosities);
            __mainWindow.Cards.Add(new ActionCard
            {
                Id = "oil-choice",
                Title = choice.Value,
                Subtitle = choice.Kind switch
                {
                    "type" => "Oil type / service tier",
                    "customer_provided" => "Customer supplies the engine oil",
                    _ => "Configured oil brand"
                },
                Meta = exact
                    ? "MATCHED VISCOSITY · " + string.Join(", ", matches)
                    : (choice.RequiresManualVerification ? "VERIFY · " : "OTHER GRADES · ") + all,
                Accent = exact ? __mainWindow.green : __mainWindow.slate,
                Icon = "💧",
                IconFontFamily = "Segoe UI Emoji",
                Payload = choice,
                IsSelected = exact
            });
        }
    }

    /// <summary>
    /// Shows the viscosity cards for the picked choice. Each card is priced from that choice's own
    /// products, not from the generic viscosity product.
    /// </summary>
    internal static async Task LoadOilChoiceViscositiesAsync(
        this MainWindow __mainWindow,
        MainWindow.OilChoiceOption choice)
    {
        __mainWindow.selectedOilChoice = choice;

        await __mainWindow.WithBusyAsync("Loading compatible viscosities", async () =>
        {
            // The viscosity list is loaded only if it is empty, for example when this screen is
            // reached without first building the choice list.
            if (__mainWindow.oilViscosityProducts.Count == 0)
            {
                __mainWindow.oilViscosityProducts.AddRange(await __mainWindow.api.GetOilViscositiesAsync(
                    __mainWindow.selectedQuarts > 0 ? __mainWindow.selectedQuarts : null,
                    __mainWindow.lifetime.Token));
            }

            decimal? carBaseAmount = __mainWindow.selectedQuarts > 0
                ? __mainWindow.selectedQuarts
                : null;
            IReadOnlyList<ProductSummary> choiceProducts;
            // Own Oil has no oil products, so the service charge is loaded instead and every card
            // shows that charge.
            if (choice.Kind == "customer_provided")
            {
                __mainWindow.customerProvidedOilCharge = await __mainWindow.LoadCustomerProvidedChargeAsync(
                    "customer_provided_oil");
                choiceProducts = Array.Empty<ProductSummary>();
            }
            else if (choice.Kind == "type")
            {
                choiceProducts = await __mainWindow.api.GetOilTypeChoiceProductsAsync(
                    carBaseAmount,
                    choice.Value,
                    __mainWindow.lifetime.Token);
            }
            else
            {
                var products = await __mainWindow.api.GetOilProductsAsync(
                    "",
                    carBaseAmount,
                    __mainWindow.selectedVehicle?.Id,
                    __mainWindow.lifetime.Token);
                // Brands are filtered on the client by normalized key, so "Mobil 1" and "MOBIL-1"
                // both match.
                choiceProducts = products.Where(product =>
                    OilChoiceKeysEqual(product.Brand, choice.Value)).ToArray();
            }
            // Products with a blank viscosity are dropped. The rest are grouped under their
            // normalized grade so that each viscosity card can find its priced products.
            var pricedProducts = choiceProducts
                .Where(product => !string.IsNullOrWhiteSpace(product.Viscosity))
                .GroupBy(
                    product => ProductNavigationPolicy.NormalizeViscosity(product.Viscosity),
                    StringComparer.OrdinalIgnoreCase)
                .ToDictionary(
                    group => group.Key,
                    group => (IReadOnlyList<ProductSummary>)group.ToArray(),
                    StringComparer.OrdinalIgnoreCase);

            __mainWindow.currentScreen = "oil-choice-viscosity";
            __mainWindow.HeaderTitle = "Oil Change";
            __mainWindow.ScreenTitle = "Select viscosity for " + choice.Value;
            var activeMatches = __mainWindow.ActiveOilWeatherMatchViscosities();
            var hasExactMatch = choice.AvailableViscosities.Any(value => activeMatches.Contains(value, StringComparer.OrdinalIgnoreCase));
            __mainWindow.ScreenSubtitle = choice.RequiresManualVerification
                ? "All configured grades for this choice are shown. Vehicle specs are unavailable, so verify manually."
                : hasExactMatch
                    ? "All configured grades for this choice are shown. The vehicle-matched grade is green."
                    : "All configured grades for this choice are shown. None matches the vehicle specification; verify manually.";
            __mainWindow.showInput = false;
            __mainWindow.showInvoice = true;
            __mainWindow.CardColumns = 3;
            __mainWindow.Cards.Clear();

            // Grades that normalize to empty are ignored. If nothing is left, the filter below
            // lets every configured viscosity through.
            var allowed = choice.AvailableViscosities
                .Select(ProductNavigationPolicy.NormalizeViscosity)
                .Where(value => value.Length > 0)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var product in __mainWindow.oilViscosityProducts.Where(product =>
                allowed.Count == 0 || allowed.Contains(ProductNavigationPolicy.NormalizeViscosity(product.Name))))
            {
                var matchingProducts = pricedProducts.TryGetValue(
                    ProductNavigationPolicy.NormalizeViscosity(product.Name),
                    out var products)
                    ? products
                    : null;
                // The with-expression gives a new object, so the entry in oilViscosityProducts
                // keeps its own detail and stock.
                var productWithChoicePrice = product with
                {
                    Detail = choice.Kind == "customer_provided"
                        ? OwnOilViscosityPriceLabel(__mainWindow.customerProvidedOilCharge)
                        : OilChoiceViscosityPriceLabel(matchingProducts ?? Array.Empty<ProductSummary>()),
                    InStock = choice.Kind == "customer_provided"
                        || (matchingProducts?.Any(item => item.InStock) ?? product.InStock)
                };
                __mainWindow.Cards.Add(ProductPageController.ViscosityCard(
                    __mainWindow,
                    productWithChoicePrice,
                    "oil-choice-viscosity"));
            }

            // The grid was cleared above, so an empty grid here means no viscosity passed the
            // filter, and a hint card is shown instead.
            if (__mainWindow.Cards.Count == 0)
            {
                __mainWindow.Cards.Add(ProductPageController.InfoCard(
                    __mainWindow,
                    "empty-oil-choice-viscosity",
                    "No compatible viscosity",
                    "Go back and choose another oil type or brand.",
                    "No match",
                    __mainWindow.orange,
                    "\uE946"));
            }

            await Task.CompletedTask;
        }, refreshShell: false, showReady: false);
        __mainWindow.RefreshShell(true);
    }

    internal static string OwnOilViscosityPriceLabel(ProductSummary? charge)
    {
        // A missing or negative charge shows as zero. The "C" format follows the current culture,
        // unlike the invariant dollar labels below.
        var price = Math.Max(0m, charge?.Price ?? 0m);
        return $"Customer supplies oil · service charge {price:C} · no inventory used";
    }

    /// <summary>
    /// Summarizes prices for one viscosity card. An empty list, or one where no product has a
    /// configured price, gives "Price needed".
    /// </summary>
    internal static string OilChoiceViscosityPriceLabel(IReadOnlyList<ProductSummary> products)
    {
        var priced = products
            .Where(product => product.PriceConfigured)
            .ToArray();
        if (priced.Length == 0)
        {
            return "Price needed";
        }

        // Duplicate labels are collapsed, so two products at the same price show one label.
        var labels = priced
            .Select(OilChoiceProductPriceLabel)
            .Where(label => label.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // At most two labels are spelled out. For example, $5.00/qt, $6.00/qt and $7.00/qt give
        // "$5.00/qt / $6.00/qt / +1 more".
        var priceLabel = labels.Length switch
        {
            0 => "Price configured",
            1 => labels[0],
            2 => string.Join(" / ", labels),
            _ => $"{string.Join(" / ", labels.Take(2))} / +{labels.Length - 2} more"
        };
        // Adds a warning suffix when some products in the group have no configured price.
        return priced.Length < products.Count
            ? priceLabel + " / some products need price"
            : priceLabel;
    }

    /// <summary>
    /// Invariant formatting keeps "." as the decimal mark in every culture.
    /// </summary>
    internal static string OilChoiceProductPriceLabel(ProductSummary product)
    {
        // Base-plus-extra pricing needs both a base price and positive base quarts. For example,
        // base 25, 5 quarts and extra 6 give "$25.00 up to 5 qt + $6.00/extra qt". Otherwise the
        // label falls back to the per-quart price.
        if (string.Equals(product.PricingMode, "base_plus_extra", StringComparison.OrdinalIgnoreCase)
            && product.BasePrice is not null
            && product.BaseQuarts is > 0)
        {
            var label = "$"
                + product.BasePrice.Value.ToString("0.00", CultureInfo.InvariantCulture)
                + " up to " + product.BaseQuarts.Value.ToString("0.##", CultureInfo.InvariantCulture) + " qt";
            if (product.ExtraQuartPrice is not null)
            {
                label += " + $" + product.ExtraQuartPrice.Value.ToString("0.00", CultureInfo.InvariantCulture) + "/extra qt";
            }

            return label;
        }

        // A price of exactly zero shows "FREE". Any other value shows as a per-quart price.
        return product.Price == 0
            ? "FREE"
            : "$" + product.Price.ToString("0.00", CultureInfo.InvariantCulture) + "/qt";
    }

    /// <summary>
    /// Ends the choice-first flow once a viscosity is picked, producing a line, a product page or a
    /// message.
    /// </summary>
    internal static async Task CompleteOilChoiceFirstSelectionAsync(
        this MainWindow __mainWindow,
        string viscosity)
    {
        var choice = __mainWindow.selectedOilChoice;
        // Without a stored choice, the choice list is rebuilt instead of guessing one.
        if (choice is null)
        {
            await __mainWindow.LoadOilChoicesFirstAsync();
            return;
        }

        // Set inside the busy lambda and read after it. It stays empty for Own Oil and when a
        // request returns nothing.
        IReadOnlyList<ProductSummary> matches = Array.Empty<ProductSummary>();
        await __mainWindow.WithBusyAsync("Loading selected oil", async () =>
        {
            __mainWindow.api.SetPricingFleetAccount(__mainWindow.selectedFleetAccount?.Id);
            decimal? carBaseAmount = __mainWindow.selectedQuarts > 0
                ? __mainWindow.selectedQuarts
                : null;
            if (choice.Kind == "customer_provided")
            {
                __mainWindow.customerProvidedOilCharge = await __mainWindow.LoadCustomerProvidedChargeAsync(
                    "customer_provided_oil");
                return;
            }

            if (choice.Kind == "type")
            {
                var typeProducts = await __mainWindow.api.GetOilTypeProductsAsync(
                    viscosity,
                    carBaseAmount,
                    __mainWindow.lifetime.Token);
                // Type products are matched on the same OilType-or-name label that built the card,
                // so the choice found here equals the card that was shown.
                matches = typeProducts.Where(product => OilChoiceKeysEqual(
                    MainWindow.FirstNonBlank(product.OilType, product.Name),
                    choice.Value)).ToArray();
                return;
            }

            var products = await __mainWindow.api.GetOilProductsAsync(
                viscosity,
                carBaseAmount,
                __mainWindow.selectedVehicle?.Id,
                __mainWindow.lifetime.Token);
            matches = products.Where(product => OilChoiceKeysEqual(product.Brand, choice.Value)).ToArray();
        }, refreshShell: false, showReady: false);

        if (choice.Kind == "customer_provided")
        {
            __mainWindow.selectedViscosity = viscosity;
            __mainWindow.selectedOilType = "Customer Provided";
            await __mainWindow.AddCustomerProvidedServiceAsync(__mainWindow.ProductCard(
                "customer-provided-oil",
                __mainWindow.customerProvidedOilCharge ?? ProductNavigationPolicy.CustomerProvidedChargeFallback(true),
                __mainWindow.green), true);
            return;
        }

        if (matches.Count == 0)
        {
            __mainWindow.FooterRight = choice.Value + " is not available in " + viscosity + ". Choose another viscosity or oil choice.";
            __mainWindow.RefreshShell(false);
            return;
        }

        if (matches.Count == 1)
        {
            var match = matches[0];
            var sourceCard = choice.Kind == "type" ? "oil-type" : "oil-product";
            __mainWindow.selectedOilType = MainWindow.FirstNonBlank(match.OilType, match.Name, "Conventional");
            __mainWindow.pendingFocusTitle = match.Name;
            // An unknown capacity is billed as one quart.
            var quarts = __mainWindow.selectedQuarts <= 0 ? 1 : __mainWindow.selectedQuarts;
            var addedLine = await __mainWindow.AddPricedProductLineAsync(
                __mainWindow.ProductCard(sourceCard, match, match.InStock ? __mainWindow.green : __mainWindow.orange),
                quarts,
                lineCategory: "oil",
                sourceScreen: "oil-choice-first",
                includedSpecificationText: __mainWindow.selectedOilCapacityFromVehicleCatalog);
            // Filters are offered only when the oil line was actually added.
            if (addedLine)
            {
                await __mainWindow.LoadFilterProductsAsync("oil-choice-first");
            }

            return;
        }

        // With several matching products, the user picks one on a product page. The
        // customer-provided charge is loaded here as well.
        __mainWindow.oilTypeProducts.Clear();
        __mainWindow.customerProvidedOilCharge = await __mainWindow.LoadCustomerProvidedChargeAsync(
            "customer_provided_oil");
        __mainWindow.PrepareProductPage(
            "oil-products",
            "Oil Change",
            "Choose " + choice.Value + " product",
            "Multiple " + choice.Value + " products are available in " + viscosity + ".",
            "oil-product",
            matches,
            3,
            "oil");
        __mainWindow.RefreshShell(true);
    }

    /// <summary>
    /// Adds one brand card per product that has a non-blank brand. The fallback viscosity is used
    /// when a product has none; blank results are then dropped by AddOilChoice.
    /// </summary>
    internal static void AddBrandChoices(
        IDictionary<string, MainWindow.OilChoiceAccumulator> choices,
        IEnumerable<ProductSummary> products,
        bool manual,
        string fallbackViscosity = "")
    {
        foreach (var product in products)
        {
            if (!string.IsNullOrWhiteSpace(product.Brand))
            {
                AddOilChoice(
                    choices,
                    "brand",
                    product.Brand,
                    [MainWindow.FirstNonBlank(product.Viscosity, fallbackViscosity)],
                    manual);
            }
        }
    }

    /// <summary>
    /// Creates or merges a choice card. The display value is taken from the first entry with a
    /// given key; later entries only add grades and the verification flag.
    /// </summary>
    internal static void AddOilChoice(
        IDictionary<string, MainWindow.OilChoiceAccumulator> choices,
        string kind,
        string value,
        IEnumerable<string> viscosities,
        bool manual)
    {
        // Blank values create no card.
        value = value.Trim();
        if (value.Length == 0)
        {
            return;
        }

        // The kind prefix keeps a type and a brand with the same name apart, for example
        // "type:SYNTHETIC" and "brand:SYNTHETIC".
        var key = kind + ":" + NormalizeOilChoiceKey(value);
        if (!choices.TryGetValue(key, out var choice))
        {
            choice = new MainWindow.OilChoiceAccumulator(kind, value, manual);
            choices[key] = choice;
        }

        // This OR means one unverified source keeps the whole merged card flagged.
        choice.RequiresManualVerification |= manual;
        foreach (var viscosity in viscosities)
        {
            // Grades are stored normalized, and those that normalize to empty are skipped.
            var normalized = ProductNavigationPolicy.NormalizeViscosity(viscosity);
            if (normalized.Length > 0)
            {
                choice.AvailableViscosities.Add(normalized);
            }
        }
    }

    /// <summary>
    /// Null and blank values both normalize to empty, so they compare equal to each other.
    /// </summary>
    internal static bool OilChoiceKeysEqual(string? left, string? right) =>
        NormalizeOilChoiceKey(left) == NormalizeOilChoiceKey(right);

    /// <summary>
    /// Uppercases the value and keeps only letters and digits. For example, "Mobil 1" and "mobil-1"
    /// both become "MOBIL1".
    /// </summary>
    internal static string NormalizeOilChoiceKey(string? value)
    {
        var output = new StringBuilder();
        foreach (var character in (value ?? "").Trim().ToUpperInvariant())
        {
            if (char.IsLetterOrDigit(character))
            {
                output.Append(character);
            }
        }

        return output.ToString();
    }
}
