/*
 * Runs the Price Book screens: a root list of service categories, built-in editors (engine oil
 * rules, bulk price tables, service charges, read-only views) and a tree of custom categories and
 * items. Each Show method sets the title fields, puts its screen object into a loading state and
 * refreshes the shell without the product page. It then awaits the server, shows rows or an error
 * and refreshes again. Custom navigation lives in priceBookCustomNavigation: the root view clears
 * it, opening a custom root resets it to one card and opening a subcategory pushes a card. Saves
 * and deletes read its last card to choose the screen to reload. Category ids pass through
 * NormalizeCategory before they are routed.
 */
using System.Windows;
using System.Windows.Threading;

namespace MelreVo;

/// <summary>
/// Price Book is a first-level shop tool rather than a service-catalog submenu.
/// Priced service categories are handled as one batch-saved table: changing
/// several prices applies once and submits once.
/// </summary>
internal static partial class PriceBookController
{
    /// <summary>
    /// Builds the root list. Example: shop_service_fee, skid_plate_removal, engine_oil and one
    /// custom category become three cards: a Service Fees aggregate, an engine_oil CATALOG card and
    /// a CUSTOM card.
    /// </summary>
    internal static async Task ShowPriceBookAsync(this MainWindow window)
    {
        if (!MainMenuQuickSaleController.IsPricingAdminUser(window))
        {
            window.FooterRight = "Administrator access is required for Price Book.";
            return;
        }
        // The root view has no custom parent, so the stack is emptied. Later custom saves and
        // deletes then return to this list.
        window.priceBookCustomNavigation.Clear();
        window.currentScreen = "price-book";
        window.HeaderTitle = "Price Book";
        window.ScreenTitle = "Services, products & prices";
        window.ScreenSubtitle = "Manage every enabled service category for this location. Changes affect future selections only.";
        window.InputText = "";
        window.PrimaryButtonText = "Continue";
        window.showInput = false;
        window.showInvoice = false;
        window.CardColumns = 3;
        window.Cards.Clear();
        // The Create Category tile is built before the request and handed to the workspace, so it
        // shows while categories load. Its id matches pendingFocusId below.
        var newCategory = ProductPageController.MenuCard(window, "price-book-new-category", "Create Category",
            "Add a new top-level service tab for this location.", "NEW CATEGORY",
            window.purple, "\uE710");
        window.PriceBookWorkspaceScreen.BeginRootLoading(newCategory);
        // The product page is skipped while loading; the full refresh comes after rows or an error
        // are shown.
        ShellPresentationController.RefreshShell(window, refreshProductPage: false);
        try
        {
            var categories = await window.api.GetPriceBookCategoriesAsync(window.lifetime.Token)
                .ConfigureAwait(true);
            // Volatile shop fees are all service workflows, not stocked-product lists. They are
            // displayed as one Service Fees tab to avoid exposing identical parallel tabs.
            var rootCards = new List<ActionCard>();
            // Fee categories are matched after normalization, so "shop-service-fee" counts as
            // "shop_service_fee". Layout spacers never join the group.
            var volatileCategories = categories.Where(item => !item.IsLayoutSpacer && NormalizeCategory(item.Id) is "shop_service_fee" or "skid_plate_removal").ToList();
            // The group card takes its icon and accent from shop_service_fee when present, else
            // from the first fee category.
            var primaryService = volatileCategories.FirstOrDefault(item => string.Equals(NormalizeCategory(item.Id), "shop_service_fee", StringComparison.OrdinalIgnoreCase))
                ?? volatileCategories.FirstOrDefault();
            var volatileGroupAdded = false;
            foreach (var category in categories)
            {
                // Spacers, and a category whose raw id is "next" in any case, produce no card.
                if (category.IsLayoutSpacer || string.Equals(category.Id, "next", StringComparison.OrdinalIgnoreCase)) continue;
                var customCategory = category.CustomServiceCategory;
                var volatileCharge = NormalizeCategory(category.Id) is "shop_service_fee" or "skid_plate_removal";
                if (volatileCharge)
                {
                    // Only the first fee category in list order emits the aggregate card, so the
                    // group sits at that position and later fee categories add nothing.
                    if (!volatileGroupAdded && primaryService is not null)
                    {
                        volatileGroupAdded = true;
                        // The aggregate counts as enabled if any fee category is enabled, and as
                        // hidden if any is hidden. Its key "service_fees" is what visibility
                        // changes and moves send for it.
                        rootCards.Add(new ActionCard { Id = "price-book-built-in", Title = "Service Fees",
                            DefaultTitle = "Service Fees",
                            Subtitle = "Edit shop fee, skid plate removal, customer-provided oil, and customer-provided filter charges.",
                            Meta = "CATALOG", Icon = primaryService.Icon, IconGeometry = primaryService.IconGeometry, IconFontFamily = primaryService.IconFontFamily, Accent = primaryService.Accent,
                            Enabled = volatileCategories.Any(item => item.Enabled),
                            IsPriceBookAggregate = true,
                            HiddenFromPriceBookSetup = volatileCategories.Any(item => item.HiddenFromPriceBookSetup),
                            PriceBookVisibilityKey = "service_fees",
                            Payload = primaryService });
                    }
                }
                else
                {
                    // Catalog status only selects the subtitle and the CATALOG label here. Actual
                    // routing is repeated in OpenPriceBookBuiltInAsync.
                    var catalogCategory = PricedCatalogCategories.Contains(NormalizeCategory(category.Id))
                        || string.Equals(NormalizeCategory(category.Id), "engine_oil", StringComparison.OrdinalIgnoreCase);
                    // The card id selects the handler, custom root or built-in. Custom cards take
                    // the green accent and copy the direct-item price and tax flag.
                    // OpenPriceBookCustomRootAsync opens a direct item in the editor, which reads
                    // those values when the payload is not a ProductSummary.
                    rootCards.Add(new ActionCard { Id = customCategory ? "price-book-custom-root" : "price-book-built-in",
                        Title = category.Title,
                        DefaultTitle = category.DefaultTitle,
                        Subtitle = customCategory
                            ? category.DirectCustomItem
                                ? $"Custom store item · {category.DirectItemPrice:C}"
                                : "Custom category · Open to manage subcategories and items."
                            : catalogCategory
                                ? NormalizeCategory(category.Id) is "shop_service_fee" or "skid_plate_removal"
                                    ? "Edit shop, skid plate, own-oil, and own-filter charges together."
                                    : NormalizeCategory(category.Id) == "engine_oil"
                                        ? "Open the dedicated engine-oil pricing editor."
                                        : "Open a table of preferred-brand items for bulk price updates."
                                : "Enabled service category · No reusable product price list is attached.",
                        Meta = customCategory ? "CUSTOM" : catalogCategory ? "CATALOG" : "ENABLED",
                        Icon = category.Icon, IconGeometry = category.IconGeometry, IconFontFamily = category.IconFontFamily,
                        Accent = customCategory
                            ? window.green
                            : category.Accent,
                        CustomServiceCategory = customCategory,
                        DirectCustomItem = category.DirectCustomItem,
                        DirectItemPrice = category.DirectItemPrice,
                        DirectItemTaxable = category.DirectItemTaxable,
                        Enabled = category.Enabled,
                        HiddenFromPriceBookSetup = category.HiddenFromPriceBookSetup,
                        PriceBookVisibilityKey = category.Id,
                        Payload = category });
                }
            }
            window.PriceBookWorkspaceScreen.ShowRoot(rootCards);
            // Counts each enabled non-spacer category, so fee categories count separately while
            // sharing one card. Example: two enabled fee categories plus three other enabled ones
            // give "4 Price Book sections · 5 enabled service categories".
            var enabled = categories.Count(category => !category.IsLayoutSpacer && category.Enabled);
            window.FooterRight = $"{rootCards.Count} Price Book section{(rootCards.Count == 1 ? "" : "s")} · {enabled} enabled service categories · Location scoped";
            // Place the next keyboard navigation on the static Create Category tile.
            window.pendingFocusId = "price-book-new-category";
            ShellPresentationController.RefreshShell(window);
        }
        catch (Exception exception)
        {
            // Keep the dedicated screen's own error state instead of exposing
            // the generic catalog error card/input box.
            window.PriceBookWorkspaceScreen.ShowError(exception.Message);
            window.FooterRight = "Price Book could not be loaded.";
            ShellPresentationController.RefreshShell(window);
        }
    }

