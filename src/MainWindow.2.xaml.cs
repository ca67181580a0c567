using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Application =
    System.Windows.Application;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;
using ListBox = System.Windows.Controls.ListBox;
using MediaBrushes = System.Windows.Media.Brushes;
using MediaColor = System.Windows.Media.Color;
using MessageBox = System.Windows.MessageBox;
using PasswordBox = System.Windows.Controls.PasswordBox;
using Point = System.Windows.Point;
using Rectangle = System.Windows.Shapes.Rectangle;
using RichTextBox = System.Windows.Controls.RichTextBox;
using SolidColorBrush = System.Windows.Media.SolidColorBrush;
using TextBox = System.Windows.Controls.TextBox;
using TextBoxBase = System.Windows.Controls.Primitives.TextBoxBase;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using System.Windows.Markup;
using System.Windows.Controls;

namespace MelreVo;

public partial class MainWindow : Window, INotifyPropertyChanged
{
    /// <summary>
    /// These are the oil types offered by default, kept static so that controllers share one list.
    /// </summary>
    internal static readonly string[] DefaultOilChoiceTypes =
    {
        "Conventional",
        "Synthetic Blend",
        "Full Synthetic",
        "High Mileage"
    };
    /// <summary>
    /// Booking-preview totals are calculated at a zero tax rate.
    /// </summary>
    internal static readonly decimal AutoDataPreviewTaxRate = 0m;
    /// <summary>
    /// The preview mode and enhanced-state brushes are static, so every MainWindow instance shares
    /// the same brush objects.
    /// </summary>
    internal static readonly Brush AutoDataPreviewModeSelectedBackground = new SolidColorBrush(MediaColor.FromRgb(13, 148, 136));
    internal static readonly Brush AutoDataPreviewModeSelectedForeground = MediaBrushes.White;
    internal static readonly Brush AutoDataPreviewModeSelectedBorderBrush = new SolidColorBrush(MediaColor.FromRgb(15, 118, 110));
    internal static readonly Brush AutoDataPreviewModeInactiveBackground = new SolidColorBrush(MediaColor.FromRgb(241, 245, 249));
    internal static readonly Brush AutoDataPreviewModeInactiveForeground = new SolidColorBrush(MediaColor.FromRgb(71, 85, 105));
    internal static readonly Brush AutoDataPreviewModeInactiveBorderBrush = new SolidColorBrush(MediaColor.FromRgb(203, 213, 225));
    internal static readonly Brush AutoDataPreviewEnhancedOnBackground = new SolidColorBrush(MediaColor.FromRgb(230, 247, 237));
    internal static readonly Brush AutoDataPreviewEnhancedOnForeground = new SolidColorBrush(MediaColor.FromRgb(13, 122, 69));
    internal static readonly Brush AutoDataPreviewEnhancedOffBackground = new SolidColorBrush(MediaColor.FromRgb(253, 236, 235));
    internal static readonly Brush AutoDataPreviewEnhancedOffForeground = new SolidColorBrush(MediaColor.FromRgb(224, 72, 63));

    /// <summary>
    /// These startup accessors read the current field values on each call and do not capture them
    /// once.
    /// </summary>
    UpdateService
        GetUpdateServiceForStartup()
    {
        return updateService;
    }

    ITechApiClient
        GetApiForStartup()
    {
        return api;
    }

    private string
        GetCurrentScreenForStartup()
    {
        return currentScreen;
    }

    bool
        GetIsBusyForStartup()
    {
        return isBusy;
    }

    void
        SetFooterRightForStartup(string value)
    {
        FooterRight = value;
    }

    Task
        RunBusyForStartupAsync(string
            text,
        Func<
            Task>
            work)
    {
        // The startup busy wrapper always goes through LoginStartupController with the same three
        // fixed flags.
        return LoginStartupController.WithBusyAsync(this, text, work, false, false, false);
    }

    string
        GetAppVersionTextForStartup()
    {
        return appVersionText;
    }

