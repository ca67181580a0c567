/*
 * Wires this partial of the main window's UI commands to static controller classes. Each click
 * handler passes `this`, and sometimes the command parameter, to a controller, and usually wraps
 * the call in TrackUiAction or TrackUiActionAsync under a fixed kebab-case action name. Each
 * paired Can* predicate decides whether its command is enabled by reading shared window state:
 * currentScreen, the api client's authentication flag, selectedVehicle and a few feature flags.
 * The small accessor methods expose private fields such as api, currentScreen and isBusy under
 * several names, and the static brushes and defaults supply shared styling and choices for the
 * auto-data preview and oil selection.
 */
using System.IO.Pipes;
using System.Windows.Controls;
using System.Windows.Media;
using MelreVo.Models;
using MelreVo.Services;

namespace MelreVo;

public partial class MainWindow : BrimeVanWindow
{
    /// <summary>
    /// Four default oil-choice labels. Being static, the array is shared by every MainWindow
    /// instance rather than copied per window.
    /// </summary>
    internal static readonly string[] DefaultOilChoiceTypes = ["Conventional", "Synthetic Blend", "Full Synthetic", "High Mileage"];

    /// <summary>
    /// A const, so its zero value is compiled into every place that reads it; changing it requires
    /// rebuilding the code that uses it, not just this file.
    /// </summary>
    internal const decimal AutoDataPreviewTaxRate = 0m;

    /// <summary>
    /// Preview mode buttons use a selected brush set (background, foreground, border) and an
    /// inactive brush set. The selected set is built from fixed RGB values, apart from the
    /// predefined white foreground.
    /// </summary>
    internal static readonly Brush AutoDataPreviewModeSelectedBackground = new SolidColorBrush(Color.FromRgb(13, 148, 136));
    internal static readonly Brush AutoDataPreviewModeSelectedForeground = Brushes.White;
    internal static readonly Brush AutoDataPreviewModeSelectedBorderBrush = new SolidColorBrush(Color.FromRgb(15, 118, 110));
    internal static readonly Brush AutoDataPreviewModeInactiveBackground = new SolidColorBrush(Color.FromRgb(241, 245, 249));
    internal static readonly Brush AutoDataPreviewModeInactiveForeground = new SolidColorBrush(Color.FromRgb(71, 85, 105));
    internal static readonly Brush AutoDataPreviewModeInactiveBorderBrush = new SolidColorBrush(Color.FromRgb(203, 213, 225));
    /// <summary>
    /// The enhanced indicator has on and off background/foreground pairs. Like the other brushes,
    /// they are static, so every window uses the same brush instances.
    /// </summary>
    internal static readonly Brush AutoDataPreviewEnhancedOnBackground = new SolidColorBrush(Color.FromRgb(230, 247, 237));
    internal static readonly Brush AutoDataPreviewEnhancedOnForeground = new SolidColorBrush(Color.FromRgb(13, 122, 69));
    internal static readonly Brush AutoDataPreviewEnhancedOffBackground = new SolidColorBrush(Color.FromRgb(253, 236, 235));
    internal static readonly Brush AutoDataPreviewEnhancedOffForeground = new SolidColorBrush(Color.FromRgb(224, 72, 63));

    /// <summary>
    /// These one-line accessors return the backing fields directly. All the *Api() variants below
    /// return the same api field, so they always share one client; reassigning api changes what
    /// every one of them returns.
    /// </summary>
    private UpdateService UpdateService() => updateService;
    private ITechApiClient TechApi() => api;
    private string CurrentScreen() => currentScreen;
    private bool IsBusy() => isBusy;
    private void SetFooterRight(string value) => FooterRight = value;

    /// <summary>
    /// Delegates to LoginStartupController with this window and three false flags. What those flags
    /// mean is defined by that controller's WithBusyAsync parameters.
    /// </summary>
    private System.Threading.Tasks.Task WithBusyAsync(string text, Func<System.Threading.Tasks.Task> work)
        => LoginStartupController.WithBusyAsync(this, text, work, false, false, false);

    private string AppVersionText() => appVersionText;
    private ITechApiClient CustomerApi() => api;
    private ITechApiClient VehicleApi() => api;
    private ITechApiClient PartsApi() => api;
    private ITechApiClient ServicesApi() => api;
    private ITechApiClient TimeApi() => api;
    private ITechApiClient OrderApi() => api;
    private ITechApiClient InvoiceApi() => api;
    private ITechApiClient CashierApi() => api;
    private ITechApiClient HeaderApi() => api;
    private string CurrentScreenForF1() => currentScreen;
    private ITechApiClient SocketApi() => api;