    internal static async Task OpenPriceBookBuiltInAsync(this MainWindow window, ActionCard category)
    {
        // Order matters. engine_oil is also in PricedCatalogCategories, so it is checked first or
        // it would open the generic table. Fee categories are in the set too and are caught before
        // the table call. Example: "Oil_Change" opens oil pricing, "air_filter" becomes
        // engine_air_filter and opens the table, and a name outside the set gets the read-only
        // view.
        var normalized = NormalizeCategory(category.Id);
        if (string.Equals(normalized, "engine_oil", StringComparison.OrdinalIgnoreCase))
        {
            // Engine oil uses the full oil pricing workflow.
            await ShowPriceBookOilPricingAsync(window).ConfigureAwait(true);
            return;
        }
        if (!PricedCatalogCategories.Contains(normalized))
        {
            window.currentScreen = "price-book-read-only";
            window.HeaderTitle = "Price Book";
            window.ScreenTitle = category.Title;
            window.ScreenSubtitle = "This enabled category is driven by vehicle specifications or its workflow and has no reusable product price list.";
            window.showInput = false;
            window.showInvoice = false;
            window.CardColumns = 2;
            window.Cards.Clear();
            window.PriceBookWorkspaceScreen.ShowReadOnly(category);
            ShellPresentationController.RefreshShell(window);
            return;
        }
        if (normalized is "shop_service_fee" or "skid_plate_removal")
        {
            await ShowPriceBookServiceChargesAsync(window).ConfigureAwait(true);
            return;
        }
        await ShowPriceBookCatalogCategoryAsync(window, category, normalized).ConfigureAwait(true);
    }