    /// <summary>
    /// Each controller has its own accessor, but all of them read the same api field at call time.
    /// Replacing api is therefore seen by every controller on its next call.
    /// </summary>
    ITechApiClient
        GetApiForController1()
    {
        return api;
    }

    ITechApiClient
        GetApiForController2()
    {
        return api;
    }

    ITechApiClient
        GetApiForController3()
    {
        return api;
    }

    ITechApiClient
        GetApiForController4()
    {
        return api;
    }

    ITechApiClient
        GetApiForController5()
    {
        return api;
    }

    ITechApiClient
        GetApiForController6()
    {
        return api;
    }

    ITechApiClient
        GetApiForController7()
    {
        return api;
    }

    ITechApiClient
        GetApiForController8()
    {
        return api;
    }

    ITechApiClient
        GetApiForController9()
    {
        return api;
    }

    private string
        GetCurrentScreenForSupport()
    {
        return currentScreen;
    }

    ITechApiClient
        GetApiForSupport()
    {
        return api;
    }

    ReleaseSupportContext
        BuildReleaseSupportContext()
    {
        // A blank or whitespace-only station name falls back to the machine name, so the support
        // context always has a station identifier.
        return new(
            currentBusinessName,
            currentLocationName,
            currentLocationAddressLine1,
            currentLocationAddressLine2,
            currentLocationCity,
            currentLocationState,
            currentLocationPostalCode,
            currentLocationPhone,
            currentUserName,
            currentUserId,
            currentUserRole,
            string.IsNullOrWhiteSpace(settings.StationName) ? Environment.MachineName : settings.StationName,
            App.RuntimeProfile.EnvironmentName,
            ConnectionStatusText
        );
    }

    /// <summary>
    /// Cancellation is passed to the local store. Only the device id is returned, not the whole
    /// identity.
    /// </summary>
    private async Task<string>
        GetDeviceIdForSupportAsync(
            CancellationToken
                cancellationToken)
    {
        var identity = await localStore.GetOrCreateDeviceIdentityAsync(cancellationToken);
        return identity.DeviceId;
    }

    /// <summary>
    /// This is async void because it is a timer handler. An exception from the refresh is raised on
    /// the dispatcher and is not returned to the timer.
    /// </summary>
    private async void
        F1DailySummaryTimer_Tick(
            object?
                sender,
            EventArgs
                e)
    {
        await WindowEventsController.RefreshF1DailySummaryAsync(this, false);
    }

    void
        OrderTimingTimer_Tick(
            object?
                sender,
            EventArgs
                e)
    {
        VehicleNotesTimingController.RefreshActiveOrderTimingBindings(this);
    }

    ITechApiClient
        GetApiForWorkflowA()
    {
        return api;
    }

    string
        GetCurrentScreenForWorkflowA()
    {
        return currentScreen;
    }

    ITechApiClient
        GetApiForWorkflowB()
    {
        return api;
    }

    string
        GetCurrentScreenForWorkflowB()
    {
        return currentScreen;
    }

    async void
        ExecuteCardSelected(
            object?
                parameter)
    {
        // The telemetry action name is taken from the card parameter before the card action runs.
        await TrackUiActionAsync(CardTelemetryAction(parameter), async () => await CardActionController.OnCardSelectedAsync(this, parameter));
    }

    void
        ExecuteOilWeatherNormal(
            object?
                parameter)
    {
        TrackUiAction("oil-weather-normal", () => { ServiceNavigationController.SetOilWeatherMode(this, false); });
    }

    bool
        CanExecuteOilWeatherNormal(
            object?
                parameter)
    {
        // Normal weather mode is offered only on the oil-viscosity screen.
        return currentScreen == "oil-viscosity";
    }

    void
        ExecuteOilWeatherExtreme(
            object?
                parameter)
    {
        TrackUiAction("oil-weather-extreme", () => { ServiceNavigationController.SetOilWeatherMode(this, true); });
    }

    bool
        CanExecuteOilWeatherExtreme(
            object?
                parameter)
    {
        // Extreme mode needs at least two normalized viscosities to choose between. With zero or
        // one, the command stays disabled even on the oil-viscosity screen.
        return currentScreen == "oil-viscosity" && ServiceNavigationController.NormalizedOilSpecViscosities(this).Count > 1;
    }

