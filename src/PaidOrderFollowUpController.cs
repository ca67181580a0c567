/*
 * Handles what happens after an order is paid: ShowPaymentComplete resets the per-order follow-up
 * state, builds the payment-complete action cards, clears the active order and starts the
 * follow-up. ContinuePaidOrderFollowUp runs at most once per paid order and may auto-print
 * receipts and an oil sticker. Every path except the mandatory sticker-interval overlay ends in
 * FinishPaidOrderFollowUp, which starts the oil-reset preview lookup; closing either receipt email
 * overlay also calls it. Closeout notes and inspection outcomes are edited in PaidInspectionRows,
 * saved through the api, and then either payment continues or the follow-up resumes. Oil-reset
 * lookups cache their result in the paidOilReset* fields, keyed by vehicle and order, and drop
 * responses when the screen, vehicle or order has changed meanwhile.
 */
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Globalization;

namespace MelreVo;

/// <summary>
/// Extension methods on MainWindow with no state of their own; every flag, cache and list they use
/// lives on the window instance.
/// </summary>
internal static class PaidOrderFollowUpController
{
    /// <summary>
    /// Expects lastClosedOrderId to be set already; it is read for eligibility and the oil-reset
    /// cache key but never assigned here.
    /// </summary>
    internal static void ShowPaymentComplete(this MainWindow __mainWindow, decimal tendered, decimal change)
    {
        // Must run before activeOrderNumber is reset to "Draft" further down, or the closed
        // order's number would be lost for logging and receipts.
        __mainWindow.lastClosedOrderNumber = __mainWindow.activeOrderNumber;
        // Clearing the cached result forces a fresh lookup, because ShowOilResetAsync only reuses
        // it when the result is non-null and the vehicle and order ids match.
        __mainWindow.paidOilResetResult = null;
        // With no selected vehicle the cache key is 0, which never matches a real vehicle id.
        __mainWindow.paidOilResetVehicleId = __mainWindow.selectedVehicle?.Id ?? 0;
        __mainWindow.paidOilResetOrderId = __mainWindow.lastClosedOrderId;
        // Re-arms the once-per-order guard in LoadPaidOilResetPreviewAsync.
        __mainWindow.paidOilResetLoadStarted = false;
        __mainWindow.showPaidOilResetPanel = false;
        // InvoiceLines still holds the paid order's lines at this point; any single oil service
        // line makes the order count as an oil service.
        bool hasOilService = __mainWindow.InvoiceLines.Any(line => OilServicePolicy.IsOilServiceLine(line.Category, line.Name));
        // The property pattern is false for a null vehicle and for an Id of 0 or less.
        bool hasVehicle = __mainWindow.selectedVehicle is { Id: > 0 };
        // The closed order id must be present and positive. This flag decides both whether the Oil
        // Reset card is added and whether LoadPaidOilResetPreviewAsync runs.
        __mainWindow.paidOilResetEligible = OilServicePolicy.ShouldShowPaidOilReset(hasVehicle, hasOilService, __mainWindow.lastClosedOrderId.HasValue && __mainWindow.lastClosedOrderId.GetValueOrDefault() > 0);
        // Kept so ContinuePaidOrderFollowUp can decide on the sticker later without rescanning the
        // invoice.
        __mainWindow.paidOrderHasOilService = hasOilService;
        // Re-arms the once-only guard at the top of ContinuePaidOrderFollowUp for this order.
        __mainWindow.paidOrderFollowUpCompleted = false;
        __mainWindow.showPaidReceiptNotes = false;
        __mainWindow.PaidReceiptNotesMessage = "";
        // Set back to true only by SavePaidReceiptNotesAsync or ClosePaidReceiptNotesAsync, so the
        // next order starts unprepared.
        __mainWindow.paymentCloseoutPrepared = false;
        __mainWindow.currentScreen = "payment-complete";
        // Counts as a fleet charge only when a fleet account is selected and the method matches
        // "Fleet Account" ignoring case; for example, "fleet account" with no account selected
        // still shows the Paid texts.
        bool paidOnAccount = __mainWindow.selectedFleetAccount is not null
            && string.Equals(__mainWindow.paymentMethod, "Fleet Account", StringComparison.OrdinalIgnoreCase);
        __mainWindow.HeaderTitle = paidOnAccount ? "Added to Account" : "Paid";
        __mainWindow.ScreenTitle = paidOnAccount ? "Fleet charge complete" : "Payment complete";
        // The null-forgiving operator on selectedFleetAccount is backed by paidOnAccount, which is
        // true only when the account is non-null.
        __mainWindow.ScreenSubtitle = paidOnAccount
            ? $"{__mainWindow.lastPaidTotal:C} added to {__mainWindow.selectedFleetAccount!.Name}. No payment was collected at checkout."
            : $"Paid by {__mainWindow.paymentMethod}. Tendered {tendered:C}. Change {change:C}.";
        __mainWindow.showInput = false;
        __mainWindow.showInvoice = true;
        __mainWindow.CardColumns = 3;
        // The card list is rebuilt from scratch. Card ids such as "email-receipt" are looked up
        // again later, in ApplySuccessfulReceiptEmail.
        __mainWindow.Cards.Clear();
        __mainWindow.Cards.Add(ProductPageController.MenuCard(__mainWindow, "print-invoice", "Print Receipt", "Customer receipt.", __mainWindow.lastPaidTotal.ToString("C"), __mainWindow.red, "\uE749"));
        // Shows "Sent automatically" only when the last payment result reports the auto email as
        // sent; a null result falls back to "Optional".
        __mainWindow.Cards.Add(ProductPageController.MenuCard(__mainWindow, "email-receipt", "Email Receipt", "Send or resend this completed receipt by email.",
            __mainWindow.lastPaymentResult?.AutoEmailReceiptSent == true ? "Sent automatically" : "Optional", __mainWindow.blue, "\uE715"));
        __mainWindow.Cards.Add(ProductPageController.MenuCard(__mainWindow, "print-sticker", "Print Sticker", "Oil service sticker.", __mainWindow.selectedVehicle?.DisplayName ?? "Quick sale", __mainWindow.orange, "\uE8A5"));
        // The Oil Reset card appears only when the order is eligible, so the screen shows six or
        // seven cards.
        if (__mainWindow.paidOilResetEligible)
            __mainWindow.Cards.Add(ProductPageController.MenuCard(__mainWindow, "oil-reset", "Oil Reset", "Show the oil-life reset procedure.", __mainWindow.selectedVehicle?.DisplayName ?? "Vehicle", __mainWindow.green, "\uE777"));
        __mainWindow.Cards.Add(ProductPageController.MenuCard(__mainWindow, "leave-notes", "Leave Notes", "Inspection notes for this vehicle.", "Notes", __mainWindow.purple, "\uE70B"));
        __mainWindow.Cards.Add(ProductPageController.MenuCard(__mainWindow, "quick", "New Quick Sale", "Start another vehicle-only sale.", "Ready", __mainWindow.green, "\uEAFD"));
        __mainWindow.Cards.Add(ProductPageController.MenuCard(__mainWindow, "menu", "Start New", "Return to open orders.", "Done", __mainWindow.blue, "\uE80F"));
        // The active order is cleared only after the screen has been built. With activeOrderId
        // null, the closeout save and close paths take the follow-up branch instead of continuing
        // payment.
        __mainWindow.activeOrderId = null;
        VehicleNotesTimingController.ClearActiveOrderOpenedAt(__mainWindow);
        __mainWindow.activeOrderNumber = "Draft";
        __mainWindow.activeOrderClosed = false;
        __mainWindow.activeOrderIsQuote = false;
        __mainWindow.activeOrderSummary = null;
        __mainWindow.paymentEntry = "";
        __mainWindow.paymentSelectionOrderId = null;
        __mainWindow.PendingPaymentLines.Clear();
        // The screen is redrawn before the follow-up starts, so it is already visible when
        // printing or the sticker overlay begins.
        ShellPresentationController.RefreshShell(__mainWindow, redraw: true);
        // The task is discarded, so nothing here observes an exception it raises.
        _ = __mainWindow.BeginPaidOrderFollowUpAsync();
    }