    internal static async Task ShowPriceBookOilPricingAsync(this MainWindow window)
    {
        window.currentScreen = "price-book-oil";
        window.HeaderTitle = "Price Book";
        window.ScreenTitle = "Engine oil pricing";
        window.ScreenSubtitle = "Manage branded and service-tier oil rules without leaving Price Book.";
        window.showInput = false;
        window.showInvoice = false;
        window.Cards.Clear();
        // The oil screen enters its loading state before the request, so stale rules are not shown
        // while loading.
        window.PriceBookOilPricingScreen.BeginLoading();
        window.FooterRight = "Loading Price Book oil rules…";
        ShellPresentationController.RefreshShell(window, refreshProductPage: false);
        try
        {
            var settings = await window.api.GetOilPricingAdminAsync(window.lifetime.Token).ConfigureAwait(true);
            // The loaded settings are kept on the window as the starting state that
            // SavePriceBookOilPricingAsync builds on.
            window.oilPricingAdminSettings = settings;
            window.PriceBookOilPricingScreen.Show(settings);
            // The count uses group separators under the current culture: 1 gives "1 oil price
            // rule", 1200 gives "1,200 oil price rules" with comma grouping.
            window.FooterRight = $"{settings.Rules.Count:N0} oil price rule{(settings.Rules.Count == 1 ? "" : "s")} · {OrderInputPolicy.Uppercase(settings.LocationName)}";
            ShellPresentationController.RefreshShell(window);
        }
        catch (Exception exception)
        {
            window.PriceBookOilPricingScreen.ShowError(exception.Message);
            window.FooterRight = "Price Book oil rules could not be loaded.";
            ShellPresentationController.RefreshShell(window);
        }
    }

    internal static async Task SavePriceBookOilPricingAsync(this MainWindow window)
    {
        if (!MainMenuQuickSaleController.IsPricingAdminUser(window) || window.api.IsOfflineMode)
        {
            window.FooterRight = "Connect with administrator access to update Price Book oil rules.";
            return;
        }
        var dirty = window.PriceBookOilPricingScreen.Rows.Where(row => row.IsDirty).ToArray();
        // With no changed rows the save does nothing and shows no message.
        if (dirty.Length == 0) return;
        // Every dirty row is validated before any request, so one invalid row blocks the whole
        // save. CompleteSaving then reports zero saved with the correction text.
        if (dirty.Any(row => !row.Validate()))
        {
            window.PriceBookOilPricingScreen.CompleteSaving(0, "Correct the highlighted oil rules, then save again.");
            return;
        }
        window.PriceBookOilPricingScreen.BeginSaving();
        ShellPresentationController.RefreshShell(window, refreshProductPage: false);
        var savedCount = 0;
        string firstError = null;
        var latestSettings = window.oilPricingAdminSettings;
        // Rows are sent one at a time. Each row's failure is caught on its own, so the others
        // still save.
        foreach (var row in dirty)
        {
            try
            {
                // A missing brand or tier throws into this row's catch, marking only this row.
                var target = row.TargetSelection ?? throw new InvalidOperationException("Choose an oil brand or service tier.");
                row.ReadPrices(out var siteCost, out var shopMarkup, out var publicSale, out var ecommercePrice);
                // Each response carries the full rule list, so latestSettings follows the newest
                // server state after every successful row.
                latestSettings = await window.api.SaveOilPricingRuleAsync(
                    row.RuleId, target.Code, target.Name, row.OilTypeSelection, row.ViscositySelection,
                    row.PricingModeSelection.Code, siteCost, shopMarkup, publicSale, ecommercePrice,
                    row.Taxable, row.Active, window.lifetime.Token).ConfigureAwait(true);
                // An existing rule (RuleId above 0) must come back with the same id. A new rule
                // (RuleId 0 or less) is matched among all rules by brand code, oil type and
                // viscosity ignoring case, and the last match is taken.
                var saved = latestSettings.Rules
                    .Where(rule => row.RuleId <= 0 || rule.Id == row.RuleId)
                    .LastOrDefault(rule => string.Equals(rule.BrandCode, target.Code, StringComparison.OrdinalIgnoreCase)
                        && string.Equals(rule.OilType, row.OilTypeSelection, StringComparison.OrdinalIgnoreCase)
                        && string.Equals(rule.Viscosity, row.ViscositySelection, StringComparison.OrdinalIgnoreCase));
                if (saved is null) throw new InvalidOperationException("The saved oil rule was not returned by the server.");
                row.AcceptSaved(saved);
                savedCount++;
            }
            catch (Exception exception)
            {
                // Only the first error text is kept for the summary, but every failing row is
                // marked.
                firstError ??= exception.Message;
                row.MarkError("Not saved");
            }
        }
        // When no row saved, latestSettings still holds the settings loaded earlier, so this
        // writes the same value back.
        if (latestSettings is not null) window.oilPricingAdminSettings = latestSettings;
        window.PriceBookOilPricingScreen.CompleteSaving(savedCount, firstError);
        window.FooterRight = firstError is null ? "Price Book oil changes saved." : "Some oil rules need attention.";
        ShellPresentationController.RefreshShell(window);
    }