    /// <summary>
    /// Builds a new context on each call, so it reflects the current business, location, user and
    /// connection values at call time. A station name that is null, empty or whitespace falls back
    /// to Environment.MachineName; for example, a StationName of "  " yields the machine's name.
    /// </summary>
    private Tools.ReleaseSupportContext ReleaseSupportContext() => new(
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
        ConnectionStatusText);

    /// <summary>
    /// Awaits the local store's device-identity call with the caller's cancellation token and
    /// returns only its DeviceId.
    /// </summary>
    private async Task<string> GetLocalDeviceIdAsync(CancellationToken cancellationToken)
        => (await localStore.GetOrCreateDeviceIdentityAsync(cancellationToken)).DeviceId;

    /// <summary>
    /// Timer-driven refresh; userInitiated: false lets the controller tell it apart from a refresh
    /// the user asked for.
    /// </summary>
    private async void AutoDataTimer_Tick(object? sender, EventArgs e)
        => await WindowEventsController.RefreshF1DailySummaryAsync(this, userInitiated: false);

    /// <summary>
    /// Runs on each timing-clock tick so the active order's timing bindings are recomputed by the
    /// controller.
    /// </summary>
    private void TimingClockTimer_OnTick(object? sender, EventArgs e)
        => VehicleNotesTimingController.RefreshActiveOrderTimingBindings(this);

    private ITechApiClient LoginApi() => api;

    private string GetCurrentScreen() => currentScreen;

    private ITechApiClient RefreshApi() => api;

    private string GetCurrentScreenForN1() => currentScreen;

    private async void DispatchCard_Click(object parameter)
    {
        // The telemetry action name comes from CardTelemetryAction(parameter), so each card can
        // report under its own name, while the selection itself goes through CardActionController.
        await TrackUiActionAsync(CardTelemetryAction(parameter), async () => await CardActionController.OnCardSelectedAsync(this, parameter));
    }

    private void OilWeatherNormal_Click(object parameter)
        => TrackUiAction("oil-weather-normal", () => ServiceNavigationController.SetOilWeatherMode(this, false));

    /// <summary>
    /// Normal weather mode can only be selected on the "oil-viscosity" screen.
    /// </summary>
    private bool CanSelectOilNormal(object sender)
        => currentScreen == "oil-viscosity";

    private void OilWeatherExtreme_Click(object parameter)
        => TrackUiAction("oil-weather-extreme", () => ServiceNavigationController.SetOilWeatherMode(this, true));

    /// <summary>
    /// Extreme mode also needs more than one normalized viscosity. With a single viscosity, Count
    /// is 1 and the button stays disabled.
    /// </summary>
    private bool CanSelectOilExtreme(object sender)
        => currentScreen == "oil-viscosity" && ServiceNavigationController.NormalizedOilSpecViscosities(this).Count > 1;

    private bool CanGoBack(object sender)
        => CanNavigateBack();

    /// <summary>
    /// All four conditions must hold: api is non-null, the session is authenticated, the screen is
    /// neither "login" nor "splash", and it is not a first-setup screen.
    /// </summary>
    private bool CanLogoutFromBottomBar(object sender)
        => api != null && api.IsAuthenticated && currentScreen is not "login" and not "splash" && !AuthenticationController.IsFirstSetupScreen(this);

    /// <summary>
    /// ignoreBusy: true lets logout run while another action holds the busy state, and
    /// keepExistingFooterMessage keeps the current footer text. suppressSudsBackupPrompt is passed
    /// as true.
    /// </summary>
    private async void BottomBarLogout_Click(object parameter)
        => await TrackUiActionAsync("header-logout", () => AuthenticationController.LogoutAsync(this, suppressSudsBackupPrompt: true), ignoreBusy: true, keepExistingFooterMessage: true);

    /// <summary>
    /// Closing the store is blocked while isManualSyncing is set, even when the user is
    /// authenticated.
    /// </summary>
    private bool CanCloseStoreFromBottomBar(object sender)
        => api != null && api.IsAuthenticated && !isManualSyncing;

    private void BottomBarSupport_Click(object parameter)
        => TrackUiAction("support-call", OpenSupportPhone);

    /// <summary>
    /// Enabled only when supportPhone holds non-whitespace text.
    /// </summary>
    private bool CanCallSupport(object sender)
        => !string.IsNullOrWhiteSpace(supportPhone);

    private async void LoginButton_Click(object parameter)
        => await TrackUiActionAsync("login", async () => await AuthenticationController.LoginAsync(this, false));