    internal static async Task BeginPaidOrderFollowUpAsync(this MainWindow __mainWindow)
    {
        // Awaiting a task that has already completed continues synchronously, so the follow-up
        // runs before ShowPaymentComplete returns.
        await Task.CompletedTask;
        __mainWindow.ContinuePaidOrderFollowUp();
    }

    /// <summary>
    /// Validates the lengths, marks unanswered inspection items N/A, saves the closeout for the
    /// active or just-closed order, then continues payment or the follow-up.
    /// </summary>
    internal static async Task SavePaidReceiptNotesAsync(this MainWindow __mainWindow)
    {
        // Text is trimmed before the length checks; for example, 2,005 characters that include 10
        // trailing spaces become 1,995 and pass.
        var notes = __mainWindow.PaidReceiptNotesText.Trim();
        var privateComments = __mainWindow.PaidPrivateCommentsText.Trim();
        // A rejected length returns before anything else changes, so the rows and the overlay stay
        // as they were.
        if (notes.Length > 2000)
        {
            __mainWindow.PaidReceiptNotesMessage = "Receipt notes must be 2,000 characters or fewer.";
            return;
        }
        if (privateComments.Length > 4000)
        {
            __mainWindow.PaidReceiptNotesMessage = "Private comments must be 4,000 characters or fewer.";
            return;
        }

        // Runs only after both length checks pass. It changes the rows before saving so the count
        // can be shown once the save succeeds.
        var autoNotApplicableCount = __mainWindow.SetUnansweredPaidInspectionOutcomesNotApplicable();
        __mainWindow.PaidReceiptNotesText = notes;
        __mainWindow.PaidPrivateCommentsText = privateComments;
        // Only ticked recommendation rows are sent, each reduced to its key and label.
        var recommendations = __mainWindow.PaidRecommendationRows
            .Where(row => row.IsSelected)
            .Select(row => new OrderRecommendationResult(row.ItemKey, row.ItemLabel))
            .ToArray();
        // The active order is preferred, which covers closeout taken before payment. If neither id
        // is set, nothing is saved and the flow continues.
        var targetOrderId = __mainWindow.activeOrderId ?? __mainWindow.lastClosedOrderId;
        if (targetOrderId.HasValue)
        {
            try
            {
                var saved = await __mainWindow.api.SetOrderCloseoutAsync(
                    targetOrderId.Value,
                    notes,
                    privateComments,
                    __mainWindow.PaidInspectionRows.ToArray(),
                    recommendations,
                    __mainWindow.lifetime.Token);
                // The server's stored values replace what was typed, so the screen shows exactly
                // what was saved.
                __mainWindow.PaidReceiptNotesText = saved.ReceiptNotes;
                __mainWindow.PaidPrivateCommentsText = saved.PrivateComments;
                // A null collection from the server becomes an empty array, so later reads need no
                // null checks.
                __mainWindow.selectedOrderInspectionResults = saved.InspectionResults ?? Array.Empty<OrderInspectionResult>();
                __mainWindow.selectedOrderRecommendations = saved.Recommendations ?? Array.Empty<OrderRecommendationResult>();
                __mainWindow.selectedOrderPrivateComments = saved.PrivateComments;
                if (autoNotApplicableCount > 0)
                {
                    // With 1 item this reads "1 unanswered inspection item"; with 3 it reads "3
                    // unanswered inspection items".
                    __mainWindow.FooterRight = $"Saved closeout; {autoNotApplicableCount} unanswered inspection item{(autoNotApplicableCount == 1 ? "" : "s")} recorded as N/A.";
                }
            }
            catch (Exception ex)
            {
                // Returns before paymentCloseoutPrepared is set, so payment or the follow-up does
                // not continue. Rows already marked N/A stay marked on screen.
                FileLogger.Error("Order inspection and receipt notes could not be saved before payment.", ex);
                __mainWindow.PaidReceiptNotesMessage = "The inspection could not be saved. Your selections remain on screen.";
                __mainWindow.FooterRight = "Inspection not saved. Payment remains blocked to protect the service record.";
                return;
            }
        }

        __mainWindow.showPaidReceiptNotes = false;
        __mainWindow.paymentCloseoutPrepared = true;
        ShellPresentationController.RefreshShell(__mainWindow, redraw: true);
        // A non-null activeOrderId means payment has not been taken yet, so payment continues;
        // otherwise this is after payment and the follow-up resumes.
        if (__mainWindow.activeOrderId.HasValue)
        {
            await PaymentEntryController.ContinuePaymentAfterCloseoutAsync(__mainWindow);
        }
        else
        {
            __mainWindow.ContinuePaidOrderFollowUp();
        }
    }

