/*
 * Computes the read-only view-model values for the main window's invoice rail and one-screen order
 * header: titles, texts, visibilities, brushes, paddings and grid positions. Each getter
 * recomputes on every read from private window state, such as the current screen name, the
 * selected customer, vehicle and fleet account, the active order fields and the compact-layout
 * flags, so bindings refresh only when the rest of the window raises change notifications for
 * these names. Rewards values are forwarded from RewardsScreen, and timing, totals and column
 * counts come from helper controllers and policies. The CardColumns setter and
 * ShowVisitHistoryDialog change window state, and HandleOneScreenHistoryLinkFailure writes
 * FooterRight.
 */
using System.ComponentModel;
using System.Globalization;
using System.Net.Http;
using System.Printing;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Web.WebView2.Core;
using Size = System.Windows.Size;
using Orientation = System.Windows.Controls.Orientation;

namespace MelreVo;

public partial class MainWindow : Window, INotifyPropertyChanged
{
    /// <summary>
    /// Three outcomes: with the editor inactive the title is "Create Item". With it active on a new
    /// entry, the title is "Create Category" for a parent entry and "Create Item" otherwise. With
    /// it active on an existing entry, the title is "Edit Price Book Entry".
    /// </summary>
    public string CreateCustomServiceEntryEditorTitle =>
        !priceBookEditorActive ? "Create Item" : !priceBookEditorExisting ? CreateCustomServiceEntryIsParent ? "Create Category" : "Create Item" : "Edit Price Book Entry";

    /// <summary>
    /// Only an active editor on an existing entry reads "Save Changes"; every create path reads
    /// "Create".
    /// </summary>
    public string CreateCustomServiceEntrySubmitText =>
        !priceBookEditorActive || !priceBookEditorExisting ? "Create" : "Save Changes";

    public string CreateCustomServiceEntryNameHint =>
        priceBookEditorActive ? "Use the text employees should see on the service screen." : "Keep blank to allow custom";

    /// <summary>
    /// This and the next visibility test the same flag in opposite directions, so exactly one of
    /// the legacy and price-book hints is visible at a time.
    /// </summary>
    public Visibility CreateCustomServiceEntryLegacyHintVisibility =>
        priceBookEditorActive ? Visibility.Collapsed : Visibility.Visible;

    public Visibility CreateCustomServiceEntryPriceBookHintVisibility =>
        priceBookEditorActive ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// The requested column count and the effective count are stored separately; the getter returns
    /// the effective one.
    /// </summary>
    public int CardColumns
    {
        get => cardColumns;
        set
        {
            // Requests below 1 are raised to 1, so 0 or -3 becomes 1, and the clamped request is
            // kept even when the effective count ends up different.
            requestedCardColumns = Math.Max(1, value);
            var (viewportWidth, viewportHeight) = ResponsiveHelpersController.CurrentViewportSize(Host);
            var shell = ResponsiveLayoutPolicy.ResponsiveShell(viewportWidth, viewportHeight);
            // The effective count is resolved from the request, the current card count, the
            // viewport width and the responsive shell, without preserving pagination capacity.
            var actual = ResponsiveHelpersController.ResolveResponsiveCardColumns(Host, requestedCardColumns, Cards.Count, viewportWidth, shell, preservePaginationCapacity: false);
            // Only the resolved value is written to cardColumns, so reading CardColumns right
            // after setting 4 can return fewer columns on a narrow viewport.
            Set(ref cardColumns, actual);
        }
    }