    bool
        CanExecuteNavigateBack(
            object?
                parameter)
    {
        return CanNavigateBack();
    }

    bool
        CanExecuteAuthenticatedNavigation(
            object?
                parameter)
    {
        // Navigation needs an authenticated client and is blocked on the login, splash and
        // first-setup screens, so these commands cannot skip sign-in or setup.
        return
            api is not null &&
            api.IsAuthenticated &&
            currentScreen != "login" &&
            currentScreen != "splash" &&
            !AuthenticationController.IsFirstSetupScreen(this);
    }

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

    bool
        CanExecuteManualSync(
            object?
                parameter)
    {
        // While isManualSyncing is true the command is disabled. Neither of the two guarded
        // refresh paths can start while that flag is set.
        return api is not null && api.IsAuthenticated && !isManualSyncing;
    }

    void
        ExecuteSupportCall(
            object?
                parameter)
    {
        TrackUiAction("support-call", OpenSupportPhone);
    }

    bool
        CanExecuteSupportCall(
            object?
                parameter)
    {
        // The support call is offered only when a non-blank support phone number is known.
        return !string.IsNullOrWhiteSpace(supportPhone);
    }

    private async void
        ExecuteSplashLogin(
            object?
                parameter)
    {
        await TrackUiActionAsync("splash-login", () => HandleSplashPrimaryActionAsync());
    }

    private async void
        ExecuteLogin(
            object?
                parameter)
    {
        await TrackUiActionAsync("login", async () => await AuthenticationController.LoginAsync(this, false));
    }

