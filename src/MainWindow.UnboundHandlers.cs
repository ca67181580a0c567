// Handlers moved here from MainWindow.CommandExecutors.cs and MainWindow.cs. No command, event or caller reaches them,
// and they call screens and members that exist nowhere in this program, so this file stays out of the
// build (README, "Left out of the build").
namespace MelreVo;

public partial class MainWindow
{
    // From MainWindow.CommandExecutors.cs
    private async void
        ExecuteManualSync(
            object?
                parameter)
    {
        // The queue alarm is unmuted before the authentication check, so a manual sync clears the
        // mute even when signed out. Screens not listed below only get their open-order counts
        // refreshed.
        mutedQueueAlarm = false;
        if (api is not null && api.IsAuthenticated)
        {
            await RefreshGlobalOpenOrderCountsAsync();

            if (currentScreen == "autodata-bay")
            {
                // The autodata-bay screen is left for F1 instead of being refreshed in place.
                await ShowF1Async();
            }
            else if (currentScreen == "f1")
            {
                await RefreshF1Async();
            }
            else if (currentScreen == "customers" || currentScreen == "customer-history")
            {
                await RefreshCurrentSearchAsync();
            }
            else if (currentScreen == "future-appointments")
            {
                await RefreshCurrentSearchAsync();
            }
            else if (currentScreen == "sms")
            {
                // When no customer has been selected, 0 is passed as the customer id.
                await LoadSmsConversationAsync(lastSelectedCustomer?.Id ?? 0);
            }
        }
    }

    private async void
        ExecuteSplashLogin(
            object?
                parameter)
    {
        await TrackUiActionAsync("splash-login", () => HandleSplashPrimaryActionAsync());
    }

    private async void
        ExecuteOneScreenOrder(
            object?
                parameter)
    {
        await TrackUiActionAsync("one-screen", () =>
        {
            // The reset runs before the screen switch so the open screen never shows the previous
            // customer's vehicle or order context.
            ResetOneScreenOrderContextForNewCustomer();
            return SetScreenAsync("open", "One Screen Order");
        });
    }

    private async void
        ExecuteOneScreenFromCustomer(
            object?
                parameter)
    {
        // With no customer selected, the command returns before any telemetry is recorded.
        if (lastSelectedCustomer is null)
        {
            return;
        }

        await TrackUiActionAsync("one-screen-from-customer", () =>
        {
            ResetOneScreenOrderContextForNewCustomer();

            return ScreenNavigationCoordinator.NavigateAsync(
                this,
                "one-screen-from-customer",
                () =>
                {
                    // Order matters here. The customer is set before the vehicle is picked, the
                    // controls are refreshed before the vehicle defaults are forced, and the
                    // screen switch comes last so it shows the finished context.
                    currentCustomer = lastSelectedCustomer;
                    selectedVehicle = InvoiceMutationsController.PreferredOneScreenVehicle(lastSelectedVehicle, lastSelectedCustomer);

                    UpdateOneScreenCustomerControls();
                    ApplyOneScreenVehicleDefaults(force: true);

                    return SetScreenAsync("open", "One Screen Order");
                });
        });
    }

    private async void
        ExecuteViewMyOrder(
            object?
                parameter)
    {
        await TrackUiActionAsync("view-my-order", () =>
        {
            if (api is null || !api.IsAuthenticated)
            {
                return AuthenticationController.LoginAsync(this, false);
            }

            // On the f1, shops and my-orders screens this command acts as a way out: it goes back
            // when there is history and otherwise opens the open-orders shortcut. On every other
            // screen it goes to F1, so pressing it twice moves between F1 and the previous screen.
            return
                currentScreen is "f1" or "shops" or "my-orders"
                    ? navigationHistory.Count > 0
                      ? NavigateBackAsync()
                      : ShowOpenOrdersShortcutAsync()
                    : ShowF1Async();
        });
    }