    /// <summary>
    /// With the invoice hidden the main content spans both grid columns (2), otherwise one.
    /// </summary>
    public int MainColumnSpan => showInvoice ? 1 : 2;
    /// <summary>
    /// On the payment-complete screen a non-blank last closed order number wins; on every other
    /// screen, or when that number is blank, the active order number is returned as is, even if it
    /// is null.
    /// </summary>
    public string InvoiceNumber => currentScreen == "payment-complete" && !string.IsNullOrWhiteSpace(lastClosedOrderNumber) ? lastClosedOrderNumber! : activeOrderNumber!;
    public string InvoiceDocumentLabel => activeOrderIsQuote ? "QUOTE" : "INVOICE";
    /// <summary>
    /// The navigator appears only on the one-screen services screen for a saved (id above 0), open,
    /// non-quote order.
    /// </summary>
    public Visibility OpenOrderNavigatorVisibility =>
        oneScreenOrderEnabled && currentScreen == "services" && activeOrderId is > 0 && !activeOrderClosed && !activeOrderIsQuote
            ? Visibility.Visible
            : Visibility.Collapsed;
    public string OpenOrderNavigatorPositionText
    {
        get
        {
            // "Checking" is shown only while a refresh runs with no cached orders; once orders are
            // cached, the position text stays visible during refreshes.
            if (openOrderNavigatorRefreshing && openOrderPageOrders.Count == 0) return "CHECKING OPEN ORDERS";
            if (openOrderPageOrders.Count == 0 || openOrderNavigatorIndex < 0) return "OPEN ORDER";
            // The index is zero-based, so index 0 with 3 cached orders reads "1 OF 3 OPEN ORDERS".
            return $"{openOrderNavigatorIndex + 1} OF {openOrderPageOrders.Count} OPEN ORDERS";
        }
    }
    /// <summary>
    /// A null api or an unauthenticated api hides the strip even on the one-screen services screen.
    /// </summary>
    public Visibility HeaderOperationsStripVisibility =>
        oneScreenOrderEnabled && currentScreen == "services" && api is { IsAuthenticated: true }
            ? Visibility.Visible
            : Visibility.Collapsed;
    public Visibility CustomStickerActionVisibility =>
        showCustomSticker ? Visibility.Visible : Visibility.Collapsed;
    public Visibility HeaderOpenOrdersEmptyVisibility =>
        HeaderOpenOrderTabs.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    public string HeaderOpenOrdersEmptyText =>
        openOrderNavigatorRefreshing ? "Refreshing open orders..." : "No other open orders";
    /// <summary>
    /// A blocked drawer takes priority over the opening state in the button text.
    /// </summary>
    public string HeaderOpenDrawerText =>
        ManualCashDrawerAccessBlocked ? "DRAWER LOCKED" : manualCashDrawerOpening ? "OPENING..." : "OPEN DRAWER";
    /// <summary>
    /// Configuration is checked first, so an unconfigured drawer shows "Set up in Settings" even
    /// while a block is in force.
    /// </summary>
    public string HeaderOpenDrawerHint =>
        settings.CashDrawer is not { Enabled: true } ? "Set up in Settings" :
        ManualCashDrawerAccessBlocked ? "Try again in 5 minutes" : "Configured on this PC";
    /// <summary>
    /// The block lasts while the stored UTC instant is in the future and lifts on its own once that
    /// instant passes, with no reset step.
    /// </summary>
    internal bool ManualCashDrawerAccessBlocked => manualCashDrawerBlockedUntil > DateTimeOffset.UtcNow;
    /// <summary>
    /// The "C" format uses the current culture's currency symbol and decimals.
    /// </summary>
    public string InvoiceTotalText => PaymentEntryController.InvoiceTotal(Host).ToString("C");
    /// <summary>
    /// Timing shows only with the invoice visible, the active order closed and one of the three
    /// closed-order screens current.
    /// </summary>
    public Visibility ClosedOrderTimingVisibility =>
        showInvoice && activeOrderClosed && currentScreen is "reprint-detail" or "customer-order-history-detail" or "closed-order-view"
            ? Visibility.Visible
            : Visibility.Collapsed;
    public string ClosedOrderCheckInTimeText => MainWindow.FormatClosedOrderTimePrimary(ClosedOrderCheckInRaw);
    public string ClosedOrderCheckInDateText => MainWindow.FormatClosedOrderTimeSecondary(ClosedOrderCheckInRaw);
    public string ClosedOrderCheckOutTimeText => MainWindow.FormatClosedOrderTimePrimary(ClosedOrderCheckOutRaw);
    public string ClosedOrderCheckOutDateText => MainWindow.FormatClosedOrderTimeSecondary(ClosedOrderCheckOutRaw);
    /// <summary>
    /// Check-in comes only from the selected reprint order's OpenedAt, so with no reprint order
    /// selected it has no value.
    /// </summary>
    internal string? ClosedOrderCheckInRaw => MainWindow.FirstNonBlank(selectedReprintOrder?.OpenedAt);
    /// <summary>
    /// Check-out candidates are tried in this order: the reprint order's ClosedAt, the vehicle
    /// history close time, then the reprint order's Date.
    /// </summary>
    internal string? ClosedOrderCheckOutRaw => MainWindow.FirstNonBlank(selectedReprintOrder?.ClosedAt, vehicleOrderHistoryClosedAt, selectedReprintOrder?.Date);
    public Visibility ActiveOpenOrderTimingVisibility =>
        VehicleNotesTimingController.ShouldShowActiveOrderTiming(Host) ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// When the active order has no opened-at value, the time reads "Not recorded" and the matching
    /// date below is empty.
    /// </summary>
    public string ActiveOrderCheckInTimeText =>
        activeOrderOpenedAt is null ? "Not recorded" :
        VehicleNotesTimingController.ActiveOrderOpenedAtForDisplay(Host).ToString("h:mm tt", CultureInfo.CurrentCulture);
    public string ActiveOrderCheckInDateText =>
        activeOrderOpenedAt is null ? "" :
        VehicleNotesTimingController.ActiveOrderOpenedAtForDisplay(Host).ToString("M/d/yyyy", CultureInfo.CurrentCulture);
    /// <summary>
    /// Elapsed time is measured against UTC now on each read, so the displayed clock advances only
    /// when this property is re-read.
    /// </summary>
    public string ActiveOrderElapsedText =>
        activeOrderOpenedAt is null ? "00:00:00" : OrderRuntimePolicy.FormatOpenOrderElapsed(
            activeOrderOpenedAt.Value,
            DateTimeOffset.UtcNow);