    internal static async Task ChangePriceBookCategoryStateAsync(this MainWindow window, ActionCard category)
    {
        if (!MainMenuQuickSaleController.IsPricingAdminUser(window) || window.api.IsOfflineMode)
        {
            window.FooterRight = "Connect with administrator access to change a Price Book category.";
            return;
        }
        var customEntry = category.CustomServiceCategory;
        // Built-in cards toggle their state and custom cards are always deleted. An enabled
        // built-in gives enable false (disable), a disabled built-in gives enable true, and a
        // custom card gives false.
        var enable = !customEntry && !category.Enabled;
        // Only disabling and deleting ask for confirmation; enabling a built-in goes straight to
        // the request.
        if (customEntry || !enable)
        {
            // The menu caption uses the action that would happen if chosen now:
            // enabled built-in -> Disable; disabled built-in -> Enable; custom -> Delete.
            // Custom store entries keep the lifecycle-safe deletion behavior;
            // the backend still chooses hard delete or archive transparently.
            var prompt = customEntry
                ? $"Delete {category.Title}? If it has never been used, PitPro will delete it permanently. If it has been used, PitPro will remove it from the active Price Book but retain it in historical orders and reports."
                : $"Disable {category.Title}? Built-in categories are retained and can be enabled again later.";
            var confirmation = await VehicleFitmentController.ShowDriveChoiceAsync(
                    window,
                    prompt,
                    customEntry ? "Delete" : "Disable",
                    "Keep Entry",
                    eyebrow: "PRICE BOOK",
                    title: customEntry ? "Delete Price Book entry?" : "Change category status?",
                    subtitle: null,
                    neutralText: "Cancel")
                .ConfigureAwait(true);
            // Any result other than true, including the neutral Cancel choice, leaves the category
            // unchanged.
            if (confirmation != true)
            {
                window.FooterRight = "Category was not changed.";
                return;
            }
        }
        ActionCard parentCard = null;
        PriceBookCategoryMutationResult result = null;
        try
        {
            await LoginStartupController.WithBusyAsync(window,
                    enable ? "Enabling category" : "Checking Price Book history",
                    async () =>
                    {
                        // Custom entries are addressed through CustomNodeId, which prefers the
                        // payload's custom category id over the card id.
                        result = await window.api.ChangePriceBookCategoryStateAsync(
                            customEntry ? CustomNodeId(category) : category.Id, enable, window.lifetime.Token).ConfigureAwait(true);
                        // Settings are refetched and the product cache dropped before reloading,
                        // so the next screens see the new state.
                        await window.api.GetStoreWorkflowSettingsAsync(window.lifetime.Token).ConfigureAwait(true);
                        window.prefetch.ClearProductCache();
                    }, allowWhileBlocked: false)
                .ConfigureAwait(true);
            window.FooterRight = result?.Message ?? "Category updated.";
            // Returns to the enclosing custom category only for custom cards with a ProductSummary
            // payload, and only when the stack holds a card. Everything else reloads the root
            // list, which also clears the stack.
            parentCard = customEntry && category.Payload is ProductSummary ? window.priceBookCustomNavigation.LastOrDefault() : null;
            if (parentCard is not null) await ShowPriceBookCustomCategoryAsync(window, parentCard).ConfigureAwait(true);
            else await ShowPriceBookAsync(window).ConfigureAwait(true);
        }
        catch (Exception exception)
        {
            // On failure the current screen stays and the message goes to the footer.
            window.FooterRight = exception.Message;
            ShellPresentationController.RefreshShell(window);
        }
    }

    /// <summary>
    /// Toggles setup-only visibility of a Price Book section.
    /// </summary>
    internal static async Task SetPriceBookSetupVisibilityAsync(
        this MainWindow window, ActionCard category)
    {
        if (!MainMenuQuickSaleController.IsPricingAdminUser(window) || window.api.IsOfflineMode)
        {
            window.FooterRight = "Connect with administrator access to organize Price Book setup.";
            return;
        }
        // Cards with a visibility key send it, so the aggregate card sends "service_fees". Other
        // cards fall back to their id.
        var visibilityKey = string.IsNullOrWhiteSpace(category.PriceBookVisibilityKey)
            ? category.Id
            : category.PriceBookVisibilityKey;
        // The request asks for the opposite of the card's current hidden flag.
        var hide = !category.HiddenFromPriceBookSetup;
        // Reloading a screen intentionally drops view-local state. Capture the
        // visible/hidden selector before a mutation reloads the normal list so
        // an administrator stays in the hidden triage view after a move.
        var wasShowingHidden = window.PriceBookWorkspaceScreen.ShowingHiddenCategories;
        try
        {
            PriceBookSetupVisibilityResult result = null;
            await LoginStartupController.WithBusyAsync(window,
                    hide ? "Hiding Price Book section" : "Restoring Price Book section",
                    async () => result = await window.api.SetPriceBookSetupVisibilityAsync(
                        visibilityKey, hide, window.lifetime.Token).ConfigureAwait(true),
                    allowWhileBlocked: false)
                .ConfigureAwait(true);
            window.FooterRight = result?.Message ?? "Price Book setup updated.";
            // Reloading the root puts the workspace back on its visible list, so the hidden view
            // is reopened when it was showing before.
            await ShowPriceBookAsync(window).ConfigureAwait(true);
            if (wasShowingHidden) window.PriceBookWorkspaceScreen.ShowHiddenCategories();
            ShellPresentationController.RefreshShell(window);
        }
        catch (Exception exception)
        {
            window.FooterRight = exception.Message;
            ShellPresentationController.RefreshShell(window);
        }
    }