    private async void
        ExecuteOpenOrder(
            object?
                parameter)
    {
        await TrackUiActionAsync("open-order", () =>
        {
            if (api is null || !api.IsAuthenticated)
            {
                return AuthenticationController.LoginAsync(this, false);
            }

            // Restoring a one-screen order takes priority over every other branch. The && stops
            // TryRestoreOneScreenOrderFromInvoice from being called at all when one-screen orders
            // are off.
            if (oneScreenOrderEnabled && TryRestoreOneScreenOrderFromInvoice())
            {
                return Task.CompletedTask;
            }

            // On these working screens a press with no pending estimate does nothing, so the user
            // is not pulled away from the current work. Outside this list, the same case opens the
            // open-orders shortcut.
            if (currentScreen == "open" ||
                currentScreen == "invoice" ||
                currentScreen == "api-console" ||
                currentScreen == "token" ||
                currentScreen == "search-credit-card" ||
                currentScreen == "third-party-hub" ||
                currentScreen == "estimate-delivery" ||
                currentScreen == "dvi" ||
                currentScreen == "autodata-estimate" ||
                currentScreen == "autodata-booking" ||
                currentScreen == "autodata-bay" ||
                currentScreen == "oil" ||
                currentScreen == "shops" ||
                currentScreen == "my-orders")
            {
                if (pendingEstimateInvoiceId is null)
                {
                    return Task.CompletedTask;
                }

                return InvoiceMutationsController.NavigateInvoiceReviewAsync(this, () => RestorePendingEstimateAsync());
            }

            if (pendingEstimateInvoiceId is null)
            {
                return ShowOpenOrdersShortcutAsync();
            }

            return InvoiceMutationsController.NavigateInvoiceReviewAsync(this, () => RestorePendingEstimateAsync());
        });
    }

    private async void
        ExecuteNewCustomer(
            object?
                parameter)
    {
        await TrackUiActionAsync("new-customer", () => CreateInCurrentWorkingScreenAsync("new-customer", "Create New Customer"));
    }

    private async void
        ExecuteSticker(
            object?
                parameter)
    {
        await TrackUiActionAsync("sticker", RunTallyStickerFlowAsync);
    }

    private async void
        ExecuteBookingYearModel(
            object?
                parameter)
    {
        await TrackUiActionAsync("booking-year-model", () => SelectVehicleFromBookingPickerAsync("booking-vehicle"));
    }

    private async void
        ExecuteStickerTemplateSave(
            object?
                parameter)
    {
        // The template stays open only when the command parameter is a ComboBox whose Tag equals
        // the string "stayOpen". Any other parameter, including null, passes false.
        await TrackUiActionAsync("sticker-template-save", () => SaveStickerTemplateAsync(parameter is ComboBox
            {
                Tag: "stayOpen"
            }));
    }

    private async void
        ExecuteInvoicePayment(
            object?
                parameter)
    {
        await TrackUiActionAsync(InvoiceLayoutPaymentTelemetryAction(), () =>
        {
            // One button does two jobs: it voids the payment if one exists and takes a payment
            // otherwise. The telemetry name comes from the invoice layout, not from which branch
            // runs.
            if (HasInvoicePayment())
            {
                return HandleInvoiceVoidPaymentAsync();
            }

            return HandleInvoicePaymentAsync();
        });
    }

    private async void
        ExecuteSaveEmailQuote(
            object?
                parameter)
    {
        await TrackUiActionAsync("save-email-quote", () =>
        {
            // An existing quote-type document keeps its own type, trimmed and lowercased, for
            // example " Quote " becomes "quote". Any other type, or no active invoice, is saved as
            // "quote". The null-forgiving operators depend on IsQuoteDocumentType returning false
            // for a null type.
            var documentType =
                IsQuoteDocumentType(activeInvoice?.DocumentType)
                    ? activeInvoice!.DocumentType!.Trim().ToLowerInvariant()
                    : "quote";

            return SaveCurrentInvoiceAsync(documentType);
        });
    }

    private async void
        ExecuteBroadcast(
            object?
                parameter)
    {
        await TrackUiActionAsync("broadcast", () => ShowStationBroadcastAsync());
    }

    private async void
        ExecuteHeaderToggle(
            object?
                parameter)
    {
        await TrackUiActionAsync(HeaderToggleTelemetryAction(parameter), () => HandleHeaderToggleAsync(parameter));
    }

    private async void
        ExecuteApplyTaxLines(
            object?
                parameter)
    {
        // A null parameter passes a null tax selection rather than an empty string.
        await TrackUiActionAsync("apply-tax-lines", async () => await ApplyEstimateTaxAsync(parameter?.ToString()));
    }

    private async void
        ExecuteCoupon(
            object?
                parameter)
    {
        await TrackUiActionAsync("coupon", ApplyCouponAsync);
    }

    private async void
        ExecuteOneScreenSale(
            object?
                parameter)
    {
        await TrackUiActionAsync("one-screen-sale", ChangeModelSaleUnitAsync);
    }

    private async void
        ExecuteOneScreenOil(
            object?
                parameter)
    {
        await TrackUiActionAsync("one-screen-oil", SelectOilForOneScreenOrderAsync);
    }

    private async void
        ExecuteAutoDataPreviewBookingTime(
            object?
                parameter)
    {
        await TrackUiActionAsync("ad-preview-booking-time", () => SelectAutoDataPreviewBookingTimeAsync(parameter));
    }