    /// <summary>
    /// On the "open" screen the ribbon is usable only when oneScreenOrderEnabled is set. On any
    /// other screen past login, splash and first setup, authentication alone is enough.
    /// </summary>
    private bool CanUseOrdersRibbon(object sender)
        => api != null && api.IsAuthenticated && currentScreen is not "login" and not "splash" && (currentScreen != "open" || oneScreenOrderEnabled) && !AuthenticationController.IsFirstSetupScreen(this);

    /// <summary>
    /// F9 through F12 each open an order list (store open orders, the user's open orders, history,
    /// today's orders), each under its own action name.
    /// </summary>
    private async void F9_Click(object parameter)
        => await TrackUiActionAsync("open-order-all", () => AuthenticationController.ShowStoreOpenOrdersAsync(this));

    private async void F10_Click(object parameter)
        => await TrackUiActionAsync("open-order-mine", () => AuthenticationController.ShowOpenOrdersAsync(this));

    private async void F11_Click(object parameter)
        => await TrackUiActionAsync("history", () => AuthenticationController.ShowOrderHistoryAsync(this));

    private async void F12_Click(object parameter)
        => await TrackUiActionAsync("today-orders", () => AuthenticationController.ShowTodayOrdersAsync(this));

    /// <summary>
    /// Previous and next share one predicate; only the direction argument differs (-1 and +1).
    /// </summary>
    private bool CanNavigateOpenOrderPrevious(object sender)
        => OpenOrderRibbonController.CanNavigateBetweenOpenOrders(this);

    private async void OpenOrderPrevious_Click(object parameter)
        => await TrackUiActionAsync("open-order-previous", () => OpenOrderRibbonController.NavigateOpenOrderAsync(this, -1));

    private bool CanNavigateOpenOrderNext(object sender)
        => OpenOrderRibbonController.CanNavigateBetweenOpenOrders(this);

    private async void OpenOrderNext_Click(object parameter)
        => await TrackUiActionAsync("open-order-next", () => OpenOrderRibbonController.NavigateOpenOrderAsync(this, 1));

    private async void HeaderOpenOrder_Click(object parameter)
        => await TrackUiActionAsync("header-open-order", () => OpenOrderRibbonController.OpenHeaderOrderAsync(this, parameter));

    private async void OrderOutParts_Click(object parameter)
    {
        // When the automatch mode is anything other than Apply, the out-of-stock screen opens
        // directly and the method returns. Only in Apply mode does the call go through
        // TrackUiActionAsync and AuthenticationController.
        if (PrintFormController.SelectedAutoDataAutomatchMode(customerBlueListSelectionMode) != AutoDataAutomatchMode.Apply)
        {
            await OrderPartsVehicleNotesController.OpenOutOfStockOrderPartsScreenAsync(this);
            return;
        }

        await TrackUiActionAsync("order-out-parts", () => AuthenticationController.OpenOutOfStockOrderPartsAsync(this));
    }

    private bool CanOpenCashDrawerFromHeader(object sender)
        => CashDrawerController.CanOpenCashDrawerFromHeader(this);

    private bool CanOpenCustomStickerFromHeader(object sender)
        => CashDrawerController.CanOpenCustomStickerFromHeader(this);

    private void StickerInterval_Click(object parameter)
        => TrackUiAction("sticker-interval", () => StickerPrintingController.SelectStickerInterval(this, parameter));

    private void StickerCustomCancel_Click(object parameter)
        => TrackUiAction("sticker-cancel", () => StickerPrintingController.CloseStickerIntervalOverlay(this, restorePreviousScreen: true));

    /// <summary>
    /// Passed as a method group, so the wrapper invokes PrintCustomStickerToKioskAsync without a
    /// window argument, unlike the lambdas around it.
    /// </summary>
    private async void StickerCustomPrint_Click(object parameter)
        => await TrackUiActionAsync("sticker-custom-print", StickerPrintingController.PrintCustomStickerToKioskAsync);

    private async void StickerTemplateSave_Click(object parameter)
        => await TrackUiActionAsync("sticker-template-save", () => PrinterSettingsController.SaveStickerTemplateSettingsAsync(this));

    private async void StickerTemplateReset_Click(object parameter)
        => await TrackUiActionAsync("sticker-template-reset", () => PrinterSettingsController.ResetStickerTemplateSettingsAsync(this));

    private void StickerTemplateVariable_Click(object parameter)
        => TrackUiAction("sticker-template-variable", () => PrinterSettingsController.InsertStickerVariable(this, parameter));

    private async void InvoicePaymentOption_Click(object parameter)
        => await TrackUiActionAsync("open-payment-options", () => PaymentEntryController.ToggleOpenOrderPaymentOptionsTrayAsync(this));