    /// <summary>Moves one category up or down in the server's sort order.</summary>
    internal static async Task MovePriceBookCategoryAsync(
        this MainWindow window, ActionCard category, string direction)
    {
        if (!MainMenuQuickSaleController.IsPricingAdminUser(window) || window.api.IsOfflineMode)
        {
            window.FooterRight = "Connect with administrator access to reorder Price Book categories.";
            return;
        }
        // Direction is matched ignoring case and normalized: "UP" becomes "up". Anything else,
        // such as "left", becomes empty and is rejected before any request.
        direction = string.Equals(direction, "up", StringComparison.OrdinalIgnoreCase)
            ? "up"
            : string.Equals(direction, "down", StringComparison.OrdinalIgnoreCase) ? "down" : "";
        if (direction.Length == 0)
        {
            window.FooterRight = "Choose a valid Price Book move direction.";
            return;
        }
        // Same key rule as visibility changes, so the aggregate card moves as "service_fees".
        var categoryKey = string.IsNullOrWhiteSpace(category.PriceBookVisibilityKey)
            ? category.Id
            : category.PriceBookVisibilityKey;
        var wasShowingHidden = window.PriceBookWorkspaceScreen.ShowingHiddenCategories;
        try
        {
            PriceBookCategoryOrderResult result = null;
            // The hidden-view flag is sent as well, so the move is requested within the list the
            // administrator was viewing.
            await LoginStartupController.WithBusyAsync(window,
                    "Updating Price Book order",
                    async () => result = await window.api.MovePriceBookCategoryAsync(
                        categoryKey, direction, wasShowingHidden, window.lifetime.Token)
                        .ConfigureAwait(true),
                    allowWhileBlocked: false)
                .ConfigureAwait(true);
            window.FooterRight = result?.Message ?? "Price Book order updated.";
            await ShowPriceBookAsync(window).ConfigureAwait(true);
            // As with visibility changes, the root reload would leave the hidden view, so it is
            // reopened.
            if (wasShowingHidden) window.PriceBookWorkspaceScreen.ShowHiddenCategories();
            ShellPresentationController.RefreshShell(window);
        }
        catch (Exception exception)
        {
            window.FooterRight = exception.Message;
            ShellPresentationController.RefreshShell(window);
        }
    }

    /// <summary>
    /// Switches to the bulk pricing screen and loads only this category's
    /// location-scoped preferred-brand rows.
    /// </summary>
    internal static async Task ShowPriceBookCatalogCategoryAsync(this MainWindow window, ActionCard category, string normalizedCategory)
    {
        window.currentScreen = "price-book-items";
        window.HeaderTitle = "Price Book";
        window.ScreenTitle = category.Title;
        window.ScreenSubtitle = "Bulk update preferred-brand products for this location.";
        window.showInput = false;
        window.showInvoice = false;
        // Loading goes through the shared row loader, which also reloads the table after a
        // deletion.
        await LoadPriceBookCatalogCategoryRowsAsync(window, category.Title, normalizedCategory)
            .ConfigureAwait(true);
    }

    /// <summary>
    /// Holds normalized category names that have priced tables; lookups ignore case and take
    /// NormalizeCategory output. Membership decides between table editing and the read-only view.
    /// </summary>
    private static readonly HashSet<string> PricedCatalogCategories = new(StringComparer.OrdinalIgnoreCase)
    {
        "engine_oil", "oil_filter", "skid_plate_removal", "shop_service_fee", "engine_air_filter",
        // Use the storefront/customer catalog category name directly. The older
        // cabin slug is normalized to it, preventing two parallel labels for
        // the same server category from reaching Price Book or Create Order.
        "cabin_air_filter",
        "wiper_blade", "fuel_filter", "pcv_valve", "breather_filter", "belt", "plug",
        "fitting", "motorcraft_part", "automatic_transmission_fluid", "manual_transmission_fluid",
        "brake_fluid", "power_steering_fluid", "differential_fluid", "transfer_case_fluid",
        "clutch_fluid", "transmission_filter", "coolant_flush", "brake_service",
        "battery_service", "washer_fluid"
    };

    /// <summary>
    /// Null becomes empty, the value is trimmed and lowercased, and listed aliases map to catalog
    /// names; other values get hyphens turned into underscores. Aliases match before that
    /// replacement: "Oil_Change" gives "engine_oil", but "oil-change" gives "oil_change". "
    /// Cabin-Air-Filter " gives "cabin_air_filter".
    /// </summary>
    internal static string NormalizeCategory(string category) => (category ?? "").Trim().ToLowerInvariant() switch
    { "oil_change" => "engine_oil", "skid-plate-removal" => "skid_plate_removal", "shop-service-fee" => "shop_service_fee", "air_filter" => "engine_air_filter", "cabin_filter" => "cabin_air_filter", "wipers" => "wiper_blade", "power_steering" => "power_steering_fluid", var value => value.Replace('-', '_') };