    bool
        CanExecuteOneScreenOrder(
            object?
                parameter)
    {
        // On the "open" screen the command is offered only while one-screen orders are enabled. On
        // other authenticated screens it is offered whatever that setting is.
        return
            api is not null &&
            api.IsAuthenticated &&
            currentScreen != "login" &&
            currentScreen != "splash" &&
            (currentScreen != "open" || oneScreenOrderEnabled) &&
            !AuthenticationController.IsFirstSetupScreen(this);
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

    async void
        ExecutePreviousOpenOrder(
            object? parameter)
    {
        // -1 moves to the previous open order and +1 to the next. Both directions share the same
        // availability rule.
        await TrackUiActionAsync("open-order-previous", async () => await OpenOrderRibbonController.NavigateOpenOrderAsync(this, -1));
    }

    bool
        CanExecutePreviousOpenOrder(
            object?
                parameter)
    {
        return OpenOrderRibbonController.CanNavigateBetweenOpenOrders(this);
    }

    async void
        ExecuteNextOpenOrder(
            object? parameter)
    {
        await TrackUiActionAsync("open-order-next", async () => await OpenOrderRibbonController.NavigateOpenOrderAsync(this, 1));
    }

    bool
        CanExecuteNextOpenOrder(
            object?
                parameter)
    {
        return OpenOrderRibbonController.CanNavigateBetweenOpenOrders(this);
    }

    async void
        ExecuteHeaderOpenOrder(
            object?
                parameter)
    {
        await TrackUiActionAsync("header-open-order", async () => await OpenOrderRibbonController.OpenHeaderOrderAsync(this, parameter));
    }

    private async void
        ExecuteNewCustomer(
            object?
                parameter)
    {
        await TrackUiActionAsync("new-customer", () => CreateInCurrentWorkingScreenAsync("new-customer", "Create New Customer"));
    }

    bool
        CanExecuteOpenCashDrawer(
            object?
                parameter)
    {
        return CashDrawerController.CanOpenCashDrawerFromHeader(this);
    }

    bool
        CanExecuteCustomSticker(
            object?
                parameter)
    {
        return CashDrawerController.CanOpenCustomStickerFromHeader(this);
    }

    void
        ExecuteStickerInterval(
            object?
                parameter)
    {
        TrackUiAction("sticker-interval", () => { StickerPrintingController.SelectStickerInterval(this, parameter); });
    }

    void
        ExecuteStickerCancel(
            object?
                parameter)
    {
        TrackUiAction("sticker-cancel", () => { StickerPrintingController.CloseStickerIntervalOverlay(this, true); });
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

    void
        ExecuteStickerTemplateVariable(
            object?
                parameter)
    {
        TrackUiAction("sticker-template-variable", () => { PrinterSettingsController.InsertStickerVariable(this, parameter); });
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

    bool
        CanExecuteInvoicePayment(
            object?
                parameter)
    {
        return CanUseInvoicePaymentAction();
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

    bool
        CanExecuteInvoiceQuote(
            object?
                parameter)
    {
        return CanUseInvoiceQuoteAction();
    }

    bool
        CanExecuteQuoteWithLines(
            object?
                parameter)
    {
        // Quoting with lines needs a quote-editing screen and at least one invoice line.
        return IsQuoteEditingScreen() && InvoiceLines.Count > 0;
    }

    private async void
        ExecutePaymentPad(
            object?
                parameter)
    {
        await TrackUiActionAsync(UiActionTelemetryCoordinator.PaymentPadAction(parameter), () => PaymentEntryController.OnPaymentPadAsync(this, parameter));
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
        ExecuteCloseBroadcast(
            object?
                parameter)
    {
        await StationBroadcastController.CloseStationBroadcastAsync(this);
    }

    void
        ExecuteOrderCashierSelect(
            object?
                parameter)
    {
        TrackUiAction("order-cashier-select", () => { PaymentEntryController.SelectOrderStaff(this, parameter, true); });
    }

    void
        ExecuteOrderPitSelect(
            object?
                parameter)
    {
        TrackUiAction("order-pit-select", () => { PaymentEntryController.SelectOrderStaff(this, parameter, false); });
    }

    private async void
        ExecuteApplyTaxLines(
            object?
                parameter)
    {
        // A null parameter passes a null tax selection rather than an empty string.
        await TrackUiActionAsync("apply-tax-lines", async () => await ApplyEstimateTaxAsync(parameter?.ToString()));
    }

    void
        ExecuteDiscount(
            object?
                parameter)
    {
        TrackUiAction("discount", () => { InvoiceMutationsController.ToggleDiscountOrCoupon(this, parameter); });
    }

    bool
        CanExecuteDiscount(
            object?
                parameter)
    {
        return CanUseInvoiceDiscountAction();
    }

    /// <summary>
    /// Coupons and discounts are enabled under the same rule.
    /// </summary>
    bool
        CanExecuteCoupon(
            object?
                parameter)
    {
        return CanUseInvoiceDiscountAction();
    }

    private async void
        ExecuteCoupon(
            object?
                parameter)
    {
        await TrackUiActionAsync("coupon", ApplyCouponAsync);
    }

    bool
        CanExecuteRemoveDiscount(
            object?
                parameter)
    {
        return CanRemoveInvoiceDiscountAction();
    }

    bool
        CanExecuteOneScreenCustomerInfo(
            object?
                parameter)
    {
        return OneScreenCustomerFleetController.HasInvoiceCustomerInfo(this) || CanEditOneScreenOrderContext();
    }

    private async void
        ExecuteOneScreenSale(
            object?
                parameter)
    {
        await TrackUiActionAsync("one-screen-sale", ChangeModelSaleUnitAsync);
    }

    bool
        CanExecuteOneScreenSale(
            object?
                parameter)
    {
        return CanEditOneScreenOrderContext();
    }

    private async void
        ExecuteOneScreenOil(
            object?
                parameter)
    {
        await TrackUiActionAsync("one-screen-oil", SelectOilForOneScreenOrderAsync);
    }

    void
        ExecuteAutoDataPreviewBay(
            object?
                parameter)
    {
        TrackUiAction("ad-preview-bay", () => { AutoDataCustomerBayController.SelectAutoDataPreviewBay(this, parameter); });
    }

    private async void
        ExecuteAutoDataPreviewBookingTime(
            object?
                parameter)
    {
        await TrackUiActionAsync("ad-preview-booking-time", () => SelectAutoDataPreviewBookingTimeAsync(parameter));
    }

    void
        ExecuteAutoDataPreviewServiceAdd(
            object?
                parameter)
    {
        TrackUiAction("ad-preview-service-add", () => { AutoDataServicesController.AddAutoDataPreviewService(this, parameter?.ToString()); });
    }

    void
        ExecuteAutoDataPreviewVehicleSelect(
            object?
                parameter)
    {
        TrackUiAction("ad-preview-vehicle-select", () => { AutoDataCustomerBayController.SelectAutoDataPreviewVehicle(this, parameter); });
    }

    void
        ExecuteAutoDataPreviewCustomerSelect(
            object?
                parameter)
    {
        TrackUiAction("ad-preview-customer-select", () => { AutoDataCustomerBayController.SelectAutoDataPreviewCustomer(this, parameter); });
    }

    void
        ExecuteAutoDataPreviewUpperTech(
            object?
                parameter)
    {
        TrackUiAction("ad-preview-upper-tech", () => { AutoDataCustomerBayController.SelectAutoDataPreviewTech(this, parameter, true); });
    }

    void
        ExecuteAutoDataPreviewLowerTech(
            object?
                parameter)
    {
        TrackUiAction("ad-preview-lower-tech", () => { AutoDataCustomerBayController.SelectAutoDataPreviewTech(this, parameter, false); });
    }

    void
        ExecuteAutoDataPreviewLineEdit(
            object?
                parameter)
    {
        TrackUiAction("ad-preview-line-edit", () => { AutoDataServicesController.ShowAutoDataPreviewLineOverlay(this, parameter, false); });
    }

    void
        ExecuteAutoDataPreviewLineManage(
            object?
                parameter)
    {
        TrackUiAction("ad-preview-line-manage", () => { AutoDataServicesController.ShowAutoDataPreviewLineOverlay(this, parameter, true); });
    }

    void
        ExecuteAutoDataPreviewDiscountMode(
            object?
                parameter)
    {
        TrackUiAction("ad-preview-discount-mode", () => { AutoDataPreviewController.SetAutoDataPreviewAdjustmentMode(this, true, parameter); });
    }

    void
        ExecuteAutoDataPreviewCouponMode(
            object?
                parameter)
    {
        TrackUiAction("ad-preview-coupon-mode", () => { AutoDataPreviewController.SetAutoDataPreviewAdjustmentMode(this, false, parameter); });
    }

    void
        ExecuteAutoDataPreviewEnhancedServiceSelect(
            object?
                parameter)
    {
        TrackUiAction("ad-preview-enhanced-service-select", () => { AutoDataServicesController.SelectAutoDataPreviewEnhancedService(this, parameter); });
    }

    async void
        ExecuteSaveAutoDataService(
            object?
                parameter)
    {
        await SaveAutoDataServiceAsync(parameter?.ToString());
    }

    void
        ExecuteAutoDataPreviewPaymentMethod(
            object?
                parameter)
    {
        TrackUiAction("ad-preview-payment-method", () => { AutoDataPreviewController.SelectAutoDataPreviewPaymentMethod(this, parameter); });
    }

    void
        ExecuteAutoDataPreviewPaymentPad(
            object?
                parameter)
    {
        TrackUiAction("ad-preview-payment-pad", () => { AutoDataPreviewController.OnAutoDataPreviewPaymentPad(this, parameter); });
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

    bool
        CanExecuteUpdateVehicleFromDetail(
            object?
                parameter)
    {
        return selectedVehicle is not null && CanEditOneScreenOrderContext();
    }

    private async void
        ExecuteUpdateVehicleFlexInline(
            object?
                parameter)
    {
        await UpdateSelectedVehicleFlexInlineAsync();
    }

    bool
        CanExecuteUpdateVehicleFlexInline(
            object?
                parameter)
    {
        // Only a stored vehicle with a positive Id can be updated inline. A vehicle that has not
        // been saved yet keeps this command disabled.
        return selectedVehicle is not null && selectedVehicle.Id > 0 && CanEditOneScreenOrderContext();
    }
}