    private bool CanUsePaymentRibbon(object sender)
        => CanUseInvoicePaymentAction();

    private async void InvoiceQuote_Click(object parameter)
        => await TrackUiActionAsync("quote-start", () => PaymentEntryController.ToggleInvoiceQuoteAsync(this));

    private bool CanUseQuoteRibbon(object sender)
        => CanUseInvoiceQuoteAction();

    /// <summary>
    /// Quote printing needs a quote-editing screen and at least one invoice line; with zero lines
    /// it stays disabled.
    /// </summary>
    private bool CanPrintQuoteRibbon(object sender)
        => IsQuoteEditingScreen() && InvoiceLines.Count > 0;

    private async void PaymentPad_Click(object parameter)
        => await TrackUiActionAsync("payment-pad", () => PaymentEntryController.OnPaymentPadAsync(this, parameter));

    private async void OrderFooterPromptOverlay_BackdropClick(object parameter)
    {
        // The property pattern also rejects a null overlay, so a backdrop click does nothing
        // unless an overlay exists with CloseOnBackdrop true.
        if (footerPromptOverlay is not { CloseOnBackdrop: true })
            return;

        await TrackUiActionAsync("order-footer-prompt-close", PaymentEntryController.CloseOrderFooterPromptAsync, ignoreBusy: true);
    }

    /// <summary>
    /// Cashier and pit selection share SelectOrderStaff; the cashier flag picks which staff slot
    /// the parameter fills.
    /// </summary>
    private void OrderCashierSelect_Click(object parameter)
        => TrackUiAction("order-cashier-select", () => PaymentEntryController.SelectOrderStaff(this, parameter, cashier: true));

    private void OrderPitSelect_Click(object parameter)
        => TrackUiAction("order-pit-select", () => PaymentEntryController.SelectOrderStaff(this, parameter, cashier: false));

    private async void OpenOrderAddFees_Click(object parameter)
        => await TrackUiActionAsync("order-add-fees", () => PaymentEntryController.OpenOrderFeesPromptAsync(this));

    /// <summary>
    /// One handler toggles both discount and coupon based on the parameter. CanUseDiscount and
    /// CanUseCoupon below share a single predicate.
    /// </summary>
    private void Discount_Click(object parameter)
        => TrackUiAction("discount", () => InvoiceMutationsController.ToggleDiscountOrCoupon(this, parameter));

    private bool CanUseDiscount(object sender)
        => CanUseInvoiceDiscountAction();

    private bool CanUseCoupon(object sender)
        => CanUseInvoiceDiscountAction();

    private async void RemoveDiscount_Click(object parameter)
        => await TrackUiActionAsync("remove-discount-coupon", InvoiceMutationsController.RemoveAppliedDiscountAndCouponAsync);

    private bool CanUseRemoveDiscount(object sender)
        => CanRemoveInvoiceDiscountAction();

    /// <summary>
    /// Broader than mileage editing: having customer info on the invoice is enough even when the
    /// one-screen context can't be edited.
    /// </summary>
    private bool CanChangeVehicle(object sender)
        => OneScreenCustomerFleetController.HasInvoiceCustomerInfo(this) || CanEditOneScreenOrderContext();

    private async void ChangeMileage_Click(object parameter)
        => await TrackUiActionAsync("one-screen-edit-mileage", () => OneScreenCustomerFleetController.EditOneScreenMileageAsync(this));

    private bool CanChangeMileage(object sender)
        => CanEditOneScreenOrderContext();

    private async void ChangeOilChoice_Click(object parameter)
        => await TrackUiActionAsync("one-screen-edit-oil", () => OneScreenCustomerFleetController.EditOneScreenOilChoiceAsync(this));

    private void AutoDataPreviewBay_Click(object parameter)
        => TrackUiAction("ad-preview-bay", () => AutoDataCustomerBayController.SelectAutoDataPreviewBay(this, parameter));

    private async void AutoDataPreviewSearch_Click(object parameter)
        => await TrackUiActionAsync("ad-preview-search", () => AutoDataPreviewController.RefreshAutoDataPreviewOrderAsync(this));

    /// <summary>
    /// A null parameter stays null through ?.ToString() instead of throwing.
    /// </summary>
    private void AutoDataPreviewServiceAdd_Click(object parameter)
        => TrackUiAction("ad-preview-service-add", () => AutoDataServicesController.AddAutoDataPreviewService(this, parameter?.ToString()));

    private void AutoDataPreviewVehicle_Click(object parameter)
        => TrackUiAction("ad-preview-vehicle-select", () => AutoDataCustomerBayController.SelectAutoDataPreviewVehicle(this, parameter));

