/*
 * Extension methods on the main window that edit invoice rows, apply and remove order discounts,
 * run voids, refunds and recall settlements, and push each invoice change to the API. A change
 * follows one path. The visible `InvoiceLines` collection is changed first.
 * `InvalidateInvoiceTotalsForMutation` then hands out a revision number. A Sync method then waits
 * on `invoiceMutationGate` and calls the API. After every await it checks that `activeOrderId`
 * still names the same order before it touches the screen. On failure it either promotes the
 * visible invoice to an offline shadow or reloads the authoritative rows from the server. Editor
 * state lives in fields on the window: `editingInvoiceLine`, `invoiceEditPriceOverrideAuthorized`
 * and `showInvoiceEdit`. It must be set through `ShowInvoiceLineEditor` and cleared through
 * `CloseInvoiceLineEditor`.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
namespace MelreVo;
/// <summary>
/// Stateless holder for the extension methods. All the state they read and write belongs to the
/// `MainWindow` instance passed as `__mainWindow`, so two windows never share editor or discount
/// state.
/// </summary>
internal static class InvoiceMutationsController
{
    /// <summary>
    /// Opens the line editor for the row passed as the command parameter. Any parameter that is not
    /// an `InvoiceLine` is ignored without a message. A closed order can still be edited while a
    /// recall session is active, because that session is how corrections to closed invoices are
    /// made.
    /// </summary>
    internal static void ShowInvoiceLineEditor(this MainWindow __mainWindow, object parameter)
    {
        if (__mainWindow.activeOrderClosed && __mainWindow.activeOrderRecallSession is null)
        {
            __mainWindow.FooterRight = "Closed invoices are read-only. " +
                                   "Use void or refund.";
            return;
        }
        if (parameter is not InvoiceLine line)
            return;

        // When the clicked row belongs to a metric oil package, the editor works on the package's
        // base row. If `FindBase` returns null, the clicked row itself is edited.
        line = MetricOilPackagePolicy.FindBase(__mainWindow.InvoiceLines, line) ?? line;
        __mainWindow.editingInvoiceLine = line;
        // Each open starts unauthorized, so a manager override granted for one row never carries
        // over to the next row that is opened.
        __mainWindow.invoiceEditPriceOverrideAuthorized = false;
        // For a package base row, the quantity box shows the package total from `TotalQuantity`
        // rather than the base row's own quantity. Save hands that total back to
        // `MetricOilPackagePolicy.Plan`, which splits it again into base and extra rows.
        var editedQuantity = MetricOilPackagePolicy.IsBase(line)
            ? MetricOilPackagePolicy.TotalQuantity(__mainWindow.InvoiceLines, line)
            : line.Quantity;
        // The "0.##" format drops trailing zeros and shows at most two decimals. For example, 5.00
        // shows as "5" and 4.50 shows as "4.5".
        __mainWindow.InvoiceEditQtyText = editedQuantity.ToString("0.##");
        __mainWindow.InvoiceEditPriceText = line.UnitPrice.ToString("0.##");
        var baseQuarts = line.BaseQuarts;
        var basePrice = line.BasePrice;
        var extraPrice = line.ExtraQuartPrice;
        // The stored metric fields take priority. Only when at least one is null is
        // `PricingDetail` parsed. Even then `??=` fills only the missing ones, so a stored base
        // price is never replaced by a parsed one.
        if ((!baseQuarts.HasValue || !basePrice.HasValue || !extraPrice.HasValue) &&
            OrderWorkflowMath.TryParseMetricPricing(line.PricingDetail, out var parsedBaseQuarts, out var parsedBasePrice, out var parsedExtraPrice))
        {
            baseQuarts ??= parsedBaseQuarts;
            basePrice ??= parsedBasePrice;
            extraPrice ??= parsedExtraPrice;
        }
        // A field with no stored or parsed value shows as an empty box rather than "0". Saving in
        // metric mode then fails validation until the operator fills it in.
        __mainWindow.InvoiceEditBaseQtyText = baseQuarts?.ToString("0.##") ?? "";
        __mainWindow.InvoiceEditBasePriceText = basePrice?.ToString("0.##") ?? "";
        __mainWindow.InvoiceEditExtraPriceText = extraPrice?.ToString("0.##") ?? "";
        __mainWindow.InvoiceEditTaxable = line.Taxable;
        // `showInvoiceEdit` and the editing fields must be set before these notifications. Each
        // notified property is derived from that state, and the bindings re-read it when notified.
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
        // The unlock command's can-execute state depends on the row just loaded and on the reset
        // authorization flag, so it is re-evaluated after both are set.
        __mainWindow.RefreshInvoicePriceUnlockCommandState();
        // Focus moves into the overlay only after it has been made visible by the notifications
        // above.
        __mainWindow.FocusOpenedOverlay(__mainWindow.InvoiceEditOverlayRoot);
    }

    /// <summary>
    /// Only a `RelayCommand` can be told to re-raise `CanExecuteChanged`. Any other command type,
    /// or none, is left as it is.
    /// </summary>
    internal static void RefreshInvoicePriceUnlockCommandState(this MainWindow __mainWindow)
    {
        if (__mainWindow.InvoiceEditPriceUnlockCommand is RelayCommand command)
            command.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Asks for a manager PIN so that a price-locked row can be repriced. It does nothing unless
    /// the editor is open, the row is price-locked and no override has been granted yet. That makes
    /// repeated clicks harmless once the override is granted.
    /// </summary>
    internal static async Task RequestInvoicePriceUnlockAsync(this MainWindow __mainWindow)
    {
        if (!__mainWindow.showInvoiceEdit ||
            __mainWindow.editingInvoiceLine?.PriceLocked != true ||
            __mainWindow.invoiceEditPriceOverrideAuthorized)
        {
            return;
        }
        // The PIN check needs an authenticated API client. A null `api` also fails this pattern
        // and gets the sign-in message.
        if (__mainWindow.api is not { IsAuthenticated: true })
        {
            __mainWindow.FooterRight = "Sign in before " +
                                   "requesting a manager " +
                                   "price override.";
            return;
        }

        // This method only shows the PIN overlay under the "invoice_price_override" key. It does
        // not wait for the outcome, and it does not set `invoiceEditPriceOverrideAuthorized`
        // itself.
        SettingsWorkspaceController.ShowManagerPinOverlay(
            __mainWindow,
            "invoice_price_override");
        // There is no other await here, so the returned task is already complete when the overlay
        // is shown.
        await Task.CompletedTask;
    }

    /// <summary>
    /// Saves the open editor through one of three exclusive paths: a recall-session correction, a
    /// metric oil package base row, or a plain row. Each path first validates the typed text. On
    /// invalid input it writes a footer message and returns with the editor still open.
    /// </summary>
    internal static async void SaveInvoiceLineEdit(this MainWindow __mainWindow)
    {
        if (__mainWindow.editingInvoiceLine is null)
            return;
        // Zero and negative quantities are rejected, as is text that does not parse.
        // `decimal.TryParse` without a culture argument uses the current culture's decimal
        // separator.
        if (!decimal.TryParse(
            __mainWindow.InvoiceEditQtyText,
            out var quantity) ||
            quantity <= 0)
        {
            __mainWindow.FooterRight = "Enter a valid quantity.";
            return;
        }

        // Starting from the row's stored values means a straight-price save keeps the row's metric
        // fields and pricing detail unchanged. Only the metric branch below replaces them.
        var baseQuarts = __mainWindow.editingInvoiceLine.BaseQuarts;
        var basePrice = __mainWindow.editingInvoiceLine.BasePrice;
        var extraPrice = __mainWindow.editingInvoiceLine.ExtraQuartPrice;
        var pricingDetail = __mainWindow.editingInvoiceLine.PricingDetail;
        decimal unitPrice;
        if (__mainWindow.InvoiceEditUsesMetricPricing)
        {
            // Base quarts and base price go through the positive-value reader, and the extra-quart
            // price through the non-negative one. One failed read rejects all three, and none of
            // them is applied.
            if (!MainWindow.TryReadPositiveDecimal(
                __mainWindow.InvoiceEditBaseQtyText,
                out var editedBaseQuarts) ||
                !MainWindow.TryReadPositiveDecimal(
                    __mainWindow.InvoiceEditBasePriceText,
                    out var editedBasePrice) ||
                !MainWindow.TryReadNonNegativeDecimal(
                    __mainWindow.InvoiceEditExtraPriceText,
                    out var editedExtraPrice))
            {
                __mainWindow.FooterRight = "Enter valid base quarts, " +
                                       "base price, and extra price.";
                return;
            }
            baseQuarts = editedBaseQuarts;
            basePrice = editedBasePrice;
            extraPrice = editedExtraPrice;
            // In metric mode the typed straight price is ignored. The unit price and pricing
            // detail come from the plan built from the quantity and the three metric values.
            var metricPlan = MetricOilPackagePolicy.Plan(
                quantity,
                editedBaseQuarts,
                editedBasePrice,
                editedExtraPrice);
            unitPrice = metricPlan.BaseUnitPrice;
            pricingDetail = metricPlan.PricingDetail;
        }
        else if (!decimal.TryParse(
            __mainWindow.InvoiceEditPriceText,
            out unitPrice) ||
            unitPrice < 0)
        {
            __mainWindow.FooterRight = "Enter a valid price.";
            return;
        }

        // A recall correction may change only price and taxability. The quantity is taken from the
        // session's original item, so any quantity typed in the editor is discarded. The row is
        // rebuilt quantity-locked and price-unlocked.
        if (__mainWindow.activeOrderRecallSession is { } recallSession)
        {
            // The row is matched to the original item by server item id. If no original item
            // matches, nothing is changed and the editor stays open so the operator can reload.
            var original = recallSession.Items.FirstOrDefault(item =>
                item.Id == __mainWindow.editingInvoiceLine.ServerItemId);
            if (original is null)
            {
                __mainWindow.FooterRight = "The original Recall line could not be verified. Reload the correction.";
                return;
            }

            // If the row is no longer in the collection, no draft is saved, but the editor is
            // still closed below.
            var recallLineIndex = __mainWindow.InvoiceLines.IndexOf(__mainWindow.editingInvoiceLine);
            if (recallLineIndex >= 0)
            {
                // The replacement row copies only identity, naming and category fields from the
                // edited row. Pricing mode, detail and metric values are not carried into the
                // recall draft.
                __mainWindow.InvoiceLines[recallLineIndex] = new() {
                    Key = __mainWindow.editingInvoiceLine.Key,
                    ServerItemId = __mainWindow.editingInvoiceLine.ServerItemId,
                    Category = __mainWindow.editingInvoiceLine.Category,
                    Name = __mainWindow.editingInvoiceLine.Name,
                    ReceiptLabel = __mainWindow.editingInvoiceLine.ReceiptLabel,
                    Quantity = original.Quantity,
                    UnitPrice = unitPrice,
                    Taxable = __mainWindow.InvoiceEditTaxable,
                    QuantityLocked = true,
                    PriceLocked = false
                };
                // Recall edits are persisted through the recall draft, not through the item-update
                // API used by the other two paths.
                await __mainWindow.SaveActiveOrderRecallDraftAsync();
            }
            __mainWindow.CloseInvoiceLineEditor();
            return;
        }
        // Package base rows go through the package update, which can rewrite both the base row and
        // its extra row. The guard needs a server item id and all three metric values, and the row
        // must still be on the invoice.
        if (__mainWindow.InvoiceEditUsesMetricPricing &&
            MetricOilPackagePolicy.IsBase(__mainWindow.editingInvoiceLine))
        {
            if (__mainWindow.editingInvoiceLine.ServerItemId is null ||
                baseQuarts is null || basePrice is null || extraPrice is null ||
                !__mainWindow.InvoiceLines.Contains(__mainWindow.editingInvoiceLine))
            {
                __mainWindow.FooterRight = "The oil package could not be identified. Reload the invoice and try again.";
                return;
            }
            // The visible rows change first. The revision is then taken from
            // `InvalidateInvoiceTotalsForMutation` and passed down, so totals loaded after the
            // sync can be matched to this change. The boolean returned by the sync is not checked:
            // the editor closes whatever its outcome.
            var editedPackage = __mainWindow.ApplyManualMetricOilEdit(
                __mainWindow.editingInvoiceLine,
                quantity,
                __mainWindow.InvoiceEditTaxable,
                baseQuarts.Value,
                basePrice.Value,
                extraPrice.Value,
                pricingDetail);
            var packageInvoiceRevision = PaymentInvoiceAuthorityController.InvalidateInvoiceTotalsForMutation(__mainWindow);
            await __mainWindow.SyncMetricOilPackageUpdateAsync(
                editedPackage,
                quantity,
                __mainWindow.InvoiceEditTaxable,
                baseQuarts.Value,
                basePrice.Value,
                extraPrice.Value,
                pricingDetail,
                true,
                packageInvoiceRevision);
            __mainWindow.CloseInvoiceLineEditor();
            __mainWindow.RefreshMoneyBindings();
            return;
        }

        // The plain path. If the row has left the collection since the editor opened, nothing is
        // saved and the editor just closes.
        var index = __mainWindow.InvoiceLines.IndexOf(__mainWindow.editingInvoiceLine);
        if (index >= 0)
        {
            // Marks a one-screen draft as touched by the operator whenever a row in it is saved.
            if (__mainWindow.IsOneScreenDraftOrderActive())
                __mainWindow.oneScreenDraftUserTouched = true;
            // The unit price follows one rule. A price-locked row keeps its old price unless an
            // override was authorized. For example, if a locked row at 19.99 is saved with 15
            // typed and no override, it stays at 19.99. The pricing mode is forced to
            // "base_plus_extra" only when the editor is in metric mode.
            var edited = new InvoiceLine
            {
                // Preserve the existing key so a manual save never
                // makes this row look newly added.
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
                Quantity = quantity,
                UnitPrice = __mainWindow.editingInvoiceLine.PriceLocked && !__mainWindow.invoiceEditPriceOverrideAuthorized
                    ? __mainWindow.editingInvoiceLine.UnitPrice
                    : unitPrice,
                Taxable = __mainWindow.InvoiceEditTaxable,
                QuantityLocked = false,
                PriceLocked = __mainWindow.editingInvoiceLine.PriceLocked,
                PricingMode = __mainWindow.InvoiceEditUsesMetricPricing ? "base_plus_extra" : __mainWindow.editingInvoiceLine.PricingMode,
                PricingDetail = pricingDetail,
                BaseQuarts = baseQuarts,
                BasePrice = basePrice,
                ExtraQuartPrice = extraPrice
            };
            // Putting a new object at the same index raises a replace notification on the
            // collection, so the list redraws this row. `editingInvoiceLine` still points to the
            // old object until the editor is closed.
            __mainWindow.InvoiceLines[index] = edited;
            var invoiceRevision = PaymentInvoiceAuthorityController.InvalidateInvoiceTotalsForMutation(__mainWindow);
            // `manualInvoiceEdit: true` makes the sync record this row as an explicit operator
            // edit. The sync then keeps the visible values if the server update fails.
            await __mainWindow.SyncInvoiceLineUpdateAsync(edited, invoiceRevision, manualInvoiceEdit: true);
        }

        __mainWindow.CloseInvoiceLineEditor();
        __mainWindow.RefreshMoneyBindings();
    }

    /// <summary>
    /// Deletes the row open in the editor. A recall session forbids removal. A package base row
    /// with a server id is removed through the package delete. Every other row is dropped from the
    /// screen first and then deleted on the server.
    /// </summary>
    internal static async void DeleteInvoiceLineEdit(this MainWindow __mainWindow)
    {
        if (__mainWindow.editingInvoiceLine is not null)
        {
            if (__mainWindow.activeOrderRecallSession is not null)
            {
                __mainWindow.FooterRight = "Safe Recall cannot remove " +
                                       "products or change inventory. " +
                                       "Correct price or taxability only.";
                return;
            }
            var line = __mainWindow.editingInvoiceLine;
            // If the package delete fails, the editor stays open, because only a true result
            // closes it and refreshes the money text.
            if (MetricOilPackagePolicy.IsBase(line))
            {
                if (line.ServerItemId is not null)
                {
                    var deleted = await __mainWindow.SyncMetricOilPackageDeleteAsync(line);
                    if (deleted)
                    {
                        __mainWindow.CloseInvoiceLineEditor();
                        __mainWindow.RefreshMoneyBindings();
                    }
                    return;
                }
            }

            // The row is removed before the server call. `line` keeps the reference, so the sync
            // can still read its server id and price after `editingInvoiceLine` is cleared.
            __mainWindow.InvoiceLines.Remove(__mainWindow.editingInvoiceLine);
            var invoiceRevision = PaymentInvoiceAuthorityController.InvalidateInvoiceTotalsForMutation(__mainWindow);
            await __mainWindow.SyncInvoiceLineDeleteAsync(line, invoiceRevision);
        }

        // Also reached when no row was being edited. In that case this just hides the editor and
        // refreshes totals.
        __mainWindow.CloseInvoiceLineEditor();
        __mainWindow.RefreshMoneyBindings();
    }

    /// <summary>
    /// Clears the editing row and any price override, hides the overlay, and re-raises the same
    /// properties that opening the editor raised, so every bound control returns to its closed
    /// state.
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
    /// One button serves both actions. When a discount is applied, it removes it; otherwise it
    /// opens the discount overlay with the parameter as the mode. The removal task is started
    /// without waiting for it, and the parameter is ignored in that case.
    /// </summary>
    internal static void ToggleDiscountOrCoupon(this MainWindow __mainWindow, object parameter)
    {
        if (__mainWindow.orderDiscountAmount > 0m)
            __mainWindow.RemoveDiscountAsync();
        else
            __mainWindow.ShowDiscountOverlay(parameter);
    }

    /// <summary>
    /// When coupon checkout is enabled, this button opens the discount overlay in "coupon" mode, or
    /// removes an existing discount. When it is disabled, the same button opens the sticker
    /// interval overlay instead.
    /// </summary>
    internal static void OpenCouponOrStickerAction(this MainWindow __mainWindow)
    {
        if (__mainWindow.couponCheckoutActionEnabled)
            __mainWindow.ToggleDiscountOrCoupon("coupon");
        else
            __mainWindow.ShowStickerIntervalOverlay(false);
    }

    /// <summary>
    /// Opens the discount overlay. It needs a persisted order that is not closed, and the footer
    /// says which of the two conditions failed.
    /// </summary>
    internal static void ShowDiscountOverlay(this MainWindow __mainWindow, object parameter)
    {
        if (!__mainWindow.HasPersistedOrderContext() || __mainWindow.activeOrderClosed)
        {
            __mainWindow.FooterRight = __mainWindow.activeOrderClosed ? "Closed invoices are read-only. " +
                                   "Use void or refund." : "Open or start an order before discounting.";
            return;
        }
        // The subtotal is computed fresh on each open, so the overlay never works from totals left
        // over from an earlier open.
        var subtotal = __mainWindow.InvoiceSubtotal();
        __mainWindow.DiscountScreen.Configure(
            subtotal,
            __mainWindow.orderTaxAmount,
            __mainWindow.orderDiscountCouponMode);
        // A null parameter opens the screen in "discount" mode. The store's discount reasons are
        // passed on each open.
        __mainWindow.DiscountScreen.Initialize(
            parameter?.ToString() ?? "discount",
            __mainWindow.storeDiscountReasons);
        __mainWindow.showDiscountOverlay = true;
        RefreshDiscountBindings(__mainWindow);
    }

    internal static void CloseDiscountOverlay(this MainWindow __mainWindow)
    {
        __mainWindow.showDiscountOverlay = false;
        __mainWindow.RefreshDiscountBindings();
    }

    /// <summary>
    /// Raises every discount-related property, then refreshes the header operations and the money
    /// text. Opening, closing, applying and removing a discount all change what these properties
    /// report.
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
    /// The two refresh calls run before the notifications, so bindings that re-read the text
    /// properties below see the recomputed totals and payment snapshot.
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
    /// An async void event handler. Any error that `SubmitDiscountAsync` lets through would surface
    /// on the UI thread rather than to a caller.
    /// </summary>
    internal static async void DiscountSubmit_Click(
        this MainWindow __mainWindow,
        object sender,
        RoutedEventArgs e)
    {
        await __mainWindow.SubmitDiscountAsync();
    }

    internal static void DiscountCancel_Click(
        this MainWindow __mainWindow,
        object sender,
        RoutedEventArgs e)
    {
        __mainWindow.CloseDiscountOverlay();
    }

    /// <summary>
    /// Applies a discount to the active order through the financial coordinator. After a
    /// connectivity failure or a recoverable failure, it falls back to saving the discount against
    /// an offline shadow copy of the invoice.
    /// </summary>
    internal static async Task SubmitDiscountAsync(this MainWindow __mainWindow)
    {
        if (!__mainWindow.HasPersistedOrderContext())
        {
            __mainWindow.CloseDiscountOverlay();
            return;
        }

        // The order id is captured once. Each later `activeOrderId != orderId` check compares
        // against it, so a result for an order the operator has since left is dropped.
        var orderId = __mainWindow.activeOrderId!.Value;
        // A box that does not parse leaves its value at 0. So "abc" in the amount box with "10" in
        // percent is treated as a 10 percent discount.
        decimal.TryParse(
            __mainWindow.DiscountAmountText,
            out var amount);
        decimal.TryParse(
            __mainWindow.DiscountPercentText,
            out var percent);
        // At least one of the two values must be positive. When both are, the amount is passed
        // along with the percent.
        if (amount <= 0m && percent <= 0m)
        {
            __mainWindow.FooterRight = "Enter a discount amount or percent.";
            return;
        }

        // The subtotal is taken once and passed to the failure policy below, which judges whether
        // a failed request can be recovered.
        var subtotal = __mainWindow.InvoiceSubtotal();
        var expectedReduction = amount > 0m
            ? amount
            : decimal.Round(
                subtotal * decimal.Min(percent, 100m) / 100m,
                2);
        expectedReduction = decimal.Min(
            decimal.Max(0m, expectedReduction),
            subtotal);
        // In coupon mode the label joins "Coupon" with the upper-cased code, so "save10" is sent
        // as "SAVE10". A non-blank reason then replaces any label, trimmed of surrounding spaces.
        var label = __mainWindow.DiscountScreen.Mode == "coupon"
            ? ProductNavigationPolicy.CompactJoin(
                "Coupon",
                __mainWindow.DiscountCouponCodeText
                    .ToUpperInvariant())
            : "Manual discount";
        if (!string.IsNullOrWhiteSpace(
            __mainWindow.DiscountReasonText))
            label = __mainWindow.DiscountReasonText.Trim();
        try
        {
            // `rethrow: false` is passed. The catch below handles whatever exceptions
            // `WithBusyAsync` still lets out.
            await __mainWindow.WithBusyAsync(
                "Applying discount",
                async () =>
                {
                    // The visible order is captured with this payload before the API call, which
                    // lets the mirror be refreshed once the server confirms the discount.
                    await __mainWindow
                        .CaptureVisibleOrderMirrorAsync(
                            orderId,
                            "apply_discount",
                            new
                            {
                                amount,
                                percent,
                                couponCode = __mainWindow
                                    .DiscountCouponCodeText,
                                label,
                                reason = __mainWindow
                                    .DiscountReasonText
                            });
                    var result = await __mainWindow
                        .financialCoordinator
                        .ApplyDiscountAsync(
                            orderId,
                            amount,
                            percent,
                            __mainWindow.DiscountCouponCodeText,
                            label,
                            __mainWindow.DiscountReasonText);
                    // This return leaves only the lambda. The same check is made again after
                    // `WithBusyAsync` returns, so the overlay of an order opened in the meantime
                    // is not closed.
                    if (__mainWindow.activeOrderId != orderId)
                        return;
                    __mainWindow.activeOrderNumber =
                        InvoiceIdentityPresentation.DisplayNumber(
                            result.InvoiceNumber,
                            result.OrderNumber);
                    // The totals are reloaded from the order with no revision. The displayed
                    // discount and totals then come from the server rather than from the values
                    // typed here.
                    await PaymentInvoiceAuthorityController
                        .LoadOrderTotalsAsync(__mainWindow, orderId, null, true);
                    await __mainWindow
                        .RefreshVisibleOrderMirrorAfterConfirmedAsync(
                            orderId);
                    __mainWindow.FooterRight = string
                        .IsNullOrWhiteSpace(result.Message)
                        ? "Discount applied."
                        : result.Message;
                },
                completeSignOutDuringSync: true,
                offerLocalSignOutOnFailure: false,
                rethrow: false);
        }
        catch (Exception exception)
        {
            // The order was completed elsewhere. The overlay closes and the open-order list is
            // reloaded, so the operator can see the order's current state.
            if (OrderMutationFailurePolicy
                .IsOrderNoLongerOpen(exception))
            {
                __mainWindow.CloseDiscountOverlay();
                __mainWindow.FooterRight = "This order was already " +
                                       "completed. Open orders were " +
                                       "refreshed; no discount was added.";
                await __mainWindow.LoadOpenOrdersAsync();
                return;
            }
            // Only server orders with a positive id are promoted. A successful promotion can
            // change `activeOrderId`, so the discount is applied again against whatever id is
            // active afterwards rather than the captured `orderId`.
            if (orderId > 0 &&
                (OrderMutationFailurePolicy
                    .IsConnectivityFailure(exception) ||
                 OrderMutationFailurePolicy
                    .IsRecoverableVisibleDiscountFailure(
                        exception,
                        amount,
                        percent,
                        subtotal)))
            {
                try
                {
                    if (await PaymentInvoiceAuthorityController.PromoteVisibleInvoiceToOfflineShadowAsync(
                        __mainWindow,
                        orderId))
                    {
                        var localId = __mainWindow.activeOrderId!.Value;
                        await __mainWindow.financialCoordinator
                            .ApplyDiscountAsync(
                                localId,
                                amount,
                                percent,
                                __mainWindow.DiscountCouponCodeText,
                                label,
                                __mainWindow.DiscountReasonText);
                        // The final `false` here differs from the `true` passed on the online
                        // path. This reload is for the local shadow order.
                        await PaymentInvoiceAuthorityController
                            .LoadOrderTotalsAsync(__mainWindow, localId, null, false);
                        __mainWindow.CloseDiscountOverlay();
                        __mainWindow.RefreshMoneyBindings();
                        __mainWindow.FooterRight = "Discount saved with this invoice.";
                        return;
                    }
                }
                catch (Exception secondaryException)
                {
                    FileLogger.Error(
                        $"Could not save the discount locally for " +
                        $"order {orderId}.",
                        secondaryException);
                }

                // Reached when promotion returns false or throws. The overlay stays open with its
                // values, so the operator can retry.
                __mainWindow.FooterRight = "Discount was not saved. " +
                                       "Payment has not started.";
                __mainWindow.RefreshDiscountBindings();
                return;
            }

            // Any other failure shows the raw exception message and leaves the overlay open.
            __mainWindow.FooterRight = exception.Message;
            __mainWindow.RefreshDiscountBindings();
            return;
        }
        if (__mainWindow.activeOrderId != orderId)
            return;
        __mainWindow.CloseDiscountOverlay();
        __mainWindow.RefreshMoneyBindings();
    }

    /// <summary>
    /// Reconfigures the discount screen with the current subtotal, tax and coupon mode before
    /// setting its fields. The screen then never applies the new fields to stale totals.
    /// </summary>
    internal static void SetDiscountEntryFields(
        this MainWindow __mainWindow,
        decimal? amount = null,
        string? amountText = null,
        string? percent = null,
        decimal? targetTotal = null)
    {
        var subtotal = __mainWindow.InvoiceSubtotal();
        __mainWindow.DiscountScreen.Configure(
            subtotal,
            __mainWindow.orderTaxAmount,
            __mainWindow.orderDiscountCouponMode);
        __mainWindow.DiscountScreen.SetFields(
            amount,
            amountText,
            percent,
            targetTotal);
    }

    /// <summary>
    /// Removes the discount. On success it reloads the customer's reward, because a removed coupon
    /// can change it. A connectivity failure for a server order falls back to the offline shadow,
    /// and every other failure is logged and shown.
    /// </summary>
    internal static async Task RemoveDiscountAsync(this MainWindow __mainWindow)
    {
        if (!__mainWindow.HasPersistedOrderContext())
            return;
        var orderId = __mainWindow.activeOrderId!.Value;
        try
        {
            await __mainWindow.WithBusyAsync(
                "Removing discount",
                async () =>
                {
                    await __mainWindow
                        .CaptureVisibleOrderMirrorAsync(
                            orderId,
                            "remove_discount",
                            null);
                    var result = await __mainWindow
                        .financialCoordinator
                        .RemoveDiscountAsync(orderId);
                    if (__mainWindow.activeOrderId != orderId)
                        return;
                    __mainWindow.activeOrderNumber =
                        InvoiceIdentityPresentation.DisplayNumber(
                            result.InvoiceNumber,
                            result.OrderNumber);
                    await PaymentInvoiceAuthorityController
                        .LoadOrderTotalsAsync(__mainWindow, orderId, null, true);
                    await __mainWindow
                        .RefreshVisibleOrderMirrorAfterConfirmedAsync(
                            orderId);
                    __mainWindow.FooterRight = string
                        .IsNullOrWhiteSpace(result.Message)
                        ? "Discount removed."
                        : result.Message;
                    // Setting `rewardLoadedCustomerId` to 0 together with `force: true` makes the
                    // reward load run again for this customer. Walk-in or unsaved customers, with
                    // no customer or an id of 0 or less, are skipped.
                    var customer = __mainWindow.selectedCustomer;
                    if (customer is not null && customer.Id > 0)
                    {
                        __mainWindow.rewardLoadedCustomerId = 0;
                        await __mainWindow.LoadCustomerRewardAsync(
                            customer.Id,
                            force: true);
                    }
                },
                completeSignOutDuringSync: true,
                offerLocalSignOutOnFailure: false,
                rethrow: false);
        }
        catch (Exception exception) when (
            orderId > 0 &&
            OrderMutationFailurePolicy
                .IsConnectivityFailure(exception))
        {
            try
            {
                // If promotion returns false, nothing is removed locally and this branch sets no
                // footer message.
                if (await PaymentInvoiceAuthorityController.PromoteVisibleInvoiceToOfflineShadowAsync(
                    __mainWindow,
                    orderId))
                {
                    var localId = __mainWindow.activeOrderId!.Value;
                    await __mainWindow.financialCoordinator
                        .RemoveDiscountAsync(localId);
                    await PaymentInvoiceAuthorityController
                        .LoadOrderTotalsAsync(__mainWindow, localId, null, false);
                    __mainWindow.FooterRight = "Discount removed from the invoice.";
                }
            }
            catch (Exception secondaryException)
            {
                FileLogger.Error(
                    $"Could not remove the discount locally for " +
                    $"order {orderId}.",
                    secondaryException);
                __mainWindow.FooterRight = "Discount removal was not saved. " +
                                       "Payment has not started.";
            }
        }
        catch (Exception exception)
        {
            FileLogger.Error(
                $"Could not remove the discount for order {orderId}.",
                exception);
            __mainWindow.FooterRight = "Discount removal failed: " +
                                   $"{exception.Message}";
        }
        // Runs on every path, so the discount summary and the remove button always reflect the
        // result.
        __mainWindow.RefreshDiscountBindings();
    }

    /// <summary>
    /// Resets the overlay to its empty state. The empty mode string matches none of the branches in
    /// `SubmitOrderAdjustmentAsync`.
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
    {
        __mainWindow.SaveInvoiceLineEdit();
    }

    internal static void InvoiceEditDelete_Click(this MainWindow __mainWindow, object sender, RoutedEventArgs e)
    {
        __mainWindow.DeleteInvoiceLineEdit();
    }

    internal static void InvoiceEditCancel_Click(this MainWindow __mainWindow, object sender, RoutedEventArgs e)
    {
        __mainWindow.CloseInvoiceLineEditor();
    }

    internal static void PricePromptMetric_Click(this MainWindow __mainWindow, object sender, RoutedEventArgs e)
    {
        __mainWindow.SetPricePromptMode("metric");
    }

    internal static void PricePromptStraight_Click(this MainWindow __mainWindow, object sender, RoutedEventArgs e)
    {
        __mainWindow.SetPricePromptMode("straight");
    }

    internal static void PricePromptSave_Click(this MainWindow __mainWindow, object sender, RoutedEventArgs e)
    {
        __mainWindow.SavePricePrompt();
    }

    /// <summary>
    /// Cancelling resolves the pending price prompt with null rather than just hiding it, so
    /// whatever is waiting on the prompt is released.
    /// </summary>
    internal static void PricePromptCancel_Click(this MainWindow __mainWindow, object sender, RoutedEventArgs e)
    {
        __mainWindow.ResolvePricePrompt(null);
    }

    /// <summary>
    /// An async void handler that starts the custom-item submit.
    /// </summary>
    internal static async void CustomInvoiceItemSave_Click(this MainWindow __mainWindow, object sender, RoutedEventArgs e)
    {
        await __mainWindow.SubmitCustomInvoiceItemAsync();
    }

    internal static void CustomInvoiceItemCancel_Click(this MainWindow __mainWindow, object sender, RoutedEventArgs e)
    {
        __mainWindow.CloseCustomInvoiceItemOverlay();
    }

    internal static async void OrderAdjustmentSubmit_Click(this MainWindow __mainWindow, object sender, RoutedEventArgs e)
    {
        await __mainWindow.SubmitOrderAdjustmentAsync();
    }

    internal static void OrderAdjustmentCancel_Click(this MainWindow __mainWindow, object sender, RoutedEventArgs e)
    {
        __mainWindow.CloseOrderAdjustment();
    }

    /// <summary>
    /// Sends the adjustment chosen in `orderAdjustmentMode` to the matching API call: "void",
    /// "refund", "recall", "recall-collect-…" or "recall-refund". A mode that matches none of these
    /// returns without closing the overlay.
    /// </summary>
    internal static async Task SubmitOrderAdjustmentAsync(this MainWindow __mainWindow)
    {
        // `is not > 0` rejects null as well as 0 and negative ids. For example, an active local
        // order with id -3 cannot be voided or refunded here.
        if (__mainWindow.activeOrderId is not > 0)
        {
            __mainWindow.FooterRight = "No order is active.";
            __mainWindow.CloseOrderAdjustment();
            return;
        }

        // After a void the screen is reset to an empty draft: rows cleared, no order id, number
        // "Draft", not closed, discount cleared. A receipt is printed from the void result.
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
            },
            completeSignOutDuringSync: false,
            offerLocalSignOutOnFailure: false,
            rethrow: false);
            // Closing the overlay and returning to the menu happen after `WithBusyAsync` returns.
            // They run whether or not the void succeeded.
            __mainWindow.CloseOrderAdjustment();
            __mainWindow.ShowMenu();
            return;
        }

        if (__mainWindow.orderAdjustmentMode == "refund")
        {
            // The refund amount must parse and be greater than zero before any request is sent.
            if (!decimal.TryParse(
                __mainWindow.OrderAdjustmentAmountText,
                out var amount) ||
                amount <= 0m)
            {
                __mainWindow.FooterRight = "Enter a valid refund amount.";
                return;
            }
            await __mainWindow.WithBusyAsync("Recording refund", async () =>
            {
                // When no refund line is selected, a null item id is sent with the amount.
                var result = await __mainWindow.financialCoordinator.RefundAsync(
                    __mainWindow.activeOrderId!.Value,
                    __mainWindow.selectedRefundLine?.ServerItemId,
                    amount,
                    __mainWindow.OrderAdjustmentPinText,
                    __mainWindow.OrderAdjustmentReasonText);
                __mainWindow.FooterRight = result.Message;
                __mainWindow.PrintAdjustmentReceipt(result);
                // After the refund, the rows are reloaded from the API and the totals are
                // refreshed, so refunded amounts come from the server's records.
                __mainWindow.ReplaceInvoiceLinesNewestFirst(await __mainWindow.api!.GetOrderItemsAsync(__mainWindow.activeOrderId!.Value, __mainWindow.lifetime.Token));
                await PaymentInvoiceAuthorityController.LoadOrderTotalsAsync(__mainWindow, __mainWindow.activeOrderId!.Value, null, false);
            },
            completeSignOutDuringSync: false,
            offerLocalSignOutOnFailure: false,
            rethrow: false);
            __mainWindow.CloseOrderAdjustment();
            __mainWindow.ShowRefundSelection();
            return;
        }

        // The recall authorization replaces `activeOrderRecallSession` with the server's response.
        // A "committed" status ends the recall. Any other returned session is shown again with its
        // new state.
        if (__mainWindow.orderAdjustmentMode == "recall")
        {
            // `recall` captures the session before the await, so its `SessionId` is still used
            // even if the field is replaced during the call.
            if (__mainWindow.activeOrderRecallSession is not { } recall)
            {
                __mainWindow.FooterRight = "Recall draft is no longer active.";
                __mainWindow.CloseOrderAdjustment();
                return;
            }

            await __mainWindow.WithBusyAsync("Authorizing Recall", async () =>
            {
                __mainWindow.activeOrderRecallSession = await __mainWindow.api!.AuthorizeOrderRecallAsync(
                    recall.SessionId,
                    __mainWindow.OrderAdjustmentPinText,
                    __mainWindow.OrderAdjustmentReasonText,
                    __mainWindow.lifetime.Token);
                __mainWindow.FooterRight = __mainWindow.activeOrderRecallSession.Message;
            },
            completeSignOutDuringSync: false,
            offerLocalSignOutOnFailure: false,
            rethrow: false);
            __mainWindow.CloseOrderAdjustment();
            if (__mainWindow.activeOrderRecallSession is { Status: "committed" })
                await __mainWindow.ReturnFromOrderRecallAsync();
            else if (__mainWindow.activeOrderRecallSession is { } authorizedRecall)
                __mainWindow.ShowOrderRecall(authorizedRecall);
            return;
        }

        // Collects money owed under an authorized recall. The session must still be authorized
        // with direction "collect", or the overlay closes without any request.
        if (__mainWindow.orderAdjustmentMode.StartsWith(
            "recall-collect-",
            StringComparison.Ordinal))
        {
            if (__mainWindow.activeOrderRecallSession is not
                    { Status: "authorized", SettlementDirection: "collect" } recall)
            {
                __mainWindow.FooterRight = "Authorized Recall collection is no longer active.";
                __mainWindow.CloseOrderAdjustment();
                return;
            }

            // The payment type is read from the mode's ending. "recall-collect-check" gives
            // "check", and every other ending gives "cash".
            var methodType = __mainWindow.orderAdjustmentMode.EndsWith("check", StringComparison.Ordinal)
                ? "check"
                : "cash";
            var methodName = methodType == "check" ? "Check" : "Cash";
            // If the named payment method cannot be resolved, the request falls back to the
            // literal name and type and sends a null method id.
            var method = __mainWindow.ResolvePaymentMethod(methodName);
            // The amount collected is the absolute balance change. For example, a delta of -12.50
            // collects 12.50.
            var collectedAmount = Math.Abs(recall.BalanceDelta);

            await __mainWindow.WithBusyAsync("Recording Recall collection", async () =>
            {
                __mainWindow.activeOrderRecallSession =
                    await __mainWindow.api!.CollectOrderRecallAsync(
                        recall.SessionId,
                        collectedAmount,
                        method?.Id,
                        method?.Name ?? methodName,
                        method?.MethodType ?? methodType,
                        $"Order Recall {recall.SessionId}",
                        __mainWindow.OrderAdjustmentPinText,
                        "wpf-recall-collect-" + Guid.NewGuid().ToString("N"),
                        __mainWindow.lifetime.Token);
                __mainWindow.FooterRight =
                    __mainWindow.activeOrderRecallSession.Message;
            },
            completeSignOutDuringSync: false,
            offerLocalSignOutOnFailure: false,
            rethrow: false);

            // The drawer opens only for cash, and only once the session is committed. A check
            // collection never opens it. The `PaymentResult` is built locally to describe this
            // recall payment to the drawer routine.
            if (methodType == "cash" &&
                __mainWindow.activeOrderRecallSession is { Status: "committed" })
            {
                var paymentLine = new PaymentLineRequest(
                    method?.Id,
                    method?.Name ?? methodName,
                    methodType,
                    collectedAmount,
                    $"Order Recall {recall.SessionId}");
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

            // Whatever the outcome of the collection, the overlay closes and the recall view is
            // left.
            __mainWindow.CloseOrderAdjustment();
            await __mainWindow.ReturnFromOrderRecallAsync();
            return;
        }

        // Returns the recall difference to the customer. This needs an authorized session with
        // direction "refund". Like collection, it sends a fresh GUID key and then leaves the
        // recall view.
        if (__mainWindow.orderAdjustmentMode == "recall-refund")
        {
            if (__mainWindow.activeOrderRecallSession is not
                    { Status: "authorized", SettlementDirection: "refund" } recall)
            {
                __mainWindow.FooterRight = "Authorized Recall refund is no longer active.";
                __mainWindow.CloseOrderAdjustment();
                return;
            }

            await __mainWindow.WithBusyAsync("Returning Recall difference", async () =>
            {
                __mainWindow.activeOrderRecallSession =
                    await __mainWindow.api!.RefundOrderRecallAsync(
                        recall.SessionId,
                        __mainWindow.OrderAdjustmentPinText,
                        "wpf-recall-refund-" + Guid.NewGuid().ToString("N"),
                        __mainWindow.lifetime.Token);
                __mainWindow.FooterRight =
                    __mainWindow.activeOrderRecallSession.Message;
            },
            completeSignOutDuringSync: false,
            offerLocalSignOutOnFailure: false,
            rethrow: false);
            __mainWindow.CloseOrderAdjustment();
            await __mainWindow.ReturnFromOrderRecallAsync();
        }
    }

    /// <summary>
    /// Rewrites a package's base row and extra row on screen from a new plan and returns the new
    /// base row. It throws `InvalidOperationException` if the base row has left the invoice. Both
    /// rewritten rows are marked pending as manual edits.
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
            throw new InvalidOperationException(
                "The oil package is no longer on this invoice.");
        // The plan splits the total quantity into base and extra parts. The base row gets
        // `BaseQuantity` and `BaseUnitPrice`, and the extra row gets `ExtraQuantity` and
        // `ExtraUnitPrice`.
        var plan = MetricOilPackagePolicy.Plan(
            quantity,
            baseQuarts,
            basePrice,
            extraQuartPrice);
        // The old extra row is found before anything changes, so its key, server id, receipt label
        // and refunded amounts can be carried to its replacement.
        var existingExtra = MetricOilPackagePolicy.FindExtra(
            __mainWindow.InvoiceLines,
            baseLine);
        var edited = new InvoiceLine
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
        // The base row is replaced before the old extra row is removed. That removal can shift the
        // base row's index, which is why it is looked up again below.
        __mainWindow.InvoiceLines[baseIndex] = edited;
        if (existingExtra != null)
            __mainWindow.InvoiceLines.Remove(existingExtra);
        // When the plan has no extra quantity, the old extra row has already been removed and none
        // is added back, so the package shrinks to a single row.
        if (plan.ExtraQuantity > 0m)
        {
            // The extra row's pricing detail reads like "2 extra qt × " followed by the unit price
            // in the current culture's currency format. A new key is made only if there was no old
            // extra row.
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
                Name = $"Extra Oil · {baseLine.Name}",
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
            // The index is looked up again because removing the extra row may have moved the base
            // row. For example, with the extra at 2 and the base at 3, the base moves to 2 and the
            // new extra goes to 3. `Math.Min` keeps the insert within the list.
            var editedIndex = __mainWindow.InvoiceLines.IndexOf(edited);
            __mainWindow.InvoiceLines.Insert(
                Math.Min(editedIndex + 1, __mainWindow.InvoiceLines.Count),
                extra);
        }
        // `editingInvoiceLine` is pointed at the new base row so the following sync works on the
        // object that is actually in the list.
        __mainWindow.editingInvoiceLine = edited;
        return edited;
    }

    /// <summary>
    /// Pushes one changed row to the server. It records manual edits first, so they survive a
    /// failure. It then waits on the mutation gate and works only while the order and the row are
    /// still on screen. The server's result is applied in one of four ways, depending on whether it
    /// is local, whether it is a manual edit, and whether the row changed during the request.
    /// </summary>
    internal static async Task SyncInvoiceLineUpdateAsync(
        this MainWindow __mainWindow,
        InvoiceLine line,
        long invoiceRevision,
        bool manualInvoiceEdit = false)
    {
        if (!__mainWindow.activeOrderId.HasValue)
            return;
        var orderId = __mainWindow.activeOrderId.Value;
        // The manual-edit key is added before waiting on the gate. A reconcile that runs meanwhile
        // then already counts this row as an explicit operator edit. Rows with no positive server
        // id are not recorded.
        if (manualInvoiceEdit &&
            line.ServerItemId is > 0)
        {
            __mainWindow.explicitManualInvoiceEdits.Add(
                InvoiceCheckoutSnapshotPolicy.ManualEditKey(
                    orderId,
                    line.ServerItemId.Value));
            line.ManualInvoiceEditPending = true;
        }
        // The gate orders concurrent invoice changes one after another. Waiting is outside the
        // `try`, so a cancelled wait never reaches the `Release` in `finally`.
        await __mainWindow.invoiceMutationGate.WaitAsync(__mainWindow.lifetime.Token);
        try
        {
            if (__mainWindow.activeOrderId != orderId ||
                !__mainWindow.InvoiceLines.Contains(line))
            {
                return;
            }

            // A row with no server id has nothing to update on the server. For a server order, the
            // whole visible invoice is promoted to the offline shadow instead. A local order, with
            // a negative id, needs nothing more here.
            if (line.ServerItemId is null)
            {
                if (orderId > 0)
                    await PaymentInvoiceAuthorityController.PromoteVisibleInvoiceToOfflineShadowAsync(
                        __mainWindow,
                        orderId);
                return;
            }
            // The row's values are captured as submitted. The comparison after the response can
            // then tell whether the operator changed the row again while the request was in
            // flight.
            var submittedMutation = InvoicePricingAuthorityPolicy.CaptureMutation(line);
            await __mainWindow.CaptureVisibleOrderMirrorAsync(
                orderId,
                "update_item",
                submittedMutation);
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
                manualInvoiceEdit: manualInvoiceEdit,
                reapplyRewards: true);
            // The order may have been switched, or the row replaced, during the request. Such a
            // response is logged and dropped, and the visible state is left alone.
            if (__mainWindow.activeOrderId != orderId ||
                !__mainWindow.InvoiceLines.Contains(line))
            {
                FileLogger.Info(
                    "Ignored stale invoice-line update response. " +
                    $"RequestedOrder={orderId}; " +
                    $"CurrentOrder={__mainWindow.activeOrderId ?? 0}.");
                return;
            }

            // A negative result id means the update was saved locally. It is accepted only if it
            // matches the local order for this checkout. For example, active order 42 mapped to
            // local -7 accepts result -7. A mismatch throws and is handled by the catch.
            var resultIsLocal = order.OrderId < 0;
            if (resultIsLocal)
            {
                var localOrderId = orderId < 0
                    ? orderId
                    : await __mainWindow.api!
                        .GetLocalOrderIdForCheckoutAsync(
                            orderId,
                            __mainWindow.lifetime.Token);
                if (localOrderId != order.OrderId)
                {
                    throw new InvalidDataException(
                        "The local invoice update belongs to a " +
                        "different order.");
                }
            }
            // The invoice number changes only when the active order is local or the result came
            // from the server. Active server order 42 with a local result -7 keeps the number
            // shown.
            if (orderId < 0 || order.OrderId > 0)
            {
                __mainWindow.activeOrderNumber =
                    InvoiceIdentityPresentation.DisplayNumber(
                        order.InvoiceNumber,
                        order.OrderNumber);
            }

            // For manual edits the persisted total is the typed values rounded to cents.
            // `decimal.Round` rounds to even here, so 2.5 × 0.25 = 0.625 is stored as 0.62.
            if (manualInvoiceEdit)
            {
                line.PersistedLineTotal = decimal.Round(
                    line.Quantity * line.UnitPrice,
                    2);
            }
            else if (resultIsLocal)
            {
                InvoicePricingAuthorityPolicy.AttachLocalSavedIdentity(
                    line,
                    order,
                    order.OrderId);
            }
            else if (!InvoicePricingAuthorityPolicy.IsMutationUnchanged(
                line,
                submittedMutation))
            {
                InvoicePricingAuthorityPolicy.AttachSavedIdentity(line, order);
                line.PersistedLineTotal = null;
            }
            else
            {
                // `ApplySavedItem` may return a different object. If so, it replaces the old one
                // in the list, and in the editor when that row is open, so later edits work on the
                // row on screen.
                var acceptedLine = InvoicePricingAuthorityPolicy.ApplySavedItem(line, order);
                if (!ReferenceEquals(acceptedLine, line))
                {
                    var replacementIndex = __mainWindow.InvoiceLines.IndexOf(line);
                    if (replacementIndex < 0)
                        return;
                    __mainWindow.InvoiceLines[replacementIndex] = acceptedLine;
                    if (ReferenceEquals(
                        __mainWindow.editingInvoiceLine,
                        line))
                    {
                        __mainWindow.editingInvoiceLine = acceptedLine;
                    }
                    line = acceptedLine;
                }
            }
            // The revision taken when the change was made is passed on. `LoadOrderTotalsAsync`
            // receives it along with the manual-edit flag.
            await PaymentInvoiceAuthorityController.LoadOrderTotalsAsync(
                __mainWindow,
                orderId,
                invoiceRevision,
                manualInvoiceEdit);
            await __mainWindow.RefreshVisibleOrderMirrorAfterConfirmedAsync(
                orderId);
            if (!string.IsNullOrWhiteSpace(order.Message))
                __mainWindow.FooterRight = order.Message;
            __mainWindow.OnPropertyChanged(nameof(MainWindow.InvoiceNumber));
        }
        catch (Exception exception)
        {
            // Only server orders are promoted on failure. A successful promotion ends the method
            // with the visible rows kept as the shadow invoice's content.
            if (orderId > 0 &&
                (OrderMutationFailurePolicy.IsConnectivityFailure(exception) ||
                 OrderMutationFailurePolicy
                    .IsRecoverableVisibleInvoiceFailure(
                        exception,
                        line.UnitPrice)))
            {
                try
                {
                    if (await PaymentInvoiceAuthorityController.PromoteVisibleInvoiceToOfflineShadowAsync(
                        __mainWindow,
                        orderId))
                    {
                        return;
                    }
                }
                catch (Exception secondaryException)
                {
                    FileLogger.Error(
                        $"Could not preserve the visible invoice " +
                        $"locally for order {orderId}.",
                        secondaryException);
                }
            }
            if (manualInvoiceEdit)
            {
                // The operator explicitly changed the visible row. A later
                // save/refresh failure must never erase that edit by loading
                // the server's older recalculated row.
                FileLogger.Error(
                    $"Manual invoice item update failed for order {orderId}; " +
                    "retaining the operator's visible edit for checkout " +
                    "reconciliation.",
                    exception);
                // Clearing `authoritativeOrderTotal` before the money refresh means the displayed
                // totals no longer come from an authoritative total that predates the retained
                // manual edit.
                __mainWindow.authoritativeOrderTotal = null;
                __mainWindow.RefreshMoneyBindings();
                __mainWindow.FooterRight = "The visible invoice edit " +
                                       "is retained and will be " +
                                       "reconciled again at payment. " +
                                       exception.Message;
                return;
            }
            FileLogger.Error(
                $"Invoice item update failed for order {orderId}; " +
                "restoring authoritative server rows.",
                exception);
            // For ordinary updates, a failure replaces the visible rows with the server's rows, so
            // no unsaved values stay on screen.
            await __mainWindow.ReconcileActiveInvoiceFromServerAsync(orderId);
            __mainWindow.FooterRight = "Item update failed: " + exception.Message;
        }
        finally
        {
            __mainWindow.invoiceMutationGate.Release();
        }
    }

    /// <summary>
    /// Sends a package edit to the server. It returns true when the server accepts it, or when a
    /// connectivity failure is absorbed by promotion to the offline shadow. It returns false when
    /// nothing was sent, the order changed, or the update failed.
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
        if (!__mainWindow.activeOrderId.HasValue ||
            baseLine.ServerItemId is null)
        {
            return false;
        }
        var orderId = __mainWindow.activeOrderId.Value;
        // As with single rows, the manual edit is recorded and marked pending before the gate
        // wait, so it is already in place if the request fails.
        if (manualInvoiceEdit)
        {
            __mainWindow.explicitManualInvoiceEdits.Add(
                InvoiceCheckoutSnapshotPolicy.ManualEditKey(
                    orderId,
                    baseLine.ServerItemId.Value));
            baseLine.ManualInvoiceEditPending = true;
        }
        await __mainWindow.invoiceMutationGate.WaitAsync(
            __mainWindow.lifetime.Token);
        try
        {
            if (__mainWindow.activeOrderId != orderId)
                return false;
            await __mainWindow.CaptureVisibleOrderMirrorAsync(
                orderId,
                "update_metric_oil_package",
                new
                {
                    itemId = baseLine.ServerItemId,
                    quantity,
                    taxable,
                    baseQuarts,
                    basePrice,
                    extraQuartPrice,
                    pricingDetail
                });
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
                reapplyRewards: true);
            if (__mainWindow.activeOrderId != orderId)
                return false;
            __mainWindow.activeOrderNumber =
                InvoiceIdentityPresentation.DisplayNumber(
                    order.InvoiceNumber,
                    order.OrderNumber);
            // For manual edits, the base row's persisted total is taken from the locally rebuilt
            // plan, and the totals are loaded with the caller's revision. Otherwise the rows are
            // reconciled from the server. Any explicit manual edits are merged in by
            // `acceptCurrentMutationResult`.
            if (manualInvoiceEdit)
            {
                var package = MetricOilPackagePolicy.Plan(
                    quantity,
                    baseQuarts,
                    basePrice,
                    extraQuartPrice);
                baseLine.PersistedLineTotal = package.BaseLineTotal;
                await PaymentInvoiceAuthorityController.LoadOrderTotalsAsync(
                    __mainWindow,
                    orderId,
                    invoiceRevision,
                    true);
            }
            else
            {
                await __mainWindow.ReconcileActiveInvoiceFromServerAsync(
                    orderId,
                    acceptCurrentMutationResult: true);
            }
            await __mainWindow.RefreshVisibleOrderMirrorAfterConfirmedAsync(
                orderId);
            __mainWindow.FooterRight = string.IsNullOrWhiteSpace(order.Message)
                ? "Oil package updated."
                : order.Message;
            __mainWindow.OnPropertyChanged(nameof(MainWindow.InvoiceNumber));
            return true;
        }
        catch (Exception exception)
        {
            // Only connectivity failures on server orders are promoted here. The single-row update
            // also promotes the policy's recoverable failures.
            if (orderId > 0 &&
                OrderMutationFailurePolicy.IsConnectivityFailure(exception))
            {
                try
                {
                    if (await PaymentInvoiceAuthorityController.PromoteVisibleInvoiceToOfflineShadowAsync(
                        __mainWindow,
                        orderId))
                    {
                        return true;
                    }
                }
                catch (Exception secondaryException)
                {
                    FileLogger.Error(
                        $"Could not preserve the visible oil package " +
                        $"locally for order {orderId}.",
                        secondaryException);
                }
            }
            if (manualInvoiceEdit)
            {
                FileLogger.Error(
                    $"Manual metric oil package update failed for " +
                    $"order {orderId}; retaining the visible package " +
                    "for checkout reconciliation.",
                    exception);
                __mainWindow.authoritativeOrderTotal = null;
                __mainWindow.RefreshMoneyBindings();
                __mainWindow.FooterRight =
                    $"The visible oil-package edit is retained and " +
                    $"will be reconciled again at payment. {exception.Message}";
                return false;
            }
            FileLogger.Error(
                $"Metric oil package update failed for order {orderId}; " +
                "restoring authoritative rows.",
                exception);
            await __mainWindow.ReconcileActiveInvoiceFromServerAsync(orderId);
            __mainWindow.FooterRight = $"Oil package was not updated: " +
                                   $"{exception.Message}";
            return false;
        }
        finally
        {
            __mainWindow.invoiceMutationGate.Release();
        }
    }

    /// <summary>
    /// Deletes a whole metric oil package on the server and returns whether it succeeded, or was
    /// kept locally through promotion. A row with no server id, or no active order, returns false
    /// without any call.
    /// </summary>
    internal static async Task<bool> SyncMetricOilPackageDeleteAsync(
        this MainWindow __mainWindow,
        InvoiceLine baseLine)
    {
        if (!__mainWindow.activeOrderId.HasValue ||
            baseLine.ServerItemId is null)
        {
            return false;
        }
        var orderId = __mainWindow.activeOrderId.Value;
        await __mainWindow.invoiceMutationGate.WaitAsync(
            __mainWindow.lifetime.Token);
        try
        {
            // Unlike the single-line delete, the package rows stay on screen during the server
            // call. They are removed once the server confirms, before the reconcile.
            await __mainWindow.CaptureVisibleOrderMirrorAsync(
                orderId,
                "delete_metric_oil_package",
                new
                {
                    itemId = baseLine.ServerItemId
                });
            var order = await __mainWindow.api!.DeleteMetricOilPackageAsync(
                orderId,
                baseLine.ServerItemId.Value,
                __mainWindow.lifetime.Token);
            if (__mainWindow.activeOrderId != orderId)
                return false;
            __mainWindow.activeOrderNumber =
                InvoiceIdentityPresentation.DisplayNumber(
                    order.InvoiceNumber,
                    order.OrderNumber);
            // The extra row is found while the base row is still in the list, so it can be removed
            // together with it. A package without an extra row removes only its base row.
            var deletedExtra = MetricOilPackagePolicy.FindExtra(
                __mainWindow.InvoiceLines,
                baseLine);
            __mainWindow.InvoiceLines.Remove(baseLine);
            if (deletedExtra != null)
                __mainWindow.InvoiceLines.Remove(deletedExtra);
            // Clearing the authoritative total before reconciling keeps totals for the deleted
            // package from being shown. The reconcile then loads fresh rows and totals.
            __mainWindow.authoritativeOrderTotal = null;
            await __mainWindow.ReconcileActiveInvoiceFromServerAsync(
                orderId);
            await __mainWindow.RefreshVisibleOrderMirrorAfterConfirmedAsync(
                orderId);
            __mainWindow.FooterRight = string.IsNullOrWhiteSpace(order.Message)
                ? "Oil package removed."
                : order.Message;
            __mainWindow.OnPropertyChanged(nameof(MainWindow.InvoiceNumber));
            return true;
        }
        catch (Exception exception)
        {
            // On a connectivity failure, both rows are removed from the screen and the invoice is
            // promoted, so the shadow copy holds the deletion. Their positions are recorded first
            // so the rows can be put back if promotion fails.
            if (orderId > 0 &&
                OrderMutationFailurePolicy.IsConnectivityFailure(exception))
            {
                var extra = MetricOilPackagePolicy.FindExtra(
                    __mainWindow.InvoiceLines,
                    baseLine);
                var baseIndex = __mainWindow.InvoiceLines.IndexOf(baseLine);
                var extraIndex = extra == null
                    ? -1
                    : __mainWindow.InvoiceLines.IndexOf(extra);
                try
                {
                    __mainWindow.InvoiceLines.Remove(baseLine);
                    if (extra != null)
                        __mainWindow.InvoiceLines.Remove(extra);
                    if (await PaymentInvoiceAuthorityController.PromoteVisibleInvoiceToOfflineShadowAsync(
                        __mainWindow,
                        orderId))
                    {
                        return true;
                    }
                }
                catch (Exception secondaryException)
                {
                    FileLogger.Error(
                        $"Could not preserve the visible oil-package " +
                        $"removal locally for order {orderId}.",
                        secondaryException);
                }
                // Promotion failed or threw, so the rows go back at their old positions: base
                // first, then extra. For example, a base at 4 and an extra at 5 return to 4 and 5.
                // `Math.Min` keeps each insert within a list that may have shrunk.
                if (baseIndex >= 0)
                {
                    __mainWindow.InvoiceLines.Insert(
                        Math.Min(
                            baseIndex,
                            __mainWindow.InvoiceLines.Count),
                        baseLine);
                }
                if (extra != null && extraIndex >= 0)
                {
                    __mainWindow.InvoiceLines.Insert(
                        Math.Min(
                            extraIndex,
                            __mainWindow.InvoiceLines.Count),
                        extra);
                }
            }
            // Every unabsorbed failure, including a failed promotion, continues here. The rows are
            // reloaded from the server and the method returns false.
            FileLogger.Error(
                $"Metric oil package delete failed for order {orderId}; " +
                "restoring authoritative rows.",
                exception);
            await __mainWindow.ReconcileActiveInvoiceFromServerAsync(orderId);
            __mainWindow.FooterRight = $"Oil package was not removed: " +
                                   $"{exception.Message}";
            return false;
        }
        finally
        {
            __mainWindow.invoiceMutationGate.Release();
        }
    }

    /// <summary>
    /// Saves a row already added to the screen and returns whether it stays on the invoice. The
    /// row's `Key` is sent as `listKey`. A false return means the row was either never sent or
    /// removed again after a failed save.
    /// </summary>
    internal static async Task<bool> SyncInvoiceLineAddAsync(
        this MainWindow __mainWindow,
        InvoiceLine line,
        long invoiceRevision)
    {
        if (!__mainWindow.activeOrderId.HasValue)
            return false;
        var orderId = __mainWindow.activeOrderId.Value;
        await __mainWindow.invoiceMutationGate.WaitAsync(__mainWindow.lifetime.Token);
        try
        {
            if (__mainWindow.activeOrderId != orderId ||
                !__mainWindow.InvoiceLines.Contains(line))
            {
                return false;
            }
            var submittedMutation = InvoicePricingAuthorityPolicy.CaptureMutation(line);
            await __mainWindow.CaptureVisibleOrderMirrorAsync(
                orderId,
                "add_item",
                submittedMutation);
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
                line.ReceiptLabel,
                listKey: line.Key);
            if (__mainWindow.activeOrderId != orderId ||
                !__mainWindow.InvoiceLines.Contains(line))
            {
                FileLogger.Info(
                    "Ignored stale invoice-line add response. " +
                    $"RequestedOrder={orderId}; " +
                    $"CurrentOrder={__mainWindow.activeOrderId ?? 0}.");
                return false;
            }
            // A local result must belong to this checkout's local order. If it does, the row gets
            // the local identity. A mismatch throws and goes to the catch below.
            if (order.OrderId < 0)
            {
                var localOrderId = orderId < 0
                    ? orderId
                    : await __mainWindow.api!
                        .GetLocalOrderIdForCheckoutAsync(
                            orderId,
                            __mainWindow.lifetime.Token);
                if (localOrderId != order.OrderId)
                {
                    throw new InvalidDataException(
                        "The local invoice item belongs to a different order.");
                }
                InvoicePricingAuthorityPolicy.AttachLocalSavedIdentity(
                    line,
                    order,
                    order.OrderId);
            }
            else if (!InvoicePricingAuthorityPolicy.IsMutationUnchanged(line, submittedMutation))
            {
                InvoicePricingAuthorityPolicy.AttachSavedIdentity(line, order);
                line.PersistedLineTotal = null;
            }
            else
            {
                var acceptedLine = InvoicePricingAuthorityPolicy.ApplySavedItem(line, order);
                if (!ReferenceEquals(acceptedLine, line))
                {
                    var replacementIndex = __mainWindow.InvoiceLines.IndexOf(line);
                    if (replacementIndex < 0)
                        return false;
                    __mainWindow.InvoiceLines[replacementIndex] = acceptedLine;
                    if (ReferenceEquals(
                        __mainWindow.editingInvoiceLine,
                        line))
                    {
                        __mainWindow.editingInvoiceLine = acceptedLine;
                    }
                    line = acceptedLine;
                }
            }
            if (orderId < 0 || order.OrderId > 0)
            {
                __mainWindow.activeOrderNumber =
                    InvoiceIdentityPresentation.DisplayNumber(
                        order.InvoiceNumber,
                        order.OrderNumber);
                __mainWindow.OnPropertyChanged(nameof(MainWindow.InvoiceNumber));
            }
            // Adding a row can change whether the invoice-wide tax actions apply, so their state
            // is re-raised before totals load.
            __mainWindow.NotifyInvoiceTaxBulkState();
            await PaymentInvoiceAuthorityController.LoadOrderTotalsAsync(__mainWindow, orderId, invoiceRevision, false);
            await __mainWindow.RefreshVisibleOrderMirrorAfterConfirmedAsync(
                orderId);
            return true;
        }
        catch (Exception exception)
        {
            // An error whose message says the item was stored in the encrypted local outbox counts
            // as kept, not as failed. This applies only to a row that was never saved and an order
            // that is still active. Even if promotion fails, the order is marked locally
            // authoritative and the row stays.
            if (__mainWindow.activeOrderId == orderId &&
                line.ServerItemId is null &&
                exception.Message.Contains("stored in the encrypted local outbox", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    if (await PaymentInvoiceAuthorityController.PromoteVisibleInvoiceToOfflineShadowAsync(
                        __mainWindow,
                        orderId))
                    {
                        return true;
                    }
                }
                catch (Exception secondaryException)
                {
                    FileLogger.Error(
                        $"Could not preserve the visible invoice " +
                        $"locally for order {orderId}.",
                        secondaryException);
                }
                // Marking the order locally authoritative makes later reconciles skip the server
                // fetch, so this row is not replaced by server rows that lack it.
                __mainWindow.locallyAuthoritativeInvoiceOrders.Add(orderId);
                __mainWindow.authoritativeOrderTotal = null;
                __mainWindow.RefreshMoneyBindings();
                __mainWindow.FooterRight = "Item retained with the invoice.";
                return true;
            }
            if (orderId > 0 &&
                (OrderMutationFailurePolicy.IsConnectivityFailure(exception) ||
                 OrderMutationFailurePolicy
                    .IsRecoverableVisibleInvoiceFailure(
                        exception,
                        line.UnitPrice)))
            {
                try
                {
                    if (await PaymentInvoiceAuthorityController.PromoteVisibleInvoiceToOfflineShadowAsync(
                        __mainWindow,
                        orderId))
                    {
                        return true;
                    }
                }
                catch (Exception secondaryException)
                {
                    FileLogger.Error(
                        $"Could not preserve the visible invoice add " +
                        $"locally for order {orderId}.",
                        secondaryException);
                }
                // The add was not saved, but the row is kept on screen and the order is made
                // locally authoritative. The method returns true because the row is still on the
                // invoice.
                __mainWindow.locallyAuthoritativeInvoiceOrders.Add(orderId);
                __mainWindow.authoritativeOrderTotal = null;
                __mainWindow.RefreshMoneyBindings();
                __mainWindow.FooterRight = "Item remains on this screen but " +
                                       "could not be saved. Keep this " +
                                       "order open; payment has not " +
                                       "started.";
                return true;
            }
            FileLogger.Error(
                $"Invoice item add failed for order {orderId}; " +
                "removing any client-only row and restoring authoritative " +
                "server rows.",
                exception);
            // A row that never got a server id is removed only while its order is still active,
            // and only when none of the fallbacks above kept it.
            if (__mainWindow.activeOrderId == orderId &&
                line.ServerItemId is null)
            {
                __mainWindow.InvoiceLines.Remove(line);
                __mainWindow.authoritativeOrderTotal = null;
                __mainWindow.RefreshMoneyBindings();
            }
            await __mainWindow.ReconcileActiveInvoiceFromServerAsync(orderId);
            __mainWindow.FooterRight = "Item was not saved: " + exception.Message;
            return false;
        }
        finally
        {
            __mainWindow.invoiceMutationGate.Release();
        }
    }

    // Re-fetches the order item list from the server and replaces
    // the on-screen line collection so rows the server did not
    // accept after an optimistic local edit do not stay visible.
    // The order totals refresh in tandem.
    internal static async Task ReconcileActiveInvoiceFromServerAsync(this MainWindow __mainWindow, int orderId,
        bool acceptCurrentMutationResult = false)
    {
        // If the operator has moved to another order, nothing is reloaded.
        if (__mainWindow.activeOrderId != orderId) return;
        // Orders with locally authoritative rows or explicit manual edits are not overwritten with
        // server rows unless the caller asks for the current mutation result. In that case only
        // the local rendering is refreshed.
        if (!acceptCurrentMutationResult &&
            (__mainWindow.locallyAuthoritativeInvoiceOrders.Contains(orderId) ||
             PaymentInvoiceAuthorityController.HasExplicitManualInvoiceState(__mainWindow, orderId)))
        {
            // Local invoice display values are already present.
            // Keep only local rendering refreshed.
            __mainWindow.RefreshMoneyBindings();
            __mainWindow.RefreshShell(includeRows: false);
            return;
        }
        try
        {
            var serverItems = await __mainWindow.api!
                .GetOrderItemsAsync(orderId, __mainWindow.lifetime.Token);
            // The order is checked again after the fetch, because the operator may have switched
            // orders while it ran.
            if (__mainWindow.activeOrderId != orderId) return;
            // When accepting a mutation result, the server rows are merged with the visible rows
            // so recorded manual edits for this order survive. Otherwise the server rows replace
            // the screen as they are.
            var reconciled = acceptCurrentMutationResult
                ? InvoiceCheckoutSnapshotPolicy.PreserveExplicitManualEdits(
                    orderId,
                    __mainWindow.InvoiceLines,
                    serverItems,
                    __mainWindow.explicitManualInvoiceEdits)
                : serverItems;
            __mainWindow.ReplaceInvoiceLinesNewestFirst(reconciled);
            await PaymentInvoiceAuthorityController.LoadOrderTotalsAsync(__mainWindow, orderId, null, false);
            __mainWindow.RefreshMoneyBindings();
            __mainWindow.RefreshShell(includeRows: false);
        }
        catch (Exception exception)
        {
            // A failed reconcile is only logged. The visible rows and the footer stay as they
            // were, and the calling method sets its own message.
            FileLogger.Error(
                $"Invoice reconciliation failed for order {orderId}.",
                exception);
        }
    }

    /// <summary>
    /// Deletes a row on the server after the caller has removed it from the screen. Unlike the
    /// update, it does not check that the row is still in the list. The row is expected to be gone
    /// already.
    /// </summary>
    internal static async Task SyncInvoiceLineDeleteAsync(
        this MainWindow __mainWindow,
        InvoiceLine line,
        long invoiceRevision)
    {
        if (!__mainWindow.activeOrderId.HasValue)
            return;
        var orderId = __mainWindow.activeOrderId.Value;
        await __mainWindow.invoiceMutationGate.WaitAsync(__mainWindow.lifetime.Token);
        try
        {
            if (__mainWindow.activeOrderId != orderId)
                return;

            // A row that was never saved has nothing to delete on the server. For a server order,
            // the visible invoice, now without the row, is promoted to the offline shadow instead.
            if (line.ServerItemId is null)
            {
                if (orderId > 0)
                    await PaymentInvoiceAuthorityController.PromoteVisibleInvoiceToOfflineShadowAsync(
                        __mainWindow,
                        orderId);
                return;
            }
            await __mainWindow.CaptureVisibleOrderMirrorAsync(
                orderId,
                "delete_item",
                new
                {
                    itemId = line.ServerItemId
                });
            var order = await __mainWindow.api!.DeleteItemAsync(
                orderId,
                line.ServerItemId.Value,
                __mainWindow.lifetime.Token);
            if (__mainWindow.activeOrderId != orderId)
            {
                FileLogger.Info(
                    "Ignored stale invoice-line delete response. " +
                    $"RequestedOrder={orderId}; " +
                    $"CurrentOrder={__mainWindow.activeOrderId ?? 0}.");
                return;
            }
            __mainWindow.activeOrderNumber =
                InvoiceIdentityPresentation.DisplayNumber(
                    order.InvoiceNumber,
                    order.OrderNumber);
            await PaymentInvoiceAuthorityController.LoadOrderTotalsAsync(__mainWindow, orderId, invoiceRevision, false);
            await __mainWindow.RefreshVisibleOrderMirrorAfterConfirmedAsync(
                orderId);
            if (!string.IsNullOrWhiteSpace(order.Message))
                __mainWindow.FooterRight = order.Message;
            __mainWindow.OnPropertyChanged(nameof(MainWindow.InvoiceNumber));
        }
        catch (Exception exception)
        {
            if (orderId > 0 &&
                (OrderMutationFailurePolicy.IsConnectivityFailure(exception) ||
                 OrderMutationFailurePolicy
                    .IsRecoverableVisibleInvoiceFailure(
                        exception,
                        line.UnitPrice)))
            {
                try
                {
                    if (await PaymentInvoiceAuthorityController.PromoteVisibleInvoiceToOfflineShadowAsync(
                        __mainWindow,
                        orderId))
                    {
                        return;
                    }
                }
                catch (Exception secondaryException)
                {
                    FileLogger.Error(
                        $"Could not preserve the visible invoice " +
                        $"deletion locally for order {orderId}.",
                        secondaryException);
                }
            }
            FileLogger.Error(
                $"Invoice item delete failed for order {orderId}; " +
                "restoring authoritative server rows.",
                exception);
            await __mainWindow.ReconcileActiveInvoiceFromServerAsync(orderId);
            __mainWindow.FooterRight = "Item delete failed: " + exception.Message;
        }
        finally
        {
            __mainWindow.invoiceMutationGate.Release();
        }
    }

    /// <summary>
    /// Invoice actions need an editable invoice with at least one row. Otherwise the overlay does
    /// not open and the footer explains why.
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
        // The overlay's tax-action buttons depend on the current rows, so their state is refreshed
        // each time it opens.
        __mainWindow.NotifyInvoiceTaxBulkState();
    }

    internal static void CloseInvoiceActions(this MainWindow __mainWindow)
    {
        __mainWindow.showInvoiceActionsOverlay = false;
        __mainWindow.OnPropertyChanged(nameof(MainWindow.InvoiceActionsVisibility));
    }

    /// <summary>
    /// The primary invoice action either saves the order as a quote or clears the invoice.
    /// `UseClearInvoicePrimaryAction` decides which.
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

    internal static async Task ConfirmAndClearCurrentInvoiceAsync(this MainWindow __mainWindow)
    {
        if (!__mainWindow.CanEditActiveInvoice() || __mainWindow.InvoiceLines.Count == 0)
        {
            __mainWindow.CloseInvoiceActions();
            __mainWindow.FooterRight = "This invoice has no editable items to clear.";
            return;
        }
        // The count and label are taken before the dialog opens. For example, one row on an
        // invoice without a number asks "Clear all 1 item from this invoice? …".
        var itemCount = __mainWindow.InvoiceLines.Count;
        var invoiceLabel = string.IsNullOrWhiteSpace(__mainWindow.InvoiceNumber) ? "this invoice" : "invoice " +
            $"{__mainWindow.InvoiceNumber}";
        __mainWindow.CloseInvoiceActions();
        var confirmed = await VehicleFitmentController.ShowDriveChoiceAsync(
            __mainWindow,
            $"Clear all {itemCount} " +
            $"{(itemCount == 1 ? "item" : "items")} " +
            $"from {invoiceLabel}? The customer and vehicle will stay attached. This cannot be undone.",
            "Clear Invoice",
            "Keep Invoice",
            "INVOICE ACTION",
            "Clear this invoice?");
        // The dialog result can be null. Only an explicit true clears the invoice, and dismissing
        // the dialog leaves it unchanged.
        if (confirmed != true)
        {
            __mainWindow.FooterRight = "Invoice was not cleared.";
            return;
        }
        // With no order, or order id 0, nothing exists on the server. The rows and discount are
        // cleared on screen only. Negative local ids still go through the bulk action.
        if (!__mainWindow.activeOrderId.HasValue || __mainWindow.activeOrderId.Value == 0)
        {
            __mainWindow.ReplaceInvoiceLinesNewestFirst([]);
            __mainWindow.ClearOrderDiscount();
            __mainWindow.FooterRight = "Invoice cleared. Customer and vehicle remain attached.";
            __mainWindow.RefreshShell();
            return;
        }
        await __mainWindow.ApplyInvoiceBulkActionAsync("clear");
    }

    /// <summary>
    /// Runs an invoice-wide action on the active order: "clear", "make_taxable", or any other
    /// value, which is labelled as removing tax. The busy label and the success message are chosen
    /// by the same three-way test.
    /// </summary>
    internal static async Task ApplyInvoiceBulkActionAsync(
        this MainWindow __mainWindow,
        string action)
    {
        // A closed or empty invoice, or no order (including id 0), is rejected before the
        // overlay's action runs.
        if (!__mainWindow.activeOrderId.HasValue || __mainWindow.activeOrderId.Value == 0 ||
            __mainWindow.activeOrderClosed || __mainWindow.InvoiceLines.Count == 0)
        {
            __mainWindow.CloseInvoiceActions();
            __mainWindow.FooterRight = "This invoice cannot be changed.";
            return;
        }
        var orderId = __mainWindow.activeOrderId.Value;
        __mainWindow.CloseInvoiceActions();
        await __mainWindow.WithBusyAsync(
            action == "clear"
                ? "Clearing invoice"
                : action == "make_taxable"
                    ? "Restoring tax on invoice items"
                    : "Removing tax from invoice items",
            async () =>
            {
                await __mainWindow.invoiceMutationGate.WaitAsync(__mainWindow.lifetime.Token);
                try
                {
                    // The order is checked again after the gate wait, since an earlier mutation
                    // may have finished by switching orders.
                    if (__mainWindow.activeOrderId != orderId)
                        return;
                    // For a server order with any unsaved row, meaning a server id that is null or
                    // not positive, the whole invoice is first promoted to the offline shadow so
                    // the action covers those rows too. `orderId` then follows the id that is
                    // active after promotion.
                    if (orderId > 0)
                    {
                        var hasUnsaved = __mainWindow.InvoiceLines.Any(
                            line => (line.ServerItemId ?? 0) <= 0);
                        if (hasUnsaved)
                        {
                            try
                            {
                                if (!await PaymentInvoiceAuthorityController.PromoteVisibleInvoiceToOfflineShadowAsync(
                                    __mainWindow,
                                    orderId))
                                {
                                    __mainWindow.FooterRight = "The complete invoice could not be saved. " +
                                        "Its tax and items were not changed.";
                                    return;
                                }
                                orderId = __mainWindow.activeOrderId!.Value;
                            }
                            catch (Exception localException)
                            {
                                FileLogger.Error(
                                    "Could not preserve unsaved lines before the invoice-wide action.",
                                    localException);
                                __mainWindow.FooterRight = "The complete invoice could not be saved. " +
                                    "Its tax and items were not changed.";
                                return;
                            }
                        }
                    }
                    // The revision is taken after any promotion and before the action runs, and it
                    // is passed to the totals load at the end.
                    var invoiceRevision = PaymentInvoiceAuthorityController.InvalidateInvoiceTotalsForMutation(__mainWindow);
                    OrderCreateResult result;
                    try
                    {
                        await __mainWindow.CaptureVisibleOrderMirrorAsync(
                            orderId,
                            "invoice_bulk_action",
                            new { action });
                        result = await __mainWindow.financialCoordinator
                            .ApplyInvoiceBulkActionAsync(orderId, action);
                    }
                    catch (Exception exception) when (
                        orderId > 0 &&
                        OrderMutationFailurePolicy
                            .IsConnectivityFailure(exception))
                    {
                        try
                        {
                            if (!await PaymentInvoiceAuthorityController.PromoteVisibleInvoiceToOfflineShadowAsync(
                                __mainWindow,
                                orderId))
                            {
                                __mainWindow.FooterRight = "The invoice change was not saved. " +
                                    "Payment has not started.";
                                return;
                            }
                            orderId = __mainWindow.activeOrderId!.Value;
                            result = await __mainWindow.financialCoordinator
                                .ApplyInvoiceBulkActionAsync(orderId, action);
                        }
                        catch (Exception secondaryException)
                        {
                            FileLogger.Error(
                                "Could not save the invoice-wide action locally.",
                                secondaryException);
                            __mainWindow.FooterRight = "The invoice change was not saved. " +
                                "Payment has not started.";
                            return;
                        }
                    }
                    if (__mainWindow.activeOrderId != orderId)
                    {
                        FileLogger.Info(
                            "Ignored stale invoice bulk-action response. " +
                            $"RequestedOrder={orderId}; " +
                            $"CurrentOrder={__mainWindow.activeOrderId ?? 0}.");
                        return;
                    }
                    // `EnsureClearInvoiceDiscountResetAsync` gets the action and its result. When
                    // it returns false, the rows are not reloaded and the method stops.
                    if (!await __mainWindow.EnsureClearInvoiceDiscountResetAsync(
                        action,
                        result,
                        orderId))
                    {
                        return;
                    }

                    // Recorded manual edits for this order are forgotten, because the bulk result
                    // now sets every row. Later reconciles then load the server rows again instead
                    // of keeping the old edits.
                    PaymentInvoiceAuthorityController.ForgetExplicitManualInvoiceEdits(
                        __mainWindow,
                        orderId);

                    // The rows are reloaded from the API before the number and totals are
                    // refreshed, so the screen shows the rows the action produced.
                    __mainWindow.ReplaceInvoiceLinesNewestFirst(
                        await __mainWindow.api!
                            .GetOrderItemsAsync(orderId, __mainWindow.lifetime.Token));
                    __mainWindow.activeOrderNumber =
                        InvoiceIdentityPresentation.DisplayNumber(
                            result.InvoiceNumber,
                            result.OrderNumber);
                    await PaymentInvoiceAuthorityController.LoadOrderTotalsAsync(
                        __mainWindow,
                        orderId,
                        invoiceRevision,
                        false);
                    await __mainWindow.RefreshVisibleOrderMirrorAfterConfirmedAsync(
                        orderId);
                    __mainWindow.FooterRight = string.IsNullOrWhiteSpace(result.Message)
                        ? action == "clear"
                            ? "Invoice cleared."
                            : action == "make_taxable"
                                ? "All invoice items are now taxable."
                                : "All invoice items are now untaxable."
                        : result.Message;
                    __mainWindow.OnPropertyChanged(nameof(MainWindow.InvoiceNumber));
                    __mainWindow.OnPropertyChanged(nameof(MainWindow.InvoiceActionsItemCountText));
                    __mainWindow.RefreshShell();
                }
                catch (Exception exception)
                {
                    FileLogger.Error(
                        $"Invoice bulk action '{action}' failed for order {orderId}.",
                        exception);
                    // After a failure that is not about connectivity, a server order is reconciled
                    // from the server. Connectivity failures and local ids keep the visible rows.
                    // `orderId` here is the latest value, which promotion may have changed.
                    if (orderId > 0 &&
                        !OrderMutationFailurePolicy.IsConnectivityFailure(exception))
                    {
                        await __mainWindow
                            .ReconcileActiveInvoiceFromServerAsync(orderId);
                    }
                    __mainWindow.FooterRight = "Invoice action failed: " +
                        exception.Message;
                }
                finally
                {
                    __mainWindow.invoiceMutationGate.Release();
                }
            },
            completeSignOutDuringSync: false,
            offerLocalSignOutOnFailure: false,
            rethrow: false);
    }
}
