/*
 * Extension methods on MainWindow that edit the active order's invoice lines, apply and remove
 * discounts, run void, refund and recall adjustments, apply bulk invoice actions and close the
 * order. UI handlers validate the text fields first. They then change the local InvoiceLines
 * collection and call the Sync methods. Those methods serialize server calls through
 * invoiceMutationGate and re-check activeOrderId after each await, so a response that arrives
 * after the operator has switched orders is dropped. Manual edits are recorded in
 * explicitManualInvoiceEdits and stay visible when the server call fails. Other failures fall back
 * to ReconcileActiveInvoiceFromServerAsync, which reloads server rows. After state changes, the
 * code raises property notifications so bound views reread the derived values.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace MelreVo;

/// <summary>
/// Holds no state of its own; every field read or written here lives on the MainWindow passed as
/// the extension receiver.
/// </summary>
internal static class InvoiceMutationsController
{
    /// <summary>
    /// Opens the line editor for the row passed as the command parameter. A closed order is
    /// read-only unless a recall session is active, and a parameter that is not an InvoiceLine is
    /// ignored without a message.
    /// </summary>
    internal static void ShowInvoiceLineEditor(this MainWindow __mainWindow, object parameter)
    {
        if (__mainWindow.activeOrderClosed && __mainWindow.activeOrderRecallSession == null)
        {
            __mainWindow.FooterRight = "Closed invoices are read-only. Use void or refund.";
            return;
        }
        if (parameter is not InvoiceLine line)
        {
            return;
        }

        // If the row belongs to a metric oil package, FindBase yields the package's base row, so
        // tapping an extra-oil row edits the whole package; when it returns null the tapped row
        // itself is edited.
        line = MetricOilPackagePolicy.FindBase(__mainWindow.InvoiceLines, line) ?? line;
        __mainWindow.editingInvoiceLine = line;
        // A manager override granted for an earlier line must not carry over, so each opening
        // starts with the override cleared.
        __mainWindow.invoiceEditPriceOverrideAuthorized = false;
        // For a package base the quantity box shows the package total from TotalQuantity across
        // its rows, not just the base row's own Quantity.
        var quantity = MetricOilPackagePolicy.IsBase(line)
            ? MetricOilPackagePolicy.TotalQuantity(__mainWindow.InvoiceLines, line)
            : line.Quantity;
        // The "0.##" format drops trailing zeros and keeps at most two decimals, so 5.50 shows as
        // "5.5" and 5.00 as "5".
        __mainWindow.InvoiceEditQtyText = quantity.ToString("0.##");
        __mainWindow.InvoiceEditPriceText = line.UnitPrice.ToString("0.##");
        var baseQuarts = line.BaseQuarts;
        var basePrice = line.BasePrice;
        var extra = line.ExtraQuartPrice;
        // PricingDetail is parsed only when at least one metric field is missing. Because of the
        // ?? operators, values already stored on the line win over parsed ones, and parsed values
        // only fill the gaps.
        if ((!baseQuarts.HasValue || !basePrice.HasValue || !extra.HasValue) &&
            OrderWorkflowMath.TryParseMetricPricing(line.PricingDetail, out var parsedQuarts, out var parsedBase, out var parsedExtra))
        {
            baseQuarts = baseQuarts ?? parsedQuarts;
            basePrice = basePrice ?? parsedBase;
            extra = extra ?? parsedExtra;
        }
        // A metric value that is still null after parsing shows as an empty text box rather than
        // "0".
        __mainWindow.InvoiceEditBaseQtyText = baseQuarts?.ToString("0.##") ?? "";
        __mainWindow.InvoiceEditBasePriceText = basePrice?.ToString("0.##") ?? "";
        __mainWindow.InvoiceEditExtraPriceText = extra?.ToString("0.##") ?? "";
        __mainWindow.InvoiceEditTaxable = line.Taxable;
        // showInvoiceEdit is set before the notifications so every derived property reads the open
        // state. CloseInvoiceLineEditor raises the same list of properties, and the two lists must
        // stay in step.
        __mainWindow.showInvoiceEdit = true;
        __mainWindow.OnPropertyChanged(nameof(MainWindow.InvoiceEditVisibility));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.InvoiceEditTitle));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.InvoiceEditQuantityReadOnly));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.InvoiceEditUsesMetricPricing));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.InvoiceEditMetricVisibility));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.InvoiceEditStraightVisibility));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.InvoiceEditPriceReadOnly));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.InvoiceEditPriceLockVisibility));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.InvoiceEditPriceOverrideActiveVisibility));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.InvoiceEditPriceBackground));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.InvoiceEditPriceBorderBrush));
        // The unlock command's CanExecute depends on the editor and override state just set, so it
        // is re-queried last.
        __mainWindow.RefreshInvoicePriceUnlockCommandState();
    }

    /// <summary>
    /// Only a RelayCommand exposes RaiseCanExecuteChanged here; any other command type is left
    /// untouched.
    /// </summary>
    internal static void RefreshInvoicePriceUnlockCommandState(this MainWindow __mainWindow)
    {
        if (__mainWindow.InvoiceEditPriceUnlockCommand is RelayCommand command)
        {
            command.RaiseCanExecuteChanged();
        }
    }

    /// <summary>
    /// Does nothing unless the editor is open, the edited line is price-locked and no override has
    /// been granted yet. The `!= true` test also covers a null editingInvoiceLine, whose
    /// PriceLocked lifts to null.
    /// </summary>
    internal static async Task RequestInvoicePriceUnlockAsync(this MainWindow __mainWindow)
    {
        if (!__mainWindow.showInvoiceEdit ||
            __mainWindow.editingInvoiceLine?.PriceLocked != true ||
            __mainWindow.invoiceEditPriceOverrideAuthorized)
        {
            return;
        }
        // Without an authenticated API session no manager PIN can be checked, so the request stops
        // with a message.
        var session = __mainWindow.api;
        if (session == null || !session.IsAuthenticated)
        {
            __mainWindow.FooterRight = "Sign in before requesting a manager price override.";
            return;
        }
        // Only shows the PIN overlay with the reason key. invoiceEditPriceOverrideAuthorized is
        // not set in this method, and the awaited completed task makes the method finish
        // synchronously.
        SettingsWorkspaceController.ShowManagerPinOverlay(__mainWindow, "invoice_price_override");
        await Task.CompletedTask;
    }

    /// <summary>
    /// Saves the open editor in one of three ways: a recall correction, a metric oil package
    /// rewrite, or a plain line replacement. As an async void method, callers cannot await it, so
    /// the click handler fires it and returns at once.
    /// </summary>
    internal static async void SaveInvoiceLineEdit(this MainWindow __mainWindow)
    {
        if (__mainWindow.editingInvoiceLine == null)
        {
            return;
        }
        // decimal.TryParse uses the current culture. A quantity of zero or below, or unparsable
        // text, is rejected before anything changes.
        if (!decimal.TryParse(__mainWindow.InvoiceEditQtyText, out var qty) || qty <= 0)
        {
            __mainWindow.FooterRight = "Enter a valid quantity.";
            return;
        }
        // These start from the line's stored metric values, so a straight-priced save carries them
        // over unchanged; the metric branch below overwrites them.
        var baseQuarts = __mainWindow.editingInvoiceLine.BaseQuarts;
        var basePrice = __mainWindow.editingInvoiceLine.BasePrice;
        var extraPrice = __mainWindow.editingInvoiceLine.ExtraQuartPrice;
        var pricingDetail = __mainWindow.editingInvoiceLine.PricingDetail;
        decimal price;
        // Base quarts and base price must be positive, while the extra-quart price may be zero.
        // The unit price and pricing detail then come from the plan that Plan builds for the typed
        // quantity, not from the straight price box.
        if (__mainWindow.InvoiceEditUsesMetricPricing)
        {
            if (!MainWindow.TryReadPositiveDecimal(__mainWindow.InvoiceEditBaseQtyText, out var parsedQuarts) ||
                !MainWindow.TryReadPositiveDecimal(__mainWindow.InvoiceEditBasePriceText, out var parsedBase) ||
                !MainWindow.TryReadNonNegativeDecimal(__mainWindow.InvoiceEditExtraPriceText, out var parsedExtra))
            {
                __mainWindow.FooterRight = "Enter valid base quarts, base price, and extra price.";
                return;
            }
            baseQuarts = parsedQuarts;
            basePrice = parsedBase;
            extraPrice = parsedExtra;
            var plan = MetricOilPackagePolicy.Plan(qty, parsedQuarts, parsedBase, parsedExtra);
            price = plan.BaseUnitPrice;
            pricingDetail = plan.PricingDetail;
        }
        else if (!decimal.TryParse(__mainWindow.InvoiceEditPriceText, out price) || price < 0)
        {
            __mainWindow.FooterRight = "Enter a valid price.";
            return;
        }

        // In a recall correction the line must still match a session item by ServerItemId. The
        // replacement row keeps that item's quantity from the session, so the typed quantity is
        // ignored. Quantity is locked and price unlocked, and the result is saved to the recall
        // draft rather than synced as an item update.
        if (__mainWindow.activeOrderRecallSession != null)
        {
            var item = __mainWindow.activeOrderRecallSession.Items.FirstOrDefault(item =>
                item.Id == __mainWindow.editingInvoiceLine.ServerItemId);
            if (item == null)
            {
                __mainWindow.FooterRight = "The original Recall line could not be verified. Reload the correction.";
                return;
            }
            var recallIndex = __mainWindow.InvoiceLines.IndexOf(__mainWindow.editingInvoiceLine);
            // If the row is no longer in the collection, nothing is written, but the editor still
            // closes.
            if (recallIndex >= 0)
            {
                __mainWindow.InvoiceLines[recallIndex] = new InvoiceLine
                {
                    Key = __mainWindow.editingInvoiceLine.Key, ServerItemId = __mainWindow.editingInvoiceLine.ServerItemId,
                    Category = __mainWindow.editingInvoiceLine.Category, Name = __mainWindow.editingInvoiceLine.Name,
                    ReceiptLabel = __mainWindow.editingInvoiceLine.ReceiptLabel,
                    Quantity = item.Quantity, UnitPrice = price, Taxable = __mainWindow.InvoiceEditTaxable,
                    QuantityLocked = true, PriceLocked = false
                };
                await __mainWindow.SaveActiveOrderRecallDraftAsync();
            }
            __mainWindow.CloseInvoiceLineEditor();
            return;
        }

        // Editing a package base goes through the package endpoint, which is keyed by the base's
        // server id. That is why the id and all three metric values are required here.
        if (__mainWindow.InvoiceEditUsesMetricPricing &&
            MetricOilPackagePolicy.IsBase(__mainWindow.editingInvoiceLine))
        {
            if (__mainWindow.editingInvoiceLine.ServerItemId == null ||
                baseQuarts == null || basePrice == null || extraPrice == null)
            {
                __mainWindow.FooterRight = "The oil package could not be identified. Reload the invoice and try again.";
                return;
            }
            // The base and extra rows are rewritten locally first. The new base instance that is
            // returned is what gets synced, because the old editingInvoiceLine reference is no
            // longer in the collection.
            var updatedBase = __mainWindow.ApplyManualMetricOilEdit(
                __mainWindow.editingInvoiceLine,
                qty,
                __mainWindow.InvoiceEditTaxable,
                baseQuarts.Value,
                basePrice.Value,
                extraPrice.Value,
                pricingDetail);
            // The revision is taken after the local rewrite and passed through the sync to
            // LoadOrderTotalsAsync.
            var invoiceRevision = __mainWindow.InvalidateInvoiceTotalsForMutation();
            await __mainWindow.SyncMetricOilPackageUpdateAsync(
                updatedBase, qty, __mainWindow.InvoiceEditTaxable,
                baseQuarts.Value, basePrice.Value, extraPrice.Value, pricingDetail,
                manualInvoiceEdit: true, invoiceRevision: invoiceRevision);
            __mainWindow.CloseInvoiceLineEditor();
            __mainWindow.RefreshMoneyBindings();
            return;
        }

        // A plain line is replaced by a new InvoiceLine at the same index rather than mutated in
        // place. If the line has vanished (index -1), no sync happens, but the editor still closes
        // and totals refresh.
        var index = __mainWindow.InvoiceLines.IndexOf(__mainWindow.editingInvoiceLine);
        if (index >= 0)
        {
            // On the one-screen draft flow the manual edit is recorded in
            // oneScreenDraftUserTouched before the row changes.
            if (__mainWindow.IsOneScreenDraftOrderActive())
            {
                __mainWindow.oneScreenDraftUserTouched = true;
            }
            // The replacement copies the line's identity and product fields. It resets
            // PersistEnteredPricing and QuantityLocked to false and takes quantity, taxability and
            // metric values from the editor.
            var updated = new InvoiceLine
            {
                Key = __mainWindow.editingInvoiceLine.Key,
                ServerItemId = __mainWindow.editingInvoiceLine.ServerItemId,
                StockItemId = __mainWindow.editingInvoiceLine.StockItemId,
                ProductReference = __mainWindow.editingInvoiceLine.ProductReference,
                PersistEnteredPricing = false,
                PricingBrand = __mainWindow.editingInvoiceLine.PricingBrand,
                OilType = __mainWindow.editingInvoiceLine.OilType,
                Viscosity = __mainWindow.editingInvoiceLine.Viscosity,
                Category = __mainWindow.editingInvoiceLine.Category,
                Name = __mainWindow.editingInvoiceLine.Name,
                ReceiptLabel = __mainWindow.editingInvoiceLine.ReceiptLabel,
                Quantity = qty,
                UnitPrice = __mainWindow.editingInvoiceLine.PriceLocked && !__mainWindow.invoiceEditPriceOverrideAuthorized
                    ? __mainWindow.editingInvoiceLine.UnitPrice : price,
                Taxable = __mainWindow.InvoiceEditTaxable,
                QuantityLocked = false,
                PriceLocked = __mainWindow.editingInvoiceLine.PriceLocked,
                PricingMode = __mainWindow.InvoiceEditUsesMetricPricing ? "base_plus_extra" : __mainWindow.editingInvoiceLine.PricingMode,
                PricingDetail = pricingDetail,
                BaseQuarts = baseQuarts,
                BasePrice = basePrice,
                ExtraQuartPrice = extraPrice
            };
            __mainWindow.InvoiceLines[index] = updated;

            // The revision is taken only after the row is replaced, so it corresponds to the state
            // being sent to the server.
            var invoiceRevision = __mainWindow.InvalidateInvoiceTotalsForMutation();
            await __mainWindow.SyncInvoiceLineUpdateAsync(updated, invoiceRevision, manualInvoiceEdit: true);
        }
        __mainWindow.CloseInvoiceLineEditor();
        __mainWindow.RefreshMoneyBindings();
    }

    /// <summary>
    /// Deletes the edited line. Recall sessions refuse removal. A saved package base goes through
    /// the package delete, and the editor closes only when that succeeds. Any other row is removed
    /// locally first and then deleted on the server; rows without a ServerItemId are skipped by the
    /// sync and simply disappear.
    /// </summary>
    internal static async void DeleteInvoiceLineEdit(this MainWindow __mainWindow)
    {
        if (__mainWindow.editingInvoiceLine != null)
        {
            if (__mainWindow.activeOrderRecallSession != null)
            {
                __mainWindow.FooterRight = "Safe Recall cannot remove products or change inventory. Correct price or taxability only.";
                return;
            }
            // The reference is kept because CloseInvoiceLineEditor clears editingInvoiceLine,
            // while the server delete still needs the row.
            var deleted = __mainWindow.editingInvoiceLine;
            if (MetricOilPackagePolicy.IsBase(deleted) && deleted.ServerItemId != null)
            {
                // On failure the package delete returns false and the editor stays open; the row
                // list is already restored from the server by that method.
                if (await __mainWindow.SyncMetricOilPackageDeleteAsync(deleted))
                {
                    __mainWindow.CloseInvoiceLineEditor();
                    __mainWindow.RefreshMoneyBindings();
                }
                return;
            }
            __mainWindow.InvoiceLines.Remove(__mainWindow.editingInvoiceLine);

            var invoiceRevision = __mainWindow.InvalidateInvoiceTotalsForMutation();
            await __mainWindow.SyncInvoiceLineDeleteAsync(deleted, invoiceRevision);
        }
        __mainWindow.CloseInvoiceLineEditor();
        __mainWindow.RefreshMoneyBindings();
    }

    /// <summary>
    /// Resets the edited line, the override flag and visibility. It then raises the same property
    /// list as ShowInvoiceLineEditor so every editor binding reads the closed state.
    /// </summary>
    internal static void CloseInvoiceLineEditor(this MainWindow __mainWindow)
    {
        __mainWindow.editingInvoiceLine = null;
        __mainWindow.invoiceEditPriceOverrideAuthorized = false;
        __mainWindow.showInvoiceEdit = false;
        __mainWindow.OnPropertyChanged(nameof(MainWindow.InvoiceEditVisibility));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.InvoiceEditTitle));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.InvoiceEditQuantityReadOnly));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.InvoiceEditUsesMetricPricing));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.InvoiceEditMetricVisibility));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.InvoiceEditStraightVisibility));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.InvoiceEditPriceReadOnly));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.InvoiceEditPriceLockVisibility));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.InvoiceEditPriceOverrideActiveVisibility));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.InvoiceEditPriceBackground));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.InvoiceEditPriceBorderBrush));
        __mainWindow.RefreshInvoicePriceUnlockCommandState();
    }

    /// <summary>
    /// Acts as a toggle. When a discount amount above zero exists, the button removes it; the
    /// returned task is discarded, so errors are not observed here. Otherwise it opens the discount
    /// overlay in the mode named by the parameter.
    /// </summary>
    internal static void ToggleDiscountOrCoupon(this MainWindow __mainWindow, object parameter)
    {
        if (__mainWindow.orderDiscountAmount > 0)
        {
            _ = __mainWindow.RemoveDiscountAsync();
            return;
        }
        __mainWindow.ShowDiscountOverlay(parameter);
    }

    /// <summary>
    /// With coupon checkout enabled, the button opens the discount overlay in "coupon" mode;
    /// otherwise it opens the sticker interval overlay with false.
    /// </summary>
    internal static void OpenCouponOrStickerAction(this MainWindow __mainWindow)
    {
        if (__mainWindow.couponCheckoutActionEnabled)
        {
            __mainWindow.ToggleDiscountOrCoupon("coupon");
            return;
        }
        __mainWindow.ShowStickerIntervalOverlay(false);
    }

    /// <summary>
    /// Discounts need a persisted, open order; a closed order gets the same read-only message as
    /// the line editor. Configure receives the current subtotal, tax and coupon mode before
    /// Initialize, and a null parameter means "discount" mode.
    /// </summary>
    internal static void ShowDiscountOverlay(this MainWindow __mainWindow, object parameter)
    {
        if (!__mainWindow.HasPersistedOrderContext() || __mainWindow.activeOrderClosed)
        {
            __mainWindow.FooterRight = __mainWindow.activeOrderClosed
                ? "Closed invoices are read-only. Use void or refund."
                : "Open or start an order before discounting.";
            return;
        }
        __mainWindow.DiscountScreen.Configure(
            __mainWindow.InvoiceSubtotal(),
            __mainWindow.orderTaxAmount,
            __mainWindow.orderDiscountCouponMode);
        __mainWindow.DiscountScreen.Initialize(parameter?.ToString() ?? "discount", __mainWindow.storeDiscountReasons);
        __mainWindow.showDiscountOverlay = true;
        __mainWindow.RefreshDiscountBindings();
    }

    /// <summary>
    /// Hides the overlay and refreshes discount and money bindings so the summary reflects any
    /// discount now in effect.
    /// </summary>
    internal static void CloseDiscountOverlay(this MainWindow __mainWindow)
    {
        __mainWindow.showDiscountOverlay = false;
        __mainWindow.RefreshDiscountBindings();
    }

    /// <summary>
    /// Raises every discount-related property. It then refreshes the header operations and money
    /// bindings, because a discount change alters totals and the actions available.
    /// </summary>
    internal static void RefreshDiscountBindings(this MainWindow __mainWindow)
    {
        __mainWindow.OnPropertyChanged(nameof(MainWindow.DiscountOverlayVisibility));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.DiscountSummaryVisibility));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.CouponCheckoutDiscountSummaryVisibility));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.RemoveDiscountVisibility));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.DiscountTitle));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.DiscountSubtitle));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.DiscountAmountText));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.DiscountPercentText));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.DiscountTargetTotalText));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.DiscountCouponCodeText));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.DiscountReasonText));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.DiscountReasonOptions));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.DiscountReasonDropdownVisibility));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.DiscountReasonTextBoxVisibility));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.CouponCodeVisibility));
        __mainWindow.RefreshHeaderOperationsState();
        __mainWindow.RefreshMoneyBindings();
    }

    /// <summary>
    /// Local totals (when locally authoritative) and the payment snapshot are recomputed before the
    /// notifications, so each text property reads the fresh figures rather than the previous ones.
    /// </summary>
    internal static void RefreshMoneyBindings(this MainWindow __mainWindow)
    {
        __mainWindow.RefreshVisibleInvoiceTotalsIfLocallyAuthoritative();
        __mainWindow.UpdatePaymentSnapshot();
        __mainWindow.OnPropertyChanged(nameof(MainWindow.InvoiceSubtotalText));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.InvoiceDiscountText));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.InvoiceDiscountLabel));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.InvoiceTotalText));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.PolishedInvoiceTaxText));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.PolishedInvoiceItemCountText));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.PolishedInvoiceStatusText));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.PaymentDueText));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.PaymentChangeText));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.PaymentTenderedText));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.PaymentRemainingText));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.PaymentActionText));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.PendingPaymentVisibility));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.PaymentAppliedText));
    }

    /// <summary>
    /// An async void click handler; exceptions from SubmitDiscountAsync are not returned to the
    /// button.
    /// </summary>
    internal static async void DiscountSubmit_Click(this MainWindow __mainWindow, object sender, RoutedEventArgs e)
        => await __mainWindow.SubmitDiscountAsync();

    internal static void DiscountCancel_Click(this MainWindow __mainWindow, object sender, RoutedEventArgs e)
        => __mainWindow.CloseDiscountOverlay();

    /// <summary>
    /// Without a persisted order the overlay closes silently. Otherwise activeOrderId is assumed
    /// non-null, as the ! operator asserts.
    /// </summary>
    internal static async Task SubmitDiscountAsync(this MainWindow __mainWindow)
    {
        if (!__mainWindow.HasPersistedOrderContext())
        {
            __mainWindow.CloseDiscountOverlay();
            return;
        }

        var orderId = __mainWindow.activeOrderId!.Value;
        // A failed TryParse leaves the out value at 0, so blank or invalid text counts as no
        // amount or no percent. At least one of them must be positive.
        decimal.TryParse(__mainWindow.DiscountAmountText, out var amount);
        decimal.TryParse(__mainWindow.DiscountPercentText, out var percent);
        if (amount <= 0 && percent <= 0)
        {
            __mainWindow.FooterRight = "Enter a discount amount or percent.";
            return;
        }

        var subtotal = __mainWindow.InvoiceSubtotal();
        var resolved = amount > 0 ? amount : Math.Round(subtotal * Math.Min(percent, 100) / 100m, 2);
        resolved = Math.Min(Math.Max(0, resolved), subtotal);
        // In coupon mode the label joins "Coupon" with the upper-cased code; in other modes it is
        // "Manual discount". Any non-blank reason text replaces either label, trimmed.
        var label = __mainWindow.DiscountScreen.Mode == "coupon"
            ? ProductNavigationPolicy.CompactJoin("Coupon", __mainWindow.DiscountCouponCodeText.ToUpperInvariant())
            : "Manual discount";
        if (!string.IsNullOrWhiteSpace(__mainWindow.DiscountReasonText))
        {
            label = __mainWindow.DiscountReasonText.Trim();
        }
        try
        {
            // The coordinator receives the raw amount, percent, code, label and reason. The
            // displayed invoice number and totals are then refreshed from its result, and the
            // server's message is preferred over the default footer text.
            await __mainWindow.WithBusyAsync("Applying discount", async () =>
            {
                var result = await __mainWindow.financialCoordinator.ApplyDiscountAsync(
                    orderId,
                    amount,
                    percent,
                    __mainWindow.DiscountCouponCodeText,
                    label,
                    __mainWindow.DiscountReasonText);
                __mainWindow.activeOrderNumber = InvoiceIdentityPresentation.DisplayNumber(result.InvoiceNumber, result.OrderNumber);
                await __mainWindow.LoadOrderTotalsAsync(orderId, null, true);
                __mainWindow.FooterRight = string.IsNullOrWhiteSpace(result.Message) ? "Discount applied." : result.Message;
            }, true);
        }
        catch (Exception exception) when (OrderMutationFailurePolicy.IsOrderNoLongerOpen(exception))
        {
            __mainWindow.CloseDiscountOverlay();
            __mainWindow.FooterRight = "This order was already completed. " +
                                       "Open orders were refreshed; no discount was added.";
            await __mainWindow.LoadOpenOrdersAsync();
            return;
        }
        catch (Exception exception)
        {
            __mainWindow.FooterRight = exception.Message;
            __mainWindow.RefreshDiscountBindings();
            return;
        }
        // Reached only after a successful apply, since both catch blocks return.
        __mainWindow.CloseDiscountOverlay();
        __mainWindow.RefreshMoneyBindings();
    }

    /// <summary>
    /// Re-runs Configure with the current subtotal, tax and coupon mode, as ShowDiscountOverlay
    /// does, before SetFields. Fields entered here are therefore measured against the present
    /// invoice totals.
    /// </summary>
    internal static void SetDiscountEntryFields(
        this MainWindow __mainWindow,
        decimal? amount = null,
        string? amountText = null,
        string? percent = null,
        decimal? targetTotal = null)
    {
        __mainWindow.DiscountScreen.Configure(
            __mainWindow.InvoiceSubtotal(),
            __mainWindow.orderTaxAmount,
            __mainWindow.orderDiscountCouponMode);
        __mainWindow.DiscountScreen.SetFields(amount, amountText, percent, targetTotal);
    }

    /// <summary>
    /// Removes the order's discount through the financial coordinator, then reloads totals. When a
    /// customer with a positive Id is selected, rewardLoadedCustomerId is reset to 0 and the
    /// customer's reward is reloaded with the force flag, after the discount change.
    /// </summary>
    internal static async Task RemoveDiscountAsync(this MainWindow __mainWindow)
    {
        if (!__mainWindow.HasPersistedOrderContext())
        {
            return;
        }
        var orderId = __mainWindow.activeOrderId!.Value;
        await __mainWindow.WithBusyAsync("Removing discount", async () =>
        {
            var result = await __mainWindow.financialCoordinator.RemoveDiscountAsync(orderId);
            __mainWindow.activeOrderNumber = InvoiceIdentityPresentation.DisplayNumber(result.InvoiceNumber, result.OrderNumber);
            await __mainWindow.LoadOrderTotalsAsync(orderId, null, true);
            __mainWindow.FooterRight = string.IsNullOrWhiteSpace(result.Message) ? "Discount removed." : result.Message;
            var customer = __mainWindow.selectedCustomer;
            if (customer is { Id: > 0 })
            {
                __mainWindow.rewardLoadedCustomerId = 0;
                await __mainWindow.LoadCustomerRewardAsync(customer.Id, true);
            }
        });
        __mainWindow.RefreshDiscountBindings();
    }

    /// <summary>
    /// Hides the adjustment panel and resets its mode to empty and the selected refund line to null
    /// before refreshing its bindings.
    /// </summary>
    internal static void CloseOrderAdjustment(this MainWindow __mainWindow)
    {
        __mainWindow.showOrderAdjustment = false;
        __mainWindow.orderAdjustmentMode = "";
        __mainWindow.selectedRefundLine = null;
        __mainWindow.RefreshOrderAdjustmentBindings();
    }

    internal static void RefreshOrderAdjustmentBindings(this MainWindow __mainWindow)
    {
        __mainWindow.OnPropertyChanged(nameof(MainWindow.OrderAdjustmentVisibility));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.OrderAdjustmentAmountVisibility));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.OrderAdjustmentTitle));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.OrderAdjustmentSubtitle));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.OrderAdjustmentAmountText));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.OrderAdjustmentPinText));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.OrderAdjustmentReasonText));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.OrderAdjustmentSubmitText));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.OrderAdjustmentOriginalPaymentText));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.OrderAdjustmentPaymentMethodText));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.OrderAdjustmentTaxText));
    }

    internal static void InvoiceEditSave_Click(this MainWindow __mainWindow, object sender, RoutedEventArgs e)
        => __mainWindow.SaveInvoiceLineEdit();

    internal static void InvoiceEditDelete_Click(this MainWindow __mainWindow, object sender, RoutedEventArgs e)
        => __mainWindow.DeleteInvoiceLineEdit();

    internal static void InvoiceEditCancel_Click(this MainWindow __mainWindow, object sender, RoutedEventArgs e)
        => __mainWindow.CloseInvoiceLineEditor();
    internal static void PricePromptMetric_Click(this MainWindow __mainWindow, object sender, RoutedEventArgs e)
        => __mainWindow.SetPricePromptMode("metric");

    internal static void PricePromptStraight_Click(this MainWindow __mainWindow, object sender, RoutedEventArgs e)
        => __mainWindow.SetPricePromptMode("straight");

    internal static void PricePromptSave_Click(this MainWindow __mainWindow, object sender, RoutedEventArgs e)
        => __mainWindow.SavePricePrompt();

    internal static void PricePromptCancel_Click(this MainWindow __mainWindow, object sender, RoutedEventArgs e)
        => __mainWindow.ResolvePricePrompt(null);

    internal static async void CustomInvoiceItemSave_Click(this MainWindow __mainWindow, object sender, RoutedEventArgs e)
        => await __mainWindow.SubmitCustomInvoiceItemAsync();

    internal static void CustomInvoiceItemCancel_Click(this MainWindow __mainWindow, object sender, RoutedEventArgs e)
        => __mainWindow.CloseCustomInvoiceItemOverlay();

    internal static async void OrderAdjustmentSubmit_Click(this MainWindow __mainWindow, object sender, RoutedEventArgs e)
        => await __mainWindow.SubmitOrderAdjustmentAsync();

    internal static void OrderAdjustmentCancel_Click(this MainWindow __mainWindow, object sender, RoutedEventArgs e)
        => __mainWindow.CloseOrderAdjustment();

    /// <summary>
    /// Dispatches on orderAdjustmentMode: "void", "refund", "recall", modes starting with
    /// "recall-collect-", and "recall-refund". Any other mode falls through and does nothing. The
    /// `is not &gt; 0` test rejects both a null and a non-positive order id.
    /// </summary>
    internal static async Task SubmitOrderAdjustmentAsync(this MainWindow __mainWindow)
    {
        if (__mainWindow.activeOrderId is not > 0)
        {
            __mainWindow.FooterRight = "No order is active.";
            __mainWindow.CloseOrderAdjustment();
            return;
        }

        // A void sends the PIN and reason, prints the adjustment receipt and resets the window to
        // an empty "Draft" order. CloseOrderAdjustment and ShowMenu run once WithBusyAsync
        // returns.
        if (__mainWindow.orderAdjustmentMode == "void")
        {
            await __mainWindow.WithBusyAsync("Voiding order", async () =>
            {
                var result = await __mainWindow.financialCoordinator.VoidAsync(
                    __mainWindow.activeOrderId!.Value,
                    __mainWindow.OrderAdjustmentPinText,
                    __mainWindow.OrderAdjustmentReasonText);
                __mainWindow.FooterRight = result.Message;
                __mainWindow.PrintAdjustmentReceipt(result);
                __mainWindow.InvoiceLines.Clear();
                __mainWindow.activeOrderId = null;
                __mainWindow.ClearActiveOrderOpenedAt();
                __mainWindow.activeOrderNumber = "Draft";
                __mainWindow.activeOrderClosed = false;
                __mainWindow.ClearOrderDiscount();
                __mainWindow.RefreshMoneyBindings();
            });
            __mainWindow.CloseOrderAdjustment();
            __mainWindow.ShowMenu();
            return;
        }

        // A refund needs a positive amount. A null selectedRefundLine sends a null item id, so the
        // refund is not tied to a line.
        if (__mainWindow.orderAdjustmentMode == "refund")
        {
            if (!decimal.TryParse(__mainWindow.OrderAdjustmentAmountText, out var amount) || amount <= 0)
            {
                __mainWindow.FooterRight = "Enter a valid refund amount.";
                return;
            }

            await __mainWindow.WithBusyAsync("Recording refund", async () =>
            {
                var result = await __mainWindow.financialCoordinator.RefundAsync(
                    __mainWindow.activeOrderId!.Value,
                    __mainWindow.selectedRefundLine?.ServerItemId,
                    amount,
                    __mainWindow.OrderAdjustmentPinText,
                    __mainWindow.OrderAdjustmentReasonText);
                __mainWindow.FooterRight = result.Message;
                __mainWindow.PrintAdjustmentReceipt(result);
                // After the refund the rows are reloaded from the server rather than patched
                // locally, so refunded amounts on each line come from the server.
                var lines = await __mainWindow.api!.GetOrderItemsAsync(
                    __mainWindow.activeOrderId!.Value,
                    __mainWindow.lifetime.Token);
                __mainWindow.ReplaceInvoiceLinesNewestFirst(lines);
                await __mainWindow.LoadOrderTotalsAsync(__mainWindow.activeOrderId!.Value);
            });
            __mainWindow.CloseOrderAdjustment();
            __mainWindow.ShowRefundSelection();
            return;
        }

        // Authorization replaces the recall session with the server's response. A "committed"
        // status ends the recall. Any other non-null session reopens the recall view with the
        // authorized session.
        if (__mainWindow.orderAdjustmentMode == "recall")
        {
            var recall = __mainWindow.activeOrderRecallSession;
            if (recall == null)
            {
                __mainWindow.FooterRight = "Recall draft is no longer active.";
                __mainWindow.CloseOrderAdjustment();
                return;
            }
            await __mainWindow.WithBusyAsync("Authorizing Recall", async () =>
            {
                __mainWindow.activeOrderRecallSession = await __mainWindow.api!.AuthorizeOrderRecallAsync(
                    recall.SessionId, __mainWindow.OrderAdjustmentPinText,
                    __mainWindow.OrderAdjustmentReasonText, __mainWindow.lifetime.Token);
                __mainWindow.FooterRight = __mainWindow.activeOrderRecallSession.Message;
            });
            __mainWindow.CloseOrderAdjustment();
            if (__mainWindow.activeOrderRecallSession is { Status: "committed" })
            {
                await __mainWindow.ReturnFromOrderRecallAsync();
            }
            else if (__mainWindow.activeOrderRecallSession is { } authorized)
            {
                __mainWindow.ShowOrderRecall(authorized);
            }
            return;
        }

        // The payment type comes from the mode suffix: a mode ending in "check" is a check
        // collection, and anything else is cash. The session must still be authorized with a
        // "collect" direction.
        if (__mainWindow.orderAdjustmentMode.StartsWith("recall-collect-", StringComparison.Ordinal))
        {
            var recall = __mainWindow.activeOrderRecallSession;
            if (recall is not { Status: "authorized", SettlementDirection: "collect" })
            {
                __mainWindow.FooterRight = "Authorized Recall collection is no longer active.";
                __mainWindow.CloseOrderAdjustment();
                return;
            }
            var methodType = __mainWindow.orderAdjustmentMode.EndsWith("check", StringComparison.Ordinal)
                ? "check" : "cash";
            var methodName = methodType == "check" ? "Check" : "Cash";
            // ResolvePaymentMethod may return null; the ?. and ?? fallbacks then send the literal
            // name and type instead of a stored method.
            var method = __mainWindow.ResolvePaymentMethod(methodName);
            // The balance delta's sign is dropped, so a delta of -25.00 is collected as 25.00.
            var collectedAmount = Math.Abs(recall.BalanceDelta);
            await __mainWindow.WithBusyAsync("Recording Recall collection", async () =>
            {
                __mainWindow.activeOrderRecallSession = await __mainWindow.api!.CollectOrderRecallAsync(
                    recall.SessionId,
                    collectedAmount,
                    method?.Id,
                    method?.Name ?? methodName,
                    method?.MethodType ?? methodType,
                    $"Order Recall {recall.SessionId}",
                    __mainWindow.OrderAdjustmentPinText,
                    "wpf-recall-collect-" + Guid.NewGuid().ToString("N"),
                    __mainWindow.lifetime.Token);
                __mainWindow.FooterRight = __mainWindow.activeOrderRecallSession.Message;
            });
            // Only a cash collection that reached "committed" builds the local payment records
            // used to open the cash drawer; check collections skip the drawer.
            if (methodType == "cash" &&
                __mainWindow.activeOrderRecallSession is { Status: "committed" })
            {
                // The line records the collected amount and the "Order Recall {id}" reference.
                // That reference is reused as the reference of the approved PaymentResult below.
                var paymentLine = new PaymentLineRequest(
                    method?.Id,
                    method?.Name ?? methodName,
                    methodType,
                    collectedAmount,
                    $"Order Recall {recall.SessionId}",
                    null,
                    false,
                    null,
                    null,
                    "",
                    collectedAmount,
                    0m,
                    "");
                var paymentResult = new PaymentResult(
                    true,
                    "Recall cash adjustment recorded.",
                    collectedAmount,
                    method?.Name ?? methodName,
                    paymentLine.Reference,
                    "",
                    "",
                    "",
                    "",
                    "approved",
                    null,
                    "",
                    "",
                    null,
                    false,
                    false,
                    "",
                    "");
                await __mainWindow.TryOpenCashDrawerAfterPaymentAsync(
                    __mainWindow.activeOrderId,
                    paymentResult,
                    [paymentLine]);
            }
            // The panel closes and the recall ends whether or not the collection committed.
            __mainWindow.CloseOrderAdjustment();
            await __mainWindow.ReturnFromOrderRecallAsync();
            return;
        }

        // Returns the recall difference to the customer. The session must still be authorized with
        // a "refund" direction, and each submission gets a fresh request key like the collect
        // path.
        if (__mainWindow.orderAdjustmentMode == "recall-refund")
        {
            var recall = __mainWindow.activeOrderRecallSession;
            if (recall is not { Status: "authorized", SettlementDirection: "refund" })
            {
                __mainWindow.FooterRight = "Authorized Recall refund is no longer active.";
                __mainWindow.CloseOrderAdjustment();
                return;
            }
            await __mainWindow.WithBusyAsync("Returning Recall difference", async () =>
            {
                __mainWindow.activeOrderRecallSession = await __mainWindow.api!.RefundOrderRecallAsync(
                    recall.SessionId,
                    __mainWindow.OrderAdjustmentPinText,
                    "wpf-recall-refund-" + Guid.NewGuid().ToString("N"),
                    __mainWindow.lifetime.Token);
                __mainWindow.FooterRight = __mainWindow.activeOrderRecallSession.Message;
            });
            __mainWindow.CloseOrderAdjustment();
            await __mainWindow.ReturnFromOrderRecallAsync();
        }
    }

    /// <summary>
    /// Rewrites an oil package locally. The base row is replaced by a new instance sized by the
    /// plan, any existing extra row is removed, and a new extra row is inserted right after the
    /// base when the plan has extra quantity. It throws if the base is no longer on the invoice,
    /// and it points editingInvoiceLine at the new base.
    /// </summary>
    internal static InvoiceLine ApplyManualMetricOilEdit(
        this MainWindow __mainWindow,
        InvoiceLine baseLine,
        decimal quantity,
        bool taxable,
        decimal baseQuarts,
        decimal basePrice,
        decimal extraQuartPrice,
        string pricingDetail)
    {
        var baseIndex = __mainWindow.InvoiceLines.IndexOf(baseLine);
        if (baseIndex < 0)
        {
            throw new InvalidOperationException("The oil package is no longer on this invoice.");
        }
        var plan = MetricOilPackagePolicy.Plan(quantity, baseQuarts, basePrice, extraQuartPrice);
        var existingExtra = MetricOilPackagePolicy.FindExtra(__mainWindow.InvoiceLines, baseLine);
        // The base keeps its key, server id, locks and refunded amounts. It is marked
        // ManualInvoiceEditPending and takes only the plan's base share of the quantity.
        var updatedBase = new InvoiceLine
        {
            Key = baseLine.Key,
            ServerItemId = baseLine.ServerItemId,
            StockItemId = baseLine.StockItemId,
            ProductReference = baseLine.ProductReference,
            PersistEnteredPricing = false,
            PricingBrand = baseLine.PricingBrand,
            OilType = baseLine.OilType,
            Viscosity = baseLine.Viscosity,
            Category = baseLine.Category,
            Name = baseLine.Name,
            ReceiptLabel = baseLine.ReceiptLabel,
            ManualInvoiceEditPending = true,
            Quantity = plan.BaseQuantity,
            UnitPrice = plan.BaseUnitPrice,
            Taxable = taxable,
            QuantityLocked = baseLine.QuantityLocked,
            PriceLocked = baseLine.PriceLocked,
            PricingMode = "base_plus_extra",
            PricingDetail = pricingDetail,
            BaseQuarts = baseQuarts,
            BasePrice = basePrice,
            ExtraQuartPrice = extraQuartPrice,
            RefundedAmount = baseLine.RefundedAmount,
            RefundedTaxAmount = baseLine.RefundedTaxAmount
        };
        __mainWindow.InvoiceLines[baseIndex] = updatedBase;
        // The old extra row is always dropped. When the plan's ExtraQuantity is zero the package
        // ends up as the base row alone.
        if (existingExtra != null)
        {
            __mainWindow.InvoiceLines.Remove(existingExtra);
        }
        if (plan.ExtraQuantity > 0)
        {
            var extra = new InvoiceLine
            {
                Key = existingExtra?.Key ?? Guid.NewGuid().ToString("N"),
                ServerItemId = existingExtra?.ServerItemId,
                StockItemId = existingExtra?.StockItemId ?? baseLine.StockItemId,
                ProductReference = existingExtra?.ProductReference ?? baseLine.ProductReference,
                PersistEnteredPricing = false,
                PricingBrand = baseLine.PricingBrand,
                OilType = baseLine.OilType,
                Viscosity = baseLine.Viscosity,
                Category = "oil_extra",
                Name = "Extra Oil · " + baseLine.Name,
                ReceiptLabel = existingExtra?.ReceiptLabel ?? "",
                ManualInvoiceEditPending = true,
                Quantity = plan.ExtraQuantity,
                UnitPrice = plan.ExtraUnitPrice,
                Taxable = taxable,
                QuantityLocked = false,
                PriceLocked = baseLine.PriceLocked,
                PricingMode = "extra_quart",
                PricingDetail = $"{plan.ExtraQuantity:0.##} extra qt × {plan.ExtraUnitPrice:C}",
                BaseQuarts = baseQuarts,
                BasePrice = basePrice,
                ExtraQuartPrice = extraQuartPrice,
                RefundedAmount = existingExtra?.RefundedAmount ?? 0m,
                RefundedTaxAmount = existingExtra?.RefundedTaxAmount ?? 0m
            };
            // The base index is read again because removing an extra row that sat before the base
            // shifts it. Math.Min caps the insert position at Count, which appends.
            var updatedBaseIndex = __mainWindow.InvoiceLines.IndexOf(updatedBase);
            __mainWindow.InvoiceLines.Insert(Math.Min(updatedBaseIndex + 1, __mainWindow.InvoiceLines.Count), extra);
        }
        __mainWindow.editingInvoiceLine = updatedBase;
        return updatedBase;
    }

    /// <summary>
    /// Sends one edited line to the server. Manual edits with a positive ServerItemId are recorded
    /// in explicitManualInvoiceEdits before the gate is awaited, so the mark exists while the call
    /// waits its turn.
    /// </summary>
    internal static async Task SyncInvoiceLineUpdateAsync(
        this MainWindow __mainWindow,
        InvoiceLine line,
        long invoiceRevision,
        bool manualInvoiceEdit = false)
    {
        if (__mainWindow.activeOrderId == null)
        {
            return;
        }
        var orderId = __mainWindow.activeOrderId.Value;
        if (manualInvoiceEdit && line.ServerItemId is > 0)
        {
            __mainWindow.explicitManualInvoiceEdits.Add(
                InvoiceCheckoutSnapshotPolicy.ManualEditKey(orderId, line.ServerItemId.Value));
            line.ManualInvoiceEditPending = true;
        }
        // If the lifetime token is cancelled, WaitAsync throws before the try block, so the
        // finally never releases a gate that was not taken.
        await __mainWindow.invoiceMutationGate.WaitAsync(__mainWindow.lifetime.Token);
        try
        {
            // Once the gate is held, the order may have changed or the line may have been replaced
            // or removed, or it may still lack a server id; any of these skips the call.
            if (__mainWindow.activeOrderId != orderId || !__mainWindow.InvoiceLines.Contains(line) || line.ServerItemId is null)
            {
                return;
            }
            // The line's state is captured before the request, so the result can be checked
            // against edits made while the call was in flight.
            var submittedMutation = InvoicePricingAuthorityPolicy.CaptureMutation(line);
            var order = await __mainWindow.api!.UpdateItemAsync(
                orderId,
                line.ServerItemId.Value,
                line.Quantity,
                line.UnitPrice,
                line.Taxable,
                __mainWindow.lifetime.Token,
                line.PricingMode,
                line.PricingDetail,
                line.BaseQuarts,
                line.BasePrice,
                line.ExtraQuartPrice,
                line.PersistEnteredPricing,
                line.PricingBrand,
                line.OilType,
                line.Viscosity,
                manualInvoiceEdit,
                true);
            // A response for a different order, or for a row that has since left the collection,
            // is logged and dropped.
            if (__mainWindow.activeOrderId != orderId || !__mainWindow.InvoiceLines.Contains(line))
            {
                FileLogger.Info($"Ignored stale invoice-line update response. RequestedOrder={orderId}; CurrentOrder={__mainWindow.activeOrderId ?? 0}.");
                return;
            }
            __mainWindow.activeOrderNumber = InvoiceIdentityPresentation.DisplayNumber(order.InvoiceNumber, order.OrderNumber);
            if (manualInvoiceEdit)
            {
                // A manual edit keeps the operator's figures, and its persisted total is their
                // product rounded to cents. decimal.Round defaults to banker's rounding, so 3 ×
                // 0.785 = 2.355 gives 2.36 and 2.345 gives 2.34.
                line.PersistedLineTotal = decimal.Round(line.Quantity * line.UnitPrice, 2);
            }
            else if (!InvoicePricingAuthorityPolicy.IsMutationUnchanged(line, submittedMutation))
            {
                InvoicePricingAuthorityPolicy.AttachSavedIdentity(line, order);
                line.PersistedLineTotal = null;
            }
            else
            {
                // ApplySavedItem may return a new instance. In that case it replaces the old row
                // in the collection and the editor, and the local variable follows it.
                var savedLine = InvoicePricingAuthorityPolicy.ApplySavedItem(line, order);
                if (!object.ReferenceEquals(savedLine, line))
                {
                    var index = __mainWindow.InvoiceLines.IndexOf(line);
                    if (index < 0)
                    {
                        return;
                    }
                    __mainWindow.InvoiceLines[index] = savedLine;
                    if (object.ReferenceEquals(__mainWindow.editingInvoiceLine, line))
                    {
                        __mainWindow.editingInvoiceLine = savedLine;
                    }
                    line = savedLine;
                }
            }
            // LoadOrderTotalsAsync receives the revision taken before the mutation, and the manual
            // flag is passed on to it.
            await __mainWindow.LoadOrderTotalsAsync(orderId, invoiceRevision, manualInvoiceEdit);
            if (!string.IsNullOrWhiteSpace(order.Message))
            {
                __mainWindow.FooterRight = order.Message;
            }
            __mainWindow.OnPropertyChanged(nameof(MainWindow.InvoiceNumber));
        }
        catch (Exception ex)
        {
            // A failed manual edit stays visible. Clearing authoritativeOrderTotal makes the money
            // bindings stop showing the server total, and the edit is left to be reconciled at
            // payment.
            if (manualInvoiceEdit)
            {
                FileLogger.Error($"Manual invoice item update failed for order {orderId}; retaining the operator's visible edit for checkout reconciliation.", ex);
                __mainWindow.authoritativeOrderTotal = null;
                __mainWindow.RefreshMoneyBindings();
                __mainWindow.FooterRight = "The visible invoice edit is retained and will be reconciled again at payment. " + ex.Message;
                return;
            }
            FileLogger.Error($"Invoice item update failed for order {orderId}; restoring authoritative server rows.", ex);
            // For non-manual edits, the server rows are restored. This runs while the gate is
            // still held, which is safe because ReconcileActiveInvoiceFromServerAsync does not
            // wait on the gate.
            await __mainWindow.ReconcileActiveInvoiceFromServerAsync(orderId);
            __mainWindow.FooterRight = "Item update failed: " + ex.Message;
        }
        finally
        {
            __mainWindow.invoiceMutationGate.Release();
        }
    }

    /// <summary>
    /// Sends a whole package edit and returns true only when the server accepted it for the
    /// still-active order. A missing order id or base server id returns false before any
    /// manual-edit mark is made.
    /// </summary>
    internal static async Task<bool> SyncMetricOilPackageUpdateAsync(
        this MainWindow __mainWindow,
        InvoiceLine baseLine,
        decimal quantity,
        bool taxable,
        decimal baseQuarts,
        decimal basePrice,
        decimal extraQuartPrice,
        string pricingDetail,
        bool manualInvoiceEdit = false,
        long? invoiceRevision = null)
    {
        if (__mainWindow.activeOrderId == null || baseLine.ServerItemId == null)
        {
            return false;
        }
        var orderId = __mainWindow.activeOrderId.Value;
        if (manualInvoiceEdit)
        {
            __mainWindow.explicitManualInvoiceEdits.Add(
                InvoiceCheckoutSnapshotPolicy.ManualEditKey(orderId, baseLine.ServerItemId.Value));
            baseLine.ManualInvoiceEditPending = true;
        }
        await __mainWindow.invoiceMutationGate.WaitAsync(__mainWindow.lifetime.Token);
        try
        {
            if (__mainWindow.activeOrderId != orderId)
            {
                return false;
            }
            var order = await __mainWindow.api!.UpdateMetricOilPackageAsync(
                orderId,
                baseLine.ServerItemId.Value,
                quantity,
                taxable,
                baseQuarts,
                basePrice,
                extraQuartPrice,
                pricingDetail,
                baseLine.PricingBrand,
                baseLine.OilType,
                baseLine.Viscosity,
                __mainWindow.lifetime.Token,
                manualInvoiceEdit,
                true);
            if (__mainWindow.activeOrderId != orderId)
            {
                return false;
            }
            __mainWindow.activeOrderNumber = InvoiceIdentityPresentation.DisplayNumber(order.InvoiceNumber, order.OrderNumber);
            // A manual package edit keeps the local rows and stores the plan's base line total.
            // Other edits reconcile with acceptCurrentMutationResult, which bypasses the
            // locally-authoritative skip and keeps recorded manual edits.
            if (manualInvoiceEdit)
            {
                var manualPlan = MetricOilPackagePolicy.Plan(quantity, baseQuarts, basePrice, extraQuartPrice);
                baseLine.PersistedLineTotal = manualPlan.BaseLineTotal;
                await __mainWindow.LoadOrderTotalsAsync(
                    orderId,
                    invoiceRevision,
                    true);
            }
            else
            {
                await __mainWindow.ReconcileActiveInvoiceFromServerAsync(orderId, acceptCurrentMutationResult: true);
            }
            __mainWindow.FooterRight = string.IsNullOrWhiteSpace(order.Message) ? "Oil package updated." : order.Message;
            __mainWindow.OnPropertyChanged(nameof(MainWindow.InvoiceNumber));
            return true;
        }
        catch (Exception ex)
        {
            // Mirrors SyncInvoiceLineUpdateAsync: a manual failure keeps the visible package and
            // clears the server total, while any other failure restores server rows. Both paths
            // return false.
            if (manualInvoiceEdit)
            {
                FileLogger.Error($"Manual metric oil package update failed for order {orderId}; retaining the visible package for checkout reconciliation.", ex);
                __mainWindow.authoritativeOrderTotal = null;
                __mainWindow.RefreshMoneyBindings();
                __mainWindow.FooterRight = "The visible oil-package edit is retained and will be reconciled again at payment. " + ex.Message;
            }
            else
            {
                FileLogger.Error($"Metric oil package update failed for order {orderId}; restoring authoritative rows.", ex);
                await __mainWindow.ReconcileActiveInvoiceFromServerAsync(orderId);
                __mainWindow.FooterRight = "Oil package was not updated: " + ex.Message;
            }
            return false;
        }
        finally
        {
            __mainWindow.invoiceMutationGate.Release();
        }
    }

    /// <summary>
    /// Deletes a package base and its extra row on the server, then rebuilds the rows from the
    /// server. The only order check happens after the call, and a changed order returns false.
    /// </summary>
    internal static async Task<bool> SyncMetricOilPackageDeleteAsync(this MainWindow __mainWindow, InvoiceLine baseLine)
    {
        if (__mainWindow.activeOrderId == null || baseLine.ServerItemId == null)
        {
            return false;
        }
        var orderId = __mainWindow.activeOrderId.Value;
        await __mainWindow.invoiceMutationGate.WaitAsync(__mainWindow.lifetime.Token);
        try
        {
            var order = await __mainWindow.api!.DeleteMetricOilPackageAsync(
                orderId,
                baseLine.ServerItemId.Value,
                __mainWindow.lifetime.Token);
            if (__mainWindow.activeOrderId != orderId)
            {
                return false;
            }
            __mainWindow.activeOrderNumber = InvoiceIdentityPresentation.DisplayNumber(order.InvoiceNumber, order.OrderNumber);
            // Without the accept flag this reload is skipped for locally authoritative orders or
            // orders with manual state; in that case only the bindings refresh.
            await __mainWindow.ReconcileActiveInvoiceFromServerAsync(orderId);
            __mainWindow.FooterRight = string.IsNullOrWhiteSpace(order.Message) ? "Oil package removed." : order.Message;
            __mainWindow.OnPropertyChanged(nameof(MainWindow.InvoiceNumber));
            return true;
        }
        catch (Exception ex)
        {
            FileLogger.Error($"Metric oil package delete failed for order {orderId}; restoring authoritative rows.", ex);
            await __mainWindow.ReconcileActiveInvoiceFromServerAsync(orderId);
            __mainWindow.FooterRight = "Oil package was not removed: " + ex.Message;
            return false;
        }
        finally
        {
            __mainWindow.invoiceMutationGate.Release();
        }
    }

    /// <summary>
    /// Saves a row that has already been added to InvoiceLines. The method returns false when no
    /// order is active, when the order changed or the row was removed before the call, when the
    /// response arrives stale, or when the add failed.
    /// </summary>
    internal static async Task<bool> SyncInvoiceLineAddAsync(this MainWindow __mainWindow, InvoiceLine line, long invoiceRevision)
    {
        if (__mainWindow.activeOrderId == null)
        {
            return false;
        }
        var orderId = __mainWindow.activeOrderId.Value;
        await __mainWindow.invoiceMutationGate.WaitAsync(__mainWindow.lifetime.Token);
        try
        {
            if (__mainWindow.activeOrderId != orderId || !__mainWindow.InvoiceLines.Contains(line))
            {
                return false;
            }
            var submittedMutation = InvoicePricingAuthorityPolicy.CaptureMutation(line);
            var order = await __mainWindow.api!.AddItemAsync(
                orderId,
                line.Name,
                line.Quantity,
                line.UnitPrice,
                line.Taxable,
                line.Category,
                line.QuantityLocked,
                line.PriceLocked,
                __mainWindow.lifetime.Token,
                line.PricingMode,
                line.PricingDetail,
                line.BaseQuarts,
                line.BasePrice,
                line.ExtraQuartPrice,
                line.StockItemId,
                line.ProductReference,
                line.PersistEnteredPricing,
                line.PricingBrand,
                line.OilType,
                line.Viscosity,
                line.ReceiptLabel);
            // Stale add responses are dropped with the same rules as updates. A row whose local
            // state changed during the call keeps that state and only gains its saved identity.
            if (__mainWindow.activeOrderId != orderId || !__mainWindow.InvoiceLines.Contains(line))
            {
                FileLogger.Info($"Ignored stale invoice-line add response. RequestedOrder={orderId}; CurrentOrder={__mainWindow.activeOrderId ?? 0}.");
                return false;
            }
            if (!InvoicePricingAuthorityPolicy.IsMutationUnchanged(line, submittedMutation))
            {
                InvoicePricingAuthorityPolicy.AttachSavedIdentity(line, order);
                line.PersistedLineTotal = null;
            }
            else
            {
                var savedLine = InvoicePricingAuthorityPolicy.ApplySavedItem(line, order);
                if (!object.ReferenceEquals(savedLine, line))
                {
                    var index = __mainWindow.InvoiceLines.IndexOf(line);
                    if (index < 0)
                    {
                        return false;
                    }
                    __mainWindow.InvoiceLines[index] = savedLine;
                    if (object.ReferenceEquals(__mainWindow.editingInvoiceLine, line))
                    {
                        __mainWindow.editingInvoiceLine = savedLine;
                    }
                    line = savedLine;
                }
            }
            __mainWindow.activeOrderNumber = InvoiceIdentityPresentation.DisplayNumber(order.InvoiceNumber, order.OrderNumber);
            __mainWindow.OnPropertyChanged(nameof(MainWindow.InvoiceNumber));
            // A new row can change the taxable and untaxable mix, so the bulk tax state is
            // re-notified before totals load.
            __mainWindow.NotifyInvoiceTaxBulkState();
            await __mainWindow.LoadOrderTotalsAsync(orderId, invoiceRevision);
            return true;
        }
        catch (Exception ex)
        {
            FileLogger.Error($"Invoice item add failed for order {orderId}; removing any client-only row and restoring authoritative server rows.", ex);
            // A row the server never saved (no ServerItemId) is removed from the still-active
            // order and the server total cleared before the server rows are reloaded.
            if (__mainWindow.activeOrderId == orderId && line.ServerItemId == null)
            {
                __mainWindow.InvoiceLines.Remove(line);
                __mainWindow.authoritativeOrderTotal = null;
                __mainWindow.RefreshMoneyBindings();
            }
            await __mainWindow.ReconcileActiveInvoiceFromServerAsync(orderId);
            __mainWindow.FooterRight = "Item was not saved: " + ex.Message;
            return false;
        }
        finally
        {
            __mainWindow.invoiceMutationGate.Release();
        }
    }

    /// <summary>
    /// Replaces the visible rows with the server's rows for the still-active order. Without
    /// acceptCurrentMutationResult, orders that are locally authoritative or hold explicit manual
    /// state are not overwritten; only bindings refresh.
    /// </summary>
    internal static async Task ReconcileActiveInvoiceFromServerAsync(
        this MainWindow __mainWindow,
        int orderId,
        bool acceptCurrentMutationResult = false)
    {
        if (__mainWindow.activeOrderId != orderId)
        {
            return;
        }
        if (!acceptCurrentMutationResult &&
            (__mainWindow.locallyAuthoritativeInvoiceOrders.Contains(orderId) ||
             __mainWindow.HasExplicitManualInvoiceState(orderId)))
        {
            __mainWindow.RefreshMoneyBindings();
            __mainWindow.RefreshShell();
            return;
        }
        try
        {
            var lines = await __mainWindow.api!.GetOrderItemsAsync(orderId, __mainWindow.lifetime.Token);
            // The order is checked again after the fetch, because the operator may have switched
            // orders during the await.
            if (__mainWindow.activeOrderId != orderId)
            {
                return;
            }
            // When accepting a mutation result, PreserveExplicitManualEdits combines the server
            // rows with the current rows for recorded manual edits; otherwise the server rows are
            // used as they are.
            var reconciled = acceptCurrentMutationResult
                ? InvoiceCheckoutSnapshotPolicy.PreserveExplicitManualEdits(
                    orderId,
                    __mainWindow.InvoiceLines,
                    lines,
                    __mainWindow.explicitManualInvoiceEdits)
                : lines;
            __mainWindow.ReplaceInvoiceLinesNewestFirst(reconciled);
            await __mainWindow.LoadOrderTotalsAsync(orderId);
            __mainWindow.RefreshMoneyBindings();
            __mainWindow.RefreshShell();
        }
        catch (Exception ex)
        {
            FileLogger.Error($"Invoice reconciliation failed for order {orderId}.", ex);
        }
    }

    /// <summary>
    /// Deletes a row that was already removed locally. A row without a ServerItemId was never
    /// saved, so no server call is made.
    /// </summary>
    internal static async Task SyncInvoiceLineDeleteAsync(this MainWindow __mainWindow, InvoiceLine line, long invoiceRevision)
    {
        if (__mainWindow.activeOrderId == null || line.ServerItemId == null)
        {
            return;
        }
        var orderId = __mainWindow.activeOrderId.Value;
        await __mainWindow.invoiceMutationGate.WaitAsync(__mainWindow.lifetime.Token);
        try
        {
            if (__mainWindow.activeOrderId != orderId)
            {
                return;
            }
            var order = await __mainWindow.api!.DeleteItemAsync(orderId, line.ServerItemId.Value, __mainWindow.lifetime.Token);
            if (__mainWindow.activeOrderId != orderId)
            {
                FileLogger.Info($"Ignored stale invoice-line delete response. RequestedOrder={orderId}; CurrentOrder={__mainWindow.activeOrderId ?? 0}.");
                return;
            }
            __mainWindow.activeOrderNumber = InvoiceIdentityPresentation.DisplayNumber(order.InvoiceNumber, order.OrderNumber);
            await __mainWindow.LoadOrderTotalsAsync(orderId, invoiceRevision);
            if (!string.IsNullOrWhiteSpace(order.Message))
            {
                __mainWindow.FooterRight = order.Message;
            }
            __mainWindow.OnPropertyChanged(nameof(MainWindow.InvoiceNumber));
        }
        catch (Exception ex)
        {
            FileLogger.Error($"Invoice item delete failed for order {orderId}; restoring authoritative server rows.", ex);
            await __mainWindow.ReconcileActiveInvoiceFromServerAsync(orderId);
            __mainWindow.FooterRight = "Item delete failed: " + ex.Message;
        }
        finally
        {
            __mainWindow.invoiceMutationGate.Release();
        }
    }

    /// <summary>
    /// Invoice actions need an editable invoice with at least one line; otherwise the same "add an
    /// item" message is shown for both cases.
    /// </summary>
    internal static void OpenInvoiceActions(this MainWindow __mainWindow)
    {
        if (!__mainWindow.CanEditActiveInvoice() || __mainWindow.InvoiceLines.Count == 0)
        {
            __mainWindow.FooterRight = "Add an invoice item before using invoice actions.";
            return;
        }

        __mainWindow.showInvoiceActionsOverlay = true;
        __mainWindow.OnPropertyChanged(nameof(MainWindow.InvoiceActionsVisibility));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.InvoiceActionsItemCountText));
        __mainWindow.NotifyInvoiceTaxBulkState();
    }

    internal static void CloseInvoiceActions(this MainWindow __mainWindow)
    {
        __mainWindow.showInvoiceActionsOverlay = false;
        __mainWindow.OnPropertyChanged(nameof(MainWindow.InvoiceActionsVisibility));
    }

    /// <summary>
    /// The primary action either saves the order as a quote or clears the invoice, depending on
    /// UseClearInvoicePrimaryAction.
    /// </summary>
    internal static async Task ExecuteInvoiceQuoteActionAsync(this MainWindow __mainWindow)
    {
        if (!__mainWindow.UseClearInvoicePrimaryAction())
        {
            await __mainWindow.SaveCurrentOrderAsQuoteAsync();
            return;
        }

        await __mainWindow.ConfirmAndClearCurrentInvoiceAsync();
    }

    /// <summary>
    /// Asks before clearing every line. The count and label are taken before the actions overlay
    /// closes, so the dialog names the invoice as it was.
    /// </summary>
    internal static async Task ConfirmAndClearCurrentInvoiceAsync(this MainWindow __mainWindow)
    {
        if (!__mainWindow.CanEditActiveInvoice() || __mainWindow.InvoiceLines.Count == 0)
        {
            __mainWindow.CloseInvoiceActions();
            __mainWindow.FooterRight = "This invoice has no editable items to clear.";
            return;
        }

        var count = __mainWindow.InvoiceLines.Count;
        var invoiceLabel = string.IsNullOrWhiteSpace(__mainWindow.InvoiceNumber)
            ? "this invoice"
            : "invoice " + __mainWindow.InvoiceNumber;
        __mainWindow.CloseInvoiceActions();
        var confirmed = await __mainWindow.ShowDriveChoiceAsync(
            $"Clear all {count} {(count == 1 ? "item" : "items")} from {invoiceLabel}? " +
            "The customer and vehicle will stay attached. This cannot be undone.",
            "Clear Invoice",
            "Keep Invoice",
            "INVOICE ACTION",
            "Clear this invoice?",
            null,
            "Cancel");
        // A null dialog result, as when the dialog is dismissed, counts as not confirmed.
        if (!(confirmed ?? false))
        {
            __mainWindow.FooterRight = "Invoice was not cleared.";
            return;
        }
        // An order with no id or id 0 has no server rows, so the lines and discount are cleared
        // locally only.
        if (__mainWindow.activeOrderId is null || __mainWindow.activeOrderId == 0)
        {
            __mainWindow.ReplaceInvoiceLinesNewestFirst(Array.Empty<InvoiceLine>());
            __mainWindow.ClearOrderDiscount();
            __mainWindow.FooterRight = "Invoice cleared. Customer and vehicle remain attached.";
            __mainWindow.RefreshShell(force: true);
            return;
        }
        await __mainWindow.ApplyInvoiceBulkActionAsync("clear");
    }

    /// <summary>
    /// Runs "clear", "make_taxable" or, for any other action string, the remove-tax path on the
    /// server. It then reloads the rows, since the server now determines every line's tax and
    /// presence.
    /// </summary>
    internal static async Task ApplyInvoiceBulkActionAsync(this MainWindow __mainWindow, string action)
    {
        if (__mainWindow.activeOrderId is null || __mainWindow.activeOrderId == 0 ||
            __mainWindow.activeOrderClosed || __mainWindow.InvoiceLines.Count == 0)
        {
            __mainWindow.CloseInvoiceActions();
            __mainWindow.FooterRight = "This invoice cannot be changed.";
            return;
        }

        var orderId = __mainWindow.activeOrderId.Value;
        __mainWindow.CloseInvoiceActions();
        await __mainWindow.WithBusyAsync(
            action == "clear" ? "Clearing invoice" : action == "make_taxable" ? "Restoring tax on invoice items" : "Removing tax from invoice items",
            async () =>
            {
                // The gate is taken inside the busy callback, so the bulk action waits for any
                // in-flight line sync to finish first.
                await __mainWindow.invoiceMutationGate.WaitAsync(__mainWindow.lifetime.Token);
                try
                {
                    if (__mainWindow.activeOrderId != orderId)
                    {
                        return;
                    }
                    if (orderId > 0)
                    {
                        // A row without a positive server id is not yet saved. The server rows are
                        // reloaded once, and the action stops if unsaved rows remain, so the bulk
                        // call never runs against a partial server invoice.
                        var unpersistedLine = __mainWindow.InvoiceLines.Any(line => (line.ServerItemId ?? 0) <= 0);
                        if (unpersistedLine)
                        {
                            await __mainWindow.ReconcileActiveInvoiceFromServerAsync(orderId);
                            if (__mainWindow.activeOrderId != orderId ||
                                __mainWindow.InvoiceLines.Any(line => (line.ServerItemId ?? 0) <= 0))
                            {
                                __mainWindow.FooterRight = "Wait for every invoice item to finish saving, then try again.";
                                return;
                            }
                        }
                    }
                    var invoiceRevision = __mainWindow.InvalidateInvoiceTotalsForMutation();
                    var result = await __mainWindow.financialCoordinator.ApplyInvoiceBulkActionAsync(orderId, action);
                    if (__mainWindow.activeOrderId != orderId)
                    {
                        FileLogger.Info($"Ignored stale invoice bulk-action response. RequestedOrder={orderId}; CurrentOrder={__mainWindow.activeOrderId ?? 0}.");
                        return;
                    }
                    // EnsureClearInvoiceDiscountResetAsync can stop the refresh. In that case the
                    // rows and totals are left as they are.
                    if (!await __mainWindow.EnsureClearInvoiceDiscountResetAsync(action, result, orderId))
                    {
                        return;
                    }
                    // After a bulk action the server owns every row, so recorded manual edits for
                    // this order are forgotten before its rows are loaded.
                    __mainWindow.ForgetExplicitManualInvoiceEdits(orderId);
                    var lines = await __mainWindow.api!.GetOrderItemsAsync(orderId, __mainWindow.lifetime.Token);
                    __mainWindow.ReplaceInvoiceLinesNewestFirst(lines);
                    __mainWindow.activeOrderNumber = InvoiceIdentityPresentation.DisplayNumber(result.InvoiceNumber, result.OrderNumber);
                    await __mainWindow.LoadOrderTotalsAsync(orderId, invoiceRevision);
                    __mainWindow.FooterRight = string.IsNullOrWhiteSpace(result.Message)
                        ? action == "clear" ? "Invoice cleared." : action == "make_taxable" ? "All invoice items are now taxable." : "All invoice items are now untaxable."
                        : result.Message;
                    __mainWindow.OnPropertyChanged(nameof(MainWindow.InvoiceNumber));
                    __mainWindow.OnPropertyChanged(nameof(MainWindow.InvoiceActionsItemCountText));
                    __mainWindow.RefreshShell(force: true);
                }
                catch (Exception ex)
                {
                    FileLogger.Error($"Invoice bulk action '{action}' failed for order {orderId}; restoring authoritative server rows.", ex);
                    await __mainWindow.ReconcileActiveInvoiceFromServerAsync(orderId);
                    __mainWindow.FooterRight = "Invoice action failed: " + ex.Message;
                }
                finally
                {
                    __mainWindow.invoiceMutationGate.Release();
                }
            });
    }

    /// <summary>
    /// Closes the active order with the given payment method and an items snapshot captured just
    /// before the call. Without a staff selection, the current user fills both staff roles.
    /// </summary>
    internal static async Task CloseActiveOrderAsync(this MainWindow __mainWindow, string method)
    {
        if (__mainWindow.activeOrderId is null)
        {
            __mainWindow.FooterRight = "No order is active";
            return;
        }
        await __mainWindow.WithBusyAsync("Closing order", async () =>
        {
            var staff = __mainWindow.orderStaffWorkflow.Selection ??
                new OrderStaffAssignment(
                    __mainWindow.currentUserId,
                    __mainWindow.currentUserName,
                    __mainWindow.currentUserId,
                    __mainWindow.currentUserName);
            var closingOrderId = __mainWindow.activeOrderId.Value;
            var closeItems = __mainWindow.CaptureInvoiceCloseSnapshot(closingOrderId);
            var result = await __mainWindow.financialCoordinator.CloseOrderAsync(
                closingOrderId,
                method,
                "PitPro POS payment",
                null,
                staff,
                closeItems);
            __mainWindow.FooterRight = result.Message;
            // A result that is not Ok leaves the order and its rows in place with the server's
            // message. The lambda returns, but the menu is still shown afterwards.
            if (!result.Ok)
            {
                return;
            }
            // On success the manual-edit records, rows, id, opened time and discount are cleared,
            // and the window returns to an empty "Draft" order.
            __mainWindow.ForgetExplicitManualInvoiceEdits(closingOrderId);
            __mainWindow.InvoiceLines.Clear();
            __mainWindow.activeOrderId = null;
            __mainWindow.ClearActiveOrderOpenedAt();
            __mainWindow.activeOrderNumber = "Draft";
            __mainWindow.activeOrderClosed = false;
            __mainWindow.ClearOrderDiscount();
            __mainWindow.RefreshMoneyBindings();
        });
        __mainWindow.ShowMenu();
    }
}