    /// <summary>
    /// The new-customer button routes to HandleCollisionArrivalManualEntryAsync; parameter is not
    /// used.
    /// </summary>
    private async void AutoDataPreviewCustomerNew_Click(object parameter)
        => await TrackUiActionAsync("ad-preview-customer-new", () => HandleCollisionArrivalManualEntryAsync());

    private void AutoDataPreviewCustomer_Click(object parameter)
        => TrackUiAction("ad-preview-customer-select", () => AutoDataCustomerBayController.SelectAutoDataPreviewCustomer(this, parameter));

    /// <summary>
    /// Upper and lower tech buttons differ only in the useUpperTech flag.
    /// </summary>
    private void AutoDataPreviewUpperTech_Click(object parameter)
        => TrackUiAction("ad-preview-upper-tech", () => AutoDataCustomerBayController.SelectAutoDataPreviewTech(this, parameter, useUpperTech: true));

    private void AutoDataPreviewLowerTech_Click(object parameter)
        => TrackUiAction("ad-preview-lower-tech", () => AutoDataCustomerBayController.SelectAutoDataPreviewTech(this, parameter, useUpperTech: false));

    /// <summary>
    /// Edit and manage open the same line overlay; the manage flag selects the overlay's mode.
    /// </summary>
    private void AutoDataPreviewLineEdit_Click(object parameter)
        => TrackUiAction("ad-preview-line-edit", () => AutoDataServicesController.ShowAutoDataPreviewLineOverlay(this, parameter, manage: false));

    private void AutoDataPreviewLineManage_Click(object parameter)
        => TrackUiAction("ad-preview-line-manage", () => AutoDataServicesController.ShowAutoDataPreviewLineOverlay(this, parameter, manage: true));

    /// <summary>
    /// Discount and coupon modes share SetAutoDataPreviewAdjustmentMode; discount: false selects
    /// coupon.
    /// </summary>
    private void AutoDataPreviewDiscountMode_Click(object parameter)
        => TrackUiAction("ad-preview-discount-mode", () => AutoDataPreviewController.SetAutoDataPreviewAdjustmentMode(this, discount: true, parameter));

    private void AutoDataPreviewCouponMode_Click(object parameter)
        => TrackUiAction("ad-preview-coupon-mode", () => AutoDataPreviewController.SetAutoDataPreviewAdjustmentMode(this, discount: false, parameter));

    private void AutoDataPreviewEnhancedServiceSelect_Click(object parameter)
        => TrackUiAction("ad-preview-enhanced-service-select", () => AutoDataServicesController.SelectAutoDataPreviewEnhancedService(this, parameter));

    /// <summary>
    /// ignoreBusy: true lets the cash drawer open even while another action holds the busy state.
    /// </summary>
    private async void AutoDataPreviewDrawerOpen_Click(object parameter)
        => await TrackUiActionAsync("ad-preview-drawer-open", () => CashDrawerController.OpenAutoDataPreviewCashDrawerAsync(this), ignoreBusy: true);

    private void AutoDataPreviewPaymentMethod_Click(object parameter)
        => TrackUiAction("ad-preview-payment-method", () => AutoDataPreviewController.SelectAutoDataPreviewPaymentMethod(this, parameter));

    private void AutoDataPreviewPaymentPad_Click(object parameter)
        => TrackUiAction("ad-preview-payment-pad", () => AutoDataPreviewController.OnAutoDataPreviewPaymentPad(this, parameter));

    /// <summary>
    /// Automatch controls need a selected vehicle in addition to an editable one-screen context.
    /// </summary>
    private bool CanUseOneScreenAutoMatchControls(object sender)
        => selectedVehicle != null && CanEditOneScreenOrderContext();

    /// <summary>
    /// Calls the controller directly and skips the TrackUiActionAsync wrapper that the other
    /// handlers use.
    /// </summary>
    private async void OneScreenMoreOptions_Click(object parameter)
        => await AutoDataServicesController.ShowAutoDataPreviewServiceOverlayAsync(this);

    private bool CanUseOneScreenMoreOptionsTrigger(object sender)
    {
        // Copies the field to a local once, so the null check and the Id test read the same
        // reference. A null vehicle or an Id of 0 both return false.
        VehicleSummary? vehicle = selectedVehicle;
        return vehicle is { Id: > 0 } && CanEditOneScreenOrderContext();
    }

    /// <summary>
    /// Calls the feedback controller with no window argument; the parameter is ignored.
    /// </summary>
    private async void OpenCheckIntakeAssistantFromCustomerWindow(object parameter)
        => await FeedbackController.OpenCheckIntakeAssistantAsync();
}