    /// <summary>
    /// The context block needs the invoice visible, plus either a selected vehicle with identity or
    /// one-screen mode turned on.
    /// </summary>
    public Visibility InvoiceContextVisibility =>
        showInvoice && ((selectedVehicle is not null && ProductNavigationPolicy.HasVehicleIdentity(selectedVehicle)) || oneScreenOrderEnabled)
            ? Visibility.Visible
            : Visibility.Collapsed;

    /// <summary>
    /// compactInvoiceRailHeight switches all rail spacing together; for example, the rail padding
    /// goes from 18 on all sides to 12 horizontal and 10 vertical.
    /// </summary>
    public Thickness InvoiceRailPadding => compactInvoiceRailHeight ? new Thickness(12, 10, 12, 10) : new Thickness(18);

    public Thickness InvoiceTimingMargin => compactInvoiceRailHeight ? new Thickness(0, 0, 0, 4) : new Thickness(0, 0, 0, 6);

    public Thickness InvoiceContextMargin => compactInvoiceRailHeight ? new Thickness(0, 2, 0, 6) : new Thickness(0, 2, 0, 10);

    public Thickness InvoiceContextPadding => compactInvoiceRailHeight ? new Thickness(7) : new Thickness(10);

    public Thickness InvoiceMetricPadding => compactInvoiceRailHeight ? new Thickness(10, 6, 10, 6) : new Thickness(12, 9, 12, 9);

    public Thickness InvoiceFilterAllowancePadding => compactInvoiceRailHeight ? new Thickness(8, 4, 8, 4) : new Thickness(10, 6, 10, 6);

    public Thickness InvoiceMutableActionsMargin => compactInvoiceRailHeight ? new Thickness(0, 0, 0, 5) : new Thickness(0, 0, 0, 8);

