/*
 * Adds lines to the open invoice, keeping the window's line list, totals and server copy in step.
 * AddInvoiceLineAsync is the shared path: it refuses a second shop fee or skid plate line,
 * materializes an active one-screen draft, settles same-category duplicates through the
 * Replace/Keep both/Cancel overlay, inserts the line at the top and saves it. The other entry
 * points prepare names and prices and then call it. Base-plus-extra oil is added as a base line,
 * expanded through a package update and rolled back on failure. The price prompt and duplicate
 * overlay return their answers through completion sources held on MainWindow.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Threading;

namespace MelreVo
{
    internal static partial class InvoiceLineCreationController
    {
        /// <summary>
        /// Returns true once the line is in InvoiceLines and, when an order is active, saved. Every
        /// refusal, cancelled choice or failed save returns false, usually with the reason in
        /// FooterRight. With no activeOrderId the line is kept only locally. The checks run in a
        /// fixed order: the single-instance fee checks come first, before any server call, then
        /// draft materialization, then the duplicate prompt. Only after all of them is the new line
        /// built, so a cancelled prompt leaves the lines untouched.
        /// </summary>
        internal static async Task<bool> AddInvoiceLineAsync(
            this MainWindow __mainWindow,
            string name,
            decimal qty,
            decimal price,
            string category = "",
            bool taxable = true,
            string pricingDetail = "",
            string telemetryPrefix = "",
            bool priceLocked = false,
            string pricingMode = "",
            decimal? baseQuarts = null,
            decimal? basePrice = null,
            decimal? extraQuartPrice = null,
            bool allowMultipleInCategory = false,
            int? stockItemId = null,
            string productReference = "",
            bool persistEnteredPricing = false,
            string pricingBrand = "",
            string oilType = "",
            string viscosity = "",
            string duplicateScope = "",
            bool permitDuplicateKeepBoth = true,
            string receiptLabel = "")
        {
            // Whether the request is a shop service fee or a skid plate removal is judged from the
            // requested name, category, pricing mode and product reference. The line checks that
            // follow then look at lines already present. Each of these two may appear only once
            // per invoice, whatever allowMultipleInCategory says.
            bool selectedPackageIsShopFee =
                InvoiceLinePolicy.IsShopServiceFeeRequest(name, category, pricingMode, productReference);
            bool selectedPackageIsSkidPlateRemoval =
                InvoiceLinePolicy.IsSkidPlateRemovalRequest(name, category, pricingMode, productReference);
            if (selectedPackageIsShopFee && __mainWindow.InvoiceLines.Any(InvoiceLinePolicy.IsShopServiceFeeLine))
            {
                __mainWindow.FooterRight =
                    "Shop Service Fee is already on this invoice. Select the existing line to change or delete it.";
                return false;
            }

            if (selectedPackageIsSkidPlateRemoval &&
                __mainWindow.InvoiceLines.Any(InvoiceLinePolicy.IsSkidPlateRemovalLine))
            {
                __mainWindow.FooterRight =
                    "Skid Plate Removal is already on this invoice. Select the existing line to change or delete it.";
                return false;
            }

            // An active one-screen draft is materialized into a real order before an ordinary line
            // is added. Shop fee and skid plate requests skip this, so they can sit on the draft
            // without creating an order. If materializing fails, nothing is added and false is
            // returned.
            if (__mainWindow.IsOneScreenDraftOrderActive() &&
                !selectedPackageIsShopFee &&
                !selectedPackageIsSkidPlateRemoval &&
                !await __mainWindow.MaterializeOneScreenDraftOrderAsync("adding invoice line"))
            {
                return false;
            }

            // Duplicate detection applies only when the caller forbids several lines in the
            // category and a category is given, so a blank category never counts as a duplicate.
            // Categories compare case-insensitively. A non-blank duplicateScope narrows the match
            // to lines whose name starts with it. This keeps a wiper blade scoped to one position
            // from colliding with a blade at another position. Only the first match in list order
            // is offered for replacement.
            if (!allowMultipleInCategory && !string.IsNullOrWhiteSpace(category))
            {
                InvoiceLine? existing = __mainWindow.InvoiceLines.FirstOrDefault(c =>
                    string.Equals(c.Category, category, StringComparison.OrdinalIgnoreCase) &&
                    (string.IsNullOrWhiteSpace(duplicateScope) || c.Name.StartsWith(duplicateScope, StringComparison.OrdinalIgnoreCase)));
                if (existing is not null)
                {
                    // The time the user spends deciding is reported as a user wait. addTimer
                    // starts only after this block, so this wait never inflates the add-line
                    // timing.
                    Stopwatch duplicateTimer = Stopwatch.StartNew();
                    DuplicateChoice choice =
                        await __mainWindow.ShowDuplicateChoiceAsync(category, existing.Name, name);
                    duplicateTimer.Stop();
                    __mainWindow.ReportUiUserWaitIfNotable(
                        MainWindow.ChildTelemetryAction(telemetryPrefix, "duplicate-choice-user-wait"),
                        duplicateTimer.ElapsedMilliseconds);
                    if (choice == DuplicateChoice.Cancel)
                    {
                        return false;
                    }

                    // Callers that pass permitDuplicateKeepBoth false may only replace or cancel;
                    // here a Keep both answer becomes a refusal. Such callers include a
                    // base-plus-extra oil package and a straight oil line added while a package
                    // exists.
                    if (choice == DuplicateChoice.KeepBoth && !permitDuplicateKeepBoth)
                    {
                        __mainWindow.FooterRight =
                            "Only one base-plus-extra oil package can be active on an invoice. Replace the existing package or cancel.";
                        return false;
                    }

                    // Replace removes the existing line before the new one is built. A base metric
                    // oil line goes through the package delete, and a false result stops the add.
                    // Any other line is removed locally under a new totals revision, and the
                    // delete is then synced.
                    if (choice == DuplicateChoice.Replace)
                    {
                        if (MetricOilPackagePolicy.IsBase(existing))
                        {
                            if (!await __mainWindow.SyncMetricOilPackageDeleteAsync(existing))
                            {
                                return false;
                            }
                        }
                        else
                        {
                            // The server id is taken before removal. If a line with that id is
                            // back in InvoiceLines after the delete sync, the deletion did not
                            // hold, so the add stops instead of placing the new line beside it. A
                            // replaced line with no server id is not rechecked.
                            int? replacedServerItemId = existing.ServerItemId;
                            __mainWindow.InvoiceLines.Remove(existing);
                            // The revision is taken after the local removal and handed to the
                            // delete sync, which ties that server call to this mutation.
                            long replacementRevision = __mainWindow.InvalidateInvoiceTotalsForMutation();
                            await __mainWindow.SyncInvoiceLineDeleteAsync(existing, replacementRevision);
                            if (replacedServerItemId.HasValue &&
                                __mainWindow.InvoiceLines.Any(line => line.ServerItemId == replacedServerItemId))
                            {
                                __mainWindow.FooterRight =
                                    "The existing item could not be replaced. It was restored from the invoice; retry after checking the connection.";
                                return false;
                            }
                        }
                    }
                }
            }

            // This timer covers building, inserting and saving the line. It is reported only when
            // the method reaches its end, so failed adds produce no add-line timing.
            Stopwatch addTimer = Stopwatch.StartNew();
            var line = new InvoiceLine
            {
                Name = name,
                ReceiptLabel = receiptLabel,
                StockItemId = stockItemId,
                ProductReference = productReference,
                PersistEnteredPricing = persistEnteredPricing &&
                    !string.Equals(category, "custom", StringComparison.OrdinalIgnoreCase),
                PricingBrand = pricingBrand,
                OilType = oilType,
                Viscosity = viscosity,
                Quantity = qty,
                UnitPrice = price,
                Category = category,
                QuantityLocked = false,
                PriceLocked = priceLocked,
                Taxable = taxable,
                PricingMode = pricingMode,
                BaseQuarts = baseQuarts,
                BasePrice = basePrice,
                ExtraQuartPrice = extraQuartPrice,
                PricingDetail = string.IsNullOrWhiteSpace(pricingDetail)
                    ? InvoiceLinePolicy.BuildPricingDetail(category, qty, price, null)
                    : pricingDetail
            };
            // The order of steps matters. A totals revision is taken before the line goes in. The
            // line is then inserted at the top, and the money bindings refresh so the totals show
            // it before any server round trip. The same revision is handed to
            // SyncInvoiceLineAddAsync below.
            long addRevision = __mainWindow.InvalidateInvoiceTotalsForMutation();
            __mainWindow.InsertInvoiceLineAtTop(line);
            __mainWindow.RefreshMoneyBindings();
            // With no active order the line stays local. A negative activeOrderId takes its own
            // path: the item is posted directly with AddItemAsync. The server's item id, persisted
            // line total and display invoice number are then copied back, and the order totals are
            // reloaded. A positive id goes through SyncInvoiceLineAddAsync with the revision taken
            // above.
            if (__mainWindow.activeOrderId.HasValue)
            {
                if (__mainWindow.activeOrderId.Value < 0)
                {
                    try
                    {
                        OrderCreateResult draftOrder = await __mainWindow.api.AddItemAsync(
                            __mainWindow.activeOrderId.Value, name, qty, price, taxable, category,
                            false, priceLocked, __mainWindow.lifetime.Token, pricingMode, line.PricingDetail,
                            baseQuarts, basePrice, extraQuartPrice, stockItemId, productReference,
                            line.PersistEnteredPricing, line.PricingBrand, line.OilType, line.Viscosity,
                            line.ReceiptLabel);
                        line.ServerItemId = draftOrder.ItemId;
                        line.PersistedLineTotal = draftOrder.ItemLineTotal;
                        __mainWindow.activeOrderNumber = InvoiceIdentityPresentation.DisplayNumber(
                            draftOrder.InvoiceNumber, draftOrder.OrderNumber);
                        await __mainWindow.LoadOrderTotalsAsync(__mainWindow.activeOrderId.Value);
                        __mainWindow.OnPropertyChanged(nameof(__mainWindow.InvoiceNumber));
                    }
                    catch (Exception ex)
                    {
                        // Any failure of the direct post, including cancellation of the window
                        // lifetime, undoes the optimistic insert. The line is removed, totals are
                        // invalidated again and refreshed, and the exception message is shown in
                        // the footer.
                        __mainWindow.InvoiceLines.Remove(line);
                        __mainWindow.InvalidateInvoiceTotalsForMutation();
                        __mainWindow.RefreshMoneyBindings();
                        __mainWindow.FooterRight = ex.Message;
                        return false;
                    }
                }
                else if (!await __mainWindow.SyncInvoiceLineAddAsync(line, addRevision))
                {
                    // A false result from the revisioned sync is passed straight back. This method
                    // does not remove the line itself in that case.
                    return false;
                }
            }

            // The action name is built from telemetryPrefix, so each caller's adds are reported
            // under its own prefix.
            addTimer.Stop();
            __mainWindow.ReportUiIfSlow(
                __mainWindow.currentScreen,
                MainWindow.ChildTelemetryAction(telemetryPrefix, "add-line"),
                addTimer.ElapsedMilliseconds);
            return true;
        }

        /// <summary>
        /// Turns a catalog card into one or more invoice lines. The card payload is read as a
        /// ProductSummary. When it is something else, the product is null, the price is 0, the line
        /// is taxable, and the missing-price check below applies. Oil in base-plus-extra mode goes
        /// through the package path and returns from there. Every other line, including straight
        /// oil and oil filters, ends in a single AddInvoiceLineAsync call.
        /// </summary>
        internal static async Task<bool> AddPricedProductLineAsync(
            this MainWindow __mainWindow,
            ActionCard card,
            decimal qty,
            string category = "",
            string telemetryPrefix = "",
            string wiperPosition = "",
            bool applyVehicleCapacityRounding = false,
            string lineCategory = "",
            string sourceScreen = "",
            bool includedSpecificationText = false)
        {
            // The oil-choice flow names the same inputs lineCategory and sourceScreen, and asks
            // for capacity rounding when the quarts came from the vehicle's specification.
            category = MainWindow.FirstNonBlank(category, lineCategory);
            telemetryPrefix = MainWindow.FirstNonBlank(telemetryPrefix, sourceScreen);
            // Compound OR: either flag turns rounding on, and neither one can switch a caller's
            // true back off.
            applyVehicleCapacityRounding |= includedSpecificationText;
            var product = card.Payload as ProductSummary;
            // The starting line name comes from InvoiceLinePolicy.BuildName, using the card title,
            // the category and the currently selected oil type and viscosity. Wiper blades and oil
            // filters are renamed further below.
            string invoiceName = InvoiceLinePolicy.BuildName(
                card.Title,
                category,
                __mainWindow.selectedOilType,
                "Conventional",
                __mainWindow.selectedViscosity);
            // The rounding request reaches InvoiceOilQuantity as true only for the oil category,
            // so capacity rounding never changes a filter or service quantity. The price prompt,
            // the pricing detail and the package plan all see the rounded quantity, so this step
            // must come before them.
            qty = OilServicePolicy.InvoiceOilQuantity(qty, __mainWindow.oilCapacityRoundingStrategy,
                applyVehicleCapacityRounding &&
                string.Equals(category, "oil", StringComparison.OrdinalIgnoreCase));

            // Wiper blades with a known position get position-based names. The duplicate scope is
            // the position label plus " Wiper", and the invoice name starts with that scope, so
            // the duplicate check matches only blades at the same position. Spec products, whose
            // ids start with "wiper-spec-", use the blade length: a length of 22 gives the scope
            // followed by ' · 22"'. Without a length the name is just the scope. Other wiper cards
            // append the card title. A blank position leaves the scope empty, so any wiper line
            // counts as a duplicate.
            string normalizedWiperPosition = ServiceCatalogPolicy.NormalizeWiperPosition(wiperPosition);
            string wiperDuplicateScope = string.Empty;
            if (string.Equals(MainWindow.NormalizeServiceCategory(category), "wiper_blade", StringComparison.OrdinalIgnoreCase) &&
                !string.IsNullOrWhiteSpace(normalizedWiperPosition))
            {
                string positionLabel = ServiceCatalogPolicy.WiperPositionLabel(normalizedWiperPosition);
                wiperDuplicateScope = positionLabel + " Wiper";
                if (product?.Id.StartsWith("wiper-spec-", StringComparison.OrdinalIgnoreCase) == true)
                {
                    int? lengthInches = ServiceCatalogPolicy.WiperLengthInches(product);
                    invoiceName = lengthInches.HasValue
                        ? wiperDuplicateScope + " · " + lengthInches.Value.ToString(CultureInfo.InvariantCulture) + "\""
                        : wiperDuplicateScope;
                }
                else
                {
                    invoiceName = wiperDuplicateScope + " · " + card.Title;
                }
            }

            // Pricing starts from the product. With no product, neutral defaults apply: price 0,
            // taxable, unlocked, no pricing mode and no base-plus-extra fields.
            decimal price = product?.Price ?? 0m;
            bool taxable = product?.Taxable ?? true;
            bool priceLocked = product?.PriceLocked ?? false;
            string pricingMode = product?.PricingMode ?? "";
            decimal? baseQuarts = product?.BaseQuarts;
            decimal? basePrice = product?.BasePrice;
            decimal? extraQuartPrice = product?.ExtraQuartPrice;
            string pricingDetail = InvoiceLinePolicy.BuildPricingDetail(category, qty, price, product);
            bool usedQuickPrompt = false;

            // The prompt opens for a negative price, or for 0 when ProductPricePolicy does not
            // count the product as configured. A configured zero price is added as free without
            // asking. Cancelling the prompt returns false before anything is added.
            if (price < 0 || (price == 0 && !ProductPricePolicy.IsConfigured(product)))
            {
                Stopwatch pricePromptTimer = Stopwatch.StartNew();
                PricePromptResult? promptResult = await __mainWindow.ShowMissingPricePromptAsync(
                    invoiceName, qty, category, product);
                pricePromptTimer.Stop();
                __mainWindow.ReportUiUserWaitIfNotable(
                    MainWindow.ChildTelemetryAction(telemetryPrefix, "price-prompt-user-wait"),
                    pricePromptTimer.ElapsedMilliseconds);
                if (promptResult is null)
                {
                    return false;
                }

                // A prompt answer replaces every pricing input, including the quantity, and always
                // clears the price lock. usedQuickPrompt is passed on as persistEnteredPricing,
                // which marks the line so its entered pricing is persisted.
                qty = promptResult.Quantity;
                price = promptResult.UnitPrice;
                taxable = promptResult.Taxable;
                priceLocked = false;
                pricingMode = promptResult.PricingMode;
                baseQuarts = promptResult.BaseQuarts;
                basePrice = promptResult.BasePrice;
                extraQuartPrice = promptResult.ExtraQuartPrice;
                pricingDetail = promptResult.PricingDetail;
                usedQuickPrompt = true;

                // Oil prices are never kept on the line this way. usedQuickPrompt is cleared again
                // for oil, so in the oil category it is always false by the time a line is added.
                // A pricing admin instead tries to save the answer as a store oil pricing rule.
                // Anyone else only sees a note that the price applies to this invoice alone.
                if (string.Equals(category, "oil", StringComparison.OrdinalIgnoreCase))
                {
                    if (MainMenuQuickSaleController.IsPricingAdminUser(__mainWindow))
                    {
                        // The rule keys fall back step by step. Brand uses the product brand, then
                        // the product oil type, then the selected oil type. Type uses the product
                        // oil type, then the selected type, then the brand. Viscosity uses the
                        // product's value, then the selected one.
                        string priceBrand = MainWindow.FirstNonBlank(
                            product?.Brand ?? "", product?.OilType ?? "", __mainWindow.selectedOilType);
                        string priceType = MainWindow.FirstNonBlank(
                            product?.OilType ?? "", __mainWindow.selectedOilType, priceBrand);
                        string priceViscosity = MainWindow.FirstNonBlank(
                            product?.Viscosity ?? "", __mainWindow.selectedViscosity);
                        // Only the fields for the saved mode are sent; the rest go as 0. With
                        // base_plus_extra, 5 base quarts at $40.00 and $8.00 per extra quart, the
                        // call sends 0 for per-quart, then 5, 40 and 8. With per_quart at $7.00 it
                        // sends 7 and zeros. A missing base-plus-extra value is sent as 0.
                        string savedMode = MainWindow.NormalizePricingModeForSave(pricingMode, true);
                        try
                        {
                            // A new manager quote becomes store pricing only after the server
                            // accepts it. Rejections continue as invoice-only pricing below.
                            await __mainWindow.api.SaveOilPricingRuleAsync(
                                0, priceBrand, priceBrand, priceType, priceViscosity, savedMode,
                                savedMode == "per_quart" ? price : 0m,
                                savedMode == "base_plus_extra" ? baseQuarts ?? 0m : 0m,
                                savedMode == "base_plus_extra" ? basePrice ?? 0m : 0m,
                                savedMode == "base_plus_extra" ? extraQuartPrice ?? 0m : 0m,
                                taxable,
                                true,
                                __mainWindow.lifetime.Token);
                        }
                        catch (OperationCanceledException) when (__mainWindow.lifetime.IsCancellationRequested)
                        {
                            // This rethrow happens only when the window lifetime is cancelled, so
                            // closing the window ends the whole flow.
                            throw;
                        }
                        catch (Exception ex)
                        {
                            // Any other failure, including a cancellation not caused by the
                            // lifetime, is logged and the flow continues, so the line still goes
                            // on the invoice at the prompted price. The product name in the log
                            // passes through FileLogger.SafeIdentifier.
                            FileLogger.Warning("Store oil pricing was rejected; continuing with invoice-only pricing. " +
                                $"Product={FileLogger.SafeIdentifier(invoiceName)}; Reason={ex.Message}");
                            __mainWindow.FooterRight = "The store price could not be saved. This oil price applies only to the current invoice.";
                        }
                    }
                    else
                    {
                        __mainWindow.FooterRight = "This oil price applies only to the current invoice. Ask an administrator to add it to the store price book.";
                    }

                    usedQuickPrompt = false;
                }
            }

            // Base-plus-extra oil needs a positive base quart count and base and extra prices of 0
            // or more; otherwise it falls through to a single line. MetricOilPackagePolicy.Plan
            // gives the base line's quantity, unit price and detail. The snapshot of existing
            // lines lets the new base line be told apart from any older line with the same name.
            if (string.Equals(category, "oil", StringComparison.OrdinalIgnoreCase) &&
                OrderWorkflowMath.IsBasePlusExtraPricingMode(pricingMode) &&
                baseQuarts is > 0m && basePrice is >= 0m && extraQuartPrice is >= 0m)
            {
                MetricOilPackagePlan package = MetricOilPackagePolicy.Plan(
                    qty, baseQuarts.Value, basePrice.Value, extraQuartPrice.Value);
                InvoiceLine[] linesBeforeAdd = __mainWindow.InvoiceLines.ToArray();
                // The base line is added with the duplicate guard on and Keep both refused, so an
                // existing package must be replaced or the add cancelled. Its stock id is passed
                // only when positive. persistEnteredPricing receives usedQuickPrompt, which is
                // false here because the category is oil.
                if (!await __mainWindow.AddInvoiceLineAsync(
                    invoiceName,
                    package.BaseQuantity,
                    package.BaseUnitPrice,
                    category,
                    taxable,
                    package.PricingDetail,
                    telemetryPrefix,
                    priceLocked,
                    pricingMode,
                    baseQuarts,
                    basePrice,
                    extraQuartPrice,
                    false,
                    product?.StockItemId > 0 ? product.StockItemId : null,
                    product?.Id ?? "",
                    usedQuickPrompt,
                    product?.Brand ?? "",
                    !string.IsNullOrWhiteSpace(product?.OilType) ? product.OilType : __mainWindow.selectedOilType,
                    string.IsNullOrWhiteSpace(product?.Viscosity) ? __mainWindow.selectedViscosity : product.Viscosity,
                    permitDuplicateKeepBoth: false))
                {
                    return false;
                }

                // The new base line is the one that is not in the snapshot, is recognised as a
                // metric oil base, and has exactly the same name.
                InvoiceLine? baseLine = __mainWindow.InvoiceLines.FirstOrDefault(
                    line => !linesBeforeAdd.Contains(line) &&
                        MetricOilPackagePolicy.IsBase(line) &&
                        string.Equals(line.Name, invoiceName, StringComparison.Ordinal));
                // The base line is checked again, because the add may have stored different
                // pricing. The line was added with only the plan's base quantity, while the
                // package update receives the full requested quantity. If the line is missing, its
                // pricing is no longer base-plus-extra, or the update fails, the partial package
                // is rolled back and false is returned.
                if (baseLine is null ||
                    !OrderWorkflowMath.IsBasePlusExtraPricingMode(baseLine.PricingMode) ||
                    baseLine.BaseQuarts is not > 0m ||
                    baseLine.BasePrice is not >= 0m ||
                    baseLine.ExtraQuartPrice is not >= 0m ||
                    !await __mainWindow.SyncMetricOilPackageUpdateAsync(
                        baseLine, qty, baseLine.Taxable, baseLine.BaseQuarts.Value,
                        baseLine.BasePrice.Value, baseLine.ExtraQuartPrice.Value, baseLine.PricingDetail))
                {
                    // The footer message tells the user whether the rollback removed everything,
                    // so they know whether the invoice's oil lines need a manual check.
                    bool rolledBack = await __mainWindow.RollBackMetricOilBaseLineAsync(invoiceName);
                    __mainWindow.FooterRight = rolledBack
                        ? "The complete oil package could not be saved. The partial package was removed; retry the oil selection."
                        : "The complete oil package could not be saved or safely removed. The invoice was refreshed; review its oil lines before retrying.";
                    return false;
                }

                return true;
            }

            // Oil filters are named by whether they cost anything. A price above 0 gives "Oil
            // Filter · " before the name and a detail such as "Oil filter · $12.50", with the
            // currency formatted in the current culture. A price of 0 gives "Included Oil Filter ·
            // " and "Included with oil service".
            if (string.Equals(category, "oil_filter", StringComparison.OrdinalIgnoreCase))
            {
                invoiceName = price > 0m ? "Oil Filter · " + invoiceName : "Included Oil Filter · " + invoiceName;
                pricingDetail = price > 0m
                    ? $"Oil filter · {price:C}"
                    : "Included with oil service";
            }

            // isPrimaryOil becomes permitDuplicateKeepBoth. It is true for every non-oil category,
            // and for oil while no metric oil base line exists. A straight oil line added beside a
            // base package can therefore only replace it or be cancelled.
            bool isPrimaryOil = !string.Equals(category, "oil", StringComparison.OrdinalIgnoreCase) ||
                !__mainWindow.InvoiceLines.Any(MetricOilPackagePolicy.IsBase);

            // The oil type sent with the line is the product's own. Failing that, the selected oil
            // type is used, but only for cards whose id starts with "oil-type-"; otherwise it is
            // blank. Viscosity falls back to the selected viscosity for any product that has none.
            return await __mainWindow.AddInvoiceLineAsync(invoiceName, qty, price, category, taxable, pricingDetail,
                telemetryPrefix, priceLocked, pricingMode, baseQuarts, basePrice, extraQuartPrice,
                false, product?.StockItemId > 0 ? product.StockItemId : null, product?.Id ?? "", usedQuickPrompt,
                product?.Brand ?? "",
                !string.IsNullOrWhiteSpace(product?.OilType)
                    ? product.OilType
                    : product?.Id.StartsWith("oil-type-", StringComparison.OrdinalIgnoreCase) == true
                        ? __mainWindow.selectedOilType
                        : string.Empty,
                string.IsNullOrWhiteSpace(product?.Viscosity) ? __mainWindow.selectedViscosity : product.Viscosity,
                wiperDuplicateScope,
                isPrimaryOil);
        }

        /// <summary>
        /// Removes a partly saved oil package by name: the oil-category line named exactly
        /// invoiceName and the oil_extra line named "Extra Oil · " plus that name. Finding nothing
        /// counts as success. When a matching base line already has a server id, the package delete
        /// removes the package and its result is returned. Otherwise each line is removed and
        /// deleted one by one, and success means none of their server ids is still present. Lines
        /// without a server id take no part in that final check.
        /// </summary>
        internal static async Task<bool> RollBackMetricOilBaseLineAsync(
            this MainWindow __mainWindow,
            string invoiceName)
        {
            InvoiceLine[] failedPackageLines = __mainWindow.InvoiceLines.Where(line =>
                (string.Equals(line.Category, "oil", StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(line.Name, invoiceName, StringComparison.Ordinal)) ||
                (string.Equals(line.Category, "oil_extra", StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(line.Name, "Extra Oil · " + invoiceName, StringComparison.Ordinal)))
                .ToArray();
            if (failedPackageLines.Length == 0)
            {
                return true;
            }

            InvoiceLine? persistedBase = failedPackageLines.FirstOrDefault(line =>
                MetricOilPackagePolicy.IsBase(line) && line.ServerItemId.HasValue);
            if (persistedBase is not null)
            {
                bool removed = await __mainWindow.SyncMetricOilPackageDeleteAsync(persistedBase);
                FileLogger.Warning(
                    $"Metric oil package rollback used the atomic package delete. Product={FileLogger.SafeIdentifier(invoiceName)}; " +
                    $"Removed={removed}.");
                return removed;
            }

            var failedServerItemIds = failedPackageLines
                .Where(line => line.ServerItemId.HasValue)
                .Select(line => line.ServerItemId!.Value)
                .ToHashSet();
            // All removals share one revision, taken before the loop. The money bindings refresh
            // once, after every line is gone.
            long revision = __mainWindow.InvalidateInvoiceTotalsForMutation();
            foreach (InvoiceLine failedLine in failedPackageLines)
            {
                __mainWindow.InvoiceLines.Remove(failedLine);
                await __mainWindow.SyncInvoiceLineDeleteAsync(failedLine, revision);
            }
            __mainWindow.RefreshMoneyBindings();
            FileLogger.Warning(
                $"Metric oil package rolled back after the extra-quart line failed. Product={FileLogger.SafeIdentifier(invoiceName)}; " +
                $"RemovedLines={failedPackageLines.Length}");
            return !__mainWindow.InvoiceLines.Any(line =>
                line.ServerItemId.HasValue && failedServerItemIds.Contains(line.ServerItemId.Value));
        }

        /// <summary>
        /// Entry point for the shop fee card. It repeats the editable-order and single-fee checks
        /// with visible messages, because AddConfiguredShopServiceFeeAsync returns silently in
        /// those cases and reports no result. Success is then judged by a fee line being present
        /// afterwards.
        /// </summary>
        internal static async Task AddConfiguredShopServiceFeeFromCardAsync(this MainWindow __mainWindow)
        {
            if (!__mainWindow.HasActiveOrderOrOneScreenDraft() || __mainWindow.activeOrderClosed)
            {
                __mainWindow.FooterRight = "Open an editable order or quote before adding a shop service fee.";
                return;
            }

            if (__mainWindow.InvoiceLines.Any(InvoiceLinePolicy.IsShopServiceFeeLine))
            {
                __mainWindow.FooterRight =
                    "Shop Service Fee is already on this invoice. Select the existing line to change or delete it.";
                return;
            }

            await __mainWindow.AddConfiguredShopServiceFeeAsync();
            if (__mainWindow.InvoiceLines.Any(InvoiceLinePolicy.IsShopServiceFeeLine))
            {
                __mainWindow.FooterRight =
                    "Shop Service Fee added at the Owner-configured rate. Select the invoice line to change it.";
            }
        }

        /// <summary>
        /// Adds skid plate removal at the owner rate, without a prompt. The rate lookup uses the
        /// selected vehicle and fleet account. Any failure is logged, and the line is then added at
        /// $0 with a not-configured detail. The product reference is always
        /// "default-skid-plate-removal", whether or not a rate was found.
        /// </summary>
        internal static async Task AddConfiguredSkidPlateRemovalFromCardAsync(this MainWindow __mainWindow)
        {
            if (!__mainWindow.HasActiveOrderOrOneScreenDraft() || __mainWindow.activeOrderClosed)
            {
                __mainWindow.FooterRight = "Open an editable order or quote before adding Skid Plate Removal.";
                return;
            }

            if (__mainWindow.InvoiceLines.Any(InvoiceLinePolicy.IsSkidPlateRemovalLine))
            {
                __mainWindow.FooterRight =
                    "Skid Plate Removal is already on this invoice. Select the existing line to change or delete it.";
                return;
            }

            ProductSummary? fee = null;
            try
            {
                // The fleet account is set on the client before the lookup, so the request is made
                // with the selected account's id, or null when no account is selected.
                __mainWindow.api.SetPricingFleetAccount(__mainWindow.selectedFleetAccount?.Id);
                IReadOnlyList<ProductSummary> products =
                    await __mainWindow.api.GetServiceProductsAsync(
                        "skid_plate_removal",
                        __mainWindow.selectedVehicle?.Id,
                        __mainWindow.lifetime.Token);
                // A product in the skid_plate_removal category is preferred. Otherwise the first
                // product returned is used, and an empty list leaves the fee null.
                fee = products.FirstOrDefault(item => string.Equals(
                    item.Category, "skid_plate_removal", StringComparison.OrdinalIgnoreCase))
                    ?? products.FirstOrDefault();
            }
            catch (Exception ex)
            {
                FileLogger.Warning($"Skid plate removal owner rate lookup failed; using dealer-only zero fee. {FileLogger.SafeError(ex)}");
            }

            // Negative rates are clamped to 0. allowMultipleInCategory is true because
            // AddInvoiceLineAsync's own skid plate check already keeps the line single. The
            // success message appears only if a skid plate line is present afterwards.
            decimal amount = Math.Max(0m, fee?.Price ?? 0m);
            await __mainWindow.AddInvoiceLineAsync(
                "Skid Plate Removal",
                1m,
                amount,
                "skid_plate_removal",
                fee?.Taxable ?? true,
                fee is null ? "Optional skid plate removal fee · owner rate not configured" : $"Optional skid plate removal fee · owner rate {amount:C}",
                "skid-plate-removal",
                false,
                "fee",
                allowMultipleInCategory: true,
                stockItemId: fee?.StockItemId > 0 ? fee.StockItemId : null,
                productReference: "default-skid-plate-removal");
            if (__mainWindow.InvoiceLines.Any(InvoiceLinePolicy.IsSkidPlateRemovalLine))
            {
                __mainWindow.FooterRight =
                    "Skid Plate Removal added at the Owner-configured rate. Select the invoice line to change it.";
            }
        }

        /// <summary>
        /// Adds the shop fee at the owner rate. It does nothing when there is neither an order nor
        /// an active one-screen draft, when the order is closed, or when a fee line already exists.
        /// Unlike the skid plate lookup, it accepts only a product in the shop_service_fee
        /// category; finding none means $0 with a not-configured detail. Any exception, from the
        /// lookup or from the add, falls back to a default $0 fee line under its own telemetry
        /// prefix, so the two outcomes are reported apart.
        /// </summary>
        internal static async Task AddConfiguredShopServiceFeeAsync(this MainWindow __mainWindow)
        {
            if ((!__mainWindow.activeOrderId.HasValue && !__mainWindow.IsOneScreenDraftOrderActive()) ||
                __mainWindow.activeOrderClosed ||
                __mainWindow.InvoiceLines.Any(InvoiceLinePolicy.IsShopServiceFeeLine))
            {
                return;
            }

            try
            {
                __mainWindow.api.SetPricingFleetAccount(__mainWindow.selectedFleetAccount?.Id);
                ProductSummary? fee = (await __mainWindow.api.GetServiceProductsAsync(
                        "shop_service_fee",
                        __mainWindow.selectedVehicle?.Id,
                        __mainWindow.lifetime.Token))
                    .FirstOrDefault(item => string.Equals(
                        item.Category, "shop_service_fee", StringComparison.OrdinalIgnoreCase));
                // A found fee supplies the price (negatives clamped to 0), taxability, the stock
                // id when positive, its id as product reference and its receipt label. Each
                // missing piece falls back to the default fee values.
                decimal unitPrice = Math.Max(0m, fee?.Price ?? 0m);
                bool taxable = fee?.Taxable ?? true;
                await __mainWindow.AddInvoiceLineAsync(
                    "Shop Service Fee",
                    1m,
                    unitPrice,
                    "fee",
                    taxable,
                    fee is null
                        ? "Automatic shop service fee · owner rate not configured"
                        : $"Automatic shop service fee · owner rate {unitPrice:C}",
                    "automatic-shop-service-fee",
                    pricingMode: "fee",
                    allowMultipleInCategory: true,
                    stockItemId: fee?.StockItemId > 0 ? fee.StockItemId : null,
                    productReference: fee?.Id ?? "default-shop-service-fee",
                    receiptLabel: fee?.ReceiptLabel ?? "Shop Service Fee");
            }
            catch (Exception ex)
            {
                _ = ex;
                await __mainWindow.AddInvoiceLineAsync(
                    "Shop Service Fee",
                    decimal.One,
                    0m,
                    "fee",
                    true,
                    "Automatic shop service fee · owner rate not configured",
                    "automatic-shop-service-fee-default",
                    pricingMode: "fee",
                    allowMultipleInCategory: true,
                    productReference: "default-shop-service-fee",
                    receiptLabel: "Shop Service Fee");
            }
        }

        /// <summary>
        /// Puts a local $0 shop fee on the invoice, with no server call and no revision. The stored
        /// authoritative total is dropped because it no longer matches the lines. The line carries
        /// the default reference and a zero price and does not set PersistEnteredPricing, which is
        /// what ApplyConfiguredShopServiceFeeToDraftLine looks for before filling in the owner
        /// rate.
        /// </summary>
        internal static void AddDefaultShopServiceFeeDraftLine(this MainWindow __mainWindow)
        {
            if (__mainWindow.activeOrderClosed ||
                __mainWindow.InvoiceLines.Any(InvoiceLinePolicy.IsShopServiceFeeLine))
            {
                return;
            }

            __mainWindow.authoritativeOrderTotal = null;
            __mainWindow.InsertInvoiceLineAtTop(new InvoiceLine
            {
                Name = "Shop Service Fee", ReceiptLabel = "Shop Service Fee", Quantity = decimal.One, UnitPrice = 0m,
                Category = "fee", Taxable = true, PricingMode = "fee",
                PricingDetail = "Automatic shop service fee · owner rate not configured",
                ProductReference = "default-shop-service-fee"
            });
            __mainWindow.RefreshMoneyBindings();
        }

        /// <summary>
        /// Fetches the owner's shop fee rate off the UI thread and applies it to the draft's
        /// default fee line. Nothing is queued without an authenticated API client. The client and
        /// vehicle id are read before the task starts. The lookup is bounded to 8 seconds and also
        /// stops with the window lifetime. A missing fee, a timeout or any other error ends the
        /// refresh; errors are only logged. draftGeneration lets the apply step ignore a result
        /// that arrives after a different draft has begun.
        /// </summary>
        internal static void QueueConfiguredShopServiceFeeRefreshForDraft(
            this MainWindow __mainWindow, long draftGeneration)
        {
            if (__mainWindow.api is null || !__mainWindow.api.IsAuthenticated)
            {
                return;
            }
            ITechApiClient client = __mainWindow.api;
            int? vehicleId = __mainWindow.selectedVehicle?.Id;
            _ = Task.Run(async () =>
            {
                try
                {
                    using var lookupTimeout = CancellationTokenSource.CreateLinkedTokenSource(__mainWindow.lifetime.Token);
                    lookupTimeout.CancelAfter(TimeSpan.FromSeconds(8));
                    client.SetPricingFleetAccount(__mainWindow.selectedFleetAccount?.Id);
                    var products = await client.GetServiceProductsAsync(
                        "shop_service_fee", vehicleId, lookupTimeout.Token);
                    ProductSummary? fee = products.FirstOrDefault(item => string.Equals(
                        item.Category, "shop_service_fee", StringComparison.OrdinalIgnoreCase));
                    if (fee is null)
                    {
                        return;
                    }
                    // Applying is marshalled to the dispatcher at Background priority, so the line
                    // and its bound properties are changed on the UI thread.
                    await __mainWindow.Dispatcher.InvokeAsync(
                        () => ApplyConfiguredShopServiceFeeToDraftLine(__mainWindow, fee, draftGeneration),
                        DispatcherPriority.Background);
                }
                catch (Exception ex)
                {
                    FileLogger.Warning(
                        "Configured shop service fee background refresh skipped. " +
                        $"Reason={ex.Message}");
                }
            });
        }

        /// <summary>
        /// Fills the owner rate into the draft's placeholder fee line. It stops when the draft
        /// generation no longer matches, when the order is closed, or when one-screen ordering is
        /// off. The generation is read with Interlocked.Read, which gives an atomic 64-bit read.
        /// The method also leaves alone any fee line that is no longer the untouched default: a
        /// non-zero price, persisted entered pricing or another product reference means the line
        /// was already changed, and it is kept as it is.
        /// </summary>
        internal static void ApplyConfiguredShopServiceFeeToDraftLine(
            this MainWindow __mainWindow,
            ProductSummary fee,
            long draftGeneration)
        {
            if (Interlocked.Read(in __mainWindow.oneScreenDraftGeneration) != draftGeneration ||
                __mainWindow.activeOrderClosed ||
                !__mainWindow.oneScreenOrderEnabled)
            {
                return;
            }

            InvoiceLine? line = __mainWindow.InvoiceLines.FirstOrDefault(InvoiceLinePolicy.IsShopServiceFeeLine);
            if (line is null ||
                line.UnitPrice != 0m ||
                line.PersistEnteredPricing ||
                !string.Equals(line.ProductReference, "default-shop-service-fee", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            decimal amount = Math.Max(0m, fee.Price);
            // The replacement values are gathered first and then copied field by field onto the
            // existing line object, so the same object stays in InvoiceLines. The line's key,
            // server id, name, quantity and category are not changed. Afterwards the reference is
            // the fee's id when it has one, so a second apply normally finds no default line to
            // change.
            var updated = new InvoiceLine
            {
                Key = line.Key,
                ServerItemId = line.ServerItemId,
                Name = "Shop Service Fee",
                ReceiptLabel = string.IsNullOrWhiteSpace(fee.ReceiptLabel) ? "Shop Service Fee" : fee.ReceiptLabel,
                Quantity = line.Quantity,
                UnitPrice = amount,
                Category = "fee",
                Taxable = fee.Taxable,
                PricingMode = "fee",
                PricingDetail = $"Automatic shop service fee · owner rate {amount:C}",
                StockItemId = fee.StockItemId > 0 ? fee.StockItemId : null,
                ProductReference = string.IsNullOrWhiteSpace(fee.Id) ? "default-shop-service-fee" : fee.Id
            };

            if (__mainWindow.InvoiceLines.IndexOf(line) < 0)
            {
                return;
            }
            // The revision comes first, then the field changes, then the refreshes. The server
            // update runs only for a positive order id and is not awaited. A draft without such an
            // id keeps the new price locally.
            long revision = __mainWindow.InvalidateInvoiceTotalsForMutation();
            line.StockItemId = updated.StockItemId;
            line.ProductReference = updated.ProductReference;
            line.ReceiptLabel = updated.ReceiptLabel;
            line.UnitPrice = updated.UnitPrice;
            line.Taxable = updated.Taxable;
            line.PricingMode = updated.PricingMode;
            line.PricingDetail = updated.PricingDetail;
            __mainWindow.RefreshMoneyBindings();
            __mainWindow.RefreshShell(false);
            if (__mainWindow.activeOrderId is > 0)
            {
                _ = __mainWindow.SyncInvoiceLineUpdateAsync(line, revision);
            }
        }

        /// <summary>
        /// Opens the one-time custom item overlay for the current product page. Flags left by a fee
        /// or skid plate overlay are reset, so submitting makes a plain custom line. The context
        /// shows the page header, or the humanized category when the header is blank. The page's
        /// screen is kept so SubmitCustomInvoiceItemAsync can return to it.
        /// </summary>
        internal static void ShowCustomInvoiceItemOverlay(this MainWindow __mainWindow)
        {
            if (!__mainWindow.HasActiveOrderOrOneScreenDraft() || __mainWindow.activeOrderClosed)
            {
                __mainWindow.FooterRight = "Open an active order before adding a custom item.";
                return;
            }

            __mainWindow.customInvoiceItemIsShopFee = false;
            __mainWindow.customInvoiceItemIsSkidPlateRemoval = false;
            __mainWindow.customInvoiceItemTaxable = true;
            __mainWindow.customInvoiceItemContext = string.IsNullOrWhiteSpace(__mainWindow.productPageHeader)
                ? InvoiceLinePolicy.HumanizeCategory(__mainWindow.productPageCategory)
                : __mainWindow.productPageHeader.Trim();
            __mainWindow.customInvoiceItemReturnScreen = __mainWindow.productPageScreen;
            __mainWindow.CustomInvoiceItemNameText = "";
            __mainWindow.CustomInvoiceItemQuantityText = "1";
            __mainWindow.CustomInvoiceItemPriceText = "";
            __mainWindow.CustomInvoiceItemMessage = "";
            __mainWindow.showCustomInvoiceItemOverlay = true;
            // Each bound overlay property is raised by name so the view reads the reset values.
            __mainWindow.OnPropertyChanged(nameof(__mainWindow.CustomInvoiceItemVisibility));
            __mainWindow.OnPropertyChanged(nameof(__mainWindow.CustomInvoiceItemContext));
            __mainWindow.OnPropertyChanged(nameof(__mainWindow.CustomInvoiceItemTotalText));
            __mainWindow.OnPropertyChanged(nameof(__mainWindow.CreateCustomServiceEntryVisibility));
            __mainWindow.OnPropertyChanged(nameof(__mainWindow.CreateCustomServiceEntryIsParent));
            __mainWindow.OnPropertyChanged(nameof(__mainWindow.CreateCustomServiceEntryPriceEnabled));
            __mainWindow.OnPropertyChanged(nameof(__mainWindow.CreateCustomServiceEntryNameText));
            __mainWindow.OnPropertyChanged(nameof(__mainWindow.CreateCustomServiceEntryPriceText));
            __mainWindow.OnPropertyChanged(nameof(__mainWindow.CreateCustomServiceEntryMessage));
            __mainWindow.OnPropertyChanged(nameof(__mainWindow.CreateCustomServiceEntryContext));
            __mainWindow.RefreshShell();
            // Focus is queued at ContextIdle so it runs after the overlay has been made visible
            // and laid out.
            __mainWindow.Dispatcher.BeginInvoke(new Action(() =>
            {
                __mainWindow.CustomInvoiceItemNameBox?.Focus();
                System.Windows.Input.Keyboard.Focus(__mainWindow.CustomInvoiceItemNameBox);
            }), DispatcherPriority.ContextIdle);
        }

        /// <summary>
        /// Prepares the product page fields from a configured service card and opens the overlay,
        /// stopping if the overlay did not open. Taxability and price are set only after
        /// ShowCustomInvoiceItemOverlay, because that method resets taxability to true. The price
        /// is clamped to 0 and written with two decimals in the invariant culture, so 49.5 shows as
        /// 49.50 and -3 as 0.00.
        /// </summary>
        internal static void ShowCustomInvoiceItemOverlayForService(
            this MainWindow __mainWindow,
            ActionCard service)
        {
            __mainWindow.productPageScreen = "services";
            __mainWindow.productPageHeader = string.IsNullOrWhiteSpace(service.Title)
                ? "Custom service"
                : service.Title.Trim();
            __mainWindow.productPageTitle = __mainWindow.productPageHeader;
            __mainWindow.productPageSubtitle = service.Subtitle;
            __mainWindow.productPageItemId = "custom-invoice-item";
            __mainWindow.productPageCategory = MainWindow.NormalizeServiceCategory(service.Id);
            __mainWindow.ShowCustomInvoiceItemOverlay();
            if (!__mainWindow.showCustomInvoiceItemOverlay)
            {
                return;
            }

            __mainWindow.customInvoiceItemTaxable = service.DirectItemTaxable;
            __mainWindow.CustomInvoiceItemPriceText = Math.Max(0m, service.DirectItemPrice)
                .ToString("0.00", CultureInfo.InvariantCulture);
            __mainWindow.CustomInvoiceItemMessage =
                "Enter the custom item name. The Owner-configured rate is prefilled and remains editable on the invoice.";
        }

        /// <summary>
        /// Adds a configured service at its owner rate, with no overlay. The name is the first
        /// non-blank of the default title, the card title, the humanized category and "Custom
        /// service". The line goes in the custom category with a product reference of
        /// "custom-service-root-" plus the normalized card id. AddInvoiceLineAsync's result is not
        /// used, so success is judged by the line count growing. Only then does the footer confirm
        /// and the service list reopen.
        /// </summary>
        internal static async Task AddConfiguredCustomServiceAsync(
            this MainWindow __mainWindow,
            ActionCard service)
        {
            if (!__mainWindow.HasActiveOrderOrOneScreenDraft() || __mainWindow.activeOrderClosed)
            {
                __mainWindow.FooterRight = "Open an active order before adding this service.";
                return;
            }
            string category = MainWindow.NormalizeServiceCategory(service.Id);
            string name = MainWindow.FirstNonBlank(
                service.DefaultTitle,
                service.Title,
                InvoiceLinePolicy.HumanizeCategory(category),
                "Custom service");
            decimal unitPrice = Math.Max(0m, service.DirectItemPrice);
            int priorLineCount = __mainWindow.InvoiceLines.Count;
            await __mainWindow.AddInvoiceLineAsync(
                name,
                decimal.One,
                unitPrice,
                "custom",
                service.DirectItemTaxable,
                $"Store service · Owner rate {unitPrice:C}",
                "configured-custom-service",
                pricingMode: "custom",
                allowMultipleInCategory: true,
                productReference: "custom-service-root-" + category);
            if (__mainWindow.InvoiceLines.Count <= priorLineCount)
            {
                return;
            }
            __mainWindow.FooterRight =
                $"{name} added at the Owner-configured rate. Select the invoice line to change it.";
            __mainWindow.ShowServiceSelection();
        }

        /// <summary>
        /// Opens the overlay preset for a shop fee, with the name filled in, quantity 1 and a blank
        /// price. The flags set here decide the category, pricing mode and references at submit
        /// time. Focus goes to the price box because the name is already filled.
        /// </summary>
        internal static void ShowShopServiceFeeOverlay(this MainWindow __mainWindow)
        {
            if (!__mainWindow.HasActiveOrderOrOneScreenDraft() || __mainWindow.activeOrderClosed)
            {
                __mainWindow.FooterRight = "Open an editable order or quote before adding a shop service fee.";
                return;
            }
            if (__mainWindow.InvoiceLines.Any(InvoiceLinePolicy.IsShopServiceFeeLine))
            {
                __mainWindow.FooterRight =
                    "Shop Service Fee is already on this invoice. Select the existing line to change or delete it.";
                return;
            }

            __mainWindow.customInvoiceItemIsShopFee = true;
            __mainWindow.customInvoiceItemIsSkidPlateRemoval = false;
            __mainWindow.customInvoiceItemContext = "Shop service fee";
            __mainWindow.customInvoiceItemReturnScreen = "services";
            __mainWindow.CustomInvoiceItemNameText = "Shop Service Fee";
            __mainWindow.CustomInvoiceItemQuantityText = "1";
            __mainWindow.CustomInvoiceItemPriceText = "";
            __mainWindow.CustomInvoiceItemMessage = "Enter the fee amount for this invoice.";
            __mainWindow.showCustomInvoiceItemOverlay = true;
            __mainWindow.OnPropertyChanged(nameof(__mainWindow.CustomInvoiceItemVisibility));
            __mainWindow.OnPropertyChanged(nameof(__mainWindow.CustomInvoiceItemContext));
            __mainWindow.OnPropertyChanged(nameof(__mainWindow.CustomInvoiceItemTotalText));
            __mainWindow.RefreshShell();
            __mainWindow.Dispatcher.BeginInvoke(new Action(() =>
            {
                __mainWindow.CustomInvoiceItemPriceBox?.Focus();
                System.Windows.Input.Keyboard.Focus(__mainWindow.CustomInvoiceItemPriceBox);
            }), DispatcherPriority.ContextIdle);
        }

        /// <summary>
        /// Same preset as the shop fee overlay, but for skid plate removal. Both fee flags are set
        /// explicitly so only one of them is ever on.
        /// </summary>
        internal static void ShowSkidPlateRemovalOverlay(this MainWindow __mainWindow)
        {
            if (!__mainWindow.HasActiveOrderOrOneScreenDraft() || __mainWindow.activeOrderClosed)
            {
                __mainWindow.FooterRight = "Open an editable order or quote before adding Skid Plate Removal.";
                return;
            }
            if (__mainWindow.InvoiceLines.Any(InvoiceLinePolicy.IsSkidPlateRemovalLine))
            {
                __mainWindow.FooterRight =
                    "Skid Plate Removal is already on this invoice. Select the existing line to change or delete it.";
                return;
            }

            __mainWindow.customInvoiceItemIsShopFee = false;
            __mainWindow.customInvoiceItemIsSkidPlateRemoval = true;
            __mainWindow.customInvoiceItemContext = "Skid plate removal";
            __mainWindow.customInvoiceItemReturnScreen = "services";
            __mainWindow.CustomInvoiceItemNameText = "Skid Plate Removal";
            __mainWindow.CustomInvoiceItemQuantityText = "1";
            __mainWindow.CustomInvoiceItemPriceText = "";
            __mainWindow.CustomInvoiceItemMessage = "Enter the skid plate removal amount for this invoice.";
            __mainWindow.showCustomInvoiceItemOverlay = true;
            __mainWindow.OnPropertyChanged(nameof(__mainWindow.CustomInvoiceItemVisibility));
            __mainWindow.OnPropertyChanged(nameof(__mainWindow.CustomInvoiceItemContext));
            __mainWindow.OnPropertyChanged(nameof(__mainWindow.CustomInvoiceItemTotalText));
            __mainWindow.RefreshShell();
            __mainWindow.Dispatcher.BeginInvoke(new Action(() =>
            {
                __mainWindow.CustomInvoiceItemPriceBox?.Focus();
                System.Windows.Input.Keyboard.Focus(__mainWindow.CustomInvoiceItemPriceBox);
            }), DispatcherPriority.ContextIdle);
        }

        /// <summary>
        /// Closing clears the fee flags and resets taxability, so the next plain custom item does
        /// not inherit them. The typed text stays and is reset the next time an overlay opens.
        /// </summary>
        internal static void CloseCustomInvoiceItemOverlay(this MainWindow __mainWindow)
        {
            __mainWindow.showCustomInvoiceItemOverlay = false;
            __mainWindow.CustomInvoiceItemMessage = "";
            __mainWindow.customInvoiceItemIsShopFee = false;
            __mainWindow.customInvoiceItemIsSkidPlateRemoval = false;
            __mainWindow.customInvoiceItemTaxable = true;
            __mainWindow.OnPropertyChanged(nameof(__mainWindow.CustomInvoiceItemVisibility));
            __mainWindow.RefreshShell();
        }

        /// <summary>
        /// Validates the overlay entries and adds them as a single line. The ends of the name are
        /// trimmed and runs of spaces collapse to one, so "  Brake   flush " becomes "Brake flush".
        /// Only spaces are collapsed inside the name, not tabs. After this the name must be 2 to
        /// 180 characters long.
        /// </summary>
        internal static async Task SubmitCustomInvoiceItemAsync(this MainWindow __mainWindow)
        {
            string name = string.Join(
                " ",
                __mainWindow.CustomInvoiceItemNameText.Trim().Split(
                    [' '],
                    StringSplitOptions.RemoveEmptyEntries));

            if (name.Length < 2)
            {
                __mainWindow.CustomInvoiceItemMessage = "Enter a custom item name.";
                return;
            }

            if (name.Length > 180)
            {
                __mainWindow.CustomInvoiceItemMessage = "Keep the custom item name to 180 characters or fewer.";
                return;
            }

            // Numbers are read with the invariant culture and NumberStyles.Number, so "1,000"
            // reads as 1000 and a currency sign fails. The quantity must be above 0 and at most
            // 100,000. The unit price may be 0 and at most 1,000,000.
            if (!TryReadPositiveDecimal(__mainWindow.CustomInvoiceItemQuantityText, out decimal quantity) ||
                quantity > 100_000m)
            {
                __mainWindow.CustomInvoiceItemMessage = "Enter a quantity greater than 0 and no more than 100,000.";
                return;
            }

            if (!TryReadNonNegativeDecimal(__mainWindow.CustomInvoiceItemPriceText, out decimal unitPrice) ||
                unitPrice > 1_000_000m)
            {
                __mainWindow.CustomInvoiceItemMessage = "Enter a unit price from $0.00 to $1,000,000.00.";
                return;
            }

            // The fee flags are read before the overlay state is reset. The single-line checks run
            // again because the lines may have changed while the overlay was open.
            bool selectedPackageIsShopFee = __mainWindow.customInvoiceItemIsShopFee;
            bool selectedPackageIsSkidPlateRemoval = __mainWindow.customInvoiceItemIsSkidPlateRemoval;
            bool taxable = __mainWindow.customInvoiceItemTaxable;
            if (selectedPackageIsShopFee &&
                __mainWindow.InvoiceLines.Any(InvoiceLinePolicy.IsShopServiceFeeLine))
            {
                __mainWindow.CustomInvoiceItemMessage =
                    "Shop Service Fee is already on this invoice. Change or delete the existing line instead.";
                return;
            }

            if (selectedPackageIsSkidPlateRemoval &&
                __mainWindow.InvoiceLines.Any(InvoiceLinePolicy.IsSkidPlateRemovalLine))
            {
                __mainWindow.CustomInvoiceItemMessage =
                    "Skid Plate Removal is already on this invoice. Change or delete the existing line instead.";
                return;
            }

            // The context and return screen are captured before the overlay state is cleared, and
            // the overlay closes before the add is awaited.
            string context = __mainWindow.CustomInvoiceItemContext;
            string returnScreen = __mainWindow.customInvoiceItemReturnScreen;
            __mainWindow.showCustomInvoiceItemOverlay = false;
            __mainWindow.CustomInvoiceItemMessage = "";
            __mainWindow.OnPropertyChanged(nameof(__mainWindow.CustomInvoiceItemVisibility));
            __mainWindow.customInvoiceItemIsShopFee = false;
            __mainWindow.customInvoiceItemIsSkidPlateRemoval = false;
            __mainWindow.customInvoiceItemTaxable = true;
            // The flags choose the category, pricing mode and references. Mind the argument
            // positions below. The local productReference ("shop-service-fee",
            // "skid-plate-removal" or "custom-item") fills the telemetryPrefix parameter.
            // productIdentifier becomes the line's ProductReference, and it is empty for a plain
            // custom item.
            string category = selectedPackageIsShopFee ? "fee"
                : selectedPackageIsSkidPlateRemoval ? "skid_plate_removal"
                : "custom";
            string pricingMode = selectedPackageIsShopFee || selectedPackageIsSkidPlateRemoval ? "fee" : "custom";
            string productReference = selectedPackageIsShopFee ? "shop-service-fee"
                : selectedPackageIsSkidPlateRemoval ? "skid-plate-removal"
                : "custom-item";
            string productIdentifier = selectedPackageIsShopFee ? "default-shop-service-fee"
                : selectedPackageIsSkidPlateRemoval ? "default-skid-plate-removal"
                : string.Empty;
            // For example, quantity 2 at $15.00 gives a detail ending in "2 x $15.00", and 2.5
            // prints as 2.5 because 0.## drops trailing zeros. The currency part follows the
            // current culture.
            string pricingDetail = selectedPackageIsSkidPlateRemoval
                ? $"Optional skid plate removal fee · {quantity:0.##} x {unitPrice:C}"
                : $"One-time item · {context} · {quantity:0.##} x {unitPrice:C}";
            await __mainWindow.AddInvoiceLineAsync(
                name,
                quantity,
                unitPrice,
                category,
                taxable,
                pricingDetail,
                productReference,
                pricingMode: pricingMode,
                allowMultipleInCategory: true,
                productReference: productIdentifier);
            __mainWindow.FooterRight = $"{name} added only to this invoice.";

            // After adding, the user returns to where the overlay was opened. Oil product pages
            // move on to filter products. Filter pages go to payment during a quick sale and to
            // services otherwise. Any unlisted screen re-renders its product page.
            switch (returnScreen)
            {
                case "services":
                    __mainWindow.ShowServiceSelection();
                    break;
                case "oil-products":
                    await __mainWindow.LoadFilterProductsAsync("custom-item");
                    break;
                case "filter-products":
                    if (__mainWindow.isQuickSaleFlow)
                    {
                        __mainWindow.ShowPayment(refreshTotals: true);
                    }
                    else
                    {
                        __mainWindow.ShowServiceSelection();
                    }
                    break;
                case "service-products":
                    __mainWindow.ShowServiceSelection();
                    break;
                default:
                    __mainWindow.RenderCurrentProductPage(showImmediately: true);
                    break;
            }
        }

        /// <summary>
        /// Asks for the price of an item that has none before it goes on the invoice. Oil opens in
        /// base-plus-extra pricing. The result is null when the prompt is cancelled. The catalog
        /// editors pass priceRequired: a price above $0.00 is then required (oil filters may stay
        /// $0.00 when included free), the prompt opens as management pricing filled from the
        /// product, and allowStockEdit adds the on-hand quantity (stock only for oil packages,
        /// whose prices live in the Oil Price Book).
        /// </summary>
        internal static async Task<PricePromptResult?> ShowMissingPricePromptAsync(
            this MainWindow __mainWindow,
            string name,
            decimal qty,
            string category,
            ProductSummary? product,
            bool priceRequired = false,
            bool allowStockEdit = false,
            bool defaultMetric = true,
            string title = "Price required",
            string detail = "Enter the price to add this item to the invoice.",
            bool active = true,
            bool saveNow = false)
        {
            // A prompt still open from an earlier request is cancelled, so its caller is not left waiting.
            __mainWindow.ResolvePricePrompt(null);
            // The prompt's mode flags come from the normalized category: oil or engine_oil counts
            // as oil, and oil_filter as a filter. Zero is allowed unless a price is required, and
            // always allowed for filters. Stock-only mode needs both stock editing and oil.
            var normalizedCategory = MainWindow.NormalizeServiceCategory(category);
            __mainWindow.pricePromptIsOil = normalizedCategory is "oil" or "engine_oil";
            __mainWindow.pricePromptIsOilFilter = normalizedCategory == "oil_filter";
            __mainWindow.pricePromptAllowsZero = !priceRequired || __mainWindow.pricePromptIsOilFilter;
            __mainWindow.pricePromptIsManagementPricing = priceRequired;
            __mainWindow.pricePromptManagesStock = allowStockEdit;
            __mainWindow.pricePromptStockOnly = allowStockEdit && __mainWindow.pricePromptIsOil;
            __mainWindow.pricePromptProduct = product;
            // Oil opens in metric (base-plus-extra) mode unless defaultMetric is false. Everything
            // else uses straight pricing.
            __mainWindow.pricePromptMode = __mainWindow.pricePromptIsOil && defaultMetric ? "metric" : "straight";
            // Only an editor shows the product's saved values; a missing price starts blank.
            var saved = priceRequired ? product : null;
            __mainWindow.PricePromptPriceLocked = saved?.PriceLocked ?? false;
            __mainWindow.PricePromptTitle = title;
            __mainWindow.PricePromptSubtitle = detail;
            __mainWindow.PricePromptProductText = name;
            __mainWindow.PricePromptQtyText = qty.ToString("0.##", CultureInfo.InvariantCulture);
            __mainWindow.PricePromptPriceText = saved?.Price.ToString("0.00", CultureInfo.InvariantCulture) ?? "";
            // Base quarts show the product's value even for a missing price, defaulting to 5. The
            // other price fields are blank unless an editor passed the product.
            __mainWindow.PricePromptBaseQtyText = (product?.BaseQuarts ?? 5m).ToString("0.##", CultureInfo.InvariantCulture);
            __mainWindow.PricePromptBasePriceText = saved?.BasePrice?.ToString("0.00", CultureInfo.InvariantCulture) ?? "";
            __mainWindow.PricePromptExtraPriceText = saved?.ExtraQuartPrice?.ToString("0.00", CultureInfo.InvariantCulture) ?? "";
            __mainWindow.PricePromptStockQuantityText = saved?.StockQuantity.ToString("0.##", CultureInfo.InvariantCulture) ?? "";
            __mainWindow.PricePromptTaxable = product?.Taxable ?? true;
            __mainWindow.PricePromptActive = active;
            __mainWindow.PricePromptActionText = saveNow ? "Save" : "Add Item";
            // The pending answer lives in pricePromptSource. ResolvePricePrompt completes it: from
            // SavePricePrompt with a result, or with null, as a new prompt does for an older one.
            // Focus is queued at Input priority so it lands after the bindings refresh.
            var source = new TaskCompletionSource<PricePromptResult>();
            __mainWindow.pricePromptSource = source;
            __mainWindow.RefreshPricePromptBindings();
            _ = __mainWindow.Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(__mainWindow.FocusPricePromptInitialField));
            return await source.Task;
        }

        /// <summary>
        /// Picks the first field to focus: stock quantity in stock-only mode, base price for metric
        /// oil, and unit price otherwise. When that box is not available it falls back to the
        /// quantity box, and with no box at all nothing is focused. The text is selected so typing
        /// replaces it.
        /// </summary>
        internal static void FocusPricePromptInitialField(this MainWindow __mainWindow)
        {
            if (__mainWindow.pricePromptStockOnly)
            {
                __mainWindow.PricePromptStockQuantityBox?.Focus();
                __mainWindow.PricePromptStockQuantityBox?.SelectAll();
                System.Windows.Input.Keyboard.Focus(__mainWindow.PricePromptStockQuantityBox);
                return;
            }

            TextBox? target = __mainWindow.pricePromptIsOil && __mainWindow.pricePromptMode == "metric"
                ? __mainWindow.PricePromptBasePriceBox
                : __mainWindow.PricePromptUnitPriceBox;
            target ??= __mainWindow.PricePromptQtyBox;
            if (target is null)
            {
                return;
            }

            target.Focus();
            target.SelectAll();
            System.Windows.Input.Keyboard.Focus(target);
        }

        /// <summary>
        /// The source is cleared and the bindings refreshed before completion. Code resumed by
        /// TrySetResult therefore sees no prompt pending and can open a new one. TrySetResult does
        /// nothing on a task that is already completed. With no pending prompt, the call only
        /// refreshes the bindings.
        /// </summary>
        internal static void ResolvePricePrompt(this MainWindow __mainWindow, PricePromptResult? result)
        {
            var completion = __mainWindow.pricePromptSource;
            __mainWindow.pricePromptSource = null;
            __mainWindow.RefreshPricePromptBindings();
            completion?.TrySetResult(result);
        }

        /// <summary>
        /// Validates the prompt and completes it. On bad input a footer message is shown and the
        /// prompt stays open. Stock-only mode reads just the stock count, from -1,000,000 to
        /// 1,000,000. It returns the product's saved pricing unchanged, with quantity 1, Active
        /// true and the new count. Its mode is metric for a base_plus_extra or metric product, and
        /// straight otherwise.
        /// </summary>
        internal static void SavePricePrompt(this MainWindow __mainWindow)
        {
            if (__mainWindow.pricePromptStockOnly)
            {
                if (!decimal.TryParse(
                        __mainWindow.PricePromptStockQuantityText,
                        NumberStyles.Number,
                        CultureInfo.InvariantCulture,
                        out decimal stockQuantity) ||
                    stockQuantity < -1_000_000m ||
                    stockQuantity > 1_000_000m)
                {
                    __mainWindow.FooterRight = "Enter a current stock quantity between -1,000,000 and 1,000,000.";
                    return;
                }

                ProductSummary? product = __mainWindow.pricePromptProduct;
                string stockMode = string.Equals(product?.PricingMode, "base_plus_extra", StringComparison.OrdinalIgnoreCase) ||
                                   string.Equals(product?.PricingMode, "metric", StringComparison.OrdinalIgnoreCase)
                    ? "metric" : "straight";
                __mainWindow.ResolvePricePrompt(new PricePromptResult(
                    decimal.One,
                    product?.Price ?? 0m,
                    product?.Taxable ?? true,
                    stockMode,
                    product?.PricingDetail ?? "",
                    product?.BaseQuarts,
                    product?.BasePrice,
                    product?.ExtraQuartPrice,
                    true,
                    stockQuantity,
                    product?.PriceLocked ?? false));
                return;
            }

            // Every remaining mode needs a quantity above 0 before anything else is read.
            if (!TryReadPositiveDecimal(__mainWindow.PricePromptQtyText, out decimal qty))
            {
                __mainWindow.FooterRight = "Enter a valid quantity.";
                return;
            }

            // The stock count is validated only when the prompt manages stock; otherwise 0 is
            // returned with the result.
            decimal stockQuantityToSave = 0m;
            if (__mainWindow.pricePromptManagesStock &&
                (!decimal.TryParse(
                     __mainWindow.PricePromptStockQuantityText,
                     NumberStyles.Number,
                     CultureInfo.InvariantCulture,
                     out stockQuantityToSave) ||
                 stockQuantityToSave < -1_000_000m ||
                 stockQuantityToSave > 1_000_000m))
            {
                __mainWindow.FooterRight = "Enter a current stock quantity between -1,000,000 and 1,000,000.";
                return;
            }

            // Metric pricing needs base quarts above 0 and base and extra prices of 0 or more. The
            // unit price comes from OrderWorkflowMath.BasePlusExtraUnitPrice for the entered
            // quantity. For $40.00, 5 qt and $8.00, the detail reads "Metric: $40.00 up to 5 qt +
            // $8.00/extra qt".
            if (__mainWindow.pricePromptIsOil && __mainWindow.pricePromptMode == "metric")
            {
                if (!TryReadPositiveDecimal(__mainWindow.PricePromptBaseQtyText, out decimal baseQty) ||
                    !TryReadNonNegativeDecimal(__mainWindow.PricePromptBasePriceText, out decimal basePrice) ||
                    !TryReadNonNegativeDecimal(__mainWindow.PricePromptExtraPriceText, out decimal extraPrice))
                {
                    __mainWindow.FooterRight = "Enter base quarts and base/extra prices of $0.00 or greater.";
                    return;
                }

                decimal metricUnitPrice = OrderWorkflowMath.BasePlusExtraUnitPrice(qty, baseQty, basePrice, extraPrice);
                string detail = $"Metric: {basePrice:C} up to {baseQty:0.##} qt + {extraPrice:C}/extra qt";
                __mainWindow.ResolvePricePrompt(new PricePromptResult(
                    qty, metricUnitPrice, __mainWindow.PricePromptTaxable, "metric", detail, baseQty, basePrice, extraPrice,
                    __mainWindow.PricePromptActive, stockQuantityToSave, __mainWindow.PricePromptPriceLocked));
                return;
            }

            // Straight and unit pricing accept 0 only when the prompt allows it; otherwise the
            // price must be above 0. Oil results use mode straight and a per-quart detail such as
            // "4.5 qt x $7.00/qt". Other items use mode unit and a detail such as "2 x $3.50".
            bool zeroPriceAllowed = __mainWindow.pricePromptAllowsZero;
            if (!(zeroPriceAllowed
                ? TryReadNonNegativeDecimal(__mainWindow.PricePromptPriceText, out decimal unitPrice)
                : TryReadPositiveDecimal(__mainWindow.PricePromptPriceText, out unitPrice)))
            {
                __mainWindow.FooterRight = zeroPriceAllowed
                    ? __mainWindow.pricePromptIsOilFilter
                        ? "Enter an oil filter upgrade surcharge of $0.00 or greater."
                        : "Enter a product price of $0.00 or greater."
                    : "Enter a valid price.";
                return;
            }

            string pricingDetail = __mainWindow.pricePromptIsOil
                ? $"{qty:0.##} qt x {unitPrice:C}/qt"
                : $"{qty:0.##} x {unitPrice:C}";
            __mainWindow.ResolvePricePrompt(new PricePromptResult(
                qty, unitPrice, __mainWindow.PricePromptTaxable, __mainWindow.pricePromptIsOil ? "straight" : "unit", pricingDetail,
                Active: __mainWindow.PricePromptActive,
                StockQuantity: stockQuantityToSave,
                PriceLocked: __mainWindow.PricePromptPriceLocked));
        }

        /// <summary>
        /// Builds the live explanation under the prompt from the current text, falling back to
        /// guidance when a field does not parse. It uses the same parsing and zero rules as
        /// SavePricePrompt, so the preview agrees with what saving accepts.
        /// </summary>
        internal static string BuildPricePromptCalculationText(this MainWindow __mainWindow)
        {
            if (__mainWindow.pricePromptStockOnly)
            {
                string stockText = decimal.TryParse(
                        __mainWindow.PricePromptStockQuantityText, NumberStyles.Number,
                        CultureInfo.InvariantCulture, out decimal stockQuantity)
                    ? stockQuantity.ToString("0.##", CultureInfo.InvariantCulture)
                    : "the entered";
                return "Package stock: save " + stockText + " unit(s) on hand. Checkout oil pricing remains in the single Oil Price Book.";
            }

            string qtyText = TryReadPositiveDecimal(__mainWindow.PricePromptQtyText, out decimal q)
                ? q.ToString("0.##", CultureInfo.InvariantCulture)
                : "the entered quantity";

            if (__mainWindow.pricePromptIsOil && __mainWindow.pricePromptMode == "metric")
            {
                if (!TryReadPositiveDecimal(__mainWindow.PricePromptBaseQtyText, out decimal baseQty) ||
                    !TryReadNonNegativeDecimal(__mainWindow.PricePromptBasePriceText, out decimal basePrice) ||
                    !TryReadNonNegativeDecimal(__mainWindow.PricePromptExtraPriceText, out decimal extraPrice) ||
                    !TryReadPositiveDecimal(__mainWindow.PricePromptQtyText, out q))
                {
                    return "Metric pricing: charge one base oil change price up to the base quart amount, then add the extra-per-quart amount for anything above it.";
                }

                // For example, 7 qt entered with 5 base quarts shows 2 qt of extra oil, and an
                // entry at or under the base shows 0. The total itself comes from
                // OrderWorkflowMath.BasePlusExtraTotal.
                decimal extraQty = Math.Max(0m, q - baseQty);
                decimal total = OrderWorkflowMath.BasePlusExtraTotal(q, baseQty, basePrice, extraPrice);
                return $"Metric pricing: {basePrice:C} covers up to {baseQty:0.##} qt. Extra oil: {extraQty:0.##} qt x {extraPrice:C} = {total:C} total.";
            }

            // With no valid price, the text explains the calculation for that kind of item
            // instead.
            if (!(__mainWindow.pricePromptAllowsZero
                ? TryReadNonNegativeDecimal(__mainWindow.PricePromptPriceText, out decimal unitPrice)
                : TryReadPositiveDecimal(__mainWindow.PricePromptPriceText, out unitPrice)))
            {
                return __mainWindow.pricePromptIsOil
                    ? "Straight pricing: " + qtyText + " qt x price per qt. Enter the per-quart price to calculate the total."
                    : __mainWindow.pricePromptIsOilFilter
                        ? "Oil filter upgrade pricing: " + qtyText + " x surcharge. Enter $0.00 when the filter is included."
                    : "Unit pricing: " + qtyText + " x unit price. Enter $0.00 when the product is intentionally free.";
            }

            // An invalid quantity previews as 1, so quantity "abc" at $10.00 reads "Unit pricing:
            // 1 x $10.00 = $10.00 total." A zero price gets its own wording for filters and for
            // other items.
            decimal previewQuantity = TryReadPositiveDecimal(__mainWindow.PricePromptQtyText, out decimal parsedQ) ? parsedQ : decimal.One;
            decimal previewTotal = previewQuantity * unitPrice;
            return __mainWindow.pricePromptIsOil
                ? $"Straight pricing: {previewQuantity:0.##} qt x {unitPrice:C} per qt = {previewTotal:C} total."
                : __mainWindow.pricePromptIsOilFilter && unitPrice == 0m
                    ? "Oil filter upgrade pricing: included with the oil service; no surcharge."
                : unitPrice == 0m
                    ? "Unit pricing: configured as free ($0.00)."
                    : $"Unit pricing: {previewQuantity:0.##} x {unitPrice:C} = {previewTotal:C} total.";
        }

        internal static void RefreshPricePromptCalculatedFields(this MainWindow __mainWindow)
        {
            __mainWindow.OnPropertyChanged(nameof(__mainWindow.PricePromptCalculationText));
        }

        /// <summary>
        /// Raises every prompt-bound property. It is called when a prompt opens and when it is
        /// resolved, so visibility, labels, button styles and fields all match the new state.
        /// </summary>
        internal static void RefreshPricePromptBindings(this MainWindow __mainWindow)
        {
            __mainWindow.OnPropertyChanged(nameof(__mainWindow.PricePromptVisibility));
            __mainWindow.OnPropertyChanged(nameof(__mainWindow.PricePromptOilVisibility));
            __mainWindow.OnPropertyChanged(nameof(__mainWindow.PricePromptPricingVisibility));
            __mainWindow.OnPropertyChanged(nameof(__mainWindow.PricePromptActiveVisibility));
            __mainWindow.OnPropertyChanged(nameof(__mainWindow.PricePromptStockVisibility));
            __mainWindow.OnPropertyChanged(nameof(__mainWindow.PricePromptStockLockVisibility));
            __mainWindow.OnPropertyChanged(nameof(__mainWindow.PricePromptStockColumnSpan));
            __mainWindow.OnPropertyChanged(nameof(__mainWindow.PricePromptEyebrow));
            __mainWindow.OnPropertyChanged(nameof(__mainWindow.PricePromptMetricVisibility));
            __mainWindow.OnPropertyChanged(nameof(__mainWindow.PricePromptStraightVisibility));
            __mainWindow.OnPropertyChanged(nameof(__mainWindow.PricePromptTitle));
            __mainWindow.OnPropertyChanged(nameof(__mainWindow.PricePromptSubtitle));
            __mainWindow.OnPropertyChanged(nameof(__mainWindow.PricePromptProductText));
            __mainWindow.OnPropertyChanged(nameof(__mainWindow.PricePromptActionText));
            __mainWindow.OnPropertyChanged(nameof(__mainWindow.PricePromptQtyLabel));
            __mainWindow.OnPropertyChanged(nameof(__mainWindow.PricePromptPriceLabel));
            __mainWindow.OnPropertyChanged(nameof(__mainWindow.PricePromptMetricButtonText));
            __mainWindow.OnPropertyChanged(nameof(__mainWindow.PricePromptStraightButtonText));
            __mainWindow.OnPropertyChanged(nameof(__mainWindow.PricePromptMetricButtonBackground));
            __mainWindow.OnPropertyChanged(nameof(__mainWindow.PricePromptStraightButtonBackground));
            __mainWindow.OnPropertyChanged(nameof(__mainWindow.PricePromptMetricButtonForeground));
            __mainWindow.OnPropertyChanged(nameof(__mainWindow.PricePromptStraightButtonForeground));
            __mainWindow.OnPropertyChanged(nameof(__mainWindow.PricePromptMetricButtonBorder));
            __mainWindow.OnPropertyChanged(nameof(__mainWindow.PricePromptStraightButtonBorder));
            __mainWindow.OnPropertyChanged(nameof(__mainWindow.PricePromptQuantityReadOnly));
            __mainWindow.OnPropertyChanged(nameof(__mainWindow.PricePromptCalculationText));
            __mainWindow.OnPropertyChanged(nameof(__mainWindow.PricePromptTaxable));
            __mainWindow.OnPropertyChanged(nameof(__mainWindow.PricePromptActive));
            __mainWindow.OnPropertyChanged(nameof(__mainWindow.PricePromptPriceLocked));
            __mainWindow.OnPropertyChanged(nameof(__mainWindow.PricePromptStockQuantityText));
        }

        /// <summary>
        /// Parses with the invariant culture and NumberStyles.Number, which allows surrounding
        /// spaces, a leading sign, thousands separators and a decimal point, but no currency sign.
        /// Returns true only above 0, so "0" and "-2" fail. result still holds the parsed value
        /// when only the sign check fails.
        /// </summary>
        internal static bool TryReadPositiveDecimal(string value, out decimal result)
        {
            return decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out result) && result > 0m;
        }

        /// <summary>
        /// Same parsing, except that 0 passes here; negatives still fail.
        /// </summary>
        internal static bool TryReadNonNegativeDecimal(string value, out decimal result)
        {
            return decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out result) && result >= 0m;
        }

        /// <summary>
        /// Shows the Replace/Keep both/Cancel overlay and returns a task that completes when
        /// ResolveDuplicateChoice is called. A visible busy indicator is hidden while the user
        /// decides. It comes back afterwards only when the choice is not Cancel and
        /// busyOperationGeneration is unchanged. An operation that started or finished in the
        /// meantime therefore keeps its own busy state.
        /// </summary>
        internal static Task<DuplicateChoice> ShowDuplicateChoiceAsync(
            this MainWindow __mainWindow,
            string category,
            string existingName,
            string newName)
        {
            __mainWindow.ChoiceEyebrow = "ALREADY ADDED";
            __mainWindow.ChoiceTitle = "Replace or keep both?";
            __mainWindow.ChoiceSubtitle =
                $"This order already has an item in {InvoiceLinePolicy.HumanizeCategory(category)}. Choose what should happen before adding the new selection.";
            __mainWindow.ChoiceExistingText = existingName;
            __mainWindow.ChoiceNewText = newName;
            bool resumeBusyAfterChoice = __mainWindow.isBusy;
            int hiddenBusyGeneration = __mainWindow.busyOperationGeneration;
            if (resumeBusyAfterChoice)
            {
                __mainWindow.isBusy = false;
                __mainWindow.OnPropertyChanged(nameof(__mainWindow.BusyVisibility));
            }
            var completion = new TaskCompletionSource<DuplicateChoice>();
            __mainWindow.duplicateChoiceSource = completion;
            __mainWindow.OnPropertyChanged(nameof(__mainWindow.ChoiceOverlayVisibility));
            __mainWindow.RefreshShell();
            return CompleteAsync();

            // The overlay is set up synchronously before this inner task is returned. Only the
            // wait and the busy restore run in this local function.
            async Task<DuplicateChoice> CompleteAsync()
            {
                DuplicateChoice result = await completion.Task;
                if (resumeBusyAfterChoice && result != DuplicateChoice.Cancel &&
                    hiddenBusyGeneration == __mainWindow.busyOperationGeneration)
                {
                    __mainWindow.isBusy = true;
                    __mainWindow.OnPropertyChanged(nameof(__mainWindow.BusyVisibility));
                }
                return result;
            }
        }

        /// <summary>
        /// Clears the pending source and hides the overlay before completing. A second call then
        /// finds no pending choice and only refreshes the visibility.
        /// </summary>
        internal static void ResolveDuplicateChoice(this MainWindow __mainWindow, DuplicateChoice choice)
        {
            var completion = __mainWindow.duplicateChoiceSource;
            __mainWindow.duplicateChoiceSource = null;
            __mainWindow.OnPropertyChanged(nameof(__mainWindow.ChoiceOverlayVisibility));
            completion?.TrySetResult(choice);
        }

        /// <summary>
        /// A synchronous local add, with no duplicate or fee checks, no revision and no server
        /// call. Only name, quantity, price and category are set.
        /// </summary>
        internal static void AddInvoiceLine(
            this MainWindow __mainWindow,
            string name,
            decimal qty,
            decimal price,
            string category = "")
        {
            __mainWindow.InsertInvoiceLineAtTop(
                new InvoiceLine { Name = name, Quantity = qty, UnitPrice = price, Category = category });
            __mainWindow.RefreshMoneyBindings();
        }

        /// <summary>
        /// New lines go first. An extra oil line is then moved below its base: the whole list is
        /// reordered by OilServicePolicy.KeepExtraOilBelowBase and the same collection is refilled,
        /// so bindings keep their source.
        /// </summary>
        internal static void InsertInvoiceLineAtTop(this MainWindow __mainWindow, InvoiceLine line)
        {
            __mainWindow.InvoiceLines.Insert(0, line);
            if (OilServicePolicy.IsExtraOilLine(line))
            {
                IReadOnlyList<InvoiceLine> ordered = OilServicePolicy.KeepExtraOilBelowBase(__mainWindow.InvoiceLines);
                __mainWindow.InvoiceLines.Clear();
                foreach (InvoiceLine orderedLine in ordered)
                {
                    __mainWindow.InvoiceLines.Add(orderedLine);
                }
            }
        }

        /// <summary>
        /// Replaces all lines in newest-first order. If the active order has a positive id and any
        /// line carries a pending manual edit, the order is marked locally authoritative and the
        /// stored authoritative total is dropped. The sticker oil context and the tax state are
        /// refreshed only after the new lines are in place.
        /// </summary>
        internal static void ReplaceInvoiceLinesNewestFirst(
            this MainWindow __mainWindow,
            IEnumerable<InvoiceLine> lines)
        {
            InvoiceLine[] ordered = InvoiceLinePolicy.OrderNewestFirst(lines).ToArray();
            __mainWindow.InvoiceLines.Clear();
            foreach (InvoiceLine line in ordered)
            {
                __mainWindow.InvoiceLines.Add(line);
            }

            if (__mainWindow.activeOrderId is > 0 &&
                ordered.Any(line => line.ManualInvoiceEditPending))
            {
                __mainWindow.locallyAuthoritativeInvoiceOrders.Add(__mainWindow.activeOrderId.Value);
                __mainWindow.authoritativeOrderTotal = null;
            }
            __mainWindow.HydrateStickerOilContextFromInvoiceLines();
            __mainWindow.NotifyInvoiceTaxBulkState();
        }

        /// <summary>
        /// Raises the four bulk tax properties after the lines change.
        /// </summary>
        internal static void NotifyInvoiceTaxBulkState(this MainWindow __mainWindow)
        {
            __mainWindow.OnPropertyChanged(nameof(__mainWindow.InvoiceItemsAreAllUntaxable));
            __mainWindow.OnPropertyChanged(nameof(__mainWindow.InvoiceTaxBulkTitle));
            __mainWindow.OnPropertyChanged(nameof(__mainWindow.InvoiceTaxBulkDescription));
            __mainWindow.OnPropertyChanged(nameof(__mainWindow.InvoiceTaxBulkButtonText));
        }

        /// <summary>
        /// Resets the selected oil type and viscosity from the invoice's sticker oil line.
        /// Viscosity uses the line's own value, normalized; if that is blank, it is normalized from
        /// the line's name and pricing detail. The type uses the line's oil type, or
        /// "Conventional". Without an oil line, viscosity is blank and the type is Conventional.
        /// Any custom sticker viscosity text is cleared each time.
        /// </summary>
        internal static void HydrateStickerOilContextFromInvoiceLines(this MainWindow __mainWindow)
        {
            InvoiceLine? oilLine = OilServicePolicy.StickerOilLine(__mainWindow.InvoiceLines);
            __mainWindow.selectedViscosity = oilLine is null
                ? ""
                : MainWindow.FirstNonBlank(
                    ProductNavigationPolicy.NormalizeViscosity(oilLine.Viscosity),
                    ProductNavigationPolicy.NormalizeViscosity(oilLine.Name + " " + oilLine.PricingDetail));
            __mainWindow.selectedOilType = oilLine is null
                ? "Conventional"
                : MainWindow.FirstNonBlank(oilLine.OilType, "Conventional");
            __mainWindow.StickerCustomViscosityText = "";
            __mainWindow.OnPropertyChanged(nameof(__mainWindow.InvoiceViscosityText));
            __mainWindow.OnPropertyChanged(nameof(__mainWindow.StickerCustomViscosityText));
        }
    }
}
