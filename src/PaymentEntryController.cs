/*
 * Runs the payment flow of the main window, from the first tap on payment to the guard around
 * completing a payment. BeginPaymentAsync checks a chain of gates and then shows the closeout
 * panel. ContinuePaymentAfterCloseoutAsync loads the staff roster and settles cashier and pit
 * attribution. BeginPaymentCoreAsync resets entry state before ShowPayment draws the tender
 * screen. The other methods keep the chosen tender scoped to the active order id, pick a card
 * terminal or manual card brand, and drive the terminal processing overlay through its connecting,
 * waiting, failure and needs-verification states. All state lives in MainWindow fields, so the
 * order of these calls decides what each later step sees.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Input;

namespace MelreVo;

internal static partial class PaymentEntryController
{
    /// <summary>
    /// Each gate below can end this call with a plain return. Payment only reaches
    /// ContinuePaymentAfterCloseoutAsync when every check passes, in this order: quote, odometer,
    /// attendance, draft order, saved plate, sticker interval, closeout panel. A gate that stops
    /// the call leaves any overlay or message it opened for the user. Payment must then be started
    /// again or resumed from that overlay.
    /// </summary>
    internal static async Task BeginPaymentAsync(this MainWindow __mainWindow)
    {
        // A quote is never paid directly. It is converted and this call ends, so the conversion
        // does not flow on into the payment screen.
        if (__mainWindow.activeOrderIsQuote)
        {
            await OpenOrdersController.ConvertCurrentQuoteAsync(__mainWindow);
            return;
        }
        // A true result means the odometer requirement blocked the "payment" action, so nothing
        // further runs.
        if (OneScreenVehicleIdentityController.RequireCurrentOdometerBeforeAction(__mainWindow, "payment", false))
        {
            return;
        }
        // A false result from the attendance check stops payment before any order or vehicle state
        // is touched.
        if (!await __mainWindow.EnsurePaymentAttendanceReadyAsync())
        {
                return;
        }
        // Because of the &&, materialization is only tried when a one-screen draft is active. If
        // turning the draft into a real order fails, the shell is redrawn with focus reset and
        // payment stops, because the later steps need a real order.
        if (__mainWindow.IsOneScreenDraftOrderActive() &&
            !await StartNewOrderController.MaterializeOneScreenDraftOrderAsync(__mainWindow, "payment", null))
        {
            ShellPresentationController.RefreshShell(__mainWindow, true);
            return;
        }
        // The order's plate only counts when the order belongs to the selected saved vehicle. For
        // example, with selected vehicle 42 and an order summary for vehicle 17, the result is "".
        // A vehicle with no Id or a non-positive Id also gives "".
        var selectedVehiclePlate = __mainWindow.selectedVehicle?.Id is > 0 && __mainWindow.activeOrderSummary?.VehicleId == __mainWindow.selectedVehicle.Id
            ? __mainWindow.activeOrderSummary?.Plate ?? ""
            : "";
        // Reading .Plate without a null check still works here. If selectedPrintIdentity were
        // null, its VehicleId would be null, which never equals the positive int Id, so the true
        // branch only runs with a non-null identity.
        var invoicePlate = __mainWindow.selectedVehicle?.Id is > 0 && __mainWindow.selectedPrintIdentity?.VehicleId == __mainWindow.selectedVehicle.Id
            ? __mainWindow.selectedPrintIdentity.Plate
            : "";
        // All three parts must hold. The policy must ask for confirmation, a selected vehicle must
        // exist (bound as vehicleMissingPlate), and the plate requirement must report that it
        // blocked. If the last call returns false, payment continues.
        if (SavedVehiclePlateRequirement.NeedsPaymentConfirmation(__mainWindow.selectedVehicle, selectedVehiclePlate, invoicePlate) &&
            __mainWindow.selectedVehicle is { } vehicleMissingPlate &&
            OneScreenVehicleIdentityController.RequireSavedVehiclePlateIdentity(__mainWindow, vehicleMissingPlate, "payment"))
        {
            return;
        }

        // An invoice has oil service when any single line matches by category and name. An empty
        // invoice gives false and skips every sticker step.
        var hasOilService = __mainWindow.InvoiceLines.Any(line => OilServicePolicy.IsOilServiceLine(line.Category, line.Name));
        // The result is a record carrying Resolved, Miles, Months, OilType and Reason. It is
        // resolved from the configured intervals and the current invoice lines.
        var stickerOilResolution = StickerOilIntervalPolicy.Resolve(
            __mainWindow.stickerOilIntervals,
            __mainWindow.InvoiceLines);
        // Automatic interval selection only applies with automatic sticker printing on, an oil
        // line present and a resolution found.
        if (__mainWindow.settings.AutoPrintSticker && hasOilService && stickerOilResolution.Resolved)
        {
            // Without a saved vehicle there is nothing to attach the sticker to. The resolution is
            // turned into an unresolved one with a reason, so the manual fallback check below can
            // take over.
            if (__mainWindow.selectedVehicle is not { Id: > 0 })
            {
                // The with expression copies the record and changes only Resolved and Reason. The
                // chosen miles and months stay in the copy but are not stored.
                stickerOilResolution = stickerOilResolution with
                {
                    Resolved = false,
                    Reason = "vehicle_or_odometer_unavailable"
                };
            }
            else
            {
            // The interval is recorded against the active order id, or 0 without an order. The
            // check below then treats this order as already having an interval chosen.
            __mainWindow.pendingStickerMiles = stickerOilResolution.Miles;
            __mainWindow.pendingStickerMonthsOverride = stickerOilResolution.Months;
            __mainWindow.stickerIntervalChosenForCurrentOrder = true;
            __mainWindow.stickerIntervalChosenOrderId = __mainWindow.activeOrderId ?? 0;
            // The order id is formatted with the invariant culture and passed through
            // SafeIdentifier before it is written to the log.
            FileLogger.Info(
                $"Automatic sticker interval selected. Order={FileLogger.SafeIdentifier((__mainWindow.activeOrderId ?? 0).ToString(CultureInfo.InvariantCulture))}; OilType={stickerOilResolution.OilType}; Miles={stickerOilResolution.Miles}; Months={stickerOilResolution.Months}");
            }
        }

        // The manual overlay is only needed when sticker printing is automatic, the interval must
        // be chosen before payment, oil service is present and nothing was resolved automatically.
        if (__mainWindow.settings.AutoPrintSticker && __mainWindow.settings.StickerIntervalBeforePayment && hasOilService && !stickerOilResolution.Resolved)
        {
            // A choice counts only for the same order. For example, if an interval was chosen for
            // order 12 and the active order is now 15, the overlay is shown again.
            if (!__mainWindow.stickerIntervalChosenForCurrentOrder || __mainWindow.stickerIntervalChosenOrderId != (__mainWindow.activeOrderId ?? 0))
            {
                FileLogger.Info($"Automatic sticker is using manual interval fallback. Order={FileLogger.SafeIdentifier((__mainWindow.activeOrderId ?? 0).ToString(CultureInfo.InvariantCulture))}; Reason={stickerOilResolution.Reason}");
                // The flag marks that the overlay was opened from payment start. This call ends,
                // so payment does not go on until the overlay is dealt with.
                __mainWindow.selectingStickerIntervalBeforePayment = true;
                StickerPrintingController.ShowStickerIntervalOverlay(__mainWindow, false);
                return;
            }
        }

        // The closeout panel is offered while paymentCloseoutPrepared is false. A true result
        // means the panel is now on screen and this call must stop. A false result means there was
        // nothing to show, and payment continues.
        if (__mainWindow.paymentCloseoutPrepared == false)
        {
            if (await __mainWindow.ShowOrderCloseoutBeforePaymentAsync())
            {
                return;
            }
        }
        // Only reached once the closeout step has been passed, either because it was already
        // prepared or because there was no order to close out.
        await __mainWindow.ContinuePaymentAfterCloseoutAsync();
    }

    /// <summary>
    /// Returns true when it has shown the closeout panel and the caller must stop. Returns false
    /// when there is no order, after first marking closeout as prepared. It fills the inspection
    /// rows, recommendation rows, receipt notes and private comments from the saved closeout. It
    /// falls back to the values already held in the window when loading fails.
    /// </summary>
    internal static async Task<bool> ShowOrderCloseoutBeforePaymentAsync(this MainWindow __mainWindow)
    {
        // Without an order id (null or 0) there is nothing to inspect. Marking closeout as
        // prepared lets BeginPaymentAsync go straight on.
        if (__mainWindow.activeOrderId is null or 0)
        {
            __mainWindow.paymentCloseoutPrepared = true;
            return false;
        }

        // Starts as an empty closeout so the variable is always assigned. It is replaced by the
        // fetched details or, on failure, by the fallback built in the catch.
        var savedCloseout = new OrderCloseoutDetails([], [], "", "");
        try
        {
            // The store checklist is only loaded when it is still empty, so one loaded checklist
            // serves later orders. The saved closeout for this order is fetched every time, under
            // the window's lifetime token.
            await LoginStartupController.WithBusyAsync(__mainWindow, "Preparing vehicle inspection", async () =>
            {
                if (__mainWindow.storeInspectionChecklist.Count == 0)
                {
                    await LoginStartupController.LoadInspectionChecklistReferenceAsync(__mainWindow);
                }
                savedCloseout = await __mainWindow.api.GetOrderCloseoutDetailsAsync(__mainWindow.activeOrderId.Value, __mainWindow.lifetime.Token);
            }, false, false, false);
        }
        catch (Exception error)
        {
            // Any failure while loading the checklist or the saved closeout leads here. The panel
            // is then built from the last loaded checklist and the inspection results,
            // recommendations, notes and comments the window already holds for this order.
            FileLogger.Error("Store inspection checklist could not be prepared before payment; using the last loaded checklist.", error);
            savedCloseout = new OrderCloseoutDetails(
                __mainWindow.selectedOrderInspectionResults,
                __mainWindow.selectedOrderRecommendations,
                __mainWindow.PaidReceiptNotesText,
                __mainWindow.selectedOrderPrivateComments);
        }

        // Saved results with blank keys are dropped, and keys are grouped without regard to case.
        // When keys repeat, the last one wins. For example, "Brakes" then "brakes" keeps the
        // second entry.
        var results = savedCloseout.Items
            .Where(result => !string.IsNullOrWhiteSpace(result.ItemKey))
            .GroupBy(result => result.ItemKey, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.Last(), StringComparer.OrdinalIgnoreCase);
        // Rows are rebuilt from the active store checklist items, in checklist order. Saved
        // results whose key has no active checklist item are not shown.
        __mainWindow.PaidInspectionRows.Clear();
        foreach (var item in __mainWindow.storeInspectionChecklist.Where(item => item.Active))
        {
            if (results.TryGetValue(item.ItemKey, out var saved))
            {
                // The key and label come from the checklist item. Only the result code and result
                // label are taken from the saved result.
                __mainWindow.PaidInspectionRows.Add(new OrderInspectionResult(item.ItemKey, item.ItemLabel, saved.ResultCode, saved.ResultLabel));
            }
            else
            {
                // A checklist item with no saved result gets an empty code and label, which marks
                // it as not yet inspected.
                __mainWindow.PaidInspectionRows.Add(new OrderInspectionResult(item.ItemKey, item.ItemLabel, "", ""));
            }
        }
        // The order keeps only rows that have a result code. Unanswered checklist items are not
        // stored as results.
        __mainWindow.selectedOrderInspectionResults = __mainWindow
            .PaidInspectionRows
            .Where(result => !string.IsNullOrWhiteSpace(result.ResultCode))
            .ToArray();

        // A null recommendation list counts as empty. Keys are matched without regard to case,
        // like the inspection keys.
        var selectedRecommendations = (savedCloseout.Recommendations ?? [])
            .Select(item => item.ItemKey)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        __mainWindow.PaidRecommendationRows.Clear();
        // Every store recommendation becomes a row, ticked when its key was saved. Saved
        // recommendations missing from the store list get no row, but they are still kept in
        // selectedOrderRecommendations below.
        foreach (var item in __mainWindow.storeRecommendationChecklist)
        {
            __mainWindow.PaidRecommendationRows.Add(new RecommendationSelectionRow(item.ItemKey, item.ItemLabel, selectedRecommendations.Contains(item.ItemKey)));
        }
        // Clears any filter left from an earlier order, so every recommendation row is visible.
        __mainWindow.PaidRecommendationFilterText = "";
        __mainWindow.selectedOrderRecommendations = (savedCloseout.Recommendations ?? []).ToArray();
        // Null notes and comments become "", so the bound text boxes never receive null.
        __mainWindow.PaidReceiptNotesText = savedCloseout.ReceiptNotes ?? "";
        __mainWindow.PaidPrivateCommentsText = savedCloseout.PrivateComments ?? "";
        __mainWindow.selectedOrderPrivateComments = __mainWindow.PaidPrivateCommentsText;
        PaidOrderFollowUpController.NotifyPaidCloseoutPresentation(__mainWindow);
        // The prompt depends on whether the store has any active inspection items. With none, only
        // the optional recommendations, note and private comment are mentioned.
        __mainWindow.PaidReceiptNotesMessage = __mainWindow.PaidInspectionRows.Count > 0
            ? "Complete the vehicle inspection before entering payment. Recommendations and notes are optional."
            : "Add optional recommendations, a customer-visible note, or a staff-only private comment before payment.";
        __mainWindow.showPaidReceiptNotes = true;
        ShellPresentationController.RefreshShell(__mainWindow, true);
        // Focus is queued at Background priority. It then runs after higher-priority dispatcher
        // work such as the layout caused by the shell refresh, when the notes box can take focus.
        // Both logical focus and keyboard focus are set.
        __mainWindow.Dispatcher.BeginInvoke(new Action(() =>
        {
            __mainWindow.PaidReceiptNotesBox?.Focus();
            System.Windows.Input.Keyboard.Focus(__mainWindow.PaidReceiptNotesBox);
        }), System.Windows.Threading.DispatcherPriority.Background);
        return true;
    }

    /// <summary>
    /// Attribution must be complete before the tender screen opens. Every path that stops here
    /// clears paymentCloseoutPrepared, so the next payment attempt shows the closeout panel again.
    /// </summary>
    internal static async Task ContinuePaymentAfterCloseoutAsync(this MainWindow __mainWindow)
    {
        try
        {
            // The roster comes from the server on every payment attempt, under a busy indicator
            // and the window's lifetime token.
            await LoginStartupController.WithBusyAsync(__mainWindow, "Loading store team", async () =>
            {
                __mainWindow.orderStaffWorkflow.SetRoster(await __mainWindow.api.GetOrderStaffAsync(__mainWindow.lifetime.Token));
            }, false, false, false);
        }
        catch (Exception error)
        {
            // In offline mode with a known signed-in user, a one-person roster stands in for the
            // store team. The name falls back to "Current User" when the user name is blank.
            if (__mainWindow.api.IsOfflineMode && __mainWindow.currentUserId > 0)
            {
                __mainWindow.orderStaffWorkflow.SetRoster([
                    new OrderStaffSummary(
                        __mainWindow.currentUserId,
                        MainWindow.FirstNonBlank([__mainWindow.currentUserName, "Current User"]),
                        "Current user",
                        true)
                    ]);
                __mainWindow.FooterRight = "Store roster is not cached. The signed-in user will be recorded for cashier and pit work.";
            }
            else
            {
                // Any other failure shows the exception message and stops, so no payment is taken
                // without a roster.
                __mainWindow.paymentCloseoutPrepared = false;
                __mainWindow.FooterRight = error.Message;
                return;
            }
        }

        // A load that succeeded can still leave no usable roster, for example with an empty list.
        // In that case payment stops here too.
        if (!__mainWindow.orderStaffWorkflow.HasRoster)
        {
            __mainWindow.paymentCloseoutPrepared = false;
            __mainWindow.FooterRight = "No active store users are available for cashier and pit assignment.";
            return;
        }

        // With team assignment on, the selection is seeded from the signed-in user. The overlay
        // only appears when the workflow says a prompt is needed, and ContinueAfterOrderStaffAsync
        // resumes from it.
        if (__mainWindow.settings.EnableOrderTeamAssignment)
        {
            __mainWindow.orderStaffWorkflow.PrepareSelection(__mainWindow.currentUserId);
            if (__mainWindow.orderStaffWorkflow.ShouldPromptForSelection(true))
            {
                __mainWindow.ShowOrderStaffOverlay();
                return;
            }
        }
        else
        {
            // With team assignment off, the signed-in user is assigned automatically. If that does
            // not complete both roles, payment stops with a message pointing to the setting.
            __mainWindow.orderStaffWorkflow.PrepareAutomaticSelection(__mainWindow.currentUserId);
            if (!__mainWindow.orderStaffWorkflow.IsComplete)
            {
                __mainWindow.paymentCloseoutPrepared = false;
                __mainWindow.FooterRight = "The signed-in user is not eligible for automatic cashier/PIT attribution. Enable Ask for Payment Team or switch to an active store employee.";
                return;
            }
        }

        await __mainWindow.BeginPaymentCoreAsync();
    }

    /// <summary>
    /// Each entry into the tender screen starts with no pending payment lines, an empty entry and
    /// zero tendered and change. Only the tender selection may carry over, and only when it belongs
    /// to the same order.
    /// </summary>
    internal static async Task BeginPaymentCoreAsync(this MainWindow __mainWindow)
    {
        __mainWindow.PendingPaymentLines.Clear();
        __mainWindow.paymentEntry = "";
        __mainWindow.lastTendered = 0;
        __mainWindow.lastChange = 0;
        // With a fleet context, the tender is forced to the fleet account. The entry is prefilled
        // with the whole invoice total in invariant two-decimal form, for example 123.4 becomes
        // "123.40".
        var fleetContext = __mainWindow.RestoreFleetCheckoutContext();
        if (fleetContext is not null)
        {
            __mainWindow.paymentMethod = "Fleet Account";
            __mainWindow.paymentFleetAccount = fleetContext.AccountName;
            __mainWindow.selectedPaymentMethodType = "fleet";
            __mainWindow.selectedPaymentMethodId = __mainWindow.ResolvePaymentMethod("Fleet Account")?.Id ?? 0;
            // Binding the selection to the active order here means
            // EnsurePaymentSelectionForActiveOrder below sees matching ids. It then keeps the
            // fleet tender instead of resetting it to Cash.
            __mainWindow.paymentSelectionOrderId = __mainWindow.activeOrderId;
            __mainWindow.paymentEntry = __mainWindow.InvoiceTotal().ToString("0.00", CultureInfo.InvariantCulture);
        }

        // For an order whose saved selection belongs to a different order, this resets the tender
        // to Cash before the screen is drawn.
        __mainWindow.EnsurePaymentSelectionForActiveOrder();
        __mainWindow.ShowPayment();
    }

    /// <summary>
    /// Builds the fleet context only from the active order summary, the selected fleet account and
    /// the two order ids. It changes no state.
    /// </summary>
    internal static FleetCheckoutContext? ResolveFleetCheckoutContext(this MainWindow __mainWindow)
    {
        return FleetCheckoutPolicy.Resolve(
            __mainWindow.activeOrderSummary,
            __mainWindow.selectedFleetAccount,
            __mainWindow.activeOrderId,
            __mainWindow.paymentSelectionOrderId);
    }

    /// <summary>
    /// Returns null and leaves state untouched when no fleet context applies. Otherwise it makes
    /// sure selectedFleetAccount matches the context's account id and sets the displayed fleet
    /// account name.
    /// </summary>
    internal static FleetCheckoutContext? RestoreFleetCheckoutContext(this MainWindow __mainWindow)
    {
        var context = __mainWindow.ResolveFleetCheckoutContext();
        if (context is null)
        {
            return null;
        }

        if (__mainWindow.selectedFleetAccount?.Id != context.AccountId)
        {
            // The placeholder summary carries only the id and the upper-cased name, with blank
            // text and zero amounts elsewhere. It is only built when the selected account differs,
            // so a fuller summary with the same id is kept.
            __mainWindow.selectedFleetAccount = new FleetAccountSummary(
                context.AccountId,
                OrderInputPolicy.Uppercase(context.AccountName),
                "",
                "FLEET ACCOUNT",
                0,
                0m,
                "",
                false,
                null);
        }
        // The displayed name is taken from the context as given, not upper-cased like the
        // placeholder summary.
        __mainWindow.paymentFleetAccount = context.AccountName;
        return context;
    }

    /// <summary>
    /// Keeps the tender choice scoped to one order. Without a positive active order id, the choice
    /// is cleared and reset to Cash. For the same order, it is kept. For a different order, it is
    /// reset and then bound. For example, a selection made for order 10 is dropped when order 11
    /// becomes active.
    /// </summary>
    internal static void EnsurePaymentSelectionForActiveOrder(this MainWindow __mainWindow)
    {
        if (__mainWindow.activeOrderId is not > 0)
        {
            __mainWindow.paymentSelectionOrderId = null;
            __mainWindow.ResetPaymentSelectionToDefault();
            return;
        }

        if (__mainWindow.paymentSelectionOrderId == __mainWindow.activeOrderId)
        {
            return;
        }

        __mainWindow.ResetPaymentSelectionToDefault();
        __mainWindow.paymentSelectionOrderId = __mainWindow.activeOrderId;
    }

    /// <summary>
    /// Zero, negative or missing order ids are never remembered, so the next
    /// EnsurePaymentSelectionForActiveOrder call resets the choice.
    /// </summary>
    internal static void RememberPaymentSelectionForActiveOrder(this MainWindow __mainWindow)
    {
        if (__mainWindow.activeOrderId is > 0)
        {
            __mainWindow.paymentSelectionOrderId = __mainWindow.activeOrderId;
        }
    }

    /// <summary>
    /// Returns to the cash tender and clears every card-related choice: terminal, offline
    /// processing, manual brand and its overlay. The method id is 0 when no visible method resolves
    /// for "Cash".
    /// </summary>
    internal static void ResetPaymentSelectionToDefault(this MainWindow __mainWindow)
    {
        __mainWindow.terminalTenderSelectionRequired = false;
        __mainWindow.paymentMethod = "Cash";
        __mainWindow.paymentFleetAccount = "";
        __mainWindow.selectedPaymentMethodType = "cash";
        __mainWindow.selectedPaymentMethodId = __mainWindow.ResolvePaymentMethod("Cash")?.Id ?? 0;
        __mainWindow.manualCardBrandWorkflow.Clear();
        __mainWindow.selectedPaymentTerminalId = null;
        __mainWindow.selectedPaymentOfflineProcessing = false;
        __mainWindow.CloseManualCardBrandOverlay();
    }

    /// <summary>
    /// After a terminal result, no tender stays selected. The method id is 0 and the type is empty,
    /// so the cashier must choose again. The choice is remembered for this order, so
    /// EnsurePaymentSelectionForActiveOrder will not quietly put Cash back. The cards are rebuilt
    /// to show the cleared choice.
    /// </summary>
    internal static void RequireExplicitTenderSelectionAfterTerminalResult(this MainWindow __mainWindow)
    {
        __mainWindow.terminalTenderSelectionRequired = true;
        __mainWindow.paymentMethod = "Choose payment method";
        __mainWindow.paymentFleetAccount = "";
        __mainWindow.selectedPaymentMethodId = 0;
        __mainWindow.selectedPaymentMethodType = "";
        __mainWindow.selectedPaymentTerminalId = null;
        __mainWindow.selectedPaymentOfflineProcessing = false;
        __mainWindow.manualCardBrandWorkflow.Clear();
        __mainWindow.CloseManualCardBrandOverlay();
        __mainWindow.RememberPaymentSelectionForActiveOrder();
        __mainWindow.BuildPaymentMethodCards();
    }

    /// <summary>
    /// The message and cards are refreshed before the visibility change is raised, so the overlay
    /// opens with current content.
    /// </summary>
    internal static void ShowOrderStaffOverlay(this MainWindow __mainWindow)
    {
        __mainWindow.showOrderStaffOverlay = true;
        __mainWindow.OrderStaffMessage = __mainWindow.orderStaffWorkflow.StatusMessage;
        __mainWindow.RebuildOrderStaffCards();
        __mainWindow.OnPropertyChanged(nameof(__mainWindow.OrderStaffOverlayVisibility));
        ShellPresentationController.RefreshShell(__mainWindow, false);
    }

    /// <summary>
    /// Closing the overlay abandons this payment attempt. The staff choice is cleared and closeout
    /// is marked unprepared, so the next attempt starts from the closeout panel again.
    /// </summary>
    internal static void CloseOrderStaffOverlay(this MainWindow __mainWindow)
    {
        __mainWindow.showOrderStaffOverlay = false;
        __mainWindow.paymentCloseoutPrepared = false;
        __mainWindow.orderStaffWorkflow.ClearSelection();
        __mainWindow.OrderStaffMessage = "";
        __mainWindow.OnPropertyChanged(nameof(__mainWindow.OrderStaffOverlayVisibility));
    }

    /// <summary>
    /// Accepts a staff summary directly or an ActionCard whose Payload is one, and ignores anything
    /// else. The cashier flag picks which role the person fills.
    /// </summary>
    internal static void SelectOrderStaff(this MainWindow __mainWindow, object? parameter, bool cashier)
    {
        var staff = parameter as OrderStaffSummary ?? (parameter as ActionCard)?.Payload as OrderStaffSummary;
        if (staff is null)
        {
            return;
        }

        // When the workflow refuses the choice, the message and cards are left exactly as they
        // were.
        if (!__mainWindow.orderStaffWorkflow.Select(staff, cashier))
        {
            return;
        }

        __mainWindow.OrderStaffMessage = __mainWindow.orderStaffWorkflow.StatusMessage;
        __mainWindow.RebuildOrderStaffCards();
    }

    /// <summary>
    /// Both lists are cleared and refilled from the workflow, so the selected state on each card
    /// follows the workflow's current choice.
    /// </summary>
    internal static void RebuildOrderStaffCards(this MainWindow __mainWindow)
    {
        __mainWindow.CashierStaffCards.Clear();
        __mainWindow.PitStaffCards.Clear();
        foreach (var card in __mainWindow.orderStaffWorkflow.BuildCashierCards(__mainWindow.orange, __mainWindow.green))
        {
            __mainWindow.CashierStaffCards.Add(card);
        }

        foreach (var card in __mainWindow.orderStaffWorkflow.BuildPitCards(__mainWindow.orange, __mainWindow.blue))
        {
            __mainWindow.PitStaffCards.Add(card);
        }
    }

    /// <summary>
    /// Both roles must be filled before payment goes on. Otherwise the overlay stays open with a
    /// prompt.
    /// </summary>
    internal static async Task ContinueAfterOrderStaffAsync(this MainWindow __mainWindow)
    {
        if (!__mainWindow.orderStaffWorkflow.IsComplete)
        {
            __mainWindow.OrderStaffMessage = "Select both a cashier and a pit technician.";
            return;
        }

        __mainWindow.showOrderStaffOverlay = false;
        __mainWindow.OnPropertyChanged(nameof(__mainWindow.OrderStaffOverlayVisibility));
        // The roster is not loaded again here. The tender screen opens with the staff already
        // chosen in the overlay.
        await __mainWindow.BeginPaymentCoreAsync();
    }

    /// <summary>
    /// Quotes and closed orders are refused here as well as at entry, because this is reachable
    /// from other paths. refreshTotals re-raises the payment totals after the screen is built, for a caller that has
    /// just changed the invoice.
    /// </summary>
    internal static void ShowPayment(this MainWindow __mainWindow, bool resetFocus = true, bool refreshTotals = false)
    {
        if (__mainWindow.activeOrderIsQuote)
        {
            __mainWindow.FooterRight = "Convert this quote to an invoice before taking payment.";
            return;
        }
        if (__mainWindow.activeOrderClosed)
        {
            __mainWindow.FooterRight = "Closed orders are read-only. Use void or refund from re-print/order lookup.";
            return;
        }

        // The load is started without being awaited. Until it finishes, BuildPaymentMethodCards
        // falls back to the default payment methods.
        if (__mainWindow.storePaymentMethods.Count == 0)
        {
            _ = __mainWindow.LoadPaymentSetupAsync();
        }

        __mainWindow.currentScreen = "payment-pos";
        __mainWindow.HeaderTitle = "Payment";
        // Records which screen to return to after payment: product filtering for quick-sale and
        // full-service flows, otherwise services.
        __mainWindow.returnAfterPaymentScreen = __mainWindow.isQuickSaleFlow || __mainWindow.isFullServiceFlow
            ? "filter-products"
            : "services";
        // The snapshot must be current before the subtitle reads its Due, Applied, Tendered and
        // Change values. These are formatted as currency in the current culture.
        __mainWindow.UpdatePaymentSnapshot();
        __mainWindow.ScreenTitle = "Take payment";
        __mainWindow.ScreenSubtitle = $"Due {__mainWindow.paymentSnapshot.Due:C} / Applied {__mainWindow.paymentSnapshot.Applied:C} / Tendered {__mainWindow.paymentSnapshot.Tendered:C} / Change {__mainWindow.paymentSnapshot.Change:C}";
        __mainWindow.showInput = false;
        __mainWindow.showInvoice = true;
        __mainWindow.Cards.Clear();
        __mainWindow.BuildPaymentMethodCards();
        if (refreshTotals)
        {
            ScopedRefreshController.RefreshPaymentState(__mainWindow);
        }
        ShellPresentationController.RefreshShell(__mainWindow, resetFocus);
    }

    /// <summary>
    /// Card rows come from the default methods when none are loaded for the store, otherwise from
    /// the active store methods only. They are then filtered by the offline-terminal and gift-card
    /// settings, and each card reflects the current method, terminal, offline flag and manual
    /// brand.
    /// </summary>
    internal static void BuildPaymentMethodCards(this MainWindow __mainWindow)
    {
        __mainWindow.PaymentMethodCards.Clear();
        var methodRows = __mainWindow.storePaymentMethods.Count == 0
            ? MainWindow.DefaultPaymentMethods()
            : __mainWindow.storePaymentMethods.Where(row => row.IsActive).ToArray();
        var visibleMethods = OptionalPaymentMethodPolicy.Build(
            methodRows,
            __mainWindow.settings.EnableOfflineTerminalPayment,
            __mainWindow.settings.EnableGiftCardPayment);
        foreach (var card in PaymentMethodPresentation.BuildCards(
            visibleMethods,
            Array.Empty<PaymentMethodSummary>(),
            __mainWindow.storeValorTerminals,
            __mainWindow.selectedPaymentMethodId,
            __mainWindow.paymentMethod,
            __mainWindow.selectedPaymentMethodType,
            __mainWindow.selectedPaymentTerminalId,
            __mainWindow.selectedPaymentOfflineProcessing,
            __mainWindow.manualCardBrandWorkflow.SelectedBrand,
            __mainWindow.settings.DefaultPaymentTerminalId,
            __mainWindow.green,
            __mainWindow.red,
            __mainWindow.purple,
            __mainWindow.orange,
            __mainWindow.blue,
            __mainWindow.slate))
        {
            __mainWindow.PaymentMethodCards.Add(card);
        }
    }

    internal static ValorTerminalSummary? StationDefaultTerminal(this MainWindow __mainWindow)
    {
        return PaymentMethodPresentation.StationDefaultTerminal(
            __mainWindow.storeValorTerminals,
            __mainWindow.settings.DefaultPaymentTerminalId);
    }

    internal static IReadOnlyList<ValorTerminalSummary> ActiveValorTerminals(this MainWindow __mainWindow)
    {
        return PaymentMethodPresentation.ActiveTerminals(__mainWindow.storeValorTerminals);
    }

    /// <summary>
    /// Whether the tender counts as a card is decided from both the method type and the method
    /// name.
    /// </summary>
    internal static bool IsCardPaymentSelected(this MainWindow __mainWindow)
    {
        return OptionalPaymentMethodPolicy.IsCardTender(
            __mainWindow.selectedPaymentMethodType,
            __mainWindow.paymentMethod);
    }

    internal static bool IsOfflineTerminalPaymentSelected(this MainWindow __mainWindow)
    {
        return OptionalPaymentMethodPolicy.IsOfflineTerminal(__mainWindow.paymentMethod);
    }

    /// <summary>
    /// Settles how a card tender will be processed, checking in this order. A non-card tender
    /// clears all card state. An offline-terminal method processes offline, asking for a brand if
    /// none is chosen. The station's default terminal is used when one is found. Otherwise the
    /// cashier picks. With showChoiceWhenAmbiguous false, that last case just leaves no terminal
    /// chosen.
    /// </summary>
    internal static void EnsureCardTerminalChoice(this MainWindow __mainWindow, bool showChoiceWhenAmbiguous)
    {
        if (!__mainWindow.IsCardPaymentSelected())
        {
            __mainWindow.manualCardBrandWorkflow.Clear();
            __mainWindow.selectedPaymentTerminalId = null;
            __mainWindow.selectedPaymentOfflineProcessing = false;
            __mainWindow.CloseManualCardBrandOverlay();
            return;
        }

        // An offline-terminal method never uses a terminal, so the terminal picker is closed. The
        // brand overlay only opens when the choice was asked for and no brand is set yet.
        if (__mainWindow.IsOfflineTerminalPaymentSelected())
        {
            __mainWindow.selectedPaymentTerminalId = null;
            __mainWindow.selectedPaymentOfflineProcessing = true;
            __mainWindow.CloseTerminalSelectionOverlay();
            if (showChoiceWhenAmbiguous && !__mainWindow.manualCardBrandWorkflow.HasSelection)
            {
                __mainWindow.ShowManualCardBrandOverlay();
            }

            return;
        }

        // A station default terminal removes any doubt. Any manual brand choice is dropped and its
        // overlay closed.
        var stationTerminal = __mainWindow.StationDefaultTerminal();
        if (stationTerminal is not null)
        {
            __mainWindow.manualCardBrandWorkflow.Clear();
            __mainWindow.selectedPaymentTerminalId = stationTerminal.Id;
            __mainWindow.selectedPaymentOfflineProcessing = false;
            __mainWindow.CloseManualCardBrandOverlay();
            return;
        }

        __mainWindow.selectedPaymentTerminalId = null;
        __mainWindow.selectedPaymentOfflineProcessing = __mainWindow.IsOfflineTerminalPaymentSelected();
        if (!showChoiceWhenAmbiguous)
        {
            return;
        }

        // With two or more active terminals, the cashier picks one. With zero or one, this falls
        // through to the manual card brand overlay. For example, one active terminal and no
        // station default leads to brand selection.
        if (__mainWindow.ActiveValorTerminals().Count > 1)
        {
            __mainWindow.manualCardBrandWorkflow.Clear();
            __mainWindow.CloseManualCardBrandOverlay();
            __mainWindow.ShowTerminalSelectionOverlay();
            return;
        }

        __mainWindow.ShowManualCardBrandOverlay();
    }

    /// <summary>
    /// An unsupported brand leaves the current choice alone and shows a message. An accepted brand
    /// means manual entry, so any terminal choice is cleared and the screen is redrawn without
    /// resetting focus.
    /// </summary>
    internal static void SelectManualCardBrand(this MainWindow __mainWindow, string? cardBrand)
    {
        if (!__mainWindow.manualCardBrandWorkflow.Select(cardBrand))
        {
            __mainWindow.FooterRight = "Choose a supported card type.";
            return;
        }

        __mainWindow.selectedPaymentTerminalId = null;
        __mainWindow.selectedPaymentOfflineProcessing = __mainWindow.IsOfflineTerminalPaymentSelected();
        __mainWindow.CloseManualCardBrandOverlay();
        __mainWindow.FooterRight = $"Manual card type set to {__mainWindow.manualCardBrandWorkflow.SelectedBrand}.";
        __mainWindow.ShowPayment(false);
    }

    /// <summary>
    /// The brand overlay is closed first so the two pickers are never open together. Each active
    /// terminal becomes a card, accented by online status and marked selected when it matches the
    /// current terminal id.
    /// </summary>
    internal static void ShowTerminalSelectionOverlay(this MainWindow __mainWindow)
    {
        __mainWindow.CloseManualCardBrandOverlay();
        __mainWindow.TerminalOverlayCards.Clear();
        var terminals = __mainWindow.ActiveValorTerminals();
        foreach (var terminal in terminals)
        {
            __mainWindow.TerminalOverlayCards.Add(new ActionCard
            {
                Id = "terminal-select",
                Title = terminal.Name,
                Subtitle = ProductNavigationPolicy.CompactJoin(terminal.RuntimeIdentifier, terminal.Environment),
                Meta = PaymentMethodPresentation.TerminalStatusLabel(terminal),
                Icon = "\uE8C7",
                Accent = terminal.IsOnline ? __mainWindow.green : __mainWindow.orange,
                IsSelected = __mainWindow.selectedPaymentTerminalId == terminal.Id,
                Payload = terminal
            });
        }

        // With no active terminals, a single manual-entry card is offered instead. Its
        // DeviceSelection payload tells it apart from the terminal cards.
        if (terminals.Count == 0)
        {
            __mainWindow.TerminalOverlayCards.Add(new ActionCard
            {
                Id = "terminal-offline",
                Title = "Manual Card Entry",
                Subtitle = "No Dejavoo terminals are configured for this store.",
                Meta = "Offline",
                Icon = "\uE8C7",
                Accent = __mainWindow.orange,
                Payload = new DeviceSelection("terminal-offline", "")
            });
        }

        // Both the visibility and the card collection are raised, so the overlay shows the rebuilt
        // list.
        __mainWindow.showTerminalSelectionOverlay = true;
        __mainWindow.OnPropertyChanged(nameof(__mainWindow.TerminalSelectionOverlayVisibility));
        __mainWindow.OnPropertyChanged(nameof(__mainWindow.TerminalOverlayCards));
    }

    internal static void CloseTerminalSelectionOverlay(this MainWindow __mainWindow)
    {
        __mainWindow.showTerminalSelectionOverlay = false;
        __mainWindow.OnPropertyChanged(nameof(__mainWindow.TerminalSelectionOverlayVisibility));
    }

    /// <summary>
    /// Records the order, terminal and request key so a later status check can find this request.
    /// Resetting the attempt id to 0 makes CancelActiveTerminalPaymentAsync look the payment up by
    /// request key until an attempt id is known. The overlay can't be closed and cancel is disabled
    /// while the request runs.
    /// </summary>
    internal static void ShowTerminalProcessingOverlay(this MainWindow __mainWindow, string terminalName, int orderId, int terminalId, string requestKey)
    {
        __mainWindow.terminalProcessingOrderId = orderId;
        __mainWindow.terminalProcessingTerminalId = terminalId;
        __mainWindow.terminalProcessingRequestKey = requestKey;
        __mainWindow.terminalProcessingAttemptId = 0;
        __mainWindow.terminalProcessingNeedsVerification = false;
        __mainWindow.terminalProcessingDeadlineReached = false;
        __mainWindow.terminalProcessingTimeoutMinutes = TerminalPaymentTimeoutPolicy.NormalizeMinutes(__mainWindow.terminalPaymentTimeoutMinutes);
        __mainWindow.TerminalProcessingTitle = $"Connecting to {terminalName}";
        __mainWindow.TerminalProcessingMessage = "PitPro is creating a protected payment request. The customer will still receive the full terminal payment window.";
        __mainWindow.TerminalProcessingEyebrow = "CONNECTING TO PAYMENT TERMINAL";
        __mainWindow.TerminalProcessingActionText = "Back to Payment";
        __mainWindow.TerminalProcessingFailureText = "No payment was added to this invoice.";
        __mainWindow.TerminalProcessingInstructionText = "Need to cancel? Use Cancel on the payment terminal. PitPro will wait for the terminal response.";
        __mainWindow.terminalProcessingCanClose = false;
        __mainWindow.TerminalProcessingAnimationVisibility = Visibility.Visible;
        __mainWindow.TerminalProcessingFailureVisibility = Visibility.Collapsed;
        __mainWindow.TerminalProcessingActionVisibility = Visibility.Collapsed;
        __mainWindow.TerminalProcessingInstructionVisibility = Visibility.Visible;
        __mainWindow.TerminalProcessingCancelEnabled = false;
        __mainWindow.showTerminalProcessingOverlay = true;
        __mainWindow.OnPropertyChanged(nameof(__mainWindow.TerminalProcessingOverlayVisibility));
    }

    internal static void ShowTerminalPaymentProgress(this MainWindow __mainWindow, TerminalPaymentProgress progress)
    {
        // Once the deadline has been reached, the animation stays hidden even while progress
        // messages keep arriving.
        __mainWindow.TerminalProcessingAnimationVisibility = __mainWindow.terminalProcessingDeadlineReached
            ? Visibility.Collapsed
            : Visibility.Visible;
        __mainWindow.TerminalProcessingFailureVisibility = Visibility.Collapsed;
        __mainWindow.TerminalProcessingActionVisibility = Visibility.Collapsed;
        __mainWindow.TerminalProcessingInstructionVisibility = Visibility.Visible;
        __mainWindow.TerminalProcessingCancelEnabled = false;
        __mainWindow.terminalProcessingCanClose = false;
        __mainWindow.TerminalProcessingMessage = progress.Message;

        // Any stage other than Connecting and ConfirmingStatus is shown as waiting for the
        // customer on the named terminal.
        switch (progress.Stage)
        {
            case TerminalPaymentProgressStage.Connecting:
                __mainWindow.TerminalProcessingEyebrow = "CONNECTING TO PAYMENT TERMINAL";
                __mainWindow.TerminalProcessingTitle = $"Connecting to {progress.TerminalName}";
                break;
            case TerminalPaymentProgressStage.ConfirmingStatus:
                __mainWindow.TerminalProcessingEyebrow = "CONFIRMING TERMINAL STATUS";
                __mainWindow.TerminalProcessingTitle = "Confirming this payment with Dejavoo";
                break;
            default:
                __mainWindow.TerminalProcessingEyebrow = "WAITING FOR CUSTOMER";
                __mainWindow.TerminalProcessingTitle = $"Complete payment on {progress.TerminalName}";
                break;
        }
    }

    /// <summary>
    /// The cancellation source is stored so StopTerminalPaymentCountdown can tell whether a stop
    /// request belongs to this wait. The remaining seconds come from the normalized timeout,
    /// recomputed here in case the setting changed.
    /// </summary>
    internal static void StartTerminalPaymentCountdown(this MainWindow __mainWindow, CancellationTokenSource waitCancellation)
    {
        __mainWindow.terminalPaymentWaitCancellation = waitCancellation;
        __mainWindow.terminalProcessingTimeoutMinutes = TerminalPaymentTimeoutPolicy.NormalizeMinutes(__mainWindow.terminalPaymentTimeoutMinutes);
        __mainWindow.terminalProcessingDeadlineReached = false;
        __mainWindow.terminalProcessingSecondsRemaining = TerminalPaymentTimeoutPolicy.ToSeconds(__mainWindow.terminalProcessingTimeoutMinutes);
        __mainWindow.OnPropertyChanged(nameof(__mainWindow.TerminalProcessingCountdownText));
        __mainWindow.terminalPaymentCountdownTimer.Start();
    }

    /// <summary>
    /// Only the display changes. The animation stops and the title says the final result is being
    /// checked. The wait itself is not canceled here, and the overlay still can't be closed.
    /// </summary>
    internal static void ShowTerminalPaymentDeadlineReached(this MainWindow __mainWindow)
    {
        __mainWindow.terminalProcessingDeadlineReached = true;
        __mainWindow.TerminalProcessingAnimationVisibility = Visibility.Collapsed;
        __mainWindow.TerminalProcessingFailureVisibility = Visibility.Collapsed;
        __mainWindow.TerminalProcessingActionVisibility = Visibility.Collapsed;
        __mainWindow.TerminalProcessingInstructionVisibility = Visibility.Visible;
        __mainWindow.TerminalProcessingCancelEnabled = false;
        __mainWindow.terminalProcessingCanClose = false;
        __mainWindow.TerminalProcessingEyebrow = "PAYMENT WINDOW ENDED";
        __mainWindow.TerminalProcessingTitle = "Checking the final terminal result";
        __mainWindow.TerminalProcessingMessage = $"The configured {TerminalPaymentTimeoutPolicy.DurationLabel(__mainWindow.terminalProcessingTimeoutMinutes)} ended. PitPro stopped the animation and is checking the original payment before allowing another submission.";
        __mainWindow.OnPropertyChanged(nameof(__mainWindow.TerminalProcessingCountdownText));
    }

    /// <summary>
    /// A stop that names a cancellation source no longer held by the window is ignored, so an older
    /// wait can't stop a newer countdown. A null argument stops the countdown unconditionally. The
    /// source is released from the field but not canceled or disposed here.
    /// </summary>
    internal static void StopTerminalPaymentCountdown(this MainWindow __mainWindow, CancellationTokenSource? waitCancellation = null)
    {
        if (waitCancellation is not null && !ReferenceEquals(__mainWindow.terminalPaymentWaitCancellation, waitCancellation))
        {
            return;
        }

        __mainWindow.terminalPaymentCountdownTimer.Stop();
        __mainWindow.terminalPaymentWaitCancellation = null;
        __mainWindow.terminalProcessingSecondsRemaining = 0;
        __mainWindow.OnPropertyChanged(nameof(__mainWindow.TerminalProcessingCountdownText));
    }

    internal static void ShowTerminalProcessingFailure(this MainWindow __mainWindow, TerminalPaymentResult? result)
    {
        // The status is trimmed and lowercased, and a null result counts as "failed". For example,
        // " Declined " becomes "declined".
        var status = (result?.Status ?? "failed").Trim().ToLowerInvariant();
        var canceled = status is "cancelled" or "canceled";
        var declined = status == "declined";
        var isTimeout = TerminalPaymentTimeoutPolicy.IsDefinitiveTimeout(status, result?.Message);
        // Timeout is checked first, then cancel, then decline, so a status the timeout policy
        // treats as definitive is labeled a timeout even if it also reads as canceled.
        __mainWindow.TerminalProcessingEyebrow = isTimeout
            ? "PAYMENT TERMINAL TIMED OUT"
            : canceled
            ? "CANCELED ON PAYMENT TERMINAL"
            : declined
                ? "CARD DECLINED"
                : "TERMINAL RESPONSE RECEIVED";
        __mainWindow.TerminalProcessingTitle = isTimeout
            ? "The terminal payment timed out"
            : canceled
            ? "Card payment was canceled"
            : declined
                ? "The card was declined"
                : "Card payment did not complete";
        // Reading result.Message in the else branch is fine: a non-blank message means the result
        // was not null.
        __mainWindow.TerminalProcessingMessage = string.IsNullOrWhiteSpace(result?.Message)
            ? "The terminal did not approve this payment."
            : result.Message;
        // The failure text depends only on whether the result was a timeout.
        __mainWindow.TerminalProcessingFailureText = isTimeout
            ? "Dejavoo returned a final non-approval. No payment was added. Return to Payment and submit again only when ready; PitPro will not retry automatically."
            : "No payment was added. Return to Payment, review the response, and explicitly choose the next payment method.";
        __mainWindow.TerminalProcessingAnimationVisibility = Visibility.Collapsed;
        __mainWindow.TerminalProcessingFailureVisibility = Visibility.Visible;
        __mainWindow.TerminalProcessingActionText = "Back to Payment";
        __mainWindow.TerminalProcessingActionVisibility = Visibility.Visible;
        __mainWindow.TerminalProcessingInstructionVisibility = Visibility.Collapsed;
        // A definitive failure lets the overlay close and enables the cancel action, unlike the
        // in-flight and needs-verification states.
        __mainWindow.terminalProcessingCanClose = true;
        __mainWindow.TerminalProcessingCancelEnabled = true;
    }

    /// <summary>
    /// Used when no definitive result exists. The overlay switches to a Check Status action, can't
    /// be closed, and marks the payment as needing verification. A given result's AttemptId
    /// replaces the stored one, while a null result keeps the stored id.
    /// </summary>
    internal static void ShowTerminalProcessingTimeout(this MainWindow __mainWindow, TerminalPaymentResult? result = null)
    {
        __mainWindow.terminalProcessingAttemptId = result?.AttemptId ?? __mainWindow.terminalProcessingAttemptId;
        __mainWindow.terminalProcessingNeedsVerification = true;
        __mainWindow.TerminalProcessingEyebrow = "PAYMENT NEEDS VERIFICATION";
        __mainWindow.TerminalProcessingTitle = "The final terminal result is not available";
        __mainWindow.TerminalProcessingMessage = $"The {TerminalPaymentTimeoutPolicy.DurationLabel(__mainWindow.terminalProcessingTimeoutMinutes)} payment window and final status check ended without a definitive result. PitPro has preserved the original request for safe reconciliation.";
        __mainWindow.TerminalProcessingFailureText = "PitPro did not apply a different tender. Do not begin a new charge for this invoice until the protected terminal request is resolved.";
        __mainWindow.TerminalProcessingAnimationVisibility = Visibility.Collapsed;
        __mainWindow.TerminalProcessingFailureVisibility = Visibility.Visible;
        __mainWindow.TerminalProcessingActionText = "Check Status";
        __mainWindow.TerminalProcessingActionVisibility = Visibility.Visible;
        __mainWindow.TerminalProcessingInstructionVisibility = Visibility.Collapsed;
        __mainWindow.terminalProcessingCanClose = false;
        __mainWindow.TerminalProcessingCancelEnabled = true;
    }

    /// <summary>
    /// Handles three states. A payment that needs verification is checked again without charging
    /// anew. A finished failure lets the overlay close. A request still in flight only gets
    /// instructions to cancel on the physical terminal.
    /// </summary>
    internal static async Task CancelActiveTerminalPaymentAsync(this MainWindow __mainWindow)
    {
        if (__mainWindow.showTerminalProcessingOverlay && __mainWindow.terminalProcessingNeedsVerification)
        {
            // The name is looked up among the store terminals by the recorded id, with a generic
            // wording when none matches.
            var terminalName = __mainWindow.storeValorTerminals.FirstOrDefault(row => row.Id == __mainWindow.terminalProcessingTerminalId)?.Name
                ?? "the payment terminal";
            __mainWindow.ShowTerminalPaymentProgress(new TerminalPaymentProgress(
                TerminalPaymentProgressStage.ConfirmingStatus,
                terminalName,
                "PitPro is checking the original protected payment. It will not create a new charge."));
            TerminalPaymentResult? verification = null;
            try
            {
                // The status check ends when the app lifetime ends or after 25 seconds, whichever
                // comes first.
                using var statusCancellation = CancellationTokenSource.CreateLinkedTokenSource(__mainWindow.lifetime.Token);
                statusCancellation.CancelAfter(TimeSpan.FromSeconds(25));
                // With a known attempt id, status is read for that attempt. Otherwise the request
                // is located by order, terminal and request key.
                verification = __mainWindow.terminalProcessingAttemptId > 0
                    ? await __mainWindow.financialCoordinator.GetTerminalPaymentStatusAsync(
                        __mainWindow.terminalProcessingOrderId,
                        __mainWindow.terminalProcessingAttemptId,
                        statusCancellation.Token)
                    : await __mainWindow.financialCoordinator.GetTerminalPaymentStatusByRequestAsync(
                        __mainWindow.terminalProcessingOrderId,
                        __mainWindow.terminalProcessingTerminalId,
                        __mainWindow.terminalProcessingRequestKey,
                        true,
                        statusCancellation.Token);
                // A lookup by request key can find the attempt while it is still pending. It is
                // then read once more by the attempt id it returned.
                if (verification.AttemptId > 0 && verification.Status == "pending")
                {
                    verification = await __mainWindow.financialCoordinator.GetTerminalPaymentStatusAsync(
                        __mainWindow.terminalProcessingOrderId,
                        verification.AttemptId,
                        statusCancellation.Token);
                }
            }
            catch (OperationCanceledException) when (__mainWindow.lifetime.IsCancellationRequested)
            {
                return;
            }
            catch (Exception error) when (!__mainWindow.lifetime.IsCancellationRequested)
            {
                FileLogger.Warning($"Manual Dejavoo verification remained unavailable. Order={__mainWindow.terminalProcessingOrderId}; Attempt={__mainWindow.terminalProcessingAttemptId}; Reason={error.Message}");
            }

            // No result counts as "pending", which leads to the needs-verification state again.
            var verificationStatus = (verification?.Status ?? "pending").Trim().ToLowerInvariant();
            // Approval needs both Ok and an "approved" status. The overlay is closed before
            // completion runs. An approved status with Ok false falls through to the
            // needs-verification state.
            if (verification is { Ok: true } && verificationStatus == "approved")
            {
                __mainWindow.terminalProcessingNeedsVerification = false;
                __mainWindow.CloseTerminalProcessingOverlay();
                await __mainWindow.CompletePaymentAsync();
                return;
            }

            // A definite non-approval clears the verification flag, forces an explicit tender
            // choice and shows the failure overlay with the terminal's message.
            if (verificationStatus is "declined" or "failed" or "cancelled" or "canceled")
            {
                __mainWindow.terminalProcessingNeedsVerification = false;
                __mainWindow.RequireExplicitTenderSelectionAfterTerminalResult();
                __mainWindow.ShowTerminalProcessingFailure(verification);
                __mainWindow.FooterRight = verification?.Message ?? "The terminal payment did not complete.";
                ShellPresentationController.RefreshShell(__mainWindow, false);
                return;
            }

            // Pending, unknown statuses and failed lookups all keep the original request in the
            // needs-verification state, with its attempt id refreshed from the result when one was
            // returned.
            __mainWindow.ShowTerminalProcessingTimeout(verification);
            __mainWindow.FooterRight = "The original card payment still needs verification. PitPro has not started another charge.";
            ShellPresentationController.RefreshShell(__mainWindow, false);
        }
        else if (__mainWindow.showTerminalProcessingOverlay && __mainWindow.terminalProcessingCanClose)
        {
            __mainWindow.CloseTerminalProcessingOverlay();
        }
        else
        {
            // While a request is in flight, this screen only explains how to cancel on the device.
            // The overlay stays open.
            __mainWindow.FooterRight = "Cancel the card payment on the physical terminal. PitPro will remain here and show the final terminal response.";
            __mainWindow.TerminalProcessingInstructionText = "Use Cancel on the payment terminal. PitPro cannot cancel or dismiss an active card request from this screen.";
            ShellPresentationController.RefreshShell(__mainWindow, false);
        }
    }

    /// <summary>
    /// Choosing a terminal replaces any manual brand and the offline flag, then redraws the screen
    /// without resetting focus.
    /// </summary>
    internal static void SelectPaymentTerminal(this MainWindow __mainWindow, ValorTerminalSummary terminal)
    {
        __mainWindow.manualCardBrandWorkflow.Clear();
        __mainWindow.selectedPaymentTerminalId = terminal.Id;
        __mainWindow.selectedPaymentOfflineProcessing = false;
        __mainWindow.CloseTerminalSelectionOverlay();
        __mainWindow.ShowPayment(false);
    }

    /// <summary>
    /// Offline processing clears the terminal choice. The manual brand is left as it is.
    /// </summary>
    internal static void SelectOfflineCardProcessing(this MainWindow __mainWindow)
    {
        __mainWindow.selectedPaymentTerminalId = null;
        __mainWindow.selectedPaymentOfflineProcessing = true;
        __mainWindow.CloseTerminalSelectionOverlay();
        __mainWindow.ShowPayment(false);
    }

    /// <summary>
    /// The station default is written into a copy of the settings and saved, so
    /// EnsureCardTerminalChoice picks this terminal automatically from now on.
    /// </summary>
    internal static void ApplyStationTerminalSelection(this MainWindow __mainWindow, ValorTerminalSummary terminal)
    {
        __mainWindow.settings = __mainWindow.settings with { DefaultPaymentTerminalId = terminal.Id };
        AppSettingsLoader.Save(__mainWindow.settings);
        __mainWindow.FooterRight = $"Card terminal set to {terminal.Name}";
        __mainWindow.ShowSettings();
    }

    /// <summary>
    /// Saving id 0 makes the footer say the terminal is chosen at checkout, so
    /// EnsureCardTerminalChoice falls back to the picker or manual entry.
    /// </summary>
    internal static void ClearStationTerminalSelection(this MainWindow __mainWindow)
    {
        __mainWindow.settings = __mainWindow.settings with { DefaultPaymentTerminalId = 0 };
        AppSettingsLoader.Save(__mainWindow.settings);
        __mainWindow.FooterRight = "Card terminal will be selected at checkout.";
        __mainWindow.ShowSettings();
    }

    /// <summary>
    /// The action id comes from an ActionCard's Id, otherwise from the parameter's text, otherwise
    /// "". Ids are tried in order: the fixed tender ids, then "pay-method:" cards, then the control
    /// keys, then "pay-digit-" keys. An unknown id does nothing.
    /// </summary>
    internal static async Task OnPaymentPadAsync(this MainWindow __mainWindow, object? parameter)
    {
        var id = (parameter as ActionCard)?.Id ?? parameter?.ToString() ?? "";
        switch (id)
        {
            case "pay-cash":
                __mainWindow.SetPaymentMethod("Cash");
                return;
            case "pay-card":
                __mainWindow.SetPaymentMethod("Card");
                return;
            case "pay-fleet":
            {
                // After switching to fleet, either a search overlay appears or the account already
                // tied to the order is kept for this transaction.
                __mainWindow.SetPaymentMethod("Fleet Account");
                var fleetContext = __mainWindow.RestoreFleetCheckoutContext();
                if (FleetCheckoutPolicy.RequiresAccountSearch("fleet", fleetContext))
                {
                    __mainWindow.ShowFleetSearchOverlay();
                }
                else
                {
                    __mainWindow.FooterRight = $"Fleet account locked to {__mainWindow.paymentFleetAccount} for this transaction.";
                    ShellPresentationController.RefreshShell(__mainWindow, false);
                }

                return;
            }
            default:
                break;
        }

        if (id.StartsWith("pay-method:", StringComparison.Ordinal))
        {
            // The prefix test is case-sensitive, but the card lookup ignores case. A missing card,
            // or a card whose payload is not a payment method, does nothing.
            var methodCard = __mainWindow.PaymentMethodCards.FirstOrDefault(card => string.Equals(card.Id, id, StringComparison.OrdinalIgnoreCase));
            if (methodCard?.Payload is PaymentMethodSummary method)
            {
                __mainWindow.SetPaymentMethod(method);
                if (string.Equals(method.MethodType, "fleet", StringComparison.OrdinalIgnoreCase))
                {
                    var fleetContext = __mainWindow.RestoreFleetCheckoutContext();
                    if (FleetCheckoutPolicy.RequiresAccountSearch(method.MethodType, fleetContext))
                    {
                        __mainWindow.ShowFleetSearchOverlay();
                    }
                    else
                    {
                        __mainWindow.FooterRight = $"Fleet account locked to {__mainWindow.paymentFleetAccount} for this transaction.";
                        ShellPresentationController.RefreshShell(__mainWindow, false);
                    }
                }
            }

            return;
        }

        switch (id)
        {
            case "pay-exact":
                __mainWindow.SetExactPaymentEntry();
                return;
            case "pay-clear":
                __mainWindow.ClearPaymentEntry();
                return;
            case "pay-backspace":
                __mainWindow.BackspacePaymentEntry();
                return;
            case "pay-complete":
                await __mainWindow.CompletePaymentAsync();
                return;
            default:
                break;
        }

        if (id.StartsWith("pay-digit-", StringComparison.Ordinal))
        {
            // The part after the prefix is passed on as the key, for example "pay-digit-7" gives
            // "7".
            __mainWindow.AppendPaymentDigit(id["pay-digit-".Length..]);
        }
    }

    /// <summary>
    /// A name that resolves to a visible method uses the method overload. Otherwise the name is
    /// stored with id 0 and a type taken from it: "Fleet Account" gives fleet, "Card" gives card,
    /// and any other name gives cash.
    /// </summary>
    internal static void SetPaymentMethod(this MainWindow __mainWindow, string method)
    {
        __mainWindow.terminalTenderSelectionRequired = false;
        // The fleet context is captured before the choice changes. A non-fleet tender then keeps
        // selectedFleetAccount when the order itself has a fleet context.
        var fleetContext = __mainWindow.ResolveFleetCheckoutContext();
        var paymentMethod = __mainWindow.ResolvePaymentMethod(method);
        if (paymentMethod is not null)
        {
            __mainWindow.SetPaymentMethod(paymentMethod);
            return;
        }

        __mainWindow.paymentMethod = method;
        __mainWindow.selectedPaymentMethodId = 0;
        __mainWindow.selectedPaymentMethodType = method.Equals("Fleet Account", StringComparison.OrdinalIgnoreCase) ? "fleet"
            : method.Equals("Card", StringComparison.OrdinalIgnoreCase) ? "card"
            : "cash";
        if (__mainWindow.selectedPaymentMethodType != "card")
        {
            __mainWindow.manualCardBrandWorkflow.Clear();
            __mainWindow.CloseManualCardBrandOverlay();
        }
        // Switching tender always drops any terminal and offline choice. EnsureCardTerminalChoice
        // at the end decides them again for card tenders.
        __mainWindow.selectedPaymentTerminalId = null;
        __mainWindow.selectedPaymentOfflineProcessing = false;
        __mainWindow.RememberPaymentSelectionForActiveOrder();
        if (__mainWindow.selectedPaymentMethodType == "fleet")
        {
            _ = __mainWindow.RestoreFleetCheckoutContext();
        }
        else
        {
            __mainWindow.paymentFleetAccount = "";
            if (fleetContext is null)
            {
                __mainWindow.selectedFleetAccount = null;
            }
        }
        // The screen is drawn first, so any overlay EnsureCardTerminalChoice opens appears over
        // the updated payment screen.
        __mainWindow.ShowPayment(false);
        __mainWindow.EnsureCardTerminalChoice(true);
    }

    /// <summary>
    /// Looks for an exact name match first, ignoring case. Then it takes the first visible method
    /// of the type the name maps to. For example, "Card" finds a method named "Credit Card" of type
    /// card. A name that maps to no type and matches no method returns null.
    /// </summary>
    internal static PaymentMethodSummary? ResolvePaymentMethod(this MainWindow __mainWindow, string method)
    {
        var desiredType = method.Equals("Fleet Account", StringComparison.OrdinalIgnoreCase) ? "fleet"
            : method.Equals("Card", StringComparison.OrdinalIgnoreCase) ? "card"
            : method.Equals("Cash", StringComparison.OrdinalIgnoreCase) ? "cash"
            : "";
        // Uses the same method source and visibility filter as BuildPaymentMethodCards, so
        // resolution only returns methods that have a card on screen.
        var methodRows = __mainWindow.storePaymentMethods.Count == 0
            ? MainWindow.DefaultPaymentMethods()
            : __mainWindow.storePaymentMethods.Where(row => row.IsActive).ToArray();
        var visibleMethods = OptionalPaymentMethodPolicy.Build(
            methodRows,
            __mainWindow.settings.EnableOfflineTerminalPayment,
            __mainWindow.settings.EnableGiftCardPayment);
        return visibleMethods.FirstOrDefault(row => string.Equals(row.Name, method, StringComparison.OrdinalIgnoreCase))
            ?? (desiredType == "" ? null : visibleMethods.FirstOrDefault(row => string.Equals(row.MethodType, desiredType, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// A blank method name is shown as "Cash" and a blank type becomes "other". The type is
    /// lowercased so the "card" and "fleet" comparisons below match regardless of the stored case.
    /// </summary>
    internal static void SetPaymentMethod(this MainWindow __mainWindow, PaymentMethodSummary method)
    {
        __mainWindow.terminalTenderSelectionRequired = false;
        var fleetContext = __mainWindow.ResolveFleetCheckoutContext();
        __mainWindow.paymentMethod = string.IsNullOrWhiteSpace(method.Name) ? "Cash" : method.Name;
        __mainWindow.selectedPaymentMethodId = method.Id;
        __mainWindow.selectedPaymentMethodType = string.IsNullOrWhiteSpace(method.MethodType) ? "other" : method.MethodType.ToLowerInvariant();
        if (__mainWindow.selectedPaymentMethodType != "card")
        {
            __mainWindow.manualCardBrandWorkflow.Clear();
            __mainWindow.CloseManualCardBrandOverlay();
        }
        __mainWindow.selectedPaymentTerminalId = null;
        __mainWindow.selectedPaymentOfflineProcessing = false;
        __mainWindow.RememberPaymentSelectionForActiveOrder();
        if (__mainWindow.selectedPaymentMethodType == "fleet")
        {
            _ = __mainWindow.RestoreFleetCheckoutContext();
        }
        else
        {
            __mainWindow.paymentFleetAccount = "";
            if (fleetContext is null)
            {
                __mainWindow.selectedFleetAccount = null;
            }
        }
        __mainWindow.ShowPayment(false);
        __mainWindow.EnsureCardTerminalChoice(true);
    }

    /// <summary>
    /// Returns true when the key was used for payment entry, so the caller can skip its own
    /// handling. Digits come from each key's offset within its contiguous enum range, for example
    /// Key.D7 − Key.D0 = 7. Period and the keypad decimal both add ".".
    /// </summary>
    internal static bool TryHandlePaymentKey(this MainWindow __mainWindow, Key key)
    {
        if (key is >= Key.D0 and <= Key.D9)
        {
            __mainWindow.AppendPaymentDigit(((int)key - (int)Key.D0).ToString());
            return true;
        }

        if (key is >= Key.NumPad0 and <= Key.NumPad9)
        {
            __mainWindow.AppendPaymentDigit(((int)key - (int)Key.NumPad0).ToString());
            return true;
        }

        if (key is Key.OemPeriod or Key.Decimal)
        {
            __mainWindow.AppendPaymentDigit(".");
            return true;
        }

        if (key == Key.Back)
        {
            __mainWindow.BackspacePaymentEntry();
            return true;
        }

        return false;
    }

    /// <summary>
    /// PaymentCalculationSnapshot.AppendKey applies the entry text rules. This method stores its
    /// result and refreshes only the entry bindings.
    /// </summary>
    internal static void AppendPaymentDigit(this MainWindow __mainWindow, string digit)
    {
        __mainWindow.paymentEntry = PaymentCalculationSnapshot.AppendKey(__mainWindow.paymentEntry, digit, 12);
        ScopedRefreshController.RefreshPaymentEntryState(__mainWindow);
    }

    /// <summary>
    /// Fills the entry with the balance the snapshot reports before any entry, which comes from the
    /// invoice total and the pending applied base amounts. The current entry is ignored.
    /// </summary>
    internal static void SetExactPaymentEntry(this MainWindow __mainWindow)
    {
        var balance = __mainWindow.CapturePaymentSnapshot().BalanceBeforeEntry;
        __mainWindow.paymentEntry = PaymentCalculationSnapshot.FormatEntry(balance);
        ScopedRefreshController.RefreshPaymentEntryState(__mainWindow);
    }

    internal static void ClearPaymentEntry(this MainWindow __mainWindow)
    {
        __mainWindow.paymentEntry = "";
        ScopedRefreshController.RefreshPaymentEntryState(__mainWindow);
    }

    /// <summary>
    /// Backspace rules come from PaymentCalculationSnapshot. The new text replaces the entry and
    /// the entry bindings are refreshed.
    /// </summary>
    internal static void BackspacePaymentEntry(this MainWindow __mainWindow)
    {
        __mainWindow.paymentEntry = PaymentCalculationSnapshot.Backspace(__mainWindow.paymentEntry);
        ScopedRefreshController.RefreshPaymentEntryState(__mainWindow);
    }

    /// <summary>
    /// Sums LineTotal over all invoice lines, before discount and tax. An empty invoice gives 0.
    /// </summary>
    internal static decimal InvoiceSubtotal(this MainWindow __mainWindow)
    {
        return __mainWindow.InvoiceLines.Sum(line => line.LineTotal);
    }

    /// <summary>
    /// A total supplied by the server wins when present. Otherwise it is subtotal − discount + tax,
    /// floored at zero. For example, subtotal 50, discount 60 and tax 3 give −7, which becomes 0.
    /// </summary>
    internal static decimal InvoiceTotal(this MainWindow __mainWindow)
    {
        return __mainWindow.authoritativeOrderTotal ?? Math.Max(0m, __mainWindow.InvoiceSubtotal() - __mainWindow.orderDiscountAmount + __mainWindow.orderTaxAmount);
    }

    /// <summary>
    /// Clears every discount, tax and total field together, so InvoiceTotal falls back to the plain
    /// line sum until a new checkout response arrives.
    /// </summary>
    internal static void ClearOrderDiscount(this MainWindow __mainWindow)
    {
        __mainWindow.orderDiscountAmount = 0m;
        __mainWindow.orderTaxAmount = 0m;
        __mainWindow.authoritativeOrderTotal = null;
        __mainWindow.orderDiscountLabel = "";
        __mainWindow.orderDiscountIntentType = "";
        __mainWindow.orderDiscountIntentValue = 0m;
        __mainWindow.orderFleetTaxExempt = false;
        // Until a new checkout response is applied, never preserve a prior fleet
        // exemption/rate or a previous cart's percent intent.
        __mainWindow.invoiceTaxRate = 0.06m;
        __mainWindow.hasInvoiceTotalsMetadata = false;
        // Both money and discount bindings are refreshed only after every field has been reset, so
        // the screen never shows a half-cleared state.
        InvoiceMutationsController.RefreshMoneyBindings(__mainWindow);
        InvoiceMutationsController.RefreshDiscountBindings(__mainWindow);
    }

    /// <summary>
    /// Sums the Amount of each pending line. Payment snapshots use the separate applied base amount
    /// instead.
    /// </summary>
    internal static decimal PendingPaymentTotal(this MainWindow __mainWindow)
    {
        return __mainWindow.PendingPaymentLines.Sum(line => line.Amount);
    }

    internal static decimal PendingPaymentBaseTotal(this MainWindow __mainWindow)
    {
        return __mainWindow.PendingPaymentLines.Sum(line => line.AppliedBaseAmount);
    }

    /// <summary>
    /// The snapshot is built from the invoice total, the applied base amount of pending lines and
    /// the current entry text.
    /// </summary>
    internal static PaymentCalculationSnapshot CapturePaymentSnapshot(this MainWindow __mainWindow)
    {
        return PaymentCalculationSnapshot.Create(__mainWindow.InvoiceTotal(), __mainWindow.PendingPaymentBaseTotal(), __mainWindow.paymentEntry);
    }

    internal static void UpdatePaymentSnapshot(this MainWindow __mainWindow)
    {
        __mainWindow.paymentSnapshot = __mainWindow.CapturePaymentSnapshot();
    }

    /// <summary>
    /// A second completion while one is running is refused with a message. The flag is set before
    /// the await and cleared in finally, so an exception in the core step doesn't leave completion
    /// locked.
    /// </summary>
    internal static async Task CompletePaymentAsync(this MainWindow __mainWindow)
    {
        if (__mainWindow.paymentCompletionInProgress)
        {
            __mainWindow.FooterRight = "A card payment is still being confirmed. Check the terminal before starting another payment.";
            return;
        }

        __mainWindow.paymentCompletionInProgress = true;
        try
        {
            await __mainWindow.CompletePaymentCoreAsync();
        }
        finally
        {
            __mainWindow.paymentCompletionInProgress = false;
        }
    }
}