    /// <summary>
    /// Action buttons shrink from 58 to 44 in the compact rail.
    /// </summary>
    public double InvoiceActionButtonHeight => compactInvoiceRailHeight ? 44 : 58;

    /// <summary>
    /// Hidden on the one-screen services screen and on the three closed-order screens, and visible
    /// everywhere else.
    /// </summary>
    public Visibility InvoiceContextActionVisibility =>
        !(oneScreenOrderEnabled && currentScreen == "services") &&
        currentScreen is not ("reprint-detail" or "customer-order-history-detail" or "closed-order-view")
            ? Visibility.Visible
            : Visibility.Collapsed;
    /// <summary>
    /// The banner needs one-screen mode on the services screen, an active order or one-screen
    /// draft, and an order that is not closed.
    /// </summary>
    public Visibility OneScreenOrderBannerVisibility =>
        oneScreenOrderEnabled && currentScreen == "services" && HasActiveOrderOrOneScreenDraft() && !activeOrderClosed
            ? Visibility.Visible
            : Visibility.Collapsed;
    public bool OneScreenServiceCardMode => oneScreenOrderEnabled && currentScreen == "services";
    /// <summary>
    /// The service section follows the banner's visibility exactly.
    /// </summary>
    public Visibility OneScreenServiceSectionVisibility => OneScreenOrderBannerVisibility;
    public Visibility OneScreenServiceChevronVisibility => OneScreenServiceCardMode ? Visibility.Visible : Visibility.Collapsed;
    public Visibility OneScreenInvoiceHeaderIconVisibility => OneScreenServiceCardMode ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// In one-screen card mode the meta chrome is collapsed whatever CardMetaVisibility says.
    /// </summary>
    public Visibility CardMetaChromeVisibility => OneScreenServiceCardMode ? Visibility.Collapsed : CardMetaVisibility;
    /// <summary>
    /// The card accent bar is removed (width 0) in one-screen card mode and is 9 wide otherwise.
    /// </summary>
    public GridLength ServiceCardAccentWidth => new(OneScreenServiceCardMode ? 0 : 9);
    /// <summary>
    /// The expanded and compact sale contexts are split by compactOneScreenContextLayout. The
    /// compact one also needs the invoice shown, so in a compact layout with the invoice hidden
    /// neither one appears.
    /// </summary>
    public Visibility OneScreenExpandedSaleContextVisibility => OneScreenOrderBannerVisibility == Visibility.Visible && !compactOneScreenContextLayout
        ? Visibility.Visible
        : Visibility.Collapsed;
    public Visibility OneScreenCompactInvoiceSaleVisibility => OneScreenOrderBannerVisibility == Visibility.Visible && compactOneScreenContextLayout && showInvoice
        ? Visibility.Visible
        : Visibility.Collapsed;
    /// <summary>
    /// In the compact layout the sale context sits at row 1, column 0, spanning 2 columns; in the
    /// expanded layout it sits at row 0, column 2, spanning 1.
    /// </summary>
    public int OneScreenSaleContextRow => compactOneScreenContextLayout ? 1 : 0;
    public int OneScreenSaleContextColumn => compactOneScreenContextLayout ? 0 : 2;
    public int OneScreenSaleContextColumnSpan => compactOneScreenContextLayout ? 2 : 1;

    public string OneScreenVehicleStatusIcon => selectedVehicle is null ? "×" : "✓";

    /// <summary>
    /// A new brush is created on each read: red with no vehicle, teal once one is selected.
    /// </summary>
    public Brush OneScreenVehicleStatusBrush => selectedVehicle is null
        ? new SolidColorBrush(Color.FromRgb(220, 38, 38))
        : new SolidColorBrush(Color.FromRgb(13, 148, 136));

    public string OneScreenVehicleTitle => selectedVehicle?.DisplayName ?? "Select vehicle";