    /// <summary>
    /// Marks every existing row Not Applicable, including rows already answered, and saves. The
    /// save path then handles hiding the overlay and continuing.
    /// </summary>
    internal static async Task ClosePaidReceiptNotesAsync(this MainWindow __mainWindow)
    {
        if (__mainWindow.PaidInspectionRows.Count > 0)
        {
            __mainWindow.SetAllPaidInspectionOutcomes("not_applicable");
            // Replaces the message set inside SetAllPaidInspectionOutcomes.
            __mainWindow.PaidReceiptNotesMessage = "All inspection items were marked Not Applicable. Saving before payment.";
            await __mainWindow.SavePaidReceiptNotesAsync();
            return;
        }

        // With no inspection rows nothing is sent to the api, so any typed notes are not saved on
        // this path.
        __mainWindow.showPaidReceiptNotes = false;
        __mainWindow.paymentCloseoutPrepared = true;
        __mainWindow.PaidReceiptNotesMessage = "";
        ShellPresentationController.RefreshShell(__mainWindow, redraw: true);
        if (__mainWindow.activeOrderId.HasValue)
        {
            await PaymentEntryController.ContinuePaymentAfterCloseoutAsync(__mainWindow);
        }
        else
        {
            __mainWindow.ContinuePaidOrderFollowUp();
        }
    }

    /// <summary>
    /// Records are replaced by index with a copy made by with, because the row values are not
    /// changed in place.
    /// </summary>
    internal static void SetAllPaidInspectionOutcomes(this MainWindow __mainWindow, string resultCode)
    {
        // The label is computed once and applied to every row.
        var label = InspectionResultLabel(resultCode);
        for (var index = 0; index < __mainWindow.PaidInspectionRows.Count; index++)
        {
            var result = __mainWindow.PaidInspectionRows[index];
            __mainWindow.PaidInspectionRows[index] = result with { ResultCode = resultCode, ResultLabel = label };
        }
        // Only the exact code "good" gets the review prompt; every other code, including
        // "needs_attention", gets the Not Applicable text.
        __mainWindow.PaidReceiptNotesMessage = string.Equals(resultCode, "good", StringComparison.Ordinal)
            ? "All inspection items are marked Good. Review if needed, then save and continue."
            : "All inspection items are marked Not Applicable.";
    }

    /// <summary>
    /// Returns how many rows were changed; for example, 5 rows with 2 blank result codes become 2
    /// N/A rows and the method returns 2.
    /// </summary>
    internal static int SetUnansweredPaidInspectionOutcomesNotApplicable(this MainWindow __mainWindow)
    {
        var count = 0;
        for (var index = 0; index < __mainWindow.PaidInspectionRows.Count; index++)
        {
            var result = __mainWindow.PaidInspectionRows[index];
            // A null, empty or whitespace-only code counts as unanswered; any other code is left
            // alone.
            if (!string.IsNullOrWhiteSpace(result.ResultCode))
            {
                continue;
            }

            __mainWindow.PaidInspectionRows[index] = result with
            {
                ResultCode = "not_applicable",
                ResultLabel = InspectionResultLabel("not_applicable")
            };
            count++;
        }

        return count;
    }

    /// <summary>
    /// The parameter comes from a command; anything that is not an OrderInspectionResult, or is not
    /// in the list, is ignored.
    /// </summary>
    internal static void SetPaidInspectionOutcome(this MainWindow __mainWindow, object? parameter, string resultCode)
    {
        if (parameter is not OrderInspectionResult result)
        {
            return;
        }

        // IndexOf relies on the type's value equality, so it finds the first row equal to the
        // passed value in every member.
        var index = __mainWindow.PaidInspectionRows.IndexOf(result);
        if (index < 0)
        {
            return;
        }

        var label = InspectionResultLabel(resultCode);
        __mainWindow.PaidInspectionRows[index] = result with
        {
            ResultCode = resultCode,
            ResultLabel = label
        };
        // After each answer the remaining blanks are counted again; for example, 4 rows with 3
        // answered gives "1 checklist item remaining."
        var remainingCount = __mainWindow.PaidInspectionRows.Count(row => string.IsNullOrWhiteSpace(row.ResultCode));
        __mainWindow.PaidReceiptNotesMessage = remainingCount <= 0
            ? "Checklist complete. Add optional receipt notes, then save."
            : $"{remainingCount} checklist item{(remainingCount == 1 ? "" : "s")} remaining.";
    }