    /// <summary>
    /// Loads a priced category into the bulk pricing table. Optionally
    /// communicates the completed state of a catalog mutation.
    /// </summary>
    private static async Task LoadPriceBookCatalogCategoryRowsAsync(
        MainWindow window, string title, string normalizedCategory, string completionMessage = "")
    {
        // The table is opened in catalog mode, not service-charge mode, which is what allows
        // saving per row and deleting items.
        window.PriceBookBulkPricingScreen.BeginLoading(title, isServiceCharges: false);
        window.FooterRight = "Loading preferred-brand products…";
        ShellPresentationController.RefreshShell(window, refreshProductPage: false);
        try
        {
            // Rows are browsed in price_book_items mode for the normalized category, with the
            // remaining filters empty.
            var rows = await window.api.BrowsePricingCatalogAsync("price_book_items", normalizedCategory,
                    "", "", "", window.lifetime.Token).ConfigureAwait(true);
            window.PriceBookBulkPricingScreen.ShowRows(rows);
            // A non-empty completionMessage replaces the count, so a deletion result stays visible
            // after the reload. Otherwise 0 rows gives the empty message and 1 gives "1
            // preferred-brand product".
            window.FooterRight = completionMessage.Length > 0 ? completionMessage : rows.Count == 0
                ? "No preferred-brand products are available for this category."
                : $"{rows.Count:N0} preferred-brand product{(rows.Count == 1 ? "" : "s")}";
            ShellPresentationController.RefreshShell(window);
        }
        catch (Exception exception)
        {
            window.PriceBookBulkPricingScreen.ShowError(exception.Message);
            window.FooterRight = "Price Book category could not be loaded.";
            ShellPresentationController.RefreshShell(window);
        }
    }

    internal static async Task DeletePriceBookProductAsync(this MainWindow window,
        PriceBookEditablePriceRow row)
    {
        var workflow = window.PriceBookBulkPricingScreen;
        if (!MainMenuQuickSaleController.IsPricingAdminUser(window) || window.api.IsOfflineMode)
        {
            window.FooterRight = "Connect with administrator access to delete a Price Book item.";
            return;
        }
        // While the table is busy the request is dropped without a message.
        if (!workflow.CanInteract) return;
        // Service charge rows cannot be deleted from this screen.
        if (!row.CanDeleteFromPriceBook || workflow.IsServiceChargeMode)
        {
            window.FooterRight = "Only server-authorized manually created Price Book items can be deleted.";
            return;
        }
        // Only store-owned manual catalog items can be deleted.
        var productId = row.Product.Id.Trim();
        var category = NormalizeCategory(row.Product.Category);
        // The id must be "owner_catalog:" (any case) followed by a positive whole number.
        // "owner_catalog:42" passes; "owner_catalog:0", "owner_catalog:-3" and "owner_catalog:abc"
        // fail. The category must normalize to non-empty because the reload needs it.
        if (!productId.StartsWith("owner_catalog:", StringComparison.OrdinalIgnoreCase)
            || !long.TryParse(productId["owner_catalog:".Length..], out var catalogItemId)
            || catalogItemId <= 0 || category.Length == 0)
        {
            window.FooterRight = "This Price Book item is not a valid manual store item.";
            return;
        }
        // A successful delete reloads the list, which drops unsaved edits, so the prompt warns
        // when any row is dirty.
        var unsavedWarning = workflow.DirtyCount > 0
            ? "\n\nAny unsaved price changes on this screen will be discarded when the list reloads."
            : "";
        var confirmed = await VehicleFitmentController.ShowDriveChoiceAsync(
                window,
                $"Delete {row.Name}? If it has never been used, PitPro will delete it permanently. If it has been used, PitPro will remove it from future Price Book and service selections but retain it in historical orders, invoices, receipts, payments, and reports."
                    + unsavedWarning,
                "Delete",
                "Keep Item",
                eyebrow: "PRICE BOOK",
                title: "Delete manual Price Book item?",
                subtitle: null,
                neutralText: "Cancel")
            .ConfigureAwait(true);
        if (confirmed != true)
        {
            window.FooterRight = "Price Book item was not changed.";
            return;
        }
        // The row is put into its deleting state before the request and stays there until the
        // reload or CompleteDeleting.
        workflow.BeginDeleting(row);
        ShellPresentationController.RefreshShell(window, refreshProductPage: false);
        try
        {
            // The full prefixed id is sent, not the parsed number.
            var result = await window.api.DeletePriceBookProductAsync(productId, window.lifetime.Token)
                .ConfigureAwait(true);
            // A deletion changes this location's preferred-brand list, so the
            // shared product cache is dropped. The result determines whether the
            // item was an unused deletion or a history-preserving archive.
            window.prefetch.ClearProductCache();
            // The server's message is preferred; without one, the archived flag picks between the
            // archive text and the delete text.
            var message = string.IsNullOrWhiteSpace(result.Message)
                ? result.Archived
                    ? "Used Price Book item archived from future selections; history was retained."
                    : "Unused manual Price Book item deleted."
                : result.Message;
            await LoadPriceBookCatalogCategoryRowsAsync(
                    window, workflow.TitleText, category, message)
                .ConfigureAwait(true);
        }
        catch (Exception exception)
        {
            // On failure the list is not reloaded, so unsaved edits on other rows survive.
            workflow.CompleteDeleting(exception.Message);
            window.FooterRight = "Price Book item was not changed. " + exception.Message;
            ShellPresentationController.RefreshShell(window, refreshProductPage: false);
        }
    }