    /// <summary>
    /// Plate and identifier text are joined into one string, and "Not provided" is shown when the
    /// joined result is blank.
    /// </summary>
    public string OneScreenVehiclePlateText => selectedVehicle is null ? "Not selected" : MainWindow.FirstNonBlank(
        ProductNavigationPolicy.CompactJoin(
            InvoiceIdentityPresentation.VehicleCardPlate(selectedVehicle.PlateState, selectedVehicle.Plate),
            InvoiceIdentityPresentation.VehicleIdentifierEditorText(selectedVehicle.VehicleIdentifierLabel, selectedVehicle.VehicleIdentifierValue)),
        "Not provided");

    /// <summary>
    /// The identifier shows only for a saved vehicle under a saved fleet account whose identifier
    /// label is not blank.
    /// </summary>
    public Visibility OneScreenVehicleIdentifierVisibility => selectedVehicle?.Id > 0
        && selectedFleetAccount?.Id > 0
        && !string.IsNullOrWhiteSpace(selectedVehicle.VehicleIdentifierLabel)
        ? Visibility.Visible
        : Visibility.Collapsed;

    public string OneScreenVehicleVinText => selectedVehicle is null ? "Not selected" : MainWindow.FirstNonBlank(selectedVehicle.Vin, "Not provided");

    /// <summary>
    /// The review badge is limited to saved vehicles, while the tooltip below is computed for any
    /// selected vehicle.
    /// </summary>
    public Visibility OneScreenVehicleVinReviewVisibility =>
        selectedVehicle?.Id > 0 && VinReviewPolicy.Evaluate(selectedVehicle.Vin).NeedsReview ? Visibility.Visible : Visibility.Collapsed;

    public string OneScreenVehicleVinReviewText => "CHECK VIN";

    public string OneScreenVehicleVinReviewToolTip =>
        selectedVehicle is null ? "" : VinReviewPolicy.Evaluate(selectedVehicle.Vin).Message;