    /// <summary>
    /// Any code other than "good" or "needs_attention" maps to "Not Applicable"; for example, "bad"
    /// gives Not Applicable.
    /// </summary>
    internal static string InspectionResultLabel(string resultCode) => resultCode switch
    {
        "good" => "Good",
        "needs_attention" => "Needs Attention",
        _ => "Not Applicable"
    };

    /// <summary>
    /// Raises change notifications by name for the computed closeout properties, so the bindings
    /// read them again after the rows or filters change.
    /// </summary>
    internal static void NotifyPaidCloseoutPresentation(this MainWindow __mainWindow)
    {
        __mainWindow.OnPropertyChanged("PaidInspectionVisibility");
        __mainWindow.OnPropertyChanged("PaidInspectionAllGoodVisibility");
        __mainWindow.OnPropertyChanged("PaidRecommendationsVisibility");
        __mainWindow.OnPropertyChanged("FilteredPaidRecommendationRows");
        __mainWindow.OnPropertyChanged("PaidRecommendationNoMatchesVisibility");
        __mainWindow.OnPropertyChanged("PaidReceiptNotesTitle");
        __mainWindow.OnPropertyChanged("PaidReceiptNotesEyebrow");
        __mainWindow.OnPropertyChanged("PaidReceiptNotesPrimaryText");
        __mainWindow.OnPropertyChanged("PaidReceiptNotesSecondaryText");
    }

    /// <summary>
    /// Guarded by paidOrderFollowUpCompleted, so a second call for the same order returns at once.
    /// </summary>
    internal static void ContinuePaidOrderFollowUp(this MainWindow __mainWindow)
    {
        if (__mainWindow.paidOrderFollowUpCompleted)
            return;
        __mainWindow.paidOrderFollowUpCompleted = true;
        // Automatic printing is skipped entirely under UI automation tests.
        if (!App.IsUiAutomationTest
            && OrderRuntimePolicy.ShouldAutoPrintReceipt(__mainWindow.settings.AutoPrintReceipt, __mainWindow.lastClosedOrderId.HasValue))
        {
            FileLogger.Info($"Automatically printing {__mainWindow.receiptCopies} paid receipt copy/copies. Order={FileLogger.SafeIdentifier(__mainWindow.lastClosedOrderNumber)}");
            // One batch is shared by every copy. A receiptCopies value of 0 or less prints
            // nothing, although the batch is still created.
            var batch = ReceiptPrintBatch.Create(__mainWindow.receiptCopies, "payment-complete-auto");
            for (var copy = 0; copy < __mainWindow.receiptCopies; copy++)
                PrintingController.PrintCurrentInvoice(__mainWindow, "Receipt", "receipt", batch);
        }
        if (!App.IsUiAutomationTest
            && OrderRuntimePolicy.ShouldAutoPrintSticker(__mainWindow.settings.AutoPrintSticker, __mainWindow.lastClosedOrderId.HasValue, __mainWindow.paidOrderHasOilService))
        {
            var resolvedOrderId = __mainWindow.lastClosedOrderId ?? 0;
            // If the automatic sticker print is declined, the sticker is skipped but the follow-up
            // still finishes.
            if (!StickerPrintingController.ConfirmAutomaticStickerPrint(__mainWindow, resolvedOrderId))
            {
                __mainWindow.FinishPaidOrderFollowUp();
                return;
            }
            // An interval picked during checkout for this same order takes priority over the
            // configured intervals.
            if (StickerOilIntervalPolicy.HasCapturedIntervalForOrder(
                    resolvedOrderId,
                    __mainWindow.stickerIntervalChosenForCurrentOrder,
                    __mainWindow.stickerIntervalChosenOrderId,
                    __mainWindow.pendingStickerMiles,
                    __mainWindow.pendingStickerMonthsOverride))
            {
                // A null months override is logged as "manual".
                FileLogger.Info(
                    "Automatic paid oil sticker is using the checkout-captured interval. "
                    + $"Order={FileLogger.SafeIdentifier(__mainWindow.lastClosedOrderNumber)}; "
                    + $"Miles={__mainWindow.pendingStickerMiles}; Months={__mainWindow.pendingStickerMonthsOverride?.ToString(CultureInfo.InvariantCulture) ?? "manual"}");
                StickerPrintingController.PrintAutomaticStickerWithRetry(
                    __mainWindow,
                    __mainWindow.pendingStickerMiles,
                    __mainWindow.pendingStickerMonthsOverride,
                    "captured_at_checkout");
                __mainWindow.FinishPaidOrderFollowUp();
                return;
            }
            // Without a captured interval, the interval is resolved from the configured oil
            // intervals and the paid invoice lines.
            var resolution = StickerOilIntervalPolicy.Resolve(
                __mainWindow.stickerOilIntervals,
                __mainWindow.InvoiceLines);
            // Also needs a positive odometer on the selected vehicle. The odometer is only checked
            // here; the miles passed on come from the resolution.
            if (resolution.Resolved
                && __mainWindow.selectedVehicle?.Odometer is { } currentMiles
                && currentMiles > 0)
            {
                FileLogger.Info(
                    "Automatic paid oil sticker resolved. "
                    + $"Order={FileLogger.SafeIdentifier(__mainWindow.lastClosedOrderNumber)}; OilType={resolution.OilType}; Miles={resolution.Miles}; Months={resolution.Months}");
                StickerPrintingController.PrintAutomaticStickerWithRetry(
                    __mainWindow,
                    resolution.Miles,
                    resolution.Months,
                    "configured");
                __mainWindow.FinishPaidOrderFollowUp();
                return;
            }
            FileLogger.Info(
                "Automatic paid oil sticker needs a manual interval. "
                + $"Order={FileLogger.SafeIdentifier(__mainWindow.lastClosedOrderNumber)}; Reason={resolution.Reason}");
            // Returns without FinishPaidOrderFollowUp, so the oil-reset preview is not started on
            // this path.
            StickerPrintingController.ShowStickerIntervalOverlay(__mainWindow, mandatory: true);
            return;
        }
        __mainWindow.FinishPaidOrderFollowUp();
    }