    internal static async Task ShowPriceBookServiceChargesAsync(this MainWindow window)
    {
        window.currentScreen = "price-book-service-charges"; window.HeaderTitle = "Price Book";
        window.ScreenTitle = "Service charges";
        window.ScreenSubtitle = "Shop fee, skid plate removal, customer oil, and customer filter.";
        window.showInput = false; window.showInvoice = false;
        // Opens the shared table in service-charge mode. That makes saving send one batch request
        // and makes delete refuse every row.
        window.PriceBookBulkPricingScreen.BeginLoading("Service charges", isServiceCharges: true);
        window.FooterRight = "Loading location service charges…";
        ShellPresentationController.RefreshShell(window, refreshProductPage: false);
        try
        {
            var rows = await window.api.BrowsePricingCatalogAsync("price_book_service_charges", "shop_service_fee", "", "", "",
                window.lifetime.Token).ConfigureAwait(true);
            // This is intentionally a single aggregate table, not separate
            // category cards.
            window.PriceBookBulkPricingScreen.ShowRows(rows);
            window.FooterRight = $"4 location-scoped service charges";
            ShellPresentationController.RefreshShell(window);
        }
        catch (Exception exception)
        {
            window.PriceBookBulkPricingScreen.ShowError(exception.Message);
            window.FooterRight = "Service charges could not be loaded.";
            ShellPresentationController.RefreshShell(window);
        }
    }

    internal static async Task SavePriceBookBulkPricingAsync(this MainWindow window)
    {
        if (!MainMenuQuickSaleController.IsPricingAdminUser(window) || window.api.IsOfflineMode)
        {
            window.FooterRight = "Connect with administrator access to update Price Book.";
            return;
        }
        var rows = window.PriceBookBulkPricingScreen.Rows;
        var dirty = rows.Where(row => row.IsDirty).ToArray();
        if (dirty.Length == 0)
        {
            window.PriceBookBulkPricingScreen.ShowNoChanges();
            window.FooterRight = "No Price Book changes to save.";
            ShellPresentationController.RefreshShell(window, refreshProductPage: false);
            return;
        }
        // Every dirty row must pass validation before anything is sent.
        if (dirty.Any(row => !row.Validate()))
        {
            window.PriceBookBulkPricingScreen.CompleteSaving(0, "Correct the highlighted prices, then save again.");
            return;
        }
        window.PriceBookBulkPricingScreen.BeginSaving();
        ShellPresentationController.RefreshShell(window, refreshProductPage: false);
        var savedCount = 0; string firstError = null;
        // Service charges are submitted together in a single request.
        if (window.PriceBookBulkPricingScreen.IsServiceChargeMode)
        {
            try
            {
                // Each update carries the row's category, rounded price and tax flag. If the
                // request succeeds, all dirty rows are accepted and the saved count is the
                // server's UpdatedCount, which can differ from the rows sent. A failure marks
                // every dirty row.
                var updates = dirty.Select(row => new PriceBookServiceChargeUpdate(
                    row.Product.Category, ReadPrice(row), row.Taxable)).ToArray();
                var result = await window.api.SavePriceBookServiceChargesAsync(updates, window.lifetime.Token).ConfigureAwait(true);
                foreach (var row in dirty) row.AcceptSaved(ReadPrice(row));
                savedCount = result.UpdatedCount;
            }
            catch (Exception exception) { firstError = exception.Message; foreach (var row in dirty) row.MarkError("Not saved"); }
        }
        else
        {
            // A failed row must not prevent other corrections from being
            // saved; each mutation remains independent and server-validated.
            foreach (var row in dirty)
            {
                try
                {
                    // Catalog rows send one request each. Pricing mode defaults to "unit" when
                    // blank, and base quarts, base price and extra-quart price are passed through
                    // from the product.
                    var priceValue = ReadPrice(row);
                    await window.api.SavePriceBookProductPriceAsync(row.Product.Id, priceValue,
                        row.Taxable, row.PriceLocked,
                        string.IsNullOrWhiteSpace(row.Product.PricingMode) ? "unit" : row.Product.PricingMode,
                        row.Product.BaseQuarts, row.Product.BasePrice, row.Product.ExtraQuartPrice,
                        window.lifetime.Token).ConfigureAwait(true);
                    row.AcceptSaved(priceValue);
                    savedCount++;
                }
                catch (Exception exception) { firstError ??= exception.Message; row.MarkError("Not saved"); }
            }
        }
        // The product cache is dropped only when at least one change saved.
        if (savedCount > 0) window.prefetch.ClearProductCache();
        window.PriceBookBulkPricingScreen.CompleteSaving(savedCount, firstError);
        window.FooterRight = firstError is null ? "Price Book changes saved." : "Some Price Book changes need attention.";
        ShellPresentationController.RefreshShell(window);
    }

    internal static async Task OpenPriceBookCustomRootAsync(this MainWindow window, ActionCard category)
    {
        // A direct custom store item opens straight into its editor.
        if (category.DirectCustomItem)
        {
            // A direct item opens as an existing, non-parent entry with an empty parent id, so it
            // saves back to the top level.
            OpenPriceBookEditor(window, category, "", false, true);
            return;
        }
        // The stack is reset to this root alone, so nested navigation and returns after saving
        // start from it.
        window.priceBookCustomNavigation.Clear();
        window.priceBookCustomNavigation.Add(category);
        await ShowPriceBookCustomCategoryAsync(window, category).ConfigureAwait(true);
    }