    public string OneScreenVehicleEngineText => selectedVehicle is null
        ? "Not selected"
        : MainWindow.FirstNonBlank(VehicleEnginePresentation.Format(selectedVehicle.Engine), "Not provided");
    public string RequiredEngineChoiceEyebrow => requiredEngineChoiceEyebrow;
    public string RequiredEngineChoiceTitle => requiredEngineChoiceTitle;
    public string RequiredEngineChoicePrompt => requiredEngineChoicePrompt;
    public string RequiredEngineChoiceCancelText => requiredEngineChoiceCancelText;
    /// <summary>
    /// A missing vehicle or odometer reads "0 mi"; N0 adds culture group separators, so 123456
    /// becomes "123,456 mi" in US English.
    /// </summary>
    public string OneScreenVehicleOdometerText => $"{selectedVehicle?.Odometer ?? 0:N0} mi";
    public Visibility OneScreenCarfaxMileageReportingVisibility =>
        selectedVehicle?.Id > 0 ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// Enabled requires a saved vehicle with reporting available. Checked also requires the
    /// vehicle's own flag, so the checkbox reads unchecked whenever reporting is unavailable.
    /// </summary>
    public bool OneScreenCarfaxMileageReportingEnabled =>
        selectedVehicle?.Id > 0 && selectedVehicle.CarfaxMileageReportingAvailable;
    public bool OneScreenCarfaxMileageReportingChecked =>
        OneScreenCarfaxMileageReportingEnabled && (selectedVehicle?.CarfaxMileageReportingEnabled ?? false);
    public string OneScreenCarfaxMileageReportingToolTip =>
        OneScreenCarfaxMileageReportingEnabled
            ? "Included by default. Turn this off only to exclude this vehicle from future CARFAX files."
            : "CARFAX reporting is not enabled for this store.";
    /// <summary>
    /// The text and brush read the vehicle flag alone, without the availability check.
    /// </summary>
    public string OneScreenCarfaxMileageReportingText =>
        selectedVehicle?.CarfaxMileageReportingEnabled == true ? "CARFAX ON" : "CARFAX OFF";
    public Brush OneScreenCarfaxMileageReportingBrush => selectedVehicle?.CarfaxMileageReportingEnabled == true
        ? new SolidColorBrush(Color.FromRgb(13, 148, 136))
        : new SolidColorBrush(Color.FromRgb(100, 116, 139));
    public string OneScreenVehicleSearchButtonText => selectedVehicle is null ? "Find Vehicle" : "Change Vehicle";
    /// <summary>
    /// Other vehicles are offered only for a customer with a positive id and at least one vehicle
    /// choice.
    /// </summary>
    public Visibility OneScreenOtherVehiclesVisibility => HasServerCustomer(selectedCustomer) && OneScreenCustomerVehicleChoices.Count > 0
        ? Visibility.Visible
        : Visibility.Collapsed;
    public string OneScreenVehicleDetail => InvoiceIdentityPresentation.SelectedVehicleRow(selectedVehicle);
    /// <summary>
    /// Any non-zero id counts as selected, including negative ones, whereas HasServerCustomer
    /// requires a positive id; a negative-id customer is selected but not saved on the server.
    /// </summary>
    internal static bool HasSelectedCustomer(CustomerSummary? customer) => customer is { Id: not 0 };
    internal static bool HasServerCustomer(CustomerSummary? customer) => customer is { Id: > 0 };
    public Visibility VisitHistoryBackdropVisibility => visitHistoryBackdropDepth > 0 ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// The depth counter lets dialogs nest; the backdrop stays visible while any of them is open.
    /// </summary>
    internal bool? ShowVisitHistoryDialog(Window window)
    {
        visitHistoryBackdropDepth += 1;
        OnPropertyChanged(nameof(VisitHistoryBackdropVisibility));
        // ShowDialog blocks until the window closes, and finally makes sure the depth drops even
        // if it throws.
        try { return window.ShowDialog(); }
        finally
        {
            // The depth is clamped at zero so an extra decrement cannot leave it negative.
            visitHistoryBackdropDepth = Math.Max(0, visitHistoryBackdropDepth - 1);
            OnPropertyChanged(nameof(VisitHistoryBackdropVisibility));
        }
    }

    /// <summary>
    /// The log line uses the lowercased action. The footer compares against "History" ignoring
    /// case, and every other action gets the re-use message.
    /// </summary>
    internal void HandleOneScreenHistoryLinkFailure(string action, Exception exception)
    {
        FileLogger.Error($"One-screen {action.ToLowerInvariant()} hyperlink failed.", exception);
        FooterRight = string.Equals(action, "History", StringComparison.OrdinalIgnoreCase)
            ? "Vehicle history could not be opened. Please try again."
            : "The previous service could not be re-used. Please try again.";
    }

    public string OneScreenCustomerStatusIcon => HasSelectedCustomer(selectedCustomer) ? "✓" : "×";

    public Brush OneScreenCustomerStatusBrush => HasSelectedCustomer(selectedCustomer)
        ? new SolidColorBrush(Color.FromRgb(13, 148, 136))
        : new SolidColorBrush(Color.FromRgb(220, 38, 38));

    /// <summary>
    /// A selected fleet account's name takes the place of the customer's name.
    /// </summary>
    public string OneScreenCustomerTitle => selectedFleetAccount is null
        ? (HasSelectedCustomer(selectedCustomer) ? selectedCustomer!.DisplayName : "Select customer")
        : selectedFleetAccount.Name;

    /// <summary>
    /// The phone falls back to the first part of Contact (index 0), and the email below falls back
    /// to part 1.
    /// </summary>
    public string OneScreenCustomerPhoneText => !HasSelectedCustomer(selectedCustomer)
        ? "Not selected"
        : MainWindow.FirstNonBlank(
            selectedCustomer!.Phone,
            ProductNavigationPolicy.ContactPart(selectedCustomer.Contact, 0),
            "Not provided");