    /// <summary>
    /// Only starts the preview; repeated calls return early because of the guards in
    /// LoadPaidOilResetPreviewAsync.
    /// </summary>
    internal static void FinishPaidOrderFollowUp(this MainWindow __mainWindow)
    {
        _ = __mainWindow.LoadPaidOilResetPreviewAsync();
    }

    internal static void PrepareReceiptEmailForOrder(this MainWindow __mainWindow, int orderId, string suggestedEmail)
    {
        // An id of 0 or less is stored as null, so ShowReceiptEmailOverlay and
        // SendReceiptEmailAsync fall back to lastClosedOrderId.
        __mainWindow.receiptEmailOrderId = orderId > 0 ? orderId : null;
        // suggestedEmail must be non-null, since Trim is called on it directly.
        __mainWindow.receiptEmailSuggestedAddress = suggestedEmail.Trim();
        (__mainWindow.SendReceiptEmailCommand as RelayCommand)?.RaiseCanExecuteChanged();
    }

    internal static void ShowReceiptEmailOverlay(this MainWindow __mainWindow)
    {
        var orderId = __mainWindow.receiptEmailOrderId ?? __mainWindow.lastClosedOrderId;
        // Returns silently under UI automation, with no usable order id, or in offline mode, and
        // leaves the overlay closed.
        if (App.IsUiAutomationTest || !orderId.HasValue || orderId.Value <= 0 || __mainWindow.api.IsOfflineMode)
            return;
        // The chosen id is stored so SendReceiptEmailAsync sends for the same order.
        __mainWindow.receiptEmailOrderId = orderId;
        // The candidates are passed to FirstNonBlank in this order: the prepared suggestion, the
        // print identity's email, the fleet profile email, then the confirmed customer email.
        var suggestion = MainWindow.FirstNonBlank(
            __mainWindow.receiptEmailSuggestedAddress,
            __mainWindow.selectedPrintIdentity?.CustomerEmail,
            __mainWindow.selectedFleetAccount?.Profile?.Email,
            __mainWindow.ConfirmCustomerEmailText);
        // The placeholder "Not provided", in any letter case, is treated as no address.
        __mainWindow.ReceiptEmailText = string.IsNullOrWhiteSpace(suggestion)
            || suggestion.Equals("Not provided", StringComparison.OrdinalIgnoreCase)
                ? ""
                : suggestion.Trim();
        __mainWindow.ReceiptEmailMessage = string.IsNullOrWhiteSpace(__mainWindow.ReceiptEmailText)
            ? "Enter an email address to send this saved order receipt."
            : "Review or change the email address, then send this saved order receipt.";
        __mainWindow.showReceiptEmailResult = false;
        __mainWindow.showReceiptEmail = true;
        ShellPresentationController.RefreshShell(__mainWindow, redraw: true);
    }

    internal static void CloseReceiptEmailOverlay(this MainWindow __mainWindow)
    {
        __mainWindow.showReceiptEmail = false;
        __mainWindow.ReceiptEmailMessage = "";
        ShellPresentationController.RefreshShell(__mainWindow, redraw: true);
        // Dismissing the email overlay resumes the follow-up, which starts the oil-reset preview.
        __mainWindow.FinishPaidOrderFollowUp();
    }

    internal static void ShowReceiptEmailResult(this MainWindow __mainWindow, bool sent, string status, string title, string message)
    {
        // The result overlay replaces the input overlay instead of stacking on top of it.
        __mainWindow.showReceiptEmail = false;
        __mainWindow.ReceiptEmailMessage = "";
        __mainWindow.receiptEmailResultOk = sent;
        __mainWindow.receiptEmailResultStatus = status;
        __mainWindow.receiptEmailResultTitle = title;
        __mainWindow.receiptEmailResultMessage = message;
        __mainWindow.showReceiptEmailResult = true;
        ShellPresentationController.RefreshShell(__mainWindow, redraw: true);
    }

    internal static void CloseReceiptEmailResultOverlay(this MainWindow __mainWindow)
    {
        __mainWindow.showReceiptEmailResult = false;
        __mainWindow.receiptEmailResultStatus = "";
        __mainWindow.receiptEmailResultTitle = "";
        __mainWindow.receiptEmailResultMessage = "";
        ShellPresentationController.RefreshShell(__mainWindow, redraw: true);
        // Like closing the input overlay, dismissing the result resumes the follow-up.
        __mainWindow.FinishPaidOrderFollowUp();
    }