    internal static async Task ShowPriceBookCustomCategoryAsync(this MainWindow window, ActionCard category)
    {
        // CustomNodeId makes a subcategory card load by its custom category id rather than its
        // card id.
        var categoryId = CustomNodeId(category);
        window.currentScreen = "price-book-custom";
        window.HeaderTitle = "Price Book"; window.ScreenTitle = category.Title;
        window.ScreenSubtitle = "Manage this custom category's text, subcategories, and item prices.";
        window.showInput = false; window.showInvoice = false; window.CardColumns = 3; window.Cards.Clear();
        // The three action tiles carry the current category as payload, so their handlers know
        // which category to edit or add into.
        var editCategory = new ActionCard { Id = "price-book-custom-edit", Title = "Edit Category",
            Subtitle = "Change the text shown for this custom tab.", Meta = "EDIT", Accent = window.blue,
            Icon = "\uE70F", Payload = category };
        var newSubcategory = new ActionCard { Id = "price-book-custom-new-category", Title = "New Subcategory",
            Subtitle = "Add another level inside this category.", Meta = "NEW", Accent = window.purple,
            Icon = "\uE710", Payload = category };
        var newItem = new ActionCard { Id = "price-book-custom-new-item", Title = "New Item",
            Subtitle = "Add a priced item inside this category.", Meta = "NEW", Accent = window.green,
            Icon = "\uE710", Payload = category };
        window.PriceBookWorkspaceScreen.BeginCustomLoading(
            category, editCategory, newSubcategory, newItem);
        ShellPresentationController.RefreshShell(window, refreshProductPage: false);
        try
        {
            var entries = await window.api.GetPriceBookServiceProductsAsync(categoryId, window.lifetime.Token).ConfigureAwait(true);
            var cards = new List<ActionCard>();
            foreach (var entry in entries)
            {
                // A node is a subcategory only when its type is "parent" ignoring case; anything
                // else is a priced item.
                var parent = string.Equals(entry.CustomServiceNodeType, "parent", StringComparison.OrdinalIgnoreCase);
                // Every node card shares one id, so handlers tell nodes apart by payload. A blank
                // icon falls back to the catalog glyph for the node's icon key and type.
                cards.Add(new ActionCard { Id = "price-book-custom-node", Title = entry.Name,
                    Subtitle = parent
                        ? "Custom subcategory · Open to manage its contents."
                        : $"Custom item · {entry.Price:C}",
                    Meta = parent ? "CATEGORY" : "EDIT PRICE",
                    Icon = string.IsNullOrWhiteSpace(entry.Icon)
                        ? PriceBookIconCatalog.Resolve(entry.PriceBookIconKey, parent).Glyph
                        : entry.Icon, Accent = parent ? window.blue : window.green,
                    PriceBookIconKey = entry.PriceBookIconKey,
                    CustomServiceCategory = true, DirectCustomItem = !parent,
                    DirectItemPrice = entry.Price, DirectItemTaxable = entry.Taxable, Payload = entry });
            }
            window.PriceBookWorkspaceScreen.ShowCustom(category, cards);
            // Pluralizes by count: 1 gives "1 entry", 3 gives "3 entries".
            window.FooterRight = $"{entries.Count} entr{(entries.Count == 1 ? "y" : "ies")} inside {category.Title}";
            ShellPresentationController.RefreshShell(window);
        }
        catch (Exception exception)
        {
            window.PriceBookWorkspaceScreen.ShowError(exception.Message);
            ShellPresentationController.RefreshShell(window);
        }
    }

    internal static async Task OpenPriceBookCustomNodeAsync(this MainWindow window, ActionCard node)
    {
        // Nodes without a ProductSummary payload are ignored.
        if (node.Payload is not ProductSummary entry) return;
        if (!string.Equals(entry.CustomServiceNodeType, "parent", StringComparison.OrdinalIgnoreCase))
        {
            // Items open the editor as existing entries under their own parent id.
            OpenPriceBookEditor(window, node, entry.CustomServiceParentId, false, true);
            return;
        }
        // A subcategory gets a fresh card keyed by its custom category id. Pushing it onto the
        // stack makes saves and deletes inside it return here.
        var parentCard = new ActionCard { Id = entry.CustomServiceCategoryId, Title = entry.Name,
            Subtitle = entry.Detail, Meta = entry.Meta, Icon = string.IsNullOrWhiteSpace(entry.Icon)
                ? PriceBookIconCatalog.Resolve(entry.PriceBookIconKey, true).Glyph
                : entry.Icon,
            Accent = window.blue, CustomServiceCategory = true,
            PriceBookIconKey = entry.PriceBookIconKey, Payload = entry };
        window.priceBookCustomNavigation.Add(parentCard);
        await ShowPriceBookCustomCategoryAsync(window, parentCard).ConfigureAwait(true);
    }

    /// <summary>
    /// Returns the payload's custom category id when it is non-empty, else the card id, as for
    /// cards whose payload is not a ProductSummary.
    /// </summary>
    internal static string CustomNodeId(ActionCard card)
        => card.Payload is ProductSummary entry && entry.CustomServiceCategoryId.Length > 0
            ? entry.CustomServiceCategoryId : card.Id;

    /// <summary>
    /// A price that does not parse reads as 0. The value is rounded to two decimals with midpoints
    /// away from zero: 12.345 gives 12.35, 12.344 gives 12.34, -0.005 gives -0.01.
    /// </summary>
    internal static decimal ReadPrice(PriceBookEditablePriceRow row)
        => decimal.Round(row.TryGetPrice(out var value) ? value : 0m, 2, MidpointRounding.AwayFromZero);
}