    public string OneScreenCustomerEmailText => !HasSelectedCustomer(selectedCustomer)
        ? "Not selected"
        : MainWindow.FirstNonBlank(
            selectedCustomer!.Email,
            ProductNavigationPolicy.ContactPart(selectedCustomer.Contact, 1),
            "Not provided");

    public string OneScreenCustomerAddressText => !HasSelectedCustomer(selectedCustomer)
        ? "Not selected"
        : MainWindow.FirstNonBlank(
            ProductNavigationPolicy.CompactJoin(
                selectedCustomer!.Address,
                selectedCustomer.City,
                selectedCustomer.State,
                selectedCustomer.PostalCode),
            "Not provided");

    public string OneScreenCustomerSearchButtonText => !HasSelectedCustomer(selectedCustomer) ? "Find Customer" : "Change Customer";

    public Visibility OneScreenCustomerInfoVisibility => !HasSelectedCustomer(selectedCustomer) ? Visibility.Collapsed : Visibility.Visible;

    public string OneScreenCustomerDetail => !HasSelectedCustomer(selectedCustomer)
        ? "Search existing or add a new customer"
        : ProductNavigationPolicy.CompactJoin(selectedCustomer!.Phone, selectedCustomer.Email);

    /// <summary>
    /// Rewards need a saved customer, no fleet account and no walk-in flag.
    /// </summary>
    internal bool HasRegularRewardsCustomer() => selectedCustomer is { Id: > 0 } && selectedFleetAccount is null && !isWalkInCustomer;

    /// <summary>
    /// Arms are tried in order: a null or unenrolled status reads "Not enrolled"; not applied and
    /// not yet available shows progress, so Visits 3 of RequiredVisits 5 reads "3 of 5 visits";
    /// available reads as ready; any remaining status, with the reward applied, reads "Reward
    /// applied".
    /// </summary>
    public string OneScreenRewardsText => !HasRegularRewardsCustomer() ? "Rewards unavailable" : RewardsScreen.Status switch
    {
        not { Enrolled: true } => "Not enrolled",
        { RewardApplied: false, CanApply: false } status => $"{status.Visits} of {status.RequiredVisits} visits",
        { RewardApplied: false, CanApply: true } => CurrentRewardValueLabel() + " reward ready",
        _ => "Reward applied"
    };

    public string OneScreenRewardsMeta => !HasRegularRewardsCustomer()
        ? "Select a regular customer to use rewards"
        : RewardsScreen.Status switch
        {
            not { Enrolled: true } => "View available reward programs",
            { RewardApplied: false, CanApply: false } status => status.Program?.RewardLabel ?? "Keep earning toward the next reward",
            { RewardApplied: false, CanApply: true } => "Apply " + CurrentRewardValueLabel() + " off to this invoice",
            _ => "Reward used · any other earned rewards stay available"
        };

    /// <summary>
    /// APPLY appears only when the reward can be applied and has not been applied yet.
    /// </summary>
    public string OneScreenRewardsActionText => !HasRegularRewardsCustomer()
        ? "LOCKED"
        : RewardsScreen.Status is { CanApply: true, RewardApplied: false }
            ? "APPLY"
            : "VIEW";

    /// <summary>
    /// The brush checks CanApply alone, so it is green whenever CanApply is true, whether or not
    /// the reward has been applied.
    /// </summary>
    public Brush OneScreenRewardsBrush => !HasRegularRewardsCustomer()
        ? new SolidColorBrush(Color.FromRgb(100, 116, 139))
        : RewardsScreen.Status is { CanApply: true }
            ? new SolidColorBrush(Color.FromRgb(22, 163, 74))
            : new SolidColorBrush(Color.FromRgb(124, 58, 237));

    public Brush OneScreenRewardsCardBackground => !HasRegularRewardsCustomer()
        ? new SolidColorBrush(Color.FromRgb(241, 245, 249))
        : new SolidColorBrush(Color.FromRgb(248, 250, 252));