    internal static async Task ShowOilResetAsync(this MainWindow __mainWindow)
    {
        var vehicle = __mainWindow.selectedVehicle;
        // Needs a vehicle that VehicleCatalogPreview.CanOpen accepts; otherwise only the footer
        // hint changes.
        if (vehicle is null || !VehicleCatalogPreview.CanOpen(vehicle))
        {
            __mainWindow.FooterRight = "Choose the vehicle year, make, and model for Oil Reset.";
            return;
        }

        // Each call takes a new generation number, so a slower earlier response can tell that it
        // is stale.
        var request = ++__mainWindow.oilResetRequestGeneration;
        // An order id is sent only on the payment-complete screen; elsewhere the lookup is by
        // vehicle alone and the result is not cached.
        var lookupOrderId = __mainWindow.currentScreen == "payment-complete" ? __mainWindow.lastClosedOrderId : null;
        // The cached result is reused only when it exists, was fetched for this vehicle, and
        // belongs to the same positive closed order id.
        if (__mainWindow.paidOilResetResult is not null && __mainWindow.paidOilResetVehicleId == vehicle.Id && lookupOrderId.HasValue && lookupOrderId.GetValueOrDefault() > 0 && __mainWindow.paidOilResetOrderId == lookupOrderId)
        {
            __mainWindow.ApplyOilResetResult(__mainWindow.paidOilResetResult);
            __mainWindow.showOilReset = true;
            ShellPresentationController.RefreshShell(__mainWindow, redraw: true);
            return;
        }

        // Captures the customer and vehicle context so a response can be rejected if the selection
        // changed during the await.
        var generation = __mainWindow.customerVehicleContextGuard.Capture();
        __mainWindow.OilResetVehicle = vehicle.DisplayName;
        __mainWindow.OilResetTitle = "Oil-life reset procedure";
        __mainWindow.OilResetSource = "Checking PitPro POS catalog";
        // These placeholders are shown while the lookup runs and are overwritten by the result or
        // the error text.
        __mainWindow.OilResetProcedure = "Looking for the exact procedure for this vehicle...";
        __mainWindow.OilResetNotes = "";
        __mainWindow.OilResetWarning = "";
        __mainWindow.OilResetMessage = "The OpenAI fallback is used only when the procedure is not already cached or in the local catalog.";
        __mainWindow.showOilReset = true;
        ShellPresentationController.RefreshShell(__mainWindow, redraw: true);
        // The finally block redraws the shell on every path, including the early returns after the
        // await.
        try
        {
            var result = await __mainWindow.api.GetOilResetAsync(vehicle.Id, lookupOrderId, __mainWindow.lifetime.Token, vehicle);
            // If the overlay was closed or a newer request started, the response is dropped
            // without touching the screen.
            if (!__mainWindow.showOilReset || request != __mainWindow.oilResetRequestGeneration)
                return;
            // If the context, the selected vehicle or the closed order changed, the overlay is
            // closed so no other vehicle's procedure is shown.
            if (!__mainWindow.customerVehicleContextGuard.IsCurrent(generation)
                || !VehicleCatalogPreview.MatchesSelection(vehicle, __mainWindow.selectedVehicle)
                || (lookupOrderId.HasValue && __mainWindow.lastClosedOrderId != lookupOrderId))
            {
                __mainWindow.CloseOilResetOverlay();
                return;
            }
            // Only paid-order lookups fill the cache that LoadPaidOilResetPreviewAsync and later
            // calls share.
            if (lookupOrderId.HasValue && lookupOrderId.GetValueOrDefault() > 0)
            {
                __mainWindow.paidOilResetResult = result;
                __mainWindow.paidOilResetVehicleId = vehicle.Id;
                __mainWindow.paidOilResetOrderId = lookupOrderId;
            }
            __mainWindow.ApplyOilResetResult(result);
        }
        catch (Exception exception)
        {
            // Logged before the staleness checks, so every failure is recorded even when it is not
            // shown.
            FileLogger.Error("Oil Reset lookup failed.", exception);
            if (!__mainWindow.showOilReset || request != __mainWindow.oilResetRequestGeneration)
                return;
            if (!__mainWindow.customerVehicleContextGuard.IsCurrent(generation)
                || !VehicleCatalogPreview.MatchesSelection(vehicle, __mainWindow.selectedVehicle)
                || (lookupOrderId.HasValue && __mainWindow.lastClosedOrderId != lookupOrderId))
            {
                __mainWindow.CloseOilResetOverlay();
                return;
            }
            __mainWindow.OilResetSource = "Unavailable";
            __mainWindow.OilResetProcedure = "The procedure could not be loaded.";
            __mainWindow.OilResetNotes = "";
            __mainWindow.OilResetWarning = "Do not guess the reset sequence. Confirm the manufacturer procedure before returning the vehicle.";
            // Turns a JSON error message in the exception text into readable text when one can be
            // found.
            __mainWindow.OilResetMessage = FriendlyOilResetFailure(exception);
        }
        finally { ShellPresentationController.RefreshShell(__mainWindow, redraw: true); }
    }

