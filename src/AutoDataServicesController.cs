/*
 * Drives the preview invoice's service picker and its invoice lines as extension methods on
 * MainWindow. Each menu screen is a list of AutoDataPreviewServiceMenuOption whose Action string
 * (heading, oil-change, viscosity|…, oil-product, category|…, product, service|… or a back-…
 * entry) HandleAutoDataPreviewServiceSelectionAsync routes either to the next screen or to a
 * method that writes invoice lines. Every screen change goes through
 * SetAutoDataPreviewServiceMenu. Loading screens appear first and are then replaced by results or
 * by an error screen with back entries. The enhanced-selections flag chooses between drop-down and
 * overlay picking. The line-overlay methods share autoDataPreviewSelectedLine to edit, retax or
 * delete one line at a time.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using MelreVo;

namespace MelreVo
{
    internal static partial class AutoDataServicesController
    {
        /// <summary>
        /// Raises change notifications for the clock and date texts so bound controls read them
        /// again; this method holds no state of its own.
        /// </summary>
        internal static void RefreshAutoDataPreviewClock(this MainWindow __mainWindow)
        {
            __mainWindow.OnPropertyChanged(nameof(MainWindow.AutoDataPreviewClockText));
            __mainWindow.OnPropertyChanged(nameof(MainWindow.AutoDataPreviewDateText));
        }
        /// <summary>
        /// Rebuilds the root Services screen in two stages: first at once from the cached
        /// serviceSelectionCards, so a menu is always present, then from the server's category list
        /// in the background.
        /// </summary>
        internal static void ResetAutoDataPreviewServiceMenu(this MainWindow __mainWindow)
        {
            SetAutoDataPreviewServiceMenu(__mainWindow, BuildAutoDataPreviewRootServiceMenu(__mainWindow, __mainWindow.serviceSelectionCards).ToArray());
            // The task is discarded on purpose; the refresh catches and logs every exception
            // itself, so nothing escapes the unobserved task.
            _ = RefreshAutoDataPreviewRootServiceMenuAsync(__mainWindow);
        }
        /// <summary>
        /// Replaces the root menu with one built from the server's service categories. While a
        /// refresh is running the flag is set, so an overlapping call returns at once instead of
        /// sending a second request.
        /// </summary>
        internal static async Task RefreshAutoDataPreviewRootServiceMenuAsync(this MainWindow __mainWindow)
        {
            if (__mainWindow.autoDataPreviewRootServiceMenuRefreshing)
            {
                return;
            }

            // The flag is set before the await and cleared in finally, so a failure or a
            // cancellation still lets later refreshes run.
            __mainWindow.autoDataPreviewRootServiceMenuRefreshing = true;
            try
            {
                IReadOnlyList<ActionCard> categories = await __mainWindow.api.GetServiceCategoriesAsync(__mainWindow.lifetime.Token);
                // The preview may have been closed while the request ran; in that case the fetched
                // categories are discarded and the menu is left untouched.
                if (!__mainWindow.showAutoDataOneScreenPreview)
                {
                    return;
                }
                SetAutoDataPreviewServiceMenu(__mainWindow, BuildAutoDataPreviewRootServiceMenu(__mainWindow, categories).ToArray());
            }
            catch (OperationCanceledException) when (__mainWindow.lifetime.Token.IsCancellationRequested)
            {
            }
            catch (Exception ex)
            {
                // Any failure other than a shutdown cancellation only logs a warning, and the menu
                // built earlier from the cached cards stays on screen.
                FileLogger.Warning("AutoData preview service menu refresh failed: " + ex.Message);
            }
            finally
            {
                __mainWindow.autoDataPreviewRootServiceMenuRefreshing = false;
            }
        }
        /// <summary>
        /// Builds the root screen from a heading, the fixed Oil Change and shop-fee entries, and
        /// one entry for each further distinct category. includedCategories works both as a
        /// duplicate check and as a block list for categories that already have a dedicated entry.
        /// </summary>
        internal static IReadOnlyList<AutoDataPreviewServiceMenuOption> BuildAutoDataPreviewRootServiceMenu(this MainWindow __mainWindow, IEnumerable<ActionCard> categories)
        {
            // Read once, so the main list and the fallback list agree on whether the fee entry
            // appears.
            var hasShopServiceFeeLine = __mainWindow.AutoDataPreviewHasShopServiceFeeLine();
            var options = new List<AutoDataPreviewServiceMenuOption>
            {
                new AutoDataPreviewServiceMenuOption("Services", "heading"),
                new AutoDataPreviewServiceMenuOption("Oil Change", "oil-change", category: "oil_change")
            };
            // The fee entry is offered only while the invoice has no shop-fee line. It is inserted
            // at index 1, which places it between the heading and Oil Change.
            if (!hasShopServiceFeeLine)
            {
                options.Insert(1, new AutoDataPreviewServiceMenuOption("Shop Service Fee", "service|Shop Service Fee", category: "shop_service_fee"));
            }
            // Pre-seeded so that fee and oil categories never produce a second, generic
            // "category|" entry next to the dedicated ones; the comparison ignores case.
            var includedCategories = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "shop_service_fee",
                "shop_fee",
                "service_fee",
                "oil_change",
                "engine_oil"
            };

            foreach (var card in categories)
            {
                // Cards are keyed by their normalized Id, and a card whose Id normalizes to blank
                // is skipped.
                var category = MainWindow.NormalizeServiceCategory(card.Id);
                if (string.IsNullOrWhiteSpace(category))
                {
                    continue;
                }

                // A fee-like card adds its own category and all fee aliases to the block list, so
                // neither it nor any later alias card adds an entry.
                if (AutoDataPreviewLinePolicy.IsAutoDataPreviewShopServiceFeeCategory(card.Title, category))
                {
                    includedCategories.Add(category);
                    includedCategories.Add("shop_service_fee");
                    includedCategories.Add("shop_fee");
                    includedCategories.Add("service_fee");
                    continue;
                }

                // Oil cards are recognised by category, or by a title that contains "Oil Change".
                // They fold into the fixed Oil Change entry in the same way as fee cards.
                if (string.Equals(category, "oil_change", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(category, "engine_oil", StringComparison.OrdinalIgnoreCase)
                    || card.Title.Contains("Oil Change", StringComparison.OrdinalIgnoreCase))
                {
                    includedCategories.Add(category);
                    includedCategories.Add("oil_change");
                    includedCategories.Add("engine_oil");
                    continue;
                }

                // HashSet.Add returns false for a category already seen, so the first card of each
                // category wins and later duplicates are dropped.
                if (!includedCategories.Add(category))
                {
                    continue;
                }

                // When the card has no title, the label falls back to the humanized category. For
                // example, category wiper_blade with a blank title gets
                // HumanizeCategory("wiper_blade") as its label and "category|wiper_blade" as its
                // action.
                options.Add(new AutoDataPreviewServiceMenuOption(
                    string.IsNullOrWhiteSpace(card.Title) ? InvoiceLinePolicy.HumanizeCategory(category) : card.Title.Trim(),
                    "category|" + category,
                    category: category));
            }

            // The fixed part holds 2 entries when a fee line exists and 3 when it does not.
            // Without a fee line, the built list is therefore always returned; the fallback is
            // reached only when a fee line exists and no card added an entry.
            if (options.Count > 2)
            {
                return options;
            }

            // Hard-coded fallback categories. Their ids reach
            // ShowAutoDataPreviewCategoryProductMenu through the "category|" action when picked.
            var fallback = new List<AutoDataPreviewServiceMenuOption>
            {
                new AutoDataPreviewServiceMenuOption("Services", "heading")
            };
            if (!hasShopServiceFeeLine)
            {
                fallback.Add(new AutoDataPreviewServiceMenuOption("Shop Service Fee", "service|Shop Service Fee", category: "shop_service_fee"));
            }
            fallback.AddRange(new[]
            {
                new AutoDataPreviewServiceMenuOption("Oil Change", "oil-change", category: "oil_change"),
                new AutoDataPreviewServiceMenuOption("Oil Filter", "category|oil_filter", category: "oil_filter"),
                new AutoDataPreviewServiceMenuOption("Air Filter", "category|engine_air_filter", category: "engine_air_filter"),
                new AutoDataPreviewServiceMenuOption("Cabin Air Filter", "category|cabin_air_filter", category: "cabin_air_filter"),
                new AutoDataPreviewServiceMenuOption("Wiper Blades", "category|wiper_blade", category: "wiper_blade"),
                new AutoDataPreviewServiceMenuOption("Fuel Filter", "category|fuel_filter", category: "fuel_filter"),
                new AutoDataPreviewServiceMenuOption("PCV Valve", "category|pcv_valve", category: "pcv_valve"),
                new AutoDataPreviewServiceMenuOption("Belt", "category|belt", category: "belt"),
                new AutoDataPreviewServiceMenuOption("Spark Plug / Plug", "category|plug", category: "plug"),
                new AutoDataPreviewServiceMenuOption("Fluids", "category|automatic_transmission_fluid", category: "automatic_transmission_fluid")
            });
            return fallback;
        }
        /// <summary>
        /// True when any invoice line passes the policy's shop-fee test; the root menu uses it to
        /// hide the fee entry once the invoice has one.
        /// </summary>
        internal static bool AutoDataPreviewHasShopServiceFeeLine(this MainWindow __mainWindow)
        {
            return __mainWindow.AutoDataPreviewInvoiceLines.Any(AutoDataPreviewLinePolicy.IsAutoDataPreviewShopServiceFeeLine);
        }
        /// <summary>
        /// Shows the oil grade screen. A loading placeholder appears first, then the distinct
        /// viscosities offered for the current oil quantity, with the vehicle's matched grade
        /// flagged.
        /// </summary>
        internal static async Task ShowAutoDataPreviewViscosityMenu(this MainWindow __mainWindow)
        {
            SetAutoDataPreviewServiceMenu(
                __mainWindow,
                new AutoDataPreviewServiceMenuOption("Oil Change", "heading"),
                new AutoDataPreviewServiceMenuOption("Loading available viscosities...", "heading"));
            // The drop-down is opened right away so the loading text is visible while the request
            // runs.
            KeepAutoDataPreviewServicesDropDownOpen(__mainWindow);

            // Read before the await. An empty string means no match, and the match.Length checks
            // below then flag nothing.
            var match = __mainWindow.AutoDataPreviewMatchedViscosity();
            try
            {
                // Each product's grade is the first non-blank of Viscosity, Name and Detail,
                // normalized. Blank results are dropped, duplicates are removed ignoring case, and
                // the rest are sorted by the policy's sort key.
                var viscosities = (await __mainWindow.api.GetOilViscositiesAsync(__mainWindow.AutoDataPreviewOilQuantityForMenu(), __mainWindow.lifetime.Token))
                    .Select(product => ProductNavigationPolicy.NormalizeViscosity(MainWindow.FirstNonBlank(product.Viscosity, product.Name, product.Detail)))
                    .Where(value => value.Length > 0)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(AutoDataPreviewLinePolicy.AutoDataPreviewViscositySortKey, StringComparer.OrdinalIgnoreCase)
                    .ToArray();
                var items = new List<AutoDataPreviewServiceMenuOption>
                {
                    new AutoDataPreviewServiceMenuOption("Oil Change", "heading")
                };
                // The positional arguments are: label, action, highlight, no product, empty
                // category, the grade as Viscosity, and false. A grade equal to the match gets a
                // suffix and the highlight; with match "5W-30", the "5W-30" entry reads "5W-30  -
                // vehicle match".
                items.AddRange(viscosities.Select(viscosity => new AutoDataPreviewServiceMenuOption(
                    match.Length > 0 && string.Equals(viscosity, match, StringComparison.OrdinalIgnoreCase) ? viscosity + "  - vehicle match" : viscosity,
                    "viscosity|" + viscosity,
                    match.Length > 0 && string.Equals(match, viscosity, StringComparison.OrdinalIgnoreCase),
                    null,
                    "",
                    viscosity,
                    false)));
                // A count of 1 means only the heading was added, so no grade survived the filters.
                if (items.Count == 1)
                {
                    items.Add(new AutoDataPreviewServiceMenuOption("No oil viscosities available", "heading"));
                }
                items.Add(new AutoDataPreviewServiceMenuOption("Back to Services", "back-root"));
                SetAutoDataPreviewServiceMenu(__mainWindow, items.ToArray());
            }
            catch (OperationCanceledException) when (__mainWindow.lifetime.Token.IsCancellationRequested)
            {
            }
            catch (Exception ex)
            {
                // Other failures are logged and swap the loading text for an error screen that
                // still offers Back to Services. A shutdown cancellation leaves the screen as it
                // was.
                FileLogger.Error("AutoData preview oil viscosity menu failed.", ex);
                SetAutoDataPreviewServiceMenu(
                    __mainWindow,
                    new AutoDataPreviewServiceMenuOption("Oil Change", "heading"),
                    new AutoDataPreviewServiceMenuOption("Could not load viscosities", "heading"),
                    new AutoDataPreviewServiceMenuOption("Back to Services", "back-root"));
            }
            // Called again after the menu is replaced, because SetAutoDataPreviewServiceMenu does
            // not reopen the picker itself.
            KeepAutoDataPreviewServicesDropDownOpen(__mainWindow);
        }
        /// <summary>
        /// Shows the oil product screen for one grade. Service-tier products and branded oils are
        /// fetched together, merged, deduplicated and ordered, and each entry carries its
        /// ProductSummary for AddAutoDataPreviewOilService.
        /// </summary>
        internal static async Task ShowAutoDataPreviewOilProductMenu(this MainWindow __mainWindow, string viscosity)
        {
            var normalizedViscosity = ProductNavigationPolicy.NormalizeViscosity(viscosity);
            // A grade the policy cannot normalize falls back to the trimmed, upper-cased input; a
            // blank input becomes "5W-30". For example, "abc" gives "ABC".
            if (normalizedViscosity.Length == 0)
            {
                normalizedViscosity = string.IsNullOrWhiteSpace(viscosity) ? "5W-30" : viscosity.Trim().ToUpperInvariant();
            }

            SetAutoDataPreviewServiceMenu(
                __mainWindow,
                new AutoDataPreviewServiceMenuOption(normalizedViscosity + " Oil", "heading"),
                new AutoDataPreviewServiceMenuOption("Loading service tiers and brands...", "heading"));
            KeepAutoDataPreviewServicesDropDownOpen(__mainWindow);

            try
            {
                var quantity = __mainWindow.AutoDataPreviewOilQuantityForMenu();
                // Set before both requests start, so they run under the selected fleet account, or
                // under none when no account is selected.
                __mainWindow.api.SetPricingFleetAccount(__mainWindow.selectedFleetAccount?.Id);
                // Both requests are started before either is awaited, so they run at the same
                // time.
                var serviceTiersTask = __mainWindow.api.GetOilTypeProductsAsync(normalizedViscosity, quantity, __mainWindow.lifetime.Token);
                // The preview's own vehicle id is used when it is positive; otherwise the selected
                // vehicle's id, or null.
                var brandedOilsTask = __mainWindow.api.GetOilProductsAsync(
                    normalizedViscosity,
                    quantity,
                    __mainWindow.autoDataPreviewVehicleId > 0 ? __mainWindow.autoDataPreviewVehicleId : __mainWindow.selectedVehicle?.Id,
                    __mainWindow.lifetime.Token);
                // Awaiting WhenAll rethrows the first failure. Once it returns, both tasks are
                // complete, so the .Result reads below do not block.
                await Task.WhenAll(serviceTiersTask, brandedOilsTask);
                // Service tiers come first in the concatenation, so DistinctBy keeps the tier
                // entry when a branded oil has the same identity. Fitment-verified products sort
                // first, then in-stock ones, then by brand and name ignoring case.
                var products = serviceTiersTask.Result.Concat(brandedOilsTask.Result)
                    .Where(product => !string.IsNullOrWhiteSpace(product.Name))
                    .DistinctBy(product => AutoDataPreviewLinePolicy.AutoDataPreviewProductIdentity(product))
                    .OrderByDescending(product => product.FitmentVerified)
                    .ThenByDescending(product => product.InStock)
                    .ThenBy(product => product.Brand, StringComparer.OrdinalIgnoreCase)
                    .ThenBy(product => product.Name, StringComparer.OrdinalIgnoreCase)
                    .ToArray();
                var items = new List<AutoDataPreviewServiceMenuOption>
                {
                    new AutoDataPreviewServiceMenuOption(normalizedViscosity + " Oil", "heading")
                };
                // In-stock products are highlighted. Category "oil" and the grade travel with each
                // option for the "oil-product" branch of the selection handler.
                items.AddRange(products.Select(product => new AutoDataPreviewServiceMenuOption(
                    AutoDataPreviewLinePolicy.AutoDataPreviewProductMenuLabel(product, "Oil"),
                    "oil-product",
                    highlight: product.InStock,
                    product: product,
                    category: "oil",
                    viscosity: normalizedViscosity)));
                // Only the heading is present, so no named product came back for this grade.
                if (items.Count == 1)
                {
                    items.Add(new AutoDataPreviewServiceMenuOption("No oil brands available for this viscosity", "heading"));
                }
                // Two back entries let the user return either to the grade list or to the root
                // screen.
                items.Add(new AutoDataPreviewServiceMenuOption("Back to Viscosities", "back-viscosities"));
                items.Add(new AutoDataPreviewServiceMenuOption("Back to Services", "back-root"));
                SetAutoDataPreviewServiceMenu(__mainWindow, items.ToArray());
            }
            catch (OperationCanceledException) when (__mainWindow.lifetime.Token.IsCancellationRequested)
            {
            }
            catch (Exception ex)
            {
                // A failure keeps both back entries on the error screen, so the user is never left
                // without a way out.
                FileLogger.Error("AutoData preview oil product menu failed.", ex);
                SetAutoDataPreviewServiceMenu(
                    __mainWindow,
                    new AutoDataPreviewServiceMenuOption(normalizedViscosity + " Oil", "heading"),
                    new AutoDataPreviewServiceMenuOption("Could not load oil brands", "heading"),
                    new AutoDataPreviewServiceMenuOption("Back to Viscosities", "back-viscosities"),
                    new AutoDataPreviewServiceMenuOption("Back to Services", "back-root"));
            }
            KeepAutoDataPreviewServicesDropDownOpen(__mainWindow);
        }
        /// <summary>
        /// Shows the products for one service category. Oil filters come from the API, filtered by
        /// the selected viscosity; every other category goes through the prefetch service. Both
        /// clients get the fleet account before the request.
        /// </summary>
        internal static async Task ShowAutoDataPreviewCategoryProductMenu(this MainWindow __mainWindow, string category)
        {
            // The heading is derived from the normalized id and is reused for the loading, result
            // and error screens, and for the product labels.
            var categoryId = MainWindow.NormalizeServiceCategory(category);
            var heading = InvoiceLinePolicy.HumanizeCategory(categoryId);
            SetAutoDataPreviewServiceMenu(
                __mainWindow,
                new AutoDataPreviewServiceMenuOption(heading, "heading"),
                new AutoDataPreviewServiceMenuOption("Loading matching products...", "heading"));
            KeepAutoDataPreviewServicesDropDownOpen(__mainWindow);

            try
            {
                // Only the preview's own vehicle id is used here, with no fallback to
                // selectedVehicle. Without it, no product counts as fitting.
                var fitmentVehicleId = __mainWindow.AutoDataPreviewVehicleIdForFitment();
                __mainWindow.api.SetPricingFleetAccount(__mainWindow.selectedFleetAccount?.Id);
                __mainWindow.prefetch.SetPricingFleetAccount(__mainWindow.selectedFleetAccount?.Id);
                var products = string.Equals(categoryId, "oil_filter", StringComparison.OrdinalIgnoreCase)
                    ? await __mainWindow.api.GetFilterProductsAsync(__mainWindow.selectedViscosity, fitmentVehicleId, __mainWindow.lifetime.Token, fast: false)
                    : await __mainWindow.prefetch.GetServiceProductsAsync(categoryId, fitmentVehicleId, __mainWindow.lifetime.Token);
                var items = new List<AutoDataPreviewServiceMenuOption>
                {
                    new AutoDataPreviewServiceMenuOption(heading, "heading")
                };
                // Besides having a name, a product must belong to the section according to
                // ServiceCatalogPolicy. Deduplication and ordering are the same as on the oil
                // product screen.
                items.AddRange(products
                    .Where(product => !string.IsNullOrWhiteSpace(product.Name))
                    .Where(product => ServiceCatalogPolicy.ProductBelongsToServiceSection(categoryId, product))
                    .DistinctBy(product => AutoDataPreviewLinePolicy.AutoDataPreviewProductIdentity(product))
                    .OrderByDescending(product => product.FitmentVerified)
                    .ThenByDescending(product => product.InStock)
                    .ThenBy(product => product.Brand, StringComparer.OrdinalIgnoreCase)
                    .ThenBy(product => product.Name, StringComparer.OrdinalIgnoreCase)
                    .Select(product =>
                    {
                        // A product fits only when a fitment vehicle exists and the product
                        // reports verified fitment. A fitting product is highlighted even when it
                        // is out of stock, and the flag also shapes its label.
                        var fitsVehicle = fitmentVehicleId.HasValue && product.FitmentVerified;
                        return new AutoDataPreviewServiceMenuOption(
                            AutoDataPreviewLinePolicy.AutoDataPreviewProductMenuLabel(product, heading, fitsVehicle),
                            "product",
                            product.InStock || fitsVehicle,
                            product,
                            categoryId,
                            "",
                            fitsVehicle);
                    }));
                // Only the heading is present, so no product passed the name and section filters.
                if (items.Count == 1)
                {
                    items.Add(new AutoDataPreviewServiceMenuOption("No matching products available", "heading"));
                }
                items.Add(new AutoDataPreviewServiceMenuOption("Back to Services", "back-root"));
                SetAutoDataPreviewServiceMenu(__mainWindow, items.ToArray());
            }
            catch (OperationCanceledException) when (__mainWindow.lifetime.Token.IsCancellationRequested)
            {
            }
            catch (Exception ex)
            {
                // The error screen keeps the category heading, so the user can see which category
                // failed.
                FileLogger.Error("AutoData preview service product menu failed.", ex);
                SetAutoDataPreviewServiceMenu(
                    __mainWindow,
                    new AutoDataPreviewServiceMenuOption(heading, "heading"),
                    new AutoDataPreviewServiceMenuOption("Could not load products", "heading"),
                    new AutoDataPreviewServiceMenuOption("Back to Services", "back-root"));
            }
            KeepAutoDataPreviewServicesDropDownOpen(__mainWindow);
        }
        /// <summary>
        /// Oil quantity for menu requests: the typed preview quantity when it parses above zero,
        /// otherwise selectedQuarts when above zero, otherwise null. For example, blank text with
        /// selectedQuarts 4.5 gives 4.5, and blank text with 0 gives null.
        /// </summary>
        internal static decimal? AutoDataPreviewOilQuantityForMenu(this MainWindow __mainWindow)
        {
            var parsedQuantity = AutoDataPreviewLinePolicy.ExtractAutoDataPreviewQuantity(__mainWindow.AutoDataPreviewQuantity);
            if (parsedQuantity > 0)
            {
                return parsedQuantity;
            }
            return __mainWindow.selectedQuarts > 0 ? __mainWindow.selectedQuarts : null;
        }
        /// <summary>
        /// Returns the id only when it is positive; zero or a negative value counts as no vehicle.
        /// </summary>
        internal static int? AutoDataPreviewVehicleIdForFitment(this MainWindow __mainWindow)
        {
            return __mainWindow.autoDataPreviewVehicleId > 0 ? __mainWindow.autoDataPreviewVehicleId : null;
        }
        /// <summary>
        /// Switches between drop-down and overlay picking. Turning enhanced mode on closes the
        /// drop-down and turning it off hides the overlay, so this toggle never leaves both
        /// showing.
        /// </summary>
        internal static void ToggleAutoDataPreviewEnhancedSelections(this MainWindow __mainWindow)
        {
            __mainWindow.autoDataPreviewEnhancedSelectionsEnabled = !__mainWindow.autoDataPreviewEnhancedSelectionsEnabled;
            if (__mainWindow.autoDataPreviewEnhancedSelectionsEnabled)
            {
                __mainWindow.AutoDataPreviewServicesDropDownOpen = false;
            }
            else
            {
                __mainWindow.showAutoDataEnhancedServicesOverlay = false;
            }
            NotifyAutoDataPreviewEnhancedBindings(__mainWindow);
        }
        internal static void ShowAutoDataEnhancedServicesOverlay(this MainWindow __mainWindow)
        {
            // With enhanced selections off, the request opens the ordinary drop-down instead of
            // the overlay.
            if (!__mainWindow.autoDataPreviewEnhancedSelectionsEnabled)
            {
                __mainWindow.AutoDataPreviewServicesDropDownOpen = true;
                return;
            }

            __mainWindow.AutoDataPreviewServicesDropDownOpen = false;
            __mainWindow.showAutoDataEnhancedServicesOverlay = true;
            NotifyAutoDataPreviewEnhancedBindings(__mainWindow);
        }
        internal static void CloseAutoDataEnhancedServicesOverlay(this MainWindow __mainWindow)
        {
            // Returns early, so closing an overlay that is already closed raises no notifications.
            if (!__mainWindow.showAutoDataEnhancedServicesOverlay)
            {
                return;
            }

            __mainWindow.showAutoDataEnhancedServicesOverlay = false;
            NotifyAutoDataPreviewEnhancedBindings(__mainWindow);
        }
        /// <summary>
        /// Command handler for overlay entries; any parameter that is not a menu option is ignored.
        /// </summary>
        internal static void SelectAutoDataPreviewEnhancedService(this MainWindow __mainWindow, object? parameter)
        {
            if (parameter is not AutoDataPreviewServiceMenuOption option)
            {
                return;
            }

            __mainWindow.AutoDataPreviewServicesDropDownOpen = false;
            // The handler is async void, so this call returns at the first await; the handler
            // catches its own errors.
            __mainWindow.HandleAutoDataPreviewServiceSelection(option);
        }
        /// <summary>
        /// Raises notifications for every binding that depends on the enhanced flag, the overlay
        /// flag or the current menu items.
        /// </summary>
        internal static void NotifyAutoDataPreviewEnhancedBindings(this MainWindow __mainWindow)
        {
            __mainWindow.OnPropertyChanged(nameof(MainWindow.AutoDataEnhancedServicesOverlayVisibility));
            __mainWindow.OnPropertyChanged(nameof(MainWindow.AutoDataPreviewServicesComboVisibility));
            __mainWindow.OnPropertyChanged(nameof(MainWindow.AutoDataPreviewEnhancedServicesButtonVisibility));
            __mainWindow.OnPropertyChanged(nameof(MainWindow.AutoDataPreviewEnhancedSelectionsText));
            __mainWindow.OnPropertyChanged(nameof(MainWindow.AutoDataPreviewEnhancedSelectionsBackground));
            __mainWindow.OnPropertyChanged(nameof(MainWindow.AutoDataPreviewEnhancedSelectionsForeground));
            __mainWindow.OnPropertyChanged(nameof(MainWindow.AutoDataPreviewEnhancedServiceItems));
            __mainWindow.OnPropertyChanged(nameof(MainWindow.AutoDataPreviewEnhancedServicesTitle));
            __mainWindow.OnPropertyChanged(nameof(MainWindow.AutoDataPreviewEnhancedServicesSubtitle));
        }
        /// <summary>
        /// Reopens the picker after a menu change. In enhanced mode the drop-down stays closed and
        /// only the overlay bindings are refreshed.
        /// </summary>
        internal static void KeepAutoDataPreviewServicesDropDownOpen(this MainWindow __mainWindow)
        {
            if (__mainWindow.autoDataPreviewEnhancedSelectionsEnabled)
            {
                __mainWindow.AutoDataPreviewServicesDropDownOpen = false;
                NotifyAutoDataPreviewEnhancedBindings(__mainWindow);
                return;
            }

            // The open is queued on the dispatcher at Background priority, so it runs after work
            // already queued at higher priority rather than at once. The lambda returns the
            // assigned bool, which is why it is a Func<bool>.
            __mainWindow.Dispatcher.BeginInvoke(new Func<bool>(() => __mainWindow.AutoDataPreviewServicesDropDownOpen = true), System.Windows.Threading.DispatcherPriority.Background);
        }
        /// <summary>
        /// Replaces the menu contents. The suppress flag stays raised while the collection is
        /// cleared and refilled, and it is reset in finally even if something throws.
        /// </summary>
        internal static void SetAutoDataPreviewServiceMenu(this MainWindow __mainWindow, params AutoDataPreviewServiceMenuOption[] items)
        {
            __mainWindow.suppressAutoDataPreviewServiceMenuSelection = true;
            try
            {
                __mainWindow.AutoDataPreviewServiceMenuItems.Clear();
                foreach (var item in items)
                {
                    __mainWindow.AutoDataPreviewServiceMenuItems.Add(item);
                }
                // Sets the backing field and raises the change by hand, which makes the selection
                // the first item without going through the public setter. Every menu built in this
                // file starts with a heading; an empty menu gives null.
                __mainWindow.autoDataPreviewServiceMenuSelection = __mainWindow.AutoDataPreviewServiceMenuItems.FirstOrDefault();
                __mainWindow.OnPropertyChanged(nameof(__mainWindow.AutoDataPreviewServiceMenuSelection));
                NotifyAutoDataPreviewEnhancedBindings(__mainWindow);
                AutoDataPreviewController.RefreshAutoDataPreviewTotalBindings(__mainWindow);
            }
            finally
            {
                __mainWindow.suppressAutoDataPreviewServiceMenuSelection = false;
            }
        }
        /// <summary>
        /// Rebuilds the root screen only when the first heading reads "Services"; sub-screens have
        /// other headings and are left alone. The selection error screen also starts with a
        /// "Services" heading, so it is rebuilt too.
        /// </summary>
        internal static void RefreshAutoDataPreviewRootServiceMenuIfVisible(this MainWindow __mainWindow)
        {
            var heading = __mainWindow.AutoDataPreviewServiceMenuItems.FirstOrDefault(item => string.Equals(item.Action, "heading", StringComparison.OrdinalIgnoreCase));
            if (heading == null || !string.Equals(heading.Label, "Services", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            SetAutoDataPreviewServiceMenu(__mainWindow, BuildAutoDataPreviewRootServiceMenu(__mainWindow, __mainWindow.serviceSelectionCards).ToArray());
            _ = RefreshAutoDataPreviewRootServiceMenuAsync(__mainWindow);
        }
        /// <summary>
        /// Async void entry point for menu picks. It awaits the real handler, so exceptions are
        /// caught here rather than escaping the void method. Failures other than a shutdown
        /// cancellation are logged and replaced by an error screen offering Back to Services.
        /// </summary>
        internal static async void HandleAutoDataPreviewServiceSelection(this MainWindow __mainWindow, AutoDataPreviewServiceMenuOption option)
        {
            try
            {
                await __mainWindow.HandleAutoDataPreviewServiceSelectionAsync(option);
            }
            catch (OperationCanceledException) when (__mainWindow.lifetime.Token.IsCancellationRequested)
            {
            }
            catch (Exception ex)
            {
                FileLogger.Error("AutoData preview service selection failed.", ex);
                SetAutoDataPreviewServiceMenu(
                    __mainWindow,
                    new AutoDataPreviewServiceMenuOption("Services", "heading"),
                    new AutoDataPreviewServiceMenuOption("Could not complete selection", "heading"),
                    new AutoDataPreviewServiceMenuOption("Back to Services", "back-root"));
                KeepAutoDataPreviewServicesDropDownOpen(__mainWindow);
            }
        }
        /// <summary>
        /// Routes on option.Action. Exact actions are compared whole and ignoring case; the others
        /// are matched by prefix, with their payload read from the parts after '|'. Null options
        /// and headings do nothing.
        /// </summary>
        internal static async Task HandleAutoDataPreviewServiceSelectionAsync(this MainWindow __mainWindow, AutoDataPreviewServiceMenuOption option)
        {
            if (option == null || string.Equals(option.Action, "heading", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            if (string.Equals(option.Action, "oil-change", StringComparison.OrdinalIgnoreCase))
            {
                // Oil Change opens the grade list; Back to Viscosities below does the same.
                await ShowAutoDataPreviewViscosityMenu(__mainWindow);
                KeepAutoDataPreviewServicesDropDownOpen(__mainWindow);
                return;
            }

            if (string.Equals(option.Action, "back-root", StringComparison.OrdinalIgnoreCase))
            {
                ResetAutoDataPreviewServiceMenu(__mainWindow);
                KeepAutoDataPreviewServicesDropDownOpen(__mainWindow);
                return;
            }

            if (string.Equals(option.Action, "back-viscosities", StringComparison.OrdinalIgnoreCase))
            {
                await ShowAutoDataPreviewViscosityMenu(__mainWindow);
                KeepAutoDataPreviewServicesDropDownOpen(__mainWindow);
                return;
            }

            if (option.Action.StartsWith("viscosity|", StringComparison.OrdinalIgnoreCase))
            {
                // Option.Viscosity wins, otherwise the text after the first '|' is used; for
                // example, "viscosity|5W-30" gives "5W-30". selectedViscosity stores the
                // normalized grade, falling back to the raw text when normalization yields blank.
                var viscosity = MainWindow.FirstNonBlank(option.Viscosity, option.Action.Split('|').ElementAtOrDefault(1) ?? "");
                __mainWindow.selectedViscosity = MainWindow.FirstNonBlank(ProductNavigationPolicy.NormalizeViscosity(viscosity), viscosity);
                await ShowAutoDataPreviewOilProductMenu(__mainWindow, viscosity);
                KeepAutoDataPreviewServicesDropDownOpen(__mainWindow);
                return;
            }

            if (option.Action.StartsWith("oil-product", StringComparison.OrdinalIgnoreCase))
            {
                // The grade is resolved in this order: the option's own grade, the stored
                // selectedViscosity, a grade read from the label, then "5W-30".
                var viscosity = MainWindow.FirstNonBlank(option.Viscosity, __mainWindow.selectedViscosity, ProductNavigationPolicy.NormalizeViscosity(option.Label), "5W-30");
                if (option.Product != null)
                {
                    __mainWindow.AddAutoDataPreviewOilService(option.Product, viscosity);
                }
                else
                {
                    // Options without a product are read as pipe-separated parts. Part 1 is the
                    // oil type (default "Conventional") and part 3 is the base price, parsed with
                    // the invariant culture and falling back to 29.99 when missing or unparsable.
                    // For example, "oil-product|Synthetic|x|39.99" adds Synthetic oil at 39.99.
                    var optionParts = option.Action.Split('|');
                    var oilType = optionParts.ElementAtOrDefault(1) ?? "Conventional";
                    if (!decimal.TryParse(optionParts.ElementAtOrDefault(3) ?? "29.99", NumberStyles.Number, CultureInfo.InvariantCulture, out var price))
                    {
                        price = 29.99m;
                    }
                    __mainWindow.AddAutoDataPreviewOilService(oilType, viscosity, price);
                }
                // In enhanced mode a pick returns to the root screen and saves. Otherwise the
                // product screen reloads so more can be picked; AddAutoDataPreviewOilService has
                // already saved in that case.
                if (__mainWindow.autoDataPreviewEnhancedSelectionsEnabled)
                {
                    ResetAutoDataPreviewServiceMenu(__mainWindow);
                    KeepAutoDataPreviewServicesDropDownOpen(__mainWindow);
                    AutoDataCustomerBayController.SaveCurrentAutoDataPreviewBayState(__mainWindow);
                    return;
                }

                await ShowAutoDataPreviewOilProductMenu(__mainWindow, viscosity);
                KeepAutoDataPreviewServicesDropDownOpen(__mainWindow);
                return;
            }

            if (option.Action.StartsWith("category|", StringComparison.OrdinalIgnoreCase))
            {
                // The category id comes from Option.Category, or else from the action payload; for
                // example, "category|belt" gives "belt".
                await ShowAutoDataPreviewCategoryProductMenu(__mainWindow, MainWindow.FirstNonBlank(option.Category, option.Action.Split('|').ElementAtOrDefault(1) ?? ""));
                KeepAutoDataPreviewServicesDropDownOpen(__mainWindow);
                return;
            }

            if (option.Action.StartsWith("product", StringComparison.OrdinalIgnoreCase))
            {
                // Category resolution works the same way as for "category|" actions: the option's
                // Category first, then part 1 of the action.
                var category = MainWindow.FirstNonBlank(option.Category, option.Action.Split('|').ElementAtOrDefault(1) ?? "");
                if (option.Product != null)
                {
                    __mainWindow.AddAutoDataPreviewProductLine(category, option.Product);
                }
                else
                {
                    // Product options without a ProductSummary are read as
                    // "product|category|name|quantity|type|part|price". Missing fields default to
                    // the category as the name, "1", "Service", "" and a price of 0. For example,
                    // "product|belt|Serpentine|1|Service|B1|45.00" adds a 45.00 line.
                    var optionParts = option.Action.Split('|');
                    var product = optionParts.ElementAtOrDefault(2) ?? category;
                    var quantity = optionParts.ElementAtOrDefault(3) ?? "1";
                    var type = optionParts.ElementAtOrDefault(4) ?? "Service";
                    var part = optionParts.ElementAtOrDefault(5) ?? "";
                    if (!decimal.TryParse(optionParts.ElementAtOrDefault(6) ?? "0", NumberStyles.Number, CultureInfo.InvariantCulture, out var price))
                    {
                        price = 0;
                    }
                    // For oil filters, the vehicle-dependent oil_filter lines are removed before
                    // the new line is added, and the part text is then recorded as the last
                    // filter.
                    if (MainWindow.NormalizeServiceCategory(category).Equals("oil_filter", StringComparison.OrdinalIgnoreCase))
                    {
                        __mainWindow.RemoveAutoDataPreviewVehicleDependentLines("oil_filter");
                    }
                    __mainWindow.AddAutoDataPreviewInvoiceLine(product, quantity, type, part, price);
                    if (MainWindow.NormalizeServiceCategory(category).Equals("oil_filter", StringComparison.OrdinalIgnoreCase))
                    {
                        __mainWindow.AutoDataPreviewLastFilter = part;
                    }
                }
                if (__mainWindow.autoDataPreviewEnhancedSelectionsEnabled)
                {
                    ResetAutoDataPreviewServiceMenu(__mainWindow);
                    KeepAutoDataPreviewServicesDropDownOpen(__mainWindow);
                    AutoDataCustomerBayController.SaveCurrentAutoDataPreviewBayState(__mainWindow);
                    return;
                }

                // Outside enhanced mode the same category screen reloads after the pick, and the
                // bay state is saved.
                await ShowAutoDataPreviewCategoryProductMenu(__mainWindow, category);
                KeepAutoDataPreviewServicesDropDownOpen(__mainWindow);
                AutoDataCustomerBayController.SaveCurrentAutoDataPreviewBayState(__mainWindow);
                return;
            }

            if (option.Action.StartsWith("service|", StringComparison.OrdinalIgnoreCase))
            {
                // The text after "service|" names the service, as in "service|Shop Service Fee". A
                // missing payload gives null, which AddAutoDataPreviewService ignores.
                __mainWindow.AddAutoDataPreviewService(option.Action.Split('|').ElementAtOrDefault(1));
                if (__mainWindow.autoDataPreviewEnhancedSelectionsEnabled)
                {
                    ResetAutoDataPreviewServiceMenu(__mainWindow);
                }
                KeepAutoDataPreviewServicesDropDownOpen(__mainWindow);
            }
        }
        /// <summary>
        /// The grade matched for the vehicle is the first non-blank value in matchedOilViscosities.
        /// Otherwise it is the first grade found in the joined last-oil, car-id and VIN texts, or
        /// else "".
        /// </summary>
        internal static string AutoDataPreviewMatchedViscosity(this MainWindow __mainWindow)
        {
            return __mainWindow.matchedOilViscosities.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))
                ?? ProductNavigationPolicy.ExtractViscosities(ProductNavigationPolicy.CompactJoin(__mainWindow.AutoDataPreviewLastOil, __mainWindow.AutoDataPreviewCarId, __mainWindow.AutoDataPreviewVin)).FirstOrDefault()
                ?? "";
        }
        /// <summary>
        /// Returns the invoice to its starting state. The selection is cleared first so that no
        /// removed line stays flagged. Discount and coupon are set to "0.00", and the zero-priced
        /// shop fee is added back.
        /// </summary>
        internal static void ResetAutoDataPreviewInvoiceLines(this MainWindow __mainWindow)
        {
            __mainWindow.SelectAutoDataPreviewInvoiceLine(null);
            __mainWindow.AutoDataPreviewInvoiceLines.Clear();
            __mainWindow.AutoDataPreviewDiscountText = "0.00";
            __mainWindow.AutoDataPreviewCouponText = "0.00";
            __mainWindow.EnsureAutoDataPreviewShopServiceFee();
            AutoDataPreviewController.RefreshAutoDataPreviewTotalBindings(__mainWindow);
        }
        /// <summary>
        /// Adds the shop fee line only once: any line whose Product equals "Shop Service Fee",
        /// ignoring case, blocks another. The added line has quantity 1, type Fee, part SHOP-FEE
        /// and price 0.
        /// </summary>
        internal static void EnsureAutoDataPreviewShopServiceFee(this MainWindow __mainWindow)
        {
            if (__mainWindow.AutoDataPreviewInvoiceLines.Any(line => line.Product.Equals("Shop Service Fee", StringComparison.OrdinalIgnoreCase)))
            {
                return;
            }

            __mainWindow.AddAutoDataPreviewInvoiceLine("Shop Service Fee", "1", "Fee", "SHOP-FEE", 0m);
        }
        /// <summary>
        /// Adds a named service as fixed invoice lines and saves the bay state. After trimming,
        /// names are matched exactly and with case; an unknown name becomes a zero-priced Service
        /// line under its own name.
        /// </summary>
        internal static void AddAutoDataPreviewService(this MainWindow __mainWindow, string service)
        {
            if (string.IsNullOrWhiteSpace(service))
            {
                return;
            }

            var name = service.Trim();
            switch (name)
            {
                case "Shop Service Fee":
                    __mainWindow.EnsureAutoDataPreviewShopServiceFee();
                    break;
                case "Oil Change":
                    // Oil Change opens the grade menu without awaiting it. Its lines are added
                    // only once a grade and a product are chosen, but the bay state below is saved
                    // right away.
                    _ = __mainWindow.ShowAutoDataPreviewViscosityMenu();
                    break;
                case "Oil Filter":
                    // Vehicle-dependent oil filter lines are removed before the fixed filter line
                    // is added, and the filter is then recorded as the last filter.
                    __mainWindow.RemoveAutoDataPreviewVehicleDependentLines("oil_filter");
                    __mainWindow.AddAutoDataPreviewInvoiceLine("Oil Filter - FRAM HP19", "1", "Filter", "HP19", 9.99m);
                    __mainWindow.AutoDataPreviewLastFilter = "FRAM HP19";
                    break;
                case "Air Filter":
                    __mainWindow.AddAutoDataPreviewInvoiceLine("Air Filter", "1", "Filter", "AF-1001", 29.99m);
                    break;
                case "Cabin Air Filter":
                    __mainWindow.AddAutoDataPreviewInvoiceLine("Cabin Air Filter", "1", "Filter", "CAF-2001", 39.99m);
                    break;
                case "Wiper Blades":
                    // Wiper blades are charged as a pair: quantity 2, with 39.98 as the line
                    // total.
                    __mainWindow.AddAutoDataPreviewInvoiceLine("Wiper Blades", "2", "Service", "Front pair", 39.98m);
                    break;
                case "Fuel Filter":
                    __mainWindow.AddAutoDataPreviewInvoiceLine("Fuel Filter", "1", "Filter", "FF-3001", 24.99m);
                    break;
                case "PCV Valve":
                    __mainWindow.AddAutoDataPreviewInvoiceLine("PCV Valve Service", "1", "Service", "PCV", 19.99m);
                    break;
                case "Belt":
                    __mainWindow.AddAutoDataPreviewInvoiceLine("Belt Service", "1", "Service", "BELT", 49.99m);
                    break;
                case "Spark Plug / Plug":
                    __mainWindow.AddAutoDataPreviewInvoiceLine("Spark Plug / Plug", "1", "Service", "PLUG", 69.99m);
                    break;
                case "Fluids":
                    __mainWindow.AddAutoDataPreviewInvoiceLine("Fluid Top-Off", "1", "Fluid", "TOP-OFF", 7.50m);
                    break;
                default:
                    __mainWindow.AddAutoDataPreviewInvoiceLine(name, "1", "Service", "", 0m);
                    break;
            }
            AutoDataCustomerBayController.SaveCurrentAutoDataPreviewBayState(__mainWindow);
        }
        /// <summary>
        /// Adds one invoice line for a chosen product. AutoDataPreviewLinePolicy supplies the
        /// quantity, its text, the line type and the part text. The line price is quantity times
        /// unit price, rounded to cents, with a negative price treated as 0; for example, 2 at
        /// 19.99 gives 39.98.
        /// </summary>
        internal static void AddAutoDataPreviewProductLine(this MainWindow __mainWindow, string category, ProductSummary product)
        {
            var normalizedCategory = MainWindow.NormalizeServiceCategory(category);
            var quantity = AutoDataPreviewLinePolicy.AutoDataPreviewDefaultQuantityForProduct(normalizedCategory, product);
            var quantityText = AutoDataPreviewLinePolicy.AutoDataPreviewQuantityText(quantity, normalizedCategory);
            var unitPrice = Math.Max(0m, product.Price);
            var total = decimal.Round(quantity * unitPrice, 2);
            var productName = product.Name.Trim();
            var type = AutoDataPreviewLinePolicy.AutoDataPreviewLineTypeFor(normalizedCategory, product);
            var part = AutoDataPreviewLinePolicy.AutoDataPreviewPartText(product);
            // Oil filters replace earlier filter lines and get a prefix: "Oil Filter - " when
            // priced above zero, "Included Oil Filter - " when free. For a priced filter, the last
            // filter is the name without its prefix, so "Oil Filter - FRAM PH" gives "FRAM PH".
            if (string.Equals(normalizedCategory, "oil_filter", StringComparison.OrdinalIgnoreCase))
            {
                __mainWindow.RemoveAutoDataPreviewVehicleDependentLines("oil_filter");
                productName = unitPrice > 0m ? "Oil Filter - " + productName : "Included Oil Filter - " + productName;
                __mainWindow.AutoDataPreviewLastFilter = productName
                    .Replace("Oil Filter - ", "", StringComparison.OrdinalIgnoreCase)
                    .Replace("Included Oil Filter - ", "", StringComparison.OrdinalIgnoreCase);
            }
            __mainWindow.AddAutoDataPreviewInvoiceLine(productName, quantityText, type, part, total);
            AutoDataCustomerBayController.SaveCurrentAutoDataPreviewBayState(__mainWindow);
        }
        /// <summary>
        /// Adds the oil lines for a chosen product after removing earlier oil and extra-oil lines.
        /// It then stores the grade, oil type, oil name and quantity on the window and saves the
        /// bay state.
        /// </summary>
        internal static void AddAutoDataPreviewOilService(this MainWindow __mainWindow, ProductSummary product, string viscosity)
        {
            __mainWindow.RemoveAutoDataPreviewVehicleDependentLines("oil", "oil_extra");
            // The grade is the first non-blank of the passed grade, the product's viscosity, its
            // name and its detail, normalized. If that fails, it is the trimmed, upper-cased
            // passed grade, or "5W-30" when blank.
            var normalizedViscosity = ProductNavigationPolicy.NormalizeViscosity(MainWindow.FirstNonBlank(viscosity, product.Viscosity, product.Name, product.Detail));
            if (normalizedViscosity.Length == 0)
            {
                normalizedViscosity = string.IsNullOrWhiteSpace(viscosity) ? "5W-30" : viscosity.Trim().ToUpperInvariant();
            }
            // The type source feeds the invoice name and is stored as selectedOilType; it defaults
            // to "Conventional".
            var typeSource = MainWindow.FirstNonBlank(product.OilType, product.Brand, product.Name, "Conventional");
            var oilName = AutoDataPreviewLinePolicy.AutoDataPreviewOilInvoiceName(product, typeSource, normalizedViscosity);
            // A quantity typed into the preview counts as a manual order, and it forces the
            // catalog-capacity argument below to false.
            var isManualOilOrder = AutoDataPreviewLinePolicy.ExtractAutoDataPreviewQuantity(__mainWindow.AutoDataPreviewQuantity) > 0m;
            var totalOilQuantity = __mainWindow.AutoDataPreviewOilQuantityForProduct(product);
            // When no positive quantity was found, BaseQuarts is used, or 5 quarts when the
            // product has none.
            if (totalOilQuantity <= 0m)
            {
                totalOilQuantity = product.BaseQuarts ?? 5m;
            }
            // OilServicePolicy then adjusts the quantity using the capacity rounding strategy. The
            // last argument says whether the capacity came from the vehicle catalog rather than
            // being typed in.
            totalOilQuantity = OilServicePolicy.InvoiceOilQuantity(
                totalOilQuantity,
                __mainWindow.oilCapacityRoundingStrategy,
                !isManualOilOrder && __mainWindow.selectedOilCapacityFromVehicleCatalog);

            // With metric pricing resolved, the quantity is split into a package part at the base
            // price and an extra part at the extra per-quart price. The extra line appears only
            // when that part is above zero, labelled with the base quarts; base 5 gives "Above 5
            // qt". Each line's price is rounded to cents.
            if (AutoDataPreviewLinePolicy.TryResolveAutoDataPreviewMetricPricing(product, out var baseQuarts, out var basePrice, out var extraPrice))
            {
                var split = OrderWorkflowMath.SplitMetricOilLines(totalOilQuantity, baseQuarts, basePrice, extraPrice);
                __mainWindow.AddAutoDataPreviewInvoiceLine(
                    oilName,
                    AutoDataPreviewLinePolicy.AutoDataPreviewQuantityText(split.CoveredQuantity, "oil"),
                    "Oil",
                    "Package",
                    decimal.Round(split.CoveredQuantity * split.CoveredUnitPrice, 2));
                if (split.ExtraQuantity > 0m)
                {
                    __mainWindow.AddAutoDataPreviewInvoiceLine(
                        "Extra Oil - " + oilName,
                        AutoDataPreviewLinePolicy.AutoDataPreviewQuantityText(split.ExtraQuantity, "oil"),
                        "Oil",
                        "Above " + baseQuarts.ToString("0.##", CultureInfo.CurrentCulture) + " qt",
                        decimal.Round(split.ExtraQuantity * split.ExtraUnitPrice, 2));
                }
            }
            else
            {
                // Without metric pricing, a single line charges the whole quantity at the product
                // price; 5 quarts at 8.99 gives 44.95. The part text is the brand, then the id,
                // then "Oil".
                __mainWindow.AddAutoDataPreviewInvoiceLine(
                    oilName,
                    AutoDataPreviewLinePolicy.AutoDataPreviewQuantityText(totalOilQuantity, "oil"),
                    "Oil",
                    MainWindow.FirstNonBlank(product.Brand, product.Id, "Oil"),
                    decimal.Round(totalOilQuantity * Math.Max(0m, product.Price), 2));
            }
            __mainWindow.selectedViscosity = normalizedViscosity;
            __mainWindow.selectedOilType = typeSource;
            __mainWindow.AutoDataPreviewLastOil = oilName;
            // Stored with up to two decimals in the current culture. Because it then parses above
            // zero, the next oil pick treats it as a typed, manual quantity.
            __mainWindow.AutoDataPreviewQuantity = totalOilQuantity.ToString("0.##", CultureInfo.CurrentCulture);
            AutoDataCustomerBayController.SaveCurrentAutoDataPreviewBayState(__mainWindow);
        }
        /// <summary>
        /// The quantity to charge is the menu quantity when above zero. Otherwise it is a needed
        /// quantity found in the product's joined detail and meta text, then BaseQuarts, then
        /// selectedQuarts when positive, else 0.
        /// </summary>
        internal static decimal AutoDataPreviewOilQuantityForProduct(this MainWindow __mainWindow, ProductSummary product)
        {
            var requestedOrVehicleQuantity = __mainWindow.AutoDataPreviewOilQuantityForMenu();
            if (requestedOrVehicleQuantity is > 0m)
            {
                return requestedOrVehicleQuantity.Value;
            }

            var quantity = AutoDataPreviewLinePolicy.ExtractAutoDataPreviewNeededOilQuantity(ProductNavigationPolicy.CompactJoin(product.Detail, product.Meta));
            if (quantity > 0m)
            {
                return quantity;
            }
            return product.BaseQuarts ?? (__mainWindow.selectedQuarts > 0 ? __mainWindow.selectedQuarts : 0m);
        }
        /// <summary>
        /// Adds a fixed oil change without a catalog product: a 5 qt package at the given base
        /// price plus 1 qt extra at 9.99, and sets the preview quantity to "6". The last-oil field
        /// gets today's date as M/d/yyyy. For example, type "Synthetic" with grade "0w-20" names
        /// the lines "Engine Oil (Synthetic 0W-20)".
        /// </summary>
        internal static void AddAutoDataPreviewOilService(this MainWindow __mainWindow, string oilType, string viscosity, decimal basePrice)
        {
            __mainWindow.RemoveAutoDataPreviewVehicleDependentLines("oil", "oil_extra");
            var type = string.IsNullOrWhiteSpace(oilType) ? "Conventional" : oilType.Trim();
            var grade = string.IsNullOrWhiteSpace(viscosity) ? "5W-30" : viscosity.Trim().ToUpperInvariant();
            __mainWindow.AddAutoDataPreviewInvoiceLine($"Engine Oil ({type} {grade})", "5 qt", "Oil", "Package", basePrice);
            __mainWindow.AddAutoDataPreviewInvoiceLine($"Extra Oil - Engine Oil ({type} {grade})", "1 qt", "Oil", "Above 5 qt", 9.99m);
            __mainWindow.AutoDataPreviewLastOil = DateTime.Today.ToString("M/d/yyyy", CultureInfo.CurrentCulture);
            __mainWindow.AutoDataPreviewQuantity = "6";
            AutoDataCustomerBayController.SaveCurrentAutoDataPreviewBayState(__mainWindow);
        }
        /// <summary>
        /// Handles line property changes. Price and taxable changes refresh the totals;
        /// selection-only changes stop there. Every other change, including price and taxable
        /// changes, saves the bay state.
        /// </summary>
        internal static void AutoDataPreviewInvoiceLineChanged(this MainWindow __mainWindow, object? sender, PropertyChangedEventArgs e)
        {
            if (string.Equals(e.PropertyName, nameof(AutoDataPreviewInvoiceLine.Price), StringComparison.Ordinal)
                || string.Equals(e.PropertyName, nameof(AutoDataPreviewInvoiceLine.PriceText), StringComparison.Ordinal)
                || string.Equals(e.PropertyName, nameof(AutoDataPreviewInvoiceLine.Taxable), StringComparison.Ordinal))
            {
                AutoDataPreviewController.RefreshAutoDataPreviewTotalBindings(__mainWindow);
            }

            if (string.Equals(e.PropertyName, nameof(AutoDataPreviewInvoiceLine.IsSelected), StringComparison.Ordinal)
                || string.Equals(e.PropertyName, nameof(AutoDataPreviewInvoiceLine.SelectedArrowVisibility), StringComparison.Ordinal))
            {
                return;
            }
            AutoDataCustomerBayController.SaveCurrentAutoDataPreviewBayState(__mainWindow);
        }
        /// <summary>
        /// Clears the old line's flag before setting the new one's, so through this method only one
        /// line is flagged at a time. Selecting the same line again only restores a lost flag and
        /// raises no notifications; null clears the selection.
        /// </summary>
        internal static void SelectAutoDataPreviewInvoiceLine(this MainWindow __mainWindow, AutoDataPreviewInvoiceLine? line)
        {
            if (ReferenceEquals(__mainWindow.autoDataPreviewSelectedLine, line))
            {
                if (line != null && !line.IsSelected)
                {
                    line.IsSelected = true;
                }
                return;
            }

            if (__mainWindow.autoDataPreviewSelectedLine != null)
            {
                __mainWindow.autoDataPreviewSelectedLine.IsSelected = false;
            }

            __mainWindow.autoDataPreviewSelectedLine = line;
            if (__mainWindow.autoDataPreviewSelectedLine != null)
            {
                __mainWindow.autoDataPreviewSelectedLine.IsSelected = true;
            }

            __mainWindow.OnPropertyChanged(nameof(MainWindow.AutoDataPreviewLineOverlayTitle));
            __mainWindow.OnPropertyChanged(nameof(MainWindow.AutoDataPreviewLineOverlayProduct));
            __mainWindow.OnPropertyChanged(nameof(MainWindow.AutoDataPreviewLineTaxableText));
        }
        internal static void AutoDataPreviewInvoiceRow_PreviewMouseLeftButtonDown(this MainWindow __mainWindow, object? sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Only rows whose DataContext is an invoice line react; the row takes keyboard focus
            // after it is selected.
            if (sender is FrameworkElement element && element.DataContext is AutoDataPreviewInvoiceLine line)
            {
                SelectAutoDataPreviewInvoiceLine(__mainWindow, line);
                System.Windows.Input.Keyboard.Focus(element);
            }
        }
        /// <summary>
        /// Opens the line editor. It selects the line, fills the editor with the line's quantity
        /// text and with its price formatted "0.00" in the current culture, then shows the overlay.
        /// </summary>
        internal static void ShowAutoDataPreviewLineOverlay(this MainWindow __mainWindow, object? parameter, bool managementMode)
        {
            if (parameter is not AutoDataPreviewInvoiceLine line)
            {
                return;
            }

            SelectAutoDataPreviewInvoiceLine(__mainWindow, line);
            __mainWindow.AutoDataPreviewLineQuantityText = line.Quantity;
            __mainWindow.AutoDataPreviewLinePriceText = line.Price.ToString("0.00", CultureInfo.CurrentCulture);
            __mainWindow.showAutoDataLineOverlay = true;
            __mainWindow.OnPropertyChanged(nameof(MainWindow.AutoDataLineOverlayVisibility));
            __mainWindow.OnPropertyChanged(nameof(MainWindow.AutoDataPreviewLineOverlayTitle));
            __mainWindow.OnPropertyChanged(nameof(MainWindow.AutoDataPreviewLineOverlayProduct));
            __mainWindow.OnPropertyChanged(nameof(MainWindow.AutoDataPreviewLineTaxableText));
        }
        /// <summary>
        /// Writes the editor back to the selected line. An edited total wins when it differs from
        /// the old total by at least half a cent, or when the quantity does not parse above zero:
        /// the typed total is kept and the unit price derived from it. Otherwise the old unit price
        /// is multiplied by the new quantity.
        /// </summary>
        internal static void SaveAutoDataPreviewLineOverlay(this MainWindow __mainWindow)
        {
            if (__mainWindow.autoDataPreviewSelectedLine == null)
            {
                __mainWindow.CloseAutoDataPreviewLineOverlay();
                return;
            }

            var line = __mainWindow.autoDataPreviewSelectedLine;
            var editedTotal = AutoDataPreviewPolicy.ParseMoney(__mainWindow.AutoDataPreviewLinePriceText);
            var originalTotal = line.Price;
            var originalQuantity = AutoDataPreviewLinePolicy.ExtractAutoDataPreviewQuantity(line.Quantity);
            // The unit price is the stored one when above zero. Otherwise it is the total divided
            // by the quantity to 4 places, or the total itself when the quantity does not parse;
            // 25.00 over quantity 5 gives 5.0000.
            var originalUnitPrice = line.UnitPrice > 0m
                ? line.UnitPrice
                : originalQuantity > 0m ? decimal.Round(originalTotal / originalQuantity, 4, MidpointRounding.AwayFromZero) : originalTotal;
            var requestedQuantity = AutoDataPreviewLinePolicy.ExtractAutoDataPreviewQuantity(__mainWindow.AutoDataPreviewLineQuantityText);
            // Worked example with a total of 25.00 and quantity changed to 6. If the price is
            // untouched, the line becomes 30.00 with unit 5. If the price is also typed as 27.50,
            // it becomes 27.50 with unit 4.5833.
            var priceDirectlyEdited = Math.Abs(editedTotal - originalTotal) >= 0.005m;

            // The quantity text is stored as typed, trimmed, even when it does not parse.
            line.Quantity = __mainWindow.AutoDataPreviewLineQuantityText.Trim();
            if (priceDirectlyEdited || requestedQuantity <= 0m)
            {
                line.Price = editedTotal;
                line.UnitPrice = requestedQuantity > 0m ? decimal.Round(editedTotal / requestedQuantity, 4, MidpointRounding.AwayFromZero) : editedTotal;
            }
            else
            {
                line.Price = decimal.Round(originalUnitPrice * requestedQuantity, 2, MidpointRounding.AwayFromZero);
                line.UnitPrice = originalUnitPrice;
            }
            AutoDataPreviewController.RefreshAutoDataPreviewTotalBindings(__mainWindow);
            AutoDataCustomerBayController.SaveCurrentAutoDataPreviewBayState(__mainWindow);
            __mainWindow.CloseAutoDataPreviewLineOverlay();
        }
        /// <summary>
        /// The double click opens the editor, and e.Handled stops the event from routing any
        /// further.
        /// </summary>
        internal static void AutoDataPreviewLineNumber_DoubleClick(this MainWindow __mainWindow, object? sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (sender is FrameworkElement element && element.DataContext is AutoDataPreviewInvoiceLine line)
            {
                __mainWindow.ShowAutoDataPreviewLineOverlay(line, true);
                e.Handled = true;
            }
        }
        /// <summary>
        /// Closes the editor even when no line is selected.
        /// </summary>
        internal static void DeleteAutoDataPreviewLineOverlay(this MainWindow __mainWindow)
        {
            if (__mainWindow.autoDataPreviewSelectedLine != null)
            {
                __mainWindow.DeleteAutoDataPreviewInvoiceLine(__mainWindow.autoDataPreviewSelectedLine);
            }

            __mainWindow.CloseAutoDataPreviewLineOverlay();
        }
        /// <summary>
        /// Unlike the overlay delete, this does nothing at all when no line is selected.
        /// </summary>
        internal static void DeleteSelectedAutoDataPreviewInvoiceLine(this MainWindow __mainWindow)
        {
            if (__mainWindow.autoDataPreviewSelectedLine == null)
            {
                return;
            }

            __mainWindow.DeleteAutoDataPreviewInvoiceLine(__mainWindow.autoDataPreviewSelectedLine);
            __mainWindow.CloseAutoDataPreviewLineOverlay();
        }
        /// <summary>
        /// Flips the selected line's taxable flag, refreshes the editor text and saves; without a
        /// selection nothing happens.
        /// </summary>
        internal static void ToggleAutoDataPreviewLineTaxable(this MainWindow __mainWindow)
        {
            if (__mainWindow.autoDataPreviewSelectedLine == null)
            {
                return;
            }

            __mainWindow.autoDataPreviewSelectedLine.Taxable = !__mainWindow.autoDataPreviewSelectedLine.Taxable;
            __mainWindow.OnPropertyChanged(nameof(MainWindow.AutoDataPreviewLineTaxableText));
            AutoDataCustomerBayController.SaveCurrentAutoDataPreviewBayState(__mainWindow);
        }
        /// <summary>
        /// Hides the editor and empties its quantity and price texts, so the next opening starts
        /// from the line's own values. The selection itself is kept.
        /// </summary>
        internal static void CloseAutoDataPreviewLineOverlay(this MainWindow __mainWindow)
        {
            __mainWindow.showAutoDataLineOverlay = false;
            __mainWindow.AutoDataPreviewLineQuantityText = "";
            __mainWindow.AutoDataPreviewLinePriceText = "";
            __mainWindow.OnPropertyChanged(nameof(MainWindow.AutoDataLineOverlayVisibility));
            __mainWindow.OnPropertyChanged(nameof(MainWindow.AutoDataPreviewLineOverlayTitle));
            __mainWindow.OnPropertyChanged(nameof(MainWindow.AutoDataPreviewLineOverlayProduct));
            __mainWindow.OnPropertyChanged(nameof(MainWindow.AutoDataPreviewLineTaxableText));
        }
    }
}