    public Brush OneScreenRewardsCardBorderBrush => !HasRegularRewardsCustomer()
        ? new SolidColorBrush(Color.FromRgb(203, 213, 225))
        : new SolidColorBrush(Color.FromRgb(226, 232, 240));

    /// <summary>
    /// These values are forwarded as is from RewardsScreen, which owns the rewards modal state.
    /// </summary>
    public Visibility RewardsOverlayVisibility => RewardsScreen.OverlayVisibility;
    public Visibility RewardBusyVisibility => RewardsScreen.BusyVisibility;
    public Visibility RewardProgramListVisibility => RewardsScreen.ProgramListVisibility;
    public Visibility RewardEmptyVisibility => RewardsScreen.EmptyVisibility;
    public Visibility RewardEnrollmentVisibility => RewardsScreen.EnrollmentVisibility;
    public Visibility RewardApplyVisibility => RewardsScreen.ApplyVisibility;
    public Visibility RewardUnapplyVisibility => RewardsScreen.UnapplyVisibility;
    public string RewardApplyButtonText => RewardsScreen.ApplyButtonText;
    public string RewardModalTitle => RewardsScreen.ModalTitle;
    public string RewardModalSubtitle => RewardsScreen.ModalSubtitle;
    public string RewardProgressText => RewardsScreen.ProgressText;
    public double RewardProgressPercent => RewardsScreen.ProgressPercent;
    internal string CurrentRewardValueLabel() => RewardsScreen.ValueLabel();
    public string RewardStatusMessage => RewardsScreen.StatusMessage;
    public Visibility RewardStatusMessageVisibility => RewardsScreen.StatusMessageVisibility;
    public Visibility RewardStatementPromptVisibility => RewardsScreen.StatementVisibility;
    public string RewardStatementTitle => RewardsScreen.StatementTitle;
    public string RewardStatementMessage => RewardsScreen.StatementMessage;

    /// <summary>
    /// A fleet account takes priority, then a vehicle without a customer, then a customer; with
    /// neither, the sale is a quick sale.
    /// </summary>
    public string OneScreenSaleType =>
        selectedFleetAccount is not null ? "Fleet Sale" :
        selectedVehicle is not null && !HasSelectedCustomer(selectedCustomer) ? "Walk-In Vehicle Sale" :
        HasSelectedCustomer(selectedCustomer) ? "Regular Sale" : "Quick Sale";

    public string OneScreenSaleSummary
    {
        get
        {
            // With no vehicle, fitment is not considered, and only the customer decides the
            // message.
            if (selectedVehicle is null)
            {
                return HasSelectedCustomer(selectedCustomer) ? "Customer attached; vehicle is optional." : "No customer or vehicle attached.";
            }

            var attachment = HasSelectedCustomer(selectedCustomer) ? "Customer and vehicle attached" : "Vehicle selected; customer remains Walk-In";
            // Fitment is checked as ready first, then unavailable; any other state is reported as
            // still loading.
            if (IsSelectedVehicleFitmentReady())
            {
                return attachment + "; fitment is active.";
            }

            return IsSelectedVehicleFitmentUnavailable()
                ? attachment + "; fitment is unavailable. Services remain available for manual selection."
                : attachment + "; fitment is still loading.";
        }
    }

    /// <summary>
    /// A vehicle with an id of zero or below is reported as saving before any fitment state is
    /// checked.
    /// </summary>
    public string OneScreenSaleVehicleState => selectedVehicle switch
    {
        null => "VEHICLE NOT SELECTED",
        { Id: <= 0 } => "VEHICLE SAVING",
        _ => IsSelectedVehicleFitmentReady()
            ? "VEHICLE + FITMENT READY"
            : IsSelectedVehicleFitmentUnavailable()
                ? "VEHICLE · FITMENT UNAVAILABLE"
                : "VEHICLE · FITMENT LOADING"
    };
}