    /// <summary>
    /// Loads the paid order's oil-reset procedure once and shows it in the inline panel on the
    /// payment-complete screen.
    /// </summary>
    internal static async Task LoadPaidOilResetPreviewAsync(this MainWindow __mainWindow)
    {
        // Returns early unless the order is eligible, no load has started for it, and the
        // payment-complete screen is showing.
        if (!__mainWindow.paidOilResetEligible || __mainWindow.paidOilResetLoadStarted || __mainWindow.currentScreen != "payment-complete")
            return;
        if (__mainWindow.selectedVehicle is not { Id: > 0 } vehicle
            || !__mainWindow.lastClosedOrderId.HasValue
            || __mainWindow.lastClosedOrderId.GetValueOrDefault() <= 0)
            return;

        // Set before the await, so concurrent FinishPaidOrderFollowUp calls return early instead
        // of starting a second lookup.
        __mainWindow.paidOilResetLoadStarted = true;
        var vehicleId = vehicle.Id;
        var orderId = __mainWindow.lastClosedOrderId;
        try
        {
            // Unlike ShowOilResetAsync, no vehicle object is passed; the lookup uses only the
            // vehicle id and the order id.
            var result = await __mainWindow.api.GetOilResetAsync(
                vehicleId,
                orderId,
                __mainWindow.lifetime.Token,
                null);
            // A stale response is dropped. paidOilResetLoadStarted stays true, so no second
            // automatic load happens for this order.
            if (__mainWindow.currentScreen != "payment-complete"
                || __mainWindow.selectedVehicle?.Id != vehicleId
                || __mainWindow.lastClosedOrderId != orderId)
            {
                return;
            }
            // Fills the same cache ShowOilResetAsync checks, so opening the Oil Reset card
            // afterwards reuses this result.
            __mainWindow.paidOilResetResult = result;
            __mainWindow.paidOilResetVehicleId = vehicleId;
            __mainWindow.paidOilResetOrderId = orderId;
            __mainWindow.ApplyOilResetResult(result);
            __mainWindow.showPaidOilResetPanel = true;
        }
        catch (Exception exception)
        {
            FileLogger.Error("Paid Oil Reset preview lookup failed.", exception);
            // The error panel is shown only while the payment-complete screen is still active.
            if (__mainWindow.currentScreen == "payment-complete")
            {
                __mainWindow.OilResetVehicle = vehicle.DisplayName;
                __mainWindow.OilResetTitle = "Oil-life reset procedure";
                __mainWindow.OilResetSource = "Unavailable";
                __mainWindow.OilResetProcedure = "The reset procedure could not be loaded. Use the Oil Reset card to try again.";
                __mainWindow.OilResetNotes = "";
                __mainWindow.OilResetWarning = "Do not guess the reset sequence. Confirm the manufacturer procedure before returning the vehicle.";
                __mainWindow.OilResetMessage = FriendlyOilResetFailure(exception);
                __mainWindow.showPaidOilResetPanel = true;
            }
        }
        finally
        {
            ShellPresentationController.RefreshShell(__mainWindow, redraw: true);
        }
    }

    internal static void ApplyOilResetResult(this MainWindow __mainWindow, OilResetResult result)
    {
        // A blank vehicle name from the result falls back to the selected vehicle's display name,
        // then to "Vehicle".
        __mainWindow.OilResetVehicle = string.IsNullOrWhiteSpace(result.Vehicle)
            ? __mainWindow.selectedVehicle?.DisplayName ?? "Vehicle"
            : result.Vehicle;
        __mainWindow.OilResetTitle = result.Title;
        __mainWindow.OilResetSource = result.SourceLabel;
        __mainWindow.OilResetProcedure = result.ProcedureText;
        __mainWindow.OilResetNotes = result.NotesText;
        __mainWindow.OilResetWarning = result.Warning;
        __mainWindow.OilResetMessage = result.Message;
    }

