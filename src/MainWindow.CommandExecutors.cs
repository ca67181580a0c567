/*
 * Holds the command plumbing for the main window: execute and can-execute handlers that WPF
 * commands call, plus small accessors that hand window state (api, currentScreen, isBusy,
 * updateService) to static controller classes. Most execute handlers pass a fixed action key and a
 * delegate that calls a controller with this window to TrackUiAction or TrackUiActionAsync. The
 * can-execute predicates decide from the current screen string, the authentication state of api,
 * and controller checks. Static defaults for oil type choices and brushes for the auto data
 * preview are also declared here.
 */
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
    /// The four default oil type labels in display order; being static, every window instance
    /// shares the same array.
    /// </summary>
    internal static readonly string[] DefaultOilChoiceTypes =
    {
        "Conventional",
        "Synthetic Blend",
        "Full Synthetic",
        "High Mileage"
    };
    /// <summary>
    /// Fixed at zero for every instance; static readonly, so it cannot be reassigned after type
    /// initialization.
    /// </summary>
    internal static readonly decimal AutoDataPreviewTaxRate = 0m;
    /// <summary>
    /// Brush sets for the preview mode buttons: a background, foreground and border for the
    /// selected state, then a matching set for the inactive state. They are created once and shared
    /// by all windows.
    /// </summary>
    internal static readonly Brush AutoDataPreviewModeSelectedBackground = new SolidColorBrush(MediaColor.FromRgb(13, 148, 136));
    internal static readonly Brush AutoDataPreviewModeSelectedForeground = MediaBrushes.White;
    internal static readonly Brush AutoDataPreviewModeSelectedBorderBrush = new SolidColorBrush(MediaColor.FromRgb(15, 118, 110));
    internal static readonly Brush AutoDataPreviewModeInactiveBackground = new SolidColorBrush(MediaColor.FromRgb(241, 245, 249));
    internal static readonly Brush AutoDataPreviewModeInactiveForeground = new SolidColorBrush(MediaColor.FromRgb(71, 85, 105));
    internal static readonly Brush AutoDataPreviewModeInactiveBorderBrush = new SolidColorBrush(MediaColor.FromRgb(203, 213, 225));
    /// <summary>
    /// Background and foreground pairs for the enhanced indicator, one pair for on and one for off.
    /// </summary>
    internal static readonly Brush AutoDataPreviewEnhancedOnBackground = new SolidColorBrush(MediaColor.FromRgb(230, 247, 237));
    internal static readonly Brush AutoDataPreviewEnhancedOnForeground = new SolidColorBrush(MediaColor.FromRgb(13, 122, 69));
    internal static readonly Brush AutoDataPreviewEnhancedOffBackground = new SolidColorBrush(MediaColor.FromRgb(253, 236, 235));
    internal static readonly Brush AutoDataPreviewEnhancedOffForeground = new SolidColorBrush(MediaColor.FromRgb(224, 72, 63));

    /// <summary>
    /// The startup accessors return the window's fields as they are at call time, so a caller sees
    /// the live instance rather than a snapshot taken earlier.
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

    /// <summary>
    /// Forwards to LoginStartupController.WithBusyAsync; the three trailing false arguments are the
    /// same for every startup caller.
    /// </summary>
    Task
        RunBusyForStartupAsync(string
            text,
        Func<
            Task>
            work)
    {
        return LoginStartupController.WithBusyAsync(this, text, work, false, false, false);
    }

    string
        GetAppVersionTextForStartup()
    {
        return appVersionText;
    }

    /// <summary>
    /// Each coordinator has its own accessor, but all of them return the same api field, so they
    /// observe the same client and a null api reaches all of them alike.
    /// </summary>
    ITechApiClient
        GetApiForFinancialCoordinator()
    {
        return api;
    }

    ITechApiClient
        GetApiForCustomerVehicleCoordinator()
    {
        return api;
    }

    ITechApiClient
        GetApiForNativeSyncCoordinator()
    {
        return api;
    }

    ITechApiClient
        GetApiForStoreShiftCoordinator()
    {
        return api;
    }

    ITechApiClient
        GetApiForLoginAttemptCoordinator()
    {
        return api;
    }

    ITechApiClient
        GetApiForPaymentSetupCoordinator()
    {
        return api;
    }

    ITechApiClient
        GetApiForVehicleInvoiceCleanupCoordinator()
    {
        return api;
    }

    ITechApiClient
        GetApiForCacheMaintenanceCoordinator()
    {
        return api;
    }

    ITechApiClient
        GetApiForReleaseInformation()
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

    /// <summary>
    /// Builds a new context from the current location, user and connection fields on every call.
    /// The station name falls back to Environment.MachineName when settings.StationName is null,
    /// empty or whitespace; for example, a value of "  " reports the machine name instead.
    /// </summary>
    ReleaseSupportContext
        BuildReleaseSupportContext()
    {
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
    /// Passes the cancellation token through to the local store and returns only the DeviceId of
    /// the identity that comes back.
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
    /// An async void handler, so the timer does not wait for the refresh. An exception from the
    /// awaited call is raised on the dispatcher context rather than returned to the timer. The
    /// false argument is fixed for timer-driven refreshes.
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

    /// <summary>
    /// Runs synchronously on each tick and only rebinds the timing values of the active order.
    /// </summary>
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
        GetApiForUiActionTelemetry()
    {
        return api;
    }

    string
        GetCurrentScreenForUiActionTelemetry()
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

    /// <summary>
    /// The telemetry key comes from CardTelemetryAction(parameter), so different cards can be
    /// tracked under different keys.
    /// </summary>
    async void
        ExecuteCardSelected(
            object?
                parameter)
    {
        await TrackUiActionAsync(CardTelemetryAction(parameter), async () => await CardActionController.OnCardSelectedAsync(this, parameter));
    }

    void
        ExecuteOilWeatherNormal(
            object?
                parameter)
    {
        TrackUiAction("oil-weather-normal", () => { ServiceNavigationController.SetOilWeatherMode(this, false); });
    }

    /// <summary>
    /// Uses an exact, case-sensitive match on the screen key; on any other screen the command is
    /// disabled.
    /// </summary>
    bool
        CanExecuteOilWeatherNormal(
            object?
                parameter)
    {
        return currentScreen == "oil-viscosity";
    }

    void
        ExecuteOilWeatherExtreme(
            object?
                parameter)
    {
        TrackUiAction("oil-weather-extreme", () => { ServiceNavigationController.SetOilWeatherMode(this, true); });
    }

    /// <summary>
    /// Extreme mode also needs more than one normalized viscosity. A count of 1 gives false and a
    /// count of 2 gives true, so with a single viscosity only the normal mode is available.
    /// </summary>
    bool
        CanExecuteOilWeatherExtreme(
            object?
                parameter)
    {
        return currentScreen == "oil-viscosity" && ServiceNavigationController.NormalizedOilSpecViscosities(this).Count > 1;
    }

    bool
        CanExecuteNavigateBack(
            object?
                parameter)
    {
        return CanNavigateBack();
    }

    /// <summary>
    /// The null check on api comes first, so short-circuiting stops IsAuthenticated from being read
    /// on a null client. The login and splash screens and any first-setup screen all disable
    /// navigation, even when the user is authenticated.
    /// </summary>
    bool
        CanExecuteAuthenticatedNavigation(
            object?
                parameter)
    {
        return
            api is not null &&
            api.IsAuthenticated &&
            currentScreen != "login" &&
            currentScreen != "splash" &&
            !AuthenticationController.IsFirstSetupScreen(this);
    }

    /// <summary>
    /// Returns false while isManualSyncing is set, so the bound command stays disabled until that
    /// flag clears.
    /// </summary>
    bool
        CanExecuteManualSync(
            object?
                parameter)
    {
        return api is not null && api.IsAuthenticated && !isManualSyncing;
    }

    void
        ExecuteSupportCall(
            object?
                parameter)
    {
        // Passes OpenSupportPhone as a method group instead of wrapping it in a lambda.
        TrackUiAction("support-call", OpenSupportPhone);
    }

    /// <summary>
    /// A null, empty or whitespace-only support phone disables the command.
    /// </summary>
    bool
        CanExecuteSupportCall(
            object?
                parameter)
    {
        return !string.IsNullOrWhiteSpace(supportPhone);
    }

    private async void
        ExecuteLogin(
            object?
                parameter)
    {
        await TrackUiActionAsync("login", async () => await AuthenticationController.LoginAsync(this, false));
    }

    /// <summary>
    /// Uses the same gates as authenticated navigation, with one more rule for the "open" screen:
    /// there the command is allowed only when oneScreenOrderEnabled is true. For example,
    /// currentScreen "open" with the flag off gives false, while any other screen ignores the flag.
    /// </summary>
    bool
        CanExecuteOneScreenOrder(
            object?
                parameter)
    {
        return
            api is not null &&
            api.IsAuthenticated &&
            currentScreen != "login" &&
            currentScreen != "splash" &&
            (currentScreen != "open" || oneScreenOrderEnabled) &&
            !AuthenticationController.IsFirstSetupScreen(this);
    }

    /// <summary>
    /// The -1 and +1 arguments set the direction of navigation. Both the previous and next commands
    /// use the same can-execute check from OpenOrderRibbonController.
    /// </summary>
    async void
        ExecutePreviousOpenOrder(
            object? parameter)
    {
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

    /// <summary>
    /// Hands the raw command parameter to the controller, which picks the header order from it.
    /// </summary>
    async void
        ExecuteHeaderOpenOrder(
            object?
                parameter)
    {
        await TrackUiActionAsync("header-open-order", async () => await OpenOrderRibbonController.OpenHeaderOrderAsync(this, parameter));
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

    /// <summary>
    /// The sticker commands forward the parameter unchanged. Cancel always passes true when closing
    /// the interval overlay.
    /// </summary>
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

    void
        ExecuteStickerTemplateVariable(
            object?
                parameter)
    {
        TrackUiAction("sticker-template-variable", () => { PrinterSettingsController.InsertStickerVariable(this, parameter); });
    }

    bool
        CanExecuteInvoicePayment(
            object?
                parameter)
    {
        return CanUseInvoicePaymentAction();
    }

    bool
        CanExecuteInvoiceQuote(
            object?
                parameter)
    {
        return CanUseInvoiceQuoteAction();
    }

    /// <summary>
    /// Requires a quote-editing screen and at least one invoice line; an empty InvoiceLines
    /// collection disables the command.
    /// </summary>
    bool
        CanExecuteQuoteWithLines(
            object?
                parameter)
    {
        return IsQuoteEditingScreen() && InvoiceLines.Count > 0;
    }

    /// <summary>
    /// As with cards, the telemetry key comes from the parameter through
    /// UiActionTelemetryCoordinator.PaymentPadAction. The controller's task is returned without an
    /// extra async lambda.
    /// </summary>
    private async void
        ExecutePaymentPad(
            object?
                parameter)
    {
        await TrackUiActionAsync(UiActionTelemetryCoordinator.PaymentPadAction(parameter), () => PaymentEntryController.OnPaymentPadAsync(this, parameter));
    }

    /// <summary>
    /// Calls the controller directly, without a telemetry wrapper.
    /// </summary>
    private async void
        ExecuteCloseBroadcast(
            object?
                parameter)
    {
        await StationBroadcastController.CloseStationBroadcastAsync(this);
    }

    /// <summary>
    /// Cashier and pit selection share SelectOrderStaff; the boolean is true for cashier and false
    /// for pit.
    /// </summary>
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

    void
        ExecuteDiscount(
            object?
                parameter)
    {
        TrackUiAction("discount", () => { InvoiceMutationsController.ToggleDiscountOrCoupon(this, parameter); });
    }

    /// <summary>
    /// Discount and coupon use the same predicate, so they are always enabled or disabled together.
    /// </summary>
    bool
        CanExecuteDiscount(
            object?
                parameter)
    {
        return CanUseInvoiceDiscountAction();
    }

    bool
        CanExecuteCoupon(
            object?
                parameter)
    {
        return CanUseInvoiceDiscountAction();
    }

    bool
        CanExecuteRemoveDiscount(
            object?
                parameter)
    {
        return CanRemoveInvoiceDiscountAction();
    }

    /// <summary>
    /// Customer info stays available to view when the invoice already has customer info, even when
    /// the order context can no longer be edited.
    /// </summary>
    bool
        CanExecuteOneScreenCustomerInfo(
            object?
                parameter)
    {
        return OneScreenCustomerFleetController.HasInvoiceCustomerInfo(this) || CanEditOneScreenOrderContext();
    }

    bool
        CanExecuteOneScreenSale(
            object?
                parameter)
    {
        return CanEditOneScreenOrderContext();
    }

    void
        ExecuteAutoDataPreviewBay(
            object?
                parameter)
    {
        TrackUiAction("ad-preview-bay", () => { AutoDataCustomerBayController.SelectAutoDataPreviewBay(this, parameter); });
    }

    void
        ExecuteAutoDataPreviewServiceAdd(
            object?
                parameter)
    {
        // The parameter is turned into a string with ToString; a null parameter passes null to the
        // controller.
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

    /// <summary>
    /// Upper and lower tech selection share one controller method; the flag is true for upper and
    /// false for lower.
    /// </summary>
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
        // Edit and manage open the same line overlay; the flag is false for edit and true for
        // manage.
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
        // Discount mode passes true and coupon mode passes false to the same adjustment-mode
        // setter, along with the parameter.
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

    /// <summary>
    /// Updating from the detail view needs only a selected vehicle and an editable order context.
    /// </summary>
    bool
        CanExecuteUpdateVehicleFromDetail(
            object?
                parameter)
    {
        return selectedVehicle is not null && CanEditOneScreenOrderContext();
    }

    /// <summary>
    /// The inline update also requires a positive Id, so a vehicle with Id 0 or a negative Id
    /// disables it even when the other conditions hold.
    /// </summary>
    bool
        CanExecuteUpdateVehicleFlexInline(
            object?
                parameter)
    {
        return selectedVehicle is not null && selectedVehicle.Id > 0 && CanEditOneScreenOrderContext();
    }
}
