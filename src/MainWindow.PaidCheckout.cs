/*
 * Runs the after-payment stage of checkout on the main window. It switches to a payment-complete
 * screen, clears the active order, and fires a one-time follow-up: automatic receipt printing, an
 * automatic oil sticker, and a background oil-reset preview. It also handles the closeout step,
 * which saves inspection outcomes, receipt notes, private comments and selected recommendations
 * through the API. After that step, either payment resumes for a still-active order or the paid
 * follow-up continues. It also manages the receipt email overlays and copies a successful send
 * onto every cached view of that order. All state lives in MainWindow fields shared with other
 * controllers. The flags paidOrderFollowUpCompleted and paidOilResetLoadStarted make repeated
 * entry points harmless, and each visible change ends with RefreshShell.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Globalization;

namespace MelreVo;

/// <summary>
/// Extension methods over MainWindow; they hold no state of their own and read and write the
/// window's fields directly.
/// </summary>
internal static class PaidOrderFollowUpController
{
    internal static void ShowPaymentComplete(this MainWindow __mainWindow, decimal tendered, decimal change)
    {
        // The closed order number must be captured here, before activeOrderNumber is reset to
        // "Draft" further down. lastClosedOrderId is only read in this method, never assigned, so
        // it is used as it stands on entry.
        __mainWindow.lastClosedOrderNumber = __mainWindow.activeOrderNumber;
        __mainWindow.paidOilResetResult = null;
        __mainWindow.paidOilResetVehicleId = __mainWindow.selectedVehicle?.Id ?? 0;
        __mainWindow.paidOilResetOrderId = __mainWindow.lastClosedOrderId;
        __mainWindow.paidOilResetLoadStarted = false;
        __mainWindow.showPaidOilResetPanel = false;
        // InvoiceLines is not cleared by this method, so the paid order's lines are still
        // available here and later when the sticker interval is resolved.
        var hasOilService = __mainWindow.InvoiceLines.Any(line =>
            OilServicePolicy.IsOilServiceLine(line.Category, line.Name));
        // Three flags go to the policy: a saved vehicle (Id > 0), an oil-service line on the
        // invoice, and a positive closed order id. A null vehicle gives a null comparison, which
        // counts as false.
        __mainWindow.paidOilResetEligible = OilServicePolicy.ShouldShowPaidOilReset(
            __mainWindow.selectedVehicle?.Id > 0,
            hasOilService,
            __mainWindow.lastClosedOrderId is > 0);
        __mainWindow.paidOrderHasOilService = hasOilService;
        // Clearing this flag re-arms ContinuePaidOrderFollowUp, so its printing runs once for this
        // newly paid order.
        __mainWindow.paidOrderFollowUpCompleted = false;
        __mainWindow.showPaidReceiptNotes = false;
        __mainWindow.PaidReceiptNotesMessage = "";
        __mainWindow.paymentCloseoutPrepared = false;
        __mainWindow.currentScreen = "payment-complete";
        // Counts as a fleet charge only when a fleet account is selected and the method is "Fleet
        // Account", compared without regard to case. The null-forgiving operator on the account
        // name relies on this check.
        var fleetPayment = __mainWindow.selectedFleetAccount is not null &&
                           string.Equals(__mainWindow.paymentMethod, "Fleet Account", StringComparison.OrdinalIgnoreCase);
        __mainWindow.HeaderTitle = fleetPayment ? "Added to Account" : "Paid";
        __mainWindow.ScreenTitle = fleetPayment ? "Fleet charge complete" : "Payment complete";
        __mainWindow.ScreenSubtitle = fleetPayment
            ? $"{__mainWindow.lastPaidTotal:C} added to {__mainWindow.selectedFleetAccount!.Name}. No payment was collected at checkout."
            : $"Paid by {__mainWindow.paymentMethod}. Tendered {tendered:C}. Change {change:C}.";
        __mainWindow.showInput = false;
        __mainWindow.showInvoice = true;
        __mainWindow.CardColumns = 3;
        __mainWindow.Cards.Clear();
        // Cards appear in this order. Oil Reset is inserted only when eligible, so there are six
        // or seven cards laid out in three columns.
        __mainWindow.Cards.Add(ProductPageController.MenuCard(__mainWindow, "print-invoice", "Print Receipt", "Customer receipt.", __mainWindow.lastPaidTotal.ToString("C"), __mainWindow.red, "\uE749"));
        __mainWindow.Cards.Add(ProductPageController.MenuCard(__mainWindow, "email-receipt", "Email Receipt", "Send or resend this completed receipt by email.", __mainWindow.lastPaymentResult?.AutoEmailReceiptSent == true ? "Sent automatically" : "Optional", __mainWindow.blue, "\uE715"));
        __mainWindow.Cards.Add(ProductPageController.MenuCard(__mainWindow, "print-sticker", "Print Sticker", "Oil service sticker.", __mainWindow.selectedVehicle?.DisplayName ?? "Quick sale", __mainWindow.orange, "\uE8A5"));
        if (__mainWindow.paidOilResetEligible)
        {
            __mainWindow.Cards.Add(ProductPageController.MenuCard(__mainWindow, "oil-reset", "Oil Reset", "Show the oil-life reset procedure.", __mainWindow.selectedVehicle?.DisplayName ?? "Vehicle", __mainWindow.green, "\uE777"));
        }
        __mainWindow.Cards.Add(ProductPageController.MenuCard(__mainWindow, "leave-notes", "Leave Notes", "Inspection notes for this vehicle.", "Notes", __mainWindow.purple, "\uE70B"));
        __mainWindow.Cards.Add(ProductPageController.MenuCard(__mainWindow, "quick", "New Quick Sale", "Start another vehicle-only sale.", "Ready", __mainWindow.green, "\uEAFD"));
        __mainWindow.Cards.Add(ProductPageController.MenuCard(__mainWindow, "menu", "Start New", "Return to open orders.", "Done", __mainWindow.blue, "\uE80F"));
        // The active order is cleared only after the cards are built; selectedVehicle is left as
        // it is, because the cards, sticker and oil reset still need it.
        __mainWindow.activeOrderId = null;
        VehicleNotesTimingController.ClearActiveOrderOpenedAt(__mainWindow);
        __mainWindow.activeOrderNumber = "Draft";
        __mainWindow.activeOrderClosed = false;
        __mainWindow.activeOrderIsQuote = false;
        __mainWindow.activeOrderSummary = null;
        __mainWindow.paymentEntry = "";
        __mainWindow.paymentSelectionOrderId = null;
        __mainWindow.PendingPaymentLines.Clear();
        // The true argument is the resetScroll flag, named as such in SendReceiptEmailAsync.
        ShellPresentationController.RefreshShell(__mainWindow, true);
        // The task is not awaited. Because BeginPaidOrderFollowUpAsync awaits an already-completed
        // task, the follow-up actually runs synchronously before this method returns.
        BeginPaidOrderFollowUpAsync(__mainWindow);
    }
    /// <summary>
    /// Awaiting Task.CompletedTask does not yield, so ContinuePaidOrderFollowUp runs on the
    /// caller's thread within the same call.
    /// </summary>
    internal static async Task BeginPaidOrderFollowUpAsync(this MainWindow __mainWindow)
    {
        await Task.CompletedTask;
        ContinuePaidOrderFollowUp(__mainWindow);
    }

    /// <summary>
    /// Saves the closeout and then moves on. Limits are checked on the trimmed text: more than
    /// 2,000 characters of receipt notes or 4,000 of private comments sets a message and returns
    /// with nothing changed or sent.
    /// </summary>
    internal static async Task SavePaidReceiptNotesAsync(this MainWindow __mainWindow)
    {
        var receiptNotes = __mainWindow.PaidReceiptNotesText.Trim();
        var privateComments = __mainWindow.PaidPrivateCommentsText.Trim();
        if (receiptNotes.Length > 2000)
        {
            __mainWindow.PaidReceiptNotesMessage = "Receipt notes must be 2,000 characters or fewer.";
            return;
        }
        if (privateComments.Length > 4000)
        {
            __mainWindow.PaidReceiptNotesMessage = "Private comments must be 4,000 characters or fewer.";
            return;
        }

        // Runs only after both length checks pass. The rows it changes to N/A stay changed even if
        // the save below fails.
        var autoNotApplicableCount = SetUnansweredPaidInspectionOutcomesNotApplicable(__mainWindow);

        __mainWindow.PaidReceiptNotesText = receiptNotes;
        __mainWindow.PaidPrivateCommentsText = privateComments;
        // Only rows ticked as selected become recommendations; an empty selection sends an empty
        // array.
        var recommendations = __mainWindow.PaidRecommendationRows
            .Where(row => row.IsSelected)
            .Select(row => new OrderRecommendationResult(row.ItemKey, row.ItemLabel))
            .ToArray();
        // Before payment the active order is the target; after ShowPaymentComplete has cleared
        // activeOrderId, the last closed order is used. If both are null, nothing goes to the
        // server, yet the closeout is still marked prepared below.
        var targetOrderId = __mainWindow.activeOrderId ?? __mainWindow.lastClosedOrderId;
        if (targetOrderId is not null)
        {
            try
            {
                var closeout = await __mainWindow.api.SetOrderCloseoutAsync(
                    targetOrderId.Value,
                    receiptNotes,
                    privateComments,
                    __mainWindow.PaidInspectionRows.ToArray(),
                    recommendations,
                    __mainWindow.lifetime.Token);
                // Server values replace the on-screen text and cached selections, and null
                // collections become empty arrays.
                __mainWindow.PaidReceiptNotesText = closeout.ReceiptNotes;
                __mainWindow.PaidPrivateCommentsText = closeout.PrivateComments;
                __mainWindow.selectedOrderInspectionResults = closeout.InspectionResults ?? Array.Empty<OrderInspectionResult>();
                __mainWindow.selectedOrderRecommendations = closeout.Recommendations ?? Array.Empty<OrderRecommendationResult>();
                __mainWindow.selectedOrderPrivateComments = closeout.PrivateComments;
                // For example, three auto-filled rows give "Saved closeout; 3 unanswered
                // inspection items recorded as N/A."; a count of one drops the "s".
                if (autoNotApplicableCount > 0)
                    __mainWindow.FooterRight = $"Saved closeout; {autoNotApplicableCount} unanswered inspection item{(autoNotApplicableCount == 1 ? "" : "s")} recorded as N/A.";
            }
            catch (Exception inspectionException)
            {
                // Returning here leaves the notes overlay open and paymentCloseoutPrepared
                // unchanged, so payment cannot continue until a save succeeds.
                FileLogger.Error("Order inspection and receipt notes could not be saved before payment.", inspectionException);
                __mainWindow.PaidReceiptNotesMessage = "The inspection could not be saved. Your selections remain on screen; check the connection and try again.";
                __mainWindow.FooterRight = "Inspection not saved. Payment remains blocked to protect the service record.";
                return;
            }
        }

        // The closeout must be marked prepared before payment resumes. With no active order, the
        // follow-up runs instead, and its flag stops it from repeating.
        __mainWindow.showPaidReceiptNotes = false;
        __mainWindow.paymentCloseoutPrepared = true;
        ShellPresentationController.RefreshShell(__mainWindow, true);
        if (__mainWindow.activeOrderId is not null)
        {
            await PaymentEntryController.ContinuePaymentAfterCloseoutAsync(__mainWindow);
        }
        else
        {
            ContinuePaidOrderFollowUp(__mainWindow);
        }
    }

    /// <summary>
    /// Closing does not skip the checklist when one exists: every row becomes Not Applicable and
    /// the full save path runs, including its failure handling.
    /// </summary>
    internal static async Task ClosePaidReceiptNotesAsync(this MainWindow __mainWindow)
    {
        if (__mainWindow.PaidInspectionRows.Count > 0)
        {
            SetAllPaidInspectionOutcomes(__mainWindow, "not_applicable");
            // This message replaces the one just set by SetAllPaidInspectionOutcomes.
            __mainWindow.PaidReceiptNotesMessage = "All inspection items were marked Not Applicable. Saving before payment.";
            await SavePaidReceiptNotesAsync(__mainWindow);
            return;
        }

        // With no inspection rows, nothing is saved to the server; the overlay just closes and
        // flow continues as after a save.
        __mainWindow.showPaidReceiptNotes = false;
        __mainWindow.paymentCloseoutPrepared = true;
        __mainWindow.PaidReceiptNotesMessage = "";
        ShellPresentationController.RefreshShell(__mainWindow, true);
        if (__mainWindow.activeOrderId is not null)
        {
            await PaymentEntryController.ContinuePaymentAfterCloseoutAsync(__mainWindow);
        }
        else
        {
            ContinuePaidOrderFollowUp(__mainWindow);
        }
    }

    /// <summary>
    /// Rows are records, so each one is copied with the new code and label and put back by index
    /// rather than changed in place.
    /// </summary>
    internal static void SetAllPaidInspectionOutcomes(this MainWindow __mainWindow, string resultCode)
    {
        var label = InspectionResultLabel(resultCode);
        for (var index = 0; index < __mainWindow.PaidInspectionRows.Count; index++)
        {
            var row = __mainWindow.PaidInspectionRows[index];
            __mainWindow.PaidInspectionRows[index] = row with { ResultCode = resultCode, ResultLabel = label };
        }
        // Only "good" gets its own message; any other code, including "needs_attention", gets the
        // Not Applicable text.
        __mainWindow.PaidReceiptNotesMessage = string.Equals(resultCode, "good", StringComparison.Ordinal)
            ? "All inspection items are marked Good. Review if needed, then save and continue."
            : "All inspection items are marked Not Applicable.";
    }

    /// <summary>
    /// A row counts as unanswered when its ResultCode is null, empty or whitespace. The return
    /// value is the number of rows filled in, which the save step reports in the footer.
    /// </summary>
    internal static int SetUnansweredPaidInspectionOutcomesNotApplicable(this MainWindow __mainWindow)
    {
        var changedCount = 0;
        for (var index = 0; index < __mainWindow.PaidInspectionRows.Count; index++)
        {
            var row = __mainWindow.PaidInspectionRows[index];
            if (string.IsNullOrWhiteSpace(row.ResultCode))
            {
                __mainWindow.PaidInspectionRows[index] = row with
                {
                    ResultCode = "not_applicable",
                    ResultLabel = InspectionResultLabel("not_applicable")
                };
                changedCount++;
            }
        }
        return changedCount;
    }

    /// <summary>
    /// The parameter comes from a command binding; anything that is not an OrderInspectionResult,
    /// or not found in the list, is ignored.
    /// </summary>
    internal static void SetPaidInspectionOutcome(this MainWindow __mainWindow, object? parameter, string resultCode)
    {
        if (parameter is not OrderInspectionResult row)
            return;
        // IndexOf uses record value equality, so if two rows are identical the first one is the
        // one updated.
        var index = __mainWindow.PaidInspectionRows.IndexOf(row);
        if (index < 0)
            return;
        var label = InspectionResultLabel(resultCode);
        __mainWindow.PaidInspectionRows[index] = row with { ResultCode = resultCode, ResultLabel = label };
        // For example, five rows with four answered give "1 checklist item remaining."; at zero
        // the checklist is reported complete.
        var remaining = __mainWindow.PaidInspectionRows.Count(result => string.IsNullOrWhiteSpace(result.ResultCode));
        __mainWindow.PaidReceiptNotesMessage = remaining <= 0
            ? "Checklist complete. Add optional receipt notes, then save."
            : $"{remaining} checklist item{(remaining == 1 ? "" : "s")} remaining.";
    }

    /// <summary>
    /// Any code other than the two known ones, including an empty one, maps to "Not Applicable".
    /// </summary>
    internal static string InspectionResultLabel(string resultCode) => resultCode switch
    {
        "good" => "Good",
        "needs_attention" => "Needs Attention",
        _ => "Not Applicable"
    };

    /// <summary>
    /// These are computed properties, so bindings only re-read them when a change is raised by
    /// name.
    /// </summary>
    internal static void NotifyPaidCloseoutPresentation(this MainWindow __mainWindow)
    {
        __mainWindow.OnPropertyChanged(nameof(MainWindow.PaidInspectionVisibility));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.PaidInspectionAllGoodVisibility));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.PaidRecommendationsVisibility));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.FilteredPaidRecommendationRows));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.PaidRecommendationNoMatchesVisibility));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.PaidReceiptNotesTitle));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.PaidReceiptNotesEyebrow));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.PaidReceiptNotesPrimaryText));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.PaidReceiptNotesSecondaryText));
    }

    /// <summary>
    /// The flag is set before any printing, so ShowPaymentComplete, the closeout save and the notes
    /// close can all call this and the work still happens once per paid order.
    /// </summary>
    internal static void ContinuePaidOrderFollowUp(this MainWindow __mainWindow)
    {
        if (__mainWindow.paidOrderFollowUpCompleted)
        {
            return;
        }

        __mainWindow.paidOrderFollowUpCompleted = true;

        if (!App.IsUiAutomationTest && OrderRuntimePolicy.ShouldAutoPrintReceipt(__mainWindow.settings.AutoPrintReceipt, __mainWindow.lastClosedOrderId is not null))
        {
            FileLogger.Info(
                $"Automatically printing {__mainWindow.receiptCopies} paid receipt copy/copies. " +
                $"Order={FileLogger.SafeIdentifier(__mainWindow.lastClosedOrderNumber)}");
            var receiptBatch = ReceiptPrintBatch.Create(__mainWindow.receiptCopies, "payment-complete-auto");
            // The log line is written even when receiptCopies is zero, in which case nothing
            // prints. With two copies, two prints share one batch.
            for (var receiptCopy = 0; receiptCopy < __mainWindow.receiptCopies; receiptCopy++)
                PrintingController.PrintCurrentInvoice(__mainWindow, "Receipt", "receipt", receiptBatch);
        }

        if (!App.IsUiAutomationTest && OrderRuntimePolicy.ShouldAutoPrintSticker(
            __mainWindow.settings.AutoPrintSticker,
            __mainWindow.lastClosedOrderId is not null,
            __mainWindow.paidOrderHasOilService))
        {
            // A null closed order id becomes 0 for the confirmation and interval lookups.
            var orderId = __mainWindow.lastClosedOrderId ?? 0;
            // If the automatic sticker is declined, the follow-up finishes at once, so the
            // oil-reset preview still loads.
            if (!StickerPrintingController.ConfirmAutomaticStickerPrint(__mainWindow, orderId))
            {
                FinishPaidOrderFollowUp(__mainWindow);
                return;
            }

            // An interval chosen during checkout for this same order takes priority over the
            // configured table.
            if (StickerOilIntervalPolicy.HasCapturedIntervalForOrder(
                orderId,
                __mainWindow.stickerIntervalChosenForCurrentOrder,
                __mainWindow.stickerIntervalChosenOrderId,
                __mainWindow.pendingStickerMiles,
                __mainWindow.pendingStickerMonthsOverride))
            {
                FileLogger.Info(
                    "Automatic paid oil sticker is using the checkout-captured interval. " +
                    $"Order={FileLogger.SafeIdentifier(__mainWindow.lastClosedOrderNumber)}; " +
                    $"Miles={__mainWindow.pendingStickerMiles}; " +
                    $"Months={__mainWindow.pendingStickerMonthsOverride?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "manual"}");
                StickerPrintingController.PrintAutomaticStickerWithRetry(
                    __mainWindow,
                    __mainWindow.pendingStickerMiles,
                    __mainWindow.pendingStickerMonthsOverride,
                    "captured_at_checkout");
                FinishPaidOrderFollowUp(__mainWindow);
                return;
            }

            var resolution = StickerOilIntervalPolicy.Resolve(__mainWindow.stickerOilIntervals, __mainWindow.InvoiceLines);
            // A configured interval is used only when the vehicle also has a positive odometer
            // reading; otherwise the manual path below runs.
            if (resolution.Resolved && __mainWindow.selectedVehicle?.Odometer is > 0)
            {
                FileLogger.Info(
                    "Automatic paid oil sticker resolved. " +
                    $"Order={FileLogger.SafeIdentifier(__mainWindow.lastClosedOrderNumber)}; " +
                    $"OilType={resolution.OilType}; Miles={resolution.Miles}; Months={resolution.Months}");
                StickerPrintingController.PrintAutomaticStickerWithRetry(
                    __mainWindow,
                    resolution.Miles,
                    resolution.Months,
                    "configured");
                FinishPaidOrderFollowUp(__mainWindow);
                return;
            }

            FileLogger.Info(
                "Automatic paid oil sticker needs a manual interval. " +
                $"Order={FileLogger.SafeIdentifier(__mainWindow.lastClosedOrderNumber)}; " +
                $"Reason={resolution.Reason}");
            // This path returns without calling FinishPaidOrderFollowUp, so the oil-reset preview
            // is not started here.
            StickerPrintingController.ShowStickerIntervalOverlay(__mainWindow, true);
            return;
        }

        FinishPaidOrderFollowUp(__mainWindow);
    }

    internal static void FinishPaidOrderFollowUp(this MainWindow __mainWindow)
    {
        // Started without awaiting; its own guards turn repeated calls into no-ops once a load has
        // begun.
        LoadPaidOilResetPreviewAsync(__mainWindow);
    }

    internal static void PrepareReceiptEmailForOrder(this MainWindow __mainWindow, int orderId, string suggestedEmail)
    {
        // An orderId of zero or less is stored as null, so later lookups fall back to
        // lastClosedOrderId.
        __mainWindow.receiptEmailOrderId = orderId > 0 ? orderId : null;
        __mainWindow.receiptEmailSuggestedAddress = suggestedEmail.Trim();
        (__mainWindow.SendReceiptEmailCommand as RelayCommand)?.RaiseCanExecuteChanged();
    }

    internal static void ShowReceiptEmailOverlay(this MainWindow __mainWindow)
    {
        // Returns silently during UI automation tests, in offline mode, or when no positive order
        // id is known. Otherwise it stores the resolved id so that sending uses the same order.
        var orderId = __mainWindow.receiptEmailOrderId ?? __mainWindow.lastClosedOrderId;
        if (App.IsUiAutomationTest || orderId is null or <= 0 || __mainWindow.api.IsOfflineMode)
            return;
        __mainWindow.receiptEmailOrderId = orderId;
        // Candidate addresses are passed in priority order: the prepared suggestion, the print
        // identity's customer email, the fleet profile email, then the confirm-customer field.
        var suggestedEmail = MainWindow.FirstNonBlank(
            __mainWindow.receiptEmailSuggestedAddress,
            __mainWindow.selectedPrintIdentity?.CustomerEmail,
            __mainWindow.selectedFleetAccount?.Profile?.Email,
            __mainWindow.ConfirmCustomerEmailText);
        // The placeholder "Not provided", matched without regard to case, counts as no address, so
        // the field starts empty.
        __mainWindow.ReceiptEmailText = string.IsNullOrWhiteSpace(suggestedEmail) || suggestedEmail.Equals("Not provided", StringComparison.OrdinalIgnoreCase)
            ? ""
            : suggestedEmail.Trim();
        __mainWindow.ReceiptEmailMessage = __mainWindow.ReceiptEmailText == ""
            ? "Enter an email address to send this saved order receipt."
            : "Review or change the email address, then send this saved order receipt.";
        __mainWindow.showReceiptEmailResult = false;
        __mainWindow.showReceiptEmail = true;
        ShellPresentationController.RefreshShell(__mainWindow, true);
    }

    internal static void CloseReceiptEmailOverlay(this MainWindow __mainWindow)
    {
        __mainWindow.showReceiptEmail = false;
        __mainWindow.ReceiptEmailMessage = "";
        ShellPresentationController.RefreshShell(__mainWindow, true);
        // Closing the email overlay gives the oil-reset preview another chance to start; it does
        // nothing if already started or not eligible.
        LoadPaidOilResetPreviewAsync(__mainWindow);
    }

    /// <summary>
    /// Replaces the input overlay with the result overlay; status, title and message are shown
    /// exactly as passed in.
    /// </summary>
    internal static void ShowReceiptEmailResult(this MainWindow __mainWindow, bool sent, string status, string title, string message)
    {
        __mainWindow.showReceiptEmail = false;
        __mainWindow.ReceiptEmailMessage = "";
        __mainWindow.receiptEmailResultOk = sent;
        __mainWindow.receiptEmailResultStatus = status;
        __mainWindow.receiptEmailResultTitle = title;
        __mainWindow.receiptEmailResultMessage = message;
        __mainWindow.showReceiptEmailResult = true;
        ShellPresentationController.RefreshShell(__mainWindow, true);
    }

    internal static void CloseReceiptEmailResultOverlay(this MainWindow __mainWindow)
    {
        __mainWindow.showReceiptEmailResult = false;
        __mainWindow.receiptEmailResultStatus = "";
        __mainWindow.receiptEmailResultTitle = "";
        __mainWindow.receiptEmailResultMessage = "";
        ShellPresentationController.RefreshShell(__mainWindow, true);
        // As with closing the input overlay, this retries starting the preview, and the same
        // guards apply.
        LoadPaidOilResetPreviewAsync(__mainWindow);
    }

    /// <summary>
    /// Opens the full oil-reset overlay on demand. The order id is sent only from the
    /// payment-complete screen, and only those lookups are cached.
    /// </summary>
    internal static async Task ShowOilResetAsync(this MainWindow __mainWindow)
    {
        if (__mainWindow.selectedVehicle is not { Id: > 0 })
        {
            __mainWindow.FooterRight = "A saved vehicle is required for Oil Reset.";
            return;
        }
        var lookupOrderId = __mainWindow.currentScreen == "payment-complete" ? __mainWindow.lastClosedOrderId : null;

        // A cached result is reused only when it belongs to the same vehicle and the same positive
        // closed order, so a result from a previous order is never shown.
        if (__mainWindow.paidOilResetResult is not null
            && __mainWindow.paidOilResetVehicleId == __mainWindow.selectedVehicle.Id
            && lookupOrderId is > 0
            && __mainWindow.paidOilResetOrderId == lookupOrderId)
        {
            ApplyOilResetResult(__mainWindow, __mainWindow.paidOilResetResult);
            __mainWindow.showOilReset = true;
            ShellPresentationController.RefreshShell(__mainWindow, true);
            return;
        }

        // Placeholder text is shown and refreshed before the request, so the overlay opens
        // immediately while the lookup runs.
        __mainWindow.OilResetVehicle = __mainWindow.selectedVehicle.DisplayName;
        __mainWindow.OilResetTitle = "Oil-life reset procedure";
        __mainWindow.OilResetSource = "Checking PitPro POS catalog";
        __mainWindow.OilResetProcedure = "Looking for the exact procedure for this vehicle...";
        __mainWindow.OilResetNotes = "";
        __mainWindow.OilResetWarning = "";
        __mainWindow.OilResetMessage = "The OpenAI fallback is used only when the procedure is not already cached or in the local catalog.";
        __mainWindow.showOilReset = true;
        ShellPresentationController.RefreshShell(__mainWindow, true);

        try
        {
            var result = await __mainWindow.api.GetOilResetAsync(__mainWindow.selectedVehicle.Id, lookupOrderId, __mainWindow.lifetime.Token);
            if (lookupOrderId is > 0)
            {
                __mainWindow.paidOilResetResult = result;
                __mainWindow.paidOilResetVehicleId = __mainWindow.selectedVehicle.Id;
                __mainWindow.paidOilResetOrderId = lookupOrderId;
            }
            ApplyOilResetResult(__mainWindow, result);
        }
        catch (Exception exception)
        {
            // On failure the overlay stays open with a warning and a readable reason instead of an
            // empty procedure.
            FileLogger.Error("Oil Reset lookup failed.", exception);
            __mainWindow.OilResetSource = "Unavailable";
            __mainWindow.OilResetProcedure = "The procedure could not be loaded.";
            __mainWindow.OilResetNotes = "";
            __mainWindow.OilResetWarning = "Do not guess the reset sequence. Confirm the manufacturer procedure before returning the vehicle.";
            __mainWindow.OilResetMessage = FriendlyOilResetFailure(exception);
        }
        finally
        {
            ShellPresentationController.RefreshShell(__mainWindow, true);
        }
    }

    /// <summary>
    /// Loads the procedure once in the background for the paid-order panel. It needs eligibility,
    /// the payment-complete screen, a saved vehicle and a positive closed order id.
    /// </summary>
    internal static async Task LoadPaidOilResetPreviewAsync(this MainWindow __mainWindow)
    {
        if (!__mainWindow.paidOilResetEligible
            || __mainWindow.paidOilResetLoadStarted
            || __mainWindow.currentScreen != "payment-complete"
            || __mainWindow.selectedVehicle is not { Id: > 0 } vehicle
            || __mainWindow.lastClosedOrderId is not > 0)
        {
            return;
        }

        // The flag is set before the await, so calls that arrive while the request is running
        // return at the guard. It is never cleared in this method, so a failed preview is not
        // retried here.
        __mainWindow.paidOilResetLoadStarted = true;
        var vehicleId = vehicle.Id;
        var orderId = __mainWindow.lastClosedOrderId;
        try
        {
            var result = await __mainWindow.api.GetOilResetAsync(vehicleId, orderId, __mainWindow.lifetime.Token);
            // The screen, vehicle or closed order may have changed during the await; in that case
            // the result is dropped rather than shown against a different order.
            if (__mainWindow.currentScreen != "payment-complete"
                || __mainWindow.selectedVehicle?.Id != vehicleId
                || __mainWindow.lastClosedOrderId != orderId)
            {
                return;
            }

            __mainWindow.paidOilResetResult = result;
            __mainWindow.paidOilResetVehicleId = vehicleId;
            __mainWindow.paidOilResetOrderId = orderId;
            ApplyOilResetResult(__mainWindow, result);
            __mainWindow.showPaidOilResetPanel = true;
        }
        catch (Exception exception)
        {
            FileLogger.Error("Paid Oil Reset preview lookup failed.", exception);
            // Errors are displayed only if the user is still on the payment-complete screen;
            // otherwise they are only logged.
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
            ShellPresentationController.RefreshShell(__mainWindow, true);
        }
    }

    internal static void ApplyOilResetResult(this MainWindow __mainWindow, OilResetResult result)
    {
        // A blank vehicle name from the result falls back to the selected vehicle, then to
        // "Vehicle".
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
    /// Looks for the first "message": "..." string in the exception text, allowing escaped
    /// characters inside it. It re-wraps that string in quotes and decodes it as JSON, which turns
    /// escapes such as \" back into plain characters. For example, text containing
    /// {"message":"Vehicle not found"} returns "Vehicle not found". If there is no match, or
    /// decoding throws, the generic connection message is returned.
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
                return System.Text.Json.JsonSerializer.Deserialize<string>($"\"{match.Groups["message"].Value}\"")
                    ?? "Oil Reset is temporarily unavailable. Try again.";
            }
            catch
            {
            }
        }
        return "Oil Reset is temporarily unavailable. Check the connection and try again.";
    }

    internal static void CloseOilResetOverlay(this MainWindow __mainWindow)
    {
        __mainWindow.showOilReset = false;
        ShellPresentationController.RefreshShell(__mainWindow, true);
    }

    internal static void DismissPaidOilResetPanel(this MainWindow __mainWindow)
    {
        __mainWindow.showPaidOilResetPanel = false;
        // Raises only the panel's visibility change instead of refreshing the whole shell.
        __mainWindow.OnPropertyChanged(nameof(__mainWindow.PaidOilResetVisibility));
    }

    internal static async Task SendReceiptEmailAsync(this MainWindow __mainWindow)
    {
        // Stops a second send while one is still in flight; the command's CanExecute is also
        // refreshed below.
        if (__mainWindow.isReceiptEmailSending)
        {
            return;
        }

        var targetOrderId = __mainWindow.receiptEmailOrderId ?? __mainWindow.lastClosedOrderId;
        if (targetOrderId is null or <= 0)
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

        // The input overlay is hidden before the request, and resetScroll is false so the screen
        // keeps its scroll position while sending.
        __mainWindow.showReceiptEmail = false;
        __mainWindow.showReceiptEmailResult = false;
        __mainWindow.ReceiptEmailMessage = "";
        __mainWindow.isReceiptEmailSending = true;
        __mainWindow.FooterRight = "Sending receipt email...";
        (__mainWindow.SendReceiptEmailCommand as RelayCommand)?.RaiseCanExecuteChanged();
        __mainWindow.OnPropertyChanged(nameof(__mainWindow.ReceiptEmailSendingVisibility));
        ShellPresentationController.RefreshShell(__mainWindow, resetScroll: false);
        // The result and the exception are kept apart so that the finally block clears the sending
        // state before either outcome is shown.
        ReceiptEmailResult? result = null;
        Exception? failure = null;
        try
        {
            result = await __mainWindow.api.EmailReceiptAsync(targetOrderId.Value, email, __mainWindow.lifetime.Token);
        }
        catch (Exception exception)
        {
            FileLogger.Error("Receipt email request failed.", exception);
            failure = exception;
        }
        finally
        {
            __mainWindow.isReceiptEmailSending = false;
            (__mainWindow.SendReceiptEmailCommand as RelayCommand)?.RaiseCanExecuteChanged();
            __mainWindow.OnPropertyChanged(nameof(__mainWindow.ReceiptEmailSendingVisibility));
        }

        if (result is not null)
        {
            // Cached order views are updated only when the server reports success. A returned
            // failure still shows the result overlay, using the server's message if it is not
            // blank.
            if (result.Ok)
                ApplySuccessfulReceiptEmail(__mainWindow, targetOrderId.Value, result);
            var message = result.Ok
                ? $"The saved order receipt was sent to {result.Email}."
                : MainWindow.FirstNonBlank(result.Message, "PitPro could not send this receipt email.");
            __mainWindow.FooterRight = result.Ok ? $"Receipt sent to {result.Email}" : message;
            ShowReceiptEmailResult(__mainWindow,
                result.Ok,
                result.Ok ? "EMAIL SENT" : "EMAIL FAILED",
                result.Ok ? "Receipt email sent" : "Receipt email failed",
                message);
            return;
        }

        // A slow/dropped response is not a confirmed failure; the server may still
        // have sent the email, so the status is reported as unconfirmed.
        var status = failure is TaskCanceledException or TimeoutException
            ? "PitPro did not confirm email delivery within 45 seconds. Check the recipient inbox before retrying because the server may have completed the request."
            : MainWindow.FirstNonBlank(failure?.Message, "PitPro could not confirm this receipt email.");
        __mainWindow.FooterRight = status;
        ShowReceiptEmailResult(__mainWindow, false, "STATUS NOT CONFIRMED", "Email status not confirmed", status);
    }

    /// <summary>
    /// Copies a confirmed send onto every cached copy of the order so each screen shows the same
    /// status. The sent time comes from the server, or else the local time in the current culture.
    /// The count is at least 1, so a reported 0 is stored as 1.
    /// </summary>
    internal static void ApplySuccessfulReceiptEmail(this MainWindow __mainWindow, int orderId, ReceiptEmailResult result)
    {
        if (!result.Ok || orderId <= 0)
            return;

        var sentAt = MainWindow.FirstNonBlank(
            result.SentAt,
            System.DateTime.Now.ToString("M/d/yyyy h:mm tt", CultureInfo.CurrentCulture));
        var sentCount = Math.Max(1, result.SentCount);

        // Changes only the order with the matching id and returns any other order unchanged, so it
        // can be mapped over whole lists.
        OrderSummary Mark(OrderSummary order) => order.Id == orderId
            ? order with { ReceiptEmailSentAt = sentAt, ReceiptEmailSentTo = result.Email, ReceiptEmailSentCount = sentCount }
            : order;

        if (__mainWindow.selectedReprintOrder is { } selected && selected.Id == orderId)
            __mainWindow.selectedReprintOrder = Mark(selected);

        if (__mainWindow.selectedFleetOrder is { } fleetOrder && fleetOrder.Id == orderId)
            __mainWindow.selectedFleetOrder = Mark(fleetOrder);

        if (__mainWindow.selectedPrintIdentity is { } identity && identity.OrderId == orderId)
            __mainWindow.selectedPrintIdentity = identity with { ReceiptEmailSentAt = sentAt, ReceiptEmailSentTo = result.Email, ReceiptEmailSentCount = sentCount };

        // The fleet detail is rebuilt whenever present, even if it has no matching order, because
        // Mark leaves non-matching orders as they are.
        if (__mainWindow.selectedFleetAccountDetail is { } detail)
            __mainWindow.selectedFleetAccountDetail = detail with
            {
                Orders = detail.Orders.Select(Mark).ToArray()
            };

        __mainWindow.FleetAccountSummaryScreen.ApplyReceiptEmailStatus(orderId, sentAt, result.Email, sentCount);
        __mainWindow.FleetAccountWorkspaceScreen.ApplyReceiptEmailStatus(orderId, sentAt, result.Email, sentCount);

        // The anonymous pair keeps each card's index; when no card has the id "email-receipt",
        // FirstOrDefault gives null, which becomes -1, and no card is replaced.
        var cardIndex = __mainWindow.Cards
            .Select((card, index) => new { card, index })
            .FirstOrDefault(item => item.card.Id == "email-receipt")?.index ?? -1;
        if (cardIndex >= 0)
            __mainWindow.Cards[cardIndex] = ReprintTransactionsController.ReceiptEmailActionCard(__mainWindow, "Email Order", sentAt, result.Email, sentCount);
    }
}