    /// <summary>
    /// Looks for the first "message": "..." pair in the exception text, allowing escaped characters
    /// inside the value.
    /// </summary>
    internal static string FriendlyOilResetFailure(Exception exception)
    {
        var match = System.Text.RegularExpressions.Regex.Match(
            exception.Message ?? "",
            "\"message\"\\s*:\\s*\"(?<message>(?:\\\\.|[^\"])*)\"",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
        if (match.Success)
        {
            try
            {
                // The capture is wrapped in quotes again and parsed as a JSON string to resolve
                // escapes; for example, a captured Vehicle \"X\" becomes Vehicle "X".
                return System.Text.Json.JsonSerializer.Deserialize<string>($"\"{match.Groups["message"].Value}\"")
                    ?? "Oil Reset is temporarily unavailable. Try again.";
            }
            catch
            {
            }
        }
        // Used when no message pair is found or the captured text is not a valid JSON string.
        return "Oil Reset is temporarily unavailable.";
    }

    internal static void CloseOilResetOverlay(this MainWindow __mainWindow)
    {
        // Only hides the overlay; the cached paid-order result is kept.
        __mainWindow.showOilReset = false;
        ShellPresentationController.RefreshShell(__mainWindow, redraw: true);
    }

    internal static void DismissPaidOilResetPanel(this MainWindow __mainWindow)
    {
        // Only the inline panel is hidden, and only its visibility property is raised.
        __mainWindow.showPaidOilResetPanel = false;
        __mainWindow.OnPropertyChanged("PaidOilResetVisibility");
    }

    internal static async Task SendReceiptEmailAsync(this MainWindow __mainWindow)
    {
        // Guards against a second send while a request is in flight.
        if (__mainWindow.isReceiptEmailSending)
            return;
        // Uses the same order fallback as ShowReceiptEmailOverlay.
        var orderId = __mainWindow.receiptEmailOrderId ?? __mainWindow.lastClosedOrderId;
        if (!orderId.HasValue || orderId.GetValueOrDefault() <= 0)
        {
            __mainWindow.ReceiptEmailMessage = "No closed order is available for receipt email.";
            return;
        }

        var email = __mainWindow.ReceiptEmailText.Trim();
        if (string.IsNullOrWhiteSpace(email))
        {
            __mainWindow.ReceiptEmailMessage = "Enter an email address.";
            return;
        }

        // The input overlay is hidden and the sending indicator is shown before the request
        // starts.
        __mainWindow.showReceiptEmail = false;
        __mainWindow.showReceiptEmailResult = false;
        __mainWindow.ReceiptEmailMessage = "";
        __mainWindow.isReceiptEmailSending = true;
        __mainWindow.FooterRight = "Sending receipt email...";
        (__mainWindow.SendReceiptEmailCommand as RelayCommand)?.RaiseCanExecuteChanged();
        __mainWindow.OnPropertyChanged("ReceiptEmailSendingVisibility");
        ShellPresentationController.RefreshShell(__mainWindow, redraw: false);
        // The outcome is held in locals so the finally block can clear the sending state before
        // any result overlay is shown.
        ReceiptEmailResult? result = null;
        Exception? failure = null;
        try
        {
            // The null-forgiving operator is backed by the HasValue check above.
            result = await __mainWindow.api.EmailReceiptAsync(orderId!.Value, email, __mainWindow.lifetime.Token);
        }
        catch (Exception exception)
        {
            FileLogger.Error("Receipt email request failed.", exception);
            failure = exception;
        }
        finally
        {
            // Runs on success and failure alike, so the send command becomes available again.
            __mainWindow.isReceiptEmailSending = false;
            (__mainWindow.SendReceiptEmailCommand as RelayCommand)?.RaiseCanExecuteChanged();
            __mainWindow.OnPropertyChanged("ReceiptEmailSendingVisibility");
        }

        if (result is not null)
        {
            // Only a successful result updates the locally cached orders and cards.
            if (result.Ok)
                __mainWindow.ApplySuccessfulReceiptEmail(orderId!.Value, result);
            var resultMessage = result.Ok
                ? $"The saved order receipt was sent to {result.Email}."
                : MainWindow.FirstNonBlank(result.Message, "PitPro could not send this receipt email.");
            __mainWindow.FooterRight = result.Ok ? $"Receipt sent to {result.Email}" : resultMessage;
            __mainWindow.ShowReceiptEmailResult(
                result.Ok,
                result.Ok ? "EMAIL SENT" : "EMAIL FAILED",
                result.Ok ? "Receipt email sent" : "Receipt email failed",
                resultMessage);
            return;
        }

        // Cancellation and timeouts are reported as unconfirmed rather than failed, since the
        // request may still have completed on the server.
        var timeout = failure is TaskCanceledException or TimeoutException;
        var message = timeout
            ? "PitPro did not confirm email delivery within 45 seconds. Check the recipient inbox before retrying because the server may have completed the request."
            : MainWindow.FirstNonBlank(failure?.Message, "PitPro could not confirm this receipt email.");
        __mainWindow.FooterRight = message;
        __mainWindow.ShowReceiptEmailResult(false, "STATUS NOT CONFIRMED", "Email status not confirmed", message);
    }

    /// <summary>
    /// Copies the new email-sent status into every loaded copy of the order, so each screen shows
    /// it without reloading.
    /// </summary>
    internal static void ApplySuccessfulReceiptEmail(this MainWindow __mainWindow, int orderId, ReceiptEmailResult result)
    {
        if (!result.Ok || orderId <= 0)
            return;
        // The server's SentAt is preferred; otherwise the local time is shown as month/day/year
        // with a 12-hour clock.
        var sentAt = MainWindow.FirstNonBlank(result.SentAt, DateTime.Now.ToString("M/d/yyyy h:mm tt", CultureInfo.CurrentCulture));
        // The count is at least 1; for example, a reported SentCount of 0 is shown as 1.
        var sentCount = Math.Max(1, result.SentCount);
        // Returns any other order unchanged, so it can be mapped over a whole list.
        OrderSummary Update(OrderSummary order)
            => order.Id != orderId
                ? order
                : order with
                {
                    ReceiptEmailSentAt = sentAt,
                    ReceiptEmailSentTo = result.Email,
                    ReceiptEmailSentCount = sentCount
                };

        // Each cached copy is updated only when its id matches the order that was emailed.
        if (__mainWindow.selectedReprintOrder is { } selectedOrder && selectedOrder.Id == orderId)
            __mainWindow.selectedReprintOrder = Update(selectedOrder);
        if (__mainWindow.selectedFleetOrder is { } selectedFleetOrder && selectedFleetOrder.Id == orderId)
            __mainWindow.selectedFleetOrder = Update(selectedFleetOrder);
        if (__mainWindow.selectedPrintIdentity is { OrderId: var identityOrderId } identity && identityOrderId == orderId)
        {
            __mainWindow.selectedPrintIdentity = identity with
            {
                ReceiptEmailSentAt = sentAt,
                ReceiptEmailSentTo = result.Email,
                ReceiptEmailSentCount = sentCount
            };
        }
        // Every order in the fleet detail goes through Update, so only the matching order changes.
        if (__mainWindow.selectedFleetAccountDetail is { } selectedDetail)
        {
            __mainWindow.selectedFleetAccountDetail = selectedDetail with
            {
                Orders = selectedDetail.Orders.Select(Update).ToArray()
            };
        }

        __mainWindow.FleetAccountSummaryScreen.ApplyReceiptEmailStatus(orderId, sentAt, result.Email, sentCount);
        __mainWindow.FleetAccountWorkspaceScreen.ApplyReceiptEmailStatus(orderId, sentAt, result.Email, sentCount);
        // Finds the position of the "email-receipt" card, or -1 when no card has that id.
        var cardIndex = __mainWindow.Cards
            .Select((card, index) => new { card, index })
            .FirstOrDefault(item => item.card.Id == "email-receipt")?.index ?? -1;
        if (cardIndex >= 0)
        {
            // The card is replaced in place with one that shows the sent time, the address and the
            // count.
            __mainWindow.Cards[cardIndex] = ReprintTransactionsController.ReceiptEmailActionCard(
                __mainWindow,
                "Email Order",
                sentAt,
                result.Email,
                sentCount);
        }
    }
}