    private async void
        ExecuteUpdateVehicleFromDetail(
            object?
                parameter)
    {
        // This repeats the check from CanExecuteUpdateVehicleFromDetail because the command can be
        // invoked without the CanExecute check having run first.
        if (selectedVehicle is null)
        {
            return;
        }

        await OneScreenCustomerFleetController.UpdateVehicleFromDetailAsync(this);
    }

    private async void
        ExecuteUpdateVehicleFlexInline(
            object?
                parameter)
    {
        await UpdateSelectedVehicleFlexInlineAsync();
    }

    async void
        ExecuteSaveAutoDataService(
            object?
                parameter)
    {
        await SaveAutoDataServiceAsync(parameter?.ToString());
    }

    // From MainWindow.cs
    private async void SaveEditedInvoiceLine(object? _)
    {
        // Saving goes through the safety runner so errors are reported as a line-save failure; the
        // recovery step then rebuilds availability and re-queries commands so buttons do not stay
        // stuck.
        await UiCommandSafety.RunAsync(
            () => TrackUiActionAsync("invoice-line-save", () => InvoiceMutationsController.SaveInvoiceLineAsync(this)),
            exception => InvoiceMutationsController.ReportInvoiceMutationError(this, "Line could not be saved", exception),
            recoverInteractionState: () =>
            {
                PostSaleCollectionController.RefreshAvailability(this);
                CommandManager.InvalidateRequerySuggested();
            });
    }

    private async void OnSaveAndCheckout(object? _)
    {
        // On checkout failure the payment tray is rebuilt and commands re-queried, so the screen
        // returns to a usable payment state.
        await UiCommandSafety.RunAsync(
            () => TrackUiActionAsync("invoice-checkout", this.BeginPaymentAsync),
            exception => PaymentEntryController.ReportCheckoutError(this, exception),
            recoverInteractionState: () =>
            {
                this.BuildPaymentMethodCards();
                CommandManager.InvalidateRequerySuggested();
            });
    }

    private async void ReopenClosedOrder(object? _)
    {
        await UiCommandSafety.RunAsync(
            () => TrackUiActionAsync("order-reopen", ReopenCurrentOrderAsync),
            exception => PaymentEntryController.ReportReopenError(this, exception));
    }

    /// <summary>
    /// A failure is reported through the scanner error path, under the retail shop price message.
    /// </summary>
    private async void ConfirmOclMarginReduction(object? _)
    {
        await UiCommandSafety.RunAsync(
            () => TrackUiActionAsync("invoice-margin-reduction-confirm", () => InvoiceMutationsController.ConfirmOclMarginReductionAsync(this)),
            exception => InvoiceMutationsController.ReportSelectedScannerError(this, "Retail Shop Price could not be added", exception),
            recoverInteractionState: () =>
            {
                PostSaleCollectionController.RefreshAvailability(this);
                CommandManager.InvalidateRequerySuggested();
            });
    }

    private async void AddAdditionalPaymentMethod(object? _)
    {
        await TrackUiActionAsync(
            "payment-add-method",
            () => PaymentEntryController.AddAdditionalPaymentMethodAsync(this));
    }

    private async void RedistributePaymentBalances(object? _)
    {
        // Only command re-query is needed for recovery here; the split proposal changes no payment
        // tray state.
        await UiCommandSafety.RunAsync(
            () => TrackUiActionAsync("payment-redistribute", OpenInstantSplitProposalAsync),
            exception => PaymentEntryController.ReportInstantSplitError(this, exception),
            recoverInteractionState: () => CommandManager.InvalidateRequerySuggested());
    }

    private async void SavePaymentChange(object? _)
    {
        await TrackUiActionAsync(
            "payment-save-change",
            () => PaymentEntryController.SavePaymentChangeAsync(this));
    }

    private async void ConfirmPartialCheckout(object? _)
    {
        await UiCommandSafety.RunAsync(
            () => TrackUiActionAsync("invoice-partial-checkout-confirm", () => PaymentEntryController.ConfirmPartialCheckoutAsync(this)),
            exception => PaymentEntryController.ReportPartialCheckoutError(this, exception));
    }

    private async void OpenReprintCalendar(object? _)
    {
        await ReprintTransactionsController.ShowReprintPeriodCalendarAsync(this);
    }

    private async void ApplyReprintDateRange(object? _)
    {
        await ReprintTransactionsController.ApplyReprintPeriodCalendarAsync(this);
    }

    private async void ComputersAdminItemSelected(object? parameter)
    {
        await UiCommandSafety.RunAsync(
            () => TrackUiActionAsync("management-computers-open", OpenComputersManagementAsync),
            exception => ToolsManagementController.ReportComputersManagementLoadFailure(this, exception));
    }
}
